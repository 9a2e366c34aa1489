using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>
/// Base of the views under the ViewManager. A view is activated with its parameters, loads once
/// when it is first activated, and while focused drives the main camera through its camera
/// controller.
/// </summary>
public abstract class _View : _Behaviour, IView
{
	#region Fields
	private bool loading;
	#endregion

	#region Properties
	public bool Active { get; private set; }

	public virtual ICameraController CameraController
	{
		get { return null; }
	}

	public virtual int CullingMask
	{
		get { return -1; }
	}

	public bool Focused { get; private set; }

	public bool IsGameLoaded { get; private set; }

	public bool IsLoaded { get; private set; }

	public virtual StaticString LayerMaskName
	{
		get { return StaticString.Empty; }
	}

	public abstract StaticString Name { get; }

	public object[] Parameters { get; private set; }

	public bool Static { get; protected set; }

	protected ICameraService CameraService
	{
		get { return _Services.GetService<ICameraService>(); }
	}

	protected ISessionService SessionService
	{
		get { return _Services.GetService<ISessionService>(); }
	}
	#endregion

	#region Methods
	/// <summary>
	/// A view that is deactivated loses the focus first.
	/// </summary>
	public virtual void Activate(bool active, params object[] parameters)
	{
		if (!active && this.Focused)
			this.Focus(false);

		this.Active = active;
		this.Parameters = parameters;
		this.gameObject.SetActive(active);

		if (active && !this.IsLoaded && !this.loading)
			this.StartCoroutine(this.LoadAsync());
	}

	public virtual void Focus(bool focused)
	{
		this.Focused = focused;

		ICameraService cameraService = this.CameraService;
		if (null != cameraService)
		{
			cameraService.CameraController = focused ? this.CameraController : null;
			if (focused && 0 <= this.CullingMask && null != cameraService.Camera)
				cameraService.Camera.cullingMask = 1 << this.CullingMask;
		}
	}

	public virtual void LoadGame()
	{
		this.IsGameLoaded = true;
	}

	public virtual void UnloadGame()
	{
		this.IsGameLoaded = false;
	}

	/// <summary>
	/// Fades the music parameter from its value down to zero over the duration, in seconds.
	/// </summary>
	public void StartMusicFade(AudioProperties.ParameterIds parameterId, float duration)
	{
		this.StartCoroutine(this.MusicFade(parameterId, duration));
	}

	protected bool BackRequest()
	{
		return this.Focused && Input.GetKeyDown(KeyCode.Escape);
	}

	/// <summary>
	/// Runs once, from the first activation; the overrides call the base first.
	/// </summary>
	protected virtual IEnumerator Load()
	{
		return Enumerable.Empty<object>().GetEnumerator();
	}

	private IEnumerator LoadAsync()
	{
		this.loading = true;
		yield return this.StartCoroutine(this.Load());
		this.loading = false;
		this.IsLoaded = true;
	}

	private IEnumerator MusicFade(AudioProperties.ParameterIds parameterId, float duration)
	{
		IMusicService musicService = _Services.GetService<IMusicService>();
		if (null == musicService)
			yield break;

		float from = musicService.GetParameterValue(parameterId);
		for (float time = 0f; time < duration; time += Time.deltaTime)
		{
			musicService.SetParameterValue(parameterId, Mathf.Lerp(from, 0f, time / duration));
			yield return null;
		}
		musicService.SetParameterValue(parameterId, 0f);
	}
	#endregion
}
