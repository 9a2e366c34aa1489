/// <summary>
/// Amas treaty agent for open borders with the target: wanted with a good attitude toward it and
/// for the income; offered at peace or in alliance.
/// </summary>
public class OpenBorderTreaty : AgentComputed
{
	#region Constructors
	public OpenBorderTreaty()
	{
		this.InputList.Add(new AgentComputed.ComputeInput("Attitude", 1f));
		this.InputList.Add(new AgentComputed.ComputeInput("Income", 1f));
	}
	#endregion

	#region Methods
	protected override bool CanOutput()
	{
		StaticString status = this.GetDiplomaticStatusWith(this.ValueTarget);
		return status == DiplomaticStatusDatatableElement.Peace || status == DiplomaticStatusDatatableElement.Alliance;
	}
	#endregion
}
