using System;
using UnityEngine;

/// <summary>
/// Present an item that can be checked, and clicked to switch its state
/// </summary>

public class AGEcontrolToggle : AGEcontrol
{
	public bool State; // Defines if the toggle is checked or not. True is checked, false is not checked.
	public GameObject OnSwitchObject;
	public string OnSwitchMethod = string.Empty; // called when switched
	public string OnSwitchData = string.Empty;
	public GameObject OnDoubleClickObject;
	public string OnDoubleClickMethod = string.Empty; // called when double clicked
	public string OnDoubleClickData = string.Empty;
	// determine if the control fade on disable, false to disable the faded effect - be careful as this changes the control's public alpha value
	public bool FadeOnDisable = true; 
	private bool clicked;

	[AGEeditorNotExposed]
	public float DoubleClickDelay = 0.3f;
	/// <summary>
	/// Holds the time of the last click. Its default of DateTime.MinValue makes the first click
	/// never count as a double click.
	/// </summary>
	private DateTime timeSinceLastClick;

	#region -- UnityGUI --

	// here's where you do the work of displaying your custom/added content (unityGUI)
	public override void SpecificProcessUnityGUI()
	{
		bool previousState = this.State;
		bool newState;

		// optimization - avoid GC
		GUIContent lotContent;
		if (Application.isPlaying)
		{
			lotContent = AGEcontrol.GuiContent;
		}
		else
		{
			lotContent = new GUIContent();
		}

		lotContent.text = this.GetPrivatetext();
		lotContent.image = this.GetPrivateImage();
		lotContent.tooltip = this.Tooltip;

		// I don't handle the XP or Vista widget area, just the classical and default ToggleButton

		if(!string.IsNullOrEmpty(this.CustomStyle))
		{
			newState = GUI.Toggle(GetPrivatePosition(), this.State, lotContent, GetStyleUnityGUI(this.CustomStyle));
		}
		else
		{
			// default style for toggle button in UnityGUI is minToggle - still editable, and it's always better to control the style for you and your designer's needs
			newState = GUI.Toggle(GetPrivatePosition(), this.State, lotContent);
		}
		if (Enable)
		{
			this.State = newState;
			if (newState != previousState)
			{
				var now = DateTime.Now;
				// Measured with wall-clock DateTime, so it is not affected by Time.timeScale.
				var elapsedTime = (float)(now - this.timeSinceLastClick).TotalSeconds;
				
				// A second switch within DoubleClickDelay seconds is reported as a double click
				// instead of a switch.
				if (OnDoubleClickObject && !string.IsNullOrEmpty(OnDoubleClickMethod) && elapsedTime < DoubleClickDelay)
				{
					OnDoubleClickObject.SendMessage(this.OnDoubleClickMethod, this.gameObject,
					SendMessageOptions.DontRequireReceiver);

					// reset clock
					this.timeSinceLastClick = DateTime.MinValue;
				}
				else
				{

					// In the editor the switch message is not sent, but the state still changes.
					if (this.OnSwitchObject && !string.IsNullOrEmpty(this.OnSwitchMethod) && Application.isPlaying)
					OnSwitchObject.SendMessage(this.OnSwitchMethod, this.gameObject,
							SendMessageOptions.DontRequireReceiver);

					this.timeSinceLastClick = now;
				}
			}
		}

		if (ClipContent)
			GUI.BeginGroup(GetPrivatePosition());
	}
	#endregion

	#region -- Fonts, Textures, Colors --

	protected override GUIStyle HookDefaultStyle(GUISkin skin)
	{
		return skin.toggle;
	}

	// specific render function
	protected override void SpecificRender(AGEmeshBuilder.RenderInfo renderInfo, Color combinedColor,
	float combinedAlpha)

