/*
 * Draws UI geometry as immediate-mode GL quads: nine-slice rectangles, plain textured rectangles,
 * thick lines, ring sectors, arcs and text glyphs. The caller sets the viewport from a RenderInfo
 * and opens a quad batch with BeginRender. The Render* methods then only push GL.Color,
 * GL.TexCoord2 and GL.Vertex3, four vertices per quad. CheckMaterialSwitch closes and reopens the
 * batch when the material changes, and EndRender closes it. Every Render* method flips Y from
 * top-down screen pixels into bottom-up GL pixels using RenderArea.height + 1. Dynamic materials
 * are cloned from the model given to Init and cached per texture in a dictionary that Awake
 * creates, with counters for current and peak use.
 */
using System;
using System.Collections.Generic;
using System.Text;

using UnityEngine;

using Debug = UnityEngine.Debug;

public class AGEmeshBuilder : MonoBehaviour
{
    public AGEmeshBuilder()
    {}

    /// <summary>
    /// Character drawn in place of the last visited position of the final line when RenderText
    /// receives a non-negative currentChar.
    /// </summary>
    public const int CursorChar = 0x1E19;

    // ------------------------------------------------------------
    // External data
    // ------------------------------------------------------------

    public class RenderInfo
    {
        public AGEmeshBuilder MeshBuilder;
        public AGEatlas Atlas;
        public Dictionary<string, AGEfont> FontMap;
        public GUISkin BaseSkin;
        /// <summary>
        /// Only its height is read in this class, as the reference for flipping Y and for placing
        /// the GL viewport.
        /// </summary>
        public Rect RenderArea = new Rect(0.0f, 0.0f, 0.0f, 0.0f);
        /// <summary>
        /// Top-left based rectangle that SetViewport converts to GL's bottom-left convention.
        /// </summary>
        public Rect Viewport = new Rect(0.0f, 0.0f, 0.0f, 0.0f);
        /// <summary>
        /// Target rectangle in top-down screen pixels that every Render* method fills or centers
        /// on.
        /// </summary>
        public Rect RenderPosition = new Rect(0.0f, 0.0f, 0.0f, 0.0f);
        /// <summary>
        /// Multiplies nine-slice borders, text padding, content offsets and glyph metrics; the
        /// sizes compared in CLIP_TO_CENTER are multiplied by it as well.
        /// </summary>
        public float Scale = 1.0f;
    }

    /// <summary>
    /// Counts batches opened by BeginRender since Init reset it to 1; MaxRenderCount keeps the
    /// highest value reached and is not reset by Init.
    /// </summary>
    public int RenderCount;
    public int MaxRenderCount;

    /// <summary>
    /// Registered textures minus released ones; MaxDynamicMaterialCount keeps the peak.
    /// </summary>
    public int DynamicMaterialCount;
    public int MaxDynamicMaterialCount;

    // Dynamic opaque material maintenance
    private Dictionary<Texture2D, Material> dynamicMaterials;

    // Internal states
    private Material currentMaterial;
    /// <summary>
    /// Template cloned for every newly registered texture, so Init must run before
    /// RegisterDynamicTexture.
    /// </summary>
    private Material dynamicMaterialModel;

    // Global working variables (no recreation)
    private Rect textureCoords = new Rect(0.0f, 0.0f, 0.0f, 0.0f);
    /// <summary>
    /// Holds one 8-character color tag while RenderText parses a line; it is reused between calls.
    /// </summary>
    private StringBuilder colorFormat = new StringBuilder(8);
    /// <summary>
    /// Receives the output of AGEutils.CleanLine, and line widths for alignment are measured on it
    /// rather than on the raw line.
    /// </summary>
    private StringBuilder cleanLine = new StringBuilder(512);

    // ------------------------------------------------------------
    // Initialize the mesh builder with the currently desired dynamic material model
    // Materials are shared between the different instances of the mesh builder
    // ------------------------------------------------------------

    public void Init(Material theDynamicMaterialModel)
    {
        // Starts the batch counter at 1 and leaves MaxRenderCount unchanged.
        RenderCount = 1;
        this.dynamicMaterialModel = theDynamicMaterialModel;
    }

    // ------------------------------------------------------------
    // Perform dynamic texture registration
    // ------------------------------------------------------------

    public Material RegisterDynamicTexture(Texture2D texture)
    {
        // A texture that is already registered returns its cached material, so each texture gets
        // one material and the counter rises only on first registration. The dictionary exists
        // only after Awake has run.
        if (dynamicMaterials.ContainsKey(texture) == true)
        {
            return dynamicMaterials[texture];
        }

        // The clone takes the model's shader and settings, and only its name and main texture are
        // then changed.
        Material dynamicMaterial = new Material(dynamicMaterialModel);
        dynamicMaterial.name = "Dynamic_" + texture.name;
        dynamicMaterial.mainTexture = texture;

        dynamicMaterials.Add(texture, dynamicMaterial);

        DynamicMaterialCount++;
        // Records the peak so the highest number of simultaneous dynamic materials stays visible
        // after releases.
        if (DynamicMaterialCount > MaxDynamicMaterialCount)
        {
            MaxDynamicMaterialCount = DynamicMaterialCount;
        }

        return dynamicMaterial;
    }

