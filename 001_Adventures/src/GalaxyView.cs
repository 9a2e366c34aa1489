using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;
using System.ComponentModel;

#region GalaxyView Class

/// <summary>
/// _View for galaxy, game with interstellar layer.
/// </summary>
[RequireComponent(typeof(GalaxyViewController))]
public class GalaxyView : _View
{
    public static GalaxyView Instance;

    public List<LayerInfo> LayerInfos;
    public UnityEngine.Object DefaultStarPrefab;
    public AnimationCurve GeneralOpacityCurve;
    public static StarSystem SelectedStarSystem = null;
    #region Public Properties

    /// <summary>
    /// Gets the star system game objects.
    /// </summary>
    /// <value>The star system game objects.</value>
    public GameObject[] StarSystemGameObjects { get; private set; }

    /// <summary>
    /// Gets the galaxy view controller.
    /// </summary>
    /// <value>The galaxy view controller.</value>
    public GalaxyViewController GalaxyViewController { get { return this.galaxyViewController; } }

    /// <summary>
    /// Gets the galaxy view cursor.
    /// </summary>
    /// <value>The galaxy view cursor.</value>
    public GalaxyViewCursor Cursor { get; private set; }

    /// <summary>
    /// Gets the culling mask.
    /// </summary>
    /// <value>The culling mask.</value>
    public override int CullingMask
    {
        // NameToLayer returns a layer index, not a bit mask.
        get { return LayerMask.NameToLayer((string)this.LayerMaskName); }
    }

    /// <summary>
    /// Gets the layer mask name.
    /// </summary>
    /// <value>The layer mask name.</value>
    public override StaticString LayerMaskName
    {
        get { return this.layerMaskName; }
    }

    /// <summary>
    /// Gets the camera controller.
    /// </summary>
    /// <value>The camera controller.</value>
    public override ICameraController CameraController
    {
        get { return this.galaxyViewController; }
    }

    /// <summary>
    /// Gets the galaxy.
    /// </summary>
    /// <value>The galaxy.</value>
    public Galaxy Galaxy { get; private set; }

    /// <summary>
    /// Gets the galaxy fleet manager.
    /// </summary>
    /// <value>The galaxy fleet manager.</value>
    public GalaxyFleetManager GalaxyFleetManager { get; private set; }

    /// <summary>
    /// Gets galaxy view layout.
    /// </summary>
    /// <value>The galaxy view layout.</value>
    public GameObject GalaxyViewLayout { get; private set; }

    /// <summary>
    /// Gets the description of the _View for logging purposes.
    /// </summary>
    public override StaticString Name
    {
        get { return this.name; }
    }

    /// <summary>
    /// Gets the star system cursor targets array.
    /// </summary>
    /// <value>The star system cursor targets array.</value>
    public StarSystemCursorTarget[] StarSystemCursorTargets
    {
        get { return this.starSystemCursorTargets; }
    }

    #endregion
    #region Public Methods

    /// <summary>
    /// Activates or deactivates the <see cref="_View"/>
    /// </summary>
    /// <param name="active"><c>True</c> to be activated, <c>false</c> to be inactive.</param>
    /// <param name="parameters">Optional parameters.</param>
    public override void Activate(bool active, params object[] parameters)
    {
        base.Activate(active, parameters);

        if (active)
        {
            IViewService viewService = _Services.GetService<IViewService>();
            viewService.Flush();

            // Star visibility is refreshed on every activation, since exploration can change while
            // the view is inactive. SystemExplored returns early if no game is loaded.
            this.SystemExplored(this, null);

            // Refresh galaxy fleets when activated
            if (this.IsGameLoaded && null != this.GalaxyFleetManager)
            {
                this.GalaxyFleetManager.Refresh();
            }

            // Get the environment manager and change the skybox(es) both for the world and the GUI
            EnvironmentManager environmentManager = _Services.GetService<IEnvironmentService>() as EnvironmentManager;
            Diagnostics.Assert(null != environmentManager);

            // The skybox camera has to clear to the skybox, or the material swap below would not
            // show.
            environmentManager.SkyboxCamera.clearFlags = CameraClearFlags.Skybox; // So the main and the gui skybox can change
            if (this.galaxySkyboxMaterial != null)
            {
                environmentManager.SkyboxCameraMaterial = this.galaxySkyboxMaterial;
            }
        }
        else
        {
            // Unselect any fleet selected.
            Fleet.UnselectAll();

            // Reset the skybox on exit
            if(this.skyboxSettingsInstance != null)
            {
                this.skyboxSettingsInstance.Reset(SkyboxSettings.SkyboxType.Gui);
            }

            // Deactivate stackingController
            if (this.GalaxyFleetManager != null && 
                this.GalaxyFleetManager.StackingController != null)
                this.GalaxyFleetManager.StackingController.Activate(active);
        }
    }

