/// <summary>
/// The first state of a game: it opens the first turn.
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

	public override void Run()
	{
		this.Game.FSM.PostStateChange(GameState_BeginTurn_Pending.Name);
	}

	#endregion
}
