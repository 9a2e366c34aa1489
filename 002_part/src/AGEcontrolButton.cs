using UnityEngine ;
using System ;
using System.Xml.Serialization ;

/// <summary>
/// A basic button that can support single and double click events as well as repeating events when the button is kept pressed
/// </summary>
public class AGEcontrolButton : AGEcontrol
{
	public string OnActivateMethod = String.Empty ;
	public GameObject OnActivateObject = null ;

	public string OnActivateData = String.Empty ;
	public object OnActivateDataObject = null ;

	public string OnDoubleClickMethod = String.Empty ;
	public GameObject OnDoubleClickObject = null ;
	public string OnDoubleClickData = String.Empty ;

	public bool FadeOnDisable = true ;

	public bool RepeatingButton = false ;
	public float RepeatingStartDelay = 1f ;
	public float RepeatingPeriod = 0.1f ;

	public float DoubleClickDelay = 0.3f ;

	private bool clicked = false ;

	private float  repeatingStartCounter = 0f ;
	private float repeatingPeriodCounter = 0f ;

	DateTime timeSinceLastClick ;

	public AGEcontrolButton( )
		: base( )
	{
	}

	protected override GUIStyle HookDefaultStyle( GUISkin skin )
	{
		return skin.button ;
	}

	public override void SpecificProcessUnityGUI()
	{
		GUIContent content ;

		if( Application.isPlaying )
		{
			content = AGEcontrol.GuiContent ;
		}
		else
		{
			content = new GUIContent( ) ;
		}

		content.text = GetPrivatetext( ) ;
		content.image = GetPrivateImage( ) ;
		content.tooltip = Tooltip ;

		if( !String.IsNullOrEmpty( CustomStyle ) )
		{
			clicked = GUI.Button( GetPrivatePosition( ), content, GetStyleUnityGUI( CustomStyle ) ) ;
		}
		else
		{
			clicked = GUI.Button( GetPrivatePosition( ), content ) ;
		}

		// The click is only acted on while playing and enabled; a disabled button still draws and
		// reports the press to GUI.Button.
		if( clicked && Enable && Application.isPlaying )
		{
			DateTime now = DateTime.Now ;
			// Seconds since the previous click; after a double click it is measured from
			// DateTime.MinValue, so it is huge and cannot start a new double click.
			float timeSinceLastClickSecs = (float)( now - timeSinceLastClick ).TotalSeconds ;

			// A second click inside DoubleClickDelay (0.3 s by default) sends the double click
			// instead of the activate message, so activate is not sent twice.
			if( OnDoubleClickObject && !String.IsNullOrEmpty( OnDoubleClickMethod ) && timeSinceLastClickSecs < DoubleClickDelay )
			{
				OnDoubleClickObject.SendMessage( OnDoubleClickMethod, this.gameObject ) ;
				timeSinceLastClick = DateTime.MinValue ; // Constraint a double click sequence to only two clicks
			}
			else
			{
				if( OnActivateObject && !String.IsNullOrEmpty( OnActivateMethod ) )
				{
					OnActivateObject.SendMessage( OnActivateMethod, this.gameObject ) ;
				}

				timeSinceLastClick = now ;
			}
		}

		if( ClipContent )
		{
			GUI.BeginGroup( GetPrivatePosition( ) ) ;
		}
	}

	public override void SpecificUpdateVariables( )
	{
		// Called every update, so the alpha is halved from whatever value the base computed this
		// frame, for example 1.0 becomes 0.5.
		if( !Enable && FadeOnDisable )
		{
			SetPrivateAlpha ( GetPrivateAlpha() * 0.5f ) ;
		}
	}

	/// <summary>
	/// Clears the pressed state and both repeat timers so a held press does not carry over into the
	/// next interaction.
	/// </summary>
	public void ResetInteraction( )
	{
		clicked              = false ;
		repeatingStartCounter  = 0f ;
		repeatingPeriodCounter = 0f ;
	}

