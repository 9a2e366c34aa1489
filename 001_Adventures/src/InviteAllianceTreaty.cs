/// <summary>
/// Amas treaty agent for inviting the target into the owner's alliance: wanted with a good
/// attitude toward it and when the owner is threatened; offered at peace.
/// </summary>
public class InviteAllianceTreaty : AgentComputed
{
	#region Constructors
	public InviteAllianceTreaty()
	{
		this.InputList.Add(new AgentComputed.ComputeInput("Attitude", 1f));
		this.InputList.Add(new AgentComputed.ComputeInput("Threat", 1f));
	}
	#endregion

	#region Methods
	protected override bool CanOutput()
	{
		return this.GetDiplomaticStatusWith(this.ValueTarget) == DiplomaticStatusDatatableElement.Peace;
	}
	#endregion
}
