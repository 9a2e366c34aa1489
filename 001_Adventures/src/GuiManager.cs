/*
 * Loads the GUI scene additively, connects the GUI toolkit's localization and audio hooks to the
 * game's datatables and services, and keeps every screen and modal panel it finds in dictionaries
 * keyed by GameObject name. BindServices waits for its dependencies, runs LoadGui, and only then
 * registers itself as IGuiService and shows the loading screen, so callers never see the service
 * before the dictionaries exist. Show and Hide keep a single current screen in Screen. LoadGame
 * and UnloadGame pass the game lifecycle on to every screen and panel and hook the turn events
 * that swap the end-turn overlay and tutorial panel. Update removes finished transitions from the
 * static _Screen.ActiveTransitions list that all screens share.
 */
using System.Collections;
using System.Collections.Generic;

using FMOD;
using UnityEngine;

public class GuiManager : _Manager, IService, IGuiService
{
    private const string GuiSceneVanilla = "Gui";
    private const string GuiSceneXp1 = "Gui_Xp1";
    /// <summary>
    /// Set by LoadGui to one of the two scene names above; it is also the name of the root
    /// GameObject that LoadGui waits for after the scene loads.
    /// </summary>
    private string GuiScene;
    
    /// <summary>
    /// Installed as AGEcontrol.Localiser so GUI text lookups go through the localization datatable,
    /// with a fallback whenever a key is missing.
    /// </summary>
    private class LocalizationProxy : AGElocalizer
    {
        private ILocalizationDatatable datatable;
        /// <summary>
        /// Shared out-target for every lookup; it only holds the most recent match and carries no
        /// state between calls.
        /// </summary>
        private StaticString str;

        public LocalizationProxy() : base()
        {
            datatable = _Datatables.GetDatatable<ILocalizationDatatable>();
            Diagnostics.Assert(null != datatable);
        }

        /// <summary>
        /// Attempts to translate the input string using the localization system.
        /// </summary>
        /// <param name="key">An untranslated string of raw text.</param>
        /// <param name="text">The translated text, if translation was successful. The original string, if it was not.</param>
        public override void LocalizeString(string key, out string text)
        {
            // A missing key yields the key itself, so untranslated text shows as its raw key
            // rather than as null.
            if(datatable.TryGetValue(key, out str))
                text = (string)str;
            else
                text = key;
        }

        /// <summary>
        /// Attempts to translate the input string using the localization system.
        /// </summary>
        /// <param name="key">An untranslated string of raw text.</param>
        /// <returns>The translated text, if translation was successful. The original string, if it was not.</returns>
        public override string LocalizeString(string key)
        {
            if(datatable.TryGetValue(key, out str))
                return (string)str;
            return key;
        }

        /// <summary>
        /// Attempts to translate the input string using the localization system and resolves the output (defaulting to the value
        /// provided if the attempt was unsuccessful.
        /// </summary>
        /// <param name="key">An untranslated string of raw text.</param>
        /// <param name="defaults">The default resolved output in the event of an error.</param>
        /// <returns>The translated text, or the default value.</returns>
        public override string LocalizeStringDefaults(string key, string defaults)
        {
            if(datatable.TryGetValue(key, out str))
                return (string)str;
            // Unlike the other overloads, a miss returns the caller's default instead of the key.
            return defaults;
        }
    }

    /// <summary>
    /// Installed as AGEcontrol.AudioInterface; it forwards GUI audio requests to the sound and
    /// music services it fetches when constructed.
    /// </summary>
    private class SoundProxy : AGEAudio
    {
        public IMusicService MusicService;
        private ISoundService soundService;

        public SoundProxy()
        {
            soundService = _Services.GetService<ISoundService>();
            Diagnostics.Assert(null != soundService);
            MusicService = _Services.GetService<IMusicService>();
            Diagnostics.Assert(null != MusicService);
        }
        
        public override FMOD.Event PlayAmbiance(string eventName)
        {
            return soundService.PlayAmbiance(eventName);
        }
        
