using System;
using System.Collections;

/// <summary>
/// Keeps one timer per entry of the Timers enumeration and advances them every frame.
/// </summary>
public class TimeManager : _Manager, IService, ITimeService
{
	#region Constructors
	public TimeManager()
	{
		this.Name = new StaticString("TimeManager");
		// The indexer casts a Timers value to an index, so the enumeration's values must run from
		// 0 with no gaps.
		this.Timers = new Timer[Enum.GetValues(typeof(global::Timers)).Length];
		for (int index = 0; index < this.Timers.Length; ++index)
			this.Timers[index] = new Timer();
	}
	#endregion

	#region Properties
	public Timer[] Timers { get; private set; }

	public Timer this[global::Timers timer]
	{
		get { return this.Timers[(int) timer]; }
	}

	bool IService.Ready
	{
		get { return base.Ready; }
	}
	#endregion

	#region Methods
	protected override IEnumerator BindServices()
	{
		_Services.AddService<ITimeService>(this);
		return base.BindServices();
	}

	protected virtual void Update()
	{
		for (int index = 0; index < this.Timers.Length; ++index)
			this.Timers[index].Update();
	}
	#endregion
}
