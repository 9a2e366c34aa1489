/*
 * Lets a player pick which seat to take when rejoining a saved session, then passes the choice to
 * listeners. Load builds a fixed pool of hidden slot rows under the slots table. Show clears the
 * selection and calls Refresh, which fills rows from SessionDescriptor, greys out taken seats
 * outside server mode, and leaves for the out-game state with a "full" error when no seat is left.
 * Selecting a row records both its table row and its session index; joining, by button or
 * double-click, raises SlotPickingValidation with the session index. SessionDescriptor must be set
 * first, or Refresh returns without touching the rows.
 */
using System;

using UnityEngine;


public class RejoinGameScreen : _Screen {
    /// <summary>
    /// Caps both the rows built in Load and every loop over the table's children, so only the first
    /// eight shown seats (after the skipped one) can appear.
    /// </summary>
    const int MaxPlayers = 8;

    public MainMenuScreen   MainMenuScreen;
    public NewGameScreen    NewGameScreen;
    public AGEcontrol       RejoinSlotsTable;
    public AGEcontrol       JoinButton;

    public Transform RejoinSlotPrefab;

    public Session SessionDescriptor { get; set; }

    /// <summary>
    /// Table row of the current choice, -1 for none; Refresh uses it to re-tick that row's toggle.
    /// </summary>
    int selectedPlayerIndex;
    /// <summary>
    /// Session player index read back from the toggle's OnSwitchData; this, not the row, is what
    /// listeners receive.
    /// </summary>
    int selectedPlayerSlot;
    public event SlotPickingValidationEventHandler SlotPickingValidation;
    public delegate void SlotPickingValidationEventHandler(int playerSlot);

    #region LIFECYCLE

    public override void Load() {
        base.Load();

        // Rows start hidden and get names with a two-digit suffix, for example "Rejoin03"; Refresh
        // reveals only as many as it fills.
        for( int i = 0; i < MaxPlayers; ++i ) {
            var r = (UnityEngine.Object.Instantiate(RejoinSlotPrefab as UnityEngine.Object)) as Transform;
            r.parent = RejoinSlotsTable.transform;
            r.name = "Rejoin" + i.ToString("D2");
            r.GetComponent<AGEcontrol>().Init();
            r.GetComponent<AGEcontrol>().Visible = false;
        }
    }

    public override void Show(params object[] parameters) {
        base.Show(parameters);

        // Cleared on every Show so a row chosen during an earlier visit is not re-ticked or
        // joined.
        this.selectedPlayerIndex = -1;
        this.JoinButton.Enable = false;

        if(parameters != null) {
            // Only the first GameSaveDescriptor counts, because the outer break ends the scan
            // after it.
            foreach(var p in parameters) {
                if(p is GameSaveDescriptor) {
                    GameSaveDescriptor descriptor = p as GameSaveDescriptor;
                    switch(descriptor.SessionMode) {
                        case SessionMode.Server:
                            IViewService viewService = _Services.GetService<IViewService>();
                            OutGameView outGameView = viewService!=null ? viewService.CurrentView as OutGameView : null;
                            // For a server save, the background is shown but left disabled unless
                            // the out-game view already has a scene or a pending one.
                            if(null==outGameView || false==outGameView.SceneOrPendingScene) {
                                BackgroundScreen.Instance.AGEcontrol.Visible = true;
                                BackgroundScreen.Instance.AGEcontrol.Enable = false;
                            }
                        break;
                    }
                    break;
                }
            }
        }

        this.Refresh();
    }

    public override void Hide(bool instant) {
        base.Hide(instant);
        // Hide turns the background off whether or not Show turned it on.
        BackgroundScreen.Instance.AGEcontrol.Visible = false;
        BackgroundScreen.Instance.AGEcontrol.Enable = false;
    }

    #endregion LIFECYCLE

