/// <summary>
/// Base Unity GUI control that keeps its inspector-set layout, colour, text and image in working
/// copies and draws them either through Unity's immediate GUI or into a batched mesh with a texture
/// atlas. InitInternal must set the shared skin, content and buffers first, because Init does
/// nothing while BaseSkin is null; Awake creates the child list that Init fills when it registers
/// the control with a control found on its transform's parent. UpdateVariables and UpdateText
/// refresh the working copies from the public fields, and ComputeText splits, wraps and measures
/// the text into textLines. Render accumulates offset, colour and alpha through ref parameters and
/// calls the overridable SpecificRender, which draws background, text and image. Focus changes and
/// other events queue up per control, and ProcessEvents turns them into sounds from the audio skin.
/// </summary>
public class AGEcontrol : UnityEngine.MonoBehaviour {
    /// <summary>
    /// Character codes above this value are treated as special symbols: once the control is
    /// rendered with an AGEfont, ComputeTextWidth measures text holding any of them with that font
    /// instead of the GUI style.
    /// </summary>
    public const int SpecialSymbolsOffset = 7700;
    public static AGEcontrol OverrolledControl;
    public static AGEcontrol FocusedControl;
    public static AGEutils.NameComparer NameComparer;
    public static AGElocalizer Localiser;
    public static UnityEngine.GUISkin BaseSkin;
    public static AGEAudio AudioInterface;
    public static AGEAudioSkin AudioSkin;
    /// <summary>
    /// Shared GUIContent reused for measuring in play mode; outside play mode the measuring methods
    /// allocate their own, so they do not depend on InitInternal having run.
    /// </summary>
    public static UnityEngine.GUIContent GuiContent;
    /// <summary>
    /// Shared buffer that AGEutils.CleanLine fills before each measurement; every call to
    /// ComputeTextWidth overwrites it.
    /// </summary>
    public static System.Text.StringBuilder CleanLine;
    /// <summary>
    /// Maps each Unity font to its name; AddFontName fills it during CollectStyleTextures, and
    /// SetRenderedFont and RenderText read it to find the matching AGEfont in a font map.
    /// </summary>
    public static System.Collections.Generic.Dictionary<UnityEngine.Font, string> FontNames;
    public bool Visible = true;
    public bool Enable = true;
    /// <summary>
    /// Layout rectangle relative to the parent; UpdateVariables rounds it to whole pixels and
    /// copies it to privatePosition, and FitHeightToTextContent may grow its height.
    /// </summary>
    public UnityEngine.Rect Position;
    public bool ClipContent;
    public bool BackgroundOnTop;
    public bool CoversMouse;
    public bool NoOverroll;
    /// <summary>
    /// Passed unchanged to each mesh builder call this control makes.
    /// </summary>
    public float Z;
    public UnityEngine.Color LocalColor = new UnityEngine.Color(1f, 1f, 1f);
    public float LocalAlpha = 1f;
    /// <summary>
    /// Source text; a leading '%' marks a localisation key when a localiser is set (see
    /// UpdateText).
    /// </summary>
    public string Text;
    public UnityEngine.Texture2D Image;
    public AGEimageStretchMode StretchMode;
    public string CustomStyle;
    /// <summary>
    /// When set, ComputeText raises Position.height to fit the wrapped lines; it never lowers it.
    /// </summary>
    public bool FitHeightToTextContent;
    public bool SpecialClip;
    public string Tooltip;
    public object TooltipClientData;
    public AGEcontrol TooltipAnchor;
    public AGEtooltipAnchorMode TooltipAnchorMode;
    /// <summary>
    /// When set, RenderImage multiplies the image colour by the style's text colour for the mode.
    /// </summary>
    public bool UseStyleTextColorAsLocal;
    public AGErenderer AGErenderer;
    public string CustomAudioStyle = string.Empty;
    /// <summary>
    /// Events waiting for ProcessEvents; they stay queued while no AudioInterface is set.
    /// </summary>
    protected System.Collections.Generic.Queue<AGEEvent> controlEvents = new System.Collections.Generic.Queue<AGEEvent>();
    /// <summary>
    /// Makes Render call SpecificRender even when the control lies fully outside the viewport.
    /// </summary>
    protected bool alwaysRender;
    /// <summary>
    /// Lines produced by ComputeText; created in Awake.
    /// </summary>
    protected System.Collections.Generic.List<string> textLines;
    protected UnityEngine.GUIStyle baseStyle;
    /// <summary>
    /// AGEfont matched to the style's font; set once by SetRenderedFont, or lazily by RenderText
    /// when still null.
    /// </summary>
    protected AGEfont renderedFont;
    public static AGEcontrol ActiveControl = null;
    protected bool initialised;
    protected bool justGainedFocus;
    private AGEAudioStyle audioStyle;
    /// <summary>
    /// Kept sorted by name by AddChild; created in Awake, so it is null before Awake runs.
    /// </summary>
    private System.Collections.Generic.List<AGEcontrol> childrenControls;
    private AGEformAnchor formAnchor;
    private AGEformTable formTable;
    private AGEmodifierBase[] modifiers;
    private AGEcontrol parentControl;
    /// <summary>
    /// Set by Render and SetRenderedControl; switches text measurement and line heights to the
    /// AGEfont and changes which ancestors ComputeGlobalPosition adds.
    /// </summary>
    private bool renderedControl;
    private UnityEngine.Rect renderedPosition = default(UnityEngine.Rect);
    /// <summary>
    /// Working copies refreshed from the public fields by UpdateVariables (text by UpdateText) and
    /// used by all drawing; ProcessUnityGUI shifts privatePosition in place.
    /// </summary>
    private UnityEngine.Color privateColor;
    private float privateAlpha;
    private string privateText;
    /// <summary>
    /// Last Text seen by UpdateText, so localisation and line splitting run only when Text changes.
    /// </summary>
    private string previousText;
    private UnityEngine.Texture2D privateImage;
    private UnityEngine.Rect privatePosition;
    /// <summary>
    /// Scratch strings for ComputeText's wrapping.
    /// </summary>
    private string subString;
    private string remainingString;
    /// <summary>
    /// Character and line limits for RenderText; ComputeText resets both to -1, which makes
    /// RenderText draw every line in full.
    /// </summary>
    public int CurrentCharInLine {
        get;
        set;
    }
    public int CurrentLine {
        get;
        set;
    }
    /// <summary>
    /// Must run before any control's Init, which does nothing while BaseSkin is null. Calling it
    /// again replaces the font name map and discards names already collected.
    /// </summary>
    public static void InitInternal(UnityEngine.GUISkin baseSkin) {
        GuiContent = new UnityEngine.GUIContent();
        GuiContent.image = null;
        CleanLine = new System.Text.StringBuilder(512);
        CleanLine.Length = 0;
        BaseSkin = baseSkin;
        FontNames = new System.Collections.Generic.Dictionary<UnityEngine.Font, string>();
    }
    /// <summary>
    /// Goes through the virtual LoseFocus, which in the base class clears FocusedControl and queues
    /// a Lostfocus event on that control.
    /// </summary>
    public static void ClearFocus() {
        if (FocusedControl != null) {
            FocusedControl.LoseFocus();
        }
    }
    /// <summary>
    /// Runs once, from Start or earlier if called directly. The parent link comes from the
    /// transform's parent only, and the style must be set up before the audio style because
    /// InitAudioSkin looks the audio style up by the base style's name.
    /// </summary>
    public virtual void Init() {
        if (!this.initialised && BaseSkin != null) {
            this.initialised = true;
            this.AGErenderer = this.GetComponent<AGErenderer>();
            if (this.transform.parent != null) {
                this.parentControl = this.transform.parent.GetComponent<AGEcontrol>();
                if (this.parentControl != null) {
                    this.parentControl.AddChild(this);
                }
            }
            this.InitBaseStyle();
            this.InitAudioSkin();
        }
    }
    /// <summary>
    /// With no CustomStyle the subclass picks the style through HookDefaultStyle (the skin's box in
    /// the base class); otherwise the skin is asked for the named style.
    /// </summary>
    public virtual void InitBaseStyle() {
        if (string.IsNullOrEmpty(this.CustomStyle)) {
            this.baseStyle = this.HookDefaultStyle(BaseSkin);
        } else {
            this.baseStyle = BaseSkin.GetStyle(this.CustomStyle);
            Diagnostics.Assert(!object.ReferenceEquals(this.baseStyle, null));
        }
    }
    /// <summary>
    /// Returns early and leaves audioStyle null when no AudioSkin is set or the base style is
    /// missing; ProcessEvents then plays nothing for this control.
    /// </summary>
    public void InitAudioSkin() {
        if (AudioSkin == null) {
            Diagnostics.LogError("AudioSkin is null");
            return;
        }
        if (object.ReferenceEquals(this.baseStyle, null)) {
            return;
        }
        if (string.IsNullOrEmpty(this.CustomAudioStyle)) {
            this.audioStyle = AudioSkin.GetStyle(this.baseStyle.name);
        } else {
            this.audioStyle = AudioSkin.GetStyle(this.CustomAudioStyle);
        }
    }
    public void SetPrivatePosition(UnityEngine.Rect position) {
        this.privatePosition = position;
    }
    public UnityEngine.Rect GetPrivatePosition() {
        return this.privatePosition;
    }
    public void SetPrivateColor(UnityEngine.Color color) {
        this.privateColor = color;
    }
    public UnityEngine.Color GetPrivateColor() {
        return this.privateColor;
    }
    public void SetPrivateAlpha(float alpha) {
        this.privateAlpha = alpha;
    }
    public float GetPrivateAlpha() {
        return this.privateAlpha;
    }
    public void SetPrivateText(string text) {
        this.privateText = text;
    }
    public string GetPrivatetext() {
        return this.privateText;
    }
    public void SetPrivateImage(UnityEngine.Texture2D image) {
        this.privateImage = image;
    }
    public UnityEngine.Texture2D GetPrivateImage() {
        return this.privateImage;
    }
    /// <summary>
    /// Applies the flag to the whole subtree; needs Awake to have created the child lists.
    /// </summary>
    public void SetRenderedControl(bool rendered) {
        this.renderedControl = rendered;
        for (int i = 0; i < this.childrenControls.Count; i++) {
            this.childrenControls[i].SetRenderedControl(rendered);
        }
    }
    public bool GetRenderedControl() {
        return this.renderedControl;
    }
    public AGEfont GetRenderedFont() {
        return this.renderedFont;
    }
    /// <summary>
    /// Does nothing once a font has been matched. The style's font wins over the skin's; it is
    /// looked up in two steps, font to name through FontNames and name to AGEfont through fontMap,
    /// and a miss at either step is only logged.
    /// </summary>
    public void SetRenderedFont(System.Collections.Generic.Dictionary<string, AGEfont> fontMap) {
        UnityEngine.Font font = BaseSkin.font;
        UnityEngine.GUIStyle guistyle = this.GetBaseStyle();
        if (!object.ReferenceEquals(guistyle, null) && guistyle.font != null) {
            font = guistyle.font;
        }
        if (font != null && this.renderedFont == null) {
            if (AGEcontrol.FontNames.ContainsKey(font)) {
                if (fontMap.ContainsKey(AGEcontrol.FontNames[font])) {
                    this.renderedFont = fontMap[AGEcontrol.FontNames[font]];
                } else {
                    Diagnostics.LogWarning("FontNames " + AGEcontrol.FontNames[font] + " is not in the map for control " + base.name);
                }
            } else {
                Diagnostics.LogWarning("font " + font.name + " is not in the fontnames for control " + base.name);
            }
        }
    }
    public AGEcontrol GetParentControl() {
        return this.parentControl;
    }
    public System.Collections.Generic.List<AGEcontrol> GetChildrenControls() {
        return this.childrenControls;
    }
    /// <summary>
    /// Unity defers Destroy to the end of the frame, so the list is not changed while this loop
    /// runs; each child removes itself in its own OnDestroy.
    /// </summary>
    public void DestroyAllChildren() {
        for (int i = 0; i < this.childrenControls.Count; i++) {
            UnityEngine.Object.Destroy(this.childrenControls[i].gameObject);
        }
    }
    public AGEformAnchor GetFormAnchor() {
        return this.formAnchor;
    }
    public AGEformTable GetFormTable() {
        return this.formTable;
    }
    public AGEmodifierBase[] GetModifiers() {
        return this.modifiers;
    }
    public UnityEngine.Rect GetRenderedPosition() {
        return this.renderedPosition;
    }
    public System.Collections.Generic.List<string> GetTextLines() {
        return this.textLines;
    }
    public virtual string GetTooltip(UnityEngine.Vector2 cursor) {
        return this.Tooltip;
    }
    /// <summary>
    /// Sets the style up lazily, so this also works before Init.
    /// </summary>
    public UnityEngine.GUIStyle GetBaseStyle() {
        if (object.ReferenceEquals(this.baseStyle, null)) {
            this.InitBaseStyle();
        }
        return this.baseStyle;
    }
    /// <summary>
    /// Only searches outside play mode, matching custom style names case-insensitively; in play
    /// mode it always returns null.
    /// </summary>
    public UnityEngine.GUIStyle GetStyleUnityGUI(string styleName) {
        if (!UnityEngine.Application.isPlaying) {
            UnityEngine.GUIStyle guistyle = null;
            if (BaseSkin != null) {
                UnityEngine.GUIStyle[] customStyles = BaseSkin.customStyles;
                for (int i = 0; i < customStyles.Length; i++) {
                    if (string.Compare(customStyles[i].name, styleName, true) == 0) {
                        guistyle = customStyles[i];
                        break;
                    }
                }
            }
            if (object.ReferenceEquals(guistyle, null)) {
                Diagnostics.LogWarning("Unable to find style " + base.name);
            }
            return guistyle;
        }
        return null;
    }
    /// <summary>
    /// Rounds the public Position in place, then copies layout, colour, alpha and image into the
    /// working copies; text is left to UpdateText. SpecificUpdateVariables runs last so subclasses
    /// see the fresh copies. Because privatePosition is reset here, any parent offset added by
    /// ProcessUnityGUI is gone afterwards.
    /// </summary>
    public void UpdateVariables() {
        this.Position.x = UnityEngine.Mathf.Round(this.Position.x);
        this.Position.y = UnityEngine.Mathf.Round(this.Position.y);
        this.Position.width = UnityEngine.Mathf.Round(this.Position.width);
        this.Position.height = UnityEngine.Mathf.Round(this.Position.height);
        this.privatePosition = this.Position;
        this.privateColor = this.LocalColor;
        this.privateAlpha = this.LocalAlpha;
        this.privateImage = this.Image;
        this.SpecificUpdateVariables();
    }
    /// <summary>
    /// Example: Text '%Title' with a localiser set is translated into privateText; 'Title', or
    /// '%Title' with no localiser, is copied as it is. Lines are only recomputed in play mode.
    /// </summary>
    public void UpdateText() {
        if (this.previousText != this.Text) {
            this.previousText = this.Text;
            bool isLocalizationKey = false;
            if (!string.IsNullOrEmpty(this.Text) && this.Text[0] == '%' && AGEcontrol.Localiser != null) {
                isLocalizationKey = true;
            }
            if (isLocalizationKey) {
                AGEcontrol.Localiser.LocalizeString(this.Text, out this.privateText);
            } else {
                this.privateText = this.Text;
            }
            if (UnityEngine.Application.isPlaying) {
                this.ComputeText(null);
            }
        }
    }
    public void DuplicateTooltip(AGEcontrol reference) {
        this.Tooltip = reference.Tooltip;
        this.TooltipAnchor = reference.TooltipAnchor;
        this.TooltipAnchorMode = reference.TooltipAnchorMode;
        this.TooltipClientData = reference.TooltipClientData;
    }
    /// <summary>
    /// Sets all three text fields so the next UpdateText sees no change and does not replace this
    /// text with a localised one; the given style is used for wrapping and height.
    /// </summary>
    public void ForceText(string text, UnityEngine.GUIStyle style = null) {
        this.Text = text;
        this.previousText = text;
        this.privateText = text;
        this.ComputeText(style);
    }
    public virtual void SpecificUpdateVariables() {
    }
    /// <summary>
    /// Splits privateText into textLines, wraps lines wider than privatePosition, then optionally
    /// grows the height. An empty text returns early and leaves the previous lines and the
    /// CurrentLine limits in place.
    /// </summary>
    public void ComputeText(UnityEngine.GUIStyle style = null) {
        if (string.IsNullOrEmpty(this.privateText)) {
            return;
        }
        this.CurrentLine = -1;
        this.CurrentCharInLine = -1;
        int startIndex = 0;
        int i = 0;
        bool previousWasBreak = false;
        this.textLines.Clear();
        // A break character ends a line; a break right after another break only moves startIndex
        // on, so '\r\n' gives one split. Example 'ab\r\ncd': '\r' at index 2 adds 'ab' and sets
        // startIndex 3, '\n' moves it to 4, and the last line is 'cd'. Two '\n' in a row likewise
        // yield one split, not an empty line.
        for (int j = 0; j < this.privateText.Length; j++) {
            char c = this.privateText[j];
            if (!previousWasBreak) {
                if (c == '\n' || c == '\r') {
                    this.textLines.Add(this.privateText.Substring(startIndex, i - startIndex));
                    startIndex = i + 1;
                    previousWasBreak = true;
                } else {
                    previousWasBreak = false;
                }
            } else {
                if (c == '\n' || c == '\r') {
                    startIndex++;
                }
                previousWasBreak = false;
            }
            i++;
        }
        // The text after the last break, or the whole text when there is none, becomes the final
        // line.
        this.textLines.Add(this.privateText.Substring(startIndex, i - startIndex));
        if (object.ReferenceEquals(style, null)) {
            style = this.GetBaseStyle();
        }
        // Each wrapped remainder is inserted right after its line, so the loop reaches it next and
        // wraps it again if it is still too wide.
        if (style.wordWrap) {
            for (int k = 0; k < this.textLines.Count; k++) {
                float width = this.GetPrivatePosition().width;
                float lineWidth = this.ComputeTextWidth(this.textLines[k], style);
                if (lineWidth > width) {
                    int charIndex = 0;
                    int lastSpaceIndex = -1;
                    lineWidth = 0f;
                    // Measures growing prefixes until one reaches the width, remembering the last
                    // space seen. A '#' skips itself and the next seven characters without
                    // measuring them.
                    while (lineWidth < width && charIndex < this.textLines[k].Length) {
                        char c = this.textLines[k][charIndex];
                        if (c == '#') {
                            charIndex += 8;
                        } else {
                            this.subString = this.textLines[k].Substring(0, charIndex + 1);
                            if (this.textLines[k][charIndex] == ' ') {
                                lastSpaceIndex = charIndex;
                            }
                            lineWidth = this.ComputeTextWidth(this.subString, style);
                            charIndex++;
                        }
                    }
                    // Breaks at the last space and drops it. Example with width 100 and line
                    // 'hello world again': if 'hello world' measures 95 and 'hello world ' 100,
                    // the scan stops with lastSpaceIndex 11, giving 'hello world' and a new line
                    // 'again'.
                    if (lastSpaceIndex != -1) {
                        this.subString = this.textLines[k].Substring(0, lastSpaceIndex);
                        this.remainingString = this.textLines[k].Substring(lastSpaceIndex + 1);
                        this.textLines[k] = this.subString;
                        if (k == this.textLines.Count - 1) {
                            this.textLines.Add(this.remainingString);
                        } else {
                            this.textLines.Insert(k + 1, this.remainingString);
                        }
                    } else if (this.textLines[k].Length > 0) {
                        charIndex = 0;
                        lineWidth = 0f;
                        // Hard break: this stops one character past the overflow, then keeps
                        // charIndex - 1 characters (at least 1). That always leaves at least one
                        // character on each side, so the loop cannot run forever.
                        while (lineWidth < width && charIndex < this.textLines[k].Length - 1) {
                            this.subString = this.textLines[k].Substring(0, charIndex + 1);
                            lineWidth = this.ComputeTextWidth(this.subString, style);
                            charIndex++;
                        }
                        if (charIndex > 0) {
                            int breakLength = UnityEngine.Mathf.Max(1, charIndex - 1);
                            this.subString = this.textLines[k].Substring(0, breakLength);
                            this.remainingString = this.textLines[k].Substring(breakLength);
                            this.textLines[k] = this.subString;
                            if (k == this.textLines.Count - 1) {
                                this.textLines.Add(this.remainingString);
                            } else {
                                this.textLines.Insert(k + 1, this.remainingString);
                            }
                        }
                    }
                }
            }
        }
        // Line heights come from the AGEfont when the control has been rendered with one,
        // otherwise from the style; twice the vertical content offset is then added.
        if (this.FitHeightToTextContent) {
            float totalHeight = 0f;
            for (int l = 0; l < this.textLines.Count; l++) {
                UnityEngine.Vector2 lineSize = UnityEngine.Vector2.zero;
                if (this.renderedControl && this.renderedFont != null) {
                    lineSize.y = this.renderedFont.GetLineHeight();
                } else {
                    UnityEngine.GUIContent guicontent;
                    if (UnityEngine.Application.isPlaying) {
                        guicontent = AGEcontrol.GuiContent;
                    } else {
                        guicontent = new UnityEngine.GUIContent();
                        guicontent.image = null;
                    }
                    guicontent.text = this.textLines[l];
                    lineSize = style.CalcSize(guicontent);
                }
                totalHeight += lineSize.y;
            }
            totalHeight += 2f * style.contentOffset.y;
            // Only grows the public Position; privatePosition picks it up at the next
            // UpdateVariables.
            if (totalHeight > this.Position.height) {
                this.Position.height = totalHeight;
            }
        }
    }
    /// <summary>
    /// Measures the cleaned text with the style and adds twice the horizontal content offset. Once
    /// the control is rendered with an AGEfont, text holding any character above
    /// SpecialSymbolsOffset is measured by that font instead, plus the same offset.
    /// </summary>
    public float ComputeTextWidth(string text, UnityEngine.GUIStyle style = null) {
        UnityEngine.GUIContent guicontent;
        if (UnityEngine.Application.isPlaying) {
            guicontent = AGEcontrol.GuiContent;
        } else {
            guicontent = new UnityEngine.GUIContent();
            guicontent.image = null;
        }
        AGEutils.CleanLine(text, ref AGEcontrol.CleanLine);
        guicontent.text = AGEcontrol.CleanLine.ToString();
        if (object.ReferenceEquals(style, null)) {
            style = this.GetBaseStyle();
        }
        UnityEngine.Vector2 textSize = style.CalcSize(guicontent);
        textSize.x += 2f * style.contentOffset.x;
        if (this.renderedControl && this.renderedFont != null) {
            bool hasSpecialSymbol = false;
            for (int i = 0; i < AGEcontrol.CleanLine.Length; i++) {
                if (AGEcontrol.CleanLine[i] > AGEcontrol.SpecialSymbolsOffset) {
                    hasSpecialSymbol = true;
                    break;
                }
            }
            if (hasSpecialSymbol) {
                textSize.x = this.renderedFont.ComputeTextWidth(AGEcontrol.CleanLine);
                textSize.x += 2f * style.contentOffset.x;
            }
        }
        return textSize.x;
    }
    /// <summary>
    /// Immediate GUI path: multiplies the ref colour and alpha by this control's values in place,
    /// so a caller can hand the products on, then sets the GUI colour and skin before the subclass
    /// hook. The parent offset is added to privatePosition only when firstPass is set, and the
    /// shift stays until UpdateVariables copies Position again.
    /// </summary>
    public void ProcessUnityGUI(UnityEngine.Vector2 parentOffset, ref UnityEngine.Color combinedColor, ref float combinedAlpha, bool firstPass) {
        if (firstPass) {
            this.privatePosition.x = this.privatePosition.x + parentOffset.x;
            this.privatePosition.y = this.privatePosition.y + parentOffset.y;
        }
        combinedColor *= this.privateColor;
        combinedAlpha *= this.privateAlpha;
        UnityEngine.Color color = combinedColor;
        color.a = combinedAlpha;
        UnityEngine.GUI.color = color;
        UnityEngine.GUI.skin = BaseSkin;
        this.SpecificProcessUnityGUI();
    }
    public void ProcessEndUnityGUI() {
        this.SpecificPostProcessUnityGUI();
    }
    /// <summary>
    /// Opens a GUI group when clipping; SpecificPostProcessUnityGUI closes it, and Unity requires
    /// each BeginGroup to be matched by an EndGroup, so overrides must keep the two in step.
    /// </summary>
    public virtual void SpecificProcessUnityGUI() {
        if (this.ClipContent) {
            UnityEngine.GUI.BeginGroup(this.privatePosition);
        }
    }
    public virtual void SpecificPostProcessUnityGUI() {
        if (this.ClipContent) {
            UnityEngine.GUI.EndGroup();
        }
    }
    /// <summary>
    /// Adds each ancestor's working position, skipping ancestors that clip content and have not
    /// been marked rendered.
    /// </summary>
    public void ComputeGlobalPosition(out UnityEngine.Rect globalPosition) {
        globalPosition = this.privatePosition;
        for (AGEcontrol agecontrol = this.GetParentControl(); agecontrol != null; agecontrol = agecontrol.GetParentControl()) {
            if (!agecontrol.ClipContent || agecontrol.renderedControl) {
                globalPosition.x += agecontrol.GetPrivatePosition().x;
                globalPosition.y += agecontrol.GetPrivatePosition().y;
            }
        }
    }
    /// <summary>
    /// In initMode the public Text is checked, otherwise the working text; returns null when that
    /// text is empty, else the style's font or, failing that, the skin's. Reads the baseStyle field
    /// directly, so before the style is set up the skin font is returned.
    /// </summary>
    public UnityEngine.Font GetFont(bool initMode) {
        UnityEngine.Font result = null;
        bool hasText;
        if (initMode) {
            hasText = !string.IsNullOrEmpty(this.Text);
        } else {
            hasText = !string.IsNullOrEmpty(this.privateText);
        }
        if (hasText) {
            result = BaseSkin.font;
            if (!object.ReferenceEquals(this.baseStyle, null) && this.baseStyle.font != null) {
                result = this.baseStyle.font;
            }
        }
        return result;
    }
    /// <summary>
    /// Registers the style's background for the given mode in the atlas and records its font name;
    /// RenderText and SetRenderedFont need this to have run for the control's font.
    /// </summary>
    public virtual void CollectStyleTextures(ref AGEatlas atlas, AGEinteractionMode mode) {
        UnityEngine.GUIStyle guistyle = this.GetBaseStyle();
        if (!object.ReferenceEquals(guistyle, null)) {
            this.AddStyleTexture(guistyle, ref atlas, mode);
            this.AddFontName(guistyle);
        }
    }
    public void AddFontName(UnityEngine.GUIStyle style) {
        if (style.font != null && !AGEcontrol.FontNames.ContainsKey(style.font)) {
            AGEcontrol.FontNames.Add(style.font, style.font.name);
        }
    }
    public virtual void GetInteractionRect(out UnityEngine.Rect interactionRect) {
        interactionRect = this.privatePosition;
    }
    public virtual void CheckInputs(UnityEngine.Vector2 cursor) {
    }
    /// <summary>
    /// With the base LoseFocus, calling this on the already focused control queues Lostfocus and
    /// then OnFocus on it.
    /// </summary>
    public virtual void GainFocus() {
        AGEcontrol.ClearFocus();
        if (AGEcontrol.FocusedControl != this) {
            AGEcontrol.FocusedControl = this;
            this.controlEvents.Enqueue(AGEEvent.OnFocus);
        }
    }
    /// <summary>
    /// Queues Lostfocus even when this control did not hold focus.
    /// </summary>
    public virtual void LoseFocus() {
        if (AGEcontrol.FocusedControl == this) {
            AGEcontrol.FocusedControl = null;
        }
        this.controlEvents.Enqueue(AGEEvent.Lostfocus);
    }
    public bool IsEventQueueEmpty() {
        return this.controlEvents.Count == 0;
    }
    /// <summary>
    /// Drains the queue only when AudioInterface is set; each event plays the matching audio style
    /// sound when the style exists and its event name is not empty.
    /// </summary>
    public void ProcessEvents() {
        if (AGEcontrol.AudioInterface != null) {
            while (this.controlEvents.Count != 0) {
                AGEEvent event_ = this.controlEvents.Dequeue();
                switch (event_) {
                    case AGEEvent.OnFocus: {
                        if (this.audioStyle != null && this.audioStyle.OnFocus.EventName != string.Empty) {
                            AGEcontrol.AudioInterface.PlaySound(this.audioStyle.OnFocus.EventName);
                        }
                        break;
                    }
                    case AGEEvent.Lostfocus: {
                        if (this.audioStyle != null && this.audioStyle.Lostfocus.EventName != string.Empty) {
                            AGEcontrol.AudioInterface.PlaySound(this.audioStyle.Lostfocus.EventName);
                        }
                        break;
                    }
                    case AGEEvent.OnClick: {
                        if (this.audioStyle != null && this.audioStyle.OnClick.EventName != string.Empty) {
                            AGEcontrol.AudioInterface.PlaySound(this.audioStyle.OnClick.EventName);
                        }
                        break;
                    }
                    case AGEEvent.OnRelease: {
                        if (this.audioStyle != null && this.audioStyle.OnRelease.EventName != string.Empty) {
                            AGEcontrol.AudioInterface.PlaySound(this.audioStyle.OnRelease.EventName);
                        }
                        break;
                    }
                    case AGEEvent.OnRightClick: {
                        if (this.audioStyle != null && this.audioStyle.OnRightClick.EventName != string.Empty) {
                            AGEcontrol.AudioInterface.PlaySound(this.audioStyle.OnRightClick.EventName);
                        }
                        break;
                    }
                    case AGEEvent.OnSelectionChanged: {
                        if (this.audioStyle != null && this.audioStyle.OnSelectionChanged.EventName != string.Empty) {
                            AGEcontrol.AudioInterface.PlaySound(this.audioStyle.OnSelectionChanged.EventName);
                        }
                        break;
                    }
                    case AGEEvent.OnSelectionChangeCommitted: {
                        if (this.audioStyle != null && this.audioStyle.OnSelectionChangeCommitted.EventName != string.Empty) {
                            AGEcontrol.AudioInterface.PlaySound(this.audioStyle.OnSelectionChangeCommitted.EventName);
                        }
                        break;
                    }
                    default: {
                        break;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Marks the control rendered, adds its scaled position to the ref offset and multiplies the
    /// ref colour and alpha in place so a caller can pass them on. SpecificRender runs only if
    /// alwaysRender is set or the rectangle clipped to the viewport keeps some width or height;
    /// renderedPosition is updated either way.
    /// </summary>
    public void Render(AGEmeshBuilder.RenderInfo renderInfo, ref UnityEngine.Vector2 positionOffset, ref UnityEngine.Color combinedColor, ref float combinedAlpha) {
        this.renderedControl = true;
        positionOffset.x += this.privatePosition.x * renderInfo.Scale;
        positionOffset.y += this.privatePosition.y * renderInfo.Scale;
        combinedColor *= this.privateColor;
        combinedAlpha *= this.privateAlpha;
        renderInfo.RenderPosition.x = positionOffset.x;
        renderInfo.RenderPosition.y = positionOffset.y;
        renderInfo.RenderPosition.width = this.privatePosition.width * renderInfo.Scale;
        renderInfo.RenderPosition.height = this.privatePosition.height * renderInfo.Scale;
        UnityEngine.Rect rect = AGEutils.ClipRectangle(renderInfo.Viewport, renderInfo.RenderPosition);
        if (this.alwaysRender || rect.width > 0f || rect.height > 0f) {
            this.renderedPosition = renderInfo.RenderPosition;
            this.SpecificRender(renderInfo, combinedColor, combinedAlpha);
        }
        this.renderedPosition = renderInfo.RenderPosition;
    }
    /// <summary>
    /// Draw order is background, text, image; BackgroundOnTop moves the background after the image.
    /// </summary>
    protected virtual void SpecificRender(AGEmeshBuilder.RenderInfo renderInfo, UnityEngine.Color combinedColor, float combinedAlpha) {
        if (!this.BackgroundOnTop) {
            this.RenderBackground(renderInfo, combinedColor, combinedAlpha, AGEinteractionMode.NORMAL);
        }
        if (!string.IsNullOrEmpty(this.privateText)) {
            this.RenderText(renderInfo, combinedColor, combinedAlpha, null);
        }
        this.RenderImage(renderInfo, combinedColor, combinedAlpha, AGEinteractionMode.NORMAL);
        if (this.BackgroundOnTop) {
            this.RenderBackground(renderInfo, combinedColor, combinedAlpha, AGEinteractionMode.NORMAL);
        }
    }
    /// <summary>
    /// Draws only if the style has a background for the mode and that texture was added to the
    /// atlas; the style's border is passed for stretched drawing.
    /// </summary>
    protected void RenderBackground(AGEmeshBuilder.RenderInfo renderInfo, UnityEngine.Color combinedColor, float combinedAlpha, AGEinteractionMode mode = AGEinteractionMode.NORMAL) {
        UnityEngine.GUIStyle baseStyle = this.GetBaseStyle();
        UnityEngine.Texture2D texture2D = this.HookBackground(baseStyle, mode);
        if (texture2D != null && renderInfo.Atlas.TextureMap.ContainsKey(texture2D)) {
            UnityEngine.Rect rect = renderInfo.Atlas.TextureMap[texture2D];
            renderInfo.MeshBuilder.CheckMaterialSwitch(renderInfo.Atlas.AtlasMaterial);
            renderInfo.MeshBuilder.RenderStretchedTexturedRectangle(renderInfo, this.Z, baseStyle.border, rect, renderInfo.Atlas.MegaTexture.width, renderInfo.Atlas.MegaTexture.height, combinedColor, combinedAlpha);
        }
    }
    /// <summary>
    /// Needs FontNames and renderInfo.FontMap to hold the control's font, since both lookups use
    /// the dictionary indexer. A forced style with its own font replaces the text font for this
    /// call only. When CurrentLine is set, lines up to and including it are drawn with the
    /// CurrentCharInLine limit; otherwise all lines are drawn with -1.
    /// </summary>
    protected void RenderText(AGEmeshBuilder.RenderInfo renderInfo, UnityEngine.Color combinedColor, float combinedAlpha, UnityEngine.GUIStyle forceStyle = null) {
        if (!string.IsNullOrEmpty(this.privateText)) {
            UnityEngine.GUIStyle guistyle = this.GetBaseStyle();
            if (!object.ReferenceEquals(forceStyle, null)) {
                guistyle = forceStyle;
            }
            UnityEngine.Font font = this.GetFont(false);
            if (this.renderedFont == null) {
                this.renderedFont = renderInfo.FontMap[AGEcontrol.FontNames[font]];
            }
            AGEfont agefont = this.renderedFont;
            if (!object.ReferenceEquals(forceStyle, null) && forceStyle.font != null) {
                font = forceStyle.font;
                agefont = renderInfo.FontMap[AGEcontrol.FontNames[font]];
            }
            if (font != null) {
                renderInfo.MeshBuilder.CheckMaterialSwitch(agefont.FontMaterial);
                UnityEngine.Color a = this.HookTextColor(guistyle, AGEinteractionMode.NORMAL);
                UnityEngine.Color color = a * combinedColor;
                if (this.CurrentLine >= 0) {
                    renderInfo.MeshBuilder.RenderText(agefont, renderInfo, guistyle.padding, guistyle.contentOffset, this.Z, guistyle.alignment, this.CurrentCharInLine, this.CurrentLine + 1, this.textLines, color, combinedAlpha);
                } else {
                    renderInfo.MeshBuilder.RenderText(agefont, renderInfo, guistyle.padding, guistyle.contentOffset, this.Z, guistyle.alignment, -1, this.textLines.Count, this.textLines, color, combinedAlpha);
                }
            }
        }
    }
    /// <summary>
    /// Atlas images use their atlas rectangle; any other image gets full UV coordinates and its own
    /// dynamic material.
    /// </summary>
    protected void RenderImage(AGEmeshBuilder.RenderInfo renderInfo, UnityEngine.Color combinedColor, float combinedAlpha, AGEinteractionMode mode = AGEinteractionMode.NORMAL) {
        if (this.privateImage != null) {
            UnityEngine.GUIStyle baseStyle = this.GetBaseStyle();
            if (this.UseStyleTextColorAsLocal) {
                combinedColor *= this.HookTextColor(baseStyle, mode);
            }
            UnityEngine.Rect rect;
            if (renderInfo.Atlas.TextureMap.ContainsKey(this.privateImage)) {
                rect = renderInfo.Atlas.TextureMap[this.privateImage];
                // At any scale other than 1 the UV rectangle is shrunk by one texel on each side,
                // using the atlas width's texel size for both axes.
                if (renderInfo.Scale != 1f) {
                    float texelWidth = 1f / renderInfo.Atlas.MegaTexture.width;
                    rect.xMin += texelWidth;
                    rect.xMax -= texelWidth;
                    rect.yMin += texelWidth;
                    rect.yMax -= texelWidth;
                }
                renderInfo.MeshBuilder.CheckMaterialSwitch(renderInfo.Atlas.AtlasMaterial);
            } else {
                rect = UnityEngine.Rect.MinMaxRect(0f, 0f, 1f, 1f);
                renderInfo.MeshBuilder.CheckMaterialSwitch(renderInfo.MeshBuilder.RegisterDynamicTexture(this.privateImage));
            }
            renderInfo.MeshBuilder.RenderTexturedRectangle(renderInfo, this.StretchMode, baseStyle.padding, baseStyle.contentOffset, this.Z, rect, this.privateImage.width, this.privateImage.height, combinedColor, combinedAlpha);
        }
    }
    /// <summary>
    /// Passes the control's name along with the texture to the atlas.
    /// </summary>
    protected void AddStyleTexture(UnityEngine.GUIStyle style, ref AGEatlas atlas, AGEinteractionMode mode) {
        UnityEngine.Texture2D texture2D = this.HookBackground(style, mode);
        if (texture2D != null) {
            atlas.AddTexture(texture2D, base.name);
        }
    }
    protected virtual UnityEngine.GUIStyle HookDefaultStyle(UnityEngine.GUISkin skin) {
        return skin.box;
    }
    /// <summary>
    /// Only NORMAL and HOVER have backgrounds; other modes yield null.
    /// </summary>
    protected virtual UnityEngine.Texture2D HookBackground(UnityEngine.GUIStyle style, AGEinteractionMode mode) {
        UnityEngine.Texture2D result = null;
        if (object.ReferenceEquals(style, null)) {
            Diagnostics.LogWarning("Error : style cannot be rendered for control " + base.name);
        }
        if (mode == AGEinteractionMode.NORMAL) {
            result = style.normal.background;
        } else if (mode == AGEinteractionMode.HOVER) {
            result = style.hover.background;
        }
        return result;
    }
    /// <summary>
    /// White for modes other than NORMAL and HOVER.
    /// </summary>
    protected virtual UnityEngine.Color HookTextColor(UnityEngine.GUIStyle style, AGEinteractionMode mode) {
        UnityEngine.Color result = UnityEngine.Color.white;
        if (mode == AGEinteractionMode.NORMAL) {
            result = style.normal.textColor;
        } else if (mode == AGEinteractionMode.HOVER) {
            result = style.hover.textColor;
        }
        return result;
    }
    /// <summary>
    /// Creates the child and line lists and caches sibling components; AddChild, SetRenderedControl
    /// and ComputeText rely on these lists existing.
    /// </summary>
    protected virtual void Awake() {
        this.childrenControls = new System.Collections.Generic.List<AGEcontrol>();
        this.modifiers = this.GetComponents<AGEmodifierBase>();
        this.formAnchor = this.GetComponent<AGEformAnchor>();
        this.formTable = this.GetComponent<AGEformTable>();
        this.textLines = new System.Collections.Generic.List<string>();
    }
    protected virtual void Start() {
        this.Init();
    }
    /// <summary>
    /// Plays any queued event sounds before detaching from the control found on the transform's
    /// parent.
    /// </summary>
    protected virtual void OnDestroy() {
        this.TooltipClientData = null;
        if (this.transform.parent != null) {
            this.parentControl = this.transform.parent.GetComponent<AGEcontrol>();
            if (this.parentControl != null) {
                this.ProcessEvents();
                this.parentControl.RemoveChild(this);
            }
        }
    }
    /// <summary>
    /// Children are kept sorted by name through a binary search. When the name is not found, the
    /// complement of the result gives the insertion point. Duplicate names are allowed.
    /// </summary>
    protected void AddChild(AGEcontrol child) {
        int index = ListExtension.BinarySearchForMatch<AGEcontrol, string>(this.childrenControls, child.name, new System.Func<AGEcontrol, string, int>(this.BinarySearchByName));
        if (index < 0) {
            index = ~index;
        }
        this.childrenControls.Insert(index, child);
    }
    /// <summary>
    /// Ordering used by AddChild's binary search; string.CompareTo compares by the current culture.
    /// </summary>
    int BinarySearchByName(AGEcontrol left, string name) {
        return left.name.CompareTo(name);
    }
    protected void RemoveChild(AGEcontrol child) {
        this.childrenControls.Remove(child);
    }
    /// <summary>
    /// LOSE_FOCUS and EXECUTED are aliases with the values of Lostfocus and OnClick, so
    /// ProcessEvents handles them through those cases.
    /// </summary>
    protected enum AGEEvent {
        OnFocus,
        Lostfocus,
        OnClick,
        OnRelease,
        OnRightClick,
        OnSelectionChanged,
        OnSelectionChangeCommitted,
        LOSE_FOCUS = Lostfocus,
        EXECUTED = OnClick
    }
}
