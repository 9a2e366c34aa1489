using System.Collections;

using static NetworkMessage;

/// <summary>
/// Turn transition state: the host autosaves and brings pending connections back into sync, while
/// clients wait for the host's sync signal.
/// </summary>
public class GameState_Transition : GameState
{
  #region Fields

  private Coroutine coroutine;
  private bool autoSave = true;

  #endregion

  #region Constructors

  public GameState_Transition()
      : base(Serial, Name)
  { }

  static GameState_Transition()
  {
    Serial = GameServerStates.Transition;
    Name = new StaticString("GameState_Transition");
  }

  #endregion

  #region Class data

  public static short Serial
  {
    get;
    private set;
  }

  public static StaticString Name
  {
    get;
    private set;
  }

  #endregion

  #region Instance data

  /// <summary>
  /// Set elsewhere when the host's game info arrives; cleared on End so the next transition waits
  /// again.
  /// </summary>
  public static bool GameInfoSynced { get; set; }

  #endregion

  #region FSM methods

  public override void Begin(params object[] parameters)
  {
    base.Begin(parameters);

    // Default behavior is to auto save when entering a transition state.
    if (parameters.Length > 0 &&
      parameters[0] is bool)
    {
      autoSave = (bool)parameters[0];
    }
    else
    {
      autoSave = true;
    }

    // The coroutine is advanced manually from Run; the state posts BeginTurn_Pending only once it
    // has finished.
    coroutine = Coroutine.StartCoroutine(RunAsync());
  }

  public override void End(bool abort)
  {
    base.End(abort);

    GameInfoSynced = false;
  }

  public override void Run()
  {
    coroutine.Run();

    if (coroutine.Finished)
    {
      Game.FSM.PostStateChange(GameState_BeginTurn_Pending.Name);
    }
  }

  private IEnumerator RunAsync()
  {
    const bool kAssert = true;

    var sessionManagementService = _Services.GetService<ISessionManagementService>();
    Diagnostics.Assert(null != sessionManagementService);
    Diagnostics.Assert(kAssert == sessionManagementService.Ready);

    if (sessionManagementService.Session.Hosting)
    {
      // The real code is in a separate enumerator to help debugging.
      yield return HostRunAsync();
    }
    else
    {
      yield return ClientRunAsyc();
    }
  }

