using UnityEngine;

/// <summary>
/// Amas agent of the research still needed for a diplomatic technology (type "TechT04Cost" for
/// the technology TechT04). When the agents find it critical, the science layer is told to lean
/// toward the treaties that technology unlocks.
/// </summary>
public class AgentTechnology : Agent
{
	#region Methods
	public override void RefreshValue()
	{
		float cost = this.ValueOwner.DepartmentOfScience.GetTechnoCost(this.GetTechnologyName(), this.ValueMax);

		// GetTechnoCost never gives less than 1, which it also gives for a technology researched.
		this.Hide = cost <= 1f;
		this.ValueInit = Mathf.Clamp(cost, this.ValueMin, this.ValueMax);
		base.RefreshValue();
	}

	public override void EndProcess()
	{
		if (this.Hide || this.CriticityMax == null || this.CriticityMax.Influence.InfluenceValue <= 0.5f)
		{
			return;
		}

		AI_Master aiMaster = this.ValueOwner.AI as AI_Master;
		StaticString parameterName = this.GetAIParameterName();
		if (aiMaster == null || aiMaster.Amas == null || parameterName == null)
		{
			return;
		}

		ScienceMinister.TechnoOrientation technoOrientation = new ScienceMinister.TechnoOrientation();
		technoOrientation.AIParameterName = parameterName;
		technoOrientation.Bonus = this.CriticityMax.Influence.InfluenceValue;
		aiMaster.Amas.TechnoOrientation.Add(technoOrientation);
	}

	private StaticString GetTechnologyName()
	{
		string type = this.Type.ToString();
		return type.EndsWith("Cost") ? type.Substring(0, type.Length - "Cost".Length) : type;
	}

	/// <summary>
	/// The technology parameters that the science layer weighs for peace, open borders and
	/// alliances.
	/// </summary>
	private StaticString GetAIParameterName()
	{
		switch ((string)this.GetTechnologyName())
		{
		case "TechT04":
			return "AmasPeace";
		case "TechT07":
			return "AmasOpenBorder";
		case "TechT13":
			return "AmasAlliance";
		default:
			return null;
		}
	}
	#endregion
}
