/// <summary>
/// Empire improvement datatable that also lists categories and returns the improvements for one
/// category.
/// </summary>
public interface IImprovementElementDatatable : IDatatable<EmpireImprovement>
{
	StaticString[] GetCategories();

	EmpireImprovement[] GetImprovementElementsByCategory(StaticString category);
}
