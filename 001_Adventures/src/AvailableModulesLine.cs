using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

/// <summary>
/// One row of the module picker: a category header plus a pooled table of module buttons.
/// </summary>
public class AvailableModulesLine : MonoBehaviour
{
	//////////////////////////////////////////////////
	/* Members */
	public delegate void SetContentDelegate(Empire empire, Ship ship, string category, _GuiDatatableElement guiElement, GameObject selectModuleClient, string selectModuleMethod);
	private SetContentDelegate SetContentImpl { get; set; }

	public AGEcontrol			AGEcontrol;
	
	public AGEcontrol			CategoryImage;
	public AGEcontrol			CategoryTitle;
	public AGEcontrol			ModulesTable;
	public Transform			ModuleAvailablePrefab;

	//////////////////////////////////////////////////
	/* Methods */
	public AvailableModulesLine()
	{
		// The implementation is chosen once at construction, so toggling the expansion later does
		// not affect existing rows.
		if (DLC.ExpansionPack.Activated == true)
			this.SetContentImpl = this.SetContent_Xp1;
		else
			this.SetContentImpl = this.SetContent_Vanilla;
	}

	//////////////////////////////////////////////////
	/* SetContent patch */
	private static string failures = string.Empty;
	/// <summary>
	/// Shared by all rows; results are read right after each CheckPrerequisites call, so calls must
	/// not interleave.
	/// </summary>
	private static BitField failureField = new BitField();

	public void SetContent_Xp1(Empire empire, Ship ship, string category, _GuiDatatableElement guiElement, GameObject selectModuleClient, string selectModuleMethod) {
		this.CategoryImage.Image = AGEmanager.Instance.FindDynamicTexture(guiElement.Icon.Small);
		this.CategoryImage.Tooltip = "General:" + guiElement.Name;
		AGEutils.TruncateString(AGEcontrol.Localiser.LocalizeString(guiElement.Title), this.CategoryTitle, ref this.CategoryTitle.Text);
		this.CategoryTitle.Tooltip = "General:" + guiElement.Name;

		// Pooled entries are hidden rather than destroyed; AddModule reuses hidden ones.
		for (int index = 0; index < this.ModulesTable.GetChildrenControls().Count; ++index)
		{
			this.ModulesTable.GetChildrenControls()[index].Visible = false;
		}

		Datatable<Module> modulesTable = _Datatables.GetDatatable<ModuleDatatable>();

		var allModules = new List<Module>(modulesTable.GetValues());

		// Ordinal comparison keeps only modules whose category matches exactly.
		allModules.RemoveAll(m => 0 != string.CompareOrdinal((string)m.Category, category));

		allModules.RemoveAll(m => !empire.DepartmentOfScience.IsElementAvailable(m.Name));

		if (category.Contains(WeaponModule.WeaponModuleFamily) == false)
		{
			allModules.Sort((a, b) => a.Level.CompareTo(b.Level));
			// Keeps only the highest level: with levels 1, 2, 2 the two level-2 modules stay. The
			// lambda reads the last element while RemoveAll runs, which is only well-defined
			// because the sort puts the maximum last.
			allModules.RemoveAll(m => m.Level < (allModules.Count > 0 ? allModules[allModules.Count - 1].Level : 0));
		}
		else
		{
			// Weapons keep the best module per full category, so each mount type shows one entry;
			// ties keep the first seen.
			var mountTypeToBestModuleMap = new Dictionary<string, WeaponModule>();
			for (int i = 0; i < allModules.Count; ++i)
			{
				if (allModules[i] is WeaponModule)
				{
					WeaponModule weaponModule = allModules[i] as WeaponModule;

					if (mountTypeToBestModuleMap.ContainsKey(weaponModule.FullCategory) == false)
					{
						mountTypeToBestModuleMap.Add(weaponModule.FullCategory, weaponModule);
					}
					else if (mountTypeToBestModuleMap[weaponModule.FullCategory].Level < weaponModule.Level)
					{
						mountTypeToBestModuleMap[weaponModule.FullCategory] = weaponModule;
					}
				}
			}

			// Non-weapon modules in a weapon category are dropped here since only map values are
			// re-added.
			allModules.Clear();
			foreach (WeaponModule module in mountTypeToBestModuleMap.Values) allModules.Add(module);
		}

		allModules.ForEach(m => AddModule(empire, ship, m, selectModuleClient, selectModuleMethod));

		this.ModulesTable.GetComponent<AGEformTable>().Sort();
	}

	public void SetContent(Empire empire, Ship ship, string category, _GuiDatatableElement guiElement, GameObject selectModuleClient, string selectModuleMethod)
	{
		SetContentImpl(empire, ship, category, guiElement, selectModuleClient, selectModuleMethod);
	}

