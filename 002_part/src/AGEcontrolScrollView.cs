/*
 * Implements a scroll view that holds a single child control and scrolls it by setting the child's
 * Position to negative offsets, drawing its own scroll bars into the shared mesh and also wrapping
 * the child in Unity's immediate-mode GUI scroll view. SpecificRender measures bar thickness from
 * the style background textures, decides which bars are shown, and computes bar lengths, thumb
 * lengths and the clipped rectangle. CheckInputs reuses those values to start thumb drags, move
 * thumbs with the cursor or the mouse wheel, and map thumb position to child offset. InitBaseStyle
 * resolves the four style names to GUIStyle objects, and SpecificRender reads their backgrounds,
 * so it must have run first. SpecificUpdateVariables refreshes the child's rectangle and snaps the
 * content back to the top or bottom when it has shrunk.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// This class is a scroll view.
/// </summary>
public class AGEcontrolScrollView : AGEcontrol
{

    /// <summary>
    /// This field indicates the scroll position. It is automatically updated with user input.
    /// </summary>
    public Vector2 ScrollPos;

    /// <summary>
    /// This field is the scroll wheel increment in pixels. Its default value is 20.
    /// </summary>
    public float ScrollWheelIncrement = 20;

    /// <summary>
    /// This field controls the display of the horizontal scroll bar. It can be AS_NEEDED (default), NEVER or ALWAYS.
    /// </summary>
    public ScrollViewDisplay ShowHorizontal = ScrollViewDisplay.AS_NEEDED;

    /// <summary>
    /// This field controls the display of the vertical scroll bar. It can be AS_NEEDED (default), NEVER or ALWAYS.
    /// </summary>
    public ScrollViewDisplay ShowVertical = ScrollViewDisplay.AS_NEEDED;

    /// <summary>
    /// This field is the style name of the horizontal scrollbar. This is the Unity standard if let blank with <c>string.Empty</c>.
    /// </summary>
    public string HorizontalScrollbarStyle = string.Empty;

    /// <summary>
    /// This field is the style name of the horizontal scrollbar thumb. This is the Unity standard if let blank with <c>string.Empty</c>.
    /// </summary>
    public string HorizontalScrollbarThumbStyle = string.Empty;

    /// <summary>
    /// This field is the style name of the vertical scrollbar. This is the Unity standard if let blank with <c>string.Empty</c>.
    /// </summary>
    public string VerticalScrollbarStyle = string.Empty;

    /// <summary>
    /// This field is the style name of the vertical scrollbar thumb. This is the Unity standard if let blank with <c>string.Empty</c>.
    /// </summary>
    public string VerticalScrollbarThumbStyle = string.Empty;

    /// <summary>
    /// True when the latest SpecificRender decided to show the horizontal bar; CheckInputs only
    /// hit-tests that bar when this is set.
    /// </summary>
    private bool horizontalScroll;

    /// <summary>
    /// True when the latest SpecificRender decided to show the vertical bar; it gates both vertical
    /// dragging and mouse wheel scrolling.
    /// </summary>
    private bool verticalScroll;

    /// <summary>
    /// Set when a press lands on the horizontal bar; while set, horizontal cursor motion drags the
    /// thumb until the button is released or focus is lost.
    /// </summary>
    private bool horizontalScrollThumbClicked;

    private bool verticalScrollThumbClicked;

    /// <summary>
    /// Thumb offset in pixels from the left end of the bar; dragging clamps it to the range 0 to
    /// horizontalScrollWidth minus horizontalScrollThumbWidth.
    /// </summary>
    private float horizontalScrollThumbPosition;

    /// <summary>
    /// Thickness of the horizontal bar, taken in SpecificRender from a style background texture
    /// height; 0 when neither the bar nor the thumb style has a background.
    /// </summary>
    private float horizontalScrollHeight;

    /// <summary>
    /// Length of the horizontal bar: the control width, minus the vertical bar width when that bar
    /// is shown.
    /// </summary>
    private float horizontalScrollWidth;

    /// <summary>
    /// Vertical thumb offset in pixels from the top of the bar; the child's y becomes
    /// -virtualRect.height times this value over verticalScrollHeight.
    /// </summary>
    private float verticalScrollThumbPosition;

    private float verticalScrollWidth;

    /// <summary>
    /// Length of the vertical bar; it stays 0 until SpecificRender first runs, which is why
    /// ResetDown defers itself while it is zero.
    /// </summary>
    private float verticalScrollHeight;

    /// <summary>
    /// Thumb lengths are the bar length scaled by the visible fraction of the content, e.g. a 200
    /// pixel bar, 200 visible and 800 of content give a 50 pixel thumb.
    /// </summary>
    private float horizontalScrollThumbWidth;

    private float verticalScrollThumbHeight;

    /// <summary>
    /// Cursor position at the previous drag step; each drag moves the thumb by the difference from
    /// it.
    /// </summary>
    private Vector2 lastCursor = Vector2.zero;

    private GUIStyle horizontalScrollStyle;

    private GUIStyle verticalScrollStyle;

    private GUIStyle horizontalScrollThumbStyle;

    private GUIStyle verticalScrollThumbStyle;

    /// <summary>
    /// Rectangle of the single child as returned by its GetPrivatePosition; its width and height
    /// are the full content size that the bars scroll across.
    /// </summary>
    private Rect virtualRect;

    /// <summary>
    /// Visible part of the view, recomputed on every SpecificRender and returned by GetClipRect.
    /// </summary>
    private Rect clippedRect;

    /// <summary>
    /// This method returns true if the vertical scroll bar is visible.
    /// </summary>
    /// <returns></returns>
    public bool IsVerticalScrollVisible()
    {
        return verticalScroll;
    }

    /// <summary>
    /// This method returns true if the horizontal scroll bar is visible.
    /// </summary>
    /// <returns></returns>
    public bool IsHorizontalScrollVisible()
    {
        return horizontalScroll;
    }

	/// <summary>
	/// Initialize the base style.
	/// </summary>
	public override void InitBaseStyle()
	{
		base.InitBaseStyle ();
        // Each of the four styles falls back to the skin's built-in scrollbar style when its name
        // field is null or empty; otherwise it is looked up by name in BaseSkin.
        if (string.IsNullOrEmpty(HorizontalScrollbarStyle))
        {
            horizontalScrollStyle = BaseSkin.horizontalScrollbar;
        }
        else
        {
            horizontalScrollStyle = BaseSkin.GetStyle(HorizontalScrollbarStyle);
        }
        if (string.IsNullOrEmpty(HorizontalScrollbarThumbStyle))
        {
            horizontalScrollThumbStyle = BaseSkin.horizontalScrollbarThumb;
        }
        else
        {
            horizontalScrollThumbStyle = BaseSkin.GetStyle(HorizontalScrollbarThumbStyle);
        }
        if (string.IsNullOrEmpty(VerticalScrollbarStyle))
        {
            verticalScrollStyle = BaseSkin.verticalScrollbar;
        }
        else
        {
            verticalScrollStyle = BaseSkin.GetStyle(VerticalScrollbarStyle);
        }
        if (string.IsNullOrEmpty(VerticalScrollbarThumbStyle))
        {
            verticalScrollThumbStyle = BaseSkin.verticalScrollbarThumb;
        }
        else
        {
            verticalScrollThumbStyle = BaseSkin.GetStyle(VerticalScrollbarThumbStyle);
        }
	}

    /// <summary>
    /// This method returns the vertical scroll bar style.
    /// </summary>
    /// <returns></returns>
    public GUIStyle GetVerticalScrollbarStyle()
    {
        return verticalScrollStyle;
    }

    /// <summary>
    /// This method returns the vertical scroll bar thumb style.
    /// </summary>
    /// <returns></returns>
    public GUIStyle GetVerticalScrollThumbStyle()
    {
        return verticalScrollThumbStyle;
    }

	/// <summary>
	/// Collect style textures.
	/// </summary>
	/// <param name="atlas">The atlas data.</param>
	/// <param name="mode">The control mode.</param>
	public override void CollectStyleTextures(ref AGEatlas atlas, AGEinteractionMode mode)
    {

        // Each bar style adds its background textures for the given mode to the atlas, plus its
        // font name; SpecificRender later expects these textures in the atlas map and logs an
        // error for any that are absent.
        AddStyleTexture(horizontalScrollStyle, ref atlas, mode);
        AddFontName(horizontalScrollStyle);
        AddStyleTexture(horizontalScrollThumbStyle, ref atlas, mode);
        AddFontName(verticalScrollStyle);
        AddStyleTexture(verticalScrollStyle, ref atlas, mode);
        AddFontName(horizontalScrollThumbStyle);
        AddStyleTexture(verticalScrollThumbStyle, ref atlas, mode);
        AddFontName(verticalScrollThumbStyle);
	}

    /// <summary>
    /// This method unregisters ownership of UI focus.
    /// </summary>
	public override void LoseFocus()
	{
		// Clearing both drag flags ends any thumb drag when focus moves elsewhere, so the release
		// branch in CheckInputs does not run afterwards.
		horizontalScrollThumbClicked = false;
		verticalScrollThumbClicked = false;
		base.LoseFocus ();
	}

    /// <summary>
    /// Internal method that scrolls up to the top-left corner.
    /// </summary>
    public void ResetUp()
    {
        // Both thumbs return to offset 0 and the child to (0, 0), keeping thumbs and content in
        // step; with no child or several children only the thumbs move.
        horizontalScrollThumbPosition = 0f;
        verticalScrollThumbPosition = 0f;

        AGEcontrol child = null;

        if (GetChildrenControls().Count == 1)
        {
            child = GetChildrenControls()[0];
            child.Position.x = 0f;
            child.Position.y = 0f;
        }
    }

	/// <summary>
	/// Internal method that scrolls down to the bottom.
	/// </summary>
    public void ResetDown()
    {
        // A zero bar length means SpecificRender has not measured the bar yet, and the division
        // below would not give a usable offset, so the work is retried later.
        if (verticalScrollHeight != 0f)
        {
            // Putting the thumb at the bar end maps the child to -virtualRect.height * (bar -
            // thumb) / bar, e.g. bar 200, thumb 50 and content 800 give -600, showing the last 200
            // pixels.
            verticalScrollThumbPosition = verticalScrollHeight - verticalScrollThumbHeight;
            AGEcontrol child = null;

            if (GetChildrenControls().Count == 1)
            {
                child = GetChildrenControls()[0];
                child.Position.y = -virtualRect.height * (verticalScrollThumbPosition / verticalScrollHeight);
            }
        }
        else
        {
            // The coroutine is started by name, so this string must match the DeferredResetDown
            // method name.
            StartCoroutine("DeferredResetDown");
        }
    }

    /// <summary>
    /// Waits 0.05 s, keeps polling every 0.05 s only while a vertical drag is active and the bar
    /// length is still zero, then calls ResetDown, which starts another coroutine if the length is
    /// still zero.
    /// </summary>
    public IEnumerator DeferredResetDown()
    {
        yield return new WaitForSeconds(0.05f);
        while (verticalScrollThumbClicked && verticalScrollHeight == 0f)
        {
            yield return new WaitForSeconds(0.05f);
        }
        ResetDown();
    }

    /// <summary>
    /// This method looks for input inside the scroll view and deals with it.
    /// </summary>
    /// <param name="cursor">The cursor coordinates, relative to the AGEguiMaster.</param>
    public override void CheckInputs(Vector2 cursor)
    {
        // The child's x offset is re-derived from the horizontal thumb on every call before any
        // input is handled, so x follows the thumb even when nothing is dragged.
        base.CheckInputs(cursor);
        AGEcontrol child = null;

        if (GetChildrenControls().Count == 1)
        {
            child = GetChildrenControls()[0];
            child.Position.x = -virtualRect.width * (horizontalScrollThumbPosition / horizontalScrollWidth);
        }

        // A press only starts a drag while this view is the active control and the cursor is
        // inside the bar strip. Each shown bar is tested.
        if (Input.GetMouseButtonDown(0))
        {
            if (AGEcontrol.ActiveControl == this)
            {
                if (horizontalScroll)
                {
                    Rect r;
                    ComputeGlobalPosition(out r);
                    // The hit rectangle starts at the thumb's offset and spans one bar length
                    // along the bottom edge of the view, one bar thickness tall.
                    r.x += horizontalScrollThumbPosition;
                    r.width = horizontalScrollWidth;
                    r.y += r.height - horizontalScrollHeight;
                    r.height = horizontalScrollHeight;
                    if (r.Contains(cursor))
                    {
                        // Taking focus and anchoring lastCursor at the press point makes the first
                        // drag delta start from where the button went down.
                        GainFocus();
                        horizontalScrollThumbClicked = true;
                        lastCursor = cursor;
                    }
                }
                if (verticalScroll)
                {
                    Rect r;
                    ComputeGlobalPosition(out r);
                    // Same test for the vertical bar: the rectangle starts at the thumb's offset
                    // down the right edge and spans one bar length, one bar width wide.
                    r.y += verticalScrollThumbPosition;
                    r.height = verticalScrollHeight;
                    r.x += r.width - verticalScrollWidth;
                    r.width = verticalScrollWidth;
                    if (r.Contains(cursor))
                    {
                        GainFocus();
                        verticalScrollThumbClicked = true;
                        lastCursor = cursor;
                    }
                }
            }
        }
        else if (!Input.GetMouseButton(0) && (horizontalScrollThumbClicked || verticalScrollThumbClicked))
        {
            horizontalScrollThumbClicked = false;
            verticalScrollThumbClicked = false;
            LoseFocus();
        }
        else if (horizontalScrollThumbClicked && cursor != lastCursor)
        {
            // The thumb follows the cursor delta in pixels and is clamped to the bar, e.g. a 400
            // pixel bar with a 100 pixel thumb keeps it between 0 and 300, then the child's x
            // offset is recomputed.
            horizontalScrollThumbPosition += cursor.x - lastCursor.x;
            horizontalScrollThumbPosition = Mathf.Max(0f, horizontalScrollThumbPosition);
            horizontalScrollThumbPosition = Mathf.Min(horizontalScrollWidth - horizontalScrollThumbWidth, horizontalScrollThumbPosition);
            if (child)
            {
                child.Position.x = -virtualRect.width * (horizontalScrollThumbPosition / horizontalScrollWidth);
            }
            lastCursor = cursor;
        }
        else if (verticalScrollThumbClicked && cursor != lastCursor)
        {
            // The branches are exclusive, so if both drag flags were set only the horizontal thumb
            // would move in that call.
            verticalScrollThumbPosition += cursor.y - lastCursor.y;
            verticalScrollThumbPosition = Mathf.Max(0f, verticalScrollThumbPosition);
            verticalScrollThumbPosition = Mathf.Min(verticalScrollHeight - verticalScrollThumbHeight, verticalScrollThumbPosition);
            if (child)
            {
                child.Position.y = -virtualRect.height * (verticalScrollThumbPosition / verticalScrollHeight);
            }
            lastCursor = cursor;
        }

        // The wheel only scrolls vertically, and only when no control is active or the active
        // control is this view or one of its descendants, found by walking up the parent chain.
        float axis = Input.GetAxis("Mouse ScrollWheel");
        if (axis != 0f && verticalScroll)
        {
            bool wheelApplies = false;
            if (AGEcontrol.ActiveControl == null)
            {
                wheelApplies = true;
            }
            else
            {
                for (AGEcontrol ageControl = AGEcontrol.ActiveControl; ageControl != null; ageControl = ageControl.GetParentControl())
                {
                    if (ageControl == this)
                    {
                        wheelApplies = true;
                        break;
                    }
                }
            }
            if (wheelApplies)
            {
                Rect r;
                ComputeGlobalPosition(out r);
                // The cursor must also be inside the view's global rectangle for the wheel to
                // apply.
                if (r.Contains(cursor))
                {
                    // When the child carries an AGEformTable, one wheel unit steps by its
                    // ChildHeight, otherwise by ScrollWheelIncrement; with axis 0.1 and increment
                    // 20 the thumb moves 5 * 0.1 * 20 = 10 pixels toward the top, and a negative
                    // axis moves it down.
                    AGEformTable formTable = child != null ? child.GetComponent<AGEformTable>() : null;
                    if (formTable != null)
                    {
                        verticalScrollThumbPosition -= 5f * axis * formTable.ChildHeight;
                    }
                    else
                    {
                        verticalScrollThumbPosition -= 5f * axis * ScrollWheelIncrement;
                    }
                    // Same clamp as dragging, so the wheel cannot push the thumb past either end
                    // of the bar.
                    verticalScrollThumbPosition = Mathf.Max(0f, verticalScrollThumbPosition);
                    verticalScrollThumbPosition = Mathf.Min(verticalScrollHeight - verticalScrollThumbHeight, verticalScrollThumbPosition);
                    if (child)
                    {
                        child.Position.y = -virtualRect.height * (verticalScrollThumbPosition / verticalScrollHeight);
                    }
                }
            }
        }
    }

    /// <summary>
    /// This method computes internal geometric information.
    /// </summary>
	public override void SpecificUpdateVariables()
	{
		SpecialClip = true;
		// The child checks below only run in play mode.
		if (Application.isPlaying)
		{
			AGEcontrol child = null;

            if (GetChildrenControls().Count == 1)
            {
                child = GetChildrenControls()[0];
                // virtualRect is refreshed from the child on every update, so the checks below
                // compare against the current content size.
                virtualRect = child.GetPrivatePosition();

                // A scrolled child whose content is now shorter than the bar returns to the top;
                // if instead its bottom ends above the bar's end it snaps to the bottom, e.g. bar
                // 300, child y -200 and height 400 put the bottom at 200, so ResetDown runs.
                if ((child.Position.y < 0f) && (virtualRect.height < verticalScrollHeight))
                {
                    ResetUp();
                }
                else if ((child.Position.y < 0f) && (child.Position.y + virtualRect.height < verticalScrollHeight))
                {
                    ResetDown();
                }
            }
            else if (GetChildrenControls().Count > 1)
            {
				// Only a single child is scrolled; with several, this warning is logged on each
				// update and the children are not moved.
				Diagnostics.LogWarning("Scrollview " + name + " has more than one child");
			}
		}
	}

    /// <summary>
    /// This method specifically handles rendering the scrollview.
    /// </summary>
    public override void SpecificProcessUnityGUI()
    {
        // Here the content rectangle comes from the first transform child, whatever the number of
        // children.
        if (this.transform.childCount > 0)
        {
            AGEcontrol child = transform.GetChild(0).GetComponent<AGEcontrol>();
            if (child)
            {
                virtualRect = child.GetPrivatePosition();
            }
        }
        // ShowHorizontal and ShowVertical only force a bar in the ALWAYS case; AS_NEEDED and NEVER
        // both pass false, and ScrollPos takes the value the GUI call returns.
        ScrollPos = GUI.BeginScrollView(GetPrivatePosition(), ScrollPos, virtualRect,
            ShowHorizontal == ScrollViewDisplay.ALWAYS, ShowVertical == ScrollViewDisplay.ALWAYS);
    }

    /// <summary>
    /// This method ensures the post scroll view tasks occur.
    /// </summary>
    public override void SpecificPostProcessUnityGUI()
    {
        // Closes the GUI.BeginScrollView opened in SpecificProcessUnityGUI; the two calls must
        // stay paired.
        GUI.EndScrollView ();
    }

	/// <summary>
	/// This method returns the clipped rectangle, i.e. the visible portion of the scroll view.
	/// </summary>
	/// <returns></returns>
	public Rect GetClipRect()
	{
		return clippedRect;
	}

    /// <summary>
    /// This method returns the scroll view style.
    /// </summary>
    /// <param name="skin">The skin to search the style in.</param>
    /// <returns></returns>
    protected override GUIStyle HookDefaultStyle(GUISkin skin) {
        return skin.scrollView;
    }

    /// <summary>
    /// This method specifically renders the scroll view into the mesh.
    /// </summary>
    /// <param name="renderInfo">The rendering information.</param>
    /// <param name="combinedColor">The combined color.</param>
    /// <param name="combinedAlpha">The combined alpha.</param>
    protected override void SpecificRender(AGEmeshBuilder.RenderInfo renderInfo, Color combinedColor, float combinedAlpha)
    {
        AGEcontrol child = null;

        if (GetChildrenControls().Count == 1)
        {
            child = GetChildrenControls()[0];
            // Same x synchronisation as in CheckInputs, so rendering uses the current horizontal
            // thumb offset.
            child.Position.x = -virtualRect.width * (horizontalScrollThumbPosition / horizontalScrollWidth);
        }

        // Bar thickness comes from the bar background height, else the thumb background height,
        // else stays 0, which keeps an AS_NEEDED bar hidden.
        horizontalScrollHeight = 0;
        if (horizontalScrollStyle.normal.background != null)
        {
            horizontalScrollHeight = horizontalScrollStyle.normal.background.height;
        }
        else if (horizontalScrollThumbStyle.normal.background != null)
        {
            horizontalScrollHeight = horizontalScrollThumbStyle.normal.background.height;
        }
        // The vertical bar width comes from the bar background, else from the thumb background,
        // else stays 0.
        verticalScrollWidth = 0;
        if (verticalScrollStyle.normal.background != null)
        {
            verticalScrollWidth = verticalScrollStyle.normal.background.width;
        }
        else if (verticalScrollThumbStyle.normal.background != null)
        {
            verticalScrollWidth = verticalScrollThumbStyle.normal.background.height;
        }

        // ALWAYS shows the bar; AS_NEEDED shows it only when a child exists, the bar has a nonzero
        // thickness and the content is wider than the control; NEVER leaves it hidden.
        horizontalScroll = false;
        if (ShowHorizontal == ScrollViewDisplay.ALWAYS)
        {
            horizontalScroll = true;
        }
        else if (ShowHorizontal == ScrollViewDisplay.AS_NEEDED && child != null && horizontalScrollHeight > 0)
        {
            if (virtualRect.width > GetPrivatePosition().width)
            {
                horizontalScroll = true;
            }
        }
        // The vertical bar is shortened by the horizontal bar's thickness when that bar is shown,
        // so the two bars do not overlap in the corner.
        verticalScrollHeight = GetPrivatePosition().height;
        if (horizontalScroll)
        {
            verticalScrollHeight = GetPrivatePosition().height - horizontalScrollHeight;
        }
        // The vertical decision compares the content height with the full control height, not with
        // the shortened bar.
        verticalScroll = false;
        if (ShowVertical == ScrollViewDisplay.ALWAYS)
        {
            verticalScroll = true;
        }
        else if (ShowVertical == ScrollViewDisplay.AS_NEEDED && child != null && verticalScrollWidth > 0)
        {
            if (virtualRect.height > GetPrivatePosition().height)
            {
                verticalScroll = true;
            }
        }
        // Likewise the horizontal bar is shortened by the vertical bar's width when that bar is
        // shown.
        horizontalScrollWidth = GetPrivatePosition().width;
        if (verticalScroll)
        {
            horizontalScrollWidth = GetPrivatePosition().width - verticalScrollWidth;
        }

        // clippedRect starts as the control rectangle and is reduced once for each bar shown.
        clippedRect = GetPrivatePosition();
        if (horizontalScroll)
        {
            clippedRect.height -= verticalScrollWidth;
        }
        if (verticalScroll)
        {
            clippedRect.width -= horizontalScrollHeight;
        }
        // The thumb fills the bar unless the content exceeds the visible size, e.g. bar 300,
        // visible 300 and content 900 give a 100 pixel thumb.
        horizontalScrollThumbWidth = horizontalScrollWidth;
        if (horizontalScroll && virtualRect.width > clippedRect.width)
        {
            horizontalScrollThumbWidth = horizontalScrollThumbWidth * (clippedRect.width / virtualRect.width);
        }
        verticalScrollThumbHeight = verticalScrollHeight;
        if (verticalScroll && virtualRect.height > clippedRect.height)
        {
            verticalScrollThumbHeight = verticalScrollThumbHeight * (clippedRect.height / virtualRect.height);
        }

        // r keeps the original render rectangle because RenderPosition is overwritten for each
        // piece; every size is multiplied by renderInfo.Scale.
        Rect r = renderInfo.RenderPosition;
        if (horizontalScroll)
        {
            Texture2D texture = horizontalScrollStyle.normal.background;
            if (texture != null)
            {
                renderInfo.RenderPosition.x = r.x;
                // The horizontal bar sits on the bottom edge, one scaled bar thickness above the
                // bottom.
                renderInfo.RenderPosition.y = r.y + r.height - horizontalScrollHeight * renderInfo.Scale;
                renderInfo.RenderPosition.width = horizontalScrollWidth * renderInfo.Scale;
                renderInfo.RenderPosition.height = horizontalScrollHeight * renderInfo.Scale;
                // A texture must be present in the atlas map to be drawn; otherwise an error is
                // logged and that piece is skipped.
                if (renderInfo.Atlas.TextureMap.ContainsKey(texture))
                {
                    Rect textureRect = renderInfo.Atlas.TextureMap[texture];
                    renderInfo.MeshBuilder.CheckMaterialSwitch(renderInfo.Atlas.AtlasMaterial);
                    renderInfo.MeshBuilder.RenderStretchedTexturedRectangle(renderInfo, Z, horizontalScrollStyle.border, textureRect, renderInfo.Atlas.MegaTexture.width, renderInfo.Atlas.MegaTexture.height, combinedColor, combinedAlpha);
                }
                else
                {
                    Diagnostics.LogError("Control " + name + " uses a background texture <" + texture.name + ">which is not found in an atlas");
                }
            }
            texture = horizontalScrollThumbStyle.normal.background;
            if (texture != null)
            {
                // The thumb is shifted right along the bar by its scaled offset.
                renderInfo.RenderPosition.x = r.x + horizontalScrollThumbPosition * renderInfo.Scale;
                renderInfo.RenderPosition.y = r.y + r.height - horizontalScrollHeight * renderInfo.Scale;
                renderInfo.RenderPosition.width = horizontalScrollThumbWidth * renderInfo.Scale;
                renderInfo.RenderPosition.height = horizontalScrollHeight * renderInfo.Scale;
                if (renderInfo.Atlas.TextureMap.ContainsKey(texture))
                {
                    Rect textureRect = renderInfo.Atlas.TextureMap[texture];
                    renderInfo.MeshBuilder.CheckMaterialSwitch(renderInfo.Atlas.AtlasMaterial);
                    renderInfo.MeshBuilder.RenderStretchedTexturedRectangle(renderInfo, Z, horizontalScrollThumbStyle.border, textureRect, renderInfo.Atlas.MegaTexture.width, renderInfo.Atlas.MegaTexture.height, combinedColor, combinedAlpha);
                }
                else
                {
                    Diagnostics.LogError("Control " + name + " uses a background texture <" + texture.name + ">which is not found in an atlas");
                }
            }
        }
        if (verticalScroll)
        {
            Texture2D texture = verticalScrollStyle.normal.background;
            if (texture != null)
            {
                // The vertical bar sits on the right edge, one scaled bar width in from the right.
                renderInfo.RenderPosition.x = r.x + r.width - verticalScrollWidth * renderInfo.Scale;
                renderInfo.RenderPosition.y = r.y;
                renderInfo.RenderPosition.width = verticalScrollWidth * renderInfo.Scale;
                renderInfo.RenderPosition.height = verticalScrollHeight * renderInfo.Scale;
                if (renderInfo.Atlas.TextureMap.ContainsKey(texture))
                {
                    Rect textureRect = renderInfo.Atlas.TextureMap[texture];
                    renderInfo.MeshBuilder.CheckMaterialSwitch(renderInfo.Atlas.AtlasMaterial);
                    renderInfo.MeshBuilder.RenderStretchedTexturedRectangle(renderInfo, Z, verticalScrollStyle.border, textureRect, renderInfo.Atlas.MegaTexture.width, renderInfo.Atlas.MegaTexture.height, combinedColor, combinedAlpha);
                }
                else
                {
                    Diagnostics.LogError("Control " + name + " uses a background texture <" + texture.name + ">which is not found in an atlas");
                }
            }
            texture = verticalScrollThumbStyle.normal.background;
            if (texture != null)
            {
                renderInfo.RenderPosition.x = r.x + r.width - verticalScrollWidth * renderInfo.Scale;
                // The thumb is shifted down the bar by its scaled offset.
                renderInfo.RenderPosition.y = r.y + verticalScrollThumbPosition * renderInfo.Scale;
                renderInfo.RenderPosition.width = verticalScrollWidth * renderInfo.Scale;
                renderInfo.RenderPosition.height = verticalScrollThumbHeight * renderInfo.Scale;
                if (renderInfo.Atlas.TextureMap.ContainsKey(texture))
                {
                    Rect textureRect = renderInfo.Atlas.TextureMap[texture];
                    renderInfo.MeshBuilder.CheckMaterialSwitch(renderInfo.Atlas.AtlasMaterial);
                    renderInfo.MeshBuilder.RenderStretchedTexturedRectangle(renderInfo, Z, verticalScrollThumbStyle.border, textureRect, renderInfo.Atlas.MegaTexture.width, renderInfo.Atlas.MegaTexture.height, combinedColor, combinedAlpha);
                }
                else
                {
                    Diagnostics.LogError("Control " + name + " uses a background texture <" + texture.name + ">which is not found in an atlas");
                }
            }
        }
    }

}
