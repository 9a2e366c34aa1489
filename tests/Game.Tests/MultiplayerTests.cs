using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Steamworks;
using Xunit;

[Collection("Game")]
public class MultiplayerTests
{
	[Fact]
	public void ADottedAddressWithAPortIsTheServerToConnectTo()
	{
		NetworkAddress address = global::Application.ParseCommandLineForNetworkAddress("127.0.0.1:27015");
		Assert.Equal(0x7F000001U, address.m_unIP);
		Assert.Equal((ushort)27015, address.m_usConnectionPort);
		Assert.True(address.IsValid);
	}

	[Fact]
	public void AMalformedAddressIsNoAddress()
	{
		Assert.False(global::Application.ParseCommandLineForNetworkAddress("127.0.0.1:port").IsValid);
	}

	[Fact]
	public void ALobbyIdThatIsNoNumberIsNoLobby()
	{
		Assert.False(global::Application.ParseCommandLineForSteamID("lobby").IsValid);
	}

	/// <summary>
	/// The test hosts as the new game screen's host does, in this process; the clients are the example
	/// started as a player starts it, whose hands (ready, end turn, chat) the startup hook lends.
	/// </summary>
	[Fact]
	public void AClientJoinsTheHostedGameAndBothPlayItsTurns()
	{
		string port = MultiplayerTests.FreePort();
		Environment.SetEnvironmentVariable("STEAMWORKS_PORT", port);
		Session session = GameHost.SetUpNewGame(2, 2, 1);
		session.Reopen(SessionMode.Private);
		NetworkManager network = (NetworkManager)_Services.GetService<INetworkManagementService>();
		GameHost.RunUntil(() => network.SteamIDLobby != null);
		List<Process> clients = new List<Process>();
		bool passed = false;
		try
		{
			Process client = MultiplayerTests.StartClient(clients, port, GameHost.Root, "+connect", "127.0.0.1:" + port);
			MultiplayerTests.RunFor(60, () => MultiplayerTests.Said("[Player] state: ApplicationState_Lobby, players: 3, you: 2"));
			Assert.Contains(session.Players, player => !player.IsLocal && player.NetworkConnection != null && player.NetworkConnection.ConnectionState == NetworkConnection.ClientConnectionState.ClientConnectedAndAuthenticated);

			client.StandardInput.WriteLine("ready");
			session.SetReadyMode(true);
			IGameService game = _Services.GetService<IGameService>();
			MultiplayerTests.RunFor(120, () => game.Game != null && game.Game.FSM.CurrentState is GameState_Main);
			string galaxy = "galaxy: " + game.Game.Galaxy.StarSystems.Length + " systems, seed " + game.Game.Galaxy.Seed + ", homes " + string.Join(",", game.Game.Galaxy.HomeSystems);
			MultiplayerTests.RunFor(120, () => MultiplayerTests.Said("[Player] state: ApplicationState_InGame, players: 3, you: 2, ready: 3, turn: 0, " + galaxy));

			// The turn ends once both have ended it.
			game.EndTurn();
			MultiplayerTests.RunFor(6, () => false, false);
			Assert.Equal(0, game.GameInfo.Turn);
			client.StandardInput.WriteLine("endturn");
			MultiplayerTests.RunFor(120, () => game.GameInfo.Turn == 1 && game.Game.FSM.CurrentState is GameState_Main);
			MultiplayerTests.RunFor(120, () => MultiplayerTests.Said("turn: 1, " + galaxy));

			string chat = null;
			session.PlayerChat += (sender, player, text) => chat = player.Index + ": " + text;
			client.StandardInput.WriteLine("chat hello");
			MultiplayerTests.RunFor(30, () => chat != null);
			Assert.Equal("2: hello", chat);

			// A client with other data, another version, finds the game by its lobby and is refused.
			DirectoryInfo other = Directory.CreateTempSubdirectory("adventures-other-");
			MultiplayerTests.Copy(Path.Combine(GameHost.Root, "Public"), Path.Combine(other.FullName, "Public"));
			File.AppendAllText(Path.Combine(other.FullName, "Public", "Game", "GameSpeeds.xml"), "<!-- another version -->");
			MultiplayerTests.StartClient(clients, port, other.FullName, "+connect_lobby", ((ulong)network.SteamIDLobby).ToString());
			MultiplayerTests.RunFor(60, () => MultiplayerTests.Said("[Player] state: ApplicationState_OutGame, refused: NotSupported"));
			passed = true;
		}
		finally
		{
			foreach (Process client in clients)
			{
				client.Kill();
				client.WaitForExit();
				client.Dispose();
			}

			if (!passed)
			{
				Console.WriteLine("The clients said:\n" + MultiplayerTests.output);
			}
		}
	}

