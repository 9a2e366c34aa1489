using UnityEngine;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// A drop list or combo box that could display or hides a list of items
/// </summary>
public class AGEcontrolDropList : AGEcontrol
{
	public string OnSelectionMethod = String.Empty ;
	public GameObject OnSelectionObject = null ;
	public int OnSelectionItem ;
	public string OnSelectionData = String.Empty ;

	public string[] ItemsList ;

	public string[] TooltipsList ;
	public System.Object[] TooltipsClientDataList = null ;

	public bool FadeOnDisable = true ;

	public string DropBoxStyle ; // Style used for the box itself...
	public string DropItemStyle ;

	private GUIStyle dropBoxStyle = null ;
	private GUIStyle dropItemStyle = null ;

	public bool MenuActive = false ;
	private bool displayDown = false ;

	private bool clicked = false ;

	/// <summary>
	/// Static members are shared by every drop list; itemTextLines keeps one entry that is
	/// overwritten for each item drawn.
	/// </summary>
	private static List<String> itemTextLines = null ;

	private static Rect  itemArea ;
	private int itemOverroll = -1 ; // -1 means no target roll!
	private string localisedItem = String.Empty ;

	public AGEcontrolDropList()
		: base()
	{
	}

	// Helper property which is mandatory for the drop management
	// We need to share a common reference between all the combo boxes so that opening a new one will close all the others
	public static AGEcontrolDropList ActiveDropList = null ;

	public override void Init( )
	{
		if( !initialised )
		{
			// We need to init our static members early enough otherwise
			// drop list controls might become linked to a static member that could never be re-initialised after
			base.Init( ) ;

			// Built only once per run, because the list is static and later instances reuse it.
			if( itemTextLines == null )
			{
				itemTextLines = new List<string>() ;
				itemTextLines.Add( String.Empty ) ;

				itemArea = new Rect( 0, 0, 0, 0 ) ;
			}
		}
	}

	public override void InitBaseStyle()
	{
		base.InitBaseStyle() ;

		if( !String.IsNullOrEmpty( DropBoxStyle ) )
		{
			dropBoxStyle = AGEcontrol.BaseSkin.GetStyle( DropBoxStyle ) ;
		}

		if( !String.IsNullOrEmpty( DropItemStyle ) )
		{
			dropItemStyle = AGEcontrol.BaseSkin.GetStyle( DropItemStyle ) ;
		}
	}

	public override void SpecificProcessUnityGUI()
	{
		GUIContent content ;
		bool clicked = false ;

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

		if( clicked )
		{
			MenuActive = !MenuActive ;

			if( MenuActive )
			{
				// Opening this list closes any other open list, so only one is shown at a time.
				if( ActiveDropList != null && ActiveDropList != this )
				{
					ActiveDropList.MenuActive = false ;
				}

				ActiveDropList = this ;
			}
		}

		if( MenuActive )
		{
			Rect rectangle = GetPrivatePosition( ) ;
			rectangle.y += rectangle.height ;

			// The window is as tall as one button height per item plus the style borders; for
			// example, 3 items at 20 px with 2 px borders give 64 px.
			rectangle.height *= ItemsList.Length ;

			// Use the same size than the button itself
			// Compute real final height...
			GUIStyle style = GetStyleUnityGUI( DropBoxStyle ) ;
			if( style == null )
			{
				Diagnostics.LogError( "Control <" + name + "> has no valid custom style (" + DropItemStyle + ")" ) ;
			}

			// Borders are only added when DropBoxStyle names a valid style.
			if( style != null )
			{
				rectangle.height += style.border.top + style.border.bottom ;
			}

			if( !String.IsNullOrEmpty( DropBoxStyle ) )
			{
				// Window id 0 is shared by every drop list, which relies on only one list being
				// open.
				GUI.Window( 0, rectangle, DrawDropWindowUnityGUI, String.Empty, GetStyleUnityGUI( DropBoxStyle ) ) ;
			}
			else
			{
				GUI.Window( 0, rectangle, DrawDropWindowUnityGUI, String.Empty ) ;
			}
		}

		if( ClipContent )
		{
			GUI.BeginGroup( GetPrivatePosition( ) ) ;
		}
	}

