/*
 * Plays a game the way a player would, saves it, quits to the main menu, loads the save through
 * the lobby, and compares the reloaded game with a snapshot taken when it was saved. Loading goes
 * through the application state machine: the lobby state is posted with a save descriptor, the
 * session must open before it is readied, and the game is usable once its own state machine
 * reaches GameState_Main. A second test cuts a save's binary content short and expects the program
 * to end in ApplicationState_OutGame with a logged error. A third writes GameInfo under one
 * culture and reads it under another.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Xunit;
using Xunit.Abstractions;

/// <summary>
/// Tests in the same xUnit collection never run in parallel, so these tests do not overlap with
/// others that drive the same global services and game host.
/// </summary>
[Collection("Game")]
public class SaveLoadTests
{
	/// <summary>
	/// Receives the snapshot lines, so the saved state can be read in the test log when the
	/// comparison fails.
	/// </summary>
	private readonly ITestOutputHelper output;

	public SaveLoadTests(ITestOutputHelper output)
	{
		this.output = output;
	}

	[Fact]
	public void AGameSavedAtTurnFiveComesBackFromTheMainMenuAndPlaysOn()
	{
		GameHost.NewGame(4, 3);
		IGameManagementService games = _Services.GetService<IGameManagementService>();
		Empire empire = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		// The research screen, the development panel and the galaxy view's orders.
		Assert.True(empire.DepartmentOfScience.OrderQueueResearch(empire.DepartmentOfScience.GetTechnologyByName("TechnologyColonization")));
		Assert.True(empire.DepartmentOfScience.OrderQueueResearch(empire.DepartmentOfScience.GetTechnologyByName("TechnologyIndustry")));
		for (int count = 0; count < 4; count++)
		{
			Assert.True(empire.DepartmentOfIndustry.OrderQueueConstruction(empire.DepartmentOfDefense.GetShipDesignByName("ShipDesignScout"), empire.HomeSystem));
		}

		Galaxy galaxy = games.Game.Galaxy;
		// Takes the far end of the first warp that touches the home system; First throws if the
		// home system has no warp.
		StarSystem neighbour = galaxy.Warps.Where(warp => warp.StarSystems.Contains(empire.HomeSystem)).Select(warp => warp.StarSystems.First(system => system != empire.HomeSystem)).First();
		Assert.True(empire.DepartmentOfTransportation.MoveFleetInstruction(empire.DepartmentOfDefense.Fleets.First(), neighbour));
		while (games.GameInfo.Turn < 5)
		{
			int next = games.GameInfo.Turn + 1;
			((GameManager)games).EndTurn();
			// Waits both for the turn number and for GameState_Main, so the next EndTurn is not
			// issued while the previous turn is still being processed.
			GameHost.RunUntil(() => games.GameInfo.Turn == next && games.Game.FSM.CurrentState is GameState_Main, 5000);
		}

		// The save panel's save, named as it names it.
		string title = "Terran Union - Turn 5";
		// The save runs to its end before the snapshot is taken, so the snapshot describes the
		// state that was written.
		Coroutine.StartCoroutine(games.SaveGameAsync(games.SaveGameDirectory + "/" + title, GameSaveOptions.None)).Finish();
		string[] saved = SaveLoadTests.Snapshot(games.Game);
		this.output.WriteLine(string.Join("\n", saved));

		// Back to the main menu, where the load panel lists the saves and loads the one picked.
		GameHost.QuitToMainMenu();
		// Single fails unless exactly one save in the directory has this title.
		GameSaveDescriptor descriptor = games.ListGameSaveDescritors(games.SaveGameDirectory).Single(save => save.Title == title);
		global::Application.Instance.FSM.PostStateChange(ApplicationState_Lobby.Name, descriptor);
		Session session = null;
		// SetReadyMode is only called once a session exists and has opened.
		GameHost.RunUntil(() => null != (session = _Services.GetService<ISessionManagementService>().Session) && session.Opened);
		session.SetReadyMode(true);
		GameHost.RunUntil(() => null != games.Game && games.Game.FSM.CurrentState is GameState_Main, 5000);

		Assert.Equal(5, games.GameInfo.Turn);
		// Assert.Equal compares the arrays element by element, so a difference in any single
		// empire's line fails the test.
		Assert.Equal(saved, SaveLoadTests.Snapshot(games.Game));
		((GameManager)games).EndTurn();
		// Ending one more turn shows that the loaded game still plays and does not just load.
		GameHost.RunUntil(() => games.GameInfo.Turn == 6 && games.Game.FSM.CurrentState is GameState_Main, 5000);
	}

	[Fact]
	public void ADamagedSaveIsRefusedAndTheProgramGoesBackToTheMainMenu()
	{
		GameHost.NewGame(4, 5);
		IGameManagementService games = _Services.GetService<IGameManagementService>();
		string fileName = games.SaveGameDirectory + "/Damaged";
		Coroutine.StartCoroutine(games.SaveGameAsync(fileName, GameSaveOptions.None)).Finish();
		GameHost.QuitToMainMenu();

		// The file stays a save that the list shows, but the game it holds is cut short.
		XmlDocument file = new XmlDocument();
		file.Load(fileName + GameManager.GameSaveFileExtension);
		XmlNode binary = file.SelectSingleNode("//Binary");
		// Keeps a prefix that is a multiple of four characters and roughly half the text: 1003
		// characters become 1003 / 8 * 4 = 500.
		binary.InnerText = binary.InnerText.Substring(0, binary.InnerText.Length / 8 * 4);
		file.Save(fileName + GameManager.GameSaveFileExtension);
		List<string> errors = new List<string>();
		// Collects every logged message, so the specific read error can be looked for after
		// loading fails.
		UnityEngine.Application.LogCallback onLog = (message, stackTrace, type) => errors.Add(message);
		UnityEngine.Application.logMessageReceived += onLog;

		GameSaveDescriptor descriptor = games.ListGameSaveDescritors(games.SaveGameDirectory).Single(save => save.Title == "Damaged");
		global::Application.Instance.FSM.PostStateChange(ApplicationState_Lobby.Name, descriptor);
		Session session = null;
		GameHost.RunUntil(() => null != (session = _Services.GetService<ISessionManagementService>().Session) && session.Opened);
		session.SetReadyMode(true);
		GameHost.RunUntil(() => global::Application.Instance.FSM.CurrentState.Name == ApplicationState_OutGame.Name, 5000);
		UnityEngine.Application.logMessageReceived -= onLog;
		// A refused save leaves no game set up.
		Assert.Null(games.Game);
		Assert.Contains(errors, error => error.Contains("[GameManager] CreateGame: cannot read the game save."));
	}

	[Fact]
	public void TheGameTimeOfASaveMadeUnderOneCultureReadsBackUnderAnother()
	{
		GameHost.NewGame(4, 5);
		IGameManagementService games = _Services.GetService<IGameManagementService>();
		// CurrentCulture belongs to the thread, so it is restored in finally to keep later tests
		// on this thread from running under Thai or US settings.
		System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
		System.IO.StringWriter text = new System.IO.StringWriter();
		GameInfo read = new GameInfo();
		try
		{
			// Saved by a player whose dates follow the Thai calendar, loaded by one whose dates do not.
			System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
			using (XmlWriter writer = XmlWriter.Create(text))
			{
				games.GameInfo.WriteOuterXml(writer);
			}

			System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-US");
			using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(text.ToString())))
			{
				// ReadXml expects the reader to be positioned on the GameInfo element, not on the
				// XML declaration.
				reader.MoveToContent();
				read.ReadXml(reader);
			}
		}
		finally
		{
			System.Globalization.CultureInfo.CurrentCulture = culture;
		}

		// Checks the new game's starting date, so the round trip is tested against a known value.
		Assert.Equal(new System.DateTime(3000, 1, 1), games.GameInfo.GameTime);
		Assert.Equal(games.GameInfo.GameTime, read.GameTime);
	}

	/// <summary>
	/// Turns the galaxy's shape and each empire's economy, research, construction queues, fleets
	/// and systems into lines of text, so that two games can be compared as plain string arrays.
	/// </summary>
	private static string[] Snapshot(Game game)
	{
		// The first line describes the galaxy's layout: the home systems and the numbers of
		// systems and warps.
		List<string> lines = new List<string> { "homes " + string.Join(",", game.Galaxy.HomeSystems) + " systems " + game.Galaxy.StarSystems.Length + " warps " + game.Galaxy.Warps.Length };
		foreach (Empire empire in game.Galaxy.Empires)
		{
			ResearchQueue research = empire.DepartmentOfScience.Queue;
			// One line per empire, in Galaxy.Empires order; a fleet with no orbit is written as
			// being at -1.
			lines.Add(empire.Index + " " + empire.Player.Faction.Name + " dust " + empire.DepartmentOfTheTreasury.BankAccount
				+ " techs " + string.Join(",", empire.DepartmentOfScience.UnlockedTechnologies.Select(technology => technology.Name))
				+ " research " + string.Join(",", Enumerable.Range(0, research.Length).Select(index => research.PeekAt(index).Technology.Name))
				+ " queues " + string.Join(",", empire.DepartmentOfIndustry.Queues.Select(queue => queue.StarSystem.Index + ":" + string.Join("+", Enumerable.Range(0, queue.Length).Select(index => queue.PeekAt(index).ConstructibleElement.Name))))
				+ " fleets " + string.Join(",", empire.DepartmentOfDefense.Fleets.Select(fleet => fleet.Name + "@" + (null == fleet.Orbit ? -1 : fleet.Orbit.Index) + "x" + fleet.Ships.Length))
				+ " systems " + string.Join(",", empire.DepartmentOfTheInterior.StarSystems.Select(system => system.Index + " pop " + system.GetPropertyValue(SimulationObjectProperties.Population) + " hangar " + empire.DepartmentOfDefense.GetHangarSizeByStarSystem(system.Index))));
		}

		return lines.ToArray();
	}
}