	/// <summary>
	/// A guest that the host turns away, every seat being taken, goes back to the main menu.
	/// </summary>
	[Fact]
	public void AGuestThatAFullSessionRefusesIsBackAtTheMainMenu()
	{
		string port = MultiplayerTests.FreePort();
		Environment.SetEnvironmentVariable("STEAMWORKS_PORT", port);
		GameHost.SetUpNewGame(1, 1, 1).Reopen(SessionMode.Private);
		NetworkManager network = (NetworkManager)_Services.GetService<INetworkManagementService>();
		GameHost.RunUntil(() => network.SteamIDLobby != null);
		// Only this guest's lines count: an earlier client may have gone back to the main menu too.
		lock (MultiplayerTests.output)
		{
			MultiplayerTests.output.Clear();
		}

		List<Process> clients = new List<Process>();
		try
		{
			MultiplayerTests.StartClient(clients, port, GameHost.Root, "+connect", "127.0.0.1:" + port);
			MultiplayerTests.RunFor(60, () => MultiplayerTests.Said("[Player] state: ApplicationState_OutGame"));
		}
		finally
		{
			clients[0].Kill();
			clients[0].WaitForExit();
		}
	}

	private static bool Said(string line)
	{
		lock (MultiplayerTests.output)
		{
			return MultiplayerTests.output.ToString().Contains(line);
		}
	}

	private static string FreePort()
	{
		System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		listener.Start();
		int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port.ToString();
	}

	private static void Copy(string from, string to)
	{
		Directory.CreateDirectory(to);
		foreach (string file in Directory.GetFiles(from))
		{
			File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
		}

		foreach (string directory in Directory.GetDirectories(from))
		{
			MultiplayerTests.Copy(directory, Path.Combine(to, Path.GetFileName(directory)));
		}
	}

	/// <summary>
	/// Starts the example from the given folder (which holds Public/) with the arguments, the port for the
	/// Steam stand-in and the startup hook.
	/// </summary>
	private static Process StartClient(List<Process> clients, string port, string root, params string[] arguments)
	{
		ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = root, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
		start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
		foreach (string argument in arguments) start.ArgumentList.Add(argument);
		start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(StartupHook).Assembly.Location;
		start.Environment["STEAMWORKS_PORT"] = port;
		start.Environment["HOME"] = Directory.CreateTempSubdirectory("adventures-client-").FullName;
		Process client = new Process { StartInfo = start };
		client.OutputDataReceived += (sender, e) => MultiplayerTests.Output(e.Data);
		client.ErrorDataReceived += (sender, e) => MultiplayerTests.Output(e.Data);
		client.Start();
		clients.Add(client);
		client.BeginOutputReadLine();
		client.BeginErrorReadLine();
		return client;
	}

	private static readonly System.Text.StringBuilder output = new System.Text.StringBuilder();

	private static void Output(string line)
	{
		lock (MultiplayerTests.output)
		{
			MultiplayerTests.output.AppendLine(line);
		}
	}

	/// <summary>
	/// Runs frames until the condition is met or the seconds passed, each frame lasting its game time on
	/// the clock as in the clients, so that both sides' timeouts count the same seconds.
	/// </summary>
	private static void RunFor(double seconds, Func<bool> condition, bool mustBeMet = true)
	{
		Stopwatch clock = Stopwatch.StartNew();
		float start = Time.time;
		while (!condition() && clock.Elapsed.TotalSeconds < seconds)
		{
			PlayerLoop.RunFrame();
			System.Threading.Thread.Sleep(Math.Max(0, (int)((Time.time - start) * 1000 - clock.ElapsedMilliseconds)));
		}

		Assert.True(!mustBeMet || condition(), "the condition was not met in " + seconds + " s");
	}
}
