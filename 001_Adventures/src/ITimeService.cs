
/// <summary>
/// Gives all timers, and also one timer selected by a Timers value.
/// </summary>
public interface ITimeService : IService
{
	Timer[] Timers
	{
		get;
	}

	/// <summary>
	/// global:: is needed here because the Timers property hides the enum of the same name.
	/// </summary>
	Timer this[global::Timers timer]
	{
		get;
	}
}
