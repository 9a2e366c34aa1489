using System;
using System.Xml.Serialization;

/// <summary>
/// A special module: troops for land invasions, fighters and bombers against them.
/// </summary>
[Serializable, XmlRoot("SpecialModule"), XmlType("SpecialModule")]
public class SpecialModule : Module
{
	#region Fields

	public static readonly StaticString SpecialModuleFamily = "Special";
	public static readonly StaticString TroopsSpecialModuleCategory = "Troops";
	public static readonly StaticString FighterSpecialModuleCategory = "Fighter";
	public static readonly StaticString BomberSpecialModuleCategory = "Bomber";

	#endregion

	#region Properties

	/// <summary>
	/// What the special module is for, so that ship design templates can ask for one kind.
	/// </summary>
	[XmlAttribute("Specialization")]
	public string Specialization { get; set; }

	[XmlIgnore]
	public override StaticString ModuleFamily
	{
		get
		{
			return SpecialModule.SpecialModuleFamily;
		}
	}

	#endregion
}
