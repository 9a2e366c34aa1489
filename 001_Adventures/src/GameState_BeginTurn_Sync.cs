/*
 * Holds the local game at a barrier after begin-turn preparation until every session player's
 * replicated state shows it has reached the same point. Begin closes every player controller and
 * End reopens them. Run has no coroutine and rechecks all players on every call. It posts the
 * begin-turn state only when each player is in BeginTurn_Synchronized, BeginTurn or Main.
 */
using UnityEngine;

public class GameState_BeginTurn_Sync : GameState
{
    public GameState_BeginTurn_Sync()
        : base(GameState_BeginTurn_Sync.Serial, GameState_BeginTurn_Sync.Name)
    { }

    static GameState_BeginTurn_Sync()
    {
        GameState_BeginTurn_Sync.Serial = GameServerStates.BeginTurn_Synchronized;
        GameState_BeginTurn_Sync.Name = "GameState_BeginTurn_Sync";
    }

    public static short Serial { get; private set; }
    public static StaticString Name { get; private set; }

    public ISessionService SessionService { get; private set; }

    public override void Begin(params object[] parameters)
    {
        base.Begin(parameters);

        this.SessionService = Services.GetService<ISessionService>();
        Diagnostics.Assert(null != this.SessionService);

        foreach (Player player in this.SessionService.Players)
        {
            Diagnostics.Assert(null != player.PlayerController);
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
            // Controllers are reopened whether or not the state was aborted.
            player.PlayerController.Opened = true;
        }
    }

    public override void Run()
    {
        const bool True = true;

        Diagnostics.Assert(True == SessionManagementService.Session.Opened);
        Diagnostics.Assert(null != SessionManagementService.Session.LocalPlayer);

        // Check the synchronicity.
        bool synchronize = true;
        // Any other state blocks through the default case, including pending and end-of-turn
        // states. Main is accepted, so a peer that has already moved through begin turn into its
        // main phase does not hold the others back. Example: players in BeginTurn_Synchronized,
        // BeginTurn and Main pass, while one in BeginTurn_Pending keeps this state for another
        // frame.
        for (int i = 0; i < SessionManagementService.Session.Players.Count; ++i)
        {
            Player player = SessionManagementService.Session.Players[i];

            switch (player.Replicated.GameState)
            {
                case GameServerStates.BeginTurn:
                case GameServerStates.Main:
                case GameServerStates.BeginTurn_Synchronized:
                    synchronize &= True;
                    break;

                default:
                    synchronize = false;
                    break;
            }
        }

        if (synchronize == True)
        {
            this.Game.FSM.PostStateChange(GameState_BeginTurn.Name);
        }
    }

    #region Coroutines

    #endregion
}
