using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Viewport showing a star system's planets in a row, drawn by its own camera inside the
/// StarSystemViewport control. Each planet carries a PlanetColonizer, so a click on it asks the
/// owning panel to colonize it, and the planet info panels are bound to the planets.
/// </summary>
public class StarSystemViewportTab : TabPanel
{
	#region Fields

	/// <summary>
	/// Holds "Planets" (the parent of the planets) and "DummyCamera" (the camera's parent).
	/// </summary>
	public Object StarSystemViewportPrefab;

	public Object DefaultPlanet;

	public AGEcontrol StarSystemViewport;

	public Color BackgroundColor = Color.black;

	/// <summary>Distance between two planets, in world units.</summary>
	public float OffsetBetweenPlanets = 1.8f;

	/// <summary>Distance from the camera to the row of planets.</summary>
	public float CameraDistance = 8f;

	public float PlanetRadius = 0.65f;

	private static string layerName = "StarSystemViewport";

	private GameObject viewportCameraGameObject;

	private GameObject viewportGameObject;

	private List<GameObject> planets = new List<GameObject>();

	private StarSystem starSystem;

	#endregion

	#region Properties

	public PlanetInfoPanel[] PlanetInfoPanels { get; set; }

	public AGErenderer PlanetInfoPanelsRenderer { get; set; }

	#endregion

	#region Tab overrides

	public override void Load()
	{
		base.Load();

		this.viewportCameraGameObject = new GameObject("StarSystemViewportCamera");
		this.viewportCameraGameObject.SetActive(false);
		Camera viewportCamera = this.viewportCameraGameObject.AddComponent<Camera>();
		viewportCamera.depth = 3;
		viewportCamera.cullingMask = 1 << LayerMask.NameToLayer(StarSystemViewportTab.layerName);
		viewportCamera.backgroundColor = this.BackgroundColor;

		Diagnostics.Assert(null != this.StarSystemViewportPrefab);
		this.viewportGameObject = Object.Instantiate(this.StarSystemViewportPrefab) as GameObject;
		this.viewportGameObject.transform.parent = base.transform;
		this.viewportGameObject.transform.localPosition = Vector3.zero;
		this.viewportCameraGameObject.transform.parent = this.viewportGameObject.transform.Find("DummyCamera");
		this.viewportGameObject.SetLayerRecursively(LayerMask.NameToLayer(StarSystemViewportTab.layerName));
		this.viewportGameObject.SetActive(false);
	}

	/// <summary>
	/// The colonization panel calls it once per info panel; only the first call counts.
	/// </summary>
	public override void LoadGame()
	{
		if (!base.IsGameLoaded)
		{
			base.LoadGame();
		}
	}

	public override void UnloadGame()
	{
		this.ClearScene();
		this.PlanetInfoPanels = null;
		this.PlanetInfoPanelsRenderer = null;
		base.UnloadGame();
	}

	/// <summary>
	/// parameters[0] is the star system to show; showing the system already shown keeps it.
	/// </summary>
	public override void Show(params object[] parameters)
	{
		base.Show();

		Diagnostics.Assert(null != parameters && 0 < parameters.Length, "[StarSystemViewportTab] Show: a star system is expected.");
		StarSystem shownStarSystem = parameters[0] as StarSystem;
		if (shownStarSystem == this.starSystem && 0 < this.planets.Count)
		{
			return;
		}

		this.ClearScene();
		this.starSystem = shownStarSystem;
		if (null == this.starSystem || null == this.starSystem.Planets)
		{
			return;
		}

		// GUI rects count y from the top, camera rects from the bottom.
		Rect viewportRect;
		this.StarSystemViewport.ComputeGlobalPosition(out viewportRect);
		viewportRect.y = Screen.height - (viewportRect.y + viewportRect.height);
		this.viewportCameraGameObject.camera.pixelRect = viewportRect;
		this.viewportCameraGameObject.SetActive(true);
		this.viewportGameObject.SetActive(true);

		IViewMappingService viewMappingService = _Services.GetService<IViewMappingService>();
		Diagnostics.Assert(null != viewMappingService);
		Transform planetsRoot = this.viewportGameObject.transform.Find("Planets");
		int layer = LayerMask.NameToLayer(StarSystemViewportTab.layerName);
		for (int i = 0; i < this.starSystem.Planets.Length; i++)
		{
			Planet planet = this.starSystem.Planets[i];
			GameObject planetGameObject = viewMappingService.Instantiate(planet.SimulationObject, ViewMapper.Type.Planet.ToString());
			if (null == planetGameObject)
			{
				planetGameObject = Object.Instantiate(this.DefaultPlanet) as GameObject;
			}

			planetGameObject.transform.parent = planetsRoot;
			planetGameObject.transform.localPosition = new Vector3(i * this.OffsetBetweenPlanets, 0f, 0f);
			SphereCollider sphereCollider = planetGameObject.AddComponent<SphereCollider>();
			sphereCollider.radius = this.PlanetRadius / planetGameObject.transform.localScale.x;
			PlanetColonizer planetColonizer = planetGameObject.AddComponent<PlanetColonizer>();
			planetColonizer.Planet = planet;
			planetColonizer.TooltipDepth = 0f;
			planetGameObject.SetLayerRecursively(layer);
			this.planets.Add(planetGameObject);
		}

		// The camera faces the middle of the row.
		float middle = 0.5f * (this.starSystem.Planets.Length - 1) * this.OffsetBetweenPlanets;
		Vector3 target = planetsRoot.position + new Vector3(middle, 0f, 0f);
		this.viewportCameraGameObject.transform.position = target - new Vector3(0f, 0f, this.CameraDistance);
		this.viewportCameraGameObject.transform.LookAt(target);
	}

	public override void Hide()
	{
		base.Hide();

		this.ClearScene();
		if (null != this.viewportCameraGameObject)
		{
			this.viewportCameraGameObject.SetActive(false);
		}

		if (null != this.viewportGameObject)
		{
			this.viewportGameObject.SetActive(false);
		}
	}

	#endregion

	#region Methods

	/// <summary>
	/// Hands the planet info panels and their renderer to the viewport's 3D panels.
	/// </summary>
	public void BindGui()
	{
		if (null == this.viewportGameObject)
		{
			return;
		}

		Panel[] panels = this.viewportGameObject.GetComponentsInChildren<Panel>();
		for (int i = 0; i < panels.Length; i++)
		{
			panels[i].BindGui(new object[] { this.PlanetInfoPanels, this.PlanetInfoPanelsRenderer });
		}
	}

	private void ClearScene()
	{
		for (int i = 0; i < this.planets.Count; i++)
		{
			Object.Destroy(this.planets[i]);
		}

		this.planets.Clear();
		this.starSystem = null;
	}

	#endregion
}
