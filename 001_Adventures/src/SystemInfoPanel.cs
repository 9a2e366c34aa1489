/*
 * Fills a star system's info panel: its class and state line, its name, the output values listed
 * in the registry, population with growth, and approval. LoadGame reads the registry list of
 * output property names and builds one output row per name, kept in four arrays that share the
 * same index. Bind stores the system, Refresh writes every control from it, and Unbind clears it
 * again; Refresh needs both LoadGame and Bind to have run first. DisplayPopulationInfo is static
 * and takes its controls as arguments, so any panel can draw the same population block.
 */
using System;
using System.Linq;
using UnityEngine;
using Cyrotor;
using Object = UnityEngine.Object;

public class SystemInfoPanel : _Panel
{
	public Transform SystemOutputPrefab;

	public AGEcontrol SystemOutputsContainer;

	public AGEcontrolLabel SystemClass;

	public AGEcontrolLabel SystemName;

	public AGEcontrolLabel SystemNameSmall;

	public AGEcontrolButton RenameButton;

	public AGEcontrolLabel SystemPopulationValue;

	public AGEcontrolBox SystemPopulationGaugeBack;

	public AGEcontrolBox SystemPopulationGauge;

	public AGEcontrolLabel PopulationGrowthTurns;

	public AGEcontrolLabel PopulationGrowthHourGlass;

	public AGEcontrolLabel PopulationLossImage;

	public AGEcontrolLabel PopulationStableImage;

	public AGEcontrolLabel PopulationGainImage;

	public AGEcontrolLabel SystemApprovalValue;

	public AGEcontrolBox SystemApprovalGaugeBack;

	public AGEcontrolBox SystemApprovalGauge;

	public AGEcontrolLabel StackedOverProductionGroup;

	public AGEcontrolLabel StackedOverProductionValue;

	public AGEcontrolLabel StackedOverProductionMaxValue;

	public AGEcontrolLabel StackedOverProductionInterestsPerTurnValue;

	private AGEcontrol[] systemOutputGroups;

	private AGEcontrol[] systemOutputSymbols;

	private AGEcontrol[] systemOutputValues;

	private AGEcontrol[] systemOutputCorners;

	private String[] outputProperties;

	private GUIContent guiContent;

	private StarSystem starSystem;

	/// <summary>
	/// Returns false as soon as one colonized planet has more than 1 population, and true
	/// otherwise, including when there are no planets. A system that returns true is treated as
	/// unable to shrink further.
	/// </summary>
	public static bool IsMinimalPopulationReached(StarSystem starSystem)
	{
		bool result = true;
		for (int i = 0; i < starSystem.Planets.Length; i++)
		{
			if (starSystem.Planets[i].IsColonized && starSystem.Planets[i].GetPropertyValue(SimulationObjectProperties.Population) > 1f)
			{
				result = false;
				break;
			}
		}
		return result;
	}