    /// <summary>
    /// Removes only the dictionary entry and decrements the count; a texture that was never
    /// registered is ignored, so the count does not drop for it.
    /// </summary>
    public void ReleaseDynamicTexture(Texture2D texture)
    {
        if (dynamicMaterials.ContainsKey(texture) == true)
        {
            dynamicMaterials.Remove(texture);
            DynamicMaterialCount--;
        }
    }

    public void ReleaseAllDynamicTextures()
    {
        // Empties the cache and zeroes the current count; the peak value is kept.
        dynamicMaterials.Clear();
        DynamicMaterialCount = 0;
    }

    // ------------------------------------------------------------
    // Render path
    // ------------------------------------------------------------

    public void CheckMaterialSwitch(Material material)
    {
        // Materials are compared by reference. When one is active and a different one arrives, the
        // open batch is ended and a new one begun with the new material. If null arrives here,
        // BeginRender keeps the old material, so the batch is only split.
        if (currentMaterial != null)
        {
            if (currentMaterial != material)
            {
                EndRender();
                BeginRender(material);
            }
        }
        else if (material != null)
        {
            // With no active material yet, this only records and activates the material; no
            // GL.Begin is issued on this path.
            currentMaterial = material;
            this.currentMaterial.SetPass(0);
        }
    }

    /// <summary>
    /// Converts the top-left based Viewport into GL coordinates. For example, with
    /// RenderArea.height 600 and a viewport at y 100 with height 200, the GL viewport starts at y
    /// 300 and the pixel matrix spans 300 to 500.
    /// </summary>
    public void SetViewport(RenderInfo renderInfo)
    {
        Rect viewport;
        viewport = renderInfo.Viewport;
        // The pixel matrix covers the same flipped window as the viewport, so vertices keep using
        // whole-area pixel coordinates instead of coordinates relative to the viewport.
        GL.LoadPixelMatrix(viewport.x, viewport.x + viewport.width, renderInfo.RenderArea.height - viewport.y - viewport.height, renderInfo.RenderArea.height - viewport.y);
        viewport.y = renderInfo.RenderArea.height - viewport.y - viewport.height;
        GL.Viewport(viewport);
    }

    /// <summary>
    /// A null material keeps the current one active. After GL.Begin(GL.QUADS), every four vertices
    /// form one quad until EndRender.
    /// </summary>
    public void BeginRender(Material material)
    {
        if (material != null)
        {
            currentMaterial = material;
            this.currentMaterial.SetPass(0);
        }

        GL.Begin(GL.QUADS);

        RenderCount++;
        if (RenderCount > MaxRenderCount)
        {
            MaxRenderCount = RenderCount;
        }
    }

    /// <summary>
    /// Must follow every BeginRender, including the one CheckMaterialSwitch issues internally.
    /// </summary>
    public void EndRender()
    {
        GL.End();
    }

// ------------------------------------------------------------
// Rectangles
// must convert from uv = (0.0, 0.0)->(1.0, 1.0) to top-left based uv
// uv in space of file, is at bottom-left, so uv' = (uv.x, 1.0 - uv.y)
// also all texture coordinates and sizes must be specified in pixels, then transformed to uv's

