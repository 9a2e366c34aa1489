/// <summary>
/// An element of a Datatable, which keys it by its Name.
/// </summary>
public interface IDatatableElement
{
	#region Properties

	StaticString Name { get; set; }

	#endregion
}
