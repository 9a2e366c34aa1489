using UnityEngine;

/// <summary>
/// Something the battle view plays at a time of the battle: it begins once the battle time
/// reaches its start, updates while it lasts and ends at its end time.
/// </summary>
public abstract class BattleEvent
{
	protected bool begun;
	protected bool ended;

	#region Properties

	public BattleEntity BattleEntity { get; set; }

	public float Duration { get; set; }

	public float EndTime
	{
		get { return this.StartTime + this.Duration; }
	}

	public GameObject GameObject { get; set; }

	public bool IsEnded
	{
		get { return this.ended; }
	}

	public bool Locked { get; set; }

	public float StartTime { get; set; }

	/// <summary>
	/// The battle time, set before each Execute.
	/// </summary>
	public float Time { get; set; }

	#endregion

	#region Methods

	public void Begin()
	{
		if (!this.begun)
		{
			this.begun = true;
			this.OnBegin();
		}
	}

	public virtual void Execute()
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

		this.OnUpdate();
		if (this.Time >= this.EndTime)
		{
			this.ended = true;
			this.OnEnd();
		}
	}

	public virtual void Shutdown()
	{
		this.BattleEntity = null;
		this.GameObject = null;
	}

	/// <summary>
	/// Brings the ship down in the view: its status loses all its health, which starts its
	/// destruction.
	/// </summary>
	protected static void DestroyShip(BattleShip battleShip)
	{
		if (null != battleShip.AlterationStatus && 0f < battleShip.AlterationStatus.Health)
		{
			battleShip.AlterationController.NotifyEvent(Alteration.Events.ShipTakeDamage, battleShip.AlterationStatus.Health);
		}
		else
		{
			battleShip.AlterationController.NotifyEvent(Alteration.Events.ShipDestruction);
		}
	}

	protected virtual void OnBegin()
	{
	}

	protected virtual void OnEnd()
	{
	}

	protected virtual void OnUpdate()
	{
	}

	#endregion
}
