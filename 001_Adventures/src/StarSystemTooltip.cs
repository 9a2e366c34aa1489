/*
 * Fills a hover tooltip for a star system in one of three layouts, picked by the local player's
 * view of it. An unexplored system shows only a description, a system owned by someone else shows
 * owner and maximum population, and the local player's own system shows outputs, production,
 * defense and population. LoadGame must run before an owned system is shown, because it builds one
 * output row per property listed in the game registry. SetTooltipContent then fills those rows by
 * index. Whatever the branch, it ends by setting the tooltip height from the areas left visible,
 * each adding its height plus Margin.
 */
using System;
using UnityEngine;

public class StarSystemTooltip : SimpleTooltip
{
	public AGEcontrol TitleArea;
	public AGEcontrol OwnerTitle;
	public AGEcontrol StarSystemTitle;

	public AGEcontrol OutputsTable;

	public AGEcontrol DefenseArea;
	public AGEcontrol OwnershipValue;
	public AGEcontrol DefenseValue;
	public AGEcontrol DefenseShelterValue;
	public AGEcontrol DefenseAircraftValue;
	public AGEcontrol RecoveryValue;
	public AGEcontrol ControlValue;

	public AGEcontrol InvasionArea;
	public AGEcontrol MPTresholdValue;
	public AGEcontrol InvasionRemainingTurnsValue;
	public AGEcontrol InvasionMPValue;
	public AGEcontrol InvasionCompleteValue;
	public AGEcontrol InvasionGainValue;

	public AGEcontrol PopulationArea;
	public AGEcontrol PopulationTitle;
	public AGEcontrol PopulationValue;

	public AGEcontrol ProductionArea;
	public AGEcontrol ProductionTitle;
	public AGEcontrol ProductionTurnsSymbol;
	public AGEcontrol ProductionTurnsValue;

	public AGEcontrol StackedOverProductionArea;
	public AGEcontrol StackedOverProductionTitle;
	public AGEcontrol StackedOverProductionValue;

	public Transform OutputPrefab;

	/// <summary>
	/// Maximum length passed to TruncateString for both the faction name and the leader name in the
	/// owner title.
	/// </summary>
	public const int MaxLeaderChars = 12;
	
	/// <summary>
	/// System the tooltip currently describes. It is set by SetTooltipContent, read by
	/// UpdateInvasionContent, and cleared by Hide and UnloadGame.
	/// </summary>
	protected StarSystem currentStarSystem;

	private ISessionService sessionService;
	private ILocalizationDatatable localizationDatatable;
	/// <summary>
	/// Property names from the registry, in display order. Index i here matches index i in the four
	/// control arrays below.
	/// </summary>
	private string[] outputProperties;
	private string starType = string.Empty;
	private string colorKey = string.Empty;
	private StaticString starTypeProperty = (StaticString)"StarType";
	/// <summary>
	/// Parallel arrays with one slot per output property, filled by LoadGame and emptied to null by
	/// UnloadGame.
	/// </summary>
	private AGEcontrol[] systemOutputGroups;
	private AGEcontrol[] systemOutputSymbols;
	private AGEcontrol[] systemOutputValues;
	private AGEcontrol[] systemOutputCorners;

	public StarSystemTooltip()
	{
	}

	public override void InitTooltip(float fadeDuration)
	{
		base.InitTooltip(fadeDuration);

		// SetTooltipContent reads sessionService in every branch, so InitTooltip has to run before
		// any content is set.
		this.sessionService = _Services.GetService<ISessionService>();
		this.localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
	}

