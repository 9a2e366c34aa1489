/// <summary>
/// The technologies, read from the repository target "Technology".
/// </summary>
public class TechnologyElementDatatable : Datatable<Technology>, ITechnologyElementDatatable
{
}
