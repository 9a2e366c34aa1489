using System;
using System.Xml.Serialization;

/// <summary>
/// A level of heroes and the experience it takes to reach it.
/// </summary>
[Serializable, XmlRoot(ElementName = "HeroLeveling"), XmlType(TypeName = "HeroLeveling")]
public class HeroLeveling : IDatatableElement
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

	[XmlAttribute("Level")]
	public int Level { get; set; }

	/// <summary>
	/// The ability points a hero gets on reaching the level.
	/// </summary>
	[XmlAttribute("AbilityPointGain")]
	public int AbilityPointGain { get; set; }

	[XmlAttribute("Xp")]
	public float Xp { get; set; }

	#endregion
}
