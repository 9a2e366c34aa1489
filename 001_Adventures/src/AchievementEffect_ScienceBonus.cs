using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// A science bonus: the descriptors that raise the targets' science, for the effect's duration.
/// </summary>
[XmlType("ScienceBonus")]
public class AchievementEffect_ScienceBonus : AchievementEffect
{
	#region Overrides

	public override string BuildEffectDescription()
	{
		return AGEcontrol.Localiser.LocalizeString("%AchievementEffectScienceBonusFormat");
	}

	#endregion
}