        public override void PlayLayeredMusic(string musicName)
        {
            MusicService.PlayLayeredMusic(musicName, false);
        }
        
        public override void PlayMusic(int musicCueId)
        {
            // The toolkit passes cue ids as plain ints; they are cast to AudioProperties.CueIds,
            // so the int values must match that enum.
            MusicService.Play((AudioProperties.CueIds)musicCueId);
        }
        
        public override FMOD.Event PlaySound(string eventName)
        {
            // An empty event name plays nothing and returns null, which StopSound accepts.
            if(string.Empty == eventName)
                return null;
            // The event is created as a 2D event and then played; it is returned so the caller can
            // stop it later through StopSound.
            FMOD.Event result = soundService.Get2dEvent(eventName, EVENT_MODE.DEFAULT);
            soundService.PlaySound(result);
            return result;
        }
        
        public override void SetLayerSystemState(string[] layers)
        {
            MusicService.SetLayerSystemState(layers);
        }
        
        public override void StopMusic(int musicCueId)
        {
            MusicService.Stop((AudioProperties.CueIds)musicCueId);
        }
        
        /// <summary>
        /// Stops the input sound from playing.
        /// </summary>
        /// <param name="fmodEvent">An 'Event' instance driving a clip that is current playing.</param>
        public override void StopSound(FMOD.Event fmodEvent)
        {
            if(null != fmodEvent)
                fmodEvent.stop(false);
        }
    }
    
    private ICameraService cameraService;
    private Dictionary<string, _Screen> screens;
    private Dictionary<string, _ModalPanel> modalPanels;
    private List<_Screen> completedTransitions;
    
    public GuiManager()
    {
        this.Name = (StaticString)"GuiManager";
    }
    
    public _Screen Screen { get; private set; }
    public AGEmanager AGEManager { get; private set; }
    
    #region -- PUBLIC --
    
    /// <summary>
    /// Looks a screen up by name and casts it to T; a name that exists but belongs to another
    /// screen type throws InvalidCastException instead of returning false.
    /// </summary>
    public bool TryGetVallue<T>(string name, out T screen) where T : _Screen
    {
        _Screen result;
        if(this.screens.TryGetValue(name, out result))
        {
            screen = (T)result;
            return true;
        }
        screen = null;
        return false;
    }

    public void Hide(bool instant = false)
    {
        if(null != this.Screen)
        {
            Screen.Hide(instant);
            // Clearing Screen lets a later Show skip the hide step and makes Hide idempotent.
            this.Screen = null;
        }
    }
    
    public override void LoadGame()
    {
        bool expectedReady = true;
        
        base.LoadGame();

        // Runs the toolkit's final initialization pass again at game load, after the one LoadGui
        // already ran.
        AGEmanager.Instance.FinalPassInit();

        // Inform each screen and panel.
        foreach(_Screen screen in this.screens.Values)
        {
            screen.LoadGame();
            Diagnostics.Assert(screen.IsGameLoaded, "[GuiManager] LoadGame: screen '" + screen.name + "' failed to load game.");
        }

        foreach(_ModalPanel modalPanel in this.modalPanels.Values)
        {
            modalPanel.LoadGame();
            Diagnostics.Assert(modalPanel.IsGameLoaded, "[GuiManager] LoadGame: modal panel '" + modalPanel.name + "' failed to load game.");
        }
        
        // The turn handlers are subscribed last, after every screen and panel has loaded the game,
        // so the overlay and tutorial panel they touch are ready.
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        Diagnostics.Assert(expectedReady == gameService.Ready);
        
        gameService.TurnBegun += GameService_TurnBegun;
        gameService.TurnFinishing += GameService_TurnFinishing;
    }
    
