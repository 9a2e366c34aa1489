/// <summary>
/// The constructible elements, by name and by category.
/// </summary>
public interface IConstructibleElementDatatable : IDatatable<ConstructibleElement>
{
	StaticString[] GetCategories();

	/// <summary>
	/// Returns null for a category without elements.
	/// </summary>
	ConstructibleElement[] GetConstructibleElementsByCategory(StaticString category);
}
