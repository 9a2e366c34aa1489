using UnityEngine;

/// <summary>
/// Amas agent of the owner's attitude toward the target, from -200 to 200.
/// </summary>
public class AgentDiplomaticAttitude : Agent
{
	#region Methods
	public override void RefreshValue()
	{
		AI_Empire empireAI = this.ValueOwner.EmpireAI as AI_Empire;
		float attitude = (empireAI != null) ? empireAI.AttitudeLayer.GetEmpireAttitudeScore(this.ValueTarget) : 0f;
		this.ValueInit = Mathf.Clamp(attitude, this.ValueMin, this.ValueMax);
		base.RefreshValue();
	}
	#endregion
}
