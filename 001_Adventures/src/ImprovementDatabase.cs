using System;
using System.Xml.Serialization;

/// <summary>
/// Loads the empire improvements; the colonization ones are an element of their own.
/// </summary>
public class ImprovementDatabase : _Database
{
	private ImprovementElementDatatable improvements = new ImprovementElementDatatable();

	protected override void LoadDatatables()
	{
		// Maps each XML element name of the elements list to its class, so colonization
		// improvements are read back as EmpireImprovement_Colonization rather than as the base
		// type.
		XmlAttributes attributes = new XmlAttributes();
		attributes.XmlElements.Add(new XmlElementAttribute("EmpireImprovement", typeof(EmpireImprovement)));
		attributes.XmlElements.Add(new XmlElementAttribute("EmpireImprovement_Colonization", typeof(EmpireImprovement_Colonization)));
		this.improvements.Overrides = new XmlAttributeOverrides();
		this.improvements.Overrides.Add(typeof(SerializableList<EmpireImprovement>), "Elements", attributes);
		// The overrides and extra types are set before the table is deserialized, so the load sees
		// them.
		this.improvements.ExtraTypes = new Type[] {typeof(EmpireImprovement_Colonization)};
		this.improvements.DeserializeFromTargetRepository("EmpireImprovement");
		this._Datatables.AddDatatable<IImprovementElementDatatable>(this.improvements);
	}
}
