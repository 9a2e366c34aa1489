/*
 * Builds and keeps updating one fog-of-war texture for the local player, laid on a quad that
 * covers the galaxy plus a margin of the maximum fleet detection radius on every side. Two float
 * grids of GridResolution by GridResolution hold detection strength. One comes from star systems
 * the player can see into; the other comes from the galaxy fleets of the local empire and its
 * allies. SystemsRefreshAsync and FleetRefreshAsync run as coroutines stepped by hand from Update.
 * The fleet pass writes both grids into the texture only while the systems grid is not marked
 * dirty. Turn starts and local fleet changes mark the systems grid dirty, while diplomatic and
 * fleet-collection changes regather the fleet list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;


public class FogOfWarLayer : global::Layer
{
    #region Fields
    /// <summary>
    /// Represents a single <see cref="FogOfWarLayer"/> layer.
    /// </summary>
    private class Layer
    {
        /// <summary>
        /// Single-channel texture written from the merged detection grids and used as the plane
        /// material's main texture.
        /// </summary>
        internal Texture2D Texture;
        internal Empire Empire;
        internal GameObject Plane;
        internal MeshRenderer Renderer;
    }


    /// <summary>
    /// Set in LoadGame and cleared in UnloadGame, so it is only non-null while a game is loaded.
    /// </summary>
    public static FogOfWarLayer Instance;
    /// <summary>
    /// Descriptor name compared against hero abilities in SystemsRefreshAsync to reveal the owner
    /// empire's systems.
    /// </summary>
    public static StaticString HeroAbilityAdventurer04 = new StaticString("HeroAbilityAdventurer04");

    public static bool FullVisibility = false;

    public Material Material;

    /// <summary>
    /// Side length in texels of the texture and of both detection grids. Changing it resizes all
    /// three in LoadGame.
    /// </summary>
    public int GridResolution = 512;
    #endregion


    #region Properties
    public bool Dirty { get; private set; }


    public Texture2D FogOfWarTexture
    {
        // Throws if read before LoadGame creates the layer or after UnloadGame clears it.
        get { return this.layer.Texture; }
    }


    public IGameService GameService { get; private set; }


    public Player LocalPlayer { get; private set; }


    /// <summary>
    /// Multiplies galaxy coordinates into texture space, as u = 0.5 + x * Scale.x. Example: galaxy
    /// width 100 and max fleet radius 20 give Scale.x = 1/140, so x = 0 maps to u = 0.5 and x = 50
    /// to about 0.857, texel 438 of 512.
    /// </summary>
    public Vector3 Scale { get; private set; }


    public ISessionService SessionService { get; private set; }
    #endregion


    #region Methods
    public override void Load(GalaxyView galaxyView)
    {
        base.Load(galaxyView);

        // The layer is flagged to stay enabled after its fade completes.
        KeepEnabledWhenFadeIsComplete = true;
    }

    public override void LoadGame()
    {
        bool ready = true;

        base.LoadGame();

        // Services and the local player are assigned in this order because the scale, the layer
        // texture and InitializeGalaxyObjectInfos all read them.
        FogOfWarLayer.Instance = this;

		// Initialize the game service.
		this.GameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != this.GameService);
		Diagnostics.Assert(ready == this.GameService.Ready);
        // Each new turn marks the systems grid dirty and restarts the fleet pass.
        this.GameService.TurnBegun += GameService_TurnBegun;

        foreach (Empire empire in GalaxyView.Galaxy.Empires)
        {
            empire.Galaxy.DiplomaticStatusChanged += Galaxy_DiplomaticStatusChanged;
        }

		// Intialize the session service.
		this.SessionService = _Services.GetService<ISessionService>();
        Diagnostics.Assert(null != this.SessionService);
		Diagnostics.Assert(ready == this.SessionService.Ready);
		this.LocalPlayer = this.SessionService.LocalPlayer;

        // Only fleet changes of the local empire are subscribed; the handler additionally filters
        // by empire.
        this.LocalPlayer.Empire.DepartmentOfDefense.FleetsByStarSystemCollectionChanged += DepartmentOfDefense_FleetsByStarSystemCollectionChanged;

        // Compute the scale vector.
        this.systemDetectionRadius = new float[this.GridResolution, this.GridResolution];

        Vector3 systemSize = this.GameService.Game.Galaxy.Size;

        // Registry values with fallbacks of 20 and 1.15. The first widens the textured area so
        // fleets at the galaxy edge still fit inside it.
        float fleetMaxDetectionRadius = this.GameService.GameInfo.Registry.GetValue<float>("View/Views/GalaxyView/FleetMaxDetectionRadius", 20);
        this.growthVisualFactor = this.GameService.GameInfo.Registry.GetValue<float>("View/Views/GalaxyView/FrontierVisualFactor", 1.15f);

        float width = systemSize.x + 2 * fleetMaxDetectionRadius;
        float height = systemSize.z + 2 * fleetMaxDetectionRadius;
        // Same extents as width and height, inverted, so one texture spans exactly the quad built
        // below.
        this.Scale = new Vector3
		{
            x = 1 / (systemSize.x + 2 * fleetMaxDetectionRadius),
            y = 1.0f,
            z = 1 / (systemSize.z + 2 * fleetMaxDetectionRadius),
        };

        this.layer = new FogOfWarLayer.Layer();
        this.layer.Empire = LocalPlayer.Empire;
        this.layer.Texture = new Texture2D(GridResolution, GridResolution, TextureFormat.Alpha8, false);
        this.layer.Texture.filterMode = FilterMode.Bilinear;
        this.layer.Texture.wrapMode = TextureWrapMode.Clamp;
        this.fleetDetectionRadius = new float[this.GridResolution, this.GridResolution];
        // Starts with every texel transparent and every fleet cell zero, before any refresh has
        // run.
        for (int i = 0; i < GridResolution; i++)
        {
            for (int j = 0; j < GridResolution; j++)
            {
                this.layer.Texture.SetPixel(j, i, this.transparentColor);
                this.fleetDetectionRadius[j, i] = 0;
            }
        }

        this.layer.Texture.Apply();

        this.layer.Plane = new GameObject();
        this.layer.Plane.transform.parent = transform;
        // The plane sits slightly below the galaxy and is shifted by one galaxy-size-per-texel
        // step on x and z.
        this.layer.Plane.transform.position = new Vector3
		{
            x = -systemSize.x / GridResolution,
            y = -.1f,
            z = -systemSize.z / GridResolution,
        };
        this.layer.Plane.transform.rotation = Quaternion.identity;

        this.layer.Renderer = this.layer.Plane.AddComponent<MeshRenderer>();
        // A copy of the shared material, so setting _Color and _Cutoff later does not change other
        // users of it.
        this.layer.Renderer.material = new Material(Material);
        this.layer.Renderer.material.color = this.layer.Empire.Color;
        this.layer.Renderer.material.SetColor("_Color", Color.white);
        this.layer.Renderer.material.mainTexture = this.layer.Texture;

        MeshFilter meshFilter = this.layer.Plane.AddComponent<MeshFilter>();
        meshFilter.mesh = new Mesh();
        // Quad centered on the plane origin, width by height. UVs run 0 to 1 across it, matching
        // the 0.5 + x * Scale mapping used to fill the grids.
        meshFilter.mesh.vertices = new[]
		{
            new Vector3(-.5f * width, 0, -.5f * height),
            new Vector3(.5f * width, 0, -.5f * height),
            new Vector3(.5f * width, 0, .5f * height),
            new Vector3(-.5f * width, 0, .5f * height),
        };

        meshFilter.mesh.uv = new[]
		{
            new Vector2(0, 0),
            new Vector2(1, 0),
            new Vector2(1, 1),
            new Vector2(0, 1),
        };

        // Two triangles, 0-1-3 and 1-2-3, covering the quad.
        meshFilter.mesh.triangles = new[]
        {
            0, 1, 3,
            1, 2, 3,
        };

		// Initialize the galaxy fleet manager map.
        Diagnostics.Assert(null != GalaxyFleetManager.Instance);
        GalaxyFleetManager.Instance.GalaxyFleetsCollectionChanged += GalaxyFleetManager_GalaxyFleetsCollectionChanged;
        // Needs LocalPlayer already set; otherwise it returns without gathering fleets.
        this.InitializeGalaxyObjectInfos();

        // Both coroutines are only created here; Update steps them each frame.
        if(null == this.systemsCoroutine)
            this.systemsCoroutine = Coroutine.StartCoroutine(this.SystemsRefreshAsync());

        if(null == this.fleetCoroutine)
            this.fleetCoroutine = Coroutine.StartCoroutine(this.FleetRefreshAsync());

    }

    public override void UnloadGame()
    {
        base.UnloadGame();
        // Undoes the LoadGame subscriptions, guarding the ones whose sources may already be gone.
        GalaxyFleetManager.Instance.GalaxyFleetsCollectionChanged -= GalaxyFleetManager_GalaxyFleetsCollectionChanged;

        if(this.LocalPlayer != null && this.LocalPlayer.Empire != null)
            this.LocalPlayer.Empire.DepartmentOfDefense.FleetsByStarSystemCollectionChanged -= DepartmentOfDefense_FleetsByStarSystemCollectionChanged;

        foreach (Empire empire in GalaxyView.Galaxy.Empires)
        {
            empire.Galaxy.DiplomaticStatusChanged -= Galaxy_DiplomaticStatusChanged;
        }

        if (this.GameService != null)
        {
            this.GameService.TurnBegun -= GameService_TurnBegun;
        }

        if (this.layer != null)
        {
            // Destroys the plane together with its renderer and mesh. FogOfWarTexture is unusable
            // after this.
            DestroyImmediate(this.layer.Plane);
            this.layer = null;
        }

        FogOfWarLayer.Instance = null;
        this.LocalPlayer = null;
        // With galaxyFleets null, Update no longer starts fleet refreshes.
        this.galaxyFleets = null;
    }

    protected override void Fade()
    {
        // Same linear mapping as the other layers, into the global OpacityFogOfWar value.
        float opacity = Progress * Range.Length + Range.Min;
        Shader.SetGlobalFloat("OpacityFogOfWar", opacity);
    }

    protected virtual void OnEnable()
	{
        // Runs again on every enable. Before LoadGame it exits early because LocalPlayer is still
        // null.
        this.InitializeGalaxyObjectInfos();
    }

    protected override void Update()
    {
        base.Update();

        // Each Run advances a coroutine one step; a finished coroutine is dropped, and a new
        // systems pass starts only once the map is dirty again.
        if(null != this.systemsCoroutine)
        {
            this.systemsCoroutine.Run();
            if(this.systemsCoroutine.Finished)
                this.systemsCoroutine = null;
        }
        else if (this.systemsMapIsDirty)
            this.systemsCoroutine = Coroutine.StartCoroutine(this.SystemsRefreshAsync());

        // While a fleet pass is running nothing else is started. Once it finishes, a new pass
        // starts right away if any fleet is in the Move state.
        if (null != this.fleetCoroutine)
        {
            this.fleetCoroutine.Run();
            if (this.fleetCoroutine.Finished)
                this.fleetCoroutine = null;
        }
        else
        {
            if (null != galaxyFleets)
            {
                for (int i = 0; i < galaxyFleets.Length; i++)
                {
                    if (galaxyFleets[i].CurrentState == GalaxyFleet.GalaxyFleetState.Move)
                    {
                        this.fleetCoroutine = Coroutine.StartCoroutine(this.FleetRefreshAsync());
                        // Remembers that a pass ran during movement, so one more pass runs after
                        // all fleets have stopped.
                        postRefresh = true;
                        return;
                    }
                }

                // No fleet is moving now. If the last pass was started during movement, it may
                // have captured positions before the stop, so one final pass runs.
                if (postRefresh)
                {
                    postRefresh = false;
                    // rerun once more since if we started refresh when one of ships was moving - we need to repeat check when it stops (could be updated far away from that moment)
                    this.fleetCoroutine = Coroutine.StartCoroutine(this.FleetRefreshAsync());
                }
            }
        }
    }

    private void DepartmentOfDefense_FleetsByStarSystemCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs e)
    {
        // Other element types are ignored. Only fleets owned by the local empire mark the systems
        // grid dirty, which is later rebuilt in Update.
        if (e.Element is KeyValuePair<StarSystem, Fleet>)
        {
            KeyValuePair<StarSystem, Fleet> keyValuePair = (KeyValuePair<StarSystem, Fleet>)e.Element;
            if(keyValuePair.Value.Empire != null && LocalPlayer.Empire != null && LocalPlayer.Empire == keyValuePair.Value.Empire)
                this.systemsMapIsDirty = true;
        }
    }

    /// <summary>
    /// Rebuilds the fleet grid from scratch, then merges it with the systems grid into the texture
    /// on the following step. Reads galaxyFleets, so InitializeGalaxyObjectInfos must have filled
    /// it.
    /// </summary>
    private IEnumerator FleetRefreshAsync()
    {
        // Clear fleets texture
        for (int j = 0; j < this.GridResolution; j++)
        {
            for (int i = 0; i < GridResolution; i++)
            {
                this.fleetDetectionRadius[i, j] = 0;
            }
        }
        // Draw a fog of war for each fleet
        for (int i = 0; i < this.galaxyFleets.Length; i++)
        {
            float u0 = 0.5f + this.galaxyFleets[i].transform.position.x * this.Scale.x;
            float v0 = 0.5f + this.galaxyFleets[i].transform.position.z * this.Scale.z;
            // Radius is converted with Scale.x only, so the footprint is round in texture space.
            float radius = this.galaxyFleets[i].DetectionRadius * this.Scale.x;

            // Bounding box of the circle in texels, widened by one texel on each side and clamped
            // to 0..GridResolution. Example: u0 0.5 and radius 0.1 at 512 give uMin 203 and uMax
            // 308.
            int uMin = Math.Min(this.GridResolution, (int)Math.Max(0, ((u0 - radius) * this.GridResolution) - 1));
            int uMax = Math.Min(this.GridResolution, (int)Math.Max(0, ((u0 + radius) * this.GridResolution) + 1));
            int vMin = Math.Min(this.GridResolution, (int)Math.Max(0, ((v0 - radius) * this.GridResolution) - 1));
            int vMax = Math.Min(this.GridResolution, (int)Math.Max(0, ((v0 + radius) * this.GridResolution) + 1));

            for (int v = vMin; v < vMax; v++)
            {
                float dv = v0 - (float)v / this.GridResolution;
                for (int u = uMin; u < uMax; u++)
                {
                    float du = u0 - (float)u / this.GridResolution;

                    // Linear falloff: 1 at the fleet, 0 at the radius. Example: at half the
                    // radius, alpha is 0.5.
                    float alpha = (float)Math.Max(0, 1 - Math.Sqrt(du * du + dv * dv) / (radius));

                    if (alpha > 0)
                    {
                        // Overlapping fleets keep the strongest value per cell instead of adding.
                        alpha = Mathf.Max(alpha, this.fleetDetectionRadius[u, v]);
                        this.fleetDetectionRadius[u, v] = alpha;
                    }
                }
            }
        }

        // Let the system for spaceship refresh
        yield return null;

        // The texture is rewritten only when the systems grid is current. Otherwise only Apply and
        // the material values below run, and the previous pixels remain.
        if (this.systemDetectionRadius != null && !this.systemsMapIsDirty)
        {
            for (int j = 0; j < this.GridResolution; j++)
            {
                for (int i = 0; i < GridResolution; i++)
                {
                    // Each texel takes the larger of fleet and system detection, written to all
                    // four channels.
                    float finalColor = Mathf.Max(this.fleetDetectionRadius[i, j], this.systemDetectionRadius[i, j]);
                    layer.Texture.SetPixel(i, j, new Color(finalColor, finalColor, finalColor, finalColor));
                }
            }
        }

        // Update layer material
        this.layer.Texture.Apply();

        // Cutoff and CircleColor are reapplied on every pass, so inspector changes show up on the
        // next refresh.
        this.layer.Renderer.material.SetFloat("_Cutoff", this.Cutoff);
        this.layer.Renderer.material.SetColor("_Color", this.CircleColor);

        yield return null;
    }

    private IEnumerator SystemsRefreshAsync()
    {
        // Cleared first, so a change reported during the pass marks the grid dirty again and
        // causes another pass.
        this.systemsMapIsDirty = false;

        if (LocalPlayer != null && LocalPlayer.Empire != null)
        {
            // Clear systems texture
            for (int j = 0; j < this.GridResolution; j++)
            {
                for (int i = 0; i < GridResolution; i++)
                {
                    this.systemDetectionRadius[i, j] = 0;
                }
            }

            // Visible empires are the local one, its allies, and any empire owning a system where
            // a local fleet's hero has the adventurer ability.
            List<Empire> listofEmpires = new List<Empire>();
            listofEmpires.Add(this.LocalPlayer.Empire);
            List<Empire> alliedEmpires = this.LocalPlayer.Empire.DepartmentOfForeignAffairs.GetAllied();
            if (alliedEmpires != null && alliedEmpires.Count > 0)
            {
                listofEmpires.AddRange(alliedEmpires);
            }
            StarSystem [] starSystems = GalaxyView.Galaxy.StarSystems;

            // Look for fleets with adventurer ability
            foreach (KeyValuePair<int, List<Fleet>> keyValuePair in this.LocalPlayer.Empire.DepartmentOfDefense.FleetsByStarSystemIndex)
            {
                // Keys of FleetsByStarSystemIndex are used as indices into the galaxy's star
                // system array. Unowned systems and the player's own systems are skipped.
                Empire empire = starSystems[keyValuePair.Key].Empire;
                if (empire == null || empire == this.LocalPlayer.Empire)
                    continue;

                List<Fleet> fleets = keyValuePair.Value;
                for (int fleetIndex = 0; fleetIndex < fleets.Count; ++fleetIndex)
                {
                    // Null or hero-less fleets are skipped, so the rest of that system's fleets
                    // are still scanned.
                    if (fleets[fleetIndex] == null)
                        continue;
                    if (fleets[fleetIndex].Hero == null)
                        continue;
                    
                    // The first matching ability adds the system's owner once, then stops scanning
                    // that fleet's abilities.
                    StaticString[] abilities = fleets[fleetIndex].Hero.SimulationObject.GetDescriptorNamesFromType("HeroAbilities");
                    for(int ability = 0; ability < abilities.Length; ++ability)
                        if (abilities[ability] == HeroAbilityAdventurer04)
                        {
                            if(!listofEmpires.Contains(empire))
                            {
                                Diagnostics.Log("[FogOfWarLayer] SystemsRefreshAsync: bingo adventurer ability!");
                                listofEmpires.Add(empire);
                            }
                            break;
                        }
                }
            }

            List<StarSystem> listofStarSystems = new List<StarSystem>();

            for(int i = 0; i < listofEmpires.Count; ++i)
            {
                DepartmentOfTheInterior department = listofEmpires[i].DepartmentOfTheInterior;
                // Collects every star system of each visible empire.
                listofStarSystems.AddRange(department.StarSystems);
            }

            // Look for other empires' star systems with victory buildings
            foreach (Empire empire in GalaxyView.Galaxy.Empires)
            {
                if (empire == null || empire == this.LocalPlayer.Empire)
                    continue;

                DepartmentOfTheInterior department = empire.DepartmentOfTheInterior;
                foreach (StarSystem starSystem in department.StarSystems)
                {
                    if (starSystem.ContainsImprovement("StarSystemImprovementBuildingVictory") && !listofStarSystems.Contains(starSystem))
                        listofStarSystems.Add(starSystem);
                }
            }

            // Fill in systems detection radius
            for(int s = 0; s < listofStarSystems.Count; ++s)
            {
                StarSystem starSystem = listofStarSystems[s];
                // Systems without a DetectionRadius property contribute a radius of 0 and leave
                // the grid unchanged.
                float systemDetectionRadius = starSystem.SimulationObject.GetPropertyValue(SimulationObjectProperties.DetectionRadius, 0f);

                float u0 = 0.5f + starSystem.Position.x * this.Scale.x;
                float v0 = 0.5f + starSystem.Position.z * this.Scale.z;
                // The system radius is enlarged by growthVisualFactor, 1.15 unless the registry
                // sets it.
                float radius = systemDetectionRadius * this.Scale.x * this.growthVisualFactor;

                int uMin = Math.Min(this.GridResolution, (int)Math.Max(0, ((u0 - radius) * this.GridResolution) - 1));
                int uMax = Math.Min(this.GridResolution, (int)Math.Max(0, ((u0 + radius) * this.GridResolution) + 1));
                int vMin = Math.Min(this.GridResolution, (int)Math.Max(0, ((v0 - radius) * this.GridResolution) - 1));
                int vMax = Math.Min(this.GridResolution, (int)Math.Max(0, ((v0 + radius) * this.GridResolution) + 1));

                for (int v = vMin; v < vMax; v++)
                {
                    float dv = v0 - (float)v / this.GridResolution;
                    for (int u = uMin; u < uMax; u++)
                    {
                        float du = u0- (float)u / this.GridResolution;

                        // Quadratic falloff, unlike the fleet pass: at half the radius alpha is 1
                        // - 0.25 = 0.75, so system areas keep a stronger value nearer their edge.
                        float alpha = (float)Math.Max(0, 1 - (du * du + dv * dv) / (radius * radius));
                        if (alpha > 0)
                        {
                            // Overlapping systems keep the maximum per cell.
                            alpha = Mathf.Max(alpha, this.systemDetectionRadius[u, v]);
                            this.systemDetectionRadius[u, v] = alpha;
                        }
                    }
                }
            }
        }

        // Let the system for spaceship refresh
        yield return null;
    }

    private void GameService_TurnBegun(IGameService gameService)
    {
        this.systemsMapIsDirty = true;

        // The fleet pass is started only if none is running. A running pass is not restarted.
        if (null == this.fleetCoroutine)
            this.fleetCoroutine = Coroutine.StartCoroutine(this.FleetRefreshAsync());
    }

    private void Galaxy_DiplomaticStatusChanged(object sender, Empire empire, Empire otherEmpire, DiplomaticStatusDatatableElement oldStatus, DiplomaticStatusDatatableElement newStatus)
    {
        // Alliance changes alter which empires' fleets count, so the fleet list is rebuilt.
        this.InitializeGalaxyObjectInfos();
    }

    private void GalaxyFleetManager_GalaxyFleetsCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs e)
    {
        this.InitializeGalaxyObjectInfos();
    }

    /// <summary>
    /// Flattens the GalaxyFleet objects of the local empire and its allies into galaxyFleets, then
    /// starts a fleet pass if none is running. Does nothing while the layer is disabled or before a
    /// local player is set.
    /// </summary>
    private void InitializeGalaxyObjectInfos()
    {
        if (this.LocalPlayer == null || this.LocalPlayer.Empire == null)
            return;

        // Gather all the galaxy fleets.
        if (this.enabled)
        {
            // Counts first so the array can be sized exactly before it is filled.
            int galaxyFleetsCount = 0;
            List<Dictionary<Fleet, GalaxyFleet>> fleetHolder = new List<Dictionary<Fleet, GalaxyFleet>>();
            Dictionary<Fleet, GalaxyFleet> galaxyFleetDictionary;
            // Empires with no entry in the fleet manager's dictionary contribute no fleets.
            if (GalaxyFleetManager.Instance.GalaxyFleets.TryGetValue(LocalPlayer.Empire, out galaxyFleetDictionary))
            {
                fleetHolder.Add(galaxyFleetDictionary);
                galaxyFleetsCount += galaxyFleetDictionary.Count;
            }

            List<Empire> alliedEmpires = this.LocalPlayer.Empire.DepartmentOfForeignAffairs.GetAllied();
            for(int i = 0; i < alliedEmpires.Count; i++)
            {
                if (GalaxyFleetManager.Instance.GalaxyFleets.TryGetValue(alliedEmpires[i], out galaxyFleetDictionary))
                {
                    fleetHolder.Add(galaxyFleetDictionary);
                    galaxyFleetsCount += galaxyFleetDictionary.Count;
                }
            }

            if (fleetHolder != null)
            {
                // Replaces the array on each call. A running fleet pass that already read the old
                // array keeps using it until it finishes.
                this.galaxyFleets = new GalaxyFleet[galaxyFleetsCount];

                int index = 0;
                for (int i = 0; i < fleetHolder.Count; i++)
                {
                    foreach (KeyValuePair<Fleet, GalaxyFleet> pair in fleetHolder[i])
                    {
                        this.galaxyFleets[index++] = pair.Value;
                    }
                }
            }

            if (null == this.fleetCoroutine)
                this.fleetCoroutine = Coroutine.StartCoroutine(this.FleetRefreshAsync());
        }
    }
    #endregion

    /// <summary>
    /// True when the systems grid must be rebuilt. It also blocks the fleet pass from writing
    /// pixels until SystemsRefreshAsync has run.
    /// </summary>
    private bool systemsMapIsDirty;

    private FogOfWarLayer.Layer layer;
    public Color CircleColor = Color.white;
    private Coroutine fleetCoroutine;
    /// <summary>
    /// Per-texel fleet detection strength from 0 to 1, indexed [u, v] and cleared at the start of
    /// each fleet pass.
    /// </summary>
    private float[,] fleetDetectionRadius;
    /// <summary>
    /// Written to the plane material's _Cutoff on each fleet pass.
    /// </summary>
    public float Cutoff = .1f;
    public Range Range = new Range(0, 1);
    private Coroutine systemsCoroutine;
    /// <summary>
    /// Per-texel star system detection strength from 0 to 1, indexed [u, v], allocated in LoadGame.
    /// </summary>
    private float[,] systemDetectionRadius;
    private GalaxyFleet[] galaxyFleets;
    private Color transparentColor = new Color(0, 0, 0, 0);
    /// <summary>
    /// Set when a fleet pass starts because a fleet is moving, and cleared when the single
    /// follow-up pass after movement is started.
    /// </summary>
    private bool postRefresh;
    /// <summary>
    /// Overwritten in LoadGame from the registry value FrontierVisualFactor.
    /// </summary>
    private float growthVisualFactor = 1.15f;
}
