/*
 * Base for full-screen modal panels that share one static stack. Show hides the panel on top,
 * pushes this one, starts its fade and scale-in animations and turns on background blur. Hide pops
 * the stack and re-shows the panel beneath. It then either hides at once or plays the animations
 * backwards, and Update finishes the hide when they complete. Init must be called before any panel
 * is shown or hidden, and Load before Show, because Load caches the control and modifiers.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A generic modal panel base class
/// </summary>
public abstract class _ModalPanel : MonoBehaviour
{
    /// <summary>
    /// Shared by every modal panel; the top entry is the one currently shown, and the ones below
    /// were hidden by StackHide.
    /// </summary>
    static protected Stack<_ModalPanel> panelStack;
    public static AGErenderCamera BackgroundGUICamera = null;

    protected AGEcontrol backdropScreen;
    protected AGEcontrol contentPanel;

    protected AGEmodifierAlpha alphaModifier;
    protected AGEmodifierRendererScale scaleModifier;
    /// <summary>
    /// True while a reversed fade or scale animation plays after Hide; Update then calls DoHide
    /// when one completes.
    /// </summary>
    protected bool isDefferedClosing = false;

    public float ModifierTime = 0.2f;
    /// <summary>
    /// When true, Show turns on blur behind the panel; DoHide turns it off only when the stack is
    /// empty.
    /// </summary>
    protected bool doBlur = true;

    public static _ModalPanel CurrentModalPanel
    {
        get
        {
            if (null != panelStack && 0 < panelStack.Count)
            {
                return panelStack.Peek();
            }

            return null;
        }
    }

    public bool CanCloseWhenBacking { get; protected set; }
    public AGEcontrol AGEcontrol { get; private set; }
    public bool IsGameLoaded { get; private set; }

    public static void Init()
    {
        panelStack = new Stack<_ModalPanel>();
    }

    public virtual void Load()
    {
		CanCloseWhenBacking = true;
		IsGameLoaded = false;

        AGEcontrol = GetComponent<AGEcontrol>();
        alphaModifier = GetComponent<AGEmodifierAlpha>();
        scaleModifier = GetComponent<AGEmodifierRendererScale>();

        if (alphaModifier)
        {
            alphaModifier.Duration = ModifierTime;
        }

        if (scaleModifier)
        {
            scaleModifier.Duration = ModifierTime;
            scaleModifier.StartScale = 0.5f;
            scaleModifier.EndScale = 1.0f;
        }

        // find backdrop screen & contentpanel
        AGEcontrol[] controls = GetComponentsInChildren<AGEcontrol>();

        foreach (AGEcontrol control in controls)
        {
            if (control.name.EndsWith("BackdropScreen"))
            {
                backdropScreen = control;
            }
            else if (control.name.EndsWith("ContentPanel"))
            {
                contentPanel = control;
            }
        }
    }

    public virtual void LoadGame()
    {
        // Each LoadGame must be paired with an UnloadGame before the next one.
        Diagnostics.Assert(IsGameLoaded == false, "[_ModalPanel] LoadGame: game was already loaded, did you consider calling 'UnloadGame' already?");

        IsGameLoaded = true;
    }

    public virtual void UnloadGame()
    {
        // Hide(true) skips the closing animation, so the panel is gone before the game unloads.
        Hide(true);

        if (IsGameLoaded)
        {
            IsGameLoaded = false;
        }
    }

    public virtual void Show(params object[] parameters)
	{
        // Acts only when the panel is hidden or still fading out, so showing an already visible
        // panel does nothing; a panel caught mid fade-out has its animations reset and is pushed
        // again.
        if (null != AGEcontrol && (false == AGEcontrol.Visible || isDefferedClosing))
        {
            // cancel deferred hide.
            CancelDeferredHide();

            // hide the current panel.
            if (CurrentModalPanel != null)
            {
                CurrentModalPanel.StackHide();
            }

            // push this panel on the stack.
            panelStack.Push(this);

            // lose focus on the current control.
            if (global::AGEcontrol.FocusedControl != null)
            {
                global::AGEcontrol.FocusedControl.LoseFocus();
            }

            // start animation
            if (null != alphaModifier && alphaModifier.enabled)
            {
                alphaModifier.StartAnimation();
            }

            if (null != scaleModifier && scaleModifier.enabled)
            {
                scaleModifier.StartAnimation();
            }

            // enable the controls
            AGEcontrol.Enable = true;
            AGEcontrol.Visible = true;

            // enable blur.
            if (doBlur)
            {
                BackgroundGUICamera.Blur(true);
            }

            // The panel always covers the whole screen and is resized at each Show.
            AGEcontrol.Position = new Rect(0, 0, Screen.width, Screen.height);
        }
    }

    public virtual void Hide(bool instant = false)
	{
        // hide the panel only when visible.
        if (null != AGEcontrol && AGEcontrol.Visible)
        {
            // you can't interact with it while it's disappearing.
            AGEcontrol.Enable = false;

            // Pops the top entry and re-shows whatever is then on top through StackShow.
            if (panelStack.Contains(this))
            {
                // remove from the stack
                panelStack.Pop();

                // show the previous panel on the stack.
                if (CurrentModalPanel != null)
                {
                    CurrentModalPanel.StackShow();
                }
            }

            if (instant)
            {
                DoHide();
            }
            else
            {
                if (null != alphaModifier && alphaModifier.enabled)
                {
                    isDefferedClosing = true;
                    alphaModifier.StartAnimationReverse();
                }

                if (null != scaleModifier && scaleModifier.enabled)
                {
                    isDefferedClosing = true;
                    scaleModifier.StartAnimationReverse();
                }

                // With no enabled modifier there is nothing to wait for, so the control is hidden
                // at once.
                if (false == isDefferedClosing)
                {
                    AGEcontrol.Visible = false;
                }
            }
        }
    }

    public virtual void HandleBackRequest()
    {
    }

    /// <summary>
    /// Make this panel visible, because its child panel is about to hide. (cancel child panel's instant assigned.)
    /// </summary>
    public virtual void StackShow()
    {
        AGEcontrol.Visible = true;
    }

    /// <summary>
    /// Make this panel hide, because its child panel is about to show.
    /// </summary>
    public virtual void StackHide()
    {
        AGEcontrol.Visible = false;
    }

    // UNITY CALLBACKS

    protected virtual void Update()
    {
        if (isDefferedClosing)
        {
            // If the scale animation finishes first, DoHide clears the flag, so the alpha check
            // below doesn't hide a second time in the same frame.
            if (scaleModifier && scaleModifier.IsComplete())
            {
                DoHide();
            }

            if (isDefferedClosing && alphaModifier && alphaModifier.IsComplete())
            {
                DoHide();
            }
        }
    }

	protected virtual void DoHide()
	{
		AGEcontrol.Visible = false;
        isDefferedClosing = false;

        // Blur stays on while another modal panel remains stacked.
        if (panelStack.Count == 0)
        {
            BackgroundGUICamera.Blur(false);
        }
	}

    /// <summary>
    /// Resets both modifiers so that a reshow restarts their animations from the beginning.
    /// </summary>
    protected void CancelDeferredHide()
    {
        isDefferedClosing = false;

        if (scaleModifier)
        {
            scaleModifier.Reset();
        }

        if (alphaModifier)
        {
            alphaModifier.Reset();
        }
    }
}