    public void RenderStretchedTexturedRectangle(RenderInfo renderInfo, float localZ, RectOffset border, Rect textureCoords, float textureWidth, float textureHeight, Color localColor, float localAlpha)
    {
        float x0, x1, x2, x3, y0, y1, y2, y3;
        float u0, u1, u2, u3, v0, v1, v2, v3;

        // x0..x3 and y0..y3 are the four column and row edges of the nine cells. The outer edges
        // come from RenderPosition and the inner ones are inset by the scaled borders.
        x0 = renderInfo.RenderPosition.xMin;
        x3 = renderInfo.RenderPosition.xMax;
        y0 = renderInfo.RenderPosition.yMin;
        y3 = renderInfo.RenderPosition.yMax;

        // v2 is the top of the texture region (yMax) and v0 its bottom (yMin); v1 and v3 sit just
        // inside them.
        u0 = textureCoords.xMin;
        u3 = textureCoords.xMax;
        v2 = textureCoords.yMax;
        v0 = textureCoords.yMin;

        // If the scaled left and right borders exceed the width, x1 passes x2 and the middle
        // column is drawn inverted; the same holds for rows.
        x1 = x0 + border.left * renderInfo.Scale;
        x2 = x3 - border.right * renderInfo.Scale;
        y1 = y0 + border.top * renderInfo.Scale;
        y2 = y3 - border.bottom * renderInfo.Scale;

        // Borders are in texture pixels and are converted to uv by dividing by the texture size.
        // For example, border.left 8 on a 256-wide texture gives 0.03125 uv, while at Scale 2 the
        // on-screen inset is 16 px.
        u1 = u0 + border.left / textureWidth;
        u2 = u3 - border.right / textureWidth;
        v1 = v2 - border.top / textureHeight;
        v3 = v0 + border.bottom / textureHeight;

		// The flip y' = height + 1 - y must come after the inner rows are computed, because the
		// insets are added in top-down space. With height 600, y 100 becomes 501.
		y0 = renderInfo.RenderArea.height + 1.0f - y0;
        y3 = renderInfo.RenderArea.height + 1.0f - y3;
		y1 = renderInfo.RenderArea.height + 1.0f - y1;
		y2 = renderInfo.RenderArea.height + 1.0f - y2;

        // - Color setup
        localColor.a = localAlpha;
        // One color applies to all nine quads. Each quad pairs screen rows with uv rows as y0 with
        // v2, y1 with v1, y2 with v3 and y3 with v0, so the texture keeps its orientation.
        GL.Color(localColor);

        // Emit bottom-left segment
        // ------------------------

        GL.TexCoord2(u0, v1);
        GL.Vertex3(x0, y1, localZ);

        GL.TexCoord2(u0, v2);
        GL.Vertex3(x0, y0, localZ);
        
        GL.TexCoord2(u1, v2);
        GL.Vertex3(x1, y0, localZ);

        GL.TexCoord2(u1, v1);
        GL.Vertex3(x1, y1, localZ);

        // Emit bottom-mid segment
        // -----------------------

        GL.TexCoord2(u1, v1);
        // Neighboring cells repeat their shared edge vertices because GL.QUADS takes four
        // independent vertices for each quad.
        GL.Vertex3(x1, y1, localZ);

        GL.TexCoord2(u1, v2);
        GL.Vertex3(x1, y0, localZ);

        GL.TexCoord2(u2, v2);
        GL.Vertex3(x2, y0, localZ);

        GL.TexCoord2(u2, v1);
        GL.Vertex3(x2, y1, localZ);

        // Emit bottom-right segment
        // -------------------------

        GL.TexCoord2(u2, v1);
        GL.Vertex3(x2, y1, localZ);

        GL.TexCoord2(u2, v2);
        GL.Vertex3(x2, y0, localZ);

        GL.TexCoord2(u3, v2);
        GL.Vertex3(x3, y0, localZ);

        GL.TexCoord2(u3, v1);
        GL.Vertex3(x3, y1, localZ);

        // --------------

        // Emit mid-left segment
        // ---------------------

        GL.TexCoord2(u0, v3);
        // This row spans y1..y2 with uv v3..v1, so only this band stretches vertically while the
        // border rows keep their scaled pixel height.
        GL.Vertex3(x0, y2, localZ);

        GL.TexCoord2(u0, v1);
        GL.Vertex3(x0, y1, localZ);

        GL.TexCoord2(u1, v1);
        GL.Vertex3(x1, y1, localZ);

        GL.TexCoord2(u1, v3);
        GL.Vertex3(x1, y2, localZ);

        // Emit mid-mid segment
        // --------------------

        GL.TexCoord2(u1, v3);
        // The center cell is the only one stretched in both directions.
        GL.Vertex3(x1, y2, localZ);

        GL.TexCoord2(u1, v1);
        GL.Vertex3(x1, y1, localZ);
        
        GL.TexCoord2(u2, v1);
        GL.Vertex3(x2, y1, localZ);

        GL.TexCoord2(u2, v3);
        GL.Vertex3(x2, y2, localZ);

        // Emit mid-right segment
        // ----------------------

        GL.TexCoord2(u2, v3);
        GL.Vertex3(x2, y2, localZ);

        GL.TexCoord2(u2, v1);
        GL.Vertex3(x2, y1, localZ);

        GL.TexCoord2(u3, v1);
        GL.Vertex3(x3, y1, localZ);

        GL.TexCoord2(u3, v3);
        GL.Vertex3(x3, y2, localZ);

        // --------------

        // Emit top-left segment
        // ---------------------

        GL.TexCoord2(u0, v0);
        // The last row covers the screen-bottom band y2..y3 of RenderPosition and samples uv
        // v0..v3 from the bottom of the texture region.
        GL.Vertex3(x0, y3, localZ);

        GL.TexCoord2(u0, v3);
        GL.Vertex3(x0, y2, localZ);

        GL.TexCoord2(u1, v3);
        GL.Vertex3(x1, y2, localZ);

        GL.TexCoord2(u1, v0);
        GL.Vertex3(x1, y3, localZ);

        // Emit top-mid segment
        // --------------------

        GL.TexCoord2(u1, v0);
        GL.Vertex3(x1, y3, localZ);

        GL.TexCoord2(u1, v3);
        GL.Vertex3(x1, y2, localZ);

        GL.TexCoord2(u2, v3);
        GL.Vertex3(x2, y2, localZ);

        GL.TexCoord2(u2, v0);
        GL.Vertex3(x2, y3, localZ);

        // Emit top-right segment
        // ----------------------

        GL.TexCoord2(u2, v0);
        GL.Vertex3(x2, y3, localZ);

        GL.TexCoord2(u2, v3);
        GL.Vertex3(x2, y2, localZ);

        GL.TexCoord2(u3, v3);
        GL.Vertex3(x3, y2, localZ);

        GL.TexCoord2(u3, v0);
        GL.Vertex3(x3, y3, localZ);
    }

    // ------------------------------------------------------------
    // Textured rectangle
    // ------------------------------------------------------------

