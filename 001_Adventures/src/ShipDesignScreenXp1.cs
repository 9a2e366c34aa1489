/*
 * Lets the player build or edit one empire's ship design by picking a hull and adding or removing
 * modules grouped into family tabs. LoadGame reads the module and hull datatables, builds the
 * family-to-category map and creates the family tabs and hull toggles. Show receives the empire
 * and a reference design, hands them to DesignOverViewPanel and refreshes every list. Every edit
 * callback changes DesignOverViewPanel.ShipDesign, refreshes the panel and module items, and
 * recomputes whether the create/apply button is enabled. UnloadGame destroys the created controls
 * so that LoadGame can be run again.
 */
using System;
using System.Collections.Generic; 
using UnityEngine;

public class ShipDesignScreenXp1 : _Screen
{
	public DesignOverviewPanel DesignOverViewPanel = null;
	public AGEcontrol CategoryTogglesTable = null;
	public AGEcontrolScrollView AvailableModulesScrollview = null;
	public AGEcontrol AvailableModulesTable = null;
	public AGEcontrol ShipClassPanel = null;
	public AGEcontrol ShipClassTable = null;
	public AGEcontrol ScrollViewFocus = null;
	public AGEcontrolButton CreateButton = null;
	public Transform ModuleCategoryTogglePrefab = null;
	public Transform ShipClassPrefab = null;
	public Transform ModuleDesignItemPrefab = null;

	/// <summary>
	/// Raised by every edit and cleared by create or confirmed discard; OnCloseCB asks for
	/// confirmation while it is set, and IsCreateValid reads it when editing an existing design.
	/// </summary>
	public bool DesignModified = false;

	private Datatable<Hull> hullBase = null;
	private Datatable<Module> moduleBase = null;

	/// <summary>
	/// Maps a module family to the distinct categories of the modules in it; the key
	/// "WeaponModule,DefenseModule" joins two families and is expanded by splitting on commas in
	/// RefreshAvailableModules.
	/// </summary>
	private Dictionary<string, List<string>> moduleFamiliesMap = null;
	public Color ValidNameColor = Color.blue;
	public Color InvalidNameColor = Color.red;
	/// <summary>
	/// The family key whose categories fill the available modules table, set by the tab with
	/// CharCode 0 at load and by OnFamilyToggleCB afterwards.
	/// </summary>
	private string currentFamily = string.Empty;

	/// <summary>
	/// Set in Load, and read by OnCloseCB when it checks the modified flag and registers the
	/// confirmation callback.
	/// </summary>
	static public ShipDesignScreenXp1 Instance = null;

	//! \return the empire this screen is showing.
	public Empire Empire { get; private set; }
	/// <summary>
	/// if the player is creating a new design, this is set to the empty design that is copied.
	/// if the player is editing a design this is set to the design being edited.
	/// in either case this - the design copied or edited - should never be modified.
	/// </summary>
	public ShipDesign ReferenceShipDesign { get; private set; }

	public override void Load()
	{
		base.Load();

		// Published before the overview panel loads, so anything that reads Instance during that
		// load finds this screen.
		Instance = this;
		DesignOverViewPanel.Load();
	}

	/// <summary>
	/// Controls are sized from the layout, so a loaded screen is torn down and rebuilt after a
	/// resolution change; FinalPassInit runs between unload and load.
	/// </summary>
	public override void OnResolutionChanged(Resolution resolution)
	{
		if (IsGameLoaded)
		{
			UnloadGame();
			AGEmanager.Instance.FinalPassInit();
			LoadGame();
		}
	}

