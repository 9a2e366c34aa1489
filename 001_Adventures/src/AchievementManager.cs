/*
 * Schedules, activates and runs the game's scripted events in three pools: random events (plus
 * events activated on demand for one empire), galaxy visual-effect events, and exploration events
 * tied to star systems. GenerateAchievements draws all of them from one seeded System.Random at
 * game start and stores them as pending. BeginTurn moves pending entries whose conditions hold
 * into the current collections, PostBeginTurn sends their notifications and executes them, and
 * EndTurn drops those whose Execute returned false before calling EndTurnUpdate. Exploration
 * events activate instead when ComputeExplorationEvent is called for a star system, and
 * RefreshAchievement sends one-time narrative and introduction mails per empire while recording
 * each name in a per-empire history. WriteXml and ReadXml persist the seed, the UID counter, every
 * pool and that history, and after a load Reset must run once to reinitialize the restored current
 * entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;

using UnityEngine;

/// <summary>
/// Holds one game's event state; each new instance registers itself as Instance in its constructor.
/// </summary>
public class AchievementManager
{
    /// <summary>
    /// Pairs a random event with the inclusive block of integers it owns in a weighted draw; blocks
    /// in one list are laid end to end from 0, so an event of weight 3 following one of weight 2
    /// owns 2..4.
    /// </summary>
    private struct RandomEventData
    {
        public Range Range;

        public AchievementDatatableElement_RandomEvent RandomEvent;
    }

    /// <summary>
    /// Static counter shared by every manager: each generated or activated clone takes the current
    /// value and advances it, and ReadXml resets it to 0 and then restores the saved value, so UIDs
    /// stay unique across save and load.
    /// </summary>
    public static int NextAchievementUID = 0;
    
    /// <summary>
    /// Checked by RefreshAchievement; while false, tutorial achievements return before they are
    /// recorded, so they can still fire if the flag is set back to true.
    /// </summary>
    public static bool TutorialAchievementsEnabled = true;

    /// <summary>
    /// When false, BeginTurn skips the turn 0 GameIntroduction refresh.
    /// </summary>
    public static bool GameIntroductionEnabled = true;

    public delegate void TutorialAchievementHandler(AchievementManager sender, AchievementDatatableElement_Tutorial achievement);

    /// <summary>
    /// Raised by RefreshAchievement only for the local player's empire in an opened tutorial
    /// session.
    /// </summary>
    public static event TutorialAchievementHandler TutorialAchievementTriggered;
    

    #region Variables

    /// <summary>
    /// Inclusive turn window set by InitializeSpreadingLimit, from which RandomEventGeneration
    /// draws each generated event's BeginAtTurn.
    /// </summary>
    protected Range spreadingLimit;

    IGameService gameService;
    ISessionManagementService sessionManagementService;

    /// <summary>
    /// Single generator seeded from randomEventSeed; random, galaxy FX and exploration generation
    /// consume it in that order, so enabling or disabling one pool changes the draws of the pools
    /// after it.
    /// </summary>
    System.Random randomEvent;

    /// <summary>
    /// -1 means no seed yet; ReadXml falls back to the galaxy seed when it is still negative after
    /// loading.
    /// </summary>
    int randomEventSeed = -1;

    /// <summary>
    /// Events created but whose conditions have not held yet; BeginTurn rechecks them every turn,
    /// and WriteXml saves them alongside the current ones.
    /// </summary>
    List<AchievementDatatableElement> pendingAchievements;

    /// <summary>
    /// Active random events, executed every turn by ExecuteAchievements.
    /// </summary>
    List<AchievementDatatableElement> currentAchievements;
    /// <summary>
    /// Entries whose Execute returned false; they stay in currentAchievements until
    /// RemoveEndedAchievements runs at the next EndTurn, so nothing is removed while the list is
    /// being iterated.
    /// </summary>
    List<AchievementDatatableElement> currentAchievementsToRemove;

    /// <summary>
    /// Same pending, current and removal split as above, for galaxy visual-effect events.
    /// </summary>
    List<AchievementDatatableElement> pendingGalaxyFXAchievements;
    List<AchievementDatatableElement> currentGalaxyFXAchievements;
    List<AchievementDatatableElement> currentGalaxyFXAchievementsToRemove;

    /// <summary>
    /// Exploration events keyed by star system index, one per system: pending ones wait for
    /// ComputeExplorationEvent, current ones were activated there, and removal goes through the key
    /// list below.
    /// </summary>
    Dictionary<int, AchievementDatatableElement> pendingExplorationAchievements;
    Dictionary<int, AchievementDatatableElement> currentExplorationAchievements;
    List<int> currentExplorationAchievementKeysToRemove;

    /// <summary>
    /// Per empire, the names RefreshAchievement has already handled, so each narrative or
    /// introduction message goes out at most once per empire; it is saved and loaded with the game.
    /// </summary>
    Dictionary<Empire, List<StaticString>> oldAchievements;

    /// <summary>
    /// True only while ExecuteAchievements walks currentAchievements; ActivateAchievementForEmpire
    /// reads it to skip executing a newly activated event on the spot.
    /// </summary>
    bool isRunningRandomEventsExecution = false;
    /// <summary>
    /// Set to false by ReadXml; Reset then reinitializes the restored current entries once and sets
    /// it back to true.
    /// </summary>
    bool executeCurrentAchievements = true;

    #endregion

    #region Properties
    /// <summary>
    /// Last constructed manager; the finalizer clears it only if it still points to the instance
    /// being collected.
    /// </summary>
    public static AchievementManager Instance { get; internal set; }

    /// <summary>
    /// Achievement datatable fetched by LoadGame; RefreshAchievement reads it, so LoadGame has to
    /// run first.
    /// </summary>
    public IAchievementElementDatatable Achievements { get; private set; }

    /// <summary>
    /// Exposes the live history dictionary, not a copy; replacing it changes what
    /// RefreshAchievement checks and what WriteXml saves.
    /// </summary>
    public Dictionary<Empire, List<StaticString>> OldAchievements
    {
        get { return oldAchievements; }
        set { oldAchievements = value; }
    }

    public int RandomEventSeed
    {
        get { return randomEventSeed; }
        private set { randomEventSeed = value; }
    }

    /// <summary>
    /// Read-only wrapper over the live list, so it reflects later additions and removals but cannot
    /// be used to make them.
    /// </summary>
    public ReadOnlyCollection<AchievementDatatableElement> CurrentAchievements
    {
        get { return currentAchievements.AsReadOnly(); }
    }

    /// <summary>
    /// Returns the live dictionary itself, keyed by star system index.
    /// </summary>
    public Dictionary<int, AchievementDatatableElement> CurrentExplorationAchievements
    {
        get { return currentExplorationAchievements; }
        private set { currentExplorationAchievements = value; }
    }
    #endregion

    #region Constructors
    /// <summary>
    /// Requires the game and session services to be present and ready; every collection starts
    /// empty, and the datatable is only fetched later by LoadGame.
    /// </summary>
    public AchievementManager()
    {
        bool isTrue = true;
        Instance    = this;

        gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        Diagnostics.Assert(isTrue == gameService.Ready);

        sessionManagementService = _Services.GetService<ISessionManagementService>();
        Diagnostics.Assert(null != sessionManagementService);
        Diagnostics.Assert(isTrue == sessionManagementService.Ready);

        pendingAchievements        = new List<AchievementDatatableElement>();
        currentAchievements        = new List<AchievementDatatableElement>();
        currentAchievementsToRemove = new List<AchievementDatatableElement>();
        oldAchievements            = new Dictionary<Empire, List<StaticString>>();

        pendingGalaxyFXAchievements = new List<AchievementDatatableElement>();
        currentGalaxyFXAchievements = new List<AchievementDatatableElement>();
        currentGalaxyFXAchievementsToRemove = new List<AchievementDatatableElement>();

        pendingExplorationAchievements = new Dictionary<int, AchievementDatatableElement>();
        currentExplorationAchievements = new Dictionary<int, AchievementDatatableElement>();
        currentExplorationAchievementKeysToRemove = new List<int>();
    }
    #endregion

    #region Destructors
    /// <summary>
    /// Finalizer; comparing with Instance first keeps a newer manager registered in the meantime
    /// from losing its reference.
    /// </summary>
    ~AchievementManager()
    {
        pendingAchievements = null;
        oldAchievements     = null;
        currentAchievements = null;

        if (this == Instance)
        {
            Instance = null;
        }
    }
    #endregion

    #region Methods

    #region Public methods
    /// <summary>
    /// Must run before RefreshAchievement, which reads Achievements.
    /// </summary>
    public void LoadGame()
    {
        Achievements = _Datatables.GetDatatable<IAchievementElementDatatable>();
        Diagnostics.Assert(null != Achievements);
    }
    
    /// <summary>
    /// Delivers a one-time message for a narrative-type achievement to an empire, choosing the
    /// channel by subtype and then recording the name. A null empire means the local player's
    /// empire. When other is given its index is appended to the mail data, so an other empire with
    /// index 3 yields the name followed by ";3".
    /// </summary>
    public void RefreshAchievement(StaticString achievementName, Empire empire = null, Empire other = null)
    {
        // Outside the in-game state nothing is recorded, so the same achievement can still fire
        // once the game is running.
        if (Application.Instance.FSM.CurrentState.Name != ApplicationState_InGame.Name)
            return;

        // Unknown names are ignored.
        var achievement = Achievements.GetValue(achievementName);
        if (achievement == null)
            return;

        // Only tutorial and event refresh are handled (at this time).
        if (!(achievement is AchievementDatatableElement_NarrativeEvent))
            return;

        // Defaulting to the local player requires an opened session, which is asserted.
        if (empire == null)
        {
            Diagnostics.Assert(sessionManagementService.Session.Opened);
            empire = sessionManagementService.Session.LocalPlayer.Empire;
        }

        // The first refresh for an empire creates its history list.
        if (oldAchievements.ContainsKey(empire) == false)
            oldAchievements.Add(empire, new List<StaticString>());

        // Already handled for this empire: each name is delivered once per empire.
        if (oldAchievements[empire].Contains(achievementName))
            return;

        // Every check on this path returns before the name is recorded at the end, so a tutorial
        // achievement blocked now can still trigger on a later refresh.
        if (achievement is AchievementDatatableElement_Tutorial)
        {
            // Achievement-based tutorial messages will only be sent for the local player in tutorial games.
            if (sessionManagementService.Session.Opened == false)
                return;

            if (empire != sessionManagementService.Session.LocalPlayer.Empire)
                return;

            if (sessionManagementService.Session.SessionMode != SessionMode.Tutorial)
                return;

            if (TutorialAchievementsEnabled == false)
                return;

            if (TutorialAchievementsEnabled && TutorialAchievementTriggered != null)
            {
                if (sessionManagementService.Session.SessionMode != SessionMode.Tutorial)
                    return;

                // Handlers receive this manager and the achievement cast to its tutorial type.
                Diagnostics.Log("[AchievementManager] RefreshAchievement: triggering tutorial event (" + achievement.Name+ ").");
                TutorialAchievementTriggered(this, achievement as AchievementDatatableElement_Tutorial);
            }
        }
        else if (achievement is AchievementDatatableElement_GameIntroduction)
        {
            // The introduction mail goes only to the local player's own mailbox, from and to the
            // same empire index; for any other empire nothing is sent, yet the name is still
            // recorded below.
            if (empire == sessionManagementService.Session.LocalPlayer.Empire)
            {
                Mail mail = new Mail(empire.Index, empire.Index, "Event.GameIntroduction", achievementName);
                sessionManagementService.Session.LocalPlayer.PlayerController.Mailbox.Send(mail);
            }
        }
        else if (achievement is AchievementDatatableElement_NarrativeEvent)
        {
            // The mail data is the achievement name, optionally followed by ';' and the other
            // empire's index.
            string mailExtraData = achievementName;
            if (other != null)
                mailExtraData += ";" + other.Index.ToString();

            // Empire death news goes to every human player, whichever empire was passed in.
            if (achievementName == AchievementDatatableElement_NarrativeEvent.EmpireDeath)
            {
                foreach (var player in sessionManagementService.Session.Players)
                {
                    // Null players, players without an empire and non-human empires are skipped.
                    if (player != null && player.Empire != null && player.Empire.EmpirePlayerType == Empire.PlayerType.Human)
                    {
                        Mail mail = new Mail(player.Empire.Index, player.Empire.Index, "Event.NarrativeEvent", mailExtraData);

                        // We use the mailbox of each player instead of the local player's one.
                        player.PlayerController.Mailbox.Send(mail);
                    }
                }
            }
            else if (empire == sessionManagementService.Session.LocalPlayer.Empire)
            {
                // Other narrative events mail only the local player's empire; for other empires
                // the name is still recorded without sending.
                Mail mail = new Mail(empire.Index, empire.Index, "Event.NarrativeEvent", mailExtraData);
                sessionManagementService.Session.LocalPlayer.PlayerController.Mailbox.Send(mail);
            }
        }
        // Reached by every branch that did not return early, including the ones that sent nothing.
        oldAchievements[empire].Add(achievementName);
    }

    /// <summary>
    /// Returns null when the star system has no current exploration event; pending ones are not
    /// searched.
    /// </summary>
    public AchievementDatatableElement GetCurrentExplorationAchievementByStarSystem(int starSystemIndex)
    {
        if (currentExplorationAchievements.ContainsKey(starSystemIndex))
            return currentExplorationAchievements[starSystemIndex];

        return null;
    }

    /// <summary>
    /// Searches pending events by name; GetAchievementByName describes how owner and interactive
    /// options narrow the match.
    /// </summary>
    public AchievementDatatableElement GetPendingAchievementByName(StaticString achievementName, Empire owner = null, bool scanInteractiveEventOptions = false)
    {
        return GetAchievementByName(pendingAchievements, achievementName, owner, scanInteractiveEventOptions);
    }

    /// <summary>
    /// Same search as the pending variant, over the current random events.
    /// </summary>
    public AchievementDatatableElement GetCurrentAchievementByName(StaticString achievementName, Empire owner = null, bool scanInteractiveEventOptions = false)
    {
        return GetAchievementByName(currentAchievements, achievementName, owner, scanInteractiveEventOptions);
    }

    /// <summary>
    /// Searches pending events by UID, including options of interactive events; null when none
    /// matches.
    /// </summary>
    public AchievementDatatableElement GetPendingAchievementByUID(int uid)
    {
        return GetAchievementByUID(pendingAchievements, uid);
    }

    public AchievementDatatableElement GetCurrentAchievementByUID(int uid)
    {
        return GetAchievementByUID(currentAchievements, uid);
    }

    /// <summary>
    /// Creates an empire-owned copy of a random event from the datatable and either starts it at
    /// once or leaves it pending. Unknown names and entries that are not random events are ignored.
    /// BeginAtTurn is the current turn plus delay, so turn 12 with a delay of 3 gives 15.
    /// </summary>
    public void ActivateAchievementForEmpire(StaticString achievementName, Empire owner, int delay, List<SimulationObjectWrapper> activationContexts = null)
    {
        // Reads the datatable directly rather than Achievements, so this does not depend on
        // LoadGame having run.
        IAchievementElementDatatable achievementDb = _Datatables.GetDatatable<IAchievementElementDatatable>();
        Diagnostics.Assert(null != achievementDb);
        Diagnostics.Assert(owner != null);
        int ownerIndex = owner.Index;

        AchievementDatatableElement parsedAchievement = null;
        if (achievementDb.TryGetValue(achievementName, out parsedAchievement))
        {
            AchievementDatatableElement_RandomEvent randomEvent = parsedAchievement as AchievementDatatableElement_RandomEvent;
            if (randomEvent != null)
            {
                AchievementDatatableElement_RandomEvent newPendingAchievement = (AchievementDatatableElement_RandomEvent)randomEvent.Clone();
                newPendingAchievement.EmpireIndex  = ownerIndex;
                newPendingAchievement.BeginAtTurn  = gameService.GameInfo.Turn + delay;
                newPendingAchievement.UID          = NextAchievementUID++;

                // The contexts go into a new list, so later changes to the caller's list do not
                // reach the event.
                if (activationContexts != null )
                {
                    newPendingAchievement.ActivationContexts = new List<SimulationObjectWrapper>();

                    for (int i = 0; i < activationContexts.Count; ++i)
                    {
                        newPendingAchievement.ActivationContexts.Add(activationContexts[i]);
                    }
                }

                // Conditions are checked right away, so the event can start on the turn it is
                // activated instead of waiting for the next BeginTurn.
                if (newPendingAchievement.CheckConditions())
                {
                    currentAchievements.Add(newPendingAchievement);

                    newPendingAchievement.InitialiazeAchievement();
                    newPendingAchievement.ActivateAchievement();

                    // The notification is sent immediately here, whereas BeginTurn defers it to
                    // PostBeginTurn.
                    newPendingAchievement.SendActivationNotification();

                    // Inside ExecuteAchievements the new entry is not executed here; that loop
                    // re-reads Count on every step, so it reaches the appended entry and executes
                    // it itself.
                    if (isRunningRandomEventsExecution == false)
                    {
                        // A false result queues removal for the next EndTurn.
                        if (newPendingAchievement.Execute() == false)
                            currentAchievementsToRemove.Add(newPendingAchievement);
                    }
                }
                else
                {
                    // Pending entries are rechecked at each BeginTurn.
                    pendingAchievements.Add(newPendingAchievement);
                }
            }
        }
    }

    /// <summary>
    /// Builds every event pool for a new game. Order matters: the seed and generator come first,
    /// then the spreading limit that random and galaxy FX generation read, then each pool consuming
    /// the same generator in turn.
    /// </summary>
    public void GenerateAchievements()
    {
        randomEventSeed = (int)gameService.Game.Galaxy.Seed;
        // When events should not follow the galaxy seed, the seed is scaled by a value in [0,1)
        // from an unseeded generator, so seed 1000 with 0.42 gives 420 and the same galaxy can
        // yield different events.
        if (gameService.GameInfo.GameSettings.UseGalaxySeedForEvents == false)
        {
            System.Random tempBuildRandom = new System.Random();
            randomEventSeed = (int)(randomEventSeed * tempBuildRandom.NextDouble());
        }

        randomEvent = new System.Random(randomEventSeed);

        // Must precede GenerateRandomEvents and GenerateGalaxyFXEvents, which draw BeginAtTurn
        // from spreadingLimit.
        InitializeSpreadingLimit();

        if (gameService.GameInfo.GameSettings.RandomEvents)
        {
            GenerateRandomEvents();
        }

        if (gameService.GameInfo.GameSettings.GalaxyFXEvents)
        {
            GenerateGalaxyFXEvents();
        }

        // Runs regardless of the settings; BuildExplorationEventsSystemsList selects no systems
        // when exploration rewards are off.
        GenerateExplorationEvents();
    }

    /// <summary>
    /// Coroutine that yields once. Removals queued during the previous execution are applied first,
    /// so ended events get no EndTurnUpdate; galaxy FX entries get no EndTurnUpdate here at all.
    /// </summary>
    public IEnumerator EndTurn()
    {
        RemoveEndedAchievements();
        

        for (int i = 0; i < currentAchievements.Count; i++)
        {
            currentAchievements[i].EndTurnUpdate();
        }

        foreach (AchievementDatatableElement achievement in currentExplorationAchievements.Values)
        {
            achievement.EndTurnUpdate();
        }
        yield return null;
    }

    /// <summary>
    /// Coroutine that activates pending random and galaxy FX events whose conditions now hold,
    /// leaving their notifications to PostBeginTurn through ActivationPending.
    /// </summary>
    public IEnumerator BeginTurn()
    {
        // Send the game information mail if enabled and it's the first turn.
        if (GameIntroductionEnabled && gameService.GameInfo.Turn == 0)
        {
            // A null empire targets the local player; the history in RefreshAchievement keeps this
            // from repeating.
            RefreshAchievement("GameIntroduction", null);
        }

        // Iterates a snapshot because matching entries are removed from pendingAchievements inside
        // the loop.
        List<AchievementDatatableElement> copy = new List<AchievementDatatableElement>(pendingAchievements);
        foreach (AchievementDatatableElement achievement in copy)
        {
            if (achievement.CheckConditions())
            {
                currentAchievements.Add(achievement);
                pendingAchievements.Remove(achievement);

                achievement.InitialiazeAchievement();
                // Marks the event so PostBeginTurn sends its notification once and then clears the
                // mark.
                achievement.ActivationPending = true;
                achievement.ActivateAchievement();
            }
        }

        copy = new List<AchievementDatatableElement>(pendingGalaxyFXAchievements);
        foreach (AchievementDatatableElement achievement in copy)
        {
            // The Contains check keeps a galaxy FX entry already in the current list from being
            // added a second time.
            if (achievement.CheckConditions() && currentGalaxyFXAchievements.Contains(achievement) == false)
            {
                currentGalaxyFXAchievements.Add(achievement);
                pendingGalaxyFXAchievements.Remove(achievement);

                achievement.InitialiazeAchievement();
                achievement.ActivationPending = true;
                achievement.ActivateAchievement();
            }
        }

        yield return null;
    }

    /// <summary>
    /// Coroutine that sends the notifications deferred by BeginTurn and then executes all current
    /// events.
    /// </summary>
    public IEnumerator PostBeginTurn()
    {
        // we must send the notification at the end of the turn so the vizualization can access all possible informations.
        for (int i = 0; i < currentAchievements.Count; i++)
        {
            if (currentAchievements[i].ActivationPending)
            {
                currentAchievements[i].SendActivationNotification();
                currentAchievements[i].ActivationPending = false;
            }
        }
        for (int i = 0; i < currentGalaxyFXAchievements.Count; i++)
        {
            if (currentGalaxyFXAchievements[i].ActivationPending)
            {
                currentGalaxyFXAchievements[i].SendActivationNotification();
                currentGalaxyFXAchievements[i].ActivationPending = false;
            }
        }

        // Execution follows all notifications, so every event activated this turn has been
        // announced before any of them runs.
        ExecuteAchievements();

        yield return null;
    }

    /// <summary>
    /// Drops pending events owned by the first empire whose AI is AI_Pirate; only
    /// AchievementDatatableElement_Event entries with that EmpireIndex are removed, and current
    /// events are left alone.
    /// </summary>
    public void PostPass()
    {
        Diagnostics.Assert(null != pendingAchievements);
        
        // This local lookup shadows the field holding the same service.
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);

        // Stays -1 when no pirate AI exists, and then nothing is removed.
        int pirateIndex = -1;
        foreach (Empire empire in gameService.Game.Galaxy.Empires)
        {
            if (empire.AI != null && empire.AI is AI_Pirate)
            {
                pirateIndex = empire.Index;
                break;
            }
        }

        // Removing pirate pending events generated at game startup if the AI is not active
        if (pirateIndex >= 0)
        {
            pendingAchievements.RemoveAll(e => e is AchievementDatatableElement_Event && (e as AchievementDatatableElement_Event).EmpireIndex == pirateIndex);
        }
    }

    /// <summary>
    /// Activates the pending exploration event of a star system for the exploring empire. Nothing
    /// happens when the system has no pending entry, the entry is not an event, or its conditions
    /// fail; in that last case it stays pending and the system keeps its reference.
    /// </summary>
    public void ComputeExplorationEvent(StarSystem system, Empire empire, Fleet fleet)
    {
        if (pendingExplorationAchievements.ContainsKey(system.Index) == true)
        {
            AchievementDatatableElement_Event pendingEvent = pendingExplorationAchievements[system.Index] as AchievementDatatableElement_Event;
            if (pendingEvent != null)
            {
                if (pendingEvent.CheckConditions() == true)
                {
                    // Dictionary.Add throws if the system already has a current exploration event,
                    // so each system holds at most one.
                    currentExplorationAchievements.Add(system.Index, pendingEvent);
                    pendingExplorationAchievements.Remove(system.Index);

                    // The exploring empire becomes the owner; generation left EmpireIndex at -1.
                    pendingEvent.EmpireIndex = empire.Index;

                    // Contexts are rebuilt in the order system, fleet, hero, with fleet and hero
                    // present only when they exist.
                    pendingEvent.ActivationContexts = new List<SimulationObjectWrapper>();
                    pendingEvent.ActivationContexts.Add(system);
                    
                    if (fleet != null)
                    {
                        pendingEvent.ActivationContexts.Add(fleet);
                        if (fleet.Hero != null)
                        {
                            pendingEvent.ActivationContexts.Add(fleet.Hero);
                        }
                    }

                    pendingEvent.InitialiazeAchievement();
                    pendingEvent.ActivateAchievement();
                    pendingEvent.SendActivationNotification();

                    // Unlike the turn loop, the event executes immediately; a false result queues
                    // its key for removal at the next EndTurn.
                    if (pendingEvent.Execute() == false)
                        currentExplorationAchievementKeysToRemove.Add(system.Index);

                    // Must be set to null only after the execution loop
                    system.ExplorationEvent = null;
                }
            }
        }
    }

    /// <summary>
    /// Restores the state written by WriteXml. Each saved entry is cloned from the datatable entry
    /// of the same name and then reads its own state; its Status decides where it goes: InProgress
    /// or Pending into current, Reset into pending, and any other status is dropped. A name missing
    /// from the datatable logs an error and stops reading at that point.
    /// </summary>
    public void ReadXml(XmlReader reader)
    {
        IAchievementElementDatatable elementDatatable = _Datatables.GetDatatable<IAchievementElementDatatable>();
        Diagnostics.Assert(null != elementDatatable);

        // Restored current entries still need reinitializing, which Reset performs once because of
        // this flag.
        executeCurrentAchievements = false;
        
        // Cleared first so a save without this element restarts numbering at 0.
        NextAchievementUID = 0;

        reader.MoveToContent();
        // An empty root element holds nothing, and Skip moves past it.
        if (reader.IsEmptyElement == false)
        {
            reader.ReadStartElement();
            reader.MoveToContent();
            // Sections are matched by name, so their order in the file does not matter.
            while (reader.NodeType == XmlNodeType.Element)
            {
                switch (reader.Name)
                {
                    case "RandomEventSeed":
                        {
                            RandomEventSeed = XmlConvert.ToInt32(reader.ReadElementString("RandomEventSeed"));

                            // The generator is rebuilt from the saved seed, so its draws restart
                            // from that seed's first value.
                            randomEvent = new System.Random(RandomEventSeed);
                        }
                        break;
                    case "NextAchievementUID":
                        NextAchievementUID = XmlConvert.ToInt32(reader.ReadElementString("NextAchievementUID"));
                        break;
                    case "CurrentAchievements":
                        if (reader.IsEmptyElement == false)
                        {
                            reader.ReadStartElement("CurrentAchievements");
                            reader.MoveToContent();
                            // ReadToNextSibling passes over sibling elements that are not
                            // Achievement; the loop ends when none is left.
                            while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Achievement" || reader.ReadToNextSibling("Achievement")))
                            {
                                string achievementName = reader.GetAttribute("Name");

                                AchievementDatatableElement parsedAchievement = null;
                                if (elementDatatable.TryGetValue(achievementName, out parsedAchievement) == false)
                                {
                                    Diagnostics.LogError("[AchievementManager] ReadXml: unable to find the achievement " + achievementName + " in the database.");
                                    return;
                                }
                                AchievementDatatableElement newAchievement = (AchievementDatatableElement)parsedAchievement.Clone();
                                
                                newAchievement.ReadXml(reader);

                                // Only random events are kept from this section; other types are
                                // read and discarded.
                                if (newAchievement is AchievementDatatableElement_RandomEvent)
                                {
                                    var random = newAchievement as AchievementDatatableElement_RandomEvent;
                                    if (random != null)
                                    {
                                        if (random.Status == AchievementDatatableElement_Event.EventStatus.InProgress || random.Status == AchievementDatatableElement_Event.EventStatus.Pending)
                                        {
                                            currentAchievements.Add(newAchievement);
                                        }
                                        // here we only test if the achievement was Reset (and not Canceled/Ended/Completed)
                                        else if (random.Status == AchievementDatatableElement_Event.EventStatus.Reset)
                                        {
                                            pendingAchievements.Add(newAchievement);
                                        }
                                    }
                                }
                            }
                            reader.ReadEndElement();
                        }
                        else
                        {
                            reader.Skip();
                        }
                        break;
                    case "GalaxyFXAchievements":
                        if (reader.IsEmptyElement == false)
                        {
                            reader.ReadStartElement("GalaxyFXAchievements");
                            reader.MoveToContent();
                            while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Achievement" || reader.ReadToNextSibling("Achievement")))
                            {
                                string achievementName = reader.GetAttribute("Name");

                                AchievementDatatableElement parsedAchievement = null;
                                if (elementDatatable.TryGetValue(achievementName, out parsedAchievement) == false)
                                {
                                    Diagnostics.LogError("[AchievementManager] ReadXml: unable to find the achievement " + achievementName + " in the database.");
                                    return;
                                }
                                AchievementDatatableElement newAchievement = (AchievementDatatableElement)parsedAchievement.Clone();

                                newAchievement.ReadXml(reader);

                                // Same routing as the section above, into the galaxy FX pools.
                                if (newAchievement is AchievementDatatableElement_RandomEvent)
                                {
                                    var random = newAchievement as AchievementDatatableElement_RandomEvent;
                                    if (random != null)
                                    {
                                        if (random.Status == AchievementDatatableElement_Event.EventStatus.InProgress || random.Status == AchievementDatatableElement_Event.EventStatus.Pending)
                                        {
                                            currentGalaxyFXAchievements.Add(newAchievement);
                                        }
                                        // here we only test if the achievement was Reset (and not Canceled/Ended/Completed)
                                        else if (random.Status == AchievementDatatableElement_Event.EventStatus.Reset)
                                        {
                                            pendingGalaxyFXAchievements.Add(newAchievement);
                                        }
                                    }
                                }
                            }
                            reader.ReadEndElement();
                        }
                        else
                        {
                            reader.Skip();
                        }
                        break;
                    case "ExplorationAchievements":
                        if (reader.IsEmptyElement == false)
                        {
                            reader.ReadStartElement("ExplorationAchievements");
                            reader.MoveToContent();
                            while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Achievement" || reader.ReadToNextSibling("Achievement")))
                            {
                                string achievementName = reader.GetAttribute("Name");

                                AchievementDatatableElement parsedAchievement = null;
                                if (elementDatatable.TryGetValue(achievementName, out parsedAchievement) == false)
                                {
                                    Diagnostics.LogError("[AchievementManager] ReadXml: unable to find the achievement " + achievementName + " in the database.");
                                    return;
                                }
                                AchievementDatatableElement newAchievement = (AchievementDatatableElement)parsedAchievement.Clone();

                                newAchievement.ReadXml(reader);

                                if (newAchievement is AchievementDatatableElement_ExplorationEvent)
                                {
                                    var exploration = newAchievement as AchievementDatatableElement_ExplorationEvent;
                                    // Entries without a valid star system index are discarded.
                                    if ((exploration != null) && (exploration.StarSystemIndex >= 0))
                                    {
                                        StarSystem starSystem = gameService.Game.Galaxy.StarSystems[exploration.StarSystemIndex];

                                        if (exploration.Status == AchievementDatatableElement_Event.EventStatus.InProgress || exploration.Status == AchievementDatatableElement_Event.EventStatus.Pending)
                                        {
                                            currentExplorationAchievements.Add(exploration.StarSystemIndex, exploration);
                                        }
                                        // here we only test if the achievement was Reset (and not Canceled/Ended/Completed)
                                        else if (exploration.Status == AchievementDatatableElement_Event.EventStatus.Reset)
                                        {
                                            // A pending exploration event is also reattached to
                                            // its star system, as generation does through
                                            // ExplorationEvent.
                                            pendingExplorationAchievements.Add(exploration.StarSystemIndex, exploration);
                                            starSystem.ExplorationEvent = exploration;
                                        }
                                    }
                                }
                            }
                            reader.ReadEndElement();
                        }
                        else
                        {
                            reader.Skip();
                        }
                        break;
                    case "OldAchievements":
                        if (reader.IsEmptyElement == false)
                        {
                            reader.ReadStartElement("OldAchievements");
                            reader.MoveToContent();

                            // The property setter can leave the field null, so it is rebuilt here.
                            if (oldAchievements == null)
                                oldAchievements = new Dictionary<Empire, List<StaticString>>();

                            while (reader.NodeType == XmlNodeType.Element && (reader.Name == "OldAchievement" || reader.ReadToNextSibling("OldAchievement")))
                            {
                                // Each element carries its data in attributes: the empire index
                                // and the names joined by ';', so "A;B" becomes two entries.
                                int empireIndex = int.Parse(reader.GetAttribute("EmpireIndex"));
                                var empire      = gameService.Game.Galaxy.Empires[empireIndex];

                                Diagnostics.Assert(empire != null);
                                // Each empire is expected once per save.
                                Diagnostics.Assert(oldAchievements.ContainsKey(empire) == false);

                                string[] achievements = reader.GetAttribute("Achievements").Split(';');
                                Diagnostics.Assert(achievements.Length > 0);

                                List<StaticString> achievementNames = new List<StaticString>();
                                for (int i=0; i < achievements.Length; i++)
                                {
                                    achievementNames.Add(achievements[i]);
                                }

                                oldAchievements.Add(empire, achievementNames);

                                // Skip moves past the element, since its content was taken from
                                // attributes.
                                reader.Skip();
                                reader.MoveToContent();
                            }
                            reader.ReadEndElement();
                        }
                        else
                        {
                            reader.Skip();
                        }
                        break;
                }
            }
            reader.ReadEndElement();
        }
        else
        {
            reader.Skip();
        }
        // -1 remains when the save had no seed element, and the galaxy seed is used instead; only
        // the property is set here.
        if (RandomEventSeed < 0)
            RandomEventSeed = (int)gameService.Game.Galaxy.Seed;
    }

    /// <summary>
    /// Call once after ReadXml: it reinitializes and resets every restored current event in all
    /// three pools. After a fresh GenerateAchievements it does nothing, because only ReadXml clears
    /// the flag.
    /// </summary>
    public void Reset()
    {
        if (executeCurrentAchievements == false)
        {
            ResetCurrentAchievements();
            executeCurrentAchievements = true;
        }
    }

    public void UnloadGame()
    {
    }

    /// <summary>
    /// Writes the seed, the UID counter, every pool and the history. Pending and current entries
    /// share one section per pool, and ReadXml tells them apart by each entry's Status, so the
    /// section and element names here must match the cases in ReadXml.
    /// </summary>
    public void WriteXml(XmlWriter writer)
    {
        writer.WriteElementString("RandomEventSeed", RandomEventSeed.ToString());

        writer.WriteElementString("NextAchievementUID", NextAchievementUID.ToString());

        writer.WriteStartElement("CurrentAchievements");
        for (int i = 0; i < pendingAchievements.Count; i++)
        {
            writer.WriteStartElement("Achievement");
            pendingAchievements[i].WriteXml(writer);
            writer.WriteEndElement();
        }
        for (int i = 0; i < currentAchievements.Count; ++i)
        {
            writer.WriteStartElement("Achievement");
            currentAchievements[i].WriteXml(writer);
            writer.WriteEndElement();
        }
        writer.WriteEndElement();

        writer.WriteStartElement("GalaxyFXAchievements");
        for (int i = 0; i < pendingGalaxyFXAchievements.Count; i++)
        {
            writer.WriteStartElement("Achievement");
            pendingGalaxyFXAchievements[i].WriteXml(writer);
            writer.WriteEndElement();
        }
        for (int i = 0; i < currentGalaxyFXAchievements.Count; ++i)
        {
            writer.WriteStartElement("Achievement");
            currentGalaxyFXAchievements[i].WriteXml(writer);
            writer.WriteEndElement();
        }
        writer.WriteEndElement();

        writer.WriteStartElement("ExplorationAchievements");
        foreach (AchievementDatatableElement exploration in pendingExplorationAchievements.Values)
        {
            writer.WriteStartElement("Achievement");
            exploration.WriteXml(writer);
            writer.WriteEndElement();
        }
        foreach (AchievementDatatableElement exploration in currentExplorationAchievements.Values)
        {
            writer.WriteStartElement("Achievement");
            exploration.WriteXml(writer);
            writer.WriteEndElement();
        }
        writer.WriteEndElement();


        writer.WriteStartElement("OldAchievements");
        foreach (var pair in oldAchievements)
        {
            writer.WriteStartElement("OldAchievement");
            writer.WriteAttributeString("EmpireIndex", pair.Key.Index.ToString());

            // Joins the names with ';', so A, B and C become "A;B;C", which ReadXml splits back.
            string achievements = string.Empty;
            for (int i = 0; i < pair.Value.Count; i++)
            {
                achievements += pair.Value[i];
                if (i != pair.Value.Count - 1)
                    achievements += ";";
            }
            writer.WriteAttributeString("Achievements", achievements);

            writer.WriteEndElement();
        }
        writer.WriteEndElement();
    }
    #endregion

    #region Private methods

    /// <summary>
    /// Returns the entry whose UID matches, searching the options of interactive events for entries
    /// that do not match directly. A direct match stops the scan; an option match is kept but the
    /// scan continues, so a later direct match or later matching option replaces it. Null when
    /// nothing matches.
    /// </summary>
    private AchievementDatatableElement GetAchievementByUID(List<AchievementDatatableElement> listToScan, int uid)
    {
        AchievementDatatableElement pendingAchievement = null;
        for (int i = 0; i < listToScan.Count; i++)
        {
            if (listToScan[i].UID == uid)
            {
                pendingAchievement = listToScan[i];
                break;
            }
            else
            {
                // We test directly the interactive event options as a standard event.
                var interactiveEvent = listToScan[i] as AchievementDatatableElement_InteractiveEvent;
                if (interactiveEvent != null)
                {
                    foreach (var pair in interactiveEvent.EmpiresChoices)
                    {
                        if ((pair.Value != null) && (pair.Value.UID == uid))
                        {
                            pendingAchievement = pair.Value;
                        }
                    }
                }
            }
        }
        return pendingAchievement;
    }

    /// <summary>
    /// Finds an entry by name. With no owner, the first entry with that name wins. With an owner,
    /// only AchievementDatatableElement_Event entries that are global (EmpireIndex -1) or owned by
    /// that empire qualify, and other same-named entries are passed over. When
    /// scanInteractiveEventOptions is true, options of differently named interactive events are
    /// searched as well, and an acceptable option is returned at once, even if a direct match would
    /// come later in the list.
    /// </summary>
    private AchievementDatatableElement GetAchievementByName(List<AchievementDatatableElement> listToScan, StaticString achievementName, Empire owner = null, bool scanInteractiveEventOptions = false)
    {
        AchievementDatatableElement pendingAchievement = null;
        for (int i = 0; i < listToScan.Count; i++)
        {
            if (listToScan[i].Name == achievementName)
            {
                if (owner == null)
                {
                    pendingAchievement = listToScan[i];
                    break;
                }

                var pendingEvent = listToScan[i] as AchievementDatatableElement_Event;
                if (pendingEvent != null)
                {
                    // We get global or empire specific event
                    if (pendingEvent.EmpireIndex == -1 || pendingEvent.EmpireIndex == owner.Index)
                    {
                        pendingAchievement = listToScan[i];
                        break;
                    }
                }
            }
            else
            {
                if (scanInteractiveEventOptions == true)
                {
                    // We test eventually interactive event options
                    var interactiveEvent = listToScan[i] as AchievementDatatableElement_InteractiveEvent;
                    if (interactiveEvent != null)
                    {
                        foreach (var pair in interactiveEvent.EmpiresChoices)
                        {
                            if ((pair.Value != null) && (pair.Value.Name == achievementName))
                            {
                                // We get the correct option
                                if (owner == null)
                                {
                                    return pair.Value;
                                }

                                if (pair.Value.EmpireIndex == -1 || pair.Value.EmpireIndex == owner.Index)
                                {
                                    return pair.Value;
                                }
                            }
                        }
                    }
                }
            }
        }
        return pendingAchievement;
    }

    /// <summary>
    /// Called from Reset after a load: every current entry in all three pools is initialized and
    /// then reset, while pending entries are left as they are.
    /// </summary>
    private void ResetCurrentAchievements()
    {
        foreach (AchievementDatatableElement current in currentAchievements)
        {
            current.InitialiazeAchievement();
            current.Reset();
        }

        foreach (AchievementDatatableElement current in currentGalaxyFXAchievements)
        {
            current.InitialiazeAchievement();
            current.Reset();
        }

        foreach (AchievementDatatableElement current in currentExplorationAchievements.Values)
        {
            current.InitialiazeAchievement();
            current.Reset();
        }
    }

    /// <summary>
    /// Executes every current event; one that returns false is queued for removal at the next
    /// EndTurn instead of removed now, which keeps list indexes and the dictionary enumeration
    /// valid.
    /// </summary>
    private void ExecuteAchievements()
    {
        // We disable add/remove from an achievement during execution.
        // First because it modify principal list and currentCount, which will cause some inconsistency.
        // Second because and it's may be useless.
        isRunningRandomEventsExecution = true;

        // Count is read on every step, so an event appended by ActivateAchievementForEmpire during
        // this loop is executed before the loop ends.
        for (int i = 0; i < currentAchievements.Count; i++)
        {
            AchievementDatatableElement current = currentAchievements[i];
            if (current.Execute() == false)
            {
                currentAchievementsToRemove.Add(current);
            }
        }

        // The flag covers only the random-event list; galaxy FX and exploration execution run with
        // it cleared.
        isRunningRandomEventsExecution = false;

        for (int i = 0; i < currentGalaxyFXAchievements.Count; i++)
        {
            AchievementDatatableElement current = currentGalaxyFXAchievements[i];
            if (current.Execute() == false)
            {
                currentGalaxyFXAchievementsToRemove.Add(current);
            }
        }

        // The dictionary is being enumerated, so keys to drop are collected rather than removed,
        // which would break the enumeration.
        foreach (KeyValuePair<int, AchievementDatatableElement> exploration in currentExplorationAchievements)
        {
            if (exploration.Value.Execute() == false)
            {
                currentExplorationAchievementKeysToRemove.Add(exploration.Key);
            }
        }
    }

    /// <summary>
    /// Applies the queued removals for all three pools and empties the queues; EndTurn runs it
    /// first. Removing an entry no longer present has no effect.
    /// </summary>
    private void RemoveEndedAchievements()
    {
        for (int i = 0; i < currentAchievementsToRemove.Count; i++)
        {
            currentAchievements.Remove(currentAchievementsToRemove[i]);
        }
        currentAchievementsToRemove.Clear();

        for (int i = 0; i < currentGalaxyFXAchievementsToRemove.Count; i++)
        {
            currentGalaxyFXAchievements.Remove(currentGalaxyFXAchievementsToRemove[i]);
        }
        currentGalaxyFXAchievementsToRemove.Clear();

        for (int i = 0; i < currentExplorationAchievementKeysToRemove.Count; i++)
        {
            currentExplorationAchievements.Remove(currentExplorationAchievementKeysToRemove[i]);
        }
        currentExplorationAchievementKeysToRemove.Clear();
    }

    /// <summary>
    /// Generates exploration events for a new game: it picks weighted event types, one per selected
    /// star system, then hands them to the systems in random order and stores them as pending,
    /// keyed by system index. Pirates-tagged entries are left out when pirates are disabled.
    /// </summary>
    private void GenerateExplorationEvents()
    {
        pendingExplorationAchievements.Clear();
        currentExplorationAchievements.Clear();
        currentExplorationAchievementKeysToRemove.Clear();

        bool enablePiratesEvents = (gameService.GameInfo.GameSettings.PiratesDifficulty != "PiratesDifficultyNoPirates");

        IAchievementElementDatatable achievementDb = _Datatables.GetDatatable<IAchievementElementDatatable>();
        Diagnostics.Assert(null != achievementDb);

        AchievementDatatableElement[] randomEvents = achievementDb.GetElementsByCategory("ExplorationEvent");
        Diagnostics.Assert(randomEvents != null);

        List<AchievementDatatableElement> randomEventList = new List<AchievementDatatableElement>();
        for (int i = 0; i < randomEvents.Length; i++)
        {
            if (!enablePiratesEvents && randomEvents[i].HasTag("Pirates"))
                continue;

            // Copies are collected because the weight bookkeeping below changes RandWeight on
            // these entries.
            randomEventList.Add((AchievementDatatableElement)randomEvents[i].Clone());
        }

        // No eligible event types means no exploration events at all.
        if (randomEventList.Count == 0)
            return;

        int totalWeight = 0;
        for (int i = 0; i < randomEventList.Count; i++)
        {
            AchievementDatatableElement_RandomEvent randomEvent = randomEventList[i] as AchievementDatatableElement_RandomEvent;
            if (randomEvent != null)
                totalWeight += randomEvent.RandWeight;
        }

        System.Random random = this.randomEvent;

        int systemsToSelectCount = 0;
        // The systems are chosen before any event is drawn, consuming the shared generator in that
        // order.
        List<StarSystem> starSystemsToParse = BuildExplorationEventsSystemsList(random, out systemsToSelectCount);
        // Zero means exploration rewards are off; the list is then null and never used.
        if (systemsToSelectCount == 0)
            return;

        int selectionIteration = 0;
        List<AchievementDatatableElement_ExplorationEvent> remainingEventsToDispatch = new List<AchievementDatatableElement_ExplorationEvent>(systemsToSelectCount);
        for(; selectionIteration < systemsToSelectCount; selectionIteration++)
        {
            // Building an event for this selected star system
            int randomValue = random.Next(0, totalWeight + 1);
            AchievementDatatableElement_RandomEvent randomEvent = null;
            
            int b = 0;
            for (int i = 0; i < randomEventList.Count; i++)
            {
                AchievementDatatableElement_RandomEvent current = randomEventList[i] as AchievementDatatableElement_RandomEvent;
                if (current == null)
                    continue;

                if (randomValue >= b && randomValue <= b + current.RandWeight)
                {
                    randomEvent = current;
                    break;
                }
                else
                {
                    b += current.RandWeight;
                }
            }

            // Only picks that are exploration events add an entry to dispatch.
            if (randomEvent is AchievementDatatableElement_ExplorationEvent)
            {
                AchievementDatatableElement_ExplorationEvent newEvent = (AchievementDatatableElement_ExplorationEvent)randomEvent.Clone();
                newEvent.StarSystemIndex = -1;
                newEvent.EmpireIndex     = -1;
                newEvent.BeginAtTurn     = -1;
                newEvent.UID             = NextAchievementUID++;

                remainingEventsToDispatch.Add(newEvent);

                //Adding a common notoriety model (?)
                for (int i = 0; i < randomEventList.Count; i++)
                {
                    // After each pick every other type gains 1 weight and the total grows by 1:
                    // picking the first of weights 3 and 5 leaves 3 and 6 with total 9, so
                    // repeating a type grows less likely.
                    if (randomEventList[i].Name == randomEvent.Name)
                        continue;

                    AchievementDatatableElement_RandomEvent current = randomEventList[i] as AchievementDatatableElement_RandomEvent;
                    if (current == null)
                        continue;

                    current.RandWeight++;
                    totalWeight++;
                }
            }
        }

        for (int i = 0; i < starSystemsToParse.Count; i++)
        {
            StarSystem system = starSystemsToParse[i];
            // Assigning to the current star system a random event description
            int selected = random.Next(0, remainingEventsToDispatch.Count);
            AchievementDatatableElement_ExplorationEvent randomEvent = remainingEventsToDispatch[selected];

            randomEvent.StarSystemIndex = system.Index;
            pendingExplorationAchievements.Add(system.Index, randomEvent);
            // ComputeExplorationEvent clears this reference when the event activates.
            system.ExplorationEvent = randomEvent;

            remainingEventsToDispatch.RemoveAt(selected);
        }
    }

    /// <summary>
    /// Selects the star systems that will carry exploration events and reports how many. The share
    /// of non-home systems comes from the ExplorationGalaxyPercent setting through registry values;
    /// the no-rewards setting returns null with a count of 0, and an unmatched setting keeps 0.5.
    /// Home systems are never selected.
    /// </summary>
    private List<StarSystem> BuildExplorationEventsSystemsList(System.Random random, out int systemsToSelectCount)
    {
        float explorationGalaxyPercentValue = 0.5f;
        systemsToSelectCount = 0;
        switch (gameService.GameInfo.GameSettings.ExplorationGalaxyPercent)
        {
            case "ExplorationGalaxyPercentNoRewards":
                return null;

            case "ExplorationGalaxyPercentFew":
                explorationGalaxyPercentValue = gameService.GameInfo.Registry.GetValue<float>("/Game/ExplorationRewards/GalaxySizePercent/Few", 0.25f);
   				break;
            case "ExplorationGalaxyPercentAverage":
                explorationGalaxyPercentValue = gameService.GameInfo.Registry.GetValue<float>("/Game/ExplorationRewards/GalaxySizePercent/Average", 0.50f);
   				break;
            case "ExplorationGalaxyPercentMany":
                explorationGalaxyPercentValue = gameService.GameInfo.Registry.GetValue<float>("/Game/ExplorationRewards/GalaxySizePercent/Many", 0.75f);
   				break;
            case "ExplorationGalaxyPercentFull":
                explorationGalaxyPercentValue = gameService.GameInfo.Registry.GetValue<float>("/Game/ExplorationRewards/GalaxySizePercent/Full", 1.0f);
				break;
            default:
                break;
    	}

        // Create a list of all available star systems (with no home systems)
        bool shouldBalanceStarSystems = false;
        if (gameService.GameInfo.GalaxyConfiguration["StarPopulationsBalancing"] == "BalancedPerfect")
        {
            shouldBalanceStarSystems = true;
        }

        int availableSystemsCount = gameService.Game.Galaxy.StarSystems.Length - gameService.Game.Galaxy.HomeSystems.Length;
        // Forty systems with 8 home systems at 0.5 give 16; a result of 0 is raised to 1.
        systemsToSelectCount = Mathf.RoundToInt(availableSystemsCount * explorationGalaxyPercentValue);
        if (systemsToSelectCount == 0) // To ensure we select one system at minimum
            systemsToSelectCount = 1;

        List<StarSystem> starSystemsToParse = new List<StarSystem>();
        // Region balancing applies only to perfectly balanced galaxies, and only when not every
        // available system is wanted.
        if (shouldBalanceStarSystems == true && systemsToSelectCount != availableSystemsCount)
        {
            // The selection should be balanced between regions and we're not selecting all systems
            int regionsCount = gameService.Game.Galaxy.Regions.Length;
            // 16 systems over 5 regions give 3 per region and at most 15 in total; with more
            // regions than systems each region still gets 1, so the total can exceed the requested
            // count.
            int systemsPerRegion = Mathf.FloorToInt((float)systemsToSelectCount / (float)regionsCount) ;
            if (systemsPerRegion == 0) // To insure we select at least one system per region if systemstoselectcount < regionscount
                systemsPerRegion = 1;

            for (int i = 0; i < gameService.Game.Galaxy.Regions.Length; ++i)
            {
                int currentSelectedSystemIndex = 0;
                List<StarSystem> availableRegionSystems = new List<StarSystem>(gameService.Game.Galaxy.Regions[i].StarSystems);
                
                while (currentSelectedSystemIndex < systemsPerRegion)
                {
                    // A region with too few eligible systems simply contributes fewer.
                    if (availableRegionSystems.Count == 0)
                        break;

                    int selectedIndex = random.Next(0, availableRegionSystems.Count);
                    StarSystem selectedSystem = availableRegionSystems[selectedIndex];

                    // isHomeSystem starts true and turns false when the drawn system's index
                    // appears in HomeSystems; false means the system is discarded and another draw
                    // is made.
                    bool isHomeSystem = true;
                    for (int j = 0; j < gameService.Game.Galaxy.HomeSystems.Length; j++)
                    {
                        if (gameService.Game.Galaxy.HomeSystems[j] == selectedSystem.Index)
                        {
                            isHomeSystem = false;
                            break;
                        }
                    }

                    if (isHomeSystem == false)
                    {
                        availableRegionSystems.RemoveAt(selectedIndex);
                        continue;
                    }

                    availableRegionSystems.RemoveAt(selectedIndex);
                    starSystemsToParse.Add(selectedSystem);
                    currentSelectedSystemIndex++;
                }
            }

            // The count returned is what was actually selected, which may differ from the target.
            systemsToSelectCount = starSystemsToParse.Count;
        }
        else
        {
            int currentSelectedSystemIndex = 0;
            // Draws without replacement from all systems until the target is reached or the list
            // runs out, discarding home systems as they are drawn.
            List<StarSystem> availableSystems = new List<StarSystem>(gameService.Game.Galaxy.StarSystems);

            while (currentSelectedSystemIndex < systemsToSelectCount)
            {
                if (availableSystems.Count == 0)
                    break;

                int selectedIndex = random.Next(0, availableSystems.Count);
                StarSystem selectedSystem = availableSystems[selectedIndex];

                bool isHomeSystem = true;
                for (int j = 0; j < gameService.Game.Galaxy.HomeSystems.Length; j++)
                {
                    if (gameService.Game.Galaxy.HomeSystems[j] == selectedSystem.Index)
                    {
                        isHomeSystem = false;
                        break;
                    }
                }

                if (isHomeSystem == false)
                {
                    availableSystems.RemoveAt(selectedIndex);
                    continue;
                }

                availableSystems.RemoveAt(selectedIndex);
                starSystemsToParse.Add(selectedSystem);
                currentSelectedSystemIndex++;
            }
        }
        return starSystemsToParse;
    }

    /// <summary>
    /// Generates galaxy FX events for a new game: each entry of the GalaxyFXEvent category goes to
    /// either a permanent or a temporary weighted list, and a size-dependent number is drawn from
    /// each into pendingGalaxyFXAchievements.
    /// </summary>
    private void GenerateGalaxyFXEvents()
    {
        pendingGalaxyFXAchievements.Clear();
        currentGalaxyFXAchievements.Clear();
        currentGalaxyFXAchievementsToRemove.Clear();
        
        IAchievementElementDatatable achievementDatatable = _Datatables.GetDatatable<IAchievementElementDatatable>();
        Diagnostics.Assert(null != achievementDatatable);

        AchievementDatatableElement[] randomEvents = achievementDatatable.GetElementsByCategory("GalaxyFXEvent");
        Diagnostics.Assert(randomEvents != null);
        // Running weight totals: index 0 for permanent events, index 1 for temporary ones.
        int[] nbGalaxyFXEventType = new int[2];
        // Create a list with range

        List<RandomEventData> permanentGalaxyFXEvents = new List<RandomEventData>();
        List<RandomEventData> temporaryGalaxyFXEvents = new List<RandomEventData>();

        for (int i = 0; i < randomEvents.Length; i++)
        {

            AchievementDatatableElement_RandomEvent randomEvent = randomEvents[i] as AchievementDatatableElement_RandomEvent;

            if (randomEvent != null)
            {
                RandomEventData randomEventData = new RandomEventData();
                randomEventData.RandomEvent = randomEvent;

                AchievementDatatableElement_GalaxyFXEvent galaxyFXEvent = randomEventData.RandomEvent as AchievementDatatableElement_GalaxyFXEvent;

                // Every entry whose type is not PermanentEvent goes to the temporary list.
                if (galaxyFXEvent.GalaxyFXEventType == AchievementDatatableElement_GalaxyFXEvent.GalaxyFXEventTypes.PermanentEvent)
                {
                    randomEventData.Range = new Range(nbGalaxyFXEventType[0], nbGalaxyFXEventType[0] + randomEvent.RandWeight - 1);
                    nbGalaxyFXEventType[0] += randomEvent.RandWeight;
                    permanentGalaxyFXEvents.Add(randomEventData);
                }
                else
                {
                    randomEventData.Range = new Range(nbGalaxyFXEventType[1], nbGalaxyFXEventType[1] + randomEvent.RandWeight - 1);
                    nbGalaxyFXEventType[1] += randomEvent.RandWeight;
                    temporaryGalaxyFXEvents.Add(randomEventData);
                }
            }
        }

        Registry registry = gameService.GameInfo.Registry;
        Diagnostics.Assert(null != registry);

        System.Random random = randomEvent;
        
        string sizeValue;
        // A galaxy without a size entry is treated as medium.
        if (gameService.GameInfo.GalaxyConfiguration.TryGetValue("GalaxySize", out sizeValue) == false)
            sizeValue = "GalaxySizeMedium";
        // Strips the prefix, so "GalaxySizeMedium" becomes "Medium" and the key ends in
        // "PermanentEventsOnMedium".
        sizeValue = sizeValue.Remove(0, "GalaxySize".Length);
        
        // Up to this many permanent events, 2 by default; RandomEventGeneration never returns more
        // than its list holds.
        int nb = gameService.GameInfo.Registry.GetValue<int>("/View/Views/GalaxyView/GalaxyFXEvent/PermanentEventsOn" + sizeValue, 2);
        // -1 leaves these events without an owning empire.
        List<AchievementDatatableElement_RandomEvent> generatedEvents = RandomEventGeneration(permanentGalaxyFXEvents, nb, -1, random);
        if (generatedEvents != null)
        {
            for (int i = 0; i < generatedEvents.Count; i++)
            {
                // Permanent events start at turn 0, replacing the turn drawn by
                // RandomEventGeneration.
                AchievementDatatableElement_GalaxyFXEvent newPendingAchievement = (AchievementDatatableElement_GalaxyFXEvent)generatedEvents[i].Clone();
                newPendingAchievement.BeginAtTurn   = 0; // can use gameService.GameInfo.Turn anymore, cause gameinfo is nothing until first update
                newPendingAchievement.UID = NextAchievementUID++;

                pendingGalaxyFXAchievements.Add(newPendingAchievement);
            }
            generatedEvents.Clear();
        }

        nb = gameService.GameInfo.Registry.GetValue<int>("/View/Views/GalaxyView/GalaxyFXEvent/TemporaryEventsOn" + sizeValue, 2);
        generatedEvents = RandomEventGeneration(temporaryGalaxyFXEvents, nb, -1, random);

        if (generatedEvents != null)
        {
            for (int i = 0; i < generatedEvents.Count; i++)
            {
                // No start turn is set here for temporary events.
                AchievementDatatableElement_GalaxyFXEvent newPendingAchievement = (AchievementDatatableElement_GalaxyFXEvent)generatedEvents[i].Clone();
                newPendingAchievement.UID = NextAchievementUID++;
                pendingGalaxyFXAchievements.Add(newPendingAchievement);
            }
            generatedEvents.Clear();
        }
    }

    /// <summary>
    /// Generates the random events of a new game into pendingAchievements. Eligible entries (not
    /// exploration events, not excluded, pirate-only ones only when pirates are enabled) are sorted
    /// into six weighted lists: global, positive faction and negative faction, each split into
    /// normal and interactive. Counts are drawn from registry ranges; global normal events are then
    /// copied once per empire, global interactive events once without an owner, and each empire
    /// gets its own positive and negative faction events.
    /// </summary>
    private void GenerateRandomEvents()
    {
        pendingAchievements.Clear();
        currentAchievements.Clear();
        currentAchievementsToRemove.Clear();

        IAchievementElementDatatable achievementDatatable = _Datatables.GetDatatable<IAchievementElementDatatable>();
        Diagnostics.Assert(null != achievementDatatable);

        // All datatable entries are considered, not one category; the type checks below filter
        // them.
        AchievementDatatableElement[] randomEvents = achievementDatatable.GetValues();
        Diagnostics.Assert(randomEvents != null);

        // Creates 6 list with range

        List<RandomEventData> globalEventList        = new List<RandomEventData>();
        List<RandomEventData> globalInteractiveEventList = new List<RandomEventData>();

        List<RandomEventData> fPositiveEventList      = new List<RandomEventData>();
        List<RandomEventData> fPositiveInteractiveEventList = new List<RandomEventData>();

        List<RandomEventData> fNegativeEventList      = new List<RandomEventData>();
        List<RandomEventData> fNegativeInteractiveEventList = new List<RandomEventData>();

        bool enablePiratesEvents = (gameService.GameInfo.GameSettings.PiratesDifficulty != "PiratesDifficultyNoPirates");
        
        int[] nbType = new int[6];

        for (int i = 0; i < randomEvents.Length; i++)
        {
            if (enablePiratesEvents == false && randomEvents[i].HasTag(AchievementDatatableElement.Tag_WithPiratesOnly))
            {
                continue;
            }

            if (randomEvents[i].HasTag(AchievementDatatableElement.Tag_ExcludeFromRandomGeneration))
            {
                continue;
            }

            AchievementDatatableElement_RandomEvent randomEvent = randomEvents[i] as AchievementDatatableElement_RandomEvent;

            if (randomEvent != null && (randomEvent is AchievementDatatableElement_ExplorationEvent) == false)
            {
                RandomEventData randomEventData = new RandomEventData();
                randomEventData.RandomEvent = randomEvent;

                switch (randomEvent.RandomEventType)
                {
                    case AchievementDatatableElement_RandomEvent.RandomEventTypes.GlobalEvent:
                        if (!(randomEvent is AchievementDatatableElement_InteractiveEvent))
                        {
                            randomEventData.Range = new Range(nbType[0], nbType[0] + randomEvent.RandWeight - 1);
                            nbType[0] += randomEvent.RandWeight;
                            globalEventList.Add(randomEventData);
                        }
                        else
                        {
                            randomEventData.Range = new Range(nbType[1], nbType[1] + randomEvent.RandWeight - 1);
                            nbType[1] += randomEvent.RandWeight;
                            globalInteractiveEventList.Add(randomEventData);
                        }
                        break;

                    case AchievementDatatableElement_RandomEvent.RandomEventTypes.PositiveFactionEvent:
                        if (!(randomEvent is AchievementDatatableElement_InteractiveEvent))
                        {
                            randomEventData.Range = new Range(nbType[2], nbType[2] + randomEvent.RandWeight - 1);
                            nbType[2] += randomEvent.RandWeight;
                            fPositiveEventList.Add(randomEventData);
                        }
                        else
                        {
                            randomEventData.Range = new Range(nbType[3], nbType[3] + randomEvent.RandWeight - 1);
                            nbType[3] += randomEvent.RandWeight;
                            fPositiveInteractiveEventList.Add(randomEventData);
                        }
                        break;
                    case AchievementDatatableElement_RandomEvent.RandomEventTypes.NegativeFactionEvent:
                        if (!(randomEvent is AchievementDatatableElement_InteractiveEvent))
                        {
                            randomEventData.Range = new Range(nbType[4], nbType[4] + randomEvent.RandWeight - 1);
                            nbType[4] += randomEvent.RandWeight;
                            fNegativeEventList.Add(randomEventData);
                        }
                        else
                        {
                            randomEventData.Range = new Range(nbType[5], nbType[5] + randomEvent.RandWeight - 1);
                            nbType[5] += randomEvent.RandWeight;
                            fNegativeInteractiveEventList.Add(randomEventData);
                        }
                        break;
                }
            }
        }

        Registry registry = gameService.GameInfo.Registry;
        Diagnostics.Assert(null != registry);

        // This game-speed-dependent value widens the ranges below.
        float additiveValue = registry.GetValue<float>("/Game/RandomEventFactors/AdditiveValue_" + gameService.GameInfo.GameSpeed, 1.0f);

        Range globalEventsMinMax = new Range();
        globalEventsMinMax.Min = registry.GetValue<float>("/Game/RandomEventFactors/GlobalRandomEventNumbersMin", 2.0f);
        globalEventsMinMax.Max = registry.GetValue<float>("/Game/RandomEventFactors/GlobalRandomEventNumbersMax", 3.0f);
        // Only the global maximum gets it, whereas the faction range shifts both ends.
        globalEventsMinMax.Max += additiveValue;

        // 0.33 to get more normal events
        float globalInteractiveEventRatio = registry.GetValue<float>("/Game/RandomEventFactors/GlobalInteractiveRandomEventRatio", 0.33f);

        Range faction = new Range();
        faction.Min = registry.GetValue<float>("/Game/RandomEventFactors/FactionRandomEventNumbersMin", 0.0f);
        faction.Max = registry.GetValue<float>("/Game/RandomEventFactors/FactionRandomEventNumbersMax", 2.0f);
        faction.Min += additiveValue;
        faction.Max += additiveValue;

        // 0.33 to get more normal events
        float factionInteractiveEventRatio = registry.GetValue<float>("/Game/RandomEventFactors/FactionInteractiveRandomEventRatio", 0.33f);

        System.Random random = randomEvent;

        // How many interactive and normal events?
        int nbFaction = random.Next((int)faction.Min, (int)faction.Max + 1);
        // The interactive share is rounded: 3 × 0.33 = 0.99 gives 1, and 1 × 0.33 gives 0.
        int nbFactionInteractive = Mathf.RoundToInt(nbFaction * factionInteractiveEventRatio);
        
        int nbGlobal = random.Next((int)globalEventsMinMax.Min, (int)globalEventsMinMax.Max + 1);
        int nbGlobalInteractive = Mathf.RoundToInt(nbGlobal * globalInteractiveEventRatio);

        // Global: no faction specified
        List<AchievementDatatableElement_RandomEvent> events = RandomEventGeneration(globalEventList, nbGlobal - nbGlobalInteractive, -1, random);
        if (events != null)
        {
            for (int j = 0; j < events.Count; j++)
            {
                // Each drawn global event is cloned for every empire with EmpireIndex set to that
                // empire, so each empire tracks its own copy.
                for (int each = 0; each < gameService.Game.Galaxy.Empires.Length; each++)
                {
                    AchievementDatatableElement_RandomEvent newPendingAchievement = (AchievementDatatableElement_RandomEvent)events[j].Clone();
                    newPendingAchievement.EmpireIndex = each;
                    newPendingAchievement.UID = NextAchievementUID++;
                    pendingAchievements.Add(newPendingAchievement);
                }
            }
        }

        List<AchievementDatatableElement_RandomEvent> interactiveEvents = RandomEventGeneration(globalInteractiveEventList, nbGlobalInteractive, -1, random);
        if (interactiveEvents != null)
        {
            for (int j = 0; j < interactiveEvents.Count; j++)
            {
                AchievementDatatableElement_RandomEvent newPendingAchievement = (AchievementDatatableElement_RandomEvent)interactiveEvents[j].Clone();
                // Interactive global events get a single copy with EmpireIndex -1.
                newPendingAchievement.EmpireIndex = -1;
                newPendingAchievement.UID = NextAchievementUID++;
                pendingAchievements.Add(newPendingAchievement);
            }
        }

        // Per faction
        for (int i = 0; i < gameService.Game.Galaxy.Empires.Length; i++)
        {
            // Normal and interactive draws are merged, and either can be null when its list is
            // empty.
            List<AchievementDatatableElement_RandomEvent> generatedEvents     = RandomEventGeneration(fPositiveEventList, nbFaction - nbFactionInteractive, i, random);
            List<AchievementDatatableElement_RandomEvent> interactiveList = RandomEventGeneration(fPositiveInteractiveEventList, nbFactionInteractive, i, random);
            if (generatedEvents == null)
                generatedEvents = interactiveList;
            else if (interactiveList != null)
                generatedEvents.AddRange(interactiveList);
            if (generatedEvents != null)
            {
                for (int j = 0; j < generatedEvents.Count; j++)
                {
                    AchievementDatatableElement_RandomEvent newPendingAchievement = (AchievementDatatableElement_RandomEvent)generatedEvents[j].Clone();
                    newPendingAchievement.UID = NextAchievementUID++;
                    pendingAchievements.Add(newPendingAchievement);
                }
                generatedEvents.Clear();
            }

            // Negative faction events follow the same steps with the same counts.
            generatedEvents = RandomEventGeneration(fNegativeEventList, nbFaction - nbFactionInteractive, i, random);
            interactiveList = RandomEventGeneration(fNegativeInteractiveEventList, nbFactionInteractive, i, random);
            if (generatedEvents == null)
                generatedEvents = interactiveList;
            else if (interactiveList != null)
                generatedEvents.AddRange(interactiveList);
            if (generatedEvents != null)
            {
                for (int j = 0; j < generatedEvents.Count; j++)
                {
                    AchievementDatatableElement_RandomEvent newPendingAchievement = (AchievementDatatableElement_RandomEvent)generatedEvents[j].Clone();
                    newPendingAchievement.UID = NextAchievementUID++;
                    pendingAchievements.Add(newPendingAchievement);
                }
                generatedEvents.Clear();
            }
        }
    }

    /// <summary>
    /// Computes spreadingLimit, the turn window for random event starts. The game-speed registry
    /// keys are written into the registry first, so the reads below see speed-specific values. With
    /// a factor offset of 0 and no GameTurn condition, the window is 20 to 300 + 50 = 350.
    /// </summary>
    private void InitializeSpreadingLimit()
    {
        IDatatable<GameSpeedFactor> gameSpeedFactorDb = _Datatables.GetDatatable<IDatatable<GameSpeedFactor>>();
        Diagnostics.Assert(gameSpeedFactorDb != null);

        // Determining spreading limit.
        Registry registry = gameService.GameInfo.Registry;
        Diagnostics.Assert(null != registry);

        GameSpeedFactor gameSpeedFactor = gameSpeedFactorDb.GetValue(gameService.GameInfo.GameSpeed);
        if (gameSpeedFactor != null && gameSpeedFactor.RegistryKeys != null)
        {
            foreach (GameFactor.RegistryKey registryValue in gameSpeedFactor.RegistryKeys)
            {
                registry.SetValue(registryValue.Path, registryValue.Value.ToString());
            }
        }

        // The default maximum turn to do victory is 300.
        float victoryMaximumTurnLimit = 300; 

        // The registry value is an offset, so 0.5 makes every limit below 1.5 times larger.
        float timeVictorySpeedFactor = 1.0f + registry.GetValue<float>(Condition.RE_TimeVictorySpeedFactor, 0.0f);

        // Rounded up, so 20 × 1.5 gives 30 and 50 × 1.5 gives 75.
        int limitMin = Mathf.CeilToInt(registry.GetValue<float>("/Game/RandomEventFactors/MinimumTurn", 20) * timeVictorySpeedFactor);
        int limitMax = Mathf.CeilToInt(registry.GetValue<float>("/Game/RandomEventFactors/MaximumTurnLimit", 50) * timeVictorySpeedFactor);

        // try to [get] max turn limit setted by choosed victory condition - default speed state.
        IAchievementElementDatatable achievementDb = _Datatables.GetDatatable<IAchievementElementDatatable>();
        Diagnostics.Assert(null != achievementDb);

        AchievementDatatableElement achievement = achievementDb.GetValue("ScoreVictory");
        Diagnostics.Assert(achievement != null);

        // The ScoreVictory entry's GameTurn condition, scaled by the same factor, replaces the 300
        // default; if several exist the last one wins.
        for (int j = 0; j < achievement.Conditions.Count; j++)
        {
            if (achievement.Conditions[j].Name == "GameTurn")
                victoryMaximumTurnLimit = achievement.Conditions[j].Value * timeVictorySpeedFactor;
        }

        // The upper bound adds limitMax after the victory turn, so events can still start beyond
        // it.
        spreadingLimit = new Range(limitMin, victoryMaximumTurnLimit + limitMax);
    }

    /// <summary>
    /// Draws up to maxValue distinct events from a weighted list whose Range blocks run
    /// contiguously from the first entry's Min to the last entry's Max. Returns null for an empty
    /// list, otherwise a list that is empty when maxValue is 0 or less. Each pick gets a
    /// BeginAtTurn within spreadingLimit and the given empireIndex, written onto the list entry
    /// itself, and the callers clone the results right after.
    /// </summary>
    private List<AchievementDatatableElement_RandomEvent> RandomEventGeneration(List<RandomEventData> randomEventList, int maxValue, int empireIndex, System.Random random)
    {
        if (randomEventList.Count > 0)
        {
            Diagnostics.Assert(random != null, "[AchievementManager] RandomEventGeneration: random parameter is null");

            List<AchievementDatatableElement_RandomEvent> eventList = new List<AchievementDatatableElement_RandomEvent>();
            Range totalRange = new Range(randomEventList[0].Range.Min, randomEventList[randomEventList.Count - 1].Range.Max);

            // Stops at maxValue or at the number of distinct entries, so asking for 5 from a list
            // of 3 returns 3.
            while (eventList.Count < maxValue && eventList.Count < randomEventList.Count)
            {
                // Weights 2 and 3 give blocks 0..1 and 2..4 and draws in 0..4, where a draw of 3
                // picks the second entry; a weight of 0 yields a block whose Max is below its Min,
                // so that entry is never picked.
                int nb = random.Next((int)totalRange.Min, (int)totalRange.Max + 1);

                AchievementDatatableElement_RandomEvent randomEvent = null;
                for (int i = 0; i < randomEventList.Count; i++)
                {
                    if (randomEventList[i].Range.Min <= nb)
                    {
                        if (nb <= randomEventList[i].Range.Max)
                        {
                            randomEvent = randomEventList[i].RandomEvent;
                            break;
                        }
                    }
                }

                // A repeated pick is discarded and the draw is made again, so entries are unique
                // within one result.
                if (randomEvent != null && eventList.Contains(randomEvent) == false)
                {
                    // The window is inclusive, so the default 20..350 gives turns 20 through 350.
                    randomEvent.BeginAtTurn = random.Next((int)spreadingLimit.Min, (int)spreadingLimit.Max + 1);
                    randomEvent.EmpireIndex = empireIndex;
                    eventList.Add(randomEvent);
                }
            }
            return eventList;
        }
        return null;
    }

    #endregion
    #endregion
}
