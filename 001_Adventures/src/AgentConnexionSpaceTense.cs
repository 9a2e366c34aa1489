using UnityEngine;

/// <summary>
/// Amas agent of the tension from the borders the owner shares with the target. When the agents
/// raise it above what was measured, the owner's expansion is given a token to push toward the
/// target's systems.
/// </summary>
public class AgentConnexionSpaceTense : Agent
{
	#region Methods
	public override void RefreshValue()
	{
		AI_Empire empireAI = this.ValueOwner.EmpireAI as AI_Empire;
		float tension = (empireAI != null) ? empireAI.AttitudeLayer.GetConnectionSpaceTenseWithEmpire(this.ValueTarget) : 0f;
		this.ValueInit = Mathf.Clamp(tension, this.ValueMin, this.ValueMax);
		base.RefreshValue();
	}

	public override void EndProcess()
	{
		AI_Master aiMaster = this.ValueOwner.AI as AI_Master;
		if (aiMaster != null && aiMaster.Amas != null)
		{
			aiMaster.Amas.TokenConnexionDesiredByEmpire[this.ValueTarget.Index] = (this.Value > this.ValueInit) ? 1 : 0;
		}
	}
	#endregion
}