	/// <summary>
	/// Builds the family map, the family tabs and the hull toggles; UnloadGame must run before this
	/// is called again, or a second set of tabs and toggles is added.
	/// </summary>
	public override void LoadGame()
	{
		base.LoadGame();

		// Rebuilt on every load, so family keys come only from the current module datatable plus
		// the combined key added below.
		moduleFamiliesMap = new Dictionary<string, List<string>>();

		moduleBase = _Datatables.GetDatatable<ModuleDatatable>();
		
		// Retrieve all USED module category from the moduleBase.
		Module[] Modules = moduleBase.GetValues();
		string category = string.Empty;
		string familly = string.Empty;
		// The combined key gets an empty category list; its categories come from splitting it, so
		// each comma-separated part must also be a key in this map or the lookup in
		// RefreshAvailableModules throws.
		moduleFamiliesMap.Add("WeaponModule,DefenseModule", new List<string>());
		for (int i = 0; i < Modules.Length; ++i)
		{
			category = Modules[i].Category;
			familly = Modules[i].ModuleFamily;
			// Modules with no family get no tab. Example: two modules with family "WeaponModule"
			// and categories "Beam", "Beam" leave only ["Beam"] under that key.
			if (!string.IsNullOrEmpty(familly))
			{
				if (!moduleFamiliesMap.ContainsKey(familly))
					moduleFamiliesMap.Add(familly, new List<string>());
				if (!moduleFamiliesMap[familly].Contains(category))
					moduleFamiliesMap[familly].Add(category);
			}
		}

		// Init categories toggles array.
		IGuiInfoDatatable guiInfoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();

		// Count the number of available module family.
		int moduleFamilyCount = 0;
		// The width computation below needs the number of tabs that will actually be shown, so
		// this first pass counts only families whose GUI info has no "IgnoreTab" tag.
		foreach (string moduleFamily in moduleFamiliesMap.Keys)
		{
			_GuiDatatableElement groupGuiInfo = guiInfoDatatable.GetValue(moduleFamily);
			if (groupGuiInfo.Tags == null || (groupGuiInfo.Tags != null && !groupGuiInfo.Tags.Contains("IgnoreTab")))
				moduleFamilyCount++;
		}

		// Add the module family toggles.
		foreach (KeyValuePair<string, List<string>> moduleFamily in moduleFamiliesMap)
		{
			_GuiDatatableElement groupGuiInfo = guiInfoDatatable.GetValue(moduleFamily.Key);
			if (groupGuiInfo.Tags != null && groupGuiInfo.Tags.Contains("IgnoreTab")) continue;
			Transform ModuleCategoryClone = Instantiate(ModuleCategoryTogglePrefab) as Transform;
			ModuleCategoryClone.parent = CategoryTogglesTable.transform;
			ModuleCategoryClone.name = "Family" + groupGuiInfo.CharCode;
			AGEcontrolToggle categoryToggle = ModuleCategoryClone.GetComponent<AGEcontrolToggle>();
			categoryToggle.Init();
			categoryToggle.Text = groupGuiInfo.Title;
			categoryToggle.Tooltip = "General:" + groupGuiInfo.Name + "Family";
			// The table width minus the gaps between tabs, split evenly. Example: width 600,
			// spacing 10 and 4 tabs give (600 − 10·3) / 4 = 142.5, truncated to 142.
			categoryToggle.Position.width = (int)((CategoryTogglesTable.Position.width - CategoryTogglesTable.GetComponent<AGEformTable>().HorizontalSpacing * (moduleFamilyCount - 1)) / moduleFamilyCount);
			categoryToggle.OnSwitchMethod = "OnFamilyToggleCB";
			categoryToggle.OnSwitchObject = gameObject;
			categoryToggle.OnSwitchData = moduleFamily.Key;
			// The tab whose GUI info has CharCode 0 starts selected and becomes the current
			// family; all other tabs start off.
			if (groupGuiInfo.CharCode == 0)
			{
				currentFamily = moduleFamily.Key;
				categoryToggle.State = true;
			}
			else
				categoryToggle.State = false;
		}

		// Init ship classes buttons by searching for all usable hull.
		hullBase = _Datatables.GetDatatable<HullDatatable>();
		Hull[] Hulls = hullBase.GetValues();
		ISessionService sessionService = _Services.GetService<ISessionService>();
		Diagnostics.Assert(sessionService != null);
		Empire empire = sessionService.LocalPlayer.Empire;
		// One toggle per hull in the datatable; RefreshShipClasses later hides those the empire
		// cannot use.
		for (int i = 0; i < Hulls.Length; i++)
		{
			_GuiDatatableElement GuiInfo = Hulls[i]._GuiDatatableElement;
			// With a local empire, the GUI info comes from the defense department for that
			// empire's faction, not from the hull's own entry.
			if (empire != null)
				GuiInfo = empire.DepartmentOfDefense.GetHullSpecificGuiElement(Hulls[i], empire.Player.Faction);
			Transform ShipClassClone = Instantiate(ShipClassPrefab) as Transform;
			ShipClassClone.parent = ShipClassTable.transform;
			// CharCode is zero-padded, so code 3 gives "03Hull" and names compare as strings in
			// numeric order for codes 0 to 99.
			ShipClassClone.name = GuiInfo.CharCode.ToString("D2") + "Hull";
			AGEcontrolToggle hullToggle = ShipClassClone.GetComponent<AGEcontrolToggle>();
			hullToggle.Init();
			hullToggle.Image = AGEmanager.Instance.FindDynamicTexture(GuiInfo.Icon.Small, false);
			hullToggle.OnSwitchMethod = "OnSelectShipClassCB";
			hullToggle.OnSwitchObject = this.gameObject;
			hullToggle.OnSwitchData = Hulls[i].Name;
			hullToggle.Tooltip = "ShipHull:" + Hulls[i].Name;
			hullToggle.TooltipClientData = _Services.GetService<ISessionService>().LocalPlayer.Empire;
			hullToggle.TooltipAnchor = this.ShipClassPanel;
			hullToggle.TooltipAnchorMode = AGEtooltipAnchorMode.BL2BL;
		}

		// Init design view.
		DesignOverViewPanel.LoadGame();
		// Designer mode is switched on after the panel's own LoadGame; the textfield's ValidChars
		// is then filled from the "%ValidShipDesignChars" localized string.
		DesignOverViewPanel.ShipDesignerMode = true;

		// Localise name textfield.
		global::AGEcontrol.Localiser.LocalizeString("%ValidShipDesignChars", out DesignOverViewPanel.DesignNameTextfield.GetComponent<AGEcontrolTextField>().ValidChars);

		AGEmanager.Instance.QuickUpdate(this.AGEcontrol);
	}