    public void RenderTexturedRectangle(RenderInfo renderInfo, AGEimageStretchMode stretchMode, RectOffset padding, Vector2 contentOffset, float localZ, Rect textureCoords, float textureWidth, float textureHeight, Color localColor, float localAlpha)
    {
        // Padding and contentOffset are applied in raw pixels here, without Scale, and the padded
        // rectangle is the default quad.
        float x0 = contentOffset.x + padding.left + renderInfo.RenderPosition.xMin;
        float x1 = contentOffset.x - padding.right + renderInfo.RenderPosition.xMax;
        float y0 = contentOffset.y + padding.top + renderInfo.RenderPosition.yMin;
        float y1 = contentOffset.y - padding.bottom + renderInfo.RenderPosition.yMax;

        // Adjust aspect -- doesn't produce a sane result for fonts in NGUI
        // so we only apply this to images that are not using nineslicing

        if (stretchMode == AGEimageStretchMode.CLIP_TO_CENTER)
        {
            // The quad shrinks to the texture's scaled size only along an axis where the texture
            // is smaller, keeping it centered with whole-pixel margins; larger textures fill the
            // padded area. For example, width 201 and texture 100 give a margin of (int)50.5 = 50
            // on each side, leaving a 101-wide quad.
            if (textureWidth * renderInfo.Scale < renderInfo.RenderPosition.width)
            {
                x0 += (int)((renderInfo.RenderPosition.width - (textureWidth * renderInfo.Scale)) * 0.5f);
                x1 -= (int)((renderInfo.RenderPosition.width - (textureWidth * renderInfo.Scale)) * 0.5f);
            }

            if (textureHeight * renderInfo.Scale < renderInfo.RenderPosition.height)
            {
                y0 += (int)((renderInfo.RenderPosition.height - (textureHeight * renderInfo.Scale)) * 0.5f);
                y1 -= (int)((renderInfo.RenderPosition.height - (textureHeight * renderInfo.Scale)) * 0.5f);
            }
        }
        else if (stretchMode == AGEimageStretchMode.PRESERVE_RATIO)
        {
            // The uv region is cropped instead of the quad, so the image fills the rectangle
            // without distortion. A zero height falls back to a ratio of 1.
            float ratio = 1.0f;
            if (renderInfo.RenderPosition.height != 0.0f)
            {
                ratio = renderInfo.RenderPosition.width / renderInfo.RenderPosition.height;
            }

            float imageRatio = 1.0f;
            if (textureHeight != 0.0f)
            {
                imageRatio = textureWidth / textureHeight;
            }

            // For a wider rectangle the top and bottom of the uv are trimmed. For example, a
            // 200x100 rectangle with a 100x100 image over uv 0..1 gives adjust = 0.5 * 1 * (1 -
            // 0.5) = 0.25, keeping v 0.25..0.75. Any other mode leaves both quad and uv unchanged.
            if (ratio > imageRatio)
            {
                float adjust = 0.5f * (textureCoords.yMax - textureCoords.yMin) * (1.0f - (imageRatio / ratio));
                textureCoords.yMax -= adjust;
                textureCoords.yMin += adjust;
            }
            else
            {
                float adjust = 0.5f * (textureCoords.xMax - textureCoords.xMin) * (1.0f - (ratio / imageRatio));
                textureCoords.xMax -= adjust;
                textureCoords.xMin += adjust;
            }
        }

        // Fix up inverted Y axis going from screen space to render space for rectangle
		y0 = renderInfo.RenderArea.height + 1.0f - y0;
        y1 = renderInfo.RenderArea.height + 1.0f - y1;
        
        // - Color setup
        localColor.a = localAlpha;
        // The vertices go screen-bottom-left, top-left, top-right, bottom-right, and uv yMin is
        // paired with the flipped bottom edge y1.
        GL.Color(localColor);

        // Emit vertices
        // - Must convert from uv = (0.0, 0.0)->(1.0, 1.0) to top-left based uv
        // - uv in space of file, is at bottom-left, so uv' = (uv.x, 1.0 - uv.y)

        GL.TexCoord2(textureCoords.xMin, textureCoords.yMin);
        GL.Vertex3(x0, y1, localZ);

        GL.TexCoord2(textureCoords.xMin, textureCoords.yMax);
        GL.Vertex3(x0, y0, localZ);

        GL.TexCoord2(textureCoords.xMax, textureCoords.yMax);
        GL.Vertex3(x1, y0, localZ);

        GL.TexCoord2(textureCoords.xMax, textureCoords.yMin);
        GL.Vertex3(x1, y1, localZ);
    }

    // ------------------------------------------------------------
    // A straight colored line
    // ------------------------------------------------------------

