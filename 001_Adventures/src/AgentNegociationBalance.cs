using UnityEngine;

/// <summary>
/// Amas agent of how easy the owner is in negotiations with the target, from -1 to 1. It is not
/// measured: it starts each turn where the agents left it. The Amas uses the mean over the other
/// empires to price the terms it is offered.
/// </summary>
public class AgentNegociationBalance : Agent
{
	#region Methods
	public override void RefreshValue()
	{
		float start = (this.ValueInit == float.MinValue) ? 0f : this.Value;
		this.ValueInit = Mathf.Clamp(start, this.ValueMin, this.ValueMax);
		base.RefreshValue();
	}

	public override void EndProcess()
	{
		AI_Master aiMaster = this.ValueOwner.AI as AI_Master;
		if (aiMaster == null || aiMaster.Amas == null)
		{
			return;
		}

		float sum = 0f;
		int count = 0;
		Empire[] empires = this.ValueOwner.Galaxy.Empires;
		for (int index = 0; index < empires.Length; index++)
		{
			Agent agent = (empires[index] != this.ValueOwner && empires[index].EmpirePlayerType != Empire.PlayerType.Pirates) ? aiMaster.Amas.GetAgentByType(this.Type, empires[index]) : null;
			if (agent != null)
			{
				sum += agent.Value;
				count++;
			}
		}

		aiMaster.Amas.NegociationBalance = (count > 0) ? (sum / count) : 0f;
	}
	#endregion
}
