/// <summary>
/// The hulls that ship designs are built on.
/// </summary>
public class HullDatatable : Datatable<Hull>
{
}
