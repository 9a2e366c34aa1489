using System;
using System.Xml.Serialization;

/// <summary>
/// How a fleet spreads its fire: FleetRatioPerEnemyShip is the share of the fleet sent on each
/// enemy ship (0.25 focuses on 4 targets); zero spreads over every enemy ship and a negative
/// ratio lets each ship fire at nothing in particular.
/// </summary>
[Serializable]
[XmlType("FleetTargeting")]
public class FleetTargeting : BaseElement
{
	[XmlAttribute("FleetRatioPerEnemyShip")]
	public float FleetRatioPerEnemyShip { get; set; }
}
