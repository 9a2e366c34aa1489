using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The player designs a ship, builds it, forms and splits fleets and sends a fleet along the warp
/// links, exploring; then the path finding and the design rules those rest on.
/// </summary>
[Collection("Game")]
public class FleetTests
{
	private static void EndTurn(IGameService gameService)
	{
		int turn = gameService.GameInfo.Turn;
		gameService.EndTurn();
		GameHost.RunUntil(() => gameService.GameInfo.Turn == turn + 1 && gameService.Game.FSM.CurrentState is GameState_Main, 3000);
	}

	/// <summary>
	/// Runs until the fleet has done the moves of this turn.
	/// </summary>
	private static void Move(Fleet fleet, StarSystem destination)
	{
		fleet.Empire.DepartmentOfTransportation.MoveFleetInstruction(fleet, destination);
		GameHost.RunUntil(() => fleet.Scheduler.Current == null && fleet.Scheduler.Instructions.Count == 0 && !fleet.Scheduler.WaitingForOrder);
	}

	[Fact]
	public void ThePlayerDesignsAShipBuildsItAndSendsAFleetThreeJumpsAway()
	{
		GameHost.NewGame(2, 1);
		IGameService gameService = _Services.GetService<IGameService>();
		Empire empire = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		StarSystem[] systems = gameService.Game.Galaxy.StarSystems;
		StarSystem home = empire.HomeSystem;
		// Seed 1, two empires: the home system 13 is linked to 0, 3 and 10, 3 also to 10, and 0 to 2.
		Assert.Equal(13, home.Index);
		DepartmentOfDefense defense = empire.DepartmentOfDefense;
		DepartmentOfIndustry industry = empire.DepartmentOfIndustry;
		ModuleDatatable modules = _Datatables.GetDatatable<ModuleDatatable>();
		List<string> explored = new List<string>();
		empire.DepartmentOfTheInterior.SystemExplored += (sender, e) => explored.Add(e.StarSystem.Index + "@" + gameService.GameInfo.Turn);

		// The design screen: the small hull takes a laser and a shield, not troops.
		ShipDesign design = defense.CreateShipDesign();
		Ship preview = design.CreateShip();
		Assert.True(design.SwapHull(preview, "HullSmall"));
		Assert.True(design.AddModule(preview, modules.GetValue("ModuleWeaponLaser")));
		Assert.True(design.AddModule(preview, modules.GetValue("ModuleDefenseShield")));
		Assert.False(design.AddModule(preview, modules.GetValue("ModuleSpecialTroops")));
		Assert.True(defense.OrderCreateShipDesign(design));
		ShipDesign available = null;
		GameHost.RunUntil(() => null != (available = defense.AvailableShipDesigns.FirstOrDefault(d => d.Model == design.Model)));
		Assert.Equal("HullSmall,ModuleDefenseShield,1,ModuleWeaponLaser,1", available.Hull.Name + "," + available.ModulesToString());

		// Built at home on the turn that the production spent covers its cost.
		Assert.True(industry.OrderQueueConstruction(available, home));
		float cost = available.GetCost(empire, home);
		float spent = industry.GetConstructionQueueByStarSystem(home).OverProduction;
		Assert.Equal(50f, cost);
		while (spent < cost)
		{
			Assert.Null(defense.GetHangarByStarSystem(home));
			spent += home.GetPropertyValue(SimulationObjectProperties.Production);
			FleetTests.EndTurn(gameService);
		}

		Ship built = Assert.Single(defense.GetHangarByStarSystem(home));

		// A fleet of the new ship, and the scout split off the starting fleet.
		Fleet starting = Assert.Single(defense.Fleets);
		Ship scoutShip = starting.Ships.Single(ship => ship.ShipDesign.Name == "ShipDesignScout");
		Assert.True(defense.OrderCreateFleetFromHangar(null, home, new Ship[] { built }));
		Assert.True(defense.OrderCreateFleetFromFleet(null, starting, new Ship[] { scoutShip }));
		GameHost.RunUntil(() => defense.Fleets.Count == 3);
		Assert.DoesNotContain(scoutShip, starting.Ships);
		Assert.Contains(defense.Fleets, fleet => fleet.Ships.Contains(built) && fleet.Orbit == home);
		Fleet scout = defense.Fleets.Single(fleet => fleet.Ships.Contains(scoutShip));
		Assert.Equal(5f, scout.GetPropertyValue(SimulationObjectProperties.Speed));

		// 2 is unknown yet: no route, the scout stays.
		Assert.Empty(_Services.GetService<IPathFindingService>().FindPath(scout, home, systems[2], PathMethod.GameRules).Path);
		FleetTests.Move(scout, systems[2]);
		Assert.Same(home, scout.Orbit);

		// Exploring 0 and 3 makes 2 known.
		int turn = gameService.GameInfo.Turn;
		FleetTests.Move(scout, systems[0]);
		FleetTests.EndTurn(gameService);
		FleetTests.Move(scout, systems[3]);
		Assert.Same(systems[3], scout.Orbit);
		FleetTests.EndTurn(gameService);
		Assert.Equal(new[] { "0@" + turn, "3@" + (turn + 1) }, explored);

		// Three jumps by the home system, not by 10; it arrives on the turn the path's cost predicts.
		int ordered = gameService.GameInfo.Turn;
		Assert.True(empire.DepartmentOfTransportation.MoveFleetInstruction(scout, systems[2]));
		Assert.Equal(new[] { 13, 0, 2 }, scout.Path.Path.Select(movement => movement.End.Index));
		int turns = Mathf.CeilToInt(scout.Path.GetPathTurnCost(scout.Path.GetPathCost()));
		while (scout.Orbit != systems[2])
		{
			Assert.True(gameService.GameInfo.Turn < ordered + turns);
			FleetTests.Move(scout, systems[2]);
			if (scout.Orbit != systems[2])
			{
				FleetTests.EndTurn(gameService);
			}
		}

		Assert.Equal("2@" + (ordered + turns - 1), explored.Last());
	}

