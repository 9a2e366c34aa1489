using UnityEngine;

/// <summary>
/// Amas agent of the military balance attitude modifier that the owner holds toward the target.
/// </summary>
public class AgentMilitaryPowerBalance : Agent
{
	#region Methods
	public override void RefreshValue()
	{
		float balance = 0f;
		AI_Empire empireAI = this.ValueOwner.EmpireAI as AI_Empire;
		if (empireAI != null)
		{
			AttitudeModifier modifier = empireAI.AttitudeLayer.GetModifier(this.ValueTarget, AttitudeModifierDatatableElement.MilitaryBalance, -1);
			if (modifier != null)
			{
				balance = modifier.Value;
			}
		}

		this.ValueInit = Mathf.Clamp(balance, this.ValueMin, this.ValueMax);
		base.RefreshValue();
	}
	#endregion
}
