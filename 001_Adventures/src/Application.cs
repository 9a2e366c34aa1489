/*
 * Runs the application's lifetime as a single Unity component. Static fields hold version data,
 * registry keys and startup settings, and the instance drives a finite state machine through the
 * application states. Awake registers the states. The Start coroutine loads the registry, resolves
 * the expansion pack and modification from the command line or the registry, runs the "Ignition"
 * step, and then posts a state change: to the lobby for +connect or +connect_lobby, otherwise to
 * the out-game state. Update advances the machine each frame, LoadGame and UnloadGame fan out to
 * the managers found during ignition, and quitting saves a modified registry and can relaunch the
 * process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using UnityEngine;
using Steamworks;

public class Application : _Behaviour, IDisposable, ISingleton {
	#region Constructors
	/// <summary>
	/// Asserts that no other instance exists before recording this one, so the static accessors
	/// reach the single live object.
	/// </summary>
	public Application() {
		Diagnostics.Assert(null == Application.instance, "An instance of class 'Application' already exists.",
						   "This class was intended to be used as a singleton.");
		Application.instance = this;
	}

	/// <summary>
	/// Fills the static defaults before any member is used. The RE_ values are key paths inside the
	/// Registry, and instance starts null so IsApplicationInitialized reads false until the
	/// constructor runs.
	/// </summary>
	static Application() {
		RE_AlphaVersionAcknowledged = new StaticString("/Legal/RunOnce/AlphaVersionAcknowledged");
		RE_BetaVersionAcknowledged = new StaticString("/Legal/RunOnce/BetaVersionAcknowledged");
		RE_PlayerCounterEventAcknowledged = new StaticString("/Legal/RunOnce/PlayerCounterEventAcknowledged");
		RE_CurrentDLC = new StaticString("/Preferences/DLC");
		RE_CurrentMod = new StaticString("/Preferences/Mod");
		RE_ModificationDisclaimerAcknowledged = new StaticString("/Legal/RunOnce/ModificationDisclaimerAcknowledged");
		Version = new Version {Major = 1, Minor = 0, Revision = 87, Serial = 3, Label = "#33CDFF#CLASSIC#REVERT#", Public = true};
		Alpha = new Version {Major = 0, Minor = 32, Revision = 1, Serial = 1, Label = "ALPHA", Public = true};
		Beta = new Version {Major = 0, Minor = 52, Revision = 2, Serial = 1, Label = "BETA", Public = true};
		Xpack = new Version {Major = 1, Minor = 1, Revision = 0, Serial = 4, Label = "#33CDFF#DISHARMONY#REVERT#", Public = true};
		PlayerCounterEventDetailsURL = "http://www.community.example/rewards";
		PlayerCounterEventAgreeScriptURL = "http://counter.example/playerCounterAgree.php";
		PlayerCounterEventDisagreeScriptURL = "http://counter.example/playerCounterDisagree.php";
		PlayerCounterEventCheckScriptURL = "http://counter.example/playerCounterCheckEvent.php";
		PlayerCounterEventEnabled = true;
		ExpansionPackStoreURL = "http://store.steampowered.com/app/241430/";
		DefaultDLCName = "Vanilla";
		MustRestartApplication = false;
		RestartApplicationName = string.Empty;
		RequestedDLCName = string.Empty;
		RequestedModificationName = string.Empty;
		LastSupportedSerial = 2;
		instance = null;
		Name = "Endless Space";
		UserName = "Default";
		RegistryFilePath = string.Empty;
		Registry = new Registry();
		LevelOfDetail = 1f;
	}
	#endregion

	#region Destructors
	~Application() {
		this.Dispose(false);
	}
	#endregion

	#region Fields
	public const float ProfilerFieldWidth = 72f;
	public static StaticString RE_AlphaVersionAcknowledged;
	public static StaticString RE_BetaVersionAcknowledged;
	public static StaticString RE_PlayerCounterEventAcknowledged;
	public static StaticString RE_CurrentDLC;
	public static StaticString RE_CurrentMod;
	public static StaticString RE_ModificationDisclaimerAcknowledged;
	public static Version Version;
	public static Version Alpha;
	public static Version Beta;
	public static Version Xpack;
	public static string PlayerCounterEventDetailsURL;
	public static string PlayerCounterEventAgreeScriptURL;
	public static string PlayerCounterEventDisagreeScriptURL;
	public static string PlayerCounterEventCheckScriptURL;
	public static bool PlayerCounterEventEnabled;
	public static string ExpansionPackStoreURL;
	public static string DefaultDLCName;
	public static bool MustRestartApplication;
	public static string RestartApplicationName;
	public static string RequestedDLCName;
	public static string RequestedModificationName;
	public static short LastSupportedSerial;
	private static Application instance;
	/// <summary>
	/// Child _Database components, gathered and loaded during ignition.
	/// </summary>
	private _Database[] databases;
	/// <summary>
	/// Child _Manager components, gathered during ignition. LoadGame and UnloadGame iterate this
	/// array, so they need ignition to have run first.
	/// </summary>
	private _Manager[] managers;
	private bool disposed;
	#endregion

	#region Properties
	/// <summary>
	/// Folder under the user's documents named after Name, always ending with a slash.
	/// </summary>
	public static string GameDirectory {
		get { return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "/" + Application.Name + "/"; }
	}
	public static bool IsApplicationInitialized {
		get { return null != Application.instance; }
	}
	public static Application Instance {
		get {
			Diagnostics.Assert(null != Application.instance, "Singleton instance is null.",
							   "You are trying to access the instance of class 'Application' that was not yet allocated.");
			return Application.instance;
		}
	}
	/// <summary>
	/// From 0 to 1; the lobby raises it as a game is about to begin.
	/// </summary>
	public static float LevelOfDetail { get; set; }
	/// <summary>
	/// True between a completed LoadGame and the next UnloadGame.
	/// </summary>
	public static bool Loaded { get; private set; }
	public static string Name { get; set; }
	public static Registry Registry { get; private set; }
	/// <summary>
	/// DefaultDLCName is returned only when no Registry object exists, because TryGetValue, as an
	/// out call, always overwrites dlcName otherwise.
	/// </summary>
	public static string CurrentDLCName {
		get {
			string dlcName = DefaultDLCName;
			if (null != Application.Registry)
				Application.Registry.TryGetValue(RE_CurrentDLC, out dlcName);
			return dlcName;
		}
	}
	/// <summary>
	/// Set by LoadRegistry and used by OnApplicationQuit as the export target.
	/// </summary>
	public static string RegistryFilePath { get; internal set; }
	/// <summary>
	/// With the expansion pack active this is GameDirectory plus the pack's name and a slash, so
	/// each edition keeps its own user folder.
	/// </summary>
	public static string UserDirectory {
		get {
			if (DLC.ExpansionPack.Activated)
				return Application.GameDirectory + DLC.ExpansionPack.Name + "/";
			return Application.GameDirectory;
		}
	}
	public static string UserName { get; set; }
	public FiniteStateMachine FSM { get; private set; }
	#endregion

	#region Methods
	/// <summary>
	/// A missing instance logs and returns without touching Loaded. Otherwise it calls LoadGame on
	/// each manager in array order, asserting each reports IsGameLoaded, then marks the game
	/// loaded.
	/// </summary>
	public static void LoadGame() {
		if (!Application.instance) {
			Diagnostics.LogError("[Application] LoadGame: cannot load game because the application instance is null.");
			return;
		}
		Diagnostics.Assert(!Application.Loaded, "[Application] LoadGame: game was already loaded, did you consider calling 'UnloadGame' already?");
		foreach (_Manager manager in Application.instance.managers) {
			manager.LoadGame();
			Diagnostics.Assert(manager.IsGameLoaded, "[Application] LoadGame: manager '" + manager.Name + "' failed to load game.");
		}
		Application.Loaded = true;
	}

	/// <summary>
	/// Records the export path, then picks the import source: first that path, then Registry.xml
	/// directly in GameDirectory, then the shipped Public or Public_xp1 copy chosen by expansion
	/// state. If none exists, the registry keeps its current contents.
	/// </summary>
	public static void LoadRegistry() {
		Application.RegistryFilePath = GameDirectory + "/Registry.xml";
		string importFilePath = Application.RegistryFilePath;
		if (!File.Exists(importFilePath)) {
			// try old path
			importFilePath = GameDirectory + "Registry.xml";
			if (!File.Exists(importFilePath)) {
				importFilePath = DLC.ExpansionPack.Activated ? "Public_xp1/Registry.xml" : "Public/Registry.xml";
			}
		}
		if (File.Exists(importFilePath)) {
			Application.Registry.Import(importFilePath);
		}
	}

	/// <summary>
	/// Managers are unloaded only when a game is loaded, but unused Unity assets are released on
	/// every call.
	/// </summary>
	public static void UnloadGame() {
		if (!Application.instance) {
			Diagnostics.LogError("[Application] UnloadGame: cannot unload game because the application instance is null.");
			return;
		}

		if (Application.Loaded) {
			foreach (_Manager manager in Application.instance.managers) {
				manager.UnloadGame();
				Diagnostics.Assert(!manager.IsGameLoaded, "[Application] UnloadGame: manager '" + manager.Name + "' failed to unload game.");
			}

			Application.Loaded = false;
		}

		Resources.UnloadUnusedAssets();
	}

	public void Dispose() {
		this.Dispose(true);
	}

	internal static NetworkAddress ParseCommandLineForNetworkAddress(string commandLineArgument) {
		string[] addressUnits = commandLineArgument.Split(new[] {'.', ':'});
		uint ip = 0;
		ushort port = 0;
		try {
			if (5 == addressUnits.Length) {
				uint u0 = Convert.ToUInt32(addressUnits[0]);
				uint u1 = Convert.ToUInt32(addressUnits[1]);
				uint u2 = Convert.ToUInt32(addressUnits[2]);
				uint u3 = Convert.ToUInt32(addressUnits[3]);
				ip = (u0 << 24) + (u1 << 16) + (u2 << 8) + u3;

				port = Convert.ToUInt16(addressUnits[4]);
			} else if (2 == addressUnits.Length) {
				// The integer form is read as hex when it starts with 0x or contains any of a–f or
				// x; otherwise it is read as decimal.
				int hexIndex = addressUnits[0].ToLower().IndexOfAny(new[] {'a', 'b', 'c', 'd', 'e', 'f', 'x'});
				if (addressUnits[0].StartsWith("0x", StringComparison.OrdinalIgnoreCase) || -1 != hexIndex)
					ip = Convert.ToUInt32(addressUnits[0], 16);
				else
					ip = Convert.ToUInt32(addressUnits[0]);
				// The integer is taken as network byte order and converted to host order, so on a
				// little-endian machine its bytes are reversed.
				ip = unchecked((uint) System.Net.IPAddress.NetworkToHostOrder(unchecked((int) ip)));

				port = Convert.ToUInt16(addressUnits[1]);
			}
		} catch {
		}

		// Any other part count leaves both values at zero. A swallowed parse failure keeps
		// whatever was assigned before it, so the caller checks IsValid.
		return new NetworkAddress {m_unIP = ip, m_usConnectionPort = port};
	}

	/// <summary>
	/// Uses the same hex-or-decimal rule as the address parser. Null, empty or unparseable input
	/// yields SteamID(0).
	/// </summary>
	internal static SteamID ParseCommandLineForSteamID(string commandLineArgument) {
		try {
			if (!string.IsNullOrEmpty(commandLineArgument)) {
				ulong steamID = 0;
				int hexIndex = commandLineArgument.ToLower().IndexOfAny(new[] {'a', 'b', 'c', 'd', 'e', 'f', 'x'});
				if (commandLineArgument.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || -1 != hexIndex)
					steamID = Convert.ToUInt64(commandLineArgument, 16);
				else
					steamID = Convert.ToUInt64(commandLineArgument);
				return new SteamID(steamID);
			}
		} catch {
		}
		return new SteamID(0UL);
	}

	/// <summary>
	/// Handles one lobby data reply and unsubscribes itself first. If the request succeeded and the
	/// lobby names a valid game server, it moves to the lobby state with that server's Steam ID;
	/// every other outcome goes to the out-game state.
	/// </summary>
	internal void OnLobbyDataUpdate(ref LobbyDataUpdate message) {
		bool expect = true;
		INetworkManagementService nms = _Services.GetService<INetworkManagementService>();
		Diagnostics.Assert(null != nms);
		Diagnostics.Assert(expect == nms.Ready);
		nms.LobbyDataUpdate -= this.OnLobbyDataUpdate;

		SteamMatchMaking smm = SteamAPI.SteamMatchMaking;

		// Look for the command line instructions to connect to a given game server steamId
		if (0 != message.m_bSuccess && null != smm) {
			uint ip;
			ushort port;
			SteamID steamIDGameServer;
			smm.GetLobbyGameServer(new SteamID(message.m_ulSteamIDLobby), out ip, out port, out steamIDGameServer);
			if (steamIDGameServer.IsValid) {
				SteamMatchMaking.ServerInfo server = new SteamMatchMaking.ServerInfo {m_steamID = (ulong) steamIDGameServer};
				Diagnostics.Log("[Application] OnLobbyDataUpdate: +connect_lobby (steamIDGameServer)" + server.m_steamID + ", proceeding to lobby...");

				this.FSM.PostStateChange(ApplicationState_Lobby.Name, server, "+connect");
				return;
			}
		}
		Diagnostics.Log("[Application] OnLobbyDataUpdate: failed retrieving the game server for command live +connect_lobby (steamIDLobby)" + message.m_ulSteamIDLobby + ".");
		this.FSM.PostStateChange(ApplicationState_OutGame.Name);
	}

	/// <summary>
	/// States are registered here because Update drives the FSM from the first frame and Start
	/// posts changes by state name. The log callback routes exceptions to ErrorPanel, and
	/// runInBackground keeps updating without focus.
	/// </summary>
	protected override void Awake() {
		base.Awake();
		Diagnostics.Log("[Application] version: " + Application.Version.ToString());

		this.FSM = new FiniteStateMachine();
		this.FSM.RegisterState(new ApplicationState_OutGame());
		this.FSM.RegisterState(new ApplicationState_Lobby());
		this.FSM.RegisterState(new ApplicationState_CreateGame());
		this.FSM.RegisterState(new ApplicationState_DownloadGame());
		this.FSM.RegisterState(new ApplicationState_LoadGame());
		this.FSM.RegisterState(new ApplicationState_LaunchGame());
		this.FSM.RegisterState(new ApplicationState_InGame());
		this.FSM.RegisterState(new ApplicationState_EndGame());

		UnityEngine.Application.RegisterLogCallback(new UnityEngine.Application.LogCallback(ExceptionHandler));
		UnityEngine.Application.runInBackground = true;
	}

	/// <summary>
	/// Logs and sets disposed only on the first call; later calls do nothing.
	/// </summary>
	protected virtual void Dispose(bool disposing) {
		if (!this.disposed) {
			Diagnostics.Log(string.Format("[Application] Disposing({0})...",
										  disposing.ToString()));

			this.disposed = true;
		}
	}

	protected virtual void OnDestroy() {
		Diagnostics.Log(string.Format("[Application] OnDestroy: was destroyed, forcing disposal..."));
		this.Dispose();
		this.StopAllCoroutines();
	}

	protected void OnApplicationFocus(bool focus) {
		Diagnostics.Log("[Application] OnApplicationFocus: focus(" + focus + ").");
	}

	/// <summary>
	/// The registry is written only when modified. With MustRestartApplication set, the process
	/// named by RestartApplicationName is started with arguments from BuildRestartCommandLineArgs.
	/// </summary>
	protected void OnApplicationQuit() {
		if (Application.Registry.Modified) {
			Application.Registry.Export(Application.RegistryFilePath);
		}

		if (Application.MustRestartApplication) {
			string commandLine = BuildRestartCommandLineArgs();
			Process process = Process.Start(Application.RestartApplicationName, commandLine);
		}
	}

	/// <summary>
	/// In an open single-player session, it cancels the local empire's victory, adds the
	/// continue-playing descriptor if the datatable has one, and returns the game FSM to its main
	/// state. Any other session ends the game through OnVictoryStopPlayingCB.
	/// </summary>
	protected void OnVictoryContinuePlayingCB() {
		bool expect = true;
		ISessionManagementService session = _Services.GetService<ISessionManagementService>();
		Diagnostics.Assert(null != session);
		Diagnostics.Assert(expect == session.Ready);

		// Continue playing only valid in single player mode, otherwise quit to main menu
		if (session.Session.Opened && SessionMode.SinglePlayer == session.Session.SessionMode) {
			IGameService gs = _Services.GetService<IGameService>();
			Diagnostics.Assert(null != gs);
			Diagnostics.Assert(expect == gs.Ready);

			gs.Game.VictoryController.CancelVictoryConditionForEmpire(session.Session.LocalPlayer.Empire);

			// add the game overs continue playing descriptor to the current player
			IDatatable<SimulationObjectDescriptor> sobDescriptors = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
			Diagnostics.Assert(null != sobDescriptors);
			SimulationObjectDescriptor gameOverContinuePlayingDescriptor;
			if (sobDescriptors.TryGetValue(SimulationObjectProperties.GameOverContinuePlaying, out gameOverContinuePlayingDescriptor))
				session.Session.LocalPlayer.Empire.AddDescriptor(gameOverContinuePlayingDescriptor);

			gs.Game.FSM.PostStateChange(GameState_Main.Name);
		} else {
			OnVictoryStopPlayingCB();
		}
	}

	protected void OnVictoryStopPlayingCB() {
		this.FSM.PostStateChange(ApplicationState_EndGame.Name);
	}

	/// <summary>
	/// The order matters: the registry must be loaded before the DLC and modification steps read
	/// and write it, and those finish before the "Ignition" step. After that, only the first
	/// handled +connect or +connect_lobby argument is acted on.
	/// </summary>
	protected override IEnumerator Start() {
		bool expect = true;

		base.Start();
		this.gameObject.name = "[Application]";
		LoadRegistry();

		yield return this.StartCoroutine(this.SteamCheckForDLC());
		yield return this.StartCoroutine(this.StartupDLC());
		yield return this.StartCoroutine(this.StartupModification());
		yield return this.StartCoroutine(this.FiniteStateMachine("Ignition"));

		try {
			string[] commandLineArgs = Environment.GetCommandLineArgs();
			// The scan starts at index 1 because index 0 is the executable path. A missing or
			// invalid argument breaks out to the out-game state, while a lobby request that
			// returns false lets scanning continue.
			if (1 < commandLineArgs.Length) {
				int i = 1;
				while (i < commandLineArgs.Length) {
					// Look for the command line instructions to connect to a given game server ip:port
					if (commandLineArgs[i].Equals("+connect", StringComparison.OrdinalIgnoreCase)) {
						if (i >= commandLineArgs.Length - 1) {
							Diagnostics.LogWarning("[Application] Start: missing argument while parsing the command line.",
												   "(+connect command requires additional ip:port argument)");
							break;
						}

						NetworkAddress serverNetAdr = Application.ParseCommandLineForNetworkAddress(commandLineArgs[i + 1]);
						if (!serverNetAdr.IsValid) {
							Diagnostics.LogError("[Application] Start: invalid address for +connect command.",
												 "(+connect command requires ip:port argument)");
							break;
						}

						SteamMatchMaking.ServerInfo server = new SteamMatchMaking.ServerInfo {m_NetAdr = serverNetAdr};
						Diagnostics.Log("[Application] Start: +connect " + server.m_NetAdr + ", proceeding to lobby...");
						this.FSM.PostStateChange(ApplicationState_Lobby.Name, server, "+connect");
						yield break;
					}

					// Check for command live connect to lobby with id
					if (commandLineArgs[i].Equals("+connect_lobby", StringComparison.OrdinalIgnoreCase)) {
						if (i >= commandLineArgs.Length - 1) {
							Diagnostics.LogWarning("[Application] Start: missing argument while parsing the command line.",
												   "(+connect_lobby command requires additional steamid_lobby argument)");
							break;
						}

						SteamID steamIDLobby = Application.ParseCommandLineForSteamID(commandLineArgs[i + 1]);
						if (!steamIDLobby.IsValid) {
							Diagnostics.LogError("[Application] Start: invalid lobby for +connect_lobby command.",
												 "(+connect_lobby command requires valid steamid_lobby argument)");
							break;
						}

						INetworkManagementService nms = _Services.GetService<INetworkManagementService>();
						Diagnostics.Assert(null != nms);
						Diagnostics.Assert(expect == nms.Ready);

						// On success the state change is left to OnLobbyDataUpdate, so Start ends
						// without posting one.
						if (nms.RequestLobbyData(steamIDLobby)) {
							// wait for steam to launch the game server
							nms.LobbyDataUpdate += this.OnLobbyDataUpdate;
							yield break;
						}
					}

					++i;
				}
			}
		} catch {
		}

		// Reached when no connect argument was handled or when an exception was swallowed above.
		this.FSM.PostStateChange(ApplicationState_OutGame.Name);
	}

	protected virtual void Update() {
		this.FSM.Update();
	}

	private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
	}

	/// <summary>
	/// Only LogType.Exception reaches ErrorPanel; other log types, or a missing panel, are ignored.
	/// </summary>
	void ExceptionHandler(string logString, string stackTrace, LogType logType) {
		if (null != ErrorPanel.Instance) {
			switch (logType) {
			case LogType.Exception:
				ErrorPanel.Instance.NotifyError(logString, stackTrace, logType);
				break;
			default:
				break;
			}
		}
	}

	/// <summary>
	/// Blanks each +dlc, +mod, +connect and +connect_lobby together with the argument after it,
	/// blanks the executable path, and joins with spaces. For example, ["game", "+dlc", "X", "-w"]
	/// becomes "   -w". A flag directly followed by another flag blanks the second one as its
	/// value. If a lobby was joined, " +connect_lobby &lt;id&gt;" is appended.
	/// </summary>
	private string BuildRestartCommandLineArgs() {
		string[] commandLineArgs = Environment.GetCommandLineArgs();

		for (int i = 0; i < commandLineArgs.Length; ++i) {
			if (commandLineArgs[i].Equals("+dlc", StringComparison.OrdinalIgnoreCase)) {
				commandLineArgs[i] = string.Empty;
				if (i + 1 < commandLineArgs.Length) {
					commandLineArgs[++i] = string.Empty;
				}
			}

			if (commandLineArgs[i].Equals("+mod", StringComparison.OrdinalIgnoreCase)) {
				commandLineArgs[i] = string.Empty;
				if (i + 1 < commandLineArgs.Length) {
					commandLineArgs[++i] = string.Empty;
				}
			}

			if (commandLineArgs[i].Equals("+connect", StringComparison.OrdinalIgnoreCase)) {
				commandLineArgs[i] = string.Empty;
				if (i + 1 < commandLineArgs.Length) {
					commandLineArgs[++i] = string.Empty;
				}
			}

			if (commandLineArgs[i].Equals("+connect_lobby", StringComparison.OrdinalIgnoreCase)) {
				commandLineArgs[i] = string.Empty;
				if (i + 1 < commandLineArgs.Length) {
					commandLineArgs[++i] = string.Empty;
				}
			}
		}

		commandLineArgs[0] = string.Empty;

		string commandLine = string.Join(" ", commandLineArgs);

		INetworkManagementService nms = _Services.GetService<INetworkManagementService>();
		Diagnostics.Assert(null != nms);

		if (nms.LastLobbySteamID != null) {
			string msg = string.Format(" +connect_lobby {0}", Convert.ToUInt64((ulong) nms.LastLobbySteamID));
			commandLine += msg;
		}

		return commandLine;
	}

	/// <summary>
	/// Loads every child database, then waits a frame at a time until each is Ready. Only then does
	/// it start each manager's Ignite coroutine on that manager and wait for all to be Ready, so
	/// managers start with loaded data. The bootstrapper object is destroyed last.
	/// </summary>
	private IEnumerator FSM_Ignition() {
		Diagnostics.Log("[Application] Ignition: loading databases...",
						"--------------------------------------------------------------------------------------------------------------------------------");
		this.databases = this.GetComponentsInChildren<_Database>();
		foreach (_Database db in this.databases)
			db.Load();
		foreach (_Database db in this.databases) {
			while (false == db.Ready)
				yield return null;
		}

		Diagnostics.Log("[Application] Ignition: starting services...",
						"--------------------------------------------------------------------------------------------------------------------------------");
		this.managers = this.GetComponentsInChildren<_Manager>();
		foreach (_Manager manager in this.managers)
			manager.StartCoroutine(manager.Ignite());
		foreach (_Manager manager in this.managers) {
			while (false == manager.Ready)
				yield return null;
		}

		// get rid of the bootstrapper
		Bootstrapper bootstrapper = FindObjectOfType(typeof(Bootstrapper)) as Bootstrapper;
		if (null != bootstrapper)
			DestroyImmediate(bootstrapper.gameObject);
	}

	/// <summary>
	/// Expansion activation is decided in this order: a +dlc argument, then the stored
	/// RE_CurrentDLC value, and, when nothing is stored, activation with that choice saved. When
	/// the pack is not installed it simply stays off.
	/// </summary>
	private IEnumerator StartupDLC() {
		// start our procedure by de-activating the expansion pack - it can be enabled later on
		DLC.ExpansionPack.IsActivated = false;

		if (DLC.ExpansionPack.Installed) {
			// look for the command line instructions to launch with the expansion pack
			string[] commandLineArgs = Environment.GetCommandLineArgs();

			if (1 < commandLineArgs.Length) {
				int i = 1;
				while (i < commandLineArgs.Length) {
					if (commandLineArgs[i].Equals("+dlc", StringComparison.OrdinalIgnoreCase)) {
						if (i >= commandLineArgs.Length - 1) {
							Diagnostics.LogWarning("[Application] Start: missing argument while parsing the command line.",
												   "(+dlc command requires additional dlcname argument)");
							break;
						}

						// Any name other than the pack's stores DefaultDLCName and leaves the pack
						// off.
						if (commandLineArgs[++i].Equals(DLC.ExpansionPack.Name)) {
							DLC.ExpansionPack.IsActivated = true;

							// make sure the preferences reflects that change: this is ot
							// happened in the case the application is being re-launched
							// as part of a switch between DLCs
							Application.Registry.SetValue(Application.RE_CurrentDLC, DLC.ExpansionPack.Name);
						} else {
							Application.Registry.SetValue(Application.RE_CurrentDLC, Application.DefaultDLCName);
						}
						yield break;
					}

					++i;
				}
			}

			string dlcName = string.Empty;
			if (Application.Registry.TryGetValue(Application.RE_CurrentDLC, out dlcName)) {
				if (!string.IsNullOrEmpty(dlcName)) {
					// An empty value or the default name leaves the pack off; an unknown name is
					// logged and also leaves it off.
					if (dlcName.Equals(DLC.ExpansionPack.Name)) {
						DLC.ExpansionPack.IsActivated = true;
					} else if (!dlcName.Equals(Application.DefaultDLCName)) {
						Diagnostics.LogError("[Application] Start: the requested DLC (" + dlcName + ") is not supported");
					}
				}
				yield break;
			} else {
				// force registry update
				DLC.ExpansionPack.IsActivated = true;
				Application.Registry.SetValue(Application.RE_CurrentDLC, DLC.ExpansionPack.Name);
			}
		}
	}

	/// <summary>
	/// Every +mod argument overwrites modName and the stored RE_CurrentMod, so the last one wins;
	/// without one, the stored name is used. Modification.Select and Modification.Start then run in
	/// turn, and the application quits if no modification index results.
	/// </summary>
	private IEnumerator StartupModification() {
		// Startup modification

		// Look for the command line instructions to launch with a modification
		string[] commandLineArgs = Environment.GetCommandLineArgs();
		string modName = string.Empty;

		if (1 < commandLineArgs.Length) {
			int i = 1;
			while (i < commandLineArgs.Length) {
				if (commandLineArgs[i].Equals("+mod", StringComparison.OrdinalIgnoreCase)) {
					if (i >= commandLineArgs.Length - 1) {
						Diagnostics.LogWarning("[Application] Start: missing argument while parsing the command line.",
											   "(+mod command requires additional modname argument)");
						break;
					}

					modName = commandLineArgs[i + 1];
					Application.Registry.SetValue(Application.RE_CurrentMod, modName);
				}

				++i;
			}
		}

		// use registry only
		if (string.IsNullOrEmpty(modName)) {
			Application.Registry.TryGetValue(Application.RE_CurrentMod, out modName);
		}

		yield return this.StartCoroutine(Modification.Select(modName));

		yield return this.StartCoroutine(Modification.Start());

		if (null == Modification.Public) {
			Diagnostics.LogError("[Application] StartupModification: failed to load the modification index.");
			UnityEngine.Application.Quit();
		}
	}

	/// <summary>
	/// Only logs which DLC packs are installed and finishes at once, changing no state.
	/// </summary>
	private IEnumerator SteamCheckForDLC() {
		List<string> installedDLCList = new List<string>();
		if (DLC.AdmiralEdition.Installed)
			installedDLCList.Add("AdmiralEdition");
		if (DLC.EmperorEdition.Installed)
			installedDLCList.Add("EmperorEdition");
		if (DLC.PrimesEdition.Installed)
			installedDLCList.Add("PrimesEdition");
		if (DLC.ExpansionPack.Installed)
			installedDLCList.Add("ExpansionPack");

		Diagnostics.Log("[Application] SteamCheckForDLC: installed DLC(s) = " + string.Join(", ", installedDLCList.ToArray()) + ".");
		yield break;
	}
	#endregion

	#region Nested types
	/// <summary>
	/// Resolves file paths against the install folder or the current modification's folder.
	/// </summary>
	public static class Path {
		#region Fields
		public static readonly string PublicDirectory;
		#endregion

		#region Constructors
		/// <summary>
		/// PublicDirectory is captured once, when Path is first used, so it reflects expansion
		/// activation only if StartupDLC has already run by then. FullPath is the parent of Unity's
		/// data folder.
		/// </summary>
		static Path() {
			PublicDirectory = DLC.ExpansionPack.Activated ? "Public_xp1/" : "Public/";
			Path.FullPath = UnityEngine.Application.dataPath + "/../";
		}
		#endregion

		#region Properties
		public static string FullPath { get; private set; }
		#endregion

		#region Methods
		public static string GetFullPath(string path) {
			if (System.IO.Path.IsPathRooted(path))
				return path;
			return Path.FullPath + path;
		}

		/// <summary>
		/// Rooted paths pass through unchanged. With a current modification, a leading
		/// PublicDirectory is dropped and the rest is joined to the modification's path, so
		/// "Public/Foo.xml" becomes that path plus "Foo.xml". Otherwise the result is FullPath plus
		/// the path unchanged.
		/// </summary>
		public static string GetFullModifiedPath(string path) {
			if (System.IO.Path.IsPathRooted(path))
				return path;

			string modPath = Path.FullPath;
			string relativePath = path;

			if (null != Modification.Current) {
				modPath = Modification.Current.Path;
				if (relativePath.StartsWith(Path.PublicDirectory))
					relativePath = relativePath.Substring(Path.PublicDirectory.Length);
			}

			return modPath + relativePath;
		}
		#endregion
	}
	#endregion
}
