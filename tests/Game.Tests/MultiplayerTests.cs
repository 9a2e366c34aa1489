using System;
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

	[Fact]
	public void AClientJoinsTheHostedLobby()
	{
		string port = MultiplayerTests.FreePort();
		Environment.SetEnvironmentVariable("STEAMWORKS_PORT", port);
		Session session = GameHost.SetUpNewGame(2, 2, 1);
		session.Reopen(SessionMode.Private);
		NetworkManager network = (NetworkManager)_Services.GetService<INetworkManagementService>();
		GameHost.RunUntil(() => network.SteamIDLobby != null);
		Process client = MultiplayerTests.StartClient(port, "+connect", "127.0.0.1:" + port);
		try
		{
			MultiplayerTests.RunFor(60, () => session.Players.Any(player => player.NetworkConnection != null && player.NetworkConnection.SteamID != network.SteamIDUser && player.NetworkConnection.ConnectionState == NetworkConnection.ClientConnectionState.ClientConnectedAndAuthenticated));
			MultiplayerTests.RunFor(30, () => MultiplayerTests.Said("[Player] state: ApplicationState_Lobby, players: 3"));
			client.StandardInput.WriteLine("ready");
			session.SetReadyMode(true);
			IGameService game = _Services.GetService<IGameService>();
			MultiplayerTests.RunFor(120, () => game.Game != null && game.Game.FSM.CurrentState is GameState_Main);
			string galaxy = game.Game.Galaxy.StarSystems.Length + " systems, seed " + game.Game.Galaxy.Seed + ", homes " + string.Join(",", game.Game.Galaxy.HomeSystems);
			MultiplayerTests.RunFor(120, () => MultiplayerTests.Said("[Player] state: ApplicationState_InGame, players: 3, ready: 3, turn: 0, galaxy: " + galaxy));

			// A turn ends once both have ended it.
			game.EndTurn();
			MultiplayerTests.RunFor(5, () => false);
			Assert.Equal(0, game.GameInfo.Turn);
			client.StandardInput.WriteLine("endturn");
			MultiplayerTests.RunFor(120, () => game.GameInfo.Turn == 1 && game.Game.FSM.CurrentState is GameState_Main);
			MultiplayerTests.RunFor(120, () => MultiplayerTests.Said("turn: 1, galaxy: " + galaxy));

			string chat = null;
			session.PlayerChat += (sender, player, text) => chat = player.Name + ": " + text;
			client.StandardInput.WriteLine("chat hello");
			MultiplayerTests.RunFor(30, () => chat != null);
		}
		finally
		{
			client.Kill();
			client.WaitForExit();
			client.Dispose();
			Console.WriteLine("---- client ----\n" + MultiplayerTests.output);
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

	private static Process StartClient(string port, params string[] arguments)
	{
		ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = GameHost.Root, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
		start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
		foreach (string argument in arguments) start.ArgumentList.Add(argument);
		start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(StartupHook).Assembly.Location;
		start.Environment["STEAMWORKS_PORT"] = port;
		start.Environment["HOME"] = Directory.CreateTempSubdirectory("adventures-client-").FullName;
		Process client = new Process { StartInfo = start };
		client.OutputDataReceived += (sender, e) => MultiplayerTests.Output(e.Data);
		client.ErrorDataReceived += (sender, e) => MultiplayerTests.Output(e.Data);
		client.Start();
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

	private static void RunFor(double seconds, Func<bool> condition)
	{
		Stopwatch clock = Stopwatch.StartNew();
		while (!condition() && clock.Elapsed.TotalSeconds < seconds) PlayerLoop.RunFrame();
		Assert.True(condition() || seconds == 5, "not in " + seconds + " s");
	}
}
