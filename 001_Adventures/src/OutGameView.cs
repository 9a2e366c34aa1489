using System.Collections;
using UnityEngine;

/// <summary>
/// The view of the menus, out of any game. It loads its background scene from LevelNames while
/// active, which the end game view shares, and shows the main menu while focused.
/// </summary>
public class OutGameView : _View
{
	#region Fields
	public string[] LevelNames;

	private readonly StaticString name = new StaticString("OutGameView");
	private bool pendingScene;
	#endregion

	#region Constructors
	public OutGameView()
	{
		this.Static = true;
	}
	#endregion

	#region Properties
	public override StaticString Name
	{
		get { return this.name; }
	}

	public GameObject Scene { get; private set; }

	public bool SceneOrPendingScene
	{
		get { return null != this.Scene || this.pendingScene; }
	}
	#endregion

	#region Methods
	public override void Activate(bool active, params object[] parameters)
	{
		base.Activate(active, parameters);

		if (active)
			this.LoadScene();
		else
			this.UnloadScene(this);
	}

	/// <summary>
	/// The game and environment cameras are off while the view has focus, and its scene is on.
	/// </summary>
	public override void Focus(bool focused)
	{
		base.Focus(focused);

		ICameraService cameraService = _Services.GetService<ICameraService>();
		if (null != cameraService)
			cameraService.Camera.gameObject.SetActive(!focused);

		IEnvironmentService environmentService = _Services.GetService<IEnvironmentService>();
		if (null != environmentService)
			environmentService.Camera.gameObject.SetActive(!focused);

		if (null != this.Scene)
			this.Scene.SetActive(focused);

		IGuiService guiService = _Services.GetService<IGuiService>();
		if (null != guiService)
		{
			if (focused)
			{
				LoadingScreen loadingScreen;
				if (guiService.TryGetVallue<LoadingScreen>(LoadingScreen.Name, out loadingScreen))
					loadingScreen.Hide(false);

				guiService.Show("01_MainMenuScreen");
			}
			else
			{
				guiService.Hide(true);
			}
		}
	}

	public void LoadScene()
	{
		if (!this.SceneOrPendingScene && null != this.LevelNames && 0 < this.LevelNames.Length)
			this.StartCoroutine(this.LoadSceneAsync(this.LevelNames[Random.Range(0, this.LevelNames.Length)]));
	}

	/// <summary>
	/// The scene stays when the view that comes next shares it.
	/// </summary>
	public void UnloadScene(_View requester)
	{
		IViewService viewService = _Services.GetService<IViewService>();
		if (null != viewService)
		{
			IView next = viewService.PendingView;
			EndGameView endGameView = next as EndGameView;
			if ((next == this && requester != this) || (null != endGameView && endGameView.OutGameView == this))
				return;
		}

		this.pendingScene = false;
		if (null != this.Scene)
		{
			Object.Destroy(this.Scene);
			this.Scene = null;
		}
	}

	private IEnumerator LoadSceneAsync(string levelName)
	{
		this.pendingScene = true;
		AsyncOperation operation = UnityEngine.Application.LoadLevelAdditiveAsync(levelName);
		while (null != operation && !operation.isDone)
			yield return null;

		GameObject scene = GameObject.Find(levelName);
		if (!this.pendingScene)
		{
			if (null != scene)
				Object.Destroy(scene);
			yield break;
		}

		this.pendingScene = false;
		this.Scene = scene;
		if (null != this.Scene)
			this.Scene.SetActive(this.Focused);
	}
	#endregion
}
