using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Steamworks;
using Xunit;

[Collection("Game")]
public class VictoryTests
{
	[Fact]
	public void AtTheTurnLimitTheBestScoreWinsTheOthersLoseAndTheGameEnds()
	{
		GameHost.NewGame();
		IGameService gameService = _Services.GetService<IGameService>();
		Game game = gameService.Game;
		Empire local = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		// Only the change is checked, so wins stored before this test do not matter.
		SteamAchievementManager.SteamStat gamesWon = ((SteamAchievementManager)_Services.GetService<ISteamAchievementService>()).RetrieveStat(SteamAchievementManager.StatName.GAME_WON);
		int gamesWonBefore = gamesWon.IntValue;

		// A faster game: the time factor brings the score victory's limit of 300 turns down to turn 3.
		gameService.GameInfo.Registry.SetValue(Condition.RE_TimeVictorySpeedFactor, "-0.99");
		// Two turns bring the game to turn 2, one short of the limit of 3, so no outcome yet.
		VictoryTests.EndTurns(2);
		Assert.Null(VictoryController.GetVictoryDescriptor(local));
		gameService.EndTurn();
		GameHost.RunUntil(() => game.FSM.CurrentState is GameState_Victory, 5000);

		// Every empire reached the limit; the best score wins, the others are defeated.
		Empire[] empires = game.Galaxy.Empires.Where(empire => empire.EmpirePlayerType != Empire.PlayerType.Pirates).ToArray();
		// Exactly one empire must hold the victory; two sharing it fails the test.
		Empire winner = Assert.Single(empires, empire => VictoryController.GetVictoryDescriptor(empire).Type == VictoryController.Victory);
		Assert.Equal("ScoreVictory", (string)VictoryController.GetVictoryDescriptor(winner).Name);
		Assert.Equal(empires.Max(empire => empire.Scoring.GetScore(Scoring.ScoreNames.TotalScore)), winner.Scoring.GetScore(Scoring.ScoreNames.TotalScore));
		Assert.All(empires.Where(empire => empire != winner), empire => Assert.Equal(VictoryController.Defeat, VictoryController.GetVictoryDescriptor(empire).Type));
		// The won statistic rises by one only when the local empire is the winner.
		Assert.Equal(gamesWonBefore + (winner == local ? 1 : 0), gamesWon.IntValue);
		StatisticsManager.GameSnapshot snapshot = _Services.GetService<IStatisticsService>().GameSnapshots.Last();
		Assert.Equal("ScoreVictory", (string)snapshot.Empires[winner.Index].VictoryDescriptor.Name);

		// The player stops playing on the end of game panel: the game is released and the end game view comes.
		ContinuePanel.Instance.OnVictoryStopPlayingCB(null);
		GameHost.RunUntil(() => global::Application.Instance.FSM.CurrentState.Name == ApplicationState_EndGame.Name);
		Assert.Null(gameService.Game);
	}

	[Fact]
	public void ResearchingTheLastTechnologyOfATreeUnlocksItsAchievementOnce()
	{
		GameHost.NewGame();
		ISteamAchievementService achievements = _Services.GetService<ISteamAchievementService>();
		// Stats are reset first so the achievement cannot already be unlocked before the research.
		achievements.ResetAllStats();
		List<string> stored = new List<string>();
		Callbacks callbacks = new Callbacks();
		callbacks.Bind(new SteamAPI_OnAchievementStoredDelegate((ref UserAchievementStored message) => stored.Add(message.m_rgchAchievementName)));
		try
		{
			// Colonization is the only expansion technology; no science technology gets researched.
			DepartmentOfScience science = _Services.GetService<ISessionService>().LocalPlayer.Empire.DepartmentOfScience;
			Technology colonization = science.GetTechnologyByName("TechnologyColonization");
			Assert.True(science.OrderQueueResearch(colonization));
			// At most nine turns are allowed, so a research that never ends fails instead of
			// looping.
			for (int turn = 1; science.GetTechnologyState(colonization) != Technology.State.Researched; turn++)
			{
				Assert.True(turn < 10);
				VictoryTests.EndTurns(1);
			}

			// An event that meets it again (here the same call) neither unlocks nor stores it twice.
			Assert.True(achievements.ActivateAchievement("COMPLETE_EXPANSION_TREE"));
			// One more turn passes before the stored names are checked, so a second store would be
			// caught.
			VictoryTests.EndTurns(1);
			Assert.Equal(new[] { "COMPLETE_EXPANSION_TREE" }, stored);
			bool achieved;
			SteamAPI.SteamUserStats.GetAchievement("COMPLETE_EXPANSION_TREE", out achieved);
			Assert.True(achieved);
			SteamAPI.SteamUserStats.GetAchievement("COMPLETE_SCIENCE_TREE", out achieved);
			Assert.False(achieved);
		}
		finally
		{
			// Unbound even when an assertion fails, so the callback does not outlive the test.
			callbacks.UnbindAll();
		}
	}

