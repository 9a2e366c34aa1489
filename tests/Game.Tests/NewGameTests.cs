using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[Collection("Game")]
public class NewGameTests
{
	private readonly ITestOutputHelper output;

	public NewGameTests(ITestOutputHelper output)
	{
		this.output = output;
	}

	[Fact]
	public void ANewGameStartsAtTurnZeroWithEachEmpireOnItsHomeSystem()
	{
		// The galaxy built here is the one printed below as "seed 1".
		Session session = GameHost.SetUpNewGame(4, 4, 1);
		// Frames pass while nobody is ready, so the next assertion shows the lobby holds rather
		// than starting the game.
		PlayerLoop.Run(null, 60);
		// Nobody is ready: the lobby waits.
		Assert.Equal(ApplicationState_Lobby.Name, global::Application.Instance.FSM.CurrentState.Name);
		session.SetReadyMode(true);
		IGameService gameService = _Services.GetService<IGameService>();
		// Game stays null until the lobby creates it, so it is checked before its state.
		GameHost.RunUntil(() => null != gameService.Game && gameService.Game.FSM.CurrentState is GameState_Main, 5000);
		Galaxy galaxy = gameService.Game.Galaxy;
		this.output.WriteLine("seed 1: " + galaxy.StarSystems.Length + " systems, " + galaxy.Warps.Length + " warps, homes " + string.Join(",", galaxy.HomeSystems));
		Assert.Equal(0, gameService.GameInfo.Turn);
		Assert.Equal(4, galaxy.HomeSystems.Distinct().Count());
		Assert.NotEmpty(galaxy.Warps);
		// The pirates' seat, slot 1, has no home; every other empire owns its home system, its fleet in orbit.
		Assert.Equal(Empire.PlayerType.Pirates, galaxy.Empires[1].EmpirePlayerType);
		Assert.Null(galaxy.Empires[1].HomeSystem);
		Empire[] empires = galaxy.Empires.Where(empire => empire.Index != 1).ToArray();
		// The sequences are compared in order: the empires other than slot 1 must list their homes
		// in the order of HomeSystems.
		Assert.Equal(galaxy.HomeSystems.Select(index => galaxy.StarSystems[index]), empires.Select(empire => empire.HomeSystem));
		foreach (Empire empire in empires)
		{
			Assert.Same(empire, empire.HomeSystem.Empire);
			Assert.Contains(empire.DepartmentOfDefense.Fleets, fleet => fleet.Orbit == empire.HomeSystem && 0 < fleet.Ships.Length);
		}

		// Kept before the next game, which replaces the galaxy.
		int[] homes = galaxy.HomeSystems;
		GameHost.NewGame(4, 2);
		galaxy = gameService.Game.Galaxy;
		this.output.WriteLine("seed 2: " + galaxy.StarSystems.Length + " systems, " + galaxy.Warps.Length + " warps, homes " + string.Join(",", galaxy.HomeSystems));
		// xUnit compares the arrays element by element, so another seed must place at least one
		// home elsewhere.
		Assert.NotEqual(homes, galaxy.HomeSystems);
	}

	[Fact]
	public void AGalaxyOfMoreEmpiresThanSeatsIsRefused()
	{
		// With more empires than seats, no game is created and the program ends at the main menu.
		GameHost.SetUpNewGame(4, 6, 1).SetReadyMode(true);
		GameHost.RunUntil(() => global::Application.Instance.FSM.CurrentState.Name == ApplicationState_OutGame.Name, 5000);
		Assert.Null(_Services.GetService<IGameService>().Game);
		// Back to a galaxy of as many empires as seats, a game starts again.
		GameHost.NewGame();
	}
}