	public static void DisplayPopulationInfo(StarSystem starSystem, AGEcontrol anchor, AGEcontrol populationValue, AGEcontrol populationGauge, AGEcontrol populationGaugeBack, AGEcontrol gainImage, AGEcontrol stableImage, AGEcontrol lossImage, AGEcontrol hourglass, AGEcontrol turnsLabel)
	{
		// Used below so that negative growth shows the stable icon and no turn count when the
		// population cannot fall any lower.
		bool minimalPopulationReached = SystemInfoPanel.IsMinimalPopulationReached(starSystem);
		float population = starSystem.GetPropertyValue("Population");
		float maxPopulation = starSystem.GetPropertyValue("MaxSystemPopulation");
		String text;
		global::AGEcontrol.Localiser.LocalizeString("%SystemPopulationFormat", out text);
		// The localized format holds the $Population and $Max placeholders; both are replaced with
		// the formatted numbers.
		String populationText = text.Replace("$Population", GuiHelpers.FormatGui(population, false, false));
		populationText = populationText.Replace("$Max", GuiHelpers.FormatGui(maxPopulation, false, false));
		populationValue.Text = populationText;
		// The gauge fill is the share of the cap. For example, 6 of 8 population gives
		// PercentRight 75.
		populationGauge.GetComponent<AGEformAnchor>().PercentRight = 100f * (population / maxPopulation);
		populationValue.Tooltip = "SystemVariable:Population";
		populationValue.TooltipClientData = starSystem;
		populationValue.TooltipAnchor = anchor;
		populationValue.TooltipAnchorMode = AGEtooltipAnchorMode.FormTopRightInside;
		// The gauge and its backing copy the value label's tooltip, so hovering any of the three
		// shows the same population tooltip.
		populationGaugeBack.DuplicateTooltip(populationValue);
		populationGauge.DuplicateTooltip(populationValue);
		// Per-turn growth is the food surplus scaled by the positive factor when it is above zero
		// and by the negative factor otherwise. A zero surplus stays zero either way.
		float growthRate = starSystem.GetPropertyValue(SimulationObjectProperties.FoodSurplus);
		if (growthRate > 0f)
		{
			growthRate *= starSystem.GetPropertyValue(SimulationObjectProperties.PositiveGrowthFactor);
		}
		else
		{
			growthRate *= starSystem.GetPropertyValue(SimulationObjectProperties.NegativeGrowthFactor);
		}
		float currentGrowth = starSystem.CurrentGrowth;
		float stepProgress = (currentGrowth - starSystem.NeededGrowthForPopulation) / (starSystem.NeededGrowthForPopulationPlusOne - starSystem.NeededGrowthForPopulation) * 100f;
		// This is the growth rate as a percent of the growth one population step needs. Only its
		// sign is used below to pick the icon.
		float growthRatePercent = growthRate / (starSystem.NeededGrowthForPopulationPlusOne - starSystem.NeededGrowthForPopulation) * 100f;
		// At the cap, positive growth cannot add population, so the rate is zeroed and the stable
		// icon shows instead of the gain icon.
		if (population == maxPopulation && growthRatePercent > 0f)
		{
			stepProgress = 100f;
			growthRatePercent = 0f;
		}
		stepProgress = Mathf.Clamp(stepProgress, 0f, 100f);
		// All three icons are hidden first so that exactly one is made visible by the branches
		// below.
		stableImage.Visible = false;
		gainImage.Visible = false;
		lossImage.Visible = false;
		if (growthRatePercent == 0f)
		{
			stableImage.Visible = true;
		}
		else if (growthRatePercent > 0f)
		{
			gainImage.Visible = true;
		}
		else if (minimalPopulationReached)
		{
			stableImage.Visible = true;
		}
		else
		{
			lossImage.Visible = true;
		}
		int turnsToChange = 0;
		// At the cap turnsToChange stays 0, so the label shows "-".
		if (maxPopulation != population)
		{
			if (growthRate > 0f)
			{
				// Turns until the next step: the growth still missing, divided by the rate and
				// rounded up. For example, a next threshold of 30, current growth 22 and rate 3
				// give ceil(8/3) = 3. The value is never less than 1.
				turnsToChange = Mathf.CeilToInt((starSystem.NeededGrowthForPopulationPlusOne - currentGrowth) / growthRate);
				turnsToChange = Mathf.Max(1, turnsToChange);
			}
			else if (growthRate < 0f)
			{
				// Shrinking counts the turns until current growth falls back to the current step's
				// threshold, dividing by the magnitude of the negative rate.
				turnsToChange = Mathf.CeilToInt((currentGrowth - starSystem.NeededGrowthForPopulation) / Mathf.Abs(growthRate));
				turnsToChange = Mathf.Max(1, turnsToChange);
			}
		}
		if (turnsToChange > 0)
		{
			turnsLabel.Text = GuiHelpers.FormatGui(turnsToChange);
		}
		else
		{
			turnsLabel.Text = "-";
		}
		// This overrides any count set above: when the population cannot fall, a loss turn count
		// is not shown.
		if (growthRatePercent < 0f && minimalPopulationReached)
		{
			turnsLabel.Text = "-";
		}
		turnsLabel.Tooltip = "SystemVariable:PopulationEvolution";
		turnsLabel.TooltipClientData = starSystem;
		turnsLabel.TooltipAnchor = anchor;
		turnsLabel.TooltipAnchorMode = AGEtooltipAnchorMode.FormTopRightInside;
		// The hourglass and all three icons share the turns label's evolution tooltip.
		hourglass.DuplicateTooltip(turnsLabel);
		stableImage.DuplicateTooltip(turnsLabel);
		lossImage.DuplicateTooltip(turnsLabel);
		gainImage.DuplicateTooltip(turnsLabel);
	}

