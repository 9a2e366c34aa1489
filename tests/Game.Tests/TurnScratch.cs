using System;
using System.Linq;
using Xunit;

[Collection("Game")]
public class TurnScratch
{
	[Fact]
	public void Scratch()
	{
		var log = new System.IO.StreamWriter("/tmp/turns/scratch.txt") { AutoFlush = true };
		Console.SetOut(log);
		GameHost.NewGame(4, 3);
		IGameManagementService games = _Services.GetService<IGameManagementService>();
		Empire empire = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		Assert.True(empire.DepartmentOfScience.OrderQueueResearch(empire.DepartmentOfScience.GetTechnologyByName("TechnologyColonization")));
		for (int count = 0; count < 4; count++)
		{
			Assert.True(empire.DepartmentOfIndustry.OrderQueueConstruction(empire.DepartmentOfDefense.GetShipDesignByName("ShipDesignScout"), empire.HomeSystem));
		}
		Galaxy galaxy = games.Game.Galaxy;
		StarSystem neighbour = galaxy.Warps.Where(warp => warp.StarSystems.Contains(empire.HomeSystem)).Select(warp => warp.StarSystems.First(system => system != empire.HomeSystem)).First();
		Assert.True(empire.DepartmentOfTransportation.MoveFleetInstruction(empire.DepartmentOfDefense.Fleets.First(), neighbour));
		while (games.GameInfo.Turn < 5)
		{
			int next = games.GameInfo.Turn + 1;
			Console.WriteLine("######## END TURN " + games.GameInfo.Turn);
			((GameManager)games).EndTurn();
			UnityEngine.PlayerLoop.Run(() => games.GameInfo.Turn == next && games.Game.FSM.CurrentState is GameState_Main, 5000);
			Console.WriteLine("######## state " + games.Game.FSM.CurrentState.Name + " players " + string.Join(",", _Services.GetService<ISessionService>().Players.Select(p => p.Name + ":" + p.PlayerController.Ready + ":" + p.Replicated.GameState + ":" + p.IsLocal)));
			Assert.True(games.GameInfo.Turn == next);
		}
	}
}