	{
		// Checked states use the on-textures, and each state has a hover variant when the pointer
		// is over the toggle.
		AGEinteractionMode renderMode = AGEinteractionMode.NORMAL; // normal, over, down give you the state of the button when you have focus and it can be clicked i this basic state. Similar to sliders and buttons
		if (this.State)
		{
			if (AGEcontrol.ActiveControl == this)
				renderMode = AGEinteractionMode.ON_HOVER;
			else
				renderMode = AGEinteractionMode.ON_NORMAL;
		}
		else
		{
			if (AGEcontrol.ActiveControl == this)
				renderMode = AGEinteractionMode.HOVER;
			else
				renderMode = AGEinteractionMode.NORMAL;
		}

		if (this.BackgroundOnTop == false)
			RenderBackground(renderInfo, combinedColor, combinedAlpha, renderMode);

		// render text here (below the image)
		RenderText(renderInfo, combinedColor, combinedAlpha);

		// render any image
		RenderImage(renderInfo, combinedColor, combinedAlpha, renderMode);

		if (this.BackgroundOnTop == true)
			RenderBackground(renderInfo, combinedColor, combinedAlpha, renderMode);
	}
	// Here's where you want to return the texture used for the background for given mode - you can change its style by overloading this
	protected override Texture2D HookBackground(GUIStyle style, AGEinteractionMode mode)
	{
		Texture2D retTexture = null;
		if (mode == AGEinteractionMode.NORMAL)
		{
			retTexture = style.normal.background;
		}
		else if (mode == AGEinteractionMode.HOVER)
		{
			retTexture = style.hover.background;
		}
		else if (mode == AGEinteractionMode.ON_NORMAL)
		{
			retTexture = style.onNormal.background;
		}
		else if (mode == AGEinteractionMode.ON_HOVER)
		{
			retTexture = style.onHover.background;
		}
		return retTexture;
	}

	// Here you want to return a different text color depending on the current mode of the control (not the passed style).
	protected override Color HookTextColor(GUIStyle style, AGEinteractionMode mode)
	{
		Color retColor = Color.white;
		if (mode == AGEinteractionMode.NORMAL)
		{
			retColor =  style.normal.textColor;
		}
		else if (mode == AGEinteractionMode.HOVER)
		{
			retColor = style.hover.textColor;
		}
		else if (mode == AGEinteractionMode.ON_NORMAL)
		{
			retColor = style.onNormal.textColor;
		}
		else if (mode == AGEinteractionMode.ON_HOVER)
		{
			retColor = style.onHover.textColor;
		}
		return retColor;
	}

	#endregion

	#region -- Inputs --
	public override void CheckInputs(Vector2 cursor)
	{
		base.CheckInputs(cursor);

		if (Input.GetMouseButtonDown(0))
		{
			if (AGEcontrol.ActiveControl == this)
			{
				clicked = true;

				// Clicking a toggle takes keyboard focus away from any text field.
				AGEcontrol.ClearFocus();
				this.controlEvents.Enqueue(AGEcontrol.AGEEvent.OnClick);

				// compute double click timing
				var now = DateTime.Now;
				var delta= now.Subtract(this.timeSinceLastClick);
				float elapsedTime = (float)delta.TotalSeconds;
				// The double-click timing is checked on press, while the state flips on release,
				// so a double click also toggles twice.
				if (OnDoubleClickObject && !string.IsNullOrEmpty(OnDoubleClickMethod) && elapsedTime < DoubleClickDelay)
				{
					OnDoubleClickObject.SendMessage(this.OnDoubleClickMethod, this.gameObject,
					SendMessageOptions.DontRequireReceiver);
					this.timeSinceLastClick = DateTime.MinValue;
				}
				else
				{
					this.timeSinceLastClick = now;
				}
			}
		} else if (Input.GetMouseButtonUp(0) && clicked) // wait for the release of the mouse button so it stays highlighted until the user confirms his input
		{
			// The state changes only if the pointer is still over the toggle on release. Dragging
			// off cancels the switch.
			if (AGEcontrol.ActiveControl == this)
			{
				this.State = !this.State;
			
				// Send the desired message
				if (this.OnSwitchObject && !string.IsNullOrEmpty(this.OnSwitchMethod))
				{
					OnSwitchObject.SendMessage(this.OnSwitchMethod, this.gameObject,
					SendMessageOptions.DontRequireReceiver);

					// The release event is queued only when a switch receiver is set.
					this.controlEvents.Enqueue(AGEcontrol.AGEEvent.OnRelease);
				}
			}

			clicked = false;
		}
		else if (Input.GetMouseButtonDown(1))
		{
			if (AGEcontrol.ActiveControl == this)
			{
				this.controlEvents.Enqueue(AGEcontrol.AGEEvent.OnRightClick);
			}
		}
	}
	#endregion

	#region -- SpecificUpdateVariables --

	public override void SpecificUpdateVariables()
	{
		// update what's necessary

		if (!Enable  && FadeOnDisable)
			SetPrivateAlpha(GetPrivateAlpha()*0.5f);
	}

	#endregion
}
