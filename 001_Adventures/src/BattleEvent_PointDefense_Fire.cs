/// <summary>
/// The point defense of a ship firing on a squadron during a round; the squadron loses its
/// downed craft at the end.
/// </summary>
public class BattleEvent_PointDefense_Fire : BattleEvent
{
	private BattleShipPointDefense pointDefense;
	private float lastTime;

	#region Properties

	public float Damage { get; set; }

	public int EntitiesToDestroyCount { get; set; }

	public BattleShip Instigator { get; set; }

	public BattleSimulation_PointDefenseSalvo Salvo { get; set; }

	#endregion

	#region Methods

	public override void Shutdown()
	{
		this.pointDefense = null;
		this.Instigator = null;
		this.Salvo = null;
		base.Shutdown();
	}

	protected override void OnBegin()
	{
		// Set before the early return, so the first update measures its delta from the begin time.
		this.lastTime = this.Time;
		BattleSquadron battleSquadron = this.BattleEntity as BattleSquadron;
		if (null == this.Instigator || this.Instigator.Destroyed || null == battleSquadron || null == this.Instigator.PointDefenses)
		{
			return;
		}
		// Finds the ship's point defense for the salvo's module. If none is found, the event runs
		// without firing.
		this.pointDefense = this.Instigator.GetBattleShipPointDefenseFromModule(this.Salvo.Instigator.PointDefenseModule);
		if (null != this.pointDefense)
		{
			this.pointDefense.PrepareFire(battleSquadron, this.Duration);
		}
	}

	protected override void OnUpdate()
	{
		if (null != this.pointDefense)
		{
			// Only the time elapsed since the last update is passed.
			this.pointDefense.UpdateFiring(this.Time - this.lastTime);
		}
		this.lastTime = this.Time;
	}

	protected override void OnEnd()
	{
		if (null != this.pointDefense)
		{
			this.pointDefense.CeaseFire();
		}
		BattleSquadron battleSquadron = this.BattleEntity as BattleSquadron;
		if (null != battleSquadron)
		{
			// Craft are removed at the end even when no point defense was found to fire.
			battleSquadron.DestroySubShips(this.EntitiesToDestroyCount);
		}
	}

	#endregion
}
