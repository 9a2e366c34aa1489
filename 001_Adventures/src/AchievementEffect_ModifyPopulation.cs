using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// Adds population to (or, with a negative amount, takes it from) every star system of the targets.
/// </summary>
[XmlType("ModifyPopulation")]
public class AchievementEffect_ModifyPopulation : AchievementEffect
{
	#region Properties

	[XmlAttribute("Amount")]
	public int Amount { get; set; }

	#endregion

	#region Overrides

	public override string BuildEffectDescription()
	{
		return AGEcontrol.Localiser.LocalizeString("%AchievementEffectModifyPopulationFormat").Replace("$Value", this.Amount.ToString());
	}

	protected override void DoApplyEffect(Empire target)
	{
		base.DoApplyEffect(target);
		// A zero amount changes nothing, so the method returns before copying the system list.
		if (target.IsEliminated || this.Amount == 0)
		{
			return;
		}

		// Copied first, so the loop runs over a fixed list even if changing population alters the
		// department's collection.
		List<StarSystem> starSystems = new List<StarSystem>(target.DepartmentOfTheInterior.StarSystems);
		for (int index = 0; index < starSystems.Count; index++)
		{
			if (this.Amount > 0)
			{
				target.DepartmentOfTheInterior.AddPopulationOnStarSystem(starSystems[index], this.Amount);
			}
			else
			{
				// Negated so the removal gets a positive count: an Amount of -3 removes 3 from
				// each system.
				target.DepartmentOfTheInterior.RemovePopulationFromStarSystem(starSystems[index], -this.Amount);
			}
		}
	}

	#endregion
}
