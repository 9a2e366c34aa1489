/// <summary>
/// Amas treaty agent for leaving the owner's alliance: wanted when the owner is not threatened;
/// offered while it has an ally.
/// </summary>
public class LeaveAllianceTreaty : AgentComputed
{
	#region Constructors
	public LeaveAllianceTreaty()
	{
		this.InputList.Add(new AgentComputed.ComputeInput("Safety", 1f));
	}
	#endregion

	#region Methods
	protected override bool CanOutput()
	{
		Empire[] empires = this.ValueOwner.Galaxy.Empires;
		for (int index = 0; index < empires.Length; index++)
		{
			if (empires[index] != this.ValueOwner && this.GetDiplomaticStatusWith(empires[index]) == DiplomaticStatusDatatableElement.Alliance)
			{
				return true;
			}
		}

		return false;
	}
	#endregion
}
