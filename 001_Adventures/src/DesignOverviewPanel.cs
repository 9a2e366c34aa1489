/*
 * Previews a ship design by building a throwaway fleet and ship inside the empire's simulation,
 * then reading the simulated properties (weight, special slots, health, power, cost, resources)
 * into labels, gauges and module category summaries. LoadGame builds one summary item per module
 * category listed in the registry and subscribes to turn events. Show and Refresh(params) tear
 * down any earlier preview, create the new fleet and ship, and then run the refresh routine picked
 * in the constructor (expansion or vanilla). Hide and Reset take the preview fleet back out of the
 * empire. The turn handlers detach the fleet while a turn ends and reattach it when the next turn
 * begins.
 */
using System;
using System.Collections.Generic;
using Cyrotor;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;

/// <summary>
/// Refresh uses requiredResources, allocated in Load, and moduleCategoriesMap and
/// fleetGUIDescriptor, filled in LoadGame, so both must run before the first Show or Refresh.
/// </summary>
public class DesignOverviewPanel : _Panel
{
	/// <summary>
	/// LoadGame sets the name text field's maximum length to the literal 18, which matches this
	/// value.
	/// </summary>
	public const int ShipDesignNameMaxChars = 18;

	/// <summary>
	/// Indexed in parallel with SpecialSlotLabelToggles; the expansion refresh reads indices 0 to 3
	/// of both arrays.
	/// </summary>
	public AGEcontrol[] SpecialSlotLabels;

	public AGEcontrolToggle[] SpecialSlotLabelToggles;

	public AGEcontrol DesignInvasionMilitaryPower;

	public AGEcontrol DesignAccuracy;

	public AGEcontrol DesignEvade;

	/// <summary>
	/// Static, so every instance of this panel shares one viewport tab; LoadGame creates and loads
	/// it only while it is still null.
	/// </summary>
	public static MilitaryViewportTab ShipDesignViewportTabInstance;

	public AGEcontrol ModulesTable;

	public AGEcontrol ModulesLocations;

	public AGEcontrol DesignName;

	public AGEcontrol DesignNameTextfieldBackdrop;

	public AGEcontrol DesignNameTextfield;

	public AGEcontrol DesignTonnage;

	public AGEcontrol DesignTonnageGauge;

	public AGEmodifierAlpha DesignTonnageGaugeModifier;

	public AGEcontrol DesignClass;

	public AGEcontrol DesignTotalPower;

	public AGEcontrol DesignCost;

	public AGEcontrol DesignCommandPoints;

	public AGEcontrol DesignHitPoints;

	public AGEmodifierAlpha ModifierAlpha;

	public Transform ModuleSummaryPrefab;

	public AGEcontrol DesignViewport;

	public AGEcontrol ResourceTable;

	public Transform ResourcePrefab;

	public AGEcontrol DesignSpecialSlot;

	public AGEcontrol DesignSpecialSlotGauge;

	public AGEmodifierAlpha DesignSpecialSlotGaugeModifier;

	/// <summary>
	/// Tonnage gauge tint while weight is within MaxWeight; InvalidTonnageColor is used once weight
	/// exceeds it.
	/// </summary>
	public Color ValidTonnageColor;

	public Color InvalidTonnageColor;

	/// <summary>
	/// Special slot gauge tint while the special slot weight is within its maximum;
	/// InvalidSpecialSlotColor is used once it is exceeded.
	/// </summary>
	public Color ValidSpecialSlotColor;

	public Color InvalidSpecialSlotColor;

	private object[] showingParameters;

	/// <summary>
	/// Set at turn end while the panel is displayed, so the next turn start knows to reattach the
	/// preview fleet.
	/// </summary>
	private bool hasBeenReseted;

	/// <summary>
	/// True between Show and Hide; the turn-ending handler acts only while it is set.
	/// </summary>
	private bool isDisplayed;

	/// <summary>
	/// Key of the descriptor that LoadGame fetches and CreateFleet adds to each preview fleet.
	/// </summary>
	public static StaticString FleetGuiDescriptor = "FleetGuiDescriptor";

	/// <summary>
	/// Registry value holding the category names separated by ';'.
	/// </summary>
	private static string moduleCategoriesPath = "/View/Gui/Panels/DesignOverviewPanel/ModuleCategories";

	/// <summary>
	/// Each category's keys are built as this prefix plus the category name plus
	/// simulationModulePath or moduleLocationPath.
	/// </summary>
	private static string designOverviewPanelPath = "/View/Gui/Panels/DesignOverviewPanel/";

	private static string simulationModulePath = "/SimulationModuleCategories";

	private static string moduleLocationPath = "/ModuleLocationIndex";

	/// <summary>
	/// Keyed by category name from the registry; a repeated name overwrites the earlier entry,
	/// although a summary item is still instantiated for it.
	/// </summary>
	private Dictionary<string, ModuleSummaryItem> moduleCategoriesMap;

	private SimulationObjectDescriptor fleetGUIDescriptor;