	/// <summary>
	/// Must run before Refresh, because it sizes the four per-output arrays and creates their
	/// controls.
	/// </summary>
	public override void LoadGame()
	{
		this.guiContent = new GUIContent();
		this.guiContent.image = null;
		IGameService service = _Services.GetService<IGameService>();
		// The registry value is a ';'-separated list of property names. Each entry gets one output
		// row, and its name is later used as the property, symbol, texture and tooltip key.
		String value = service.GameInfo.Registry.GetValue("/View/Gui/Screens/SystemScreen/OutputProperties");
		this.outputProperties = value.Split(new Char[]
		{
			';'
		});
		this.systemOutputGroups = new AGEcontrol[this.outputProperties.Length];
		this.systemOutputSymbols = new AGEcontrol[this.outputProperties.Length];
		this.systemOutputValues = new AGEcontrol[this.outputProperties.Length];
		this.systemOutputCorners = new AGEcontrol[this.outputProperties.Length];
		for (int i = 0; i < this.outputProperties.Length; i++)
		{
			// A prefab copy is parented under the container and named by its index.
			Transform transform = UnityEngine.Object.Instantiate(this.SystemOutputPrefab) as Transform;
			transform.parent = this.SystemOutputsContainer.transform;
			transform.name = "Output" + i;
			this.systemOutputGroups[i] = transform.GetComponent<AGEcontrol>();
			AGEcontrol[] componentsInChildren = transform.GetComponentsInChildren<AGEcontrol>();
			// The row's child controls are sorted by name suffix into the symbol, value and corner
			// arrays at index i.
			foreach (AGEcontrol agecontrol in componentsInChildren)
			{
				if (agecontrol.name.EndsWith("Symbol"))
				{
					this.systemOutputSymbols[i] = agecontrol;
				}
				else if (agecontrol.name.EndsWith("Value"))
				{
					this.systemOutputValues[i] = agecontrol;
				}
				else if (agecontrol.name.EndsWith("Corner"))
				{
					this.systemOutputCorners[i] = agecontrol;
				}
			}
		}
	}

	/// <summary>
	/// Unbinds before destroying the rows and dropping the arrays. After this, Refresh cannot run
	/// until LoadGame has been called again.
	/// </summary>
	public override void UnloadGame()
	{
		this.Unbind();
		this.SystemOutputsContainer.DestroyAllChildren();
		this.systemOutputGroups = null;
		this.systemOutputSymbols = null;
		this.systemOutputValues = null;
		this.systemOutputCorners = null;
		base.UnloadGame();
	}

	/// <summary>
	/// The assert requires Unbind to have run before another system is bound. Bind does not
	/// refresh; the caller calls Refresh.
	/// </summary>
	public void Bind(StarSystem starSystem)
	{
		Diagnostics.Assert(null == this.starSystem);
		this.starSystem = starSystem;
	}

