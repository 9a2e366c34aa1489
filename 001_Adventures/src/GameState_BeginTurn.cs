/*
 * Runs the final step of starting a turn. A coroutine waits until every non-null session player
 * reports a game state past begin-turn setup and a turn no older than the local one. It then lets
 * the achievement manager and each player controller run their post-begin-turn work. Once the
 * coroutine finishes, Run picks the next state. A finished single-player game posts the victory
 * state and returns early. Every other case posts the main turn state, and a finished game outside
 * single player also posts an application-level end-game change first.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class GameState_BeginTurn : GameState
{
    public GameState_BeginTurn()
        : base(GameState_BeginTurn.Serial, GameState_BeginTurn.Name)
    { }

    static GameState_BeginTurn()
    {
        GameState_BeginTurn.Serial = GameServerStates.BeginTurn;
        GameState_BeginTurn.Name = "GameState_BeginTurn";
    }

    public static short Serial { get; private set; }
    public static StaticString Name { get; private set; }

    private Coroutine coroutine = null;

    public override void Begin(params object[] parameters)
    {
        base.Begin(parameters);
        // Run steps this coroutine, so Begin must have run before Run; until then the field is
        // still null.
        this.coroutine = Coroutine.StartCoroutine(this.RunAsync());
    }

    public override void End(bool abort)
    {
        base.End(abort);
    }

    public override void Run()
    {
        const bool True = true;

        this.coroutine.Run();

        // While the coroutine has steps left, Run returns without posting anything, so this state
        // stays active across frames.
        if (this.coroutine.Finished == false)
            return;

        ISessionManagementService sessionManagementService = Services.GetService<ISessionManagementService>();
        Diagnostics.Assert(null != sessionManagementService);
        Diagnostics.Assert(True == sessionManagementService.Ready);

        // Check if the game is over.
        if (VictoryController.IsTheGameOverForPlayer(sessionManagementService.Session.LocalPlayer) &&
            sessionManagementService.Session.LocalPlayer.Empire.SimulationObject.GetDescriptorNameFromType("GameOver") != SimulationObjectProperties.GameOverContinuePlaying)
        {
            // Only a single-player session returns here, so only the victory state is posted.
            // Other modes post the application end-game change and then continue to the main-state
            // post below.
            if (sessionManagementService.Session.SessionMode == SessionMode.SinglePlayer)
            {
                this.Game.FSM.PostStateChange(GameState_Victory.Name);
                return;
            }

            Application.Instance.FSM.PostStateChange(ApplicationState_EndGame.Name);
        }

        this.Game.FSM.PostStateChange(GameState_Main.Name);
    }

    #region Coroutines

    private IEnumerator RunAsync()
    {
        const bool True = true;
        ISessionService sessionService = Services.GetService<ISessionService>();
        Diagnostics.Assert(null != sessionService);

        // Wait to be synchronized.
        bool synchronized = false;
        // Each pass starts out assuming every player is synchronized, and any lagging player
        // clears the flag, so the loop yields and checks again.
        while (synchronized == false)
        {
            Diagnostics.Assert(True == SessionManagementService.Session.Opened);
            Diagnostics.Assert(null != SessionManagementService.Session.LocalPlayer);

            // Check the synchronicity.
            synchronized = true;
            for (int i = 0; i < SessionManagementService.Session.Players.Count; ++i)
            {
                Player player = SessionManagementService.Session.Players[i];
                if (player == null)
                    continue;

                // Inside the switch, continue moves on to the next player and skips the turn
                // check. Players in states not listed here fall through to that check.
                switch (player.Replicated.GameState)
                {
                    case GameServerStates.None:
                        synchronized = false;
                        continue;

                    case GameServerStates.Initializing:
                    case GameServerStates.BeginTurn_Pending:
                    case GameServerStates.Transition:
                        synchronized = false;
                        continue;
                }

                // Example: with local turn 5, a peer at turn 4 keeps the loop waiting. A peer at
                // turn 3 trips the assertion, because only a one-turn lag is expected.
                if (player.Replicated.Turn < this.GameInfo.Turn)
                {
                    Diagnostics.Assert(1 == this.GameInfo.Turn - player.Replicated.Turn, "[GameState_BeginTurn] RunAsync: corruption!", "Player (" + player.Index + ") is way out of sync.");
                    synchronized = false;
                    continue;
                }
            }

            // The loop yields after every pass, including the one that finds all players
            // synchronized, so at least one frame passes before the post-begin-turn work.
            yield return null;
        }

        // Post empire turn begin for all empires.
        yield return this.Game.AchievementManager.PostBeginTurn();
        // Controllers are awaited one after another in session order, after the achievement
        // manager's post-begin-turn step.
        foreach (Player player in sessionService.Players)
        {
            Diagnostics.Assert(null != player.PlayerController);
            yield return player.PlayerController.PostBeginTurnAsync();
        }
    }

    #endregion
}