	/// <summary>
	/// Reused on each refresh: cleared, then filled with each distinct resource the design
	/// requires.
	/// </summary>
	private List<Resource> requiredResources;

	/// <summary>
	/// Revision text appended to the design name in Show, such as " 3" for revision 3, or empty.
	/// </summary>
	private string suffix = string.Empty;

	/// <summary>
	/// complete = true also reshows the shared viewport tab; false only updates labels, gauges and
	/// category items.
	/// </summary>
	public delegate void RefreshDelegate(bool complete = false);

	public Empire Empire
	{
		get;
		private set;
	}

	/// <summary>
	/// True when the design's Model is 0; Show then lets the player type a name in designer mode.
	/// </summary>
	public bool NewDesignMode
	{
		get;
		private set;
	}

	public Ship Ship
	{
		get;
		private set;
	}

	/// <summary>
	/// When set, Refresh edits a copy made by DepartmentOfDefense.CreateShipDesign instead of the
	/// passed design.
	/// </summary>
	public bool ShipDesignerMode
	{
		get;
		set;
	}

	public ShipDesign ShipDesign
	{
		get;
		private set;
	}

	/// <summary>
	/// Preview fleet owned by this panel: created in Refresh, added to the empire's simulation, and
	/// removed and cleared in Reset.
	/// </summary>
	private Fleet Fleet
	{
		get;
		set;
	}

	/// <summary>
	/// Bound once in the constructor and never reassigned, so the expansion check happens only when
	/// the panel is constructed.
	/// </summary>
	private DesignOverviewPanel.RefreshDelegate RefreshImpl
	{
		get;
		set;
	}

	/// <summary>
	/// Chooses Refresh_Xp1 when the expansion pack is activated, otherwise Refresh_Vanilla.
	/// </summary>
	public DesignOverviewPanel()
	{
		if (DLC.ExpansionPack.Activated)
		{
			this.RefreshImpl = new DesignOverviewPanel.RefreshDelegate(this.Refresh_Xp1);
		}
		else
		{
			this.RefreshImpl = new DesignOverviewPanel.RefreshDelegate(this.Refresh_Vanilla);
		}
	}

	public override void Load()
	{
		base.Load();
		// Created here rather than per refresh so the same list can be cleared and reused.
		this.requiredResources = new List<Resource>();
	}

	public override void LoadGame()
	{
		base.LoadGame();
		IGameService service = _Services.GetService<IGameService>();
		Registry registry = service.GameInfo.Registry;
		if (this.DesignNameTextfield != null)
		{
			// Same limit as ShipDesignNameMaxChars.
			this.DesignNameTextfield.GetComponent<AGEcontrolTextField>().TextMaxLength = 18;
		}
		// For a list such as "A;B", categoryNames becomes { "A", "B" } and one summary item is
		// built for each.
		string categoryList = registry.GetValue<string>(DesignOverviewPanel.moduleCategoriesPath);
		string[] categoryNames = categoryList.Split(new char[]
		{
			';'
		});
		this.moduleCategoriesMap = new Dictionary<string, ModuleSummaryItem>();
		for (int i = 0; i < categoryNames.Length; i++)
		{
			string categoryName = categoryNames[i];
			// An empty or absent module list leaves moduleNames null, and that null is passed to
			// InitModuleCategory.
			string moduleList = registry.GetValue<string>(DesignOverviewPanel.designOverviewPanelPath + categoryName + DesignOverviewPanel.simulationModulePath);
			string[] moduleNames = null;
			if (!string.IsNullOrEmpty(moduleList))
			{
				moduleNames = moduleList.Split(new char[]
				{
					';'
				});
			}
			// int.Parse throws if a category has no location index or a non-numeric one, so every
			// listed category needs this registry entry.
			int locationIndex = int.Parse(registry.GetValue<string>(DesignOverviewPanel.designOverviewPanelPath + categoryName + DesignOverviewPanel.moduleLocationPath));
			// Each summary item is a new prefab instance parented under ModulesTable; UnloadGame
			// destroys these children.
			Transform transform = UnityEngine.Object.Instantiate(this.ModuleSummaryPrefab) as Transform;
			transform.parent = this.ModulesTable.transform;
			this.moduleCategoriesMap[categoryName] = transform.GetComponent<ModuleSummaryItem>();
			this.moduleCategoriesMap[categoryName].InitModuleCategory(categoryName, moduleNames);
			if (this.ModulesLocations != null)
			{
				// Names carry the registry index i, giving each instance a distinct name that
				// follows registry order.
				transform.name = "ZZCategory" + i;
			}
			transform.GetComponent<AGEcontrol>().Init();
			if (this.ModulesLocations != null)
			{
				string name = "ModuleLocation" + locationIndex;
				Transform location = this.ModulesLocations.transform.Find(name);
				if (location != null)
				{
					// The category item is placed 4 units right of and below the matching
					// ModuleLocation anchor; if no anchor with that name exists, its position is
					// left as it is.
					Rect privatePosition = location.GetComponent<AGEcontrol>().GetPrivatePosition();
					this.moduleCategoriesMap[categoryName].MainControl.Position.x = privatePosition.x + 4f;
					this.moduleCategoriesMap[categoryName].MainControl.Position.y = privatePosition.y + 4f;
				}
			}
			else
			{
				// Without location anchors there is nothing to connect to, so both connector
				// visuals are hidden.
				this.moduleCategoriesMap[categoryName].ConnectorTarget.Visible = false;
				this.moduleCategoriesMap[categoryName].ModuleConnector.Visible = false;
			}
		}
		// The table is sorted only when it carries an AGEformTable component.
		if (this.ModulesTable.GetComponent<AGEformTable>() != null)
		{
			this.ModulesTable.GetComponent<AGEformTable>().Sort();
		}
		// Only the first panel to load creates and loads the shared viewport tab.
		if (DesignOverviewPanel.ShipDesignViewportTabInstance == null)
		{
			DesignOverviewPanel.ShipDesignViewportTabInstance = this.DesignViewport.GetComponent<MilitaryViewportTab>();
			DesignOverviewPanel.ShipDesignViewportTabInstance.Load();
		}
		// Every preview fleet gets this descriptor in CreateFleet, so it must be fetched before
		// any Show.
		IDatatable<SimulationObjectDescriptor> datatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
		this.fleetGUIDescriptor = datatable.GetValue(DesignOverviewPanel.FleetGuiDescriptor);
		// Matched by the removals in UnloadGame.
		service.TurnEnding += new GameManager.EventHandler(this.GameService_TurnEnding);
		service.TurnBegun += new GameManager.EventHandler(this.GameService_TurnBegun);
	}

