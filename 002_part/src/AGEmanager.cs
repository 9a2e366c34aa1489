/*
 * Runs a GUI control tree as a singleton MonoBehaviour. In play mode, Start calls Init once when
 * AutoInit is set. Init prepares controls, atlases, fonts, renderers and the tooltip in a fixed
 * order and then sets the flag that lets Update run each frame. Each Update lays out the tree
 * through UpdateHierarchy, maps the mouse into control space and walks the tree to pick the
 * hovered and active controls. It then sends input to the subtree of each renderer that draws to
 * the screen and feeds the tooltip. In edit mode the companion AGEmanagerOnGUI calls
 * UpdateEditorGUI to lay out and draw the tree with UnityGUI, and Init disables that companion
 * once the game runs. Textures are resolved from atlases, a name-keyed cache, load handlers and
 * Resources, and a string-to-string symbol table is kept alongside.
 */
using System.Collections.Generic;
using System;
using System.IO;

using UnityEngine;

[ExecuteInEditMode]
public class AGEmanager : MonoBehaviour
{
    /// <summary>
    /// Handlers receive the original, unconverted path and report success by returning true;
    /// FindDynamicTexture calls them in invocation order and stops at the first one that returns
    /// true.
    /// </summary>
    public delegate bool LoadDynamicTexturesDelegate (string path, out Texture2D texture);
    /// <summary>
    /// Consulted only when neither an atlas nor DynamicTextures has produced a non-null texture for
    /// the key.
    /// </summary>
    public event LoadDynamicTexturesDelegate OnLoadDynamicTexture;

    /// <summary>
    /// Static comparer used by the edit-mode tree walk, created lazily there if still null; it is
    /// separate from the instance comparer that Awake creates and shares with AGEcontrol.
    /// </summary>
    public static AGEutils.NameComparer NameComparer;

    //AutoInit is true by default, can be overridden using Reflection and iterating over plugins in an UnityGUI-safe way
    public static bool AutoInit = true; 
    /// <summary>
    /// Gates the per-frame work in Update, together with initialized and play mode.
    /// </summary>
    public bool     CallUpdate = true;

    /// <summary>
    /// Root of the control tree; Init, Update, FinalPassInit and the edit-mode pass all size it to
    /// the full screen before traversing it.
    /// </summary>
    public AGEcontrol GuiRoot;

    public GUISkin BaseSkin;
    public AGEAudioSkin AudioSkin;

    /// <summary>
    /// Cache keyed by texture name: the uppercased file name without extension, or the raw path
    /// under fastSearch. It is created in Awake, so lookups work before Init, and an entry may hold
    /// null after a failed load.
    /// </summary>
    public Dictionary<string, Texture2D> DynamicTextures { get; private set; }
    
    // Symbols Table
    public Dictionary<string, string> SymbolsTable { get; private set; }

    /// <summary>
    /// Overwrites any existing value for the same symbol. SymbolsTable is only created in Init, so
    /// this method and the other symbol methods need Init to have run.
    /// </summary>
    public void RegisterSymbol(string symbol, string value)
    {
        SymbolsTable[symbol] = value;
    }

    /// <summary>
    /// An unknown symbol falls back to its own text after a warning, so looking up an unregistered
    /// "TITLE" returns "TITLE" rather than null.
    /// </summary>
    public string FetchSymbol(string symbol)
    {
        if (SymbolsTable.ContainsKey(symbol))
        {
            return SymbolsTable[symbol];
        }

        Diagnostics.LogWarning("Cannot find symbol <" + symbol + ">");

        return symbol;
    }

