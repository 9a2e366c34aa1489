/// <summary>
/// A squadron turning to a new target, a ship or another squadron.
/// </summary>
public class BattleEvent_Squadron_NewTarget : BattleEvent
{
	public BattleEntity Target { get; set; }

	public override void Shutdown()
	{
		this.Target = null;
		base.Shutdown();
	}

	protected override void OnBegin()
	{
		BattleSquadron battleSquadron = this.BattleEntity as BattleSquadron;
		if (null != battleSquadron && !battleSquadron.IsDestroyed)
		{
			battleSquadron.Target = this.Target;
		}
	}
}