    /// <summary>
    /// Focus or unfocus the _View for a game.
    /// </summary>
    /// <param name="focused">If set to <c>true</c> focused.</param>
    public override void Focus(bool focused)
    {
        base.Focus(focused);

        IGuiService guiService = _Services.GetService<IGuiService>();

        if(null != guiService)
        {
            if(focused)
            {
                guiService.Show("11_GalaxyScreen");

                // A Refresh selection change is raised so that the fleet or orbit panel matches
                // the current selection once the screen is shown again.
                this.Cursor_SelectionChanged(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, null));

                // This runs on every focus, but the intro plays only on turn 0 in single player,
                // and only once per empire, because it records the FactionMovieIntroduction
                // achievement first.
                this.LoadFactionIntro();
            }
            else
            {
                guiService.Hide(false);
            }

            this.Cursor.enabled = focused;
        }
    } // Focus

    /// <summary>
    /// Loads the game.
    /// </summary>
    public override void LoadGame()
    {
        // Load runs as a coroutine and can still be waiting for the GUI service. Until it sets
        // loaded, the game load is only recorded, and Load performs it at its end; otherwise it
        // runs right away.
        if (!this.loaded)
        {
            this.lateLoadGame = true;
        }
        else
        {
            this.LateLoadGame();
        }

        base.LoadGame();
    }

    /// <summary>
    /// Unloads the game.
    /// </summary>
    public override void UnloadGame()
    {
        base.UnloadGame();

        // A game that the view was never shown with was never loaded into it.
        if (this.lateLoadGame)
        {
            this.lateLoadGame = false;
            return;
        }

        _GameObject.Destroy(this.starSystemsLayerGameObject);
        this.starSystemsLayerGameObject = null;

        this.StarSystemGameObjects = null;

        this.GalaxyFleetManager.UnloadGame();

        _GameObject.Destroy(this.GalaxyViewLayout);
        this.GalaxyViewLayout = null;

        for (int i = 0; i < this.layers.Count; i++)
            this.layers[i].UnloadGame();

        // Unsubscribing has to happen before Galaxy is set to null further down.
        foreach (var empire in this.Galaxy.Empires)
        {
            Diagnostics.Assert(empire != null);
            Diagnostics.Assert(empire.DepartmentOfTheInterior != null);
            empire.DepartmentOfTheInterior.SystemExplored -= new DepartmentOfTheInterior.SystemExplorationEventHandler(this.SystemExplored);
        }
        this.Galaxy.DiplomaticStatusChanged -= new Galaxy.DiplomaticStatusChangeEventHandler(Galaxy_DiplomaticStatusChanged);

        if (this.pointLights != null)
        {
            this.pointLights.Clear();
        }

        this.galaxyViewController.UnloadGame();

        // Clean up any created resources...
        foreach (var starSystemCursorTarget in this.starSystemCursorTargets)
        {
            starSystemCursorTarget.UnloadGame();
            UnityEngine.Object.Destroy(starSystemCursorTarget.gameObject);
        }

        // An empty array is kept rather than null, so FocusOnFleet's length check still works
        // after unload.
        this.starSystemCursorTargets = new StarSystemCursorTarget[0];
        this.Galaxy = null;

        this.Cursor.ClearSelection();

        this.galaxySkyboxMaterial = null;
        this.skyboxSettingsInstance = null;

        if (Instance != null)
        {
            Instance = null;
        }
        SelectedStarSystem = null;
    }

    public void FocusOnFleet(Fleet fleet, bool selectTarget = true)
    {
        // This leaves early when no fleet manager exists, for example before the game has loaded.
        if (GalaxyFleetManager.Instance == null)
        {
            return;
        }

        // A fleet in orbit is focused through the empire slot on its star's cursor target, and an
        // out-of-range orbit index does nothing. A fleet in transit is focused through its
        // GalaxyFleet entry, if there is one.
        if (fleet.Orbit != null)
        {
            int nbOfStar = GalaxyView.Instance.StarSystemCursorTargets.Length;
            if (fleet.Orbit.Index >= 0 && fleet.Orbit.Index < nbOfStar)
            {
                StarSystemCursorTarget starSystemCursorTarget = GalaxyView.Instance.StarSystemCursorTargets[fleet.Orbit.Index];
                OrbitCursorTarget empireSlot = starSystemCursorTarget.GetEmpireSlot(fleet.Empire);

                if (empireSlot != null)
                {
                    GalaxyView.Instance.FocusOnTarget(empireSlot, selectTarget);
                }
            }
        }
        else if (GalaxyFleetManager.Instance.GalaxyFleets.ContainsKey(fleet.Empire) &&
            GalaxyFleetManager.Instance.GalaxyFleets[fleet.Empire].ContainsKey(fleet))
        {
            GalaxyView.Instance.FocusOnTarget(GalaxyFleetManager.Instance.GalaxyFleets[fleet.Empire][fleet].CursorTarget, selectTarget);
        }
    }

    #endregion
    #region Private Methods

    /// <summary>
    /// Awake this instance.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        this.galaxyViewController = this.GetComponent<GalaxyViewController>();
        Diagnostics.Assert(null != this.galaxyViewController,"The 'GalaxyView' must have a 'GalaxyViewController' behaviour as sibling component.");

        this.Cursor = this.GetComponent<GalaxyViewCursor>();
        if (null == this.Cursor)
        {
            this.Cursor = this.gameObject.AddComponent<GalaxyViewCursor>();
        }
        this.Cursor.enabled = false;
        this.Cursor.SelectionChanged += new CollectionChangeEventHandler(Cursor_SelectionChanged);
    }

    /// <summary>
    /// Load this instance.
    /// </summary>
    protected override IEnumerator Load()
    {
        this.guiService = _Services.GetService<IGuiService>();
        // This waits frame by frame until the GUI service is registered. base.Load and everything
        // after it run only once that service exists.
        while (null == this.guiService)
        {
            yield return null;
            this.guiService = _Services.GetService<IGuiService>();
        }

        base.Load();

        this.GalaxyFleetManager = GetComponentInChildren<GalaxyFleetManager>();
        if (null == this.GalaxyFleetManager)
        {
            GameObject galaxyFleetManagerGameObject = new GameObject("GalaxyFleetManager");
            galaxyFleetManagerGameObject.transform.parent = base.transform;
            galaxyFleetManagerGameObject.transform.localPosition = Vector3.zero;
            galaxyFleetManagerGameObject.transform.localRotation = Quaternion.identity;

            this.GalaxyFleetManager = galaxyFleetManagerGameObject.AddComponent<GalaxyFleetManager>();
            this.GalaxyFleetManager.GalaxyView = this;
        }

        this.Cursor.GalaxyView = this;

        // ** Layers **
        this.layersGameObject = new GameObject("**Layers**");
        this.layersGameObject.transform.parent = base.transform;
        this.layersGameObject.transform.localPosition = Vector3.zero;
        this.layersGameObject.transform.localRotation = Quaternion.identity;
        this.layers = new List<Layer>();
        for (int i = 0; i < this.LayerInfos.Count; i++)
        {
            // Layer entries with no prefab, or with an empty zoom list, are skipped and never
            // reach the layers list.
            if (null != this.LayerInfos[i].Prefab && !string.IsNullOrEmpty(this.LayerInfos[i].VisibilityZooms))
            {
                // Instantiate game object.
                GameObject layerGameObject = _GameObject.Instantiate(this.LayerInfos[i].Prefab, _GameObject.InstantiateOption.CloneOnly) as GameObject;
                if (null == layerGameObject)
                {
                    continue;
                }

                // Retrieve the layer script and update visibility zooms.
                Layer layer = layerGameObject.GetComponent<Layer>();
                if (null == layer)
                {
                    // A prefab without a Layer component is destroyed at once and logged, so it
                    // never ends up under **Layers**.
                    GameObject.DestroyImmediate(layerGameObject);
                    Diagnostics.LogError("[GalaxyView] Load: cannot retrieve the layer component within the new instance of prefab '"
                                         + this.LayerInfos[i].Prefab.name + "'.");
                }
                else
                {
                    string[] tokens = this.LayerInfos[i].VisibilityZooms.Split(';');
                    // The field is cleared first, so that only the zooms listed in VisibilityZooms
                    // remain set after a prefab is instantiated.
                    layer.VisibilityBits.ClearField();
                    for (int j = 0; j < tokens.Length; ++j)
                    {
                        int stringToInt = 0;
                        if (int.TryParse(tokens[j], out stringToInt))
                        {
                            // Each token is a zoom key number that becomes the bit 1 << key. For
                            // example, "0;2" sets bits 1 and 4. Keys of 32 or more wrap around in
                            // the shift, and tokens that do not parse are logged and skipped.
                            layer.VisibilityBits.SetOn((BitField.Flag)(1 << stringToInt));
                        }
                        else
                        {
                            Diagnostics.LogError("[GalaxyView] Load: parsing error, cannot decode bit number out of string '" + tokens[j] + "'");
                        }
                    }

                    // Add it to the list.
                    layerGameObject.transform.parent = this.layersGameObject.transform;
                    layerGameObject.name = layer.GetType().Name;
                    this.layers.Add(layer);

                    layer.Load(this);
                }
            }
        }

        this.loaded = true;

        // This finishes a LoadGame call that arrived before the view had finished loading.
        if (this.lateLoadGame)
        {
            this.lateLoadGame = false;
            this.LateLoadGame();
        }
    }

    /// <summary>
    /// Update this instance and its components.
    /// </summary>
    protected virtual void Update()
    {
        if (!this.IsGameLoaded)
        {
            return;
        }

        this.ChangeZoom();

        if (null != this.GeneralOpacityCurve)
        {
            // The general opacity follows the curve over the time since startup, and is set as a
            // global shader value.
            Shader.SetGlobalFloat("OpacityGeneral", this.GeneralOpacityCurve.Evaluate(Time.time));
        }

        GalaxyScreen.Instance.UpdateZoom(this.galaxyViewController.Depth);

        this.UpdateStarSystemSelection();

        // Check backRequest
        if (this.BackRequest() && null != _ModalPanel.CurrentModalPanel)
        {
            _ModalPanel.CurrentModalPanel.Hide(false);
        }
    }

    /// <summary>
    /// Lates the update.
    /// </summary>
    protected virtual void LateUpdate()
    {
        if (this.pointLights != null)
        {
            for (int i = 0; i < this.pointLights.Count; i++)
            {
                // Lights with an Animation component are kept in pointLights instead of being
                // scaled once at load. Their range is multiplied by the galaxy width on every
                // LateUpdate, on the assumption that the animation rewrites the range each frame
                // before this runs.
                this.pointLights[i].range *= this.Galaxy.Size.x;
            }
        }
    }

    /// <summary>
    /// Focus the camera on the specified target and optionally select it.
    /// </summary>
    /// <param name="target">Target object to be focused on.</param>
    private void FocusOnTarget(GalaxyViewCursorTarget target, bool selectTarget = true)
    {
        Diagnostics.Assert(this.GalaxyViewController != null, "[GalaxyView] FocusOnTarget: Try to focus the camera on a target without view controller");
        this.GalaxyViewController.FocusOnPosition(target.transform.position);

        if (selectTarget)
        {
            Diagnostics.Assert(this.Cursor != null, "[GalaxyView] FocusOnTarget: Try to select a cursor target without valid cursor");
            this.Cursor.SelectTarget(target, true);
        }
    }

    /// <summary>
    /// Load Movie and Subtitles for the current playing Faction
    /// </summary>
    private void LoadFactionIntro()
    {
        #region Play Intro movie for Faction on 1st Turn
        bool debug__playAlways = true;
        IGameService gameService = _Services.GetService<IGameService>();
        ISessionService sessionService = _Services.GetService<ISessionService>();
        ISessionManagementService sessionManagementService = _Services.GetService<ISessionManagementService>();
        Diagnostics.Assert(null != sessionManagementService);
        Diagnostics.Assert(debug__playAlways == sessionManagementService.Ready);
        Empire localPlayerEmpire = sessionService.LocalPlayer.Empire;

        // If 1st Turn
        if (gameService.GameInfo.Turn == 0 && (sessionManagementService.Session.SessionMode == SessionMode.SinglePlayer) && (null != AchievementManager.Instance))
        {
            // Check if intro movie already played for faction
            if (!AchievementManager.Instance.OldAchievements.ContainsKey(localPlayerEmpire) || !AchievementManager.Instance.OldAchievements[localPlayerEmpire].Contains(AchievementDatatableElement_Tutorial.FactionMovieIntroduction))
            {
                // Then add it to not play it on next session.
                if (!AchievementManager.Instance.OldAchievements.ContainsKey(localPlayerEmpire))
                {
                    AchievementManager.Instance.OldAchievements.Add(localPlayerEmpire, new List<StaticString>());
                }

                // The achievement is recorded before the -novideo and editable-faction checks, so
                // the intro counts as played even when it is skipped.
                AchievementManager.Instance.OldAchievements[localPlayerEmpire].Add(AchievementDatatableElement_Tutorial.FactionMovieIntroduction);

                // check command line params to see if we need to skip the video
                bool hack = false;
                
                // check for command line override for video skip
                string[] cmdLineArgs = System.Environment.GetCommandLineArgs();
                foreach (string arg in cmdLineArgs)
                {
                    // The match is exact and case-sensitive against each command line argument.
                    hack |= arg.Equals("-novideo");
                }

                // if the command line options says skip the video, skip it!
                if (hack)
                {
                    Diagnostics.Log("[GalaxyView] LoadFactionIntro: the '-novideo' command line argument was found, skipping introduction video...");
                    return;
                }
                
                if (localPlayerEmpire.Player.Faction.Editable)
                {
                    return;
                }

                // Get current faction affinity short name to find asset (_Intro_ASSET_NAME)
                string affinityName = localPlayerEmpire.SimulationObject.GetDescriptorShortNameFromType("Affinity");
                // The short name of the Affinity descriptor, with "Affinity" removed, names the
                // movie, the subtitle folder and the audio asset.
                affinityName = affinityName.Replace("Affinity", string.Empty);

                // Get current player language to play corresponding subtitle
                Steamworks.SteamApps steamApps = Steamworks.SteamAPI.SteamApps;
                
                // Ensure the SteamApps object is not null before using it
                string language = string.Empty;
                // Without Steam the language stays empty, which gives a subtitle file name ending
                // in "_Subtitles_.xml".
                if (null != steamApps)
                {
                    language = steamApps.GetCurrentGameLanguage();
                }

                // Set movie name eg: "Halcyon_Intro"
                string movieName = string.Format("{0}_Intro", affinityName);

                // Set subtiles file path
                string subtitlesPath = UnityEngine.Application.dataPath + string.Format("/StreamingAssets/Movies/{0}/{1}_Subtitles_{2}.xml", affinityName, affinityName, language);
                Diagnostics.Log("Subtitle Path = " + subtitlesPath);

                // Set audio file path
                string audioPath = "INTRO/" + string.Format("english/{0}_Intro_english", affinityName);

                // Show Cutscene panel and send movie/subtitles/audio paths
                CutscenePanel.Instance.Show(movieName, subtitlesPath, audioPath);
            }
        }

        #endregion
    }

    /// <summary>
    /// Late load game. We have to create the galaxy AFTER the player in deterministic session.
    /// </summary>
    private void LateLoadGame()
    {
        // The static Instance is set only if it is empty. UnloadGame clears it, so the next load
        // takes it over.
        if (Instance == null)
        {
            Instance = this;
        }

        if (null != this.GalaxyFleetManager)
        {
            this.GalaxyFleetManager.LoadGame();
            this.GalaxyFleetManager.Refresh();
        }

        // Load galaxy layout.
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        Diagnostics.Assert(null != gameService.Game);

        // The chosen layout is cached on the galaxy, so later loads of the same game reuse it
        // without drawing again.
        if (null == gameService.Game.Galaxy.Layout)
        {
            // Fetch the datatable.
            IDatatable<GalaxyShape> datatable = _Datatables.GetDatatable<IDatatable<GalaxyShape>>();
            if (datatable != null)
            {
                // Find the galaxy shape.
                string galaxyShape = gameService.GameInfo.GalaxyConfiguration.GetValue<string>("GalaxyShape", "GalaxySpiral");

                // Expand the shape into concrete layout.
                GalaxyShape shape;
                if (datatable.TryGetValue(galaxyShape, out shape) 
                    && shape.GalaxyViewLayouts != null && shape.GalaxyViewLayouts.Length > 0)
                {
                    // Find the total sum of weights.
                    int weightSum = 0;
                    for (int i = 0; i < shape.GalaxyViewLayouts.Length; i++)
                    {
                        weightSum += shape.GalaxyViewLayouts[i].Weight;
                    }

                    // Chose a random layout.
                    uint randomIndex = gameService.Game.Galaxy.Seed % (uint)weightSum;
                    // The loop keeps running after a match and keeps subtracting, so randomIndex
                    // wraps around as an unsigned value and no later entry can match again; the
                    // first matching entry is the one loaded.
                    for (int i = 0; i < shape.GalaxyViewLayouts.Length; i++)
                    {
                        if (randomIndex < shape.GalaxyViewLayouts[i].Weight)
                        {
                            string path = shape.GalaxyViewLayouts[i].Path;
                            gameService.Game.Galaxy.Layout = Resources.Load(path) as GameObject;
                        }
                        // This subtraction also runs after a match; the unsigned wrap it causes is
                        // what keeps later entries from matching too.
                        randomIndex -= (uint)(shape.GalaxyViewLayouts[i].Weight);
                    }
                }
            }
        }

        // If no layout was found, the view goes on without a layout, skybox or lights.
        GameObject galaxyViewLayoutPrefab = gameService.Game.Galaxy.Layout;
        if (null != galaxyViewLayoutPrefab)
        {
            GameObject galaxyViewlayout = Instantiate(galaxyViewLayoutPrefab) as GameObject;
            if (null != galaxyViewlayout)
            {
                galaxyViewlayout.name = "GalaxyViewLayout, " + galaxyViewlayout.name;

                // This replaces the layout from an earlier load if it was not destroyed.
                if (null != this.GalaxyViewLayout)
                {
                    GameObject.DestroyImmediate(this.GalaxyViewLayout);
                    this.GalaxyViewLayout = null;
                }

                this.GalaxyViewLayout = galaxyViewlayout;
                this.GalaxyViewLayout.transform.parent = base.transform;
                this.GalaxyViewLayout.transform.localPosition = Vector3.zero;
                this.GalaxyViewLayout.transform.localRotation = Quaternion.identity;
                // The layout is scaled uniformly by the galaxy width (Size.x) on all three axes,
                // so Size.y plays no part in it.
                this.GalaxyViewLayout.transform.localScale = new Vector3(gameService.Game.Galaxy.Size.x, gameService.Game.Galaxy.Size.x, gameService.Game.Galaxy.Size.x);

                // All particle systems under the view are scaled by the galaxy width, not only
                // those in the layout.
                _GameObject.ScaleAllParticleComponents(base.gameObject, gameService.Game.Galaxy.Size.x);

                this.skyboxSettingsInstance = galaxyViewlayout.GetComponentInChildren<SkyboxSettings>();
                if (null != this.skyboxSettingsInstance)
                {
                    this.skyboxSettingsInstance.Reset(SkyboxSettings.SkyboxType.Normal);
                    this.galaxySkyboxMaterial = this.skyboxSettingsInstance.SkyboxMaterial;
                }

                Light[] lightArray = galaxyViewlayout.GetComponentsInChildren<Light>();
                if (null != lightArray)
                {
                    for (int i = 0; i < lightArray.Length; i++)
                    {
                        if (lightArray[i].type == LightType.Point)
                        {
                            if (lightArray[i].GetComponent<Animation>() != null)
                            {
                                // Animated point lights are deferred to LateUpdate, because a
                                // one-time scale here would be overwritten by the animation.
                                this.pointLights.Add(lightArray[i]);
                            }
                            else
                            {
                                // Static point lights are scaled once here, to match the layout's
                                // uniform scale by the galaxy width.
                                lightArray[i].range *= gameService.Game.Galaxy.Size.x;
                            }
                        }
                    }
                }
            }
        }

        // Retrieve the local player.
        ISessionService sessionService = _Services.GetService<ISessionService>();
        Diagnostics.Assert(null != sessionService);
        Player player = sessionService.LocalPlayer;
        Diagnostics.Assert(null != player);

        Diagnostics.Assert(null != gameService.Game.Galaxy);
        this.Galaxy = gameService.Game.Galaxy;

        IViewMappingService viewMappingService = _Services.GetService<IViewMappingService>();

        Diagnostics.Assert(null != viewMappingService, "[GalaxyView] Load : unable to retrieve the view mapping service.");

        this.galaxyViewController.GalaxyWidthParsec = this.Galaxy.Size.x;

        // Get the galaxy and generate its rendering.
        this.starSystemsLayerGameObject = new GameObject("**StarSystems**");
        this.starSystemsLayerGameObject.transform.parent = base.transform;
        this.starSystemsLayerGameObject.transform.localPosition = Vector3.zero;
        this.starSystemsLayerGameObject.transform.localRotation = Quaternion.identity;

        // First create star systems.
        StarSystem[] starSystems = this.Galaxy.StarSystems;
        this.StarSystemGameObjects = new GameObject[starSystems.Length];
        this.starSystemCursorTargets = new StarSystemCursorTarget[starSystems.Length];
        for (int i = 0; i < starSystems.Length; i++)
        {
            StarSystem starSystem = starSystems[i];

            // Instantiate the corresponding SimulationObject.
            Vector3 position = starSystem.Position;

            // Try to get the star simulation object constraint.
            GameObject gameObject = viewMappingService.Instantiate(starSystem.SimulationObject, "Star");

            // If failed, load default.
            if (null == gameObject && null != DefaultStarPrefab)
            {
                gameObject = _GameObject.Instantiate(this.DefaultStarPrefab) as GameObject;
                if (null != gameObject)
                {
                    gameObject.name = "_missing (using default) Star:" + starSystem.SimulationObject.GetDescriptorShortNameFromType("StarType") + " (A)";
                }
            }
            if (null != gameObject)
            {
                gameObject.transform.position = position;

                // Set the sorting order.
                ParticleRenderer[] particleRenderers = gameObject.GetComponentsInChildren<ParticleRenderer>();
                foreach (ParticleRenderer particleRenderer in particleRenderers)
                {
                    // The stars' render queue is set to SortIndexStars (default 3040), so other
                    // layers can sort above or below the stars.
                    particleRenderer.material.renderQueue = this.SortIndexStars;
                }

                ParticleSystemRenderer[] legacyParticleSystems = gameObject.GetComponentsInChildren<ParticleSystemRenderer>();
                foreach (ParticleSystemRenderer legacyParticleSystem in legacyParticleSystems)
                {
                    legacyParticleSystem.material.renderQueue = this.SortIndexStars;
                }

                ParticleSystem[] starParticleSystem = gameObject.GetComponentsInChildren<ParticleSystem>();
                foreach (ParticleSystem particleSystem in starParticleSystem)
                {
                    // Star particle sizes and the collider radius are scaled by StarSystemScale.
                    // With the default 0.5, a radius of 2 becomes 1.
                    particleSystem.startSize *= this.StarSystemScale;
                }

                // Scale the star
                SphereCollider collider = gameObject.GetComponent<SphereCollider>();
                if (null != collider)
                {
                    collider.radius = collider.radius * this.StarSystemScale;
                }

                // Attach a cursor target
                this.starSystemCursorTargets[starSystem.Index] = gameObject.AddComponent<StarSystemCursorTarget>();
                Diagnostics.Assert(null != this.starSystemCursorTargets[starSystem.Index]);
                this.starSystemCursorTargets[starSystem.Index].StarSystem = starSystem;
                this.starSystemCursorTargets[starSystem.Index].GalaxyView = this;

                // Array.Initialize does nothing for an array of references, so the targets
                // assigned above stay in place.
                this.starSystemCursorTargets.Initialize();
                this.starSystemCursorTargets[starSystem.Index].LoadGame();

                // Attach the game object to the proper parent.
                gameObject.transform.parent = this.starSystemsLayerGameObject.transform;

                // [Hack] Deactivate the star system if not supposed to be visible (galaxy is not explored).
                if (!starSystem.VisibilityBits.AnyOn((BitField.Flag)player.Empire.AllianceBits.Bits))
                {
                    gameObject.SetActive(false);
                }
            }

            // Save the link to the game object.
            this.StarSystemGameObjects[i] = gameObject;
        }

        foreach (var empire in this.Galaxy.Empires)
        {
            Diagnostics.Assert(empire != null);
            Diagnostics.Assert(empire.DepartmentOfTheInterior != null);
            // Every empire's exploration event is subscribed here, and UnloadGame removes them
            // with the same handler. The two lists have to stay in step, or the unloaded view
            // stays subscribed.
            empire.DepartmentOfTheInterior.SystemExplored += new DepartmentOfTheInterior.SystemExplorationEventHandler(this.SystemExplored);
        }
        this.Galaxy.DiplomaticStatusChanged += new Galaxy.DiplomaticStatusChangeEventHandler(Galaxy_DiplomaticStatusChanged);



        // The controller is loaded before the zoom infos are set on it, and the layers are loaded
        // last, once the stars exist.
        this.galaxyViewController.LoadGame();
        this.galaxyViewController.SetZoomInfos(this.ZoomsInfos);

        // load game of all layers.
        for (int i = 0; i < this.layers.Count; i++)
            this.layers[i].LoadGame();
    }

    /// <summary>
    /// Update the index of the highlighted star system, if any.
    /// </summary>
    private void UpdateStarSystemSelection()
    {
        StarSystem previousStarSystem = SelectedStarSystem;
  
        // Check if mouse is not over gui button, we have to ignore all interaction.
        if (AGEmanager.Instance.IsMouseCovered())
        {
            SelectedStarSystem = null;
        }
        else
        {
            Vector3 mouse = this.galaxyViewController.MousePlanePosition;
            float selectionSqrRange = this.SelectionRange * this.SelectionRange;
            float deselectionSqrRange = this.DeselectionRange * this.DeselectionRange;

            // The loop scans every star, so when several stars are in range, a later index can
            // take over the highlight within the same frame.
            for (int i = 0; i < this.Galaxy.StarSystems.Length; i++)
            {
                StarSystem starSystem = this.Galaxy.StarSystems[i];

                float sqrDist = (starSystem.Position - mouse).sqrMagnitude;
                // Two radii give hysteresis. A star becomes the highlighted one inside
                // SelectionRange, but it is released only beyond the larger DeselectionRange, so
                // the highlight does not flicker at the edge. Squared distances are compared so
                // that no square root is needed.
                if (starSystem != SelectedStarSystem && sqrDist < selectionSqrRange)
                {
                    SelectedStarSystem = starSystem;
                }
                else if (starSystem == SelectedStarSystem && sqrDist > deselectionSqrRange)
                {
                    SelectedStarSystem = null;
                }
            }
        }

        // Exit and enter are sent only when the highlighted star changes, so each star gets
        // exactly one CursorExit for each CursorEnter.
        if (SelectedStarSystem != previousStarSystem)
        {
            if (previousStarSystem != null)
            {
                // This indexes cursor targets by StarSystem.Index. The target is null if that
                // star's game object could not be created.
                this.starSystemCursorTargets[previousStarSystem.Index].CursorExit();
            }

            if (SelectedStarSystem != null)
            {
                this.starSystemCursorTargets[SelectedStarSystem.Index].CursorEnter();
            }
        }
    }

    private void ChangeZoom()
    {
        for (int i = 0; i < this.layers.Count; i++)
        {
            // The current zoom key maps to the same bit layout as VisibilityZooms, so a layer
            // fades in only at the zoom keys listed for it.
            BitField.Flag zoom = (BitField.Flag)(1 << this.galaxyViewController.CurrentZoomKey);
            if (this.layers[i].VisibilityBits.AnyOn(zoom))
            {
                this.layers[i].FadeIn();
            }
            else
            {
                this.layers[i].FadeOut();
            }
        }
    }

    private void Cursor_SelectionChanged(object sender, CollectionChangeEventArgs args)
    {
        GalaxyScreen galaxyScreen = this.guiService.Screen as GalaxyScreen;
        if (null != galaxyScreen)
        {
            if (Cursor.Selection.Count == 1)
            {
                // Panels are shown only for a single selection. Zero or several selections hide
                // the fleet display.
                if (Cursor.Selection[0] is GalaxyFleetCursorTarget)
                {
                    GalaxyFleet galaxyFleet = (Cursor.Selection[0] as GalaxyFleetCursorTarget).GetComponent<GalaxyFleet>();
                    Diagnostics.Assert(null != galaxyFleet, "[GalaxyView] Cursor_SelectionChanged : Invalid null galaxy fleet.");

                    galaxyScreen.DisplayFleets(galaxyFleet.Fleet);
                }
                else if (Cursor.Selection[0] is OrbitCursorTarget)
                {
                    OrbitCursorTarget orbitCursorTarget = Cursor.Selection[0] as OrbitCursorTarget;
                    galaxyScreen.DisplayOrbit(orbitCursorTarget.Owner, orbitCursorTarget.StarSystem);
                }
            }
            else
            {
                galaxyScreen.HideFleets();
            }
        }
    }

    private void Galaxy_DiplomaticStatusChanged(object sender, Empire empire, Empire otherEmpire, global::DiplomaticStatusDatatableElement oldStatus, global::DiplomaticStatusDatatableElement newStatus)
    {
        if (newStatus.Name == global::DiplomaticStatusDatatableElement.Alliance)
        {
            ISessionService sessionService = _Services.GetService<ISessionService>();

            Empire alliedEmpire = null;
            if (sessionService.LocalPlayer.Empire == empire)
            {
                alliedEmpire = empire;
            }
            else if (sessionService.LocalPlayer.Empire == otherEmpire)
            {
                alliedEmpire = otherEmpire;
            }

            if (alliedEmpire == null)
            {
                return;
            }

            // A full visibility refresh runs only when the local player's empire is one of the two
            // empires in the new alliance.
            this.SystemExplored(this, null);
        }
    }

    private void SystemExplored(object sender, DepartmentOfTheInterior.SystemExploredEventArgs e)
    {
        // [Hack] Deactivate the star system if not supposed to be visible (galaxy is not explored).
        ISessionService sessionService = _Services.GetService<ISessionService>();
        Player player = sessionService.LocalPlayer;

        // Events can arrive after UnloadGame has cleared Galaxy; those events are ignored.
        if (this.Galaxy == null)
        {
            return;
        }

        for (int i = 0; i < this.Galaxy.StarSystems.Length; i++)
        {
            StarSystem starSystem = this.Galaxy.StarSystems[i];
            // This re-applies the visibility rule used at load to every star. It runs on any
            // empire's exploration event, not just the local player's, and it indexes the game
            // objects by StarSystem.Index.
            this.StarSystemGameObjects[starSystem.Index].SetActive(starSystem.VisibilityBits.AnyOn((BitField.Flag)player.Empire.AllianceBits.Bits));
        }
    }

    #endregion
    #region Fields

    public float SelectionRange = 1.0f;

    public float DeselectionRange = 1.5f;

    /// <summary>
    /// This member holds the scale to apply to star system prefab to be rendered.
    /// </summary>
    public float StarSystemScale = 0.5f;

    /// <summary>
    /// Different zoom values that can be pre-defined to balance the gameplay.
    /// </summary>
    public List<ZoomInfo> ZoomsInfos = new List<ZoomInfo>(7);
    

    /// <summary>
    /// This member holds a sorting order for GUI display. Some layers should be
    /// sorted above the planets of the galaxy view. Some should be sorted
    /// below.
    /// </summary>
    public int SortIndexStars = 3000 + 40;

    /// <summary>
    /// This member holds the <see cref="GalaxyViewController"/> sibling behaviour.
    /// </summary>
    private GalaxyViewController galaxyViewController;

    /// <summary>
    /// This member holds the "**StarSystems**" generated object.
    /// </summary>
    private GameObject starSystemsLayerGameObject;

    /// <summary>
    /// This member holds the "**Layers**" object.
    /// </summary>
    private GameObject layersGameObject;

    /// <summary>
    /// This member hold whether we would lateLoad the game (wait until the view has been loaded)
    /// </summary>
    private bool lateLoadGame = false;

    /// <summary>
    /// This member hold whether the game has been loaded succesfully
    /// </summary>
    private bool loaded = false;

    /// <summary>
    /// This member holds the list of <see cref="Layer"/> behaviours in the hierarchy of the prefab.
    /// </summary>
    private List<Layer> layers;

    /// <summary>
    /// An array of cursor targets for star systems.
    /// </summary>
    private StarSystemCursorTarget[] starSystemCursorTargets;

    private IGuiService guiService;

    private Material galaxySkyboxMaterial;

    private SkyboxSettings skyboxSettingsInstance;
    private List<Light> pointLights = new List<Light>();

    /// <summary>
    /// This member holds the _View name.
    /// </summary>
    private readonly StaticString name = new StaticString("GalaxyView");

    /// <summary>
    /// This member holds galaxy view culling mask name.
    /// </summary>
    private readonly StaticString layerMaskName = new StaticString("GalaxyViewLayer");

    #endregion

    [Serializable]
    public class ZoomInfo
    {
        public float Value = 0.0f;
        public bool Parsecs = false;
    }

    [Serializable]
    public class StarPrefab
    {
        public string StartType;
        public UnityEngine.Object Prefab;
    }
}

#endregion