    /// <summary>
    /// Same lookup as FetchSymbol, but with no warning and no fallback value.
    /// </summary>
    public bool HasSymbol(string symbol)
    {
        if (SymbolsTable.ContainsKey(symbol))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Does nothing outside play mode. Steps run in dependency order: controls first, then atlases
    /// and fonts, then renderers, which need BaseSkin and FontMap. Atlases are built and fonts
    /// finalized only after every renderer has been initialized. The initialized flag is set last,
    /// and it is what allows Update to start working.
    /// </summary>
    public void Init()
    {
        if (Application.isPlaying)
        {
            Diagnostics.Log("Initializing AGEmanager");

            //Ok, plugins are in - UnityGUI calls aren't allowed anymore
            GetComponent<AGEmanagerOnGUI>().enabled = false;

            //Initialize the base control
            AGEcontrol.InitInternal(BaseSkin);

            //Deep initialize of all the controls' components
            InitControls(GuiRoot); 

            //Dictionary to be used when evaluating symbolic information from control.StringData fields
            SymbolsTable = new Dictionary<string, string>();

            //Initialize the atlases that are part of the scene
            atlases = GetComponentsInChildren<AGEatlas>();
            for (int atlasIndex = 0; atlasIndex < atlases.Length; atlasIndex++)
            {
                atlases[atlasIndex].Init();
            }

            //Initialize the fonts that are part of the scene
            FontMap = new Dictionary<string, AGEfont>();
            AGEfont[] fonts = GetComponentsInChildren<AGEfont>();
            for (int fontIndex = 0; fontIndex < fonts.Length; fontIndex++)
            {
                // Fonts are keyed by GameObject name; two fonts with the same name leave only the
                // later one in FontMap, though both are initialized.
                FontMap[fonts[fontIndex].name] = fonts[fontIndex];
                fonts[fontIndex].Init();
            }

            //Initialize the renderers in the scene
            renderers = GuiRoot.GetComponentsInChildren<AGErenderer>();
            // Renderers are initialized in the order of their owning controls, sorted with the
            // shared NameComparer, not in the order GetComponentsInChildren returned them.
            List<AGEcontrol> rendererOwners = new List<AGEcontrol>();
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                rendererOwners.Add(renderers[rendererIndex].GetComponent<AGEcontrol>());
            }
            rendererOwners.Sort(comparer);
            for (int rendererIndex = 0; rendererIndex < rendererOwners.Count; rendererIndex++)
            {
                AGErenderer renderer = rendererOwners[rendererIndex].GetComponent<AGErenderer>();
                renderer.Init(BaseSkin, FontMap);


                Camera rendererCamera = renderer.RenderCamera;
                // A renderer is registered only when its camera carries an AGErenderCamera. A
                // camera without that component is skipped silently, while a missing camera logs a
                // warning.
                if (rendererCamera != null)
                {
                    AGErenderCamera cameraRenderer = rendererCamera.GetComponent<AGErenderCamera>();
                    if (cameraRenderer != null)
                    {
                        cameraRenderer.Init();
                        cameraRenderer.RegisterRenderer(renderer);
                    }
                }
                else
                {
                    Diagnostics.LogWarning("Renderer " + renderer.name + " has no attached AGErenderCamera");
                }


                AGEcontrol rendererControl = renderers[rendererIndex].GetComponent<AGEcontrol>();
                // Marks the control as drawn by a renderer; ProcessControlTreeUnityGUI checks this
                // flag to decide whether UnityGUI should draw it.
                rendererControl.SetRenderedControl(true);
            }

            //Build the atlases
            for (int atlasIndex = 0; atlasIndex < atlases.Length; atlasIndex++)
            {
                // Building happens only after every renderer has run Init in the loop above.
                atlases[atlasIndex].Build();
            }

            //Finalize the fonts' textures
            for (int fontIndex = 0; fontIndex < fonts.Length; fontIndex++)
            {
                fonts[fontIndex].FinalizeFont();
            }
            
            //Verify the fonts' line height with respect to skin settings
            GUIContent AtextContent = new GUIContent();
            AtextContent.image = null;
            AtextContent.text = "A";

            // Each custom style's measured height of "A" overrides the font's line height; a style
            // font missing from FontMap is skipped here.
            foreach (GUIStyle style in BaseSkin.customStyles)
            {
                Font font = style.font;
                if (font != null && FontMap.ContainsKey(font.name))
                {
                    Vector2 computedSize = style.CalcSize(AtextContent);
                    // When several custom styles use the same font, the last one in customStyles
                    // decides; styles measuring 18 and then 22 leave LineHeight at 22.
                    if (computedSize.y != FontMap[font.name].FontDef.FontCommon.LineHeight)
                    {
                        FontMap[font.name].FontDef.FontCommon.LineHeight = computedSize.y;
                    }
                }
            }

            //Initialize the tooltip
            if (tooltipController != null)
            {
                // tooltipController comes from Awake and may be null; Update checks for that, but
                // ForceTooltip, ResetTooltip and GetCurrentForcedTooltip call it directly and
                // require an AGEtooltipController on this object.
                tooltipController.Init();
            }

            //Setup the root
            GuiRoot.Position.x = 0;
            GuiRoot.Position.y = 0;
            GuiRoot.Position.width = Screen.width;
            GuiRoot.Position.height = Screen.height;

            // Update does nothing until this is set.
            initialized = true;   
        }
    }

    /// <summary>
    /// Meant to run after Init. Unlike the per-frame pass, it passes processInvisible as true, so
    /// hidden controls also get their variables, forms and texts computed for the current screen
    /// size; modifiers still skip invisible controls.
    /// </summary>
    public void FinalPassInit()
    {
        GuiRoot.Position.width = Screen.width;
        GuiRoot.Position.height = Screen.height;
        //When the GuiRoot is resized it spreads to children controls that are always evaluated in the UnityGUI pass
        UpdateHierarchy(true);
    }

