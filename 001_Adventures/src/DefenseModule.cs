using System;
using System.Xml.Serialization;

/// <summary>
/// A defense against one class of weapons: its interception in the battle simulation, and the
/// prefab the battle view shows.
/// </summary>
[Serializable, XmlRoot("DefenseModule"), XmlType("DefenseModule")]
public class DefenseModule : Module
{
	#region Fields

	public static readonly StaticString DefenseModuleFamily = "Defense";

	#endregion

	#region Properties

	[XmlIgnore]
	public override StaticString ModuleFamily
	{
		get
		{
			return DefenseModule.DefenseModuleFamily;
		}
	}

	[XmlElement("Simulation")]
	public DefenseModule.DefenseSimulation Simulation { get; set; }

	[XmlElement("Reflection")]
	public DefenseModule.DefenseReflection Reflection { get; set; }

	#endregion

	#region Nested types

	public class DefenseSimulation
	{
		/// <summary>
		/// The class of weapons the defense works against.
		/// </summary>
		[XmlIgnore]
		public StaticString WeaponClass { get; set; }

		[XmlAttribute("WeaponClass")]
		public string XmlSerializableWeaponClass
		{
			get { return this.WeaponClass; }
			set { this.WeaponClass = value; }
		}

		[XmlAttribute("InterceptionAccuracy")]
		public float InterceptionAccuracy { get; set; }
	}

	public class DefenseReflection
	{
		[XmlAttribute("Priority")]
		public int Priority { get; set; }

		[XmlElement("Prefab")]
		public Module.Prefab Prefab { get; set; }
	}

	#endregion
}
