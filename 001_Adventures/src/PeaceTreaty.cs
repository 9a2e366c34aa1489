/// <summary>
/// Amas treaty agent for peace with the target: wanted with a good attitude toward it or when it
/// is the stronger; offered from a cold war.
/// </summary>
public class PeaceTreaty : AgentComputed
{
	#region Constructors
	public PeaceTreaty()
	{
		this.InputList.Add(new AgentComputed.ComputeInput("Attitude", 1f));
		this.InputList.Add(new AgentComputed.ComputeInput("Weakness", 1f));
	}
	#endregion

	#region Methods
	protected override bool CanOutput()
	{
		return this.GetDiplomaticStatusWith(this.ValueTarget) == DiplomaticStatusDatatableElement.ColdWar;
	}
	#endregion
}
