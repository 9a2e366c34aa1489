using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// Hands a technology to the targets that do not have it yet.
/// </summary>
[XmlType("ScienceDiscovery")]
public class AchievementEffect_ScienceDiscovery : AchievementEffect
{
	#region Properties

	[XmlAttribute("Technology")]
	public string Technology { get; set; }

	#endregion

	#region Overrides

	public override string BuildEffectDescription()
	{
		// The title key is built as "%" + Technology + "Title", so the localisation must follow
		// that naming.
		return AGEcontrol.Localiser.LocalizeString("%AchievementEffectScienceDiscoveryFormat").Replace("$Value", AGEcontrol.Localiser.LocalizeString("%" + this.Technology + "Title"));
	}

	protected override void DoApplyEffect(Empire target)
	{
		base.DoApplyEffect(target);
		// Skipped when no technology is named or the target already has it, so the unlock is not
		// repeated.
		if (!target.IsEliminated && !string.IsNullOrEmpty(this.Technology) && !target.DepartmentOfScience.IsTechnologyUnlocked(this.Technology))
		{
			target.DepartmentOfScience.DirectUnlockTechnology(this.Technology);
		}
	}

	#endregion
}