    /// <summary>
    /// Lookup order: every atlas (a later atlas with the same key wins), then DynamicTextures,
    /// whose entry replaces an atlas hit when present, then the load handlers, then
    /// Resources.Load(path). Whatever the last two steps produce, null included, is cached under
    /// the key. A cached null is retried on the next call, because the fallback runs whenever the
    /// result is null.
    /// </summary>
    public Texture2D FindDynamicTexture(string path, bool fastSearch = false)
    {
        Texture2D texture = null;

        // An empty path only logs a warning here; the empty-key check below is what returns null.
        if (string.IsNullOrEmpty(path))
        {
            Diagnostics.LogWarning("Invalid texture path " + path);
        }

        //Search in the atlases first
        if (fastSearch)
        {
            //in this scenario we only have a file name and that name is directly usable as key in the lookup table
            textureName = path;
        }
        else
        {
            // Example: "Icons/Close.png" becomes the key "CLOSE", while the handlers and
            // Resources.Load below still receive "Icons/Close.png".
            textureName = string.IsNullOrEmpty(path) ? path : Path.GetFileNameWithoutExtension(path).ToUpper();
        }

        if (string.IsNullOrEmpty(textureName))
        {
            Diagnostics.LogWarning("Error trying to fetch texture from path " + path);
            return null;
        }

        for (int atlasIndex = 0; atlases != null && atlasIndex < atlases.Length; atlasIndex++)
        {
            if (atlases[atlasIndex].TextureLookup.ContainsKey(textureName))
            {
                texture = atlases[atlasIndex].TextureLookup[textureName];
            }
        }

        //Next, if we cannot find the texture, search through the already loaded textures
        if (DynamicTextures.ContainsKey(textureName))
        {
            texture = DynamicTextures[textureName];
        }

        if(texture == null)
        { 

            if (OnLoadDynamicTexture != null)
            {
                // Stops at the first handler that returns true; a handler returning false may
                // still set texture, and later handlers overwrite it.
                foreach (LoadDynamicTexturesDelegate del in OnLoadDynamicTexture.GetInvocationList())
                {
                    if (del(path, out texture))
                    {
                        break;
                    }
                }
            }

            // If there's no plugin to load this texture, we have to load it manually...
            if (texture == null)
            {
                texture = Resources.Load(path) as Texture2D;
            }

            // Stored even when null; a later call then finds null under this key and takes this
            // load path again.
            DynamicTextures[textureName] = texture;

            if (texture == null)
            {
                //The requested image hasn't been found anywhere. Log a warning
                Diagnostics.LogWarning("Failed to load image " + path);
                if (atlases != null && !atlases[0].TextureLookup.ContainsKey(textureName))
                {
                    Diagnostics.LogWarning("Image " + textureName + " was not found in the main atlas either ");
                }
            }
        }

        return texture;
    }

    /// <summary>
    /// Replaces any cached entry under the name, including one stored by FindDynamicTexture. The
    /// name is used exactly as given, so a non-fast lookup only finds it if it matches the
    /// uppercased key form.
    /// </summary>
    public void AddDynamicTexture(Texture2D texture, string textureName)
    {
        DynamicTextures[textureName] = texture;    
    }

    /// <summary>
    /// Every renderer is told to release the cached texture before the entry is dropped. The
    /// renderers array is filled by Init, so this relies on Init having run; an unknown name does
    /// nothing.
    /// </summary>
    public void ReleaseDynamicTexture(string textureName)
    {
        if (DynamicTextures.ContainsKey(textureName))
        {
            for (int ii = 0; ii < renderers.Length; ++ii)
            {
                renderers[ii].ReleaseDynamicTexture(DynamicTextures[textureName]);
            }
            DynamicTextures.Remove(textureName);
        }
    }

    /// <summary>
    /// Global rectangle of a control under the mouse. It is reset to an empty rect at the start of
    /// IsMouseCovered, and Update also sets it from the overrolled control.
    /// </summary>
    public Rect CurrentOverrolledControlPosition;

    /// <summary>
    /// Depth-first search from GuiRoot; it also stores the result in MouseCovered, and Update
    /// passes it to the tooltip controller.
    /// </summary>
    public bool IsMouseCovered()
    {
        bool isCovered = false;
        CurrentOverrolledControlPosition = Rect.MinMaxRect(0, 0, 0, 0);
        UpdateMouseCoverage(GuiRoot, ref isCovered);
        MouseCovered = isCovered;
        return isCovered;
    }

    public void ForceTooltip(string tooltipString, System.Object clientData, bool showRightAway = false, float depth = 0f)
    {
        tooltipController.Force(tooltipString, clientData, showRightAway, depth);
    }

    public void ResetTooltip()
    {
        // Clears both the static hover target and the tooltip state.
        AGEcontrol.OverrolledControl = null;
        tooltipController.Reset();
    }

    public string GetCurrentForcedTooltip()
    {
        return tooltipController.GetCurrentForcedTooltip();
    }

    /// <summary>
    /// Partially updates control hierarchy from the given root only.
    /// Actually inits all positioning information but doesn't do any cursor or command processing
    /// </summary>
    public void QuickUpdate(AGEcontrol localRoot)
    {
        // Unlike UpdateHierarchy, this skips texts and modifiers, does not reset the update
        // counters first, and always includes invisible controls.
        UpdateControlsVariables(localRoot, true);
        UpdateForms(localRoot, true);
    }