	public void SetContent_Vanilla(Empire empire, Ship ship, string category, _GuiDatatableElement guiElement, GameObject selectModuleClient, string selectModuleMethod)
	{
		this.CategoryImage.Image = AGEmanager.Instance.FindDynamicTexture(guiElement.Icon.Small);
		this.CategoryImage.Tooltip = "General:" + guiElement.Name;
		AGEutils.TruncateString(AGEcontrol.Localiser.LocalizeString(guiElement.Title), this.CategoryTitle, ref this.CategoryTitle.Text);
		this.CategoryTitle.Tooltip = "General:" + guiElement.Name;

		for (int index = 0; index < this.ModulesTable.GetChildrenControls().Count; ++index)
		{
			this.ModulesTable.GetChildrenControls()[index].Visible = false;
		}

		Datatable<Module> modulesTable = _Datatables.GetDatatable<ModuleDatatable>();

		Module[] modules = modulesTable.GetValues();
		for (int index = 0; index < modules.Length; ++index)
		{
			// Unlike the expansion path, every available module of the category is listed, not
			// only the best.
			if (empire.DepartmentOfScience.IsElementAvailable(modules[index].Name) == true && modules[index].Category == category)
			{
				this.AddModule(empire, ship, modules[index], selectModuleClient, selectModuleMethod);
			}
		}
		this.ModulesTable.GetComponent<AGEformTable>().Sort();
	}

	public void UpdateModules(Empire empire, Ship ship)
	{
		for (int i = 0; i < this.ModulesTable.GetChildrenControls().Count; i++)
		{
			if (this.ModulesTable.GetChildrenControls()[i].Visible == true)
			{
				ModuleSummaryItem summaryItem = this.ModulesTable.GetChildrenControls()[i].GetComponent<ModuleSummaryItem>();
				// Resources are ignored so a module stays selectable while the player lacks funds.
				summaryItem.MainControl.Enable = this.CheckModulePrerequisiteWithoutResource(summaryItem.Module, empire, ship.SimulationObject);
				if (summaryItem.MainControl.Enable == false)
				{
					// Disabled buttons are reset so they do not stay in a hover or pressed state.
					summaryItem.ModuleButton.ResetInteraction();
				}
			}
		}
	}

	//////////////////////////////////////////////////
	/* Privates */
	private void AddModule(Empire empire, Ship ship, Module module, GameObject selectModuleClient, string selectModuleMethod)
	{
		// Picks the last hidden child; -1 means the pool is exhausted and a new entry is created.
		int index = -1;
		for (int childIndex = 0; childIndex < this.ModulesTable.GetChildrenControls().Count; ++childIndex)
		{
			if (this.ModulesTable.GetChildrenControls()[childIndex].Visible == false)
			{
				index = childIndex;
			}
		}
		if (index == -1)
		{
			Transform newModuleAvailablePrefab = Transform.Instantiate(this.ModuleAvailablePrefab) as Transform;
			newModuleAvailablePrefab.parent = this.ModulesTable.transform;
			// The count is read after parenting, so it relies on the new child not yet being
			// listed in GetChildrenControls until Init.
			index = this.ModulesTable.GetChildrenControls().Count;
			newModuleAvailablePrefab.GetComponent<AGEcontrol>().Init();
		}
		// The two-digit char code name gives AGEformTable.Sort a stable order, e.g. code 7 becomes
		// "AvailableModule07".
		this.ModulesTable.GetChildrenControls()[index].name = "AvailableModule" + module._GuiDatatableElement.CharCode.ToString ("D2");
		this.ModulesTable.GetChildrenControls()[index].Visible = true;
		this.ModulesTable.GetChildrenControls()[index].Enable = this.CheckModulePrerequisiteWithoutResource(module, empire, ship.SimulationObject);
		ModuleSummaryItem summaryItem = this.ModulesTable.GetChildrenControls()[index].GetComponent<ModuleSummaryItem>();
		summaryItem.SetContentAvailableModule(empire, ship, module, selectModuleClient, selectModuleMethod, this.AGEcontrol.GetParentControl().GetParentControl());
	}

	/* A copy of Module.CheckPrerequiste which doesn't take the resources into account. */
	private bool CheckModulePrerequisiteWithoutResource(Module module, Empire empire, SimulationObject context)
	{
		bool result = module.CheckPrerequisites(empire, context, ref failures, ref failureField);
		// Passes only when missing resources are the sole failure; any other flag still fails.
		if (result == false && failureField.IsEqual(Module.Failure_NoResource) == true)
		{
			// The only failure is due to missing resources, which we don't care about in this case
			result = true;
		}
		return result;
	}
}
