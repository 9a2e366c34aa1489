/// <summary>
/// The arrival of a ship on the battlefield.
/// </summary>
public class BattleEvent_Arrival : BattleEvent
{
	protected override void OnBegin()
	{
		BattleShip battleShip = this.BattleEntity as BattleShip;
		if (null != battleShip && null != battleShip.AlterationController)
		{
			battleShip.AlterationController.NotifyEvent(Alteration_Arrival.Events.Start);
		}
	}
}