    /// <summary>
    /// Mouse position in control space: x from the left edge, y measured down from the top edge,
    /// both clamped to the screen.
    /// </summary>
    public Vector2 Cursor;
    public bool MouseCovered;

    /// <summary>
    /// High-water mark of UpdatedControlVariables across UpdateHierarchy calls; the counters below
    /// count visited controls and are reset at the start of each pass.
    /// </summary>
    public int MaxUpdatedControls;
    public int UpdatedOverrolls;
    public int UpdatedControlVariables;
    public int UpdatedTexts;
    public int UpdatedForms;
    public int UpdatedModifiers;

    // Compute the Editor/UnityGUI hierarchy for a given control and its children
    public void UpdateEditorGUI()
    {
        // Draws a debug label whenever left shift is held, in either mode, each time this is
        // called.
        if (Input.GetKey(KeyCode.LeftShift))
        {
            GUI.Label(new Rect(0, 60, 200, 20), "LeftShift");
        }

        // Only edit mode does the layout and drawing work here; in play mode Init disables the
        // component that calls this.
        if (!Application.isPlaying)
        {
            //Compute cursor location
            Cursor = Input.mousePosition;
            
            // Transform Cursor from unity default space (bottom-left) to control space 
            // (top-right)
            Cursor.y = Screen.height - 1.0f - Cursor.y;
            // Example on a 1920x1080 screen: the mouse at (100, 0), the bottom edge, becomes (100,
            // 1079), and positions outside the window are clamped to 0..1919 and 0..1079.
            Cursor.x = Mathf.Clamp(Cursor.x, 0.0f, Screen.width - 1.0f);
            Cursor.y = Mathf.Clamp(Cursor.y, 0.0f, Screen.height - 1.0f);
                
            //Setup the root
            GuiRoot.Position.width = Screen.width;
            GuiRoot.Position.height = Screen.height;

            // Edit mode never runs Init, so the skin is handed to AGEcontrol here on every call.
            AGEcontrol.BaseSkin = BaseSkin;

            //UI invalidation pass
            //Make sure everything is already laid out
            UpdateHierarchy(false);

            //During the drawing pass, interaction logic is also processed
            bool firstUnityGUIPass = Event.current.type == EventType.Repaint;

            Vector2 initialOffset = Vector2.zero;
            ProcessControlTreeUnityGUI(GuiRoot, initialOffset, Color.white, 1.0f, firstUnityGUIPass);
        }
    }

    protected void Awake()
    {
        // Singleton: a second instance fails the assertion but still replaces instance.
        Diagnostics.Assert(null == instance, "An instance of class 'AGEmanager' already exists.", "This class was intended to be used as a singleton.");
        instance = this;

        // The same comparer sorts renderer owners in Init and is shared with AGEcontrol.
        comparer = new AGEutils.NameComparer();
        AGEcontrol.NameComparer = comparer;
        Cursor = new Vector2(0, 0);

        // Created here rather than in Init, so textures can be added or looked up before Init
        // runs.
        DynamicTextures = new Dictionary<string, Texture2D>();
        tooltipController = GetComponent<AGEtooltipController>();

        AGEcontrol.AudioSkin = AudioSkin;
    }

    protected void OnDestroy()
    {
        // In edit mode instance is left set when the object is destroyed.
        if (Application.isPlaying)
        {
            Diagnostics.Assert(this == instance);
            instance = null;
        }
    }

    /// <summary>
    /// Initializes a control before its children. Children are found through transforms, and a
    /// child without an AGEcontrol yields null, which ends that branch.
    /// </summary>
    private void InitControls(AGEcontrol control)
    {
        if (Application.isPlaying && control != null)
        {
            if (control != null)
            {
                control.Init();
            }

            //Init all the children
            foreach (Transform child in control.transform)
            {
                InitControls(child.GetComponent<AGEcontrol>());
            }
        }
    }

    #region UPDATE_FUNCTIONS

