using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An Amas agent whose starting value is computed each turn from inputs measured on the game,
/// each weighted by its coefficient, and that offers its output (a treaty) once the agents have
/// brought its value up to the threshold.
/// </summary>
public class AgentComputed : Agent
{
	#region Constructors
	public AgentComputed()
	{
		this.InputList = new List<AgentComputed.ComputeInput>();
	}
	#endregion

	#region Properties
	public List<AgentComputed.ComputeInput> InputList { get; private set; }

	public float ThresholdValue { get; set; }
	#endregion

	#region Methods
	public void Create(StaticString type, AnimationCurve constraint, Empire valueOwner, float valueMin, float valueMax, float threshold, bool mirror = false)
	{
		base.Create(type, constraint, valueOwner, valueMin, valueMax, mirror);
		this.ThresholdValue = threshold;
	}

	public void Create(StaticString type, AnimationCurve constraint, Empire valueOwner, Empire valueTarget, float valueMin, float valueMax, float threshold, bool mirror = false)
	{
		base.Create(type, constraint, valueOwner, valueTarget, valueMin, valueMax, mirror);
		this.ThresholdValue = threshold;
	}

	public override bool AllowOutputEffect()
	{
		return this.Value >= this.ThresholdValue && this.CanOutput();
	}

	public override void BeginProcess()
	{
		this.ValueLastInit = this.ValueInit;
		this.ValueLastFinal = this.ValueFinal;
	}

	/// <summary>
	/// The value is the weighted mean of the inputs, placed in the agent's range: inputs of 0.2 and
	/// 0.8 with coefficients 1 and 3 give 0.65 of the range. The tracker starts from it.
	/// </summary>
	public void Compute()
	{
		float weightedSum = 0f;
		float coefficientSum = 0f;
		for (int index = 0; index < this.InputList.Count; index++)
		{
			AgentComputed.ComputeInput input = this.InputList[index];
			input.value = this.MeasureInput(input.InputName);
			input.weightedValue = input.value * input.coefficient;
			weightedSum += input.weightedValue;
			coefficientSum += Mathf.Abs(input.coefficient);
		}

		float ratio = (coefficientSum > 0f) ? (weightedSum / coefficientSum) : 0f;
		this.Value = Mathf.Clamp(this.ValueMin + ratio * (this.ValueMax - this.ValueMin), this.ValueMin, this.ValueMax);
		this.adaptativeValueTracker.AdvancedAdaptativeValueTracker.Value = this.Value;
	}

	/// <summary>
	/// The value reached after the agents' rounds is the agent's final value for the turn.
	/// </summary>
	public override void Process()
	{
		base.Process();
		this.ValueFinal = this.Value;
	}

	/// <summary>
	/// Before the first computation there is no starting value to return to.
	/// </summary>
	public override void RefreshValue()
	{
		if (this.ValueInit != float.MinValue)
		{
			base.RefreshValue();
		}
	}

	protected virtual bool CanOutput()
	{
		return true;
	}

	protected StaticString GetDiplomaticStatusWith(Empire other)
	{
		DiplomaticStatusDatatableElement status = this.ValueOwner.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(other);
		return (status != null) ? status.Name : DiplomaticStatusDatatableElement.Default;
	}

	/// <summary>
	/// Every input lies in [0;1]. Attitude and Strength are taken toward the target; Threat is the
	/// share of the other empires at war with the owner.
	/// </summary>
	protected float MeasureInput(StaticString inputName)
	{
		switch ((string)inputName)
		{
		case "Attitude":
			return this.MeasureAttitude();
		case "Hostility":
			return 1f - this.MeasureAttitude();
		case "Strength":
			return (this.ValueOwner.DepartmentOfDefense.GetMilitaryBalanceAgaintsEmpire(this.ValueTarget) + 1f) / 2f;
		case "Weakness":
			return (1f - this.ValueOwner.DepartmentOfDefense.GetMilitaryBalanceAgaintsEmpire(this.ValueTarget)) / 2f;
		case "Income":
			return AgentSourceIncome.MeasureIncome(this.ValueOwner);
		case "Threat":
			return NeedAlliance.MeasureThreat(this.ValueOwner);
		case "Safety":
			return 1f - NeedAlliance.MeasureThreat(this.ValueOwner);
		default:
			Diagnostics.LogError("[AMAS] Unknown input " + inputName + " in " + this.DebugName);
			return 0f;
		}
	}

	private float MeasureAttitude()
	{
		AI_Empire empireAI = this.ValueOwner.EmpireAI as AI_Empire;
		if (empireAI == null)
		{
			return 0.5f;
		}

		return Mathf.Clamp01((empireAI.AttitudeLayer.GetEmpireAttitudeScore(this.ValueTarget) + 200f) / 400f);
	}
	#endregion

	#region Nested types
	public class ComputeInput
	{
		public StaticString InputName;
		public float coefficient;
		public float value;
		public float weightedValue;

		public ComputeInput(StaticString inputName, float coefficient)
		{
			this.InputName = inputName;
			this.coefficient = coefficient;
		}
	}
	#endregion
}
