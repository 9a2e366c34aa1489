/*
 * Shows a star system's construction queue: one row per construction with its title, icon,
 * cumulative turns and buyout state, plus a header naming the first item and its turn count. Bind
 * attaches the panel to the system and its queue, scrolls the list to the top and refreshes. After
 * that, any change to the queue or to the system's properties runs Refresh again. Refresh grows a
 * pool of rows from the prefab as needed and hides rows it does not need; UnloadGame destroys the
 * rows. The clear and buyout buttons on each row call back with the row offset stored as text,
 * post a cancel or buy order, and play a sound.
 */
using System;
using UnityEngine;

public class QueuePanel : CollapsingPanel
{
    public AGEcontrolScrollView QueueScrollView;
    public AGEcontrol QueueList;
    public AGEcontrol QueueCurrent;
    public Transform QueueItemPrefab;
    private StarSystem starSystem;
    private ConstructionQueue currentConstructionQueue;
    private ISoundService soundService;
    /// <summary>
    /// Localization key for the reason a row cannot be bought out; it is recomputed for every row
    /// in Refresh and passed to that row.
    /// </summary>
    private string cantBuyReason;
    private readonly string removeFromQueueAudioEventName = "GUI/Main_GUI/GUI_RemoveFromQueue";
    private readonly string buyFromQueueAudioEventName = "GUI/Main_GUI/GUI_BuyFromQueue";

    /// <summary>
    /// failures receives the failure text from CanBuyOut for the row being built; suffix holds the
    /// "(turns)" part of the header.
    /// </summary>
    private string failures = string.Empty;
    private string suffix = string.Empty;

    public StarSystem StarSystem
    {
        get
        {
            return starSystem;
        }
        set
        {
            if (starSystem != null)
            {
                starSystem.PropertiesRefreshed -= CurrentStarSystem_PropertiesRefreshed;
            }
            starSystem = value;
            if (starSystem != null)
            {
                starSystem.PropertiesRefreshed += CurrentStarSystem_PropertiesRefreshed;
            }
        }
    }

    public ConstructionQueue CurrentConstructionQueue
    {
        get
        {
            return currentConstructionQueue;
        }
        set
        {
            if (currentConstructionQueue != null)
            {
                currentConstructionQueue.CollectionChanged -= CurrentQueue_CollectionChanged;
            }
            currentConstructionQueue = value;
            if (currentConstructionQueue != null)
            {
                currentConstructionQueue.CollectionChanged += CurrentQueue_CollectionChanged;
            }
        }
    }

    #region _Panel implementation 

    public override void Load()
    {
        // Fetched once here and used by both button callbacks.
        soundService = _Services.GetService<ISoundService>();
        Diagnostics.Assert( null != soundService);
    }

    public override void LoadGame()
    {
        base.LoadGame();
    }

    public override void UnloadGame()
    {
        Unbind();
        QueueList.DestroyAllChildren();
        base.UnloadGame();
    }
    #endregion

    #region Bind & Unbind
    public void Bind(StarSystem starSystem)
    {
        // The property setters move the event handlers, so binding again never leaves the old
        // queue or system wired to this panel.
        StarSystem = starSystem;
        var departmentOfIndustry = StarSystem.Empire.DepartmentOfIndustry;
        CurrentConstructionQueue = departmentOfIndustry.GetConstructionQueueByStarSystem(StarSystem);
        // A missing queue is only logged; Refresh then sees no queue and hides every row.
        if (CurrentConstructionQueue == null)
        {
            string message = string.Format("[QueuePanel] Bind: unable to retrieve the construction queue of the star system ({0}).",
                                            StarSystem.LocalizedName);
            Diagnostics.LogError(message);
        }
        //reset the queue scroll way up
        QueueList.transform.parent.GetComponent<AGEcontrolScrollView>().ResetUp();
        Refresh();
    }

    public void Unbind()
    {
        CurrentConstructionQueue = null;
        StarSystem = null;
    }
    #endregion