	public override void CheckInputs( Vector2 cursor )
	{
		// Call parent stuff (will update mouse over state)
		base.CheckInputs( cursor ) ;

		if( Input.GetMouseButtonDown( 0 ) )
		{
			if( AGEcontrol.ActiveControl == this )
			{
				AGEcontrol.ClearFocus( ) ; // A click released the focus (this way the focus can be transferred from a control to another without any frame pause)

				// A press on an open list closes it at once. A press on a closed list only marks
				// it as pressed, and it opens on release.
				if( MenuActive )
				{
					MenuActive = false ; // Clicking again close the list
					
					// Reset the active combo box
					if( ActiveDropList == this )
					{
						ActiveDropList = null ;
					}
				}
				else
				{
					clicked = true ;
				}

				// Register the OnClick event
				controlEvents.Enqueue( AGEEvent.OnClick ) ;
			}
		}
		else if( Input.GetMouseButtonUp( 0 ) )
		{
			// Releasing over the same control finishes the toggle. Releasing elsewhere closes an
			// open list.
			if( AGEcontrol.ActiveControl == this && clicked )
			{
				// Effect the click release
				if( !MenuActive )
				{
					// Close any other opened combo box (this class will be linked to them all the time)
					if( ActiveDropList != null )
					{
						ActiveDropList.MenuActive = false ;
					}

					MenuActive = true ;
					ActiveDropList = this ;

					// At this right moment, compute whether to display the list up or down
					ComputeOrientation( ) ;
				}
				else
				{
					// Close list
					MenuActive = false ;
					ActiveDropList = null ;
				}
				
				// Register the OnRelease event
				controlEvents.Enqueue( AGEEvent.OnRelease ) ;
			}
			else
			{
				// Reset here potential pending hovering checks that might have been triggered by a "normal" control
				if( MenuActive )
				{
					ActiveDropList = null ;
					MenuActive = false ;
				}
			}

			clicked = false ;
		}
		else if( Input.GetMouseButtonDown( 1 ) )
		{
			if( AGEcontrol.ActiveControl == this )
			{
				// Register the OnRightButton event
				controlEvents.Enqueue( AGEEvent.OnRightClick ) ;
			}
		}
	}

	public void ComputeOrientation( )
	{
		displayDown = true ; // Default

		Rect rectangle ;
		ComputeGlobalPosition( out rectangle ) ;

		// Opens upward when the items below would pass the bottom of the screen. For example, at y
		// 500, height 20, with 5 items on a 600 px screen, 620 is greater than 600.
		if( rectangle.y + rectangle.height + ItemsList.Length * rectangle.height > Screen.height )
		{
			displayDown = false ; // Must be up!
		}
	}

	public int CheckItemOverroll( Vector2 cursor )
	{
		// Reuses the static itemArea, walking one item height at a time in the chosen direction.
		int previousItemOverRoll = itemOverroll ;

		itemOverroll = -1 ;

		// This must match what is happening in DrawDropWindowUnityGUI
		Rect rectangle ;
		ComputeGlobalPosition( out rectangle ) ;

		itemArea.x = rectangle.x ;
		// Must use the same layout as CheckItemClick and the mesh render, or hover and clicks
		// would hit the wrong items.
		if( displayDown )
		{
			itemArea.y = rectangle.y + GetPrivatePosition().height ;
		}
		else
		{
			itemArea.y = rectangle.y - GetPrivatePosition().height ;
		}
		itemArea.width = GetPrivatePosition().width ;
		itemArea.height = GetPrivatePosition().height ;

		for( int i = 0 ; i < ItemsList.Length ; i++ )
		{
			// Items do not overlap, so at most one of them can contain the cursor.
			if( itemArea.Contains( cursor ) )
			{
				itemOverroll = i ;
			}

			if( displayDown )
			{
				itemArea.y += GetPrivatePosition().height ;
			}
			else
			{
				itemArea.y -= GetPrivatePosition().height ;
			}
		}

		// Trigger only this event because it is updated at the same time as releasing the mouse...
		if( previousItemOverRoll != itemOverroll )
		{
			controlEvents.Enqueue( AGEEvent.OnSelectionChanged ) ;
		}

		return itemOverroll ;
	}

