using System;
using System.Xml.Serialization;

/// <summary>
/// A support module, such as the colonization module that settles planets.
/// </summary>
[Serializable, XmlRoot("SupportModule"), XmlType("SupportModule")]
public class SupportModule : Module
{
	#region Fields

	public static readonly StaticString SupportModuleFamily = "Support";
	public static readonly StaticString ColonizationModuleCategory = "Colonization";

	#endregion

	#region Properties

	[XmlIgnore]
	public override StaticString ModuleFamily
	{
		get
		{
			return SupportModule.SupportModuleFamily;
		}
	}

	#endregion
}
