using System.Collections.Generic;

/// <summary>
/// The empire improvements, indexed by category as well as by name. A redefined element replaces
/// the older one of that name in its category.
/// </summary>
public class ImprovementElementDatatable : Datatable<EmpireImprovement>, IImprovementElementDatatable
{
	private Dictionary<StaticString, List<EmpireImprovement>> improvementsByCategory = new Dictionary<StaticString, List<EmpireImprovement>>();

	public StaticString[] GetCategories()
	{
		StaticString[] categories = new StaticString[this.improvementsByCategory.Keys.Count];
		this.improvementsByCategory.Keys.CopyTo(categories, 0);
		return categories;
	}

	/// <summary>
	/// Returns null for a category without elements.
	/// </summary>
	public EmpireImprovement[] GetImprovementElementsByCategory(StaticString category)
	{
		List<EmpireImprovement> improvements;
		if (this.improvementsByCategory.TryGetValue(category, out improvements))
			return improvements.ToArray();
		return null;
	}

	protected override void AddElement(EmpireImprovement dataElement)
	{
		base.AddElement(dataElement);
		StaticString category = dataElement.Category;
		List<EmpireImprovement> improvements;
		if (!this.improvementsByCategory.TryGetValue(category, out improvements))
		{
			improvements = new List<EmpireImprovement>();
			this.improvementsByCategory.Add(category, improvements);
		}
		improvements.RemoveAll(improvement => improvement.Name == dataElement.Name);
		improvements.Add(dataElement);
	}
}
