/*
 * Loads the technologies from the repository target "Technology", gives each one the list of
 * technologies naming it among their prerequisites, then registers the datatable.
 */
using System.Linq;

/// <summary>
/// Loads the technologies.
/// </summary>
public class TechnologyDatabase : _Database
{
	private TechnologyElementDatatable technologies = new TechnologyElementDatatable();

	protected override void LoadDatatables()
	{
		this.technologies.DeserializeFromTargetRepository("Technology");
		Technology[] values = this.technologies.GetValues();
		// Each technology scans every value, so the work grows with the square of the count; a
		// technology that no other one lists as a prerequisite gets an empty list, not null.
		foreach (Technology technology in values)
		{
			// The technologies that have this one among their prerequisites.
			technology.TechnologiesUnlocks = System.Array.FindAll(values, child => child.TechnologiesPrerequisites != null && System.Array.IndexOf(child.TechnologiesPrerequisites, (string)technology.Name) >= 0).ToList();
		}

		this._Datatables.AddDatatable<ITechnologyElementDatatable>(this.technologies);
	}
}
