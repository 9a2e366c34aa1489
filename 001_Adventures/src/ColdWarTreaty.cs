/// <summary>
/// Amas treaty agent for breaking the peace with the target: wanted with a bad attitude toward it;
/// offered from peace.
/// </summary>
public class ColdWarTreaty : AgentComputed
{
	#region Constructors
	public ColdWarTreaty()
	{
		this.InputList.Add(new AgentComputed.ComputeInput("Hostility", 1f));
	}
	#endregion

	#region Methods
	protected override bool CanOutput()
	{
		return this.GetDiplomaticStatusWith(this.ValueTarget) == DiplomaticStatusDatatableElement.Peace;
	}
	#endregion
}
