/*
 * Shows a star system's reserve under two categories: ships, through a child ShipListPanel, and
 * built improvements with their upkeep, under a title that sums up counts and upkeep. Load creates
 * the ship list, and LoadGame selects the toggle for the current category. Bind binds the ship
 * list and listens for its Refreshed event, which runs Refresh again. Refresh grows a pool of
 * improvement rows, fills them and adds up their upkeep. Checking improvement toggles enables the
 * scrap button, which asks for confirmation through RequesterPanel; the confirmed DoScrap posts a
 * destroy order for each checked row and refreshes.
 */
using System;
using UnityEngine;


public class ReservePanel : CollapsingPanel
{
    /// <summary>
    /// Each value is also the index of its toggle among the children of CategoriesTable.
    /// </summary>
    public enum ReserveCategory
    {
        SHIP = 0,
        IMPROVEMENTS = 1,
    }

    public AGEcontrol CategoriesTable;
    public AGEcontrol ReservePane;
    public AGEcontrol ReserveTitle;
    public AGEcontrol ImprovementUpkeepPanel;
    public AGEcontrol ImprovementsTable;
    public AGEcontrol ImprovementsUpkeepTitle;
    public AGEcontrolButton ImprovementScrapButton;
    public Transform ShipListPrefab;
    public Transform ShipListItemPrefab;
    public Transform ImprovementUpkeepPrefab;
    private ShipListPanel shipListPanel;
    /// <summary>
    /// Starts at SHIP (0) as the field default.
    /// </summary>
    private ReservePanel.ReserveCategory currentCategory;
    private StarSystem starSystem;
    private ILocalizationDatatable localisationDatatable;

    #region _Panel implementation

    public override void Load()
    {
        Transform shipListTransf = Instantiate(ShipListPrefab) as Transform;
        shipListTransf.parent = ReservePane.transform;
        shipListTransf.name = "1ShipListPanel";
        // The ship list is created under ReservePane and loaded here; the panel then forwards
        // LoadGame, UnloadGame, Bind and Unbind to it.
        shipListPanel = shipListTransf.GetComponent<ShipListPanel>();
        shipListPanel.Load();
        shipListPanel.Init(ShipListItemPrefab, null, null);
        shipListPanel.TooltipAnchor = this.AGEcontrol;
        shipListPanel.TooltipAnchorMode = AGEtooltipAnchorMode.Border;
        ImprovementUpkeepPanel.Visible = false;
        // Sends the scrap button's activation to this object.
        ImprovementScrapButton.OnActivateObject = gameObject;
    }

    public override void LoadGame()
    {
        base.LoadGame();
        shipListPanel.LoadGame();

        this.localisationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
        Diagnostics.Assert(null != this.localisationDatatable);

        // Default category
        AGEcontrolToggle toggle = CategoriesTable.GetChildrenControls()[(int)currentCategory].GetComponent<AGEcontrolToggle>();
        this.OnCategorySwitchCB(toggle.gameObject);
    }

    public override void UnloadGame()
    {
        Unbind();
        shipListPanel.UnloadGame();
        ImprovementsTable.DestroyAllChildren();

        this.localisationDatatable = null;

        base.UnloadGame();
    }

    public override void Show(params object[] parameters)
    {
        base.Show(parameters);
        // Showing the panel applies the pane visibility for the current category again.
        if (currentCategory == ReservePanel.ReserveCategory.SHIP)
        {
            shipListPanel.Show();
            ImprovementUpkeepPanel.Visible = false;
        }
        else if (currentCategory == ReservePanel.ReserveCategory.IMPROVEMENTS)
        {
            shipListPanel.Hide();
            ImprovementUpkeepPanel.Visible = true;
        }
    }
    #endregion

    #region Bind & Unbind
    public void Bind(StarSystem starSystem)
    {
        this.starSystem = starSystem;

        // A system with no empire gets a hidden ship list, no Refreshed handler and no Refresh.
        if (this.starSystem.Empire != null)
        {
            shipListPanel.Bind(this.starSystem, true);
            shipListPanel.Refreshed += ShipListPanel_Refreshed;
            Refresh();
        }
        else
        {
            this.shipListPanel.Hide();
        }
    }

