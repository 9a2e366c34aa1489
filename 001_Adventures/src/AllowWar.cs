using UnityEngine;

/// <summary>
/// Amas agent of the owner's readiness for war: its military balance against the strongest
/// other empire, brought to [0;1] (0.5 when they are even).
/// </summary>
public class AllowWar : Agent
{
	#region Methods
	public override void RefreshValue()
	{
		Empire strongest = null;
		Empire[] empires = this.ValueOwner.Galaxy.Empires;
		for (int index = 0; index < empires.Length; index++)
		{
			if (empires[index] == this.ValueOwner || empires[index].IsEliminated || empires[index].EmpirePlayerType == Empire.PlayerType.Pirates)
			{
				continue;
			}

			if (strongest == null || empires[index].DepartmentOfDefense.EmpireMilitaryPower > strongest.DepartmentOfDefense.EmpireMilitaryPower)
			{
				strongest = empires[index];
			}
		}

		float readiness = (strongest == null) ? 1f : (this.ValueOwner.DepartmentOfDefense.GetMilitaryBalanceAgaintsEmpire(strongest) + 1f) / 2f;
		this.ValueInit = Mathf.Clamp(readiness, this.ValueMin, this.ValueMax);
		base.RefreshValue();
	}
	#endregion
}
