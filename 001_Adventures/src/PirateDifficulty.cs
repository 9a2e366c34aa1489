/*
 * Defines a data-table entry for a pirate difficulty level: a name, read from an XML attribute,
 * and a list of PirateStep elements.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

public class PirateDifficulty : IDatatableElement
{
	public PirateDifficulty()
	{
		this.PirateSteps = new List<PirateStep>();
	}

	[XmlIgnore]
	public StaticString Name { get; set; }

	[XmlAttribute("Name")]
	public string XmlSerializableName
	{
		get { return Name; }
		set { Name = value; }
	}

	[XmlElement("PirateStep")]
	public List<PirateStep> PirateSteps { get; set; }
}
