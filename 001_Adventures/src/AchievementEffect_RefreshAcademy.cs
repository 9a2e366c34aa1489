using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// Draws new heroes for the targets' academy.
/// </summary>
[XmlType("RefreshAcademy")]
public class AchievementEffect_RefreshAcademy : AchievementEffect
{
	#region Overrides

	public override string BuildEffectDescription()
	{
		return AGEcontrol.Localiser.LocalizeString("%AchievementEffectRefreshAcademyFormat");
	}

	protected override void DoApplyEffect(Empire target)
	{
		base.DoApplyEffect(target);
		// Eliminated empires get no new heroes, but base.DoApplyEffect has still run for them.
		if (!target.IsEliminated)
		{
			target.DepartmentOfEducation.RefreshHeroesToRecruitList(false);
		}
	}

	#endregion
}
