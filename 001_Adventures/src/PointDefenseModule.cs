using System;
using System.Xml.Serialization;

/// <summary>
/// A point defense, which shoots at the incoming projectiles and small crafts.
/// </summary>
[Serializable, XmlRoot("PointDefenseModule"), XmlType("PointDefenseModule")]
public class PointDefenseModule : Module
{
	#region Fields

	public static readonly StaticString PointDefenseModuleFamily = "PointDefense";

	#endregion

	#region Properties

	[XmlIgnore]
	public override StaticString ModuleFamily
	{
		get
		{
			return PointDefenseModule.PointDefenseModuleFamily;
		}
	}

	[XmlElement("Reflection")]
	public PointDefenseModule.PointDefenseReflection Reflection { get; set; }

	#endregion

	#region Nested types

	public class PointDefenseReflection
	{
		/// <summary>
		/// Shots per second.
		/// </summary>
		[XmlAttribute("RateOfFire")]
		public float RateOfFire { get; set; }

		[XmlAttribute("RateOfFireRandomDelayMax")]
		public float RateOfFireRandomDelayMax { get; set; }

		/// <summary>
		/// The chance of a shot to hit, from 0 to 1.
		/// </summary>
		[XmlAttribute("Accuracy")]
		public float Accuracy { get; set; }

		/// <summary>
		/// The longest random wait before the battle view starts, and before it ends, a volley.
		/// </summary>
		[XmlAttribute("AttackStartingDelayMax")]
		public float AttackStartingDelayMax { get; set; }

		[XmlAttribute("AttackEndingDelayMax")]
		public float AttackEndingDelayMax { get; set; }

		[XmlElement("Explosion")]
		public Module.Prefab ExplosionPrefab { get; set; }
	}

	#endregion
}
