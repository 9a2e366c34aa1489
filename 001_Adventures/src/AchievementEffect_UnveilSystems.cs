using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// Explores for the targets the star systems nearest to their home system that they have not explored yet.
/// </summary>
[XmlType("UnveilSystems")]
public class AchievementEffect_UnveilSystems : AchievementEffect
{
	#region Properties

	[XmlAttribute("Count")]
	public int Count { get; set; }

	#endregion

	#region Overrides

	public override string BuildEffectDescription()
	{
		return AGEcontrol.Localiser.LocalizeString("%AchievementEffectUnveilSystemsFormat").Replace("$Value", this.Count.ToString());
	}

	protected override void DoApplyEffect(Empire target)
	{
		base.DoApplyEffect(target);
		if (target.IsEliminated || target.HomeSystem == null)
		{
			return;
		}

		List<StarSystem> unexplored = new List<StarSystem>();
		foreach (StarSystem starSystem in target.Galaxy.StarSystems)
		{
			// A system is unexplored for the target unless the target's bit is set in its
			// exploration bits.
			if (!starSystem.ExplorationBits.AllOn((BitField.Flag)target.Bit))
			{
				unexplored.Add(starSystem);
			}
		}

		UnityEngine.Vector3 home = target.HomeSystem.Position;
		// Sorted nearest first by squared distance from home. List.Sort is not stable, so ties
		// have no fixed order.
		unexplored.Sort((left, right) => (left.Position - home).sqrMagnitude.CompareTo((right.Position - home).sqrMagnitude));
		// A Count above the number of unexplored systems explores them all; zero or negative
		// explores none.
		for (int index = 0; index < Math.Min(this.Count, unexplored.Count); index++)
		{
			target.DepartmentOfTheInterior.OnSystemExplored(unexplored[index]);
		}
	}

	#endregion
}
