/// <summary>
/// A state of the game's turn machine. Each state has a serial that is replicated to the other
/// players, so that every peer knows where the others are in the turn.
/// </summary>
public abstract class GameState : State
{
	#region Constants

	/// <summary>
	/// The serial of the victory state, in which the game is over.
	/// </summary>
	public const short GameOver = 8;

	/// <summary>
	/// The serial of the state in which a player has finished simulating its turn.
	/// </summary>
	public const short SIMULATION_ENDED = 6;

	#endregion

	#region Constructors

	protected GameState(short serial, StaticString name)
		: base(name)
	{
		this.StateSerial = serial;
	}

	#endregion

	#region Properties

	public short StateSerial { get; private set; }

	public Game Game
	{
		get
		{
			IGameService gameService = _Services.GetService<IGameService>();
			return (gameService != null) ? gameService.Game : null;
		}
	}

	public GameInfo GameInfo
	{
		get
		{
			IGameService gameService = _Services.GetService<IGameService>();
			return (gameService != null) ? gameService.GameInfo : null;
		}
	}

	public ISessionManagementService SessionManagementService
	{
		get
		{
			return _Services.GetService<ISessionManagementService>();
		}
	}

	#endregion

	#region Methods

	/// <summary>
	/// Replicates the new state of the local players to the other peers.
	/// </summary>
	public override void Begin(params object[] parameters)
	{
		base.Begin(parameters);

		ISessionManagementService sessionManagementService = this.SessionManagementService;
		if (sessionManagementService == null || sessionManagementService.Session == null)
		{
			return;
		}

		Session session = sessionManagementService.Session;
		GameInfo gameInfo = this.GameInfo;
		foreach (Player player in session.Players)
		{
			if (player == null || !player.IsLocal)
			{
				continue;
			}

			player.Replicated.GameState = this.StateSerial;
			player.Replicated.Turn = (gameInfo != null) ? gameInfo.Turn : 0;
			player.LocalGameState = (Serials)this.StateSerial;
			if (session.SessionMode != SessionMode.Single)
			{
				NetworkMessage.GameStateMessage message = new NetworkMessage.GameStateMessage
				{
					GameState = player.Replicated.GameState,
					Turn = player.Replicated.Turn,
					PID = player.Index,
				};
				session.ForwardMessage(null, message);
			}
		}
	}

	#endregion

	#region Nested types

	/// <summary>
	/// The serials of the states in which a player may post orders.
	/// </summary>
	public enum Serials : short
	{
		BeginTurn = 2,
		EndTurn = 3,
		JoinSession = 6,
		StartSession = 7,
		RestartSession = 5,
	}

	#endregion
}
