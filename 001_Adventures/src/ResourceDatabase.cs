/// <summary>
/// Loads the resources: strategic and luxury resources and the deposits they come in.
/// </summary>
public class ResourceDatabase : _Database
{
	private Datatable<Resource> resources = new Datatable<Resource>();

	protected override void LoadDatatables()
	{
		this.resources.DeserializeFromTargetRepository("Resource");
		this._Datatables.AddDatatable<IDatatable<Resource>>(this.resources);
	}
}
