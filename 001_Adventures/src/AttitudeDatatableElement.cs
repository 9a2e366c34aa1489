using System;
using System.Xml.Serialization;

/// <summary>
/// Data row for one attitude an AI empire can hold toward another (from hatred to friendship): the
/// range of attitude scores it covers and the threat the AI sees in an empire it holds it toward.
/// </summary>
[Serializable]
[XmlType("DiplomaticAttitude")]
[XmlRoot("DiplomaticAttitude")]
public class AttitudeDatatableElement : IDatatableElement
{
	public AttitudeDatatableElement()
	{
		this.DealApprovalFactor = 1f;
	}

	#region Properties

	[XmlIgnore]
	public StaticString Name { get; set; }

	[XmlAttribute("Name")]
	public string XmlSerializableName
	{
		get { return this.Name; }
		set { this.Name = value; }
	}

	/// <summary>
	/// The lowest attitude score of this attitude.
	/// </summary>
	[XmlAttribute("LimitMin")]
	public float LimitMin { get; set; }

	/// <summary>
	/// The attitude score from which the next attitude begins.
	/// </summary>
	[XmlAttribute("LimitMax")]
	public float LimitMax { get; set; }

	/// <summary>
	/// Factor on the military power of an empire held in this attitude, when the AI weighs its threat.
	/// </summary>
	[XmlAttribute("ThreatPower")]
	public float ThreatPower { get; set; }

	/// <summary>
	/// Factor on what the other empire's terms are worth to an empire held in this attitude.
	/// </summary>
	[XmlAttribute("DealApprovalFactor")]
	public float DealApprovalFactor { get; set; }

	[XmlElement("Gui")]
	public _GuiDatatableElement _GuiDatatableElement { get; set; }

	#endregion

	#region Nested types

	public static class AttitudeNames
	{
		public static readonly StaticString Hatred = "DiplomaticAttitudeHatred";
	}

	#endregion
}