    /// <summary>
    /// Pre-order UnityGUI pass: a visible control is processed, then its children, and then
    /// ProcessEndUnityGUI closes it. In play mode, a rendered control that itself has an
    /// AGErenderer with an enabled, active camera is left to that camera, and its whole subtree is
    /// skipped here. Invisible controls also skip their subtree.
    /// </summary>
    private void ProcessControlTreeUnityGUI(AGEcontrol control, Vector2 parentOffset, Color combinedColor, float combinedAlpha, bool firstPass)
    {
        bool skipControl = true;

        if (control.Visible)
        {
            if (Application.isPlaying)
            {
                if (control.GetRenderedControl())
                {
                    // If any of the ancestors is an AGErenderer, 
                    // the control will be rendered.
                    // We skip here the unityGUI rendering.
                    // We still process the control children
                    AGErenderer renderer = control.GetComponent<AGErenderer>();
                    if (renderer != null)
                    {
                        Camera renderingCamera = renderer.RenderCamera;
                        if (control.Visible &&
                          renderingCamera != null &&
                          renderingCamera.camera.enabled &&
                          renderingCamera.gameObject.activeSelf)
                        {
                            skipControl = false;
                        }
                    }
                }
            }
    
            if (skipControl)
            {
                AGEcontrol parentControl;
                if (Application.isPlaying)
                {
                    parentControl = control.GetParentControl();
                }
                else
                {
                    parentControl = control.transform.parent.GetComponent<AGEcontrol>();
                }

                // Children of a non-clipping parent are offset by the parent's private position.
                if ((parentControl != null)&&(!parentControl.ClipContent))
                {
                    parentOffset.x = parentControl.GetPrivatePosition().x;
                    parentOffset.y = parentControl.GetPrivatePosition().y;
                }

                control.ProcessUnityGUI(parentOffset, ref combinedColor, ref combinedAlpha, firstPass);
                // A clipping control resets the offset to zero for its own children after it has
                // been processed.
                if (control.ClipContent)
                {
                    parentOffset.x = 0;
                    parentOffset.y = 0;
                }

                if (Application.isPlaying)
                {
                    //Process all the children
                    List<AGEcontrol> childrenControls = control.GetChildrenControls();
                    for (int index = 0; index < childrenControls.Count; index++)
                    {
                        ProcessControlTreeUnityGUI(childrenControls[index], parentOffset, combinedColor, combinedAlpha, firstPass);
                    }
                }
                else
                {
                    // Edit mode has no cached child lists, so children come from the transform and
                    // are sorted with NameComparer, which sets the drawing order.
                    List<AGEcontrol> childrenControls = new List<AGEcontrol>();
                    foreach (Transform child in control.transform)
                    {
                        childrenControls.Add(child.GetComponent<AGEcontrol>());
                    }

                    if (NameComparer == null)
                    {
                        NameComparer = new AGEutils.NameComparer();
                    }
                    childrenControls.Sort(NameComparer);

                    for (int index = 0; index < childrenControls.Count; index++)
                    {
                        ProcessControlTreeUnityGUI(childrenControls[index], parentOffset, combinedColor, combinedAlpha, firstPass);
                    }
                }
                // Called after all children, closing what ProcessUnityGUI opened for this control.
                control.ProcessEndUnityGUI();
            }
        }
    }
    #endregion

    /// <summary>
    /// Runs after every Awake, so DynamicTextures and the tooltip controller already exist; setting
    /// AutoInit to false leaves Init to another caller.
    /// </summary>
    private void Start()
    {
        if(AutoInit)
        {
            Init();
        }
    } 


    private void Update()
    {
        // Works only in play mode, after Init, and while CallUpdate is set.
        if( CallUpdate && initialized && Application.isPlaying )
        {
            //Compute cursor location
            Cursor = Input.mousePosition;

            // Transform Cursor from unity default space (bottom-left) to control space 
            // (top-right)
            Cursor.y = Screen.height - 1.0f - Cursor.y;
            Cursor.x = Mathf.Clamp(Cursor.x, 0.0f, Screen.width - 1.0f);
            Cursor.y = Mathf.Clamp(Cursor.y, 0.0f, Screen.height - 1.0f);


            //Setup the root
            GuiRoot.Position.width = Screen.width;
            GuiRoot.Position.height = Screen.height;

            //UI invalidation pass
            //Make sure everything is already laid out
            UpdateHierarchy(false);

            //During the drawing pass, interaction logic is also processed

            //Save current active/focused control
            CurrentActiveControl = AGEcontrol.ActiveControl;
            CurrentFocusedControl = AGEcontrol.FocusedControl;

            // Clearing these means a control is active or hovered only if this frame's
            // UpdateOverroll finds the cursor over it; last frame's values survive in
            // CurrentActiveControl and CurrentFocusedControl.
            AGEcontrol.ActiveControl = null;
            AGEcontrol.OverrolledControl = null;

            UpdatedOverrolls = 0;

            Vector2 currentUpdatePosition;

            // The overroll walk starts at the root's position, with the root rectangle as the
            // first clipping viewport.
            currentUpdatePosition.x = GuiRoot.Position.x;
            currentUpdatePosition.y = GuiRoot.Position.y;
            
            //1. Update overroll position depth         
            UpdateOverroll(Cursor, currentUpdatePosition, GuiRoot, GuiRoot.Position, true);

            CurrentOverrolledControl = AGEcontrol.OverrolledControl;
            if (AGEcontrol.OverrolledControl != null)
            {
                // Records the hovered control's global rect; when nothing is hovered, the previous
                // value stays.
                AGEcontrol.OverrolledControl.ComputeGlobalPosition(out CurrentOverrolledControlPosition);
            }
            //2. For every renderer in the scene, check interactions
            for (int ii = 0; ii < renderers.Length; ++ii)
            {
                AGErenderer rendererInstance = renderers[ii];
                // Only renderers drawing straight to the screen (no target texture), with a
                // visible control and an enabled, active camera, receive input.
                if (rendererInstance.RendererControl.Visible &&
                    rendererInstance.RenderCamera != null &&
                    rendererInstance.RenderCamera.camera.enabled &&
                    rendererInstance.RenderCamera.gameObject.activeSelf && 
                    rendererInstance.AGErenderCamera.TargetTexture == null)
                {
                    // Handle active drop menu click / hover check (in priority)
                    if (AGEcontrolDropList.ActiveDropList != null && AGEcontrolDropList.ActiveDropList.MenuActive)
                    {
                        // If we hover over a menu entry
                        if (AGEcontrolDropList.ActiveDropList.CheckItemOverroll(Cursor) != -1)
                        {
                            // And the left button is valid for triggering, trigger the click
                            if (Input.GetMouseButtonUp(0))
                            {
                                AGEcontrolDropList.ActiveDropList.CheckItemClick(Cursor);
                            }
                        }

                        // If we don't overroll and the mouse button has been pressed, close the drop list
                        else if (Input.GetMouseButtonDown(0) && AGEcontrol.ActiveControl != AGEcontrolDropList.ActiveDropList)
                        {
                            // A left press outside the items closes the menu, unless the drop list
                            // itself is the active control.
                            AGEcontrolDropList.ActiveDropList.MenuActive = false;
                            AGEcontrolDropList.ActiveDropList = null;
                        }
                        // Else custom stuff
                        else
                        {
                            CheckInputs(rendererInstance.RendererControl, Cursor);
                        }
                    }
                    else
                    {
                        CheckInputs(rendererInstance.RendererControl, Cursor);
                    }
                }
            }

            //3. Finally, check tooltips hovering
            if (tooltipController != null)
            {
                // IsMouseCovered also refreshes MouseCovered and CurrentOverrolledControlPosition.
                tooltipController.UpdateTooltip(Cursor, IsMouseCovered());
            }
        }
    }

