using System;
using System.Xml.Serialization;

/// <summary>
/// A family of battle cards, with its title and color.
/// </summary>
[Serializable]
[XmlType("BattleCardFamily")]
public class BattleCardFamily : IDatatableElement
{
	#region Properties

	[XmlElement("Gui")]
	public _GuiDatatableElement _GuiDatatableElement { get; set; }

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
