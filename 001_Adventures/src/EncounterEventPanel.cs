/*
 * Shows one space battle encounter both as a status-bar event icon and as a full event panel,
 * driven by mails whose subjects are listed in Load. ConfigureEventIcon splits each mail body on
 * ';' (encounter id first, state details second), picks the icon's display state and draws its
 * power gauges and countdown. Refresh then reads that state back from CurrentEvent to lay out the
 * panel: fleets, heroes, power balance, battle-card slots and timers, or the final battle report.
 * Methods share the Encounter property, the cached battlePhases, the reused shipCounts dictionary
 * and the format string, so Refresh must assign Encounter before ConfigurePanel,
 * ConfigurePanelReport or the phase-action helpers run. The player's mode vote and battle-card
 * choice go back out as mails through the local player's mailbox.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Cyrotor;

public class EncounterEventPanel : EventPanel
{
    /// <summary>
    /// Reference angle for the icon's two power gauges: the stronger side's gauge is set to 270 or
    /// 90 degrees, and the weaker side's end angle is moved away from this value by up to 90
    /// degrees in proportion to the power ratio.
    /// </summary>
    public const float BottomAngle = 180f;
    public const float AngleMargin = 2f;
    /// <summary>
    /// Number of card slots per side that RefreshPhaseActionsReport loops over; it must not exceed
    /// the three PhaseAction clones that InitPhaseActions creates for each side.
    /// </summary>
    protected const int CombatActionPhases = 3;

    /// <summary>
    /// Indexed by (int)EncounterDisplayState in CommonIconConfiguration, so the array order must
    /// follow the enum values and cover every state an icon can take.
    /// </summary>
    public UnityEngine.Texture2D[] StateImages;

    public AGEcontrol PlayerFleetTitle;
    public AGEcontrol PlayerSideTitle;
    public AGEcontrol EnemyFleetTitle;
    public AGEcontrol EnemySideTitle;

    public AGEcontrol PlayerFleetPanel;
    public HeroCard PlayerHeroCard;
    public AGEcontrol PlayerPowerLabel;
    public AGEcontrol PlayerHealthGauge;
    public AGEcontrolScrollView PlayerFleetTableSW;
    public AGEcontrol PlayerFleetTable;
    /// <summary>
    /// These three colors are passed with a health fraction from 0 to 1 to
    /// FleetLine.ComputeHealthColor to tint both fleet health gauges.
    /// </summary>
    public Color FullHealthColor = Color.green;
    public Color DamagedColor = Color.yellow;
    public Color CriticalColor = Color.red;

    public AGEcontrol EnemyFleetPanel;
    public HeroCard EnemyHeroCard;
    public AGEcontrol EnemyPowerLabel;
    public AGEcontrol EnemyHealthGauge;
    public AGEcontrolScrollView EnemyFleetTableSW;
    public AGEcontrol EnemyFleetTable;

    public AGEcontrol BalancePanel;
    public AGEcontrol PlayerPowerGauge;
    public AGEcontrol EnemyPowerGauge;

    public AGEcontrol StatusPanel;
    public AGEcontrol StatusLabel;

    // status progresses
    public AGEcontrol StatusProgressGauge;
    public AGEcontrol StatusProgressGaugeBackdrop;
    /// <summary>
    /// Animates the progress gauge's right edge, in percent of its width, from StartRight to
    /// EndRight over Duration seconds; Refresh sets these values for each display state.
    /// </summary>
    public AGEmodifierAnchor StatusProgressGaugeModifier;

    public AGEcontrol ModeChoicePanel;
    public AGEcontrolToggle AutoToggle;
    public AGEcontrolToggle InteractiveToggle;
    public AGEcontrolToggle AutoOnlyToggle;
    /// <summary>
    /// Shown together with AutoOnlyToggle in place of ModeChoicePanel when the game settings
    /// disable manual battles.
    /// </summary>
    public AGEcontrol AutoOnlyBackdrop;

    public AGEcontrol BattleReportPanel;
    public AGEcontrol GeneralStats;
    public AGEcontrol OffenseStats;
    public AGEcontrol DefenseStats;

    public AGEcontrol BattleCardsTitle;
    public AGEcontrol PlayerBattleCards;
    public AGEcontrol EnnemyBattleCards;

    /// <summary>
    /// Vertical gap added between panel sections by ComputeHeight, and once more above the report
    /// panel in ConfigurePanelReport.
    /// </summary>
    public float Margin = 4f;
    /// <summary>
    /// Modal card picker opened by OnActionOpenCB; its PhaseNumber is read back by OnActionChoiceCB
    /// to know which phase the picked card belongs to.
    /// </summary>
    public ActionChoicePanel ActionChoicePanel;

    // Properties
    public Encounter Encounter { get; private set; }

    public BattleReport BattleReport { get; private set; }

    // VisualObjects
    public Transform ShipItemPrefab;
    /// <summary>
    /// Cloned three times per side in InitPhaseActions to build the battle-card slots.
    /// </summary>
    public Transform PhaseActionPrefab;

    /// <summary>
    /// Cached by Refresh for every display state except the report; LockBattleActions does nothing
    /// while it is null, and the two-argument ComputeActionPhaseNumber indexes into it.
    /// </summary>
    protected BattlePhase[] battlePhases = null;
    /// <summary>
    /// Indexed by action slot number from ComputeActionPhaseNumber (0 to 2), not by battle phase
    /// index.
    /// </summary>
    protected PhaseAction[] playerPhaseActions;
    protected PhaseAction[] ennemyPhaseActions;
    protected PhaseAction[] playerFleetTargetingPhaseActions;
    protected PhaseAction[] enemyFleetTargetingPhaseActions;
    /// <summary>
    /// Scratch map from ship design to ship count, cleared at the start of each fleet listing, so
    /// its contents only describe the most recent table that was filled.
    /// </summary>
    protected Dictionary<ShipDesign, int> shipCounts;

    /// <summary>
    /// Shared scratch string for localized text; FormatReportTitle leaves its result here for the
    /// caller to read, so any localization call in between overwrites it.
    /// </summary>
    protected string format;
    private EncounterDisplayState state;
    private string playerColor = string.Empty;
    private string enemyColor = string.Empty;
    private string weaponClass;
    private string line = string.Empty;
    /// <summary>
    /// Vertical position computed by ConfigurePanel or ConfigurePanelReport and applied again by
    /// Show.
    /// </summary>
    private float newY;
    private string playerName;
    private string enemyName;
    /// <summary>
    /// Localization keys for the attacker and defender captions; they must be set before
    /// DisplayEmpires reads them.
    /// </summary>
    private string playerSide;
    private string enemySide;
    /// <summary>
    /// Running dust estimate for card picking: OnActionOpenCB reloads it from the treasury, and
    /// OnActionChoiceCB refunds the old card's cost and subtracts the new card's cost.
    /// </summary>
    private float availableDust;

    /// <summary>
    /// The phase-action slots are created here once, so the player and enemy slot arrays and
    /// shipCounts exist before any Refresh or icon configuration uses them.
    /// </summary>
    public override void Load()
    {
        base.Load();
        // Mail subjects this panel handles; each of them has a case in ConfigureEventIcon.
        EventTypes = new string[]
        {
            "Encounter.Start",
            "Encounter.Cancel",
            "Encounter.Mode",
            "Encounter.Ignition",
            "Encounter.Update",
            "Encounter.PlayBattleAction"
        };
        shipCounts = new Dictionary<ShipDesign, int>();

        InitPhaseActions();
        AutoShow = true;
    }

    /// <summary>
    /// Drops all game-specific state when a game is unloaded; the battle-card slots created in Load
    /// stay parented under their containers and are reused by the next game.
    /// </summary>
    public override void UnloadGame()
    {
        base.UnloadGame();

        PlayerHeroCard.Clear();
        EnemyHeroCard.Clear();

        // Destroying the ship rows leaves both tables with no children, so the next listing
        // instantiates fresh rows from ShipItemPrefab.
        PlayerFleetTable.DestroyAllChildren();
        EnemyFleetTable.DestroyAllChildren();

        BattleReport = null;
        Encounter = null;
        shipCounts.Clear();
    }

    public override void Show(params object[] parameters)
    {
        // base.Show may move the panel; newY holds the position from the last ConfigurePanel or
        // ConfigurePanelReport call, and is 0 if neither has run yet.
        base.Show(parameters);
        
        // force displaying the Panel at its initial place
        AGEcontrol.Position.y = newY;
    }

    /// <summary>
    /// After hiding, Encounter and battlePhases are null, so the next Refresh must fetch them again
    /// from the message before any helper reads them.
    /// </summary>
    public override void Hide()
    {
        base.Hide();
        Encounter = null;
        battlePhases = null;
        BattleReport = null;
        shipCounts.Clear();

        PlayerHeroCard.Clear();
        EnemyHeroCard.Clear();
    }

    /// <summary>
    /// Only an icon in the report state can be dismissed; new, ready and in-progress encounters
    /// keep their icon in the status bar.
    /// </summary>
    public override bool IsDismissable(EventIcon icon)
    {
        if (icon.InternalState == (int)EncounterDisplayState.ENCOUNTER_REPORT)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true when the icon was set up, with the encounter stored in eventIcon.Data; returns
    /// false when the base refuses the message, the encounter id no longer resolves, or the subject
    /// is Encounter.Mode or Encounter.Cancel. Exceptions are logged and thrown again to the caller.
    /// </summary>
    public override bool ConfigureEventIcon(EventIcon eventIcon, Mail eventMessage)
    {
        // Always true; it only serves as the expected value of the Ready asserts below.
        var UPDATE_GUI = true;

        //// save current CMO (to be restored after this function)
        Mail oldEventMessage = eventIcon.Message;

        // The base call can replace eventIcon.Message, which is why the earlier message was kept
        // and why args are read from eventIcon.Message below.
        if (!base.ConfigureEventIcon(eventIcon, eventMessage))
        {
            return false;
        }

        try
        {
            //// [0] contains encounter Id
            //// [1] contains details relevant to the state
            var args = eventIcon.Message.Body.Split(new char[] { ';' });
            // Body layout is "<encounter id>;<details>", for example "<id>;30" on Encounter.Start
            // for a 30 second countdown; details differ per subject.
            Diagnostics.Assert(0 != args.Length); 
            Diagnostics.Assert(false == string.IsNullOrEmpty(args[0])); 
            string encounterId = args[0];

            // fetch the encounter
            var sessionService = _Services.GetService<ISessionManagementService>();
            Diagnostics.Assert(null != sessionService);
            Diagnostics.Assert(UPDATE_GUI == sessionService.Ready);
            // The encounter is looked up through the local player's department of defense; an id
            // that is no longer listed gives a warning and leaves the icon unchanged.
            Encounter encounter = sessionService.Session.LocalPlayer.Empire.DepartmentOfDefense.FindEncounterByID(encounterId);
            if (encounter == null)
            {
                Diagnostics.LogWarning("[EncounterEventPanel] ConfigureEventIcon: The encounterId is not valid anymore. " + encounterId);
                return false;
            }

            // fetch the star system
            var gameService = _Services.GetService<IGameService>();
            Diagnostics.Assert(null != gameService);
            Diagnostics.Assert(UPDATE_GUI == gameService.Ready);

            // The star system is only used to put its name into the tooltip titles below.
            StarSystem starSystem = gameService.Game.Galaxy.StarSystems[encounter.Orbit.Index];

            switch (eventMessage.Subject)
            {
                // A mode vote does not change the display state: only NEW and READY icons are
                // redrawn, and the status label is updated for NEW. Restoring an Encounter.Start
                // message keeps the icon, and later refreshes, reading the start message's body
                // and time for the countdown. Returns false so the caller does not treat it as a
                // new event.
                case "Encounter.Mode":
                    // just updating mode; do not change CMO
                    if (eventIcon.InternalState == (int)EncounterDisplayState.ENCOUNTER_NEW)
                    {
                        CommonIconConfiguration(eventIcon, EncounterDisplayState.ENCOUNTER_NEW, encounterId);
                        FormatStatusTitle(encounter);
                    }
                    else if (eventIcon.InternalState == (int)EncounterDisplayState.ENCOUNTER_READY)
                    {
                        CommonIconConfiguration(eventIcon, EncounterDisplayState.ENCOUNTER_READY, encounterId);
                    }
                    // restore CMO if needed
                    if ((oldEventMessage != null) && (oldEventMessage.Subject == "Encounter.Start"))
                    {
                        eventIcon.Message = oldEventMessage;
                    }

                    return false;

                // args[1], when present, is the seconds before the attack; without it
                // CommonIconConfiguration gets an empty info string and shows a static caption
                // gauge.
                case "Encounter.Start":
                    eventIcon.InternalState = (int)EncounterDisplayState.ENCOUNTER_NEW;

                    if (args.Length > 1)
                    {
                        CommonIconConfiguration(eventIcon, EncounterDisplayState.ENCOUNTER_NEW, encounterId, args[1]);
                    }
                    else
                    {
                        CommonIconConfiguration(eventIcon, EncounterDisplayState.ENCOUNTER_NEW, encounterId);
                    }

                    // The system name is wrapped in the color markup tokens the text renderer
                    // uses, ending with #REVERT#; the same wrapping is used for every title in
                    // this class.
                    format = global::AGEcontrol.Localiser.LocalizeString("%EventEncounterImminentBattleTitle").Replace("$System", "#33CDFF#" + starSystem.LocalizedName + "#REVERT#");
                    eventIcon.ConfigureTooltip(format);
                    break;

                case "Encounter.Ignition":
                    eventIcon.InternalState = (int)EncounterDisplayState.ENCOUNTER_READY;

                    // Unlike Start, args[1] is read without a length check here; a body without it
                    // throws, and the exception is logged and rethrown by the catch below.
                    CommonIconConfiguration(eventIcon, EncounterDisplayState.ENCOUNTER_READY, encounterId, args[1]);

                    format = global::AGEcontrol.Localiser.LocalizeString("%EventEncounterBattleReadyTitle").Replace("$System", "#33CDFF#" + starSystem.LocalizedName + "#REVERT#");
                    eventIcon.ConfigureTooltip(format);

                    break;

                case "Encounter.Update":
                    Diagnostics.Log("[Encounter.Update]", eventMessage.Body);

                    // first decode battle statistics
                    var empire = gameService.Game.Galaxy.Empires[eventIcon.Message.To];
                    // Battle statistics are decoded from the mail for the empire the mail is
                    // addressed to, indexed by Message.To in the galaxy's empire list.
                    var battleStatistics = BattleStatistics.Decode(empire, eventIcon.Message);
                    // The battle phase name decides the display state: "BattlePhase.Report"
                    // switches the icon to the report, any other phase keeps it in progress.
                    if (battleStatistics.BattlePhaseName == "BattlePhase.Report")
                    {
                        // ENCOUNTER_REPORT is displayed as a Tooltip in the staus-bar
                        // that informes user of the battle results and grants "close" access 
                        eventIcon.InternalState = (int)EncounterDisplayState.ENCOUNTER_REPORT;

                        CommonIconConfiguration(eventIcon, EncounterDisplayState.ENCOUNTER_REPORT, encounterId, args[1], battleStatistics);

                        // WhoAmI is the local player's actor index (0 or 1) in the statistics;
                        // that fleet's result picks the caption image and the title.
                        int playerIndex = battleStatistics.WhoAmI;
                        BattleReport.Result result = battleStatistics.Fleets[playerIndex].Result;
                        // FormatReportTitle leaves the localized title in format, which becomes
                        // the tooltip below.
                        FormatReportTitle(result, starSystem);

                        if (result == BattleReport.Result.Win)
                        {
                            eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture("captionVictory");
                        }
                        else if (result == BattleReport.Result.Lose)
                        {
                            eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture("captionDefeat");
                        }
                        else
                        {
                            eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture("captionStatuQuo");
                        }

                        eventIcon.ConfigureTooltip(format);
                    }
                    else
                    {
                        eventIcon.InternalState = (int)EncounterDisplayState.ENCOUNTER_IN_PROGRESS;

                        CommonIconConfiguration(eventIcon, EncounterDisplayState.ENCOUNTER_IN_PROGRESS, encounterId, args[1]);

                        format = global::AGEcontrol.Localiser.LocalizeString("%EventEncounterBattleInProgressTitle").Replace("$System", "#33CDFF#" + starSystem.LocalizedName + "#REVERT#");
                        eventIcon.ConfigureTooltip(format);
                    }
                    break;

                case "Encounter.Cancel":
                    return false;

                case "Encounter.PlayBattleAction":
                    // Body here is "<id>;<phase index>;<empire id>;<tags>"; bodies with fewer than
                    // four fields are ignored. The tags, split on '|', become the played card's
                    // RuntimeTags, which RefreshPhaseActions later reads to show Counter,
                    // Countered or Regular.
                    Diagnostics.Assert(!(encounter.BattleManager == null));
                    if (args.Length > 3)
                    {
                        var phaseId = Int32.Parse(args[1]);
                        var phase = encounter.BattleManager.BattleSequence.BattlePhases[phaseId];
                        var empireId = Int32.Parse(args[2]);
                        var tagRepresentation = args[3];
                        // The empire id from the body is used directly as the index into the
                        // phase's Interactions.
                        if (phase.Interactions[empireId].BattleCard != null)
                        {
                            phase.Interactions[empireId].BattleCard.RuntimeTags = new Tags(tagRepresentation, '|');
                        }
                    }
                    break;

                default:
                    break;
            }

            // Every subject that reaches here, including unknown ones, ends with the encounter
            // attached to the icon.
            eventIcon.Data = encounter;
            return true;
        }
        catch (Exception e)
        {
            Diagnostics.LogError("[EncounterEventPanel] ConfigureEventIcon: exception caught.", e.ToString());
            throw e;
        }
    }

    /// <summary>
    /// Locks the local player's card slots using the Encounter's WhoAmI; Refresh calls this once
    /// the encounter has left the NEW state.
    /// </summary>
    protected virtual void LockAllCradsOfPlayer()
    {
        LockBattleActions(playerPhaseActions, this.Encounter.WhoAmI);
    }

    /// <summary>
    /// Only messages sent by a PlayerController are handled; for any other sender nothing is done
    /// beyond base.Refresh. A failure while fetching the encounter is logged and stops before any
    /// panel layout, leaving the previous layout on screen.
    /// </summary>
    public override void Refresh()
    {
        // Always true; used only as the expected value of the Ready asserts.
        var UPDATE_GUI = true;

        base.Refresh();
        Diagnostics.Assert(null != CurrentEvent);
        Diagnostics.Assert(null != CurrentEvent.Message);

        var controller = CurrentEvent.Message.Sender as PlayerController;
        if (controller != null)
        {
            // [0] contains encounter Id
            var args = CurrentEvent.Message.Body.Split(new char[] { ';' });
            try
            {
                // Only args[0], the encounter id, is required here; each state reads args[1] in
                // its own way further down.
                Diagnostics.Assert(0 != args.Length);
                Diagnostics.Assert(false == string.IsNullOrEmpty(args[0]));
                string encounterId = args[0];

                // fetch the encounter
                var sessionService = _Services.GetService<ISessionManagementService>();
                Diagnostics.Assert(null != sessionService);
                Diagnostics.Assert(UPDATE_GUI == sessionService.Ready);
                // Everything below, including ConfigurePanel and the phase-action helpers, reads
                // this property, so it must be assigned before the state switch.
                Encounter = sessionService.Session.LocalPlayer.Empire.DepartmentOfDefense.FindEncounterByID(encounterId);
                Diagnostics.TAssert(null != Encounter);

                // Outside the report state the live battle sequence drives the card slots; the
                // report state rebuilds them from the encounter's BattleReport instead, and skips
                // them when there is none.
                if (CurrentEvent.InternalState != (int)EncounterDisplayState.ENCOUNTER_REPORT)
                {
                    battlePhases = Encounter.BattleManager.BattleSequence.BattlePhases;
                    RefreshPhaseActions(Encounter);

                    // From READY onward cards can no longer be picked, so the player's slots are
                    // locked and any open picker is closed.
                    if (CurrentEvent.InternalState != (int)EncounterDisplayState.ENCOUNTER_NEW)
                    {
                        LockAllCradsOfPlayer();
                        CloseSelectionModalPanel();
                    }
                }
                else
                {
                    if (Encounter.BattleReport != null)
                    {
                        RefreshPhaseActionsReport(Encounter, Encounter.BattleReport);
                    }
                }
            }
            catch (Exception e)
            {
                Diagnostics.LogError("[EncounterEventPanel] Refresh: exception caught.", e.ToString());
                return;
            }

            //// progress gauge
            StatusProgressGaugeBackdrop.Visible = true;
            // Both gauge parts are shown first; the NEW state hides them again when the message
            // carries no countdown.
            StatusProgressGauge.Visible = true;

            switch ((EncounterDisplayState)CurrentEvent.InternalState)
            {
                case EncounterDisplayState.ENCOUNTER_NEW:
                    ConfigurePanel(EncounterDisplayState.ENCOUNTER_NEW);                    
                
                    var networkService = _Services.GetService<INetworkManagementService>();
                    Diagnostics.Assert(null != networkService);
                    Diagnostics.Assert(UPDATE_GUI == networkService.Ready);
                    // Countdown worked example: message time 100, args[1] = 30 and network time
                    // 110 give attackTime 130, remainingTime 130 - 110 - 5 = 15 and totalTime 25,
                    // so the gauge starts at (1 - 15/25) * 100 = 40 percent and fills to 100 over
                    // 15 seconds, reaching the end 5 seconds before the attack.
                    if (args.Length > 1)
                    {
                        int secondsBeforeAttack = Convert.ToInt32(args[1]);

                        var globalTime = CurrentEvent.Message.Time;
                        var attackTime = globalTime + secondsBeforeAttack;
                        var margin = 5.0;
                        // ensure that attack time is always after current time
                        var remainingTime = attackTime - networkService.Time - margin;
                        var totalTime = secondsBeforeAttack - margin;

                        StatusProgressGaugeModifier.Duration = (float)remainingTime;
                        StatusProgressGaugeModifier.StartAnimation();
                        // StartAnimation is called before StartRight and EndRight are assigned
                        // here, unlike the IN_PROGRESS case, so the order of these statements
                        // should be kept as it is.
                        StatusProgressGaugeModifier.StartRight = ((float)(1.0 - remainingTime / totalTime)) * 100f;
                        StatusProgressGaugeModifier.EndRight = 100f;
                    }
                    else
                    {
                        StatusProgressGaugeBackdrop.Visible = false;
                        StatusProgressGauge.Visible = false;
                    }

									// Tutorial hook for the first time the encounter panel shows a
									// new encounter.
									AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialEncounterPanel);
                    break;

                case EncounterDisplayState.ENCOUNTER_READY:
                    ConfigurePanel(EncounterDisplayState.ENCOUNTER_READY);

                    var networkService2 = _Services.GetService<INetworkManagementService>();
                    Diagnostics.Assert(null != networkService2);
                    Diagnostics.Assert(UPDATE_GUI == networkService2.Ready);
                    // backward compatibility already tested
                    int secondsBeforeAttack2 = Convert.ToInt32(args[1]);

                    // Same countdown as NEW without the 5 second margin: message time 200, args[1]
                    // = 10 and network time 204 give 6 seconds remaining and a start at (1 - 6/10)
                    // * 100 = 40 percent.
                    var globalTime2 = CurrentEvent.Message.Time;
                    var attackTime2 = globalTime2 + secondsBeforeAttack2;
                    var remainingTime2 = attackTime2 - networkService2.Time;
                    var totalTime2 = secondsBeforeAttack2;
                       
                    StatusProgressGaugeModifier.Duration = (float)remainingTime2;
                    StatusProgressGaugeModifier.StartAnimation();
                    StatusProgressGaugeModifier.StartRight = ((float)(1.0 - remainingTime2 / totalTime2)) * 100f;
                    StatusProgressGaugeModifier.EndRight = 100f;
                    break;

                case EncounterDisplayState.ENCOUNTER_IN_PROGRESS:
                    // fetch the star system
                    var gameService2 = _Services.GetService<IGameService>();
                    Diagnostics.Assert(null != gameService2);
                    Diagnostics.Assert(UPDATE_GUI == gameService2.Ready);
                    StarSystem starSystem2 = gameService2.Game.Galaxy.StarSystems[Encounter.Orbit.Index];

                    // Fleet lists are not filled from the live encounter here; on Encounter.Update
                    // messages they are filled from the decoded battle statistics below.
                    ConfigurePanel(EncounterDisplayState.ENCOUNTER_IN_PROGRESS, false);

                    format = global::AGEcontrol.Localiser.LocalizeString("%EventEncounterBattleInProgressTitle").Replace("$System", "#33CDFF#" + starSystem2.LocalizedName + "#REVERT#");
                    PanelTitle.Text = format;
                    if (CurrentEvent.Message.Subject == "Encounter.Update")
                    {
                        // args[1] is a comma list whose fields 1, 2 and 3 are the current time,
                        // the step duration and the maximum duration; field 0 is not read. For
                        // example fields 20, 10 and 60 give StartRight round(33.3) = 33, EndRight
                        // round(50) = 50 and a 10 second animation.
                        string[] argString = args[1].Split(new char[] { ',' });
                        float argTime = float.Parse(argString[1]);
                        float argDuration = float.Parse(argString[2]);
                        float argMaxDuration = float.Parse(argString[3]);
                        Diagnostics.Assert(argMaxDuration > 0.0f);

                        StatusProgressGaugeModifier.StartRight = Mathf.Round(100f * (argTime / argMaxDuration));
                        StatusProgressGaugeModifier.EndRight = Mathf.Round(100f * ((argTime + argDuration) / argMaxDuration));
                        StatusProgressGaugeModifier.Duration = Mathf.Round(argDuration);
                        StatusProgressGaugeModifier.StartAnimation();

                        var empire = gameService2.Game.Galaxy.Empires[CurrentEvent.Message.To];
                        var battleStatistics = BattleStatistics.Decode(empire, CurrentEvent.Message);
                        if (battleStatistics != null)
                        {
                            var playerNum = battleStatistics.WhoAmI;
                            // With exactly two actors the enemy is the other index: 0 gives 1 and
                            // 1 gives 0.
                            var enemyNum = (playerNum + 1) % 2;
                            // The base RefreshFleetsContent lists ships from the statistics'
                            // encounter, so subclasses can override it to list from the statistics
                            // themselves.
                            RefreshFleetsContent(battleStatistics, playerNum, PlayerFleetTable);
                            RefreshFleetsContent(battleStatistics, enemyNum, EnemyFleetTable);
                        }
                    }
                    break;

                case EncounterDisplayState.ENCOUNTER_REPORT:
                    // fetch the star system
                    var gameService3 = _Services.GetService<IGameService>();
                    Diagnostics.Assert(null != gameService3);
                    Diagnostics.Assert(UPDATE_GUI == gameService3.Ready);

                    // ConfigurePanelReport decodes its own statistics from the current message and
                    // sets the panel height and position.
                    ConfigurePanelReport();

                    StatusProgressGaugeModifier.StartRight = 0f;
                    StatusProgressGaugeModifier.EndRight = 100f;
                    // In the report the gauge jumps straight to full instead of animating.
                    StatusProgressGaugeModifier.ResetToEnd();
                    AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialEncounterPanelReport);
                    break;
            }
        }
    }

    #region UIComputation
    /// <summary>
    /// Sums the MilitaryPower property over every fleet of the given actor, skipping fleets with no
    /// ship array; a null encounter yields 0. For example fleets of 120 and 80 power give 200.
    /// </summary>
    public void ComputeFleetPower(Encounter encounter, int actorNum, out float power)
    {
        power = 0f;
        if (encounter != null)
        {
            foreach (var actor in encounter.Actors[actorNum].Fleets)
            {
                if (actor.Key.Ships == null)
                {
                    continue;
                }
                power += actor.Key.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
            }
        }
    }

    /// <summary>
    /// Returns current health as a percentage of max health over the actor's fleets, or 0 when the
    /// max is 0, such as for an actor with no ships. Unlike ComputeFleetPower, encounter must not
    /// be null here.
    /// </summary>
    public void ComputeFleetHealthPercent(Encounter encounter, int actorNum, out float healthPercent)
    {
        var currentHealth = 0.0f;
        var maxHealth = 0.0f;
        foreach (var actor in encounter.Actors[actorNum].Fleets)
        {
            if (actor.Key.Ships == null)
            {
                continue;
            }

            for (int i = 0; i < actor.Key.Ships.Length; i++)
            {
                float ch, mh;
                FleetLine.ComputeFleetHealth(actor.Key, out ch, out mh);
                currentHealth += ch;
                maxHealth += mh;
            }
        }

        // Guards the division: an empty actor gives 0 percent, which the panel shows by hiding
        // that side's health gauge.
        if (maxHealth != 0)
        {
            healthPercent = 100.0f * (currentHealth / maxHealth);
        }
        else
        {
            healthPercent = 0;
        }
    }
    #endregion

    #region CallbackMethods
    /// <summary>
    /// Opens the card picker for the slot whose button was clicked; the button's OnActivateData
    /// carries the number, and text that does not parse leaves it at 0.
    /// </summary>
    public void OnActionOpenCB(GameObject obj)
    {
        AGEcontrolButton button = obj.GetComponent<AGEcontrolButton>();
        Rect position = default(Rect);
        button.ComputeGlobalPosition(out position);

        int actionPhaseNum = 0;
        int.TryParse(button.OnActivateData, out actionPhaseNum);
        // The player's fleet comes from the battle simulation at the player's own actor index,
        // WhoAmI.
        Fleet playerFleet = this.Encounter.BattleManager.BattleSimulation.BattleSimulationFleets[this.Encounter.WhoAmI].Fleet;
        // Dust is reloaded from the treasury each time the picker opens, so refunds from earlier
        // picks in a previous opening are discarded.
        availableDust = _Services.GetService<ISessionService>().LocalPlayer.Empire.DepartmentOfTheTreasury.BankAccount;
        this.ActionChoicePanel.DustAmount = this.availableDust;
        this.ActionChoicePanel.SetupForActionChoice(actionPhaseNum);
        // The parsed number is also used as the battle phase index here; the picker receives that
        // phase's deck for the player, this object as the callback target, and the player's fleet.
        this.ActionChoicePanel.Show(new object[] { this.Encounter.BattleManager.BattleSequence.BattlePhases[actionPhaseNum].Interactions[this.Encounter.WhoAmI].Deck, this.gameObject, playerFleet });

			AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialActionChoicePanel);
    }

    /// <summary>
    /// Swaps the card for the phase held in ActionChoicePanel.PhaseNumber and tells the other
    /// actor's empire by mail. Dust example: 100 available, old card costing 20, new card costing
    /// 35 gives 100 + 20 - 35 = 85.
    /// </summary>
    public void OnActionChoiceCB(GameObject obj)
    {
        var UPDATE_GUI = true;

        BattlePhase.Interaction interaction = this.Encounter.BattleManager.BattleSequence.BattlePhases[this.ActionChoicePanel.PhaseNumber].Interactions[this.Encounter.WhoAmI];

        Empire empire = this.Encounter.BattleManager.BattleSimulation.BattleSimulationFleets[this.Encounter.WhoAmI].Fleet.Empire;
        Hero hero = this.Encounter.BattleManager.BattleSimulation.BattleSimulationFleets[this.Encounter.WhoAmI].Fleet.Hero;

        // Any previous card is refunded and removed first, so picking the same card twice does not
        // charge it twice.
        if (interaction.BattleCard != null)
        {
            this.availableDust += interaction.BattleCard.GetCost(empire, hero);
            interaction.BattleCard = null;
        }

        // The picked card is found by comparing each deck card's name with the clicked button's
        // OnActivateData; if no name matches, the phase is left without a card and an empty card
        // name is sent.
        for (int i = 0; i < interaction.Deck.Length; ++i)
        {
            var card = interaction.Deck[i];
            if (card.Name == (StaticString)obj.GetComponent<AGEcontrolButton>().OnActivateData)
            {
                interaction.BattleCard = card;
                this.availableDust -= interaction.BattleCard.GetCost(empire, hero);
                break;
            }
        }

        // The slot display only changes when a card was picked; with no card the slot keeps its
        // previous picture.
        if (interaction.BattleCard != null)
        {
            ChangeAction(playerPhaseActions, this.Encounter.WhoAmI, this.ActionChoicePanel.PhaseNumber, interaction.BattleCard);
        }

        this.ActionChoicePanel.Hide(false);

        var sessionService = _Services.GetService<ISessionManagementService>();
        Diagnostics.Assert(null != sessionService);
        Diagnostics.Assert(UPDATE_GUI == sessionService.Ready);

        string cardName = string.Empty;
        if (interaction.BattleCard != null)
        {
            cardName = interaction.BattleCard.Name;
        }

        Encounter encounter = this.Encounter;
        // With two actors the other index is the opponent, which receives the mail sent from the
        // local empire.
        int attackerIndex = (this.Encounter.WhoAmI + 1) % 2;
        int authorEmpireID = encounter.Actors[encounter.WhoAmI].Empire.Index;
        int recipientEmpireID = encounter.Actors[attackerIndex].Empire.Index;
        Diagnostics.Assert(encounter.Actors[attackerIndex].Empire.Player.PlayerController != null);
        Diagnostics.Assert(authorEmpireID != recipientEmpireID);

        // Body layout is "<encounter id>;<phase number>;<card name>;<WhoAmI>", with an empty card
        // name when nothing was picked.
        string body = string.Format("{0};{1};{2};{3}", encounter.ID, this.ActionChoicePanel.PhaseNumber, cardName, this.Encounter.WhoAmI);
        encounter.Actors[encounter.WhoAmI].Empire.Player.PlayerController.Mailbox.Send(new Mail(authorEmpireID, recipientEmpireID, "Encounter.ActionChoice", body));

    }

    /// <summary>
    /// Both mode callbacks go through OnSetEncounterMode, which updates the toggles locally and
    /// mails the vote.
    /// </summary>
    public void OnSetInteractiveModeCB(GameObject obj)
    {
        OnSetEncounterMode(Encounter.Mode.Interactive);
    }

    public void OnSetSimulatedModeCB(GameObject obj)
    {
        OnSetEncounterMode(Encounter.Mode.Simulated);
    }
    #endregion

    #region VirtualMethods

    /// <summary>
    /// Default hook used during the battle: lists ships from the encounter attached to the
    /// statistics; subclasses can show the statistics instead.
    /// </summary>
    protected virtual void RefreshFleetsContent(BattleStatistics battleStatistics, int actorNum, AGEcontrol shipsTable)
    {
        ListFleetsContent(battleStatistics.Encounter, actorNum, shipsTable);
    }

    /// <summary>
    /// Panel height without the report: title, fleet titles, fleet panel, cards title and cards,
    /// plus four Margin gaps and the report anchor's bottom margin. With Margin 4 the gaps add 16
    /// pixels; ConfigurePanelReport adds the report panel separately.
    /// </summary>
    protected virtual float ComputeHeight()
    {
        var totalHeight = this.PanelTitle.Position.height + Margin + PlayerFleetTitle.Position.height + PlayerSideTitle.Position.height + Margin + PlayerFleetPanel.Position.height + Margin + this.BattleCardsTitle.Position.height + Margin + this.PlayerBattleCards.Position.height + this.BattleReportPanel.GetComponent<AGEformAnchor>().PixelMarginBottom;
        return totalHeight;
    }

    /// <summary>
    /// Groups the actor's ships by design and shows one row per design with its count; for example
    /// three ships of design A and one of design B give two rows with counts 3 and 1. Rows are
    /// reused by index, new ones are instantiated as needed, and leftover rows stay hidden.
    /// </summary>
    protected virtual void ListFleetsContent(Encounter encounter, int actorNum, AGEcontrol shipsTable)
    {
        // Clearing first keeps counts from the other side's table from leaking into this one.
        shipCounts.Clear();

        // Hide all items
        for (int i = 0; i < shipsTable.GetChildrenControls().Count; ++i)
        {
            shipsTable.GetChildrenControls()[i].Visible = false;
        }

        foreach (KeyValuePair<Fleet, string> kvp in encounter.Actors[actorNum].Fleets)
        {
            Fleet fleet = kvp.Key;
            if (fleet.Ships == null)
            {
                continue;
            }

            for (int i = 0; i < fleet.Ships.Length; i++)
            {
                if (fleet.Ships[i] == null)
                {
                    continue;
                }

                // Null ships are skipped above, so only existing ships are counted per design.
                if (!shipCounts.ContainsKey(fleet.Ships[i].ShipDesign))
                {
                    shipCounts.Add(fleet.Ships[i].ShipDesign, 1);
                }
                else
                {
                    shipCounts[fleet.Ships[i].ShipDesign]++;
                }
            }
        }

        // Rows are filled in the dictionary's enumeration order, and controlIndex picks the next
        // row whether it is reused or newly instantiated.
        int controlIndex = 0;
        foreach (KeyValuePair<ShipDesign, int> kvp in shipCounts)
        {
            ShipItem shipItem;
            // A new row is parented to the table and initialized before use, so it is among the
            // children returned on the next listing.
            if (controlIndex >= shipsTable.GetChildrenControls().Count)
            {
                // instantiate a new shipItem clone
                var shipItemClone = UnityEngine.Object.Instantiate(ShipItemPrefab) as Transform;
                shipItemClone.parent = shipsTable.transform;
                shipItemClone.name = "Ship" + controlIndex;
                shipItemClone.GetComponent<AGEcontrol>().Init();
                shipItem = shipItemClone.GetComponent<ShipItem>();
            }
            else
            {
                shipItem = shipsTable.GetChildrenControls()[controlIndex].GetComponent<ShipItem>();
            }
            // Rows were all hidden at the start, so only rows filled in this call become visible.
            shipItem.AGEcontrol.Visible = true;
            shipItem.SetContent(kvp.Key, kvp.Value);
            // Designs carrying the "ShipClassificationEvacuation" descriptor get a different
            // tooltip key prefix; both keys end with the design serial.
            if (Array.FindIndex<string>(kvp.Key.Descriptors, delegate (string name) { return name == "ShipClassificationEvacuation"; }) != -1)
            {
                shipItem.AGEcontrol.Tooltip = "EvacuationShipDesign:" + kvp.Key.Serial;
            }
            else
            {
                shipItem.AGEcontrol.Tooltip = "ShipDesign:" + kvp.Key.Serial;
            }
            shipItem.AGEcontrol.TooltipClientData = Encounter.Actors[actorNum].Empire;
            controlIndex++;
        }
    }
    #endregion
    #region BattleReport

    #region StatsWidgets

    /// <summary>
    /// Builds newline-terminated lines: the player hero's experience gain, plus an injury line when
    /// the player lost, and an enemy-hero injury line when the player won. Produces an empty string
    /// when neither side has a hero. Uses the shared format field as scratch.
    /// </summary>
    protected virtual void BuildReportHeroStats(BattleReport.Result result, BattleStatistics battleStatistics, int playerNum, int enemyNum, out String heroStats)
    {
        heroStats = string.Empty;

        if (battleStatistics.Fleets[playerNum].Hero != null)
        {
            global::AGEcontrol.Localiser.LocalizeString("%ReportHeroXPGain", out format);
            format = format.Replace("$First", global::AGEcontrol.Localiser.LocalizeString(battleStatistics.Fleets[playerNum].Hero.FirstName));
            format = format.Replace("$Last", global::AGEcontrol.Localiser.LocalizeString(battleStatistics.Fleets[playerNum].Hero.LastName));
            format = format.Replace("$Number", battleStatistics.Fleets[playerNum].HeroExperience.ToString());
            heroStats = heroStats + format + "\n";

            // The injury line names the player's hero again through $First and $Last.
            if (result == BattleReport.Result.Lose)
            {
                global::AGEcontrol.Localiser.LocalizeString("%ReportHeroInjured", out format);
                format = format.Replace("$First", global::AGEcontrol.Localiser.LocalizeString(battleStatistics.Fleets[playerNum].Hero.FirstName));
                format = format.Replace("$Last", global::AGEcontrol.Localiser.LocalizeString(battleStatistics.Fleets[playerNum].Hero.LastName));
                heroStats = heroStats + format + "\n";
            }
        }

        // The enemy hero line is not filled with names or numbers; the localized text is used as
        // is.
        if (battleStatistics.Fleets[enemyNum].Hero != null)
        {
            if (result == BattleReport.Result.Win)
            {
                global::AGEcontrol.Localiser.LocalizeString("%ReportEnemyHeroInjured", out format);
                heroStats = heroStats + format + "\n";
            }
        }
    }

    /// <summary>
    /// Lists ships lost by the player and ships destroyed on the enemy side, then appends the hero
    /// lines. The plural key is used only for counts above 1, so 0 and 1 both take the singular
    /// key, for example "0" with the singular text.
    /// </summary>
    protected virtual void BuildReportGeneralStats(BattleReport.Result result, BattleStatistics battleStatistics, int playerNum, int enemyNum, out String generalStats)
    {
        generalStats = string.Empty;

        if (battleStatistics.Fleets[playerNum].ShipsLost > 1)
        {
            global::AGEcontrol.Localiser.LocalizeString("%ReportShipsLostFormatPlural", out format);
        }
        else
        {
            global::AGEcontrol.Localiser.LocalizeString("%ReportShipsLostFormatSingle", out format);
        }
        format = format.Replace("$Number", battleStatistics.Fleets[playerNum].ShipsLost.ToString());
        generalStats = generalStats + format + "\n";

        if (battleStatistics.Fleets[enemyNum].ShipsLost > 1)
        {
            global::AGEcontrol.Localiser.LocalizeString("%ReportShipsDestroyedFormatPlural", out format);
        }
        else
        {
            global::AGEcontrol.Localiser.LocalizeString("%ReportShipsDestroyedFormatSingle", out format);
        }

        format = format.Replace("$Number", battleStatistics.Fleets[enemyNum].ShipsLost.ToString());

        generalStats = generalStats + format + "\n";

        string heroStats;
        BuildReportHeroStats(result, battleStatistics, playerNum, enemyNum, out heroStats);
        generalStats = generalStats + heroStats;
    }
    /// <summary>
    /// Fills three columns: [0] general and hero lines, [1] offense, [2] defense. Columns 1 and 2
    /// start as null, and appending to null in C# behaves like appending to an empty string. Each
    /// weapon class in the player's statistics then adds one offense line and one defense line.
    /// </summary>
    protected virtual void BuildReportStats(BattleReport.Result result, BattleStatistics battleStatistics, int playerNum, int enemyNum, out String[] statsColumns)
    {
        statsColumns = new string[3];

        BuildReportGeneralStats(result, battleStatistics, playerNum, enemyNum, out statsColumns[0]);

        // Each total line replaces $Number in the localized text and writes the result back into
        // format.
        global::AGEcontrol.Localiser.LocalizeString("%ReportOffenseTotalDamage", out format);
        this.format = format.Replace("$Number", battleStatistics.Fleets[playerNum].Statistics.DamageFired.ToString());
        statsColumns[1] += format + "\n";

        global::AGEcontrol.Localiser.LocalizeString("%ReportDefenseTotalLosses", out format);
        this.format = format.Replace("$Number", battleStatistics.Fleets[playerNum].Statistics.DamageReceived.ToString());
        statsColumns[2] += format + "\n";

        // Only weapon classes present in the player's statistics produce rows; classes used only
        // by the enemy are not listed.
        var itWC = battleStatistics.Fleets[playerNum].StatisticsByWeaponClass.GetEnumerator();

        while (itWC.MoveNext())
        {
            KeyValuePair<StaticString, BattleSimulation_Ship.Statistics> WC = itWC.Current;
            // Offense efficiency is the share of the player's fire with this class that the enemy
            // received: 200 fired and 150 received give 75. No enemy entry or zero fire gives the
            // "-" line, which also avoids dividing by zero.
            if (WC.Value.DamageFired > 0.0f && battleStatistics.Fleets[enemyNum].StatisticsByWeaponClass.ContainsKey(WC.Key))
            {
                global::AGEcontrol.Localiser.LocalizeString("%ReportEfficiencyPercent", out format);
                var efficiency = 100.0f * (battleStatistics.Fleets[enemyNum].StatisticsByWeaponClass[WC.Key].DamageReceived / WC.Value.DamageFired);
                this.format = format.Replace("$Number", Mathf.RoundToInt(efficiency).ToString()); // no decimal
            }
            else
            {
                global::AGEcontrol.Localiser.LocalizeString("%ReportEfficiencyNone", out format);
                format = format.Replace("$Number", "-");
            }
            // The class name comes from a localization key built around the weapon class name,
            // replaced after $Number.
            format = format.Replace("$Class", global::AGEcontrol.Localiser.LocalizeString("%WeaponModule" + WC.Key + "Title"));
            statsColumns[1] += format + "\n";

            // Defense efficiency is the share of enemy fire with this class that the player did
            // not receive: 80 fired by the enemy and 20 received give 100 - 25 = 75. No enemy
            // entry or zero enemy fire gives the "-" line.
            if (battleStatistics.Fleets[enemyNum].StatisticsByWeaponClass.ContainsKey(WC.Key) && battleStatistics.Fleets[enemyNum].StatisticsByWeaponClass[WC.Key].DamageFired > 0.0f)
            {
                global::AGEcontrol.Localiser.LocalizeString("%ReportEfficiencyPercent", out format);
                var efficiency = 100.0f - 100.0f * (WC.Value.DamageReceived / battleStatistics.Fleets[enemyNum].StatisticsByWeaponClass[WC.Key].DamageFired);
                this.format = format.Replace("$Number", Mathf.RoundToInt(efficiency).ToString()); // no decimal
            }
            else
            {
                global::AGEcontrol.Localiser.LocalizeString("%ReportEfficiencyNone", out format);
                format = format.Replace("$Number", "-");
            }
            format = format.Replace("$Class", global::AGEcontrol.Localiser.LocalizeString("%DefenseModule" + WC.Key + "Title"));
            statsColumns[2] += format + "\n";
        }
    }
    /// <summary>
    /// Writes the three built columns into the general, offense and defense labels.
    /// </summary>
    protected virtual void DisplayReportStats(BattleReport.Result result, BattleStatistics battleStatistics, int playerNum, int enemyNum)
    {
        String[] cols;
        BuildReportStats(result, battleStatistics, playerNum, enemyNum, out cols);
        Diagnostics.Assert(cols.Length == 3);
        GeneralStats.Text = cols[0];
        OffenseStats.Text = cols[1];
        DefenseStats.Text = cols[2];
    }
    #endregion // StatsWidgets

    #endregion // Battle Report
    #region PrivateHelpers

    #region ModeVoting
    /// <summary>
    /// Does nothing without an encounter. Otherwise the toggles show the chosen mode at once and
    /// their blinking stops, then a mail with body "&lt;encounter id&gt;;&lt;mode name&gt;" goes
    /// from the local empire to actor 0's empire.
    /// </summary>
    private void OnSetEncounterMode(Encounter.Mode mode)
    {
        if (this.Encounter != null)
        {
            InteractiveToggle.State = mode == Encounter.Mode.Interactive;
            AutoToggle.State = mode == Encounter.Mode.Simulated;
            AutoToggle.GetComponent<AGEmodifierAlpha>().Reset();
            InteractiveToggle.GetComponent<AGEmodifierAlpha>().Reset();

            // update server
            ISessionManagementService sessionService = base._Services.GetService<ISessionManagementService>();
            Diagnostics.Assert(sessionService != null);
            Diagnostics.Assert(sessionService.Ready == true);
            Diagnostics.Assert(sessionService.Session != null);
            Diagnostics.Assert(sessionService.Session.LocalPlayer != null);
            Diagnostics.Assert(sessionService.Session.LocalPlayer.PlayerController != null);

            int recipientEmpireID = this.Encounter.Actors[0].Empire.Index;
            int authorEmpireID = sessionService.Session.LocalPlayer.Empire.Index; 
            string body = string.Format("{0};{1}", this.Encounter.ID, mode.ToString());
            Mail mmail = new Mail(authorEmpireID, recipientEmpireID, "Encounter.Mode", body);
            sessionService.Session.LocalPlayer.PlayerController.Mailbox.Send(mmail);
        }
    }
    #endregion // mode voting

    /// <summary>
    /// Draws the status-bar icon for a state: state image, caption visibility, the two power gauges
    /// in empire colors and the caption timer. info is the message's second field; battleStatistics
    /// is only read in the report state.
    /// </summary>
    private void CommonIconConfiguration(EventIcon eventIcon, EncounterDisplayState state, string encounterID, string info = "", BattleStatistics battleStatistics = null)
    {
        // The state image is looked up by name through the manager's dynamic textures, using the
        // StateImages entry at the state's enum value.
        eventIcon.ActivateToggle.Image = AGEmanager.Instance.FindDynamicTexture(StateImages[(int)state].name);

        // assess the power gauges
        int playerNum = 0;
        // Actor 0 is taken as the player unless the local empire is not actor 0, in which case the
        // indices swap.
        int enemyNum = 1;

        // fetch the encounter        
        var gameService = _Services.GetService<IGameService>();
        var sessionService = _Services.GetService<ISessionManagementService>();
        Encounter encounter = sessionService.Session.LocalPlayer.Empire.DepartmentOfDefense.FindEncounterByID(encounterID);

        var empireService = base._Services.GetService<ISessionService>();

        if (empireService.LocalPlayer.Empire.Index != encounter.Actors[0].Empire.Index)
        {
            playerNum = 1;
            enemyNum = 0;
        }

        // The caption group is shown here, with a gauge for live states and an icon for the
        // report, then hidden again below for NEW when the battle timer is off.
        eventIcon.CaptionGroup.Visible = true;
        if (state != EncounterDisplayState.ENCOUNTER_REPORT)
        {
            eventIcon.CaptionGauge.Visible = true;
        }
        else
        {
            eventIcon.CaptionIcon.Visible = true;
        }

        // direct the caption to... nowhere
        bool battleTimerInMulti = true;
        // Despite its name, the flag holds the timer setting of the current session mode: the
        // single-player setting in single sessions and the multiplayer setting otherwise.
        if (sessionService.Session.SessionMode == SessionMode.Single)
        {
            battleTimerInMulti = gameService.GameInfo.GameSettings.BattleTimerInSinglePlayer;
        }
        else
        {
            battleTimerInMulti = gameService.GameInfo.GameSettings.BattleTimerInMulti;
        }

        if ((state == EncounterDisplayState.ENCOUNTER_NEW) && (!battleTimerInMulti))
        {
            eventIcon.CaptionGroup.Visible = false;            
        }

        // power gauges
        eventIcon.LeftPowerGauge.Visible = true;
        // Both gauges start visible; the comparison below hides the weaker side's gauge when its
        // power is zero.
        eventIcon.RightPowerGauge.Visible = true;

        // compute relevant power values
        float playerMilitaryPower = 0.0f, enemyMilitaryPower = 0.0f;
        // Effective power is raw power scaled by health: 400 power at 75 percent gives 300. A
        // failure here, for example a missing battleStatistics in the report state, is logged and
        // leaves the power values computed so far, which are 0 if nothing was computed.
        float power = 0.0f;
        float healthPercent = 0.0f;
        try
        {
            // Live states read the encounter's fleets; the report reads the remaining power and
            // health from the statistics, rounding health to a whole percent and using 0 when the
            // remaining max health is 0.
            if (state != EncounterDisplayState.ENCOUNTER_REPORT)
            {
                ComputeFleetPower(encounter, playerNum, out power);
                ComputeFleetHealthPercent(encounter, playerNum, out healthPercent);
            }
            else
            {
                power = battleStatistics.Fleets[playerNum].RemainingMilitaryPower;
                healthPercent = 0f;
                if (battleStatistics.Fleets[playerNum].RemainingMaxHealth > 0)
                {
                    healthPercent = Mathf.Round(100.0f * battleStatistics.Fleets[playerNum].RemainingHealth / battleStatistics.Fleets[playerNum].RemainingMaxHealth);
                }
            }
            playerMilitaryPower = power * healthPercent * 0.01f;

            if (state != EncounterDisplayState.ENCOUNTER_REPORT)
            {
                ComputeFleetPower(encounter, enemyNum, out power);
                ComputeFleetHealthPercent(encounter, enemyNum, out healthPercent);
            }
            else
            {
                power = battleStatistics.Fleets[enemyNum].RemainingMilitaryPower;
                healthPercent = 0f;
                if (battleStatistics.Fleets[enemyNum].RemainingMaxHealth > 0)
                {
                    healthPercent = Mathf.Round(100.0f * battleStatistics.Fleets[enemyNum].RemainingHealth / battleStatistics.Fleets[enemyNum].RemainingMaxHealth);
                }
            }
            enemyMilitaryPower = power * healthPercent * 0.01f;
        }
        catch (Exception e)
        {
            Diagnostics.LogError("[EncounterEventPanel] CommonIconConfiguration: exception caught.", e.ToString());
        }

        // Ties, including both sides at 0, go to this branch. Player 300 against enemy 150 gives
        // left 270 and right 180 - 90 * 0.5 = 135; a tiny enemy such as 1 against 300 would give
        // 179.7 and is capped at 178.
        if (playerMilitaryPower >= enemyMilitaryPower)
        {
            eventIcon.LeftPowerGauge.EndAngleDegrees = 270.0f;
            if (enemyMilitaryPower > 0.0f)
            {
                eventIcon.RightPowerGauge.EndAngleDegrees = BottomAngle - 90.0f * (enemyMilitaryPower / playerMilitaryPower);
                if (eventIcon.RightPowerGauge.EndAngleDegrees > 178.0f)
                {
                    eventIcon.RightPowerGauge.EndAngleDegrees = 178.0f;
                }
            }
            else
            {
                eventIcon.RightPowerGauge.Visible = false;
            }
        }
        else
        {
            // Player 100 against enemy 400 gives right 90 and left 180 + 90 * 0.25 = 202.5; very
            // small ratios are raised to at least 182 so the left gauge stays visible.
            eventIcon.RightPowerGauge.EndAngleDegrees = 90.0f;
            if (playerMilitaryPower > 0.0f)
            {
                eventIcon.LeftPowerGauge.EndAngleDegrees = BottomAngle + 90.0f * (playerMilitaryPower / enemyMilitaryPower);
                if (eventIcon.LeftPowerGauge.EndAngleDegrees < 182.0f)
                {
                    eventIcon.LeftPowerGauge.EndAngleDegrees = 182.0f;
                }
            }
            else
            {
                eventIcon.LeftPowerGauge.Visible = false;
            }
        }
        // Each gauge takes its empire's color, so the left gauge is always the local player's
        // side.
        eventIcon.LeftPowerGauge.LocalColor = encounter.Actors[playerNum].Empire.Color;
        eventIcon.RightPowerGauge.LocalColor = encounter.Actors[enemyNum].Empire.Color;

        // A timed caption is only set for live states that carry info; the report and messages
        // without info fall to the static full-circle reset.
        if ((state != EncounterDisplayState.ENCOUNTER_REPORT) && (!string.IsNullOrEmpty(info)))
        {
            // there is some info about time
            if ((state == EncounterDisplayState.ENCOUNTER_NEW) || (state == EncounterDisplayState.ENCOUNTER_READY))
            {
                var networkService = _Services.GetService<INetworkManagementService>();
                int secondsBeforeAttack = Convert.ToInt32(info);

                // Remaining seconds are message time plus the delay minus network time, for
                // example 100 + 30 - 110 = 20, and the caption sweeps 0 to 360 degrees over them.
                var globalTime = eventIcon.Message.Time;
                var attackTime = globalTime + secondsBeforeAttack;
                var remainingTime = attackTime - networkService.Time;

                eventIcon.CaptionGaugeModifier.StartEndAngle = 0f;
                eventIcon.CaptionGaugeModifier.EndEndAngle = 360f;
                eventIcon.CaptionGaugeModifier.Duration = (float)remainingTime;
                eventIcon.CaptionGaugeModifier.StartAnimation();
            }
            else if (state == EncounterDisplayState.ENCOUNTER_IN_PROGRESS)
            {
                // Same comma fields as in Refresh: fields 20, 10 and 60 set StartEndAngle 33,
                // EndEndAngle 50 and a 10 second duration.
                string[] argString = info.Split(new char[] { ',' });
                float argTime = float.Parse(argString[1]);
                float argDuration = float.Parse(argString[2]);
                float argMaxDuration = float.Parse(argString[3]);
                Diagnostics.Assert(argMaxDuration > 0.0f);

                eventIcon.CaptionGaugeModifier.StartEndAngle = Mathf.Round(100f * (argTime / argMaxDuration));
                eventIcon.CaptionGaugeModifier.EndEndAngle = Mathf.Round(100f * ((argTime + argDuration) / argMaxDuration));
                eventIcon.CaptionGaugeModifier.Duration = Mathf.Round(argDuration);
                eventIcon.CaptionGaugeModifier.StartAnimation();
            }
        }
        else
        {
            // The report state and live states without timing info show a reset, static caption
            // gauge.
            eventIcon.CaptionGaugeModifier.StartEndAngle = 0;
            eventIcon.CaptionGaugeModifier.EndEndAngle = 360;
            eventIcon.CaptionGaugeModifier.Reset();
        }
    }

    /// <summary>
    /// Lays out the panel for NEW, READY and IN_PROGRESS from the live Encounter, which must
    /// already be set. listFleetContent false skips filling the ship tables, which IN_PROGRESS
    /// fills from battle statistics instead. Ends by sizing and positioning the panel.
    /// </summary>
    private void ConfigurePanel(EncounterDisplayState state, bool listFleetContent = true)
    {
        var UPDATE_GUI = true;

        Diagnostics.Log("[EncounterEventPanel] ConfigurePanel: current message is of subject '" + CurrentEvent.Message.Subject + "'.");
        // Actor 0 is the attacker: a local empire that is not actor 0 takes index 1 and the
        // defender caption.
        int playerNum = 0;
        int enemyNum = 1;
        playerSide = "%EventEncounterAttacker";
        enemySide = "%EventEncounterDefender";
        var empireService = base._Services.GetService<ISessionService>();

        if (empireService.LocalPlayer.Empire.Index != this.Encounter.Actors[0].Empire.Index)
        {
            playerNum = 1;
            enemyNum = 0;
            playerSide = "%EventEncounterDefender";
            enemySide = "%EventEncounterAttacker";
        }
        // playerSide and enemySide are assigned just above because DisplayEmpires reads them.
        DisplayEmpires(playerNum, enemyNum);


        // Each hero card is cleared first and then shows the first hero found among that actor's
        // fleets, if any.
        PlayerHeroCard.SetContent(null, HeroCardMode.OVERVIEW, HeroAssignmentType.STAR_SYSTEM);
        foreach (KeyValuePair<Fleet, string> kvp in this.Encounter.Actors[playerNum].Fleets)
        {
            if (kvp.Key.Hero != null)
            {
                PlayerHeroCard.SetContent(kvp.Key.Hero, HeroCardMode.OVERVIEW, HeroAssignmentType.STAR_SYSTEM);
                break;
            }
        }

        EnemyHeroCard.SetContent(null, HeroCardMode.OVERVIEW, HeroAssignmentType.STAR_SYSTEM);
        foreach (KeyValuePair<Fleet, string> kvp in this.Encounter.Actors[enemyNum].Fleets)
        {
            if (kvp.Key.Hero != null)
            {
                EnemyHeroCard.SetContent(kvp.Key.Hero, HeroCardMode.OVERVIEW, HeroAssignmentType.STAR_SYSTEM);
                break;
            }
        }
        PlayerHeroCard.Image.Tooltip = string.Empty;
        EnemyHeroCard.Image.Tooltip = string.Empty;

        // fleets
        PlayerHealthGauge.Visible = true;
        EnemyHealthGauge.Visible = true;

        // Labels show raw power, while the balance bar uses power scaled by health.
        float playerMilitaryPower, enemyMilitaryPower, power, healthPercent;
        ComputeFleetPower(this.Encounter, playerNum, out power);
        ComputeFleetHealthPercent(this.Encounter, playerNum, out healthPercent);
        playerMilitaryPower = power * healthPercent * 0.01f;
        PlayerPowerLabel.Text = GuiHelpers.FormatGui(power, false, false);
        if (healthPercent > 0.0f)
        {
            // The health gauge's top anchor moves down as health drops: 70 percent health sets
            // PercentTop to 30. Zero health hides the gauge instead.
            PlayerHealthGauge.GetComponent<AGEformAnchor>().PercentTop = 100.0f - Mathf.Round(healthPercent);
            PlayerHealthGauge.LocalColor = FleetLine.ComputeHealthColor((healthPercent * 0.01f), FullHealthColor, DamagedColor, CriticalColor);
        }
        else
        {
            PlayerHealthGauge.Visible = false;
        }

        ComputeFleetPower(this.Encounter, enemyNum, out power);
        ComputeFleetHealthPercent(this.Encounter, enemyNum, out healthPercent);
        enemyMilitaryPower = power * healthPercent * 0.01f;
        EnemyPowerLabel.Text = GuiHelpers.FormatGui(power, false, false);
        if (healthPercent > 0.0f)
        {
            EnemyHealthGauge.GetComponent<AGEformAnchor>().PercentTop = 100.0f - Mathf.Round(healthPercent);
            EnemyHealthGauge.LocalColor = FleetLine.ComputeHealthColor((healthPercent * 0.01f), FullHealthColor, DamagedColor, CriticalColor);
        }
        else
        {
            EnemyHealthGauge.Visible = false;
        }

        // Balance bar: if one side has no effective power, only the other side's bar is shown at
        // full width.
        if (enemyMilitaryPower <= 0.0f)
        {
            PlayerPowerGauge.Visible = true;
            EnemyPowerGauge.Visible = false;
            PlayerPowerGauge.GetComponent<AGEformAnchor>().PercentRight = 100.0f;
        }
        else if (playerMilitaryPower <= 0.0f)
        {
            PlayerPowerGauge.Visible = false;
            EnemyPowerGauge.Visible = true;
            EnemyPowerGauge.GetComponent<AGEformAnchor>().PercentLeft = 0.0f;
        }
        else
        {
            PlayerPowerGauge.Visible = true;
            EnemyPowerGauge.Visible = true;
            // Both bars meet at the player's share: 300 against 100 gives PercentRight 75 and
            // PercentLeft round(100 * (1 - 0.25)) = 75.
            PlayerPowerGauge.GetComponent<AGEformAnchor>().PercentRight = Mathf.Round(100.0f * (playerMilitaryPower / (playerMilitaryPower + enemyMilitaryPower)));
            EnemyPowerGauge.GetComponent<AGEformAnchor>().PercentLeft = Mathf.Round(100.0f * (1.0f - (enemyMilitaryPower / (playerMilitaryPower + enemyMilitaryPower))));
        }
        PlayerPowerGauge.LocalColor = this.Encounter.Actors[playerNum].Empire.Color;
        EnemyPowerGauge.LocalColor = this.Encounter.Actors[enemyNum].Empire.Color;

        // Both scroll views go back to the top before the tables are refilled.
        PlayerFleetTableSW.ResetUp();
        EnemyFleetTableSW.ResetUp();
        if (listFleetContent)
        {
            ListFleetsContent(this.Encounter, playerNum, PlayerFleetTable);
            ListFleetsContent(this.Encounter, enemyNum, EnemyFleetTable);
        }

        // The height is computed while the report panel is hidden, so it excludes the report
        // section.
        float totalHeight = ComputeHeight();

        BattleReportPanel.Visible = false;

        // fetch the star system
        var gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        Diagnostics.Assert(UPDATE_GUI == gameService.Ready);
        StarSystem starSystem = gameService.Game.Galaxy.StarSystems[this.Encounter.Orbit.Index];
        // NEW is the only state with enabled mode toggles and a status label that depends on who
        // has voted.
        if (state == EncounterDisplayState.ENCOUNTER_NEW)
        {
            format = global::AGEcontrol.Localiser.LocalizeString("%EventEncounterImminentBattleTitle").Replace("$System", "#33CDFF#" + starSystem.LocalizedName + "#REVERT#");
            PanelTitle.Text = format;
            StatusPanel.Visible = true;
            FormatStatusTitle(this.Encounter);

            // With manual battles both mode toggles are offered; otherwise only the auto-only
            // toggle, which still reflects whether the local player's mode is Simulated.
            if (gameService.GameInfo.GameSettings.ManualBattles)
            {
                ModeChoicePanel.Visible = true;
                AutoToggle.State = (this.Encounter.Actors[this.Encounter.WhoAmI].Mode == Encounter.Mode.Simulated);
                InteractiveToggle.State = (this.Encounter.Actors[this.Encounter.WhoAmI].Mode == Encounter.Mode.Interactive);

                AutoToggle.Enable = true;
                InteractiveToggle.Enable = true;
                AutoOnlyBackdrop.Visible = false;
                AutoOnlyToggle.Visible = false;
            }
            else
            {
                ModeChoicePanel.Visible = false;
                AutoOnlyBackdrop.Visible = true;
                AutoOnlyToggle.Visible = true;
                AutoOnlyToggle.State = (this.Encounter.Actors[this.Encounter.WhoAmI].Mode == Encounter.Mode.Simulated);
                AutoOnlyToggle.Enable = true;
            }

            BattleCardsTitle.Text = "%EventEncounterBattleCardsTitle";

            // encounter mode: force value and hide animation
            if (this.Encounter.Actors[this.Encounter.WhoAmI].Mode == Encounter.Mode.Undefined)
            {
                // An undefined mode makes both toggles blink to prompt a vote; a decided mode
                // stops the blinking.
                AutoToggle.GetComponent<AGEmodifierAlpha>().StartAnimation();
                InteractiveToggle.GetComponent<AGEmodifierAlpha>().StartAnimation();
            }
            else
            {
                AutoToggle.GetComponent<AGEmodifierAlpha>().Reset();
                InteractiveToggle.GetComponent<AGEmodifierAlpha>().Reset();
            }

            // The dismiss button is kept hidden until the report state shows it.
            dismissButton.Visible = false;
            dismissButtonBackdrop.Visible = false;
        }
        else if (state == EncounterDisplayState.ENCOUNTER_READY)
        {
            format = global::AGEcontrol.Localiser.LocalizeString("%EventEncounterBattleReadyTitle").Replace("$System", "#33CDFF#" + starSystem.LocalizedName + "#REVERT#");
            PanelTitle.Text = format;
            StatusPanel.Visible = true;
            StatusLabel.Text = "%EventEncounterStatusReadyTitle";

            // In READY the mode is already decided, so the toggles show it but cannot be clicked.
            if (gameService.GameInfo.GameSettings.ManualBattles)
            {
                ModeChoicePanel.Visible = true;

                //don't run animations, mode is already decided
                AutoToggle.GetComponent<AGEmodifierAlpha>().Reset();
                InteractiveToggle.GetComponent<AGEmodifierAlpha>().Reset();

                AutoToggle.Enable = false;
                InteractiveToggle.Enable = false;
                AutoOnlyBackdrop.Visible = false;
                AutoOnlyToggle.Visible = false;
            }
            else
            {
                ModeChoicePanel.Visible = false;
                AutoOnlyBackdrop.Visible = true;
                AutoOnlyToggle.Visible = true;

                AutoOnlyToggle.GetComponent<AGEmodifierAlpha>().Reset();

                AutoOnlyToggle.Enable = false;
            }


            BattleCardsTitle.Text = "%EventEncounterBattleCardsPlayedTitle";
            dismissButton.Visible = false;
            dismissButtonBackdrop.Visible = false;
        }
        else if (state == EncounterDisplayState.ENCOUNTER_IN_PROGRESS)
        {
            format = global::AGEcontrol.Localiser.LocalizeString("%EventEncounterBattleInProgressTitle").Replace("$System", "#33CDFF#" + starSystem.LocalizedName + "#REVERT#");
            PanelTitle.Text = format;
            StatusPanel.Visible = true;
            StatusLabel.Text = "%EventEncounterStatusInProgressTitle";
            ModeChoicePanel.Visible = false;

            AutoOnlyToggle.Visible = false;
            AutoOnlyBackdrop.Visible = false;

            BattleCardsTitle.Text = "%EventEncounterBattleCardsPlayedTitle";
            dismissButton.Visible = false;
            dismissButtonBackdrop.Visible = false;
        }

        // Height is applied before positioning because newY depends on it.
        AGEcontrol.Position.height = totalHeight;

        var fleetControlPanel = FleetControlPanel.Instance.AGEcontrol;
        var bottom = fleetControlPanel.GetPrivatePosition().y - 20f;
        //// Center panel on screen.
        newY = 0.5f * (Screen.height - this.AGEcontrol.Position.height);
        // The panel is centered vertically, then moved up so its bottom stays 20 pixels above the
        // fleet control panel: screen height 1080 and height 600 give 240, and a fleet panel at y
        // 800 moves it to 780 - 600 = 180.
        if ((newY + this.AGEcontrol.Position.height) > bottom)
        {
            newY = bottom - this.AGEcontrol.Position.height;
        }
        this.AGEcontrol.Position.y = newY;
    }

    /// <summary>
    /// Builds the report panel from the battle statistics in the current message, as in
    /// ConfigurePanel but using remaining values, survivor and loss lists, the result title and the
    /// stats columns. It also sets the taller height and centers the panel.
    /// </summary>
    private void ConfigurePanelReport()
    {
        Diagnostics.Log("[EncounterEventPanel] ConfigurePanelReport: current message is of subject '" + CurrentEvent.Message.Subject + "'.");

        // fetch the star system
        var gameService = _Services.GetService<IGameService>();
        StarSystem starSystem = gameService.Game.Galaxy.StarSystems[this.Encounter.Orbit.Index];

        // decode battle statistics
        var empire = gameService.Game.Galaxy.Empires[CurrentEvent.Message.To];
        var battleStatistics = BattleStatistics.Decode(empire, CurrentEvent.Message);
        BattleReport.Result result = battleStatistics.Fleets[battleStatistics.WhoAmI].Result;

        int playerNum = battleStatistics.WhoAmI;
        int enemyNum = (playerNum + 1) % 2;
        playerSide = "%EventEncounterAttacker";
        enemySide = "%EventEncounterDefender";

        // WhoAmI 1 means the local player is the defender, matching the actor-0-attacks rule in
        // ConfigurePanel.
        if (battleStatistics.WhoAmI == 1)
        {
            playerSide = "%EventEncounterDefender";
            enemySide = "%EventEncounterAttacker";
        }
        DisplayEmpires(playerNum, enemyNum);

        PlayerHeroCard.SetContent(null, HeroCardMode.OVERVIEW, HeroAssignmentType.STAR_SYSTEM);
        // A defeated side's hero is not shown: the player's hero only when the player did not
        // lose, the enemy's hero only when the player did not win.
        if ((battleStatistics.Fleets[playerNum].Hero != null) && (result != BattleReport.Result.Lose))
        {
            PlayerHeroCard.SetContent(battleStatistics.Fleets[playerNum].Hero, HeroCardMode.OVERVIEW, HeroAssignmentType.STAR_SYSTEM);
        }

        EnemyHeroCard.SetContent(null, HeroCardMode.OVERVIEW, HeroAssignmentType.STAR_SYSTEM);
        if ((battleStatistics.Fleets[enemyNum].Hero != null) && (result != BattleReport.Result.Win))
        {
            EnemyHeroCard.SetContent(battleStatistics.Fleets[enemyNum].Hero, HeroCardMode.OVERVIEW, HeroAssignmentType.STAR_SYSTEM);
        }
        PlayerHeroCard.Image.Tooltip = string.Empty;
        EnemyHeroCard.Image.Tooltip = string.Empty;

        // fleets
        PlayerHealthGauge.Visible = true;
        EnemyHealthGauge.Visible = true;

        float playerMilitaryPower, enemyMilitaryPower;
        float power = 100.0f, healthPercent = 0.0f;
        power = battleStatistics.Fleets[playerNum].RemainingMilitaryPower;
        healthPercent = 0f;
        if (battleStatistics.Fleets[playerNum].RemainingMaxHealth > 0)
        {
            healthPercent = Mathf.Round(100.0f * battleStatistics.Fleets[playerNum].RemainingHealth / battleStatistics.Fleets[playerNum].RemainingMaxHealth);
        }
        // Same scaling and zero-health handling as ConfigurePanel, but using the statistics'
        // remaining power and rounded remaining health.
        playerMilitaryPower = power * healthPercent * 0.01f;
        PlayerPowerLabel.Text = GuiHelpers.FormatGui(power, false, false);
        if (healthPercent > 0.0f)
        {
            PlayerHealthGauge.GetComponent<AGEformAnchor>().PercentTop = 100.0f - Mathf.Round(healthPercent);
            PlayerHealthGauge.LocalColor = FleetLine.ComputeHealthColor((healthPercent * 0.01f), FullHealthColor, DamagedColor, CriticalColor);
        }
        else
        {
            PlayerHealthGauge.Visible = false;
        }

        power = 100.0f;
        power = battleStatistics.Fleets[enemyNum].RemainingMilitaryPower;
        healthPercent = 0f;
        if (battleStatistics.Fleets[enemyNum].RemainingMaxHealth > 0)
        {
            healthPercent = Mathf.Round(100.0f * battleStatistics.Fleets[enemyNum].RemainingHealth / battleStatistics.Fleets[enemyNum].RemainingMaxHealth);
        }
        enemyMilitaryPower = power * healthPercent * 0.01f;
        EnemyPowerLabel.Text = GuiHelpers.FormatGui(power, false, false);
        if (healthPercent > 0.0f)
        {
            EnemyHealthGauge.GetComponent<AGEformAnchor>().PercentTop = 100.0f - Mathf.Round(healthPercent);
            EnemyHealthGauge.LocalColor = FleetLine.ComputeHealthColor((healthPercent * 0.01f), FullHealthColor, DamagedColor, CriticalColor);
        }
        else
        {
            EnemyHealthGauge.Visible = false;
        }

        // Same balance bar rules as ConfigurePanel: 300 against 100 sets both edges to 75; a side
        // with zero effective power leaves only the other bar at full width.
        if (enemyMilitaryPower <= 0.0f)
        {
            PlayerPowerGauge.Visible = true;
            EnemyPowerGauge.Visible = false;
            PlayerPowerGauge.GetComponent<AGEformAnchor>().PercentRight = 100.0f;
        }
        else if (playerMilitaryPower <= 0.0f)
        {
            PlayerPowerGauge.Visible = false;
            EnemyPowerGauge.Visible = true;
            EnemyPowerGauge.GetComponent<AGEformAnchor>().PercentLeft = 0.0f;
        }
        else
        {
            PlayerPowerGauge.Visible = true;
            EnemyPowerGauge.Visible = true;
            PlayerPowerGauge.GetComponent<AGEformAnchor>().PercentRight = Mathf.Round(100.0f * (playerMilitaryPower / (playerMilitaryPower + enemyMilitaryPower)));
            EnemyPowerGauge.GetComponent<AGEformAnchor>().PercentLeft = Mathf.Round(100.0f * (1.0f - (enemyMilitaryPower / (playerMilitaryPower + enemyMilitaryPower))));
        }
        // Bar colors come from the Encounter's actors, while the indices come from the statistics'
        // WhoAmI.
        PlayerPowerGauge.LocalColor = this.Encounter.Actors[playerNum].Empire.Color;
        EnemyPowerGauge.LocalColor = this.Encounter.Actors[enemyNum].Empire.Color;

        // fleet lists        
        PlayerFleetTableSW.ResetUp();
        EnemyFleetTableSW.ResetUp();
        // Survivors are listed first and destroyed ships after them in the same table.
        ListFleetsContentReport(battleStatistics, playerNum, PlayerFleetTable);
        ListFleetsContentReport(battleStatistics, enemyNum, EnemyFleetTable);

        // Title
        FormatReportTitle(result, starSystem);
        // FormatReportTitle left the title in format.
        PanelTitle.Text = format;

        // Battle cards
        BattleCardsTitle.Text = "%EventEncounterBattleCardsPlayedTitle";

        //// Battle Report
        DisplayReportStats(result, battleStatistics, playerNum, enemyNum);

        // Compute Panel height
        float totalHeight = ComputeHeight();

        // Make report panel
        BattleReportPanel.Visible = true;
        // The report panel and one more Margin are added on top of ComputeHeight.
        totalHeight += Margin + BattleReportPanel.Position.height;

        // Hide others panels
        StatusPanel.Visible = false;
        // Status, mode choice and auto-only controls belong to the pre-battle states and are
        // hidden in the report.
        ModeChoicePanel.Visible = false;
        AutoOnlyToggle.Visible = false;
        AutoOnlyBackdrop.Visible = false;

        dismissButton.Visible = true;
        dismissButtonBackdrop.Visible = true;

        AGEcontrol.Position.height = totalHeight;

        //// Center panel on screen.
        newY = 0.5f * (Screen.height - this.AGEcontrol.Position.height);

        // Unlike ConfigurePanel, the report is centered without keeping it above the fleet control
        // panel.
        AGEcontrol.Position.y = newY;
    }


    /// <summary>
    /// Writes each side's fleet title, prefixed with the empire's color key, and its attacker or
    /// defender caption from playerSide and enemySide.
    /// </summary>
    private void DisplayEmpires(int playerNum, int enemyNum)
    {
        var playerPlayer = Encounter.Actors[playerNum].Empire.Player;
        var enemyPlayer = Encounter.Actors[enemyNum].Empire.Player;

        AGEutils.ColorToHexaKey(playerPlayer.Empire.Color, out playerColor);
        AGEutils.ColorToHexaKey(enemyPlayer.Empire.Color, out enemyColor);

        // The upper-cased empire name replaces $Empire in the title key, and the result is
        // truncated with '.' to fit the title control; the result comes back through playerName.
        AGEutils.TruncateStringWithSubst("%EventEncounterEmpireFleet", "$Empire", GuiHelpers.GetEmpireName(playerPlayer, playerPlayer.Faction).ToUpper(), this.PlayerFleetTitle, ref playerName, '.'); //display the title, truncate if too long
        this.PlayerFleetTitle.Text = playerColor + playerName;
        global::AGEcontrol.Localiser.LocalizeString(playerSide, out this.PlayerSideTitle.Text);

        AGEutils.TruncateStringWithSubst("%EventEncounterEmpireFleet", "$Empire", GuiHelpers.GetEmpireName(enemyPlayer, enemyPlayer.Faction).ToUpper(), this.EnemyFleetTitle, ref enemyName, '.');//display the title, truncate if too long
        this.EnemyFleetTitle.Text = enemyColor + enemyName;
        global::AGEcontrol.Localiser.LocalizeString(enemySide, out this.EnemySideTitle.Text);
    }

    /// <summary>
    /// Status text from the mode votes: if the local player has voted, it waits for the enemy; if
    /// only the other actor has voted, it waits for the player; if nobody has voted or the
    /// encounter is null, it shows the new-encounter text.
    /// </summary>
    private void FormatStatusTitle(Encounter encounter)
    {
        if (encounter == null)
        {
            this.StatusLabel.Text = "%EventEncounterStatusNewTitle";
        }
        else
        {
            int attackerIndex = (encounter.WhoAmI + 1) % 2;
            if (encounter.Actors[encounter.WhoAmI].Mode != Encounter.Mode.Undefined)
            {
                StatusLabel.Text = "%EventEncounterStatusWaitingForEnnemyTitle";
            }
            else
            {
                if (encounter.Actors[attackerIndex].Mode != Encounter.Mode.Undefined)
                {
                    StatusLabel.Text = "%EventEncounterStatusWaitingForYouTitle";
                }
                else
                {
                    StatusLabel.Text = "%EventEncounterStatusNewTitle";
                }
            }
        }
    }

    /// <summary>
    /// Picks the victory, defeat or draw title, with any result other than Win or Lose treated as a
    /// draw, and puts the upper-cased system name in it. The result is left in format for the
    /// caller.
    /// </summary>
    private void FormatReportTitle(BattleReport.Result result, StarSystem starSystem)
    {
        if (result == BattleReport.Result.Win)
        {
            global::AGEcontrol.Localiser.LocalizeString("%BattleReportVictoryTitle", out format);
        }
        else if (result == BattleReport.Result.Lose)
        {
            global::AGEcontrol.Localiser.LocalizeString("%BattleReportDefeatTitle", out format);
        }
        else
        {
            global::AGEcontrol.Localiser.LocalizeString("%BattleReportDrawTitle", out format);
        }
        format = format.Replace("$System", "#33CDFF#" + starSystem.LocalizedName.ToUpper() + "#REVERT#");
    }

    /// <summary>
    /// Both dictionaries fill the same table through one shared controlIndex, so destroyed-ship
    /// rows follow the survivor rows; rows left over from a longer earlier list stay hidden.
    /// </summary>
    protected virtual void ListFleetsContentReport(BattleStatistics battleStatistics, int actorNum, AGEcontrol shipsTable)
    {
        shipCounts.Clear();

        // Hide all items
        for (int i = 0; i < shipsTable.GetChildrenControls().Count; ++i)
        {
            shipsTable.GetChildrenControls()[i].Visible = false;
        }

        int controlIndex = 0;
        // Survivors
        CreateShipItemReport(actorNum, shipsTable, battleStatistics.Fleets[actorNum].RemainingShipsByShipDesign, ref controlIndex, false);

        // Destroyed
        CreateShipItemReport(actorNum, shipsTable, battleStatistics.Fleets[actorNum].ShipsLostByShipDesign, ref controlIndex, true);
    }

    /// <summary>
    /// Same row reuse as ListFleetsContent, but counts come from the given dictionary and the
    /// destroyed flag is passed to each row.
    /// </summary>
    protected virtual void CreateShipItemReport(int actorNum, AGEcontrol shipsTable, Dictionary<ShipDesign, int> dico, ref int controlIndex, bool destroyed)
    {
        ShipItem shipItem;
        foreach (KeyValuePair<ShipDesign, int> kvp in dico)
        {
            if (controlIndex >= shipsTable.GetChildrenControls().Count)
            {
                // instantiate a new shipItem clone
                var shipItemClone = UnityEngine.Object.Instantiate(ShipItemPrefab) as Transform;
                shipItemClone.parent = shipsTable.transform;
                shipItemClone.name = "Ship" + controlIndex;
                shipItemClone.GetComponent<AGEcontrol>().Init();
                shipItem = shipItemClone.GetComponent<ShipItem>();
            }
            else
            {
                shipItem = shipsTable.GetChildrenControls()[controlIndex].GetComponent<ShipItem>();
            }
            shipItem.AGEcontrol.Visible = true;
            // The row's tooltip client data is the actor's empire from the Encounter property.
            shipItem.SetContent(kvp.Key, kvp.Value, destroyed);
            // Update the Tooltip
            if (Array.FindIndex<string>(kvp.Key.Descriptors, delegate (string name) { return name == "ShipClassificationEvacuation"; }) != -1)
            {
                shipItem.AGEcontrol.Tooltip = "EvacuationShipDesign:" + kvp.Key.Serial;
            }
            else
            {
                shipItem.AGEcontrol.Tooltip = "ShipDesign:" + kvp.Key.Serial;
            }
            shipItem.AGEcontrol.TooltipClientData = Encounter.Actors[actorNum].Empire;
            controlIndex++;
        }
    }
    #endregion // PrivateHelpers

    #region PhaseActions
    /// <summary>
    /// For each cached phase that maps to a slot, hides the slot's card icon when no card was
    /// chosen, then locks it. Does nothing before Refresh has cached the phases.
    /// </summary>
    public void LockBattleActions(PhaseAction[] phaseActions, int actorNum)
    {
        if (battlePhases == null)
        {
            return;
        }

        for (int phaseNum = 0; phaseNum < battlePhases.Length; phaseNum++)
        {
            // Each phase's own Index is used both to compute the slot and to look up the played
            // card.
            int actionPhaseNum = ComputeActionPhaseNumber(battlePhases[phaseNum].Index, actorNum);
            if (actionPhaseNum >= 0 && actionPhaseNum < phaseActions.Length)
            {
                BattleCard battleCard = this.Encounter.BattleManager.BattleSequence.BattlePhases[battlePhases[phaseNum].Index].Interactions[actorNum].BattleCard;
                if (battleCard == null)
                {
                    phaseActions[actionPhaseNum].DisplayActionIcon(false);
                }
                phaseActions[actionPhaseNum].LockPhase();
            }
        }
    }

    /// <summary>
    /// Uses the phases cached by Refresh, so it may only run after battlePhases is set; phaseIndex
    /// must be a valid index into them.
    /// </summary>
    protected int ComputeActionPhaseNumber(int phaseIndex, int actorNum)
    {
        return ComputeActionPhaseNumber(battlePhases, phaseIndex, actorNum);
    }

    /// <summary>
    /// Slot number = position of the phase minus the position of the first phase where this actor
    /// has a non-empty deck; a phase with an empty deck gives -1. Example: decks empty at phase 0
    /// and filled at 1 to 3 give slots 0, 1 and 2 for phases 1, 2 and 3.
    /// </summary>
    private int ComputeActionPhaseNumber(BattlePhase[] phases, int phaseIndex, int actorNum)
    {
        BattlePhase phase = phases[phaseIndex];
        if (phase.Interactions[actorNum].Deck.Length == 0)
        {
            return -1;
        }
        int first_index = -1;
        for (int index = 0; index < phases.Length; ++index)
        {
            if (phases[index].Interactions[actorNum].Deck.Length != 0 && first_index < 0)
            {
                first_index = index;
            }
            // Phases are matched by reference, so the same phase object must be in the array that
            // phaseIndex points into.
            if (phases[index] == phase)
            {
                return index - first_index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Creates three card slots per side under the card containers, each named with its slot index;
    /// they stay for the lifetime of the panel.
    /// </summary>
    protected virtual void InitPhaseActions()
    {
        playerPhaseActions = new PhaseAction[3];
        ennemyPhaseActions = new PhaseAction[3];

        for (int i = 0; i < 3; ++i)
        {
            // instantiate a new phaseAction clone for the player cards
            var playerPhaseActionClone = UnityEngine.Object.Instantiate(PhaseActionPrefab) as Transform;
            playerPhaseActionClone.name = "PlayerPhaseAction" + i;
            playerPhaseActionClone.parent = PlayerBattleCards.transform;
            playerPhaseActions[i] = playerPhaseActionClone.GetComponent<PhaseAction>();

            // instantiate a new phaseAction clone for ennemy cards
            var ennemyPhaseActionClone = UnityEngine.Object.Instantiate(PhaseActionPrefab) as Transform;
            ennemyPhaseActionClone.name = "EnnemyPhaseAction" + i;
            ennemyPhaseActionClone.parent = EnnemyBattleCards.transform;
            ennemyPhaseActions[i] = ennemyPhaseActionClone.GetComponent<PhaseAction>();
        }
    }

    /// <summary>
    /// Fills the card slots from the live battle sequence: the player's slots open the picker and
    /// show chosen cards and results, while enemy cards are only revealed for finished phases
    /// during the battle. Exits without an encounter or battle manager.
    /// </summary>
    protected virtual void RefreshPhaseActions(Encounter encounter)
    {
        if (encounter == null || encounter.BattleManager == null)
        {
            return;
        }
        BattlePhase[] phases = encounter.BattleManager.BattleSequence.BattlePhases;
        int lastPhaseIndex = encounter.BattleManager.LastPhaseIndex;

        bool isBattleAvailable = false;
        if (lastPhaseIndex >= 0)
        {
            isBattleAvailable = true;
        }

        int playerNum = encounter.WhoAmI;
        int enemyNum = (playerNum + 1) % 2;
        for (int phaseNum = 0; phaseNum < phases.Length; phaseNum++)
        {
            // With LastPhaseIndex 1, phases 0 and 1 count as finished and phase 2 onward does not.
            bool phaseIsFinished = !(isBattleAvailable && phaseNum > lastPhaseIndex);
            int actionPhaseNum = ComputeActionPhaseNumber(phaseNum, playerNum);
            // Slot numbers outside 0 to 2 are ignored, so phases beyond the third card phase get
            // no slot.
            if (actionPhaseNum >= 0 && actionPhaseNum < playerPhaseActions.Length)
            {
                // The player's slot is interactive and calls OnActionOpenCB on this object; the
                // last argument is the slot number plus one.
                playerPhaseActions[actionPhaseNum].InitContent(phases[phaseNum], true, "OnActionOpenCB", this.gameObject, actionPhaseNum + 1);

                BattleCard battleCard = phases[phaseNum].Interactions[playerNum].BattleCard;

                if (battleCard != null)
                {
                    Fleet playerFleet = encounter.BattleManager.BattleSimulation.BattleSimulationFleets[playerNum].Fleet;
                    playerPhaseActions[actionPhaseNum].ChangeAction(phases[phaseNum].Interactions[playerNum].BattleCard, playerFleet);

                    // Display the Hit/Miss symbol
                    string strResult = string.Empty;
                    Tags battleResult = phases[phaseNum].Interactions[playerNum].BattleCard.RuntimeTags;

                    // Result tags are checked in the order Counter, Countered, Regular and the
                    // first match wins; no match leaves the slot without a result symbol.
                    if (phaseIsFinished && battleResult.IsNullOrEmpty == false)
                    {
                        if (battleResult.Contains("Counter"))
                        {
                            strResult = "Counter";
                        }
                        else if (battleResult.Contains("Countered"))
                        {
                            strResult = "Countered";
                        }
                        else if (battleResult.Contains("Regular"))
                        {
                            strResult = "Regular";
                        }


                        if (string.IsNullOrEmpty(strResult) == false)
                        {
                            playerPhaseActions[actionPhaseNum].StartPhase(strResult, true);
                        }
                    }
                }
            }


            actionPhaseNum = ComputeActionPhaseNumber(phaseNum, enemyNum);
            if (actionPhaseNum >= 0 && actionPhaseNum < ennemyPhaseActions.Length)
            {
                ennemyPhaseActions[actionPhaseNum].InitContent(phases[phaseNum], false, "OnActionOpenCB", this.gameObject, actionPhaseNum + 1);
                // The enemy slot's control is made visible each time, as the inline note says.
                EnnemyBattleCards.GetChildrenControls()[actionPhaseNum].Visible = true; // prevent glitch

                // battle already played
                if (CurrentEvent.InternalState == (int)EncounterDisplayState.ENCOUNTER_IN_PROGRESS)
                {
                    // The enemy card is only put into the slot once its phase is finished and it
                    // has result tags, so unplayed enemy choices stay hidden.
                    if (phaseIsFinished)
                    {
                        if (phases[phaseNum].Interactions[enemyNum].BattleCard != null)
                        {
                            // Display the Hit/Miss symbol
                            string strResult = string.Empty;
                            Tags battleResult = phases[phaseNum].Interactions[enemyNum].BattleCard.RuntimeTags;

                            if (battleResult.IsNullOrEmpty == false)
                            {
                                Fleet ennemyFleet = encounter.BattleManager.BattleSimulation.BattleSimulationFleets[enemyNum].Fleet;
                                ennemyPhaseActions[actionPhaseNum].ChangeAction(phases[phaseNum].Interactions[enemyNum].BattleCard, ennemyFleet);

                                if (battleResult.Contains("Counter"))
                                {
                                    strResult = "Counter";
                                }
                                else if (battleResult.Contains("Countered"))
                                {
                                    strResult = "Countered";
                                }
                                else if (battleResult.Contains("Regular"))
                                {
                                    strResult = "Regular";
                                }

                                if (string.IsNullOrEmpty(strResult) == false)
                                {
                                    ennemyPhaseActions[actionPhaseNum].StartPhase(strResult, false);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds every slot from the stored report: card names per real phase index are looked up in
    /// the battle card datatable, and results are derived from the counter relations between the
    /// two cards. Exits when there is no encounter or report.
    /// </summary>
    private void RefreshPhaseActionsReport(Encounter encounter, BattleReport report)
    {
        if (encounter == null || report == null)
        {
            return;
        }

        int playerNum = encounter.WhoAmI;
        int enemyNum = (playerNum + 1) % 2;
        BattleReport.EmpireInfo playerInfos = report.EmpireInfos[playerNum];
        BattleReport.EmpireInfo enemyInfos = report.EmpireInfos[enemyNum];

        Diagnostics.Assert(playerInfos.BattleCards.Length != 3);
        Diagnostics.Assert(enemyInfos.BattleCards.Length != 3);

        IDatatable<BattleCard> datatable = _Datatables.GetDatatable<IDatatable<BattleCard>>();
        Diagnostics.Assert(datatable != null);

        // Each slot's PhaseRealIndex picks the card name for both sides, so the player's slot
        // mapping also drives the enemy column.
        for (int i = 0; i < CombatActionPhases; ++i)
        {
            int phaseRealIndex = playerPhaseActions[i].PhaseRealIndex;
            // A phase is finished when its real index is at or below the report's LastPhaseIndex,
            // so with LastPhaseIndex 1 real phases 0 and 1 show results.
            bool phaseFinished = phaseRealIndex <= report.LastPhaseIndex;

            playerPhaseActions[i].LockPhase();
            ennemyPhaseActions[i].LockPhase();

            string playerCardName = playerInfos.BattleCards[phaseRealIndex];
            string ennemyCardName = enemyInfos.BattleCards[phaseRealIndex];

            BattleCard playerCard = null;
            BattleCard ennemyCard = null;

            // A name not found in the datatable leaves the card null, which hides the slot's icon
            // below.
            datatable.TryGetValue(playerCardName, out playerCard);
            datatable.TryGetValue(ennemyCardName, out ennemyCard);

            // The player's card is shown even for unfinished phases, with the success symbol
            // hidden; the first fleet listed for the empire provides the fleet.
            if (playerCard != null)
            {
                if (playerInfos.FleetInfos.Length > 0)
                {
                    Fleet playerFleet = playerInfos.FleetInfos[0].Fleet;
                    playerPhaseActions[i].ChangeAction(playerCard, playerFleet);
                    string result = "Regular";

                    if (phaseFinished)
                    {
                        if (ennemyCard != null)
                        {
                            // Countered is checked before Counter, and without an enemy card the
                            // result stays Regular.
                            if (playerCard.DoesGetCounteredBy(ennemyCard))
                            {
                                result = "Countered";
                            }
                            else if (playerCard.DoesCounter(ennemyCard))
                            {
                                result = "Counter";
                            }
                        }
                        playerPhaseActions[i].StartPhase(result, true);
                    }
                    else
                    {
                        playerPhaseActions[i].ActionSuccess.Visible = false;
                    }
                }

            }
            else
            {
                playerPhaseActions[i].DisplayActionIcon(false);
            }

            // The enemy card is only revealed for finished phases; otherwise its icon is hidden.
            EnnemyBattleCards.GetChildrenControls()[i].Visible = true; // prevent glitch
            // Display the Hit/Miss symbol

            if (phaseFinished && ennemyCard != null)
            {
                if (enemyInfos.FleetInfos.Length > 0)
                {
                    Fleet ennemyFleet = enemyInfos.FleetInfos[0].Fleet;
                    ennemyPhaseActions[i].ChangeAction(ennemyCard, ennemyFleet);
                    string result = "Regular";

                    if (playerCard != null)
                    {
                        if (ennemyCard.DoesGetCounteredBy(playerCard))
                        {
                            result = "Countered";
                        }
                        else if (ennemyCard.DoesCounter(playerCard))
                        {
                            result = "Counter";
                        }
                    }
                    ennemyPhaseActions[i].StartPhase(result, false);
                }
            }
            else
            {
                ennemyPhaseActions[i].DisplayActionIcon(false); // prevent glitch
            }
        }
    }

    private void ChangeAction(PhaseAction[] phaseActions, int actorNum, int phaseIndex, BattleCard battlecard)
    {
        // phaseIndex is a battle phase index mapped to a slot through the cached phases; unmapped
        // phases change nothing.
        int actionPhaseNum = ComputeActionPhaseNumber(phaseIndex, actorNum);

        if (actionPhaseNum >= 0 && actionPhaseNum < phaseActions.Length)
        {
            Fleet playerFleet = this.Encounter.BattleManager.BattleSimulation.BattleSimulationFleets[actorNum].Fleet;
            phaseActions[actionPhaseNum].ChangeAction(battlecard, playerFleet);
        }
    }

    protected virtual void CloseSelectionModalPanel()
    {
        // Virtual so subclasses can close a different picker; Refresh calls it once cards are
        // locked.
        this.ActionChoicePanel.Hide(false);
    }
    #endregion // PhaseActions
}