	public void LoadGame()
	{
		IGameService gameService = _Services.GetService<IGameService>();
		// The registry value is a ';'-separated list. For example "Food;Industry" gives two
		// properties and two output rows.
		string outputProperties = gameService.GameInfo.Registry.GetValue((StaticString)"/View/Gui/Screens/SystemScreen/OutputProperties");
		this.outputProperties = outputProperties.Split(';');

		this.systemOutputGroups = new AGEcontrol[this.outputProperties.Length];
		this.systemOutputSymbols = new AGEcontrol[this.outputProperties.Length];
		this.systemOutputValues = new AGEcontrol[this.outputProperties.Length];
		this.systemOutputCorners = new AGEcontrol[this.outputProperties.Length];
		for (int i = 0; i < this.outputProperties.Length; i++)
		{
			// One prefab copy per property is parented under OutputsTable and named "Output0",
			// "Output1" and so on, in list order.
			Transform outputButton = Instantiate(this.OutputPrefab) as Transform;
			outputButton.parent = this.OutputsTable.transform;
			outputButton.name = "Output" + i;
			this.systemOutputGroups[i] = outputButton.GetComponent<AGEcontrol>();
			// GetComponentsInChildren also returns the control on the copy's root. The root
			// therefore gets the table's Z and the same suffix test as its children.
			AGEcontrol[] controls = outputButton.GetComponentsInChildren<AGEcontrol>();
			foreach (AGEcontrol control in controls)
			{
				control.Z = this.OutputsTable.Z;

				// Controls are sorted by name suffix, tested in the order Symbol, Value, Corner. A
				// slot stays null when no control name ends with its suffix.
				if (control.name.EndsWith("Symbol"))
					this.systemOutputSymbols[i] = control;
				else if (control.name.EndsWith("Value"))
					this.systemOutputValues[i] = control;
				else if (control.name.EndsWith("Corner"))
					this.systemOutputCorners[i] = control;
			}
		}
	}

	public void UnloadGame()
	{
		// Destroys the rows that LoadGame created and drops every reference to them, so LoadGame
		// has to run again before an owned system is shown.
		this.OutputsTable.DestroyAllChildren();
		this.systemOutputGroups = null;
		this.systemOutputSymbols = null;
		this.systemOutputValues = null;
		this.systemOutputCorners = null;
		this.currentStarSystem = null;
	}

	public override void Hide()
	{
		base.Hide();
		// Forgets the system once hidden, so UpdateInvasionContent never works from a tooltip that
		// has been hidden.
		this.currentStarSystem = null;
	}

	public override void RegisterClasses()
	{
		// Lets the base class route tooltips of class "StarSystem" to this handler.
		this.SupportedClasses.Add("StarSystem");
	}

