using System;
using System.Xml.Serialization;

/// <summary>
/// A class of heroes, named after the hero's "HeroClass" descriptors, with how it is shown.
/// </summary>
[Serializable, XmlRoot(ElementName = "HeroClass"), XmlType(TypeName = "HeroClass")]
public class HeroClass : IDatatableElement
{
	#region Properties

	[XmlIgnore]
	public StaticString Name { get; set; }

	[XmlAttribute("Name")]
	public string XmlSerializableName
	{
		get
		{
			return (this.Name != null) ? this.Name.ToString() : string.Empty;
		}

		set
		{
			this.Name = new StaticString(value);
		}
	}

	[XmlElement("Gui")]
	public _GuiDatatableElement _GuiDatatableElement { get; set; }

	#endregion
}
