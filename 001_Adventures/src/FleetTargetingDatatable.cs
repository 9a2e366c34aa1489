/// <summary>
/// Binds the fleet targeting table to its interface and adds no members.
/// </summary>
public class FleetTargetingDatatable : Datatable<FleetTargeting>, IFleetTargetingDatatable
{
}
