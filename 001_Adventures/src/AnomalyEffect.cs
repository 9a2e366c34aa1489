using System;
using System.Xml.Serialization;
using UnityEngine;

/// <summary>
/// How a planet anomaly looks in the star system view: the tint of the planet's rim and
/// atmosphere, and the prefabs shown on the planet (sized after it, or not).
/// </summary>
[Serializable, XmlRoot("AnomalyEffect"), XmlType("AnomalyEffect")]
public class AnomalyEffect : IDatatableElement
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

	[XmlElement("PlanetRimColor")]
	public Color PlanetRimColor { get; set; }

	[XmlAttribute("PlanetRimPower")]
	public float PlanetRimPower { get; set; }

	[XmlElement("AtmosphereColor")]
	public Color AtmosphereColor { get; set; }

	[XmlAttribute("AnomalyPrefabPlanetPath")]
	public string AnomalyPrefabPlanetPath { get; set; }

	[XmlAttribute("AnomalyPrefabDummyPath")]
	public string AnomalyPrefabDummyPath { get; set; }

	/// <summary>
	/// Whether the prefab path names a variant for each planet size.
	/// </summary>
	[XmlAttribute("DependingSize")]
	public bool DependingSize { get; set; }

	#endregion
}