	// Updated each frame to check for inputs
	// Note that PanelOffset must be set each frame before calling this method
	public override void CheckInputs( Vector2 cursor )
	{
		// Call parent stuff (will update mouse over state)
		base.CheckInputs( cursor ) ;

		if( Input.GetMouseButtonDown( 0 ) )
		{
			// Only the control under the cursor, as tracked by AGEcontrol.ActiveControl, reacts to
			// the press.
			if( AGEcontrol.ActiveControl == this )
			{
				clicked = true ;

				AGEcontrol.ClearFocus( ) ; // A click released the focus (this way the focus can be transferred from a control to another without any frame pause)

				// Register the OnClick event
				controlEvents.Enqueue( AGEEvent.OnClick ) ;

				// Trigger a double click if applicable can be processed...
				DateTime now = DateTime.Now ;
				TimeSpan elapsed = now.Subtract( timeSinceLastClick ) ;
				float currentTimeSinceLastClick = (float)elapsed.TotalSeconds ;

				// Press time is used for double clicks here, while the activate message waits for
				// release.
				if( OnDoubleClickObject && !String.IsNullOrEmpty( OnDoubleClickMethod ) && currentTimeSinceLastClick < DoubleClickDelay )
				{
					OnDoubleClickObject.SendMessage( OnDoubleClickMethod, this.gameObject ) ;
					timeSinceLastClick = DateTime.MinValue ; // Constraint a double click sequence to only two clicks
				}
				else
				{
					timeSinceLastClick = now ;
				}
			}
		}
		else if( Input.GetMouseButtonUp( 0 ) && clicked )
		{
			// Activate is only sent if the cursor is still over this control on release, so
			// dragging off the button cancels it.
			if( AGEcontrol.ActiveControl == this )
			{
				// Register the OnRelase event
				controlEvents.Enqueue( AGEEvent.OnRelease ) ;

				// Queued events are processed before the message is sent, so OnClick and OnRelease
				// listeners run first.
				ProcessEvents( ) ;

				if( OnActivateObject && !String.IsNullOrEmpty( OnActivateMethod ) )
					OnActivateObject.SendMessage( OnActivateMethod, this.gameObject ) ;
			}

			// Reset the flag anyway!
			clicked = false ;

			if( RepeatingButton )
			{
				repeatingStartCounter = 0f ;
				repeatingPeriodCounter = 0f ;
			}
		}
		else if( Input.GetMouseButtonDown( 1 ) )
		{
			// Detect right mouse down...
			if( AGEcontrol.ActiveControl == this )
			{
				// Register the OnRightButton event
				controlEvents.Enqueue( AGEEvent.OnRightClick ) ;
			}
		}
		else if( clicked && RepeatingButton )
		{
			if( repeatingStartCounter < RepeatingStartDelay )
			{
				repeatingStartCounter += Time.deltaTime ;
			}
			else if( repeatingPeriodCounter < RepeatingPeriod )
			{
				repeatingPeriodCounter += Time.deltaTime ;
			}
			else
			{
				if( AGEcontrol.ActiveControl == this && OnActivateObject && !String.IsNullOrEmpty( OnActivateMethod ) )
				{
					OnActivateObject.SendMessage( OnActivateMethod, this.gameObject ) ;

					// Register the OnRelase event
					controlEvents.Enqueue( AGEEvent.OnRelease ) ;
				}

				// Only the period counter restarts; the start counter stays full, so the start
				// delay is paid once per press.
				repeatingPeriodCounter = 0f ;
			}
		}
	}

	// Real render function called after done base rendering
	protected override void SpecificRender( AGEmeshBuilder.RenderInfo renderInfo, Color combinedColor, float combinedAlpha )
	{
		// We must retrieve interaction mode BEFORE computing values...
		AGEinteractionMode mode = AGEinteractionMode.NORMAL ;
		if( AGEcontrol.ActiveControl == this )
		{
			mode = AGEinteractionMode.HOVER ;
		}

		// Pressed overrides hover, so ACTIVE wins while the mouse is held, even when the cursor
		// has left the control.
		if( clicked )
		{
			mode = AGEinteractionMode.ACTIVE ;
		}

		// BackgroundOnTop decides whether the background is drawn before or after the text and
		// image, so it either sits behind them or covers them.
		if( !BackgroundOnTop )
		{
			// First render the background
			RenderBackground( renderInfo, combinedColor, combinedAlpha, mode ) ;
		}

		// Then render text if any
		RenderText( renderInfo, combinedColor, combinedAlpha, null ) ;

		// Then render image if any
		RenderImage( renderInfo, combinedColor, combinedAlpha, mode ) ;

		if( BackgroundOnTop )
		{
			// We want the background to render in front of text or image
			RenderBackground( renderInfo, combinedColor, combinedAlpha, mode ) ;
		}
	}

	// Give access to background texture so that it can be rendered differently for each interaction mode
	protected override Texture2D HookBackground( GUIStyle style, AGEinteractionMode mode )
	{
		// Stays null for any mode other than the three handled, and callers skip drawing on null.
		Texture2D background = null ;

		if( mode == AGEinteractionMode.NORMAL )
		{
			background = style.normal.background ;
		}
		else if( mode == AGEinteractionMode.HOVER )
		{
			background = style.hover.background ;
		}
		else if( mode == AGEinteractionMode.ACTIVE )
		{
			background = style.active.background ;
		}

		return background ;
	}

	// Give access to text color so that it can be different for each interaction mode
	protected override Color HookTextColor( GUIStyle style, AGEinteractionMode mode )
	{
		// Default to white.
		Color textColor = new Color( 1f, 1f, 1f ) ;

		if( mode == AGEinteractionMode.NORMAL )
		{
			textColor = style.normal.textColor ;
		}
		else if( mode == AGEinteractionMode.HOVER )
		{
			textColor = style.hover.textColor ;
		}
		else if( mode == AGEinteractionMode.ACTIVE )
		{
			textColor = style.active.textColor ;
		}

		return textColor ;
	}
}
