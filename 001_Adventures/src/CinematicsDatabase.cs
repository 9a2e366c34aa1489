/// <summary>
/// Loads what the battle cinematics are made of: the camera shots and the fleet formations.
/// </summary>
public class CinematicsDatabase : _Database
{
	private FormationDatatable formations = new FormationDatatable();
	private ShotDatatable shots = new ShotDatatable();

	protected override void LoadDatatables()
	{
		this.shots.DeserializeFromTargetRepository("Shot");
		this._Datatables.AddDatatable<ShotDatatable>(this.shots);
		this.formations.DeserializeFromTargetRepository("Formation");
		this._Datatables.AddDatatable<IFormationDatatable>(this.formations);
	}
}
