public partial class GameState_FinishTurn_Open : GameState
{
    public GameState_FinishTurn_Open()
        : base(GameState_FinishTurn_Open.Serial, GameState_FinishTurn_Open.Name)
    { }

    static GameState_FinishTurn_Open()
    {
        GameState_FinishTurn_Open.Serial = GameServerStates.FinishTurn_Open;
        GameState_FinishTurn_Open.Name = "GameState_FinishTurn_Open";
    }

    public static short Serial { get; private set; }
    public static StaticString Name { get; private set; }

    /// <summary>
    /// Created in Begin and stepped by Run, so Begin must be called before Run.
    /// </summary>
    private Coroutine coroutine = null;

    public ISessionService SessionService { get; private set; }

    public override void Begin(params object[] parameters)
    {
        base.Begin(parameters);

        this.SessionService = Services.GetService<ISessionService>();
        Diagnostics.Assert(null != this.SessionService);

        this.coroutine = Coroutine.StartCoroutine(this.RunAsync());
    }

    /// <summary>
    /// Every controller becomes non-interactive, whether or not the state was aborted. This undoes
    /// the interactivity Main's Begin grants to local players.
    /// </summary>
    public override void End(bool abort)
    {
        base.End(abort);

        foreach (Player player in this.SessionService.Players)
        {
            Diagnostics.Assert(null != player.PlayerController);
            player.PlayerController.Interactive = false;
        }
    }

    /// <summary>
    /// Each call updates all controllers before stepping the coroutine. The closed finishing state
    /// is posted only after the coroutine has finished; until then this state stays active.
    /// </summary>
    public override void Run()
    {
        foreach (Player player in this.SessionService.Players)
        {
            Diagnostics.Assert(null != player.PlayerController);
            player.PlayerController.Update();
        }

        this.coroutine.Run();

        if (this.coroutine.Finished == false)
            return;

        this.Game.FSM.PostStateChange(GameState_FinishTurn_Closed.Name);
    }
}
