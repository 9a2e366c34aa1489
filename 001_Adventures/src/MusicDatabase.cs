/// <summary>
/// Loads the layered musics.
/// </summary>
public class MusicDatabase : _Database
{
	private Datatable<LayeredMusicDatatableElement> layeredMusics = new Datatable<LayeredMusicDatatableElement>();

	protected override void LoadDatatables()
	{
		// The table is loaded before it is registered.
		this.layeredMusics.DeserializeFromTargetRepository("LayeredMusic");
		this._Datatables.AddDatatable<IDatatable<LayeredMusicDatatableElement>>(this.layeredMusics);
	}
}