	// Called only when detecting a click on the drop menu button...
	public bool CheckItemClick( Vector2 cursor )
	{
		bool valid = false ;

		// This must match what is happening in DrawDropWindowUnityGUI
		Rect rectangle ;
		ComputeGlobalPosition( out rectangle ) ;

		itemArea.x = rectangle.x ;
		if( displayDown )
		{
			itemArea.y = rectangle.y + GetPrivatePosition().height ;
		}
		else
		{
			itemArea.y = rectangle.y - GetPrivatePosition().height ;
		}
		itemArea.width = GetPrivatePosition().width ;
		itemArea.height = GetPrivatePosition().height ;

		for( int i = 0 ; i < ItemsList.Length ; i++ )
		{
			if( itemArea.Contains( cursor ) )
			{
				// Directly fill the right string if it is a dynamic texture
				// so that the List(0) return the right dynamic texture name that will allow
				// the caller to finally load the right control if it wants to use the control as a file/directory listing.
				if( AGEmanager.Instance.DynamicTextures.ContainsKey( ItemsList[i] ) )
				{
					// This will reset the text if it was previously set...
					Image = AGEmanager.Instance.DynamicTextures[ItemsList[i]] ;
				}
				else
				{
					Text = ItemsList[i] ;
				}
				valid = true ;
				OnSelectionItem = i ;

				// Do not allow other drop when we have set a selection
				MenuActive = false ;
				ActiveDropList = null ;

				// The committed event is queued only when a receiver is configured.
				if( OnSelectionObject && !String.IsNullOrEmpty( OnSelectionMethod ) )
				{
					OnSelectionObject.SendMessage( OnSelectionMethod, this.gameObject ) ;

					// Trigger only this event because it is the one the client code wants to receive...
					controlEvents.Enqueue( AGEEvent.OnSelectionChangeCommitted ) ;
				}
			}

			if( displayDown )
			{
				itemArea.y += GetPrivatePosition().height ;
			}
			else
			{
				itemArea.y -= GetPrivatePosition().height ;
			}
		}
		
		// A click outside every item closes the list.
		if( !valid )
		{
			// Do not allow other drop when click outside items rectangle
			MenuActive = false ;
			ActiveDropList = null ;
		}

		return valid ;
	}

	// Hooked before each final rendering process so that the control can add extra texture into the texture atlas
	public override void CollectStyleTextures( ref AGEatlas atlas, AGEinteractionMode mode )
	{
		// Call default and put result inside one atlas
		base.CollectStyleTextures( ref atlas, mode ) ;

		if( dropBoxStyle != null )
		{
			AddStyleTexture( dropBoxStyle, ref atlas, mode ) ;
			AddFontName( dropBoxStyle ) ;
		}

		if( dropItemStyle != null )
		{
			AddStyleTexture( dropItemStyle, ref atlas, mode ) ;
			AddFontName( dropItemStyle ) ;
		}
	}

