using System;
using System.Xml.Serialization;

/// <summary>
/// Loads the factions, the standard and the custom ones, and the traits they are made of
/// (affinities are traits of their own element) with the traits' occasional effects.
/// </summary>
public class FactionDatabase : _Database
{
	private FactionDatatable factions = new FactionDatatable();
	private Datatable<Trait.OccasionalEffect> occasionalEffects = new Datatable<Trait.OccasionalEffect>();
	private Datatable<Trait> traits = new Datatable<Trait>();

	protected override void LoadDatatables()
	{
		XmlAttributes attributes = new XmlAttributes();
		attributes.XmlElements.Add(new XmlElementAttribute("Trait", typeof(Trait)));
		attributes.XmlElements.Add(new XmlElementAttribute("Affinity", typeof(Affinity)));
		this.traits.Overrides = new XmlAttributeOverrides();
		this.traits.Overrides.Add(typeof(SerializableList<Trait>), "Elements", attributes);
		this.traits.ExtraTypes = new Type[] {typeof(Affinity)};
		this.traits.DeserializeFromTargetRepository("Trait");
		this._Datatables.AddDatatable<IDatatable<Trait>>(this.traits);

		this.occasionalEffects.DeserializeFromTargetRepository("TraitOccasionalEffect");
		this._Datatables.AddDatatable<IDatatable<Trait.OccasionalEffect>>(this.occasionalEffects);

		this.factions.DeserializeFromTargetRepository("Faction");
		this.factions.LoadCustomFactions();
		this._Datatables.AddDatatable<IFactionDatatable>(this.factions);
		this._Datatables.AddDatatable<IDatatable<Faction>>(this.factions);
	}
}