    #region REFRESH
    public void Refresh() {
        if(this.SessionDescriptor==null) {
            return;
        }   

        int playerCount = this.SessionDescriptor.Players.Count;
        // Starts at one less than the session's player count because the pirates' seat (slot 1,
        // skipped below) is never offered; each slot greyed out below lowers it further, so 4
        // players with 2 greyed slots leaves 1 pickable.
        int remainingFixedSlotsCount = playerCount-1; // Always Remove 1, because one of the players is the pirates' seat that the player can not select
        int count = 0;
        for( int i = 0; i < playerCount && count < MaxPlayers; ++i ) {                   
            var p = this.SessionDescriptor.Players[i];
            // Index 1, the pirates' seat, is skipped, so table row `count` and session index `i`
            // drift apart after it; the session index travels to the slot through SetContent and
            // comes back via OnSwitchData.
            if(i==1) continue;
            AGEcontrol slot = this.RejoinSlotsTable.GetChildrenControls()[count];
            slot.Visible = true;
            RejoinSlot rejoinSlot = slot.GetComponent<RejoinSlot>();
            rejoinSlot.SetContent(p.Faction, p, i, "OnSelectSlotCB", "OnDoubleClickCB", gameObject);
            // In server mode every seat stays pickable; otherwise a seat with an associated Steam
            // ID, a lock or an eliminated empire is dimmed to half alpha and disabled.
            if(this.SessionDescriptor.SessionMode!=SessionMode.Server &&
               (false==string.IsNullOrEmpty(p.AssociatedSteamID) || p.Locked || p.EmpireIsEliminated)) {
                slot.Enable = false;
                slot.LocalAlpha = 0.5f;
                remainingFixedSlotsCount--;
            } else {
                slot.Enable = true;
                slot.LocalAlpha = 1f;
            }

            count++;
        }

        // Rows left over from a larger earlier session are hidden again.
        for(int i = count; i < MaxPlayers; i++) {
            this.RejoinSlotsTable.GetChildrenControls()[i].Visible = false;
        }

        if(this.selectedPlayerIndex>=0) {
            this.RejoinSlotsTable.GetChildrenControls()[this.selectedPlayerIndex].GetComponent<RejoinSlot>().SelectionToggle.State = true;
        }

        // There are fixed already occupied slots
        if(remainingFixedSlotsCount<=0) {
            INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
            if(networkManagementService!=null) {
                networkManagementService.SetLastError(NetworkError.AuthenticationFailFull);
                this.Hide(true);
                Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name);
            }
        }

        // The join button only works once a row has been chosen.
        this.JoinButton.Enable = selectedPlayerIndex>=0;
    }
    #endregion REFRESH

    #region EVENT HANDLERS

    public void OnSelectSlotCB(GameObject ob) {
        AGEcontrolToggle slotToggle = ob.GetComponent<AGEcontrolToggle>();
        // Ticks the clicked toggle and unticks all others; Refresh runs at the matching row, and
        // later rows are still unticked afterwards.
        for( int i = 0; i < MaxPlayers; ++i) {
            RejoinSlot rejoinSlot = this.RejoinSlotsTable.GetChildrenControls()[i].GetComponent<RejoinSlot>();
            if(rejoinSlot.SelectionToggle==slotToggle) {
                slotToggle.State = true;
                this.selectedPlayerSlot = int.Parse(slotToggle.OnSwitchData);
                this.selectedPlayerIndex = i;
                this.Refresh();
                continue;
            }
            rejoinSlot.SelectionToggle.State = false;
        }
    }

    public void OnDoubleClickCB(GameObject ob) {
        AGEcontrolToggle slotToggle = ob.GetComponent<AGEcontrolToggle>();
        // Selects like a single click but skips Refresh and the unticking of other rows, going
        // straight to the join request.
        for( int i = 0; i < MaxPlayers; ++i) {
            RejoinSlot rejoinSlot = this.RejoinSlotsTable.GetChildrenControls()[i].GetComponent<RejoinSlot>();
            if(rejoinSlot.SelectionToggle==slotToggle) {
                slotToggle.State = true;
                this.selectedPlayerSlot = int.Parse(slotToggle.OnSwitchData);
                this.selectedPlayerIndex = i;
                this.OnJoinCB(this.JoinButton.gameObject);
                break;
            }
        }
    }

    // Join game Request
    public void OnJoinCB(GameObject ob) {
        // Nothing is raised with no selection or no subscribers.
        if(this.selectedPlayerIndex > -1) {
            if(this.SlotPickingValidation!=null) {
                this.SlotPickingValidation(this.selectedPlayerSlot);
            }
        }
    }

    public override void MenuBack() {
        // Backing out of the menu acts exactly like pressing cancel.
        this.OnCancelCB(null);
    }

    public void OnCancelCB(GameObject ob) {
        // Swaps the scale transition back to the main menu before posting the out-game state
        // change.
        this.MainMenuScreen.SetScaleUp();
        this.SetScaleDown();
        Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name);
    }
    #endregion EVENT HANDLERS
}
