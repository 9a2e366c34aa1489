/*
 * Waits, once local end-of-turn work is ready, until every session player has also reached end of
 * turn, then posts the end-turn state. Run checks each player's replicated state on every call.
 * Peers still finishing their turn are updated and block. Pending peers block until their
 * controller is ready. Peers already in end turn, or in transition or begin turn of the next turn,
 * let it proceed. End closes every controller.
 */
using UnityEngine;

public class GameState_EndTurn_Pending : GameState
{
    public GameState_EndTurn_Pending()
        : base(GameState_EndTurn_Pending.Serial, GameState_EndTurn_Pending.Name)
    { }

    static GameState_EndTurn_Pending()
    {
        GameState_EndTurn_Pending.Serial = GameServerStates.EndTurn_Pending;
        GameState_EndTurn_Pending.Name = "GameState_EndTurn_Pending";
    }

    public static short Serial { get; private set; }
    public static StaticString Name { get; private set; }

    public ISessionService SessionService { get; private set; }

    public override void Begin(params object[] parameters)
    {
        base.Begin(parameters);

        this.SessionService = Services.GetService<ISessionService>();
        Diagnostics.Assert(null != this.SessionService);
    }

    public override void End(bool abort)
    {
        base.End(abort);
        // remove the pending state
        foreach (Player player in this.SessionService.Players)
        {
            Diagnostics.Assert(null != player.PlayerController);
            // Controllers are closed whether or not the state was aborted; Begin leaves Opened
            // untouched.
            player.PlayerController.Opened = false;
        }
    }

    public override void Run()
    {
        const bool True = true;

        Diagnostics.Assert(True == SessionManagementService.Session.Opened);
        Diagnostics.Assert(null != SessionManagementService.Session.LocalPlayer);

        // Check the synchronicity.
        bool synchronize = true;
        for (int i = 0; i < SessionManagementService.Session.Players.Count; ++i)
        {
            Player player = SessionManagementService.Session.Players[i];

            switch (player.Replicated.GameState)
            {
                case GameServerStates.Transition:
                case GameServerStates.BeginTurn:
                    // A peer already past end turn must be exactly one turn ahead, which the
                    // assertion checks. Example: local turn 5 with a peer at turn 6 passes, while
                    // a peer in BeginTurn still at turn 5 is reported out of sync and blocks.
                    // Unlisted states such as None fall through the switch and leave the flag
                    // unchanged.
                    if (this.GameInfo.Turn < player.Replicated.Turn)
                    {
                        Diagnostics.Assert(1 == player.Replicated.Turn - this.GameInfo.Turn, "[GameState_BeginTurn] RunAsync: corruption!", "Player (" + player.Index + ") is way out of sync.");
                        synchronize &= True;
                    }
                    else
                    {
                        Diagnostics.Assert("[GameState_FinishTurn_Open] RunAsync: corruption!", "Player (" + player.Index + ") is way out of sync.");
                        synchronize = false;
                    }
                    break;

                // A peer still in its main phase cannot be at end of turn yet, so it is reported
                // and blocks.
                case GameServerStates.Main:
                    Diagnostics.Assert("[GameState_FinishTurn_Open] RunAsync: corruption!", "Player (" + player.Index + ") is way out of sync.");
                    synchronize = false;
                    break;

                case GameServerStates.FinishTurn_Closed:
                case GameServerStates.FinishTurn_Open:
                    // Controllers in either finishing state keep being updated while they block,
                    // just as the finishing states themselves update them.
                    player.PlayerController.Update();
                    synchronize = false;
                    break;

                case GameServerStates.EndTurn_Pending:
                    player.PlayerController.Update();
                    // Pending peers are updated too, then block until their controller reports
                    // Ready.
                    synchronize &= player.PlayerController.Ready;
                    break;

                case GameServerStates.EndTurn:
                    synchronize &= True;
                    break;
            }
        }

        if (synchronize == True)
        {
            this.Game.FSM.PostStateChange(GameState_EndTurn.Name);
        }
    }
}
