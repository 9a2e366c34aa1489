using UnityEngine;

/// <summary>
/// Amas agent of the owner's need for allies: the share of the other empires at war with it.
/// </summary>
public class NeedAlliance : Agent
{
	#region Methods
	/// <summary>
	/// Pirates and eliminated empires are not counted. With 1 war among 4 rivals this gives 0.25.
	/// </summary>
	public static float MeasureThreat(Empire owner)
	{
		int rivals = 0;
		int wars = 0;
		Empire[] empires = owner.Galaxy.Empires;
		for (int index = 0; index < empires.Length; index++)
		{
			if (empires[index] == owner || empires[index].IsEliminated || empires[index].EmpirePlayerType == Empire.PlayerType.Pirates)
			{
				continue;
			}

			rivals++;
			DiplomaticStatusDatatableElement status = owner.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(empires[index]);
			if (status != null && status.Name == DiplomaticStatusDatatableElement.War)
			{
				wars++;
			}
		}

		return (rivals > 0) ? ((float)wars / (float)rivals) : 0f;
	}

	public override void RefreshValue()
	{
		this.ValueInit = Mathf.Clamp(NeedAlliance.MeasureThreat(this.ValueOwner), this.ValueMin, this.ValueMax);
		base.RefreshValue();
	}
	#endregion
}
