/// <summary>
/// Loads the game's settings tables: the speeds and difficulties a game is played at, the pirates'
/// difficulties and the galaxy shapes.
/// </summary>
public class GameDatabase : _Database
{
	private Datatable<GameDifficultyFactor> gameDifficulties = new Datatable<GameDifficultyFactor>();
	private Datatable<GameSpeedFactor> gameSpeeds = new Datatable<GameSpeedFactor>();
	private Datatable<GalaxyShape> galaxyShapes = new Datatable<GalaxyShape>();
	private Datatable<PirateDifficulty> pirateDifficulties = new Datatable<PirateDifficulty>();

	protected override void LoadDatatables()
	{
		this.gameSpeeds.DeserializeFromTargetRepository("GameSpeed");
		this._Datatables.AddDatatable<IDatatable<GameSpeedFactor>>(this.gameSpeeds);
		this.gameDifficulties.DeserializeFromTargetRepository("GameDifficulty");
		this._Datatables.AddDatatable<IDatatable<GameDifficultyFactor>>(this.gameDifficulties);
		this.pirateDifficulties.DeserializeFromTargetRepository("PirateDifficulty");
		this._Datatables.AddDatatable<IDatatable<PirateDifficulty>>(this.pirateDifficulties);
		this.galaxyShapes.DeserializeFromTargetRepository("GalaxyShape");
		this._Datatables.AddDatatable<IDatatable<GalaxyShape>>(this.galaxyShapes);
	}
}