	public override void SetTooltipContent(string tooltipClass, string content, object clientData)
	{
		// When clientData is null or is not a StarSystem, no area changes. The height is still
		// recomputed from the visibility left by the previous call.
		if (clientData != null)
		{
			this.currentStarSystem = clientData as StarSystem;
			if (this.currentStarSystem != null)
			{
				Empire systemOwner = this.currentStarSystem.Empire;

				// The star type name is used to build the %-prefixed title and description keys in
				// the uncharted branch.
				this.starType = (string)this.currentStarSystem.SimulationObject.GetDescriptorNameFromType(this.starTypeProperty);

				// The system counts as uncharted when none of its exploration bits overlaps the
				// local empire's alliance bits.
				if (!this.currentStarSystem.ExplorationBits.AnyOn((BitField.Flag)sessionService.LocalPlayer.Empire.AllianceBits.Bits))
				{
					this.DescriptionLabel.Visible = true;
					this.OutputsTable.Visible = false;
					this.PopulationArea.Visible = false;
					this.ProductionArea.Visible = false;
					this.DefenseArea.Visible = false;
					this.InvasionArea.Visible = false;
					this.StackedOverProductionArea.Visible = false;

					this.OwnerTitle.Text = "%StarTooltipUnchartedTitle";
					this.StarSystemTitle.Text = "%" + this.starType + "Title";
					ApplyTextToControl(this.DescriptionLabel, "%" + this.starType + "Description");
				}
				else if (systemOwner != this.sessionService.LocalPlayer.Empire)
				{
					// A neutral system, or one owned by another empire, shows its name and its
					// maximum population only.
					this.DescriptionLabel.Visible = false;
					this.OutputsTable.Visible = false;
					this.PopulationArea.Visible = true;
					this.ProductionArea.Visible = false;
					this.DefenseArea.Visible = false;
					this.InvasionArea.Visible = false;
					this.StackedOverProductionArea.Visible = false;
					this.StarSystemTitle.Text = this.currentStarSystem.LocalizedName;

					// A null owner means no empire holds the system.
					if (systemOwner == null)
					{
						this.OwnerTitle.Text = "%StarTooltipNeutralTitle";
					}
					else
					{
						AGEcontrol.Localiser.LocalizeString("%StarTooltipOtherOwnerFormat", out this.OwnerTitle.Text);
						// The faction name is shortened, wrapped in the owner's colour key and a
						// #REVERT# tag, then put in place of $Faction. The leader name replaces
						// $Player in the same way, without colour.
						AGEutils.TruncateString(GuiHelpers.GetFactionName(systemOwner.Player.Faction, true), StarSystemTooltip.MaxLeaderChars, ref this.line, '.');
						AGEutils.ColorToHexaKey(systemOwner.Color, out this.colorKey);
						this.OwnerTitle.Text = this.OwnerTitle.Text.Replace("$Faction", this.colorKey + this.line + "#REVERT#");
						AGEutils.TruncateString(GuiHelpers.GetLeaderName(systemOwner.Player, systemOwner.Player.Faction, true), StarSystemTooltip.MaxLeaderChars, ref this.line, '.');
						this.OwnerTitle.Text = this.OwnerTitle.Text.Replace("$Player", this.line);
					
						// In a foreign system, invasion details appear only when the local empire
						// is the invader. They are placed 4 units below the population area.
						if (this.currentStarSystem.Invader != null && this.currentStarSystem.Invader == this.sessionService.LocalPlayer.Empire)
						{
							this.UpdateInvasionContent();
							this.InvasionArea.Visible = true;
							this.InvasionArea.Position.y = this.PopulationArea.Position.y + this.PopulationArea.Position.height + 4.0f;
						}
					}

					this.PopulationTitle.Text = "%StarTooltipMaxPopulationTitle";
					// The maximum population is rounded up. For example 7.2 shows as 8 followed by
					// the population symbol.
					this.PopulationValue.Text = Mathf.Ceil(this.currentStarSystem.GetPropertyValue(SimulationObjectProperties.MaxPopulation)) + AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.MaxPopulation);
				}
				else
				{
					// The local player's own system: every area except invasion starts visible,
					// and stacked over-production is shown only when the test below passes.
					this.DescriptionLabel.Visible = false;
					this.OutputsTable.Visible = true;
					this.PopulationArea.Visible = true;
					this.ProductionArea.Visible = true;
					this.DefenseArea.Visible = true;
					this.InvasionArea.Visible = false;
					this.StackedOverProductionArea.Visible = false;
					this.StarSystemTitle.Text = this.currentStarSystem.LocalizedName;

					AGEcontrol.Localiser.LocalizeString("%StarTooltipOwnOwnerTitle", out this.OwnerTitle.Text);
					AGEutils.TruncateString(GuiHelpers.GetFactionName(systemOwner.Player.Faction, true), StarSystemTooltip.MaxLeaderChars, ref this.line, '.');
					AGEutils.ColorToHexaKey(systemOwner.Color, out this.colorKey);
					this.OwnerTitle.Text = this.OwnerTitle.Text.Replace("$Faction", this.colorKey + this.line + "#REVERT#");
					float stackedOverProduction = this.currentStarSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProduction);
					// The stacked over-production area appears when either the stacked amount or
					// its stacking factor differs from zero.
					if (Mathf.Abs(stackedOverProduction) > float.Epsilon || Mathf.Abs(this.currentStarSystem.GetPropertyValue(SimulationObjectProperties.OverProductionToStackFactor)) > float.Epsilon)
					{
						// The shown amount is capped at the maximum. For example, stacked 130 with
						// max 100 fills both $Value and $Max with 100.
						float max = this.currentStarSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProductionMaxValue);
						if (stackedOverProduction > max)
							stackedOverProduction = max;

						AGEcontrol.Localiser.LocalizeString("%StackedOverProductionFormat",  out this.StackedOverProductionValue.Text);
						this.StackedOverProductionValue.Text = this.StackedOverProductionValue.Text.Replace("$Value", Mathf.RoundToInt(stackedOverProduction).ToString());
					    this.StackedOverProductionValue.Text = this.StackedOverProductionValue.Text.Replace("$Max", Mathf.RoundToInt(max).ToString());
						// The localized text is wrapped in a colour tag and followed by the
						// Industry symbol.
						this.StackedOverProductionValue.Text = "#33CDFF#" + this.StackedOverProductionValue.Text + "#REVERT# " + AGEmanager.Instance.FetchSymbol((string)SimulationObjectProperties.Industry);
						this.StackedOverProductionValue.Visible = true;
						this.StackedOverProductionArea.Visible = true;
					}

					AGEcontrol.Localiser.LocalizeString("%StarTooltipOwnershipFormat", out this.OwnershipValue.Text);
					// Ownership is stored as a fraction and shown as a rounded percentage. For
					// example 0.456 becomes "46".
					this.OwnershipValue.Text = this.OwnershipValue.Text.Replace("$Value", Mathf.Round((100 * this.currentStarSystem.GetPropertyValue(SimulationObjectProperties.CurrentOwnership))).ToString());
					AGEcontrol.Localiser.LocalizeString("%StarTooltipDefenseFromInvasionFormat", out this.DefenseValue.Text);
					this.DefenseValue.Text = this.DefenseValue.Text.Replace("$Value", Mathf.Round(this.currentStarSystem.GetPropertyValue(SimulationObjectProperties.SystemInvasionDefense)) + AGEmanager.Instance.FetchSymbol("MilitaryPower"));
					// While an invader is present, the recovery line uses its own format text, but
					// the value below is still filled in.
					if (this.currentStarSystem.Invader != null)
						AGEcontrol.Localiser.LocalizeString("%StarTooltipRecoveryFromInvasionDisabledFormat", out this.RecoveryValue.Text);
					else
						AGEcontrol.Localiser.LocalizeString("%StarTooltipRecoveryFromInvasionFormat", out this.RecoveryValue.Text);
					float recovery = this.currentStarSystem.GetPropertyValue(SimulationObjectProperties.SystemInvasionRegeneration);
					// Recovery is rounded to one decimal. For example 2.345 becomes 23.45, then
					// 23, then 2.3.
					this.RecoveryValue.Text = this.RecoveryValue.Text.Replace("$Value", (Mathf.Round(recovery * 10.0f) * 0.1f).ToString());
					AGEcontrol.Localiser.LocalizeString("%StarTooltipControlFormat", out this.ControlValue.Text);
					this.ControlValue.Text = this.ControlValue.Text.Replace("$Value", Mathf.Round(this.currentStarSystem.SystemControl * 100).ToString());

					// The defense block goes below the outputs table and the production area, plus
					// the stacked area when that is visible. The gap is 8 without the stacked area
					// and 12 with it.
					if (this.StackedOverProductionArea.Visible)
						this.DefenseArea.Position.y = this.OutputsTable.Position.y + this.OutputsTable.Position.height + this.StackedOverProductionArea.Position.height + this.ProductionArea.Position.height + 12;
					else
						this.DefenseArea.Position.y = this.OutputsTable.Position.y + this.OutputsTable.Position.height + this.ProductionArea.Position.height + 8;

					// The shelter and anti-aircraft lines are filled only when both controls are
					// assigned, so a layout without them still works.
					if (this.DefenseShelterValue != null && this.DefenseAircraftValue != null)
					{
						AGEcontrol.Localiser.LocalizeString("%StarTooltipDefenseShelterFromInvasionFormat", out this.DefenseShelterValue.Text);
						this.DefenseShelterValue.Text = this.DefenseShelterValue.Text.Replace("$Value", Mathf.Ceil(this.currentStarSystem.GetPropertyValue("DefenseShelter")).ToString());
						AGEcontrol.Localiser.LocalizeString("%StarTooltipDefenseAntiAircraftFromInvasionFormat", out this.DefenseAircraftValue.Text);
						this.DefenseAircraftValue.Text = this.DefenseAircraftValue.Text.Replace("$Value", Mathf.Ceil(this.currentStarSystem.GetPropertyValue("DefenseAntiAircraft")).ToString());
					}

					this.PopulationTitle.Text = "%StarTooltipPopulationTitle";
					this.PopulationValue.Text = Mathf.Ceil(this.currentStarSystem.GetPropertyValue(SimulationObjectProperties.Population)) + AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.Population) + " / " + Mathf.Ceil(this.currentStarSystem.GetPropertyValue(SimulationObjectProperties.MaxSystemPopulation)) + AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.MaxPopulation);
                    
					// Any invader of the player's own system shows the invasion block. It is
					// placed below DefenseArea, whose y was set above.
					if (this.currentStarSystem.Invader != null)
					{	
						this.UpdateInvasionContent();
						this.InvasionArea.Visible = true;
						this.InvasionArea.Position.y = this.DefenseArea.Position.y + this.DefenseArea.Position.height + 4.0f;
					}

					// Each output row shows the property's symbol as text with its image cleared,
					// the value rounded down, and a corner texture named after the property plus
					// "Corner".
					for (int i = 0; i < this.outputProperties.Length; i++)
					{
						this.systemOutputSymbols[i].Image = null;
						this.systemOutputSymbols[i].Text = AGEmanager.Instance.FetchSymbol(this.outputProperties[i]);
						this.systemOutputValues[i].Text = Mathf.FloorToInt(this.currentStarSystem.GetPropertyValue(this.outputProperties[i])).ToString();
						this.systemOutputCorners[i].Image = AGEmanager.Instance.FindDynamicTexture(this.outputProperties[i] + "Corner", false);
					}

					// Only the first item in this system's construction queue is described.
					ConstructionQueue constructionQueue = this.currentStarSystem.Empire.DepartmentOfIndustry.GetConstructionQueueByStarSystem(this.currentStarSystem);
					if (constructionQueue.Length > 0)
					{
						Construction construction = constructionQueue.Peek();
						ShipDesign shipDesign = construction.ConstructibleElement as ShipDesign;
						string prefix = string.Empty;
						// Non-ship items built on a planet get a prefix made of the system name,
						// the localized planet number and " - ".
						if (construction.Context is Planet)
						{
							Planet planet = construction.Context as Planet;
							if (planet != null)
								prefix = planet.StarSystem.LocalizedName + " " + this.localizationDatatable.GetValue("%PlanetNb" + planet.Index) + " - ";
						}
						if (shipDesign == null)
							this.ProductionTitle.Text = prefix + this.localizationDatatable.GetValue(construction.ConstructibleElement._GuiDatatableElement.Title);
						else
						{
							AGEcontrol.Localiser.LocalizeString(shipDesign.LocalizedName, out this.ProductionTitle.Text);
							// Ship designs get their revision number appended only from revision 2
							// up. For example revision 3 gives "Name 3".
							if (shipDesign.ModelRevision > 1)
								this.ProductionTitle.Text += " " + shipDesign.ModelRevision;
						}
			
						this.ProductionTurnsSymbol.Visible = true;
						this.ProductionTurnsValue.Visible = true;
						// Non-negative estimates are raised to at least 1, so 0.4 turns shows as
						// 1. A value of -1 shows the infinite symbol instead.
						float turns = constructionQueue.GetConstructionRemainingTurn(construction);
						if (turns >= 0)
							turns = Mathf.Max(1f, turns);
						if (turns == -1)
							this.ProductionTurnsValue.Text = AGEmanager.Instance.FetchSymbol("Infinite");
						else
							this.ProductionTurnsValue.Text = turns.ToString();
					}
					else
					{
						this.ProductionTitle.Text = "%StarTooltipEmptyQueueTitle";
						this.ProductionTurnsSymbol.Visible = false;
						this.ProductionTurnsValue.Visible = false;
					}

					// The production area sits 4 units below the outputs table. When stacked
					// over-production is visible it sits below that area instead, with an 8-unit
					// gap.
					if (this.StackedOverProductionArea.Visible)
						this.ProductionArea.Position.y = this.OutputsTable.Position.y + this.OutputsTable.Position.height + this.StackedOverProductionArea.Position.height + 8;
					else
						this.ProductionArea.Position.y = this.OutputsTable.Position.y + this.OutputsTable.Position.height + 4;
				}
			}
		}

		// Update the height of the ToolTip
		this.AGEcontrol.Position.height = this.Margin + this.TitleArea.Position.height + this.Margin +
									(this.DescriptionLabel.Position.height + this.Margin) * Convert.ToSingle(this.DescriptionLabel.Visible) +
									(this.OutputsTable.Position.height + this.Margin) * Convert.ToSingle(this.OutputsTable.Visible) +
									(this.PopulationArea.Position.height + this.Margin) * Convert.ToSingle(this.PopulationArea.Visible) +
									(this.ProductionArea.Position.height + this.Margin) * Convert.ToSingle(this.ProductionArea.Visible) +
									 (this.DefenseArea.Position.height + this.Margin) * Convert.ToSingle(this.DefenseArea.Visible) +
									(this.InvasionArea.Position.height + this.Margin) * Convert.ToSingle(this.InvasionArea.Visible) +
									(this.StackedOverProductionArea.Position.height + this.Margin) * Convert.ToSingle(this.StackedOverProductionArea.Visible);
	}

	/// <summary>
	/// Fills the invasion area for the current system. It needs currentStarSystem to be set, so it
	/// is called only from SetTooltipContent.
	/// </summary>
	private void UpdateInvasionContent()
	{
		// Next turn's control loss, as a fraction of ControlMax.
		float controlLoss = this.currentStarSystem.GetControlLossForNextTurn() / this.currentStarSystem.ControlMax;
		// 999 stands for "never" when control is not dropping. Otherwise it is control divided by
		// loss, rounded up: 0.5 / 0.12 = 4.17 gives 5 turns.
		int turnsToLoseControl = 999;
		if (controlLoss > 0)
			turnsToLoseControl = Mathf.CeilToInt(this.currentStarSystem.SystemControl / controlLoss);
		float requiredMP = this.currentStarSystem.GetInvaderRequiredMPForInvasion();
		float complete = 1.0f - this.currentStarSystem.SystemControl;
		float mp = this.currentStarSystem.GetInvaderMP();
		// The invader's military power turns red when it is below the amount needed to invade.
		if (mp < requiredMP)
		    this.InvasionMPValue.Text = "#FF0000#" + Mathf.Floor(mp) + "#REVERT#" + AGEmanager.Instance.FetchSymbol("MilitaryPowerInvasion");
		else
			this.InvasionMPValue.Text = Mathf.Floor(mp) + AGEmanager.Instance.FetchSymbol("MilitaryPowerInvasion");

		this.MPTresholdValue.Text = Mathf.CeilToInt(requiredMP) + AGEmanager.Instance.FetchSymbol("MilitaryPower");
	    this.InvasionRemainingTurnsValue.Text = turnsToLoseControl + " " + AGEmanager.Instance.FetchSymbol("Turn");
		AGEcontrol.Localiser.LocalizeString("%StarTooltipInvasionProgressFormat", out this.InvasionCompleteValue.Text);
		// Progress is the share of control already lost. For example, control 0.37 gives 63.
		this.InvasionCompleteValue.Text = this.InvasionCompleteValue.Text.Replace("$Value", Mathf.Floor(complete * 100).ToString());
		AGEcontrol.Localiser.LocalizeString("%StarTooltipInvasionGainFormat", out this.InvasionGainValue.Text);
		// The per-turn gain is the control loss as a whole percent. For example 0.125 gives 12.
		this.InvasionGainValue.Text = this.InvasionGainValue.Text.Replace("$Value", Mathf.Floor(controlLoss * 100).ToString());
	}
}
