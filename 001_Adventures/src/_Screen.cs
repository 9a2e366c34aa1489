/*
 * Base class for full screens that show and hide through optional alpha and scale animations on
 * the same GameObject, and that start or stop ambiance and music. Screens whose animation is
 * running are kept in the shared static ActiveTransitions list. CheckTransitionOver detects when
 * an animation has ended and finishes a pending hide. Hide(true), or having no usable modifier,
 * skips the animation and completes the hide immediately.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class _Screen : _Behaviour
{
	#region Static Fields and Properties

	/// <summary>
	/// Shared by every screen. It starts null, so it has to be given a list before any screen
	/// shows, hides or asks about transitions.
	/// </summary>
	public static List<_Screen> ActiveTransitions = null;
	#endregion

	#region Static Methods

	public static bool IsScreenTransition()
	{
		// True while any screen is registered as animating.
		return ActiveTransitions.Count > 0;
	}

	/// <summary>
	/// Adds the screen once, even when both modifiers register it.
	/// </summary>
	public void RegisterTransition()
	{
		if (!ActiveTransitions.Contains(this))
			ActiveTransitions.Add(this);
	}

	public virtual void Load()
	{}

	public virtual void LoadGame()
	{
		Diagnostics.Assert(!this.IsGameLoaded, "[_Screen] LoadGame: game was already loaded, did you consider calling 'UnloadGame' already?");

		this.IsGameLoaded = true;
	}

	/// <summary>
	/// Hides the screen instantly, without animation, before clearing the loaded flag.
	/// </summary>
	public virtual void UnloadGame()
	{
		this.Hide(true);

		if (this.IsGameLoaded)
		{
			this.IsGameLoaded = false;
		}
	}

	//Called when the screen is visible again
	public virtual void Show(params object[] parameters)
	{
		if (null != this.AGEcontrol)
		{
			// Special case for transitions -> a screen hiding should not be in reverse
			if (this.AGEcontrol.Visible && ActiveTransitions.Contains(this))
				this.Hide(true);

			if (!this.AGEcontrol.Visible)
			{
				// Each enabled modifier plays forward. Both may run together, but the screen is
				// registered only once.
				if (this.alphaModifier != null && this.alphaModifier.enabled)
				{
					this.RegisterTransition();
					this.alphaModifier.StartAnimation();
				}

				if (this.scaleModifier != null && this.scaleModifier.enabled)
				{
					this.RegisterTransition();
					this.scaleModifier.StartAnimation();
				}

				// The control is shown immediately; the animations work on it while they play.
				this.AGEcontrol.Enable = true;
				this.AGEcontrol.Visible = true;

				//Need to be out of IsGameLoaded
				Diagnostics.Assert(null != AGEcontrol.AudioInterface);
				// The ambiance is always started, while music and layered music depend on the
				// public flags.
				ambianceEvent = AGEcontrol.AudioInterface.PlayAmbiance(AmbianceEventName);
				if (MusicEnable)
					AGEcontrol.AudioInterface.PlayMusic((int)MusicCue);
				if (StartLayeredMusic)
				{
					AGEcontrol.AudioInterface.PlayLayeredMusic(LayeredMusicName);
					AGEcontrol.AudioInterface.SetLayerSystemState(ActivatedLayers);
				}
			}
			else
			{
				// Showing an already visible screen only logs a warning.
				Diagnostics.LogWarning("Cannot show screen"+ this.name +" : already visible");
			}
		}
	}

	public virtual void Hide(bool instant = false)
	{
		if ((null != this.AGEcontrol) && (this.AGEcontrol.Visible))
		{
			// Input is turned off at once, even when the fade-out is still playing.
			this.AGEcontrol.Enable = false;
			AGEcontrol.ClearFocus();

			// An instant hide also removes the screen from ActiveTransitions, so a reverse
			// animation still in progress no longer counts as a transition.
			if (instant)
			{
				this.AGEcontrol.Visible = false;
				if (ActiveTransitions.Contains(this))
					ActiveTransitions.Remove(this);
				this.FinishHide();
			}
			else
			{
				// The modifiers play in reverse, and the control stays visible until
				// CheckTransitionOver finds the animation has ended.
				if (this.alphaModifier != null && this.alphaModifier.enabled)
				{
					this.RegisterTransition();
					this.alphaModifier.StartAnimationReverse();
				}

				if (this.scaleModifier != null && this.scaleModifier.enabled)
				{
					this.RegisterTransition();
					this.scaleModifier.StartAnimationReverse();
				}

				// A modifier that is present but disabled starts no animation and counts
				// as missing here. In that case the screen is hidden at once.
				if ((this.alphaModifier == null || !this.alphaModifier.enabled) && (this.scaleModifier == null || !this.scaleModifier.enabled))
				{
					// If there isn't any transition, instant hide
					this.AGEcontrol.Visible = false;
					this.FinishHide();
				}
			}
		}
	}

	//Called when the screen is enabled
	public virtual void Enable()
	{
		if ((null != this.AGEcontrol) && (!this.AGEcontrol.Enable))
			this.AGEcontrol.Enable = true;
	}

	//Called when the screen is disabled
	public virtual void Disable()
	{
		if ((null != this.AGEcontrol) && (this.AGEcontrol.Enable))
			this.AGEcontrol.Enable = false;
	}

	/// <summary>
	/// The screen enters shrinking from twice its size to normal.
	/// </summary>
	public void SetScaleUp()
	{
		if (scaleModifier != null)
		{
			this.scaleModifier.StartScale = 2.0f;
			this.scaleModifier.EndScale = 1.0f;
		}
	}

	/// <summary>
	/// The screen enters growing from half its size to normal.
	/// </summary>
	public void SetScaleDown()
	{
		if (scaleModifier != null)
		{
			this.scaleModifier.StartScale = 0.5f;
			this.scaleModifier.EndScale = 1.0f;
		}
	}

	// Called when the menu back key is pressed
	public virtual void MenuBack()
	{}

	public virtual void OnResolutionChanged(Resolution resolution)
	{}

	/// <summary>
	/// Returns true when an animation has ended or never started. When that animation was playing
	/// in reverse, it also completes the hide.
	/// </summary>
	public virtual bool CheckTransitionOver()
	{
		bool transitionForceOver = false;

		// Transition completed by AnimationEndedEvent
		if (this.scaleModifier)
		{
			// The scale modifier is checked first. The alpha modifier is checked only when the
			// scale one has not already ended the transition.
			if (this.scaleModifier.IsComplete() || !this.scaleModifier.IsStarted())
			{
				if (this.scaleModifier.IsReverse())
				{
					this.AGEcontrol.Visible = false;
					this.FinishHide();
				}
				transitionForceOver = true;
			}
		}

		// The Unity object test also treats a destroyed modifier as missing.
		if (this.alphaModifier && !transitionForceOver)
		{
			if (this.alphaModifier.IsComplete() || !this.alphaModifier.IsStarted())
			{
				if (this.alphaModifier.IsReverse())
				{
					this.AGEcontrol.Visible = false;
					this.FinishHide();
				}
				transitionForceOver = true;
			}
		}

		return transitionForceOver;
	}

	#endregion

	#region Fields and Properties

	public AGEcontrol AGEcontrol { get; private set; }
	public bool IsGameLoaded { get; protected set; }

	#endregion

	#region Methods

	protected override void Awake()
	{
		base.Awake();

		// The control and modifiers are taken from this GameObject, and either modifier may be
		// absent.
		this.AGEcontrol = base.GetComponent<AGEcontrol>();
		this.alphaModifier = base.GetComponent<AGEmodifierAlpha>();
		this.scaleModifier = base.GetComponent<AGEmodifierRendererScale>();

		if(this.alphaModifier)
		{
			// ModifierTime overrides the duration of each modifier found.
			this.alphaModifier.Duration = this.ModifierTime;
		}
		if(this.scaleModifier)
		{
			this.scaleModifier.Duration = this.ModifierTime;
		}
	}

	protected virtual void FinishHide()
	{
		// Music is stopped only when this screen plays music.
		if(this.MusicEnable)
			AGEcontrol.AudioInterface.StopMusic((int)MusicCue);
    }

	protected virtual void Update()
	{
	}

	#endregion

	#region Private attributes

	public string AmbianceEventName;

	/// <summary>
	/// Handle to the ambiance started by Show.
	/// </summary>
	protected FMOD.Event ambianceEvent;


	// Mannage the music
	public bool MusicEnable;

	public AudioProperties.CueIds MusicCue;

	public bool StartLayeredMusic;
	public string LayeredMusicName;
	/// <summary>
	/// Layer states passed on when layered music starts.
	/// </summary>
	public string[] ActivatedLayers;

	// Allow to setup a global duration (not apply opposite of a modifierTime = 0)
	public float ModifierTime = 1.0f;

	protected AGEmodifierAlpha alphaModifier;
	
	protected AGEmodifierRendererScale scaleModifier;

	#endregion
}
