/// <summary>
/// Game-over state that, on entry, asks the local player whether to keep playing. It looks up the
/// victory descriptor of the local player's empire and opens the continue panel with a victory or
/// defeat title. When a service or the descriptor is missing, it falls back to a generic OK/cancel
/// requester.
/// </summary>
public class GameState_Victory : GameState
{
  #region Fields

  #endregion

  #region Constructors

  public GameState_Victory(): base(Serial, Name)
  { }

  static GameState_Victory()
  {
    Serial = GameState.GameOver;
    Name = new StaticString("GameState_Victory");
  }

  #endregion

  #region Class data

  public static short Serial { get; private set; }

  public static StaticString Name { get; private set; }

  #endregion

  #region FSM methods

  public override void Begin(params object[] parameters)
  {
    base.Begin(parameters);

    var gameService = _Services.GetService<IGameService>();
    var sessionService = _Services.GetService<ISessionService>();
    bool shallContinueHostMode = false;

    if (gameService != null && sessionService != null)
    {
      var descriptor = VictoryController.GetVictoryDescriptor(sessionService.LocalPlayer.Empire);
      if (descriptor != null)
      {
        // Any other descriptor type takes the defeat branch, which shows the defeat title and
        // commits no statistics.
        if (descriptor.Type == VictoryController.Victory)
        {
          shallContinueHostMode = true;

          ContinuePanel.Instance.Request("%VictoryShallContinueTitle", Application.Instance.gameObject, descriptor);

          //leave here. if the player chooses to quit, he still should be able to see the final stat on steam.
          _Services.GetService<ISteamAchievementService>().CommitGameStatistics();
        }
        else
        {
          shallContinueHostMode = true;
          ContinuePanel.Instance.Request("%DefeatShallContinueTitle", Application.Instance.gameObject, descriptor);
        }
      }
    }

    // This runs when either service is absent or no descriptor exists; the requester's two answers
    // are routed to the named callback methods.
    if (false == shallContinueHostMode)
    {
      RequesterPanel.Instance.Request(
          "%EndShallContinueTitle",
          Application.Instance.gameObject,
          "%EndContinueOkTitle",
          "%EndContinueCancelTitle",
          AGEmanager.Instance.FindDynamicTexture("menuOKGreen", false),
          AGEmanager.Instance.FindDynamicTexture("menuCancel", false),
          "OnVictoryContinuePlayingCB",
          "OnVictoryStopPlayingCB");
    }
  }
  #endregion
}
