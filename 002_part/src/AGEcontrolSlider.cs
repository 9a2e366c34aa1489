using System;
using System.Linq;
using UnityEngine;

// A sliding circle to represent value (acts like a progress bar meter) -or- by sliding on the bar

public class AGEcontrolSlider : AGEcontrol
{
	public AGEsliderOrientation Orientation;
	public string ThumbCustomStyle;
	public float Min;
	public float Max = 100.0f;
	public GameObject OnChangeObject;
	public string OnChangeMethod = string.Empty;
	public string OnChangeData = string.Empty;
	public GameObject OnSliderReleasedObject; // called when button is release, useful to do something only when the value has changed
	public string OnSliderReleased = string.Empty;
	public float ClampedValue;
	public float Value = 50.0f;

	[AGEeditorNotExposed]
	public float Increment = 1.0f; // set this to 0 to disable clamping

	public bool DisplayValue;
	public bool ShowPercent;
	// determine if the control fade on disable, false to disable the faded effect - be careful as this changes the control's public alpha value
	public bool FadeOnDisable = true;


	private GUIStyle thumbStyle;
	private Vector2 previousMousePosition = Vector2.zero;
	private bool clicked;

	public override void InitBaseStyle()
	{
		base.InitBaseStyle();

		if (!string.IsNullOrEmpty(this.ThumbCustomStyle))
		{
			thumbStyle = (AGEcontrol.BaseSkin.GetStyle(this.ThumbCustomStyle));
		}
		else
		{
			if (this.Orientation == AGEsliderOrientation.HORIZONTAL)
			{
				thumbStyle = AGEcontrol.BaseSkin.horizontalSliderThumb;
			}
			else
			{
				thumbStyle = AGEcontrol.BaseSkin.verticalSliderThumb;
			}
		}		
	}
	// here's where you do the work of displaying your custom/added content (unityGUI)
	public override void SpecificProcessUnityGUI()
	{
		GUIStyle loBarStyle = null;
		GUIStyle lotThmbStyle = null;

		// try to find the related style in the custom style vector if it exists, use the local style otherwise
		if (!string.IsNullOrEmpty(this.CustomStyle))
		{
			loBarStyle = (GetStyleUnityGUI(this.CustomStyle));
		}
		else
		{
			if (this.Orientation == AGEsliderOrientation.HORIZONTAL)
			{
				loBarStyle = GetStyleUnityGUI("horizontalslider");
			}
			else
			{
				loBarStyle = GetStyleUnityGUI("verticalslider");
			}
		}

		// same for the thumb
		if (!string.IsNullOrEmpty(this.ThumbCustomStyle))
		{
			lotThmbStyle = (GetStyleUnityGUI(this.ThumbCustomStyle));
		}
		else
		{
			if (this.Orientation == AGEsliderOrientation.HORIZONTAL)
			{
				lotThmbStyle = GetStyleUnityGUI("horizontalsliderthumb");
			}
			else
			{
				lotThmbStyle = GetStyleUnityGUI("verticalsliderthumb");
			}
		}
		float newValue = Value;
		if (this.Orientation == AGEsliderOrientation.HORIZONTAL)
		{
			newValue = GUI.HorizontalSlider(GetPrivatePosition(), this.Value, this.Min, this.Max, loBarStyle, lotThmbStyle);
		}
		else
		{
			newValue = GUI.VerticalSlider(GetPrivatePosition(), this.Value, this.Min, this.Max, loBarStyle, lotThmbStyle);
		}
		if (Enable)
		{
			// Compares against the stored value, so any movement of the thumb reports a change.
			if ((newValue != this.Value) && this.OnChangeObject && !string.IsNullOrEmpty(this.OnChangeMethod))
			{
				this.OnChangeObject.SendMessage(this.OnChangeMethod, this.gameObject,
				SendMessageOptions.DontRequireReceiver);
			}

			// The value is stored as returned by the slider, fraction included.
			this.Value = newValue;
		}
		if (ClipContent)
			GUI.BeginGroup(GetPrivatePosition());
	}
	// Collect texture info from the section of the control drawn in UnityGUI and stored in skins (used to generate an Atlas)
	public override void CollectStyleTextures(ref AGEatlas atlas, AGEinteractionMode mode)
	{
		// do the usual thing
		GUIStyle loBarStyle = GetBaseStyle();
		if (loBarStyle != null)
			this.AddStyleTexture(loBarStyle, ref atlas, mode);

		// Only the font name is registered here. The thumb textures are added below from the
		// explicit or default thumb style.
		if (thumbStyle != null) // very important to check otherwise you'll get a NullReferenceException
			this.AddFontName(thumbStyle);

		// AGE does not take into account default styles for thumbs so if no style is specified, let's take it
		if (!string.IsNullOrEmpty(this.ThumbCustomStyle))
		{
			loBarStyle = thumbStyle;
		}
		else
		{
			if (this.Orientation == AGEsliderOrientation.HORIZONTAL)
			{
				loBarStyle = AGEcontrol.BaseSkin.horizontalSliderThumb;
			}
			else
			{
				loBarStyle = AGEcontrol.BaseSkin.verticalSliderThumb;
			}
		}

		if (loBarStyle != null)
		{
			this.AddStyleTexture(loBarStyle, ref atlas, mode);
			this.AddFontName(loBarStyle);
		}

	}
	// here you want to retrieve the style used by this control - overload this function to return your replacement for the specified mode 
	// (check any control)
	protected override GUIStyle HookDefaultStyle(GUISkin skin)
	{
		if(this.Orientation == AGEsliderOrientation.HORIZONTAL)
			return skin.horizontalSlider;
		
		return skin.verticalSlider;
	}
	// render the control
	protected override void SpecificRender(AGEmeshBuilder.RenderInfo renderInfo, Color combinedColor, float combinedAlpha)
	{
		RenderBackground(renderInfo, combinedColor, combinedAlpha, AGEinteractionMode.NORMAL);

		// The thumb is placed by dividing by (Max - Min), so nothing but the bar is drawn when the
		// range is empty or inverted.
		if (this.Max > this.Min)
		{
			float instantValue = this.Value;
			if (this.Increment > 0.0f)
			{
				// Snaps the value to the nearest step from Min, rounding half up. Example: Min 0,
				// Increment 5, Value 12.6 gives (int)(0.5 + 2.52) = 3, so 15. The (int) cast
				// truncates toward zero, so values below Min round toward Min instead.
				instantValue = this.Min + this.Increment*(int)(0.5f + (this.Value - this.Min)/this.Increment);
			}

		
			// compute the position of the thumb with the actual value depending on the orientation selected for the slider, and the values that were set
			var thumbHeight = this.thumbStyle.normal.background.height*renderInfo.Scale;
			var thumbWidth = this.thumbStyle.normal.background.width*renderInfo.Scale;
			if (Orientation == AGEsliderOrientation.VERTICAL)
			{
				// Maps Max to the top and Min to the bottom, inside a 1-pixel margin, and centres
				// the thumb on that point. Example: height 102, Min 0, Max 100, value 25 gives 1 +
				// 100*0.75 = 76, less half the thumb height.
				renderInfo.RenderPosition.y +=
				(1.0f + (renderInfo.RenderPosition.height - 2.0f)*(this.Max - instantValue)/(this.Max - this.Min)) -
				(0.5f*thumbHeight);
				renderInfo.RenderPosition.height = thumbHeight;
			}
			else
			{
				// Same mapping on the x axis, with Min at the left. Example: width 102, Min 0, Max
				// 100, value 25 gives 1 + 100*0.25 = 26, less half the thumb width.
				renderInfo.RenderPosition.x +=
					(1.0f + (renderInfo.RenderPosition.width - 2.0f)*(instantValue - this.Min)/(this.Max - this.Min)) -
					(0.5f*thumbWidth);
				renderInfo.RenderPosition.width = thumbWidth;
			}

			// get interaction mode to fetch the correct texture
			AGEinteractionMode renderMode = AGEinteractionMode.NORMAL;
			if (ActiveControl == this)
			{
				renderMode = AGEinteractionMode.HOVER;
			}

			if (clicked)
				renderMode = AGEinteractionMode.ACTIVE;

			Texture2D thumbTexture = HookBackground(this.thumbStyle, renderMode);
			if (thumbTexture != null)
			{
				if (renderInfo.Atlas.TextureMap.ContainsKey(thumbTexture))
				{
					Rect atlasSubTexture = renderInfo.Atlas.TextureMap[thumbTexture];

					renderInfo.MeshBuilder.CheckMaterialSwitch(renderInfo.Atlas.AtlasMaterial);

					renderInfo.MeshBuilder.RenderStretchedTexturedRectangle(renderInfo, this.Z, thumbStyle.border, atlasSubTexture, renderInfo.Atlas.MegaTexture.width, renderInfo.Atlas.MegaTexture.height, combinedColor, combinedAlpha);
				}
				else
				{
					Diagnostics.LogError("Control " + this.name + " uses a thumb texture <" + thumbTexture.name + "> which is not found in an atlas. Style used : " + thumbStyle.name + "");
				}
			}
			else
			{
				Diagnostics.LogError("Control " + this.name + " uses a null thumb texture in mode " + renderMode + " Style used : " + thumbStyle.name + "");
			}

			if (this.DisplayValue)
			{
				renderInfo.RenderPosition.height = thumbHeight;
				renderInfo.RenderPosition.width = thumbWidth;

				if (string.IsNullOrEmpty(this.Text))
					UpdateThumbValue(instantValue);

				// retrieve the atlased font used to render the text of this control (if it exists) - if not specified/compiled into the font map, the font is set to null (= dynamic font, 
				// no effects)
				var font = thumbStyle.font;

				// Looks the font up in the map after the null check below, so a set thumb font must
				// already be registered in FontNames and in the render font map.
				if (font != null)
				{
					renderedFont = renderInfo.FontMap[AGEcontrol.FontNames[font]];



					renderInfo.MeshBuilder.CheckMaterialSwitch(renderedFont.FontMaterial);

					var color = HookTextColor(thumbStyle, AGEinteractionMode.NORMAL)*combinedColor;

					// render text - using the optional arguments for custom colors, our color is modulated by the source color and alpha to take into account the parent's
					// transparency
					renderInfo.MeshBuilder.RenderText(renderedFont, renderInfo, thumbStyle.padding, thumbStyle.contentOffset, this.Z, thumbStyle.alignment, -1,
					textLines.Count, textLines, color, combinedAlpha);
				}
			}



		}
	}
	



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
		else if (mode == AGEinteractionMode.ACTIVE)
		{
			retTexture = style.active.background;
		}
		return retTexture;
	}


	protected override void Awake()
	{
		base.Awake();

		// Starts ClampedValue in step with Value, so the first drag compares against the right
		// step.
		this.ClampedValue = this.Value;
	}
	// update interaction rect based on value and orientation - as sliders don't react on bar, only on their thumb
	public override void GetInteractionRect(out Rect interactionRect)
	{
		base.GetInteractionRect(out interactionRect);

		if (this.Orientation == AGEsliderOrientation.HORIZONTAL)
		{
			var thumbWidth = this.thumbStyle.normal.background.width;

			// update x position as well as width of the interaction area 
			interactionRect.x = interactionRect.x +
			interactionRect.width*((this.Value - this.Min)/(this.Max - this.Min)) - 0.5f*thumbWidth;

			interactionRect.width = thumbWidth;

			// The hit height is the sum of the thumb's top and bottom borders, not the bar height.
			interactionRect.height = this.thumbStyle.border.top + this.thumbStyle.border.bottom;
		}
		else
		{
			var thumbHeight = this.thumbStyle.normal.background.height;
			// Vertical sliders are inverted: Max is at the top.
			interactionRect.y = interactionRect.y +
			interactionRect.height*((this.Max - this.Value)/(this.Max - this.Min)) - 0.5f*thumbHeight;

			interactionRect.height = thumbHeight;

			// The hit width is the sum of the thumb's left and right borders.
			interactionRect.width = this.thumbStyle.border.left + this.thumbStyle.border.right;
		}
	}

	public override void SpecificUpdateVariables()
	{
		// update what's necessary

		if (!Enable && FadeOnDisable)
			SetPrivateAlpha(GetPrivateAlpha() * 0.5f);	// fade slider 
	}

	// check inputs - we won't use events, so you don't need to ectract the control parameter - you naturally have it as "this" 
	public override void CheckInputs(Vector2 cursor)
	{
		base.CheckInputs(cursor);


		if (Input.GetMouseButtonDown(0))
		{
			if (ActiveControl == this)
			{
				clicked = true;

				previousMousePosition = Input.mousePosition;

				this.controlEvents.Enqueue(AGEcontrol.AGEEvent.OnClick);
			}
		} 
		else if (!Input.GetMouseButton(0) && clicked)
		{
			if (this.Increment > 0.0f)
			{
				// Commits the snapped step as the final value when the button is released.
				this.Value = this.ClampedValue;
			}

			// mouse button up - note that the button was released while being stuck on the thumb
			clicked = false;

			// Send the desired message
			if (this.OnSliderReleasedObject && !string.IsNullOrEmpty(this.OnSliderReleased))
			{
				OnSliderReleasedObject.SendMessage(this.OnSliderReleased, this.gameObject,
				SendMessageOptions.DontRequireReceiver);
			}

			this.controlEvents.Enqueue(AGEcontrol.AGEEvent.OnRelease);
		}
		else if(clicked) // handle event associated with the slider
		{
			// mouse button down - and click has been recorded - update the value of the slider using the movement of the slider
			float previousValue = this.Value;

			if (this.Orientation == AGEsliderOrientation.HORIZONTAL)
			{
				// Converts the pointer's pixel movement into value units. Example: 50 px on a 200
				// px bar with a 0..100 range adds 25.
				this.Value += ((Input.mousePosition.x - previousMousePosition.x)/GetPrivatePosition().width) * (this.Max - this.Min);
			}
			else
			{
				// Input.mousePosition y grows upward, so moving the pointer up raises the value,
				// which matches the drawn thumb moving toward Max.
				this.Value += ((Input.mousePosition.y - previousMousePosition.y) / GetPrivatePosition().height) * (this.Max - this.Min);
			}

			// clamping to the slider's value
			if (this.Value < this.Min)
			{
				this.Value = this.Min;
			}
			else if (this.Value > this.Max)
			{
				this.Value = this.Max;
			}

			// Value itself stays continuous while dragging. Only ClampedValue snaps to steps, and
			// it is copied back into Value on release.
			if (previousValue != this.Value)
			{
				if (this.Increment > 0.0f)
				{
					// clamp the actual return values and send OnChange Message to the script specified
					float previousClampedValue = this.ClampedValue;
					// Notifies only when the drag crosses into a new step, not on every pixel.
					this.ClampedValue = this.Min + this.Increment*(int)(0.5f + (this.Value - this.Min)/this.Increment);
					if (this.ClampedValue != previousClampedValue)
					{
						// Send Message
						if (this.OnChangeObject && !string.IsNullOrEmpty(this.OnChangeMethod))
						{
							this.OnChangeObject.SendMessage(this.OnChangeMethod, this.gameObject,
							SendMessageOptions.DontRequireReceiver);

							controlEvents.Enqueue(AGEcontrol.AGEEvent.OnSelectionChanged);
						}
					}
				}
				else
				{
					// Send Message
					if (this.OnChangeObject && !string.IsNullOrEmpty(this.OnChangeMethod))
					{
						this.OnChangeObject.SendMessage(this.OnChangeMethod, this.gameObject,
						SendMessageOptions.DontRequireReceiver);

						controlEvents.Enqueue(AGEcontrol.AGEEvent.OnSelectionChanged);
					}
				}

				if (this.DisplayValue)
					UpdateThumbValue(this.ClampedValue);
			}

			previousMousePosition = Input.mousePosition;
		}
		else if (Input.GetMouseButtonDown(1))
		{
			if (AGEcontrol.ActiveControl == this)
			{
				this.controlEvents.Enqueue(AGEcontrol.AGEEvent.OnRightClick);
			}
		}
	}

	// each time the user releases the mouse button, this will compute the thumb's value - which is useful for non-regular INcrement - but the function is also triggered
	// for each change to the slider (a bit overkill, but still)
	private void UpdateThumbValue(float clampedValue)
	{
		if(ShowPercent)
			ForceText(clampedValue + "%");
		else
			ForceText(clampedValue.ToString());
	}

}
