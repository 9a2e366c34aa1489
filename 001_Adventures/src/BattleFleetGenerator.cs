using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds a fleet for a battle view opened without an encounter: the first empire's fleet for
/// the attacker, the second's for the defender, made of the ships of the named designs (or of
/// each registered design).
/// </summary>
public class BattleFleetGenerator : MonoBehaviour
{
	public string[] ShipDesignNames = new string[0];

	public int NumberOfShipsPerDesign = 1;

	#region Methods

	public Fleet GenerateFleet(string name, bool attacker)
	{
		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameService);
		Empire empire = gameService.Game.Galaxy.Empires[attacker ? 0 : 1];
		DepartmentOfDefense departmentOfDefense = empire.DepartmentOfDefense;

		List<ShipDesign> shipDesigns = new List<ShipDesign>();
		if (0 == this.ShipDesignNames.Length)
		{
			shipDesigns.AddRange(departmentOfDefense.RegisteredShipDesigns);
		}
		for (int index = 0; index < this.ShipDesignNames.Length; index++)
		{
			ShipDesign shipDesign = departmentOfDefense.GetShipDesignByName(this.ShipDesignNames[index]);
			if (null != shipDesign)
			{
				shipDesigns.Add(shipDesign);
			}
		}

		Fleet fleet = departmentOfDefense.CreateFleet(name, gameService.Game.Galaxy.StarSystems[1].Index, string.Empty);
		List<Ship> ships = new List<Ship>();
		foreach (ShipDesign shipDesign in shipDesigns)
		{
			for (int count = 0; count < this.NumberOfShipsPerDesign; count++)
			{
				Ship ship = departmentOfDefense.CreateShip(shipDesign);
				ship.Fleet = fleet;
				ship.Index = ships.Count;
				ships.Add(ship);
			}
		}
		fleet.Ships = ships.ToArray();
		return fleet;
	}

	#endregion
}
