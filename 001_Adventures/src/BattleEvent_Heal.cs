/// <summary>
/// The repairs of a ship at the end of a phase.
/// </summary>
public class BattleEvent_Heal : BattleEvent
{
	public float Healing { get; set; }

	protected override void OnBegin()
	{
		BattleShip battleShip = this.BattleEntity as BattleShip;
		if (null != battleShip && !battleShip.Destroyed && 0f < this.Healing)
		{
			battleShip.AlterationController.NotifyEvent(Alteration.Events.ShipHeal, this.Healing);
		}
	}
}
