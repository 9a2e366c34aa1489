/*
 * Drives a collapsing panel that lists the fleets at a star system or around one clicked fleet,
 * shows the ships and hero of a single selected fleet, and enables or disables the fleet action
 * buttons. Awake picks expansion or vanilla variants for four delegate fields, which LoadGame,
 * Refresh, turn start and the hero check then call through. Load creates the fleet list, ship list
 * and ship drag child panels; LoadGame loads them and registers the action buttons. Bind
 * subscribes to star system, department, galaxy and turn events, and Unbind (called from Hide and
 * UnloadGame) detaches them. Most events only mark the fleet list dirty, while Refresh rebinds the
 * ship list and re-evaluates every action through a matching "Can" method; Update turns mouse
 * press, move and release into ship drags between fleets and the hangar.
 */
#pragma warning disable 618, 1591

using System;
using System.Collections.Generic;
using UnityEngine;

// Manage the whole fleet and ship control panel
public class FleetControlPanel : CollapsingPanel
{
	// Fleet Invasion Action Panel
	public AGEcontrol FleetInvasionActionPanel;

	// Fleet Action Buttons
	public FleetActionButton FleetBombButton;
	/// <summary>
	/// Both invasion buttons are given their content directly in LoadGame_Xp1 instead of being
	/// created by RegisterFleetAction, and RefreshFleetActions_Xp1 evaluates them with explicit
	/// calls.
	/// </summary>
	public FleetActionButton FleetLandInvadeButton;

	// Settable prefabs
	public static new FleetControlPanel Instance;

	/// <summary>
	/// Parent of the buttons created by RegisterFleetAction. RefreshFleetActions walks its children
	/// in order, and UnloadGame destroys all of them so the next LoadGame can register them again.
	/// </summary>
	public AGEcontrol FleetActionTable;
	public AGEcontrol FleetTitle;
	public AGEcontrol ShipTitle;
	public AGEcontrol ShipGroup;
	/// <summary>
	/// Carries the HeroCard component fetched in Load and anchors the ship list tooltips. Refresh
	/// makes it visible only when exactly one fleet that the local empire can detect is selected.
	/// </summary>
	public AGEcontrol AdmiralPanel;
	/// <summary>
	/// Enabled by CanShowBattleActions only when every selected fleet belongs to the local player's
	/// empire.
	/// </summary>
	public AGEcontrol BattleActionsButton;
    /// <summary>
    /// In this class only CanChangeHero_Xp1 writes to it, disabling it with an explanatory tooltip
    /// for empires tagged AffinityHarmony.
    /// </summary>
    public AGEcontrolButton ChangeHeroButton;
    public ActionChoicePanel ActionChoicePanel;
	public HeroChoicePanel HeroChoiceScreen;
    public HeroInspectionPanel HeroInspectionPanel;


    /// <summary>
    /// Template cloned once per registered action; every clone becomes a child of FleetActionTable.
    /// </summary>
    public Transform FleetActionPrefab;
	public Transform FleetListPrefab;
	public Transform FleetLinePrefab;
	public Transform ShipListPrefab;
	public Transform ShipItemPrefab;
	/// <summary>
	/// Its instance is parented to this panel's own parent rather than to the panel, and Update
	/// moves it to follow the mouse during a drag.
	/// </summary>
	public Transform ShipDragPrefab;

	// Internal fleet list control
	FleetListPanel fleetListPanel;

	/// <summary>
	/// The three child panels are created in Load, so every other method assumes Load has already
	/// run.
	/// </summary>
	ShipListPanel shipListPanel;
	ShipDragPanel shipDragPanel;
	HeroCard heroCard;

	/// <summary>
	/// Set only by Bind(Fleet). While it is non-null, Refresh follows its Orbit, so the panel keeps
	/// tracking the fleet as it leaves or enters systems; it is null in system mode.
	/// </summary>
	Fleet clickedFleet;
	/// <summary>
	/// Bind asserts this is null, so each Bind must be preceded by Unbind (directly or through Hide
	/// or UnloadGame), which clears it.
	/// </summary>
	Empire empire;
	/// <summary>
	/// Can become null when the clicked fleet is between systems; Refresh then shows the
	/// moving-fleet title instead of the orbit title.
	/// </summary>
	StarSystem starSystem;

	/// <summary>
	/// Mouse position from the previous Update frame, compared against the current one to detect
	/// the first movement after a press.
	/// </summary>
	Vector2 previousMousePosition = Vector2.zero;
	/// <summary>
	/// The ship item pressed when its toggle was off; null when the pressed item was already
	/// toggled on. It is handed to StartDrag once the mouse moves.
	/// </summary>
	ShipItem draggedShipUnselected;
	/// <summary>
	/// Fleet list line the drag started from: 0 for the hangar, the fleet's line index for a single
	/// selected fleet, or -1 when no single source exists. That line is disabled during the drag
	/// and re-enabled on cancel.
	/// </summary>
	int sourceFleetIndex;

	/// <summary>
	/// Receives the failure text from CanInvadeSystem; each method that writes it reads it right
	/// afterwards.
	/// </summary>
	string failure = string.Empty;
	/// <summary>
	/// Filled by ResolveBestDefenderFleets during CanFleetAttack and ConfirmAttack, then read by
	/// OnFleetAttackCB to choose between attacking at once and asking the player. Unbind clears it.
	/// </summary>
	List<Empire> potentialDefenders;

    /// <summary>
    /// Fetched in LoadGame, not Load, so CanFleetAttack, ConfirmAttack and Refresh need LoadGame to
    /// have run first.
    /// </summary>
    ISessionManagementService sessionManagementService;


    #region xp strategy

    /// <summary>
    /// Chosen once in Awake; all four stay null until then, so LoadGame, Refresh and the turn
    /// handler must not run before Awake.
    /// </summary>
    CanChangeHeroHandler canChangeHeroImpl = null;
    RefreshFleetActionsHandler refreshFleetActionsImpl = null;
    LoadGameHandler loadGameImpl = null;
    Game_TurnBegunHandler game_TurnBegunImpl = null;

