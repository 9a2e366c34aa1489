/// <summary>
/// Indices of the time service's timers (see Timers).
/// </summary>
public enum TimerId
{
	TimerId_Game = 0,
	TimerId_Battle = 1,
}
