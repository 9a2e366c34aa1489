using System;
using System.Xml.Serialization;

/// <summary>
/// A level that ships reach with experience: the experience it takes from the level below, and the
/// descriptors it grants.
/// </summary>
[Serializable, XmlRoot(ElementName = "ShipLevel"), XmlType(TypeName = "ShipLevel")]
public class ShipLevel : IDatatableElement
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

	[XmlAttribute("XPGain")]
	public float XPGain { get; set; }

	[XmlIgnore]
	public string[] Descriptors { get; set; }

	/// <summary>
	/// The names, comma-separated.
	/// </summary>
	[XmlAttribute("Descriptors")]
	public string XmlSerializableDescriptors
	{
		get
		{
			return (this.Descriptors != null) ? string.Join(",", this.Descriptors) : string.Empty;
		}

		set
		{
			this.Descriptors = string.IsNullOrEmpty(value) ? new string[0] : value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
		}
	}

	#endregion
}
