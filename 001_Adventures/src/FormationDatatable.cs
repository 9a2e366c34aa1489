/// <summary>
/// The fleet formations of the battles, read from the repository target "Formation".
/// </summary>
public class FormationDatatable : Datatable<Formation>, IFormationDatatable
{
}
