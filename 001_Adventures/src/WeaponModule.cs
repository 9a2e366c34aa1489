using System;
using System.Xml.Serialization;

/// <summary>
/// A weapon: its class and range in the battle simulation, and how the battle view fires it.
/// </summary>
[Serializable, XmlRoot("WeaponModule"), XmlType("WeaponModule")]
public class WeaponModule : Module
{
	#region Fields

	public static readonly StaticString WeaponModuleFamily = "Weapon";
	public static readonly StaticString ShortRangeClass = "Short";
	public static readonly StaticString MediumRangeClass = "Medium";
	public static readonly StaticString LongRangeClass = "Long";

	#endregion

	#region Properties

	/// <summary>
	/// Fixed by the type and never read from XML.
	/// </summary>
	[XmlIgnore]
	public override StaticString ModuleFamily
	{
		get
		{
			return WeaponModule.WeaponModuleFamily;
		}
	}

	[XmlElement("Simulation")]
	public WeaponModule.WeaponSimulation Simulation { get; set; }

	[XmlElement("Reflection")]
	public WeaponModule.WeaponReflection Reflection { get; set; }

	#endregion

	#region Nested types

	public class WeaponSimulation
	{
		[XmlIgnore]
		public StaticString WeaponClass { get; set; }

		/// <summary>
		/// XmlSerializer reads and writes WeaponClass through this string attribute; the
		/// StaticString property itself is ignored by the serializer.
		/// </summary>
		[XmlAttribute("WeaponClass")]
		public string XmlSerializableWeaponClass
		{
			get { return (string)this.WeaponClass; }
			set { this.WeaponClass = value; }
		}

		/// <summary>
		/// Rounds a salvo flies before it reaches its target.
		/// </summary>
		[XmlAttribute("TurnBeforeReach")]
		public int TurnBeforeReach { get; set; }

		[XmlIgnore]
		public StaticString RangeClass { get; set; }

		/// <summary>
		/// Same pattern as WeaponClass: RangeClass goes through the XML as this string.
		/// </summary>
		[XmlAttribute("RangeClass")]
		public string XmlSerializableRangeClass
		{
			get { return (string)this.RangeClass; }
			set { this.RangeClass = value; }
		}
	}

	public class WeaponReflection
	{
		[XmlAttribute("Priority")]
		public int Priority { get; set; }

		[XmlAttribute("Speed")]
		public float Speed { get; set; }

		[XmlAttribute("BoardSideFireDelay")]
		public float BoardSideFireDelay { get; set; }

		[XmlAttribute("NumberOfProjectilesPerSalvo")]
		public int NumberOfProjectilesPerSalvo { get; set; }

		/// <summary>
		/// Nested elements, not attributes, because prefabs are structured values rather than
		/// single strings.
		/// </summary>
		[XmlElement("MuzzleFlash")]
		public Module.Prefab MuzzleFlashPrefab { get; set; }

		[XmlElement("Projectile")]
		public Module.AlterationPrefabs ProjectilesPrefabs { get; set; }
	}

	#endregion
}
