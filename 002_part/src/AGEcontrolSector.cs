using UnityEngine;

/// <summary>
/// This class represents an annular sector object.
/// </summary>
public class AGEcontrolSector : AGEcontrol
{

    /// <summary>
    /// This field is the starting angle in degrees of the annular sector. The angle range is no necessarily 0-360,
    /// e.g. it can be from -90 to 90.
    /// </summary>
    public float StartAngleDegrees;

    /// <summary>
    /// This field is the ending angle in degrees of the annular sector. The angle range is no necessarily 0-360,
    /// e.g. it can be from -90 to 90. Default value is 45.
    /// </summary>
    public float EndAngleDegrees = 45f;

    /// <summary>
    /// This field specifies the inner radius of the annular sector wrt to control size. Its default value is 0.7.
    /// </summary>
    public float InnerRadiusFactor = 0.7f;

    /// <summary>
    /// This field specifies the outer radius of the annular sector wrt to control size. Its default value is 0.8.
    /// </summary>
    public float OuterRadiusFactor = 0.8f;

    /// <summary>
    /// This flag indicates if the increasing angle direction is clockwise. Default is true.
    /// </summary>
    public bool ClockWise = true;

    /// <summary>
    /// This field specifies the number of segments used for generating the annuler sector. Its default value is 60.
    /// </summary>
    public int SegmentsPerRevolution = 60;

    /// <summary>
    /// This field specifies how UVs should be mapped to the sector. It can be AGE_SECTOR_LINEAR or AGE_SECTOR_RADIAL.
    /// Its default value is AGE_SECTOR_LINEAR.
    /// </summary>
    public AGEsectorMappingMode MappingMode;

    /// <summary>
    /// Working copies of the public settings. SpecificRender normalises and swaps these angles in
    /// place.
    /// </summary>
    private float privateStartAngle;

    private float privateEndAngle;

    private float privateInnerRadius;

    private float privateOuterRadius;

    /// <summary>
    /// This characterizes the starting angle, set internally.
    /// </summary>
    /// <param name="startAngle"></param>
    public void SetPrivateStartAngle(float startAngle)
    {
        privateStartAngle = startAngle;
    }
    
    /// <summary>
    /// This method returns the starting angle, set internally.
    /// </summary>
    /// <returns></returns>
    public float GetPrivateStartAngle()
    {
        return privateStartAngle;
    }

    /// <summary>
    /// This characterizes the ending angle, set internally.
    /// </summary>
    /// <param name="endAngle"></param>
    public void SetPrivateEndAngle(float endAngle)
    {
        privateEndAngle = endAngle;
    }

    /// <summary>
    /// This method returns the ending angle, set internally.
    /// </summary>
    /// <returns></returns>
    public float GetPrivateEndAngle()
    {
        return privateEndAngle;
    }

    /// <summary>
    /// This characterizes the inner radius, set internally.
    /// </summary>
    /// <param name="innerRadius"></param>
    public void SetPrivateInnerRadius(float innerRadius)
    {
        privateInnerRadius = innerRadius;
    }

    /// <summary>
    /// This method returns the inner radius, set internally.
    /// </summary>
    /// <returns></returns>
    public float GetPrivateInnerRadius()
    {
        return privateInnerRadius;
    }

    /// <summary>
    /// This characterizes the outer radius, set internally.
    /// </summary>
    /// <param name="outerRadius"></param>
    public void SetPrivateOuterRadius(float outerRadius)
    {
        privateOuterRadius = outerRadius;
    }

    /// <summary>
    /// This method returns the outer radius, set internally.
    /// </summary>
    /// <returns></returns>
    public float GetPrivateOuterRadius()
    {
        return privateOuterRadius;
    }

