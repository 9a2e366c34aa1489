using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The AI plays the empires no human holds and the pirates. The player only ends turns, looking at the
/// galaxy for a few seconds each turn as a player does, while the AI players think and tick.
/// </summary>
[Collection("Game")]
public class AiTests
{
	/// <summary>
	/// The player looks at the galaxy for five seconds: the AI players think their turn and, once done,
	/// tick (they move their fleets on ticks).
	/// </summary>
	private static void Think()
	{
		float until = Time.time + 5f;
		GameHost.RunUntil(() => Time.time >= until, 1000);
	}

	private static void EndTurn(IGameService gameService)
	{
		int turn = gameService.GameInfo.Turn;
		gameService.EndTurn();
		GameHost.RunUntil(() => gameService.GameInfo.Turn == turn + 1 && gameService.Game.FSM.CurrentState is GameState_Main, 100000);
	}

	[Fact]
	public void AIEmpiresResearchBuildColoniseExploreAndMakePeaceWhileThePlayerEndsTurns()
	{
		GameHost.NewGame(4, 1);
		IGameService gameService = _Services.GetService<IGameService>();
		Empire[] ais = gameService.Game.Galaxy.Empires.Where(empire => empire.EmpirePlayerType == Empire.PlayerType.AI).ToArray();
		Assert.Equal(3, ais.Length);
		Assert.All(ais, ai => Assert.IsType<AI_Master>(ai.AI));
		Assert.IsType<AI_Pirate>(gameService.Game.Galaxy.Empires[1].AI);
		Dictionary<Empire, HashSet<StarSystem>> visited = ais.ToDictionary(ai => ai, ai => new HashSet<StarSystem>());
		List<string> orders = new List<string>();
		for (int turn = 0; turn < 14; turn++)
		{
			AiTests.Think();
			foreach (Empire ai in ais)
			{
				visited[ai].UnionWith(ai.DepartmentOfDefense.Fleets.Where(fleet => fleet != null && fleet.Orbit != null).Select(fleet => fleet.Orbit));
				orders.AddRange(ai.Player.PlayerController.History);
			}

			AiTests.EndTurn(gameService);
		}

		foreach (Empire ai in ais)
		{
			// Each AI researched past its starting technology, settled more planets or systems than its
			// home planet and sent its fleets to other systems.
			Assert.True(ai.DepartmentOfScience.UnlockedTechnologies.Count > 1);
			Assert.True(ai.DepartmentOfTheInterior.StarSystems.Count > 1 || ai.HomeSystem.Planets.Count(planet => planet.IsColonized) > 1);
			Assert.True(visited[ai].Count(system => system != ai.HomeSystem) >= 2);
		}

		// Its orders went through the players' controllers like the player's: research, constructions,
		// fleets and a treaty.
		foreach (string order in new[] { "Research.Queue", "Construction.Queue", "Fleet.Schedule", "ChangeStarSystemAssignation", "Contract.Sign" })
		{
			Assert.Contains(orders, text => text.Contains(order));
		}

		Assert.Contains(ais, ai => ais.Any(other => ai != other && ai.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(other) != null && ai.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(other).Name == DiplomaticStatusDatatableElement.Peace));
	}

	[Fact]
	public void AStarSystemAssignationWeighsItsAIAndNoneLeavesTheSystemToThePlayer()
	{
		GameHost.NewGame(4, 1);
		IGameService gameService = _Services.GetService<IGameService>();
		Empire empire = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		Empire ai = gameService.Game.Galaxy.Empires[2];
		AiTests.Think();

		// The player's systems keep the assignation None: their AI builds and moves nobody.
		AI_System systemAI = (AI_System)empire.HomeSystem.SystemAI;
		Assert.Equal("AIStarSystemAssignationNone", (string)systemAI.Assignation.Name);
		Assert.False(systemAI.ProductionLayer.Enable || systemAI.PopulationLayer.Enable);

		// The AI gave its home system an assignation, whose weights its system AI works with (times the
		// personality's modifiers, 1 when it has none).
		systemAI = (AI_System)ai.HomeSystem.SystemAI;
		Assert.Equal(ai.HomeSystem.CurrentStarSystemAssignation, systemAI.Assignation.Name);
		Assert.True(systemAI.ProductionLayer.Enable && systemAI.PopulationLayer.Enable);
		foreach (AIParametersDatatableElement.AIParameter parameter in systemAI.Assignation.Parameters)
		{
			Assert.Equal(parameter.Value, (float)systemAI.AIContext[parameter.Name]);
		}

		// A value comes from the empire's personality, else from the game's registry.
		Assert.Equal("AIStarSystemAssignationBalanced", ai.PersonalityController.GetRegistryValue("/Game/AI/System/SystemSettings/Default"));
		Assert.Equal(0.1f, ai.PersonalityController.GetRegistryValue<float>("/Game/Galaxy/PathFinding/FreeDistanceCoef", 0f));
	}

