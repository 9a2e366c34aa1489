/// <summary>
/// Amas treaty agent for a cooperation agreement with the target: wanted with a good attitude
/// toward it and for the income; offered at peace or in alliance.
/// </summary>
public class CooperationAgreementTreaty : AgentComputed
{
	#region Constructors
	public CooperationAgreementTreaty()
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
