/// <summary>
/// What the game menu screen shows: the pause menu, the load/save panel or the options.
/// </summary>
public enum GameMenuMode
{
	PAUSE,
	PAUSE_MENU = PAUSE,
	LOAD_GAME,
	OPTIONS,
}
