using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// Gives the targets a new ship of a design, in the hangar of their home system.
/// </summary>
[XmlType("SpawnNewShip")]
public class AchievementEffect_SpawnNewShip : AchievementEffect
{
	#region Properties

	[XmlAttribute("ShipDesign")]
	public string ShipDesign { get; set; }

	#endregion

	#region Overrides

	public override string BuildEffectDescription()
	{
		return AGEcontrol.Localiser.LocalizeString("%AchievementEffectSpawnNewShipFormat").Replace("$Value", AGEcontrol.Localiser.LocalizeString("%" + this.ShipDesign + "Title"));
	}

	protected override void DoApplyEffect(Empire target)
	{
		base.DoApplyEffect(target);
		// A home system that is missing or no longer owned by the target gives no ship.
		if (target.IsEliminated || target.HomeSystem == null || target.HomeSystem.Empire != target)
		{
			return;
		}

		global::ShipDesign shipDesign;
		if (!_Datatables.GetDatatable<IDatatable<global::ShipDesign>>().TryGetValue(this.ShipDesign, out shipDesign))
		{
			// An unknown design is logged and skipped rather than thrown.
			Diagnostics.LogError("[AchievementEffect_SpawnNewShip] DoApplyEffect: unknown ship design '" + this.ShipDesign + "'.");
			return;
		}

		Ship ship = target.DepartmentOfDefense.CreateShip(shipDesign);
		target.DepartmentOfDefense.AddShipInStarSystemHangar(target.HomeSystem, ship);
		// Attached to the empire's simulation before the refresh and health reset, so both run
		// with the ship already in place.
		target.SimulationObject.AddObject(ship.SimulationObject);
		ship.RefreshLocalProperties(true);
		ship.ResetHealth();
		// Listeners hear of the new hangar ship only after it is fully set up.
		target.DepartmentOfDefense.NotifyHangarCollectionChanged(target.HomeSystem, System.ComponentModel.CollectionChangeAction.Add);
	}

	#endregion
}
