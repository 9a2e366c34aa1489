using UnityEngine ;
using System ;
using System.Xml.Serialization ;

/// <summary>
/// A basic text or image label that could support inner newlines and styles; this is the base for a tooltip
/// </summary>
public class AGEcontrolLabel : AGEcontrol
{
	public AGEcontrolLabel()
		: base()
	{
	}

	protected override GUIStyle HookDefaultStyle( GUISkin skin )
	{
		return skin.label ;
	}

	public override void SpecificProcessUnityGUI()
	{
		GUIContent content ;

		// Shares the static GuiContent at play time. Text, image and tooltip are always
		// overwritten, so values from other controls never carry over.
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
			GUI.Label( GetPrivatePosition( ), content, GetStyleUnityGUI( CustomStyle ) ) ;
		}
		else
		{
			GUI.Label( GetPrivatePosition( ), content ) ;
		}

		// A group is opened here, which the caller must close.
		if( ClipContent )
		{
			GUI.BeginGroup( GetPrivatePosition( ) ) ;
		}
	}
}
