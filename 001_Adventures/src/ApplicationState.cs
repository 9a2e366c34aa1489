/*
 * Provides the application states' shared base and the game-creation state. The base Begin
 * publishes a localized Steam rich presence status. The create-game state hides the GUI and, for a
 * joining client, rebuilds the galaxy settings from the save. It then starts creation on the game
 * management service and listens for its events. The completion handler only validates the result
 * and sets a flag, and Run turns that flag into a move to the out-game, load-game or launch-game
 * state. End removes the handlers.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml;
using UnityEngine;
using Steamworks;

public abstract class ApplicationState : State {
	public const string RichPresenceStatusKey = "status";

	#region Constructors
	public ApplicationState(string name) : base(name) {
	}
	#endregion

	#region Properties
	/// <summary>
	/// The service registry, reached as this._Services by the states.
	/// </summary>
	protected _Services _Services
	{
		get { return _Services.Instance; }
	}

	/// <summary>
	/// A localization key such as "%RichPresenceLaunchingGame"; a null or empty value skips the
	/// Steam update.
	/// </summary>
	protected abstract string RichPresenceStatus { get; }
	#endregion

	#region Methods
	/// <summary>
	/// The status is set only when a key is given and the Steam friends interface is available. The
	/// key is looked up in the localization datatable, and the text is stored under "status".
	/// </summary>
	public override void Begin(params object[] parameters) {
		bool expect = true;

		base.Begin(parameters);

		// set the application status for steam 'friends'
		if (!string.IsNullOrEmpty(this.RichPresenceStatus)) {
			SteamFriends steamFriends = SteamAPI.SteamFriends;
			if (null != steamFriends) {
				ILocalizationService ls = _Services.GetService<ILocalizationService>();
				Diagnostics.Assert(null != ls);
				Diagnostics.Assert(expect == ls.Ready);
				string status = (string) ((IDatatable<StaticString>) ls.LocalizationDatatable).GetValue(this.RichPresenceStatus);
				steamFriends.SetRichPresence(ApplicationState.RichPresenceStatusKey, status);
			}
		}
	}
	#endregion
}

public class ApplicationState_CreateGame : ApplicationState {
	#region Constructors
	public ApplicationState_CreateGame() : base(Name) {
	}

	static ApplicationState_CreateGame() {
		Name = new StaticString("ApplicationState_CreateGame");
	}
	#endregion

	#region Fields
	private Exception lastError;
	#endregion

	#region Properties
	public static StaticString Name { get; private set; }
	protected IGameManagementService GameManagementService { get; private set; }
	protected override string RichPresenceStatus {
		get { return "%RichPresenceLaunchingGame"; }
	}
	private bool CreateGameCompleted { get; set; }
	#endregion

	#region Methods
	/// <summary>
	/// Resets the completion flag and error so that re-entering the state does not reuse old
	/// results. A joining client whose save yields no galaxy generation node goes back to out-game
	/// and returns before subscribing, so Run never sees completion in that case.
	/// </summary>
	public override void Begin(params object[] parameters) {
		bool expect = true;

		base.Begin(parameters);

		this.CreateGameCompleted = false;
		this.lastError = null;

		// invalidate view
		IGuiService gs = _Services.GetService<IGuiService>();
		Diagnostics.Assert(null != gs);
		Diagnostics.Assert(expect == gs.Ready);
		gs.Hide();

		// show loading screen if available
		LoadingScreen ls;
		if (gs.TryGetVallue(LoadingScreen.Name, out ls)) {
			ls.Show("GUI/DynamicBitmaps/Factions/swarmLoadingScreen");
		}


		// if not hosting, restore the galaxy data from the game save
		ISessionManagementService sms = _Services.GetService<ISessionManagementService>();
		Diagnostics.Assert(null != sms);
		Diagnostics.Assert(expect == sms.Ready);
		if (false == sms.Session.Hosting) {
			IGameService game = _Services.GetService<IGameService>();
			Diagnostics.Assert(null != game);
			Diagnostics.Assert(expect == game.Ready);

			// clear the galaxy generation data before accessing the game save binary
			game.GameInfo.GalaxyGeneration = string.Empty;

			Diagnostics.Assert(null != game.GameInfo.GameSaveDescriptor);
			Diagnostics.Assert(null != game.GameInfo.GameSaveDescriptor.Binary);
			MemoryStream memstream = new MemoryStream(game.GameInfo.GameSaveDescriptor.Binary);
			// The save binary is decompressed and parsed as XML. The first node named after
			// GalaxyGenerator.XmlRootName anywhere in the document is kept as outer XML, so a save
			// without it leaves the cleared value empty.
			using (MemoryStream s = new MemoryStream(StreamExtension.Uncompress(memstream))) {
				XmlDocument xml = new XmlDocument();
				xml.Load(s);
				string matchString = "//" + GalaxyGenerator.XmlRootName;
				XmlNode node = xml.SelectSingleNode(matchString);
				if (null != node)
					game.GameInfo.GalaxyGeneration = node.OuterXml;
			}

			if (string.IsNullOrEmpty(game.GameInfo.GalaxyGeneration)) {
				Diagnostics.LogError("[" + ApplicationState_CreateGame.Name + "] Begin: "
									 + "failed to extract the galaxy generation data from the binary.");
				Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name);
				return;
			}
		}

		// request galaxy generation
		this.GameManagementService = _Services.GetService<IGameManagementService>();
		Diagnostics.Assert(null != this.GameManagementService);
		this.GameManagementService.CreateGameCompleted += this.GameManager_CreateGameCompleted;
		this.GameManagementService.ProgressChanged += this.GameManager_ProgressChanged;
		this.GameManagementService.CreateGame();
	}

	/// <summary>
	/// Unsubscribes both handlers. GameManagementService is null if Begin returned before
	/// subscribing.
	/// </summary>
	public override void End(bool abort) {
		base.End(abort);

		if (null != this.GameManagementService) {
			this.GameManagementService.CreateGameCompleted -= this.GameManager_CreateGameCompleted;
			this.GameManagementService.ProgressChanged -= this.GameManager_ProgressChanged;
		}
	}

	/// <summary>
	/// Results are acted on here rather than in the completion handler. An error releases the game
	/// and returns to out-game; otherwise, a save descriptor means loading and none means a fresh
	/// launch.
	/// </summary>
	public override void Run() {
		base.Run();

		if (this.CreateGameCompleted) {
			if (null != this.lastError) {
				// create game completed with error, release game
				this.GameManagementService.ReleaseGame();

				// reset back to out game
				Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name);
				return;
			}

			if (null != this.GameManagementService.GameInfo.GameSaveDescriptor)
				Application.Instance.FSM.PostStateChange(ApplicationState_LoadGame.Name);
			else
				Application.Instance.FSM.PostStateChange(ApplicationState_LaunchGame.Name);
		}
	}

	/// <summary>
	/// Records cancellation and errors in lastError; a cancellation with no Error still runs the
	/// galaxy checks. Any lastError also sets GalaxyGenerationFailure on the network service, and
	/// CreateGameCompleted is set last, for Run.
	/// </summary>
	private void GameManager_CreateGameCompleted(object sender, CreateGameCompletedEventArgs e) {
		bool expect = true;

		Diagnostics.Log("[" + ApplicationState_CreateGame.Name + "] GameManager_CreateGameCompleted: game creation completed.");

		if (e.Cancelled) {
			Diagnostics.LogError("[" + ApplicationState_CreateGame.Name + "] GameManager_CreateGameCompleted: "
								 + "game creation has been cancelled.");
			this.lastError = new OperationCanceledException();
		}

		if (null != e.Error) {
			Diagnostics.LogError("[" + ApplicationState_CreateGame.Name + "] GameManager_CreateGameCompleted: "
								 + "game creation has triggered an error.",
								 e.Error.ToString());
			this.lastError = e.Error;
		} else {
			// Check for galaxy
			Galaxy galaxy = this.GameManagementService.Game.Galaxy;
			if (null != galaxy) {
				try {
					// EmpiresNumber defaults to -1 when absent, which never equals a home system
					// count.
					int homeSystemsExpected = this.GameManagementService.GameInfo.GalaxyConfiguration.GetValue("EmpiresNumber", -1);

					// Check for galaxy home systems, we expect 1 system per player
					Diagnostics.TAssert(homeSystemsExpected == galaxy.HomeSystems.Length,
										"[" + ApplicationState_CreateGame.Name + "] GameManager_CreateGameCompleted: "
										+ "galaxy generator returned invalid number of home systems (" + galaxy.HomeSystems.Length + " instead of "
										+ homeSystemsExpected + ").");

					ISessionManagementService session = _Services.GetService<ISessionManagementService>();
					Diagnostics.TAssert(null != session);
					Diagnostics.TAssert(expect == session.Ready);
					Diagnostics.TAssert(expect == session.Session.Opened);

					homeSystemsExpected = session.Session.PlayerSlots.Count;
					// For example, 5 player slots expect 4 home systems.
					--homeSystemsExpected; // one is reserved for the server

					Diagnostics.TAssert(homeSystemsExpected == galaxy.HomeSystems.Length,
										"[" + ApplicationState_CreateGame.Name + "] GameManager_CreateGameCompleted: "
										+ "galaxy generator returned invalid number of home systems (" + galaxy.HomeSystems.Length + " for "
										+ homeSystemsExpected + " players).");

					// Check for duplicates
					for (int i = 0; i < galaxy.HomeSystems.Length - 1; ++i) {
						// Each pair is compared once; with 3 systems, the checks are (0,1), (0,2)
						// and (1,2), and the first repeat throws.
						for (int j = i + 1; j < galaxy.HomeSystems.Length; ++j) {
							if (galaxy.HomeSystems[i] == galaxy.HomeSystems[j]) {
								throw new InvalidOperationException("[" + ApplicationState_CreateGame.Name + "] GameManager_CreateGameCompleted: "
																	+ "galaxy generator returned invalid home systems (system #" + galaxy.HomeSystems[i]
																	+ " is used at least twice).");
							}
						}
					}
				} catch (Exception ex) {
					// Exceptions from these checks become lastError, so a bad galaxy fails
					// creation instead of escaping the handler.
					Diagnostics.LogWarning("[" + ApplicationState_CreateGame.Name + "] GameManager_CreateGameCompleted: "
										   + "game creation has raised an exception.", ex.ToString());
					this.lastError = ex;
				}
			}
		}

		if (null != this.lastError) {
			INetworkManagementService nms = _Services.GetService<INetworkManagementService>();
			if (null != nms)
				nms.SetLastError(NetworkError.GalaxyGenerationFailure);
		}

		this.CreateGameCompleted = true;
	}

	private void GameManager_ProgressChanged(object sender, ProgressChangedEventArgs e) {
		Diagnostics.Log("[" + ApplicationState_CreateGame.Name + "] GameManager_ProgressChanged: " + e.ProgressPercentage + "%...");
	}
	#endregion
}
