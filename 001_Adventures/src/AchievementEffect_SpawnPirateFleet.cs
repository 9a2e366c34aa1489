using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// Sends a pirate fleet of a design to the star system nearest to each target's home system that the target does not own.
/// </summary>
[XmlType("SpawnPirateFleet")]
public class AchievementEffect_SpawnPirateFleet : AchievementEffect
{
	#region Properties

	[XmlAttribute("ShipDesign")]
	public string ShipDesign { get; set; }

	[XmlAttribute("ShipCount")]
	public int ShipCount { get; set; }

	#endregion

	#region Overrides

	public override string BuildEffectDescription()
	{
		return AGEcontrol.Localiser.LocalizeString("%AchievementEffectSpawnPirateFleetFormat").Replace("$Value", this.ShipCount.ToString());
	}

	protected override void DoApplyEffect(Empire target)
	{
		base.DoApplyEffect(target);
		Galaxy galaxy = _Services.GetService<IGameService>().Game.Galaxy;
		// The first empire of the pirate player type is used; without one, nothing spawns.
		Empire pirates = Array.Find(galaxy.Empires, empire => empire.EmpirePlayerType == Empire.PlayerType.Pirates);
		global::ShipDesign shipDesign;
		if (target.IsEliminated || target.HomeSystem == null || pirates == null || !_Datatables.GetDatatable<IDatatable<global::ShipDesign>>().TryGetValue(this.ShipDesign, out shipDesign))
		{
			return;
		}

		StarSystem spawnPoint = null;
		float bestDistance = float.MaxValue;
		foreach (StarSystem starSystem in galaxy.StarSystems)
		{
			// Squared distance is enough for comparing and avoids a square root.
			float distance = (starSystem.Position - target.HomeSystem.Position).sqrMagnitude;
			// Any system the target does not own qualifies, whoever else owns it.
			if (starSystem.Empire != target && distance < bestDistance)
			{
				spawnPoint = starSystem;
				bestDistance = distance;
			}
		}

		// Stays null when the target owns every system.
		if (spawnPoint == null)
		{
			return;
		}

		Fleet fleet = pirates.DepartmentOfDefense.CreateFleet(pirates.DepartmentOfDefense.GenerateFleetName(), spawnPoint.Index, string.Empty);
		List<Ship> ships = new List<Ship>();
		// At least one ship spawns: a ShipCount of 0 or less still gives one.
		for (int index = 0; index < Math.Max(1, this.ShipCount); index++)
		{
			Ship ship = pirates.DepartmentOfDefense.CreateShip(shipDesign);
			ship.Fleet = fleet;
			// Indices run 0, 1, 2 in creation order, matching the ships' positions in fleet.Ships.
			ship.Index = ships.Count;
			fleet.SimulationObject.AddObject(ship.SimulationObject);
			ship.RefreshLocalProperties(true);
			ship.ResetHealth();
			ships.Add(ship);
		}

		fleet.Ships = ships.ToArray();
		fleet.RefreshProperties(false);
		// Listeners are told only after the ship array and properties are set.
		pirates.DepartmentOfDefense.NotifyFleetsCollectionChanged(fleet, System.ComponentModel.CollectionChangeAction.Add);
	}

	#endregion
}