	// Called from UpdateValues before doing stuff with control values
	public override void SpecificUpdateVariables()
	{
		if( !Enable && FadeOnDisable )
		{
			SetPrivateAlpha ( GetPrivateAlpha() * 0.5f ) ;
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

		if( clicked ) // Click on the main button will not display the list (it will if mouse not released!)
		{
			mode = AGEinteractionMode.ACTIVE ;
		}

		// First render the background
		RenderBackground( renderInfo, combinedColor, combinedAlpha, mode ) ;

		// Then render text if any
		RenderText( renderInfo, combinedColor, combinedAlpha, null ) ;

		// Then render image if any
		RenderImage( renderInfo, combinedColor, combinedAlpha, AGEinteractionMode.NORMAL ) ;

		// Render the drop window and each list item
		// But only if list is opened...
		if( MenuActive )
		{
			// RenderPosition and the viewport are changed temporarily and restored below, so later
			// controls draw in the right place.
			float oldControlHeight = renderInfo.RenderPosition.height ;
			float oldControlY = renderInfo.RenderPosition.y ;
			float stretchFactor = 0.98f ;

			// It is very possible that this control be inside another viewport
			// So we must enter temporarily in full screen viewport for rendering or
			// the drop list and panel will be clipped to those viewport dimensions

			// First save the current viewport so that we can restore it just after
			Rect oldViewport = renderInfo.Viewport ;
			
			// Terminate all pending renders
			renderInfo.MeshBuilder.EndRender() ;

			renderInfo.Viewport.x = 0f ;
			renderInfo.Viewport.y = 0f ;
			renderInfo.Viewport.width = Screen.width ;
			renderInfo.Viewport.height = Screen.height ;
			
			renderInfo.MeshBuilder.SetViewport( renderInfo ) ;
			renderInfo.MeshBuilder.BeginRender( null ) ;

			// Display the temporary full screen viewport...
			{
				// The background is only drawn when DropItemStyle is named and dropBoxStyle exists.
				if( !String.IsNullOrEmpty( DropItemStyle ) && dropBoxStyle != null )
				{
					// List background
					// Move to the left above control (or bellow control)
					if( displayDown )
					{
						renderInfo.RenderPosition.y += renderInfo.RenderPosition.height ;
					}
					else
					{
						// Opening upward moves the list up by the full list height, so its bottom
						// edge meets the top of the control.
						renderInfo.RenderPosition.y -= renderInfo.RenderPosition.height * ItemsList.Length ;
					}

					// Increment the height of the drop list...
					renderInfo.RenderPosition.height = renderInfo.RenderPosition.height * ItemsList.Length ;

					// Compute real final height...
					renderInfo.RenderPosition.height += dropBoxStyle.border.top + dropBoxStyle.border.bottom ;
					
					Texture2D background = HookBackground( dropBoxStyle, mode ) ;
					if( background != null )
					{
						if( renderInfo.Atlas.TextureMap.ContainsKey( background ) )
						{
							Rect uvRectangle = renderInfo.Atlas.TextureMap[background] ;

							renderInfo.MeshBuilder.CheckMaterialSwitch( renderInfo.Atlas.AtlasMaterial ) ;
							renderInfo.MeshBuilder.RenderStretchedTexturedRectangle( renderInfo, stretchFactor, dropBoxStyle.border, uvRectangle, renderInfo.Atlas.MegaTexture.width, renderInfo.Atlas.MegaTexture.height, combinedColor, combinedAlpha ) ;
						}
						else
						{
							Diagnostics.LogError( "Control " + this.name + " uses a drop box background texture which is not found in an atlas" ) ;
						}
					}

					// Restore values...
					renderInfo.RenderPosition.height = oldControlHeight ;
					renderInfo.RenderPosition.y = oldControlY ;
				}

				if( dropItemStyle != null )
				{
					for( int i = 0 ; i < ItemsList.Length ; i++ )
					{
						// Each item moves one control height from the control, matching
						// CheckItemOverroll.
						if( displayDown )
						{
							renderInfo.RenderPosition.y += renderInfo.RenderPosition.height ; // Move to the left above control (or bellow control)
						}
						else
						{
							renderInfo.RenderPosition.y -= renderInfo.RenderPosition.height ; // Move to the left above control (or bellow control)
						}

						// Render each of the ItemsList using the DropItemStyle

						// Item background
						mode = AGEinteractionMode.NORMAL ;
						if( itemOverroll == i )
						{
							mode = AGEinteractionMode.HOVER ;
						}
						Texture2D background = HookBackground( dropItemStyle, mode ) ;
						if( background != null )
						{
							if( renderInfo.Atlas.TextureMap.ContainsKey( background ) )
							{
								Rect uvRectangle = renderInfo.Atlas.TextureMap[background] ;

								renderInfo.MeshBuilder.CheckMaterialSwitch( renderInfo.Atlas.AtlasMaterial ) ;
								renderInfo.MeshBuilder.RenderStretchedTexturedRectangle( renderInfo, stretchFactor, dropItemStyle.border, uvRectangle, renderInfo.Atlas.MegaTexture.width, renderInfo.Atlas.MegaTexture.height, combinedColor, combinedAlpha ) ;
							}
							else
							{
								Diagnostics.LogError( "Control " + this.name + " uses a drop item background texture which is not found in an atlas" ) ;
							}
						}

						// Item text/image
						if( !String.IsNullOrEmpty( ItemsList[i] ) )
						{
							// mode is reused for each item and only handles hover; it is also set
							// for this item before the background call above.
							mode = AGEinteractionMode.NORMAL ;
							if( itemOverroll == i )
							{
								mode = AGEinteractionMode.HOVER ;
							}

							// Check whether the item is a dynamic image just added after the control have been set
							if( AGEmanager.Instance.DynamicTextures.ContainsKey( ItemsList[i] ) )
							{
								// Check for the rendering position/dimensions for the DropItemStyle
								Rect sourceUVrect = Rect.MinMaxRect( 0f, 0f, 1f, 1f ) ; // Full texture
								Texture2D image = AGEmanager.Instance.DynamicTextures[ItemsList[i]] ;
								Material dynamicMaterial = renderInfo.MeshBuilder.RegisterDynamicTexture( image ) ;
								renderInfo.MeshBuilder.CheckMaterialSwitch( dynamicMaterial ) ; // Frequent material switches!
								renderInfo.MeshBuilder.RenderTexturedRectangle( renderInfo, StretchMode, dropItemStyle.padding, dropItemStyle.contentOffset, stretchFactor, sourceUVrect, image.width, image.height, combinedColor, combinedAlpha ) ;
							}
							else
							{
								// Check whether the item is a translation key rather a direct path
								bool isLocalisationKey = false ;
								// Items that start with '%' are localisation keys, which are only
								// translated when a Localiser exists.
								if( !String.IsNullOrEmpty( ItemsList[i] ) && ItemsList[i][0] == '%' && AGEcontrol.Localiser != null )
								{
									isLocalisationKey = true ;
								}

								if( isLocalisationKey )
								{
									AGEcontrol.Localiser.LocalizeString( ItemsList[i], out localisedItem ) ;
								}
								else
								{
									localisedItem = ItemsList[i] ;
								}

								itemTextLines[0] = localisedItem ;

								Font font = GetFont( false ) ;
								if( font != null ) // A null font means no label at all...
								{
									// The font must have been registered through AddFontName and
									// be present in renderInfo.FontMap, or the lookup throws.
									AGEfont finalFont = renderInfo.FontMap[AGEcontrol.FontNames[font]] ;

									renderInfo.MeshBuilder.CheckMaterialSwitch( finalFont.FontMaterial ) ;

									Color newTextColor = HookTextColor( dropItemStyle, mode ) * combinedColor ;
									renderInfo.MeshBuilder.RenderText( finalFont, renderInfo, dropItemStyle.padding, dropItemStyle.contentOffset, stretchFactor, dropItemStyle.alignment, -1, 1, itemTextLines, newTextColor, combinedAlpha ) ;
								}
							}
						}
					}
	
					// Restore values...
					renderInfo.RenderPosition.y = oldControlY ;

				}

				{
					// Restore the old viewport
					renderInfo.Viewport = oldViewport ;
			
					// Restore the previous viewport
					renderInfo.MeshBuilder.EndRender() ;
					renderInfo.MeshBuilder.SetViewport( renderInfo ) ;
					renderInfo.MeshBuilder.BeginRender( null ) ;
				}
			}
		}
	}

	protected override GUIStyle HookDefaultStyle( GUISkin skin )
	{
		return skin.button ;
	}

	// Give access to background texture so that it can be rendered differently for each interaction mode
	protected override Texture2D HookBackground( GUIStyle style, AGEinteractionMode mode )
	{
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
		Color textColor = Color.white ;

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

	// UnityGUI button window
	private void DrawDropWindowUnityGUI( int id )
	{
		// Keeps the drop window in front of other GUI windows so the items get the clicks.
		GUI.BringWindowToFront( id ) ;

		Rect rectangle = GetPrivatePosition( ) ;
		rectangle.x = 0f ;
		rectangle.y = 0f ;

		// Draw each item...
		for( int i = 0 ; i < ItemsList.Length ; i++ )
		{
			bool changed = false ;

			// Check whether the item is a translation key rather a direct path
			bool isLocalisationKey = false ;
			if( !String.IsNullOrEmpty( ItemsList[i] ) && ItemsList[i][0] == '%' && AGEcontrol.Localiser != null )
			{
				isLocalisationKey = true ;
			}

			if( isLocalisationKey )
			{
				AGEcontrol.Localiser.LocalizeString( ItemsList[i], out localisedItem ) ;
			}
			else
			{
				localisedItem = ItemsList[i] ;
			}

			if( !String.IsNullOrEmpty( DropItemStyle ) )
			{
				changed = GUI.Button( rectangle, localisedItem, GetStyleUnityGUI( DropItemStyle ) ) ;
			}
			else
			{
				changed = GUI.Button( rectangle, localisedItem ) ;
			}
			
			if( changed )
			{
				// Close the list once an item is chosen
				ActiveDropList = null ;
				MenuActive = false ;

				// The selection message is sent only when the chosen text differs from the current
				// one, so choosing the same item again sends nothing.
				if( this.Text != ItemsList[i] )
				{
					this.Text = ItemsList[i] ;

					if( OnSelectionObject && !String.IsNullOrEmpty( OnSelectionMethod ) )
					{
						OnSelectionObject.SendMessage( OnSelectionMethod, this.gameObject ) ;
					}
				}
			}

			rectangle.y += rectangle.height ;
		}
	}
}
