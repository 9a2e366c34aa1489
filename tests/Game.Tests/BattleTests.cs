using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

[Collection("Game")]
public class BattleTests
{
	static void EndTurn(IGameService gameService)
	{
		int turn = gameService.GameInfo.Turn;
		gameService.EndTurn();
		GameHost.RunUntil(() => gameService.GameInfo.Turn == turn + 1 && gameService.Game.FSM.CurrentState is GameState_Main, 3000);
	}

	[Fact]
	public void Explore()
	{
		StreamWriter log = new StreamWriter("/tmp/h13/log.txt") { AutoFlush = true };
		Console.SetOut(log);
		GameHost.NewGame(2, 1);
		IGameService gameService = _Services.GetService<IGameService>();
		Empire me = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		Empire other = gameService.Game.Galaxy.Empires.First(e => e != me && e.EmpirePlayerType == Empire.PlayerType.AI);
		DepartmentOfDefense defense = me.DepartmentOfDefense;
		ModuleDatatable modules = _Datatables.GetDatatable<ModuleDatatable>();
		ShipDesign design = defense.CreateShipDesign();
		Ship preview = design.CreateShip();
		Assert.True(design.SwapHull(preview, "HullSmall"));
		Assert.True(design.AddModule(preview, modules.GetValue("ModuleWeaponLaser")));
		Assert.True(design.AddModule(preview, modules.GetValue("ModuleDefenseShield")));
		Assert.True(defense.OrderCreateShipDesign(design));
		ShipDesign built = null;
		GameHost.RunUntil(() => (built = defense.AvailableShipDesigns.FirstOrDefault(d => d.Model == design.Model)) != null);
		Assert.True(me.DepartmentOfIndustry.OrderQueueConstruction(built, me.HomeSystem));
		Assert.True(me.DepartmentOfIndustry.OrderQueueConstruction(built, me.HomeSystem));
		for (int t = 0; t < 12 && defense.GetHangarSizeByStarSystem(me.HomeSystem.Index) < 2; t++)
		{
			EndTurn(gameService);
			log.WriteLine("=== turn " + gameService.GameInfo.Turn + " hangar " + defense.GetHangarSizeByStarSystem(me.HomeSystem.Index) + " other fleets " + string.Join(" ", other.DepartmentOfDefense.Fleets.Select(f => f.Name + "@" + (f.Orbit == null ? -1 : f.Orbit.Index) + "x" + f.Ships.Length)) + " home " + other.HomeSystem.Index);
		}
		Ship[] hangar = defense.GetHangarByStarSystem(me.HomeSystem);
		Assert.True(defense.OrderCreateFleetFromHangar(null, me.HomeSystem, hangar));
		GameHost.RunUntil(() => defense.Fleets.Any(f => f.Ships.Contains(hangar[0])), 200);
		Fleet fleet = defense.Fleets.First(f => f.Ships.Contains(hangar[0]));
		Galaxy galaxy = gameService.Game.Galaxy;
		foreach (WarpLink w in galaxy.Warps) log.WriteLine("=== warp " + w.StarSystems[0].Index + "-" + w.StarSystems[1].Index);
		me.DepartmentOfForeignAffairs.OrderChangeStatus(other, "War");
		GameHost.RunUntil(() => me.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(other) != null && me.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(other).Name == "War", 200);
		log.WriteLine("=== move " + me.DepartmentOfTransportation.MoveFleetInstruction(fleet, other.HomeSystem) + " visible " + other.HomeSystem.VisibilityBits.AnyOn(me.Bit) + " explored " + other.HomeSystem.ExplorationBits.AnyOn(me.Bit));
		for (int t = 0; t < 10 && fleet.Orbit != other.HomeSystem; t++)
		{
			GameHost.RunUntil(() => fleet.Scheduler.Current == null && fleet.Scheduler.Instructions.Count == 0 && !fleet.Scheduler.WaitingForOrder);
			log.WriteLine("=== move turn " + gameService.GameInfo.Turn + " orbit " + (fleet.Orbit == null ? -1 : fleet.Orbit.Index));
			if (fleet.Orbit != other.HomeSystem) EndTurn(gameService);
		}
		me.DepartmentOfForeignAffairs.OrderChangeStatus(other, "War");
		GameHost.RunUntil(() => me.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(other) != null && me.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(other).Name == "War", 200);
		EndTurn(gameService);
		Fleet theirFleet = other.DepartmentOfDefense.Fleets.First(f => f.Orbit == other.HomeSystem);
		log.WriteLine("=== fleets " + fleet.Ships.Length + " " + theirFleet.Ships.Length + " ap " + fleet.GetPropertyValue("AttackPoint") + " health " + fleet.GetPropertyValue("Health") + " / " + theirFleet.GetPropertyValue("Health"));
		log.WriteLine(fleet.Ships[0].SimulationObject.Dump("").ToString());
		Fleet attacker = defense.ResolveBestAttackerFleet(me, new[] { fleet });
		Empire defender = other;
		List<Empire> potentials;
		Fleet[] defenders = defense.ResolveBestDefenderFleets(attacker, ref defender, out potentials);
		log.WriteLine("=== attacker " + attacker + " defenders " + (defenders == null ? -1 : defenders.Length));
		Assert.True(defense.RequestEncounter(attacker, defenders));
		GameHost.RunUntil(() => defense.GetAllEncounters().Count > 0, 200);
		Encounter encounter = defense.GetAllEncounters()[0];
		log.WriteLine("=== encounter " + encounter.ID + " status " + encounter.Status);
		me.Player.PlayerController.Mailbox.Send(new Mail(me.Index, encounter.Actors[0].Empire.Index, "Encounter.Mode", encounter.ID + ";" + Encounter.Mode.Simulated));
		GameHost.RunUntil(() => encounter.Status == "Reported", 3000);
		log.WriteLine("=== report " + encounter.BattleReport);
		log.WriteLine("=== fleets " + fleet.Ships.Length + " " + theirFleet.Ships.Length + " health " + fleet.GetPropertyValue("Health") + " / " + theirFleet.GetPropertyValue("Health"));
	}
}
