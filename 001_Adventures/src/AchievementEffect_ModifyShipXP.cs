using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// Gives experience to every ship of the targets' fleets.
/// </summary>
[XmlType("ModifyShipXP")]
public class AchievementEffect_ModifyShipXP : AchievementEffect
{
	#region Properties

	[XmlAttribute("Amount")]
	public float Amount { get; set; }

	#endregion

	#region Overrides

	public override string BuildEffectDescription()
	{
		return AGEcontrol.Localiser.LocalizeString("%AchievementEffectModifyShipXPFormat").Replace("$Value", this.Amount.ToString());
	}

	protected override void DoApplyEffect(Empire target)
	{
		base.DoApplyEffect(target);
		// The comparison to zero is exact, so any nonzero amount is applied, however small.
		if (target.IsEliminated || this.Amount == 0f)
		{
			return;
		}

		foreach (Fleet fleet in target.DepartmentOfDefense.Fleets)
		{
			foreach (Ship ship in fleet.Ships)
			{
				// Null entries in a fleet's ship array are skipped.
				if (ship != null)
				{
					// A negative Amount is passed on unchanged.
					target.DepartmentOfDefense.ShipUpdateExperience(ship, this.Amount);
				}
			}
		}
	}

	#endregion
}