	[Fact]
	public void AtAFastSpeedTheDrawnPirateRaidComesOnItsTurnAndItsFleetFollowsThePiratesDifficulty()
	{
		// A fast game ends at turn 30: the events drawn at its start begin from turn 3 to turn 36.
		GameHost.NewGame(4, 7, "GameSpeedFast");
		IGameService gameService = _Services.GetService<IGameService>();
		Empire empire = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		Empire pirates = gameService.Game.Galaxy.Empires[1];
		AchievementDatatableElement_RandomEvent raid = Assert.IsAssignableFrom<AchievementDatatableElement_RandomEvent>(AchievementManager.Instance.GetPendingAchievementByName("RandomEventPirateRaid", empire));
		Assert.InRange(raid.BeginAtTurn, 3, 36);
		Assert.Null(AchievementManager.Instance.GetPendingAchievementByName("RandomEventPirateRaid", pirates));

		// On its turn the raid comes: a pirate fleet next to the player's home system.
		while (gameService.GameInfo.Turn < raid.BeginAtTurn)
		{
			Assert.Empty(pirates.DepartmentOfDefense.Fleets);
			AiTests.EndTurn(gameService);
		}

		Fleet fleet = pirates.DepartmentOfDefense.Fleets.Single();
		StarSystem spawn = fleet.Orbit;
		Assert.Equal(new[] { "ShipDesignAttacker", "ShipDesignAttacker" }, fleet.Ships.Select(ship => (string)ship.ShipDesign.Name));
		Assert.NotEqual(empire, spawn.Empire);
		AiTests.Think();

		// The pirates' script takes the first step of their difficulty: enter no empire's system, invade
		// none, wait 3 turns in orbit. It sends the fleet to a neighbouring system that no empire holds,
		// and the fleet goes there.
		PirateAgent agent = Assert.IsType<PirateAgent>(fleet.FleetAgent);
		Assert.False(agent.CanMoveOnEmpire || agent.CanInvade);
		Assert.Equal(3, agent.CoolDownMove);
		Assert.NotEqual(spawn, agent.Context);
		Assert.Null(agent.Context.Empire);
		for (int turn = 0; turn < 4 && fleet.Orbit != agent.Context; turn++)
		{
			AiTests.EndTurn(gameService);
			AiTests.Think();
		}

		Assert.Equal(agent.Context, fleet.Orbit);
	}

	[Fact]
	public void AParallelNodeWaitingForASuccessFailsWhenEveryChildFails()
	{
		int ticks = 0;
		TreeNode_Action.ActionDelegate failsOnSecondTick = context => (++ticks < 2) ? TreeNode.TreeResult.Running : TreeNode.TreeResult.Fail;
		TreeNode_Parallel parallel = new TreeNode_Parallel(TreeNode_Parallel.ParallelInteruptMode.FirstSuccess, new TreeNode_Action(context => TreeNode.TreeResult.Fail), new TreeNode_Action(failsOnSecondTick));
		Assert.Equal(TreeNode.TreeResult.Running, parallel.Tick());
		Assert.Equal(TreeNode.TreeResult.Fail, parallel.Tick());
	}

	[Fact]
	public void AStarSystemSettingsOfTheNextGameReadsThatGamesTuning()
	{
		GameHost.NewGame(4, 1);
		Empire empire = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		AIStarSystemSettings settings = new AIStarSystemSettings(empire.HomeSystem, empire);
		settings.Refresh();
		int neighbours = settings.Neighbours.Count;

		// The same galaxy again, whose registry looks for neighbours up to 100 turns away: it finds more.
		GameHost.NewGame(4, 1);
		IGameService gameService = _Services.GetService<IGameService>();
		gameService.GameInfo.Registry.SetValue("/Game/AI/AIStarSystemSettings/TurnToReachNeighbours", "100");
		empire = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		settings = new AIStarSystemSettings(empire.HomeSystem, empire);
		settings.Refresh();
		Assert.True(settings.Neighbours.Count > neighbours);
	}
}
