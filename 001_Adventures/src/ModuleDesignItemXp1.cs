/*
 * Shows one module slot category in the ship design screen. RetrieveEligibleModules gathers the
 * modules of a category that the empire has unlocked and trims them to the top level, or to the
 * top level of each weapon family. SetContent then picks the module already used in the ship
 * design, or else the first eligible one, and fills the name, icon, numbers and add/subtract
 * buttons. Up to two drop lists come from Module properties named in the GUI element's tags, and
 * OnSelectionDropList picks the module whose tags match the text shown in them. Switching moves
 * the current count from the old module to the new one through the ship design screen. The public
 * SetContent must run before UpdateModules, because it sets the modules, ship, empire and screen
 * fields that the later calls read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public class ModuleDesignItemXp1 : MonoBehaviour
{
    // @GUI
    public AGEcontrol ModuleName;
    public AGEcontrol ModuleImage;
    public AGEcontrol ModuleQuantity;
    public AGEcontrol ModuleQuantityBg;
    public AGEcontrol ModuleQuantityBgFocus;
    public AGEcontrol ModuleTonnageValue;
    public AGEcontrol ModuleMilitaryPowerValue;
    public AGEcontrol ModuleSpecialSlotsImage;
    public AGEcontrol ModuleSpecialSlotsValue;
    public AGEcontrol ModuleResource;
    public AGEcontrol ModuleResourceOverlay;
    public AGEcontrolButton ModuleAddButton;
    public AGEcontrolButton ModuleSubtractButton;
    public AGEcontrolDropList ModuleDropList1;
    public AGEcontrolDropList ModuleDropList2;
    public AGEcontrol ModuleDropListLabel1;
    public AGEcontrol ModuleDropListLabel2;
    public AGEcontrol ModuleInactiveBg;
    
    public AGEcontrolToggle ModuleSelectionBorder;
    public AGEcontrol ModuleAddIcon;
    public AGEcontrol ModuleSubtractIcon;
    // !GUI
    // @attr
    private List<Module> modules;
    /// <summary>
    /// Module property for drop list 1, found by reflection from the first tag. When it is null,
    /// the list and its label are hidden and the list matches any module in OnSelectionDropList.
    /// </summary>
    private PropertyInfo propertyDropList1;
    private PropertyInfo propertyDropList2;
    private ShipDesignScreenXp1 shipDesignScreen;
    private Module selectedModule;
    private Empire empire;
    private Ship ship;
    /// <summary>
    /// Distinct raw, unlocalized tag values for each drop list, filled by InitializeDropList.
    /// RefreshDropListTooltips finds tooltip slots by looking up a module's raw tag in these
    /// arrays.
    /// </summary>
    public string[] dropListValues1;
    public string[] dropListValues2;
    // !attr

    /// <summary> Assigns new modules to this item </summary>
    public void SetContent(Empire empire, Ship ship, string category, _GuiDatatableElement guiElement, GameObject selectModuleClient)
    {
        // Puts the box back to its base height of 88 before the drop list rows add 24 each, so
        // calling SetContent again does not keep growing the row.
        this.Reset();
        selectedModule = null;
        this.empire = empire;
        this.ship = ship;
        // Cleared so that a category whose GUI element has no tags does not reuse the properties
        // of the previous content.
        propertyDropList1 = null;
        propertyDropList2 = null;
        // The design screen is taken from the client object; SwitchSelectedModule moves module
        // counts through it.
        shipDesignScreen = selectModuleClient.GetComponent<ShipDesignScreenXp1>();

        // reinit values
        ModuleDropList1.Text = ModuleDropList2.Text = string.Empty;
        ModuleDropList1.Visible = ModuleDropList2.Visible = true;
        ModuleDropListLabel1.Text = ModuleDropListLabel2.Text = string.Empty;
        ModuleDropListLabel1.Visible = ModuleDropListLabel2.Visible = true;
        ModuleResource.Text = string.Empty;
        ModuleResource.Tooltip = string.Empty;
        ModuleResourceOverlay.Text = string.Empty;
        ModuleSpecialSlotsValue.Visible = false;
        ModuleSpecialSlotsImage.Visible = false;
        ModuleResource.Visible = false;
        ModuleResourceOverlay.Visible = false;

        // retrieve modules for this slot
        RetrieveEligibleModules(empire, category);

        // update GUI
        if (modules.Count == 0)
        {
            // no modules at all
            AGEutils.TruncateString(AGEcontrol.Localiser.LocalizeString("%" + category + "Title"), ModuleName, ref ModuleName.Text);
            
            // With no eligible module, the row shows the category title and icon, blanks the
            // numbers and disables every child control. selectedModule stays null, so the button
            // wiring at the end is skipped and UpdateModules does nothing.
            ModuleSelectionBorder.State = false;
            ModuleSelectionBorder.Tooltip = AGEcontrol.Localiser.LocalizeString("%" + category + "Title");
            ModuleImage.Image = AGEmanager.Instance.FindDynamicTexture(guiElement.Icon.Small, false);
            ModuleQuantity.Text = string.Empty;
            ModuleTonnageValue.Text = string.Empty;
            ModuleMilitaryPowerValue.Text = string.Empty;
            ModuleInactiveBg.Visible = true;
            foreach (AGEcontrol child in this.GetComponent<AGEcontrolBox>().GetChildrenControls())
            {
                child.Enable = false;
            }

            ModuleName.Tooltip = "General:" + guiElement.Name;
            ModuleImage.Tooltip = "General:" + guiElement.Name;
        }
        else
        {
            // set GUI controls content with data from selected module
            ModuleInactiveBg.Visible = false;
            // Prefers an eligible module that the design already holds with a positive count; the
            // first such entry in the dictionary's enumeration wins. For example, if the design
            // holds 3 of an eligible module, that module becomes the selection.
            foreach (KeyValuePair<Module, int> entry in ship.ShipDesign.Modules)
            {
                if (modules.Contains(entry.Key)
                    && entry.Value > 0)
                {
                    selectedModule = entry.Key;
                    break;
                }
            }
            // Nothing from this category is in the design yet, so the first eligible module is
            // used; for non-weapon categories all remaining modules share one level.
            if (selectedModule == null)
            {
                selectedModule = modules[0];
            }
            // The private overload reads the count for selectedModule, which is assigned just
            // above.
            SetContent(empire, ship, selectedModule);
            this.GetComponent<AGEcontrolBox>().LocalAlpha = 1f;
            foreach (AGEcontrol child in this.GetComponent<AGEcontrolBox>().GetChildrenControls())
            {
                child.Enable = true;
            }
        }

        // compute property info for drop lists
        if (guiElement.Tags != null)
        {
            // Each comma-separated tag has the form "TypeName.PropertyName". A tag string
            // "T.P1,T.P2" gives property P1 for list 1 and P2 for list 2; any tags after the
            // second are ignored.
            string[] tags = guiElement.Tags.ToString().Split(',');
            if (tags.Length > 0)
            {
                propertyDropList1 = ComputePropertyInfo(tags[0]);
            }
            if (tags.Length > 1)
            {
                propertyDropList2 = ComputePropertyInfo(tags[1]);
            }
        }
        // init. drop list #1
        InitializeDropList(ModuleDropList1, propertyDropList1, propertyDropList2, ModuleDropListLabel1, out dropListValues1);
        // init drop list #2
        InitializeDropList(ModuleDropList2, propertyDropList2, propertyDropList1, ModuleDropListLabel2, out dropListValues2);

        // compute default module, based on current selection
        OnSelectionDropList();

        // Each visible drop list or label adds a 24-unit row; with both lists showing, the height
        // is 88 + 24 + 24 = 136.
        if (ModuleDropList1.Visible || ModuleDropListLabel1.Visible)
        {
            this.GetComponent<AGEcontrolBox>().Position.height += 24;
        }
        if (ModuleDropList2.Visible || ModuleDropListLabel2.Visible)
        {
            this.GetComponent<AGEcontrolBox>().Position.height += 24;
        }
        
        // The buttons call the named methods on the client object; their activation data is set to
        // the module name in the private SetContent.
        if (selectedModule != null)
        {
            ModuleAddButton.OnActivateObject = selectModuleClient;
            ModuleAddButton.OnActivateMethod = "OnIncrementModule";
            ModuleSubtractButton.OnActivateObject = selectModuleClient;
            ModuleSubtractButton.OnActivateMethod = "OnDecrementModule";
        }
    }

    public void Reset()
    {
        this.GetComponent<AGEcontrolBox>().Position.height = 88;
    }

    /// <summary> Update modules quantity & weight </summary>
    public void UpdateModules(Empire empire, Ship ship)
    {
        // Refreshes the quantity, the button states and the weight from the current design.
        // TryGetValue leaves count at 0 when the module is absent, which disables subtract and
        // shows the plain quantity background.
        if (selectedModule != null)
        {
            int count = 0;
            ship.ShipDesign.Modules.TryGetValue(selectedModule, out count);
            ModuleQuantity.Text = "#33CDFF#x#REVERT# " + GuiHelpers.FormatGui(count);
            // Add is enabled only when the module's prerequisites are met for this empire and
            // ship; otherwise its icon is dimmed to 0.3 and the tooltip explains the missing
            // requirement.
            if (selectedModule.CheckPrerequisites(empire, ship.SimulationObject))
            {
                ModuleAddButton.Enable = true;
                ModuleAddIcon.LocalAlpha = 1.0f;
                ModuleAddButton.Tooltip = "General:ShipDesignModuleAdd";
            }
            else
            {
                ModuleAddButton.Enable = false;
                ModuleAddIcon.LocalAlpha = 0.3f;
                ModuleAddButton.Tooltip = "General:ShipDesignModuleMissingReq";
            }
            if (count > 0)
            {
                ModuleSubtractButton.Enable = true;
                ModuleSubtractIcon.LocalAlpha = 1.0f;
                ModuleSubtractButton.Tooltip = "General:ShipDesignModuleSubtract";
                ModuleQuantityBg.Visible = false;
                ModuleQuantityBgFocus.Visible = true;
            }
            else
            {
                ModuleSubtractButton.Enable = false;
                ModuleSubtractIcon.LocalAlpha = 0.3f;
                ModuleSubtractButton.Tooltip = "General:ShipDesignModuleNone";
                ModuleQuantityBg.Visible = true;
                ModuleQuantityBgFocus.Visible = false;
            }
            // The selection border is lit only while the design holds at least one of the module.
            ModuleSelectionBorder.State = count > 0;
            this.ModuleTonnageValue.Text = GuiHelpers.FormatGui(selectedModule.GetWeight(empire, ship.SimulationObject), false, false);
        }
    }

    /// <summary>
    /// Turns "A.B" into property B of the type named A. A path with no dot throws
    /// IndexOutOfRangeException, and text after a second dot is ignored. GetProperty returns null
    /// when B does not exist; only a missing type is asserted.
    /// </summary>
    private PropertyInfo ComputePropertyInfo(string path)
    {
        string[] splits = path.Split('.');
        string ns = splits[0];
        string prop = splits[1];
        Type type = Type.GetType(ns);
        Diagnostics.Assert(null != type);
        return type.GetProperty(prop);
    }

    private void InitializeDropList(AGEcontrolDropList dropList, PropertyInfo propertyInfo, PropertyInfo otherPropertyInfo, AGEcontrol label, out string[] items)
    {
        items = new string[0];
        if (propertyInfo != null)
        {
            // drop list value
            dropList.ItemsList = ExtractDropListItems(modules, propertyInfo, out items);
            if (dropList.ItemsList.Length > 0)
            {
                // When the selected module has this property, its own localized tag is shown in
                // both the list and the label. An empty tag leaves the text blank, as set in
                // SetContent. If the module lacks the property, the first item is shown instead.
                if (selectedModule != null && selectedModule.GetType().GetProperty(propertyInfo.Name) != null)
                {
                    string moduleTag = Convert.ToString(propertyInfo.GetValue(selectedModule, new object[] { }));
                    if (!string.IsNullOrEmpty(moduleTag))
                    {
                        AGEutils.TruncateString(AGEcontrol.Localiser.LocalizeString("%" + moduleTag + "Title"), 15, ref dropList.Text);
                        AGEutils.TruncateString(AGEcontrol.Localiser.LocalizeString("%" + moduleTag + "Title"), 15, ref label.Text);
                        dropList.Tooltip = "General:" + propertyInfo.Name;
                    }
                }
                else
                {
                    dropList.Text = dropList.ItemsList[0];
                    label.Text = dropList.ItemsList[0];
                }
            }

            // drop list visibility
            dropList.Visible = dropList.ItemsList.Length > 1;
            label.Visible = dropList.ItemsList.Length == 1;
        }
        else
        {
            dropList.Visible = label.Visible = false;
        }
    }

    /// <summary>
    /// The count is looked up for selectedModule, not for the module argument, so callers assign
    /// selectedModule before calling; both call sites in this class do.
    /// </summary>
    private void SetContent(Empire empire, Ship ship, Module module)
    {
        int count = 0;
        ship.ShipDesign.Modules.TryGetValue(selectedModule, out count);
        AGEutils.TruncateString(AGEcontrol.Localiser.LocalizeString("%" + module.Category + "Title"), ModuleName, ref ModuleName.Text);
        ModuleImage.Image = AGEmanager.Instance.FindDynamicTexture(module._GuiDatatableElement.Icon.Small, false);
        ModuleQuantity.Text = "#33CDFF#x#REVERT# " + GuiHelpers.FormatGui(count);
        ModuleTonnageValue.Text = GuiHelpers.FormatGui(module.GetWeight(empire, ship.SimulationObject), false, false);
        ModuleMilitaryPowerValue.Text = GuiHelpers.FormatGui(module.MilitaryPower, false, false);
        // Only the first resource prerequisite is shown. When the empire fails the prerequisites,
        // the overlay shows the missing symbol and a warning is logged.
        if ((module.ResourcesPrerequisites != null) && (module.ResourcesPrerequisites.Length > 0))
        {
            IDatatable<Resource> datatable = _Datatables.GetDatatable<IDatatable<Resource>>();
            Resource resource = datatable.GetValue(module.ResourcesPrerequisites[0]);
            ModuleSpecialSlotsValue.Visible = false;
            ModuleSpecialSlotsImage.Visible = false;
            ModuleResource.Visible = true;
            ModuleResource.Text = AGEmanager.Instance.FetchSymbol(resource.Name);
            ModuleResource.Tooltip = "Resource:" + resource.Name;
            if (empire != null)
            {
                if (!module.CheckPrerequisites(empire, ship.SimulationObject))
                {
                    ModuleResourceOverlay.Visible = true;
                    ModuleResourceOverlay.Text = AGEmanager.Instance.FetchSymbol("Missing");
                    ModuleResourceOverlay.Tooltip = "General:ModuleUnitResourcesPrerequisites";
                    Diagnostics.LogWarning("missing resources " + AGEcontrol.Localiser.LocalizeString("%" + module.Category + "Title"));
                }
                else
                {
                    ModuleResourceOverlay.Visible = false;
                    ModuleResourceOverlay.Text = string.Empty;
                }
            }
        }
        else
        {
            ModuleResource.Visible = false;
            ModuleResourceOverlay.Visible = false;
        }
        // Special slots take precedence over the resource display: when the module has a special
        // slot weight, the resource icon and overlay set above are hidden again.
        if (module.SpecialSlotWeight > 0f)
        {
            ModuleSpecialSlotsValue.Visible = true;
            ModuleSpecialSlotsImage.Visible = true;
            this.ModuleResource.Visible = false;
            this.ModuleResourceOverlay.Visible = false;
            ModuleSpecialSlotsValue.Text = GuiHelpers.FormatGui(module.SpecialSlotWeight, false, false);
        }
        ModuleName.Tooltip = "ShipModule:" + module.Name;
        ModuleName.TooltipAnchorMode = AGEtooltipAnchorMode.eam_Tooltip_Right;
        // The tooltip receives the empire and ship so that it can describe the module in their
        // context.
        ModuleName.TooltipClientData = new object[] { empire, ship };
        ModuleImage.Tooltip = "ShipModule:" + module.Name;
        ModuleImage.TooltipAnchorMode = AGEtooltipAnchorMode.eam_Tooltip_Right;
        ModuleImage.TooltipClientData = new object[] { empire, ship };
        if (selectedModule.CheckPrerequisites(empire, ship.SimulationObject))
        {
            ModuleAddButton.Enable = true;
            ModuleAddIcon.LocalAlpha = 1.0f;
            ModuleAddButton.Tooltip = "General:ShipDesignModuleAdd";
        }
        else
        {
            ModuleAddButton.Enable = false;
            ModuleAddIcon.LocalAlpha = 0.3f;
            ModuleAddButton.Tooltip = "General:ShipDesignModuleMissingReq";
        }
        if (count > 0)
        {
            ModuleSubtractButton.Enable = true;
            ModuleSubtractIcon.LocalAlpha = 1.0f;
            ModuleSubtractButton.Tooltip = "General:ShipDesignModuleSubtract";
            ModuleQuantityBg.Visible = false;
            ModuleQuantityBgFocus.Visible = true;
        }
        else
        {
            ModuleSubtractButton.Enable = false;
            ModuleSubtractIcon.LocalAlpha = 0.3f;
            ModuleSubtractButton.Tooltip = "General:ShipDesignModuleNone";
            ModuleQuantityBg.Visible = true;
            ModuleQuantityBgFocus.Visible = false;
        }
        ModuleSelectionBorder.State = count > 0;
        // Both buttons pass the module name as activation data to the handlers wired in the public
        // SetContent.
        ModuleSubtractButton.OnActivateData = selectedModule.Name;
        ModuleAddButton.OnActivateData = selectedModule.Name;
    }

    /// <summary> Retrieves all modules which match criteria defined by the category & the empire </summary>
    private void RetrieveEligibleModules(Empire empire, string category)
    {
        // Keeps only modules whose category equals the requested one by ordinal comparison and
        // that the empire's science department reports as available.
        Datatable <Module> moduleDatatable = _Datatables.GetDatatable<ModuleDatatable>();
        List<Module> allModules = new List<Module>(moduleDatatable.GetValues());
        allModules.RemoveAll(m => 0 != string.CompareOrdinal(m.Category, category));
        allModules.RemoveAll(m => !empire.DepartmentOfScience.IsElementAvailable(m.Name));

        // retrieve the highest weapon tier that can be applied for given weapon type (laser/ballistic/energy/plasma/...)
        if (category.Contains(WeaponModule.WeaponModuleFamily) == false)
        {
            // For non-weapon categories, only the highest level survives: sorted levels 1, 2, 3, 3
            // keep both level-3 modules. An empty list compares against 0 and stays empty.
            allModules.Sort((Module a, Module b) => { return a.Level.CompareTo(b.Level); });
            allModules.RemoveAll(m => m.Level < (allModules.Count > 0 ? allModules[allModules.Count - 1].Level : 0));
        }
        else
        {
            // For weapon categories, the highest-level WeaponModule of each FullCategory is kept,
            // and ties keep the one seen first. Entries that are not WeaponModule are dropped, and
            // the result follows the dictionary's enumeration order.
            Dictionary<string, WeaponModule> weapons = new Dictionary<string, WeaponModule>();
            for (int index = 0; index < allModules.Count; ++index)
            {
                if (allModules[index] is WeaponModule)
                {
                    WeaponModule weapon = allModules[index] as WeaponModule;
                    if (!weapons.ContainsKey(weapon.FullCategory))
                    {
                        weapons.Add(weapon.FullCategory, weapon);
                    }
                    else if (weapons[weapon.FullCategory].Level < weapon.Level)
                    {
                        weapons[weapon.FullCategory] = weapon;
                    }
                }
            }
            allModules.Clear();
            foreach (WeaponModule module in weapons.Values)
            {
                allModules.Add(module);
            }
        }

        modules = allModules;
    }

    /// <summary>
    /// Returns the localized labels, cut to 15 characters, for display, and puts the raw tag values
    /// in items. Modules whose tag is null or empty add nothing.
    /// </summary>
    private string[] ExtractDropListItems(List<Module> modules, PropertyInfo property, out string[] items) 
    {
        HashSet<string> dropListItems = new HashSet<string>();
        HashSet<string> itemsList = new HashSet<string>();
        for (int index = 0; index < modules.Count; ++index)
        {
            string item = Convert.ToString(property.GetValue(modules[index], new object[] { }));
            if (!string.IsNullOrEmpty(item))
            {
                itemsList.Add(item);
                string itemLabel = string.Empty;
                AGEutils.TruncateString(AGEcontrol.Localiser.LocalizeString("%" + item + "Title"), 15, ref itemLabel);
                dropListItems.Add(itemLabel);
            }
        }
        string[] value = new string[dropListItems.Count];
        dropListItems.CopyTo(value);
        items = new string[itemsList.Count];
        itemsList.CopyTo(items);

        return value;
    }

    /// <summary> Refresh drop list tooltips </summary>
    private void RefreshDropListTooltips(List<Module> modules, PropertyInfo property, PropertyInfo otherProperty, string[] dropListItems, out string[] tooltipsList, out object[] tooltipsClientDataList)
    {
        // Each module with a non-empty tag fills the tooltip slot at its raw tag's index. When the
        // other list applies and the selected module has a tag there, only modules sharing that
        // other tag fill slots, so each entry describes the module picked with the other list's
        // current choice. Later modules overwrite earlier ones in the same slot.
        tooltipsList = new string[dropListItems.Length];
        tooltipsClientDataList = new object[dropListItems.Length]; // empire, ship
        string otherModuleTag = string.Empty;
        if (otherProperty != null && selectedModule != null)
        {
            otherModuleTag = Convert.ToString(otherProperty.GetValue(selectedModule, new object[] { }));
        }
        for (int index = 0; index < modules.Count; ++index)
        {
            string moduleTag = Convert.ToString(property.GetValue(modules[index], new object[] { }));
            if (!string.IsNullOrEmpty(moduleTag))
            {
                if (!string.IsNullOrEmpty(otherModuleTag))
                {
                    string otherModuleTag2 = Convert.ToString(otherProperty.GetValue(modules[index], new object[] { }));
                    if (otherModuleTag2.Equals(otherModuleTag))
                    {
                        int tooltipIndex = Array.IndexOf(dropListItems, moduleTag);
                        tooltipsList[tooltipIndex] = "ShipModule:" + modules[index].Name;
                        tooltipsClientDataList[tooltipIndex] = new object[] { empire, ship };
                    }
                }
                else
                {
                    int tooltipIndex = Array.IndexOf(dropListItems, moduleTag);
                    tooltipsList[tooltipIndex] = "ShipModule:" + modules[index].Name;
                    tooltipsClientDataList[tooltipIndex] = new object[] { empire, ship };
                }
            }
        }
    }

    private void OnSelectionDropList()
    {
        Predicate<Module> matches = m =>
        {
            // A module matches when its localized, truncated tag equals the text shown in each drop
            // list; a null property matches anything. The current selection is kept when it
            // matches; otherwise the first match wins.
            return (propertyDropList1 == null || 0 == string.CompareOrdinal(DropListLabel(propertyDropList1, m), ModuleDropList1.Text))
            && (propertyDropList2 == null || 0 == string.CompareOrdinal(DropListLabel(propertyDropList2, m), ModuleDropList2.Text));
        };
        // Keeps the current module when it still matches both lists; otherwise the first matching
        // module in the list wins. No match leaves the selection as it is.
        Module newModule = (selectedModule != null && matches(selectedModule)) ? selectedModule : modules.Find(matches);
        if (newModule != null)
        {
            SwitchSelectedModule(selectedModule, newModule);
        }
    }

    /// <summary>
    /// Builds the same localized, 15-character form as ExtractDropListItems, so it can be compared
    /// directly with the drop list text.
    /// </summary>
    private string DropListLabel(PropertyInfo property, Module module)
    {
        string label = string.Empty;
        AGEutils.TruncateString(AGEcontrol.Localiser.LocalizeString("%" + Convert.ToString(property.GetValue(module, new object[] { })) + "Title"), 15, ref label);
        return label;
    }

    /// <summary> Switches current module with new one </summary>
    private void SwitchSelectedModule(Module from, Module to)
    {
        // update ShipDesignScreen 
        int fromCount = 0;
        // Moves the whole count from the old module to the new one. For example, with 3 of the old
        // module, the old module is decremented by 3 and the new one incremented by 3. When both
        // are the same module, the two calls cancel out.
        ship.ShipDesign.Modules.TryGetValue(selectedModule, out fromCount);
        shipDesignScreen.DecrementModule(from, fromCount);
        shipDesignScreen.IncrementModule(to, fromCount);

        // update this screen
        selectedModule = to;
        SetContent(empire, ship, to);
        // Tooltips depend on the selected module's tag in the other list, so both lists are
        // recomputed after every switch.
        RefreshDropListTooltips();
    }

    private void RefreshDropListTooltips()
    {
        if (propertyDropList1 != null)
        {
            RefreshDropListTooltips(modules, propertyDropList1, propertyDropList2, dropListValues1, out ModuleDropList1.TooltipsList, out ModuleDropList1.TooltipsClientDataList);
        }
        if (propertyDropList2 != null)
        {
            RefreshDropListTooltips(modules, propertyDropList2, propertyDropList1, dropListValues2, out ModuleDropList2.TooltipsList, out ModuleDropList2.TooltipsClientDataList);
        }
    }
}
