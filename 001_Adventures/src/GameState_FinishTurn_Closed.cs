/// <summary>
/// Closes the local end of turn. Run updates every player controller on each call and posts the
/// end-turn pending state once every local player's controller reports Ready. Remote players'
/// readiness is checked later by the pending state.
/// </summary>
public class GameState_FinishTurn_Closed : GameState
{
    public GameState_FinishTurn_Closed()
        : base(GameState_FinishTurn_Closed.Serial, GameState_FinishTurn_Closed.Name)
    { }

    static GameState_FinishTurn_Closed()
    {
        GameState_FinishTurn_Closed.Serial = GameServerStates.FinishTurn_Closed;
        GameState_FinishTurn_Closed.Name = "GameState_FinishTurn_Closed";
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

    public override void Run()
    {
        // The flag starts true and is only combined with local players' Ready values, so a session
        // without a local player moves on at once.
        bool isEnable = true;
        foreach (Player player in this.SessionService.Players)
        {
            Diagnostics.Assert(null != player.PlayerController);

            // Remote controllers are still updated on every call, even though their readiness is
            // not checked here.
            player.PlayerController.Update();

            if (player.IsLocal)
            {
                isEnable &= player.PlayerController.Ready;
            }
        }

        if (isEnable == true)
        {
            this.Game.FSM.PostStateChange(GameState_EndTurn_Pending.Name);
        }
    }
}
