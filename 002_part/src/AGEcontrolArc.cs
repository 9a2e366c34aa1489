/// <summary>
/// Draws the control's image as a ring segment between two angles through the mesh builder's
/// RenderArc, with the background handled as in the base control and no text drawn.
/// SpecificUpdateVariables copies the public angles and radius into working values and folds an end
/// angle lying more than a full turn past the start back by one turn. SpecificRender then orders
/// the two angles so the arc is always passed from the lower to the higher angle.
/// </summary>
public class AGEcontrolArc : AGEcontrol {
    public float StartAngleDegrees = 0f;
    public float EndAngleDegrees = 45f;
    public float RadiusFactor = 1f;
    public float Thickness = 1.3f;
    public bool ClockWise = true;
    public int SegmentsPerRevolution = 60;
    /// <summary>
    /// Working angles in degrees; SpecificRender rewrites them in place, and
    /// SpecificUpdateVariables copies them from the public fields again.
    /// </summary>
    private float privateStartAngle;
    private float privateEndAngle;
    private float privateRadiusFactor;
    public void SetPrivateStartAngle(float startAngle) {
        this.privateStartAngle = startAngle;
    }

    public float GetPrivateStartAngle() {
        return this.privateStartAngle;
    }

    public void SetPrivateEndAngle(float endAngle) {
        this.privateEndAngle = endAngle;
    }

    public float GetPrivateEndAngle() {
        return this.privateEndAngle;
    }

    public void SetPrivateRadius(float radius) {
        this.privateRadiusFactor = radius;
    }

    public float GetPrivateRadius() {
        return this.privateRadiusFactor;
    }

    /// <summary>
    /// Example clockwise: start 0 and end 400 becomes end 40, but end 800 only drops to 440, since
    /// one turn is removed at most. Counter-clockwise mirrors this: start 0 and end -400 becomes
    /// -40.
    /// </summary>
    public override void SpecificUpdateVariables() {
        this.privateStartAngle = this.StartAngleDegrees;
        this.privateEndAngle = this.EndAngleDegrees;
        this.privateRadiusFactor = this.RadiusFactor;
        if (this.ClockWise) {
            if (this.privateEndAngle > 360f + this.privateStartAngle) {
                this.privateEndAngle -= 360f;
            }
        } else if (this.privateEndAngle < this.privateStartAngle - 360f) {
            this.privateEndAngle += 360f;
        }
    }

    protected override void SpecificRender(AGEmeshBuilder.RenderInfo renderInfo, UnityEngine.Color combinedColor, float combinedAlpha) {
        if (!this.BackgroundOnTop) {
            this.RenderBackground(renderInfo, combinedColor, combinedAlpha, AGEinteractionMode.NORMAL);
        }
        UnityEngine.Texture2D privateImage = this.GetPrivateImage();
        if (privateImage != null) {
            UnityEngine.Rect rect;
            if (renderInfo.Atlas.TextureMap.ContainsKey(privateImage)) {
                rect = renderInfo.Atlas.TextureMap[privateImage];
                renderInfo.MeshBuilder.CheckMaterialSwitch(renderInfo.Atlas.AtlasMaterial);
            } else {
                rect = new UnityEngine.Rect(0f, 0f, 1f, 1f);
                renderInfo.MeshBuilder.CheckMaterialSwitch(renderInfo.MeshBuilder.RegisterDynamicTexture(privateImage));
            }
            // Example clockwise: start 300 and end 30 becomes 300 to 390. Counter-clockwise: start
            // 30 and end 300 turns the end into -60, then the swap gives -60 to 30, the same 90
            // degrees.
            if (this.ClockWise) {
                if (this.privateEndAngle < this.privateStartAngle) {
                    this.privateEndAngle += 360f;
                }
            } else if (this.privateEndAngle > this.privateStartAngle) {
                this.privateEndAngle -= 360f;
            }
            if (!this.ClockWise) {
                float startAngle = this.privateStartAngle;
                this.privateStartAngle = this.privateEndAngle;
                this.privateEndAngle = startAngle;
            }
            // The texture size passed with the UV rectangle is the atlas texture's for atlas
            // images and the image's own otherwise.
            if (renderInfo.Atlas.TextureMap.ContainsKey(privateImage)) {
                renderInfo.MeshBuilder.RenderArc(renderInfo, this.privateStartAngle, this.privateEndAngle, this.RadiusFactor, this.Thickness, this.SegmentsPerRevolution, this.Z, rect, renderInfo.Atlas.MegaTexture.width, renderInfo.Atlas.MegaTexture.height, combinedColor, combinedAlpha);
            } else {
                renderInfo.MeshBuilder.RenderArc(renderInfo, this.privateStartAngle, this.privateEndAngle, this.RadiusFactor, this.Thickness, this.SegmentsPerRevolution, this.Z, rect, privateImage.width, privateImage.height, combinedColor, combinedAlpha);
            }
        }
        if (this.BackgroundOnTop) {
            this.RenderBackground(renderInfo, combinedColor, combinedAlpha, AGEinteractionMode.NORMAL);
        }
    }
}