    public void Unbind()
    {
        if (starSystem != null)
        {
            // Mirrors Bind: the ship list is unbound, and the handler removed, only when the
            // system has an empire.
            if (this.starSystem.Empire != null)
            {
                shipListPanel.Unbind();
                shipListPanel.Refreshed -= ShipListPanel_Refreshed;
            }
            this.starSystem = null;
        }
    }
    #endregion

    #region AGEcontrol callbacks
    public void OnCategorySwitchCB(GameObject obj)
    {
        AGEcontrolToggle cathegoryToggle = obj.GetComponent<AGEcontrolToggle>();
        for (int i = 0; i < CategoriesTable.GetChildrenControls().Count; i++)
        {
            AGEcontrolToggle control = CategoriesTable.GetChildrenControls()[i].GetComponent<AGEcontrolToggle>();
            // Exactly the clicked toggle ends up on and all others off; the panes swap only when
            // the clicked index differs from currentCategory.
            control.State = control == cathegoryToggle;
            if (control.State && currentCategory != (ReserveCategory)i)
            {
                currentCategory = (ReserveCategory)i;
                if (currentCategory == ReservePanel.ReserveCategory.SHIP)
                {
                    shipListPanel.Show();
                    ImprovementUpkeepPanel.Visible = false;
                }
                else if (currentCategory == ReservePanel.ReserveCategory.IMPROVEMENTS)
                {
                    shipListPanel.Hide();
                    ImprovementUpkeepPanel.Visible = true;
                }
            }
        }
    }
    #endregion

    public override void Refresh()
    {
        base.Refresh();

        float improvementUpkeep = 0.0f;

        var constructibleElementDatatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();

        int current = ImprovementsTable.GetChildrenControls().Count;
        // The pool only grows: with 2 rows and 4 improvements, Improvement2 and Improvement3 are
        // created.
        for (int i = current; i < starSystem.Improvements.Count; i++)
        {
            Transform itemTransf = Instantiate(ImprovementUpkeepPrefab) as Transform;
            itemTransf.parent = ImprovementsTable.transform;
            itemTransf.name = ("Improvement" + i);

            var itemAGE = itemTransf.GetComponent<AGEcontrol>();
            itemAGE.Init();
        }
        current = ImprovementsTable.GetChildrenControls().Count;
        for (int i = 0; i < current; i++)
        {
            if (i < starSystem.Improvements.Count)
            {
                ConstructibleElement item = constructibleElementDatatable.GetValue(starSystem.Improvements[i].Name) as ConstructibleElement;
                ImprovementsTable.GetChildrenControls()[i].Visible = true;
                ImprovementUpkeep upkeep = ImprovementsTable.GetChildrenControls()[i].GetComponent<ImprovementUpkeep>();
                // Upkeep defaults to 0 when the improvement has no such property; each value is
                // shown on its row and added to the total.
                float Upkeep = starSystem.Improvements[i].GetPropertyValue((StaticString)"Upkeep", 0f);
                improvementUpkeep += Upkeep;
                upkeep.SetContent(item, starSystem, Upkeep, this.AGEcontrol, AGEtooltipAnchorMode.Border, this.gameObject);
            }
            else
            {
                ImprovementsTable.GetChildrenControls()[i].Visible = false;
                // Hidden rows are also unchecked, so the scrap count and DoScrap never act on
                // them.
                ImprovementsTable.GetChildrenControls()[i].GetComponent<AGEcontrolToggle>().State = false;
            }
        }

        // Every Refresh disables scrap until a toggle switches again, even if some rows are still
        // checked.
        ImprovementScrapButton.Enable = false;

        // Title
        string title;
        AGEcontrol.Localiser.LocalizeString("%ReservePanelContentFormat", out title);
        // The title format is filled by placeholder replacement: ship count, ship word,
        // improvement count, improvement word, then upkeep.
        string text_CurrentCategory = title.Replace("$NumberShip", this.shipListPanel.ShipsCount.ToString());

        // The plural form is used only above 1, so 0 and 1 ships both take the singular title.
        if (this.shipListPanel.ShipsCount > 1)
        {
            text_CurrentCategory = text_CurrentCategory.Replace("$ShipTitle", (string)this.localisationDatatable.GetValue("%ReservePanelShipsTitle"));
        }
        else
        {
            text_CurrentCategory = text_CurrentCategory.Replace("$ShipTitle", (string)this.localisationDatatable.GetValue("%ReservePanelShipTitle"));
        }

        text_CurrentCategory = text_CurrentCategory.Replace("$NumberImprovement", this.starSystem.Improvements.Count.ToString());

        if (starSystem.Improvements.Count > 1)
        {
            text_CurrentCategory = text_CurrentCategory.Replace("$ImprovementTitle", (string)this.localisationDatatable.GetValue("%ReservePanelImprovementsFormat"));
        }
        else
        {
            text_CurrentCategory = text_CurrentCategory.Replace("$ImprovementTitle", (string)this.localisationDatatable.GetValue("%ReservePanelImprovementFormat"));
        }

        // Empires tagged AffinityHarmony lose the whole " ($Upkeep)" part, leading space included,
        // and the total upkeep line is hidden.
        if (this.starSystem.Empire.SimulationObject.Tags.Contains("AffinityHarmony"))
        {
            text_CurrentCategory = text_CurrentCategory.Replace(" ($Upkeep)", string.Empty);
            ImprovementsUpkeepTitle.Visible = false;
        }
        else
        {
            // With a total of 12.5, "$Upkeep" becomes the formatted number followed by the money
            // symbol, with no space in the title but a space in the total line.
            text_CurrentCategory = text_CurrentCategory.Replace("$Upkeep", GuiHelpers.FormatGui(improvementUpkeep, false, false) + AGEmanager.Instance.FetchSymbol("MoneyTiny"));
            ImprovementsUpkeepTitle.Visible = true;
            AGEcontrol.Localiser.LocalizeString("%ReservePanelTotalUpkeepFormat", out this.ImprovementsUpkeepTitle.Text);
            ImprovementsUpkeepTitle.Text = ImprovementsUpkeepTitle.Text.Replace("$Upkeep", GuiHelpers.FormatGui(improvementUpkeep, false, false) + " " + AGEmanager.Instance.FetchSymbol("MoneyTiny"));
        }

        ReserveTitle.Text = text_CurrentCategory;
    }

