/// <summary>
/// A battle card played in a phase: when the view reaches the phase, the card's actions for its
/// outcome that wait for the view are started.
/// </summary>
public class BattleEvent_BattleCard : BattleEvent
{
	public BattleEvent_BattleCard(int index, BattleCard battleCard, BattlePhase battlePhase)
	{
		this.Index = index;
		this.BattleCard = battleCard;
		this.BattlePhase = battlePhase;
	}

	#region Properties

	public BattleActionManager BattleActionManager { get; set; }

	public BattleCard BattleCard { get; private set; }

	public BattlePhase BattlePhase { get; private set; }

	public int Index { get; private set; }

	#endregion

	#region Methods

	public override void Shutdown()
	{
		this.BattleActionManager = null;
		base.Shutdown();
	}

	protected override void OnBegin()
	{
		if (null == this.BattleActionManager)
		{
			return;
		}
		foreach (BattleCard.Pack actionPack in this.BattleCard.Actions)
		{
			if (null == actionPack.BattleActions || !this.BattleCard.RuntimeTags.Contains(actionPack.Name))
			{
				continue;
			}
			foreach (BattleAction battleAction in actionPack.BattleActions)
			{
				if (!battleAction.ImmediateMode)
				{
					this.BattleActionManager.Start(this.Index, this.BattleCard, battleAction, this.BattlePhase);
				}
			}
		}
	}

	#endregion
}
