/*
 * Fills one row of a ship-design summary, either for a whole module category or for a single
 * module. InitModuleCategory binds a row to a category once, naming and labelling its controls
 * from the GUI info datatable. SetContentCategory then refreshes the row for a given empire and
 * ship by running the display routine chosen at construction, which totals the quantity, military
 * power and weight of the design's modules whose category is in the stored list, and fills the
 * value label according to the category. SetContentAvailableModule and SetContentSelectedModule
 * instead show one module and wire the row's button to send the module name to a caller-given
 * object and method. Whichever of these ran last sets the moduleCategory field, and that field
 * decides which value the display routines show.
 */
using System;
using System.Collections.Generic;

using Cyrotor;

using UnityEngine;

public class ModuleSummaryItem : MonoBehaviour {

    /// <summary>
    /// Signature shared by the two display routines: they fill the quantity and value labels and
    /// return the summed weight of the matching modules.
    /// </summary>
    delegate float DisplayContentHandler(Empire empire, Ship ship);

    public AGEcontrol MainControl;

    public AGEcontrol ModuleImage;

    public AGEcontrol ModuleTitle;

    public AGEcontrol ModuleQuantity;

    public AGEcontrol ModuleValue;

    public AGEcontrol ModuleName;

    public AGEcontrol ModuleWeight;

    public AGEcontrolButton ModuleButton;

    public AGEcontrolConnector ModuleConnector;

    public AGEcontrol ConnectorTarget;

    /// <summary>
    /// Module last shown by either per-module setter; InitModuleCategory does not touch it.
    /// </summary>
    public Module Module { get; private set; }

    /// <summary>
    /// Category key compared against fixed category names in the display routines to pick what
    /// ModuleValue shows; set by InitModuleCategory or taken from the module in the per-module
    /// setters.
    /// </summary>
    string moduleCategory;
    /// <summary>
    /// Categories whose modules are counted into a category row's totals; null or empty makes the
    /// display routines skip counting and hide the quantity label.
    /// </summary>
    List<string> simulationModuleCategories;

    /// <summary>
    /// Only the constructor assigns this, with plain assignment, so it holds one handler and
    /// DisplayContent returns that handler's weight.
    /// </summary>
    event DisplayContentHandler displayContentImpl;

    /// <summary>
    /// Picks the display routine once per instance from the expansion flag at creation time; an
    /// instance keeps that choice even if the flag changes later.
    /// </summary>
    public ModuleSummaryItem()
        : base() {

        if (DLC.ExpansionPack.Activated) {
            displayContentImpl = new DisplayContentHandler(DisplayContent_Xp1);
        }
        else {
            displayContentImpl = new DisplayContentHandler(DisplayContent_Vanilla);
        }
    }

    /// <summary>
    /// Expansion variant: beyond the base totals it hides the whole row and returns 0 when no
    /// module matches, adds an invasion branch, and shortens large power values to a k form.
    /// </summary>
    float DisplayContent_Xp1(Empire empire, Ship ship) {
        ShipDesign shipDesign = ship.ShipDesign;
        float result = 0.0f;
        float weightResult = 0.0f;
        float militaryPowerInvasionResult = 0.0f;

        // Without a category list no counting happens, so result, weight and invasion power all
        // stay 0 and weapon categories show 0.
        if (this.simulationModuleCategories == null || 0 >= this.simulationModuleCategories.Count) {
            this.ModuleQuantity.Visible = false;
        }
        else {
            int quantity = 0;
            // GetWeight is given the ship's simulation object, or null when there is no ship.
            SimulationObject so = null;
            if (ship != null) {
                so = ship.SimulationObject;
            }
            string moduleCategory = string.Empty;
            // Modules pairs each module with its count in the design; each matching entry adds
            // count times per-unit values, e.g. 3 modules of power 10 and weight 2 add 3 to
            // quantity, 30 to result and 6 to weight.
            foreach (var module in shipDesign.Modules) {
                moduleCategory = module.Key.Category;
                if (this.simulationModuleCategories.Contains(moduleCategory)) {
                    quantity += module.Value;
                    result += module.Key.MilitaryPower * module.Value;
                    weightResult += module.Key.GetWeight(empire, so) * module.Value;
                }
            }

            // Invasion power is read from the ship's property as a whole, not summed per module
            // like the other power value.
            militaryPowerInvasionResult = ship.GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion);

            // With no matching module every value control is hidden and 0 is returned, so
            // SetContentCategory writes a zero weight into the hidden weight label.
            if (quantity == 0) {
                ModuleImage.Visible = false;
                ModuleWeight.Visible = false;
                ModuleValue.Visible = false;
                ModuleQuantity.Visible = false;
                ModuleTitle.Visible = false;
                return 0.0f;
            }
            else {
                ModuleImage.Visible = true;
                ModuleWeight.Visible = true;
                ModuleValue.Visible = true;
                ModuleQuantity.Visible = true;
                ModuleTitle.Visible = true;
            }

            ModuleQuantity.Visible = true;
            ModuleQuantity.Text = GuiHelpers.FormatGui(quantity);
            ModuleQuantity.Tooltip = "General:ModuleTypeQuantity";
        }

