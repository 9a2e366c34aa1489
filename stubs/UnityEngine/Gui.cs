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

	public enum FontStyle
	{
		Normal,
		Bold,
		Italic,
		BoldAndItalic
	}

	public enum ScaleMode
	{
		StretchToFill,
		ScaleAndCrop,
		ScaleToFit
	}

	public enum ImagePosition
	{
		ImageLeft,
		ImageAbove,
		ImageOnly,
		TextOnly
	}

	public enum TextClipping
	{
		Overflow,
		Clip
	}

	public enum EventType
	{
		MouseDown = 0,
		MouseUp = 1,
		MouseMove = 2,
		MouseDrag = 3,
		KeyDown = 4,
		KeyUp = 5,
		ScrollWheel = 6,
		Repaint = 7,
		Layout = 8,
		Used = 12,
		Ignore = 11
	}

	[Flags]
	public enum EventModifiers
	{
		None = 0,
		Shift = 1,
		Control = 2,
		Alt = 4,
		Command = 8
	}

	public class Event
	{
		public static Event current { get; set; } = new Event { type = EventType.Repaint };

		public EventType type { get; set; }
		public Vector2 mousePosition { get; set; }
		public Vector2 delta { get; set; }
		public int button { get; set; }
		public int clickCount { get; set; }
		public KeyCode keyCode { get; set; }
		public char character { get; set; }
		public EventModifiers modifiers { get; set; }
		public bool shift { get { return (this.modifiers & EventModifiers.Shift) != 0; } }
		public bool control { get { return (this.modifiers & EventModifiers.Control) != 0; } }
		public bool alt { get { return (this.modifiers & EventModifiers.Alt) != 0; } }
		public bool command { get { return (this.modifiers & EventModifiers.Command) != 0; } }
		public bool isKey { get { return this.type == EventType.KeyDown || this.type == EventType.KeyUp; } }
		public bool isMouse { get { return this.type <= EventType.MouseDrag; } }
		public string commandName { get; set; }

		public void Use() { this.type = EventType.Used; }
	}

	public class Font : Object
	{
		public Material material { get; set; }
		public int fontSize { get; set; }
		public bool dynamic { get; set; }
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
		public GUIStyle() { }

		public GUIStyle(GUIStyle other)
		{
			this.name = other.name;
			this.font = other.font;
			this.fontSize = other.fontSize;
			this.fontStyle = other.fontStyle;
			this.alignment = other.alignment;
			this.wordWrap = other.wordWrap;
			this.richText = other.richText;
			this.clipping = other.clipping;
			this.imagePosition = other.imagePosition;
			this.contentOffset = other.contentOffset;
			this.fixedWidth = other.fixedWidth;
			this.fixedHeight = other.fixedHeight;
			this.stretchWidth = other.stretchWidth;
			this.stretchHeight = other.stretchHeight;
			this.border = Copy(other.border);
			this.padding = Copy(other.padding);
			this.margin = Copy(other.margin);
			this.overflow = Copy(other.overflow);
			this.normal = Copy(other.normal);
			this.hover = Copy(other.hover);
			this.active = Copy(other.active);
			this.focused = Copy(other.focused);
			this.onNormal = Copy(other.onNormal);
			this.onHover = Copy(other.onHover);
			this.onActive = Copy(other.onActive);
			this.onFocused = Copy(other.onFocused);
		}

		private static RectOffset Copy(RectOffset o) { return new RectOffset(o.left, o.right, o.top, o.bottom); }
		private static GUIStyleState Copy(GUIStyleState s) { return new GUIStyleState { background = s.background, textColor = s.textColor }; }

		public static GUIStyle none { get { return new GUIStyle { name = "none" }; } }

		public string name = string.Empty;
		public Font font;
		public int fontSize;
		public FontStyle fontStyle;
		public TextAnchor alignment;
		public bool wordWrap;
		public bool richText;
		public TextClipping clipping;
		public ImagePosition imagePosition;
		public Vector2 contentOffset;
		public float fixedWidth;
		public float fixedHeight;
		public bool stretchWidth = true;
		public bool stretchHeight;
		public RectOffset border = new RectOffset();
		public RectOffset padding = new RectOffset();
		public RectOffset margin = new RectOffset();
		public RectOffset overflow = new RectOffset();
		public GUIStyleState normal = new GUIStyleState();
		public GUIStyleState hover = new GUIStyleState();
		public GUIStyleState active = new GUIStyleState();
		public GUIStyleState focused = new GUIStyleState();
		public GUIStyleState onNormal = new GUIStyleState();
		public GUIStyleState onHover = new GUIStyleState();
		public GUIStyleState onActive = new GUIStyleState();
		public GUIStyleState onFocused = new GUIStyleState();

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

		public float CalcHeight(GUIContent content, float width)
		{
			Vector2 size = this.CalcSize(content);
			if (!this.wordWrap || width <= this.padding.horizontal || size.x <= width)
			{
				return size.y;
			}
			float lines = Mathf.Ceil((size.x - this.padding.horizontal) / (width - this.padding.horizontal));
			return lines * this.lineHeight + this.padding.vertical;
		}

		public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
		{
			minWidth = maxWidth = this.CalcSize(content).x;
		}

		public Vector2 GetCursorPixelPosition(Rect position, GUIContent content, int cursorStringIndex) { return new Vector2(position.x, position.y); }

		public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
		public void Draw(Rect position, string text, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
		public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }

		public override string ToString() { return "GUIStyle '" + this.name + "'"; }

		public static implicit operator GUIStyle(string str)
		{
			GUIStyle style = GUI.skin != null ? GUI.skin.FindStyle(str) : null;
			return style ?? new GUIStyle { name = str };
		}
	}

	[Serializable]
	public class GUISettings
	{
		public bool doubleClickSelectsWord = true;
		public bool tripleClickSelectsLine = true;
		public Color cursorColor = Color.white;
		public float cursorFlashSpeed = -1f;
		public Color selectionColor = new Color(0.5f, 0.5f, 1f);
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
		public GUISettings settings = new GUISettings();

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
		public GUIContent(string text) { this.text = text; }
		public GUIContent(Texture image) { this.image = image; }
		public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
		public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
		public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip; }
		public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
		public GUIContent(GUIContent src) { this.text = src.text; this.image = src.image; this.tooltip = src.tooltip; }

		public static GUIContent none { get { return new GUIContent(string.Empty); } }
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
		public static Color backgroundColor { get; set; } = Color.white;
		public static Color contentColor { get; set; } = Color.white;
		public static bool enabled { get; set; } = true;
		public static bool changed { get; set; }
		public static int depth { get; set; }
		public static string tooltip { get; set; } = string.Empty;
		public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

		public static void Label(Rect position, string text) { }
		public static void Label(Rect position, Texture image) { }
		public static void Label(Rect position, GUIContent content) { }
		public static void Label(Rect position, string text, GUIStyle style) { }
		public static void Label(Rect position, Texture image, GUIStyle style) { }
		public static void Label(Rect position, GUIContent content, GUIStyle style) { }

		public static void Box(Rect position, string text) { }
		public static void Box(Rect position, Texture image) { }
		public static void Box(Rect position, GUIContent content) { }
		public static void Box(Rect position, string text, GUIStyle style) { }
		public static void Box(Rect position, Texture image, GUIStyle style) { }
		public static void Box(Rect position, GUIContent content, GUIStyle style) { }

		public static bool Button(Rect position, string text) { return false; }
		public static bool Button(Rect position, Texture image) { return false; }
		public static bool Button(Rect position, GUIContent content) { return false; }
		public static bool Button(Rect position, string text, GUIStyle style) { return false; }
		public static bool Button(Rect position, Texture image, GUIStyle style) { return false; }
		public static bool Button(Rect position, GUIContent content, GUIStyle style) { return false; }

		public static bool RepeatButton(Rect position, string text) { return false; }
		public static bool RepeatButton(Rect position, GUIContent content, GUIStyle style) { return false; }

		public static bool Toggle(Rect position, bool value, string text) { return value; }
		public static bool Toggle(Rect position, bool value, Texture image) { return value; }
		public static bool Toggle(Rect position, bool value, GUIContent content) { return value; }
		public static bool Toggle(Rect position, bool value, string text, GUIStyle style) { return value; }
		public static bool Toggle(Rect position, bool value, Texture image, GUIStyle style) { return value; }
		public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) { return value; }

		public static string TextField(Rect position, string text) { return text; }
		public static string TextField(Rect position, string text, int maxLength) { return text; }
		public static string TextField(Rect position, string text, GUIStyle style) { return text; }
		public static string TextField(Rect position, string text, int maxLength, GUIStyle style) { return text; }
		public static string PasswordField(Rect position, string password, char maskChar) { return password; }
		public static string TextArea(Rect position, string text) { return text; }
		public static string TextArea(Rect position, string text, int maxLength) { return text; }
		public static string TextArea(Rect position, string text, GUIStyle style) { return text; }
		public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) { return text; }

		public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) { return value; }
		public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) { return value; }
		public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue) { return value; }
		public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue, GUIStyle slider, GUIStyle thumb) { return value; }
		public static float HorizontalScrollbar(Rect position, float value, float size, float leftValue, float rightValue) { return value; }
		public static float VerticalScrollbar(Rect position, float value, float size, float topValue, float bottomValue) { return value; }

		public static int Toolbar(Rect position, int selected, string[] texts) { return selected; }
		public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount) { return selected; }

		public static void DrawTexture(Rect position, Texture image) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
		public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
		public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

		public static void BeginGroup(Rect position) { }
		public static void BeginGroup(Rect position, GUIContent content, GUIStyle style) { }
		public static void BeginGroup(Rect position, GUIStyle style) { }
		public static void EndGroup() { }

		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return scrollPosition; }
		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) { return scrollPosition; }
		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) { return scrollPosition; }
		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) { return scrollPosition; }
		public static void EndScrollView() { }
		public static void EndScrollView(bool handleScrollWheel) { }
		public static void ScrollTo(Rect position) { }

		public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { return clientRect; }
		public static Rect Window(int id, Rect clientRect, WindowFunction func, Texture image) { return clientRect; }
		public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) { return clientRect; }
		public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) { return clientRect; }
		public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style) { return clientRect; }
		public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) { return clientRect; }
		public static void DragWindow() { }
		public static void DragWindow(Rect position) { }
		public static void BringWindowToFront(int windowID) { }
		public static void BringWindowToBack(int windowID) { }
		public static void FocusWindow(int windowID) { }
		public static void UnfocusWindow() { }

		public static void SetNextControlName(string name) { }
		public static string GetNameOfFocusedControl() { return string.Empty; }
		public static void FocusControl(string name) { }
	}

	public static class GUILayout
	{
		public static void BeginArea(Rect screenRect) { }
		public static void BeginArea(Rect screenRect, string text) { }
		public static void BeginArea(Rect screenRect, GUIStyle style) { }
		public static void EndArea() { }
		public static void BeginHorizontal(params GUILayoutOption[] options) { }
		public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
		public static void EndHorizontal() { }
		public static void BeginVertical(params GUILayoutOption[] options) { }
		public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
		public static void EndVertical() { }
		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
		public static void EndScrollView() { }
		public static void Label(string text, params GUILayoutOption[] options) { }
		public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
		public static void Label(Texture image, params GUILayoutOption[] options) { }
		public static void Box(string text, params GUILayoutOption[] options) { }
		public static bool Button(string text, params GUILayoutOption[] options) { return false; }
		public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return false; }
		public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return value; }
		public static string TextField(string text, params GUILayoutOption[] options) { return text; }
		public static string TextArea(string text, params GUILayoutOption[] options) { return text; }
		public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) { return value; }
		public static void Space(float pixels) { }
		public static void FlexibleSpace() { }
		public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
		public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
		public static GUILayoutOption MinWidth(float minWidth) { return new GUILayoutOption(); }
		public static GUILayoutOption MaxWidth(float maxWidth) { return new GUILayoutOption(); }
		public static GUILayoutOption MinHeight(float minHeight) { return new GUILayoutOption(); }
		public static GUILayoutOption MaxHeight(float maxHeight) { return new GUILayoutOption(); }
		public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }
		public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption(); }
	}

	public sealed class GUILayoutOption
	{
	}

	public static class GUIUtility
	{
		public static int hotControl { get; set; }
		public static int keyboardControl { get; set; }
		public static string systemCopyBuffer { get; set; } = string.Empty;

		public static Vector2 GUIToScreenPoint(Vector2 guiPoint) { return guiPoint; }
		public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) { return screenPoint; }
		public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
		public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) { }
		public static int GetControlID(FocusType focus) { return 0; }
	}

	public enum FocusType
	{
		Native,
		Keyboard,
		Passive
	}

	public static class Input
	{
		public static Vector3 mousePosition { get { return Vector3.zero; } }
		public static string inputString { get { return string.Empty; } }
		public static bool anyKey { get { return false; } }
		public static bool anyKeyDown { get { return false; } }
		public static bool mousePresent { get { return true; } }
		public static Vector3 acceleration { get { return Vector3.zero; } }
		public static int touchCount { get { return 0; } }
		public static bool imeIsSelected { get { return false; } }
		public static string compositionString { get { return string.Empty; } }
		public static bool multiTouchEnabled { get; set; }

		public static bool GetKey(KeyCode key) { return false; }
		public static bool GetKey(string name) { return false; }
		public static bool GetKeyDown(KeyCode key) { return false; }
		public static bool GetKeyDown(string name) { return false; }
		public static bool GetKeyUp(KeyCode key) { return false; }
		public static bool GetKeyUp(string name) { return false; }
		public static bool GetMouseButton(int button) { return false; }
		public static bool GetMouseButtonDown(int button) { return false; }
		public static bool GetMouseButtonUp(int button) { return false; }
		public static bool GetButton(string buttonName) { return false; }
		public static bool GetButtonDown(string buttonName) { return false; }
		public static bool GetButtonUp(string buttonName) { return false; }
		public static float GetAxis(string axisName) { return 0f; }
		public static float GetAxisRaw(string axisName) { return 0f; }
		public static void ResetInputAxes() { }
	}

	public enum KeyCode
	{
		None = 0,
		Backspace = 8,
		Tab = 9,
		Clear = 12,
		Return = 13,
		Pause = 19,
		Escape = 27,
		Space = 32,
		Alpha0 = 48,
		Alpha1 = 49,
		Alpha2 = 50,
		Alpha3 = 51,
		Alpha4 = 52,
		Alpha5 = 53,
		Alpha6 = 54,
		Alpha7 = 55,
		Alpha8 = 56,
		Alpha9 = 57,
		A = 97,
		B = 98,
		C = 99,
		D = 100,
		E = 101,
		F = 102,
		G = 103,
		H = 104,
		I = 105,
		J = 106,
		K = 107,
		L = 108,
		M = 109,
		N = 110,
		O = 111,
		P = 112,
		Q = 113,
		R = 114,
		S = 115,
		T = 116,
		U = 117,
		V = 118,
		W = 119,
		X = 120,
		Y = 121,
		Z = 122,
		Delete = 127,
		Keypad0 = 256,
		Keypad1 = 257,
		Keypad2 = 258,
		Keypad3 = 259,
		Keypad4 = 260,
		Keypad5 = 261,
		Keypad6 = 262,
		Keypad7 = 263,
		Keypad8 = 264,
		Keypad9 = 265,
		KeypadPeriod = 266,
		KeypadDivide = 267,
		KeypadMultiply = 268,
		KeypadMinus = 269,
		KeypadPlus = 270,
		KeypadEnter = 271,
		KeypadEquals = 272,
		UpArrow = 273,
		DownArrow = 274,
		RightArrow = 275,
		LeftArrow = 276,
		Insert = 277,
		Home = 278,
		End = 279,
		PageUp = 280,
		PageDown = 281,
		F1 = 282,
		F2 = 283,
		F3 = 284,
		F4 = 285,
		F5 = 286,
		F6 = 287,
		F7 = 288,
		F8 = 289,
		F9 = 290,
		F10 = 291,
		F11 = 292,
		F12 = 293,
		RightShift = 303,
		LeftShift = 304,
		RightControl = 305,
		LeftControl = 306,
		RightAlt = 307,
		LeftAlt = 308,
		Mouse0 = 323,
		Mouse1 = 324,
		Mouse2 = 325
	}
}
