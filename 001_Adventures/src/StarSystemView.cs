/*
 * Builds and runs an interactive 3D view of one star system. Activation instantiates a scene
 * prefab, and a coroutine state machine (states are posted by name with PostStateChange and run by
 * the matching FSM_ methods) then builds one orbit per planet, with its moon, population, pods,
 * stations and anomaly visuals, and places the camera. The UpdateSystemView loop handles hover
 * focus, clicks, arrow keys and back requests. Clicking a focused planet animates into a planet
 * view; from there the player can step to neighbouring planets or animate back out.
 * GoToNextStarSytem and MoveToOtherPlanet only set flags and data that the update loops read on
 * their next pass, while the static PlanetView flag and PlanetController.FocusedPlanet carry the
 * shared focus state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Cyrotor;
using UnityEngine;

/// <summary>
/// Awake reads the StarSystemViewController sibling and asserts that it exists, so the attribute
/// keeps that lookup from failing.
/// </summary>
[RequireComponent(typeof(StarSystemViewController))]
public class StarSystemView : _View
{
	/// <summary>
	/// Prefab assets instantiated at runtime. StarSystemViewPrefab supplies the hierarchy that
	/// later lookups reach through paths such as "StarSystemView/Planets/OrbitN" and
	/// "StarSystemView/Dummies/...".
	/// </summary>
	public UnityEngine.Object StarSystemViewPrefab;
	public UnityEngine.Object DefaultPlanet;
	public UnityEngine.Object PointSphere;
	public UnityEngine.Object MoonPrefab;
	public UnityEngine.Object PopulationBlockPrefab;
	public UnityEngine.Object PlanetInfoPanelsPrefab;
	public UnityEngine.Object PanelStarSystemViewCameraPrefab;
	/// <summary>
	/// Extra camera created under the main camera to draw the planet info panels over the scene;
	/// ClearScene destroys it.
	/// </summary>
	private GameObject panelCamera;
	/// <summary>
	/// Elapsed time of the running transition. Each transition resets it to zero when it ends, so
	/// the next transition starts from zero. The planet-to-planet transition also resets it when it
	/// begins.
	/// </summary>
	private float transitionCounter;
	/// <summary>
	/// One info-panel object per planet, in planet order. InstantiateStarSystemViewPrefab replaces
	/// the list and FadePanelsInfo fades its renderers in.
	/// </summary>
	private List<GameObject> listPlanetInfoPanels;
	/// <summary>
	/// Moon of the focused planet while the planet view is open or being entered, and null in the
	/// plain system view.
	/// </summary>
	private GameObject currentMoon;
	private GameObject skybox3D;
	private GameObject instancePrefab;
	private StarSystemViewController starSystemViewController;
	/// <summary>
	/// Request to leave the planet view. Back() sets it, and so does a back request with no modal
	/// panel open; FSM_UpdatePlanetView polls it and clears it in FSM_InitializePlanetView.
	/// </summary>
	private bool shutdownPlanetOnGUIClose;
	/// <summary>
	/// Set by GoToNextStarSytem so that FSM_UpdateSystemView rebuilds the scene for the newly
	/// selected system.
	/// </summary>
	private bool needResetView;
	/// <summary>
	/// Set by MoveToOtherPlanet together with parameters, which holds the current and the new orbit
	/// transform; FSM_UpdatePlanetView consumes both to start the planet-to-planet transition.
	/// </summary>
	private bool switchToOtherPlanet;
	private object[] parameters;
	/// <summary>
	/// Screen positions of points just beyond the first and last orbits, refreshed by
	/// NeedBackCamera.
	/// </summary>
	private Vector3 leftEndScreenPosition;
	private Vector3 rightEndScreenPosition;
	private float counterFadePanel;
	/// <summary>
	/// Mesh colliders of the population blocks. A click whose ray hits one of them does not open
	/// the planet view.
	/// </summary>
	private List<MeshCollider> popBlocksCollider;
	/// <summary>
	/// Inspector-tuned values. The two moon scales must keep MoonScaleSystemView larger than
	/// MoonScalePlanetView, which FSM_InitializeStarSystemView asserts.
	/// </summary>
	public float PopulationBlockMaxScale = 1.2f;
	public float MaxInclination = 20f;
	public float OffsetBetweenPlanets = 0.5f;
	public float MaxRadius = 0.65f;
	public float MoonScaleSystemView = 0.25f;
	public float MoonScalePlanetView = 0.08f;
	public float MoonRotationSpeed = 1.5f;
	/// <summary>
	/// Camera offset from an orbit for the planet view; it is multiplied by MaxRadius. With the
	/// defaults (-0.7, 0.1, -2.8) * 0.65 gives (-0.455, 0.065, -1.82).
	/// </summary>
	public Vector3 DummyPositionPlanetView = new Vector3(-0.7f, 0.1f, -2.8f);
	/// <summary>
	/// Moon offset from its orbit, multiplied by half the planet's local scale on each axis.
	/// </summary>
	public Vector3 DummyPositionMoon = new Vector3(0.9f, -0.8f, -0.6f);
	public float FocusAnimationDuration = 0.2f;
	public float FocusDistance = 1f;
	public float PanelFadeDuration = 2f;
	public float TransitionAnimationDurationSystemToPlanet = 0.5f;
	public float TransitionAnimationDurationPlanetToPlanet = 0.5f;
	public Color MoonStatusExploredColor = Color.white;
	public Color MoonStatusExploredWithTempleColor = Color.white;
	public static readonly StaticString ViewName = new StaticString("StarSystemView");
	private readonly StaticString name = new StaticString("StarSystemView");
	private readonly StaticString layerMaskName = new StaticString("StarSystemViewLayer");
	/// <summary>
	/// World position the camera moves to in the planet view; it is taken from the focused orbit's
	/// DummyPlanetView child.
	/// </summary>
	private Vector3 targetPlanetView = Vector3.zero;
	/// <summary>
	/// Orbit spacing uses this value plus OffsetBetweenPlanets: orbit i sits at x = i * (1.3 +
	/// 0.5), so with the defaults Orbit3 is at x = 5.4.
	/// </summary>
	private float maxPlanetSize = 1.3f;
	/// <summary>
	/// Margin added beyond the outermost orbits when NeedBackCamera tests whether the row fits on
	/// screen.
	/// </summary>
	private float offset = 1.8f;
	/// <summary>
	/// Speed in units per second at which FSM_BackCamera pulls the camera back along -z.
	/// </summary>
	private float backCameraAcceleration = 6f;
	/// <summary>
	/// Camera position the planet-to-system transition returns to. It starts at the
	/// DummyCameraPosition and is overwritten with the live camera position when a planet is
	/// clicked.
	/// </summary>
	private Vector3 cameraPositionBeforeTransition = Vector3.zero;
	private Quaternion cameraInitialRotation = Quaternion.identity;
	private Quaternion cameraFinalRotation = Quaternion.identity;
	private Vector3 cameraPositionBeforeTransitionPlanetToPlanet = Vector3.zero;
	/// <summary>
	/// planets and orbits are filled in the same loop iteration, so planets[i] sits on orbits[i].
	/// moons only holds planets that have moons, so its indices do not line up with the other two
	/// lists.
	/// </summary>
	private List<GameObject> planets = new List<GameObject>();
	private List<GameObject> orbits = new List<GameObject>();
	private List<GameObject> moons = new List<GameObject>();
	/// <summary>
	/// GUI screen of the system view. It can still be null right after activation, which is why
	/// BindGui waits for it.
	/// </summary>
	private SystemScreen systemScreen;
	private SkyboxSettings skyboxSettingsInstance;
	/// <summary>
	/// True from the click that opens the planet view until the planet-to-system transition ends.
	/// Awake and Activate reset it to false.
	/// </summary>
	public static bool PlanetView
	{
		get;
		set;
	}
	/// <summary>
	/// Returns the layer number that LayerMask.NameToLayer gives for the view's layer name.
	/// </summary>
	public override int CullingMask
	{
		get
		{
			return LayerMask.NameToLayer(LayerMaskName);
		}
	}
	public override StaticString LayerMaskName
	{
		get
		{
			return this.layerMaskName;
		}
	}
	public StarSystem StarSystem
	{
		get;
		private set;
	}
	public override ICameraController CameraController
	{
		get
		{
			return this.starSystemViewController;
		}
	}
	public override StaticString Name
	{
		get
		{
			return this.name;
		}
	}
	/// <summary>
	/// In the planet view this only raises the shutdown flag, which FSM_UpdatePlanetView reacts to
	/// on its next frame. Otherwise it cancels any drag in progress and asks the view service to go
	/// back to the galaxy view.
	/// </summary>
	public void Back()
	{
		if (StarSystemView.PlanetView)
		{
			this.shutdownPlanetOnGUIClose = true;
		}
		else
		{
			if (_DragDropBehaviour.IsDragging)
			{
				_DragDropBehaviour.CancelDrag();
			}
			IViewService service = _Services.GetService<IViewService>();
			if (service != null)
			{
				service.PostViewChangeBack("GalaxyView", new object[0]);
			}
		}
	}
	/// <summary>
	/// On focus, shows the system screen for the star system passed at activation and caches it. On
	/// losing focus, hides the screen. In both cases it toggles the environment camera's colour
	/// correction, but only when the GUI service exists.
	/// </summary>
	public override void Focus(bool focused)
	{
		base.Focus(focused);
		IGuiService service = _Services.GetService<IGuiService>();
		if (service != null)
		{
			if (focused)
			{
				service.Show("18_SystemScreen", new object[]
				{
					base.Parameters[0]
				});
				this.systemScreen = (service.Screen as SystemScreen);
			}
			else
			{
				service.Hide(false);
			}
			IEnvironmentService environmentService = _Services.GetService<IEnvironmentService>();
			if (environmentService != null)
			{
				ColorCorrectionCurves colorCorrection = environmentService.Camera.GetComponent<ColorCorrectionCurves>();
				if (null != colorCorrection)
				{
					colorCorrection.enabled = focused;
				}
			}
		}
	}
	/// <summary>
	/// The prefab is instantiated before the init state runs because that state finds orbits and
	/// dummies by path inside the instance. On deactivation it turns off the blur, returns the
	/// skybox to its GUI type and tears the scene down.
	/// </summary>
	public override void Activate(bool active, params object[] parameters)
	{
		base.Activate(active, parameters);
		if (active)
		{
			// Activation requires Parameters[0] to be the StarSystem to show.
			Diagnostics.Assert(null != base.Parameters, "[StarSystemView] Activate: parameters are null.");
			Diagnostics.Assert(0 < base.Parameters.Length, "[StarSystemView] Activate: parameters are empty.");
			Diagnostics.Assert(base.Parameters[0] is StarSystem, "[StarSystemView] Activate: parameters[0] is not of type 'StarSystem'.");
			this.StarSystem = (base.Parameters[0] as StarSystem);
			Diagnostics.Log("Entering star system: " + this.StarSystem.LocalizedName);
			this.InstantiateStarSystemViewPrefab();
			IGuiService service = _Services.GetService<IGuiService>();
			this.systemScreen = (service.Screen as SystemScreen);
			StarSystemView.PlanetView = false;
			base.StartCoroutine(base.FiniteStateMachine("InitializeStarSystemView", new object[0]));
		}
		else
		{
			if (this.CameraService != null && this.CameraService.Camera != null)
			{
				BlurEffect blurEffect = this.CameraService.Camera.gameObject.GetComponent<BlurEffect>();
				if (blurEffect != null)
				{
					blurEffect.enabled = false;
				}
			}
			if (this.skyboxSettingsInstance != null)
			{
				this.skyboxSettingsInstance.Reset(SkyboxSettings.SkyboxType.Gui);
			}
			this.ClearScene();
		}
	}
	/// <summary>
	/// Works only while the system view is idle in UpdateSystemView. The old system is saved first
	/// because ClearScene sets StarSystem to null. The new scene is built when FSM_UpdateSystemView
	/// sees needResetView and posts InitializeStarSystemView again.
	/// </summary>
	public IEnumerator GoToNextStarSytem(bool next)
	{
		if (base.State == "UpdateSystemView")
		{
			// The fade was started by name, so it can be stopped by name before its panels are
			// destroyed.
			base.StopCoroutine("FadePanelsInfo");
			StarSystem oldStarSystem = this.StarSystem;
			this.ClearScene();
			this.InstantiateStarSystemViewPrefab();
			ReadOnlyCollection<StarSystem> starSystems = SessionService.LocalPlayer.Empire.DepartmentOfTheInterior.StarSystems;
			Diagnostics.Assert(starSystems != null);
			Diagnostics.Assert(oldStarSystem != null);
			// Wraps around the empire's system list. With 4 systems, next from index 3 gives 0 and
			// previous from index 0 gives 3. If the old system is not in the list, IndexOf gives
			// -1, so next selects 0 and previous selects the last.
			int index = starSystems.IndexOf(oldStarSystem);
			if (next)
			{
				index++;
				if (index >= starSystems.Count)
				{
					index = 0;
				}
			}
			else
			{
				index--;
				if (index < 0)
				{
					index = starSystems.Count - 1;
				}
			}
			this.StarSystem = starSystems[index];
			Diagnostics.Assert(this.StarSystem != null);
			IGuiService service = _Services.GetService<IGuiService>();
			Diagnostics.Assert(null != service);
			service.Show("18_SystemScreen", new object[]
			{
				this.StarSystem
			});
			this.needResetView = true;
		}
		yield return null;
		yield break;
	}
	/// <summary>
	/// Works only in UpdatePlanetView. It moves PlanetController.FocusedPlanet to the neighbouring
	/// orbit at once, updates the focus effect and buttons, and leaves the animation to
	/// FSM_TransitionPlanetToPlanet through switchToOtherPlanet and parameters.
	/// </summary>
	public IEnumerator MoveToOtherPlanet(bool right)
	{
		if (base.State == "UpdatePlanetView")
		{
			Transform currentOrbit = null;
			Transform newOrbit = null;
			if (right)
			{
				// The loop stops one short of the end, so when the last orbit holds the focused
				// planet nothing matches and no move happens.
				for (int i = 0; i < this.orbits.Count - 1; i++)
				{
					if (this.orbits[i] == PlanetController.FocusedPlanet.PlanetGameObject.transform.parent.gameObject)
					{
						currentOrbit = PlanetController.FocusedPlanet.PlanetGameObject.transform.parent;
						newOrbit = this.orbits[i + 1].transform;
						// Focus changes before SwitchCurrentMoon runs because that method makes
						// the new moon orbit the focused planet.
						PlanetController.FocusedPlanet = this.planets[i + 1].GetComponent<PlanetController>();
						Transform moonTransform = PlanetController.FocusedPlanet.PlanetGameObject.transform.parent.Find("DummyMoon/Moon");
						if (moonTransform != null)
						{
							this.SwitchCurrentMoon(moonTransform.gameObject);
						}
						break;
					}
				}
			}
			else
			{
				for (int i = this.orbits.Count - 1; i >= 0; i--)
				{
					if (this.orbits[i] == PlanetController.FocusedPlanet.PlanetGameObject.transform.parent.gameObject)
					{
						currentOrbit = PlanetController.FocusedPlanet.PlanetGameObject.transform.parent;
						newOrbit = this.orbits[i - 1].transform;
						PlanetController.FocusedPlanet = this.planets[i - 1].GetComponent<PlanetController>();
						Transform moonTransform = PlanetController.FocusedPlanet.PlanetGameObject.transform.parent.Find("DummyMoon/Moon");
						if (moonTransform != null)
						{
							this.SwitchCurrentMoon(moonTransform.gameObject);
						}
						break;
					}
				}
			}
			// The focus effect follows the new planet. The navigation buttons hide at the ends of
			// the row: with 3 planets and index 2 focused, Next is hidden and Previous is shown.
			// With a single planet only Previous is touched.
			for (int i = 0; i < this.planets.Count; i++)
			{
				PlanetController planetController = this.planets[i].GetComponent<PlanetController>();
				if (planetController != null && planetController == PlanetController.FocusedPlanet)
				{
					if (null != PlanetFocusEffect.Instance)
					{
						PlanetFocusEffect.Instance.gameObject.transform.parent = this.planets[i].transform;
						PlanetFocusEffect.Instance.gameObject.transform.localPosition = Vector3.zero;
					}
					if (i == 0)
					{
						this.systemScreen.ButtonPrevious.Visible = false;
						this.systemScreen.ButtonPrevious.Enable = false;
						if (this.planets.Count > 1)
						{
							this.systemScreen.ButtonNext.Visible = true;
							this.systemScreen.ButtonNext.Enable = true;
						}
					}
					else if (i == this.planets.Count - 1)
					{
						this.systemScreen.ButtonNext.Visible = false;
						this.systemScreen.ButtonNext.Enable = false;
						if (this.planets.Count > 1)
						{
							this.systemScreen.ButtonPrevious.Visible = true;
							this.systemScreen.ButtonPrevious.Enable = true;
						}
					}
					else if (this.planets.Count > 1)
					{
						this.systemScreen.ButtonNext.Visible = true;
						this.systemScreen.ButtonNext.Enable = true;
						this.systemScreen.ButtonPrevious.Visible = true;
						this.systemScreen.ButtonPrevious.Enable = true;
					}
				}
			}
			// Only acts when a neighbour was found. It records where the camera starts and enables
			// the new orbit's renderers so the orbit is visible while it scales in.
			if (currentOrbit != null && newOrbit != null)
			{
				this.cameraPositionBeforeTransitionPlanetToPlanet = this.CameraService.Camera.transform.position;
				this.switchToOtherPlanet = true;
				this.parameters = new object[]
				{
					currentOrbit,
					newOrbit
				};
				this.ActiveRenderersForSpecificPlanet(newOrbit.gameObject, true);
			}
		}
		yield return null;
		yield break;
	}
	protected override void Awake()
	{
		base.Awake();
		this.starSystemViewController = base.GetComponent<StarSystemViewController>();
		Diagnostics.Assert(null != this.starSystemViewController, "The 'StarSystemView' must have a 'StarSystemViewController' behaviour as sibling component.");
		StarSystemView.PlanetView = false;
	}
	/// <summary>
	/// Polls once per frame until the game service has been registered.
	/// </summary>
	protected override IEnumerator Load()
	{
		base.Load();
		IGameService gameService = _Services.GetService<IGameService>();
		while (gameService == null)
		{
			yield return null;
			gameService = _Services.GetService<IGameService>();
		}
		yield break;
	}
	/// <summary>
	/// Waits for the system screen, then gives every Panel under this view the screen's planet
	/// panels and the system renderer.
	/// </summary>
	private IEnumerator BindGui()
	{
		while (this.systemScreen == null)
		{
			yield return null;
		}
		PlanetInfoPanel[] planetInfos = this.systemScreen.PlanetPanels;
		AGErenderer systemAgeRenderer = this.systemScreen.SystemRenderer.GetComponent<AGErenderer>();
		Panel[] panels = base.GetComponentsInChildren<Panel>();
		if (panels != null)
		{
			for (int i = 0; i < panels.Length; i++)
			{
				panels[i].BindGui(new object[]
				{
					planetInfos,
					systemAgeRenderer
				});
			}
		}
		yield return null;
		yield break;
	}
	/// <summary>
	/// Does nothing unless a prefab instance exists. Planets and moons are destroyed explicitly and
	/// the lists are emptied, so a later build starts from empty lists.
	/// </summary>
	private void ClearScene()
	{
		if (null != this.instancePrefab)
		{
			for (int i = 0; i < this.planets.Count; i++)
			{
				UnityEngine.Object.Destroy(this.planets[i]);
			}
			this.planets.Clear();
			this.currentMoon = null;
			if (this.moons != null)
			{
				for (int j = 0; j < this.moons.Count; j++)
				{
					UnityEngine.Object.Destroy(this.moons[j]);
				}
				this.moons.Clear();
			}
			// DestroyImmediate is used here because GoToNextStarSytem creates a new instance with
			// the same name right afterwards, and path lookups from this transform must not still
			// find the old one.
			UnityEngine.Object.DestroyImmediate(this.instancePrefab);
			this.instancePrefab = null;
			this.StarSystem = null;
			this.orbits.Clear();
			this.listPlanetInfoPanels.Clear();
			if (this.popBlocksCollider != null)
			{
				this.popBlocksCollider.Clear();
			}
			if (this.panelCamera != null)
			{
				UnityEngine.Object.Destroy(this.panelCamera);
			}
			if (this.skybox3D != null)
			{
				UnityEngine.Object.Destroy(this.skybox3D);
				this.skybox3D = null;
			}
			this.parameters = null;
		}
	}
	private void InstantiateStarSystemViewPrefab()
	{
		Diagnostics.Assert(null != this.StarSystemViewPrefab);
		// The instance is renamed to "StarSystemView" so that path lookups from this transform
		// reach it.
		this.instancePrefab = (_GameObject.Instantiate(this.StarSystemViewPrefab) as GameObject);
		Diagnostics.Assert(null != this.instancePrefab, "Invalid null instancePrefab.");
		this.instancePrefab.transform.parent = base.transform;
		this.instancePrefab.name = "StarSystemView";
		this.listPlanetInfoPanels = new List<GameObject>();
	}
	/// <summary>
	/// The camera moves from its recorded position to the new orbit plus the planet-view offset,
	/// while the new orbit grows from 0 to 1 and the old one shrinks from 1 to 0. With a 0.5 s
	/// duration, after 0.25 s both orbits are at half scale. At the end the old orbit's renderers
	/// are hidden and the state returns to UpdatePlanetView.
	/// </summary>
	private IEnumerator FSM_TransitionPlanetToPlanet(params object[] parameters)
	{
		Diagnostics.Assert(parameters != null);
		object[] data = parameters[0] as object[];
		Transform currentOrbit = data[0] as Transform;
		Transform newOrbit = data[1] as Transform;
		Vector3 newTargetPlanetView = newOrbit.transform.position + new Vector3(this.DummyPositionPlanetView.x * this.MaxRadius, this.DummyPositionPlanetView.y * this.MaxRadius, this.DummyPositionPlanetView.z * this.MaxRadius);
		this.transitionCounter = 0f;
		while (true)
		{
			this.transitionCounter += Time.deltaTime;
			if (this.transitionCounter >= this.TransitionAnimationDurationPlanetToPlanet)
			{
				this.ActiveRenderersForSpecificPlanet(currentOrbit.gameObject, false);
				this.systemScreen.SwitchMode(true);
				if (null != PlanetFocusEffect.Instance)
				{
					PlanetFocusEffect.Instance.gameObject.transform.localScale = Vector3.one;
				}
				this.targetPlanetView = PlanetController.FocusedPlanet.PlanetGameObject.transform.parent.Find("DummyPlanetView").position;
				this.transitionCounter = 0f;
				base.PostStateChange("UpdatePlanetView", new object[0]);
				break;
			}
			float t = this.transitionCounter / this.TransitionAnimationDurationPlanetToPlanet;
			t = Mathf.Clamp01(t);
			this.CameraService.Camera.transform.position = Vector3.Lerp(this.cameraPositionBeforeTransitionPlanetToPlanet, newTargetPlanetView, t);
			newOrbit.transform.localScale = new Vector3(t, t, t);
			currentOrbit.transform.localScale = new Vector3(1f - t, 1f - t, 1f - t);
			if (this.currentMoon != null)
			{
				// Clamping to the planet-view scale shrinks a moon that SwitchCurrentMoon has just
				// set to the system-view scale.
				float moonScale = this.currentMoon.transform.localScale.x;
				moonScale = Mathf.Clamp(moonScale, 0f, this.MoonScalePlanetView);
				this.currentMoon.transform.localScale = new Vector3(moonScale, moonScale, moonScale);
			}
			yield return null;
		}
		yield return null;
	}
	/// <summary>
	/// Builds one planet per frame, because the loop yields after each one, and then lays out the
	/// camera, star, skybox, panel camera and colliders. It chooses between BackCamera and
	/// UpdateSystemView as its next state, and it is re-entered when needResetView asks for a
	/// rebuild.
	/// </summary>
	private IEnumerator FSM_InitializeStarSystemView()
	{
		IGameService gameService = _Services.GetService<IGameService>();
		IViewMappingService viewMappingService = _Services.GetService<IViewMappingService>();
		Vector2 screenSpaceBoundY = Vector2.zero;
		IDatatable<AnomalyEffect> anomalyDatatable = _Datatables.GetDatatable<IDatatable<AnomalyEffect>>();
		Diagnostics.Assert(null != anomalyDatatable);
		this.planets = new List<GameObject>();
		this.moons = new List<GameObject>();
		if (this.StarSystem.Planets != null)
		{
			for (int i = 0; i < this.StarSystem.Planets.Length; i++)
			{
				Planet currentPlanet = this.StarSystem.Planets[i];
				// The view mapping service chooses the planet model. DefaultPlanet is used when
				// that service returns nothing.
				GameObject planetGameObject = viewMappingService.Instantiate(this.StarSystem.Planets[i].SimulationObject, ViewMapper.Type.Planet.ToString());
				if (null == planetGameObject)
				{
					planetGameObject = (UnityEngine.Object.Instantiate(this.DefaultPlanet) as GameObject);
				}
				// The prefab must have an OrbitN child for every planet index.
				Transform orbitTransform = base.transform.Find("StarSystemView/Planets/Orbit" + i);
				Diagnostics.Assert(null != orbitTransform, "StarSystemView/Planets/orbits not found");
				float xPosition = (float)i * this.maxPlanetSize + (float)i * this.OffsetBetweenPlanets;
				orbitTransform.localPosition = new Vector3(xPosition, 0f, 0f);
				planetGameObject.transform.parent = orbitTransform;
				planetGameObject.transform.localPosition = Vector3.zero;
				this.orbits.Add(orbitTransform.gameObject);
				// DummyPlanetView is placed at the same offset that FSM_TransitionPlanetToPlanet
				// computes, and later lookups use it as the camera target for this planet.
				Transform dummyPlanetView = new GameObject
				{
					name = "DummyPlanetView",
					transform = 
					{
						parent = planetGameObject.transform.parent,
						localPosition = Vector3.zero
					}
				}.transform;
				dummyPlanetView.position += new Vector3(this.DummyPositionPlanetView.x * this.MaxRadius, this.DummyPositionPlanetView.y * this.MaxRadius, this.DummyPositionPlanetView.z * this.MaxRadius);
				// Only one moon object is built per planet, whatever the moon count, and only the
				// first moon's descriptors choose its tint and temple effect.
				if (currentPlanet.Moons != null && 0 < currentPlanet.Moons.Length)
				{
					GameObject dummyMoon = new GameObject();
					dummyMoon.name = "DummyMoon";
					dummyMoon.transform.parent = planetGameObject.transform.parent;
					dummyMoon.transform.localPosition = Vector3.zero;
					Transform dummyMoonTransform = dummyMoon.transform;
					dummyMoonTransform.position += new Vector3(this.DummyPositionMoon.x * planetGameObject.transform.localScale.x / 2f, this.DummyPositionMoon.y * planetGameObject.transform.localScale.y / 2f, this.DummyPositionMoon.z * planetGameObject.transform.localScale.z / 2f);
					GameObject moonGameObject = UnityEngine.Object.Instantiate(this.MoonPrefab) as GameObject;
					Diagnostics.Assert(null != moonGameObject);
					moonGameObject.transform.parent = dummyMoon.transform;
					moonGameObject.transform.localPosition = Vector3.zero;
					moonGameObject.transform.localScale = new Vector3(this.MoonScaleSystemView, this.MoonScaleSystemView, this.MoonScaleSystemView);
					moonGameObject.name = "Moon";
					this.moons.Add(moonGameObject);
					Transform moonAtmosphere = moonGameObject.transform.FindChild("Plane_Atmosphere");
					if (moonAtmosphere != null)
					{
						if (currentPlanet.Moons[0].SimulationObject.GetDescriptorNameFromType("MoonStatusExplored") != string.Empty)
						{
							moonAtmosphere.renderer.material.SetColor("_TintColor", this.MoonStatusExploredWithTempleColor);
							UnityEngine.Object moonFxPrefab = Resources.Load("Graph/Effects/Prefabs/Celestial_Bodies/Fx_Moon_Temple");
							if (moonFxPrefab != null)
							{
								GameObject moonFx = UnityEngine.Object.Instantiate(moonFxPrefab) as GameObject;
								moonFx.transform.parent = moonGameObject.transform;
								moonFx.transform.localPosition = Vector3.zero;
								moonFx.transform.localScale = Vector3.one;
							}
						}
						else if (currentPlanet.Moons[0].SimulationObject.GetDescriptorNameFromType("MoonStatus") != string.Empty)
						{
							moonAtmosphere.renderer.material.SetColor("_TintColor", this.MoonStatusExploredColor);
						}
					}
				}
				Registry registry = gameService.GameInfo.Registry;
				// Population is turned into a step count. threshold is 1/steps, and counter grows
				// by threshold while it does not exceed percent. Example with 3 steps, population
				// 5 and max 10: percent 0.5, counter 0.333 counts, 0.667 stops, so variation is 1.
				// A population of 0 gives variation 0.
				float populationSteps = registry.GetValue<float>("/View/Views/StarSystemView/PopulationSteps", 3f);
				float threshold = 1f / populationSteps;
				float counter = 0f;
				int variation = 0;
				Vector3 parentScale = Vector3.one;
				// Multiplies the local scales from the planet up to the root. invScale gives
				// attached objects a local scale that cancels this product, so pods, stations and
				// size-dependent effects keep unit world scale whatever the planet model's size.
				Transform parent = planetGameObject.transform;
				while (parent != null)
				{
					parentScale = Vector3.Scale(parentScale, parent.transform.localScale);
					parent = parent.transform.parent;
				}
				Vector3 invScale = new Vector3(1f / parentScale.x, 1f / parentScale.y, 1f / parentScale.z);
				if (this.StarSystem.Planets[i].IsColonized)
				{
					float population = this.StarSystem.Planets[i].GetPropertyValue(SimulationObjectProperties.Population);
					string planetSize = (string)this.StarSystem.Planets[i].SimulationObject.GetDescriptorNameFromType("PlanetSize");
					float maxPopulation = registry.GetValue<float>("/View/Views/StarSystemView/" + planetSize, 10f);
					float percent = population / maxPopulation;
					while (true)
					{
						counter += threshold;
						if (counter > percent)
						{
							break;
						}
						variation++;
					}
					variation = Mathf.Clamp(variation, 0, (int)populationSteps);
					// The population model is looked up with $(Variation) registered, so the view
					// mapping can pick a model for each population step.
					InterpreterContext interpreterContext = new InterpreterContext(this.StarSystem.Planets[i].SimulationObject);
					interpreterContext.Register("$(Variation)", variation);
					GameObject populationGameObject = viewMappingService.Instantiate(this.StarSystem.Planets[i].SimulationObject, _GameObject.InstantiateOption.None, interpreterContext, ViewMapper.Type.PlanetPopulation.ToString());
					if (null != populationGameObject)
					{
						populationGameObject.transform.parent = planetGameObject.transform;
						populationGameObject.transform.localPosition = Vector3.zero;
						populationGameObject.transform.Rotate(Vector3.up, planetGameObject.transform.localRotation.eulerAngles.y);
						populationGameObject.transform.localScale = Vector3.one;
					}
					Transform dummies = planetGameObject.transform.FindChild("[Dummies]");
					if (dummies != null)
					{
						string colonizationPodDummyName = registry.GetValue<string>("/View/Views/StarSystemView/ColonizationPodDummyName");
						string spaceStationDummyName = registry.GetValue<string>("/View/Views/StarSystemView/SpaceStationDummyName");
						int factorSpaceStation = registry.GetValue<int>("/View/Views/StarSystemView/FactorSpaceStation", 1);
						// Stations only appear from variation 2: with factor 1, variation 3 gives
						// 2 stations, while variation 0 or 1 gives none.
						int spaceStationCount = (variation - 1) * factorSpaceStation;
						int colonizationPodCount = 0;
						// Pods and stations are mapped with a context built on the owning empire's
						// simulation object.
						interpreterContext = new InterpreterContext(this.StarSystem.Empire.SimulationObject);
						for (int j = 0; j < dummies.childCount; j++)
						{
							if (dummies.GetChild(j).name.Contains(colonizationPodDummyName))
							{
								// An empty colony (variation 0) shows at most two pods; otherwise
								// every matching dummy gets one.
								if (variation == 0 && colonizationPodCount >= 2)
								{
									continue;
								}
								GameObject colonizationPod = viewMappingService.Instantiate(this.StarSystem.Planets[i].SimulationObject, _GameObject.InstantiateOption.None, interpreterContext, ViewMapper.Type.PlanetColonizationPod.ToString());
								if (colonizationPod != null)
								{
									colonizationPod.transform.parent = dummies.GetChild(j);
									colonizationPod.transform.localPosition = Vector3.zero;
									// Pods, stations and anomaly dummies face outward, along the
									// direction from the planet centre to their dummy.
									colonizationPod.transform.forward = Vector3.Normalize(dummies.GetChild(j).transform.position - planetGameObject.transform.position);
									colonizationPod.transform.localScale = invScale;
									colonizationPodCount++;
								}
							}
							// This check is separate from the pod check, so a dummy whose name
							// contains both names can receive both objects.
							if (dummies.GetChild(j).name.Contains(spaceStationDummyName) && spaceStationCount > 0)
							{
								Transform spaceStationParent = dummies.GetChild(j).Find("SpaceStation");
								if (spaceStationParent != null)
								{
									GameObject spaceStation = viewMappingService.Instantiate(this.StarSystem.Planets[i].SimulationObject, _GameObject.InstantiateOption.None, interpreterContext, ViewMapper.Type.PlanetSpaceStation.ToString());
									if (spaceStation != null)
									{
										spaceStation.transform.parent = spaceStationParent;
										spaceStation.transform.localPosition = Vector3.zero;
										spaceStation.transform.localRotation = Quaternion.identity;
										spaceStation.transform.forward = Vector3.Normalize(spaceStationParent.position - planetGameObject.transform.position);
										spaceStation.transform.localScale = invScale;
									}
									// The station budget drops whenever a SpaceStation holder
									// exists, even if the mapping returned no model.
									spaceStationCount--;
								}
							}
						}
					}
				}
				// Asteroid planets never get anomaly visuals. The other planets take the first
				// non-empty name among anomaly, natural wonder and endless wonder, and are only
				// decorated when the anomaly datatable has that name.
				if (currentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetType") != "PlanetTypeAsteroids")
				{
					string anomalyName = (string)currentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetAnomaly");
					if (string.IsNullOrEmpty(anomalyName))
					{
						anomalyName = (string)currentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetNaturalWonder");
						if (string.IsNullOrEmpty(anomalyName))
						{
							anomalyName = (string)currentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetEndlessWonder");
						}
					}
					AnomalyEffect anomalyEffect;
					if (!string.IsNullOrEmpty(anomalyName) && anomalyDatatable.TryGetValue(anomalyName, out anomalyEffect))
					{
						Shader anomalyShader = Resources.Load("Graph/CelestialBodies/Planets/Shaders/PL_Base_Anomaly") as Shader;
						Texture2D rimMap = Resources.Load("Graph/CelestialBodies/Planets/Textures/RimMap_Anomaly") as Texture2D;
						if (anomalyShader != null && rimMap != null && planetGameObject.renderer != null)
						{
							for (int j = 0; j < planetGameObject.renderer.materials.Length; j++)
							{
								planetGameObject.renderer.materials[j].shader = anomalyShader;
								planetGameObject.renderer.materials[j].SetColor("_AnomalyColor", anomalyEffect.PlanetRimColor);
								planetGameObject.renderer.materials[j].SetTexture("_RimMap", rimMap);
								planetGameObject.renderer.materials[j].SetFloat("_RimPower", anomalyEffect.PlanetRimPower);
							}
						}
						Shader atmosphereShader = Resources.Load("Graph/CelestialBodies/Planets/Shaders/Atmosphere_Anomaly") as Shader;
						Transform planetAtmosphere = planetGameObject.transform.FindChild("Plane_Atmosphere");
						if (planetAtmosphere != null && atmosphereShader != null)
						{
							// The tint is read before the shader swap and written back after it,
							// so the atmosphere keeps its colour under the anomaly shader.
							Color tintColor = planetAtmosphere.gameObject.renderer.material.GetColor("_TintColor");
							planetAtmosphere.gameObject.renderer.material.shader = atmosphereShader;
							planetAtmosphere.gameObject.renderer.material.SetColor("_AnomalyColor", anomalyEffect.AtmosphereColor);
							planetAtmosphere.gameObject.renderer.material.SetColor("_TintColor", tintColor);
						}
						if (anomalyEffect.AnomalyPrefabPlanetPath != null)
						{
							string anomalyPrefabPath = anomalyEffect.AnomalyPrefabPlanetPath;
							// Size-dependent effects load a prefab at path + "_" + planet size
							// descriptor, and are scaled with invScale instead of the planet's
							// unit scale.
							if (anomalyEffect.DependingSize)
							{
								anomalyPrefabPath = anomalyPrefabPath + "_" + (string)this.StarSystem.Planets[i].SimulationObject.GetDescriptorNameFromType("PlanetSize");
							}
							UnityEngine.Object anomalyPrefab = Resources.Load(anomalyPrefabPath);
							if (null != anomalyPrefab)
							{
								GameObject anomalyGameObject = UnityEngine.Object.Instantiate(anomalyPrefab) as GameObject;
								anomalyGameObject.transform.parent = planetGameObject.transform;
								anomalyGameObject.transform.localPosition = Vector3.zero;
								anomalyGameObject.transform.Rotate(Vector3.up, planetGameObject.transform.localRotation.eulerAngles.y);
								if (anomalyEffect.DependingSize)
								{
									anomalyGameObject.transform.localScale = invScale;
								}
								else
								{
									anomalyGameObject.transform.localScale = Vector3.one;
								}
								// This one anomaly, when its prefab path contains "Halloween",
								// removes the planet's "AT_Clouds_03" child.
								if (anomalyEffect.Name == "PlanetAnomaly51" && anomalyEffect.AnomalyPrefabPlanetPath.Contains("Halloween"))
								{
									Transform clouds = planetGameObject.transform.FindChild("AT_Clouds_03");
									if (clouds != null)
									{
										UnityEngine.Object.Destroy(clouds.gameObject);
									}
								}
								FadeWonderFXController fadeWonderFXController = anomalyGameObject.AddComponent<FadeWonderFXController>();
								fadeWonderFXController.AttachToOrbit = this.orbits[i].transform;
							}
						}
						if (anomalyEffect.AnomalyPrefabDummyPath != null)
						{
							Transform anomalyDummies = planetGameObject.transform.FindChild("[Dummies]");
							if (anomalyDummies != null)
							{
								string anomalyDummyName = registry.GetValue<string>("/View/Views/StarSystemView/AnomalyDummyName");
								for (int j = 0; j < anomalyDummies.childCount; j++)
								{
									if (anomalyDummies.GetChild(j).name.Contains(anomalyDummyName))
									{
										UnityEngine.Object dummyPrefab = Resources.Load(anomalyEffect.AnomalyPrefabDummyPath);
										if (dummyPrefab != null)
										{
											GameObject dummyGameObject = UnityEngine.Object.Instantiate(dummyPrefab) as GameObject;
											dummyGameObject.transform.parent = anomalyDummies.GetChild(j);
											dummyGameObject.transform.localPosition = Vector3.zero;
											dummyGameObject.transform.forward = Vector3.Normalize(anomalyDummies.GetChild(j).transform.position - planetGameObject.transform.position);
											dummyGameObject.transform.localScale = invScale;
											ParticleSystem particleSystem = dummyGameObject.GetComponent<ParticleSystem>();
											if (particleSystem != null)
											{
												float randomDelay = UnityEngine.Random.Range(0f, 2f);
												// A random extra delay of 0 to 2 s makes the
												// particle systems on different dummies start at
												// different times.
												particleSystem.startDelay += randomDelay;
											}
										}
									}
								}
							}
						}
					}
				}
				this.planets.Add(planetGameObject);
				SphereCollider sphereCollider = planetGameObject.AddComponent<SphereCollider>();
				// Dividing by the planet's local scale keeps the hit sphere at MaxRadius in the
				// orbit's space: a planet scaled 0.5 gets a radius of 1.3, which is 0.65 after
				// scaling.
				sphereCollider.radius = this.MaxRadius / planetGameObject.transform.localScale.x;
				PlanetController planetController = planetGameObject.AddComponent<PlanetController>();
				planetController.PlanetGameObject = planetGameObject;
				planetController.Planet = currentPlanet;
				planetController.FocusAnimationDuration = this.FocusAnimationDuration;
				planetController.PopulationBlockMaxScale = this.PopulationBlockMaxScale;
				// Vector[0] is the planet's position at build time.
				// FSM_TransitionSystemToPlanetView moves unfocused orbits back to this position.
				Vector3[] focusVector = new Vector3[]
				{
					planetGameObject.transform.position,
					planetGameObject.transform.position + new Vector3(0f, 0f, this.FocusDistance)
				};
				planetController.Vector = focusVector;
				PopulationController populationController = planetGameObject.AddComponent<PopulationController>();
				populationController.PopulationBlockPrefab = this.PopulationBlockPrefab;
				populationController.Planet = currentPlanet;
				Diagnostics.Assert(null != this.PlanetInfoPanelsPrefab);
				GameObject planetInfoPanels = UnityEngine.Object.Instantiate(this.PlanetInfoPanelsPrefab) as GameObject;
				Diagnostics.Assert(null != planetInfoPanels, "[StarSystemViewBehaviour] Initialize: Cannot spawn a planet info panels prefab.");
				// Info panels go on the "PanelStarSystemView" layer. SetLayer leaves that layer
				// alone, so the panels stay on it.
				planetInfoPanels.SetLayerRecursively(LayerMask.NameToLayer("PanelStarSystemView"));
				PlanetInfoPanelAnimator animator = planetInfoPanels.GetComponent<PlanetInfoPanelAnimator>();
				Diagnostics.Assert(null != animator, "[SystemViewBehaviour] Cannot get the planet info panel animator.");
				animator.MyPlanetController = planetController;
				PlanetInfoPanelInterpretor[] interpretors = planetInfoPanels.GetComponentsInChildren<PlanetInfoPanelInterpretor>();
				Diagnostics.Assert(interpretors != null && interpretors.Length > 0, "[StarSystemViewBehaviour] Initialize: Cannot get the planet info panels behaviour on planet info planels prefab.");
				for (int j = 0; j < interpretors.Length; j++)
				{
					interpretors[j].OrbitIndex = i;
					interpretors[j].TooltipDepth = 0f;
				}
				planetInfoPanels.transform.parent = planetGameObject.transform.parent;
				planetInfoPanels.transform.localPosition = Vector3.zero;
				planetInfoPanels.transform.localScale = Vector3.one;
				this.listPlanetInfoPanels.Add(planetInfoPanels);
				yield return null;
			}
			// Centres the Dummies root on the row. Four planets use the midpoint of Orbit1 and
			// Orbit2 (x = 2.7 with default spacing); five planets use Orbit2 (x = 3.6).
			int middleIndex = this.StarSystem.Planets.Length / 2;
			if (this.StarSystem.Planets.Length % 2 == 0)
			{
				Transform leftOrbit = base.transform.Find("StarSystemView/Planets/Orbit" + (middleIndex - 1));
				Transform rightOrbit = base.transform.Find("StarSystemView/Planets/Orbit" + middleIndex);
				Diagnostics.Assert(null != leftOrbit);
				Diagnostics.Assert(null != rightOrbit);
				base.transform.Find("StarSystemView/Dummies").position = (leftOrbit.position + rightOrbit.position) * 0.5f;
			}
			else
			{
				Transform middleOrbit = base.transform.Find("StarSystemView/Planets/Orbit" + middleIndex);
				Diagnostics.Assert(null != middleOrbit);
				base.transform.Find("StarSystemView/Dummies").position = middleOrbit.position;
			}
		}
		this.CameraService.Camera.transform.position = base.transform.Find("StarSystemView/Dummies/DummyCameraPosition").position;
		this.CameraService.Camera.transform.LookAt(base.transform.Find("StarSystemView/Dummies/DummyTargetCameraSystem"));
		this.starSystemViewController.TargetCameraTransform = base.transform.Find("StarSystemView/Dummies/DummyTargetCameraSystem");
		// Screen-space Y of world points MaxRadius below and above the origin, given to the
		// controller as the system's vertical bounds.
		screenSpaceBoundY.x = this.CameraService.Camera.WorldToScreenPoint(new Vector3(0f, -this.MaxRadius, 0f)).y;
		screenSpaceBoundY.y = this.CameraService.Camera.WorldToScreenPoint(new Vector3(0f, this.MaxRadius, 0f)).y;
		this.starSystemViewController.SystemBoundingBox = screenSpaceBoundY;
		this.MaxInclination = Mathf.Clamp(this.MaxInclination, 0f, 90f);
		this.starSystemViewController.MaxInclination = this.MaxInclination;
		this.starSystemViewController.StarSystemView = this;
		Diagnostics.Assert(null != this.PointSphere);
		GameObject pointSphere = UnityEngine.Object.Instantiate(this.PointSphere) as GameObject;
		Diagnostics.Assert(null != pointSphere, "[StarSystemViewBehaviour] Initialize: Cannot spawn the point sphere prefab.");
		Transform planetsRoot = base.transform.Find("StarSystemView/Planets");
		Diagnostics.Assert(null != planetsRoot);
		pointSphere.transform.parent = planetsRoot;
		pointSphere.name = "PointSphere";
		PlanetFocusEffect.ExtinctionAnimation = true;
		Transform sunDummy = base.transform.Find("StarSystemView/DummySunPosition");
		if (null != sunDummy)
		{
			// The star model's SkyboxSettings, when present, switch the skybox to normal and can
			// add a 3D skybox under DummyGalaxy3D. Deactivation resets it to the GUI type.
			GameObject star = viewMappingService.Instantiate(this.StarSystem.SimulationObject, ViewMapper.Type.Star.ToString());
			if (null != star)
			{
				star.transform.parent = sunDummy;
				star.transform.localPosition = Vector3.zero;
				star.transform.localRotation = Quaternion.identity;
				this.skyboxSettingsInstance = star.GetComponent<SkyboxSettings>();
				if (null != this.skyboxSettingsInstance)
				{
					this.skyboxSettingsInstance.Reset(SkyboxSettings.SkyboxType.Normal);
					if (this.skyboxSettingsInstance.Skybox3DPrefab != null)
					{
						Transform skyboxDummy = base.transform.Find("StarSystemView/Dummies/DummyGalaxy3D");
						if (skyboxDummy != null)
						{
							this.skybox3D = (UnityEngine.Object.Instantiate(this.skyboxSettingsInstance.Skybox3DPrefab) as GameObject);
							this.skybox3D.transform.parent = skyboxDummy.transform;
							this.skybox3D.transform.localPosition = Vector3.zero;
							this.skybox3D.transform.localRotation = Quaternion.identity;
						}
					}
				}
			}
		}
		Shader.SetGlobalFloat("Opacity", 1f);
		GameObject mainLight = GameObject.FindGameObjectWithTag("MainLight");
		if (mainLight != null)
		{
			Shader.SetGlobalVector("MainLightDirection", mainLight.transform.forward);
		}
		Diagnostics.Assert(this.MoonScaleSystemView > this.MoonScalePlanetView);
		if (this.CameraService.Camera.gameObject != null)
		{
			Diagnostics.Assert(this.PanelStarSystemViewCameraPrefab != null);
			// Depth 2 with depth-only clearing makes the panel camera draw over the main camera's
			// image, and it copies the controller's field of view and clip planes so both views
			// line up.
			this.panelCamera = (UnityEngine.Object.Instantiate(this.PanelStarSystemViewCameraPrefab) as GameObject);
			this.panelCamera.transform.parent = this.CameraService.Camera.gameObject.transform;
			this.panelCamera.transform.localPosition = Vector3.zero;
			Camera panelCameraComponent = this.panelCamera.GetComponent<Camera>();
			panelCameraComponent.depth = 2f;
			panelCameraComponent.clearFlags = CameraClearFlags.Depth;
			panelCameraComponent.fieldOfView = this.starSystemViewController.FieldOfView;
			panelCameraComponent.nearClipPlane = this.starSystemViewController.NearClipPlane;
			panelCameraComponent.farClipPlane = this.starSystemViewController.FarClipPlane;
		}
		base.StartCoroutine(this.BindGui());
		this.needResetView = false;
		// Only rows of five or more orbits are tested for overflow. Shorter rows go straight to
		// the idle system view.
		if (this.orbits.Count >= 5)
		{
			if (this.NeedBackCamera())
			{
				base.PostStateChange("BackCamera", new object[0]);
			}
			else
			{
				base.PostStateChange("UpdateSystemView", new object[0]);
			}
		}
		else
		{
			base.PostStateChange("UpdateSystemView", new object[0]);
		}
		this.SetLayer();
		Transform planetsTransform = base.transform.Find("StarSystemView/Planets");
		// Gathers the mesh colliders of the population blocks now under the planets, for the click
		// test in FSM_UpdateSystemView.
		this.popBlocksCollider = new List<MeshCollider>();
		PopulationBlock[] populationBlocks = planetsTransform.GetComponentsInChildren<PopulationBlock>();
		if (populationBlocks != null)
		{
			for (int j = 0; j < populationBlocks.Length; j++)
			{
				MeshCollider meshCollider = populationBlocks[j].gameObject.GetComponent<MeshCollider>();
				if (meshCollider != null)
				{
					this.popBlocksCollider.Add(meshCollider);
				}
			}
		}
		this.cameraPositionBeforeTransition = base.transform.Find("StarSystemView/Dummies/DummyCameraPosition").position;
		// Started by name so that GoToNextStarSytem can stop it by name.
		base.StartCoroutine("FadePanelsInfo");
		yield return null;
		yield break;
	}
	/// <summary>
	/// Ramps the _Fade value of every panel renderer from 0 towards 1 over PanelFadeDuration: with
	/// 2 s, alpha is 0.5 after 1 s. The last frame can pass 1 slightly because the loop tests the
	/// counter before adding the frame time.
	/// </summary>
	private IEnumerator FadePanelsInfo()
	{
		this.counterFadePanel = 0f;
		if (this.listPlanetInfoPanels != null)
		{
			List<Renderer> panelRenderers = new List<Renderer>();
			for (int i = 0; i < this.listPlanetInfoPanels.Count; i++)
			{
				Renderer[] renderers = this.listPlanetInfoPanels[i].GetComponentsInChildren<Renderer>();
				if (renderers != null)
				{
					panelRenderers.AddRange(renderers);
				}
			}
			if (panelRenderers != null)
			{
				while (this.counterFadePanel <= this.PanelFadeDuration)
				{
					this.counterFadePanel += Time.deltaTime;
					float alpha = this.counterFadePanel / this.PanelFadeDuration;
					for (int j = 0; j < panelRenderers.Count; j++)
					{
						panelRenderers[j].material.SetFloat("_Fade", alpha);
					}
					yield return null;
				}
			}
		}
		yield return null;
		yield break;
	}
	/// <summary>
	/// Includes inactive objects and moves only objects on the Default layer or already on the view
	/// layer, so objects on other layers, such as the info panels, keep their layer.
	/// </summary>
	private void SetLayer()
	{
		Transform[] transforms = base.gameObject.GetComponentsInChildren<Transform>(true);
		int viewLayer = LayerMask.NameToLayer(this.LayerMaskName);
		int defaultLayer = LayerMask.NameToLayer("Default");
		if (transforms != null)
		{
			for (int i = 0; i < transforms.Length; i++)
			{
				if (transforms[i].gameObject.layer == viewLayer || transforms[i].gameObject.layer == defaultLayer)
				{
					transforms[i].gameObject.layer = viewLayer;
				}
			}
		}
	}
	/// <summary>
	/// Projects points one offset beyond the first and last orbits. With offset 1.8 and the first
	/// orbit at x = 0, the point tested is x = -1.8. Returns true when either point falls off the
	/// left or right edge of the screen.
	/// </summary>
	private bool NeedBackCamera()
	{
		this.leftEndScreenPosition = this.CameraService.Camera.WorldToScreenPoint(this.orbits[0].transform.position - new Vector3(this.offset, 0f, 0f));
		this.rightEndScreenPosition = this.CameraService.Camera.WorldToScreenPoint(this.orbits[this.orbits.Count - 1].transform.position + new Vector3(this.offset, 0f, 0f));
		return this.leftEndScreenPosition.x < 0f || this.rightEndScreenPosition.x > (float)Screen.width;
	}
	/// <summary>
	/// Moves the camera first and then tests, so it always pulls back at least one frame before the
	/// system view starts.
	/// </summary>
	private IEnumerator FSM_BackCamera()
	{
		while (true)
		{
			Vector3 newPos = this.CameraService.Camera.transform.position - new Vector3(0f, 0f, Time.deltaTime * this.backCameraAcceleration);
			this.CameraService.Camera.transform.position = newPos;
			if (!this.NeedBackCamera())
			{
				break;
			}
			yield return null;
		}
		this.starSystemViewController.TargetPosition = Vector3.zero;
		base.PostStateChange("UpdateSystemView", new object[0]);
		yield break;
	}
	/// <summary>
	/// Runs once per frame. It first checks for a rebuild request, then arrow-key navigation, back
	/// requests, a click that opens the planet view, and finally hover picking of the focused
	/// planet.
	/// </summary>
	private IEnumerator FSM_UpdateSystemView()
	{
		while (true)
		{
			if (this.needResetView)
			{
				base.PostStateChange("InitializeStarSystemView", new object[0]);
				break;
			}
			IGuiService service = _Services.GetService<IGuiService>();
			if (service != null && _ModalPanel.CurrentModalPanel == null)
			{
				if (Input.GetKeyDown(KeyCode.LeftArrow))
				{
					if (this.systemScreen.ButtonPrevious.Visible)
					{
						this.systemScreen.OnNavigatePreviousCB(this.systemScreen.ButtonPrevious.gameObject);
					}
				}
				else if (Input.GetKeyDown(KeyCode.RightArrow) && this.systemScreen.ButtonNext.Visible)
				{
					this.systemScreen.OnNavigateNextCB(this.systemScreen.ButtonNext.gameObject);
				}
			}
			// A back request first closes any open modal panel; only with no modal open does it
			// leave the view through Back() and end this loop.
			bool back = base.BackRequest();
			if (back)
			{
				if (_ModalPanel.CurrentModalPanel != null)
				{
					_ModalPanel.CurrentModalPanel.Hide(false);
				}
				else
				{
					this.Back();
					break;
				}
			}
			// A click opens the planet view only when a planet is focused, nothing is being
			// dragged, no modal is open, and the mouse ray hits none of the population blocks
			// within 100 units.
			bool planetClicked = Input.GetMouseButtonDown(0) && null != PlanetController.FocusedPlanet && !_DragDropBehaviour.IsDragging;
			if (planetClicked && _ModalPanel.CurrentModalPanel == null)
			{
				bool onCollider = false;
				if (this.popBlocksCollider != null)
				{
					Ray ray = this.CameraService.Camera.ScreenPointToRay(Input.mousePosition);
					for (int i = 0; i < this.popBlocksCollider.Count; i++)
					{
						RaycastHit raycastHit;
						if (this.popBlocksCollider[i] != null && this.popBlocksCollider[i].Raycast(ray, out raycastHit, 100f))
						{
							onCollider = true;
						}
					}
				}
				if (!onCollider)
				{
					// The camera controller is disabled while the transition drives the camera.
					// The final rotation looks straight along +z.
					this.starSystemViewController.enabled = false;
					StarSystemView.PlanetView = true;
					this.targetPlanetView = PlanetController.FocusedPlanet.PlanetGameObject.transform.parent.Find("DummyPlanetView").position;
					this.cameraPositionBeforeTransition = this.CameraService.Camera.transform.position;
					this.cameraInitialRotation = this.CameraService.Camera.transform.rotation;
					this.cameraFinalRotation = Quaternion.LookRotation(Vector3.forward);
					Transform moonTransform = PlanetController.FocusedPlanet.PlanetGameObject.transform.parent.Find("DummyMoon/Moon");
					if (null != moonTransform)
					{
						this.currentMoon = moonTransform.gameObject;
						Diagnostics.Assert(null != this.currentMoon);
					}
					base.PostStateChange("TransitionSystemToPlanetView", new object[0]);
					break;
				}
			}
			if (_ModalPanel.CurrentModalPanel == null)
			{
				// Hover picking measures each planet's distance from the mouse ray, as the length
				// of its offset from the ray once the part along the ray is removed. Of the
				// planets within 1 unit, the nearest wins. A planet 0.6 off the ray qualifies; one
				// 1.2 off does not.
				Ray ray = this.CameraService.Camera.ScreenPointToRay(Input.mousePosition);
				float radius = 1f;
				float minDistance = float.MaxValue;
				int closestIndex = -1;
				for (int i = 0; i < this.planets.Count; i++)
				{
					if (this.planets[i] != null)
					{
						Vector3 toPlanet = this.planets[i].transform.position - ray.origin;
						Vector3 projected = Vector3.Project(toPlanet, ray.direction);
						float distance = Vector3.Distance(toPlanet, projected);
						if (distance < radius && distance < minDistance)
						{
							minDistance = distance;
							closestIndex = i;
						}
					}
				}
				if (0 <= closestIndex)
				{
					if (null == PlanetController.PreviousFocusedPlanet)
					{
						PlanetFocusEffect.ApparitionAnimation = true;
					}
					if (null != PlanetFocusEffect.Instance)
					{
						PlanetFocusEffect.Instance.gameObject.transform.parent = this.planets[closestIndex].transform;
						PlanetFocusEffect.Instance.gameObject.transform.localPosition = Vector3.zero;
					}
					// The previous planet is recorded each frame, so the screen's roll-on callback
					// only fires when the focus actually changes.
					PlanetController.PreviousFocusedPlanet = PlanetController.FocusedPlanet;
					PlanetController.FocusedPlanet = this.planets[closestIndex].GetComponent<PlanetController>();
					if (PlanetController.PreviousFocusedPlanet != PlanetController.FocusedPlanet)
					{
						this.systemScreen.PlanetRollOn();
					}
				}
				else if (null != PlanetController.FocusedPlanet)
				{
					PlanetController.PreviousFocusedPlanet = PlanetController.FocusedPlanet;
					PlanetController.FocusedPlanet = null;
					PlanetFocusEffect.ExtinctionAnimation = true;
				}
			}
			yield return null;
		}
		yield break;
	}
	/// <summary>
	/// Runs for one frame after the system-to-planet transition: it hides the other orbits, the
	/// focused orbit's population blocks and the point sphere renderers, and starts the moon
	/// orbiting the focused planet.
	/// </summary>
	private IEnumerator FSM_InitializePlanetView()
	{
		this.systemScreen.SwitchMode(true);
		this.shutdownPlanetOnGUIClose = false;
		this.ActiveRenderersInPlanetView(false);
		GameObject populationBlocks = PlanetController.FocusedPlanet.PlanetGameObject.transform.parent.Find("PopulationBlocks").gameObject;
		if (null != populationBlocks)
		{
			populationBlocks.SetActive(false);
		}
		GameObject pointSphere = PlanetController.FocusedPlanet.PlanetGameObject.transform.Find("PointSphere").gameObject;
		if (null != pointSphere)
		{
			Renderer[] renderers = pointSphere.GetComponentsInChildren<Renderer>();
			if (renderers != null)
			{
				foreach (Renderer renderer in renderers)
				{
					renderer.enabled = false;
				}
			}
		}
		if (null != this.currentMoon)
		{
			OrbitAround orbitAround = this.currentMoon.AddComponent<OrbitAround>();
			orbitAround.Orbit = PlanetController.FocusedPlanet.PlanetGameObject.transform;
			orbitAround.RotationSpeed = this.MoonRotationSpeed;
			orbitAround.Axis = new Vector3(1f, 0.8f, 0f);
		}
		base.PostStateChange("UpdatePlanetView", new object[0]);
		yield return null;
		yield break;
	}
	/// <summary>
	/// Reverses the planet view setup, aims the return rotation from the saved pre-transition
	/// camera position toward the system target, and starts the planet-to-system transition.
	/// </summary>
	private IEnumerator FSM_ShutDownPlanetView()
	{
		this.systemScreen.SwitchMode(false);
		if (this.CameraService != null)
		{
			Transform dummy = base.transform.Find("StarSystemView/Dummies/DummyCameraPosition");
			Diagnostics.Assert(null != dummy, "Failed to find StarSystemView/Dummies/DummyCameraPosition");
			dummy = base.transform.Find("StarSystemView/Dummies/DummyTargetCameraSystem");
			Diagnostics.Assert(null != dummy, "Failed to find StarSystemView/Dummies/TargetCameraSystem");
			this.starSystemViewController.TargetCameraTransform = dummy;
		}
		this.ActiveRenderersInPlanetView(true);
		for (int i = 0; i < this.orbits.Count; i++)
		{
			GameObject populationBlocks = this.orbits[i].transform.Find("PopulationBlocks").gameObject;
			if (null != populationBlocks)
			{
				populationBlocks.SetActive(true);
			}
		}
		GameObject pointSphere = PlanetController.FocusedPlanet.PlanetGameObject.transform.Find("PointSphere").gameObject;
		if (null != pointSphere)
		{
			Renderer[] renderers = pointSphere.GetComponentsInChildren<Renderer>();
			if (renderers != null)
			{
				foreach (Renderer renderer in renderers)
				{
					renderer.enabled = true;
				}
			}
		}
		Shader.SetGlobalFloat("Opacity", 1f);
		for (int j = 0; j < this.orbits.Count; j++)
		{
			this.orbits[j].transform.localScale = Vector3.one;
		}
		if (null != this.currentMoon)
		{
			UnityEngine.Object.Destroy(this.currentMoon.GetComponent<OrbitAround>());
			this.currentMoon.transform.localPosition = Vector3.zero;
			this.currentMoon.transform.localScale = new Vector3(this.MoonScaleSystemView, this.MoonScaleSystemView, this.MoonScaleSystemView);
			this.currentMoon = null;
		}
		this.cameraFinalRotation = Quaternion.LookRotation(Vector3.Normalize(this.starSystemViewController.TargetCameraTransform.position - this.cameraPositionBeforeTransition));
		this.cameraInitialRotation = this.CameraService.Camera.transform.rotation;
		for (int j = 0; j < this.listPlanetInfoPanels.Count; j++)
		{
			this.listPlanetInfoPanels[j].SetLayerRecursively(LayerMask.NameToLayer("PanelStarSystemView"));
		}
		// The navigation buttons are shown again only when the empire owns more than one system,
		// since in the system view they switch systems.
		if (this.StarSystem.Empire != null && this.StarSystem.Empire.DepartmentOfTheInterior.StarSystems.Count > 1)
		{
			this.systemScreen.ButtonPrevious.Visible = true;
			this.systemScreen.ButtonPrevious.Enable = true;
			this.systemScreen.ButtonNext.Visible = true;
			this.systemScreen.ButtonNext.Enable = true;
		}
		base.PostStateChange("TransitionPlanetToSystemView", new object[0]);
		yield return null;
		yield break;
	}
	/// <summary>
	/// The camera motion uses t * 1.2, so with a 0.5 s duration the camera arrives after about 0.42
	/// s. Other orbits shrink to nothing by t = 1/3, and opacity falls as 1 - 4t, reaching zero at
	/// t = 0.25.
	/// </summary>
	private IEnumerator FSM_TransitionSystemToPlanetView()
	{
		this.systemScreen.StartSystemToPlanetTransition();
		while (true)
		{
			this.transitionCounter += Time.deltaTime;
			if (this.transitionCounter >= this.TransitionAnimationDurationSystemToPlanet)
			{
				// On completion, unfocused orbits return to their build-time positions. The
				// buttons are then set for the focused planet: the first hides Previous, the last
				// hides Next, and a middle one shows both.
				for (int i = 0; i < this.planets.Count; i++)
				{
					PlanetController planetController = this.planets[i].GetComponent<PlanetController>();
					if (planetController != null)
					{
						if (planetController != PlanetController.FocusedPlanet)
						{
							this.orbits[i].transform.position = planetController.Vector[0];
						}
						else if (i == 0)
						{
							this.systemScreen.ButtonPrevious.Visible = false;
							this.systemScreen.ButtonPrevious.Enable = false;
						}
						else if (i == this.planets.Count - 1)
						{
							this.systemScreen.ButtonNext.Visible = false;
							this.systemScreen.ButtonNext.Enable = false;
						}
						else if (this.planets.Count > 1)
						{
							this.systemScreen.ButtonNext.Visible = true;
							this.systemScreen.ButtonNext.Enable = true;
							this.systemScreen.ButtonPrevious.Visible = true;
							this.systemScreen.ButtonPrevious.Enable = true;
						}
					}
				}
				this.transitionCounter = 0f;
				base.PostStateChange("InitializePlanetView", new object[0]);
				break;
			}
			else
			{
				float t = this.transitionCounter / this.TransitionAnimationDurationSystemToPlanet;
				this.CameraService.Camera.transform.position = Vector3.Lerp(this.cameraPositionBeforeTransition, this.targetPlanetView, t * 1.2f);
				this.CameraService.Camera.transform.rotation = Quaternion.Lerp(this.cameraInitialRotation, this.cameraFinalRotation, t * 1.2f);
				Shader.SetGlobalFloat("Opacity", 1f - this.transitionCounter / this.TransitionAnimationDurationSystemToPlanet * 4f);
				float scale = 1f - t * 3f;
				scale = Mathf.Clamp01(scale);
				for (int i = 0; i < this.orbits.Count; i++)
				{
					if (this.orbits[i] != PlanetController.FocusedPlanet.PlanetGameObject.transform.parent.gameObject)
					{
						this.orbits[i].transform.localScale = new Vector3(scale, scale, scale);
					}
				}
				if (null != this.currentMoon)
				{
					// The moon shrinks from system to planet scale over the first third of the
					// transition: at t = 1/6 it is halfway between the two scales.
					float moonScale = this.MoonScaleSystemView - (this.MoonScaleSystemView - this.MoonScalePlanetView) * (t * 3f);
					moonScale = Mathf.Clamp(moonScale, this.MoonScalePlanetView, this.MoonScaleSystemView);
					this.currentMoon.transform.localScale = new Vector3(moonScale, moonScale, moonScale);
				}
				yield return null;
			}
		}
		yield break;
	}
	/// <summary>
	/// Uses the same duration as the system-to-planet transition. Other orbits grow as t * 1.2,
	/// kept between 0.01 and 1, and every moon follows the same factor between the two moon scales.
	/// On completion the controller takes over the camera again and the idle system view resumes.
	/// </summary>
	private IEnumerator FSM_TransitionPlanetToSystemView()
	{
		this.systemScreen.StartPlanetToSystemTransition();
		while (true)
		{
			this.transitionCounter += Time.deltaTime;
			if (this.transitionCounter >= this.TransitionAnimationDurationSystemToPlanet)
			{
				this.transitionCounter = 0f;
				this.starSystemViewController.enabled = true;
				this.starSystemViewController.TargetPosition = Vector3.zero;
				StarSystemView.PlanetView = false;
				for (int i = 0; i < this.listPlanetInfoPanels.Count; i++)
				{
					this.listPlanetInfoPanels[i].SetLayerRecursively(LayerMask.NameToLayer("PanelStarSystemView"));
				}
				base.PostStateChange("UpdateSystemView", new object[0]);
				break;
			}
			else
			{
				float t = this.transitionCounter / this.TransitionAnimationDurationSystemToPlanet;
				this.CameraService.Camera.transform.position = Vector3.Lerp(this.targetPlanetView, this.cameraPositionBeforeTransition, t * 1.2f);
				this.CameraService.Camera.transform.rotation = Quaternion.Lerp(this.cameraInitialRotation, this.cameraFinalRotation, t * 1.2f);
				Shader.SetGlobalFloat("Opacity", this.transitionCounter / this.TransitionAnimationDurationSystemToPlanet);
				float scale = t * 1.2f;
				scale = Mathf.Clamp(scale, 0.01f, 1f);
				GameObject currentOrbit = PlanetController.FocusedPlanet.PlanetGameObject.transform.parent.gameObject;
				for (int i = 0; i < this.orbits.Count; i++)
				{
					if (this.orbits[i] != currentOrbit)
					{
						this.orbits[i].transform.localScale = new Vector3(scale, scale, scale);
					}
				}
				if (this.moons != null)
				{
					float moonScale = Mathf.Lerp(this.MoonScalePlanetView, this.MoonScaleSystemView, scale);
					for (int i = 0; i < this.moons.Count; i++)
					{
						this.moons[i].transform.localScale = new Vector3(moonScale, moonScale, moonScale);
					}
				}
				yield return null;
			}
		}
		yield break;
	}
	/// <summary>
	/// The planet-to-planet switch is checked first each frame. Arrow keys here need the button to
	/// be both visible and enabled.
	/// </summary>
	private IEnumerator FSM_UpdatePlanetView()
	{
		while (true)
		{
			if (this.switchToOtherPlanet)
			{
				this.switchToOtherPlanet = false;
				base.PostStateChange("TransitionPlanetToPlanet", this.parameters);
				break;
			}
			if (Input.GetKeyDown(KeyCode.LeftArrow))
			{
				if (this.systemScreen.ButtonPrevious.Visible && this.systemScreen.ButtonPrevious.Enable)
				{
					this.systemScreen.OnNavigatePreviousCB(this.systemScreen.ButtonPrevious.gameObject);
				}
			}
			else if (Input.GetKeyDown(KeyCode.RightArrow) && this.systemScreen.ButtonNext.Visible && this.systemScreen.ButtonNext.Enable)
			{
				this.systemScreen.OnNavigateNextCB(this.systemScreen.ButtonNext.gameObject);
			}
			if (base.BackRequest())
			{
				if (_ModalPanel.CurrentModalPanel != null)
				{
					_ModalPanel.CurrentModalPanel.Hide(false);
				}
				else
				{
					this.shutdownPlanetOnGUIClose = true;
				}
			}
			if (this.shutdownPlanetOnGUIClose)
			{
				base.PostStateChange("ShutDownPlanetView", new object[0]);
				break;
			}
			yield return null;
		}
		yield break;
	}
	/// <summary>
	/// Toggles renderers under every child of the orbits' parent except the focused orbit. Other
	/// objects parented there, such as the point sphere instance, are toggled too.
	/// </summary>
	private void ActiveRenderersInPlanetView(bool value)
	{
		Transform orbit = PlanetController.FocusedPlanet.PlanetGameObject.transform.parent;
		Diagnostics.Assert(null != orbit);
		Transform orbitsRoot = orbit.transform.parent;
		Diagnostics.Assert(null != orbitsRoot);
		for (int i = 0; i < orbitsRoot.childCount; i++)
		{
			if (!(orbitsRoot.GetChild(i) == orbit))
			{
				Renderer[] renderers = orbitsRoot.GetChild(i).GetComponentsInChildren<Renderer>();
				if (renderers != null)
				{
					foreach (Renderer renderer in renderers)
					{
						renderer.enabled = value;
					}
				}
			}
		}
	}
	/// <summary>
	/// The moon being replaced returns to its system-view position and scale, and loses its orbit
	/// motion. The new moon orbits PlanetController.FocusedPlanet, so the focus must already point
	/// at the new planet.
	/// </summary>
	private void SwitchCurrentMoon(GameObject newMoon)
	{
		if (this.currentMoon == newMoon)
		{
			return;
		}
		if (this.currentMoon != null)
		{
			OrbitAround oldOrbitAround = this.currentMoon.GetComponent<OrbitAround>();
			if (oldOrbitAround != null)
			{
				UnityEngine.Object.Destroy(oldOrbitAround);
			}
			this.currentMoon.transform.localPosition = Vector3.zero;
			this.currentMoon.transform.localScale = new Vector3(this.MoonScaleSystemView, this.MoonScaleSystemView, this.MoonScaleSystemView);
		}
		this.currentMoon = newMoon;
		OrbitAround orbitAround = this.currentMoon.AddComponent<OrbitAround>();
		orbitAround.Orbit = PlanetController.FocusedPlanet.PlanetGameObject.transform;
		orbitAround.RotationSpeed = this.MoonRotationSpeed;
		orbitAround.Axis = new Vector3(1f, 0.8f, 0f);
	}
	/// <summary>
	/// Enables or disables every renderer under the given orbit.
	/// </summary>
	private void ActiveRenderersForSpecificPlanet(GameObject orbit, bool value)
	{
		Renderer[] renderers = orbit.GetComponentsInChildren<Renderer>();
		if (renderers != null)
		{
			foreach (Renderer renderer in renderers)
			{
				renderer.enabled = value;
			}
		}
	}
}
