/*
 * Drives the in-battle HUD for a two-sided encounter. Show finds the BattleView and works out
 * which side is local (PlayerFleet, with EnemyFleet as the other side). Initialize then builds the
 * fleet bars, action cards and timeline panels, and Show subscribes to the view's phase events.
 * Those events arrive as BeginPhase, BattleCardsPlayed, LockPhase/EndPhase and finally
 * BattleReported, and each one updates the panels. The player picks a card through OnActionOpenCB
 * then OnActionChoiceCB, which adjusts a local dust budget and mails the choice to the opponent.
 * Load must run before Show, because Initialize uses the fleet bars and detail panels that Load
 * creates; Update then refreshes progress, strengths, fades and camera keys every frame.
 */
using UnityEngine;

public class BattleScreen : _Screen
{
    public BattleScreen() : base()
    { }
    //Constants
    protected const int CombatActionPhases = 3;
    /// <summary>
    /// UI slot indices into fleetInfos and actionCards. They are separate from
    /// PlayerFleet/EnemyFleet, which are encounter-side indices into BattleFleets and Interactions.
    /// </summary>
    public const int PlayerInfo = 0;
    public const int EnemyInfo = 1;
    public Transform
        ActionCardPrefab;
    //< The prefab used to display action cards in game

    //Fields
    public ActionChoicePanel
        ActionChoicePanel;
    //< The panel used to display the deck of cards to the player
    public Transform
        CombatFleetInfoPrefab;
    //< The prefab used to display informations about the fleet of one nation
    public Transform
        PhasePanelPrefab;
    //< The prefab used to display the time line
    public AGEcontrol
        BattleTitle;
    //< This control is used to display a message like "Battle starting"
    public AGEcontrol
        PhaseInfoPanel;
    //< This control is used to display additionnal informations concerning the current phase
    public AGEcontrol
        PhaseTitlePanel;
    public AGEcontrol
        TimelineGroup;
    //< This group contains all control belonging to the current phase

    public AGEcontrolSector
        BattleProgress;
    //< This circular progress bar displays time elapsed during the simulation
    public AGEcontrolLabel
        CurrentPhaseTitle;
    //< This control is used to display a message like "Player attack XYZ"
    public AGEcontrolLabel
        CurrentPhaseProgress;
    //< This control is used to display the progress of the current phase

    CombatFleetDetailsPanel
        ennemyFleetsPanel;
    CombatFleetDetailsPanel
        playerFleetsPanel;
    public AGEcontrol
        FreeCamBg;
    public AGEcontrolToggle
        FreeCamToggle;
    public AGEcontrolToggle
        FollowCamToggle;
    /// <summary>
    /// Kept mutually exclusive with freeCamEnabled by the two camera callbacks, which switch the
    /// other mode off before toggling their own.
    /// </summary>
    protected bool
        followCamEnabled;
    PhasePanel[]
        phasePanels;
    AGEcontrol[]
        actionCards;
    protected CombatFleetInfo[]
        fleetInfos;

    /// <summary>
    /// Set to true by Initialize and cleared by the first OnBeginPhase, so the intro title
    /// animation and the battle music start only once per Initialize.
    /// </summary>
    bool
        firstPhase;
    /// <summary>
    /// Local copy of the local player's treasury balance, taken in Initialize. It is credited and
    /// debited as cards are swapped and handed to the choice panel, but never written back to the
    /// treasury here.
    /// </summary>
    float
        availableDust;
    bool
        freeCamEnabled;

