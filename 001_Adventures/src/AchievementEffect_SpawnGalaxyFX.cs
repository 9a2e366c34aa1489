using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// A galaxy phenomenon: the galaxy view shows it while its descriptors act on the targets.
/// </summary>
[XmlType("SpawnGalaxyFX")]
public class AchievementEffect_SpawnGalaxyFX : AchievementEffect
{
	#region Overrides

	public override string BuildEffectDescription()
	{
		return AGEcontrol.Localiser.LocalizeString("%AchievementEffectSpawnGalaxyFXFormat");
	}

	#endregion
}
