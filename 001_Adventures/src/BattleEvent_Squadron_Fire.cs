using System.Collections.Generic;

/// <summary>
/// A squadron attacking a ship or a squadron (the event's entity) during a motion state: its
/// craft fire for the event's duration, then the target takes the damage, down to the craft or
/// the ship it loses.
/// </summary>
public class BattleEvent_Squadron_Fire : BattleEvent
{
	public BattleEvent_Squadron_Fire()
	{
		this.Salvos = new List<BattleSimulation_SubShipSalvo>();
	}

	#region Properties

	public float Damage { get; set; }

	public int EntitiesDestroyedCount { get; set; }

	public BattleSquadron Instigator { get; set; }

	public List<BattleSimulation_SubShipSalvo> Salvos { get; private set; }

	#endregion

	#region Methods

	public override void Shutdown()
	{
		this.Salvos.Clear();
		this.Instigator = null;
		base.Shutdown();
	}

	protected override void OnBegin()
	{
		if (null != this.Instigator && !this.Instigator.IsDestroyed && 0 < this.Salvos.Count && null != this.BattleEntity)
		{
			this.Instigator.PrepareFire(this.Salvos[0], this.BattleEntity, this.Duration);
		}
	}

	protected override void OnEnd()
	{
		BattleSquadron battleSquadron = this.BattleEntity as BattleSquadron;
		if (null != battleSquadron)
		{
			battleSquadron.DestroySubShips(this.EntitiesDestroyedCount);
			return;
		}

		BattleShip battleShip = this.BattleEntity as BattleShip;
		if (null == battleShip || battleShip.Destroyed || null == battleShip.AlterationController)
		{
			return;
		}
		if (0f < this.Damage)
		{
			battleShip.AlterationController.NotifyEvent(Alteration.Events.ShipTakeDamage, this.Damage);
		}
		if (0 < this.EntitiesDestroyedCount && !battleShip.DestructionPending)
		{
			BattleEvent.DestroyShip(battleShip);
		}
	}

	#endregion
}