    #region PRIVATE_FUNCTIONS

    //This function incrementally updates all the hierarchical information
    //required to perform the rendering pass
    private void UpdateHierarchy(bool processInvisible)
    {
        // Counters restart each pass. The four sub-passes run in a fixed order, so each one sees
        // the results of the ones before it.
        UpdatedControlVariables = 0;
        UpdatedTexts = 0;
        UpdatedForms = 0;
        UpdatedModifiers = 0;

        UpdateControlsVariables(GuiRoot, processInvisible);
        UpdateForms(GuiRoot, processInvisible);
        UpdateTexts(GuiRoot, processInvisible);
        UpdateModifers(GuiRoot, processInvisible);

        if (UpdatedControlVariables > MaxUpdatedControls)
        {
            MaxUpdatedControls = UpdatedControlVariables;
        }
    }


    /// <summary>
    /// Pre-order traversal: a control updates before its children, and an invisible control
    /// (without processInvisible) cuts off its whole subtree. Play mode uses the cached child list,
    /// and edit mode uses the transform children.
    /// </summary>
    private void UpdateControlsVariables(AGEcontrol control, bool processInvisible)
    {
        if (control.Visible || processInvisible)
        {
            UpdatedControlVariables++;
            control.UpdateVariables();

            if (Application.isPlaying)
            {
                List<AGEcontrol> childrenControls = control.GetChildrenControls();
                for (int index = 0; index < childrenControls.Count; index++)
                {
                    UpdateControlsVariables(childrenControls[index], processInvisible);
                }
            }
            else
            {
                foreach (Transform child in control.transform)
                {
                    if (child.GetComponent<AGEcontrol>() == null)
                    {
                        // Edit mode reports any transform child that lacks an AGEcontrol.
                        Diagnostics.LogError("Error: control " + control.name + " + has an invalid child " + child.name);
                    }
                    UpdateControlsVariables(child.GetComponent<AGEcontrol>(), processInvisible);
                }
            }
        }
    }

    /// <summary>
    /// Same traversal rules as UpdateControlsVariables, applied to each control's text.
    /// </summary>
    private void UpdateTexts(AGEcontrol control, bool processInvisible)
    {
        if (control.Visible || processInvisible)
        {
            UpdatedTexts++;
            control.UpdateText();
            if (Application.isPlaying)
            {
                List<AGEcontrol> childrenControls = control.GetChildrenControls();
                for (int index = 0; index < childrenControls.Count; index++)
                {
                    UpdateTexts(childrenControls[index], processInvisible);
                }
            }
            else
            {
                foreach (Transform child in control.transform)
                {
                    if (child.GetComponent<AGEcontrol>() == null)
                    {
                        Diagnostics.LogError("Error: control " + control.name + " + has an invalid child " + child.name);
                    }
                    UpdateTexts(child.GetComponent<AGEcontrol>(), processInvisible);
                }
            }
        }
    }