    public override void UnloadGame()
    {
        base.UnloadGame();
        
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        // The handlers are removed only while the game service reports Ready; LoadGame asserts
        // Ready before subscribing, so the two stay paired.
        if(gameService.Ready)
        {
            gameService.TurnBegun -= GameService_TurnBegun;
            gameService.TurnFinishing -= GameService_TurnFinishing;
        }

        // Inform each screen and panel.
        foreach(_Screen screen in this.screens.Values)
        {
            screen.UnloadGame();
            Diagnostics.Assert(false == screen.IsGameLoaded, "[GuiManager] UnloadGame: screen '" + screen.name + "' failed to unload game.");
        }

        foreach(_ModalPanel modalPanel in this.modalPanels.Values)
        {
            modalPanel.UnloadGame();
            Diagnostics.Assert(false == modalPanel.IsGameLoaded, "[GuiManager] UnloadGame: panel '" + modalPanel.name + "' failed to unload game.");
        }
    }
    
    public void Show(string name, params object[] parameters)
    {
        _Screen screen;
        // An unknown name does nothing and leaves the current screen showing; asking for the
        // current screen hides it and then shows it again with the new parameters.
        if(screens.TryGetValue(name, out screen)) {
            if(null != this.Screen) {
                Screen.Hide();
            }
            Screen = screen;
            Screen.Show(parameters);
        }
    }
    
    /// <summary>
    /// Unlike UnloadGame, this also hides the current screen instantly and unloads only those
    /// screens and panels that report a loaded game, without asserting on the others.
    /// </summary>
    public void UnloadScreens()
    {
        this.Hide(true);

        foreach(_Screen screen in this.screens.Values)
        {
            if(screen.IsGameLoaded)
                screen.UnloadGame();
        }

        foreach(_ModalPanel modalPanel in this.modalPanels.Values)
        {
            if(modalPanel.IsGameLoaded)
                modalPanel.UnloadGame();
        }
    }
    
    #endregion -- PUBLIC --
    
    #region -- PROTECTED --

    protected override void Awake()
    {
        base.Awake();
        // Created here because Update reads it every frame; Update also null-checks it.
        this.completedTransitions = new List<_Screen>();
    }

    protected void Update()
    {
        // Finished transitions are first collected and then removed in a second loop, because
        // removing inside the index loop would shift the list and skip the entry after each
        // removal.
        if(null != _Screen.ActiveTransitions && null != completedTransitions && 0 < _Screen.ActiveTransitions.Count)
        {
            this.completedTransitions.Clear();
            for(int index = 0; index < _Screen.ActiveTransitions.Count; ++index)
            {
                if(_Screen.ActiveTransitions[index].CheckTransitionOver()) {
                    this.completedTransitions.Add(_Screen.ActiveTransitions[index]);
                }
            }
            for(int index = 0; index < this.completedTransitions.Count; ++index)
            {
                _Screen.ActiveTransitions.Remove(this.completedTransitions[index]);
            }
        }
    }
    
    protected override IEnumerator BindServices()
    {
        // The video options service must already be Ready once its binding completes; this is
        // asserted further down before subscribing to its resolution event.
        bool expectedReady = true;
        
        // dependency: ICameraService
        yield return base.StartCoroutine(base.BindService<ICameraService>(delegate(ICameraService service) {
            this.cameraService = service;
        }));
        
        // dependency: ISoundService
        yield return base.StartCoroutine(base.BindService<ISoundService>());

        // dependency: IVideoOptionsService
        yield return base.StartCoroutine(base.BindService<IVideoOptionsService>());
        
        // dependency: ILocalizationService
        yield return base.StartCoroutine(base.BindService<ILocalizationService>());
        
        // LoadGui runs to completion before registration, so the screens and modalPanels
        // dictionaries exist before other services can reach IGuiService.
        yield return base.StartCoroutine("LoadGui");
        
        _Services.AddService<IGuiService>(this);

        // Show loading screen and destroy bootstrapper.
        LoadingScreen loadingScreen;
        // The loading screen image depends on whether the expansion is active, and the
        // bootstrapper is destroyed only when a loading screen was actually found and shown.
        if(this.TryGetVallue<LoadingScreen>(LoadingScreen.Name, out loadingScreen))
        {
            if(DLC.ExpansionPack.Activated)
                loadingScreen.Show("GUI/DynamicBitmaps/Factions/xpackLoadingScreen");
            else
                loadingScreen.Show("GUI/DynamicBitmaps/Factions/vanillaLoadingScreen");
            
            Bootstrapper bootstrapper = FindObjectOfType(typeof(Bootstrapper)) as Bootstrapper;
            if(null != bootstrapper)
                DestroyImmediate(bootstrapper.gameObject);
        }

        IVideoOptionsService videoOptionsService = _Services.GetService<IVideoOptionsService>();
        Diagnostics.Assert(null != videoOptionsService);
        Diagnostics.Assert(expectedReady == videoOptionsService.Ready);
        
        // The handler forwards every resolution change to all screens; it relies on LoadGui having
        // filled screens already.
        videoOptionsService.ResolutionChanged += VideoOptionsService_ResolutionChanged;

        base.BindServices();
    }
    