	public override void UnloadGame()
	{
		// The screen is hidden instantly before its controls are destroyed beneath it.
		Hide(true); // Instant

		DesignOverViewPanel.UnloadGame();
		// Tabs, hull toggles and module items are all created at runtime, so they are destroyed
		// here for the next LoadGame to recreate.
		AvailableModulesTable.DestroyAllChildren();
		ShipClassTable.DestroyAllChildren();
		CategoryTogglesTable.DestroyAllChildren();
		moduleFamiliesMap = null;
		ReferenceShipDesign = null;
		this.Empire = null;

		base.UnloadGame();
	}
	
	/// <summary>
	/// Expects parameters[0] to be the Empire and parameters[1] the reference ShipDesign; only the
	/// assertions check the count and types.
	/// </summary>
	public override void Show(params object[] parameters)
    {
        AGEmanager.Instance.FinalPassInit();
        base.Show();
		Diagnostics.Assert(null != parameters, "[ShipDesignScreenXp1] Show : Invalid null parameters.");
		Diagnostics.Assert(parameters.Length > 1, "[ShipDesignScreenXp1] Show : Invalid parameters count. The paremeters must be 2.");
		this.Empire = parameters[0] as Empire;

		Diagnostics.Assert(null!=this.Empire,"[ShipDesignScreenXp1] Show : Invalid first parameter. This must be an empire.");

		// Retrieve parameters.
		this.ReferenceShipDesign = parameters[1] as ShipDesign;
		// The overview panel is given the reference design, so the design it edits is expected to
		// be a separate copy of it.
		Diagnostics.Assert(null!=ReferenceShipDesign);

		// Refresh ship design.
		DesignOverViewPanel.Show(this.Empire, ReferenceShipDesign);

		// Refresh lists.
		Refresh();

		// Refresh create button text.
		if (DesignOverViewPanel.ShipDesignerMode && DesignOverViewPanel.NewDesignMode)
		{
			CreateButton.Text = "%CreateTitle";
		}
		else
		{
			CreateButton.Text = "%ApplyTitle";
		}

		// The flag is cleared during the automatic module-level upgrade and set again afterwards.
		// The button state was computed earlier in Refresh and is not recomputed after this point.
		DesignModified = false;

		ShipDesign.AutoUpgradeModulesLevel(Empire, DesignOverViewPanel.ShipDesign, DesignOverViewPanel.Ship);
		DesignOverViewPanel.Refresh();
		UpdateAvailableModules();
		RefreshSelectedModules();

		// Because the flag ends up set, closing the screen right after Show goes through the
		// lose-changes confirmation.
		DesignModified = true;

		ControlBanner.Instance.Configure(true, true, "%ShipDesignScreenTitle", this.gameObject);
		AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialShipDesignView, null, null);
		AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialShipDesignViewContinued, null, null);
	}

	public override void Hide(bool instant)
	{
		base.Hide(instant);
		DesignOverViewPanel.Hide();
		if (DesignOverviewPanel.ShipDesignViewportTabInstance != null) DesignOverviewPanel.ShipDesignViewportTabInstance.Hide();
	}

	/// <summary>
	/// Refreshes the panel, rebuilds the module items for the current family, updates their counts,
	/// syncs the hull toggles to the reference design and then recomputes the button.
	/// </summary>
	public void Refresh()
	{
		DesignOverViewPanel.Refresh();
		RefreshAvailableModules();
		RefreshSelectedModules();
		RefreshShipClasses();

		CreateButton.Enable = IsCreateValid();
	}

	public void OnAddAvailableModuleCB(GameObject button)
	{
	}

	public void OnRemoveSelectedModuleCB(GameObject button)
	{
	}

	/// <summary>
	/// Reads the module name stored in the button's OnActivateData and adds one module; an unknown
	/// name is logged and ignored.
	/// </summary>
	private void OnIncrementModule(GameObject button)
	{
		// Retrieve modul.
		AGEcontrolButton buttonCtrl = button.GetComponent<AGEcontrolButton>();
		string moduleName = buttonCtrl.OnActivateData;
		if (!string.IsNullOrEmpty(moduleName))
		{
			Module module = moduleBase.GetValue(moduleName);
			if (module == null)
			{
				Diagnostics.LogError("[ShipDesignScreen] OnAddAvailableModuleCB: unable to retrieve module '" + buttonCtrl.OnActivateData + "' from the database.");
				return;
			}

			IncrementModule(module, 1);
		}
	}

	/// <summary>
	/// Does nothing if the panel has no ship or design. A count of zero or less adds nothing.
	/// </summary>
	public void IncrementModule(Module module, int count)
	{
		// On left click.
		if (DesignOverViewPanel.Ship != null && DesignOverViewPanel.ShipDesign != null)
		{
			bool Refresh = false;
			// Every add is attempted even after a failure. Example: count 3 with results false,
			// true, false leaves Refresh true, so the views update once.
			while (count-- > 0)
			{
				Refresh |= DesignOverViewPanel.ShipDesign.AddModule(DesignOverViewPanel.Ship, module);
			}
			if (Refresh)
			{
				DesignOverViewPanel.Refresh();
				UpdateAvailableModules();
				RefreshSelectedModules();
				DesignModified = true;
				CreateButton.Enable = IsCreateValid();
			}
		}
	}

	private void OnDecrementModule(GameObject button)
	{
		// Retrieve modul.
		AGEcontrolButton buttonCtrl = button.GetComponent<AGEcontrolButton>();
		string moduleName = buttonCtrl.OnActivateData;
		if (!string.IsNullOrEmpty(moduleName))
		{
			Module module = moduleBase.GetValue(moduleName);
			if (module == null)
			{
				Diagnostics.LogError("[ShipDesignScreen] OnAddAvailableModuleCB: unable to retrieve module '" + buttonCtrl.OnActivateData + "' from the database.");
				return;
			}

			DecrementModule(module, 1);
		}
	}

	/// <summary>
	/// The whole count is passed to RemoveModule in one call; the views refresh only when it
	/// reports a change.
	/// </summary>
	public void DecrementModule(Module module, int count)
	{
		if (DesignOverViewPanel.Ship != null && DesignOverViewPanel.ShipDesign != null)
		{
			if (DesignOverViewPanel.ShipDesign.RemoveModule(DesignOverViewPanel.Ship, module.Name, count))
			{
				DesignOverViewPanel.Refresh();
				UpdateAvailableModules();
				RefreshSelectedModules();
				DesignModified = true;
				CreateButton.Enable = IsCreateValid();
			}
		}
	}

	/// <summary>
	/// Applies AutoUpgrade2_Xp1 first and the module-level upgrade second. Both the available items
	/// and their module counts are then refreshed.
	/// </summary>
	public void OnAutoUpgradeCB(GameObject button)
	{
		if (DesignOverViewPanel.Ship != null && DesignOverViewPanel.ShipDesign != null)
		{
			ShipDesign.AutoUpgrade2_Xp1(Empire, DesignOverViewPanel.ShipDesign, DesignOverViewPanel.Ship);
			ShipDesign.AutoUpgradeModulesLevel(Empire, DesignOverViewPanel.ShipDesign, DesignOverViewPanel.Ship);
			DesignOverViewPanel.Refresh();
			UpdateAvailableModules();
			RefreshAvailableModules();
			RefreshSelectedModules();
			DesignModified = true;
			CreateButton.Enable = IsCreateValid();
		}
	}

	public void OnCloseCB(GameObject button)
	{
		// With unsaved changes the requester calls OnConfirmLoseChangesCB on OK; otherwise it
		// navigates straight back to "MilitaryView".
		if (Instance.DesignModified)
			RequesterPanel.Instance.RequestOKCancel("%DesignLoseChangesTitle", Instance.gameObject, "OnConfirmLoseChangesCB");
		else
		{
			IViewService viewService = _Services.GetService<IViewService>();
			if (viewService != null)
                viewService.PostViewChangeBack("MilitaryView");
		}
	}

	/// <summary>
	/// Orders creation of the edited design. If the game option is on, it also orders ships under
	/// construction to be upgraded to it, then leaves without a confirmation prompt.
	/// </summary>
	public void OnCreateCB(GameObject button)
	{
		if (DesignOverViewPanel.ShipDesign == null)
			return;

		this.Empire.DepartmentOfDefense.OrderCreateShipDesign(DesignOverViewPanel.ShipDesign);

		IGameOptionsService options = _Services.GetService<IGameOptionsService>();
		Diagnostics.Assert(options != null);
		if (options.AutoUpgradeShipDesign)
		{
			this.Empire.DepartmentOfIndustry.OrderUpgradeShipDesignUnderConstruction(DesignOverViewPanel.ShipDesign);
		}

		// Cleared so that nothing still treats the saved design as unsaved when the view changes
		// back.
		DesignModified = false;

		IViewService viewService = _Services.GetService<IViewService>();
		if (viewService != null)
            viewService.PostViewChangeBack("MilitaryView");
	}

	/// <summary>
	/// Writes the text into the design before validating, because IsNameValid reads the design's
	/// LocalizedName. An empty name is shown in the valid color, but the button stays disabled.
	/// </summary>
	public void OnInputNameChangeCB(GameObject obj)
	{
		AGEcontrolTextField controlTF = obj.GetComponent<AGEcontrolTextField>();
		if(null != controlTF)
		{
			RenamePanel.ClearSpaces(controlTF);
			DesignOverViewPanel.ShipDesign.LocalizedName = controlTF.Text;
			controlTF.LocalColor = (string.IsNullOrEmpty(controlTF.Text) || IsNameValid()) ? ValidNameColor : InvalidNameColor;
			CreateButton.Enable = IsCreateValid();
		}
	}

	public void OnInputNameValidateCB(GameObject button)
	{
		DesignOverViewPanel.DesignNameTextfield.LoseFocus();
	}

	/// <summary>
	/// Gives the family tabs radio-button behavior: the clicked tab's data becomes the current
	/// family and every other tab is switched off.
	/// </summary>
	public void OnFamilyToggleCB(GameObject button)
	{
		// Disable all toggles accept this one.
		AGEcontrolToggle toggle = button.GetComponent<AGEcontrolToggle>();

		currentFamily = toggle.OnSwitchData;

		for (int i = 0; i < CategoryTogglesTable.GetChildrenControls().Count; i++)
		{
			AGEcontrolToggle currentToggle = CategoryTogglesTable.GetChildrenControls()[i].GetComponent<AGEcontrolToggle>();
			if (toggle != currentToggle)
				currentToggle.State = false;
		}

		// Refresh the available modules list.
		RefreshAvailableModules();
	}

	/// <summary>
	/// Shows the reference design again, discarding edits in the panel. The flag is set rather than
	/// cleared, so closing afterwards still asks for confirmation.
	/// </summary>
	public void OnResetCB(GameObject button)
	{
		// Refresh the ship content.
		DesignOverViewPanel.Show(this.Empire, ReferenceShipDesign);

		// Refresh lists.
		RefreshAvailableModules();
		RefreshSelectedModules();
		RefreshShipClasses();

		DesignModified = true;
		CreateButton.Enable = IsCreateValid();
	}

	/// <summary>
	/// Gives the hull toggles radio-button behavior. Only the clicked toggle can trigger a hull
	/// swap.
	/// </summary>
	public void OnSelectShipClassCB(GameObject button)
	{
		AGEcontrolToggle toggle = button.GetComponent<AGEcontrolToggle>();

		for (int i = 0; i < ShipClassTable.GetChildrenControls().Count; i++)
		{
			AGEcontrolToggle currentToggle = ShipClassTable.GetChildrenControls()[i].GetComponent<AGEcontrolToggle>();
			if (toggle != currentToggle)
				currentToggle.State = false;
			else
			{
				string hullName = toggle.OnSwitchData;
				// Swap the hull only if it differs from the current one.
				if (!string.IsNullOrEmpty(hullName) && DesignOverViewPanel.ShipDesign.Hull.Name != hullName)
				{
					// SwapHull runs only when the name differs from the current hull, and the
					// views refresh only when it succeeds.
					if (DesignOverViewPanel.ShipDesign.SwapHull(DesignOverViewPanel.Ship, hullName))
					{
						DesignOverViewPanel.Refresh(true);
						RefreshAvailableModules();
						DesignModified = true;
						CreateButton.Enable = IsCreateValid();
					}
				}
			}
		}
	}

	/// <summary>
	/// Called by the requester on OK. It drops the changes by leaving the screen without saving.
	/// </summary>
	public void OnConfirmLoseChangesCB()
	{
		DesignModified = false;

		IViewService viewService = _Services.GetService<IViewService>();
		if (viewService != null)
            viewService.PostViewChangeBack("MilitaryView");
	}

	/// <summary>
	/// Returns whether create/apply is allowed and sets the button tooltip to the first failed
	/// check. Example: new design, valid name, 2 modules, Weight 120 against MaxWeight 100 gives
	/// "DesignInvalidTonnage" and false.
	/// </summary>
	bool IsCreateValid()
	{
		bool Valid = false;
		// A new design needs a unique name, at least one module, and both weight limits met; it
		// never requires DesignModified.
		if (DesignOverViewPanel.ShipDesignerMode && DesignOverViewPanel.NewDesignMode)
		{
			if (IsNameValid())
			{
				if (DesignOverViewPanel.ShipDesign.Modules.Count > 0)
				{
					
					if (DesignOverViewPanel.Ship.GetPropertyValue(SimulationObjectProperties.Weight) <= DesignOverViewPanel.Ship.GetPropertyValue(SimulationObjectProperties.MaxWeight))
					{
						if (DesignOverViewPanel.Ship.GetPropertyValue(SimulationObjectProperties.SpecialSlotWeight) <= DesignOverViewPanel.Ship.GetPropertyValue(SimulationObjectProperties.MaxSpecialSlotWeight))
						{
							Valid = true;
							CreateButton.Tooltip = "General:DesignCreate";
						}
						else
						{
							CreateButton.Tooltip = "General:DesignInvalidSpecialSlotTonnage";
						}
					}
					else
					{
						CreateButton.Tooltip = "General:DesignInvalidTonnage";
					}
				}
				else
				{
					CreateButton.Tooltip = "General:DesignInvalidZeroModules";
				}
			}
			else
			{
				CreateButton.Tooltip = "General:DesignInvalidName";
			}
		}
		else if (DesignModified)
		{
			// An edited design needs DesignModified, at least one module, a module list that
			// differs from the reference, and both weight limits met.
			if (DesignOverViewPanel.ShipDesign.Modules.Count > 0)
			{
				string Ref = ReferenceShipDesign.ModulesToString();
				string Cur = DesignOverViewPanel.ShipDesign.ModulesToString();
				if (Ref != Cur)
				{
					if (DesignOverViewPanel.Ship.GetPropertyValue(SimulationObjectProperties.Weight) <= DesignOverViewPanel.Ship.GetPropertyValue(SimulationObjectProperties.MaxWeight))
					{
						if (DesignOverViewPanel.Ship.GetPropertyValue(SimulationObjectProperties.SpecialSlotWeight) <= DesignOverViewPanel.Ship.GetPropertyValue(SimulationObjectProperties.MaxSpecialSlotWeight))
						{
							Valid = true;
							CreateButton.Tooltip = "General:DesignApply";	
						}
						else
						{
							CreateButton.Tooltip = "General:DesignInvalidSpecialSlotTonnage";	
						}
					}
					else
					{
						CreateButton.Tooltip = "General:DesignInvalidTonnage";
					}
				}
				else
				{
					CreateButton.Tooltip = "General:DesignInvalidUnchanged";	
				}
			}
			else
			{
				CreateButton.Tooltip = "General:DesignInvalidZeroModules";
			}
		}
		else
		{
			CreateButton.Tooltip = "General:DesignInvalidUnchanged";
		}
		
		return Valid;
	}

	/// <summary>
	/// Returns true for a non-empty name that matches no registered design of the empire, ignoring
	/// case: "Scout" and "SCOUT" count as the same name.
	/// </summary>
	bool IsNameValid()
	{
		bool Valid = false;
		if (!string.IsNullOrEmpty(DesignOverViewPanel.ShipDesign.LocalizedName))
		{
			Valid = true;
			List<ShipDesign> shipDesigns = this.Empire.DepartmentOfDefense.RegisteredShipDesigns;
			for (int index = 0; index < shipDesigns.Count; index++)
			{
				if (shipDesigns[index].LocalizedName.ToString().ToUpper() == DesignOverViewPanel.ShipDesign.LocalizedName.ToString().ToUpper())
				{
					Valid = false;
					break;
				}
			}
		}
		return Valid;
	}

	void RefreshShipClasses()
	{
		// Called on Show, and after a 'Reset'.
		bool enabled = ReferenceShipDesign.Model == 0;
		// Hull toggles can be clicked only when the reference design's Model is 0. Each toggle is
		// shown only if the science department reports its hull as available, and only the
		// reference hull is checked.
		for (int childIndex = 0; childIndex < ShipClassTable.GetChildrenControls().Count; ++childIndex)
		{
			AGEcontrolToggle shipClassToggle = ShipClassTable.GetChildrenControls()[childIndex].GetComponent<AGEcontrolToggle>();
			shipClassToggle.Visible = this.Empire.DepartmentOfScience.IsElementAvailable((StaticString)shipClassToggle.OnSwitchData);
			shipClassToggle.State = (StaticString)shipClassToggle.OnSwitchData == ReferenceShipDesign.Hull.Name;
			shipClassToggle.Enable = enabled;
		}
	}

	/// <summary>
	/// Rebuilds the item list from the current family's categories and reuses existing item
	/// controls. It creates new ones only when the list is longer than the table; surplus items are
	/// reset and hidden, never destroyed.
	/// </summary>
	void RefreshAvailableModules()
	{
		List<string> moduleLevels = new List<string>();
		// Example: "WeaponModule,DefenseModule", with three and two categories under those keys,
		// gives five entries in moduleLevels.
		string[] categories = currentFamily.Split(',');
		for (int i = 0; i < categories.Length; i++)
		{
			foreach (string level in moduleFamiliesMap[categories[i]])
				moduleLevels.Add(level);
		}
		// Append new elements if needed.
		for (int i = AvailableModulesTable.GetChildrenControls().Count; i < moduleLevels.Count; i++)
		{
			Transform ModuleDesignItemClone = Instantiate(ModuleDesignItemPrefab) as Transform;
			ModuleDesignItemClone.parent = AvailableModulesTable.transform;
			AGEcontrol control = ModuleDesignItemClone.GetComponent<AGEcontrol>();
			control.Init();
		}

		// Show/hide and setup module slots.
		IGuiInfoDatatable guiInfoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
		int Visible = 0;
		// Items past the needed count stay in the table hidden, so a later family with more
		// categories shows them again.
		for (int i = 0; i < AvailableModulesTable.GetChildrenControls().Count; i++)
		{
			ModuleDesignItemXp1 moduleDesignItem = AvailableModulesTable.GetChildrenControls()[i].GetComponent<ModuleDesignItemXp1>();
			if (i < moduleLevels.Count)
			{
				moduleDesignItem.GetComponent<AGEcontrol>().Visible = true;
				_GuiDatatableElement guiInfo = guiInfoDatatable.GetValue(moduleLevels[i]);
				moduleDesignItem.SetContent(this.Empire, DesignOverViewPanel.Ship, moduleLevels[i], guiInfo, this.gameObject);
				moduleDesignItem.name = "ModuleDesignItem" + guiInfo.CharCode.ToString("D2");
				Visible++;
			}
			else
			{
				moduleDesignItem.Reset();
				moduleDesignItem.GetComponent<AGEcontrol>().Visible = false;
			}
		}

		// Sort module slots.
		AvailableModulesTable.GetComponent<AGEformTable>().Sort();
		// The table is sorted and laid out after items are renamed by CharCode, so the order
		// follows the new names.
		AvailableModulesTable.GetComponent<AGEformTable>().ArrangeChildren();

		// The scroll focus control appears only when more than seven items are visible.
		ScrollViewFocus.Visible = Visible > 7;
	}

	/// <summary>
	/// Updates module counts on visible items only, without rebuilding which categories they show.
	/// </summary>
	void UpdateAvailableModules()
	{
		for (int i = 0; i < AvailableModulesTable.GetChildrenControls().Count; i++)
		{
			ModuleDesignItemXp1 moduleDesignItem = AvailableModulesTable.GetChildrenControls()[i].GetComponent<ModuleDesignItemXp1>();
			if (moduleDesignItem.GetComponent<AGEcontrol>().Visible)
				moduleDesignItem.UpdateModules(this.Empire, DesignOverViewPanel.Ship);
		}
	}

	/// <summary>
	/// Unlike UpdateAvailableModules, this updates every item, including hidden ones.
	/// </summary>
	void RefreshSelectedModules()
	{
		for (int i = 0; i < AvailableModulesTable.GetChildrenControls().Count; i++)
		{
			ModuleDesignItemXp1 moduleDesignItem = AvailableModulesTable.GetChildrenControls()[i].GetComponent<ModuleDesignItemXp1>();
			moduleDesignItem.UpdateModules(this.Empire, DesignOverViewPanel.Ship);
		}
	}

	/// <summary>
	/// Same per-item update as UpdateAvailableModules, limited to visible items.
	/// </summary>
	void UpdateSelectedModules()
	{
		for (int i = 0; i < AvailableModulesTable.GetChildrenControls().Count; i++)
		{
			ModuleDesignItemXp1 moduleDesignItem = AvailableModulesTable.GetChildrenControls()[i].GetComponent<ModuleDesignItemXp1>();
			if (moduleDesignItem.GetComponent<AGEcontrol>().Visible)
				moduleDesignItem.UpdateModules(this.Empire, DesignOverViewPanel.Ship);
		}
	}
}
