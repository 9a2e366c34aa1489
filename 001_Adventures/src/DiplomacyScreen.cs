/*
 * Shows the diplomacy view for the empire passed to Show and tracks a focused empire that the
 * contact and inspect actions work on. LoadGame registers the static Instance and asks for the
 * focus to be reset. Show creates one attitude slot and one death slot for each other player, and
 * Hide destroys them. The callbacks open the negotiation view, open the inspection panel or go
 * back to the galaxy view.
 */
using UnityEngine;
using System.Collections.Generic;
using Cyrotor;


public class DiplomacyScreen : _Screen {
    public static DiplomacyScreen Instance;

    public EmpireInspectionPanel EmpireInspectionPanel;

    public AGEcontrol ContactArea;

    public AGEcontrol InspectArea;

    public Transform AttitudeSlotPrefab;

    public Transform DeathSlotPrefab;

    #region public properties

    public List<Transform> AttitudeIcons { get; set; }

    public List<Transform> DeathIcons { get; set; }

    public Empire CurrentEmpire { get; private set; }

    public Empire FocusedEmpire { get; private set; }

    #endregion

    /// <summary>
    /// LoadGame sets this; while it is false, Show keeps the previously chosen FocusedEmpire
    /// instead of resetting it to the viewing empire.
    /// </summary>
    public bool ResetFocus { get; set; }

    #region public methodes

    // _Screen API methodes
    public override void Load() {
        base.Load();
    }

    public override void LoadGame() {
        base.LoadGame();

        DiplomacyScreen.Instance = this;
        this.ResetFocus = true;
    }

    /// <summary>
    /// Clears the slot lists and drops the empire references when the game unloads.
    /// </summary>
    public override void UnloadGame() {
        if (null != this.AttitudeIcons) {
            this.AttitudeIcons.Clear();
            this.AttitudeIcons = null;
        }
        if (null != this.DeathIcons) {
            this.DeathIcons.Clear();
            this.DeathIcons = null;
        }

        this.CurrentEmpire = null;
        this.FocusedEmpire = null;

        base.UnloadGame();
    }

    public override void Show(params object[] parameters) {
        base.Show();

        Diagnostics.Assert(null != parameters, "[DiplomacyScreen] Show : Invalid null parameters.");
        Diagnostics.Assert(parameters.Length > 0, "[DiplomacyScreen] Show : Invalid parameters count. The paremeters must not be empty.");

        this.CurrentEmpire = parameters[0] as Empire;
        Diagnostics.Assert(null != this.CurrentEmpire, "[DiplomacyScreen] Show : Invalid first parameter. This must be an empire.");

        if (this.ResetFocus == true) {
            this.FocusedEmpire = this.CurrentEmpire;
        }

        ControlBanner.Instance.Configure(true, true, "%DiplomacyScreenTitle", this.gameObject);

        AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialDiplomacyView, null, null);

        ISessionService ss = _Services.GetService<ISessionService>();
        // Creates one slot of each kind for each other player; with 4 players, that is 3 attitude
        // slots and 3 death slots, all parented under this screen.
        int countEmpire = ss.Players.Count - 1;

        this.AttitudeIcons = new List<Transform>(countEmpire);
        for (int i = 0; i < countEmpire; i++) {
            Transform newAttitudeIcon = Instantiate(this.AttitudeSlotPrefab) as Transform;
            if (newAttitudeIcon != null) {
                this.AttitudeIcons.Add(newAttitudeIcon);
                newAttitudeIcon.parent = this.gameObject.transform;
            }
        }

        this.DeathIcons = new List<Transform>(countEmpire);
        for (int i = 0; i < countEmpire; i++) {
            Transform newDeathIcon = Instantiate(this.DeathSlotPrefab) as Transform;
            if (newDeathIcon != null) {
                this.DeathIcons.Add(newDeathIcon);
                newDeathIcon.parent = this.gameObject.transform;
            }
        }
    }

    /// <summary>
    /// Destroys the slots that Show made and empties the lists, so the next Show builds a fresh
    /// set.
    /// </summary>
    public override void Hide(bool instant) {
        base.Hide(instant);

        if (null != this.AttitudeIcons) {
            for (int i = 0; i < this.AttitudeIcons.Count; i++) {
                Destroy(this.AttitudeIcons[i].gameObject);
            }
            this.AttitudeIcons.Clear();
        }
        if (null != this.DeathIcons) {
            for (int i = 0; i < this.DeathIcons.Count; i++) {
                Destroy(this.DeathIcons[i].gameObject);
            }
            this.DeathIcons.Clear();
        }
    }

    // public methodes
    public void OnContactCB(GameObject button) {
        IViewService vs = _Services.GetService<IViewService>();
        if (null != vs) {
            // The current view is backed up before NegotiationView is posted with the viewing and
            // focused empires.
            vs.BackupView();
            vs.PostViewChange("NegotiationView", this.CurrentEmpire, this.FocusedEmpire);
        }
    }

    public void OnInspectCB(GameObject button) {
        this.EmpireInspectionPanel.Show(this.CurrentEmpire, this.FocusedEmpire);
    }

    public void OnCloseCB(GameObject button) {
        IViewService vs = _Services.GetService<IViewService>();
        if (null != vs) {
            vs.PostViewChangeBack("GalaxyView");
        }
    }

    /// <summary>
    /// Changes the empire that the contact and inspect actions target.
    /// </summary>
    public void OnSelectAmbassador(Empire empire) {
        this.FocusedEmpire = empire;
    }

    /// <summary>
    /// Contact is offered only when active and not leader; inspect whenever active. For example,
    /// active with leader shows inspect only.
    /// </summary>
    public void ActivateDiplomacyIcons(bool active, bool leader) {
        this.ContactArea.Visible = active && !leader;
        this.ContactArea.Enable = active && !leader;

        this.InspectArea.Visible = active;
        this.InspectArea.Enable = active;
    }

    #endregion
}
