/// <summary>
/// The serials of the game states, as the players replicate them to each other.
/// </summary>
public static class GameServerStates
{
	public const short None = 0;
	public const short Initializing = 1;
	public const short BeginTurn = 2;
	public const short EndTurn = 3;
	public const short EndTurn_Pending = 4;
	public const short FinishTurn_Closed = 5;
	public const short FinishTurn_Open = 6;
	public const short Main = 7;
	public const short Transition = 8;
	public const short BeginTurn_Pending = 10;
	public const short BeginTurn_Synchronized = 11;
}
