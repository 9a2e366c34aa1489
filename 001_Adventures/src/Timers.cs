/// <summary>
/// Timer ids Game and Battle, which index the ITimeService timers.
/// </summary>
public enum Timers
{
	Game,
	Battle
}