	[Fact]
	public void TheRouteIsTheCheapestOverExploredSystemsAndWormholesOnceUnlocked()
	{
		GameHost.NewGame(2, 1);
		Empire empire = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		// 0-1-2 costs 3 + 3, 0-3-2 costs 4 + 5; 4 is only reached by the wormhole from 2.
		Vector3[] positions = { new Vector3(0f, 0f, 0f), new Vector3(30f, 0f, 0f), new Vector3(60f, 0f, 0f), new Vector3(30f, 0f, 40f), new Vector3(300f, 0f, 0f) };
		StarSystem[] systems = positions.Select((position, index) => new StarSystem(index) { Position = position }).ToArray();
		Galaxy galaxy = new Galaxy { StarSystems = systems };
		galaxy.Warps = new[] { new[] { 0, 1 }, new[] { 1, 2 }, new[] { 0, 3 }, new[] { 3, 2 } }.Select(link => new WarpLink(new[] { systems[link[0]], systems[link[1]] })).ToArray();
		galaxy.Wormholes = new[] { new WormholeLink(new[] { systems[2], systems[4] }) };
		foreach (StarSystem system in systems)
		{
			system.ExplorationBits.SetOn((BitField.Flag)empire.Bit);
		}

		GalaxyGraph graph = new GalaxyGraph(galaxy);
		graph.RefreshGalaxyGraph();
		PathFindingManager.FleetParameters fleet = new PathFindingManager.FleetParameters((Fleet)null) { Empire = empire, WarpSpeed = 4, MvtCapacity = 1f, FreeUnlock = false, WormHolesUnlock = false, WormHoles2Unlock = false };
		List<int> all = Enumerable.Range(0, systems.Length).ToList();
		Assert.Equal(new[] { 0, 1, 2 }, Dijkstra.FindPath(graph, fleet, all, systems[0], systems[2]));
		Assert.Equal(new[] { 0, 1, 2 }, AStar.FindPath(graph, fleet, all, systems[0], systems[2]));
		Assert.Equal(new[] { 0 }, Dijkstra.FindPath(graph, fleet, all, systems[0], systems[4]));
		fleet.WormHolesUnlock = true;
		Assert.Equal(new[] { 0, 1, 2, 4 }, Dijkstra.FindPath(graph, fleet, all, systems[0], systems[4]));
		// A link is taken only when one of its ends is explored.
		systems[2].ExplorationBits.SetOff((BitField.Flag)empire.Bit);
		systems[4].ExplorationBits.SetOff((BitField.Flag)empire.Bit);
		Assert.Equal(new[] { 0 }, Dijkstra.FindPath(graph, fleet, all, systems[0], systems[4]));
	}