	[Fact]
	public void TakingEveryHomeSystemEliminatesTheOthersAndWinsBySupremacy()
	{
		GameHost.NewGame();
		Game game = _Services.GetService<IGameService>().Game;
		Empire local = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		// Pirates are left out; only the AI empires must be eliminated.
		Empire[] others = game.Galaxy.Empires.Where(empire => empire != local && empire.EmpirePlayerType == Empire.PlayerType.AI).ToArray();
		SteamAchievementManager.SteamStat wonOnNormal = ((SteamAchievementManager)_Services.GetService<ISteamAchievementService>()).RetrieveStat(SteamAchievementManager.StatName.GAME_WON_DIFF_NORMAL);
		int wonOnNormalBefore = wonOnNormal.IntValue;
		foreach (Empire other in others)
		{
			// Copied first, since TakeStarSystem removes the system from this collection.
			foreach (StarSystem system in other.DepartmentOfTheInterior.StarSystems.ToArray())
			{
				VictoryTests.TakeStarSystem(local, system);
			}
		}

		_Services.GetService<IGameService>().EndTurn();
		GameHost.RunUntil(() => game.FSM.CurrentState is GameState_Victory, 5000);
		Assert.Equal("SupremacyVictory", (string)VictoryController.GetVictoryDescriptor(local).Name);
		Assert.All(others, empire => Assert.True(empire.IsEliminated));
		// The game's default difficulty, "Normal", counts its statistic, and the win is stored on Steam.
		Assert.Equal(wonOnNormalBefore + 1, wonOnNormal.IntValue);
		int stored;
		SteamAPI.SteamUserStats.GetStat(wonOnNormal.Name, out stored);
		Assert.Equal(wonOnNormal.IntValue, stored);
	}

	[Fact]
	public void WhenAnotherEmpireWinsByExpansionThePlayerStillInTheGameSeesTheDefeatPanel()
	{
		GameHost.NewGame();
		Game game = _Services.GetService<IGameService>().Game;
		Empire local = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		Empire winner = game.Galaxy.Empires.First(empire => empire != local && empire.EmpirePlayerType == Empire.PlayerType.AI);
		// Free systems are taken too, which settles them; the copy keeps the loop off a changing
		// collection.
		foreach (StarSystem system in game.Galaxy.StarSystems.Where(system => system.Empire != local && system.Empire != winner).ToArray())
		{
			VictoryTests.TakeStarSystem(winner, system);
		}

		_Services.GetService<IGameService>().EndTurn();
		GameHost.RunUntil(() => game.FSM.CurrentState is GameState_Victory, 5000);
		Assert.Equal("ExpansionVictory", (string)VictoryController.GetVictoryDescriptor(winner).Name);
		Assert.Equal(VictoryController.Defeat, VictoryController.GetVictoryDescriptor(local).Type);
		// The local empire keeps its own systems, so it is still in the game when the defeat panel
		// shows.
		Assert.False(local.IsEliminated);
		Assert.True(ContinuePanel.Instance.AGEcontrol.Visible);
		Assert.Equal(AGEcontrol.Localiser.LocalizeString("%EndGameDefeatTitle"), ContinuePanel.Instance.ContinueTitle.Text);
	}

