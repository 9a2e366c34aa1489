/// <summary>
/// Loads the GUI entries: titles, descriptions, icons and the symbols the GUI registers.
/// </summary>
public class GuiDatabase : _Database
{
	private GuiInfoDatatable guiInfos = new GuiInfoDatatable();

	protected override void LoadDatatables()
	{
		this.guiInfos.DeserializeFromTargetRepository("Gui");
		this._Datatables.AddDatatable<IGuiInfoDatatable>(this.guiInfos);
	}
}