	[Fact]
	public void AModuleFitsOnlyWithinTheHullsWeightAndSpecialSlots()
	{
		GameHost.Start();
		ModuleDatatable modules = _Datatables.GetDatatable<ModuleDatatable>();
		ShipDesign design = new ShipDesign();
		Assert.True(design.SwapHull("HullSmall"));
		Ship ship = design.CreateShip();
		Assert.True(design.AddModule(ship, modules.GetValue("ModuleWeaponLaser")));
		Assert.True(design.AddModule(ship, modules.GetValue("ModuleDefenseShield")));
		// The small hull has no special slot.
		Assert.False(design.AddModule(ship, modules.GetValue("ModuleSpecialTroops")));
		Assert.True(design.AddModule(ship, modules.GetValue("ModuleSupportEngine")));
		// 20 of 20: a second laser is over the hull's weight.
		Assert.False(design.AddModule(ship, modules.GetValue("ModuleWeaponLaser")));
		Assert.Equal(20f, ship.GetPropertyValue(SimulationObjectProperties.Weight));
		Assert.Equal("ModuleDefenseShield,1,ModuleSupportEngine,1,ModuleWeaponLaser,1", design.ModulesToString());
		// The engine adds to the hull's speed; the cost is the hull's and the modules'.
		Assert.Equal(5f, ship.GetPropertyValue(SimulationObjectProperties.Speed));
		Assert.Equal(60f, design.GetCost());
	}

	/// <summary>
	/// The warning panel, opened on the mail of a fleet that can't reach its rally point, shows the
	/// localized description with the fleet's name.
	/// </summary>
	[Fact]
	public void TheRallyPointWarningShowsTheLocalizedDescriptionWithTheFleetsName()
	{
		GameHost.Start();
		GameObject panelObject = new GameObject("WarningEventPanel");
		panelObject.AddComponent<AGEcontrol>();
		WarningEventPanel panel = panelObject.AddComponent<WarningEventPanel>();
		panel.AlphaModifier = panel.gameObject.AddComponent<AGEmodifierAlpha>();
		panel.PanelTitle = new GameObject("PanelTitle").AddComponent<AGEcontrol>();
		panel.PanelTitle.transform.parent = panel.transform;
		panel.WarningEventDescription = new GameObject("WarningEventDescription").AddComponent<AGEcontrol>();
		panel.WarningEventDescription.transform.parent = panel.transform;
		EventIcon icon = new GameObject("EventIcon").AddComponent<EventIcon>();
		icon.AGEcontrol = icon.gameObject.AddComponent<AGEcontrol>();
		icon.Message = new Mail(0, 0, "Event.RallyPointNoPath", "Scouts");
		try
		{
			panel.Load();
			panel.Show(icon, panel.gameObject);
			Assert.Equal(AGEcontrol.Localiser.LocalizeString("%EventRallyPointNoPathDescription").Replace("$Fleet", "Scouts"), panel.WarningEventDescription.Text);
		}
		finally
		{
			Object.Destroy(panel.gameObject);
			Object.Destroy(icon.gameObject);
		}
	}
}
