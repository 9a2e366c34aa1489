/// <summary>
/// Amas treaty agent for declaring war on the target: wanted with a bad attitude toward it or when
/// the owner is the stronger; offered from peace or a cold war.
/// </summary>
public class WarTreaty : AgentComputed
{
	#region Constructors
	public WarTreaty()
	{
		this.InputList.Add(new AgentComputed.ComputeInput("Hostility", 1f));
		this.InputList.Add(new AgentComputed.ComputeInput("Strength", 1f));
	}
	#endregion

	#region Methods
	protected override bool CanOutput()
	{
		StaticString status = this.GetDiplomaticStatusWith(this.ValueTarget);
		return status == DiplomaticStatusDatatableElement.Peace || status == DiplomaticStatusDatatableElement.ColdWar;
	}
	#endregion
}
