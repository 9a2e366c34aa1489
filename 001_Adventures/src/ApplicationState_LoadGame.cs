using System.Collections;
using UnityEngine;

/// <summary>
/// Application state that loads the downloaded save and then moves on to launching the game, or
/// back out of the game on failure.
/// </summary>
public class ApplicationState_LoadGame : ApplicationState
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

	protected IGameManagementService GameManagementService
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

	public ApplicationState_LoadGame() : base(ApplicationState_LoadGame.Name)
	{ }

	static ApplicationState_LoadGame()
	{
		ApplicationState_LoadGame.Name = new StaticString("ApplicationState_LoadGame");
	}

	public override void Begin(params object[] parameters)
	{
		base.Begin(parameters);

		// NOTE: previously check that binaries are present, and assumed they would be with no other surprise further down.
		this.GameManagementService = _Services.GetService<IGameManagementService>();
		Diagnostics.Assert(null != this.GameManagementService);
		Diagnostics.Assert(null != this.GameManagementService.GameInfo);
		Diagnostics.Assert(null != this.GameManagementService.GameInfo.GameSaveDescriptor);

		// Prepare the load routine itself.
		this.coroutine = Coroutine.StartCoroutine(this.RunAsync());
	}

	public override void End(bool abort)
	{
		base.End(abort);

		this.coroutine = null;
	}

	public override void Run()
	{
		// NOTE: coroutine should always be != null
		this.coroutine.Run();

		// If the coroutine has reached its end...
		if (this.coroutine.Finished)
		{
			// If the game could not be loaded.
			if (null == this.GameManagementService.Game)
			{
				Diagnostics.LogError("[ApplicationState_LoadGame] RunAsync: game is null, serialization must have failed.");
				Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name);
			}
			// Otherwise, move on to launching game.
			else
			{
				Application.Instance.FSM.PostStateChange(ApplicationState_LaunchGame.Name);
			}
			return;
		}
	}

	private IEnumerator RunAsync()
	{
		// The coroutine only finishes once the asynchronous load has run to its end, so Run checks
		// Game after that and not before.
		yield return this.GameManagementService.LoadGameAsync(this.GameManagementService.GameInfo.GameSaveDescriptor);

		// Sanity check in case serialization failed.
		if (null == this.GameManagementService.Game)
		{
			// A null Game here is what Run reads as a failed load, and it leads to
			// ApplicationState_OutGame instead of ApplicationState_LaunchGame.
			yield break;
		}
		else {
			// The launch state indexes into Empires for every player, so it must exist after a
			// successful load.
			Diagnostics.Assert(null != this.GameManagementService.Game.Galaxy.Empires);
		}
	}

	#endregion
}