	[Fact]
	public void AnEliminatedEmpireWithTheBestScoreDefeatsNoOneWhileNobodyHasWon()
	{
		GameHost.NewGame();
		IGameService gameService = _Services.GetService<IGameService>();
		Game game = gameService.Game;
		Empire local = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		Empire fallen = game.Galaxy.Empires.First(empire => empire != local && empire.EmpirePlayerType == Empire.PlayerType.AI);

		// Only this empire researches a technology: its score stays the best once its systems are taken.
		DepartmentOfScience science = fallen.DepartmentOfScience;
		Technology colonization = science.GetTechnologyByName("TechnologyColonization");
		Assert.True(science.OrderQueueResearch(colonization));
		for (int turn = 1; science.GetTechnologyState(colonization) != Technology.State.Researched; turn++)
		{
			Assert.True(turn < 10);
			VictoryTests.EndTurns(1);
		}

		foreach (StarSystem system in fallen.DepartmentOfTheInterior.StarSystems.ToArray())
		{
			VictoryTests.TakeStarSystem(local, system);
		}

		int next = gameService.GameInfo.Turn + 1;
		gameService.EndTurn();
		// Either state ends the wait, so an unwanted victory fails on the assertions below rather
		// than on the timeout.
		GameHost.RunUntil(() => gameService.GameInfo.Turn == next && (game.FSM.CurrentState is GameState_Main || game.FSM.CurrentState is GameState_Victory), 5000);
		Assert.True(fallen.IsEliminated);
		Assert.Equal(game.Galaxy.Empires.Max(empire => empire.Scoring.GetScore(Scoring.ScoreNames.TotalScore)), fallen.Scoring.GetScore(Scoring.ScoreNames.TotalScore));
		// No empire, the fallen one included, gets an outcome while the turn limit is still far
		// off.
		Assert.All(game.Galaxy.Empires.Where(empire => empire != fallen), empire => Assert.Null(VictoryController.GetVictoryDescriptor(empire)));
		Assert.IsType<GameState_Main>(game.FSM.CurrentState);
	}

	[Fact]
	public void AfterAVictoryTheSinglePlayerMayPlayOn()
	{
		GameHost.NewGame();
		IGameService gameService = _Services.GetService<IGameService>();
		Game game = gameService.Game;
		Empire local = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		gameService.GameInfo.Registry.SetValue(Condition.RE_TimeVictorySpeedFactor, "-0.99");
		VictoryTests.EndTurns(2);
		gameService.EndTurn();
		GameHost.RunUntil(() => game.FSM.CurrentState is GameState_Victory, 5000);

		// The panel's continue button: the outcomes are withdrawn and the score victory cannot be won again.
		ContinuePanel.Instance.OnVictoryContinuePlayingCB(null);
		GameHost.RunUntil(() => game.FSM.CurrentState is GameState_Main);
		Assert.False(game.VictoryController.IsVictoryActivated("ScoreVictory"));
		Assert.Equal(SimulationObjectProperties.GameOverContinuePlaying, local.SimulationObject.GetDescriptorNameFromType("GameOver"));
		// One more turn checks that the withdrawn outcomes do not come back.
		VictoryTests.EndTurns(1);
		Assert.All(game.Galaxy.Empires, empire => Assert.Null(VictoryController.GetVictoryDescriptor(empire)));
	}

	/// <summary>
	/// What an invasion does when the system's control is gone; a free system is settled.
	/// </summary>
	private static void TakeStarSystem(Empire empire, StarSystem system)
	{
		// The old owner lets go and is told first, so the system never belongs to two empires at
		// once; a free system skips this.
		Empire owner = system.Empire;
		if (owner != null)
		{
			owner.DepartmentOfTheInterior.UnbindStarSystem(system);
			owner.DepartmentOfTheInterior.OnStarSystemsCollectionChanged(system, CollectionChangeAction.Remove);
		}

		empire.DepartmentOfTheInterior.BindStarSystem(system, system.MainPlanet, false);
		empire.DepartmentOfTheInterior.OnStarSystemsCollectionChanged(system, CollectionChangeAction.Add);
	}

	/// <summary>
	/// Each turn waits for the next turn number and the main state, at most 5000 per turn.
	/// </summary>
	private static void EndTurns(int count)
	{
		IGameService gameService = _Services.GetService<IGameService>();
		for (int index = 0; index < count; index++)
		{
			int turn = gameService.GameInfo.Turn + 1;
			gameService.EndTurn();
			GameHost.RunUntil(() => gameService.GameInfo.Turn == turn && gameService.Game.FSM.CurrentState is GameState_Main, 5000);
		}
	}
}
