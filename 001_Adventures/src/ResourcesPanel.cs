/*
 * Lists the strategic and luxury resources a star system holds in two tables of pooled labels,
 * with a header giving the count of each kind and a blockade marker. Refresh first counts the
 * positive entries of each type. ReserveTable then hides every label and grows each pool to that
 * count, and a second pass over the same dictionary fills the labels in order. Bind expects the
 * panel to be unbound first, and UnloadGame clears the binding and destroys the labels.
 */
using System;
using UnityEngine;

public class ResourcesPanel : CollapsingPanel
{
    public AGEcontrol ResourcesSummary;
    public AGEcontrol StrategicResourcesTable;
    public AGEcontrol LuxuryResourcesTable;
    public AGEcontrol BlockadeMarker;
    public Transform ResourcePrefab;

    private StarSystem starSystem;

    #region _Panel implementation

    public override void UnloadGame()
    {
        base.UnloadGame();
        Unbind();
        LuxuryResourcesTable.DestroyAllChildren();
        StrategicResourcesTable.DestroyAllChildren();
    }
    #endregion

    #region Bind & Unbind
    public void Bind(StarSystem starSystem)
    {
        // The panel must be unbound before binding again; UnloadGame calls Unbind for this.
        Diagnostics.Assert(null == this.starSystem);
        this.starSystem = starSystem;
        this.Refresh();
    }
    #endregion

    public override void Refresh()
    {
        DepartmentOfCommerce department = starSystem.Empire.DepartmentOfCommerce;
        System.Collections.Generic.Dictionary<Resource, int> resources = department.GetResourcesFor(starSystem);

        int stratCount = 0;
        int luxCount = 0;
        // Only positive amounts count, and any type other than strategic is counted as luxury.
        foreach (System.Collections.Generic.KeyValuePair<Resource, int> res in resources)
        {
            if (res.Value > 0)
            {
                if (res.Key.Type == Resource.StrategicResource)
                {
                    stratCount += 1;
                }
                else
                {
                    luxCount += 1;
                }
            }
        }

        // Header
        AGEcontrol.Localiser.LocalizeString("%ResourcesSummaryFormat", out this.ResourcesSummary.Text);
        ResourcesSummary.Text = ResourcesSummary.Text.Replace("$Strategic", (GuiHelpers.FormatGui(stratCount)));
        ResourcesSummary.Text = ResourcesSummary.Text.Replace("$Luxury", (GuiHelpers.FormatGui(luxCount)));

        // Resources
        ReserveTable(StrategicResourcesTable, stratCount);
        ReserveTable(LuxuryResourcesTable, luxCount);

        int stratFill = 0;
        int luxFill = 0;
        // The second pass goes over the same dictionary with the same filter, so stratFill and
        // luxFill never pass the counts used to size the tables.
        foreach (System.Collections.Generic.KeyValuePair<Resource, int> res in resources)
        {
            if (res.Value > 0)
            {
                AGEcontrol table;
                if (res.Key.Type == Resource.StrategicResource)
                {
                    table = StrategicResourcesTable.GetChildrenControls()[stratFill];
                    stratFill += 1;
                }
                else
                {
                    table = LuxuryResourcesTable.GetChildrenControls()[luxFill];
                    luxFill += 1;
                }
                table.Visible = true;
                table.Text = GuiHelpers.FormatGui(res.Value) + " " + AGEmanager.Instance.FetchSymbol((string)res.Key.Name);

                // Monopoly amounts are prefixed with a colour tag for yellow.
                if (starSystem.Empire.DepartmentOfCommerce.IsMonopoly(res.Value, res.Key.Type))
                {
                    table.Text = "#FFFF00#" + table.Text; 
                }


                // The tooltip key names the resource, and the star system is passed as client
                // data.
                table.Tooltip = "Resource:" + (string)res.Key.Name;
                table.TooltipClientData = starSystem;
            }
        }

        // Blockade marker
        BlockadeMarker.Visible = starSystem.IsUnderBlocus;
    }

    public void Unbind()
    {
        if (starSystem != null)
        {
            starSystem = null;
        }
    }

    #region Private Methods
    private void ReserveTable(AGEcontrol table, int neededSize)
    {
        // Every existing label is hidden first, so a label stays visible only if the fill pass
        // reaches it.
        for (int i = 0; i < table.GetChildrenControls().Count; i++)
        {
            table.GetChildrenControls()[i].Visible = false;
        }
        // Only the shortfall is created: with 2 labels and a need of 5, three are added, named
        // Resource02 to Resource04 from the count before each add, and all start hidden.
        neededSize -= table.GetChildrenControls().Count;
        while (neededSize > 0)
        {
            neededSize--;
            Transform resourceTransf = Instantiate(ResourcePrefab) as Transform;
            resourceTransf.name = "Resource" + table.GetChildrenControls().Count.ToString("D2");
            resourceTransf.parent = table.transform;
            var resourceAGE = resourceTransf.GetComponent<AGEcontrol>();
            resourceAGE.Init();
            resourceAGE.TooltipAnchor = this.AGEcontrol;
            resourceAGE.TooltipAnchorMode = AGEtooltipAnchorMode.Tag;
            resourceAGE.Visible = false;
        }
    }
    #endregion
}
