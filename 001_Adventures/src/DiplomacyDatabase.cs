/// <summary>
/// Loads the diplomatic terms and statuses.
/// </summary>
public class DiplomacyDatabase : _Database
{
	private Datatable<DiplomaticStatusDatatableElement> diplomaticStatuses = new Datatable<DiplomaticStatusDatatableElement>();
	private Datatable<Term> terms = new Datatable<Term>();

	protected override void LoadDatatables()
	{
		this.terms.DeserializeFromTargetRepository("Term");
		this._Datatables.AddDatatable<IDatatable<Term>>(this.terms);
		this.diplomaticStatuses.DeserializeFromTargetRepository("DiplomaticStatus");
		this._Datatables.AddDatatable<IDatatable<DiplomaticStatusDatatableElement>>(this.diplomaticStatuses);
	}
}
