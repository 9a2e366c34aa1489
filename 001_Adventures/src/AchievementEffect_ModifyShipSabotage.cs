using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// Sabotages the targets' fleets: every ship loses a share of its maximum health, but never the last point.
/// </summary>
[XmlType("ModifyShipSabotage")]
public class AchievementEffect_ModifyShipSabotage : AchievementEffect
{
	#region Properties

	/// <summary>
	/// The share of the maximum health lost, from 0 to 1.
	/// </summary>
	[XmlAttribute("Percent")]
	public float Percent { get; set; }

	#endregion

	#region Overrides

	public override string BuildEffectDescription()
	{
		return AGEcontrol.Localiser.LocalizeString("%AchievementEffectModifyShipSabotageFormat").Replace("$Value", UnityEngine.Mathf.RoundToInt(this.Percent * 100f).ToString());
	}

	protected override void DoApplyEffect(Empire target)
	{
		base.DoApplyEffect(target);
		if (target.IsEliminated || this.Percent <= 0f)
		{
			return;
		}

		foreach (Fleet fleet in target.DepartmentOfDefense.Fleets)
		{
			foreach (Ship ship in fleet.Ships)
			{
				if (ship == null)
				{
					continue;
				}

				float maxHealth = ship.GetPropertyValue(SimulationObjectProperties.MaxHealth);
				float health = ship.GetPropertyValue(SimulationObjectProperties.Health);
				ship.SetPropertyBaseValue(SimulationObjectProperties.Health, UnityEngine.Mathf.Max(1f, health - this.Percent * maxHealth));
				ship.RefreshProperties(false);
			}
		}
	}

	#endregion
}
