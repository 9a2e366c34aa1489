using System;
using System.Xml.Serialization;

/// <summary>
/// An order in which a fleet ranks its ships for the fight: by the value of a ship property,
/// ascending or descending.
/// </summary>
[Serializable]
[XmlType("FleetSorting")]
public class FleetSorting : BaseElement
{
	#region Properties

	[XmlAttribute("Order")]
	public FleetSorting.SortOrder Order { get; set; }

	[XmlIgnore]
	public StaticString TargetProperty { get; set; }

	[XmlAttribute("TargetProperty")]
	public string XmlSerializableTargetProperty
	{
		get { return this.TargetProperty; }
		set { this.TargetProperty = value; }
	}

	#endregion

	public enum SortOrder
	{
		Asc,
		Desc,
	}
}