    /// <summary>
    /// Non-null only between OnBeginPhase and OnEndPhase; Update checks it to decide whether to
    /// refresh the progress ring and percentage.
    /// </summary>
    public BattlePhase
        BattlePhase
    {
        get;
        private set;
    }
    ///< The current battle phase
    public BattleView
        BattleView
    {
        get;
        private set;
    }
    ///< The current battle view
    public int
        EnemyFleet
    {
        get;
        set;
    }
    ///< The last established enemy encounter
    public int
        PlayerFleet
    {
        get;
        set;
    }
    ///< The last established player encounter
    public bool ActionChoiceActive
    {
        // The choice panel counts as active exactly while its control is visible; OnLockPhase uses
        // this to close it.
        get
        {
            return ActionChoicePanel.AGEcontrol.Visible;
        }
    }
    /// <summary>
    /// Sets up the screen for one battle view: resolves the view, picks the sides, rebuilds all
    /// panels, hooks the phase events and restores earlier card choices. Load must already have
    /// run.
    /// </summary>
    public override void Show(params object[] parameters)
    {
        Diagnostics.Log("BattleScreen Show");
        base.Show(parameters);

        // Configure the banner
        ControlBanner.Instance.Configure(false, true, string.Empty, null);

        // retrieve on which battle view the screen should work on
        if (parameters != null)
        {
            // The first BattleView found among the parameters wins; only when none is passed does
            // the code fall back on the view service's current view.
            foreach (object param in parameters)
            {
                if (param is BattleView)               
                {
                    BattleView = (BattleView)param;
                    break;
                }
            }
        }
        if (null == BattleView)
        {
            IViewService viewService = _Services.GetService<IViewService>();
            if (viewService != null)
            {
                BattleView = viewService.CurrentView as BattleView;
            }
        }

        Diagnostics.Assert(null != BattleView);
        Diagnostics.Assert(null != BattleView.BattleManager);
        Diagnostics.Assert(null != BattleView.BattleManager.BattleEncounter);

        Encounter encounter = BattleView.BattleManager.BattleEncounter.Encounter;
        if (encounter != null)
        {
            Diagnostics.Assert(!encounter.Broken);
            PlayerFleet = encounter.WhoAmI;
            // XOR with 1 flips the side index, so WhoAmI 0 gives enemy 1 and WhoAmI 1 gives enemy
            // 0. This relies on exactly two sides.
            EnemyFleet = PlayerFleet ^ 1;
        }
        else
        {
            // Without an encounter the local player defaults to side 0 and the enemy to side 1.
            PlayerFleet = 0;
            EnemyFleet = 1;
        }

        // Clears any phase left over so Update does not draw progress until the next OnBeginPhase.
        BattlePhase = null;
        ActionChoicePanel.Hide(false);
        Initialize();
        // Update only starts running once enabled (Awake disables it). Enabling after Initialize
        // guarantees Update never sees missing panels or a null BattleView.
        enabled = true;
        // Hide removes exactly these handlers, so every Show must be paired with a Hide or the
        // handlers would run twice.
        BattleView.BeginPhase += OnBeginPhase;
        BattleView.EndPhase += OnEndPhase;
        BattleView.LockPhase += OnLockPhase;
        BattleView.BattleCardsPlayed += OnBattleCardsPlayed;
        BattleView.BattleManager.BattleReported += OnBattleReport;

        // The free-camera background is shown only when the application version label is neither
        // of the two listed labels.
        FreeCamBg.Visible = (Application.Version.Label != "BETA") && (Application.Version.Label != "ALPHA");
        // camera mode effect
        if ( FreeCamBg.Visible )
        {
            FreeCamBg.Enable = true;
            // Resetting the alpha modifier restarts its fade each time the screen is shown.
            FreeCamBg.GetComponent<AGEmodifierAlpha>().Reset();
        }

        for (int i = 0; i < BattleView.BattleManager.BattleSequence.BattlePhases.Length; ++i)
        {
            // Any card already chosen for a phase is pushed into the left bar, slot 0. The loop
            // index i doubles as the phase number.
            BattlePhase.Interaction interaction = BattleView.BattleManager.BattleSequence.BattlePhases[i].Interactions[PlayerFleet];
            if (null != interaction.BattleCard)
            {
                fleetInfos[0].ChangeAction(i, interaction.BattleCard);
            }
        }
        ///< Assign previous choosed actions to UI
    }
    /// <summary>
    /// Tears down what Show and Initialize built. Handlers are removed before BattleView is
    /// cleared, since afterwards the view can no longer be reached to unsubscribe.
    /// </summary>
    public override void Hide(bool instant)
    {
        base.Hide(instant);
        if (BattleView != null)
        {
            BattleView.BeginPhase -= OnBeginPhase;
            BattleView.EndPhase -= OnEndPhase;
            BattleView.LockPhase -= OnLockPhase;
            BattleView.BattleCardsPlayed -= OnBattleCardsPlayed;
            BattleView.BattleManager.BattleReported -= OnBattleReport;
        }
        BattleView = null;
        BattlePhase = null;
        // The null checks let Hide run safely even when Initialize never created the cards or
        // panels.
        if (actionCards != null)
        {
            foreach (AGEcontrol actionCard in actionCards)
            {
                Destroy(actionCard.gameObject);
            }
            actionCards = null;
            //< Destroy all card panels
        }
        if (phasePanels != null)
        {
            foreach (PhasePanel panel in phasePanels)
            {
                Destroy(panel.gameObject);
            }
            phasePanels = null;
            //< Destroy all phase panels
            actionCards = null;
        }
        // Stops Update, whose assertion requires a non-null BattleView, which is now cleared.
        enabled = false;
		BattlePhase = null;
    }
    /// <summary>
    /// Creates the two fleet bars once per screen load: even index anchored left, odd index
    /// anchored right, so slot 0 sits on the left and slot 1 on the right.
    /// </summary>
    public override void Load()
    {
        base.Load();
        //
        // Create the fleet info panels
        //
        fleetInfos = new CombatFleetInfo[2];

        for (int i = 0; i < fleetInfos.Length; ++i)
        {
            Transform combatFleetInfo = Instantiate(CombatFleetInfoPrefab) as Transform;
            combatFleetInfo.name = "CombatFleetInfo" + i;
            combatFleetInfo.parent = transform;
            fleetInfos[i] = combatFleetInfo.GetComponent<CombatFleetInfo>();
            if (i % 2 == 0)
            {
                combatFleetInfo.GetComponent<AGEformAnchor>().AttachLeft = true;
                combatFleetInfo.GetComponent<AGEformAnchor>().AttachRight = false;
            }
            else
            {
                combatFleetInfo.GetComponent<AGEformAnchor>().AttachLeft = false;
                combatFleetInfo.GetComponent<AGEformAnchor>().AttachRight = true;
            }
        }
        //
        // load the action choice panel
        //
        ActionChoicePanel.Load();
        //
        // Configure the player's and enemy's fleets list panels
        //
        ennemyFleetsPanel = fleetInfos[1].FleetDetailsLeft.GetComponent<CombatFleetDetailsPanel>();
        // The enemy list comes from the right-hand bar's left detail area, and the player list
        // from the left-hand bar's right detail area, so both lists face the centre.
        ennemyFleetsPanel.Load();
        ennemyFleetsPanel.SetCollapsing(true);
        // Collapsing is configured before OnOpenCB so the panel opens with that mode already set.
        ennemyFleetsPanel.OnOpenCB();

        playerFleetsPanel = fleetInfos[0].FleetDetailsRight.GetComponent<CombatFleetDetailsPanel>();
        playerFleetsPanel.Load();
        playerFleetsPanel.SetCollapsing(true);
        playerFleetsPanel.OnOpenCB();
    }
    public override void LoadGame()
    {
        base.LoadGame();
        // Fleet infos bars update
        for (int i = 0; i < fleetInfos.Length; ++i)
        {
            // Each bar is told to prepare CombatActionPhases action slots.
            fleetInfos[i].LoadGame(CombatActionPhases);
        }
    }
    public override void UnloadGame()
    {
        // Fleet infos bars update
        for (int i = 0; i < fleetInfos.Length; ++i)
        {
            // Fleet bars are unloaded before the base class, the reverse of LoadGame's order.
            fleetInfos[i].UnloadGame();
        }
        base.UnloadGame();
    }
    /// <summary>
    /// Opens the card picker for the phase stored in the clicked button's OnActivateData. For
    /// example, "2" opens phase 2; if parsing fails TryParse leaves 0, so phase 0 opens. The picker
    /// receives the current dust budget and the local side's deck for that phase.
    /// </summary>
    public void OnActionOpenCB(GameObject ob)
    {
        //  sets up choice panel for current phase and shows it
        AGEcontrolButton actionButton = ob.GetComponent<AGEcontrolButton>();
        Rect actionGlobalPos = new Rect();
        actionButton.ComputeGlobalPosition(out actionGlobalPos);
        // Get Phase index
        int phaseIndex = 0;
        int.TryParse(actionButton.OnActivateData, out phaseIndex);
        // Get player's fleet
        BattleFleet fleet = BattleView.BattleFleets[PlayerFleet];
        // Initialize choice panel
        ActionChoicePanel.DustAmount = availableDust;
        ActionChoicePanel.SetupForActionChoice(phaseIndex);
        ActionChoicePanel.Show(BattleView.BattleManager.BattleSequence.BattlePhases[phaseIndex].Interactions[PlayerFleet].Deck, gameObject, fleet.BattleSimulationFleet.Fleet);
        AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialActionChoicePanel);
    }
    /// <summary>
    /// Applies a card choice from the picker. The old card's cost is refunded, the new card is
    /// looked up by name in the phase deck and its cost debited, then the choice is mailed to the
    /// opponent. Example: dust 10, old card cost 3, new card cost 5 gives 13, then 8.
    /// </summary>
    public void OnActionChoiceCB(GameObject obj)
    {
        // send card select to server
        BattlePhase.Interaction interaction
            = BattleView.BattleManager.BattleSequence.BattlePhases[ActionChoicePanel.PhaseNumber].Interactions[PlayerFleet];
        Empire empire = BattleView.BattleFleets[PlayerFleet].BattleSimulationFleet.Fleet.Empire;
        Hero hero = BattleView.BattleFleets[PlayerFleet].BattleSimulationFleet.Fleet.Hero;
        //
        // recover previous action dust
        //
        if (null != interaction.BattleCard)
        {
            // Costs depend on the local fleet's empire and hero, so the refund uses the same pair
            // as the original debit.
            availableDust += interaction.BattleCard.GetCost(empire, hero);
            interaction.BattleCard = null;
        }
        //
        // use new action
        //
        foreach (BattleCard card in interaction.Deck)
        {
            // Matching is by card name against the button's OnActivateData. If no card matches,
            // BattleCard stays null: the choice is cleared, the dust stays refunded and an empty
            // card name is mailed.
            if (card.Name == (StaticString)obj.GetComponent<AGEcontrolButton>().OnActivateData)
            {
                interaction.BattleCard = card;
                availableDust -= interaction.BattleCard.GetCost(empire, hero);
                break;
            }
        }
        //
        // Assign changes to battle panel
        //
        if (null != interaction.BattleCard)
        {
            fleetInfos[PlayerInfo].ChangeAction(ActionChoicePanel.PhaseNumber, interaction.BattleCard);
        }
        // The picker is closed before the mail is sent and before the early return below, so the
        // local change applies even when there is no encounter to notify.
        ActionChoicePanel.Hide(false);
        // Intercept orbital battle update calls with a mail for the server
        ISessionManagementService SessionManagementService = _Services.GetService<ISessionManagementService>();
        Diagnostics.Assert(null != SessionManagementService);
        Diagnostics.Assert(SessionManagementService.Ready);
        string cardName = string.Empty;
        if (interaction.BattleCard != null)
        {
            cardName = (string)interaction.BattleCard.Name;
        }
        Encounter encounter = BattleView.BattleManager.BattleEncounter.Encounter;
        if (encounter == null)
        {
            // Without an encounter there is no opponent to notify; the choice stays local only.
            return;
        }
        int EnemyPlayer = encounter.WhoAmI ^ 1;
        int PlayerEmpire = encounter.Actors[encounter.WhoAmI].Empire.Index;
        int EnemyEmpire = encounter.Actors[EnemyPlayer].Empire.Index;
        Diagnostics.Assert(null != encounter.Actors[EnemyPlayer].Empire.Player.PlayerController);
        Diagnostics.Assert(PlayerEmpire != EnemyEmpire);
        // Mail payload is "encounterId;phase;cardName;side", for example "7;1;;0" when the choice
        // for phase 1 was cleared by side 0.
        string mailData = string.Format("{0};{1};{2};{3}", encounter.ID, ActionChoicePanel.PhaseNumber, cardName, encounter.WhoAmI);
        encounter.Actors[encounter.WhoAmI].Empire.Player.PlayerController.Mailbox.Send(new Mail(PlayerEmpire, EnemyEmpire, "Encounter.ActionChoice", mailData));
    }
    /// <summary>
    /// Toggles free camera. Follow camera is switched off first so at most one mode is active, then
    /// both toggles are resynced to the flags.
    /// </summary>
    public void OnFreeCamCB(GameObject obj)
    {
        freeCamEnabled = !freeCamEnabled;
        if (followCamEnabled)
        {
            followCamEnabled = false;
            BattleView.StartFollowCamMode(followCamEnabled);
        }
        BattleView.StartFreeCamMode(freeCamEnabled);
        FollowCamToggle.State = followCamEnabled;
        FreeCamToggle.State = freeCamEnabled;
    }
    /// <summary>
    /// Mirror of OnFreeCamCB: free camera is forced off before follow camera is toggled.
    /// </summary>
    public void OnFollowCamCB(GameObject obj)
    {
        followCamEnabled = !followCamEnabled;
        if (freeCamEnabled)
        {
            freeCamEnabled = false;
            BattleView.StartFreeCamMode(freeCamEnabled);
        }
        BattleView.StartFollowCamMode(followCamEnabled);
        FollowCamToggle.State = followCamEnabled;
        FreeCamToggle.State = freeCamEnabled;
    }
    /// <summary>
    /// Fills the two fleet bars: the local side in slot 0, flagged interactive, and the enemy in
    /// slot 1, flagged not. Both get the phase list and the "OnActionOpenCB" callback on this
    /// object. Starting strength is the living ship count and the fleet's MaxHealth.
    /// </summary>
    protected virtual void InitializeBattleview()
    {
        Hero hero = BattleView.BattleFleets[PlayerFleet].BattleSimulationFleet.Fleet.Hero;
        float fleetMaxHealth = BattleView.BattleFleets[PlayerFleet].BattleSimulationFleet.MaxHealth;
        int totalNbShips = BattleView.BattleFleets[PlayerFleet].BattleSimulationFleet.LivingShips.Count;
        fleetInfos[0].InitContent(
            BattleView.BattleFleets[PlayerFleet].BattleSimulationFleet.Fleet,
            hero,
            totalNbShips,
            fleetMaxHealth,
            BattleView.BattleManager.BattleSequence.BattlePhases,
            true, PlayerFleet, "OnActionOpenCB", gameObject);
        fleetInfos[0].UpdateStrength(totalNbShips, fleetMaxHealth);
        //
        // Assign second fleet content
        //
        hero = BattleView.BattleFleets[EnemyFleet].BattleSimulationFleet.Fleet.Hero;
        fleetMaxHealth = BattleView.BattleFleets[EnemyFleet].BattleSimulationFleet.MaxHealth;
        totalNbShips = BattleView.BattleFleets[EnemyFleet].BattleSimulationFleet.LivingShips.Count;
        fleetInfos[1].InitContent(
            BattleView.BattleFleets[EnemyFleet].BattleSimulationFleet.Fleet,
            hero,
            totalNbShips,
            fleetMaxHealth,
            BattleView.BattleManager.BattleSequence.BattlePhases,
            false, EnemyFleet, "OnActionOpenCB", gameObject);
        fleetInfos[1].UpdateStrength(totalNbShips, fleetMaxHealth);
    }
    /// <summary>
    /// Rebuilds all per-battle UI. It resets firstPhase, prepares the hidden intro title, fills the
    /// fleet bars, creates one action card per battle fleet, reads the dust budget, lays out the
    /// timeline and fills both fleet lists. Show calls it after choosing sides, and Hide destroys
    /// what it creates.
    /// </summary>
    public virtual void Initialize()
    {
        Diagnostics.Assert(null != BattleView);
        Diagnostics.Assert(null != BattleView.BattleFleets);

        firstPhase = true;
        //
        // Configure the title panel and the victory panel
        //
        string message;
        global::AGEcontrol.Localiser.LocalizeString("%BattleIntroductionFormat", out message);
        // The localized format's "$System" token is replaced with the battle's star system name;
        // the title stays hidden until the first phase begins.
        message = message.Replace("$System", BattleView.BattleLayout.StarSystem.LocalizedName);
        BattleTitle.Visible = false;
        BattleTitle.ForceText(message, null);
        //
        // Initialize battleview
        //
        InitializeBattleview();
        //
        // Create the two action cards
        //
        actionCards = new AGEcontrol[BattleView.BattleFleets.Length];
        Transform card;
        for (int i = 0; i < actionCards.Length; ++i)
        {
            card = Instantiate(ActionCardPrefab) as Transform;
			if(card == null)
			{
				Diagnostics.LogError("[BattleScreen] Refresh: unable to instantiate ActionCardPrefab.");
				// A failed instantiation leaves that card slot null and moves on to the next card.
				continue;
			}
            card.parent = PhaseInfoPanel.transform;
            actionCards[i] = card.GetComponent<AGEcontrol>();
            ActionCard actionCard = actionCards[i].GetComponent<ActionCard>();
			actionCard.Init();

            if (i == PlayerInfo)
            {
                // Cards are placed around the screen centre using the title panel's left pixel
                // offset. With offset 0, width 1920 and card width 200, the player card gets x 760
                // (right edge at the centre) and the enemy card gets x 960.
                actionCards[i].Position.x = (Screen.width / 2.0f) + PhaseTitlePanel.GetComponent<AGEformAnchor>().PixelOffsetLeft - actionCards[i].Position.width;
            }
            else if (i == EnemyInfo)
            {
                actionCards[i].Position.x = (Screen.width / 2.0f) - PhaseTitlePanel.GetComponent<AGEformAnchor>().PixelOffsetLeft;
            }
        }
        // The budget comes from the session's local player empire, not from the fleet's empire
        // used for card costs.
        availableDust = _Services.GetService<ISessionService>().LocalPlayer.Empire.DepartmentOfTheTreasury.BankAccount;
        PhaseInfoPanel.Visible = false;
        //
        // Create the timeline panels
        //
        BattlePhase[] phases = BattleView.BattleManager.BattleSequence.BattlePhases;
        phasePanels = new PhasePanel[phases.Length];

        // Timeline arcs are fractions of the summed durations. Durations 10, 20 and 10 give a
        // total of 40, so the second phase spans 0.25 to 0.75 and is labelled order+1, that is 2.
        float totalDuration = 0;
        foreach (BattlePhase phase in phases)
        {
            totalDuration += phase.Duration;
        }
        float accumulator = 0;
        int order = 0;
        foreach (BattlePhase phase in phases)
        {
            int phaseIndex = phase.Index;
            Transform phasePanelTransform = Instantiate(PhasePanelPrefab) as Transform;
            if (null == phasePanelTransform)
            {
                Diagnostics.LogError("[BattleScreen] Refresh: unable to instantiate panel from prefab.");
            }
            else
            {
                phasePanelTransform.parent = TimelineGroup.transform;
                phasePanelTransform.name = "1PhasePanel" + phase.Name;
                // Panels are stored by phase.Index rather than iteration order, so phase indices
                // must fall within 0 to phases.Length-1.
                phasePanels[phaseIndex] = phasePanelTransform.GetComponent<PhasePanel>();
                phasePanels[phaseIndex].Init();
                phasePanels[phaseIndex].enabled = true;
                //
                // Initialize start and end angles
                //
                Diagnostics.Assert(null != phase);
                Diagnostics.Assert(null != phase.Interactions);
                Diagnostics.Assert(null != phase.Interactions[PlayerFleet]);
                Diagnostics.Assert(null != phase.Interactions[PlayerFleet].Deck);
                if (phase.Interactions[PlayerFleet].Deck.Length != 0)
                {
                    phasePanels[phaseIndex].SetContent(order + 1, (accumulator / totalDuration), ((accumulator + phase.Duration) / totalDuration));
                }
                else
                {
                    phasePanels[phaseIndex].SetContent(order + 1, (accumulator / totalDuration), ((accumulator + phase.Duration) / totalDuration));
                }
            }
            // The accumulator and order advance even when instantiation fails, so later phases
            // keep their correct arc and number.
            accumulator += phase.Duration;
            ++order;
        }
        //
        // Configure the player's and enemy's fleets list panels
        //
        ennemyFleetsPanel.GetComponent<AGEcontrolBox>().Visible = true;
        playerFleetsPanel.GetComponent<AGEcontrolBox>().Visible = true;
        BattleFleet ennemyFleet = BattleView.BattleFleets[EnemyFleet];
        ennemyFleetsPanel.CurrentEmpire = ennemyFleet.BattleSimulationFleet.Fleet.Empire;
        ennemyFleetsPanel.InitFleetsContent(ennemyFleet);
        BattleFleet playerFleet = BattleView.BattleFleets[PlayerFleet];
        playerFleetsPanel.CurrentEmpire = playerFleet.BattleSimulationFleet.Fleet.Empire;
        playerFleetsPanel.InitFleetsContent(playerFleet);
    }
    /// <summary>
    /// Marks a phase as current: it is stored for Update, its timeline panel starts, and its
    /// localized title is truncated with '.' to fit the label. On the first phase of a battle it
    /// also plays the intro title and starts the battle music in the "Undirected" state; on later
    /// phases the intro title is hidden.
    /// </summary>
    public void OnBeginPhase(object sender, BattlePhase battlePhase)
    {
        AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialBattleView);
        AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialBattleViewContinued);
        BattlePhase = battlePhase;
        Diagnostics.Log(
            string.Format("[BattleScreen] Update: starting new phase #{0} ({1}).'",
            battlePhase.Index,
            battlePhase.Name)
            );
        //
        // Set phase title bar messages
        //
        phasePanels[battlePhase.Index].BeginPhase();
        AGEutils.TruncateString(
            global::AGEcontrol.Localiser.LocalizeString(battlePhase._GuiDatatableElement.Title),
            CurrentPhaseTitle, ref CurrentPhaseTitle.Text, '.');
        //
        // Initialize battle title message
        //
        if (firstPhase)
        {
            BattleTitle.Visible = true;
            BattleTitle.GetComponent<AGEmodifierTypewriter>().StartAnimation();
            BattleTitle.GetComponent<AGEmodifierAlpha>().StartAnimation();
            firstPhase = false;

            IMusicService musicService = _Services.GetService<IMusicService>();
            Diagnostics.Assert(null != musicService);
            musicService.PlayLayeredMusic("BattleMusic", false);

            string[] battleStartSystemStates = { "Undirected" };
            musicService.SetLayerSystemState(battleStartSystemStates);

        }
        else
        {
            BattleTitle.Visible = false;
        }
    }
    /// <summary>
    /// Reacts once both sides' cards for a phase are known. For phases with a duration, the enemy
    /// bar shows the enemy card (or null, which clears it) and both bars start the phase, told
    /// whether they are the player slot. The phase info panel then fades in when either side had a
    /// non-empty deck.
    /// </summary>
    public void OnBattleCardsPlayed(object sender, BattlePhase battlePhase)
    {
        // Only phases with a duration update the fleet infos
        if (battlePhase.Duration != 0)
        {
            //
            // Update the fleet infos with the current phase's action of the ennemy fleet
            //
            BattleCard battleCard = battlePhase.Interactions[EnemyFleet].BattleCard;
            if (battleCard != null)
            {
                fleetInfos[EnemyInfo].ChangeAction(battlePhase.Index, battleCard);
            }
            else
            {
                fleetInfos[EnemyInfo].ChangeAction(battlePhase.Index, null);
            }
            for (int i = 0; i < fleetInfos.Length; ++i)
            {
                fleetInfos[i].StartPhase(battlePhase.Index, i == PlayerInfo);
            }
        }
        //
        // Update the action cards
        //
        if (battlePhase.Index < BattleView.BattleManager.BattleSequence.BattlePhases.Length)
        {
            // Both sides are checked through Interactions[0] and [1] directly, so a phase where
            // only the enemy could act still shows the cards.
            if ((0 < battlePhase.Interactions[0].Deck.Length) ||
                (0 < battlePhase.Interactions[1].Deck.Length))
            {
                PhaseInfoPanel.Visible = true;
                PhaseInfoPanel.GetComponent<AGEmodifierAlpha>().StartAnimation();
                PhaseTitlePanel.Text = battlePhase._GuiDatatableElement.Description;
                DisplayPhaseAction(0, PlayerFleet, battlePhase);
                DisplayPhaseAction(1, EnemyFleet, battlePhase);
            }
        }
    }
    /// <summary>
    /// Shows the final result in the phase info panel, with both action cards hidden. Win and Lose
    /// each pick their own title, and any other result uses the draw title. The end music name is
    /// "EndBattleMusic" plus the result's enum name, for example Win gives "EndBattleMusicWin". The
    /// music reads the manager's stored report, not the parameter.
    /// </summary>
    public void OnBattleReport(object sender, BattleReport battleReport)
    {
        PhaseInfoPanel.Visible = true;
        actionCards[PlayerInfo].Visible = false;
        actionCards[EnemyInfo].Visible = false;
        PhaseInfoPanel.GetComponent<AGEmodifierAlpha>().StartAnimation();
        if (battleReport.EmpireInfos[PlayerFleet].Result == BattleReport.Result.Win)
        {
            global::AGEcontrol.Localiser.LocalizeString("%BattleReportVictoryTitle", out PhaseTitlePanel.Text);
        }
        else if (battleReport.EmpireInfos[PlayerFleet].Result == BattleReport.Result.Lose)
        {
            global::AGEcontrol.Localiser.LocalizeString("%BattleReportDefeatTitle", out PhaseTitlePanel.Text);
        }
        else
        {
            global::AGEcontrol.Localiser.LocalizeString("%BattleReportDrawTitle", out PhaseTitlePanel.Text);
        }
        PhaseTitlePanel.Text = PhaseTitlePanel.Text.Replace("$System",
            BattleView.BattleLayout.StarSystem.LocalizedName);

        IMusicService musicService = _Services.GetService<IMusicService>();
        Diagnostics.Assert(null != musicService);
        string endMusicName
            = "EndBattleMusic"
            + BattleView.BattleManager.BattleReport.EmpireInfos[PlayerFleet].Result.ToString();
        musicService.PlayLayeredMusic(endMusicName, true);

    }
    /// <summary>
    /// Locks the player's slot for a phase once; later calls for an already locked phase do
    /// nothing. An open picker for that same phase is closed so no choice can be made after the
    /// lock.
    /// </summary>
    public virtual void OnLockPhase(object sender, BattlePhase battlePhase)
    {
        if (!fleetInfos[PlayerInfo].IsPhaseLocked(battlePhase.Index))
        {
            fleetInfos[PlayerInfo].LockPhase(battlePhase.Index);
            if (ActionChoiceActive && ActionChoicePanel.PhaseNumber == battlePhase.Index)
            {
                ActionChoicePanel.Hide(false);
            }
        }
    }
    /// <summary>
    /// Ends a phase: it locks the phase first in case no LockPhase event came, then tells the
    /// timeline and both bars, and clears BattlePhase so Update stops drawing progress.
    /// </summary>
    public void OnEndPhase(object sender, BattlePhase battlePhase)
    {
        if (!fleetInfos[PlayerInfo].IsPhaseLocked(battlePhase.Index))
        {
            OnLockPhase(sender, battlePhase);
        }

        //
        // Notify panels that this phase ended
        //
        phasePanels[battlePhase.Index].EndPhase();
        for (int i = 0; i < fleetInfos.Length; ++i)
        {
            fleetInfos[i].EndPhase(battlePhase.Index);
        }
        BattlePhase = null;
    }
    /// <summary>
    /// Starts disabled so Update cannot run before Show supplies a BattleView.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        enabled = false;
    }
    /// <summary>
    /// Per-frame refresh of the progress ring and the phase percentage, the fleet strengths and
    /// lists, the phase info fade, and the keyboard camera controls.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        Diagnostics.Assert(null != BattleView);

        if (null != BattlePhase)
        {
            BattleProgress.EndAngleDegrees = (360 * ComputeProgress());
            // Phase percentage truncated to an int: timer 15, start 10, duration 20 gives
            // (int)(100*5/20) = 25, shown as "25%".
            int progress = (int)(100 * (BattleView.Timer.Value - BattlePhase.StartTime) / BattlePhase.Duration);
            CurrentPhaseProgress.Text =  progress.ToString() + "%";
        }

        int playerAliveShipsCount = 0;
        int enemyAliveShipsCount = 0;

        // Each call sums the health of live ships and pushes the count and total to the given bar
        // slot.
        UpdateFleetStrengthAndNumbers(PlayerFleet, PlayerInfo, out enemyAliveShipsCount);
        UpdateFleetStrengthAndNumbers(EnemyFleet, EnemyInfo, out playerAliveShipsCount);

        // Refresh the player's and enemy's fleets list panels
        BattleFleet ennemyFleet = BattleView.BattleFleets[EnemyFleet];
        ennemyFleetsPanel.UpdateFleetsContent(ennemyFleet);

        BattleFleet playerFleet = BattleView.BattleFleets[PlayerFleet];
        playerFleetsPanel.UpdateFleetsContent(playerFleet);

        //
        // Update action cards
        //
        if (PhaseInfoPanel.Visible)
        {
            AGEmodifierAlpha phaseInfoAnim = PhaseInfoPanel.GetComponent<AGEmodifierAlpha>();
            if (phaseInfoAnim.IsComplete())
            {
                if (phaseInfoAnim.IsReverse())
                {
                    PhaseInfoPanel.Visible = false;
                }
                else
                {
                    phaseInfoAnim.StartAnimationReverse();
                }
            }
        }
        //
        // check key commands for free camera
        //
        if (Input.GetKeyDown(KeyCode.H))
            this.AGEcontrol.Visible = !this.AGEcontrol.Visible;
        // H shows or hides the whole screen; the arrow keys step the follow camera between targets
        // (left/right) and shots (up/down).
        if (Input.GetKeyDown(KeyCode.RightArrow))
        {
            BattleView.FollowCamNextTarget();
        }
        if (Input.GetKeyDown(KeyCode.LeftArrow))
        {
            BattleView.FollowCamPreviousTarget();
        }
        if (Input.GetKeyDown(KeyCode.UpArrow))
        {
            BattleView.FollowCamNextShot();
        }
        if (Input.GetKeyDown(KeyCode.DownArrow))
        {
            BattleView.FollowCamPreviousShot();
        }
    }
    //Methods
    float ComputeProgress()
    {

        float localisedProgress = 0.0f;
        float totalDuration = 0.0f;
        for (int i = 0; i < BattleView.BattleManager.BattleSequence.BattlePhases.Length; ++i)
        {
            BattlePhase phase = BattleView.BattleManager.BattleSequence.BattlePhases[i];
            totalDuration += phase.XmlSerializableDuration;


            if (phase.Index < BattlePhase.Index)
            {
                localisedProgress += phase.XmlSerializableDuration;
            }
            else if (phase.Index == BattlePhase.Index)
            {
                localisedProgress += BattleView.Timer.Value - BattlePhase.StartTime;
            }
        }
        return localisedProgress / totalDuration;
    }
    /// <summary>
    /// Shows one side's card for a phase. The card is hidden first, so a side without a card stays
    /// hidden. Its result label comes from the card's runtime tags, where "Counter" takes
    /// precedence over "Countered" and anything else is "Regular".
    /// </summary>
    void DisplayPhaseAction(int fleetIndex, int playerIndex, BattlePhase battlePhase)
    {
        actionCards[playerIndex].Visible = false;
        if (battlePhase.Interactions[fleetIndex].BattleCard != null)
        {
            BattleCard card = battlePhase.Interactions[fleetIndex].BattleCard;
            actionCards[playerIndex].Visible = true;
            string result = string.Empty;
            if(card.RuntimeTags.Contains( "Counter" ))
            {
                result = "Counter";
            }
            else if( card.RuntimeTags.Contains( "Countered" ) )
            {
                result = "Countered";
            }
            else
            {
                result = "Regular";
            }
            Fleet fleet = BattleView.BattleFleets[fleetIndex].BattleSimulationFleet.Fleet;
            actionCards[playerIndex].GetComponent<ActionCard>().SetContent(card, -1, fleet, true);
            actionCards[playerIndex].GetComponent<ActionCard>().ApplySuccess(result);
        }
    }
    /// <summary>
    /// Counts ships that are present, not destroyed, not illusions, with an alteration status and
    /// positive health, and sums that health. Example: healths 50, 0 and 30 plus a 40-health
    /// illusion give a count of 2 and a strength of 80, which the bar in the given slot receives.
    /// </summary>
    void UpdateFleetStrengthAndNumbers(int fleetIndex, int playerIndex, out int aliveShipsCount)
    {
        Diagnostics.Assert(null != BattleView.BattleFleets[fleetIndex]);
        BattleFleet fleet = BattleView.BattleFleets[fleetIndex];
        int shipsCount = 0;
        float strengthSum = 0;

        for (int i = 0; i < fleet.BattleShips.Length; ++i)
        {
            if (null != fleet.BattleShips[i] && !fleet.BattleShips[i].Destroyed)
            {
                if ( fleet.BattleShips[i].IsIllusion )
                {
                    continue;
                }
                if (null != fleet.BattleShips[i].AlterationStatus)
                {
                    float strength = fleet.BattleShips[i].AlterationStatus.Health;
                    if ( strength > 0 )
                    {
                        ++shipsCount;
                        strengthSum += strength;
                    }
                }
            }
        }
        aliveShipsCount = shipsCount;
        fleetInfos[playerIndex].UpdateStrength(shipsCount, strengthSum);
    }
}
