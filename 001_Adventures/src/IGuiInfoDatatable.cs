/// <summary>
/// The GUI entries (titles, descriptions, icons, symbols), by name.
/// </summary>
public interface IGuiInfoDatatable : IDatatable<_GuiDatatableElement>
{
}
