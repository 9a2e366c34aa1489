using UnityEngine;

/// <summary>
/// Amas agent of the owner's income: the share of its money income left once its costs are paid.
/// </summary>
public class AgentSourceIncome : Agent
{
	#region Methods
	/// <summary>
	/// An income of 40 of which 10 is left gives 0.25; no income or a deficit gives 0.
	/// </summary>
	public static float MeasureIncome(Empire owner)
	{
		float money = owner.GetPropertyValue(SimulationObjectProperties.Money);
		if (money <= 0f)
		{
			return 0f;
		}

		return Mathf.Clamp01(owner.GetPropertyValue(SimulationObjectProperties.MoneyNet) / money);
	}

	public override void RefreshValue()
	{
		this.ValueInit = Mathf.Clamp(AgentSourceIncome.MeasureIncome(this.ValueOwner), this.ValueMin, this.ValueMax);
		base.RefreshValue();
	}
	#endregion
}