        // The category chooses what the value label shows; any category not listed here hides it.
        ModuleValue.Visible = true;
        if (this.moduleCategory == "ModuleCategoryLaser" ||
            this.moduleCategory == "ModuleCategoryKinetic" ||
            this.moduleCategory == "ModuleCategoryMissile" ||
            this.moduleCategory == "ModuleCategoryShield" ||
            this.moduleCategory == "ModuleCategoryDeflector" ||
            this.moduleCategory == "ModuleCategoryFlak") {
            string militaryPowerString = GuiHelpers.FormatGui(result, false, false);
            // Drops the last three characters of the formatted text and appends k; for example,
            // formatted text 12345 becomes 12k.
            if (result > 9999) { // if more than 4 digits
                militaryPowerString =
                    militaryPowerString.Substring(0, militaryPowerString.Length - 3) + "k";
            }
            this.ModuleValue.Text = militaryPowerString + AGEmanager.Instance.FetchSymbol("MilitaryPower");
            this.ModuleValue.Tooltip = "General:ModuleMilitaryPower";
        }
        else if (this.moduleCategory == "ModuleCategoryInvasion") {
            string militaryPowerInvasionString = GuiHelpers.FormatGui(militaryPowerInvasionResult, false, false);
            if (militaryPowerInvasionResult > 9999) { // if more than 4 digits
                militaryPowerInvasionString =
                    militaryPowerInvasionString.Substring(0, militaryPowerInvasionString.Length - 3) + "k";
            }
            // Unlike military power, a space separates the invasion value from its symbol.
            this.ModuleValue.Text = militaryPowerInvasionString + " " + AGEmanager.Instance.FetchSymbol("MilitaryPowerInvasion");
            this.ModuleValue.Tooltip = "General:ModuleInvasionMilitaryPower";
        }
        else if (this.moduleCategory == "ModuleCategoryArmor") {

            // Armor strength counts only the MaxHealth modifiers whose source is tagged with the
            // support module family, using each modifier's last computed value; e.g. modifiers of
            // 200 from such a source and 50 from another give 200.
            float MaxHealthResult = 0.0f;

            var MaxHealthProperty = ship.SimulationObject.GetProperty(SimulationObjectProperties.MaxHealth);
            for (int i = 0; i < MaxHealthProperty.PropertyModifiers.Count; i++) {
                if (MaxHealthProperty.PropertyModifiers[i].Source.Tags.Contains(SupportModule.SupportModuleFamily)) {
                    MaxHealthResult += MaxHealthProperty.PropertyModifiers[i].LastComputedValue;
                }
            }

            // The localized format string is written straight into the label text, and then its
            // $HitPoints placeholder is replaced with the summed value.
            AGEcontrol.Localiser.LocalizeString("%ArmorStrengthFormat", out this.ModuleValue.Text);
            ModuleValue.Text = ModuleValue.Text.Replace("$HitPoints",
                                         GuiHelpers.FormatGui(MaxHealthResult, false, false));
            this.ModuleValue.Tooltip = "General:ArmorStrength";
        }
        else if (this.moduleCategory == "ModuleCategoryEngine") {
            // Engine rows show the ship's Speed property rather than anything summed from modules;
            // SetContentCategory also leaves their weight label unchanged.
            AGEcontrol.Localiser.LocalizeString("%EngineSpeedFormat", out this.ModuleValue.Text);
            ModuleValue.Text = ModuleValue.Text.Replace("$Speed",
                                     GuiHelpers.FormatGui(ship.GetPropertyValue(SimulationObjectProperties.Speed),
                                                     false,
                                                     false));
            this.ModuleValue.Tooltip = "General:EngineSpeed";
        }
        else {
            this.ModuleValue.Visible = false;
        }


