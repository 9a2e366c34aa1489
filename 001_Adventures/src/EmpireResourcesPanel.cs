using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Empire-wide counterpart of ResourcesPanel: one row per strategic and luxury resource the
/// empire holds, with its stock, monopolies highlighted.
/// </summary>
public class EmpireResourcesPanel : _Panel
{
	#region Fields

	public AGEcontrol StrategicResourcesTable;

	public AGEcontrol LuxuryResourcesTable;

	public Transform ResourcePrefab;

	private Empire empire;

	#endregion

	#region _Panel

	/// <summary>
	/// parameters[0] is the empire to show.
	/// </summary>
	public override void Show(params object[] parameters)
	{
		base.Show(parameters);
		// parameters[0] is still read after the assert. An argument that is not an Empire leaves
		// empire null, and Refresh then changes nothing.
		Diagnostics.Assert(null != parameters && 0 < parameters.Length, "[EmpireResourcesPanel] Show: an empire is expected.");
		this.empire = parameters[0] as Empire;
		this.Refresh();
	}

	public override void UnloadGame()
	{
		base.UnloadGame();
		this.empire = null;
		// The rows are destroyed here; the next Fill creates them again from the prefab.
		this.StrategicResourcesTable.DestroyAllChildren();
		this.LuxuryResourcesTable.DestroyAllChildren();
	}

	#endregion

	#region Methods

	public void Refresh()
	{
		if (null == this.empire)
		{
			return;
		}

		DepartmentOfCommerce departmentOfCommerce = this.empire.DepartmentOfCommerce;
		List<KeyValuePair<Resource, int>> strategics = new List<KeyValuePair<Resource, int>>();
		List<KeyValuePair<Resource, int>> luxuries = new List<KeyValuePair<Resource, int>>();
		foreach (KeyValuePair<Resource, DepartmentOfCommerce.ResourceInfo> resource in departmentOfCommerce.CurrentResources)
		{
			// Resources with no stock get no row.
			if (resource.Value.ResourceSize <= 0)
			{
				continue;
			}

			KeyValuePair<Resource, int> stock = new KeyValuePair<Resource, int>(resource.Key, resource.Value.ResourceSize);
			// Any type other than strategic goes to the luxury table.
			if (resource.Key.Type == Resource.StrategicResource)
			{
				strategics.Add(stock);
			}
			else
			{
				luxuries.Add(stock);
			}
		}

		this.Fill(this.StrategicResourcesTable, strategics, departmentOfCommerce);
		this.Fill(this.LuxuryResourcesTable, luxuries, departmentOfCommerce);
	}

	/// <summary>
	/// Rows are reused in order and hidden when unused; missing rows are created from the prefab.
	/// </summary>
	private void Fill(AGEcontrol table, List<KeyValuePair<Resource, int>> stocks, DepartmentOfCommerce departmentOfCommerce)
	{
		List<AGEcontrol> rows = table.GetChildrenControls();
		// All rows are hidden first, so rows beyond the new count stay hidden.
		for (int i = 0; i < rows.Count; i++)
		{
			rows[i].Visible = false;
		}

		// The count is read again on each pass because each new row joins the table inside the
		// loop. In an empty table the first new row is named Resource00.
		while (table.GetChildrenControls().Count < stocks.Count)
		{
			Transform resourceTransform = Object.Instantiate(this.ResourcePrefab) as Transform;
			resourceTransform.name = "Resource" + table.GetChildrenControls().Count.ToString("D2");
			resourceTransform.parent = table.transform;
			AGEcontrol resourceControl = resourceTransform.GetComponent<AGEcontrol>();
			resourceControl.Init();
			resourceControl.TooltipAnchor = this.AGEcontrol;
			resourceControl.TooltipAnchorMode = AGEtooltipAnchorMode.Tag;
			// A new row stays hidden until the loop below fills it.
			resourceControl.Visible = false;
		}

		// The rows are read again so that the ones created above are included.
		rows = table.GetChildrenControls();
		for (int i = 0; i < stocks.Count; i++)
		{
			Resource resource = stocks[i].Key;
			AGEcontrol row = rows[i];
			row.Visible = true;
			row.Text = GuiHelpers.FormatGui(stocks[i].Value) + " " + AGEmanager.Instance.FetchSymbol((string)resource.Name);
			// A monopoly row is prefixed with a yellow colour tag.
			if (departmentOfCommerce.IsMonopoly(stocks[i].Value, resource.Type))
			{
				row.Text = "#FFFF00#" + row.Text;
			}

			row.Tooltip = "Resource:" + resource.Name;
			row.TooltipClientData = this.empire;
		}
	}

	#endregion
}
