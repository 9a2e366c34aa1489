/// <summary>
/// The descriptor types the GUI asks a simulation object for, so that every caller names a type
/// the same way.
/// </summary>
public static class SimulationObjectType
{
	public static readonly StaticString EmpireApprovalStatus = "EmpireApprovalStatus";
}
