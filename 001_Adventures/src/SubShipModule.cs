using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// A hangar of small crafts (fighters or bombers), which fly out in battle and gain descriptors
/// according to the battle state they are in.
/// </summary>
[Serializable, XmlRoot("SubShipModule"), XmlType("SubShipModule")]
public class SubShipModule : Module
{
	#region Fields

	public static readonly StaticString SubShipModuleFamily = "SubShip";
	public static readonly StaticString SubShipClass_Fighter = "Fighter";
	public static readonly StaticString SubShipClass_Bomber = "Bomber";

	#endregion

	#region Properties

	[XmlIgnore]
	public override StaticString ModuleFamily
	{
		get
		{
			return SubShipModule.SubShipModuleFamily;
		}
	}

	[XmlIgnore]
	public StaticString SubShipClass { get; set; }

	[XmlAttribute("SubShipClass")]
	public string XmlSerializableSubShipClass
	{
		get { return this.SubShipClass; }
		set { this.SubShipClass = value; }
	}

	[XmlElement("Reflection")]
	public SubShipModule.SubShipReflection Reflection { get; set; }

	[XmlElement("BattleStateDescriptors")]
	public List<SubShipModule.BattleStateDescriptors> DescriptorsByBattleState { get; set; }

	#endregion

	#region Methods

	/// <summary>
	/// The descriptor names to give the crafts, by name of battle state; null when there are none.
	/// </summary>
	public IEnumerable<KeyValuePair<StaticString, string[]>> GetDescriptorsToApplyByBattleStates()
	{
		if (this.DescriptorsByBattleState == null)
		{
			return null;
		}

		List<KeyValuePair<StaticString, string[]>> descriptors = new List<KeyValuePair<StaticString, string[]>>();
		for (int index = 0; index < this.DescriptorsByBattleState.Count; index++)
		{
			BattleStateDescriptors entry = this.DescriptorsByBattleState[index];
			string[] names = string.IsNullOrEmpty(entry.Descriptors) ? new string[0] : entry.Descriptors.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			descriptors.Add(new KeyValuePair<StaticString, string[]>(entry.BattleState, names));
		}

		return descriptors;
	}

	#endregion

	#region Nested types

	public class SubShipReflection
	{
		[XmlAttribute("RateOfFire")]
		public float RateOfFire { get; set; }

		[XmlAttribute("Speed")]
		public float Speed { get; set; }
	}

	public class BattleStateDescriptors
	{
		[XmlAttribute("BattleState")]
		public string BattleState { get; set; }

		[XmlAttribute("Descriptors")]
		public string Descriptors { get; set; }
	}

	#endregion
}
