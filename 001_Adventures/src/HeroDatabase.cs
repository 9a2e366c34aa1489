/// <summary>
/// Loads the heroes: their classes, abilities, levels and profiles.
/// </summary>
public class HeroDatabase : _Database
{
	private Datatable<HeroAbility> heroAbilities = new Datatable<HeroAbility>();
	private Datatable<HeroClass> heroClasses = new Datatable<HeroClass>();
	private Datatable<HeroLeveling> heroLevelings = new Datatable<HeroLeveling>();
	private Datatable<HeroProfile> heroProfiles = new Datatable<HeroProfile>();

	/// <summary>
	/// Each table is filled from its repository target before it is registered, so it is registered
	/// already loaded. The four tables are independent: each has its own target name and its own
	/// interface key.
	/// </summary>
	protected override void LoadDatatables()
	{
		this.heroClasses.DeserializeFromTargetRepository("HeroClass");
		this._Datatables.AddDatatable<IDatatable<HeroClass>>(this.heroClasses);
		this.heroAbilities.DeserializeFromTargetRepository("HeroAbility");
		this._Datatables.AddDatatable<IDatatable<HeroAbility>>(this.heroAbilities);
		this.heroLevelings.DeserializeFromTargetRepository("HeroLeveling");
		this._Datatables.AddDatatable<IDatatable<HeroLeveling>>(this.heroLevelings);
		this.heroProfiles.DeserializeFromTargetRepository("HeroProfile");
		this._Datatables.AddDatatable<IDatatable<HeroProfile>>(this.heroProfiles);
	}
}