    /// <summary>
    /// Calls base.Awake first, then binds every delegate to one mode. For example, with the
    /// expansion active, Refresh ends by calling CanChangeHero_Xp1 and each turn start refreshes
    /// the fleet actions.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        // The flag is read only here, so a change after Awake does not switch the delegates.
        if (DLC.ExpansionPack.Activated)
        {
            // xp mode
            this.canChangeHeroImpl = this.CanChangeHero_Xp1;
            this.refreshFleetActionsImpl = this.RefreshFleetActions_Xp1;
            this.loadGameImpl = this.LoadGame_Xp1;
            this.game_TurnBegunImpl = this.Game_TurnBegun_Xp1;

        }
        else
        {
            // vanilla mode
            this.canChangeHeroImpl = this.CanChangeHero_Vanilla;
            this.refreshFleetActionsImpl = this.RefreshFleetActions_Vanilla;
            this.loadGameImpl = this.LoadGame_Vanilla;
            this.game_TurnBegunImpl = this.Game_TurnBegin_Vanilla;
        }

    }

    /// <summary>
    /// Same steps as LoadGame_Vanilla, plus giving the bomb and land invasion buttons their
    /// content. Base first, then the child panels, then the buttons.
    /// </summary>
    void LoadGame_Xp1()
    {
        base.LoadGame();

        this.shipListPanel.LoadGame();
        this.fleetListPanel.LoadGame();
        this.shipDragPanel.LoadGame();

        // Load fleet actions
        this.RegisterFleetAction("FleetColonize", false);
        this.RegisterFleetAction("FleetAttack", false);
        this.RegisterFleetAction("FleetInvade", true);
        this.RegisterFleetAction("FleetGuard", true);
        this.RegisterFleetAction("FleetAutoExplore", true);
        this.RegisterFleetAction("FleetSentry", true);
        // XP1
        this.FleetBombButton.SetContent("FleetBomb", false, this.gameObject);
        this.FleetLandInvadeButton.SetContent("FleetLandInvasion", false, this.gameObject);

        // Needed by the attack checks and Refresh, which is why LoadGame has to run before the
        // panel is shown.
        sessionManagementService = _Services.GetService<ISessionManagementService>();

        // Starts with the drag visual hidden; Show hides it again as well.
        shipDragPanel.Hide();
    }
    /// <summary>
    /// Unlike the vanilla handler, which does nothing, the expansion re-evaluates every fleet
    /// action at the start of each turn.
    /// </summary>
    void Game_TurnBegun_Xp1()
    {
        this.RefreshFleetActions_Xp1();
    }
    /// <summary>
    /// Runs last in Refresh. It only ever disables the button; for empires without the
    /// AffinityHarmony tag it leaves the button as it was.
    /// </summary>
    void CanChangeHero_Xp1()
    {
        if (this.empire.SimulationObject.Tags.Contains("AffinityHarmony"))
        {
            this.ChangeHeroButton.Enable = false;
            this.ChangeHeroButton.Tooltip = "General:HarmonyChangeHeroDisabled";
        }
    }
    /// <summary>
    /// Vanilla refresh of the registered actions, plus the invasion panel visibility and the bomb
    /// and land invasion checks.
    /// </summary>
    void RefreshFleetActions_Xp1()
    {
        // Update allowed fleet actions
        for (int index = 0; index < this.FleetActionTable.GetChildrenControls().Count; index++)
        {
            FleetActionButton fleetAction = this.FleetActionTable.GetChildrenControls()[index].GetComponent<FleetActionButton>();
            // SendMessage dispatches by method name: a button whose ActionName is "FleetGuard"
            // calls CanFleetGuard with that button's GameObject. DontRequireReceiver makes an
            // action without a matching method a silent no-op instead of a logged error.
            this.gameObject.SendMessage("Can" + fleetAction.ActionName, fleetAction.gameObject, SendMessageOptions.DontRequireReceiver);
        }
        ISessionService sessionService = _Services.GetService<ISessionService>();
        // LocalPlayer is dereferenced on the next line, so a missing session service is reported
        // here first.
        global::Diagnostics.Assert(null != sessionService);
        // XP1 : bomb/invade buttons management
        this.FleetInvasionActionPanel.Visible = this.starSystem != null && this.starSystem.Invader == sessionService.LocalPlayer.Empire;

        #region bomb and land invade buttons management

        // check planet bomb can be locked
        CanFleetBomb(this.FleetBombButton.gameObject);
        CanFleetLandInvasion(this.FleetLandInvadeButton.gameObject);

        #endregion
    }
    /// <summary>
    /// Starts disabled, so the button stays off when no system is bound; in that case the tooltip
    /// is left as it was. Otherwise CanBombSystem sets the enabled state and its failure text picks
    /// the tooltip. Example: failure "systemIsMine" leads to the own-system tooltip.
    /// </summary>
    public void CanFleetBomb(GameObject obj)
    {
        FleetActionButton fleetAction = obj.GetComponent<FleetActionButton>();
        fleetAction.Enable(false);

        // sanity check
        if (this.starSystem != null)
        {
            // Is the system bombarable by us?
            string failure = string.Empty;
            // CanBombSystem is queried again just below, and that second call's failure text is
            // what the tooltip branches read.
            fleetAction.Enable(this.empire.DepartmentOfDefense.CanBombSystem(this.starSystem, out failure));
            // Compose the tooltip message as to why the user cannot bomb the system
            if (this.empire.DepartmentOfDefense.CanBombSystem(this.starSystem, out failure))
            {
                fleetAction.AGEcontrol.Tooltip = "General:FleetControlBomb";
            }
            else if (failure.Contains("invalidSystem"))
            {
                fleetAction.AGEcontrol.Tooltip = "General:FleetControlBombNoOrbit";
            }
            else if (failure.Contains("systemIsMine"))
            {
                fleetAction.AGEcontrol.Tooltip = "General:FleetControlBombOwnSystem";
            }
            else if (failure.Contains("neutralSystem"))
            {
                fleetAction.AGEcontrol.Tooltip = "General:FleetControlBombNeutralSystem";
            }
            else if (failure.Contains("encounterInProgress"))
            {
                fleetAction.AGEcontrol.Tooltip = "General:FleetControlBombLockedSystem";
            }
            else if (failure.Contains("!InvasionStrength"))
            {
                fleetAction.AGEcontrol.Tooltip = "General:FleetControlBombSystemNotEnoughInvasionStrength";
            }
            else if (failure.Contains("systemNotUnderSiege"))
            {
                fleetAction.AGEcontrol.Tooltip = "General:FleetControlBombSystemNotUnderSiege";
            }
            else if (failure.Contains("noSystemActionPoints"))
            {
                fleetAction.AGEcontrol.Tooltip = "General:FleetControlBombAlready";
            }
            else if (failure.Contains("noEligibaleFleet"))
            {
                fleetAction.AGEcontrol.Tooltip = "General:FleetControlBombInvalid";
            }
            else
            {
                // Any unrecognised reason, including empty failure text, falls back to the generic
                // tooltip.
                fleetAction.AGEcontrol.Tooltip = "General:FleetControlBombFallback";
            }

        } // if(this.starSystem != null)
    }


    /// <summary>
    /// Mirrors CanFleetBomb for land invasion, with the same disable-first rule. On success the
    /// tooltip shows the computed success rate, but only when the system has an invader; without
    /// one the tooltip is left as it was.
    /// </summary>
    public void CanFleetLandInvasion(GameObject obj)
    {
        FleetActionButton fleetAction = obj.GetComponent<FleetActionButton>();
        fleetAction.Enable(false);

        // sanity check
        if (this.starSystem != null)
        {
            // Is the system Land Invadable by us?
            string failure = string.Empty;
            fleetAction.Enable(this.empire.DepartmentOfDefense.CanLandInvadeSystem(this.starSystem, out failure));
            // Compose the tooltip message as to why the user cannot Land Invade the system
            if (this.empire.DepartmentOfDefense.CanLandInvadeSystem(this.starSystem, out failure))
            {
                if (this.starSystem.Invader != null)
                {
                    // The success rate is computed on the expansion star system type, so the bound
                    // system is viewed as StarSystemXp1.
                    StarSystemXp1 sys = (this.starSystem as StarSystemXp1);
                    float militaryPowerInvasionPortion;
                    // The returned rate is a fraction scaled to a whole percentage: 0.734 becomes
                    // 73.4 and rounds to 73. The out portion is not used here.
                    float successRate = Mathf.Round(100 * sys.ComputeLandInvasionSucessRate(out militaryPowerInvasionPortion));

                    string content;
                    // The localised template has its "$Value" placeholder replaced by the rounded
                    // percentage.
                    AGEcontrol.Localiser.LocalizeString("%FleetControlLandInvasionDescription", out content);
                    content = content.Replace("$Value", successRate.ToString());

                    // The other tooltips here are set as "General:" keys, while this one is built
                    // text behind an "Event:" prefix.
                    fleetAction.AGEcontrol.Tooltip = "Event:" + content;
                }
            }
            else if (failure.Contains("invalidSystem"))
            {
                fleetAction.AGEcontrol.Tooltip = "General:FleetControlLandInvasionNoOrbit";
            }
            else if (failure.Contains("systemIsMine"))
            {
                fleetAction.AGEcontrol.Tooltip = "General:FleetControlLandInvasionOwnSystem";
            }
            else if (failure.Contains("neutralSystem"))
            {
                fleetAction.AGEcontrol.Tooltip = "General:FleetControlLandInvasionNeutralSystem";
            }
            else if (failure.Contains("encounterInProgress"))
            {
                fleetAction.AGEcontrol.Tooltip = "General:FleetControlLandInvasionLockedSystem";
            }
            else if (failure.Contains("systemNotUnderSiege"))
            {
                fleetAction.AGEcontrol.Tooltip = "General:FleetControlLandInvasionSystemNotUnderSiege";
            }
            else if (failure.Contains("noSystemActionPoints"))
            {
                fleetAction.AGEcontrol.Tooltip = "General:FleetControlLandInvasionAlready";
            }
            else if (failure.Contains("noEligibaleFleet"))
            {
                fleetAction.AGEcontrol.Tooltip = "General:FleetControlLandInvasionInvalid";
            }
            else
            {
                fleetAction.AGEcontrol.Tooltip = "General:FleetControlLandInvasionFallback";
            }
            
        } // if(this.starSystem != null)
    }

    /// <summary>
    /// Opens the bomb selection panel with the bound empire, the bound system and
    /// BombCategories.None as its three parameters; no order is sent here.
    /// </summary>
    public void OnFleetBombCB(GameObject obj)
    {
        BombSelectionPanel.BombCategories bombCategory = new BombSelectionPanel.BombCategories();
        bombCategory = BombSelectionPanel.BombCategories.None;
        BombSelectionPanel.Instance.Show(new object[] { empire, starSystem, bombCategory });
    }

    /// <summary>
    /// Orders a bombardment of the bound system with the chosen bomb type, and only when that
    /// system has an owning empire.
    /// </summary>
    public void ConfirmBomb(StarSystem starSystem, string selectedBombType)
    {
        if (this.starSystem.Empire != null)
        {
            this.empire.DepartmentOfDefense.OrderStarSystemBomb(this.starSystem, selectedBombType);
        }
    }

    /// <summary>
    /// Orders a land invasion of the bound system through the bound empire, again only when the
    /// system has an owner.
    /// </summary>
    public void OnFleetLandInvasionCB(GameObject obj)
    {
        if (starSystem.Empire != null)
        {
            empire.DepartmentOfDefense.OrderStarSystemLandInvasion(this.starSystem);
        }
    }

    #endregion

    #region IControl
    /// <summary>
    /// Creates the three child panels in the same steps: instantiate, parent, name, fetch the
    /// component, load, initialise. The hero card link is set up last.
    /// </summary>
    public override void Load()
	{
		// Static reference shared by the whole game; the most recently loaded instance wins.
		Instance = this;

		// Instantiate the fleet list panel
		Transform fleetListGO = Instantiate(this.FleetListPrefab) as Transform;

		Diagnostics.Assert(null != fleetListGO, "[FleetControlPanel] Load : Invalid null fleetListGameObject.");

		// Sharing the title's parent places the fleet list in the same container as the fleet
		// title.
		fleetListGO.parent = this.FleetTitle.transform.parent;
		fleetListGO.name = "2FleetListPanel";
		this.fleetListPanel = fleetListGO.GetComponent<FleetListPanel>();
		this.fleetListPanel.Load();
		this.fleetListPanel.Init(this.FleetLinePrefab);

		// Instantiate the ship list panel
		Transform shipListGO = Instantiate(this.ShipListPrefab) as Transform;

		Diagnostics.Assert(null != shipListGO, "[FleetControlPanel] Load : Invalid null ShipListGameObject.");

		shipListGO.parent = this.ShipTitle.transform.parent;
		shipListGO.name = "2ShipListPanel";
		this.shipListPanel = shipListGO.GetComponent<ShipListPanel>();
		this.shipListPanel.Load();
		// The ship list is initialised with the ship item template and the ship title, and null as
		// its third argument.
		this.shipListPanel.Init(this.ShipItemPrefab, this.ShipTitle, null);
        // Ship tooltips anchor to the bottom right corner of the admiral panel.
        this.shipListPanel.TooltipAnchor = this.AdmiralPanel;
        this.shipListPanel.TooltipAnchorMode = AGEtooltipAnchorMode.BOTTOM_RIGHT;
        
        // Instantiate the ship drag panel
        Transform shipDragGO = Instantiate(this.ShipDragPrefab) as Transform;

		Diagnostics.Assert(null != shipDragGO, "[ShipDragPanel] Load : Invalid null ShipListGameObject.");

		// The drag panel is attached beside this panel rather than inside it.
		shipDragGO.parent = this.transform.parent;
		shipDragGO.name = "4ShipDragPanel";
		this.shipDragPanel = shipDragGO.GetComponent<ShipDragPanel>();
		// Unlike the other two child panels, the drag panel's control is initialised explicitly
		// before its Load.
		this.shipDragPanel.AGEcontrol.Init();
		this.shipDragPanel.Load();

		// Initialize HeroCard
		this.heroCard = this.AdmiralPanel.GetComponent<HeroCard>();
        this.heroCard.HeroInspectionPanel = this.HeroInspectionPanel;
	}

	/// <summary>
	/// Dispatches to the variant chosen in Awake.
	/// </summary>
	public override void LoadGame()
	{
        this.loadGameImpl();
    }

    /// <summary>
    /// Loads base state and the three child panels, registers the six fleet actions, fetches the
    /// session service and hides the drag visual.
    /// </summary>
    void LoadGame_Vanilla()
    {
        base.LoadGame();

        this.shipListPanel.LoadGame();
        this.fleetListPanel.LoadGame();
        this.shipDragPanel.LoadGame();

        // Load fleet actions
        this.RegisterFleetAction("FleetColonize", false);
        this.RegisterFleetAction("FleetAttack", false);
        this.RegisterFleetAction("FleetInvade", true);
        this.RegisterFleetAction("FleetGuard", true);
        this.RegisterFleetAction("FleetAutoExplore", true);
        this.RegisterFleetAction("FleetSentry", true);

        sessionManagementService = _Services.GetService<ISessionManagementService>();

        shipDragPanel.Hide();
    }

    /// <summary>
    /// Unbinds first so no event handler fires into half-unloaded child panels, then unloads the
    /// children, clears the hero card, destroys the registered buttons and finishes with the base
    /// unload.
    /// </summary>
    public override void UnloadGame()
	{
		this.Unbind();

		this.shipListPanel.UnloadGame();
		this.fleetListPanel.UnloadGame();
		this.shipDragPanel.UnloadGame();
		
		// Reinitialize admiral panels
		this.heroCard.Clear();

		// Reinitialize fleet actions panel
		this.FleetActionTable.DestroyAllChildren();

		base.UnloadGame();
	}
	#endregion

	#region Bind
	/// <summary>
	/// Fleet mode: the system comes from the fleet's Orbit, which is null for a fleet in transit,
	/// so the orbit subscription is added only when there is one.
	/// </summary>
	public void Bind(Fleet clickedFleet)
	{
		Diagnostics.Assert(null == this.empire, "[FleetControlPanel] Bind(Fleet) : Invalid non null local empire.");
		Diagnostics.Assert(null != clickedFleet, "[FleetControlPanel] Bind(Fleet) : Invalid null clickedFleet.");

		this.starSystem = clickedFleet.Orbit;
		this.empire = clickedFleet.Empire;
		this.clickedFleet = clickedFleet;
		this.fleetListPanel.Bind(clickedFleet);
		
		if (null != this.starSystem)
		{
			this.starSystem.OrbitingFleetsCollectionChanged += this.StarSystem_OrbitingFleetsCollectionChanged;
		}

		// The shared subscriptions run last because they dereference the empire that was just
		// stored.
		this.Bind();
	}

	/// <summary>
	/// System mode: no fleet is followed, so Refresh never moves the orbit subscription, and the
	/// system must be non-null.
	/// </summary>
	public void Bind(Empire empire, StarSystem starSystem)
	{
		Diagnostics.Assert(null == this.empire, "[FleetControlPanel] Bind(Fleet) : Invalid non null local empire.");
		Diagnostics.Assert(null != empire, "[FleetControlPanel] Bind(Empire, StarSystem) : Invalid null empire.");
		Diagnostics.Assert(null != starSystem, "[FleetControlPanel] Bind(Empire, StarSystem) : Invalid null starSystem.");

		this.starSystem = starSystem;
		this.empire = empire;
		this.clickedFleet = null;
		this.fleetListPanel.Bind(empire, starSystem);
		this.starSystem.OrbitingFleetsCollectionChanged += this.StarSystem_OrbitingFleetsCollectionChanged;

		this.Bind();
	}

	/// <summary>
	/// Undoes both Bind overloads: detaches from the system, the child panels, the turn service,
	/// the empire's departments and the galaxy, then clears the binding fields so the next Bind's
	/// null-empire assert holds.
	/// </summary>
	public void Unbind()
	{
		if (null != this.starSystem)
		{
			this.starSystem.OrbitingFleetsCollectionChanged -= this.StarSystem_OrbitingFleetsCollectionChanged;
			// Cleared together with the unsubscription, so a later Refresh re-subscription starts
			// from a clean state.
			this.starSystem = null;
		}

		this.fleetListPanel.Refreshed -= this.FleetListPanel_Refreshed;
		this.shipListPanel.Refreshed -= this.ShipListPanel_Refreshed;

		IGameService igs = _Services.GetService<IGameService>();
		Diagnostics.Assert(null != igs);
		igs.TurnBegun -= this.Game_TurnBegun;

		if (null != this.empire)
		{
            this.empire.DepartmentOfDefense.FleetsByStarSystemCollectionChanged -= this.DepartmentOfDefense_FleetsByStarSystemCollectionChanged;
            this.empire.DepartmentOfDefense.FleetsCollectionChanged -= this.DepartmentOfDefense_FleetsCollectionChanged;
			this.empire.DepartmentOfDefense.HangarCollectionChanged -= this.DepartmentOfDefense_HangarCollectionChanged;
			this.empire.DepartmentOfEducation.MyHeroesCollectionChanged -= this.DepartmentOfEducation_HeroesCollectionChanged;

			this.empire.Galaxy.InvasionStarted -= this.Galaxy_InvasionStarted;
			this.empire.Galaxy.InvasionEnded -= this.Galaxy_InvasionEnded;
			this.empire.Galaxy.InvasionAborted -= this.Galaxy_InvasionAborted;
			this.empire.Galaxy.GuardRefreshed -= this.Galaxy_GuardRefreshed;
			this.empire.Galaxy.BattleReportReceived -= this.Galaxy_BattleReportReceived;
			this.empire.Galaxy.EncounterRegistered -= this.Galaxy_EncounterRegistred;
			// Resetting the empire is what lets the next Bind pass its first assert.
			this.empire = null;
		}

		this.shipListPanel.Unbind();
		this.clickedFleet = null;
		// Dropping the cached defenders means a later attack click cannot use a list from the
		// previous binding.
		this.potentialDefenders = null;

        // Closing or unloading the panel also clears the global fleet selection.
        Fleet.UnselectAll();
	}
	#endregion

	#region Show
	/// <summary>
	/// Starts the alpha and position animations, shows the fleet list and hides the ship list and
	/// drag visual; Refresh then shows the ship list again if the selection calls for it. Refresh
	/// reads the binding, so Bind must come before Show.
	/// </summary>
	public override void Show(params object[] parameters)
	{
		base.Show(parameters);

		this.GetComponent<AGEmodifierAlpha>().StartAnimation();
		this.GetComponent<AGEmodifierPosition>().StartAnimation();

		this.fleetListPanel.Show();

		this.shipListPanel.Hide();
		this.shipDragPanel.Hide();

        // Skip FleetControlPanel tuto if necessary
        if (Fleet.SelectedFleets != null && Fleet.SelectedFleets.Length > 0)
        {
            Empire localPlayerEmpire = Fleet.SelectedFleets[0].Empire;
            AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialFleetControlPanel, localPlayerEmpire);
        }
        this.Refresh();
	}

	/// <summary>
	/// Hiding also unbinds, so every Show must be preceded by a new Bind.
	/// </summary>
	public override void Hide()
	{
		base.Hide();

		this.Unbind();

		this.fleetListPanel.Hide();
		this.shipListPanel.Hide();
		this.shipDragPanel.Hide();
	}
	#endregion

	#region Actions
	/// <summary>
	/// Returns true when every selected fleet belongs to the local player's empire. A null
	/// selection and an empty array (the loop runs zero times) both give true. Example: two fleets,
	/// the second owned by another empire, gives false.
	/// </summary>
	public bool CanUseSelectedFleets()
	{
        if (Fleet.SelectedFleets == null)
        {
            return true;
        }

        ISessionService sessionService = _Services.GetService<ISessionService>();
        Diagnostics.Assert(null != sessionService);
        Player player = sessionService.LocalPlayer;
        Diagnostics.Assert(null != player);

        bool ownedByPlayer = true;

        for (int i = 0; i < Fleet.SelectedFleets.Length; i++)
        {
            // The &= keeps scanning after a mismatch; the result is the same as stopping at the
            // first foreign fleet.
            ownedByPlayer &= Fleet.SelectedFleets[i].Empire == player.Empire;
        }

        return ownedByPlayer;
	}

	/// <summary>
	/// ColonizationPanel decides whether colonising is valid for the current selection and writes
	/// the tooltip itself.
	/// </summary>
	public void CanFleetColonize(GameObject obj)
	{
		FleetActionButton fleetAction = obj.GetComponent<FleetActionButton>();

		if (false == this.CanUseSelectedFleets())
		{
			fleetAction.Enable(false);
		}

        Fleet fleetColonizer;
        Ship shipColonizer;

        // The tooltip is passed as an out argument, which the language allows only because Tooltip
        // is a field rather than a property.
        fleetAction.Enable(ColonizationPanel.Instance.IsColonizeValid(Fleet.SelectedFleets, out fleetColonizer, out shipColonizer, out fleetAction.AGEcontrol.Tooltip));
    }

	/// <summary>
	/// Starts disabled, then checks in turn: a best attacking fleet exists, it is in orbit, the
	/// local empire has no encounter there, it has attack points, and a defender exists. Each
	/// failed step gets its own tooltip. With a null or empty selection the button stays disabled
	/// and the old tooltip is kept.
	/// </summary>
	public void CanFleetAttack(GameObject obj)
	{
        
		FleetActionButton fleetAction = obj.GetComponent<FleetActionButton>();
		
		fleetAction.Enable(false);

		if (false == this.CanUseSelectedFleets())
		{
			return;
		}

		if (null != Fleet.SelectedFleets && 0 < Fleet.SelectedFleets.Length)
		{
            // The local player's empire is used here, not the bound empire.
            Empire localPlayerEmpire = this.sessionManagementService.Session.LocalPlayer.Empire;
            DepartmentOfDefense department = localPlayerEmpire.DepartmentOfDefense;
            // select best fleet to attack
            Fleet attackerFleet = department.ResolveBestAttackerFleet(localPlayerEmpire, Fleet.SelectedFleets);

			if (null != attackerFleet)
			{
				if (null != attackerFleet.Orbit)
				{
					// EncounterBits is a per-empire bit set on the orbit; if the local empire's
					// bit is on, that empire is already in an encounter there and the attack is
					// locked.
					if (!attackerFleet.Orbit.EncounterBits.AnyOn(localPlayerEmpire.Bit))
					{
						// Attack points are truncated to an integer before the test, so 0.6 counts
						// as 0 and shows the no-strength tooltip.
						float cost = attackerFleet.GetPropertyValue(SimulationObjectProperties.AttackPoint);

						if (0 < (int)cost)
						{
							Empire defenderEmpire = null;
							// The defender list is cached for OnFleetAttackCB; defenderEmpire goes
							// in as null and may come back set.
							Fleet[] defenderFleet = department.ResolveBestDefenderFleets(attackerFleet, ref defenderEmpire, out this.potentialDefenders);

							if ((null != defenderEmpire) && (null != defenderFleet) && (0 < defenderFleet.Length))
							{
								fleetAction.Enable(true);
								fleetAction.AGEcontrol.Tooltip = "General:FleetControlAttack";

                                // Reaching an attackable state advances the encounter panel
                                // tutorial.
                                AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialEncounterPanel);
                            }
							else
							{
								fleetAction.AGEcontrol.Tooltip = "General:FleetControlAttackNoDefenders";
							}
						}
						else
						{
							fleetAction.AGEcontrol.Tooltip = "General:FleetControlAttackNoStrength";
						}
					}
					else
					{
						fleetAction.AGEcontrol.Tooltip = "General:FleetControlAttackLockedSystem";
					}
				}
				else
				{
					fleetAction.AGEcontrol.Tooltip = "General:FleetControlAttackNoOrbit";
				}
			}
			else
			{
				fleetAction.AGEcontrol.Tooltip = "General:FleetControlAttackNoAttacker";
			}
		}
	}

	/// <summary>
	/// Only the first selected fleet's orbit and empire are considered. If invasion is possible the
	/// button is enabled as an untoggled start; if our own empire is already invading there it is
	/// enabled toggled on as a stop; otherwise it is disabled with a reason tooltip.
	/// </summary>
	public void CanFleetInvade(GameObject obj)
	{
		FleetActionButton fleetAction = obj.GetComponent<FleetActionButton>();
		fleetAction.ToggleFocus.Visible = false;

		if (false == this.CanUseSelectedFleets())
		{
			fleetAction.Enable(false);

			return;
		}

		Fleet[] activeFleets = Fleet.SelectedFleets;
		float militaryPowerInvasion = 0.0f;
		for (int i = 0; i < activeFleets.Length; ++i)
		{
            if (Fleet.SelectedFleets[i] != null)
            {
                militaryPowerInvasion += activeFleets[i].GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion);
            }
		}

		// If the selected fleets can attack, openup the accordion menu and display the attack results
		if (activeFleets.Length > 0)
		{
			if (null != activeFleets[0].Orbit)
			{
				Empire conquererEmpire = activeFleets[0].Empire;

				// The failure text is kept in the shared field and read by the branches below.
				if (conquererEmpire.DepartmentOfDefense.CanInvadeSystem(activeFleets[0].Orbit, out this.failure))
				{
					fleetAction.AGEcontrol.Tooltip = "General:FleetControlInvade";
					fleetAction.ActionToggle.State = false;
					fleetAction.Enable(true);
				}
				else if (this.failure.Contains("systemAlreadyInInvasion") && activeFleets[0].Orbit.Invader == conquererEmpire) // we are actually conquering the planet, repurpose the button to toggle off the conquer option
				{
					// The button is reused to stop the ongoing invasion, shown by the toggle being
					// on.
					fleetAction.AGEcontrol.Tooltip = "General:FleetControlInvadeStop";
					fleetAction.ActionToggle.State = true;
					fleetAction.Enable(true);
				}
				else
				{
					fleetAction.ActionToggle.State = false;
					fleetAction.Enable(false);

					if (this.failure.Contains("systemIsMine"))
					{
						fleetAction.AGEcontrol.Tooltip = "General:FleetControlInvadeOwnSystem";
					}
					else if (this.failure.Contains("neutralSystem"))
					{
						fleetAction.AGEcontrol.Tooltip = "General:FleetControlInvadeNeutralSystem";
					}
					else if (this.failure.Contains("diplomaticCondition"))
					{
						// A diplomatic block on an outpost system uses the cold-war tooltip; any
						// other system state uses the war tooltip.
						if (activeFleets[0].Orbit.SystemState == StarSystem.State.Outpost)
						{
							fleetAction.AGEcontrol.Tooltip = "General:FleetControlInvadeColdWar";
						}
						else
						{
							fleetAction.AGEcontrol.Tooltip = "General:FleetControlInvadeWar";
						}
					}
					else if (this.failure.Contains("defenseFleetOrbiting")) // pb : defense fleet orbiting base -> cannot invade
					{
						// Any reason not matched above leaves the previous tooltip in place.
						fleetAction.AGEcontrol.Tooltip = "General:DefenseFleetOrbiting";
					}
				}
			}
			else
			{
				// A fleet in transit cannot invade.
				fleetAction.AGEcontrol.Tooltip = "General:FleetControlInvadeNoOrbit";
				fleetAction.Enable(false);
			}
		}
		else
		{
			fleetAction.Enable(false);
		}
	}

	/// <summary>
	/// Uses the bound empire and bound system, not the selection: moving is allowed unless that
	/// empire is in an encounter at that system.
	/// </summary>
	public void CanFleetMove(GameObject obj)
	{
		FleetActionButton fleetAction = obj.GetComponent<FleetActionButton>();

		if (false == this.CanUseSelectedFleets())
		{
			fleetAction.Enable(false);

			return;
		}

		if (this.starSystem.EncounterBits.AnyOn(this.empire.Bit))
		{
			fleetAction.Enable(false);
		}
		else
		{
			fleetAction.Enable(true);
		}
	}

	/// <summary>
	/// Starts disabled with the cannot-guard tooltip, then requires a non-empty, locally owned
	/// selection whose first fleet is in orbit and whose summed military power is not zero. The
	/// toggle shows whether any fleet is guarding. Example: fleet A guarding and fleet B not gives
	/// toggle on and the already-guarding tooltip.
	/// </summary>
	public void CanFleetGuard(GameObject obj)
	{
		FleetActionButton fleetAction = obj.GetComponent<FleetActionButton>();
		fleetAction.ActionToggle.State = false;
		fleetAction.Enable(false);
		fleetAction.AGEcontrol.Tooltip = "General:FleetControlCannotGuard";

		if ((null == Fleet.SelectedFleets) || (0 == Fleet.SelectedFleets.Length) || (null == Fleet.SelectedFleets[0].Orbit) || (false == this.CanUseSelectedFleets()))
		{
			return;
		}

		float militaryPower = 0.0f;

		for (int index = 0; index < Fleet.SelectedFleets.Length; index++)
		{
            if (Fleet.SelectedFleets[index] != null)
            {
                militaryPower += Fleet.SelectedFleets[index].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
            }
		}

		// A selection with no combat power at all cannot guard; this is an exact comparison with
		// zero.
		if (0.0f == militaryPower)
		{
			return;
		}

		Empire empire = Fleet.SelectedFleets[0].Empire;
		bool isGuarding = Fleet.SelectedFleets[0].IsGuarding;

		for (int index = 1; index < Fleet.SelectedFleets.Length; index++)
		{
			// A fleet of another empire blocks the action only while it is in orbit.
			if ((empire != Fleet.SelectedFleets[index].Empire) && (null != Fleet.SelectedFleets[index].Orbit))
			{
				return;
			}

			isGuarding |= Fleet.SelectedFleets[index].IsGuarding;
		}

		fleetAction.ActionToggle.State = isGuarding;
		if (isGuarding)
		{
			fleetAction.AGEcontrol.Tooltip = "General:FleetControlGuardAlready";
		}
		else
		{
			fleetAction.AGEcontrol.Tooltip = "General:FleetControlGuard";
		}

		fleetAction.Enable(true);
	}

	/// <summary>
	/// Same pattern as CanFleetGuard, but without the orbit and military power checks, so fleets in
	/// transit can toggle auto-exploration too.
	/// </summary>
	public void CanFleetAutoExplore(GameObject obj)
	{
		FleetActionButton fleetAction = obj.GetComponent<FleetActionButton>();
		fleetAction.ActionToggle.State = false;
		fleetAction.Enable(false);
		fleetAction.AGEcontrol.Tooltip = "General:FleetControlCannotAutoExplore";

		if ((null == Fleet.SelectedFleets) || (0 == Fleet.SelectedFleets.Length) || (false == this.CanUseSelectedFleets()))
		{
			return;
		}

		Empire empire = Fleet.SelectedFleets[0].Empire;
		bool isAutoExploring = Fleet.SelectedFleets[0].IsAutoExplore;

		for (int i = 1; i < Fleet.SelectedFleets.Length; i++)
		{
			if ((empire != Fleet.SelectedFleets[i].Empire) && (null != Fleet.SelectedFleets[i].Orbit))
			{
				return;
			}

			isAutoExploring |= Fleet.SelectedFleets[i].IsAutoExplore;
		}

		fleetAction.ActionToggle.State = isAutoExploring;

		if (isAutoExploring)
		{
			fleetAction.AGEcontrol.Tooltip = "General:FleetControlAutoExploreAlready";
		}
		else
		{
			fleetAction.AGEcontrol.Tooltip = "General:FleetControlAutoExplore";
		}

		fleetAction.Enable(true);
	}

	/// <summary>
	/// Counts sentry and non-sentry fleets in the selection. A mixed selection is refused: two
	/// sentry fleets and one other leaves the button disabled with the incompatible-fleets tooltip.
	/// All non-sentry offers to start; all sentry shows the toggle on.
	/// </summary>
	public void CanFleetSentry(GameObject obj)
	{
		FleetActionButton fleetAction = obj.GetComponent<FleetActionButton>();
		fleetAction.ActionToggle.State = false;
		fleetAction.Enable(false);
		fleetAction.AGEcontrol.Tooltip = "General:FleetControlCannotSentry";

		if ((null == Fleet.SelectedFleets) || (0 == Fleet.SelectedFleets.Length) || (null == Fleet.SelectedFleets[0].Orbit) || (false == this.CanUseSelectedFleets()))
		{
			return;
		}

		int countSentry = 0;
		int countNoSentry = 0;

		for (int i = 0; i < Fleet.SelectedFleets.Length; i++)
		{
			if (Fleet.SelectedFleets[i].IsSentry)
			{
				countSentry++;
			}
			else
			{
				countNoSentry++;
			}
		}

		// Mixing states is refused because one click would have to start some fleets and stop
		// others.
		if (countNoSentry > 0 && countSentry > 0)
		{
			fleetAction.AGEcontrol.Tooltip = "General:FleetControlCannotSentryIncompatibleFleets";
			return;
		}

		if (countNoSentry > 0)
		{
			fleetAction.AGEcontrol.Tooltip = "General:FleetControlSentry";
		}
		else
		{
			fleetAction.AGEcontrol.Tooltip = "General:FleetControlSentryAlready";
			fleetAction.ActionToggle.State = true;
		}

		fleetAction.Enable(true);
	}

	/// <summary>
	/// Battle actions are offered only when every selected fleet is locally owned.
	/// </summary>
	public void CanShowBattleActions()
	{
		if (false == this.CanUseSelectedFleets())
		{
			this.BattleActionsButton.Enable = false;

			return;
		}

		this.BattleActionsButton.Enable = true;
	}

	/// <summary>
	/// The hero card accepts interaction only when every selected fleet is locally owned.
	/// </summary>
	public void CanChangeHeroCard()
	{
        if (!this.CanUseSelectedFleets())
        {
            this.heroCard.Enable(false);
            return;
        }

        this.heroCard.Enable(true);
	}

	// Guard fleet action / local
	public void OnFleetGuardCB(GameObject obj)
	{
		// The callback's GameObject is a child of the button, so the FleetActionButton is taken
		// from its parent. The focus marker mirrors the new toggle state.
		FleetActionButton fleetAction = obj.transform.parent.GetComponent<FleetActionButton>();

		fleetAction.ToggleFocus.Visible = fleetAction.ActionToggle.State;

		if (null == Fleet.SelectedFleets)
		{
			return;
		}

		if ((0 == Fleet.SelectedFleets.Length) && (null == Fleet.SelectedFleets[0].Orbit))
		{
			return;
		}

		Empire empire = Fleet.SelectedFleets[0].Empire;
		bool isGuarding = Fleet.SelectedFleets[0].IsGuarding;

		for (int index = 1; index < Fleet.SelectedFleets.Length; index++)
		{
			if ((empire != Fleet.SelectedFleets[index].Empire) && (null != Fleet.SelectedFleets[index].Orbit))
			{
				return;
			}

			isGuarding |= Fleet.SelectedFleets[index].IsGuarding;
		}

		// One order covers the whole selection: if any selected fleet is guarding, all are told to
		// stop; otherwise all are told to start. Unlike CanFleetGuard, no military power check is
		// made here.
		if (true == isGuarding)
		{
			empire.DepartmentOfDefense.OrderStopGuard(Fleet.SelectedFleets);
		}
		else
		{
			empire.DepartmentOfDefense.OrderStartGuard(Fleet.SelectedFleets);
		}
	}

	// AutoExplore fleet action
	public void OnFleetAutoExploreCB(GameObject obj)
	{
		// Same start-or-stop rule for auto-exploration. Unlike CanFleetAutoExplore, any fleet of
		// another empire aborts here, whether it is in orbit or not.
		FleetActionButton fleetAction = obj.transform.parent.GetComponent<FleetActionButton>();

		fleetAction.ToggleFocus.Visible = fleetAction.ActionToggle.State;

		if (null == Fleet.SelectedFleets)
		{
			return;
		}

		if (0 == Fleet.SelectedFleets.Length)
		{
			return;
		}

		Empire empire = Fleet.SelectedFleets[0].Empire;
		bool isGuarding = Fleet.SelectedFleets[0].IsAutoExplore;

		for (int index = 1; index < Fleet.SelectedFleets.Length; index++)
		{
			if (empire != Fleet.SelectedFleets[index].Empire)
			{
				return;
			}

			isGuarding |= Fleet.SelectedFleets[index].IsAutoExplore;
		}

		if (true == isGuarding)
		{
			empire.DepartmentOfDefense.OrderStopAutoExplore(Fleet.SelectedFleets);
		}
		else
		{
			empire.DepartmentOfDefense.OrderStartAutoExplore(Fleet.SelectedFleets);
		}
	}

	/// <summary>
	/// Same start-or-stop rule for sentry; mixed selections never reach this because CanFleetSentry
	/// disables the button for them.
	/// </summary>
	public void OnFleetSentryCB(GameObject obj)
	{
		FleetActionButton fleetAction = obj.transform.parent.GetComponent<FleetActionButton>();

		fleetAction.ToggleFocus.Visible = fleetAction.ActionToggle.State;

		if (null == Fleet.SelectedFleets)
		{
			return;
		}

		if ((0 == Fleet.SelectedFleets.Length) && (null == Fleet.SelectedFleets[0].Orbit))
		{
			return;
		}

		Empire empire = Fleet.SelectedFleets[0].Empire;
		bool isSentry = Fleet.SelectedFleets[0].IsSentry;

		for (int index = 1; index < Fleet.SelectedFleets.Length; index++)
		{
			if ((empire != Fleet.SelectedFleets[index].Empire) && (null != Fleet.SelectedFleets[index].Orbit))
			{
				return;
			}

			isSentry |= Fleet.SelectedFleets[index].IsSentry;
		}

		if (true == isSentry)
		{
			empire.DepartmentOfDefense.OrderStopSentry(Fleet.SelectedFleets);
		}
		else
		{
			empire.DepartmentOfDefense.OrderStartSentry(Fleet.SelectedFleets);
		}
	}

	// Colonize action CB
	public void OnFleetColonizeCB(GameObject obj)
	{
		// The whole current selection is handed to the colonisation panel, which carries out the
		// request.
		Fleet[] activeFleets = Fleet.SelectedFleets;

        ColonizationPanel.Instance.ColonizationRequest(activeFleets);
    }

	// Attack action CB
	public void OnFleetAttackCB(GameObject obj)
	{
		// Relies on the defender list cached by the last CanFleetAttack. With exactly one
		// candidate the attack is confirmed at once; otherwise the player picks from the selection
		// panel.
		if (null != this.potentialDefenders)
		{
			if (this.potentialDefenders.Count == 1)
			{
				this.ConfirmAttack(this.potentialDefenders[0]);
			}
			else
			{
                AttackSelectionPanel.Instance.Show(new object[] { this.potentialDefenders });
			}
		}
	}

	/// <summary>
	/// Re-resolves the attacking fleet and its defenders at click time instead of trusting the
	/// state cached during the last button check. Each failed step logs and returns; on success it
	/// requests the encounter and refreshes the panel.
	/// </summary>
	public void ConfirmAttack(Empire defender)
	{
		// Used only in the assert below, which expects the session to be open.
		bool sessionIsOpened = true;

		if (null == Fleet.SelectedFleets)
		{
			return;
		}

		if (0 == Fleet.SelectedFleets.Length)
		{
			return;
		}
		
		Diagnostics.Assert(null != this.sessionManagementService);
		Diagnostics.Assert(null != this.sessionManagementService.Session);
		Diagnostics.Assert(sessionIsOpened == this.sessionManagementService.Session.Opened);
		Diagnostics.Assert(null != this.sessionManagementService.Session.LocalPlayer);
		Diagnostics.Assert(null != this.sessionManagementService.Session.LocalPlayer.Empire);
		
		DepartmentOfDefense department = this.sessionManagementService.Session.LocalPlayer.Empire.DepartmentOfDefense;
        Empire empire = this.sessionManagementService.Session.LocalPlayer.Empire;
        Fleet attacker = department.ResolveBestAttackerFleet(empire, Fleet.SelectedFleets);

		if (null == attacker)
		{
			Diagnostics.LogWarning("[GalaxyScreen] AttackRequest: no suitable attacker fleet was found in selection.");

			return;
		}

		if (null == attacker.Orbit)
		{
			Diagnostics.LogError("[GalaxyScreen] AttackRequest: cannot request an attack when the fleet has left the star system.", "(orbit is null)");
			return;
		}

		// Attack points are truncated, so any value below 1 stops the attack for this turn.
		int cost = (int)attacker.GetPropertyValue(SimulationObjectProperties.AttackPoint);

		if (0 >= cost)
		{
			Diagnostics.Log("[GalaxyScreen] AttackRequest: cannot launch another attack.", "(next turn perhaps)");

			return;
		}

		// The defender passed in may be replaced through ref, and the cached defender list is
		// overwritten.
		Fleet[] defenders = department.ResolveBestDefenderFleets(attacker, ref defender, out this.potentialDefenders);

		if (null == defender || null == defenders)
		{
			Diagnostics.LogWarning("[GalaxyScreen] AttackRequest: no suitable defender fleet was found in orbit.");

			return;
		}

		if (0 == defenders.Length)
		{
			Diagnostics.LogWarning("[GalaxyScreen] AttackRequest: no suitable defender fleet was found in orbit.");

			return;
		}

		// The refresh afterwards updates the buttons, for example to show the system as locked
		// once the encounter exists.
		department.RequestEncounter(attacker, defenders);
        Refresh();
    }

	// Move action CB
	public void OnFleetMoveCB(GameObject obj)
	{
		// Toggles the galaxy cursor between the move command and no command, then refreshes.
		GalaxyViewCursor galaxyViewCursor = GalaxyViewCursor.Instance;
		Diagnostics.Assert(null != galaxyViewCursor, "[GalaxyScreen] MoveRequest : Invalid null cursor.");

		if (galaxyViewCursor.Command != GalaxyViewCursor.Commands.Move)
		{
			galaxyViewCursor.Command = GalaxyViewCursor.Commands.Move;
		}
		else
		{
			galaxyViewCursor.Command = GalaxyViewCursor.Commands.None;
		}

		this.Refresh();
	}

	// Invade action CB
	public void OnFleetInvadeCB(GameObject obj)
	{
		// Uses the first selected fleet's orbit. Own or unowned systems return early, which also
		// skips the closing Refresh. With no invasion in progress it starts one if allowed; in any
		// other invasion state it orders a stop.
		FleetActionButton fleetAction = obj.transform.parent.GetComponent<FleetActionButton>();

		fleetAction.ToggleFocus.Visible = fleetAction.ActionToggle.State;

		Fleet[] activeFleets = Fleet.SelectedFleets;

		if (activeFleets.Length > 0)
		{
			// Retrieve the empire of the first
			Empire conquererEmpire = activeFleets[0].Empire;

			if (conquererEmpire == activeFleets[0].Orbit.Empire)
			{
				return;
			}

			if (activeFleets[0].Orbit.Empire == null)
			{
				return;
			}

			if (activeFleets[0].Orbit.CurrentInvasionState == StarSystem.InvasionState.NoInvasion)
			{
				if (conquererEmpire.DepartmentOfDefense.CanInvadeSystem(activeFleets[0].Orbit, out this.failure))
				{
					conquererEmpire.DepartmentOfDefense.OrderStartSystemInvasion(activeFleets[0].Orbit);
				}
			}
			else
			{
				conquererEmpire.DepartmentOfDefense.OrderStopSystemInvasion(activeFleets[0].Orbit);
			}
		}

		// refresh invade action & orbit, don't forget to re-enable the button (has just been disabled)
		this.Refresh();
	}

	/// <summary>
	/// Opens the hero chooser in fleet assignment mode for the first selected fleet, with this
	/// panel's GameObject as an argument and the bound empire as the show parameter.
	/// </summary>
	public void OnChangeHeroCB(GameObject obj)
	{
        this.HeroChoiceScreen.SetListMode(HeroListMode.FLEET_ASSIGNMENT, Fleet.SelectedFleets[0].Name, this.gameObject, Fleet.SelectedFleets[0]);
		this.HeroChoiceScreen.Show(new object[] { this.empire });
	}

	/// <summary>
	/// The battle action chooser gets the bound empire's dust balance, is set to consultation mode
	/// and is shown with the first selected fleet's deck and that fleet.
	/// </summary>
	public void OnBattleActionsCB(GameObject obj)
	{
		this.ActionChoicePanel.DustAmount = this.empire.DepartmentOfTheTreasury.BankAccount;
		this.ActionChoicePanel.SetupForConsultation();

		Fleet activeFleet = Fleet.SelectedFleets[0];
		BattleCard[] cards = BattleCard.Deck(activeFleet);

		this.ActionChoicePanel.Show(new object[] { cards, null, activeFleet });
	}

	/// <summary>
	/// Assigns the hero only when exactly one fleet is selected, using that fleet's empire; the
	/// chooser is hidden in every case.
	/// </summary>
	public void AcknowledgeFleetAssignment(object obj)
 	{
		Hero hero = (Hero)obj;

		if (1 == Fleet.SelectedFleets.Length)
		{
			Fleet.SelectedFleets[0].Empire.DepartmentOfEducation.OrderAssignHeroToFleet(hero, Fleet.SelectedFleets[0]);
		}

		this.HeroChoiceScreen.Hide(false);
	}

	/// <summary>
	/// Unassigns only when the hero has a fleet and that fleet has an empire; the chooser is hidden
	/// in every case.
	/// </summary>
	public void AcknowledgeUnassignment(Hero hero)
	{
		if (null != hero.Fleet)
		{
			if (null != hero.Fleet.Empire)
			{
				hero.Fleet.Empire.DepartmentOfEducation.OrderUnassignHeroToFleet(hero);
			}
		}

		this.HeroChoiceScreen.Hide(false);
	}

	/// <summary>
	/// Heal and clone orders go through the bound empire, so the panel must still be bound.
	/// </summary>
	public void AcknowledgeHeal(object obj)
	{
		Hero hero = (Hero)obj;

		this.empire.DepartmentOfEducation.OrderHeroHeal(hero);
	}

	public void AcknowledgeCloning(object obj)
	{
		Hero hero = (Hero)obj;

		this.empire.DepartmentOfEducation.OrderHeroClone(hero);
	}
	#endregion

	#region Process Input
	/// <summary>
	/// Runs each frame only while the panel is visible and its fleet list allows modifying fleets.
	/// A press on a ship item arms a drag, the first mouse movement starts it and picks the source,
	/// and the release drops on a fleet line or cancels.
	/// </summary>
	protected void Update()
	{
		if ((true == this.GetComponent<AGEcontrol>().Visible) && (null != this.fleetListPanel) && (true == this.fleetListPanel.CanModifyFleet))
		{
			// A new press is ignored while a drag is already in progress.
			if (true == Input.GetMouseButtonDown(0) && false == this.shipDragPanel.DragInProgress)
			{
				if (null != AGEcontrol.ActiveControl)
				{
					ShipItem shipItem = null;

					// The ship item is looked for on the parent control of the active control.
					if (null != AGEcontrol.ActiveControl.GetParentControl()) {
						shipItem = AGEcontrol.ActiveControl.GetParentControl().GetComponent<ShipItem>();
					}

					if (null != shipItem && null != shipItem.ShipToggle)
					{
						// A ship already toggled on is not recorded; an unselected ship is
						// remembered so StartDrag receives it.
						if (true == shipItem.ShipToggle.State)
						{
							this.draggedShipUnselected = null;
						}
						else
						{
							this.draggedShipUnselected = shipItem;
						}

						// The drag is armed but not moved, so a plain click without movement never
						// starts a drag.
						this.shipDragPanel.DragInProgress = true;
						this.shipDragPanel.DragMoved = false;
					}
				}
			}
			else if (true == Input.GetMouseButtonUp(0) && true == this.shipDragPanel.DragInProgress)
			{
				this.shipDragPanel.DragInProgress = false;

				// end of drag
				if (null != AGEcontrol.ActiveControl)
				{
					// A drop counts only on an enabled fleet line. The source line is disabled
					// while dragging, so dropping back onto it falls through to the cancel below.
					FleetLine fleetLine = AGEcontrol.ActiveControl.transform.parent.GetComponent<FleetLine>();

					if (null != fleetLine && fleetLine.AGEcontrol.Enable)
					{
						if (true == this.fleetListPanel.HasHangar)
						{
							if (0 == fleetLine.Index)
							{	// case where drop on hangar
								this.shipDragPanel.ValidateDrag(this.starSystem);
							}
							else
							{	// case where drop on a created fleet
								this.shipDragPanel.ValidateDrag(this.fleetListPanel.Fleets[fleetLine.Index - 1]);
							}
						}
						else
						{
							this.shipDragPanel.ValidateDrag(this.fleetListPanel.Fleets[fleetLine.Index]);
						}

						// A valid drop returns here, so the cancel steps below are skipped.
						return;
					}
				}

				// failed so cancel, reset
				this.shipDragPanel.CancelDrag();

				// The source line was disabled only if the drag actually moved, so it is
				// re-enabled only in that case.
				if (true == this.shipDragPanel.DragMoved)
				{
					this.fleetListPanel.GetLineFromIndex(this.sourceFleetIndex).Enable();
				}
			}
			else if (true == this.shipDragPanel.DragInProgress)
			{
				if (false == this.shipDragPanel.DragMoved)
				{
					// Any change from last frame's position counts as movement and makes the armed
					// drag real.
					if (this.previousMousePosition.x != Input.mousePosition.x || this.previousMousePosition.y != Input.mousePosition.y)
					{
						this.shipDragPanel.DragMoved = true;

						if (true == this.fleetListPanel.HasHangar && 0 == Fleet.SelectedFleets.Length)
						{
							this.shipDragPanel.StartDrag(this.starSystem, this.shipListPanel, this.draggedShipUnselected);

							this.sourceFleetIndex = 0;
						}
						else if (1 == Fleet.SelectedFleets.Length)
						{
							Fleet fleet = Fleet.SelectedFleets[0];
							this.shipDragPanel.StartDrag(fleet, this.shipListPanel, this.draggedShipUnselected);

							this.sourceFleetIndex = this.fleetListPanel.GetLineIndexFromFleet(fleet);
						}
						else
						{
							this.sourceFleetIndex = -1;
						}

						// Only an in-range index disables a line, so the -1 case touches nothing.
						if (this.sourceFleetIndex >= 0 && this.sourceFleetIndex < this.fleetListPanel.Fleets.Count)
						{
							this.fleetListPanel.GetLineFromIndex(this.sourceFleetIndex).Disable();
						}
					}
				}

				if (true == this.shipDragPanel.DragMoved)
				{
					// The visual sits 5 pixels right of the cursor. Unity's mouse y counts up from
					// the bottom of the screen, so it is flipped to count from the top: on a
					// 1080-pixel-high screen, mouse y 200 becomes 880.
					this.shipDragPanel.AGEcontrol.Position.x = Input.mousePosition.x + 5;
					this.shipDragPanel.AGEcontrol.Position.y = Screen.height - Input.mousePosition.y;
				}
			}

			// Stored on every frame while the panel is active, so the movement check always
			// compares consecutive frames.
			this.previousMousePosition = Input.mousePosition;
		}
	}
	#endregion

	#region Callbacks

	/// <summary>
	/// Vanilla mode does nothing at turn start; its buttons are re-evaluated through Refresh and
	/// the invasion events.
	/// </summary>
	void Game_TurnBegin_Vanilla()
	{
	}
	/// <summary>
	/// Only flags the fleet list as dirty; nothing is recomputed here.
	/// </summary>
	void StarSystem_OrbitingFleetsCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs e)
	{
		this.fleetListPanel.Dirty = true;
	}
	#endregion

	#region Internals
	/// <summary>
	/// Creates one action button under FleetActionTable, named after the current child count (the
	/// first is FleetAction0). Its content is set before its control is initialised.
	/// </summary>
	void RegisterFleetAction(string actionName, bool isToggle)
	{
		Transform fleetActionGameObject = Instantiate(this.FleetActionPrefab) as Transform;
		fleetActionGameObject.parent = this.FleetActionTable.transform;
		fleetActionGameObject.name = "FleetAction" + this.FleetActionTable.GetChildrenControls().Count.ToString();
		FleetActionButton fleetAction = fleetActionGameObject.GetComponent<FleetActionButton>();
		fleetAction.SetContent(actionName, isToggle, this.gameObject);
		fleetAction.AGEcontrol.Init();
	}

	/// <summary>
	/// Shared tail of both Bind overloads; it needs the empire to be set already.
	/// </summary>
	void Bind()
	{
		this.fleetListPanel.Refreshed += this.FleetListPanel_Refreshed;
		this.shipListPanel.Refreshed += this.ShipListPanel_Refreshed;

		this.empire.DepartmentOfDefense.FleetsByStarSystemCollectionChanged += this.DepartmentOfDefense_FleetsByStarSystemCollectionChanged;
		this.empire.DepartmentOfDefense.FleetsCollectionChanged += this.DepartmentOfDefense_FleetsCollectionChanged;
		this.empire.DepartmentOfDefense.HangarCollectionChanged += this.DepartmentOfDefense_HangarCollectionChanged;
		this.empire.DepartmentOfEducation.MyHeroesCollectionChanged += this.DepartmentOfEducation_HeroesCollectionChanged;

		this.empire.Galaxy.InvasionStarted += this.Galaxy_InvasionStarted;
		this.empire.Galaxy.InvasionEnded += this.Galaxy_InvasionEnded;
		this.empire.Galaxy.InvasionAborted += this.Galaxy_InvasionAborted;
		this.empire.Galaxy.GuardRefreshed += this.Galaxy_GuardRefreshed;
		this.empire.Galaxy.BattleReportReceived += this.Galaxy_BattleReportReceived;
		this.empire.Galaxy.EncounterRegistered += this.Galaxy_EncounterRegistred;

		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameService);
		gameService.TurnBegun += this.Game_TurnBegun;
	}

	/// <summary>
	/// The service argument is not needed; the call is routed to the variant chosen in Awake.
	/// </summary>
	void Game_TurnBegun(IGameService gameService)
	{
        this.game_TurnBegunImpl();
	}

	/// <summary>
	/// Vanilla refresh: re-evaluates each registered button through its "Can" method.
	/// </summary>
	void RefreshFleetActions_Vanilla()
	{
		// Update allowed fleet actions
		for (int index = 0; index < this.FleetActionTable.GetChildrenControls().Count; index++)
		{
			FleetActionButton fleetAction = this.FleetActionTable.GetChildrenControls()[index].GetComponent<FleetActionButton>();
			this.gameObject.SendMessage("Can" + fleetAction.ActionName, fleetAction.gameObject, SendMessageOptions.DontRequireReceiver);
		}
	}

	void RefreshFleetActions()
	{
        this.refreshFleetActionsImpl();
	}

	/// <summary>
	/// Four steps in order: follow the clicked fleet's orbit, set the title, rebind the ship list
	/// and admiral panel from the selection, then re-evaluate the actions and hero controls.
	/// Example: when the clicked fleet leaves system A, the orbit subscription is removed, the
	/// system becomes null and the title switches to the moving-fleet text.
	/// </summary>
	void Refresh()
	{
		// The orbit subscription is moved from the old system to the new one so orbit changes keep
		// reaching the panel.
		if ((null != this.clickedFleet) && (this.starSystem != this.clickedFleet.Orbit))
		{
			if (null != this.starSystem)
			{
				this.starSystem.OrbitingFleetsCollectionChanged -= this.StarSystem_OrbitingFleetsCollectionChanged;
			}

			this.starSystem = this.clickedFleet.Orbit;

			if (null != this.starSystem)
			{
				this.starSystem.OrbitingFleetsCollectionChanged += this.StarSystem_OrbitingFleetsCollectionChanged;
			}
		}

		if (null != this.starSystem)
		{
			// The localised title is written straight into the Text field, then its "$System"
			// placeholder is replaced.
			AGEcontrol.Localiser.LocalizeString("%FleetOrbitTitle", out this.FleetTitle.Text);
			this.FleetTitle.Text = this.FleetTitle.Text.Replace("$System", this.starSystem.LocalizedName);
		}
		else
		{
			// The system can only become null through the clicked fleet's orbit, so a fleet is
			// available to name here.
			AGEcontrol.Localiser.LocalizeString("%FleetMovingTitle", out this.FleetTitle.Text);
			this.FleetTitle.Text = this.FleetTitle.Text.Replace("$Fleet", this.clickedFleet.Name);
		}

		Fleet[] activeFleets = Fleet.SelectedFleets;

		// Ships and the hero are shown only for a single selected fleet that the local player's
		// empire can detect.
		if ((1 == activeFleets.Length) && true == activeFleets[0].CanDetectFleet(this.sessionManagementService.Session.LocalPlayer.Empire))
		{
			this.ShipGroup.Visible = true;

			Fleet activeFleet = activeFleets[0];

			this.shipListPanel.Bind(activeFleet, this.fleetListPanel.CanModifyFleet);

			if (false == this.shipListPanel.AGEcontrol.Visible)
			{
				this.shipListPanel.Show();
			}

			this.AdmiralPanel.Visible = true;

			this.heroCard.SetContent(activeFleets[0].Hero, HeroCardMode.OVERVIEW, HeroAssignmentType.FLEET);
		}
		else if ((0 == activeFleets.Length) && true == this.fleetListPanel.HasHangar)
		{	// case if a fleet is selected but will be discarded when unique selected ship will be dragged
			// The hangar's ships are listed, but no hero, since a hangar has none.
			this.ShipGroup.Visible = true;
			this.AdmiralPanel.Visible = false;

			StarSystem starSystem = this.starSystem;
			// Falls back to the clicked fleet's orbit when no system is bound.
			if (null == starSystem) { starSystem = this.clickedFleet.Orbit; }
			
			this.shipListPanel.Bind(starSystem, this.fleetListPanel.CanModifyFleet);

			if (false == this.shipListPanel.AGEcontrol.Visible)
			{
				this.shipListPanel.Show();
			}
		}
		else
		{
			// Multiple selected fleets, or nothing selected without a hangar, hide the ship and
			// admiral areas.
			this.shipListPanel.Unbind();
			this.shipListPanel.Hide();
			this.ShipGroup.Visible = false;
			this.AdmiralPanel.Visible = false;
		}

		// Action buttons are re-evaluated last, after the ship list and hero card reflect the
		// current selection; the expansion hero check runs after the generic hero card check.
		this.RefreshFleetActions();
		this.CanShowBattleActions();
		this.CanChangeHeroCard();
        this.canChangeHeroImpl();
	}

    /// <summary>
    /// Every fleet list refresh rebuilds the rest of the panel.
    /// </summary>
    void FleetListPanel_Refreshed(object sender, EventArgs args)
	{
		this.Refresh();
	}

    /// <summary>
    /// Each element is a system-to-fleet pair. In fleet mode, a change touching the clicked fleet
    /// or the bound system marks the list dirty. In system mode, a fleet leaving the bound system
    /// is unselected; if nothing stays selected, the first remaining fleet is selected, or the
    /// panel stays open for a non-empty hangar, or it hides.
    /// </summary>
    void DepartmentOfDefense_FleetsByStarSystemCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs args)
    {
        if (args.Element is KeyValuePair<StarSystem, Fleet>)
        {
            KeyValuePair<StarSystem, Fleet> pair = (KeyValuePair<StarSystem, Fleet>)args.Element;

            if (null != this.clickedFleet)
            {
                if (this.clickedFleet == pair.Value || this.starSystem == pair.Key)
                {
                    this.fleetListPanel.Dirty = true;
                }
            }
            else if ((null != this.starSystem) && (this.starSystem == pair.Key))
            {
                if (System.ComponentModel.CollectionChangeAction.Remove == args.Action)
                {
                    // A null empire means the panel was already unbound, so nothing more is done.
                    if (null == this.empire)
                    {
                        return;
                    }

                    Fleet.UnselectFleet(pair.Value);

                    if ((null == Fleet.SelectedFleets) || (0 == Fleet.SelectedFleets.Length))
                    {
                        Fleet[] fleets = this.empire.DepartmentOfDefense.GetFleetByStarSystem(this.starSystem);

                        if (null != fleets && fleets.Length > 0)
                        {
                            // select fleet
                            Fleet.SelectFleet(fleets[0]);
                            this.fleetListPanel.Dirty = true;
                            return;
                        }

                        if (this.fleetListPanel.HasHangar)
                        {
                            Ship[] ships = this.empire.DepartmentOfDefense.GetHangarByStarSystem(this.starSystem);

                            if (null != ships && ships.Length > 0)
                            {
                                this.fleetListPanel.Dirty = true;

                                return;
                            }
                        }

                        // No fleet and no hangar ship remains at the system, so there is nothing
                        // left to show.
                        this.Hide();
                    }
                }
                else
                {
                    // Additions and other changes to the bound system only need the list rebuilt.
                    this.fleetListPanel.Dirty = true;
                }
            }
        }
    }

	/// <summary>
	/// Removing the clicked fleet closes the panel, since there is nothing left to follow; any
	/// other change only marks the list dirty.
	/// </summary>
	void DepartmentOfDefense_FleetsCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs args)
	{
		// check if a fleet created was ghostDeleted
		if ((System.ComponentModel.CollectionChangeAction.Remove == args.Action))
		{
			// An element that is not a Fleet becomes null and never matches the clicked fleet.
			Fleet fleet = args.Element as Fleet;

			if (null != this.clickedFleet && fleet == this.clickedFleet)
			{
				this.Hide();

				return;
			}
		}

        this.fleetListPanel.Dirty = true;
	}

	/// <summary>
	/// Hangar ships appear as a fleet list line, so any hangar change marks the list dirty.
	/// </summary>
	void DepartmentOfDefense_HangarCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs args)
	{
        this.fleetListPanel.Dirty = true;
	}

	void ShipListPanel_Refreshed(object sender, EventArgs args)
	{
		// Nothing to do
	}

	/// <summary>
	/// Hero changes affect the list and the open hero chooser, so both are updated.
	/// </summary>
	void DepartmentOfEducation_HeroesCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs args)
	{
		this.fleetListPanel.Dirty = true;

		this.HeroChoiceScreen.Refresh();
	}

	/// <summary>
	/// These invasion handlers do not check which system changed; any invasion start, end or abort
	/// re-evaluates the buttons.
	/// </summary>
	void Galaxy_InvasionStarted(Empire currentOwner, Empire invader, StarSystem starSystem)
	{
		this.RefreshFleetActions();
	}

	void Galaxy_InvasionEnded(Empire currentOwner, Empire invader, StarSystem starSystem)
	{
		this.RefreshFleetActions();
	}

	void Galaxy_InvasionAborted(Empire currentOwner, StarSystem starSystem)
	{
		this.RefreshFleetActions();
	}

	/// <summary>
	/// Marks the list dirty when the guarded system is either the clicked fleet's orbit or the
	/// bound system.
	/// </summary>
	void Galaxy_GuardRefreshed(StarSystem starSystem, Empire invader)
	{
		if ((null != this.clickedFleet) && (this.clickedFleet.Orbit == starSystem))
		{
			this.fleetListPanel.Dirty = true;
		}
		else if (starSystem == this.starSystem)
		{
			this.fleetListPanel.Dirty = true;
		}
	}

	/// <summary>
	/// Reports without an encounter are ignored; otherwise only a battle at the bound system marks
	/// the list dirty.
	/// </summary>
	void Galaxy_BattleReportReceived(object sender, BattleReport report)
	{
		if (null == report.Encounter)
		{
			return;
		}

		if (report.Encounter.Orbit == this.starSystem)
		{
			this.fleetListPanel.Dirty = true;
		}
	}

	/// <summary>
	/// Only an encounter at the bound system marks the list dirty.
	/// </summary>
	void Galaxy_EncounterRegistred(Empire attacker, Empire defender, StarSystem orbit)
	{
		if (orbit == this.starSystem)
		{
			this.fleetListPanel.Dirty = true;
		}
	}

    /// <summary>
    /// Vanilla mode adds nothing to the generic hero card check.
    /// </summary>
    void CanChangeHero_Vanilla()
    {
    }
    #endregion

    #region xp strategy

    /// <summary>
    /// All four delegates take no arguments, so the vanilla and expansion methods are
    /// interchangeable behind them.
    /// </summary>
    delegate void CanChangeHeroHandler();
    delegate void Game_TurnBegunHandler();
    delegate void LoadGameHandler();
    delegate void RefreshFleetActionsHandler();
    #endregion
}
