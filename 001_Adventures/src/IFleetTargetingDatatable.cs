/// <summary>
/// Gives the fleet targeting table a type of its own; it adds no members.
/// </summary>
public interface IFleetTargetingDatatable : IDatatable<FleetTargeting>
{
}
