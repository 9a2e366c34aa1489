/// <summary>
/// The achievements, by name and by category.
/// </summary>
public interface IAchievementElementDatatable : IDatatable<AchievementDatatableElement>
{
	StaticString[] GetCategories();

	/// <summary>
	/// Returns null for a category without elements.
	/// </summary>
	AchievementDatatableElement[] GetElementsByCategory(StaticString category);
}
