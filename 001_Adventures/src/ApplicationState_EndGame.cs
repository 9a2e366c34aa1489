/// <summary>
/// Leaves a finished game: Begin releases the loaded game and then the session through their
/// management services, and then asks the view service to switch to the end-game view, passing on
/// the parameters Begin received.
/// </summary>
public class ApplicationState_EndGame : ApplicationState
{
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
			return "%RichPresenceEndGameMenu";
		}
	}

	#endregion

	#region Methods

	public ApplicationState_EndGame()
		: base(ApplicationState_EndGame.Name)
	{ }

	/// <summary>
	/// The static constructor sets Name before any instance exists, so the instance constructor can
	/// pass it to the base class.
	/// </summary>
	static ApplicationState_EndGame()
	{
		ApplicationState_EndGame.Name = new StaticString("ApplicationState_EndGame");
	}

	public override void Begin(params object[] parameters)
	{
		base.Begin(parameters);

		// Release the game loaded.
		IGameManagementService gameManagementService = _Services.GetService<IGameManagementService>();
		Diagnostics.Assert(null != gameManagementService);
		ISessionManagementService sessionManagementService = _Services.GetService<ISessionManagementService>();
		Diagnostics.Assert(null != sessionManagementService);
		gameManagementService.ReleaseGame();
		sessionManagementService.ReleaseSession();

		IViewService viewService = _Services.GetService<IViewService>();
		Diagnostics.Assert(null != viewService, "Unable to get the view service.");

		// Posted only after both release calls have returned.
		viewService.PostViewChange("EndGameView", parameters);
	}

	#endregion
}
