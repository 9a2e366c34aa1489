/// <summary>
/// The GUI entries, read from the repository target "Gui".
/// </summary>
public class GuiInfoDatatable : Datatable<_GuiDatatableElement>, IGuiInfoDatatable
{
}
