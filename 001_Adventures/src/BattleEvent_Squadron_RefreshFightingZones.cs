/// <summary>
/// At each round, the fighting zones in use turn to a new attack direction.
/// </summary>
public class BattleEvent_Squadron_RefreshFightingZones : BattleEvent
{
	public BattleSquadronFightingZone[] FightingZones { get; set; }

	public override void Shutdown()
	{
		this.FightingZones = null;
		base.Shutdown();
	}

	protected override void OnBegin()
	{
		if (null == this.FightingZones)
		{
			return;
		}
		for (int index = 0; index < this.FightingZones.Length; index++)
		{
			BattleSquadronFightingZone fightingZone = this.FightingZones[index];
			if (null == fightingZone || fightingZone.IsFree())
			{
				continue;
			}
			fightingZone.ComputeNextAttackDirection();
			fightingZone.PerformedAttacksCount++;
			fightingZone.SquadronsThatRequestedPositionCount = 0;
		}
	}
}
