using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using UnityEngine;
using Xunit;

/// <summary>
/// Starts the program as the example does (the host's setup, a Bootstrapper, the player loop), with the
/// user's folder pointed at a temporary one, and runs frames until a condition holds.
/// </summary>
public static class GameHost
{
	private static bool started;

	/// <summary>
	/// The repository's root, which holds Public/.
	/// </summary>
	public static string Root
	{
		get { return GameHost.SourceRoot(); }
	}

	private static string SourceRoot([CallerFilePath] string path = "")
	{
		return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), "..", ".."));
	}

	/// <summary>
	/// Starts the program once; when it runs already, a game or a lobby is left for the main menu.
	/// </summary>
	public static void Start()
	{
		if (GameHost.started)
		{
			GameHost.MainMenu();
			return;
		}

		GameHost.started = true;
		string home = Path.Combine(Path.GetTempPath(), "adventures-tests-" + Environment.ProcessId);
		Directory.CreateDirectory(home);
		Environment.SetEnvironmentVariable("HOME", home);
		// The program runs from the folder that holds Public/, as the example does.
		Environment.CurrentDirectory = GameHost.Root;
		Program.Setup(GameHost.Root);
		new GameObject("Bootstrapper").AddComponent<Bootstrapper>();
		GameHost.RunUntil(() => global::Application.Instance != null && global::Application.Instance.FSM.CurrentState != null && global::Application.Instance.FSM.CurrentState.Name == ApplicationState_OutGame.Name);
	}

	/// <summary>
	/// Starts a new single-player game as the player does from the main menu, with that many empires
	/// and the galaxy made from that seed, at that game speed (else the default one), and runs it to its
	/// first turn. A game already running is quit first, back to the main menu.
	/// </summary>
	public static void NewGame(int empires = 4, uint seed = 1, string gameSpeed = null)
	{
		Session session = GameHost.SetUpNewGame(empires, empires, seed);
		IGameService gameService = _Services.GetService<IGameService>();
		if (gameSpeed != null)
		{
			// The game setup's speed droplist.
			gameService.GameInfo.GameSpeed = gameSpeed;
			session.InvalidateGameOptions();
		}

		session.SetReadyMode(true);
		// The galaxy is generated on a worker thread: the frames wait for it in real time.
		GameHost.RunUntil(() => null != gameService.Game || GameHost.Sleep(), 5000);
		GameHost.RunUntil(() => null != gameService.Game && gameService.Game.FSM.CurrentState is GameState_Main, 5000);
	}

	private static bool Sleep()
	{
		System.Threading.Thread.Sleep(1);
		return false;
	}

	/// <summary>
	/// Makes the calls of the screens' handlers, from the main menu: the new game screen opens the
	/// lobby with seats for that many empires, the galaxy setup asks for a galaxy of that many empires,
	/// the game setup sets its seed and the player takes a faction. The players are not ready yet.
	/// </summary>
	public static Session SetUpNewGame(int seats, int empires, uint seed)
	{
		GameHost.Start();
		FiniteStateMachine application = global::Application.Instance.FSM;

		// What the new game screen's load gives the AI players to choose from.
		CompetitorSlot.Factions = _Datatables.GetDatatable<IDatatable<Faction>>();
		CompetitorSlot.StandardFactions = CompetitorSlot.Factions.GetValues().Where(faction => faction.Standard && !faction.Hidden).ToList();
		application.PostStateChange(ApplicationState_Lobby.Name);
		Session session = null;
		GameHost.RunUntil(() => null != (session = _Services.GetService<ISessionManagementService>().Session) && session.Opened);

		// The galaxy setup records its settings, also in the file that the generator reads.
		GalaxyConfiguration configuration = _Services.GetService<IGameService>().GameInfo.GalaxyConfiguration;
		configuration.Clear();
		configuration.Add("EmpiresNumber", empires.ToString());
		configuration.Add("GalaxySize", "GalaxySizeSmall");
		configuration.Add("GalaxyShape", "GalaxySpiral");
		configuration.Add("StarPopulationsBalancing", "BalancedPerfect");
		XmlDocument document = new XmlDocument();
		document.AppendChild(document.CreateXmlDeclaration("1.0", "utf-8", string.Empty));
		XmlElement settings = (XmlElement)document.AppendChild(document.CreateElement(GalaxyConfiguration.XmlRootName));
		foreach (var pair in configuration)
		{
			settings.AppendChild(document.CreateElement(pair.Key)).InnerText = pair.Value;
		}

		document.Save(GalaxyGeneratorPlugin.Path.GetFullModifiedPath(GalaxyGeneratorPlugin.GalaxyConfigurationPath));
		session.InvalidateGalaxyConfiguration();
		ApplicationState_Lobby.Reopen(seats);

		GameSettings gameSettings = _Services.GetService<IGameService>().GameInfo.GameSettings;
		gameSettings.RandomGalaxyGenerationSeed = false;
		gameSettings.GalaxyGenerationSeed = seed;
		// The seed draws the game's events too.
		gameSettings.UseGalaxySeedForEvents = true;
		session.InvalidateGameSettings();
		session.LocalPlayer.Faction = (Faction)CompetitorSlot.Factions.GetValue("FactionTerran").Clone();
		return session;
	}

	/// <summary>
	/// A game is quit as the pause menu does, then the end game screen goes back to the main menu, as
	/// the new game screen's cancel does from the lobby.
	/// </summary>
	private static void MainMenu()
	{
		FiniteStateMachine application = global::Application.Instance.FSM;
		if (application.CurrentState.Name == ApplicationState_InGame.Name)
		{
			application.PostStateChange(ApplicationState_EndGame.Name);
			GameHost.RunUntil(() => application.CurrentState.Name == ApplicationState_EndGame.Name);
		}

		if (application.CurrentState.Name != ApplicationState_OutGame.Name)
		{
			application.PostStateChange(ApplicationState_OutGame.Name);
			GameHost.RunUntil(() => application.CurrentState.Name == ApplicationState_OutGame.Name);
		}
	}

	/// <summary>
	/// The pause menu's quit, then the end game screen's way back to the main menu.
	/// </summary>
	public static void QuitToMainMenu()
	{
		FiniteStateMachine application = global::Application.Instance.FSM;
		application.PostStateChange(ApplicationState_EndGame.Name);
		GameHost.RunUntil(() => application.CurrentState.Name == ApplicationState_EndGame.Name);
		application.PostStateChange(ApplicationState_OutGame.Name);
		GameHost.RunUntil(() => application.CurrentState.Name == ApplicationState_OutGame.Name);
	}

	public static void RunUntil(Func<bool> condition, int maxFrames = 2000)
	{
		PlayerLoop.Run(condition, maxFrames);
		Assert.True(condition(), "the condition was not met in " + maxFrames + " frames");
	}
}