        // Only the summed weight is returned; the power values are shown but not returned.
        return weightResult;
    }

    /// <summary>
    /// Stores the key and, when given, a copy of the category list; a null array keeps whatever
    /// list was stored before. If the datatable lookup fails, the error is logged and the name,
    /// tooltips, title, icon and connector stay as they were.
    /// </summary>
    public void InitModuleCategory(string category, string[] simulationModuleCategoriesArray) {
        this.moduleCategory = category;

        if (simulationModuleCategoriesArray != null) {
            this.simulationModuleCategories =
                new List<string>(simulationModuleCategoriesArray);
        }

        IGuiInfoDatatable infoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
        _GuiDatatableElement _guiDatatableElement = infoDatatable.GetValue(moduleCategory);
        if (_guiDatatableElement == null) {
            Diagnostics.LogError(
                "[ModuleSummaryItem] InitModuleCategory : The module category " +
                moduleCategory + " does not exist in the database.");
            return;
        }

        // The control name is built from the element's CharCode, so it follows the category's
        // datatable entry.
        this.MainControl.name = "ModuleCategory" + _guiDatatableElement.CharCode;
        this.MainControl.Tooltip = "General:" + category;

        this.ModuleTitle.Text = _guiDatatableElement.Title;
        // Title and image copy the main control's tooltip set just above, so that tooltip must be
        // assigned first.
        this.ModuleTitle.DuplicateTooltip(this.MainControl);

        this.ModuleImage.Image = AGEmanager.Instance.FindDynamicTexture(_guiDatatableElement.Icon.Small, false);
        this.ModuleImage.DuplicateTooltip(this.MainControl);

        // The connector link is made only when both the connector and its target are assigned.
        if(this.ModuleConnector != null && this.ConnectorTarget != null)
        {
            this.ModuleConnector.AddConnectionTarget(this.ConnectorTarget);
        }
    }

    /// <summary>
    /// Shows one module as available to add: its icon, per-unit weight and military power. Clicking
    /// sends the module name to selectMethod on selectClient, and the tooltip gets the empire and
    /// ship as client data.
    /// </summary>
    public void SetContentAvailableModule(Empire empire, Ship ship, Module module, GameObject selectClient,
                                          string selectMethod, AGEcontrol tooltipAnchor) {
        this.Module = module;
        this.moduleCategory = (string)module.Category;

        this.ModuleImage.Image = AGEmanager.Instance.FindDynamicTexture(module._GuiDatatableElement.Icon.Small, false);

        this.ModuleButton.OnActivateObject = selectClient;
        this.ModuleButton.OnActivateMethod = selectMethod;
        this.ModuleButton.OnActivateData = (string)module.Name;
        this.ModuleButton.Tooltip = "ShipModule:" + (string)module.Name;
        this.ModuleButton.TooltipAnchorMode = AGEtooltipAnchorMode.FollowControl;
        this.ModuleButton.TooltipAnchor = tooltipAnchor;
        this.ModuleButton.TooltipClientData = new object[] { empire, ship };

        SimulationObject so = null;
        if (ship != null) {
            so = ship.SimulationObject;
        }
        // This is the per-unit weight from GetWeight, not multiplied by any count.
        this.ModuleWeight.Text = GuiHelpers.FormatGui(module.GetWeight(empire, so), false, true) +
                                 AGEmanager.Instance.FetchSymbol("Weight");
        this.ModuleWeight.Tooltip = "General:ModuleUnitWeight";
        this.ModuleValue.Text = GuiHelpers.FormatGui(module.MilitaryPower, false, false) +
                                AGEmanager.Instance.FetchSymbol("MilitaryPower");
        this.ModuleValue.Tooltip = "General:ModuleUnitMilitaryPower";
    }

    /// <summary>
    /// Shows one module already in the design with its count, e.g. number 3 gives the quantity text
    /// x3, plus its title and name. The button is wired as in SetContentAvailableModule; the weight
    /// label is optional here and skipped when not assigned.
    /// </summary>
    public void SetContentSelectedModule(Empire empire, Ship ship, Module module, int number, GameObject selectClient,
                                         string selectMethod, AGEcontrol tooltipAnchor) {
        this.Module = module;
        this.moduleCategory = (string)module.Category;

        this.ModuleImage.Image = AGEmanager.Instance.FindDynamicTexture(module._GuiDatatableElement.Icon.Small, false);
        this.ModuleTitle.Text = module._GuiDatatableElement.Text;
        this.ModuleQuantity.Text = "x" + GuiHelpers.FormatGui(number);

        this.ModuleButton.OnActivateObject = selectClient;
        this.ModuleButton.OnActivateMethod = selectMethod;
        this.ModuleButton.OnActivateData = (string)module.Name;
        this.ModuleButton.Tooltip = "ShipModule:" + (string)module.Name;
        this.ModuleButton.TooltipAnchorMode = AGEtooltipAnchorMode.FollowControl;
        this.ModuleButton.TooltipAnchor = tooltipAnchor;
        this.ModuleButton.TooltipClientData = new object[] { empire, ship };

        this.ModuleName.Text = module._GuiDatatableElement.Title;
        this.ModuleName.DuplicateTooltip(this.ModuleButton);

        if (this.ModuleWeight != null) {
            SimulationObject so = null;
            if (ship != null) {
                so = ship.SimulationObject;
            }
            this.ModuleWeight.Text = GuiHelpers.FormatGui(module.GetWeight(empire, so), false, true) +
                                     AGEmanager.Instance.FetchSymbol("Weight");
        }
    }

    /// <summary>
    /// Needs InitModuleCategory to have run first, so the category and category list are set.
    /// </summary>
    public void SetContentCategory(Empire empire, Ship ship) {
        float weightContribution = DisplayContent(empire, ship);

        // Engine rows keep whatever weight text they had; other rows show the total weight of the
        // matching modules with the weight symbol.
        if (this.ModuleWeight != null && this.moduleCategory != "ModuleCategoryEngine") {
            this.ModuleWeight.Text = GuiHelpers.FormatGui(weightContribution, false, true) +
                                     AGEmanager.Instance.FetchSymbol("Weight");
            this.ModuleWeight.Tooltip = "General:ModuleWeight";
        }
    }

    /// <summary>
    /// Runs the routine chosen in the constructor.
    /// </summary>
    float DisplayContent(Empire empire, Ship ship) {
        return this.displayContentImpl.Invoke(empire, ship);
    }

    /// <summary>
    /// Base-game variant: same totals as the expansion one, but it never hides the row on zero
    /// matches, has no invasion branch (so invasion categories hide the value) and prints power in
    /// full without the k form.
    /// </summary>
    float DisplayContent_Vanilla(Empire empire, Ship ship) {
        ShipDesign shipDesign = ship.ShipDesign;
        float result = 0.0f;
        float weightResult = 0.0f;

        if (this.simulationModuleCategories == null || 0 >= this.simulationModuleCategories.Count) {
            this.ModuleQuantity.Visible = false;
        }
        else {
            int quantity = 0;
            SimulationObject so = null;
            if (ship != null) {
                so = ship.SimulationObject;
            }
            string moduleCategory = string.Empty;
            foreach (var module in shipDesign.Modules) {
                moduleCategory = module.Key.Category;
                if (this.simulationModuleCategories.Contains(moduleCategory)) {
                    quantity += module.Value;
                    result += module.Key.MilitaryPower * module.Value;
                    weightResult += module.Key.GetWeight(empire, so) * module.Value;
                }
            }

            this.ModuleQuantity.Visible = true;
            this.ModuleQuantity.Text = GuiHelpers.FormatGui(quantity);
            this.ModuleQuantity.Tooltip = "General:ModuleTypeQuantity";
        }

        this.ModuleValue.Visible = true;
        if (this.moduleCategory == "ModuleCategoryLaser" ||
            this.moduleCategory == "ModuleCategoryKinetic" ||
            this.moduleCategory == "ModuleCategoryMissile" ||
            this.moduleCategory == "ModuleCategoryShield" ||
            this.moduleCategory == "ModuleCategoryDeflector" ||
            this.moduleCategory == "ModuleCategoryFlak") {
            this.ModuleValue.Text = GuiHelpers.FormatGui(result, false, false) +
                                    AGEmanager.Instance.FetchSymbol("MilitaryPower");
            this.ModuleValue.Tooltip = "General:ModuleMilitaryPower";
        }
        else if (this.moduleCategory == "ModuleCategoryArmor") {

            float MaxHealthResult = 0.0f;

            var MaxHealthProperty = ship.SimulationObject.GetProperty(SimulationObjectProperties.MaxHealth);
            for (int i = 0; i < MaxHealthProperty.PropertyModifiers.Count; i++) {
                if (MaxHealthProperty.PropertyModifiers[i].Source.Tags.Contains(SupportModule.SupportModuleFamily)) {
                    MaxHealthResult += MaxHealthProperty.PropertyModifiers[i].LastComputedValue;
                }
            }

            AGEcontrol.Localiser.LocalizeString("%ArmorStrengthFormat", out this.ModuleValue.Text);
            ModuleValue.Text = ModuleValue.Text.Replace("$HitPoints",
                                         GuiHelpers.FormatGui(MaxHealthResult, false, false));
            this.ModuleValue.Tooltip = "General:ArmorStrength";
        }
        else if (this.moduleCategory == "ModuleCategoryEngine") {
            AGEcontrol.Localiser.LocalizeString("%EngineSpeedFormat", out this.ModuleValue.Text);
            ModuleValue.Text = ModuleValue.Text.Replace("$Speed",
                                     GuiHelpers.FormatGui(ship.GetPropertyValue(SimulationObjectProperties.Speed),
                                                     false,
                                                     false));
            this.ModuleValue.Tooltip = "General:EngineSpeed";
        }
        else {
            this.ModuleValue.Visible = false;
        }

        return weightResult;
    }
}
