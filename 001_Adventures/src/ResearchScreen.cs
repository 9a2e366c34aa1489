/*
 * Draws the research tree as a disk of 13 rings cut into 28 radial sectors, seven per category,
 * and adds a frame and connector for each visible technology, which TechnologyFrame.LoadGame then
 * places. LoadGame builds all of this under TechTreeRenderer and UnloadGame destroys it, so the
 * two must alternate; gameLoaded rejects a second LoadGame, and OnResolutionChanged runs the pair
 * again. Show subscribes Refresh to research-queue changes and Hide removes it, so each Show needs
 * a matching Hide. After LoadGame sets HIGH, only ProcessZoom changes currentZoom; it animates
 * scale and pan together and keeps the point under the cursor or screen centre fixed. Update
 * handles scroll zoom and dragging, LateUpdate pins the geo wheel to the tree centre, and the
 * lookup callbacks search lookupMap and step through the matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

#region ResearchScreen

public class ResearchScreen: _Screen
{
	#region Public variables UI

	/// <summary>
	/// Its ScaleFactor is the zoom of the whole tree. Its AGEcontrol is the panned frame cached as
	/// technoFrame, and it carries the scale and position modifiers that LoadGame fetches.
	/// </summary>
	public AGErenderer 	TechTreeRenderer		= null;
	public AGErenderer 	ForegroundRenderer		= null;
	public AGEcontrol 	LayersHolder			= null;
	public AGEcontrol 	TechnologiesHolder 		= null;
	public AGEcontrol 	ScalePanel				= null;
	/// <summary>
	/// Holds the reciprocal of the current scale factor. ProcessZoom writes it after each zoom
	/// change, and OnScaleChangeCB reads it back.
	/// </summary>
	public AGEcontrolSlider 	ZoomSlider 		= null;
	public AGEcontrol	SummaryPanel			= null;
	public AGEcontrol	ResearchOutput			= null;
	public AGEcontrol	CurrentResearchIcon		= null;
	public AGEcontrol	CurrentResearchTitle	= null;
	public AGEcontrol	CurrentResearchTurns	= null;
	public AGEcontrol	CurrentResearchNone		= null;
	public AGEcontrol	QueuedResearchTable		= null;
	/// <summary>
	/// Highlight drawn around the technology at the head of the research queue. Refresh moves and
	/// recolours it, and hides it when the queue is empty.
	/// </summary>
	public AGEcontrol	TechnoFocus				= null;
	public AGEcontrol	LookupPanel				= null;
	public AGEcontrolTextField	LookupTexfield	= null;
	public AGEcontrol	LookupMatchesLabel		= null;
	public AGEcontrol	LookupLocateNext		= null;
	/// <summary>
	/// LateUpdate keeps this control on the centre of the tree. Load zeroes its size after saving
	/// the original width and height.
	/// </summary>
	public AGEcontrol	GeoWheel				= null;
	/// <summary>
	/// OnGeoButtonCB compares these four buttons by reference to pick the pan direction.
	/// </summary>
	public AGEcontrolButton		TopButton		= null;
	public AGEcontrolButton		BottomButton	= null;
	public AGEcontrolButton		RightButton		= null;
	public AGEcontrolButton		LeftButton		= null;

	// UI prefabs
	public Transform TechnologyFramePrefab		= null;
	public Transform TechnologyLayerPrefab		= null;
	public Transform TechnologyConnectorPrefab	= null;
	public Transform RadialLinePrefab			= null;
	public Transform RadialLineHeavyPrefab		= null;
	public Transform CircleLinePrefab			= null;
	public Transform QueuedTechPrefab			= null;
		
	/// <summary>
	/// Odd-indexed rings use the odd colour and alpha. Even rings from 2 upward use the even pair.
	/// Ring 0 takes EvenSectorColor but keeps whatever alpha its prefab has.
	/// </summary>
	public Color 	EvenSectorColor			= new Color(1.0f, 1.0f, 1.0f);
	public Color	OddSectorColor			= new Color(0.25f, 0.25f, 0.25f);
	public float 	EvenSectorAlpha			= 0.25f;
	public float	OddSectorAlpha			= 0.25f;
	
	#endregion

	#region Private variables

	/// <summary>
	/// Set at the end of LoadGame's setup and never cleared in this class. Update and LateUpdate do
	/// nothing until it is true.
	/// </summary>
	private bool								initialized				= false;
	/// <summary>
	/// While true, a further LoadGame logs an error and returns. UnloadGame sets it back to false.
	/// </summary>
	private bool								gameLoaded				= false;
	/// <summary>
	/// Renderer scale for each zoom level, indexed by (int)ResearchZoom. Drag,
	/// ComputeCursorPosition and LateUpdate all divide or multiply by the entry for currentZoom.
	/// </summary>
	private float[]								zoomFactors				= null;
	/// <summary>
	/// Start angle in degrees for each category's quarter of the disk. A technology whose category
	/// is not a key falls back to 0, the same angle as GalacticWarfare.
	/// </summary>
	private Dictionary<string, int>				categoryAngles			= null;
	/// <summary>
	/// Angular width of one radial sector. With four categories it is 360 / 4 / 7 ≈ 12.86 degrees.
	/// </summary>
	private float								sectorAngle				= 0.0f;
	/// <summary>
	/// Radius step between consecutive rings, as a fraction of the disk: 1/13.
	/// </summary>
	private float								layerRatio				= 0.0f;
	/// <summary>
	/// Half the thickness of one ring in pixels on each axis, handed to every TechnologyFrame. For
	/// example, a 6568-wide LayersHolder gives 6568 / 13 / 2 ≈ 252.6.
	/// </summary>
	private float								layerRadiusX			= 0.0f;
	private float								layerRadiusY			= 0.0f;
    /// <summary>
    /// GeoWheel size saved by Load before the control is shrunk to zero. LateUpdate clamps the
    /// wheel to the screen using these values.
    /// </summary>
    private float								geoWheelWidth			= 0;
    private float								geoWheelHeight			= 0;
    /// <summary>
    /// Centre of LayersHolder in technoFrame coordinates, shared by every technology frame.
    /// </summary>
    private Vector2								diskCenter				= Vector2.zero;
    /// <summary>
    /// technoFrame position computed in LoadGame. The MEDIUM-to-HIGH transition returns here, and
    /// the geo buttons offset from it.
    /// </summary>
    private Vector2								defaultPosition			= Vector2.zero;
    /// <summary>
    /// Index into zoomFactors. ProcessZoom changes it between its two ComputeCursorPosition calls,
    /// so the second call uses the new scale.
    /// </summary>
    private ResearchZoom						currentZoom				= ResearchZoom.HIGH;
    
	private DepartmentOfScience					departmentOfScience		= null;
    
    /// <summary>
    /// Cached AGEcontrol of TechTreeRenderer. Its Position is the pan offset that dragging,
    /// focusing, the geo buttons and zooming all write.
    /// </summary>
    private AGEcontrol									technoFrame					= null;
    /// <summary>
    /// Both run for 0.2 s. Update disables both once the scale animation completes, and ProcessZoom
    /// enables them again.
    /// </summary>
    private AGEmodifierRendererScale					rendererModifier			= null;
    private AGEmodifierPosition							positionModifier			= null;
    
	/// <summary>
	/// dragStarted is set when the mouse is pressed over no control. dragMoved is set once the
	/// cursor is more than 3 pixels from dragStartPosition. previousMousePosition is the last point
	/// a drag delta was taken from.
	/// </summary>
	private bool 								dragStarted 							= false;
	private bool 								dragMoved 								= false;
	private Vector3 							dragStartPosition 						= Vector3.zero;
	private Vector2 							previousMousePosition 					= Vector2.zero;
	/// <summary>
	/// Technology frame that was active when the drag began. Its ResetInteraction is called on the
	/// first frame the drag actually moves, and then the reference is cleared.
	/// </summary>
	private TechnologyFrame						activeWhenDragged						= null;
	
	/// <summary>
	/// Ends as ring 12, whose alpha animation starts last. Update waits for it to finish its
	/// forward run before resetting all modifiers.
	/// </summary>
	private AGEcontrolSector					lastLayer;
	/// <summary>
	/// Filled by each TechnologyFrame.LoadGame. lookupMatches holds the keys containing the current
	/// search text, and lookupIndex is the next one OnFindNextMatchCB will focus.
	/// </summary>
	private Dictionary<string, TechnologyFrame>	lookupMap								= null;
	private List<string>						lookupMatches							= null;
	private int									lookupIndex								= 0;
	/// <summary>
	/// Search text upper-cased. Matching is a case-sensitive Contains against lookupMap keys.
	/// </summary>
	private string 								keyword;
	/// <summary>
	/// One entry per technology visible at LoadGame, in datatable order. Refresh, zoom and focus
	/// all loop over it.
	/// </summary>
	private List<TechnologyFrame>				technologyFrames						= null;

    // localization datatable
	private ILocalizationDatatable 				localisationDatatable					= null;
    /// <summary>
    /// Drag bounds for technoFrame: the default position plus or minus half the frame size on each
    /// axis.
    /// </summary>
    private float 								minX;
    private float 								maxX;
    private float 								minY;
    private float 								maxY;
    
    private ISoundService 						soundService							= null;

#endregion
    
	#region Sound events

	/// <summary>
	/// Event names passed to Play2DSound. ProcessZoom plays zoomOut for HIGH to MEDIUM, MEDIUM to
	/// LOW and HIGH to LOW, and zoomIn for the other transitions.
	/// </summary>
	private readonly StaticString				zoomInFmodEvent							= (StaticString)"GUI/GUI_Zoom_01";
	private readonly StaticString				zoomOutFmodEvent						= (StaticString)"GUI/GUI_Zoom_02";

	#endregion

	#region public methods

	/// <summary>
	/// Every size in LoadGame depends on Screen, so a resolution change tears the tree down and
	/// rebuilds it. AGEmanager.FinalPassInit runs between the two calls. Nothing happens when no
	/// game is loaded.
	/// </summary>
	public override void OnResolutionChanged(Resolution resolution)
	{
		if (IsGameLoaded)
		{
			UnloadGame();
			AGEmanager.Instance.FinalPassInit();
			LoadGame();
		}
	}

    /// <summary>
    /// Runs before LoadGame. It records the GeoWheel's designed size, then collapses the control so
    /// that size lives only in geoWheelWidth and geoWheelHeight.
    /// </summary>
    public override void Load()
	{
		base.Load();
		
		// save geo wheel sizes
		geoWheelWidth = GeoWheel.Position.width;
		geoWheelHeight = GeoWheel.Position.height;
		
		// little hack : resize the geo wheel according to the device screen size
		// so that the radius always match the distance separating the screen border and the closest control
		GeoWheel.Position.width = 0.0f;
		GeoWheel.Position.height = 0.0f;
	}

	/// <summary>
	/// Builds the whole tree once per session: the frame geometry, 13 rings, 13 circles, 28 radial
	/// lines, then a connector and frame for each visible technology, and finally the dependency
	/// links. Callers must pair it with UnloadGame.
	/// </summary>
	public override void LoadGame()
	{
		if (gameLoaded)
		{
			Diagnostics.LogError("ResearchScreen.LoadGame has already been called");
			return;
		}

		base.LoadGame();
		
		// get different modifiers
		rendererModifier = TechTreeRenderer.GetComponent<AGEmodifierRendererScale>();
		rendererModifier.Duration = 0.2f;
		positionModifier = TechTreeRenderer.GetComponent<AGEmodifierPosition>();
		positionModifier.Duration = 0.2f;
		
		// compute different zoom levels
		zoomFactors = new float[]{0.2025f, 0.45f, 1.0f};
		
		// init slider		
		ZoomSlider.Min = 1.0f/zoomFactors[2];
		ZoomSlider.Max = 1.0f/zoomFactors[0];
		ZoomSlider.Value = ZoomSlider.Max;
		ZoomSlider.ClampedValue = ZoomSlider.Value;
		ZoomSlider.Increment = 0.5f * (ZoomSlider.Max - ZoomSlider.Min);
				
		// init technologies
		technoFrame = TechTreeRenderer.GetComponent<AGEcontrol>();
		// Sizes the frame so that at scale zoomFactors[0] it fills the screen below the banner.
		// For 1920x1080 with an 80-pixel banner this gives 9481.5 x 4938.3, and x = 0.5 * (1920 -
		// 9481.5) ≈ -3780.7 centres it. The extra y term shifts the centre down by half the scaled
		// banner height.
		technoFrame.Position.width = Screen.width / zoomFactors[0];
		technoFrame.Position.height = (Screen.height - ControlBanner.Instance.MainGroup.Position.height) / zoomFactors[0];
		technoFrame.Position.x = 0.5f * (Screen.width - technoFrame.Position.width);
		technoFrame.Position.y = 0.5f * (Screen.height - technoFrame.Position.height + ControlBanner.Instance.MainGroup.Position.height / zoomFactors[0]);
		
        // With the example sizes, x may range from about -8521.4 to 960 while dragging.
        minX = technoFrame.Position.x - 0.5f * technoFrame.Position.width;
        maxX = technoFrame.Position.x + 0.5f * technoFrame.Position.width;
        minY = technoFrame.Position.y - 0.5f * technoFrame.Position.height;
        maxY = technoFrame.Position.y + 0.5f * technoFrame.Position.height;
		
		// save main frame info
		defaultPosition.x = technoFrame.Position.x;
		defaultPosition.y = technoFrame.Position.y;
        
		// init modifier
        positionModifier.StartX = defaultPosition.x;
        positionModifier.EndX = defaultPosition.x;
        
        positionModifier.StartY = defaultPosition.y;
        positionModifier.EndY = defaultPosition.y;
		
		// The disk area is 1.33 times as wide as tall and centred inside technoFrame. Every ring,
		// circle and line is sized from it; with a height of 4938.3 the width is about 6567.9.
		LayersHolder.Position.width = technoFrame.Position.height * 1.33f;
		LayersHolder.Position.height = technoFrame.Position.height;
		LayersHolder.Position.x = 0.5f * (technoFrame.Position.width - LayersHolder.Position.width);
		LayersHolder.Position.y = 0.5f * (technoFrame.Position.height - LayersHolder.Position.height);
		
		// Expressed in technoFrame-local coordinates, because LayersHolder's x and y are offsets
		// inside technoFrame.
		diskCenter.x = LayersHolder.Position.x + 0.5f * LayersHolder.Position.width;
		diskCenter.y = LayersHolder.Position.y + 0.5f * LayersHolder.Position.height;
			
		// save technologies frames GameObjects so we can update their position
		// when we change the view
		technologyFrames = new List<TechnologyFrame>();
		
		// get localization datatable
		localisationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
		// Frames receive this table in frame.LoadGame and Refresh.
		Diagnostics.Assert(localisationDatatable != null);

		// get sound service
		soundService = _Services.GetService<ISoundService>();

		// initialized
		initialized = true;
		
		// loop up viewer
		lookupMap = new Dictionary<string, TechnologyFrame>();
		// Replaced on every LoadGame, so matches from an earlier session never survive a reload.
		lookupMatches = new List<string>();
		
		// angles per category
		categoryAngles = new Dictionary<string, int>();
		// Each of the four categories owns one quarter of the disk. These are the only categories
		// with their own start angle.
		categoryAngles["GalacticWarfare"] = 0;
		categoryAngles["Sciences"] = 90;
		categoryAngles["ExplorationExpansion"] = 180;
		categoryAngles["DiplomacyTrade"] = 270;
		
		// init level
		currentZoom = ResearchZoom.HIGH;
		// apply
		TechTreeRenderer.ScaleFactor = zoomFactors[(int)currentZoom];
        rendererModifier.StartScale = TechTreeRenderer.ScaleFactor;
        rendererModifier.EndScale = TechTreeRenderer.ScaleFactor;
		
		// init animation delay relative to modifier duration
		float layerDelayFactor = ModifierTime * 0.66f;
		float treeDelayFactor = ModifierTime * 0.33f;
		
		// compute sector values
		sectorAngle = 360.0f / (float)categoryAngles.Count / 7.0f;
		layerRatio = 1.0f / 13.0f;
		layerRadiusX = 0.5f * (LayersHolder.Position.width / 13.0f);
		layerRadiusY = 0.5f * (LayersHolder.Position.height / 13.0f);
		
		// instantiate 13 layers
		for(int i = 0; i < 13; i++)
		{
			// instantiate
			Transform newLayerGO = Instantiate(TechnologyLayerPrefab) as Transform;
			newLayerGO.name = "Layer"+i;
			newLayerGO.parent = LayersHolder.transform;
		
			// set variables
			AGEcontrolSector layer = newLayerGO.GetComponent<AGEcontrolSector>();
			layer.InnerRadiusFactor = layerRatio * (float)i;
			layer.OuterRadiusFactor = layerRatio * (float)(i+1);
            // Ring 0 is the centre and keeps its prefab alpha. The remaining rings alternate the
            // two sector colour pairs.
            if(i == 0)
            {
				layer.LocalColor = EvenSectorColor;
				layer.Z = 0.0f;
            }
            else
            {
	            if(i%2 == 0)
	            {
					layer.LocalColor = EvenSectorColor;
					layer.LocalAlpha = EvenSectorAlpha;
	            }
	            else
	            {
					layer.LocalColor = OddSectorColor;
					layer.LocalAlpha = OddSectorAlpha;
	            }
            }
            
            // init anim when added
            layer.GetComponent<AGEmodifierAlpha>().Duration = layerDelayFactor;
			layer.GetComponent<AGEmodifierAlpha>().StartDelay = 0.1f * layerDelayFactor * (float)i;
			layer.GetComponent<AGEmodifierAlpha>().ReverseStartDelay = 0.1f * layerDelayFactor * (float)(12-i);
            layer.GetComponent<AGEmodifierAlpha>().EndAlpha = layer.LocalAlpha;
            
            // save
            lastLayer = layer;
		}
		
		// instantiate 13 circles
		for(int i = 0; i < 13; i++)
		{
			// instantiate
			Transform newLayerGO = Instantiate(CircleLinePrefab) as Transform;
			newLayerGO.name = "Circle"+i;
			newLayerGO.parent = LayersHolder.transform;
		
			// set variables
			AGEcontrolArc layer = newLayerGO.GetComponent<AGEcontrolArc>();
			layer.RadiusFactor = layerRatio * (float)(i+1);
		}
		
		// instantiate lines
		float angle;
		Vector2 pointSum = Vector2.zero;
		for(int i = 0; i < categoryAngles.Count * 7; i++)
		{
			Transform newLayerGO = null;
			if(i%7 == 4)
			{
				newLayerGO = Instantiate(RadialLineHeavyPrefab) as Transform;
			}
			else
			{
				newLayerGO = Instantiate(RadialLinePrefab) as Transform;
			}
			newLayerGO.name = "Radius"+i;
			newLayerGO.parent = LayersHolder.transform;

			// compute line values
			angle = sectorAngle * (-0.5f + (float)i);
			// The endpoint lies on the ellipse bounding LayersHolder. Since cos(90 - a) = sin a
			// and sin(90 - a) = cos a, x = cx + rx·sin a and y = cy - ry·cos a, which puts 0
			// degrees straight up and turns clockwise with y pointing down.
			pointSum.x = 0.5f*LayersHolder.Position.width + 0.5f*LayersHolder.Position.width * Mathf.Cos(Mathf.Deg2Rad*(90.0f - angle));
			pointSum.y = 0.5f*LayersHolder.Position.height - 0.5f*LayersHolder.Position.height * Mathf.Sin(Mathf.Deg2Rad*(90.0f - angle));
			
			// assign
			AGEcontrolLine line = newLayerGO.GetComponent<AGEcontrolLine>();
			
			// compute direction
			if((angle > 0.0f && angle < 90.0f) || (angle > 180.0f && angle < 270.0f))
			{
				line.Ascending = true;
			}
			else
			{
				line.Ascending = false;
			}
			
			// The box spans the centre and the endpoint, whichever way round they are.
			line.Position.x = Mathf.Min(0.5f*LayersHolder.Position.width, pointSum.x);
			line.Position.y = Mathf.Min(0.5f*LayersHolder.Position.height, pointSum.y);
			line.Position.width = Mathf.Abs(0.5f*LayersHolder.Position.width - pointSum.x);
			line.Position.height = Mathf.Abs(0.5f*LayersHolder.Position.height - pointSum.y);
			// set style
			if(i%7 == 4)
			{
				line.LocalColor = Color.black;
				line.Z = -0.45f;
			}
		}
		
		// register technologies
		lookupMap.Clear();
		ITechnologyElementDatatable technologyElementDatatable = _Datatables.GetDatatable<ITechnologyElementDatatable>();
		Technology[] technologies = technologyElementDatatable.GetValues();
		// Only technologies that are not Hidden and not Invalid for the local player get frames.
		// One that changes state later gets no frame until the next LoadGame.
		departmentOfScience = _Services.GetService<ISessionService>().LocalPlayer.Empire.DepartmentOfScience;
		for(int i = 0; i < technologies.Length; i++)
		{
			// only considering visible technologies
			if(!technologies[i].Hidden && departmentOfScience.GetTechnologyState(technologies[i]) != Technology.State.Invalid)
			{
				// instantiate connector frame
				Transform newLayerGO = Instantiate(TechnologyConnectorPrefab) as Transform;
				// Connectors are numbered in reverse datatable order with three digits. With 150
				// technologies, i = 0 gives "Connector150" and i = 149 gives "Connector001".
				newLayerGO.name = "Connector" + (technologies.Length - i).ToString("D3");
				newLayerGO.parent = TechnologiesHolder.transform;

				// assign
				AGEcontrolConnector connector = newLayerGO.GetComponent<AGEcontrolConnector>();
				connector.Init();
				connector.GetComponent<AGEmodifierAlpha>().Duration = treeDelayFactor;
				// Uses the same 0.1 stepping as the rings, keyed on the technology's Y, with the
				// reverse delay taken from 12 - Y.
				connector.GetComponent<AGEmodifierAlpha>().StartDelay = 0.1f * treeDelayFactor * technologies[i].Y;
				connector.GetComponent<AGEmodifierAlpha>().ReverseStartDelay = 0.1f * treeDelayFactor * (12 - technologies[i].Y);

				// instantiate technology frame
				newLayerGO = Instantiate(TechnologyFramePrefab) as Transform;
				newLayerGO.name = (string)technologies[i].Name;
				newLayerGO.parent = TechnologiesHolder.transform;

				TechnologyFrame frame = newLayerGO.GetComponent<TechnologyFrame>();
				
				// Added before Init and LoadGame, so the list order follows the datatable.
				technologyFrames.Add(frame);
				frame.Init();

				// init anim
				frame.GetComponent<AGEmodifierAlpha>().Duration = treeDelayFactor;
				frame.GetComponent<AGEmodifierAlpha>().StartDelay = 0.1f * treeDelayFactor * technologies[i].Y;
				frame.GetComponent<AGEmodifierAlpha>().ReverseStartDelay = 0.1f * treeDelayFactor * (12 - technologies[i].Y);
				
				// init sector angle
				float categoryAngle = 0.0f;
				if(categoryAngles.ContainsKey(technologies[i].Category))
				{
					categoryAngle = categoryAngles[technologies[i].Category];
				}
				
				// Every frame is laid out against the HIGH scale factor, whatever the current
				// zoom. Later zoom changes reach the frames through SetZoomLevel.
				frame.LoadGame(diskCenter, connector, categoryAngle, sectorAngle, layerRadiusX, layerRadiusY, zoomFactors[(int)ResearchZoom.HIGH], technologies[i], localisationDatatable, base.gameObject, lookupMap);
			}
		}
		
		// build dependeny
		for(int i = 0; i < technologyFrames.Count; i++)
		{
			technologyFrames[i].BuildDependencies(technologyFrames);
		}
		
		// done
		gameLoaded = true;
    }
    
	/// <summary>
	/// Undoes LoadGame: drops tooltip data, empties technologyFrames, destroys every generated
	/// child, and clears gameLoaded so LoadGame may run again.
	/// </summary>
	public override void UnloadGame()
	{
		// Tooltip client data on frames and on the current-research controls is set to null before
		// the objects are destroyed.
		for (int i = 0; i < technologyFrames.Count; ++i)
		{
			technologyFrames[i].TooltipClientData = null;
			technologyFrames[i].unlocksTooltipClientData = null;
		}
		technologyFrames.Clear();
		technologyFrames.TrimExcess();
		
		// delete existing technologies
		TechnologiesHolder.DestroyAllChildren();
		// delete existing layers
		LayersHolder.DestroyAllChildren();
		
		// delete sector dictionnary
		categoryAngles = null;
		
		gameLoaded = false;
		
		departmentOfScience = null;
		
		CurrentResearchIcon.TooltipClientData = null;
		CurrentResearchTitle.TooltipClientData = null;

		base.UnloadGame();
	}
	
	/// <summary>
	/// Starts every intro animation, lays out the side panels, subscribes to queue changes,
	/// optionally focuses a technology, then refreshes all frames and the summary.
	/// </summary>
	public override void Show(params object[] parameters)
	{
		base.Show(parameters);
		
		ScalePanel.Visible = true;
		SummaryPanel.Visible = true;

        // draw layers
        TechnoFocus.GetComponent<AGEmodifierAlpha>().StartAnimation();
        List<AGEcontrol> objs = LayersHolder.GetComponent<AGEcontrol>().GetChildrenControls();
        for(int i = 0; i < objs.Count; i++)
        {
			AGEmodifierBase modifier = objs[i].GetComponent<AGEmodifierBase>();
			if(modifier != null)
			{
				modifier.StartAnimation();
			}
        }
        // draw technos
        objs = TechnologiesHolder.GetComponent<AGEcontrol>().GetChildrenControls();
        for(int i = 0; i < objs.Count; i++)
        {
			AGEmodifierBase modifier = objs[i].GetComponent<AGEmodifierBase>();
			if(modifier != null)
			{
				modifier.StartAnimation();
			}
        }
        
        TechTreeRenderer.GetComponent<AGEcontrol>().Visible = true;
		ForegroundRenderer.GetComponent<AGEcontrol>().Visible = true;
		// reset the renderer scale animation
		rendererModifier.ResetToEnd();
		
		// get local stuff
		ISessionService sessionService = _Services.GetService<ISessionService>();
		Diagnostics.Assert(sessionService != null);
		Diagnostics.Assert(sessionService.LocalPlayer != null);
		Diagnostics.Assert(sessionService.LocalPlayer.Empire != null);
		
		// configure control banner
		ControlBanner.Instance.Configure(true, true, "%ResearchScreenTitle", base.gameObject);
		
		// register queue updates
		departmentOfScience = sessionService.LocalPlayer.Empire.DepartmentOfScience;
		departmentOfScience.Queue.CollectionChanged += Queue_CollectionChanged;
		
		// drag event
		dragStarted = false;
		previousMousePosition = Input.mousePosition;
		
		// research output tooltip
		ResearchOutput.TooltipClientData = sessionService.LocalPlayer.Empire;
		
		// Panels sit 10 pixels from the edges: summary at the bottom left, scale panel at the
		// middle of the right edge, lookup at the bottom right.
		float margin = 10.0f;
		
		// update summary position
		SummaryPanel.Position.x = margin;
		SummaryPanel.Position.y = Screen.height - SummaryPanel.Position.height - margin;
		// scale panel
		ScalePanel.Position.x = Screen.width - ScalePanel.Position.width - margin;
		ScalePanel.Position.y = 0.5f * (Screen.height - ScalePanel.Position.height);
		// lookup panel
		LookupPanel.Position.x = Screen.width - margin - LookupPanel.Position.width;
		LookupPanel.Position.y = Screen.height - LookupPanel.Position.height - margin;
		// Validating an empty field clears the match list, shows a count of 0, and disables the
		// locate-next control.
		LookupTexfield.Text = string.Empty;
		OnValidateLookupCB(LookupTexfield.gameObject);
		
		// if a technology is described, request focus
		if(parameters.Length > 0)
		{
			// get tech
			Technology tech = parameters[0] as Technology;
			Diagnostics.Assert(tech != null);
			
			// focus on matching technofield
			for(int i = 0; i < technologyFrames.Count; ++i)
			{
				if(technologyFrames[i].SimuTechnology == tech)
				{
					FocusTechnology(technologyFrames[i]);
					break;
				}
			}
		}
		
		// refresh technos
		for(int i = 0; i < technologyFrames.Count; ++i)
		{
			// Visibility is recomputed from the current state, so frames that have become Invalid
			// since LoadGame are hidden.
			technologyFrames[i].Visible = departmentOfScience.GetTechnologyState(technologyFrames[i].SimuTechnology) != Technology.State.Invalid;
		}
		
		// refresh
		Refresh();
		
		// achievement
		AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialResearchView, null, null);
		AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialResearchViewContinued, null, null);
	}
	
	/// <summary>
	/// Reverses what Show started. FinishHide later hides the two renderers.
	/// </summary>
	public override void Hide(bool instant)
	{
		base.Hide(instant);
		
		// unregister
		if(departmentOfScience != null)
		{
			departmentOfScience.Queue.CollectionChanged -= Queue_CollectionChanged;
		}
		
		ScalePanel.Visible = false;
		SummaryPanel.Visible = false;
		TechnoFocus.Visible = false;
        
        // undraw layers
        if(!instant)
        {
	        List<AGEcontrol> objs = LayersHolder.GetComponent<AGEcontrol>().GetChildrenControls();
	        for(int i = 0; i < objs.Count; i++)
	        {
				AGEmodifierBase modifier = objs[i].GetComponent<AGEmodifierBase>();
				if(modifier != null)
				{
					modifier.StartAnimationReverse();
				}
	        }
	        // undraw technos
	        objs = TechnologiesHolder.GetComponent<AGEcontrol>().GetChildrenControls();
	        for(int i = 0; i < objs.Count; i++)
	        {
				AGEmodifierBase modifier = objs[i].GetComponent<AGEmodifierBase>();
				if(modifier != null)
				{
					modifier.StartAnimationReverse();
				}
	        }
        }
		ResearchOutput.TooltipClientData = null;
	}
	
	/// <summary>
	/// Brings frame states, the focus highlight, the science output text, the current-research
	/// block and the queued-research icons in line with the queue. Queue changes reach it through
	/// Queue_CollectionChanged.
	/// </summary>
	public void Refresh()
	{
		// Peek returns null when the queue is empty; in that case the highlight hides and the
		// "none" label shows below.
		TechnoFocus.Visible = departmentOfScience.Queue.Peek() != null;
		for(int i = 0; i < technologyFrames.Count; i++)
		{
			technologyFrames[i].Refresh(departmentOfScience, localisationDatatable);
			technologyFrames[i].SetZoomLevel(currentZoom);
			
			// focus
			if(departmentOfScience.Queue.Peek() != null 
				&& departmentOfScience.Queue.Peek().Technology == technologyFrames[i].SimuTechnology)
			{
				// The highlight takes the in-progress colour and is centred on the frame's square.
				// For example, a 60-pixel frame and an 80-pixel highlight give an offset of -10 on
				// each axis.
				TechnoFocus.LocalColor = technologyFrames[i].StateColors[(int)Technology.State.InProgress];
				
				TechnoFocus.Position.x = technologyFrames[i].Position.x - 0.5f * (TechnoFocus.Position.width - technologyFrames[i].Position.height);
				TechnoFocus.Position.y = technologyFrames[i].Position.y - 0.5f * (TechnoFocus.Position.height - technologyFrames[i].Position.height);
			}
		}
        
        // set output
        AGEcontrol.Localiser.LocalizeString("%ResearchOutputFormat", out ResearchOutput.Text);
		// $Value becomes the empire's net science rounded to a whole number, and $Symbol its icon.
		ResearchOutput.Text = ResearchOutput.Text.Replace("$Value", Mathf.Round(departmentOfScience.Empire.GetPropertyValue(SimulationObjectProperties.ScienceNet)).ToString());
		ResearchOutput.Text = ResearchOutput.Text.Replace("$Symbol", AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.ScienceNet));
		
		// hide variouds parts
		if(departmentOfScience.Queue.Peek() == null)
		{
			CurrentResearchIcon.Visible = false;
			CurrentResearchTitle.Visible = false;
			CurrentResearchTurns.Visible = false;
			CurrentResearchNone.Visible = true;
			for(int i = 0; i < QueuedResearchTable.GetChildrenControls().Count; i++)
			{
				QueuedResearchTable.GetChildrenControls()[i].Visible = false;
			}
		}
		else
		{
			// current
			Technology currentTech = departmentOfScience.Queue.Peek().Technology;
			CurrentResearchIcon.Visible = true;
			CurrentResearchTitle.Visible = true;
			CurrentResearchTurns.Visible = true;
			CurrentResearchNone.Visible = false;

			// icon
			CurrentResearchIcon.Image = AGEmanager.Instance.FindDynamicTexture(currentTech._GuiDatatableElement.Icon.Small, false);
			CurrentResearchIcon.Tooltip = "Technology:" + currentTech.Name;
			CurrentResearchIcon.TooltipClientData = departmentOfScience.Empire;
			// title
			CurrentResearchTitle.Text = currentTech._GuiDatatableElement.Title;
			CurrentResearchTitle.DuplicateTooltip(CurrentResearchIcon);
			// turns
			int turnCost = departmentOfScience.GetTechnologyTurnCost(currentTech);
			if(turnCost > 1)
			{
				AGEcontrol.Localiser.LocalizeString("%ResearchCurrentFormatPlural", out CurrentResearchTurns.Text);
			}
			else
			{
				AGEcontrol.Localiser.LocalizeString("%ResearchCurrentFormatSingle", out CurrentResearchTurns.Text);
			}
			Empire empire = _Services.GetService<ISessionService>().LocalPlayer.Empire;
			// Progress is the cost minus what remains, plus overproduction, clamped to the range 0
			// to max. For example, 300 - 120 + 15 gives 195 out of 300.
			float maxCost = currentTech.GetCost(empire, null);
			float currentCost = Mathf.Round(maxCost - departmentOfScience.Queue.Peek(currentTech).RemainingCost + departmentOfScience.Queue.OverProduction);
			currentCost = Mathf.Clamp(currentCost, 0.0f, maxCost);
			CurrentResearchTurns.Text = CurrentResearchTurns.Text.Replace("$Current", currentCost.ToString());
			CurrentResearchTurns.Text = CurrentResearchTurns.Text.Replace("$Max", maxCost.ToString());
			CurrentResearchTurns.Text = CurrentResearchTurns.Text.Replace("$Symbol", AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.Science));
			CurrentResearchTurns.Text = CurrentResearchTurns.Text.Replace("$Turns", turnCost.ToString());
			
			// queue
			int queueLength = departmentOfScience.Queue.Length - 1;
			for(int i = 0; i < queueLength; i++)
			{
				AGEcontrol queuedControl = null;
				// The table only grows: a new child is instantiated when the index passes the
				// existing count, and existing children are reused.
				if(i >= QueuedResearchTable.GetChildrenControls().Count)
				{
					Transform newGO = Instantiate(QueuedTechPrefab) as Transform;
					newGO.name = "QueuedTech" + i;
					newGO.parent = QueuedResearchTable.transform;
					queuedControl = newGO.GetComponent<AGEcontrol>();
					queuedControl.Init();
				}
				else
				{
					queuedControl = QueuedResearchTable.GetChildrenControls()[i];
				}
				queuedControl.Visible = true;
				queuedControl.Image = AGEmanager.Instance.FindDynamicTexture(departmentOfScience.Queue.PeekAt(i+1).Technology._GuiDatatableElement.Icon.Small, false);
				queuedControl.Tooltip = "Technology:" + departmentOfScience.Queue.PeekAt(i+1).Technology.Name;
				queuedControl.TooltipClientData = departmentOfScience.Empire;
			}
			
			// unqueued
			for(int i = queueLength; i < QueuedResearchTable.GetChildrenControls().Count; i++)
			{
				QueuedResearchTable.GetChildrenControls()[i].Visible = false;
			}
		}
	}
	
	/// <summary>
	/// Pans so that the technology's circle sits at the screen centre. For example, a 9481.5-wide
	/// frame on a 1920 screen with the technology at x 5000 and a 60-wide circle gives -3780.7 +
	/// (4740.7 - 5000 - 30) ≈ -4070. The zoom that follows is centred, and the screen centre is a
	/// fixed point of ComputeCursorPosition, so this position becomes the animation's end.
	/// </summary>
	public void FocusTechnology(TechnologyFrame techFrame)
	{
		// center on target
		technoFrame.Position.x = 0.5f * (Screen.width - technoFrame.Position.width) + (technoFrame.Position.width / 2.0f - techFrame.Position.x - 0.5f * techFrame.CirclePos.width);
		technoFrame.Position.y = 0.5f * (Screen.height - technoFrame.Position.height) + (technoFrame.Position.height / 2.0f - techFrame.Position.y - 0.5f * techFrame.CirclePos.height);
		
		// Whatever the current zoom, the result is LOW. When already at LOW, the LOW-to-LOW branch
		// animates only the position.
		if(currentZoom == ResearchZoom.HIGH)
		{
			ProcessZoom(ResearchZoom.HIGH, ResearchZoom.LOW, true);
		}
		else if(currentZoom == ResearchZoom.MEDIUM)
		{
			ProcessZoom(ResearchZoom.MEDIUM, ResearchZoom.LOW, true);
		}		
		else if(currentZoom == ResearchZoom.LOW)
		{
			ProcessZoom(ResearchZoom.LOW, ResearchZoom.LOW, true);
		}		
	}
	
	#endregion
    
	#region Technology

    /// <summary>
    /// Plain click: replace the research with this technology. Shift-click: toggle it in or out of
    /// the queue. Other states are ignored.
    /// </summary>
    public void OnSelectTechnoFrameCB(GameObject frame)
    {
        // get datatable
        ITechnologyElementDatatable technologyRepository = _Datatables.GetDatatable<ITechnologyElementDatatable>();
        
        // clear research if shift key is not down
        bool keepPreviousResearch = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        // This cancel runs before the clicked technology's state is checked, so it happens even
        // when that technology is then not queued.
        if (!keepPreviousResearch && 0 < departmentOfScience.Queue.Length)
        {
			departmentOfScience.OrderCancelResearchAt(-1);
		}
        
        // retrieve selected technology
        Technology technology = technologyRepository.GetValue(frame.GetComponent<TechnologyFrame>().OnActivateData);
        Diagnostics.Assert(technology != null);
        
        // get its state
        Technology.State techState = departmentOfScience.GetTechnologyState(technology);
        
        // With shift held, Available or Idle technologies are queued, while InProgress or Queued
        // ones are cancelled.
        if (keepPreviousResearch)
        {
            if (techState == Technology.State.Available || techState == Technology.State.Idle)
            {
                // add the technologie to the queue
				TechnoFocus.GetComponent<AGEmodifierAlpha>().StartAnimation();
                departmentOfScience.OrderQueueResearch(technology);
            }
            else if (techState == Technology.State.InProgress || techState == Technology.State.Queued)
            {
                // remove the technologie from the queue
				TechnoFocus.GetComponent<AGEmodifierAlpha>().StartAnimation();
                departmentOfScience.OrderCancelResearch(technology);
            }
        }
        else if (techState == Technology.State.Available || techState == Technology.State.InProgress || techState == Technology.State.Queued || techState == Technology.State.Idle)
        {
            // make the technologie the current research
	        // add the technologie to the queue
			TechnoFocus.GetComponent<AGEmodifierAlpha>().StartAnimation();
	        departmentOfScience.OrderQueueResearch(technology);
		}

        // update control banner
        ControlBanner.Instance.Refresh();
        
        // reset
        AGEmanager.Instance.ResetTooltip();
    }

    #endregion

	#region Callbacks

	/// <summary>
	/// Returns to the galaxy view when a view service is available, and does nothing otherwise.
	/// </summary>
	public void OnCloseCB(GameObject button)
	{
		// post a view change back to the galaxy
        IViewService viewService = _Services.GetService<IViewService>();
        if (viewService != null)
        {
            // call back game view
            viewService.PostViewChangeBack((StaticString)"GalaxyView");
        }
	}
	
	/// <summary>
	/// The slider has three stops. MEDIUM moves to LOW at exactly Min and to HIGH at exactly Max.
	/// HIGH and LOW always move to MEDIUM whatever the slider value, so each step changes one
	/// level.
	/// </summary>
	public void OnScaleChangeCB(GameObject obj)
    {		
		if(ZoomSlider.ClampedValue == ZoomSlider.Min && currentZoom == ResearchZoom.MEDIUM)
		{
			ProcessZoom(ResearchZoom.MEDIUM, ResearchZoom.LOW, true);
		}
		else if(ZoomSlider.ClampedValue == ZoomSlider.Max && currentZoom == ResearchZoom.MEDIUM)
		{
			ProcessZoom(ResearchZoom.MEDIUM, ResearchZoom.HIGH, true);
		}
		else if(currentZoom == ResearchZoom.HIGH)
		{
			ProcessZoom(ResearchZoom.HIGH, ResearchZoom.MEDIUM, true);
		}		
		else if(currentZoom == ResearchZoom.LOW)
		{
			ProcessZoom(ResearchZoom.LOW, ResearchZoom.MEDIUM, true);
		}		
    }
    
	public void OnGeoButtonCB(GameObject obj)
	{
		// Each button shifts the frame a quarter of its height away from the default position. The
		// x offsets also use the height.
		AGEcontrolButton button = obj.GetComponent<AGEcontrolButton>();
		if(button == TopButton)
		{
			technoFrame.Position.x = defaultPosition.x;
			technoFrame.Position.y = defaultPosition.y + 0.25f*technoFrame.Position.height;
		}
		else if(button == BottomButton)
		{
			technoFrame.Position.x = defaultPosition.x;
			technoFrame.Position.y = defaultPosition.y - 0.25f*technoFrame.Position.height;
		}
		else if(button == LeftButton)
		{
			technoFrame.Position.x = defaultPosition.x + 0.25f*technoFrame.Position.height;
			technoFrame.Position.y = defaultPosition.y;
		}
		else if(button == RightButton)
		{
			technoFrame.Position.x = defaultPosition.x - 0.25f*technoFrame.Position.height;
			technoFrame.Position.y = defaultPosition.y;
		}
		
		// At HIGH or LOW the view animates to MEDIUM, starting from the position just set. At
		// MEDIUM only the position jumps, with no animation.
		if(currentZoom == ResearchZoom.LOW)
		{
			ProcessZoom(ResearchZoom.LOW, ResearchZoom.MEDIUM, true);			
		}
		else if(currentZoom == ResearchZoom.HIGH)
		{
			ProcessZoom(ResearchZoom.HIGH, ResearchZoom.MEDIUM, true);			
		}
	}

    /// <summary>
    /// Rebuilds the match list from the lookup text and updates the count label. The search always
    /// restarts at the first match.
    /// </summary>
    public void OnValidateLookupCB(GameObject obj)
    {
		lookupMatches.Clear();
		lookupIndex = 0;
		
		keyword = LookupTexfield.Text.ToUpper();
		
		// Empty text gives no matches, so the label reads 0 with the singular format.
		if (!String.IsNullOrEmpty(LookupTexfield.Text))
		{
    		foreach (KeyValuePair<string, TechnologyFrame> entry in lookupMap)
    		{
    			if(entry.Key.Contains(keyword))
    			{
    				lookupMatches.Add(entry.Key);
    			}
			}
		}
		
		// The singular format covers both 0 and 1 match.
		if(lookupMatches.Count <= 1)
		{
			AGEcontrol.Localiser.LocalizeString("%ResearchLookupResultFormatSingle", out LookupMatchesLabel.Text);
		}
		else
		{
			AGEcontrol.Localiser.LocalizeString("%ResearchLookupResultFormatPlural", out LookupMatchesLabel.Text);
		}
		
		LookupMatchesLabel.Text = LookupMatchesLabel.Text.Replace("$Num", lookupMatches.Count.ToString());
		LookupLocateNext.Enable = lookupMatches.Count > 0;
    }   
    
    /// <summary>
    /// Focuses the match at lookupIndex, then advances and wraps. For example, with 3 matches,
    /// index 2 focuses the third and wraps to 0. With no matches it does nothing.
    /// </summary>
    public void OnFindNextMatchCB(GameObject obj)
    {
		if(lookupIndex < lookupMatches.Count)
		{
			FocusTechnology (lookupMap[lookupMatches[lookupIndex]]);
			lookupIndex++;
		}
		if (lookupMatches.Count > 0)
		{
			lookupIndex %= lookupMatches.Count;
		}
    }


	#endregion

	#region update
	/// <summary>
	/// Runs when the hide completes, after any reverse animations.
	/// </summary>
	protected override void FinishHide()
	{
		base.FinishHide();
		TechTreeRenderer.GetComponent<AGEcontrol>().Visible = false;
		ForegroundRenderer.GetComponent<AGEcontrol>().Visible = false;
	}
	
	// Unity Update method
	protected override void Update()
	{
		// Runs only while the screen is visible, in play mode, and after LoadGame's setup.
		if(AGEcontrol.Visible && UnityEngine.Application.isPlaying && initialized)
		{
			// update
			base.Update();
			
			// reset modifiers cursor
			if(
				lastLayer.GetComponent<AGEmodifierBase>().IsComplete() && 
				!lastLayer.GetComponent<AGEmodifierBase>().IsReverse())
			{
				// reset layers
				List<AGEcontrol> objs = LayersHolder.GetComponent<AGEcontrol>().GetChildrenControls();
	            // Once the outermost ring, the last to start, finishes its forward fade, every
	            // ring and tree modifier is reset. Rings that have not finished are not checked
	            // separately.
	            for(int i = 0; i < objs.Count; i++)
	            {
					AGEmodifierBase modifier = objs[i].GetComponent<AGEmodifierBase>();
					if(modifier != null)
					{
						modifier.Reset();
					}
	            }
		        // reset technos
		        objs = TechnologiesHolder.GetComponent<AGEcontrol>().GetChildrenControls();
		        for(int i = 0; i < objs.Count; i++)
		        {
					AGEmodifierBase modifier = objs[i].GetComponent<AGEmodifierBase>();
					if(modifier != null)
					{
						modifier.Reset();
					}
		        }
			}
			
			// only when the tutorial panel is hidden
			if(!TutorialPanel.Instance.AGEcontrol.Visible)
			{
				// handle mouse drag if we are not over a control
				if(Input.GetMouseButtonDown(0))
				{
					// A press starts a drag only when no UI control is under the cursor.
					if (!AGEmanager.Instance.IsMouseCovered())
					{
						dragStarted = true;
						dragMoved = false;
						dragStartPosition = Input.mousePosition;
						previousMousePosition = Input.mousePosition;
						
						// avoid overroll between panels
						ScalePanel.Enable = false;
						// The panels are disabled during a drag and SummaryPanel is set to
						// NoOverroll, so passing over them does not trigger them.
						SummaryPanel.Enable = false;
						SummaryPanel.NoOverroll = true;
						
						// Remembers a technology frame that is active at press time, so a real
						// drag can reset its interaction later.
						if(AGEcontrol.ActiveControl != null && AGEcontrol.ActiveControl is TechnologyFrame)
						{
							activeWhenDragged = AGEcontrol.ActiveControl as TechnologyFrame;
						}
					}
				}
				else if(Input.GetMouseButtonUp(0))
				{
					// Releasing always ends the drag and re-enables the panels.
					dragStarted = false;
					dragMoved = false;
					
					ScalePanel.Enable = true;
					SummaryPanel.Enable = true;
					SummaryPanel.NoOverroll = false;
				}

				// Both renderers follow the screen's own alpha, so they fade with it.
				TechTreeRenderer.GetComponent<AGEcontrol>().LocalAlpha = AGEcontrol.GetPrivateAlpha();
				ForegroundRenderer.GetComponent<AGEcontrol>().LocalAlpha = AGEcontrol.GetPrivateAlpha();

				
				// update zoom changes
				if(rendererModifier.IsComplete())
				{
					// Turned off once the scale animation completes, so the position modifier no
					// longer drives technoFrame while it is dragged.
					rendererModifier.enabled = false;
					positionModifier.enabled = false;
				}
				
				// only if change is completed
				if(!rendererModifier.IsStarted() || rendererModifier.IsComplete())
				{
					// Scroll input is read only while no scale animation is running. Forward
					// scrolling goes HIGH to MEDIUM to LOW, backward goes back, and each notch
					// changes one level.
					float zoomInput = Input.GetAxis("Mouse ScrollWheel");
					if(zoomInput > 0.0f)
					{
			            if(currentZoom == ResearchZoom.HIGH)
			            {
							ProcessZoom(ResearchZoom.HIGH, ResearchZoom.MEDIUM, false);
			            }
			            else if(currentZoom == ResearchZoom.MEDIUM)
			            {
							ProcessZoom(ResearchZoom.MEDIUM, ResearchZoom.LOW, false);
			            }
					}
					else if (zoomInput < 0.0f)
					{
			            if(currentZoom == ResearchZoom.LOW)
			            {
							ProcessZoom(ResearchZoom.LOW, ResearchZoom.MEDIUM, false);
			            }
			            else if(currentZoom == ResearchZoom.MEDIUM)
			            {
							ProcessZoom(ResearchZoom.MEDIUM, ResearchZoom.HIGH, false);
			            }
					}
					
					// handle drag
                    if(currentZoom != ResearchZoom.HIGH)
                    {
						// Panning is disabled at HIGH, where the frame fills the screen.
						if(dragStarted && (Input.GetAxis("Mouse X") != 0.0f || Input.GetAxis("Mouse Y") != 0.0f))
	                    {
							if(!dragMoved)
							{
								// check threshold
								if((dragStartPosition - Input.mousePosition).magnitude > 3.0f)
								{
									// Movement becomes a drag only after the cursor leaves a
									// 3-pixel radius around the press point.
									dragMoved = true;
								}
							}
							
							if(dragMoved)
							{
								// assign drag
								technoFrame.Position.x += (Input.mousePosition.x - previousMousePosition.x)/zoomFactors[(int)currentZoom];
								technoFrame.Position.y -= (Input.mousePosition.y - previousMousePosition.y)/zoomFactors[(int)currentZoom];
								
								// Clamped to the bounds set in LoadGame.
								technoFrame.Position.x = Mathf.Clamp(technoFrame.Position.x, minX, maxX);
								technoFrame.Position.y = Mathf.Clamp(technoFrame.Position.y, minY, maxY);
									                
								previousMousePosition = Input.mousePosition; 
								
								// avoid validation
								if(activeWhenDragged != null)
								{
									// Called only once per drag, because the reference is cleared
									// right after.
									activeWhenDragged.ResetInteraction ();
									activeWhenDragged = null;
								}
							}
						}
					}
				}
			}
    	}
	}
	#endregion

	#region Methods private
	/// <summary>
	/// Handles the six listed transitions; any other pair does nothing. Each branch records the
	/// tree point under the anchor (screen centre or cursor), switches currentZoom, records it
	/// again, and shifts the frame by the difference, so that point stays put while scale and
	/// position animate together. Except MEDIUM to LOW, each branch also calls SetZoomLevel on the
	/// frames and moves the slider stop.
	/// </summary>
	private void ProcessZoom(ResearchZoom previous, ResearchZoom next, bool center)
	{
		Vector2 previousPosition = Vector2.zero;
		Vector2 computed = Vector2.zero;

		// from high to medium
		if(previous == ResearchZoom.HIGH && next == ResearchZoom.MEDIUM)
		{
			// Forward transitions play from the current scale and position toward the new ones.
			rendererModifier.StartScale = zoomFactors[(int)ResearchZoom.HIGH];
			rendererModifier.EndScale = zoomFactors[(int)ResearchZoom.MEDIUM];
			rendererModifier.StartAnimation();
			
			// compute starting position
			positionModifier.StartX = technoFrame.Position.x;
			positionModifier.StartY = technoFrame.Position.y;
			if(center)
			{
				previousPosition = ComputeCursorPosition(Screen.width/2, Screen.height/2);
			}
			else
			{
				previousPosition = ComputeCursorPosition(Input.mousePosition.x, Input.mousePosition.y);
			}
			currentZoom = ResearchZoom.MEDIUM;
			if(center)
			{
				computed = ComputeCursorPosition(Screen.width/2, Screen.height/2);
			}
			else
			{
				computed = ComputeCursorPosition(Input.mousePosition.x, Input.mousePosition.y);
			}
			// Worked example at 1920 wide with the cursor at x 0: before the change, 0 + 960 -
			// 960/0.2025 ≈ -3780.7; after, 960 - 960/0.45 ≈ -1173.3. The frame therefore moves
			// +2607.4. A centred anchor always maps to 960, so nothing moves.
			positionModifier.EndX = positionModifier.StartX - previousPosition.x + computed.x;
			positionModifier.EndY = positionModifier.StartY - previousPosition.y + computed.y;
			positionModifier.StartAnimation ();
			// technoFrame is set to the end value at once, so later reads see the target while the
			// modifier animates.
			technoFrame.Position.x = positionModifier.EndX;
			technoFrame.Position.y = positionModifier.EndY;
			
			// update children scale
            for(int i = 0; i < technologyFrames.Count; i++)
            {
            	technologyFrames[i].SetZoomLevel(ResearchZoom.MEDIUM);
            }
            
            // Re-enabled because Update turns both modifiers off after each completed animation.
            rendererModifier.enabled = true;
            positionModifier.enabled = true;
            
            // The slider goes to its midpoint stop for MEDIUM.
            ZoomSlider.Value = 0.5f*(ZoomSlider.Min + ZoomSlider.Max);
            ZoomSlider.ClampedValue = ZoomSlider.Value;

            soundService.Play2DSound(zoomOutFmodEvent);
		}
		// from med to low
		else if (previous == ResearchZoom.MEDIUM && next == ResearchZoom.LOW)
		{
			// Unlike the other transitions, this branch does not call SetZoomLevel on the frames
			// or move the slider.
			rendererModifier.StartScale = zoomFactors[(int)ResearchZoom.MEDIUM];
			rendererModifier.EndScale = zoomFactors[(int)ResearchZoom.LOW];
			rendererModifier.StartAnimation();
			
			// compute starting position
			positionModifier.StartX = technoFrame.Position.x;
			positionModifier.StartY = technoFrame.Position.y;
			if(center)
			{
				previousPosition = ComputeCursorPosition(Screen.width/2, Screen.height/2);
			}
			else
			{
				previousPosition = ComputeCursorPosition(Input.mousePosition.x, Input.mousePosition.y);
			}
			currentZoom = ResearchZoom.LOW;
			if(center)
			{
				computed = ComputeCursorPosition(Screen.width/2, Screen.height/2);
			}
			else
			{
				computed = ComputeCursorPosition(Input.mousePosition.x, Input.mousePosition.y);
			}
			positionModifier.EndX = positionModifier.StartX - previousPosition.x + computed.x;
			positionModifier.EndY = positionModifier.StartY - previousPosition.y + computed.y;
			positionModifier.StartAnimation ();
			technoFrame.Position.x = positionModifier.EndX;
			technoFrame.Position.y = positionModifier.EndY;
			
			// update children scale
            for(int i = 0; i < technologyFrames.Count; i++)
            {
            	technologyFrames[i].SetZoomLevel(ResearchZoom.LOW);
            }
            
            rendererModifier.enabled = true;
            positionModifier.enabled = true;
            
            ZoomSlider.Value = ZoomSlider.Min;
            ZoomSlider.ClampedValue = ZoomSlider.Value;

            soundService.Play2DSound(zoomOutFmodEvent);

		}
		// from high to low
		else if (previous == ResearchZoom.HIGH && next == ResearchZoom.LOW)
		{
			// Jumps two levels at once. FocusTechnology uses it when starting from HIGH.
			rendererModifier.StartScale = zoomFactors[(int)ResearchZoom.HIGH];
			rendererModifier.EndScale = zoomFactors[(int)ResearchZoom.LOW];
			rendererModifier.StartAnimation();
			
			// compute starting position
			positionModifier.StartX = technoFrame.Position.x;
			positionModifier.StartY = technoFrame.Position.y;
			if(center)
			{
				previousPosition = ComputeCursorPosition(Screen.width/2, Screen.height/2);
			}
			else
			{
				previousPosition = ComputeCursorPosition(Input.mousePosition.x, Input.mousePosition.y);
			}
			currentZoom = ResearchZoom.LOW;
			if(center)
			{
				computed = ComputeCursorPosition(Screen.width/2, Screen.height/2);
			}
			else
			{
				computed = ComputeCursorPosition(Input.mousePosition.x, Input.mousePosition.y);
			}
			positionModifier.EndX = positionModifier.StartX - previousPosition.x + computed.x;
			positionModifier.EndY = positionModifier.StartY - previousPosition.y + computed.y;
			positionModifier.StartAnimation ();
			technoFrame.Position.x = positionModifier.EndX;
			technoFrame.Position.y = positionModifier.EndY;
			
			// update children scale
            for(int i = 0; i < technologyFrames.Count; i++)
            {
            	technologyFrames[i].SetZoomLevel(ResearchZoom.LOW);
            }
            
            rendererModifier.enabled = true;
            positionModifier.enabled = true;
            
            ZoomSlider.Value = ZoomSlider.Min;
            ZoomSlider.ClampedValue = ZoomSlider.Value;

            soundService.Play2DSound(zoomOutFmodEvent);
		}
		// from low to med
		else if (previous == ResearchZoom.LOW && next == ResearchZoom.MEDIUM)
		{
			// Reverse transitions set the pair in the low-to-high order and play it backward, so
			// the scale goes from LOW's factor to MEDIUM's.
			rendererModifier.StartScale = zoomFactors[(int)ResearchZoom.MEDIUM];
			rendererModifier.EndScale = zoomFactors[(int)ResearchZoom.LOW];
			rendererModifier.StartAnimationReverse();
			
			// compute starting position
			positionModifier.EndX = technoFrame.Position.x;
			positionModifier.EndY = technoFrame.Position.y;
			if(center)
			{
				previousPosition = ComputeCursorPosition(Screen.width/2, Screen.height/2);
			}
			else
			{
				previousPosition = ComputeCursorPosition(Input.mousePosition.x, Input.mousePosition.y);
			}
			currentZoom = ResearchZoom.MEDIUM;
			if(center)
			{
				computed = ComputeCursorPosition(Screen.width/2, Screen.height/2);
			}
			else
			{
				computed = ComputeCursorPosition(Input.mousePosition.x, Input.mousePosition.y);
			}
			// Here the current position is stored as End, the adjusted one as Start, and the frame
			// is moved to Start. The reverse animation then runs from End to Start.
			positionModifier.StartX = positionModifier.EndX - previousPosition.x + computed.x;
			positionModifier.StartY = positionModifier.EndY - previousPosition.y + computed.y;
			technoFrame.Position.x = positionModifier.StartX;
			technoFrame.Position.y = positionModifier.StartY;
			positionModifier.StartAnimationReverse ();
			
			// update children scale
            for(int i = 0; i < technologyFrames.Count; i++)
            {
            	technologyFrames[i].SetZoomLevel(ResearchZoom.MEDIUM);
            }
            
            rendererModifier.enabled = true;
            positionModifier.enabled = true;
            
            ZoomSlider.Value = 0.5f*(ZoomSlider.Min + ZoomSlider.Max);
            ZoomSlider.ClampedValue = ZoomSlider.Value;
            
            soundService.Play2DSound(zoomInFmodEvent);
		}
		// from med to high
		else if (previous == ResearchZoom.MEDIUM && next == ResearchZoom.HIGH)
		{
			// The return to HIGH ignores the anchor and always heads back to defaultPosition,
			// re-centring the whole tree.
			rendererModifier.StartScale = zoomFactors[(int)ResearchZoom.HIGH];
			rendererModifier.EndScale = zoomFactors[(int)ResearchZoom.MEDIUM];
			rendererModifier.StartAnimationReverse();
			
			// compute starting position
			positionModifier.EndX = technoFrame.Position.x;
			positionModifier.EndY = technoFrame.Position.y;
			// The frame is placed at the target before the reverse animation runs from the current
			// position to it.
			positionModifier.StartX = defaultPosition.x;
			positionModifier.StartY = defaultPosition.y;
			technoFrame.Position.x = positionModifier.StartX;
			technoFrame.Position.y = positionModifier.StartY;
			positionModifier.StartAnimationReverse ();
			
			currentZoom = ResearchZoom.HIGH;
			
			// update children scale
            for(int i = 0; i < technologyFrames.Count; i++)
            {
            	technologyFrames[i].SetZoomLevel(ResearchZoom.HIGH);
            }
            
            rendererModifier.enabled = true;
            positionModifier.enabled = true;
            
            ZoomSlider.Value = ZoomSlider.Max;
            ZoomSlider.ClampedValue = ZoomSlider.Value;

            soundService.Play2DSound(zoomInFmodEvent);
		}
		// from low to low
		else if (previous == ResearchZoom.LOW && next == ResearchZoom.LOW)
		{
			// Scale stays the same; only the pan animates. FocusTechnology uses this when already
			// at LOW. Frame zoom levels and the slider are left unchanged.
			rendererModifier.StartScale = zoomFactors[(int)ResearchZoom.LOW];
			rendererModifier.EndScale = zoomFactors[(int)ResearchZoom.LOW];
			rendererModifier.StartAnimation();
			
			// compute starting position
			positionModifier.StartX = technoFrame.Position.x;
			positionModifier.StartY = technoFrame.Position.y;
			if(center)
			{
				previousPosition = ComputeCursorPosition(Screen.width/2, Screen.height/2);
			}
			else
			{
				previousPosition = ComputeCursorPosition(Input.mousePosition.x, Input.mousePosition.y);
			}
			currentZoom = ResearchZoom.LOW;
			if(center)
			{
				computed = ComputeCursorPosition(Screen.width/2, Screen.height/2);
			}
			else
			{
				computed = ComputeCursorPosition(Input.mousePosition.x, Input.mousePosition.y);
			}
			positionModifier.EndX = positionModifier.StartX - previousPosition.x + computed.x;
			positionModifier.EndY = positionModifier.StartY - previousPosition.y + computed.y;
			positionModifier.StartAnimation ();
			technoFrame.Position.x = positionModifier.EndX;
			technoFrame.Position.y = positionModifier.EndY;
						
            rendererModifier.enabled = true;
            positionModifier.enabled = true;
            
            soundService.Play2DSound(zoomInFmodEvent);
		}
    }
    
    /// <summary>
    /// Maps a screen point to technoFrame coordinates at the current scale, taking the renderer as
    /// scaled about the screen centre. Screen y is flipped to grow downward. The centre (W/2, H/2)
    /// maps to itself for every scale.
    /// </summary>
    private Vector2 ComputeCursorPosition(float cursorX, float cursorY)
    {
    	Vector2 newPosition = Vector2.zero;
		newPosition.x = cursorX/zoomFactors[(int)currentZoom] + 0.5f*(Screen.width - Screen.width/zoomFactors[(int)currentZoom]);
		newPosition.y = (Screen.height - cursorY)/zoomFactors[(int)currentZoom] + 0.5f*(Screen.height - Screen.height/zoomFactors[(int)currentZoom]);
		return newPosition;
    }
    
	// GeoWheel updating, called in the LateUpdate Unity method
	private void LateUpdate ()
	{
		// Follows the pan and any running animation each frame, after Update has moved things.
		if(AGEcontrol.Visible && UnityEngine.Application.isPlaying && initialized)
		{
			Vector2 wheelPosition;
			// The private position is read, which may differ from Position while the modifier
			// animates. Adding half the size gives the tree's centre.
			wheelPosition.x = technoFrame.GetPrivatePosition ().x + 0.5f*technoFrame.Position.width;
			wheelPosition.y = technoFrame.GetPrivatePosition ().y + 0.5f*technoFrame.Position.height;
			
			// The inverse of ComputeCursorPosition: (p - 0.5 * (W - W/f)) * f takes the tree
			// centre back to screen pixels.
			GeoWheel.Position.x = (wheelPosition.x - 0.5f*(Screen.width - Screen.width/zoomFactors[(int)currentZoom])) * zoomFactors[(int)currentZoom];
			GeoWheel.Position.y = (wheelPosition.y - 0.5f*(Screen.height - Screen.height/zoomFactors[(int)currentZoom])) * zoomFactors[(int)currentZoom];
		
		    // constrain the geo wheel in the screen
		    float halfWidth = 0.5f * geoWheelWidth;
		    float halfHeight = 0.5f * geoWheelHeight;
		   
		    // Keeps the whole wheel on screen using its saved half-size. Vertically it stays below
		    // the control banner.
		    if(GeoWheel.Position.x - halfWidth < 0.0f)
		    {
		        GeoWheel.Position.x = halfWidth;
		    }
		    else if(GeoWheel.Position.x + halfWidth > Screen.width)
		    {
		        GeoWheel.Position.x = Screen.width - halfWidth;
		    }
		    
		    if(GeoWheel.Position.y - halfHeight < ControlBanner.Instance.AGEcontrol.Position.height)
		    {
		        GeoWheel.Position.y = halfHeight + ControlBanner.Instance.AGEcontrol.Position.height;
		    }
		    else if(GeoWheel.Position.y + halfHeight > Screen.height)
		    {
		        GeoWheel.Position.y = Screen.height - halfHeight;
		    }
		    
		    // update the geo wheel position
		    GeoWheel.UpdateVariables();
	    }	    
	}
	#endregion
	#region EventHandlers
	/// <summary>
	/// Fires on every queue change while the screen is shown, refreshing both this screen and the
	/// banner.
	/// </summary>
	private void Queue_CollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs e)
	{
		Refresh();
		ControlBanner.Instance.Refresh();
	}
	#endregion
}

#endregion
