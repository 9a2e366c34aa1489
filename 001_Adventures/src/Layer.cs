using UnityEngine;

/// <summary>
/// A layer of the galaxy view: shown at the zoom levels of its VisibilityBits, it fades in and out as the
/// zoom changes (Progress going from 0 to 1 over FadeDuration), and is loaded and unloaded with the game.
/// </summary>
public class Layer : MonoBehaviour
{
	#region Fields

	public float FadeDuration = 0.5f;

	public BitField VisibilityBits = new BitField();

	private int fadeDirection;

	#endregion

	#region Properties

	public GalaxyView GalaxyView { get; private set; }

	/// <summary>
	/// 0 when faded out, 1 when faded in.
	/// </summary>
	public float Progress { get; private set; }

	/// <summary>
	/// Whether the layer stays enabled once it has faded out.
	/// </summary>
	public bool KeepEnabledWhenFadeIsComplete { get; set; }

	#endregion

	#region Methods

	public virtual void Load(GalaxyView galaxyView)
	{
		this.GalaxyView = galaxyView;
	}

	public virtual void LoadGame()
	{
	}

	public virtual void UnloadGame()
	{
	}

	public void FadeIn()
	{
		this.fadeDirection = 1;
		this.enabled = true;
	}

	public void FadeOut()
	{
		this.fadeDirection = -1;
	}

	protected virtual void Fade()
	{
	}

	protected virtual void Update()
	{
		if (this.fadeDirection == 0)
		{
			return;
		}

		float step = (this.FadeDuration > 0f) ? Time.deltaTime / this.FadeDuration : 1f;
		this.Progress = Mathf.Clamp01(this.Progress + (step * this.fadeDirection));
		this.Fade();
		if (this.Progress == 0f || this.Progress == 1f)
		{
			if (this.Progress == 0f && !this.KeepEnabledWhenFadeIsComplete)
			{
				this.enabled = false;
			}

			this.fadeDirection = 0;
		}
	}

	#endregion
}
