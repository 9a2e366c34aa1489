// Part of the Unity engine stand-in: immediate GUI, styles, skins, fonts, events and input.
// Nothing is drawn; controls answer "not clicked" and give back the values they were given.
// Input has nothing pressed and the mouse at the origin.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum TextAnchor
	{
		UpperLeft,
		UpperCenter,
		UpperRight,
		MiddleLeft,
		MiddleCenter,
		MiddleRight,
		LowerLeft,
		LowerCenter,
		LowerRight
	}

	public enum ScaleMode
	{
		StretchToFill,
		ScaleAndCrop,
		ScaleToFit
	}

	public enum EventType
	{
		ScrollWheel = 6,
		Repaint = 7,
		Ignore = 11
	}

	public class Event
	{
		/// <summary>
		/// Outside OnGUI this stub still gives a Repaint event; Unity gives null there.
		/// </summary>
		public static Event current { get; set; } = new Event { type = EventType.Repaint };

		public EventType type { get; set; }
	}

	public class Font : Object
	{
		/// <summary>
		/// Settable here, while Unity's Font.fontSize is read-only.
		/// </summary>
		public int fontSize { get; set; }
	}

	[Serializable]
	public class GUIStyleState
	{
		public Texture2D background;
		public Color textColor = Color.black;
	}

	[Serializable]
	public class GUIStyle
	{
		/// <summary>
		/// Each read gives a new style, so changes to it are lost; Unity keeps one shared instance.
		/// </summary>
		public static GUIStyle none { get { return new GUIStyle { name = "none" }; } }

		public string name = string.Empty;
		public Font font;
		public int fontSize;
		public TextAnchor alignment;
		public bool wordWrap;
		public Vector2 contentOffset;
		public float fixedWidth;
		public float fixedHeight;
		public RectOffset border = new RectOffset();
		public RectOffset padding = new RectOffset();
		public GUIStyleState normal = new GUIStyleState();
		public GUIStyleState hover = new GUIStyleState();
		public GUIStyleState active = new GUIStyleState();
		public GUIStyleState focused = new GUIStyleState();
		public GUIStyleState onNormal = new GUIStyleState();
		public GUIStyleState onHover = new GUIStyleState();

		public float lineHeight { get { return Mathf.Round(this.EffectiveFontSize * 1.2f); } }

		private float EffectiveFontSize { get { return this.fontSize > 0 ? this.fontSize : (this.font != null && this.font.fontSize > 0 ? this.font.fontSize : 13f); } }

		// A fixed-advance estimate: each character is 0.55 em wide, each line 1.2 em high.
		public Vector2 CalcSize(GUIContent content)
		{
			string text = content != null && content.text != null ? content.text : string.Empty;
			string[] lines = text.Split('\n');
			int longest = 0;
			foreach (string line in lines)
			{
				longest = Math.Max(longest, line.Length);
			}
			float width = this.fixedWidth > 0f ? this.fixedWidth : Mathf.Ceil(longest * this.EffectiveFontSize * 0.55f) + this.padding.horizontal;
			float height = this.fixedHeight > 0f ? this.fixedHeight : lines.Length * this.lineHeight + this.padding.vertical;
			if (content != null && content.image != null)
			{
				width += content.image.width;
				height = Mathf.Max(height, content.image.height + this.padding.vertical);
			}
			return new Vector2(width, height);
		}

		public override string ToString() { return "GUIStyle '" + this.name + "'"; }
	}

	public class GUISkin : ScriptableObject
	{
		public Font font;
		public GUIStyle box = new GUIStyle { name = "box" };
		public GUIStyle label = new GUIStyle { name = "label" };
		public GUIStyle textField = new GUIStyle { name = "textfield" };
		public GUIStyle textArea = new GUIStyle { name = "textarea" };
		public GUIStyle button = new GUIStyle { name = "button" };
		public GUIStyle toggle = new GUIStyle { name = "toggle" };
		public GUIStyle window = new GUIStyle { name = "window" };
		public GUIStyle horizontalSlider = new GUIStyle { name = "horizontalslider" };
		public GUIStyle horizontalSliderThumb = new GUIStyle { name = "horizontalsliderthumb" };
		public GUIStyle verticalSlider = new GUIStyle { name = "verticalslider" };
		public GUIStyle verticalSliderThumb = new GUIStyle { name = "verticalsliderthumb" };
		public GUIStyle horizontalScrollbar = new GUIStyle { name = "horizontalscrollbar" };
		public GUIStyle horizontalScrollbarThumb = new GUIStyle { name = "horizontalscrollbarthumb" };
		public GUIStyle horizontalScrollbarLeftButton = new GUIStyle { name = "horizontalscrollbarleftbutton" };
		public GUIStyle horizontalScrollbarRightButton = new GUIStyle { name = "horizontalscrollbarrightbutton" };
		public GUIStyle verticalScrollbar = new GUIStyle { name = "verticalscrollbar" };
		public GUIStyle verticalScrollbarThumb = new GUIStyle { name = "verticalscrollbarthumb" };
		public GUIStyle verticalScrollbarUpButton = new GUIStyle { name = "verticalscrollbarupbutton" };
		public GUIStyle verticalScrollbarDownButton = new GUIStyle { name = "verticalscrollbardownbutton" };
		public GUIStyle scrollView = new GUIStyle { name = "scrollview" };
		public GUIStyle[] customStyles = new GUIStyle[0];

		private IEnumerable<GUIStyle> AllStyles()
		{
			yield return this.box;
			yield return this.label;
			yield return this.textField;
			yield return this.textArea;
			yield return this.button;
			yield return this.toggle;
			yield return this.window;
			yield return this.horizontalSlider;
			yield return this.horizontalSliderThumb;
			yield return this.verticalSlider;
			yield return this.verticalSliderThumb;
			yield return this.horizontalScrollbar;
			yield return this.horizontalScrollbarThumb;
			yield return this.horizontalScrollbarLeftButton;
			yield return this.horizontalScrollbarRightButton;
			yield return this.verticalScrollbar;
			yield return this.verticalScrollbarThumb;
			yield return this.verticalScrollbarUpButton;
			yield return this.verticalScrollbarDownButton;
			yield return this.scrollView;
			if (this.customStyles != null)
			{
				foreach (GUIStyle style in this.customStyles)
				{
					yield return style;
				}
			}
		}

		public GUIStyle FindStyle(string styleName)
		{
			foreach (GUIStyle style in this.AllStyles())
			{
				if (style != null && string.Equals(style.name, styleName, StringComparison.OrdinalIgnoreCase))
				{
					return style;
				}
			}
			return null;
		}

		public GUIStyle GetStyle(string styleName)
		{
			GUIStyle style = this.FindStyle(styleName);
			if (style == null)
			{
				Debug.LogWarning("Unable to find style '" + styleName + "' in skin '" + this.name + "'");
				return GUIStyle.none;
			}
			return style;
		}
	}

	[Serializable]
	public class GUIContent
	{
		public string text = string.Empty;
		public Texture image;
		public string tooltip = string.Empty;

		public GUIContent() { }
	}

	public static class GUI
	{
		public delegate void WindowFunction(int id);

		private static GUISkin currentSkin;

		public static GUISkin skin
		{
			get { return currentSkin ?? (currentSkin = ScriptableObject.CreateInstance<GUISkin>()); }
			set { currentSkin = value; }
		}

		public static Color color { get; set; } = Color.white;
		public static int depth { get; set; }

		public static void Label(Rect position, string text) { }
		public static void Label(Rect position, GUIContent content) { }
		public static void Label(Rect position, GUIContent content, GUIStyle style) { }

		public static void Box(Rect position, string text) { }
		public static void Box(Rect position, GUIContent content) { }
		public static void Box(Rect position, GUIContent content, GUIStyle style) { }

		public static bool Button(Rect position, string text) { return false; }
		public static bool Button(Rect position, GUIContent content) { return false; }
		public static bool Button(Rect position, string text, GUIStyle style) { return false; }
		public static bool Button(Rect position, GUIContent content, GUIStyle style) { return false; }

		public static bool Toggle(Rect position, bool value, GUIContent content) { return value; }
		public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) { return value; }

		public static string TextField(Rect position, string text) { return text; }
		/// <summary>
		/// maxLength is ignored here; Unity cuts longer text down to maxLength characters.
		/// </summary>
		public static string TextField(Rect position, string text, int maxLength) { return text; }
		public static string TextField(Rect position, string text, GUIStyle style) { return text; }
		public static string TextField(Rect position, string text, int maxLength, GUIStyle style) { return text; }
		public static string TextArea(Rect position, string text) { return text; }
		public static string TextArea(Rect position, string text, int maxLength) { return text; }
		public static string TextArea(Rect position, string text, GUIStyle style) { return text; }
		public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) { return text; }

		public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) { return value; }
		public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) { return value; }
		public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue, GUIStyle slider, GUIStyle thumb) { return value; }

		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

		public static void BeginGroup(Rect position) { }
		public static void EndGroup() { }

		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) { return scrollPosition; }
		public static void EndScrollView() { }

		public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { return clientRect; }
		public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) { return clientRect; }
		public static void DragWindow() { }
		public static void BringWindowToFront(int windowID) { }
	}

	public static class GUILayout
	{
		public static void BeginArea(Rect screenRect) { }
		public static void EndArea() { }
	}

	public static class Input
	{
		public static Vector3 mousePosition { get { return Vector3.zero; } }
		public static string inputString { get { return string.Empty; } }
		public static bool anyKeyDown { get { return false; } }

		public static bool GetKey(KeyCode key) { return false; }
		public static bool GetKeyDown(KeyCode key) { return false; }
		public static bool GetKeyUp(KeyCode key) { return false; }
		public static bool GetMouseButton(int button) { return false; }
		public static bool GetMouseButtonDown(int button) { return false; }
		public static bool GetMouseButtonUp(int button) { return false; }
		public static float GetAxis(string axisName) { return 0f; }
	}

	public enum KeyCode
	{
		None = 0,
		Tab = 9,
		Clear = 12,
		Return = 13,
		Escape = 27,
		Space = 32,
		A = 97,
		B = 98,
		C = 99,
		D = 100,
		E = 101,
		F = 102,
		H = 104,
		I = 105,
		J = 106,
		L = 108,
		M = 109,
		N = 110,
		R = 114,
		S = 115,
		T = 116,
		V = 118,
		W = 119,
		X = 120,
		Y = 121,
		Z = 122,
		Keypad0 = 256,
		KeypadMinus = 269,
		KeypadPlus = 270,
		KeypadEnter = 271,
		UpArrow = 273,
		DownArrow = 274,
		RightArrow = 275,
		LeftArrow = 276,
		Insert = 277,
		Home = 278,
		End = 279,
		F1 = 282,
		F2 = 283,
		F3 = 284,
		F5 = 286,
		F8 = 289,
		F9 = 290,
		F10 = 291,
		RightShift = 303,
		LeftShift = 304,
		RightControl = 305,
		LeftControl = 306,
		LeftAlt = 308
	}
}
