using System;
using System.Xml.Serialization;

/// <summary>
/// Loads the diplomatic terms (each kind of term is its own element) and statuses.
/// </summary>
public class DiplomacyDatabase : _Database
{
	private Datatable<DiplomaticStatusDatatableElement> diplomaticStatuses = new Datatable<DiplomaticStatusDatatableElement>();
	private Datatable<Term> terms = new Datatable<Term>();

	protected override void LoadDatatables()
	{
		// Every kind of term must be listed here. In the data each term is an element named after
		// its type, so a kind left out cannot be read.
		Type[] termTypes = new Type[] {typeof(DeclareWarTerm), typeof(CeaseFireTerm), typeof(PeaceTerm), typeof(CreateAllianceTerm), typeof(InviteToAllianceTerm), typeof(LeaveAllianceTerm), typeof(OpenBordersTerm), typeof(CooperationAgreementTerm), typeof(DustInstantaneousTerm), typeof(DustPerTurnTerm), typeof(TechnologyTerm), typeof(StarSystemTerm), typeof(ResourceTerm)};
		XmlAttributes attributes = new XmlAttributes();
		foreach (Type termType in termTypes)
			attributes.XmlElements.Add(new XmlElementAttribute(termType.Name, termType));
		this.terms.Overrides = new XmlAttributeOverrides();
		// Each child of Elements is read as the term type whose name matches the element's name.
		this.terms.Overrides.Add(typeof(SerializableList<Term>), "Elements", attributes);
		// What a term trades is set by the negotiation, not read from the data.
		this.terms.Overrides.Add(typeof(TechnologyTerm), "TechnologyExchanged", new XmlAttributes { XmlIgnore = true });
		this.terms.Overrides.Add(typeof(StarSystemTerm), "StarSystemIndex", new XmlAttributes { XmlIgnore = true });
		this.terms.Overrides.Add(typeof(ResourceTerm), "ResourceLended", new XmlAttributes { XmlIgnore = true });
		// The derived term types are also passed as extra types so the serializer knows them
		// beyond the element mapping.
		this.terms.ExtraTypes = termTypes;
		// Overrides and extra types must be set before this call, since they shape how the file is
		// read.
		this.terms.DeserializeFromTargetRepository("Term");
		this._Datatables.AddDatatable<IDatatable<Term>>(this.terms);
		this.diplomaticStatuses.DeserializeFromTargetRepository("DiplomaticStatus");
		this._Datatables.AddDatatable<IDatatable<DiplomaticStatusDatatableElement>>(this.diplomaticStatuses);
	}
}