    private void GameService_TurnBegun(IGameService gameService)
    {
        // A new turn hides the end-turn overlay and turns the tutorial panel back on, undoing
        // TurnFinishing.
        EndTurnOverlay.Instance.Hide();
        TutorialPanel.Instance.enabled = true;
    }
    
    private void GameService_TurnFinishing(IGameService gameService)
    {
        TutorialPanel.Instance.enabled = false;  //Disable tut panel
        EndTurnOverlay.Instance.Show();
    }
    
    #endregion -- PROTECTED --
    
    #region -- PRIVATE
    
    /// <summary>
    /// Loads the chosen GUI scene and configures it in a fixed order: proxies are installed before
    /// AGEmanager.Init, and screens and panels are loaded before the symbol table and the final
    /// init pass.
    /// </summary>
    private IEnumerator LoadGui()
    {
        GuiScene = GuiSceneVanilla;

        if (DLC.ExpansionPack.Activated)
        {
            GuiScene = GuiSceneXp1;
        }

        if (false == (string.IsNullOrEmpty(GuiScene))) {
            // AutoInit is turned off before the scene loads so the toolkit does not initialize
            // itself; Init is called explicitly below, after the localization and audio proxies
            // are in place.
            AGEmanager.AutoInit = false; // stops race condition. we'll handle init later
            AsyncOperation operation = UnityEngine.Application.LoadLevelAdditiveAsync(GuiScene);
            while(false == operation.isDone) {
                yield return null;
            }
            
            // The scene's root object can appear after the async operation reports done, so this
            // polls once per frame until it is found.
            GameObject gui = GameObject.Find(GuiScene);
            while(null == gui) {
                yield return null;
                gui = GameObject.Find(GuiScene);
            }
            // Renaming the root after it is found keeps later GameObject.Find calls with the scene
            // name from matching it.
            gui.name += " (scene: additive, async)";
            
            // configure gui environment
            gui.transform.parent = this.transform;
            gui.transform.localPosition = Vector3.zero;
            gui.transform.localRotation = Quaternion.identity;

            // - installs
            AGEcontrol.Localiser = new GuiManager.LocalizationProxy();
            AGEcontrol.AudioInterface = new GuiManager.SoundProxy();

            // grab the 'AGEmanager' instance
            this.AGEManager = gui.GetComponentInChildren<AGEmanager>();
            Diagnostics.Assert(null != this.AGEManager,
                               "Unable to locate the core gui manager.");
            Diagnostics.Assert(null != AGEManager.GuiRoot,
                               "Gui manager's root control/element is null.");
            AGEManager.Init();
            AGEManager.GuiRoot.Visible = true;
            
            // Resolve any custom textures if they are required.
            if(null != Modification.Current && null != Modification.Current.CustomTextures && 0 < Modification.Current.CustomTextures.Count)
            {
                // The texture hook is attached only when the current modification provides at
                // least one custom texture.
                AGEManager.OnLoadDynamicTexture += AgeManagerOnLoadDynamicTexture;
            }

            // The shared transition list is created once and kept if it already exists, so
            // transitions registered earlier survive.
            if(null == _Screen.ActiveTransitions) {
                _Screen.ActiveTransitions = new List<_Screen>();
            }
            
            // Grab all of the screen interfaces within the gui manager.
            this.screens = new Dictionary<string, _Screen>();
            foreach(_Screen screen in gui.GetComponentsInChildren<_Screen>())
            {
                // Dictionary.Add throws on two screens with the same GameObject name; each screen
                // is loaded and then hidden instantly, so none starts visible.
                this.screens.Add(screen.name, screen);
                screen.Load(); // cascade the loading process.
                screen.Hide(true);
            }

            // Grab modal panel interfaces.
            _ModalPanel.Init();
            this.modalPanels = new Dictionary<string, _ModalPanel>();
            _ModalPanel[] panelTable = gui.GetComponentsInChildren<_ModalPanel>();
            for(int index = 0; index < panelTable.Length; ++index) {
                this.modalPanels.Add(panelTable[index].name, panelTable[index]);
                panelTable[index].Load(); // cascade the loading process.
                panelTable[index].Hide(true);
            }

            // Build an alias table to convert character codes (loaded or custom) back into their escaped versions that the
            // remainder of AGE expects to encounter.
            IGuiInfoDatatable datatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
            _GuiDatatableElement[] elements = datatable.GetValues();
            for(int index = 0; index < elements.Length; ++index)
            {
                // Only entries with a positive CharCode register a symbol; for example, a CharCode
                // of 65 registers the entry's Name as "#FFFFFF#A#REVERT#", the character wrapped
                // in the color and revert markers.
                if(0 < elements[index].CharCode) {
                    AGEManager.RegisterSymbol((string)elements[index].Name, "#FFFFFF#" + ((char)elements[index].CharCode).ToString() + "#REVERT#");
                }
            }
            
            // Finish configuring the string table with custom immutables.
            AGEManager.FinalPassInit();

            // Iterate and over-ride the camera's clear-mode.
            Camera[] cameras = AGEManager.GetComponentsInChildren<Camera>();
            for(int cameraIndex = 0; cameraIndex < cameras.Length; ++cameraIndex) {
                // Depth-only clearing lets the GUI cameras draw over what earlier cameras rendered
                // instead of wiping it.
                cameras[cameraIndex].clearFlags = CameraClearFlags.Depth;
            }
        }
    }