    public void RenderLine(RenderInfo renderInfo, float localZ, Vector2 origin, Vector2 destination, float thickness, Rect textureCoords, float textureWidth, float textureHeight, Color localColor, float localAlpha)
    {
        // Fix up inverted Y axis going from screen space to render space 

        destination.y = renderInfo.RenderArea.height + 1.0f - destination.y;
        // Both endpoints are flipped first so that the perpendicular is computed in GL space.
        origin.y = renderInfo.RenderArea.height + 1.0f - origin.y;

        // ---

        Vector2 delta = destination - origin;
        // Unity's Normalize yields a zero vector for a zero-length line, so identical endpoints
        // collapse the quad to a point.
        delta.Normalize();

        // Rotates the direction by 90 degrees, (x, y) to (-y, x), and scales it by thickness, so
        // the quad is 2 * thickness wide. For example, a horizontal line with thickness 2 gives an
        // offset of (0, 2) and a band 4 px tall.
        float orthogonal = delta.x;

        delta.x = -delta.y * thickness;
        delta.y = orthogonal * thickness;

        // ---

        textureCoords.xMin += 1.0f / textureWidth;
        textureCoords.xMax -= 1.0f / textureWidth;
        textureCoords.yMin += 1.0f / textureHeight;
        textureCoords.yMax -= 1.0f / textureHeight;

        // - Color setup
        localColor.a = localAlpha;
        GL.Color(localColor);

        // u runs from xMin at the origin to xMax at the destination, and v runs across the
        // thickness.
        GL.TexCoord2(textureCoords.xMin, textureCoords.yMin);
        GL.Vertex3(origin.x - delta.x, origin.y - delta.y, localZ);

        GL.TexCoord2(textureCoords.xMin, textureCoords.yMax);
        GL.Vertex3(origin.x + delta.x, origin.y + delta.y, localZ);

        GL.TexCoord2(textureCoords.xMax, textureCoords.yMax);
        GL.Vertex3(destination.x + delta.x, destination.y + delta.y, localZ);

        GL.TexCoord2(textureCoords.xMax, textureCoords.yMin);
        GL.Vertex3(destination.x - delta.x, destination.y - delta.y, localZ);
    }

    // ------------------------------------------------------------
    // Sector renderer
    // ------------------------------------------------------------

    public void RenderTexturedSector(RenderInfo renderInfo, float minAngle, float maxAngle, float minRadius, float maxRadius, int segmentsPerRevolution, float localZ, AGEsectorMappingMode mappingMode, Rect textureCoords, float textureWidth, float textureHeight, Color localColor, float localAlpha)
    {
        // Determine sector center
        Vector2 center;
        // The center and the radii are derived from RenderPosition, so unequal width and height
        // turn the sector into an ellipse.
        center.x = renderInfo.RenderPosition.x + 0.5f * renderInfo.RenderPosition.width;
        center.y = renderInfo.RenderPosition.y + 0.5f * renderInfo.RenderPosition.height;

        // Determine vectors that represent the radiuses
        Vector2 minRadiusVector, maxRadiusVector;
        // Radii are fractions of the half-size, so 1.0 reaches the rectangle's edge. For example,
        // width 200 with minRadius 0.5 gives 50 px.
        minRadiusVector.x = minRadius * 0.5f * renderInfo.RenderPosition.width;
        minRadiusVector.y = minRadius * 0.5f * renderInfo.RenderPosition.height;

        maxRadiusVector.x = maxRadius * 0.5f * renderInfo.RenderPosition.width;
        maxRadiusVector.y = maxRadius * 0.5f * renderInfo.RenderPosition.height;

        // Count number of segments to emit
        bool completeMode = (minAngle == maxAngle);
        int count;
        if (completeMode == true)
        {
            // Equal angles mean a full revolution made of segmentsPerRevolution segments; a count
            // of 0 makes the loop emit nothing.
            count = segmentsPerRevolution;
        }
        else
        {
            // A partial span gets one segment more than its share of the revolution. For example,
            // 36 per revolution over 0 to 90 degrees gives 1 + 9 = 10 segments of 9 degrees each.
            count = 1 + (int)((float)segmentsPerRevolution * (maxAngle - minAngle) / 360.0f);
        }

        // Mesh builder internal variables
        Color color;
        float angle;

        // Determine angular increment per segment iteration
        float deltaAngle = completeMode ? (360.0f / (float)count) : ((maxAngle - minAngle) / (float)count);

        // Fix up inverted Y axis going from screen space to render space
		center.y = renderInfo.RenderArea.height + 1.0f - center.y;

        // Patch texture to avoid border propagation
        textureCoords.xMin += 1.0f / textureWidth;
        textureCoords.xMax -= 1.0f / textureWidth;
        textureCoords.yMin += 1.0f / textureHeight;
        textureCoords.yMax -= 1.0f / textureHeight;

        // ---------------

        // - Color setup
        color = localColor;
        color.a = localAlpha;
        GL.Color(color);

        // Generate all the segments
        for (int i = 0; i < count; ++i)
        {
            // Current segment start, outer vertice then inner vertice
            angle = (Mathf.Deg2Rad * (90.0f - (minAngle + (i + 0) * deltaAngle)));

            // The angle 90 - a turns degrees measured clockwise from the top into standard radians
            // in Y-up GL space, so a = 0 points up and a = 90 points right. LOCAL mapping spreads
            // u along the arc by segment index, with v going from yMin at the inner radius to yMax
            // at the outer one.
            if (mappingMode == AGEsectorMappingMode.LOCAL)
            {
                GL.TexCoord2(textureCoords.xMin + textureCoords.width * (float)(i + 0) / (float)count, textureCoords.yMin);
            }
            else if (mappingMode == AGEsectorMappingMode.GLOBAL_BOX)
            {
                // GLOBAL_BOX places each vertex's uv at the same relative position inside the
                // texture box, as if a flat image were cut out by the sector. Any other mode emits
                // no texture coordinate at all.
                GL.TexCoord2(0.5f * (textureCoords.xMin + textureCoords.xMax) + minRadius * 0.5f * textureCoords.width * Mathf.Cos(angle), 0.5f * (textureCoords.yMin + textureCoords.yMax) + minRadius * 0.5f * textureCoords.height * Mathf.Sin(angle));
            }

            GL.Vertex3(center.x + minRadiusVector.x * Mathf.Cos(angle), center.y + minRadiusVector.y * Mathf.Sin(angle), localZ);

            if (mappingMode == AGEsectorMappingMode.LOCAL)
            {
                GL.TexCoord2(textureCoords.xMin + textureCoords.width * (float)(i + 0) / (float)count, textureCoords.yMax);
            }
            else if (mappingMode == AGEsectorMappingMode.GLOBAL_BOX)
            {
                GL.TexCoord2(0.5f * (textureCoords.xMin + textureCoords.xMax) + maxRadius * 0.5f * textureCoords.width * Mathf.Cos(angle), 0.5f * (textureCoords.yMin + textureCoords.yMax) + maxRadius * 0.5f * textureCoords.height * Mathf.Sin(angle));
            }

            GL.Vertex3(center.x + maxRadiusVector.x * Mathf.Cos(angle), center.y + maxRadiusVector.y * Mathf.Sin(angle), localZ);

            // Current segment end, now we need next segment's angle but we still reuse the same vertices
            angle = (Mathf.Deg2Rad * (90.0f - (minAngle + (i + 1) * deltaAngle)));

            // The end edge is recomputed from i + 1 rather than shared, since each segment is its
            // own quad. The order inner start, outer start, outer end, inner end keeps the winding
            // consistent.
            if (mappingMode == AGEsectorMappingMode.LOCAL)
            {
                GL.TexCoord2(textureCoords.xMin + textureCoords.width * (float)(i + 1) / (float)count, textureCoords.yMax);
            }

            else if (mappingMode == AGEsectorMappingMode.GLOBAL_BOX)
            {
                GL.TexCoord2(0.5f * (textureCoords.xMin + textureCoords.xMax) + maxRadius * 0.5f * textureCoords.width * Mathf.Cos(angle), 0.5f * (textureCoords.yMin + textureCoords.yMax) + maxRadius * 0.5f * textureCoords.height * Mathf.Sin(angle));
            }

            GL.Vertex3(center.x + maxRadiusVector.x * Mathf.Cos(angle), center.y + maxRadiusVector.y * Mathf.Sin(angle), localZ);

            if (mappingMode == AGEsectorMappingMode.LOCAL)
            {
                GL.TexCoord2(textureCoords.xMin + textureCoords.width * (float)(i + 1) / (float)count, textureCoords.yMin);
            }
            else if (mappingMode == AGEsectorMappingMode.GLOBAL_BOX)
            {
                GL.TexCoord2(0.5f * (textureCoords.xMin + textureCoords.xMax) + minRadius * 0.5f * textureCoords.width * Mathf.Cos(angle), 0.5f * (textureCoords.yMin + textureCoords.yMax) + minRadius * 0.5f * textureCoords.height * Mathf.Sin(angle));
            }

            GL.Vertex3(center.x + minRadiusVector.x * Mathf.Cos(angle), center.y + minRadiusVector.y * Mathf.Sin(angle), localZ);
        }
    }

