/// <summary>
/// Loads the simulation descriptors: the classes, properties and modifiers of every simulation
/// object.
/// </summary>
public class SimulationDatabase : _Database
{
	private Datatable<SimulationObjectDescriptor> descriptors = new Datatable<SimulationObjectDescriptor>();

	protected override void LoadDatatables()
	{
		this.descriptors.DeserializeFromTargetRepository("SimulationDescriptor");
		this._Datatables.AddDatatable<IDatatable<SimulationObjectDescriptor>>(this.descriptors);
	}
}
