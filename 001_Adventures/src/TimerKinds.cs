/// <summary>
/// Indices of the time service's timers (see Timers): what the battle interface shows runs on the
/// battle timer.
/// </summary>
public enum TimerKinds
{
	Game = 0,
	Interface = 1,
}
