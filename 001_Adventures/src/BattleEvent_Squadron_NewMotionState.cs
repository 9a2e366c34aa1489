/// <summary>
/// A squadron entering a motion state of its sequence for the given time.
/// </summary>
public class BattleEvent_Squadron_NewMotionState : BattleEvent
{
	public BattleSquadronMotionSequence.MotionState NewState { get; set; }

	/// <summary>
	/// How long the state lasts in the battle, which may be shorter than the event.
	/// </summary>
	public float RealDuration { get; set; }

	protected override void OnBegin()
	{
		BattleSquadron battleSquadron = this.BattleEntity as BattleSquadron;
		if (null != battleSquadron && !battleSquadron.IsDestroyed)
		{
			battleSquadron.SetMotionState(this.NewState, this.RealDuration);
		}
	}
}
