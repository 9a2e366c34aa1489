/*
 * Base class for editable text controls. CheckInputs gives focus on a left click on this control
 * and takes it away on a left click elsewhere. While the control is focused, it appends typed
 * input to Text, strips backspaces and (when ignoreLineFeed is set) line breaks, filters by
 * ValidChars, truncates to TextMaxLength and sends the change and validate messages. ComputeCursor
 * then measures the last line into extent, cursorX and cursorY. SpecificRender reads these every
 * frame to scroll the text and place the blinking CursorImage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class AGEcontrolTextAbstract : AGEcontrol
{
	public GameObject OnChangeObject;
	public string OnChangeMethod = string.Empty;
	public string OnChangeData = string.Empty;
	public GameObject OnValidateObject;
	public string OnValidateMethod = string.Empty;
	public string OnValidateData = string.Empty;
	public GameObject OnLoseFocusObject; // called when the control loses the focus
	public string OnLoseFocusMethod = string.Empty;
	public string OnLoseFocusData = string.Empty;
	public Texture2D CursorImage;

	[AGEeditorNotExposed]
	public float CursorBlinkDuration = 0.5f; // duration of the blinking cursor when the textfield has the focus

	/// <summary>
	/// Truncation applies only above zero, so -1 or 0 leaves the length unlimited.
	/// </summary>
	public int TextMaxLength = -1;
	/// <summary>
	/// When empty, no filtering happens; otherwise every typed character not listed here is
	/// removed.
	/// </summary>
	public string ValidChars = string.Empty;

	protected bool ignoreLineFeed;
	/// <summary>
	/// Both cursor offsets are in unscaled units; SpecificRender multiplies them by
	/// renderInfo.Scale.
	/// </summary>
	protected float cursorX;
	protected float cursorY; // stores position of the cursor for later update during rendering - which occurs a lot more often than updating the text

	protected bool scrollText;

	/// <summary>
	/// Size of the last text line as measured by ComputeCursor; SpecificRender reuses it to decide
	/// whether the text overflows the control width.
	/// </summary>
	private Vector2 extent;


	public override void CheckInputs(Vector2 cursor)
	{
		base.CheckInputs(cursor);


		if (Input.GetMouseButtonDown(0))
		{
			if (AGEcontrol.ActiveControl == this)
			{
				GainFocus();
			}
			else if (AGEcontrol.FocusedControl == this)
			{
				LoseFocus();
			}
		}

		if (AGEcontrol.FocusedControl == this)
		{
			// Raw typed characters, including backspaces and line breaks, are appended first and
			// cleaned by the loops below.
			Text += Input.inputString;
			bool cleanedUp = true;


			// Repeats until a pass removes nothing, handling the last backspace first: "ab\b"
			// becomes "a", and a backspace at index 0 is simply dropped.
			while (cleanedUp)
			{
				cleanedUp = false;

				int cleanupIdx = Text.LastIndexOf('\b');	// remove back space characters (non supported)
				if (cleanupIdx > 0)
				{
					Text = Text.Remove(cleanupIdx - 1, 2); // remove delete key and delete char itself
					cleanedUp = true;
				}
				else if (cleanupIdx == 0)
				{
					Text = Text.Remove(0, 1); // start of string, just remove character
					cleanedUp = true;
				}
				// Each pass also drops the last newline and the last carriage return, so none
				// remain once the loop ends.
				if (ignoreLineFeed)
				{
					cleanupIdx = Text.LastIndexOf('\n');
					if (cleanupIdx >= 0)
					{
						Text = Text.Remove(cleanupIdx, 1).Insert(cleanupIdx, string.Empty);
						cleanedUp = true;
					}
					cleanupIdx = Text.LastIndexOf('\r');
					if (cleanupIdx >= 0)
					{
						Text = Text.Remove(cleanupIdx, 1);
						cleanedUp = true;
					}
				}
			}

			if (!string.IsNullOrEmpty(ValidChars) && Text.Length > 0)
			{
				cleanedUp = true;
				// The scan restarts from index 0 after each removal because indices shift; with
				// ValidChars "0123456789", "1a2" becomes "12".
				while (cleanedUp)
				{
					cleanedUp = false;
					for (int i = 0; i < Text.Length; ++i)
					{
						bool found = false;
						for (int j = 0; j < ValidChars.Length; ++j)
						{
							if (Text[i] == ValidChars[j])
							{
								found = true;
							}
						}
						if (!found)
						{
							Text = Text.Remove(i, 1);
							cleanedUp = true;
							break;
						}
					}
				}
			}
			if (this.TextMaxLength > 0 && Text.Length > this.TextMaxLength)
			{
				Text = Text.Substring(0, this.TextMaxLength);
			}

			// The change message depends only on raw input arriving this frame, so it is sent even
			// when cleanup removed every typed character.
			if(!string.IsNullOrEmpty(Input.inputString))
			if (!string.IsNullOrEmpty(this.OnChangeMethod) && this.OnChangeObject != null)
			{
				this.OnChangeObject.SendMessage(this.OnChangeMethod, this.gameObject,
					SendMessageOptions.DontRequireReceiver);
			}

			if (this.ignoreLineFeed)
			{
				// check for validation when the textbox ignores linefeed
				if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
				{
					if (!justGainedFocus && !string.IsNullOrEmpty(this.OnValidateMethod) && this.OnValidateObject != null)
					{
						this.OnValidateObject.SendMessage(this.OnValidateMethod, this.gameObject,
							SendMessageOptions.DontRequireReceiver);
					}
				}
			}

			// Recomputed on every focused pass so the cursor follows the edited text.
			ComputeCursor();
		}
		// Cleared after every pass, so justGainedFocus is true only during the frame in which
		// GainFocus ran here, which blocks validation on that frame.
		justGainedFocus = false;
	}

	public override void GainFocus()
	{
		base.GainFocus();

		justGainedFocus = true;

		ComputeCursor();
	}

	public override void LoseFocus()
	{
		base.LoseFocus();
		if (!string.IsNullOrEmpty(this.OnLoseFocusMethod) && this.OnLoseFocusObject != null)
		{
			this.OnLoseFocusObject.SendMessage(this.OnLoseFocusMethod, this.gameObject,
				SendMessageOptions.DontRequireReceiver);
		}
	}

	// The idea is to clean up extra spaces to determine at which point we should display the cursor.
	public void ComputeCursor()
	{
		// With no lines or no text, the cursor sits at the origin.
		if (textLines.Count == 0 || string.IsNullOrEmpty(Text))
		{
			cursorX = 0.0f;
			cursorY = 0.0f;
			return;
		}
		GUIContent lotContent;
		// The shared GUIContent is reused while playing; in the editor a fresh one is built.
		if (Application.isPlaying)
		{
			lotContent = AGEcontrol.GuiContent;
		}
		else
		{
			lotContent = new GUIContent();
			lotContent.image = null;
		}

		// Only the last line is measured, so the cursor is placed at the end of the text.
		AGEutils.CleanLine(textLines[textLines.Count - 1], ref AGEcontrol.CleanLine);



		lotContent.text = AGEcontrol.CleanLine.ToString();
		extent = baseStyle.CalcSize(lotContent);
		// One measured line height per preceding line: three lines of height 16 give 32.
		cursorY = (textLines.Count-1) * extent.y;

		cursorX = extent.x;

		// for some reason the cursor is wrongly positioned with extra spaces

		if (renderedFont != null)
		{
			// remove spaces seen as the whitespace skips unnecessary characters - from the rendering point of view
			int idx = AGEcontrol.CleanLine.Length - 1;
			int removedChars = 0;
			while (idx >= 0 && AGEcontrol.CleanLine[idx] == ' ')
			{
				--idx;
				++removedChars;
			}

			// Adds one space advance per trailing space of the cleaned line; two trailing spaces
			// with an advance of 5 move the cursor 10 further right.
			cursorX += removedChars * renderedFont.FontDef.FontChars.CharTable[' '].Xadvance;
		}
	}

	protected override void SpecificRender(AGEmeshBuilder.RenderInfo renderInfo, Color combinedColor,
		float combinedAlpha)
	{
		Rect finalPosition = renderInfo.RenderPosition;

		// get interaction mode to fetch the correct texture
		AGEinteractionMode renderMode = AGEinteractionMode.NORMAL;
		// Focus takes precedence over hover when choosing the background.
		if (AGEcontrol.FocusedControl == this)
		{
			renderMode = AGEinteractionMode.FOCUSED;
		}
		else if (AGEcontrol.ActiveControl == this)
		{
			renderMode = AGEinteractionMode.HOVER;
		}

		if (this.BackgroundOnTop == false)
			RenderBackground(renderInfo, combinedColor, combinedAlpha, renderMode);

		if (scrollText == false)
			RenderText(renderInfo, combinedColor, combinedAlpha);
		else
		{
			// An overflowing line shifts left by the overflow plus the cursor width, keeping the
			// end visible: width 100, extent 130 and a 4-wide cursor give -34 times Scale.
			if (extent.x > GetPrivatePosition().width)
			{
				renderInfo.RenderPosition.x += (GetPrivatePosition().width - extent.x - (CursorImage != null ? CursorImage.width : 0)) * renderInfo.Scale;
			}

			RenderText(renderInfo, combinedColor, combinedAlpha);

			// Restored so later drawing starts from the control's own rectangle.
			renderInfo.RenderPosition = finalPosition;
		}

		// render the blinking cursor
		if (CursorImage != null && AGEcontrol.FocusedControl == this)
		{
			// Visible during the first half of each period of twice CursorBlinkDuration: at 0.5 it
			// shows for 0.5 s, then hides for 0.5 s.
			float repeatTime = Mathf.Repeat(Time.time, CursorBlinkDuration * 2.0f);
			if (repeatTime < CursorBlinkDuration)
			{
				var style = GetBaseStyle();

				Rect imageCoords;
				if (renderInfo.Atlas.TextureMap.ContainsKey(CursorImage) == true)
				{
					imageCoords = renderInfo.Atlas.TextureMap[CursorImage];
					renderInfo.MeshBuilder.CheckMaterialSwitch(renderInfo.Atlas.AtlasMaterial);
				}
				else
				{
					// A texture missing from the atlas is drawn with its own dynamically
					// registered material over the full UV range.
					imageCoords = Rect.MinMaxRect(0.0f, 0.0f, 1.0f, 1.0f);

					renderInfo.MeshBuilder.CheckMaterialSwitch(renderInfo.MeshBuilder.RegisterDynamicTexture(CursorImage));
				}

				if (this.scrollText)
				{
					if (extent.x > GetPrivatePosition().width)
					{
						// Applies the same left shift as the text, so the cursor stays at the
						// scrolled line's end.
						renderInfo.RenderPosition.x += (GetPrivatePosition().width - extent.x - CursorImage.width) * renderInfo.Scale +
															(cursorX) * renderInfo.Scale;
					}
					else
					{
						renderInfo.RenderPosition.x += (cursorX) * renderInfo.Scale;
					}
				}
				else
				{
					renderInfo.RenderPosition.x += (cursorX) * renderInfo.Scale;
				}

				renderInfo.RenderPosition.y += cursorY * renderInfo.Scale;
				renderInfo.RenderPosition.width = CursorImage.width;
				// Multiline controls size the cursor to its image; single-line ones keep the
				// control's height.
				if (!ignoreLineFeed)
				{
					renderInfo.RenderPosition.height = CursorImage.height;
				}

				var localOffset = style.contentOffset;
				// Only the horizontal content offset is applied; vertical placement comes from
				// cursorY.
				localOffset.y = 0.0f;
				
				renderInfo.MeshBuilder.RenderTexturedRectangle(renderInfo, AGEimageStretchMode.NONE, style.padding, localOffset, this.Z, imageCoords,
					CursorImage.width, CursorImage.height, combinedColor, combinedAlpha);

				renderInfo.RenderPosition = finalPosition;
			}
		}

		// render image
		RenderImage(renderInfo, combinedColor, combinedAlpha, AGEinteractionMode.NORMAL);

		if (this.BackgroundOnTop == true)
			RenderBackground(renderInfo, combinedColor, combinedAlpha, renderMode);
	}


	protected override GUIStyle HookDefaultStyle(GUISkin skin)
	{
		return skin.textField;
	}


	/// <summary>
	/// Only NORMAL, HOVER and FOCUSED map to a texture; any other mode yields null.
	/// </summary>
	protected override Texture2D HookBackground(GUIStyle style, AGEinteractionMode mode)
	{
		Texture2D retTexture = null;
		if (mode == AGEinteractionMode.NORMAL)
		{
			retTexture = style.normal.background;
		}
		else if (mode == AGEinteractionMode.HOVER)
		{
			retTexture = style.hover.background;
		}
		else if (mode == AGEinteractionMode.FOCUSED)
		{
			retTexture = style.focused.background;
		}
		return retTexture;
	}
}
