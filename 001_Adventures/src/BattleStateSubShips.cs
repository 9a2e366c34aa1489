using System;
using System.Xml.Serialization;

/// <summary>
/// One state of a sub-ship battle sequence: what the squadron targets, how it moves, how many
/// rounds it lasts and which states may follow.
/// </summary>
[Serializable]
[XmlType("BattleState")]
public class BattleStateSubShips
{
	public BattleStateSubShips()
	{
		this.NextStates = new string[0];
		this.PreferredTargetType = TargetType.NoTarget;
	}

	#region Properties

	[XmlAttribute("AlternativeState")]
	public string AlternativeState { get; set; }

	[XmlElement("MotionSequence")]
	public BattleSquadronMotionSequence MotionSequence { get; set; }

	[XmlIgnore]
	public StaticString Name { get; set; }

	[XmlIgnore]
	public string[] NextStates { get; set; }

	/// <summary>
	/// Rounds the state lasts before the next state is chosen; zero or less lasts until the target
	/// is lost.
	/// </summary>
	[XmlAttribute("NumberOfRounds")]
	public int NumberOfRounds { get; set; }

	[XmlAttribute("PreferredTargetType")]
	public TargetType PreferredTargetType { get; set; }

	[XmlAttribute("Priority")]
	public int Priority { get; set; }

	[XmlAttribute("ResetOnTargetSwitching")]
	public bool ResetOnTargetSwitching { get; set; }

	[XmlAttribute("Name")]
	public string XmlSerializableName
	{
		get { return this.Name; }
		set { this.Name = value; }
	}

	[XmlAttribute("NextStates")]
	public string XmlSerializableNextStates
	{
		get { return string.Join(";", this.NextStates); }
		set { this.NextStates = value.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries); }
	}

	#endregion

	public enum TargetType
	{
		NoTarget,
		MyShip,
		EnnemyShip,
		Bomber,
		Fighter,
	}
}
