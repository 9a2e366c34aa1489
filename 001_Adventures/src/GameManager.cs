/*
 * Manages one game from creation to release, plus its save files. CreateGame starts the galaxy
 * generator on a worker thread, and the worker's completion is only stored under a lock. Update
 * later takes that completion on the main loop, builds the Game and raises CreateGameCompleted.
 * Saves are the game info and the game, written as XML, compressed into a GameSaveDescriptor's
 * Binary, and uncompressed by LoadGameSave when they are read back. Once a game exists, each state
 * the game's FSM begins is forwarded as a turn event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

/// <summary>
/// Holds the game and its info. It creates the game by generating the galaxy in the background,
/// gives the game its controllers when the application loads it, and tells the turn's steps to
/// its listeners from the game's state machine.
/// </summary>
public class GameManager : _Manager, IService, IGameService, IGameManagementService
{
	#region Fields
	/// <summary>
	/// The extension of every save file written, listed or deleted here.
	/// </summary>
	public const string GameSaveFileExtension = ".sav";
	public static StaticString RE_SteamCloud = new StaticString("/Preferences/Game/SteamCloud");

	/// <summary>
	/// Values by key, read through TryGetValue and cleared by ReleaseGame.
	/// </summary>
	private readonly Dictionary<StaticString, object> values = new Dictionary<StaticString, object>();
	/// <summary>
	/// Not null only while a generation runs: CreateGame asserts it is null, Update disposes it and
	/// clears it, and LoadGameAsync waits for it to clear.
	/// </summary>
	private GalaxyGenerator galaxyGenerator;
	/// <summary>
	/// Written by the worker's completion handler and taken, then reset to null, by Update; both do
	/// so under galaxyGeneratorLock.
	/// </summary>
	private RunWorkerCompletedEventArgs galaxyGeneratorCompleted;
	private readonly object galaxyGeneratorLock = new object();
	#endregion

	#region Constructors
	public GameManager()
	{
		this.Name = new StaticString("GameManager");
	}
	#endregion

	#region Events
	public delegate void EventHandler(IGameService gameService);

	public event EventHandler<CreateGameCompletedEventArgs> CreateGameCompleted;

	public event GameManager.EventHandler EndTurnTimerStarted;

	public event ProgressChangedEventHandler ProgressChanged;

	public event GameManager.EventHandler TurnBegun;

	public event GameManager.EventHandler TurnEnded;

	public event GameManager.EventHandler TurnEnding;

	public event GameManager.EventHandler TurnFinishing;
	#endregion

	#region Properties
	public string AutoSaveGameDirectory
	{
		get { return Application.UserDirectory + "Save Files/Auto Saves"; }
	}

	/// <summary>
	/// The end turn timer is not run: no player waits on another's end of turn.
	/// </summary>
	public float EndTurnTimer
	{
		get { return 0f; }
	}

	public bool EndTurnTimerInProgress
	{
		get { return false; }
	}

	public bool EndTurnTimerSuspended
	{
		get { return false; }
	}

	public Game Game { get; private set; }

	public GameInfo GameInfo { get; private set; }

	/// <summary>
	/// Null while there is no game info.
	/// </summary>
	public GameSettings GameSettings
	{
		get { return (null != this.GameInfo) ? this.GameInfo.GameSettings : null; }
	}

	/// <summary>
	/// A game exists but has no galaxy until Update has stored the generated one.
	/// </summary>
	public bool IsGameSet
	{
		get { return null != this.Game && null != this.Game.Galaxy; }
	}

	public string SaveGameDirectory
	{
		get { return Application.UserDirectory + "Save Files"; }
	}

	bool IService.Ready
	{
		get { return base.Ready; }
	}
	#endregion

	#region Methods
	public void CreateGame()
	{
		Diagnostics.Assert(null == this.galaxyGenerator, "[GameManager] CreateGame: a game is already being created.");
		// Any previous game is disposed and unhooked before a new one is generated.
		this.ReleaseGameObject();
		// The game's rules read their constants from the game registry.
		this.GameInfo.Registry.Import(Application.Path.GetFullPath(Application.Path.PublicDirectory + "Game/Registry.xml"));

		// With no generation XML, a save that has a binary gives the galaxy generator element it
		// stored, so the same galaxy is made again.
		if (string.IsNullOrEmpty(this.GameInfo.GalaxyGeneration) && null != this.GameInfo.GameSaveDescriptor && null != this.GameInfo.GameSaveDescriptor.Binary)
		{
			XmlNode galaxyNode;
			try
			{
				galaxyNode = GameManager.LoadGameSave(this.GameInfo.GameSaveDescriptor).SelectSingleNode("//" + GalaxyGenerator.XmlRootName);
			}
			catch (Exception exception)
			{
				Diagnostics.LogError("[GameManager] CreateGame: cannot read the game save.", exception.ToString());
				// A save that cannot be read ends the creation at once, with the exception in the
				// completion event and no generation started.
				if (null != this.CreateGameCompleted)
					this.CreateGameCompleted(this, new CreateGameCompletedEventArgs(null, exception, false));
				return;
			}

			if (null != galaxyNode)
				this.GameInfo.GalaxyGeneration = galaxyNode.OuterXml;
		}

		if (!string.IsNullOrEmpty(this.GameInfo.GalaxyGeneration))
		{
			XmlDocument document = new XmlDocument();
			// No external resources are resolved while the stored XML is parsed.
			document.XmlResolver = null;
			document.LoadXml(this.GameInfo.GalaxyGeneration);
			this.galaxyGenerator = new GalaxyGenerator(document);
		}
		else
		{
			// Without generation XML, the generator reads its settings, shapes, options and
			// configuration files and writes to its output path.
			this.galaxyGenerator = new GalaxyGenerator(GalaxyGeneratorPlugin.Path.GetFullModifiedPath(GalaxyGeneratorPlugin.GalaxySettingsPath),
													   GalaxyGeneratorPlugin.Path.GetFullModifiedPath(GalaxyGeneratorPlugin.GalaxyShapesPath),
													   GalaxyGeneratorPlugin.Path.GetFullModifiedPath(GalaxyGeneratorPlugin.GalaxyOptionsPath),
													   GalaxyGeneratorPlugin.Path.GetFullModifiedPath(GalaxyGeneratorPlugin.GalaxyConfigurationPath),
													   GalaxyGeneratorPlugin.Path.GetFullModifiedPath(GalaxyGeneratorPlugin.GalaxyOutputPath));
		}

		// The handlers are attached before RunWorkerAsync, so no progress or completion is raised
		// unheard.
		this.galaxyGenerator.ProgressChanged += this.GalaxyGenerator_ProgressChanged;
		this.galaxyGenerator.RunWorkerCompleted += this.GalaxyGenerator_RunWorkerCompleted;
		this.galaxyGenerator.RunWorkerAsync();
	}

	public void DeleteGame(string directory, string title)
	{
		// The title is taken as a file name without extension; a file that does not exist is left
		// as it is.
		string fileName = System.IO.Path.Combine(directory, title + GameManager.GameSaveFileExtension);
		if (File.Exists(fileName))
			File.Delete(fileName);
	}

	/// <summary>
	/// Only the turn's main step can be ended; the turn then finishes.
	/// </summary>
	public void EndTurn()
	{
		// EndTurn posts nothing in any other state; the change is applied on the FSM's next
		// Update.
		if (null != this.Game && this.Game.FSM.CurrentState is GameState_Main)
			this.Game.FSM.PostStateChange(GameState_FinishTurn_Open.Name);
	}

	public List<GameSaveDescriptor> ListGameSaveDescritors(string directory)
	{
		List<GameSaveDescriptor> gameSaveDescriptors = new List<GameSaveDescriptor>();
		if (Directory.Exists(directory))
		{
			XmlSerializer serializer = new XmlSerializer(typeof(GameSaveDescriptor));
			// Each file is deserialized whole as a descriptor; a file that does not read is logged
			// and left out of the list.
			foreach (string fileName in Directory.GetFiles(directory, "*" + GameManager.GameSaveFileExtension))
			{
				try
				{
					using (Stream stream = File.OpenRead(fileName))
					{
						GameSaveDescriptor gameSaveDescriptor = (GameSaveDescriptor) serializer.Deserialize(stream);
						gameSaveDescriptor.FileName = fileName;
						gameSaveDescriptors.Add(gameSaveDescriptor);
					}
				}
				catch (Exception exception)
				{
					Diagnostics.LogWarning("[GameManager] ListGameSaveDescritors: cannot read the game save '" + fileName + "'.", exception.ToString());
				}
			}
		}
		return gameSaveDescriptors;
	}

	/// <summary>
	/// The controllers need the empires, which the launch makes before the application loads.
	/// </summary>
	public override void LoadGame()
	{
		// base.LoadGame runs first, then the controllers are built over the galaxy's empire array.
		base.LoadGame();

		Diagnostics.Assert(null != this.Game && null != this.Game.Galaxy);
		this.Game.VictoryController = new VictoryController(this.Game.Galaxy.Empires);
		this.Game.Rankings = new Ranking(this.Game.Galaxy.Empires);
		this.Game.AchievementManager.LoadGame();
	}

	/// <summary>
	/// Reads the game info and the game from the save's binary. A game not created yet is made from
	/// the galaxy generation the save holds. The game stays null when the save cannot be read.
	/// </summary>
	public IEnumerator LoadGameAsync(GameSaveDescriptor gameSaveDescriptor)
	{
		Diagnostics.Assert(null != gameSaveDescriptor && null != gameSaveDescriptor.Binary);

		XmlDocument document;
		try
		{
			document = GameManager.LoadGameSave(gameSaveDescriptor);
		}
		catch (Exception exception)
		{
			Diagnostics.LogError("[GameManager] LoadGameAsync: cannot read the game save.", exception.ToString());
			this.ReleaseGameObject();
			yield break;
		}

		// With no game yet, the save's descriptor feeds the game info, so CreateGame takes the
		// galaxy from the save.
		if (null == this.Game)
		{
			this.GameInfo.LoadGameSaveDescriptor(gameSaveDescriptor);
			this.CreateGame();
			while (null != this.galaxyGenerator)
			{
				yield return null;
				// Update is called here so that the generator's completion is taken and
				// galaxyGenerator is cleared; without it the loop would not end.
				this.Update();
			}

			// A failed or cancelled generation leaves no game, and the load stops.
			if (null == this.Game)
				yield break;
		}

		try
		{
			// The game info is read before the game, and any failure releases the partly read
			// game.
			this.ReadGameInfo(document);

			XmlNode gameNode = document.SelectSingleNode(Game.XPath);
			if (null != gameNode)
			{
				using (XmlReader reader = new XmlNodeReader(gameNode))
				{
					reader.MoveToContent();
					this.Game.ReadXml(reader);
				}
			}
		}
		catch (Exception exception)
		{
			Diagnostics.LogError("[GameManager] LoadGameAsync: cannot read the game.", exception.ToString());
			this.ReleaseGameObject();
		}
	}

	/// <summary>
	/// Bound to a save, the renewed game info is the one the save holds (galaxy configuration and
	/// generation, settings, turn), so that the lobby opens the seats and the galaxy is made again.
	/// </summary>
	public void ReleaseGame(GameSaveDescriptor gameSaveDescriptor = null)
	{
		this.ReleaseGameObject();
		// Nothing from the previous game survives: game, values and game info are all replaced.
		this.values.Clear();
		this.GameInfo = (null != gameSaveDescriptor) ? new GameInfo(gameSaveDescriptor) : new GameInfo();
		if (null != gameSaveDescriptor && null != gameSaveDescriptor.Binary)
		{
			try
			{
				// A save that does not read leaves the fresh info built from the descriptor.
				this.ReadGameInfo(GameManager.LoadGameSave(gameSaveDescriptor));
			}
			catch (Exception exception)
			{
				Diagnostics.LogError("[GameManager] ReleaseGame: cannot read the game save.", exception.ToString());
			}
		}
	}

	/// <summary>
	/// Writes the game info and the game, compressed, into a save descriptor with the session; the
	/// descriptor is written to the file unless the save stays in memory only, and is kept by the
	/// game info when the save is kept in memory. An auto save is named in the given directory,
	/// after the turn when incremental.
	/// </summary>
	public IEnumerator SaveGameAsync(string fileName, GameSaveOptions options, GameSaveDescriptor gameSaveDescriptor = null)
	{
		Diagnostics.Assert(null != this.Game, "[GameManager] SaveGameAsync: there is no game to save.");
		// The first step only yields, so the save starts on the caller's next iteration.
		yield return null;

		// For an auto save, fileName is a directory. For example "Save Files/Auto Saves" with
		// Incremental at turn 12 gives "Save Files/Auto Saves/AutoSave 12", stored as "AutoSave
		// 12.sav"; without Incremental each auto save overwrites "AutoSave.sav".
		if (GameSaveOptions.AutoSave == (options & GameSaveOptions.AutoSave))
			fileName = System.IO.Path.Combine(fileName, "AutoSave" + ((GameSaveOptions.Incremental == (options & GameSaveOptions.Incremental)) ? " " + this.GameInfo.Turn : string.Empty));

		MemoryStream stream = new MemoryStream();
		XmlWriterSettings settings = new XmlWriterSettings {Indent = false};
		using (XmlWriter writer = XmlWriter.Create(stream, settings))
		{
			writer.WriteStartElement("GameSave");
			this.GameInfo.WriteOuterXml(writer);
			this.Game.WriteOuterXml(writer);
			writer.WriteEndElement();
		}

		if (null == gameSaveDescriptor)
			gameSaveDescriptor = new GameSaveDescriptor();
		gameSaveDescriptor.Title = System.IO.Path.GetFileNameWithoutExtension(fileName);
		gameSaveDescriptor.Version = Application.Version;
		// The uncompressed XML bytes are compressed into the descriptor; LoadGameSave reverses
		// this.
		gameSaveDescriptor.Binary = StreamExtension.Compress(new MemoryStream(stream.ToArray()));
		ISessionManagementService sessionManagementService = _Services.GetService<ISessionManagementService>();
		if (null != sessionManagementService)
			gameSaveDescriptor.Session = sessionManagementService.Session;
		// Memory and MemoryOnly both keep the descriptor in the game info.
		if (0 != (options & (GameSaveOptions.Memory | GameSaveOptions.MemoryOnly)))
			this.GameInfo.LoadGameSaveDescriptor(gameSaveDescriptor);

		if (GameSaveOptions.MemoryOnly != (options & GameSaveOptions.MemoryOnly))
		{
			string directory = System.IO.Path.GetDirectoryName(fileName);
			if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
				Directory.CreateDirectory(directory);
			// The extension is added here, so fileName comes without one.
			gameSaveDescriptor.FileName = fileName + GameManager.GameSaveFileExtension;
			using (Stream file = File.Create(gameSaveDescriptor.FileName))
				new XmlSerializer(typeof(GameSaveDescriptor)).Serialize(file, gameSaveDescriptor);
		}
	}

	public bool TryGetValue<T>(StaticString key, out T value)
	{
		object result;
		// A key that is missing, or whose value is not a T, gives false and default(T).
		if (this.values.TryGetValue(key, out result) && result is T)
		{
			value = (T) result;
			return true;
		}
		value = default(T);
		return false;
	}

	public override void UnloadGame()
	{
		base.UnloadGame();

		if (null != this.Game)
		{
			// The controllers may be null if LoadGame never ran.
			if (null != this.Game.VictoryController)
				this.Game.VictoryController.UnloadGame();
			if (null != this.Game.Rankings)
				this.Game.Rankings.UnloadGame();
		}
	}

	protected override IEnumerator BindServices()
	{
		// The game info exists before the services are registered, so CreateGame and ReleaseGame
		// find one.
		this.GameInfo = new GameInfo();
		_Services.AddService<IGameService>(this);
		_Services.AddService<IGameManagementService>(this);
		return base.BindServices();
	}

	/// <summary>
	/// The galaxy generator runs on a worker thread; its result is taken here, on the main loop.
	/// </summary>
	protected virtual void Update()
	{
		RunWorkerCompletedEventArgs completed;
		// The completion is taken and cleared under the lock and handled outside it, so each
		// completion is handled once.
		lock (this.galaxyGeneratorLock)
		{
			completed = this.galaxyGeneratorCompleted;
			this.galaxyGeneratorCompleted = null;
		}

		if (null == completed)
			return;

		this.galaxyGenerator.Dispose();
		this.galaxyGenerator = null;

		// A result is used only when the worker neither failed nor was cancelled.
		GalaxyGeneratorResult result = (null == completed.Error && !completed.Cancelled) ? completed.Result as GalaxyGeneratorResult : null;
		if (null != result && null != result.Galaxy)
		{
			this.Game = new Game();
			this.Game.Galaxy = result.Galaxy;
			// One empire a player of the session; the launch makes those not allocated yet.
			this.Game.Galaxy.Empires = new Empire[_Services.GetService<ISessionService>().Players.Count];
			this.Game.FSM.StateBegun += this.Game_StateBegun;
			this.Game.SteamStatisticsTracker = new SteamStatisticsTracker();
			this.Game.AchievementManager = new AchievementManager();
			if (null != result.GalaxyNode)
				this.GameInfo.GalaxyGeneration = result.GalaxyNode.OuterXml;
		}

		// The worker's error comes first. Without one, a missing galaxy that was not cancelled
		// gives an InvalidOperationException, and a cancellation gives no error but Cancelled set.
		CreateGameCompletedEventArgs e = new CreateGameCompletedEventArgs(result, completed.Error ?? ((null == result || null == result.Galaxy) && !completed.Cancelled ? new InvalidOperationException("The galaxy generation has failed.") : null), completed.Cancelled);
		if (null != this.CreateGameCompleted)
			this.CreateGameCompleted(this, e);
	}

	private void GalaxyGenerator_ProgressChanged(object sender, ProgressChangedEventArgs e)
	{
		if (null != this.ProgressChanged)
			this.ProgressChanged(this, e);
	}

	private void GalaxyGenerator_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
	{
		// This runs on the worker's side and only stores the arguments; all game work waits for
		// Update.
		lock (this.galaxyGeneratorLock)
			this.galaxyGeneratorCompleted = e;
	}

	private void Game_StateBegun(State state)
	{
		GameManager.EventHandler handler = null;
		// Main begins the turn, FinishTurn_Open finishes it, EndTurn ends it and Transition has
		// ended it; any other state raises nothing.
		if (state is GameState_Main)
			handler = this.TurnBegun;
		else if (state is GameState_FinishTurn_Open)
			handler = this.TurnFinishing;
		else if (state is GameState_EndTurn)
			handler = this.TurnEnding;
		else if (state is GameState_Transition)
			handler = this.TurnEnded;

		if (null != handler)
			handler(this);
	}

	private static XmlDocument LoadGameSave(GameSaveDescriptor gameSaveDescriptor)
	{
		XmlDocument document = new XmlDocument();
		// The save is uncompressed whole into memory and parsed without resolving external
		// resources; bad data throws, and every caller catches it.
		document.XmlResolver = null;
		using (MemoryStream stream = new MemoryStream(StreamExtension.Uncompress(new MemoryStream(gameSaveDescriptor.Binary))))
			document.Load(stream);
		return document;
	}

	private void ReadGameInfo(XmlDocument document)
	{
		// A document without game info leaves the current game info as it is.
		XmlNode gameInfoNode = document.SelectSingleNode(GameInfo.XPath);
		if (null != gameInfoNode)
		{
			using (XmlReader reader = new XmlNodeReader(gameInfoNode))
			{
				reader.MoveToContent();
				this.GameInfo.ReadXml(reader);
			}
		}
	}

	private void ReleaseGameObject()
	{
		if (null != this.Game)
		{
			// The handler is detached before Dispose, so a disposed game raises no turn events
			// here.
			this.Game.FSM.StateBegun -= this.Game_StateBegun;
			this.Game.Dispose();
			this.Game = null;
		}
	}
	#endregion
}