	public void Refresh()
	{
		// Each output row shows the property's symbol, its value after a colour markup prefix, a
		// corner texture named after the property plus "Corner", and a tooltip keyed by the
		// property name.
		for (int i = 0; i < this.outputProperties.Length; i++)
		{
			this.systemOutputSymbols[i].Image = null;
			this.systemOutputSymbols[i].Text = AGEmanager.Instance.FetchSymbol(this.outputProperties[i]);
			this.systemOutputValues[i].Text = "#33CCFF#" + GuiHelpers.FormatGui(this.starSystem.GetPropertyValue(this.outputProperties[i]), false, false);
			this.systemOutputCorners[i].Image = AGEmanager.Instance.FindDynamicTexture(this.outputProperties[i] + "Corner", false);
			this.systemOutputGroups[i].Tooltip = "SystemVariable:" + this.outputProperties[i];
			this.systemOutputGroups[i].TooltipClientData = this.starSystem;
			this.systemOutputGroups[i].TooltipAnchor = this.AGEcontrol;
			this.systemOutputGroups[i].TooltipAnchorMode = AGEtooltipAnchorMode.FormTopRightInside;
			// This is set after the generic tooltip so that, for a MoneyNet row in an empire
			// tagged AffinityHarmony, it replaces it.
			if (this.outputProperties[i] == "MoneyNet" && this.starSystem.Empire != null && this.starSystem.Empire.SimulationObject.Tags.Contains("AffinityHarmony"))
			{
				this.systemOutputGroups[i].Tooltip = "General:SystemVariableMoneyNetHarmony";
			}
		}
		// The state suffix stays empty for a fully owned colony.
		String text = String.Empty;
		float currentOwnership = this.starSystem.CurrentOwnership;
		// An ownership below 1 means assimilation is in progress, and the assimilation text takes
		// priority over the outpost text.
		if (currentOwnership < 1f)
		{
			global::AGEcontrol.Localiser.LocalizeString("%StarSystemStateAssimilationFormat", out text);
			text = text.Replace("$Owner", GuiHelpers.FormatGui(currentOwnership, true, false));
		}
		else if (this.starSystem.SystemState != StarSystem.State.Colony)
		{
			global::AGEcontrol.Localiser.LocalizeString("%StarSystemStateOutpostFormat", out text);
			text = text.Replace("$Turn", GuiHelpers.FormatGui(this.starSystem.TurnBeforeColony));
			text = text.Replace("$(TurnTiny)", AGEmanager.Instance.FetchSymbol("TurnTiny"));
		}
		IGuiInfoDatatable datatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
		_GuiDatatableElement value;
		// A home system uses its own datatable entry and tooltip. Any other system uses a key
		// built from its state name.
		if (this.starSystem.Empire != null && this.starSystem == this.starSystem.Empire.HomeSystem)
		{
			value = datatable.GetValue("StarSystemStateHomeSystem");
			this.SystemClass.Tooltip = "General:StarSystemStateHomeSystem";
		}
		else
		{
			value = datatable.GetValue("StarSystemState" + this.starSystem.SystemState);
			this.SystemClass.Tooltip = "General:StarSystemState" + this.starSystem.SystemState;
		}
		// The localized state title is written first, and the state suffix is appended after it.
		global::AGEcontrol.Localiser.LocalizeString(value.Title, out this.SystemClass.Text);
		this.SystemClass.Text += text;
		// A name wider than the large label's area goes in the small label instead, and only one
		// of the two stays visible.
		if (this.SystemName.ComputeTextWidth(this.starSystem.LocalizedName, null) > this.SystemName.GetPrivatePosition().width)
		{
			this.SystemName.Visible = false;
			this.SystemNameSmall.Visible = true;
			this.SystemNameSmall.Text = this.starSystem.LocalizedName;
		}
		else
		{
			this.SystemName.Visible = true;
			this.SystemNameSmall.Visible = false;
			this.SystemName.Text = this.starSystem.LocalizedName;
		}
		// A count of zero or more counts as an active golden age. Both name labels are wrapped in
		// colour markup, and the class line gains the golden age symbol, the remaining turns and
		// the turn symbol.
		if (this.starSystem.GoldenAgeRemainingTurns >= 0)
		{
			this.SystemName.Text = String.Format("#FFC000#{0}#REVERT#", this.SystemName.Text);
			this.SystemNameSmall.Text = String.Format("#FFC000#{0}#REVERT#", this.SystemNameSmall.Text);
			this.SystemClass.Text += String.Format("  {0}{1}{2}", AGEmanager.Instance.FetchSymbol("GoldenAge"), this.starSystem.GoldenAgeRemainingTurns, AGEmanager.Instance.FetchSymbol("TurnTiny"));
			// The tooltip key grows by suffixes in a fixed order, for example
			// "General:StarSystemStateHomeSystemGoldenAgeAssimilation". The tooltip keys depend on
			// this order.
			this.SystemClass.Tooltip += "GoldenAge";
		}
		if (currentOwnership < 1f)
		{
			this.SystemClass.Tooltip += "Assimilation";
		}
		SystemInfoPanel.DisplayPopulationInfo(this.starSystem, this.AGEcontrol, this.SystemPopulationValue, this.SystemPopulationGauge, this.SystemPopulationGaugeBack, this.PopulationGainImage, this.PopulationStableImage, this.PopulationLossImage, this.PopulationGrowthHourGlass, this.PopulationGrowthTurns);
		String approvalStatus = this.starSystem.SimulationObject.GetDescriptorNameFromType("ApprovalStatus");
		// The approval status descriptor name becomes a localization key of the form
		// "%<status>Title".
		this.SystemApprovalValue.Text = "%" + approvalStatus + "Title";
		this.SystemApprovalValue.Tooltip = "SystemVariable:ApprovalState";
		this.SystemApprovalValue.TooltipClientData = this.starSystem;
		this.SystemApprovalValue.TooltipAnchor = this.AGEcontrol;
		this.SystemApprovalValue.TooltipAnchorMode = AGEtooltipAnchorMode.FormTopRightInside;
		float approval = this.starSystem.SimulationObject.GetPropertyValue("Approval", 0f);
		// Approval is clamped to 0–100 before use as a percentage. For example, -5 becomes 0 and
		// 130 becomes 100.
		approval = ((approval < 0f) ? 0f : approval);
		approval = ((approval > 100f) ? 100f : approval);
		this.SystemApprovalGauge.GetComponent<AGEformAnchor>().PercentRight = approval;
		this.SystemApprovalGauge.Tooltip = "SystemVariable:Approval";
		this.SystemApprovalGauge.TooltipClientData = this.starSystem;
		this.SystemApprovalGauge.TooltipAnchor = this.AGEcontrol;
		this.SystemApprovalGauge.TooltipAnchorMode = AGEtooltipAnchorMode.FormTopRightInside;
		this.SystemApprovalGaugeBack.DuplicateTooltip(this.SystemApprovalGauge);
		_GuiDatatableElement approvalElement = datatable.GetValue(approvalStatus);
		// The gauge is tinted with the colour code stored in the datatable entry for the current
		// approval status.
		AGEutils.HexaKeyToColor(approvalElement.ColorCode, ref this.SystemApprovalGauge.LocalColor);
	}

	/// <summary>
	/// Drops the bound system and clears the tooltip client data of the population and approval
	/// controls.
	/// </summary>
	public void Unbind()
	{
		if (this.starSystem != null)
		{
			this.starSystem = null;
		}
		this.SystemPopulationValue.TooltipClientData = null;
		this.SystemPopulationGauge.TooltipClientData = null;
		this.SystemPopulationGaugeBack.TooltipClientData = null;
		this.SystemApprovalGauge.TooltipClientData = null;
		this.SystemApprovalGaugeBack.TooltipClientData = null;
		this.SystemApprovalValue.TooltipClientData = null;
		this.PopulationGrowthTurns.TooltipClientData = null;
		this.PopulationGrowthHourGlass.TooltipClientData = null;
		this.PopulationLossImage.TooltipClientData = null;
		this.PopulationStableImage.TooltipClientData = null;
		this.PopulationGainImage.TooltipClientData = null;
	}

	/// <summary>
	/// Button callback that asks the rename panel to rename whichever system is currently bound.
	/// </summary>
	public void OnRenameStarSystemCB(GameObject obj)
	{
		RenamePanel.Instance.RequestRenameSystem(this.starSystem);
	}
}
