using System;
using UnityEngine;

public class ApplicationState_InGame : ApplicationState
{
	#region Properties

	public static StaticString Name
	{
		get;
		private set;
	}

	public IGameManagementService GameManagementService
	{
		get;
		private set;
	}

	public ISessionManagementService SessionManagementService
	{
		get;
		private set;
	}

	protected override string RichPresenceStatus
	{
		get
		{
			return "%RichPresenceInGame";
		}
	}
	
	#endregion

	#region Methods

	public ApplicationState_InGame()
		: base(ApplicationState_InGame.Name)
	{ }

	static ApplicationState_InGame()
	{
		ApplicationState_InGame.Name = new StaticString("ApplicationState_InGame");
	}

	public override void Begin(params object[] parameters)
	{
		#if !BYPASS_SESSION_PRECONDITIONS
		bool ensures = true;
		#endif

		base.Begin(parameters);
		
		Diagnostics.Log("[ApplicationState_InGame] Begin");

		this.SessionManagementService = _Services.GetService<ISessionManagementService>();
		Diagnostics.Assert(null != this.SessionManagementService);
		Diagnostics.Assert(ensures == this.SessionManagementService.Ready);
		this.SessionManagementService.Session.SessionClosed +=
			new EventHandler(this.Session_SessionClosed);

		this.GameManagementService = _Services.GetService<IGameManagementService>();
		Diagnostics.Assert(null != this.GameManagementService);
		Diagnostics.Assert(ensures == this.GameManagementService.Ready);
		this.GameManagementService.Game.FSM.PostStateChange(GameState_Begin.Name);
	}

	public override void End(bool abort)
	{
		base.End(abort);
		this.SessionManagementService.Session.SessionClosed -=
			new EventHandler(this.Session_SessionClosed);
		Application.UnloadGame();
    }
	
	public override void Run()
	{
		this.GameManagementService.Game.FSM.Update();
	}

	private void Session_SessionClosed(object sender, EventArgs e)
	{
		Application.Instance.FSM.PostStateChange(ApplicationState_EndGame.Name);
	}

	#endregion
}
