using System.Collections.Generic;

/// <summary>
/// A ship firing its salvos of one weapon class at a target during a round; the target takes
/// their damage once the last projectile has arrived.
/// </summary>
public class BattleEvent_Fire : BattleEvent
{
	public BattleEvent_Fire()
	{
		this.Threads = new List<Thread>();
	}

	#region Properties

	public float Damage { get; set; }

	/// <summary>
	/// Whether this fire destroys the target.
	/// </summary>
	public bool Decisive { get; set; }

	/// <summary>
	/// The part of the damage from salvos no weapon of the view could show.
	/// </summary>
	public float ExtraDamage { get; set; }

	public BattleShip Instigator { get; set; }

	public BattleShip Target { get; set; }

	public List<Thread> Threads { get; private set; }

	public StaticString WeaponClass { get; set; }

	#endregion

	#region Methods

	public override void Shutdown()
	{
		this.Threads.Clear();
		this.Instigator = null;
		this.Target = null;
		base.Shutdown();
	}

	protected override void OnBegin()
	{
		if (null == this.Instigator || this.Instigator.Destroyed)
		{
			return;
		}
		for (int index = 0; index < this.Threads.Count; index++)
		{
			this.Threads[index].BattleShipWeapon.OpenFire(this.Threads[index]);
		}
	}

	protected override void OnEnd()
	{
		if (null == this.Target || this.Target.Destroyed || null == this.Target.AlterationController)
		{
			return;
		}

		if (0f < this.Damage)
		{
			this.Target.AlterationController.NotifyEvent(Alteration.Events.ShipTakeDamage, this.Damage);
		}
		if (this.Decisive && !this.Target.DestructionPending)
		{
			BattleEvent.DestroyShip(this.Target);
		}
	}

	#endregion
}
