using System.Linq;

/// <summary>
/// The first state of a game: it opens the first turn once every player has begun the game (a remote
/// player has none until it has downloaded and launched the game, which the host serves meanwhile).
/// </summary>
public class GameState_Begin : GameState
{
	#region Constructors

	public GameState_Begin()
		: base(GameState_Begin.Serial, GameState_Begin.Name)
	{
	}

	static GameState_Begin()
	{
		GameState_Begin.Serial = GameServerStates.Initializing;
		GameState_Begin.Name = "GameState_Begin";
	}

	#endregion

	#region Properties

	public static short Serial { get; private set; }

	public static new StaticString Name { get; private set; }

	#endregion

	#region Methods

	/// <summary>
	/// The host of a multiplayer game keeps the game as it begins in memory, for its guests to download.
	/// </summary>
	public override void Begin(params object[] parameters)
	{
		base.Begin(parameters);
		Session session = this.SessionManagementService.Session;
		if (session.Hosting && SessionMode.Single != session.SessionMode)
		{
			IGameManagementService gameManagementService = _Services.GetService<IGameManagementService>();
			Coroutine.StartCoroutine(gameManagementService.SaveGameAsync(gameManagementService.AutoSaveGameDirectory, GameSaveOptions.AutoSave | GameSaveOptions.MemoryOnly)).Finish();
		}
	}

	public override void Run()
	{
		if (this.SessionManagementService.Session.Players.All(player => GameServerStates.None != player.Replicated.GameState))
		{
			this.Game.FSM.PostStateChange(GameState_BeginTurn_Pending.Name);
		}
	}

	#endregion
}
