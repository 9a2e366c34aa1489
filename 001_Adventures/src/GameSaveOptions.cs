/// <summary>
/// How a game is saved, and what follows the save.
/// </summary>
[System.Flags]
public enum GameSaveOptions
{
	None = 0,
	AutoSave = 1,
	QuickSave = 2,
	Incremental = 4,
	Memory = 8,
	MemoryOnly = 16,
	Remote = 32,
	LoadGameImmediately = 64,
	CloseGameSessionAfterSaveAsync = 128,
}
