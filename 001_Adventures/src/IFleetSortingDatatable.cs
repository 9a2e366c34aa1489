/// <summary>
/// Gives the fleet sorting table a type of its own; it adds no members.
/// </summary>
public interface IFleetSortingDatatable : IDatatable<FleetSorting>
{
}
