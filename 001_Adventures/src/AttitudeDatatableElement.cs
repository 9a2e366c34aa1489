/// <summary>
/// TODO
/// </summary>
public class AttitudeDatatableElement : IDatatableElement
{
}
