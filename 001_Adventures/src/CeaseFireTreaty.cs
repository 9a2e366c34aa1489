/// <summary>
/// Amas treaty agent for a cease fire with the target: wanted with a good attitude toward it or
/// when it is the stronger; offered during a war.
/// </summary>
public class CeaseFireTreaty : AgentComputed
{
	#region Constructors
	public CeaseFireTreaty()
	{
		this.InputList.Add(new AgentComputed.ComputeInput("Attitude", 1f));
		this.InputList.Add(new AgentComputed.ComputeInput("Weakness", 1f));
	}
	#endregion

	#region Methods
	protected override bool CanOutput()
	{
		return this.GetDiplomaticStatusWith(this.ValueTarget) == DiplomaticStatusDatatableElement.War;
	}
	#endregion
}