    /// <summary>
    /// Anchor extents are computed before the table arranges its children, and a parent is handled
    /// before its children are visited.
    /// </summary>
    private void UpdateForms(AGEcontrol control, bool processInvisible)
    {
        if (control.Visible || processInvisible)
        {
            UpdatedForms++;
            AGEformAnchor formAnchor;

            if (Application.isPlaying)
            {
                formAnchor = control.GetFormAnchor();
            }
            else
            {
                formAnchor = control.GetComponent<AGEformAnchor>();
            }

            if (formAnchor)
            {
                formAnchor.ComputeExtents();
            }

            AGEformTable formTable;
            if (Application.isPlaying)
            {
                formTable = control.GetFormTable();
            }
            else
            {
                formTable = control.GetComponent<AGEformTable>();
            }

            if (formTable)
            {
                formTable.ArrangeChildren(true);
            }

            if (Application.isPlaying)
            {
                List<AGEcontrol> childrenControls = control.GetChildrenControls();
                for (int index = 0; index < childrenControls.Count; index++)
                {
                    UpdateForms(childrenControls[index], processInvisible);
                }
            }
            else
            {
                foreach (Transform child in control.transform)
                {
                    UpdateForms(child.GetComponent<AGEcontrol>(), processInvisible);
                }
            }
        }
    }

    /// <summary>
    /// Runs only in play mode and visits only visible controls, ignoring processInvisible; disabled
    /// modifiers are skipped.
    /// </summary>
    private void UpdateModifers(AGEcontrol control, bool processInvisible)
    {
        // Modifiers update only makes sense during runtime
        if (Application.isPlaying)
        {
            Diagnostics.Assert(null != control);

            if (control.Visible)
            {
                UpdatedModifiers++;
                AGEmodifierBase[] modifiers = control.GetModifiers();
                for (int modifierIndex = 0; modifierIndex < modifiers.Length; modifierIndex++)
                {
                    if (modifiers[modifierIndex].enabled)
                    {
                        modifiers[modifierIndex].UpdateModifier();
                    }
                }

                List<AGEcontrol> childrenControls = control.GetChildrenControls();
                for (int index = 0; index < childrenControls.Count; index++)
                {
                    UpdateModifers(childrenControls[index], processInvisible);
                }
            }
        }
    }

    private Rect utilityRect = new Rect();
    /// <summary>
    /// Scratch rectangles reused across recursive UpdateOverroll calls. Each child overwrites
    /// controlRect, so its value is copied into currentPosition before the child loop.
    /// </summary>
    private Rect controlRect = new Rect();

    /// <summary>
    /// Depth-first hit test: each control visited later overrides OverrolledControl and
    /// ActiveControl, so the deepest, last-visited hit wins. continueCheckingActive turns false
    /// under a disabled control or a hovered one that cannot become active. That stops descendants
    /// from becoming active, though they can still become the hover target. A child's interaction
    /// rect is offset by its parent's world position.
    /// </summary>
    private void UpdateOverroll(Vector2 cursor, Vector2 currentPosition, AGEcontrol control, Rect viewport, bool continueCheckingActive)
    {
        // Once the active drop list has become ActiveControl during this walk, every later call
        // returns at once, so nothing visited afterwards can take over.
        if (AGEcontrolDropList.ActiveDropList == null || AGEcontrolDropList.ActiveDropList != AGEcontrol.ActiveControl)
        {
            // Invisible or NoOverroll controls are skipped together with their whole subtree.
            if (control.Visible && !control.NoOverroll)
            {
                UpdatedOverrolls++;
                if (!control.Enable)
                {
                    continueCheckingActive = false;
                }

                control.GetInteractionRect(out controlRect);

                // Update the control rect position with its current world position
                controlRect.x += currentPosition.x;
                controlRect.y += currentPosition.y;

                // Handle the cases of an overroll inside a renderer
                if (control.AGErenderer != null && control.AGErenderer.ScaleFactor != 1.0f)
                {
                    // Maps the screen cursor into the renderer's scaled space around the screen
                    // centre: with width 1920 and scale 2, x 960 stays 960 and x 1920 becomes 960
                    // + 480 = 1440. The control rect then replaces the inherited viewport.
                    cursor.x = (cursor.x / control.AGErenderer.ScaleFactor) + 0.5f * (Screen.width - Screen.width / control.AGErenderer.ScaleFactor);
                    cursor.y = (cursor.y / control.AGErenderer.ScaleFactor) + 0.5f * (Screen.height - Screen.height / control.AGErenderer.ScaleFactor);
                    viewport = controlRect;
                }


                // if cursor is inside control rect and within viewport bounds (clipbox)
                if (controlRect.Contains(cursor) && viewport.Contains(cursor))
                {
                    // Becoming the hover target needs a tooltip or CoversMouse; becoming active
                    // also needs continueCheckingActive to still be true.
                    if (!string.IsNullOrEmpty(control.Tooltip) || control.CoversMouse)
                    {
                        AGEcontrol.OverrolledControl = control;
                    }

                    if (continueCheckingActive && control.Enable)
                    {
                        AGEcontrol.ActiveControl = control;
                    }
                    else
                    {
                        continueCheckingActive = false;
                    }
                }
                else if (AGEcontrolDropList.ActiveDropList == control && AGEcontrolDropList.ActiveDropList.CheckItemOverroll(Cursor) != -1)
                {
                    // Keeps the open drop list hovered and active while the cursor is over one of
                    // its items outside the control's own rect.
                    if (!string.IsNullOrEmpty(control.Tooltip))
                    {
                        AGEcontrol.OverrolledControl = control;
                    }

                    if (control.Enable)
                    {
                        AGEcontrol.ActiveControl = control;
                    }
                    else
                    {
                        continueCheckingActive = false;
                    }
                }

                // Handle the cases of a controls that changes its clipbox
                // ClipContent : standard drop list clip
                if (control.ClipContent)
                {
                    // Children are then hit-tested against the intersection of the inherited
                    // viewport and this control's rect.
                    viewport = AGEutils.ClipRectangle(viewport, controlRect);
                }
                // SpecialClip : scroll view clip (custom viewport based on scroll offset)
                else if (control.SpecialClip)
                {
                    // Scroll views clip to their own clip rect, moved to the control's global
                    // position, before intersecting with the inherited viewport.
                    Rect viewportRect = control.GetComponent<AGEcontrolScrollView>().GetClipRect();
                    // Calculate absolute coordinates of scrollview clip box
                    control.ComputeGlobalPosition(out utilityRect);
                    viewportRect.x = utilityRect.x;
                    viewportRect.y = utilityRect.y;

                    viewport = AGEutils.ClipRectangle(viewport, viewportRect);
                }


                List<AGEcontrol> childrenControls = control.GetChildrenControls();

                // Recursive traversal : update current control's world position
                currentPosition.x = controlRect.x;
                currentPosition.y = controlRect.y;

                for (int index = 0; index < childrenControls.Count; index++)
                {
                    UpdateOverroll(cursor, currentPosition, childrenControls[index], viewport, continueCheckingActive);
                }


            }
        }
    }