    // ------------------------------------------------------------
    // Arc renderer
    // ------------------------------------------------------------

    // Use radius as the main thickness sampling for the arc, thickness is how much from the median the arc shifts
    public void RenderArc(RenderInfo renderInfo, float minAngle, float maxAngle, float radius, float thickness, int segmentsPerRevolution, float localZ, Rect textureCoords, float textureWidth, float textureHeight, Color localColor, float localAlpha)
    {
        // Determine sector center
        Vector2 center;
        center.x = renderInfo.RenderPosition.x + 0.5f * renderInfo.RenderPosition.width;
        center.y = renderInfo.RenderPosition.y + 0.5f * renderInfo.RenderPosition.height;

        // Determine vectors that represent the radiuses
        Vector2 minRadiusVector, maxRadiusVector;
        // Radius is a fraction of the half-size, while thickness is a pixel amount on each side.
        // For example, width 200, radius 0.8 and thickness 4 give an inner radius of 76 and an
        // outer one of 84.
        minRadiusVector.x = radius * 0.5f * renderInfo.RenderPosition.width - thickness;
        minRadiusVector.y = radius * 0.5f * renderInfo.RenderPosition.height - thickness;

        maxRadiusVector.x = radius * 0.5f * renderInfo.RenderPosition.width + thickness;
        maxRadiusVector.y = radius * 0.5f * renderInfo.RenderPosition.height + thickness;

        // Count number of segments to emit
        bool completeMode = (minAngle == maxAngle);
        int count;
        if (completeMode == true)
        {
            count = segmentsPerRevolution;
        }
        else
        {
            count = 1 + (int)((float)segmentsPerRevolution * (maxAngle - minAngle) / 360.0f);
        }

        // Mesh builder internal variables
        Color color;
        float angle;

        // Determine angular increment per segment iteration
        float deltaAngle = completeMode ? (360.0f / (float)count) : ((maxAngle - minAngle) / (float)count);

        // Fix up inverted Y axis going from screen space to render space
		center.y = renderInfo.RenderArea.height + 1.0f - center.y;

        // Patch texture to avoid border propagation
        float dx = 1.0f / textureWidth;
        textureCoords.xMin += dx;
        textureCoords.xMax -= dx;
        textureCoords.yMin += dx;
        textureCoords.yMax -= dx;

        // ---------------

        // - Color setup
        color = localColor;
        color.a = localAlpha;
        GL.Color(color);

        // Generate all the segments
        float cosAngle, sinAngle;
        // invCount is precomputed, and the loop counts in float so that u can be interpolated
        // without casts.
        float floatCount = (float)count;
        float invCount = 1.0f / floatCount;

        for (float i = 0.0f; i < floatCount; ++i)
        {
            // Compute start point geometry once (inner then outer)
            angle = (Mathf.Deg2Rad * (90.0f - (minAngle + i * deltaAngle)));
            // Cosine and sine are computed once per edge and reused for the inner and outer
            // vertex. u follows the segment index, and v goes from yMin inside to yMax outside.
            cosAngle = Mathf.Cos(angle);
            sinAngle = Mathf.Sin(angle);

            GL.TexCoord2(textureCoords.xMin + textureCoords.width * i * invCount, textureCoords.yMin);
            GL.Vertex3(center.x + minRadiusVector.x * cosAngle, center.y + minRadiusVector.y * sinAngle, localZ);

            GL.TexCoord2(textureCoords.xMin + textureCoords.width * i * invCount, textureCoords.yMax);
            GL.Vertex3(center.x + maxRadiusVector.x * cosAngle, center.y + maxRadiusVector.y * sinAngle, localZ);

            // Compute finish point geometry, and reuse it for both side
            angle = (Mathf.Deg2Rad * (90.0f - (minAngle + (i + 1.0f) * deltaAngle)));
            cosAngle = Mathf.Cos(angle);
            sinAngle = Mathf.Sin(angle);

            GL.TexCoord2(textureCoords.xMin + textureCoords.width * (i + 1.0f) * invCount, textureCoords.yMax);
            GL.Vertex3(center.x + maxRadiusVector.x * cosAngle, center.y + maxRadiusVector.y * sinAngle, localZ);

            GL.TexCoord2(textureCoords.xMin + textureCoords.width * (i + 1.0f) * invCount, textureCoords.yMin);
            GL.Vertex3(center.x + minRadiusVector.x * cosAngle, center.y + minRadiusVector.y * sinAngle, localZ);
        }
    }

