using UnityEngine;

/// <summary>
/// Amas agent of the share of production that the military minister gives to warships.
/// </summary>
public class AgentMilitaryProduction : Agent
{
	#region Methods
	public override void RefreshValue()
	{
		float militaryProductionPercent = 0f;
		AI_Master aiMaster = this.ValueOwner.AI as AI_Master;
		if (aiMaster != null && aiMaster.AIContext.ContainsKey("MilitaryProductionPercent"))
		{
			militaryProductionPercent = (float)aiMaster.AIContext["MilitaryProductionPercent"];
		}

		this.ValueInit = Mathf.Clamp(militaryProductionPercent, this.ValueMin, this.ValueMax);
		base.RefreshValue();
	}
	#endregion
}