    /// <summary>
    /// Pre-order; an invisible or disabled control blocks input checks for its whole subtree.
    /// </summary>
    private void CheckInputs(AGEcontrol control, Vector2 cursor)
    {
        if (Application.isPlaying && control.Visible && control.Enable)
        {
            control.CheckInputs(cursor);
            
            List<AGEcontrol> childrenControls = control.GetChildrenControls();
            for (int index = 0; index < childrenControls.Count; index++)
            {
                CheckInputs(childrenControls[index], cursor);
            }
        }
    }

    /// <summary>
    /// A visible CoversMouse control answers for its whole subtree, and its children are never
    /// searched, even when the cursor is outside it. Among siblings, the search stops at the first
    /// one that covers the mouse.
    /// </summary>
    private void UpdateMouseCoverage(AGEcontrol control, ref bool covered)
    {
        if (control.Visible)
        {
            if (control.CoversMouse)
            {
                Rect controlRect;
                control.ComputeGlobalPosition(out controlRect);

                if (controlRect.Contains(Cursor))
                {
                    covered = true;
                    CurrentOverrolledControlPosition = controlRect;
                }
            }
            else
            {
                List<AGEcontrol> childrenControls = control.GetChildrenControls();

                for (int index = 0; index < childrenControls.Count; index++)
                {
                    UpdateMouseCoverage(childrenControls[index], ref covered);
                    if (covered)
                    {
                        // Setting the index to Count ends the loop once a covering control is
                        // found.
                        index = childrenControls.Count;
                    }
                }
            }
        }
    }

    #endregion

    #region VARIABLES

    /// <summary>
    /// Set at the end of Init; Update does nothing while it is false.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Snapshots taken each Update: active and focused before the overroll pass clears them, and
    /// overrolled after that pass.
    /// </summary>
    public AGEcontrol CurrentActiveControl;
    public AGEcontrol CurrentOverrolledControl;
    public AGEcontrol CurrentFocusedControl;
    /// <summary>
    /// Last instance to run Awake; it is reset to null on destroy only in play mode.
    /// </summary>
    public static AGEmanager Instance
    {
        get
        {
            return instance;
        }
    }
    private static AGEmanager instance;


    private AGEutils.NameComparer comparer;

    #endregion

    #region FONT

    /// <summary>
    /// Filled by Init with fonts keyed by GameObject name; each renderer receives this map in its
    /// Init.
    /// </summary>
    public Dictionary<string, AGEfont> FontMap;

    #endregion

    #region ATLASES

    /// <summary>
    /// Atlases found under this object in Init; null before then, which the atlas loop in
    /// FindDynamicTexture allows.
    /// </summary>
    private AGEatlas[] atlases;

    #endregion

    #region RENDERERS

    /// <summary>
    /// Renderers under GuiRoot, in the order GetComponentsInChildren returned them; Update and
    /// ReleaseDynamicTexture iterate this array.
    /// </summary>
    private AGErenderer[] renderers;

    #endregion

    #region TOOLTIP

    private AGEtooltipController tooltipController;

    #endregion

    #region EDITORVARIABLES

    /// <summary>
    /// Key computed by the latest FindDynamicTexture call, overwritten on every call.
    /// </summary>
    private string textureName;

    #endregion
}
