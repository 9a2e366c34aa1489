/*
 * Builds and animates a 3D diplomacy scene: rings of point spheres, one hologram per empire placed
 * on a circle, and colored line meshes showing the diplomatic status between the centered leader
 * empire and the others. LoadGame allocates the shared collections and builds the rings once.
 * Activate places the holograms and draws lines, and deactivation destroys them and clears the
 * meshes. Two coroutine states alternate. The idle state rotates the rings and picks a clicked
 * hologram; the swapping state moves that hologram to the center while the old leader returns to
 * its ring slot and the points scatter into a texture-defined shape and back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// The view used to display a Diplomatic web between empires using spheres and lines.
/// </summary>
[RequireComponent(typeof(DiplomacyViewController))]
public class DiplomacyView : _View
{
    #region Subtype

    #region SwapInfo

    /// <summary>
    /// Records one object's move during a leader swap: the object and the world positions it
    /// interpolates between. A swap builds two of these, the outgoing leader at index 0 and the
    /// newly chosen object at index 1.
    /// </summary>
    private class SwapInfo
    {
        public SwapInfo(GameObject swapObject, Vector3 from, Vector3 to)
        {
            this.SwapObject = swapObject;
            this.From = from;
            this.To = to;
        }

        public GameObject SwapObject
        {
            get;
            private set;
        }

        public Vector3 From
        {
            get;
            private set;
        }

        public Vector3 To
        {
            get;
            private set;
        }
    }

    #endregion

    #endregion

    #region Constants

    /// <summary>
    /// Max different diplomatic status between Empires.
    /// </summary>
    private const int DifferentDiplomaticStatus = 4;

    #endregion

    #region Fields

    /// <summary>
    /// Sound played through the sound service when a swap starts.
    /// </summary>
    private static string factionSelect = "GUI/Main_GUI/GUI_Diplomacy_FactionSelect_01";

    private readonly StaticString name = new StaticString("DiplomacyView");
    /// <summary>
    /// Layer name returned by LayerMaskName and turned into the culling value by CullingMask.
    /// </summary>
    private readonly StaticString layerMaskName = new StaticString("DiplomacyViewLayer");

    /// <summary>
    /// Color used for disply empires which are eliminated.
    /// </summary>
    public Color EmpireEliminatedColor = Color.red;

    /// <summary>
    /// Radius of the circles.
    /// </summary>
    public float CircleRadius = 3;

    /// <summary>
    /// Radius of the empires.
    /// </summary>
    public float PlayersRadius = 2.8f;

    /// <summary>
    /// Width of a line.
    /// </summary>
    public float LineWidth = 0.15f;

    /// <summary>
    /// Initial count of circles.
    /// </summary>
    public int CirclesNumber = 13;

    /// <summary>
    /// Number of points per circles.
    /// </summary>
    public int CircleSampling = 120;

    /// <summary>
    /// Altitude relative to the superior circles.
    /// </summary>
    public float HeightBetweenCirclesAndPlayers = -0.011f;

    /// <summary>
    /// Speed for the rotation around the Y Axis of the circles parent.
    /// </summary>
    public float Speed = 2.5f;

    /// <summary>
    /// Scaling of the initial circles to make an empire shape.
    /// </summary>
    public Vector2 ShapeScaling = new Vector2(0.9f, .6f);

    /// <summary>
    /// Scaling of the hologram if it's the leader.
    /// </summary>
    public float LeaderScaling = 2.0f;

    /// <summary>
    /// Length of the animation played when you change the leader.
    /// </summary>
    public float LengthSwapAnimation = .5f;

    /// <summary>
    /// Delay for the animation of particles.
    /// </summary>
    public float ParticlesDelay = .5f;

    /// <summary>
    /// Super socle prefab.
    /// </summary>
    public UnityEngine.Object Sky;

    /// <summary>
    /// Socle prefab.
    /// </summary>
    public UnityEngine.Object Socle;

    /// <summary>
    /// Uncknown empire representation prefab.
    /// </summary>
    public UnityEngine.Object UncknownEmpire;

    /// <summary>
    /// Prefab used when part of circles.
    /// </summary>
    public UnityEngine.Object PointSphere;

    /// <summary>
    /// Material used for alliance line.
    /// </summary>
    public Material AllianceMaterial;

    /// <summary>
    /// Material used for peace line.
    /// </summary>
    public Material PeaceMaterial;

    /// <summary>
    /// Material used for cold war line.
    /// </summary>
    public Material ColdWarMaterial;

    /// <summary>
    /// Material used for war line.
    /// </summary>
    public Material WarMaterial;

    /// <summary>
    /// Material index for the socle.
    /// </summary>
    public int SocleTransparenceIndex = 3010;

    /// <summary>
    /// Material index for the hologramme.
    /// </summary>
    public int HologrammeTransparenceIndex = 3011;

    /// <summary>
    /// Xaxis curve driving the height of the circles.
    /// </summary>
    public AnimationCurve CircleHeightCurve;

    /// <summary>
    /// Xaxis curve driving the size of the circles.
    /// </summary>
    public AnimationCurve CircleStretchingCurve;

    /// <summary>
    /// Texture used to define the shape of the first disks (controlled by black and white)
    /// </summary>
    public Texture2D Shape;

    /// <summary>
    /// Angle to defined the angular part for the southern part exclusion zone.
    /// </summary>
    public float SouthExclusionZone = 60f;

    /// <summary>
    /// Angle to defined the angular part for the nothern part exclusion zone.
    /// </summary>
    public float NorthExclusionZone = 90f;

    /// <summary>
    /// Will you see circles contained in north and south exclusion zone parts ?
    /// </summary>
    public bool ViewExclusionZone;

    /// <summary>
    /// Sign of the point animation. +1 makes pointsCounter grow, so points move from their shape
    /// position back to their ring position; -1 makes it shrink, so they move out to the shape. It
    /// flips on the click that starts a swap and again when the swap ends.
    /// </summary>
    private float directionParticules = 1f;
    /// <summary>
    /// Seconds elapsed in the current swap; reset to 0 once it passes LengthSwapAnimation.
    /// </summary>
    private float animationCounter;
    /// <summary>
    /// Seconds waited after a swap before the points return to the rings; compared with
    /// ParticlesDelay.
    /// </summary>
    private float delayCounter;
    /// <summary>
    /// Progress of the point animation in seconds. Points are interpolated only while it lies in
    /// (0, LengthSwapAnimation]. float.MaxValue and 0 both sit outside that range and mean the
    /// rings just rotate.
    /// </summary>
    private float pointsCounter = float.MaxValue;
    /// <summary>
    /// Set once pointsCounter has been moved to the start value for the current direction, so that
    /// reset happens once per phase.
    /// </summary>
    private bool resetPointsCounter;
    /// <summary>
    /// True from the end of a swap until the return-to-ring point animation is started.
    /// </summary>
    private bool oldStateIsSwapping;
    /// <summary>
    /// Parent of all ring point spheres. Its children must stay in the same order as pointsData,
    /// because the animation pairs child i with pointsData[i].
    /// </summary>
    private GameObject circlesParent;

    private DiplomacyViewController diplomacyViewController;
    /// <summary>
    /// One entry per ring sphere: [0] is its ring position and [1] a random position inside the
    /// Shape texture, both local to circlesParent.
    /// </summary>
    private List<Vector3[]> pointsData;
    /// <summary>
    /// Maps each hologram or unknown-empire socle to its empire. The keys are the scene objects
    /// that raycasts hit and that become the leader.
    /// </summary>
    private Dictionary<GameObject, Empire> players;
    /// <summary>
    /// Each hologram's slot on the players' circle, recorded even for the leader, so a replaced
    /// leader can be moved back there.
    /// </summary>
    private Dictionary<GameObject, Vector3> initialPositions;
    /// <summary>
    /// Each hologram's slot angle on the players' circle in radians; BuildArc starts its arcs from
    /// these.
    /// </summary>
    private Dictionary<GameObject, float> initialAngles;
    /// <summary>
    /// Hologram shown at the center at LeaderScaling. Lines are drawn from it, and the contact and
    /// inspect icons are placed over it.
    /// </summary>
    private GameObject leader;
    /// <summary>
    /// The two moves of the swap in progress; set on the click that starts it and read every frame
    /// by the swapping state.
    /// </summary>
    private SwapInfo[] swapInfos;
    /// <summary>
    /// The four line holders, in the status index order used by DrawLines and BuildLine: alliance,
    /// peace, cold war, war.
    /// </summary>
    private GameObject[] lines;
    /// <summary>
    /// Per-status mesh buffers, indexed like lines. Each BuildLine or BuildArc call appends to them
    /// and rebuilds the whole mesh, so they hold every line of that status until
    /// ClearMeshFilterElements empties them.
    /// </summary>
    private List<List<Vector3>> verts;
    private List<List<Vector2>> uvs;
    private List<List<int>> indices;
    /// <summary>
    /// Mesh filter of each line holder, in the same index order as lines.
    /// </summary>
    private MeshFilter[] meshFilter = new MeshFilter[DifferentDiplomaticStatus];
    /// <summary>
    /// Next free vertex index in each status buffer. It equals that buffer's vertex count, because
    /// every quad adds four vertices and advances it by four.
    /// </summary>
    private int[] indexTriangles = new int[DifferentDiplomaticStatus];
    /// <summary>
    /// Ring indices that InitializeView skips; filled in LoadGame before the rings are built.
    /// </summary>
    private List<int> exclusionCircles;
    /// <summary>
    /// Next free slot in DiplomacyScreen.DeathIcons.
    /// </summary>
    private int indexDeathIcons;
    /// <summary>
    /// Local scale of the last known-empire hologram built, used as the normal size a replaced
    /// leader shrinks back to.
    /// </summary>
    private float originHologramScaling = 1f;

    #endregion

    #region Getters / Setters

    public override ICameraController CameraController
    {
        get
        {
            return this.diplomacyViewController;
        }
    }

    public override int CullingMask
    {
        get
        {
            return LayerMask.NameToLayer(this.LayerMaskName);
        }
    }

    public override StaticString LayerMaskName
    {
        get
        {
            return this.layerMaskName;
        }
    }

    public override StaticString Name
    {
        get
        {
            return this.name;
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Activation places fresh holograms and starts the idle state loop. Only when ResetFocus is
    /// set is the camera rebound and the local empire's icons shown, since the local empire is then
    /// the leader. Deactivation destroys every hologram, empties the line meshes and stops the
    /// loop, so the next activation starts from an empty scene.
    /// </summary>
    public override void Activate(bool active, params object[] parameters)
    {
        base.Activate(active, parameters);

        if (active)
        {
            Diagnostics.Assert(DiplomacyScreen.Instance != null);

            if (DiplomacyScreen.Instance.ResetFocus)
            {
                this.diplomacyViewController.OnBindCamera(CameraService.Camera);

                // SetPlayersPosition must run before EnableDiplomaticIcons, because it sets the
                // leader that the icons are placed over.
                this.SetPlayersPosition();
                this.EnableDiplomaticIcons(true, SessionService.LocalPlayer.Empire);
                StartCoroutine(this.FiniteStateMachine("UpdateDiplomacyView"));
            }
            else
            {
                this.SetPlayersPosition();
                StartCoroutine(this.FiniteStateMachine("UpdateDiplomacyView"));
            }
        }
        else
        {
            if ((this.players != null))
            {
                foreach (var couple in this.players)
                {
                    // Holograms are owned by this view; destroying the root also removes its socle
                    // child.
                    Destroy(couple.Key);
                }

                this.players.Clear();
            }

            this.ClearMeshFilterElements();
            // Death icon slots are handed out again from the start on the next display.
            this.indexDeathIcons = 0;

            StopCoroutine("UpdateDiplomacyView");
        }

        // The glow post effect on the PostEffectsCamera child is turned off while the view is
        // active and back on when it is deactivated. A missing service, child or component is
        // skipped.
        var cameraService = _Services.GetService<ICameraService>();

        if (cameraService != null)
        {
            var other = cameraService.Camera.transform.Find("PostEffectsCamera");

            if (other != null)
            {
                var glowEffect = other.GetComponent<GlowEffect>();

                if (glowEffect != null)
                {
                    glowEffect.enabled = !active;
                }
            }
        }
    }

    /// <summary>
    /// On focus, the diplomacy screen is shown for the parameters when the first one is an Empire.
    /// Otherwise, including when there are no parameters, it is shown for the local empire. Then
    /// the attitude and death icons are placed and the rings are moved to the TransparentFX layer.
    /// Losing focus hides the GUI.
    /// </summary>
    public override void Focus(bool focused)
    {
        base.Focus(focused);

        IGuiService guiService = _Services.GetService<IGuiService>();

        if (guiService != null)
        {
            if (focused)
            {
                if (this.Parameters == null || this.Parameters.Length == 0 || ((this.Parameters[0] as Empire) == null))
                {
                    guiService.Show("15_DiplomacyScreen", SessionService.LocalPlayer.Empire);
                }
                else
                {
                    guiService.Show("15_DiplomacyScreen", this.Parameters);
                }

                // Both icon sets take their positions from projecting hologram anchor points
                // through the camera.
                this.DisplayAttitudeIcons();
                this.DisplayDeathIcons();
                this.circlesParent.SetLayerRecursively(LayerMask.NameToLayer("TransparentFX"));
            }
            else
            {
                guiService.Hide(false);
            }
        }
    }

    /// <summary>
    /// Allocates all per-game collections, builds the rings and the four line holders, then
    /// disables the view object. The order matters: pointsData and exclusionCircles must exist
    /// before InitializeView fills and reads them.
    /// </summary>
    public override void LoadGame()
    {
        base.LoadGame();

        this.pointsData = new List<Vector3[]>();
        this.players = new Dictionary<GameObject, Empire>();
        this.initialPositions = new Dictionary<GameObject, Vector3>();
        this.initialAngles = new Dictionary<GameObject, float>();
        this.meshFilter = new MeshFilter[DifferentDiplomaticStatus];
        this.indexTriangles = new int[DifferentDiplomaticStatus];
        this.pointsCounter = float.MaxValue;
        this.exclusionCircles = new List<int>();
        // With the default 13 rings, indices 0–2 and 5–8 are skipped. That leaves rings 3, 4, 9,
        // 10, 11 and 12, which at 120 samples each gives 720 spheres.
        this.exclusionCircles.Add(0);
        this.exclusionCircles.Add(1);
        this.exclusionCircles.Add(2);
        this.exclusionCircles.Add(5);
        this.exclusionCircles.Add(6);
        this.exclusionCircles.Add(7);
        this.exclusionCircles.Add(8);

        this.InitializeView();

        this.gameObject.SetActive(false);

        this.lines = new GameObject[] 
        {
            new GameObject("Alliance-Lines"),
            new GameObject("Peace-Lines"),
            new GameObject("ColdWar-Lines"),
            new GameObject("War-Lines")
        };

        // Each holder gets a renderer and a mesh filter. meshFilter[i] keeps the filter so
        // BuildLine can rebuild the mesh at the same index.
        for (int i = 0; i < lines.Length; i++)
        {
            lines[i].transform.parent = this.transform;
            lines[i].AddComponent<MeshRenderer>();
            this.meshFilter[i] = lines[i].AddComponent<MeshFilter>();
        }

        // Material order must match the status indices used in DrawLines: 0 alliance, 1 peace, 2
        // cold war, 3 war.
        this.lines[0].renderer.material = this.AllianceMaterial;
        this.lines[1].renderer.material = this.PeaceMaterial;
        this.lines[2].renderer.material = this.ColdWarMaterial;
        this.lines[3].renderer.material = this.WarMaterial;
    }

    /// <summary>
    /// Destroys everything built for the game and drops the per-game collections. The per-status
    /// buffers are only cleared, not nulled, because they are created once in Awake and reused by
    /// the next LoadGame.
    /// </summary>
    public override void UnloadGame()
    {
        base.UnloadGame();

        // Object.Destroy takes effect at the end of the frame, so the child count and indices stay
        // stable while this loop walks them.
        for (int i = 0; i < this.transform.GetChildCount(); ++i)
        {
            Destroy(this.transform.GetChild(i).gameObject);
        }

        if ((this.players != null))
        {
            foreach (var couple in this.players)
            {
                Destroy(couple.Key);
            }

            this.players.Clear();
            this.players = null;
        }

        if ((this.lines != null))
        {
            for (int i = 0;  i < this.lines.Length; ++i)
            {
                Destroy(this.lines[i]);
            }

            this.lines = null;
        }

        if ((this.pointsData != null))
        {
            this.pointsData.Clear();
            this.pointsData = null;
        }

        if ((this.initialPositions != null))
        {
            this.initialPositions.Clear();
            this.initialPositions = null;
        }

        if ((this.initialAngles != null))
        {
            this.initialAngles.Clear();
            this.initialAngles = null;
        }

        for (int i = 0; i < DifferentDiplomaticStatus; ++i)
        {
            this.verts[i].Clear();
            this.uvs[i].Clear();
            this.indices[i].Clear();
        }

        // Cleared rather than nulled; LoadGame creates a new list anyway.
        if ((this.exclusionCircles != null))
        {
            this.exclusionCircles.Clear();
        }

        this.indexDeathIcons = 0;
    }

    /// <summary>
    /// Creates the per-status buffers once per component, one empty list for each of the four
    /// statuses; LoadGame and UnloadGame only fill and clear them. The controller sibling, required
    /// by RequireComponent, becomes the view's CameraController.
    /// </summary>
    protected override void Awake()
    {
        this.verts = new List<List<Vector3>>(DifferentDiplomaticStatus);
        this.uvs = new List<List<Vector2>>(DifferentDiplomaticStatus);
        this.indices = new List<List<int>>(DifferentDiplomaticStatus);

        for (int i = 0; i < DifferentDiplomaticStatus; i++)
        {
            this.verts.Add(new List<Vector3>());
            this.uvs.Add(new List<Vector2>());
            this.indices.Add(new List<int>());
        }

        base.Awake();
        this.diplomacyViewController = base.GetComponent<DiplomacyViewController>();
        Diagnostics.Assert(null != this.diplomacyViewController, "The 'StarSystemView' must have a 'StarSystemViewController' behaviour as sibling component.");

        StarSystemView.PlanetView = false;
    }

    /// <summary>
    /// Empties the four line meshes and their buffers, and resets the per-status vertex counters.
    /// The counters must reset together with the buffers, since the triangle indices they produce
    /// are absolute positions in those buffers. A kept counter would make new triangles point past
    /// the end of the vertex list.
    /// </summary>
    private void ClearMeshFilterElements()
    {
        if ((this.meshFilter != null))
        {
            for (int i = 0; i < this.meshFilter.Length; i++)
            {
                if ((this.meshFilter[i] != null) && (this.meshFilter[i].mesh != null))
                {
                    this.meshFilter[i].mesh.Clear();
                }
            }
        }

        for (int j = 0; j < DifferentDiplomaticStatus; ++j)
        {
            if (this.verts[j] != null)
            {
                this.verts[j].Clear();
            }

            this.uvs[j].Clear();
            this.indices[j].Clear();
        }

        for (int k = 0; k < this.indexTriangles.Length; ++k)
        {
            this.indexTriangles[k] = 0;
        }
    }

    /// <summary>
    /// Builds the rings of point spheres under a new [Circles] parent and adds the sky prefab. For
    /// each ring not listed in exclusionCircles, the radius grows linearly with the ring index and
    /// is then scaled by CircleStretchingCurve. Each ring is sampled CircleSampling times. Every
    /// sphere's final local position, plus a random shape position, is appended to pointsData in
    /// the same order the spheres are parented.
    /// </summary>
    private void InitializeView()
    {
        Diagnostics.Assert(this.Sky != null);
        Diagnostics.Assert(this.Socle != null);
        Diagnostics.Assert(this.PointSphere != null);
        Diagnostics.Assert(this.Shape != null);

        this.circlesParent = new GameObject("[Circles]");
        this.circlesParent.transform.parent = this.transform;
        this.circlesParent.transform.position = Vector3.zero;

        for (var i = 0; i < this.CirclesNumber; ++i)
        {
            if (!this.exclusionCircles.Contains(i))
            {
                // Example with CircleRadius 3 and 13 rings: ring 3 gets 3 · 4 / 13 ≈ 0.92 before
                // the curve, which is then evaluated at 4/13 ≈ 0.31 to scale it.
                var radius = this.CircleRadius * (i + 1) / this.CirclesNumber;
                radius *= this.CircleStretchingCurve.Evaluate((i + 1f) / this.CirclesNumber);

                for (var j = 0; j < this.CircleSampling; ++j)
                {
                    var sphere = Instantiate(this.PointSphere) as GameObject;
                    sphere.transform.parent = this.circlesParent.transform;
                    sphere.transform.localPosition = Vector3.zero;

                    // Step between samples: with 120 samples this is 2π/120 rad, i.e. 3°. Sample j
                    // sits at (j + 1) steps, so the first is at 3° and the last at 360°.
                    var angle = (Mathf.PI * 2) / (this.CircleSampling);
                    var sphereLocalPosition = new Vector3(radius * Mathf.Cos(angle * (j + 1)), 0.0f, radius * Mathf.Sin(angle * (j + 1)));
                    sphere.transform.localPosition = sphereLocalPosition;

                    // The distance equals the ring radius, so the height curve is sampled at
                    // radius / CircleRadius. Where the curve gives 1 the point stays at y = 0;
                    // where it gives 0 it moves by HeightBetweenCirclesAndPlayers, −0.011 by
                    // default.
                    var distanceFromCenter = Vector3.Distance(sphere.transform.localPosition, Vector3.zero);
                    var evaluation = distanceFromCenter / this.CircleRadius;
                    var height = (1.0f - this.CircleHeightCurve.Evaluate(evaluation)) * this.HeightBetweenCirclesAndPlayers;
                    sphere.transform.localPosition += new Vector3(0, height, 0);

                    // Index [0] is the ring position and [1] the shape position; the point
                    // animation lerps between them.
                    this.pointsData.Add(new Vector3[] { sphere.transform.localPosition, this.ComputeRandomPositionInShape() });
                }
            }
        }

        // The sky prefab is parented to the view, not to circlesParent, so it does not rotate with
        // the rings.
        var socle = Instantiate(this.Sky) as GameObject;
        socle.transform.parent = this.transform;
    }

    /// <summary>
    /// Picks a random pixel of the Shape texture, retrying up to 50 times until one is exactly
    /// white. It turns that pixel's coordinates into a signed offset from the texture center,
    /// scaled by ShapeScaling. If no white pixel turns up in 50 tries, the last sampled pixel is
    /// used anyway. GetPixel requires the texture to be readable.
    /// </summary>
    private Vector3 ComputeRandomPositionInShape()
    {
        var maxCount = 50;
        var progress = 0;

        // These starting values are always overwritten, because the do-while body runs at least
        // once.
        int x = this.Shape.width / 2, y = this.Shape.height / 2;
        do
        {
            x = UnityEngine.Random.Range(0, this.Shape.width);
            y = UnityEngine.Random.Range(0, this.Shape.height);

            if (this.Shape.GetPixel(x, y) == Color.white)
            {
                break;
            }
        } while (++progress < maxCount);

        return new Vector3(
            (((float)x / this.Shape.width) * 2 - 1) * this.ShapeScaling.x, 
            -0.011f, 
            ((float)y / this.Shape.width) * 2 - 1) * this.ShapeScaling.y;
    }

    //Instantiate the holo of a player and attached it to the GameObject parent
    private GameObject InstantiatePlayer(Empire empire)
    {
        // Empires the local player has never met get the generic unknown prefab, with no socle and
        // no tint; these are empires that are not the local empire and have no entry in its status
        // table. Known empires get their DiplomacyHologram mapping with a transparent render queue
        // and a socle child tinted in the empire's color. Eliminated known empires also get the
        // EmpireEliminatedColor tint and lose the hologram's colliders.
        IViewMappingService viewMappingService = _Services.GetService<IViewMappingService>();

        Diagnostics.Assert(false == (null == viewMappingService));
        Diagnostics.Assert(false == (null == empire.SimulationObject));

        GameObject playerFaction = null;

        if (SessionService.LocalPlayer.Empire != empire &&
            !SessionService.LocalPlayer.Empire.DepartmentOfForeignAffairs.StatusBetweenEmpires.ContainsKey(empire))
        {
            Diagnostics.Assert(UncknownEmpire != null);
            GameObject uncknownSocle = Instantiate(this.UncknownEmpire) as GameObject;
            uncknownSocle.name = "Socle:Unknown";
            uncknownSocle.transform.parent = this.transform;
            uncknownSocle.transform.localPosition = Vector3.zero;


            // Unknown socles also get randomized animation timing, but they do not update
            // originHologramScaling.
            this.RandomizeAnimationsScrolling(uncknownSocle);
            return uncknownSocle;
        }

        playerFaction = viewMappingService.Instantiate(empire.SimulationObject, "DiplomacyHologram");
        Diagnostics.Assert(playerFaction != null);
        playerFaction.transform.parent = this.transform;
        playerFaction.transform.localPosition = Vector3.zero;

        Renderer[] renderers = playerFaction.GetComponentsInChildren<Renderer>();

        Diagnostics.Assert(renderers != null, "[DiplomacyView] InstantiatePlayer : Socle's prefab doesn't have renderer.");

        for (int i = 0; i < renderers.Length; i++)
        {
            for (int j = 0; j < renderers[i].materials.Length; j++)
            {
                // Holograms use HologrammeTransparenceIndex, 3011 by default, one above the
                // socle's 3010, so the socle renders first and the hologram draws over it.
                renderers[i].materials[j].renderQueue = this.HologrammeTransparenceIndex;

                if (renderers[i].materials[j].HasProperty("_TintColor") && empire.IsEliminated)
                {
                    renderers[i].materials[j].SetColor("_TintColor", this.EmpireEliminatedColor);
                }
            }
        }

        this.RandomizeAnimationsScrolling(playerFaction);

        // Removing the hologram's own colliders keeps raycasts from hitting those parts. The socle
        // added below is created afterwards and is not affected.
        if (empire.IsEliminated)
        {
            Collider[] colliders = playerFaction.GetComponentsInChildren<Collider>();
            if (colliders != null)
            {
                foreach (var col in colliders)
                {
                    Destroy(col);
                }
            }
        }

        GameObject socle = Instantiate(this.Socle) as GameObject;
        socle.name = "Socle:" + empire.Player.Name;
        socle.transform.parent = playerFaction.transform;
        socle.transform.localPosition = Vector3.zero;

        Color color = empire.Color; ;

        renderers = socle.GetComponentsInChildren<Renderer>();

        Diagnostics.Assert(renderers != null, "[DiplomacyView] InstantiatePlayer : Socle's prefab doesn't have renderer.");

        for (int i = 0; i < renderers.Length; i++)
        {
            for (int j = 0; j < renderers[i].materials.Length; j++)
            {
                if (renderers[i].materials[j].HasProperty("_TintColor"))
                {
                    renderers[i].materials[j].SetColor("_TintColor", color);
                }

                renderers[i].materials[j].renderQueue = SocleTransparenceIndex;
            }
        }

        // Every known hologram overwrites this value, so all holograms are treated as sharing one
        // base scale.
        this.originHologramScaling = playerFaction.transform.localScale.x;

        return playerFaction;
    }

    /// <summary>
    /// For every Animation under the object that has a default clip, jumps to a random time within
    /// the clip and multiplies its speed by a factor between 0.7 and 1.2. As a result, copies of
    /// the same prefab do not play in step.
    /// </summary>
    private void RandomizeAnimationsScrolling(GameObject hologram)
    {
        Animation[] anims = hologram.GetComponentsInChildren<Animation>();
        if (anims != null)
        {
            for (int i = 0; i < anims.Length; i++)
            {
                if (anims[i].clip != null)
                {
                    AnimationState anim = anims[i][anims[i].clip.name];
                    if (anim != null)
                    {
                        float r = UnityEngine.Random.Range(0f, anim.length);
                        anim.time = r;
                        anim.speed = anim.speed * UnityEngine.Random.Range(0.7f, 1.2f);
                    }
                }
            }
        }

    }

    /// <summary>
    /// Builds the ordered empire list and instantiates one hologram per entry on a circle of radius
    /// PlayersRadius, split into two arcs on either side of the south gap. The order is: local
    /// empire, allies, peace, cold war, war, eliminated statuses, then empires with no status. The
    /// leader goes to the center at LeaderScaling. DrawLines is called last because it needs the
    /// leader and every position.
    /// </summary>
    private void SetPlayersPosition()
    {
        int j = 0;

        // The south gap spans SouthExclusionZone degrees around 270°. With 60°, it runs from 240°
        // to 300°, the angles each arc starts from.
        float initialAngle = 270 - SouthExclusionZone / 2;
        float angleEnd = 270 + SouthExclusionZone / 2;
        List<Empire> empires = new List<Empire>();

        var localEmpire = SessionService.LocalPlayer.Empire;

        empires.Add(localEmpire);
        var ally = localEmpire.DepartmentOfForeignAffairs.GetAllied();
        if (ally != null && ally.Count > 0)
        {
            empires.AddRange(ally);
        }

        var peace = localEmpire.DepartmentOfForeignAffairs.GetEmpiresByDiplomaticStatus(DiplomaticStatusDatatableElement.Peace);
        if (peace != null && peace.Count > 0)
        {
            empires.AddRange(peace);
        }

        var coldWar = localEmpire.DepartmentOfForeignAffairs.GetEmpiresByDiplomaticStatus(DiplomaticStatusDatatableElement.ColdWar);
        if (coldWar != null && coldWar.Count > 0)
        {
            empires.AddRange(coldWar);
        }

        var war = localEmpire.DepartmentOfForeignAffairs.GetEmpiresByDiplomaticStatus(DiplomaticStatusDatatableElement.War);
        if (war != null && war.Count > 0)
        {
            empires.AddRange(war);
        }

        var eliminated = localEmpire.DepartmentOfForeignAffairs.GetEmpiresByDiplomaticStatus(DiplomaticStatusDatatableElement.Eliminated);
        if (eliminated != null && eliminated.Count > 0)
        {
            empires.AddRange(eliminated);
        }

        // Empires the local player has no status with are added here; they later get the unknown
        // prefab.
        for (int i = 0; i < SessionService.Players.Count; i++)
        {
            if (SessionService.Players[i].Empire != localEmpire && 
                !localEmpire.DepartmentOfForeignAffairs.StatusBetweenEmpires.ContainsKey(SessionService.Players[i].Empire))
            {
                empires.Add(SessionService.Players[i].Empire);
            }
        }

        // Iterating over a copy lets the loops below remove and re-add entries in empires without
        // disturbing the iteration.
        List<Empire> copyEmpires = new List<Empire>(empires);
        for (int i = 0; i < copyEmpires.Count; i++)
        {
            // The break means only one Pirates entry is removed, at the index it had in the copy.
            if (copyEmpires[i].Player.Tags.Contains("Pirates"))
            {
                empires.RemoveAt(i);
                break;
            }
        }

        for (int i = 0; i < copyEmpires.Count; i++)
        {
            // Remove then Add moves each eliminated empire to the end, keeping their relative
            // order.
            if (copyEmpires[i].IsEliminated)
            {
                empires.Remove(copyEmpires[i]);
                empires.Add(copyEmpires[i]);
            }
        }
        
        // Spacing between neighbours on an arc: with 60° south and 90° north exclusion, this is
        // (180 − 30 − 45) / 3 = 35°.
        float angle = 180 - SouthExclusionZone / 2 - NorthExclusionZone / 2;
        float angleBetweenPeople = angle / 3;

        // The first half, rounded up, fills the arc that starts at angleEnd, and the rest fill the
        // arc that starts at initialAngle.
        float half = Mathf.CeilToInt(empires.Count / 2.0f);

        float count = 0;
        float count_bis = half;

        for (int i = 0; i < empires.Count; i++)
        {
            var playerFaction = this.InstantiatePlayer(empires[i]);
            this.players.Add(playerFaction, empires[i]);

            Vector3 position = Vector3.zero;
            // Trace with 5 empires and the defaults: half is 3, so the first three get 300 + 35·2
            // = 370° (that is 10°), 335° and 300°. The remaining two get 240° and 205°. Angles are
            // stored in radians.
            if (count_bis > 0)
            {
                float temp_angle = Mathf.Deg2Rad * (angleEnd + angleBetweenPeople * (count_bis - 1));
                position = new Vector3(this.PlayersRadius * Mathf.Cos(temp_angle), 0.0f, this.PlayersRadius * Mathf.Sin(temp_angle));
                this.initialAngles.Add(playerFaction, temp_angle);
                playerFaction.transform.position = position;
                count_bis--;
            }
            else
            {
                float temp_angle = Mathf.Deg2Rad * (initialAngle - angleBetweenPeople * count);
                position = new Vector3(this.PlayersRadius * Mathf.Cos(temp_angle), 0.0f, this.PlayersRadius * Mathf.Sin(temp_angle));
                this.initialAngles.Add(playerFaction, temp_angle);
                playerFaction.transform.position = position;
                count++;
            }

            // Every hologram records its ring slot, including the one moved to the center, so a
            // later swap can send it back.
            this.initialPositions.Add(playerFaction, position);

            // With ResetFocus, the first entry, which is the local empire, becomes leader;
            // otherwise the DiplomacyScreen's focused empire does.
            if (i == 0 && DiplomacyScreen.Instance.ResetFocus)
            {
                playerFaction.transform.position = Vector3.zero;
                this.leader = playerFaction;
                this.leader.transform.localScale = new Vector3(this.LeaderScaling, this.LeaderScaling, this.LeaderScaling);
            }
            else if (!DiplomacyScreen.Instance.ResetFocus && empires[i] == DiplomacyScreen.Instance.FocusedEmpire)
            {
                playerFaction.transform.position = Vector3.zero;
                this.leader = playerFaction;
                this.leader.transform.localScale = new Vector3(this.LeaderScaling, this.LeaderScaling, this.LeaderScaling);
            }

            j++;
        }
        
        this.DrawLines();
    }

    /// <summary>
    /// Places one attitude icon over each AI hologram that is not the leader, not eliminated and
    /// not the local empire. The main image is that AI's attitude towards the leader's empire. The
    /// trend glyph shows the trend of its attitude towards the local empire, looked up in the GUI
    /// info table by the trend state's name. Slots are taken in order, only while index + 1 is
    /// below their count, and every unused slot is hidden.
    /// </summary>
    private void DisplayAttitudeIcons()
    {
        IGuiInfoDatatable guiInfoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
        Diagnostics.Assert(guiInfoDatatable != null);

        int index = 0;
        foreach (var playerFaction in this.players)
        {
            if (playerFaction.Key != this.leader &&
                playerFaction.Value.EmpirePlayerType == Empire.PlayerType.AI &&
                playerFaction.Value.IsEliminated == false &&
                playerFaction.Value != SessionService.LocalPlayer.Empire)
            {
                Transform dummyAttitude = this.FindDummyAttitude(playerFaction.Key.transform);
                if (dummyAttitude != null)
                {
                    AttitudeDatatableElement attitudeDatatableElementCurrent = null;
                    // Only empires whose EmpireAI is an AI_Empire have an attitude layer to query;
                    // others get no icon.
                    AI_Empire empire01 = playerFaction.Value.EmpireAI as AI_Empire;
                    if (empire01 != null)
                    {
                        Empire empire02;
                        if (this.players.TryGetValue(this.leader, out empire02))
                        {
                            attitudeDatatableElementCurrent = empire01.AttitudeLayer.GetAttitudeTowards(empire02);
                            if (attitudeDatatableElementCurrent != null)
                            {
                                if (index + 1 < DiplomacyScreen.Instance.AttitudeIcons.Count)
                                {
                                    var ageControlParent = DiplomacyScreen.Instance.AttitudeIcons[index++].GetComponent<AGEcontrol>();
                                    if (ageControlParent != null)
                                    {
                                        ageControlParent.Visible = true;
                                        ageControlParent.Enable = true;
                                        // WorldToScreenPoint measures y from the bottom, while the
                                        // GUI measures from the top, so y is flipped; both axes
                                        // subtract half the size to center the icon. Example:
                                        // screen height 1080, projected y 300 and icon height 40
                                        // give 1080 − 300 − 20 = 760.
                                        Vector3 pos = CameraService.Camera.WorldToScreenPoint(dummyAttitude.position);

                                        ageControlParent.Position.x = pos.x - ageControlParent.Position.width / 2;
                                        ageControlParent.Position.y = Screen.height - pos.y - ageControlParent.Position.height / 2;

                                        ageControlParent.SetPrivatePosition(ageControlParent.Position);

                                        Diagnostics.Assert(ageControlParent.transform.FindChild("Attitude") != null);
                                        AGEcontrol ageControlChild01 = ageControlParent.transform.FindChild("Attitude").GetComponent<AGEcontrol>();
                                        if (ageControlChild01 != null)
                                        {
                                            ageControlChild01.Image = AGEmanager.Instance.FindDynamicTexture(attitudeDatatableElementCurrent._GuiDatatableElement.Icon.Small, false);
                                        }

                                        Diagnostics.Assert(ageControlParent.transform.FindChild("Trend") != null);
                                        AGEcontrol ageControlChild02 = ageControlParent.transform.FindChild("Trend").GetComponent<AGEcontrol>();
                                        if (ageControlChild02 != null)
                                        {
                                            Attitude attitude = empire01.AttitudeLayer.GetEmpireAttitude(SessionService.LocalPlayer.Empire);
                                            ageControlChild02.SetRenderedFont(AGEmanager.Instance.FontMap);
                                            AGEfont renderedFont = ageControlChild02.GetRenderedFont();
                                            if (renderedFont != null && attitude != null)
                                            {
                                                var datatableElement = guiInfoDatatable.GetValue(attitude.GetEmpireAttitudeRealTrendState().ToString());
                                                if (datatableElement != null)
                                                {
                                                    ageControlChild02.Image = renderedFont.FetchTextureOfChar(datatableElement.CharCode);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // Hides slots left over from an earlier call, for example when the new leader has fewer
        // eligible AI neighbours.
        if (index < DiplomacyScreen.Instance.AttitudeIcons.Count)
        {
            for (var j = index; j < DiplomacyScreen.Instance.AttitudeIcons.Count; ++j)
            {
                DiplomacyScreen.Instance.AttitudeIcons[j].GetComponent<AGEcontrol>().Visible = false;
            }
        }
    }

    /// <summary>
    /// Places a death icon over each eliminated empire's hologram and sets its image to the
    /// Diplomacy_Dead texture from Resources. The icon is anchored on a Dummy_Inspect_Icon found
    /// one level below one of the hologram's direct children. Eliminated holograms without that
    /// anchor get no icon and use no slot.
    /// </summary>
    private void DisplayDeathIcons()
    {
        this.indexDeathIcons = 0;
        foreach (var playerFaction in this.players)
        {
            if (playerFaction.Value.IsEliminated == true)
            {
                Transform dummyAttitude = null;
                for (int i = 0; i < playerFaction.Key.transform.childCount; i++)
                {
                    dummyAttitude = playerFaction.Key.transform.GetChild(i).FindChild("Dummy_Inspect_Icon");
                    if (dummyAttitude != null)
                    {
                        break;
                    }
                }

                if (dummyAttitude != null)
                {
                    // Assumes DeathIcons has a slot for every eliminated empire; the index goes
                    // back to 0 at the start of each pass.
                    var ageControlParent = DiplomacyScreen.Instance.DeathIcons[this.indexDeathIcons++].GetComponent<AGEcontrol>();
                    if (ageControlParent != null)
                    {
                        ageControlParent.Visible = true;
                        ageControlParent.Enable = true;
                        Vector3 pos = CameraService.Camera.WorldToScreenPoint(dummyAttitude.position);

                        ageControlParent.Position.x = pos.x - ageControlParent.Position.width / 2;
                        ageControlParent.Position.y = Screen.height - pos.y - ageControlParent.Position.height / 2;

                        ageControlParent.SetPrivatePosition(ageControlParent.Position);
                        Diagnostics.Assert(ageControlParent.transform.FindChild("Death") != null);
                        AGEcontrol ageControlChild = ageControlParent.transform.FindChild("Death").GetComponent<AGEcontrol>();
                        if (ageControlChild != null)
                        {
                            ageControlChild.Image = Resources.Load("Gui/DynamicBitmaps/Diplomacy/Diplomacy_Dead") as Texture2D;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Looks one level below each direct child of the hologram for an object named Dummy_Attitude.
    /// It returns the first one found, or null when no child has one.
    /// </summary>
    private Transform FindDummyAttitude(Transform parent)
    {
        Transform dummyAttitude = null;
        for (int i = 0; i < parent.childCount; i++)
        {
            dummyAttitude = parent.GetChild(i).FindChild("Dummy_Attitude");
            if (dummyAttitude != null)
            {
                break;
            }
        }

        return dummyAttitude;
    }

    /// <summary>
    /// Idle state loop, run once per frame. A back request first closes an open modal panel; if
    /// none is open, it asks the view service to return to GalaxyView and ends the loop. The loop
    /// then finishes any point animation left from a swap, or otherwise rotates the rings. A left
    /// click that hits a collider other than the leader sets up a swap and switches to
    /// SwappingAnimation.
    /// </summary>
    private IEnumerator FSM_UpdateDiplomacyView()
    {
        while (true)
        {
            if ((this.BackRequest()))
            {
                if ((_ModalPanel.CurrentModalPanel != null))
                {
                    _ModalPanel.CurrentModalPanel.Hide(false);
                }
                else
                {
                    var viewService = _Services.GetService<IViewService>();
                    if (viewService != null)
                    {
                        viewService.PostViewChangeBack("GalaxyView");
                    }

                    break;
                }
            }

            // After a swap, the points wait ParticlesDelay seconds. Then pointsCounter is set to
            // the start for the current direction, 0.001 when moving back to the rings, so the
            // block below animates them.
            if (this.oldStateIsSwapping)
            {
                if (this.delayCounter < this.ParticlesDelay)
                {
                    this.delayCounter += Time.deltaTime;
                    this.resetPointsCounter = false;
                }
                else if (!this.resetPointsCounter)
                {
                    this.pointsCounter = (this.directionParticules > 0) ? 0.001f : this.LengthSwapAnimation - 0.001f;
                    this.resetPointsCounter = true;
                    this.oldStateIsSwapping = false;
                }
            }

            // Vector3.Lerp clamps its factor to 0..1, so overshooting by one frame's step still
            // yields an end position. On the next frame the counter is out of range and rotation
            // resumes.
            if (this.pointsCounter > 0 && this.pointsCounter <= this.LengthSwapAnimation)
            {
                this.pointsCounter += (Time.deltaTime * this.directionParticules);
                for (int i = 0; i < this.circlesParent.transform.GetChildCount(); i++)
                {
                    this.circlesParent.transform.GetChild(i).localPosition = Vector3.Lerp(this.pointsData[i][1], this.pointsData[i][0], this.pointsCounter / this.LengthSwapAnimation);
                }
            }
            else
            {
                // The rings spin around world up at Speed degrees per second whenever no point
                // animation is running.
                this.circlesParent.transform.Rotate(circlesParent.transform.up, Time.deltaTime * this.Speed, Space.World);
            }

            // Clicks are ignored while AGEmanager reports the mouse as covered.
            if (Input.GetMouseButtonDown(0) && AGEmanager.Instance.IsMouseCovered() == false)
            {
                Ray ray = CameraService.Camera.ScreenPointToRay(Input.mousePosition);
                RaycastHit ray_hit;
                if (Physics.Raycast(ray, out ray_hit) == true)
                {
                    // The leader is excluded, so clicking it does nothing; the hit object itself
                    // is used as the second swap object.
                    if (ray_hit.collider != null && ray_hit.collider.gameObject != this.leader)
                    {
                        DiplomacyScreen.Instance.ActivateDiplomacyIcons(false, false);
                        this.swapInfos = null;
                        if (this.initialPositions.ContainsKey(this.leader))
                        {
                            var leaderInitialPosition = initialPositions[this.leader];
                            // The old leader moves from the center to its recorded ring slot, and
                            // the clicked hologram moves from its slot to the leader's current
                            // position.
                            this.swapInfos = new SwapInfo[]
                            {
                                new SwapInfo(this.leader, this.leader.transform.position, leaderInitialPosition),
                                new SwapInfo(ray_hit.collider.gameObject, ray_hit.collider.gameObject.transform.position, this.leader.transform.position)
                            };

                            // Lines are cleared now because their endpoints move during the swap;
                            // DrawLines rebuilds them for the new leader when the swap ends.
                            // Flipping the direction to −1 makes the points scatter towards the
                            // shape during the swap.
                            this.ClearMeshFilterElements();
                            this.resetPointsCounter = false;
                            this.directionParticules *= -1;
							this.PostStateChange("SwappingAnimation");
                            // Breaking ends this coroutine; the swapping state takes over.
                            break;
                        }
                    }
                }
            }

            yield return null;
        }
    }

    /// <summary>
    /// Swapping state. It plays the selection sound, disables the two swapped colliders and hides
    /// the attitude icons. Each frame it then moves and scales both holograms linearly over
    /// LengthSwapAnimation seconds while the points scatter. When time is up, it snaps to the final
    /// values, makes the clicked object leader and redraws lines and icons. It then arms the
    /// delayed return of the points and posts UpdateDiplomacyView.
    /// </summary>
    private IEnumerator FSM_SwappingAnimation()
    {
        ISoundService soundService = _Services.GetService<ISoundService>();
        soundService.Play2DSound(DiplomacyView.factionSelect);

        this.SetColliderStateDuringSwapping(false);

        for (var i = 0; i < DiplomacyScreen.Instance.AttitudeIcons.Count; ++i)
        {
            DiplomacyScreen.Instance.AttitudeIcons[i].GetComponent<AGEcontrol>().Visible = false;
        }

        while (true)
        {
            this.animationCounter += Time.deltaTime;

            // The final frame sets exact end positions and scales, since the interpolated values
            // of the earlier frames stop short of t = 1.
            if (this.animationCounter > this.LengthSwapAnimation)
            {
                this.swapInfos[0].SwapObject.transform.position = this.swapInfos[0].To;
                this.swapInfos[1].SwapObject.transform.position = this.swapInfos[1].To;
                this.swapInfos[0].SwapObject.transform.localScale = new Vector3(this.originHologramScaling, this.originHologramScaling, this.originHologramScaling);
                this.swapInfos[1].SwapObject.transform.localScale = new Vector3(this.LeaderScaling, this.LeaderScaling, this.LeaderScaling);

                this.animationCounter = 0;
                // pointsCounter 0 stops point interpolation until the idle state's delay expires.
                // The direction goes back to +1, so the points then return to the rings.
                this.pointsCounter = 0;
                this.directionParticules *= -1;
                this.leader = swapInfos[1].SwapObject;
                this.DrawLines();

                Empire empire;
                if (this.players.TryGetValue(this.leader, out empire))
                {
                    // Icons are shown for the new leader's empire only if the clicked object is a
                    // key in players.
                    this.EnableDiplomaticIcons(true, empire);
                }

                this.delayCounter = 0;
                this.oldStateIsSwapping = true;
                this.SetColliderStateDuringSwapping(true);
                this.DisplayAttitudeIcons();

                this.PostStateChange("UpdateDiplomacyView");
                break;
            }

            float t = this.animationCounter / this.LengthSwapAnimation;
            t = Mathf.Clamp01(t);
            if (this.swapInfos != null)
            {
                this.swapInfos[0].SwapObject.transform.position = Vector3.Lerp(this.swapInfos[0].From, this.swapInfos[0].To, t);
                this.swapInfos[1].SwapObject.transform.position = Vector3.Lerp(this.swapInfos[1].From, this.swapInfos[1].To, t);

                // Sizes trade places linearly. Example with LeaderScaling 2 and a normal scale of
                // 1 at t = 0.25: variation is 0.25, so the old leader shrinks to 1.75 and the new
                // one grows to 1.25.
                var diff = this.LeaderScaling - this.originHologramScaling;
                var variation = diff * t;
                this.swapInfos[0].SwapObject.transform.localScale = new Vector3(this.LeaderScaling - variation, this.LeaderScaling - variation, this.LeaderScaling - variation);
                this.swapInfos[1].SwapObject.transform.localScale = new Vector3(this.originHologramScaling + variation, this.originHologramScaling + variation, this.originHologramScaling + variation);
            }

            // On the first frame the counter starts at LengthSwapAnimation − 0.001, because the
            // direction is −1. The points therefore move from ring towards shape as it counts
            // down.
            if (!this.resetPointsCounter)
            {
                this.pointsCounter = (this.directionParticules > 0) ? 0.001f : this.LengthSwapAnimation - 0.001f;
                this.resetPointsCounter = true;
            }

            if (this.pointsCounter > 0 && this.pointsCounter <= this.LengthSwapAnimation)
            {
                this.pointsCounter += (Time.deltaTime * this.directionParticules);
                for (int i = 0; i < this.circlesParent.transform.GetChildCount(); i++)
                {
                    this.circlesParent.transform.GetChild(i).localPosition = Vector3.Lerp(this.pointsData[i][1], this.pointsData[i][0], this.pointsCounter / this.LengthSwapAnimation);
                }
            }

            yield return null;
        }
    }

    /// <summary>
    /// Turns the MeshCollider on the root of each of the two swapped objects off or on; colliders
    /// on their children are untouched. It does nothing unless swapInfos holds exactly two entries.
    /// </summary>
    private void SetColliderStateDuringSwapping(bool enable)
    {
        if (this.swapInfos.Length != 2)
        {
            return;
        }

        var collider = this.swapInfos[0].SwapObject.GetComponent<MeshCollider>();
        if (collider != null)
        {
            collider.enabled = enable;
        }

        collider = this.swapInfos[1].SwapObject.GetComponent<MeshCollider>();
        if (collider != null)
        {
            collider.enabled = enable;
        }
    }

    /// <summary>
    /// Moves the screen's contact and inspect areas over the leader's Dummy_Deal_Icon and
    /// Dummy_Inspect_Icon anchors, each searched one level below the leader's direct children. It
    /// then selects contactedEmpire as ambassador and turns the diplomacy icons on or off. The
    /// second flag passed to ActivateDiplomacyIcons is true only when contactedEmpire is the local
    /// empire.
    /// </summary>
    private void EnableDiplomaticIcons(bool enable, Empire contactedEmpire)
    {
        Diagnostics.Assert(this.leader != null);
        Diagnostics.Assert(DiplomacyScreen.Instance != null);

        Transform parentIcon = null;
        for (int i = 0; i < this.leader.transform.childCount; i++)
        {
            parentIcon = this.leader.transform.GetChild(i).FindChild("Dummy_Deal_Icon");
            if (parentIcon != null)
            {
                break;
            }
        }

        Diagnostics.Assert(parentIcon != null);
        // This uses the same screen conversion as the attitude icons: y is flipped from bottom-up
        // screen space and the area is centered on the anchor.
        Vector3 pos = CameraService.Camera.WorldToScreenPoint(parentIcon.transform.position);
        DiplomacyScreen.Instance.ContactArea.Position.x = pos.x - DiplomacyScreen.Instance.ContactArea.Position.width / 2;
        DiplomacyScreen.Instance.ContactArea.Position.y = Screen.height - pos.y - DiplomacyScreen.Instance.ContactArea.Position.height / 2;
        DiplomacyScreen.Instance.ContactArea.SetPrivatePosition(DiplomacyScreen.Instance.ContactArea.Position);

        Transform inspectIcon = null;
        for (int i = 0; i < this.leader.transform.childCount; i++)
        {
            inspectIcon = this.leader.transform.GetChild(i).FindChild("Dummy_Inspect_Icon");
            if (inspectIcon != null)
            {
                break;
            }
        }

        Diagnostics.Assert(inspectIcon != null);
        pos = CameraService.Camera.WorldToScreenPoint(inspectIcon.transform.position);
        DiplomacyScreen.Instance.InspectArea.Position.x = pos.x - DiplomacyScreen.Instance.InspectArea.Position.width / 2;
        DiplomacyScreen.Instance.InspectArea.Position.y = Screen.height - pos.y - DiplomacyScreen.Instance.InspectArea.Position.height / 2;
        DiplomacyScreen.Instance.InspectArea.SetPrivatePosition(DiplomacyScreen.Instance.InspectArea.Position);

        DiplomacyScreen.Instance.OnSelectAmbassador(contactedEmpire);
        DiplomacyScreen.Instance.ActivateDiplomacyIcons(enable, SessionService.LocalPlayer.Empire == contactedEmpire);
    }

    /// <summary>
    /// Draws a line from the leader to each empire the leader has a status with, choosing the mesh
    /// by status name. It then chains alliance arcs along the ring between the local empire's
    /// allies. Pirates, eliminated empires and empires the local player has never met are skipped,
    /// so no line points at an unknown-empire socle. Lines append to the per-status buffers, which
    /// must be cleared before a redraw for another leader.
    /// </summary>
    private void DrawLines()
    {
        Diagnostics.Assert(this.leader != null);

        Empire leaderEmpire;
        if (this.players.TryGetValue(this.leader, out leaderEmpire))
        {
            Dictionary<Empire, DiplomaticStatusDatatableElement> goodStatus = leaderEmpire.DepartmentOfForeignAffairs.StatusBetweenEmpires;
            Diagnostics.Assert(goodStatus != null);
            Vector3 empireEnd = Vector3.zero;

            foreach (var status in goodStatus)
            {
                if (status.Key.Player.Tags.Contains("Pirates"))
                {
                    continue;
                }

                if (status.Key.IsEliminated)
                {
                    continue;
                }

                if (SessionService.LocalPlayer.Empire != status.Key &&
                    !SessionService.LocalPlayer.Empire.DepartmentOfForeignAffairs.StatusBetweenEmpires.ContainsKey(status.Key))
                {
                    continue;
                }

                // Find the empire corresponding to the current status dictionary element from players dictionary
                foreach (var couple in this.players)
                {
                    if (couple.Value == status.Key)
                    {
                        empireEnd = couple.Key.transform.position;
                        break;
                    }
                }

                // Status names map to the mesh indices set in LoadGame: Alliance 0, Peace 1,
                // ColdWar 2, War 3. Any other status draws nothing.
                switch ((string)status.Value.Name)
                {
                    case "War":
                        this.BuildLine(this.leader.transform.position, empireEnd, 3);
                        break;

                    case "ColdWar":
                        this.BuildLine(this.leader.transform.position, empireEnd, 2);
                        break;

                    case "Alliance":
                        this.BuildLine(this.leader.transform.position, empireEnd, 0);
                        break;

                    case "Peace":
                        this.BuildLine(this.leader.transform.position, empireEnd, 1);
                        break;
                }
            }

            var localEmpire = SessionService.LocalPlayer.Empire;
            var allies = localEmpire.DepartmentOfForeignAffairs.GetAllied();
            if ((allies != null) && (allies.Count > 0))
            {
                // The local empire is put first, so the chain runs from the local empire through
                // each ally in list order. The leader and eliminated empires are left out; the
                // leader sits at the center, off the ring.
                allies.Insert(0, localEmpire);
                List<GameObject> playerAllied = new List<GameObject>();
                for (int j = 0; j < allies.Count; ++j)
                {
                    if (!allies[j].IsEliminated && allies[j] != leaderEmpire)
                    {
                        foreach (var couple in this.players)
                        {
                            if (couple.Value == allies[j])
                            {
                                playerAllied.Add(couple.Key);
                                break;
                            }
                        }
                    }
                }

                // Arcs need at least two ring holograms; n holograms give n − 1 arcs, each from
                // one to the next.
                if (playerAllied.Count >= 2)
                {
                    for (int p = 0; p < playerAllied.Count - 1; ++p)
                    {
                        this.BuildArc(playerAllied[p], playerAllied[p + 1]);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Appends a curved strip along the players' circle to the alliance buffers (index 0) and
    /// rebuilds that mesh; the strip is LineWidth wide and centred on PlayersRadius. It starts at
    /// the stored slot angle of from and steps by decreasing angle. The sweep is the unsigned angle
    /// between the two holograms' positions, split into 50 steps, of which 49 quads are built.
    /// </summary>
    private void BuildArc(GameObject from, GameObject to)
    {
        int z = 0;

        int subdivision = 50;

        var bot = this.PlayersRadius - this.LineWidth / 2;
        var up = this.PlayersRadius + this.LineWidth / 2;
        var start = this.initialAngles[from];
        // Example: holograms 35° apart give 35° · π/180 / 50 ≈ 0.0122 rad per step.
        float deltaAngle = Vector3.Angle(from.transform.position, to.transform.position) * Mathf.Deg2Rad / subdivision;
        float deltaUv = 1f / subdivision;

        for (var i = 0; i < subdivision - 1; ++i)
        {
            // Each step adds the outer then inner vertex at the current angle, then the outer and
            // inner vertex at the next angle. v is 1 on the outer edge and 0 on the inner edge; u
            // runs along the arc.
            this.verts[0].Add(new Vector3(up * Mathf.Cos(start - deltaAngle * i), 0, up * Mathf.Sin(start - deltaAngle * i)));
            this.uvs[0].Add(new Vector2(deltaUv * i, 1));
            this.verts[0].Add(new Vector3(bot * Mathf.Cos(start - deltaAngle * i), 0, bot * Mathf.Sin(start - deltaAngle * i)));
            this.uvs[0].Add(new Vector2(deltaUv * i, 0));
            this.verts[0].Add(new Vector3(up * Mathf.Cos(start - deltaAngle * (i + 1)), 0, up * Mathf.Sin(start - deltaAngle * (i + 1))));
            this.uvs[0].Add(new Vector2(deltaUv * (i + 1), 1));
            this.verts[0].Add(new Vector3(bot * Mathf.Cos(start - deltaAngle * (i + 1)), 0, bot * Mathf.Sin(start - deltaAngle * (i + 1))));
            this.uvs[0].Add(new Vector2(deltaUv * (i + 1), 0));
            // With the counter at b, the indices added are b, b+1, b+2 and b+2, b+1, b+3, two
            // triangles covering the quad. The counter ends at b+4, the next free vertex.
            this.indices[0].Add(this.indexTriangles[z]);
            this.indices[0].Add(++this.indexTriangles[z]);
            this.indices[0].Add(++this.indexTriangles[z]);
            this.indices[0].Add(this.indexTriangles[z]);
            this.indices[0].Add(--this.indexTriangles[z]);
            this.indexTriangles[z] += 2;
            this.indices[0].Add(this.indexTriangles[z]);
            this.indexTriangles[z]++;
        }

        // The mesh is rebuilt from the whole buffer, so earlier lines and arcs of the same status
        // stay in it.
        Mesh mesh = meshFilter[z].mesh;
        mesh.Clear();
        mesh.vertices = this.verts[z].ToArray();
        mesh.triangles = this.indices[z].ToArray();
        mesh.uv = this.uvs[z].ToArray();
        mesh.RecalculateNormals();
        mesh.Optimize();
    }

    /// <summary>
    /// Appends a flat quad, LineWidth wide, running from from to to into the buffers of status
    /// index, then rebuilds that mesh. The side offset is the cross product of the line direction
    /// with world up, so the quad lies in the horizontal plane. If from and to coincide, the
    /// direction is zero and the quad collapses.
    /// </summary>
    private void BuildLine(Vector3 from, Vector3 to, int index)
    {
        var v_Rot = Vector3.Normalize(from - to);
        var v_Dir = Vector3.Cross(v_Rot, Vector3.up);
        var offset = v_Dir.normalized * LineWidth / 2;
        var topLeft = from + offset;
        var bottomLeft = from - offset;
        var topRight = to + offset;
        var bottomRight = to - offset;

        // UVs put u = 0 at from and u = 1 at to, with v running across the width.
        this.verts[index].Add(topLeft);
        this.uvs[index].Add(Vector2.zero);

        this.verts[index].Add(bottomLeft);
        this.uvs[index].Add(new Vector2(0, 1));

        this.verts[index].Add(topRight);
        this.uvs[index].Add(new Vector2(1, 0));

        this.verts[index].Add(bottomRight);
        this.uvs[index].Add(new Vector2(1, 1));

        // Same index pattern as BuildArc: for base b, the triangles are (b, b+1, b+2) and (b+2,
        // b+1, b+3), leaving the counter at b+4.
        this.indices[index].Add(this.indexTriangles[index]);
        this.indices[index].Add(++this.indexTriangles[index]);
        this.indices[index].Add(++this.indexTriangles[index]);
        this.indices[index].Add(this.indexTriangles[index]);
        this.indices[index].Add(--this.indexTriangles[index]);
        this.indexTriangles[index] += 2;
        this.indices[index].Add(this.indexTriangles[index]);
        this.indexTriangles[index]++;

        Mesh mesh = this.meshFilter[index].mesh;
        mesh.Clear();
        mesh.vertices = this.verts[index].ToArray();
        mesh.triangles = indices[index].ToArray();
        mesh.uv = this.uvs[index].ToArray();
        mesh.RecalculateNormals();
        mesh.Optimize();
    }

    #endregion
}
