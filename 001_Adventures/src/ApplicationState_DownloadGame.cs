using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ApplicationState_DownloadGame : ApplicationState
{
	#region Fields
	
	private Coroutine coroutine;

	#endregion

	#region Properties

	public static StaticString Name
	{
		get;
		private set;
	}

	protected override string RichPresenceStatus
	{
		get
		{
			return "%RichPresenceLoadingGame";
		}
	}

	#endregion

	#region Methods

	public ApplicationState_DownloadGame()
		: base(ApplicationState_DownloadGame.Name)
	{ }

	static ApplicationState_DownloadGame()
	{
		ApplicationState_DownloadGame.Name = new StaticString("ApplicationState_DownloadGame");
	}

	public override void Begin(params object[] parameters)
	{
		#if !BYPASS_SESSION_PRECONDITIONS
		bool ensures = true;
		#endif

		base.Begin(parameters);

		// Prepare the gui service so the loading screen can be displayed.
		IGuiService guiService = _Services.GetService<IGuiService>();
		Diagnostics.Assert(null != guiService);
		Diagnostics.Assert(ensures == guiService.Ready);
		guiService.Hide(false);

		// The loading screen is not crucial.
		LoadingScreen loadingScreen;
		if (guiService.TryGetVallue<LoadingScreen>(LoadingScreen.Name, out loadingScreen))
		{
			loadingScreen.Show("GUI/DynamicBitmaps/Factions/swarmLoadingScreen");
		}

		// Prepare the download routine itself.
		this.coroutine = Coroutine.StartCoroutine(this.RunAsync());
	}

	public override void End(bool abort)
	{
		base.End(abort);
		this.coroutine = null;
	}

	public override void Run()
	{
		this.coroutine.Run();
	}

	private IEnumerator RunAsync()
	{
		#if !BYPASS_SESSION_PRECONDITIONS
		bool ensures = true;
		#endif

		ISessionManagementService sessionManagementService = _Services.GetService<ISessionManagementService>();
		Diagnostics.Assert(null != sessionManagementService);
		Diagnostics.Assert(ensures == sessionManagementService.Ready);

		// Display the waiting text if any
		if (sessionManagementService.Session.Opened 
			&& sessionManagementService.Session.Tags.Contains("LV")
			&& null != LoadingScreen.Instance)
		{
			LoadingScreen.Instance.Text = "%OnClientConnectedWaitingForPlayersEndTurnTitle";
		}

		bool serverInGame = false;
		while (sessionManagementService.Session.Opened && false == serverInGame)
		{
			Diagnostics.Assert(null != sessionManagementService.Session.HostPlayer);
			switch (sessionManagementService.Session.HostPlayer.Replicated.GameState)
			{
				case NetworkMessage.GameState.FirstTurn:
				case NetworkMessage.GameState.LaunchGame:
				case NetworkMessage.GameState.LoadGame:
				case NetworkMessage.GameState.NextTurn:
				case NetworkMessage.GameState.NextTurnTurbo:
				case NetworkMessage.GameState.PreNextTurn:
				case NetworkMessage.GameState.EndGameLoss:
				case NetworkMessage.GameState.EndGameWin:
					Diagnostics.Log("[ApplicationState_DownloadGame] RunAsync: server in game.");
					serverInGame = true;
					break;
			}
			// Wait for the next batch of network events.
			yield return null;
		}

		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameService);
		Diagnostics.Assert(ensures == gameService.Ready);

		INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
		Diagnostics.Assert(null != networkManagementService);
		Diagnostics.Assert(ensures == networkManagementService.Ready);

		// Wait for the download to complete.
		float gameSaveRequestRetryIntervalInSeconds = 1f;
		int count = 0;
		bool serverResponded = false;
		while (sessionManagementService.Session.Opened && serverInGame && false == serverResponded)
		{
			Diagnostics.Log("[ApplicationState_DownloadGame] RunAsync: requesting game save (" + (++count) + ")...");

			// First, send a request to the server.
			NetworkMessage.GameSaveRequestMessage gameSaveRequestMessage =
				new NetworkMessage.GameSaveRequestMessage();
			networkManagementService.SendP2PMessage(networkManagementService.SteamIDServer,
				gameSaveRequestMessage, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliable);

			// Next, wait a little while for the server to respond and, if not, send another request.
			float sendP2PMessageStartTime = Time.time;
			while (Time.time < sendP2PMessageStartTime + gameSaveRequestRetryIntervalInSeconds)
			{
				if (null != gameService.GameInfo.GameSaveDescriptor
					&& null != gameService.GameInfo.GameSaveDescriptor.Binary
					&& 0 != gameService.GameInfo.GameSaveDescriptor.Binary.Length)
				{
					Diagnostics.Log("[ApplicationState_DownloadGame] RunAsync: server responded.");
					serverResponded = true;
				}
				// Wait for the next batch of network events.
				yield return null;
			}

			gameSaveRequestRetryIntervalInSeconds++;
			if (gameSaveRequestRetryIntervalInSeconds > 5f)
			{
				// Max retry interval - 5 seconds.
				gameSaveRequestRetryIntervalInSeconds = 5f;
			}
		}

		// Ready to load.
		while (sessionManagementService.Session.Opened && serverInGame && serverResponded)
		{
			if (null != LoadingScreen.Instance)
			{
				LoadingScreen.Instance.Text = "%LoadingScreenTitle";
			}
			Application.Instance.FSM.PostStateChange(ApplicationState_CreateGame.Name);
			yield break;
		}

		// Failed in some way, bail out.
		Diagnostics.LogWarning("[ApplicationState_DownloadGame] RunAsync: failure, bailing out...");
		Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name);
		yield break;
	}
	
	#endregion
}
