using System.Xml.Serialization;

/// <summary>
/// A ship alteration entry of the "ShipAlteration" datatable, keyed by its name.
/// </summary>
public class AlterationData : IDatatableElement
{
	#region Properties

	[XmlIgnore]
	public StaticString Name { get; set; }

	[XmlAttribute("Name")]
	public string XmlSerializableName
	{
		get { return this.Name; }
		set { this.Name = value; }
	}

	#endregion
}
