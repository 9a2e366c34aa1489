/// <summary>
/// Binds the fleet sorting table to its interface and adds no members.
/// </summary>
public class FleetSortingDatatable : Datatable<FleetSorting>, IFleetSortingDatatable
{
}
