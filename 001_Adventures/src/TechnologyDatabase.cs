/// <summary>
/// Loads the technologies.
/// </summary>
public class TechnologyDatabase : _Database
{
	private TechnologyElementDatatable technologies = new TechnologyElementDatatable();

	protected override void LoadDatatables()
	{
		this.technologies.DeserializeFromTargetRepository("Technology");
		this._Datatables.AddDatatable<ITechnologyElementDatatable>(this.technologies);
	}
}
