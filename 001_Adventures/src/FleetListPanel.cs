/*
 * Shows, as rows of a table, the fleets that the local player can detect at one star system, or
 * the clicked fleet alone when it has no orbit. When both the system and the viewed empire belong
 * to the local player, a hangar row is added at the top. Init must run once to find the child
 * controls. Either Bind overload then sets what to show, and Hide or UnloadGame undoes it.
 * Selection lives in the static Fleet selection, and the row toggles only mirror it. Fleet and
 * selection events set Dirty, and FixedUpdate then rebuilds the rows through Refresh.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using ComponentModel = System.ComponentModel;

public class FleetListPanel : _Panel
{
    /// <summary>
    /// Raised at the end of every Refresh, after rows and button states have been updated.
    /// </summary>
    public event EventHandler Refreshed;

    /// <summary>
    /// True when the viewed empire is the local player's and a star system is known; it gates
    /// merge, select-all and disband.
    /// </summary>
    public bool CanModifyFleet { get; private set; }
    /// <summary>
    /// Set by fleet and selection events and by DoDisband; Refresh clears it when FixedUpdate runs
    /// it.
    /// </summary>
    public bool Dirty { get; set; }
    public List<Fleet> Fleets { get { return fleets; } }
    /// <summary>
    /// When true, row 0 is the hangar and every fleet row sits one below its row index in fleets.
    /// </summary>
    public bool HasHangar { get; private set; }
    public Empire LocalEmpire { get; private set; }
    
    Transform fleetLinePrefab;
    /// <summary>
    /// The fleets shown, in row order after any hangar row; Refresh rebuilds it and keeps its event
    /// subscriptions in step.
    /// </summary>
    List<Fleet> fleets = new List<Fleet>();
    /// <summary>
    /// Toggles of the visible rows, indexed by row, so the toggle for fleets[k] is at k plus
    /// fleetIndexModifier.
    /// </summary>
    List<AGEcontrolToggle> fleetLineToggleButtons = new List<AGEcontrolToggle>();

    AGEcontrol fleetTable;
    AGEcontrolScrollView fleetScrollview;
    Fleet clickedFleet;
    Empire empire;
    StarSystem starSystem;
    AGEcontrolButton selectAllButton;
    AGEcontrolButton mergeButton;
    AGEcontrolButton disbandButton;
    DepartmentOfDefense departmentOfDefense;
    /// <summary>
    /// Holds 1 with a hangar row and 0 without; it is the offset between a row index and an index
    /// in fleets. For example, with a hangar, row 3 shows fleets[2].
    /// </summary>
    int fleetIndexModifier;

    /// <summary>
    /// the init call from _GalaxyScreen called right after the _Panel
    /// is instantiated. Grabs all necessary components
    /// </summary>
    public void Init(Transform fleetLineModel)
    {
        fleetLinePrefab = fleetLineModel;

        // Controls are matched by name in this order, so a child whose name ends in Table is taken
        // as the table even if it also contains one of the button keywords.
        AGEcontrol[] allControls = GetComponentsInChildren<AGEcontrol>();
        for (int i = 0; i < allControls.Length; i++)
        {
            if (allControls[i].name.EndsWith("Table"))
            {
                fleetTable = allControls[i];
                fleetTable.Init();
            }
            else if (allControls[i].name.EndsWith("Scrollview"))
                fleetScrollview = allControls[i].GetComponent<AGEcontrolScrollView>();
            else if (allControls[i].name.Contains("SelectAll"))
            {
                selectAllButton = allControls[i].GetComponent<AGEcontrolButton>();
                // The button calls the method named by this string on this object, so the strings
                // here must stay equal to the handler names below.
                selectAllButton.OnActivateObject = gameObject;
                selectAllButton.OnActivateMethod = "SelectAllButton_Activate";
            }
            else if (allControls[i].name.Contains("Merge"))
            {
                mergeButton = allControls[i].GetComponent<AGEcontrolButton>();
                mergeButton.OnActivateObject = gameObject;
                mergeButton.OnActivateMethod = "MergeButton_Activate";
            }
            else if (allControls[i].name.Contains("Disband"))
            {
                disbandButton = allControls[i].GetComponent<AGEcontrolButton>();
                disbandButton.OnActivateObject = gameObject;
                disbandButton.OnActivateMethod = "DisbandButton_Activate";
            }
        }
        return;
    }

    public override void UnloadGame()
    {
        // Rows are destroyed before Unbind, so the next Refresh instantiates them again from the
        // prefab.
        fleetTable.DestroyAllChildren();
        Unbind();
        base.UnloadGame();
    }

    public void Bind(Fleet clickedFleet)
    {
        Diagnostics.Assert(clickedFleet != null,"[FleetListPanel] Bind : Invalid null clickedFleet.");

        this.clickedFleet = clickedFleet;
        this.empire = clickedFleet.Empire;
        // The system comes from the fleet's orbit and can be null for a fleet out of orbit;
        // Refresh then lists only the clicked fleet.
        this.starSystem = clickedFleet.Orbit;

        this.Bind();

        // The fleet is selected after Bind because the private Bind clears the whole selection
        // first.
        Fleet.SelectFleet(clickedFleet);
    }

    public void Bind(Empire empire, StarSystem starSystem)
    {
        Diagnostics.Assert(empire != null, "[FleetListPanel] Bind : Invalid null empire.");

        this.clickedFleet = null;
        this.empire = empire;
        this.starSystem = starSystem;

        this.Bind();

        // When there are fleets and the selection is still empty, as the private Bind leaves it,
        // all listed fleets become selected.
        if (fleets.Count > 0 && Fleet.SelectedFleets.Length == 0)
            Fleet.SelectFleetRange(fleets);

    }

    public void Unbind()
    {
        if (fleets.Count > 0)
        {
            for (int i = 0; i < fleets.Count; i++)
            {
                // Handlers come off every listed fleet; otherwise a later lock change would index
                // the toggle list cleared below.
                fleets[i].PropertiesRefreshed -= FleetListPanel_PropertiesRefreshed;
                fleets[i].LockChanged -= Fleet_LockChangedEventHandler;
            }
        }

        // With LocalEmpire null, any Refresh before the next Bind returns at once.
        LocalEmpire = null;
        departmentOfDefense = null;
        empire = null;
        starSystem = null;
        clickedFleet = null;
        fleetLineToggleButtons.Clear();
    }

    private void Bind()
    {
        bool validControls = true;

        ISessionService sessionService = _Services.GetService<ISessionService>();
        Diagnostics.Assert(sessionService != null);
        // validControls is always true here, so this asserts that the session is ready.
        Diagnostics.Assert(validControls == sessionService.Ready);

        // retrieve player empire
        LocalEmpire = sessionService.LocalPlayer.Empire;

        // buffering the departement of defense
        this.departmentOfDefense = empire.DepartmentOfDefense;

        // unselect all first
        Fleet.UnselectAll();

        // registering events
        Fleet.SelectedFleetsCollectionChanged += Fleet_SelectedFleetsCollectionChanged;

        // reset scrollview
        fleetScrollview.ResetUp();

        // populate with Fleet lines
        this.Refresh();

        return;
    }

    public override void Hide()
    {
        base.Hide();
        this.Unbind();

        // Only Hide removes the selection handler that the private Bind adds; Unbind leaves it
        // hooked.
        Fleet.SelectedFleetsCollectionChanged -= Fleet_SelectedFleetsCollectionChanged;
    }

    protected virtual void FixedUpdate()
    {
        // However many events set Dirty in between, the rows are rebuilt at most once per fixed
        // update.
        if (IsGameLoaded && Dirty)
            Refresh();
    }

    void Fleet_SelectedFleetsCollectionChanged(object sender, ComponentModel.CollectionChangeEventArgs e)
    {
        Dirty = true;
    }

    void FleetListPanel_PropertiesRefreshed(object sender)
    {
        this.Dirty = true;
    }

    private void Refresh()
    {
        // Cleared first, so a change raised while rebuilding sets Dirty again and schedules
        // another Refresh.
        Dirty = false;

        // we still dont have a player empire we cannot do anything for now
        if (LocalEmpire == null)
            return;

        // The system is read again from the clicked fleet on every Refresh, so the list follows
        // that fleet's current orbit.
        if (clickedFleet != null)
            starSystem = clickedFleet.Orbit;

        // HasHangar always implies CanModifyFleet. A system owned by another empire but viewed for
        // the local one gives CanModifyFleet true and no hangar row.
        HasHangar = (starSystem != null && starSystem.Empire == LocalEmpire && empire == LocalEmpire);
        CanModifyFleet = (LocalEmpire == empire && null != starSystem);

        if (HasHangar)
            fleetIndexModifier = 1;
        else
            fleetIndexModifier = 0;

        // deregister events
        for (int i = 0; i < fleets.Count; i++)
        {
            // Unsubscribing before the rebuild keeps each fleet subscribed exactly once, even when
            // it stays in the list.
            fleets[i].PropertiesRefreshed -= FleetListPanel_PropertiesRefreshed;
            fleets[i].LockChanged -= Fleet_LockChangedEventHandler;
        }

        fleets.Clear();

        //filtering existing fleets at this position
        if (starSystem != null)
        {
            Fleet[] algoFleets = departmentOfDefense.GetFleetByStarSystem(starSystem);

            if (algoFleets != null)
            {
                for (int i = 0; i < algoFleets.Length; i++)
                {
                    Fleet fleet = algoFleets[i];

                    // Null entries and fleets the local empire cannot detect are left out.
                    if (fleet != null && fleet.CanDetectFleet(LocalEmpire))
                    {
                        fleets.Add(fleet);
                    }
                }
            }
        }
        else if (clickedFleet != null)
        {
            if (clickedFleet.CanDetectFleet(LocalEmpire))
                fleets.Add(clickedFleet);
        }

        //register events
        for (int i = 0; i < fleets.Count; i++)
        {
            fleets[i].PropertiesRefreshed += FleetListPanel_PropertiesRefreshed;
            fleets[i].LockChanged += Fleet_LockChangedEventHandler;
        }

        // check line number required
        int lineToDisplay = fleets.Count + fleetIndexModifier;

        // adding missing fleet line
        if (fleetTable.GetChildrenControls().Count < lineToDisplay)
        {
            // Rows are only added here and never destroyed; rows beyond lineToDisplay are hidden
            // below and reused later. For example, with 2 rows and 4 needed, Fleet2 and Fleet3 are
            // created.
            for (int i = fleetTable.GetChildrenControls().Count; i < lineToDisplay; i++)
            {
                // instanciating a new line
                Transform go = Instantiate(fleetLinePrefab) as Transform;
                // Parenting under the table makes the new row one of fleetTable's child controls,
                // which the loop below walks.
                go.parent = fleetTable.transform;
                go.name = "Fleet" + i;

                go.GetComponent<AGEcontrol>().Init();
                go.GetComponent<FleetLine>().Init();
            }
        }

        // The toggle list is rebuilt in row order, one entry per visible row.
        fleetLineToggleButtons.Clear();

        // for each existing fleet line binding values to them
        List<AGEcontrol> lines = fleetTable.GetChildrenControls();

        for (int i = 0; i < lines.Count; i++)
        {
            if (i < lineToDisplay)//lines to display
            {
                FleetLine fleetLine = lines[i].GetComponent<FleetLine>();

                Fleet fleet = null;

                // The hangar row is filled from the hangar's ships rather than from a fleet, so
                // fleet stays null for it.
                if (HasHangar && i == 0)
                {
                    // binding it to hangar
                    Ship[] devShips = departmentOfDefense.GetHangarByStarSystem(starSystem.Index);

                    // counting ships in hangar
                    int count = 0;

                    // the army of the hangars
                    float arms = 0;
                    float arms_invasion = 0;

                    if (devShips != null)
                    {
                        for (int j = 0; j < devShips.Length; j++)
                        {
                            if (devShips[j] != null)
                            {
                                // Null hangar slots are skipped, so count is the number of real
                                // ships, not the array length. Both powers are summed over the
                                // same ships.
                                count++;
                                arms += devShips[j].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
                                arms_invasion += devShips[j].GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion);
                            }
                        }
                    }

                    fleetLine.SetContent("%ReservePanelShipsInHangarTitle", count, arms, arms_invasion);
                }
                else
                {
                    // binding it to a fleet
                    fleet = fleets[i - fleetIndexModifier];

                    // Fleet rows use the offset, so with a hangar, row i shows fleets[i - 1].
                    fleetLine.SetContent(fleet);
                }

                fleetLine.Index = i;
                fleetLine.SelectionButton.Visible = false;
                fleetLine.SelectionToggle.Visible = true;
                fleetLine.SelectionToggle.OnSwitchObject = gameObject;
                fleetLine.SelectionToggle.OnSwitchMethod = "OnLineToggleCB";
                // The row index, as text, is what OnLineToggleCB and OnLineDoubleClickCB parse
                // back to find the row.
                fleetLine.SelectionToggle.OnSwitchData = i.ToString();

                if (HasHangar && i == 0)
                {
                    // The hangar toggle is on exactly when no fleet is selected; an empty
                    // selection stands for the hangar.
                    fleetLine.SelectionToggle.State = (Fleet.SelectedFleets.Length == 0);
                    // Double-click is cleared on the hangar row because a reused row may still
                    // carry a fleet row's rename callback.
                    fleetLine.SelectionToggle.OnDoubleClickObject = null;
                    fleetLine.SelectionToggle.OnDoubleClickMethod = string.Empty;
                    fleetLine.SelectionToggle.Tooltip = "General:HangarSelect";
                }
                else
                {
                    fleetLine.SelectionToggle.State = Fleet.IsFleetSelected(fleet);
                    fleetLine.SelectionToggle.OnDoubleClickObject = gameObject;
                    fleetLine.SelectionToggle.OnDoubleClickMethod = "OnLineDoubleClickCB";
                    fleetLine.SelectionToggle.OnDoubleClickData = i.ToString();

                    fleetLine.SelectionToggle.Tooltip = "General:FleetSelect";
                }

                if (fleet != null)
                {
                    // A locked fleet's toggle is forced off, disabled and faded;
                    // Fleet_LockChangedEventHandler applies the same look when the lock changes
                    // later.
                    if (fleet.Locked)
                    {
                        fleetLine.SelectionToggle.State = false;
                        fleetLine.SelectionToggle.Enable = false;
                        fleetLine.SelectionToggle.LocalAlpha = 0.5f;
                    }
                    else
                    {
                        fleetLine.SelectionToggle.Enable = true;
                        fleetLine.SelectionToggle.LocalAlpha = 1f;
                    }
                }

                fleetLineToggleButtons.Add(fleetLine.SelectionToggle);

                // activate line
                lines[i].Enable = true;
                lines[i].Visible = true;
            }
            else
            {
                // disactivate line
                lines[i].Enable = false;
                lines[i].Visible = false;
            }
        }

        // Button states are recomputed from the selection and the flags set above, each time the
        // rows are rebuilt.
        mergeButton.Enable = IsMergeEnabled();
        selectAllButton.Enable = IsSelectAllEnabled();
        disbandButton.Enable = IsDisbandEnabled();

        this.NotifyFleetListPanelRefreshed();
    }

    /// <summary>
    /// callback trigger when one of the line is double clickec
    /// </summary>
    /// <param name="button"></param>
    void OnLineDoubleClickCB(GameObject button)
    {
        AGEcontrolToggle toggle = (AGEcontrolToggle)button.GetComponent<AGEcontrolToggle>();

        // get name of clicked fleet
        int index = int.Parse(toggle.OnSwitchData);
        // This undoes the hangar offset. The hangar row has no double-click callback, so row 0
        // does not arrive here when a hangar is shown.
        if (HasHangar)
            index--;

        // if fleet is ours
        if (fleets[index] != null && fleets[index].Empire == _Services.GetService<ISessionService>().LocalPlayer.Empire)
        {
            // Open Rename Panel
            RenamePanel.Instance.RequestRenameFleet(fleets[index]);
        }
    }

    /// <summary>
    /// callback trigger when a toggle is pressed
    /// </summary>
    /// <param name="button"></param>
    void OnLineToggleCB(GameObject button)
    {
        // The selection is read before any change; toggle.State already holds the state the user
        // just switched to.
        Fleet[] selectedFleets = Fleet.SelectedFleets;
        AGEcontrolToggle toggle = (AGEcontrolToggle)button.GetComponent<AGEcontrolToggle>();
        int index = int.Parse(toggle.OnSwitchData);

        // With Control held, the click adds or removes one fleet instead of replacing the
        // selection.
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
        {
            if (HasHangar)
            {
                // If hangar is selected along with the fleet
                if (selectedFleets.Length == 0)
                {
                    // While the hangar is selected (empty selection), Control-clicking a fleet row
                    // is reverted and the hangar stays on.
                    if (index != 0)
                    {
                        toggle.State = false;
                        return;
                    }

                    toggle.State = true;
                    return;
                }
                else
                {
                    // Once fleets are selected, the hangar row cannot be Control-added to them and
                    // its toggle is reverted off.
                    if (index == 0)
                    {
                        toggle.State = false;
                        return;
                    }
                }

                index--;
            }

            Fleet fleet = fleets[index];

            // The last selected fleet cannot be removed this way; switching off the only selected
            // fleet is reverted to on.
            if (toggle.State)
            {
                Fleet.SelectFleet(fleet);
            }
            else if (selectedFleets.Length > 1)
            {
                Fleet.UnselectFleet(fleet);
            }
            else
            {
                toggle.State = true;
            }
        }
        else
        {
            // Reserve Panel can select all
            if (HasHangar)
            {
                // Need to select all
                if (index == 0 && selectedFleets.Length == 0)
                {
                    // Clicking the hangar while it is already selected keeps it on.
                    toggle.State = true;
                    return;
                }

                // Clicking the only selected fleet keeps it selected instead of leaving nothing
                // selected.
                if (selectedFleets.Length == 1 && index > 0 && selectedFleets[0] == fleets[index - 1])
                {
                    toggle.State = true;
                    return;
                }

                for (int i = 0; i < selectedFleets.Length; ++i)
                {
                    int fleetIndex = fleets.IndexOf(selectedFleets[i]);

                    // Toggles of the previously selected fleets are switched off, one row below
                    // their fleet index because of the hangar row.
                    fleetLineToggleButtons[fleetIndex + 1].State = false;
                }

                Fleet.UnselectAll();

                // if not index not at Hangar then only select the new one
                if (index != 0)
                {
                    // A fleet row replaces the selection with that fleet and turns the hangar
                    // toggle off. The hangar row leaves the selection empty, which is the hangar's
                    // selected state.
                    Fleet fleet = fleets[index - 1];
                    Fleet.SelectFleet(fleet);
                    fleetLineToggleButtons[0].State = false;
                }
            }
            else // Without Hangar
            {
                // If new fleet selected is same as the only one selected, restore the state of toggle to true
                if (selectedFleets.Length == 1 && selectedFleets[0] == fleets[index])
                {
                    toggle.State = true;
                    return;
                }

                //we unselect everything
                for (int i = 0; i < selectedFleets.Length; i++)
                {
                    int fleetIndex = fleets.IndexOf(selectedFleets[i]);
                    // Without a hangar, fleet and row indices match, so no offset is applied.
                    fleetLineToggleButtons[fleetIndex].State = false;
                }

                Fleet.UnselectAll();

                Fleet fleet = fleets[index];
                Fleet.SelectFleet(fleet);
                toggle.State = true;
            }

            // maintain the state the target fleet panel to true
            toggle.State = true;
        }
    }

    void DisbandButton_Activate()
    {
        // Nothing happens while the system's encounter bits include the viewed empire's bit.
        if (starSystem.EncounterBits.AnyOn(empire.Bit))
            return;

        bool scrapFlag = false;

        Fleet[] selectedFleets = Fleet.SelectedFleets;
        for (int i = 0; i < selectedFleets.Length; ++i)
        {
            // A selected fleet with no orbit, or in orbit of a system its empire does not own,
            // switches to the scrap confirmation text.
            if (selectedFleets[i].Orbit == null)
            {
                scrapFlag = true;
                break;
            }
            else
            {
                if (selectedFleets[i].Orbit.Empire != selectedFleets[i].Empire)
                {
                    scrapFlag = true;
                    break;
                }
            }
        }

        if (scrapFlag)
        {
            // Both confirmations call DoDisband on this object only when the player accepts.
            RequesterPanel.Instance.RequestOKCancel("%DisbandFleetAndScrapConfirmation", gameObject, "DoDisband");
        }
        else
        {
            RequesterPanel.Instance.RequestOKCancel("%DisbandFleetConfirmation", gameObject, "DoDisband");
        }
    }

    void DoDisband()
    {
        // The selection is copied before UnselectAll empties it, so every fleet that was selected
        // gets a disband order.
        Fleet[] fleets = Fleet.SelectedFleets;
        Fleet.UnselectAll();

        if (fleets.Length < 1)
            return;

        for (int i = 0; i < fleets.Length; i++) 
        {
            this.departmentOfDefense.OrderDisbandFleet(fleets[i]);
        }

        // The list is rebuilt on the next FixedUpdate to reflect the orders.
        Dirty = true;
    }

    void MergeButton_Activate()
    {
        Fleet[] selectedFleets = Fleet.SelectedFleets;

        if (HasHangar && selectedFleets.Length == 0)
            return;

        if (selectedFleets.Length <= 1)
            return;

        if (starSystem.EncounterBits.AnyOn(empire.Bit))
            return;

        // The first selected fleet receives the others. For example, with A, B and C selected, B
        // and C are merged into A, and only A stays selected.
        Fleet target = selectedFleets[0]; //keeping the first as a target
        int index = fleets.IndexOf(target) + fleetIndexModifier;
        // The toggles are set directly here, because the selection events only mark the panel
        // dirty.
        fleetLineToggleButtons[index].State = true;

        List<Fleet> fleetsToMerge = new List<Fleet>();
        for (int i = 1; i < selectedFleets.Length; i++)
        {
            fleetsToMerge.Add(selectedFleets[i]);

            index = fleets.IndexOf(selectedFleets[i]) + fleetIndexModifier;
            fleetLineToggleButtons[index].State = false;
        }

        departmentOfDefense.OrderMergeFleets(target, fleetsToMerge.ToArray());

        Fleet.UnselectAll();
        Fleet.SelectFleet(target);
    }

    void SelectAllButton_Activate()
    {
        Fleet.UnselectAll();
        Fleet.SelectFleetRange(fleets);
    }

    void NotifyFleetListPanelRefreshed()
    {
        if (this.Refreshed != null)
            Refreshed(this, new EventArgs());
    }

    bool IsMergeEnabled()
    {
        // Merging is refused once the running command point total exceeds the empire's maximum.
        // For example, with a maximum of 10 and fleets of 4, 5 and 3, the total goes 9 then 12, so
        // merging is off.
        if (starSystem != null && starSystem.EncounterBits.AnyOn(empire.Bit))
            return false;

        Fleet[] selectedFleets = Fleet.SelectedFleets;
        if (selectedFleets.Length > 1)
        {
            Fleet firstSelectedFleets = selectedFleets[0];
            float maxCommandPoints = firstSelectedFleets.Empire.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
            float totalCommandPoints = firstSelectedFleets.GetPropertyValue(SimulationObjectProperties.CommandPoint);

            for (int i = 1; i < selectedFleets.Length; i++)
            {
                Fleet fleet = selectedFleets[i];
                totalCommandPoints += fleet.GetPropertyValue(SimulationObjectProperties.CommandPoint);

                if (totalCommandPoints > maxCommandPoints)
                    return false;
            }
        }
        else
        {
            return false;
        }

        return CanModifyFleet;
    }

    bool IsSelectAllEnabled()
    {
        if (starSystem != null && starSystem.EncounterBits.AnyOn(empire.Bit))
            return false;

        Fleet[] selectedFleets = Fleet.SelectedFleets;
        // With a hangar and an empty selection, the hangar row is what is selected, so any listed
        // fleet makes select-all useful.
        if (HasHangar && selectedFleets.Length == 0)
            return fleets.Count > 0 && CanModifyFleet;

        // Otherwise select-all is enabled while not every fleet is selected. For example, with 2
        // of 3 selected it is on, and with 3 of 3 it is off.
        return fleets.Count > 0 && selectedFleets.Length != fleets.Count && CanModifyFleet;
    }

    bool IsDisbandEnabled()
    {
        if (starSystem != null && starSystem.EncounterBits.AnyOn(empire.Bit))
            return false;

        Fleet[] selectedFleets = Fleet.SelectedFleets;
        // Disband needs at least one selected fleet and a modifiable, encounter-free system.
        return selectedFleets.Length > 0 && CanModifyFleet;
    }

    void Fleet_LockChangedEventHandler(object sender, bool lockValue)
    {
        Fleet fleet = sender as Fleet;

        if (fleet == null)
            return;

        // The row index adds the hangar offset, which keeps the toggle list in step with the rows.
        int index = fleets.IndexOf(fleet) + fleetIndexModifier;

        if (lockValue)
        {
            fleetLineToggleButtons[index].State = false;
            fleetLineToggleButtons[index].Enable = false;
            fleetLineToggleButtons[index].LocalAlpha = 0.5f;
            // Locking also drops the fleet from the selection, matching the forced-off toggle.
            Fleet.UnselectFleet(fleet);
        }
        else
        {
            fleetLineToggleButtons[index].Enable = true;
            fleetLineToggleButtons[index].LocalAlpha = 1f;
        }
    }

    public List<Ship> GetShipsFromIndex(int i)
    {
        // The argument is a row index. With a hangar, row 0 returns the hangar's ships, or an
        // empty list when there are none, and later rows shift down by one.
        if (HasHangar)
        {
            if (i == 0)
            {
                List<Ship> ret = new List<Ship>();
                Ship[] ships = departmentOfDefense.GetHangarByStarSystem(starSystem.Index);

                if (ships != null)
                    ret.AddRange(ships);

                return ret;
            }

            i--;
        }

        // The fleet's ships are copied into a new list.
        return new List<Ship>(fleets[i].Ships);
    }

    public FleetLine GetLineFromIndex(int index)
    {
        // This reads the table's children directly, so hidden rows past the displayed count can be
        // reached too, and the argument is a row index.
        return fleetTable.GetChildrenControls()[index].GetComponent<FleetLine>();
    }

    /// <summary>
    /// Fleets are matched by reference, and the result is a row index that counts the hangar row
    /// when one is shown.
    /// </summary>
    public int GetLineIndexFromFleet(Fleet selected)
    {
        int ret = -1;

        for (int i = 0; i < Fleets.Count; ++i)
        {
            if (Fleets[i] != null && ReferenceEquals(selected, Fleets[i]))
            {
                ret = i;
                break;
            }
        }

        if (HasHangar)
            ret++;

        return ret;
    }
}
