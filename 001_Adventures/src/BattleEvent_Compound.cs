using System.Collections.Generic;

/// <summary>
/// Events played together: the compound spans them and ends once all have ended.
/// </summary>
public class BattleEvent_Compound : BattleEvent
{
	public BattleEvent_Compound() : this(string.Empty)
	{
	}

	public BattleEvent_Compound(string name)
	{
		this.Name = name;
		this.BattleEvents = new List<BattleEvent>();
	}

	#region Properties

	public List<BattleEvent> BattleEvents { get; private set; }

	public string Name { get; private set; }

	#endregion

	#region Methods

	public virtual void Add(BattleEvent battleEvent)
	{
		// The first event sets the span outright; later events only widen it.
		if (0 == this.BattleEvents.Count)
		{
			this.StartTime = battleEvent.StartTime;
			this.Duration = battleEvent.Duration;
		}
		else
		{
			// The end is taken before the start moves: a span 2..5 plus an event 1..3 gives 1..5,
			// with Duration 4.
			float endTime = UnityEngine.Mathf.Max(this.EndTime, battleEvent.EndTime);
			this.StartTime = UnityEngine.Mathf.Min(this.StartTime, battleEvent.StartTime);
			this.Duration = endTime - this.StartTime;
		}
		this.BattleEvents.Add(battleEvent);
	}

	public override void Execute()
	{
		if (this.ended)
		{
			return;
		}
		if (!this.begun)
		{
			if (this.Time < this.StartTime)
			{
				return;
			}
			this.Begin();
		}

		bool allEnded = true;
		for (int index = 0; index < this.BattleEvents.Count; index++)
		{
			BattleEvent battleEvent = this.BattleEvents[index];
			if (!battleEvent.IsEnded)
			{
				// Children get the compound's time and run only until each has ended.
				battleEvent.Time = this.Time;
				battleEvent.Execute();
				allEnded &= battleEvent.IsEnded;
			}
		}

		// The compound ends only once every child has ended and its own end time is reached.
		if (allEnded && this.Time >= this.EndTime)
		{
			this.ended = true;
			this.OnEnd();
		}
	}

	public override void Shutdown()
	{
		for (int index = 0; index < this.BattleEvents.Count; index++)
		{
			this.BattleEvents[index].Shutdown();
		}
		this.BattleEvents.Clear();
		base.Shutdown();
	}

	#endregion
}
