using UnityEngine ;
using System.Collections.Generic ;
using System.Xml.Serialization ;

/// <summary>
/// Draws one line, using the control's image, from its centre to the centre of each registered
/// target control. No background is drawn.
/// </summary>
public class AGEcontrolConnector : AGEcontrolBox
{
	// Supported paramaters =>
	// <Thickness value='x' men='x' max='x'> 2 </Thickness>

	public float Thickness = 2f ;

	private List<AGEcontrol> connectionTargets = null ;

	public AGEcontrolConnector()
		: base()
	{
	}

	/// <summary>
	/// The list is created on first use; adding the same target twice draws two lines.
	/// </summary>
	public void AddConnectionTarget( AGEcontrol connection )
	{
		if( connectionTargets == null )
		{
			connectionTargets = new List<AGEcontrol>();
		}

		connectionTargets.Add( connection ) ;
	}

	// Real render function called after done base rendering
	protected override void SpecificRender( AGEmeshBuilder.RenderInfo renderInfo, Color combinedColor, float combinedAlpha )
	{
		// NO background to render first...

		// Render image!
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
				// When the image is not in the atlas, the whole texture is used with its own
				// dynamic material, which costs a material switch.
				sourceUVrect = new Rect( 0, 0, 1, 1 ) ;
				Material dynamicMaterial = renderInfo.MeshBuilder.RegisterDynamicTexture( image ) ;
				renderInfo.MeshBuilder.CheckMaterialSwitch( dynamicMaterial ) ; // Frequent material switches!
			}

			// Lines start in the middle of this control
			Vector2 startingPoint = Vector2.zero ;
			startingPoint.x = renderInfo.RenderPosition.x + 0.5f * renderInfo.RenderPosition.width ;
			startingPoint.y = renderInfo.RenderPosition.y + 0.5f * renderInfo.RenderPosition.height ;

			if( connectionTargets != null )
			{
				for( int i = 0 ; i < connectionTargets.Count ; i++ )
				{
					Vector2 endPoint = Vector2.zero ;
					// Target centres are read from their last rendered positions, so a target that
					// moved this frame draws one frame late.
					endPoint.x = connectionTargets[i].GetRenderedPosition().x + 0.5f * connectionTargets[i].GetRenderedPosition().width ;
					endPoint.y = connectionTargets[i].GetRenderedPosition().y + 0.5f * connectionTargets[i].GetRenderedPosition().height ;

					// The UVs are scaled by the atlas size or by the image size, and they must
					// match the branch used to choose sourceUVrect above.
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
	}

	protected override void Awake()
	{
		base.Awake() ;

		// Set after base.Awake so this control always renders.
		alwaysRender = true ;
	}
}
