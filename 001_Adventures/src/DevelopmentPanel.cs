/*
 * Lists what the bound star system can build, as buttons that queue construction there. Bind
 * attaches the panel to a system and subscribes to its construction queue and its empire's hangar.
 * Either event calls Refresh, which rebuilds the filtered list through FilterOptions and updates
 * the stacked over-production label. The category toggles pick which categories FilterOptions
 * gathers. A click on an item either queues it at once or, for an evacuation, first asks for
 * confirmation. Bind must run before Refresh or a click, because FilterOptions and the click
 * handlers read the empire departments that Bind stores.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DevelopmentPanel : CollapsingPanel
{
    public AGEcontrol CategoriesTable = null;

    public AGEcontrol ItemsTable = null;

    public Transform DevelopmentItemPrefab = null;

    public AGEcontrolToggle SystemToggle = null;

    public AGEcontrolToggle ShipToggle = null;

    public AGEcontrol StackedOverProductionLabel = null;

    /// <summary>
    /// Holds the elements currently behind the item rows, in row order, so OnItemSelectCB can map a
    /// clicked name back to an element; it is rebuilt on every FilterOptions call.
    /// </summary>
    private List<ConstructibleElement> availableContructibleElements = null;

    private StarSystem starSystem = null;

    private DepartmentOfIndustry departmentOfIndustry = null;

    private ConstructionQueue constructionQueue = null;

    private ILocalizationDatatable localisationDatatable = null;

    private ISoundService soundService = null;

    private IGameService gameService = null;

    private Empire localEmpire = null;

    /// <summary>
    /// Remembers the evacuation element between the confirmation request and OnConfirmConstruction;
    /// it is not cleared after use, so a later confirmation reuses the last one.
    /// </summary>
    private ConstructibleElement elementToBuild;

    private readonly string addToQueueAudioEventName = "GUI/Main_GUI/GUI_AddToQueue";

    #region MonoBehaviour Methods

    public override void Load()
    {
        // Load runs before any game data exists, so it only fetches global tables and services and
        // creates the list that FilterOptions clears.
        this.localisationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
        Diagnostics.Assert(this.localisationDatatable != null);
        this.soundService = _Services.GetService<ISoundService>();
        Diagnostics.Assert(this.soundService != null);

        this.availableContructibleElements = new List<ConstructibleElement>();
    }

    public override void LoadGame()
    {
        this.gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(this.gameService != null);
        Diagnostics.Assert(this.gameService.GameInfo != null);
        Diagnostics.Assert(this.gameService.GameInfo.Registry != null);

        // A new game starts on the system-improvement category with ships unselected.
        this.SystemToggle.State = true;
        this.ShipToggle.State = false;
    }

    public override void UnloadGame()
    {
        // Unbinding first removes the queue and hangar handlers, so no event can trigger a Refresh
        // against the item rows destroyed next.
        this.Unbind();

        this.ItemsTable.DestroyAllChildren();

        this.gameService = null;

        base.UnloadGame();
    }

    #endregion

    #region Gui Methods

    /// <summary>
    /// Makes the category toggles mutually exclusive: only the clicked toggle stays on, and only if
    /// it is visible; if it is hidden, every toggle ends up off and FilterOptions gathers nothing.
    /// </summary>
    public void OnCategorySwitchCB(GameObject obj)
    {
        AGEcontrolToggle toggle = obj.GetComponent<AGEcontrolToggle>();
        for (int i = 0; i < this.CategoriesTable.GetChildrenControls().Count; i++)
        {
            AGEcontrolToggle currentToggle = this.CategoriesTable.GetChildrenControls()[i].GetComponent<AGEcontrolToggle>();
            if (toggle == currentToggle && currentToggle.Visible)
            {
                currentToggle.State = true;
            }
            else
            {
                currentToggle.State = false;
            }
        }
        this.FilterOptions();
    }

    public void OnItemSelectCB(GameObject obj)
    {
        // The button data is "Kind:Key"; "ShipDesign:serial" looks a design up by serial, and any
        // other kind matches element names against the second part, so data without a colon leaves
        // only one part.
        string[] elements = obj.GetComponent<AGEcontrolButton>().OnActivateData.Split(':');

        if (elements[0] == "ShipDesign")
        {
            ShipDesign shipDesign = this.departmentOfIndustry.Empire.DepartmentOfDefense.GetShipDesignBySerial(elements[1]);
            this.departmentOfIndustry.OrderQueueConstruction(shipDesign, this.starSystem, null, null);
        }
        else
        {
            // Only the current filtered list is searched, so a name hidden by the toggles or by a
            // lock is not found and nothing is queued; the sound below still plays.
            foreach (ConstructibleElement constuctibleElement in availableContructibleElements)
            {
                if (constuctibleElement.Name == elements[1])
                {
                    if (constuctibleElement is ConstructibleElement_SystemImprovement_Evacuation)
                    {
                        this.elementToBuild = constuctibleElement;
                        // Evacuation is held back until the requester answers; it calls this
                        // panel's OnConfirmConstruction only on OK, and the element stays in
                        // elementToBuild until then.
                        RequesterPanel.Instance.RequestOKCancel("%StarSystemEvacuationConfirmation", this.gameObject, "OnConfirmConstruction");
                    }
                    else
                    {
                        this.departmentOfIndustry.OrderQueueConstruction(constuctibleElement, this.starSystem, null, null);
                    }
                    // Names are taken as unique, so the first match ends the search.
                    break;
                }
            }
        }

        soundService.Play2DSound(this.addToQueueAudioEventName);
    }

    public void OnConfirmConstruction()
    {
        if (this.elementToBuild != null)
        {
            this.departmentOfIndustry.OrderQueueConstruction(this.elementToBuild, this.starSystem, null, null);
        }
    }

    #endregion

    #region Backup Methods

    public void Bind(StarSystem starSystem)
    {
        this.starSystem = starSystem;
        // The empire may be null for an unowned system; then no department or queue is bound and
        // the handlers are not subscribed.
        this.localEmpire = this.starSystem.Empire;
        if (this.localEmpire != null)
        {
            this.departmentOfIndustry = this.localEmpire.DepartmentOfIndustry;
            this.localEmpire.DepartmentOfDefense.HangarCollectionChanged += new System.ComponentModel.CollectionChangeEventHandler(this.ShipCollectionChanged);
            this.constructionQueue = this.departmentOfIndustry.GetConstructionQueueByStarSystem(this.starSystem);
            if (this.constructionQueue != null)
            {
                this.constructionQueue.CollectionChanged += new System.ComponentModel.CollectionChangeEventHandler(this.ConstructionQueue_CollectionChanged);
            }
        }
    }

    public void Unbind()
    {
        if (this.constructionQueue != null)
        {
            // A new delegate built over the same instance method compares equal to the subscribed
            // one, so this removes the earlier subscription.
            this.constructionQueue.CollectionChanged -= new System.ComponentModel.CollectionChangeEventHandler(this.ConstructionQueue_CollectionChanged);
            this.constructionQueue = null;
        }
        if (this.localEmpire != null)
        {
            this.localEmpire.DepartmentOfDefense.HangarCollectionChanged -= new System.ComponentModel.CollectionChangeEventHandler(this.ShipCollectionChanged);
            this.localEmpire = null;
            this.departmentOfIndustry = null;
        }
        this.starSystem = null;
    }

    public override void Refresh()
    {
        base.Refresh();
        this.FilterOptions();

        // Show stacked over production
        if (null != this.starSystem)
        {
            float overProduction = this.starSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProduction);
            // The label shows while either the stacked amount or the stacking factor is non-zero,
            // so a system that can stack but has nothing stored yet still shows "0".
            if (Mathf.Abs(overProduction) > float.Epsilon || Mathf.Abs(this.starSystem.GetPropertyValue(SimulationObjectProperties.OverProductionToStackFactor)) > float.Epsilon)
            {
                float overProductionMax = this.starSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProductionMaxValue);
                // The displayed value is capped at the maximum: stacked 130 with max 100 prints
                // 100 for both $Value and $Max.
                if (overProduction > overProductionMax)
                {
                    overProduction = overProductionMax;
                }
                AGEcontrol.Localiser.LocalizeString("%StackedOverProductionFormat", out this.StackedOverProductionLabel.Text);
                this.StackedOverProductionLabel.Text = this.StackedOverProductionLabel.Text.Replace("$Value", Mathf.RoundToInt(overProduction).ToString());
                this.StackedOverProductionLabel.Text = this.StackedOverProductionLabel.Text.Replace("$Max", Mathf.RoundToInt(overProductionMax).ToString());
                // The localised text is wrapped in the label's inline markup, closed by #REVERT#,
                // and followed by the industry symbol.
                this.StackedOverProductionLabel.Text = "#33CDFF#" + this.StackedOverProductionLabel.Text + "#REVERT# " + AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.Industry);
                this.StackedOverProductionLabel.Visible = true;
            }
            else
            {
                this.StackedOverProductionLabel.Visible = false;
            }
        }
    }

    /// <summary>
    /// Gathers the elements of the selected categories and drops those the empire's science has not
    /// unlocked. It then maps them one-to-one onto the item rows and sets each row's content,
    /// enabled state and visibility.
    /// </summary>
    private void FilterOptions()
    {
        this.availableContructibleElements.Clear();

        ConstructibleElement[] availableElements = null;

        if (this.SystemToggle.Visible && this.SystemToggle.State)
        {
            availableElements = this.departmentOfIndustry.GetConstructibleElementsByCategory("StarSystemImprovement");
            this.availableContructibleElements.AddRange(availableElements);
        }

        if (this.ShipToggle.Visible && this.ShipToggle.State)
        {
            availableElements = this.departmentOfIndustry.GetConstructibleElementsByCategory("Ship");
            this.availableContructibleElements.AddRange(availableElements);
        }


        DepartmentOfScience department = this.localEmpire.DepartmentOfScience;
        // The list is walked backwards so RemoveAt never shifts an element that has not been
        // checked yet.
        for(int i = this.availableContructibleElements.Count -1; i >= 0; --i)
        {
            if(!this.availableContructibleElements[i].CheckUnlocked(department))
            {
                this.availableContructibleElements.RemoveAt(i);
            }
        }


        // Rows are only ever added, never destroyed. With 5 rows and 8 elements, rows Item05 to
        // Item07 are created; a later list of 3 reuses rows 0 to 2 and hides the rest.
        if (this.ItemsTable.GetChildrenControls().Count < this.availableContructibleElements.Count)
        {
            for (int i = this.ItemsTable.GetChildrenControls().Count; i < this.availableContructibleElements.Count; i++)
            {
                Transform instance = (Instantiate(this.DevelopmentItemPrefab) as Transform);
                instance.parent = this.ItemsTable.transform;
                instance.name = "Item" + i.ToString("D2");
                instance.GetComponent<AGEcontrol>().Init();
            }
        }

        // The scroll view is reset on each rebuild, since the row count or content may have
        // changed.
        this.ItemsTable.transform.parent.GetComponent<AGEcontrolScrollView>().ResetUp();

        for (int i = 0; i < this.ItemsTable.GetChildrenControls().Count; i++)
        {
            if (this.availableContructibleElements != null && i < this.availableContructibleElements.Count)
            {

                DevelopmentItem item = this.ItemsTable.GetChildrenControls()[i].GetComponent<DevelopmentItem>();
                ConstructibleElement constructibleElement = this.availableContructibleElements[i];
                item.SetContent(constructibleElement, gameObject, this.starSystem, this.AGEcontrol);

                string reason = string.Empty;
				BitField checkResult = new BitField();
                // Enable follows the boolean prerequisite result, and disabled rows are drawn at
                // half alpha; visibility is decided separately from the failure bits.
                item.AGEcontrol.Enable = constructibleElement.CheckPrerequisites(this.localEmpire, this.starSystem.SimulationObject, ref reason, ref checkResult);

				item.AGEcontrol.LocalAlpha = item.AGEcontrol.Enable ? 1f : 0.5f;
				// A row stays visible only when the bit field is exactly 0, 2 or 8; any other bit,
				// or 2 and 8 together (10), hides it even if it would be enabled.
				item.AGEcontrol.Visible = checkResult.Bits == 0u || checkResult.Bits == 2u || checkResult.Bits == 8u;

                // A unique element already queued in this system is hidden, so it cannot be queued
                // twice from here.
                if (constructibleElement.IsUnique && constructionQueue != null)
                {
                    item.AGEcontrol.Visible &= !this.constructionQueue.Contains(constructibleElement, this.starSystem.SimulationObject);
                }
            }
            else
            {
                // Rows beyond the list are hidden and disabled rather than destroyed, and are
                // reused on a later rebuild.
                this.ItemsTable.GetChildrenControls()[i].Visible = false;
                this.ItemsTable.GetChildrenControls()[i].Enable = false;
            }
        }
    }

    private void ConstructionQueue_CollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs e)
    {
        this.Refresh();
    }

    private void ShipCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs args)
    {
        this.Refresh();
    }

    #endregion
}
