using System;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine;

/// <summary>
/// The client player's hands in the multiplayer test. The test starts the example with DOTNET_STARTUP_HOOKS
/// naming this assembly, so that before the program's start this object joins the player loop. Each line
/// the test writes to the process's input is what a screen's handler does (ready: the ready button, endturn:
/// the end turn button, chat text: the chat field), done on the game's thread, and the program quits when the input closes; and it reports on its output
/// the application state, the players, the turn, the galaxy and a refusal when they change, and the chat lines it receives.
/// </summary>
internal class StartupHook : MonoBehaviour
{
	private static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
	private string report;
	private Session session;

	public static void Initialize()
	{
		new GameObject("StartupHook").AddComponent<StartupHook>();
		System.Threading.Thread reader = new System.Threading.Thread(delegate()
		{
			for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
			{
				commands.Enqueue(line);
			}

			commands.Enqueue("quit");
		});
		reader.IsBackground = true;
		reader.Start();
	}

	private void Update()
	{
		if (!global::Application.IsApplicationInitialized || global::Application.Instance.FSM == null || global::Application.Instance.FSM.CurrentState == null)
		{
			if (commands.Contains("quit"))
			{
				UnityEngine.Application.Quit();
			}

			return;
		}

		ISessionManagementService sessions = _Services.GetService<ISessionManagementService>();
		IGameService game = _Services.GetService<IGameService>();
		if (sessions != null && sessions.Session != this.session)
		{
			this.session = sessions.Session;
			if (this.session != null)
			{
				this.session.PlayerChat += (sender, player, text) => Console.WriteLine("[Player] chat: " + text);
			}
		}

		string report = "[Player] state: " + global::Application.Instance.FSM.CurrentState.Name;
		if (this.session != null && this.session.Opened)
		{
			report += ", players: " + this.session.Players.Count + ", you: " + (this.session.LocalPlayer != null ? this.session.LocalPlayer.Index.ToString() : "-") + ", ready: " + this.session.Players.Count(player => player.Ready);
		}

		if (game != null && game.IsGameSet)
		{
			report += ", turn: " + game.GameInfo.Turn + ", galaxy: " + game.Game.Galaxy.StarSystems.Length + " systems, seed " + game.Game.Galaxy.Seed + ", homes " + string.Join(",", game.Game.Galaxy.HomeSystems);
		}

		INetworkManagementService network = _Services.GetService<INetworkManagementService>();
		if (network != null && network.LastNetworkCompatibilityErrorType != NetworkCompatibilityError.None)
		{
			report += ", refused: " + network.LastNetworkCompatibilityErrorType + " " + network.LastNetworkCompatibilityErrorMessage;
		}

		if (report != this.report)
		{
			this.report = report;
			Console.WriteLine(report);
		}

		string command;
		while (commands.TryDequeue(out command))
		{
			if (command == "quit")
			{
				UnityEngine.Application.Quit();
			}
			else if (command == "ready")
			{
				this.session.SetReadyMode(true);
			}
			else if (command == "endturn")
			{
				game.EndTurn();
			}
			else if (command.StartsWith("chat "))
			{
				NetworkMessage.ChatMessage message = new NetworkMessage.ChatMessage();
				message.PID = this.session.LocalPlayer.Index;
				message.SendTime = network.Time;
				message.Text = command.Substring("chat ".Length);
				this.session.ForwardMessage(null, message);
			}
		}
	}
}
