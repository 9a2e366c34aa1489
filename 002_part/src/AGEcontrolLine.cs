using UnityEngine;
using System.Xml.Serialization;

/// <summary>
/// A line that used the image set on the control to be rendered as  a single control element for bars or arrows
/// </summary>
public class AGEcontrolLine : AGEcontrol
{
	// Supported paramaters =>
	// <Ascending value='true' men='true' max='true'> false </Ascending>
	// <Thickness value='x' men='x' max='x'> 2 </Thickness>

	public bool Ascending = true ;
	/// <summary>
	/// Line width passed to RenderLine, in the same units as RenderPosition.
	/// </summary>
	public float Thickness = 2f ;

	public AGEcontrolLine()
		: base()
	{
	}

	// Real render function called after done base rendering
	protected override void SpecificRender( AGEmeshBuilder.RenderInfo renderInfo, Color combinedColor, float combinedAlpha )
	{
		Texture2D image = GetPrivateImage( ) ;
		if( image != null )
		{
			Rect sourceUVrect ;

			if( renderInfo.Atlas.TextureMap.ContainsKey( image ) )
			{
				sourceUVrect = renderInfo.Atlas.TextureMap[image] ;
				renderInfo.MeshBuilder.CheckMaterialSwitch( renderInfo.Atlas.AtlasMaterial ) ;
			}
			else
			{
				sourceUVrect = new Rect( 0, 0, 1, 1 ) ;
				Material dynamicMaterial = renderInfo.MeshBuilder.RegisterDynamicTexture( image ) ;
				renderInfo.MeshBuilder.CheckMaterialSwitch( dynamicMaterial ) ; // Frequent material switches!
			}

			// The line goes from one corner of the control to the opposite one
			Vector2 startingPoint = Vector2.zero ;
			Vector2   endPoint    = Vector2.zero ;

			// Ascending runs from the bottom-left corner to the top-right corner. Otherwise the
			// line runs from the top-left corner to the bottom-right corner, in screen coordinates
			// where y grows downward.
			if( Ascending )
			{
				startingPoint.x = renderInfo.RenderPosition.x ;
				startingPoint.y = renderInfo.RenderPosition.y + renderInfo.RenderPosition.height ;

				endPoint.x = renderInfo.RenderPosition.x + renderInfo.RenderPosition.width ;
				endPoint.y = renderInfo.RenderPosition.y ;
			}
			else
			{
				startingPoint.x = renderInfo.RenderPosition.x ;
				startingPoint.y = renderInfo.RenderPosition.y ;

				endPoint.x = renderInfo.RenderPosition.x + renderInfo.RenderPosition.width ;
				endPoint.y = renderInfo.RenderPosition.y + renderInfo.RenderPosition.height ;
			}

			// Must take the same branch as the sourceUVrect choice above, so the UVs are scaled by
			// the texture they came from: the atlas, or the lone image.
			if( renderInfo.Atlas.TextureMap.ContainsKey( image ) )
			{
				renderInfo.MeshBuilder.RenderLine( renderInfo, Z, startingPoint, endPoint, Thickness, sourceUVrect, renderInfo.Atlas.MegaTexture.width, renderInfo.Atlas.MegaTexture.height, combinedColor, combinedAlpha ) ;
			}
			else
			{
				// Source image is not in a texture atlas nor in the dynamic textures
				// So we must pass the real sizes of the source image/texture whatever it can be... (otherwise it won't render anything)
				renderInfo.MeshBuilder.RenderLine( renderInfo, Z, startingPoint, endPoint, Thickness, sourceUVrect, image.width, image.height, combinedColor, combinedAlpha ) ;
			}
		}
	}
}