    public override void Refresh()
    {
        // With no queue, every pooled row is hidden and disabled and the header text is left as it
        // was.
        if (currentConstructionQueue == null)
        {
            for (int i = 0; i < QueueList.GetChildrenControls().Count; i++)
            {
                QueueList.GetChildrenControls()[i].Visible = false;
                QueueList.GetChildrenControls()[i].Enable = false;
            }
            return;
        }

        Diagnostics.Assert(null != CurrentConstructionQueue, "[QueuePanel] Refresh : the construction queue must be setted.");
        Diagnostics.Assert(null != QueueList, "[QueuePanel] Refresh : the queue control must be setted.");

        // Create missing items.
        if (QueueList.GetChildrenControls().Count < CurrentConstructionQueue.Length)
        {
            // The row pool only grows: with 3 rows and a queue of 5, rows Item3 and Item4 are
            // created, and later Refresh calls reuse them.
            for (int i = QueueList.GetChildrenControls().Count; i < CurrentConstructionQueue.Length; i++)
            {
                Transform itemTransf = Instantiate(QueueItemPrefab) as Transform;
                itemTransf.parent = QueueList.transform;
                itemTransf.name = ("Item" + i);

                var itemAGE = itemTransf.GetComponent<AGEcontrol>();
                itemAGE.Init();
            }
        }

        // Reset all items
        int total = 0;
        var localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
        for (int i = 0; i < QueueList.GetChildrenControls().Count; i++)
        {
            if (i < CurrentConstructionQueue.Length)
            {
                Construction currentConstruction = CurrentConstructionQueue.PeekAt(i);

                string name = string.Empty;
                QueueList.GetChildrenControls()[i].Visible = true;
                QueueList.GetChildrenControls()[i].Enable = true;

                // Constructions placed on a planet get the system name and the localized planet
                // number in front of their title.
                if (currentConstruction.Context is Planet)
                {
                    Planet currentPlanet = currentConstruction.Context as Planet;
                    if (currentPlanet != null)
                    {
                        name = currentPlanet.StarSystem.LocalizedName + " " + (string)localizationDatatable.GetValue ("%PlanetNb" + currentPlanet.Index) +" - ";
                    }
                }

                string title;
                ShipDesign shipDesign = currentConstruction.ConstructibleElement as ShipDesign;
                // Constructions that are not ship designs use their localized datatable title.
                // Ship designs use their localized name, with the revision added when it is above
                // 1, for example "Scout 2".
                if (shipDesign == null)
                {
                    title = name + (string)localizationDatatable.GetValue(currentConstruction.ConstructibleElement._GuiDatatableElement.Title);
                }
                else
                {
                    AGEcontrol.Localiser.LocalizeString(shipDesign.LocalizedName, out title);
                    if (shipDesign.ModelRevision > 1)
                    {
                        title = title + " " + shipDesign.ModelRevision;
                    }
                }
                
                var texture = AGEmanager.Instance.FindDynamicTexture(currentConstruction.ConstructibleElement._GuiDatatableElement.Icon.Small, false);

                // The turns shown are cumulative, through total: remaining turns of 2, 3 and 1
                // display as 2, 5 and 6, and a running total of 0 displays as 1. Negative values
                // and 999 are shown as they come and do not add to the total.
                int turn = CurrentConstructionQueue.GetConstructionRemainingTurn(i);
                if (turn >= 0 && turn != 999)
                {
                    total += turn;
                    turn = Mathf.Max(1, total);
                }

                string key = string.Empty;
                object context = null;
                // The tooltip key names ship designs by serial and all other constructibles by
                // name.
                if (currentConstruction.ConstructibleElement.Category == ShipDesign.ShipDesignCategory)
                {
                    key = "ShipDesign:" + (currentConstruction.ConstructibleElement as ShipDesign).Serial;
                }
                else
                {
                    key = "Constructible:" + currentConstruction.ConstructibleElement.Name;
                }

                context = currentConstruction.Context;

                bool canBuy = true;
                cantBuyReason = string.Empty;
                float costBuyConstruction = CurrentConstructionQueue.DepartmentOfIndustry.GetConstructionBuyCost(currentConstruction);

                // A buy cost of exactly 0 marks the row as not buyable, with the ready-next-turn
                // reason.
                if (costBuyConstruction == 0f)
                {
                    canBuy = false;
                    cantBuyReason = "%CantBuyoutReadyNextTurn";
                }
                else
                {
                    // CanBuyOut reports only through the failures string, and an empty string
                    // means the row can be bought. The checks below take the first substring that
                    // matches, in this fixed order. When failures is empty, none of them match and
                    // the default key is set anyway, but canBuy is true.
                    starSystem.Empire.DepartmentOfIndustry.CanBuyOut(starSystem, currentConstruction, out failures);
                    canBuy = string.IsNullOrEmpty(failures);

                    if (failures.Contains("affinityHarmony"))
                    {
                        cantBuyReason = "%CantBuyoutAffinityHarmony";
                    }else
                    if (failures.Contains("!money"))
                    {
                        cantBuyReason = "%CantBuyoutProductionFormat";
                    }else
                    if (failures.Contains("!Colonize:population"))
                    {
                        cantBuyReason = "%CantBuyoutPopulationProduction";
                    }else
                    if (failures.Contains("infinite"))
                    {
                        cantBuyReason = "%CantBuyoutInfiniteImprovement";
                    }else
                    if (failures.Contains("evacuation"))
                    {
                        cantBuyReason = "%CantBuyoutEvacuationImprovement";
                    }else
                    if (failures.Contains("obsolet"))
                    {
                        cantBuyReason = "%CantBuyoutObsoletShipDesign"; 
                    }else
                    if (failures.Contains("!considerSystemIndustry"))
                    {
                        cantBuyReason = "%CantBuyoutConsiderSystemIndustry";
                    }
                    else
                    {
                         cantBuyReason = "%CantBuyoutDefault";
                    }
                }

                // The row index i is given to the row, and the clear and buyout callbacks later
                // read it back from OnActivateData.
                QueueList.GetChildrenControls()[i].GetComponent<QueueItem>().SetContent(title, texture, turn.ToString(), i, gameObject, key, context, this.AGEcontrol, AGEtooltipAnchorMode.Border, canBuy, costBuyConstruction, cantBuyReason);
                // The first row drives the header: its title in upper case, followed by the turn
                // count or the infinite symbol when the turn is -1, truncated to fit QueueCurrent.
                if (i == 0)
                {
                    suffix = " (";
                    if (turn == -1)
                    {
                        suffix += (AGEmanager.Instance.FetchSymbol("Infinite"));
                    }
                    else
                    {
                        suffix += (turn.ToString());
                    }
                    suffix += ")";

                    AGEutils.TruncateStringWithSuffix(title.ToUpper(), suffix, QueueCurrent, ref QueueCurrent.Text);
                }
            }
            else
            {
                QueueList.GetChildrenControls()[i].Visible = false;
                QueueList.GetChildrenControls()[i].Enable = false;
            }
        }

        // An empty queue replaces the header with the localized empty-queue title.
        if (CurrentConstructionQueue.Length == 0)
        {
            QueueCurrent.Text = (string)localizationDatatable.GetValue("%QueuePanelEmptyTitle");
        }
    }

    #region AGEControl callbacks

    public void OnItemClearCB(GameObject obj)
    {
        // OnActivateData holds the row offset as text, and int.Parse throws if it is not an
        // integer. The order goes out for the bound star system, whose handlers then refresh the
        // list.
        int constructionOffset = int.Parse(obj.GetComponent<AGEcontrolButton>().OnActivateData);
        starSystem.Empire.DepartmentOfIndustry.OrderCancelConstructionAt(starSystem, constructionOffset);
        this.soundService.Play2DSound(removeFromQueueAudioEventName);
    }

    public void OnItemBuyoutCB(GameObject obj)
    {
        int constructionOffset = int.Parse(obj.GetComponent<AGEcontrolButton>().OnActivateData);
        // Buyout uses the same offset lookup as clear, but posts a buy order and plays the buy
        // sound.
        starSystem.Empire.DepartmentOfIndustry.OrderBuyConstructionAt(starSystem, constructionOffset);
        this.soundService.Play2DSound(buyFromQueueAudioEventName);
    }
    #endregion

    #region Private Methods

    void  CurrentQueue_CollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs args)
    {
        this.Refresh();
    }

    void CurrentStarSystem_PropertiesRefreshed(object sender)
    {
        this.Refresh();
    }
    #endregion
}