    /// <summary>
    /// Returns false with a null texture when the path is not remapped. The WWW is read only after
    /// it has finished.
    /// </summary>
    private bool AgeManagerOnLoadDynamicTexture(string path, out Texture2D texture)
    {
        texture = null;
        string cachedPath;
        
        // Paths without an entry in the modification's table leave texture null, so the method
        // returns false and the toolkit handles the path itself.
        if(Modification.Current.CustomTextures.TryGetValue(path, out cachedPath))
        {
            WWW www = new WWW(cachedPath);
            // The loop does not yield, so the call blocks the calling thread until the request
            // finishes and the texture can be read.
            while(false == www.isDone) {
            }
            texture = www.texture;
            Diagnostics.Assert(null != www.texture);
        }
        
        return null != texture;
    }

    private void VideoOptionsService_ResolutionChanged(IVideoOptionsService videoOptionsService, Resolution resolution)
    {
        // Only screens are told about resolution changes; modal panels are not.
        foreach(_Screen screen in this.screens.Values) {
            screen.OnResolutionChanged(resolution);
        }
    }

    #endregion -- PRIVATE --    

    #region -- IService --
    
    bool IService.Ready {
        get {
            // Forwards to the manager base's readiness, which the rest of the services system
            // reads through IService.
            return (base.Ready);
        }
    }
    
    #endregion -- IService --
}