	public override void UnloadGame()
	{
		// Destroys each child that carries a ModuleSummaryItem, which includes the category items
		// built in LoadGame.
		for (int i = 0; i < this.ModulesTable.GetChildrenControls().Count; i++)
		{
			ModuleSummaryItem moduleSummaryItem = this.ModulesTable.GetChildrenControls()[i].GetComponent<ModuleSummaryItem>();
			if (moduleSummaryItem != null)
			{
				UnityEngine.Object.Destroy(moduleSummaryItem.gameObject);
			}
		}
		// Fleet is cleared without being removed from the empire here; Hide calls Reset, which
		// does that removal.
		this.moduleCategoriesMap = null;
		this.Empire = null;
		this.Ship = null;
		this.ShipDesign = null;
		this.Fleet = null;
		base.UnloadGame();
		IGameService service = _Services.GetService<IGameService>();
		Diagnostics.Assert(!(service == null));
		// Removing a new delegate over the same method and target takes off the handler added in
		// LoadGame.
		service.TurnEnding -= new GameManager.EventHandler(this.GameService_TurnEnding);
		service.TurnBegun -= new GameManager.EventHandler(this.GameService_TurnBegun);
	}

	public override void Hide()
	{
		// Reset runs before the base hide so the preview fleet leaves the empire at once, even
		// while the fade-out plays.
		this.Reset();
		base.Hide();
		// If the control is still visible after the base hide, a reverse fade starts and Update
		// finishes the hide when it completes.
		if (this.AGEcontrol.Visible)
		{
			this.ModifierAlpha.StartAnimationReverse();
		}
		if (DesignOverviewPanel.ShipDesignViewportTabInstance != null)
		{
			DesignOverviewPanel.ShipDesignViewportTabInstance.Hide();
		}
		this.isDisplayed = false;
	}

	/// <summary>
	/// Expects exactly two arguments: an Empire, then either a Ship or a ShipDesign. The given
	/// object is never displayed directly; a new preview ship built from its design is shown.
	/// </summary>
	public void Refresh(params object[] parameters)
	{
		// Drops any earlier preview first; otherwise the assert below that Fleet is null would
		// fail and the old fleet would stay in the empire.
		this.Reset();
		Diagnostics.Assert(null != parameters, "[DesignOverviewPanel] Refresh: invalid null parameters.");
		Diagnostics.Assert(parameters.Length == 2, "[DesignOverviewPanel] Refresh: invalid parameters count; expecting 2 (empire, ship or ship design).");
		this.Empire = (parameters[0] as Empire);
		Diagnostics.Assert(null != this.Empire, "[DesignOverviewPanel] Refresh: invalid first parameter; expecting an empire.");
		// A Ship argument contributes its design; anything else is cast to ShipDesign, giving null
		// for an unrelated type.
		Ship ship = parameters[1] as Ship;
		if (ship != null)
		{
			this.ShipDesign = ship.ShipDesign;
		}
		else
		{
			this.ShipDesign = (parameters[1] as ShipDesign);
		}
		if (this.ShipDesignerMode)
		{
			// In designer mode the panel works on a copy, so edits do not alter the passed design.
			this.ShipDesign = this.Empire.DepartmentOfDefense.CreateShipDesign(this.ShipDesign);
		}
		Diagnostics.Assert(null == this.Fleet);
		this.Fleet = this.CreateFleet();
		this.Ship = this.CreateShip(this.ShipDesign, this.Fleet);
		// A preview of a bare design starts at full health through ResetHealth; a preview of an
		// existing ship gets health equal to that ship's MaxHealth.
		if (ship == null)
		{
			this.Ship.ResetHealth();
		}
		else
		{
			this.Ship.SimulationObject.SetPropertyValue(SimulationObjectProperties.Health, ship.GetPropertyValue(SimulationObjectProperties.MaxHealth));
		}
		// The bool argument binds to the Refresh(bool) overload, so this is a complete refresh
		// that also shows the viewport tab.
		this.Refresh(true);
		this.ShowDummyConnectors();
	}

