using System;
using System.Xml.Serialization;

/// <summary>
/// From the given turn on, what the pirate fleets of a difficulty may do: enter systems owned by
/// empires, invade them, and how many turns they wait in orbit before moving on.
/// </summary>
[Serializable]
public class PirateStep
{
	#region Constructors
	public PirateStep()
	{
		this.CoolDownMove = 5;
	}
	#endregion

	#region Properties
	[XmlAttribute]
	public int Turn { get; set; }

	[XmlAttribute]
	public bool CanMoveOnEmpire { get; set; }

	[XmlAttribute]
	public bool CanInvade { get; set; }

	[XmlAttribute]
	public int CoolDownMove { get; set; }
	#endregion
}
