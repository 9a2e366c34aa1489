/// <summary>
/// Loads the AI's curves.
/// </summary>
public class AIDatabase : _Database
{
	private Datatable<AmasCurve> amasCurves = new Datatable<AmasCurve>();

	protected override void LoadDatatables()
	{
		// The table is filled before it is registered, so registration comes after loading.
		this.amasCurves.DeserializeFromTargetRepository("AmasCurve");
		// Registered as IDatatable<AmasCurve>; lookups must ask for that same interface type.
		this._Datatables.AddDatatable<IDatatable<AmasCurve>>(this.amasCurves);
	}
}