    // ------------------------------------------------------------
    // Draw string
    // ------------------------------------------------------------

    public void RenderText(AGEfont font, RenderInfo renderInfo, RectOffset padding, Vector2 contentOffset, float localZ, TextAnchor anchor, int currentChar, int numTextLines, List<string> textLines, Color localColor, float localAlpha)
    {
        // A null font draws nothing.
        if (font != null)
        {
            Color color = localColor;
            bool hasColorChange = false;

            Vector2 cursor = Vector2.zero;
            Vector2 offsets = Vector2.zero;
            float displayWidth = 0.0f;

            // Set start Y anchor
            float localY = padding.top * renderInfo.Scale + contentOffset.y * renderInfo.Scale + renderInfo.RenderPosition.y;

            // Lower anchors push the block down by the space left after bottom padding and the
            // total text height, and middle anchors push it by half of that. For example, height
            // 100, no padding and 2 lines of 20 give 60 and 30 respectively; upper anchors keep
            // the top position.
            if ((anchor == TextAnchor.LowerLeft) || (anchor == TextAnchor.LowerCenter) || (anchor == TextAnchor.LowerRight))
            {
                localY += (renderInfo.RenderPosition.height - padding.bottom * renderInfo.Scale - ((float)numTextLines * font.GetLineHeight() * renderInfo.Scale));
            }
            else if ((anchor == TextAnchor.MiddleLeft) || (anchor == TextAnchor.MiddleCenter) || (anchor == TextAnchor.MiddleRight))
            {
                localY += (renderInfo.RenderPosition.height - padding.bottom * renderInfo.Scale - ((float)numTextLines * font.GetLineHeight() * renderInfo.Scale)) * 0.5f;
            }

            // Force Y int
            localY = (int)localY;

            // Traverse lines
            for (int i = 0; i < numTextLines; ++i)
            {
                // Set start X anchor
                float localX = padding.left * renderInfo.Scale + contentOffset.x * renderInfo.Scale + renderInfo.RenderPosition.x;

                // The raw line still drives the character loop, while alignment uses the width of
                // cleanLine.
                AGEutils.CleanLine(textLines[i], ref this.cleanLine);

                float lineWidth = font.ComputeTextWidth(cleanLine);

                if ((anchor == TextAnchor.LowerRight) || (anchor == TextAnchor.MiddleRight) || (anchor == TextAnchor.UpperRight))
                {
                    localX += renderInfo.RenderPosition.width - padding.right * renderInfo.Scale - lineWidth * renderInfo.Scale;
                }
                else if ((anchor == TextAnchor.LowerCenter) || (anchor == TextAnchor.MiddleCenter) || (anchor == TextAnchor.UpperCenter))
                {
                    localX += (renderInfo.RenderPosition.width - padding.right * renderInfo.Scale - lineWidth * renderInfo.Scale) * 0.5f;
                }

                // Force X int
                localX = (int)localX;

                // Traverse chars
                int goldenNumChars;

                // With a cursor on the last, non-empty line, only currentChar + 1 positions are
                // visited and the final one becomes the cursor. For example, "abc" with
                // currentChar 1 draws 'a' followed by the cursor in place of 'b', and skips 'c';
                // an empty line draws no cursor.
                if ((i == numTextLines - 1) && (currentChar >= 0) && (textLines[i].Length > 0))
                {
                    goldenNumChars = currentChar + 1;
                }
                else
                {
                    goldenNumChars = textLines[i].Length;
                }

                for (int j = 0; j < goldenNumChars; ++j)
                {
                    char localChar;
                    if ((currentChar >= 0) && (i == (numTextLines - 1)) && (j >= goldenNumChars - 1))
                    {
                        localChar = (char)CursorChar;
                    }
                    else
                    {
                        // Positions past the line end occur only when currentChar exceeds the line
                        // length. They log a warning and draw nothing, since drawing requires j <
                        // Length.
                        if (j >= textLines[i].Length)
                        {
                            Diagnostics.LogWarning("Current length : " + goldenNumChars + ", Current line " + i + " Invalid char fetched number " + j + " in line length " + textLines[i].Length + " = " + textLines[i]);
                            localChar = ' ';
                        }
                        else
                        {
                            localChar = textLines[i][j];
                        }

                        // Handle colors -- apply them when encountered
                        while ((localChar == '#') && ((j < textLines[i].Length - 8 + 1) && (textLines[i][j + 8 - 1] == '#')))
                        {
                            this.colorFormat.Length = 0;
                            colorFormat.Append(textLines[i], j, 8);
                            j += 8;

                            if (j < textLines[i].Length)
                            {
                                localChar = textLines[i][j];
                            }

                            if (AGEutils.IsColorFormatRevert(this.colorFormat) == true)
                            {
                                hasColorChange = false;
                            }
                            else if (AGEutils.HexaKeyToColor(this.colorFormat, out color) == true)
                            {
                                hasColorChange = true;
                            }
                            else
                            {
                                hasColorChange = false;
                            }

                            continue;
                        }
                    }

                    // Query for current char
                    if (j < textLines[i].Length)
                    {
                        // cursor is used as the glyph quad size, offsets as its position relative
                        // to the pen, textureCoords as its uv and displayWidth as the pen advance.
                        font.GetCharInfo((char)localChar, ref cursor, ref this.textureCoords, ref offsets, ref displayWidth);

                        // All the decorations put on fonts result in artifacts, so we need to de-crop a bit
                        float u0 = textureCoords.xMin;
                        float u1 = textureCoords.xMax;

                        float v1 = textureCoords.yMax;
                        float v0 = textureCoords.yMin;

                        offsets.x += 2.0f * renderInfo.Scale;
                        offsets.y += 2.0f * renderInfo.Scale;
                        // Shifts glyphs by the font's Base minus LineHeight; for example, a Base
                        // of 16 with a LineHeight of 20 moves each glyph up by 4 scaled units.
                        offsets.y += (float)(font.FontDef.FontCommon.Base - font.FontDef.FontCommon.LineHeight) * renderInfo.Scale;

                        // Need to compile the full rect now
                        float x0 = localX + offsets.x * renderInfo.Scale;
                        float x1 = localX + offsets.x * renderInfo.Scale + cursor.x * renderInfo.Scale;
                        float y1 = localY + offsets.y * renderInfo.Scale + cursor.y * renderInfo.Scale;
                        float y0 = localY + offsets.y * renderInfo.Scale;

                        // Fix up inverted Y axis going from screen space to render space
						y0 = renderInfo.RenderArea.height + 1.0f - y0;
                        y1 = renderInfo.RenderArea.height + 1.0f - y1;

                        //---

                        if (hasColorChange == false)
                        {
                            color = localColor;
                        }

                        color.a = localAlpha;
                        GL.Color(color);

                        GL.TexCoord2(u0, v0);
                        GL.Vertex3(x0, y1, localZ);

                        GL.TexCoord2(u0, v1);
                        GL.Vertex3(x0, y0, localZ);

                        GL.TexCoord2(u1, v1);
                        GL.Vertex3(x1, y0, localZ);

                        GL.TexCoord2(u1, v0);
                        GL.Vertex3(x1, y1, localZ);

                        // Advance cursor
                        localX += displayWidth * renderInfo.Scale;
                    }
                }

                // Advance cursor
                localY += font.GetLineHeight() * renderInfo.Scale;
            }
        }
    }

    /// <summary>
    /// Creates the material cache; dynamic texture calls made before Awake would find no
    /// dictionary.
    /// </summary>
    private void Awake()
    {
        this.dynamicMaterials = new Dictionary<Texture2D, Material>();
    }
}