    private void ShipListPanel_Refreshed(object sender, EventArgs e)
    {
        this.Refresh();
    }

    private void OnSwitchImprovementCB(GameObject obj)
    {
        int compte = ImprovementsTable.GetChildrenControls().Count;
        bool buttonState = false;
        // Scrap becomes enabled as soon as any row is checked, and disabled when none is.
        for (int i = 0; i < compte; i++)
        {
            AGEcontrolToggle control = ImprovementsTable.GetChildrenControls()[i].GetComponent<AGEcontrolToggle>();
            if (control.State)
            {
                buttonState = true;
                break;
            }
        }

        ImprovementScrapButton.Enable = buttonState;
    }

    private void OnScrapImprovementCB(GameObject obj)
    {
        int improvmentCountToRemove = 0;
        int compte = ImprovementsTable.GetChildrenControls().Count;
        for (int i = 0; i < compte; i++)
        {
            AGEcontrolToggle control = ImprovementsTable.GetChildrenControls()[i].GetComponent<AGEcontrolToggle>();
            if (control.State)
            {
                improvmentCountToRemove++;
            }
        }

        // Counts the checked rows only to choose the plural or singular confirmation; on OK the
        // requester calls DoScrap on this object by name.
        if (improvmentCountToRemove > 1)
        {
            RequesterPanel.Instance.RequestOKCancel("%ScrapBuildingsConfirmationPlural", gameObject, "DoScrap");
        }
        else
        {
            RequesterPanel.Instance.RequestOKCancel("%ScrapBuildingsConfirmationSingle", gameObject, "DoScrap");
        }
        
    }

    private void DoScrap()
    {
        var constructibleElementDatatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();

        int count = ImprovementsTable.GetChildrenControls().Count;
        for (int i = 0; i < count; i++)
        {
            AGEcontrolToggle control = ImprovementsTable.GetChildrenControls()[i].GetComponent<AGEcontrolToggle>();
            if (control.State)
            {
                // Each checked row's OnSwitchData is the datatable key of its improvement; one
                // destroy order is posted per checked row before the single Refresh.
                ConstructibleElement data = constructibleElementDatatable.GetValue(control.OnSwitchData);
                starSystem.Empire.DepartmentOfIndustry.OrderDestroyConstruction(starSystem, data as ConstructibleElement_SystemImprovement);
            }
        }
        this.Refresh();
    }
}