	/// <summary>
	/// Delegates to the routine chosen in the constructor; the turn-begun handler calls it with
	/// false.
	/// </summary>
	public void Refresh(bool complete = false)
	{
		this.RefreshImpl(complete);
	}

	public void Refresh_Xp1(bool complete = false)
	{
		// Recomputed on every refresh, so Show reads a value that matches the current design.
		this.NewDesignMode = (0u == this.ShipDesign.Model);
		AGEcontrol.Localiser.LocalizeString("%MilitaryShipDesignTonnageFormat", out this.DesignTonnage.Text);
		float weight = this.Ship.GetPropertyValue(SimulationObjectProperties.Weight);
		float maxWeight = this.Ship.GetPropertyValue(SimulationObjectProperties.MaxWeight);
		this.DesignTonnage.Text = this.DesignTonnage.Text.Replace("$Current", GuiHelpers.FormatGui(weight, false, true));
		this.DesignTonnage.Text = this.DesignTonnage.Text.Replace("$Max", GuiHelpers.FormatGui(maxWeight, false, false));
		// Skipped when MaxWeight is 0 to avoid dividing by zero. Weight 45 of 60 gives floor(75) =
		// 75 percent; weight 120 of 100 turns the gauge invalid, clamps weight to 100 and gives
		// 100 percent.
		if (this.DesignTonnageGauge != null && maxWeight != 0f)
		{
			if (weight > maxWeight)
			{
				this.DesignTonnageGauge.LocalColor = this.InvalidTonnageColor;
				this.DesignTonnageGaugeModifier.StartAnimation();
				weight = maxWeight;
			}
			else
			{
				this.DesignTonnageGauge.LocalColor = this.ValidTonnageColor;
				this.DesignTonnageGaugeModifier.Reset();
			}
			this.DesignTonnageGauge.GetComponent<AGEformAnchor>().PercentRight = Mathf.FloorToInt(100f * weight / maxWeight);
		}
		if (null != this.DesignSpecialSlot)
		{
			AGEcontrol.Localiser.LocalizeString("%MilitaryShipDesignTonnageFormat", out this.DesignSpecialSlot.Text);
			float specialSlotWeight = this.Ship.GetPropertyValue(SimulationObjectProperties.SpecialSlotWeight);
			float maxSpecialSlotWeight = this.Ship.GetPropertyValue(SimulationObjectProperties.MaxSpecialSlotWeight);
			this.DesignSpecialSlot.Text = this.DesignSpecialSlot.Text.Replace("$Current", GuiHelpers.FormatGui(specialSlotWeight, false, true));
			this.DesignSpecialSlot.Text = this.DesignSpecialSlot.Text.Replace("$Max", GuiHelpers.FormatGui(maxSpecialSlotWeight, false, false) + AGEmanager.Instance.FetchSymbol("Weight"));
			// A toggle is shown only for index i with maxSpecialSlotWeight <= i <
			// specialSlotWeight. With a maximum of 2 and a weight of 3, only i = 2 shows its
			// toggle and the "exceeded capacity" tooltip.
			if (maxSpecialSlotWeight > float.Epsilon)
			{
				for (int i = 0; i < 4; i++)
				{
					if (i < maxSpecialSlotWeight || i >= specialSlotWeight)
					{
						this.SpecialSlotLabelToggles[i].Visible = false;
						this.SpecialSlotLabelToggles[i].State = false;
						this.SpecialSlotLabels[i].Tooltip = string.Empty;
					}
					else
					{
						this.SpecialSlotLabelToggles[i].Visible = true;
						this.SpecialSlotLabelToggles[i].State = true;
						this.SpecialSlotLabelToggles[i].GetComponent<AGEmodifierAlpha>().StartAnimation();
						this.SpecialSlotLabels[i].Tooltip = "General:ExceededCapacityModuleSpecialization";
					}
				}
				// Same clamp as the tonnage gauge: an overweight value is drawn as full in the
				// invalid color.
				if (specialSlotWeight > maxSpecialSlotWeight)
				{
					this.DesignSpecialSlotGauge.LocalColor = this.InvalidSpecialSlotColor;
					this.DesignSpecialSlotGaugeModifier.StartAnimation();
					specialSlotWeight = maxSpecialSlotWeight;
				}
				else
				{
					this.DesignSpecialSlotGauge.LocalColor = this.ValidSpecialSlotColor;
					this.DesignSpecialSlotGaugeModifier.Reset();
				}
				this.DesignSpecialSlotGauge.GetComponent<AGEformAnchor>().PercentRight = Mathf.FloorToInt(100f * specialSlotWeight / maxSpecialSlotWeight);
			}
			else
			{
				// With no special slot capacity the gauge is drawn full and the toggles are left
				// as they were.
				this.DesignSpecialSlotGauge.GetComponent<AGEformAnchor>().PercentRight = 100f;
			}
		}
		// The label pass below runs only for exactly four labels.
		if (this.SpecialSlotLabels.Length == 4)
		{
			int labelIndex = 0;
			// With a maximum of 3 and one special module of weight 1, label 0 shows a filled slot,
			// labels 1 and 2 show unlocked slots and label 3 shows a locked slot.
			int unlockedSlotCount = Mathf.RoundToInt(this.Ship.GetPropertyValue(SimulationObjectProperties.MaxSpecialSlotWeight));
			Diagnostics.Assert(4 >= unlockedSlotCount);
			Diagnostics.Assert(4 == this.SpecialSlotLabels.Length);
			foreach (KeyValuePair<Module, int> keyValuePair in this.Ship.ShipDesign.Modules)
			{
				if (keyValuePair.Key.ModuleFamily == SpecialModule.SpecialModuleFamily)
				{
					// Each special module fills as many labels as its count times its
					// SpecialSlotWeight. Two modules of weight 1 fill two labels in a row, so labelIndex
					// keeps running across modules.
					for (int j = 0; j < keyValuePair.Value * keyValuePair.Key.SpecialSlotWeight; j++)
					{
						this.SpecialSlotLabels[labelIndex].Text = string.Empty;
						// A label whose toggle is set keeps the exceeded-capacity tooltip set
						// above rather than the module tooltip.
						if (!this.SpecialSlotLabelToggles[labelIndex].State)
						{
							this.SpecialSlotLabels[labelIndex].Tooltip = "ShipModule:" + keyValuePair.Key.Name;
							this.SpecialSlotLabels[labelIndex].TooltipClientData = new object[]
							{
								this.Empire,
								this.Ship
							};
						}
						this.SpecialSlotLabels[labelIndex++].Image = AGEmanager.Instance.FindDynamicTexture("fulfilledSlot", false);
					}
				}
			}
			// Runs only when the modules filled fewer labels than the unlocked count.
			while (labelIndex < unlockedSlotCount)
			{
				this.SpecialSlotLabels[labelIndex].Tooltip = "General:UnlockedSlotModuleSpecialization";
				this.SpecialSlotLabels[labelIndex++].Image = AGEmanager.Instance.FindDynamicTexture("unlockedSlot", false);
			}
			while (labelIndex < this.SpecialSlotLabels.Length)
			{
				this.SpecialSlotLabels[labelIndex].Tooltip = "General:LockedSlotModuleSpecialization";
				this.SpecialSlotLabels[labelIndex++].Image = AGEmanager.Instance.FindDynamicTexture("lockedSlot", false);
			}
		}
		// The hull title is shown in upper case and shortened with '.' to fit the DesignClass
		// control.
		AGEutils.TruncateString(AGEcontrol.Localiser.LocalizeString(this.ShipDesign.Hull._GuiDatatableElement.Title).ToUpper(), this.DesignClass, ref this.DesignClass.Text, '.');
		if (this.DesignTotalPower != null)
		{
			this.DesignTotalPower.Text = Mathf.FloorToInt(this.Ship.GetPropertyValue(SimulationObjectProperties.MilitaryPower)).ToString();
		}
		if (this.DesignCommandPoints != null)
		{
			this.DesignCommandPoints.Text = Mathf.FloorToInt(this.Ship.GetPropertyValue(SimulationObjectProperties.CommandPoint)).ToString();
		}
		// A maximum health of 0 or below shows "0".
		float maxHealth = this.Ship.GetPropertyValue(SimulationObjectProperties.MaxHealth);
		if (maxHealth > 0f)
		{
			this.DesignHitPoints.Text = Mathf.FloorToInt(maxHealth).ToString();
		}
		else
		{
			this.DesignHitPoints.Text = "0";
		}
		if (null != this.DesignInvasionMilitaryPower)
		{
			float invasionPower = this.Ship.GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion);
			// Rounds up, so an invasion power of 2.1 shows as 3.
			this.DesignInvasionMilitaryPower.Text = Mathf.CeilToInt(invasionPower).ToString();
		}
		if (null != this.DesignAccuracy)
		{
			float accuracy = this.Ship.GetPropertyValue(SimulationObjectProperties.Accuracy);
			this.DesignAccuracy.Text = GuiHelpers.FormatGui(accuracy, true, false);
		}
		if (null != this.DesignEvade)
		{
			float evade = this.Ship.GetPropertyValue(SimulationObjectProperties.Evade);
			this.DesignEvade.Text = GuiHelpers.FormatGui(evade, true, false);
		}
		// The total cost is shown with the "Industry" symbol after it.
		float cost = this.ShipDesign.GetCost(this.Empire, null);
		this.DesignCost.Text = GuiHelpers.FormatGui(cost, false, false) + " " + AGEmanager.Instance.FetchSymbol("Industry");
		IDatatable<Resource> datatable = _Datatables.GetDatatable<IDatatable<Resource>>();
		if (this.ResourceTable != null)
		{
			// Duplicate prerequisites resolve to the same resource and are listed once.
			this.requiredResources.Clear();
			for (int k = 0; k < this.ShipDesign.ResourcesPrerequisites.Length; k++)
			{
				Resource value = datatable.GetValue(this.ShipDesign.ResourcesPrerequisites[k]);
				if (!this.requiredResources.Contains(value))
				{
					this.requiredResources.Add(value);
				}
			}
			// Controls are only ever added, never destroyed, so the table grows to the largest
			// resource count seen and extra children are hidden.
			for (int l = this.ResourceTable.GetChildrenControls().Count; l < this.requiredResources.Count; l++)
			{
				Transform transform = UnityEngine.Object.Instantiate(this.ResourcePrefab) as Transform;
				transform.name = "Resource" + l.ToString("D2");
				transform.parent = this.ResourceTable.transform;
				AGEcontrol control = transform.GetComponent<AGEcontrol>();
				control.Init();
				control.Position.width = 16f;
			}
			// With 3 child controls and 1 required resource, child 0 is shown and children 1 and 2
			// are hidden.
			for (int m = 0; m < this.ResourceTable.GetChildrenControls().Count; m++)
			{
				if (m < this.requiredResources.Count)
				{
					this.ResourceTable.GetChildrenControls()[m].Visible = true;
					this.ResourceTable.GetChildrenControls()[m].Text = AGEmanager.Instance.FetchSymbol(this.requiredResources[m].Name);
					this.ResourceTable.GetChildrenControls()[m].Tooltip = "Resource:" + this.requiredResources[m].Name;
					this.ResourceTable.GetChildrenControls()[m].TooltipClientData = this.Empire;
				}
				else
				{
					this.ResourceTable.GetChildrenControls()[m].Visible = false;
				}
			}
		}
		// Each category item reads the preview ship, so it must be refreshed after the ship exists
		// and its properties are set.
		foreach (KeyValuePair<string, ModuleSummaryItem> keyValuePair in this.moduleCategoriesMap)
		{
			keyValuePair.Value.SetContentCategory(this.Empire, this.Ship);
		}
		// Only a complete refresh passes the empire, the preview ship and the category map to the
		// shared viewport tab.
		if (complete && DesignOverviewPanel.ShipDesignViewportTabInstance != null)
		{
			DesignOverviewPanel.ShipDesignViewportTabInstance.ShipDesignViewport = this.DesignViewport;
			object[] parameters = new object[]
			{
				this.Empire,
				this.Ship,
				this.moduleCategoriesMap
			};
			DesignOverviewPanel.ShipDesignViewportTabInstance.Show(parameters);
		}
	}

	/// <summary>
	/// Unlike the expansion routine, this has no special slots, invasion power, accuracy or evade,
	/// appends unit symbols to the numbers, and reads command points from the hull.
	/// </summary>
	public void Refresh_Vanilla(bool complete = false)
	{
		this.NewDesignMode = (0u == this.ShipDesign.Model);
		AGEcontrol.Localiser.LocalizeString("%MilitaryShipDesignTonnageFormat", out this.DesignTonnage.Text);
		float weight = this.Ship.GetPropertyValue(SimulationObjectProperties.Weight);
		float maxWeight = this.Ship.GetPropertyValue(SimulationObjectProperties.MaxWeight);
		this.DesignTonnage.Text = this.DesignTonnage.Text.Replace("$Current", GuiHelpers.FormatGui(weight, false, true));
		// Here the weight symbol is appended after the maximum tonnage.
		this.DesignTonnage.Text = this.DesignTonnage.Text.Replace("$Max", GuiHelpers.FormatGui(maxWeight, false, false) + AGEmanager.Instance.FetchSymbol("Weight"));
		if (this.DesignTonnageGauge != null && maxWeight != 0f)
		{
			if (weight > maxWeight)
			{
				this.DesignTonnageGauge.LocalColor = this.InvalidTonnageColor;
				this.DesignTonnageGaugeModifier.StartAnimation();
				weight = maxWeight;
			}
			else
			{
				this.DesignTonnageGauge.LocalColor = this.ValidTonnageColor;
				this.DesignTonnageGaugeModifier.Reset();
			}
			this.DesignTonnageGauge.GetComponent<AGEformAnchor>().PercentRight = Mathf.FloorToInt(100f * weight / maxWeight);
		}
		AGEutils.TruncateString(AGEcontrol.Localiser.LocalizeString(this.ShipDesign.Hull._GuiDatatableElement.Title).ToUpper(), this.DesignClass, ref this.DesignClass.Text, '.');
		if (this.DesignTotalPower != null)
		{
			this.DesignTotalPower.Text = Mathf.FloorToInt(this.Ship.GetPropertyValue(SimulationObjectProperties.MilitaryPower)).ToString() + AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.MilitaryPower);
		}
		if (this.DesignCommandPoints != null)
		{
			// Uses the hull's CommandPoint value instead of the ship's simulated property.
			this.DesignCommandPoints.Text = this.ShipDesign.Hull.CommandPoint.ToString() + AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.CommandPoint);
		}
		float maxHealth = this.Ship.GetPropertyValue(SimulationObjectProperties.MaxHealth);
		if (maxHealth > 0f)
		{
			// Shows the maximum as both current and maximum, so 250 reads "250/250" plus the
			// health symbol.
			this.DesignHitPoints.Text = GuiHelpers.FormatGui(maxHealth, false, false) + "/" + GuiHelpers.FormatGui(maxHealth, false, false) + " " + AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.MaxHealth);
		}
		else
		{
			this.DesignHitPoints.Text = "0";
		}
		float cost = this.ShipDesign.GetCost(this.Empire, null);
		this.DesignCost.Text = GuiHelpers.FormatGui(cost, false, false) + " " + AGEmanager.Instance.FetchSymbol("Industry");
		if (this.ResourceTable != null)
		{
			IDatatable<Resource> datatable = _Datatables.GetDatatable<IDatatable<Resource>>();
			this.requiredResources.Clear();
			for (int i = 0; i < this.ShipDesign.ResourcesPrerequisites.Length; i++)
			{
				Resource resource = datatable.GetValue(this.ShipDesign.ResourcesPrerequisites[i]);
				if (!this.requiredResources.Contains(resource))
				{
					this.requiredResources.Add(resource);
				}
			}
			for (int j = this.ResourceTable.GetChildrenControls().Count; j < this.requiredResources.Count; j++)
			{
				Transform transform = UnityEngine.Object.Instantiate(this.ResourcePrefab) as Transform;
				transform.name = "Resource" + j.ToString("D2");
				transform.parent = this.ResourceTable.transform;
				AGEcontrol control = transform.GetComponent<AGEcontrol>();
				control.Init();
				control.Position.width = 16f;
			}
			for (int k = 0; k < this.ResourceTable.GetChildrenControls().Count; k++)
			{
				if (k < this.requiredResources.Count)
				{
					this.ResourceTable.GetChildrenControls()[k].Visible = true;
					this.ResourceTable.GetChildrenControls()[k].Text = AGEmanager.Instance.FetchSymbol(this.requiredResources[k].Name);
					this.ResourceTable.GetChildrenControls()[k].Tooltip = "Resource:" + this.requiredResources[k].Name;
					this.ResourceTable.GetChildrenControls()[k].TooltipClientData = this.Empire;
				}
				else
				{
					this.ResourceTable.GetChildrenControls()[k].Visible = false;
				}
			}
		}
		foreach (KeyValuePair<string, ModuleSummaryItem> keyValuePair in this.moduleCategoriesMap)
		{
			keyValuePair.Value.SetContentCategory(this.Empire, this.Ship);
		}
		if (complete && DesignOverviewPanel.ShipDesignViewportTabInstance != null)
		{
			DesignOverviewPanel.ShipDesignViewportTabInstance.ShipDesignViewport = this.DesignViewport;
			object[] parameters = new object[]
			{
				this.Empire,
				this.Ship,
				this.moduleCategoriesMap
			};
			DesignOverviewPanel.ShipDesignViewportTabInstance.Show(parameters);
		}
	}

	/// <summary>
	/// Starts the fade-in before the refresh; Refresh(parameters) creates the preview, and only
	/// after it has run are NewDesignMode and ShipDesign available to the naming code below.
	/// </summary>
	public override void Show(params object[] parameters)
	{
		this.ModifierAlpha.StartAnimation();
		this.showingParameters = parameters;
		this.isDisplayed = true;
		this.hasBeenReseted = false;
		base.Show(parameters);
		this.Refresh(parameters);
		// A new design in designer mode swaps the name label for an editable text field, filled
		// with the upper-cased localized design name, and gives it focus.
		if (this.ShipDesignerMode && this.NewDesignMode)
		{
			this.DesignName.Visible = false;
			this.DesignNameTextfieldBackdrop.Visible = true;
			this.DesignNameTextfield.Visible = true;
			AGEcontrol.Localiser.LocalizeString(this.ShipDesign.LocalizedName, out this.DesignNameTextfield.Text);
			if (!string.IsNullOrEmpty(this.DesignNameTextfield.Text))
			{
				this.DesignNameTextfield.Text = this.DesignNameTextfield.Text.ToUpper();
			}
			this.DesignNameTextfield.GainFocus();
		}
		else
		{
			this.DesignName.Visible = true;
			this.suffix = string.Empty;
			// Revision 1 or 0 shows no number; revision 3 appends " 3", which
			// TruncateStringWithSuffix is given apart from the name.
			if (this.ShipDesign.ModelRevision > 1u)
			{
				this.suffix = " " + this.ShipDesign.ModelRevision.ToString();
			}
			AGEutils.TruncateStringWithSuffix(this.ShipDesign.LocalizedName.ToUpper(), this.suffix, this.DesignName, ref this.DesignName.Text, '.');
			// Panels without a text field backdrop leave both text field controls as they are.
			if (this.DesignNameTextfieldBackdrop != null)
			{
				this.DesignNameTextfieldBackdrop.Visible = false;
				this.DesignNameTextfield.Visible = false;
			}
		}
	}

	/// <summary>
	/// Finishes a fade-out started by Hide: once the reverse animation is complete the base hide
	/// runs again.
	/// </summary>
	protected virtual void Update()
	{
		if (this.AGEcontrol.Visible && this.ModifierAlpha.IsStarted() && this.ModifierAlpha.IsReverse() && this.ModifierAlpha.IsComplete())
		{
			base.Hide();
			// Resetting the modifier means a visible panel later fails the IsStarted check, so
			// this block does not repeat on every frame.
			this.ModifierAlpha.Reset();
		}
	}

	/// <summary>
	/// Fades out the connector visuals of every category item, the reverse of ShowDummyConnectors.
	/// </summary>
	private void HideDummyConnectors()
	{
		foreach (KeyValuePair<string, ModuleSummaryItem> keyValuePair in this.moduleCategoriesMap)
		{
			keyValuePair.Value.ConnectorTarget.GetComponent<AGEmodifierAlpha>().StartAnimationReverse();
			keyValuePair.Value.ModuleConnector.GetComponent<AGEmodifierAlpha>().StartAnimationReverse();
		}
	}

	/// <summary>
	/// Undoes the simulation changes made by Refresh. Empire is used without a null check, and is
	/// set whenever a Fleet exists, because Refresh assigns Empire before creating the fleet.
	/// </summary>
	private void Reset()
	{
		if (this.Fleet != null)
		{
			if (this.Ship != null)
			{
				this.Fleet.SimulationObject.RemoveObject(this.Ship.SimulationObject);
			}
			// The empire's properties are refreshed once the fleet is gone, so the preview no
			// longer affects them.
			this.Empire.SimulationObject.RemoveObject(this.Fleet.SimulationObject);
			this.Fleet = null;
			this.Empire.RefreshLocalProperties(false);
		}
		// These are cleared even when no fleet existed, so every refresh starts from nulls.
		this.Ship = null;
		this.ShipDesign = null;
	}

	/// <summary>
	/// The fleet is created through the empire's DepartmentOfDefense under the name
	/// "DesignOverviewPanel" and given the GUI descriptor loaded in LoadGame.
	/// </summary>
	private Fleet CreateFleet()
	{
		Fleet fleet = this.Empire.DepartmentOfDefense.CreateFleetIndirect("DesignOverviewPanel", string.Empty, -1);
		fleet.AddDescriptor(this.fleetGUIDescriptor);
		fleet.SimulationObject.RefreshProperties();
		return fleet;
	}

	/// <summary>
	/// The ship is added to the fleet and the fleet's properties are refreshed so the values
	/// Refresh reads include the fleet's effects.
	/// </summary>
	private Ship CreateShip(ShipDesign shipDesign, Fleet fleet)
	{
		Ship ship = shipDesign.CreateShip(-1);
		fleet.SimulationObject.AddObject(ship.SimulationObject);
		fleet.SimulationObject.RefreshProperties();
		return ship;
	}

	private void ShowDummyConnectors()
	{
		foreach (KeyValuePair<string, ModuleSummaryItem> keyValuePair in this.moduleCategoriesMap)
		{
			keyValuePair.Value.ConnectorTarget.GetComponent<AGEmodifierAlpha>().StartAnimation();
			keyValuePair.Value.ModuleConnector.GetComponent<AGEmodifierAlpha>().StartAnimation();
		}
	}

	/// <summary>
	/// While the panel is displayed, the preview fleet is taken out of the empire during turn end,
	/// and the empire's properties are refreshed without it.
	/// </summary>
	private void GameService_TurnEnding(IGameService gameService)
	{
		if (this.isDisplayed)
		{
			if (this.Fleet != null)
			{
				this.Empire.SimulationObject.RemoveObject(this.Fleet.SimulationObject);
				this.Empire.RefreshLocalProperties(false);
			}
			// Set even when there is no fleet, so TurnBegun always clears it.
			this.hasBeenReseted = true;
		}
	}

	/// <summary>
	/// Puts back the fleet removed at turn end and refreshes the empire, then updates the panel
	/// without reshowing the viewport tab.
	/// </summary>
	private void GameService_TurnBegun(IGameService gameService)
	{
		if (this.hasBeenReseted)
		{
			if (this.Fleet != null)
			{
				this.Empire.SimulationObject.AddObject(this.Fleet.SimulationObject);
				this.Empire.RefreshLocalProperties(false);
				// The false argument binds to Refresh(bool), so labels and gauges update but the
				// viewport tab is not shown again.
				this.Refresh(false);
			}
			this.hasBeenReseted = false;
		}
	}
}
