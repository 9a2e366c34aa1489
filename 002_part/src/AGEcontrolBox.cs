using UnityEngine;
using System;
using System.Xml.Serialization;

/// <summary>
/// A box control that could display some text (with a style with different text alignment than the default GUI box, so it can be used as a label with text newlines/multi-line support),
/// or a background image, or a simple box.
/// The developer must configure the style of the box (see tutorial) to enable the box to fill the area
/// </summary>
public class AGEcontrolBox : AGEcontrol
{
	public AGEcontrolBox()
		: base()
	{
	}

	protected override GUIStyle HookDefaultStyle( GUISkin skin )
	{
		return skin.box ;
	}

	public override void SpecificProcessUnityGUI()
	{
		GUIContent content ;

		// At play time the shared AGEcontrol.GuiContent is reused to avoid an allocation per
		// frame; in edit mode a fresh instance is built each call.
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
		// Text, image and tooltip are written each call, so nothing carries over from another
		// control that shares the content.
		content.tooltip = Tooltip ;

		if( !String.IsNullOrEmpty( CustomStyle ) )
		{
			GUI.Box( GetPrivatePosition( ), content, GetStyleUnityGUI( CustomStyle ) ) ;
		}
		else
		{
			GUI.Box( GetPrivatePosition( ), content ) ;
		}

		// When ClipContent is set, a group is opened on this control's rectangle, so the caller
		// must close it with a matching GUI.EndGroup.
		if( ClipContent )
		{
			GUI.BeginGroup( GetPrivatePosition( ) ) ;
		}
	}
}