    /// <summary>
    /// This method computes internal geometric information.
    /// </summary>
	public override void SpecificUpdateVariables()
    {
        // Angles are re-copied on each update, so the changes made at render time do not build up
        // across frames.
        privateStartAngle = StartAngleDegrees;
        privateEndAngle = EndAngleDegrees;
        privateInnerRadius = InnerRadiusFactor;
        privateOuterRadius = OuterRadiusFactor;

        // Clockwise: an end more than one turn past the start is pulled back by a single 360.
        // Example: start 0 and end 400 give 40. End 800 would still span more than a turn.
        if (ClockWise)
        {
            if (privateEndAngle > 360f + privateStartAngle)
            {
                privateEndAngle -= 360f;
            }
        }
        else
        {
            // Counter-clockwise mirror: an end more than one turn below the start is raised by 360
            // once.
            if (privateEndAngle < privateStartAngle - 360f)
            {
                privateEndAngle += 360f;
            }
        }
    }

    /// <summary>
    /// This method specifically renders the annular sector into the mesh.
    /// </summary>
    /// <param name="renderInfo">The rendering information.</param>
    /// <param name="combinedColor">The combined color.</param>
    /// <param name="combinedAlpha">The combined alpha.</param>
	protected override void SpecificRender(AGEmeshBuilder.RenderInfo renderInfo, Color combinedColor, float combinedAlpha)
    {
        Texture2D texture;

        // BackgroundOnTop decides whether the background is drawn before or after the sector
        // image.
        if (!this.BackgroundOnTop)
        {
            RenderBackground(renderInfo, combinedColor, combinedAlpha, AGEinteractionMode.NORMAL);
        }
        texture = GetPrivateImage();
        if (texture != null)
        {
            Rect UVRect;
            if (renderInfo.Atlas.TextureMap.ContainsKey(texture))
            {
                UVRect = renderInfo.Atlas.TextureMap[texture];
                renderInfo.MeshBuilder.CheckMaterialSwitch(renderInfo.Atlas.AtlasMaterial);
            }
            else
            {
                // An image outside the atlas uses full UVs and its own registered material, and
                // its sizes come from the texture itself.
                UVRect = new Rect(0, 0, 1, 1);
                renderInfo.MeshBuilder.CheckMaterialSwitch(renderInfo.MeshBuilder.RegisterDynamicTexture(texture));
            }

            // Clockwise needs end >= start. Example: start 300 and end 30 become 300 to 390.
            // Counter-clockwise needs end <= start.
            if (ClockWise)
            {
                if (privateEndAngle < privateStartAngle)
                {
                    privateEndAngle += 360f;
                }
            }
            else
            {
                if (privateEndAngle > privateStartAngle)
                {
                    privateEndAngle -= 360f;
                }
            }

            // Counter-clockwise ends are swapped, so RenderTexturedSector always receives an
            // ascending pair. Example: start 90 and end 0 become 0 to 90.
            if (!ClockWise)
            {
                float temp = privateStartAngle;
                privateStartAngle = privateEndAngle;
                privateEndAngle = temp;
            }

            if (renderInfo.Atlas.TextureMap.ContainsKey(texture))
            {
                renderInfo.MeshBuilder.RenderTexturedSector(renderInfo, privateStartAngle, privateEndAngle, 
                                                           privateInnerRadius, privateOuterRadius, SegmentsPerRevolution, this.Z, MappingMode, 
                                                           UVRect, renderInfo.Atlas.MegaTexture.width, renderInfo.Atlas.MegaTexture.height, combinedColor, combinedAlpha);
            }
            else
            {
                renderInfo.MeshBuilder.RenderTexturedSector(renderInfo, privateStartAngle, privateEndAngle,
                                                           privateInnerRadius, privateOuterRadius, SegmentsPerRevolution, this.Z, MappingMode, 
                                                           UVRect, texture.width, texture.height, combinedColor, combinedAlpha);
            }
        }
        if (this.BackgroundOnTop)
        {
            RenderBackground(renderInfo, combinedColor, combinedAlpha, AGEinteractionMode.NORMAL);
        }
    }
}
