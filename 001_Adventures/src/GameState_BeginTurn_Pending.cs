/*
 * Prepares a new turn and holds the local game until every player is ready to synchronize it.
 * Begin starts a coroutine that snapshots statistics, resets achievements, refreshes star system
 * influence and runs each player controller's begin-turn work. Begin also closes every controller
 * (Opened false), and End reopens them. Run steps the coroutine and, once it has finished, scans
 * the replicated state of every session player. It posts the begin-turn sync state only when no
 * player is still finishing the previous turn or initializing, and every pending player's
 * controller reports Ready.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class GameState_BeginTurn_Pending : GameState
{
    public GameState_BeginTurn_Pending()
        : base(GameState_BeginTurn_Pending.Serial, GameState_BeginTurn_Pending.Name)
    { }

    static GameState_BeginTurn_Pending()
    {
        GameState_BeginTurn_Pending.Serial = GameServerStates.BeginTurn_Pending;
        GameState_BeginTurn_Pending.Name = "GameState_BeginTurn_Pending";
    }

    public static short Serial { get; private set; }
    public static StaticString Name { get; private set; }

    private Coroutine coroutine = null;

    public ISessionService SessionService { get; private set; }

    public override void Begin(params object[] parameters)
    {
        base.Begin(parameters);

        // The coroutine is started before SessionService is assigned, so RunAsync fetches the
        // session service itself instead of reading the property.
        this.coroutine = Coroutine.StartCoroutine(this.RunAsync());

        this.SessionService = Services.GetService<ISessionService>();
        Diagnostics.Assert(null != this.SessionService);

        foreach (Player player in this.SessionService.Players)
        {
            Diagnostics.Assert(null != player.PlayerController);

            // Controllers stay closed for the rest of this state. End reopens them however the
            // state ends, since it ignores the abort flag.
            player.PlayerController.Opened = false;
        }
    }

    public override void End(bool abort)
    {
        base.End(abort);
        // remove the pending state

        foreach (Player player in this.SessionService.Players)
        {
            Diagnostics.Assert(null != player.PlayerController);

            player.PlayerController.Opened = true;
        }
    }

    public override void Run()
    {
        const bool True = true;

        this.coroutine.Run();

        if (this.coroutine.Finished == false)
            return;

        Diagnostics.Assert(True == SessionManagementService.Session.Opened);
        Diagnostics.Assert(null != SessionManagementService.Session.LocalPlayer);

        // Check the synchronicity.
        bool synchronize = true;
        // The flag starts true and each player can only keep or clear it, so a single blocking
        // player keeps this state for another frame.
        for (int i = 0; i < SessionManagementService.Session.Players.Count; ++i)
        {
            Player player = SessionManagementService.Session.Players[i];

            switch (player.Replicated.GameState)
            {
                // Players still in transition, end turn or either finishing state block, as do
                // players still initializing.
                case GameServerStates.Transition:
                case GameServerStates.EndTurn:
                case GameServerStates.FinishTurn_Closed:
                case GameServerStates.FinishTurn_Open:
                    synchronize = false;
                    break;

                case GameServerStates.Initializing:
                    synchronize = false;
                    break;

                // Players already synchronized or in begin turn leave the flag unchanged. Because
                // the switch has no default, so do unlisted states such as None or Main.
                case GameServerStates.BeginTurn_Synchronized:
                    synchronize &= True;
                    break;

                case GameServerStates.BeginTurn:
                    synchronize &= True;
                    break;

                case GameServerStates.BeginTurn_Pending:
                    // A player pending like the local one blocks until its controller reports
                    // Ready.
                    synchronize &= player.PlayerController.Ready;
                    break;
            }
        }

        if (synchronize == True)
        {
            this.Game.FSM.PostStateChange(GameState_BeginTurn_Sync.Name);
        }
    }

    #region Coroutines

    private IEnumerator RunAsync()
    {
        const bool True = true;
        ISessionService sessionService = Services.GetService<ISessionService>();
        IStatisticsService statisticsService = Services.GetService<IStatisticsService>();

        Diagnostics.Assert(null != sessionService);
        Diagnostics.Assert(null != statisticsService);
        Diagnostics.Assert(True == statisticsService.Ready);

        // The snapshot is taken before any begin-turn work runs, so it records the state as the
        // previous turn left it.
        statisticsService.TakeSnapshot(SessionManagementService.Session, this.GameInfo, this.Game);

        this.Game.AchievementManager.Reset();
        this.Game.Galaxy.UpdateStarSystemInfluence();

        // Post empire turn begin for all empires.
        foreach (Player player in sessionService.Players)
        {
            Diagnostics.Assert(null != player.PlayerController);
            // Each controller's begin-turn coroutine finishes before the next one starts, and the
            // achievement manager's begin-turn step follows all of them.
            yield return player.PlayerController.BeginTurnAsync();
        }

        yield return this.Game.AchievementManager.BeginTurn();
        yield return null;
    }

    #endregion
}