  private IEnumerator HostRunAsync()
  {
    const bool kAssert = true;

    var sessionManagementService = _Services.GetService<ISessionManagementService>();
    Diagnostics.Assert(null != sessionManagementService);
    Diagnostics.Assert(kAssert == sessionManagementService.Ready);

    var gameManagementService = _Services.GetService<IGameManagementService>();
    Diagnostics.Assert(null != gameManagementService);
    Diagnostics.Assert(kAssert == gameManagementService.Ready);

    Diagnostics.Assert(kAssert == sessionManagementService.Session.Hosting);

    if (autoSave)
    {
      // Memory keeps the local save in memory; the message sent to remote players below leaves
      // this flag out.
      var saveOptions = GameSaveOptions.AutoSave | GameSaveOptions.Incremental | GameSaveOptions.Memory;

      // We are going to freeze the game here while we save it to disk.
      var savingCoroutine = Coroutine.StartCoroutine(gameManagementService.SaveGameAsync(
          gameManagementService.AutoSaveGameDirectory,
          saveOptions
      ));

      // Finish runs the whole save synchronously, so the save is complete before any message
      // refers to it.
      savingCoroutine.Finish();
    }

    // LAN sessions skip remote save sync and pending-connection handling entirely.
    if (sessionManagementService.Session.SessionMode == SessionMode.LAN)
    {
      yield break;
    }

    // Give some time for the game manager to broadcast the saving message.
    yield return null;

    var networkManagementService = _Services.GetService<INetworkManagementService>();
    Diagnostics.Assert(null != networkManagementService);
    Diagnostics.Assert(kAssert == networkManagementService.Ready);

    foreach (var player in sessionManagementService.Session.Players)
    {
      if (null == player)
      {
        continue;
      }

      if (null == player.NetworkConnection)
      {
        // Not an error, player is local.
        continue;
      }

      if (string.IsNullOrEmpty(player.Transition))
      {
        // Only pending connections need serialization of the save file. Remote players can load the save file from disk.
        if (player.IsLocal)
        {
          continue;
        }

        // Players without a transition get the autosave options so they can load the save from
        // their own disk.
        NetworkMessage.RemoteGameSaveMessage remoteGameSaveMessage = new NetworkMessage.RemoteGameSaveMessage();
        remoteGameSaveMessage.GameSaveDescriptor = gameManagementService.GameInfo.GameSaveDescriptor;
        remoteGameSaveMessage.GameSaveOptions = GameSaveOptions.AutoSave | GameSaveOptions.Incremental;

        networkManagementService.SendP2PMessage(player.NetworkConnection.SteamID, remoteGameSaveMessage);
      }
      else
      {
        switch (player.Transition)
        {
          default:
            {
              break;
            }
          case "PendingConnection":
            {
              // Pending connections get the save descriptor itself, which serializes the save for
              // them.
              var gameSaveMessage = new NetworkMessage.GameSaveMessage();
              gameSaveMessage.GameSaveDescriptor = gameManagementService.GameInfo.GameSaveDescriptor;

              networkManagementService.SendP2PMessage(player.NetworkConnection.SteamID, gameSaveMessage);

              break;
            }
        }
      }
    }

    // Give some time for the players to load.
    yield return null;

    bool synchronized = false;

    // Polls every 0.5 s until no player is left with a PendingConnection transition, or until the
    // session closes.
    while (sessionManagementService.Session.Opened && false == synchronized)
    {
      // Assume we are going to be in sync this time.
      synchronized = true;

      foreach (var player in sessionManagementService.Session.Players)
      {
        if (null == player)
        {
          continue;
        }

        if (null == player.NetworkConnection)
        {
          // Not an error, player is local.
          continue;
        }

        if (string.IsNullOrEmpty(player.Transition))
        {
          continue;
        }

        switch (player.Transition)
        {
          default:
            continue;
          case "PendingConnection":
            break;
        }

        // Because we know this player has a pending transition.
        synchronized = false;

        // Game states Initializing and Transition are the acknowledgement values from the remote
        // client. Clearing Transition removes the player from later passes.
        if (GameServerStates.Initializing == player.Replicated.GameState ||
          GameServerStates.Transition == player.Replicated.GameState)
        {
          Diagnostics.Log("[GameState_Transition] RunAsync: player with transition '" + player.Transition + "' has been acknowledged.");

          // The player is ready to take order from the gameserver, we need to invalidate this player now that he rejoined the session.

          player.IsHost = false;
          player.IsLocal = false;

          if(player.PlayerController != null)
          {
            player.PlayerController.Unbind();
          }

          // Any previous controller is unbound first so the empire is never bound to two
          // controllers.
          player.PlayerController = new RemotePlayerController(player);
          player.PlayerController.Bind(player.Empire);

          player.Transition = string.Empty;

          SessionManagementService.Session.InvalidatePlayer(player);
        }
      }

      //  Broadcast the new player state.
      var gameInfoSynced = NetworkMessage.GameInfoMessage.Pack(true);

      // The synced flag is broadcast on every pass, even when no player changed, so clients
      // waiting in ClientRunAsyc are released.
      SessionManagementService.Session.ForwardMessage(null, gameInfoSynced);

      // Wait a few before checking again.
      yield return Coroutine.WaitForSeconds(0.5f);
    }
  }

  private IEnumerator ClientRunAsyc()
  {
    // Blocks until the host's GameInfoMessage sets GameInfoSynced. This never times out.
    while (false == GameInfoSynced)
    {
      yield return Coroutine.WaitForSeconds(0.1f);
    }

    yield return null;
  }

  #endregion
}
