using System.Collections.Generic;

/// <summary>
/// The fire a ship receives during a round, one fire event per ship shooting at it. A ship the
/// round destroys is brought down by the decisive fire, or at the end if no fire was seen.
/// </summary>
public class BattleEvent_Defense : BattleEvent_Compound
{
	public BattleEvent_Defense()
	{
		this.Instigators = new List<BattleShip>();
	}

	#region Properties

	public BattleShip BattleShip
	{
		get { return this.BattleEntity as BattleShip; }
	}

	/// <summary>
	/// What the salvos that touch deal to the ship this round.
	/// </summary>
	public float Damage { get; private set; }

	public bool Destroyed { get; set; }

	public List<BattleShip> Instigators { get; private set; }

	public int NumberOfSalvos { get; private set; }

	#endregion

	#region Methods

	public override void Add(BattleEvent battleEvent)
	{
		BattleEvent_Fire fire = battleEvent as BattleEvent_Fire;
		if (null != fire)
		{
			fire.Target = this.BattleShip;
		}
		base.Add(battleEvent);
	}

	public void UpdateStatistics(BattleSimulation_Salvo salvo)
	{
		this.NumberOfSalvos++;
		if (salvo.WillTouch && !salvo.IsIntercepted && 0f < salvo.Damage)
		{
			this.Damage += salvo.Damage;
		}
	}

	public override void Shutdown()
	{
		this.Instigators.Clear();
		base.Shutdown();
	}

	protected override void OnEnd()
	{
		BattleShip battleShip = this.BattleShip;
		if (this.Destroyed && null != battleShip && !battleShip.Destroyed && !battleShip.DestructionPending)
		{
			BattleEvent.DestroyShip(battleShip);
		}
	}

	#endregion
}
