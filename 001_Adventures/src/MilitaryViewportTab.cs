/*
 * Renders a ship model through its own camera in a screen rectangle taken from the
 * ShipDesignViewport control, and lets the player spin it with the mouse. Load builds a disabled
 * camera and viewport hierarchy on a dedicated layer. Show sizes the camera, instantiates a dummy
 * model from a Ship or ShipDesign parameter, wraps it in a pivot and frames it. Update rotates the
 * pivot while the left button is held and eases it back after release. Hide and ClearScene tear
 * the model down. On the ship design screen, DrawLines places connector targets over the projected
 * module dummies, and FadeLines hides them while the ship turns.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Centralized controller of viewports (4 views).
/// </summary>
public class MilitaryViewportTab : TabPanel {
    #region Delegates

    /// <summary>
    /// Signature of the margin computation; the constructor binds it once to the variant matching
    /// the installed content, and ComputeSize only forwards to it.
    /// </summary>
    private delegate void ComputeSizeHandler();

    #endregion
    #region Resources

    /// <summary>
    /// The Viewport Prefab.
    /// </summary>
    public Object ShipDesignViewportPrefab;

    #endregion

    #region Private members
    /// <summary>
    /// Handler of the ComputeSize method.
    /// </summary>
    private readonly ComputeSizeHandler ComputeSizeImpl;
    /// <summary>
    /// Camera GameObject.
    /// </summary>
    private GameObject viewportCameraGameObject;
    /// <summary>
    /// ShipDesignViewport GameObject.
    /// </summary>
    private GameObject shipDesignViewportGameObject;
    /// <summary>
    /// The Viewport rectangle on the screen.
    /// </summary>
    private Rect rectCameraViewport;
    /// <summary>
    /// Wether or not we should refresh the lines and circles between the ship modules.
    /// </summary>    
    private bool refreshLines;
    /// <summary>
    /// True if we have to reinitialize the rotation transitively.
    /// </summary>    
    private bool reinitializeRotation;
    /// <summary>
    /// Counter rotation of the ship.
    /// </summary>
    private float counterShipRotation;
    /// <summary>
    /// Used to count and link modules/connectors.
    /// </summary> 
    private Dictionary<string, ModuleSummaryItem> moduleCategoriesMap;
    /// <summary>
    /// Pivot to rotate around the ship.
    /// </summary>
    private GameObject realShipPivot;
    /// <summary>
    /// A right margin (used to center the ship in the middle of the viewport (by default)).
    /// </summary>
    private float marginRight;

    #endregion

    #region Exposed members
    /// <summary>
    /// Initializes a new instance of the MilitaryViewportTab class.
    /// </summary>
    public MilitaryViewportTab() {
        // The choice is made once per instance. It only changes which ship design screen type the
        // margin code casts the current screen to.
        if (DLC.ExpansionPack.Activated) {
            ComputeSizeImpl = ComputeSize_Xp1;
        }
        else {
            ComputeSizeImpl = ComputeSize_Vanilla;
        }
    }

    #endregion

    #region Gui designer

    /// <summary>
    /// The background color of the viewport.
    /// </summary> 
    public Color BackgroundColor = Color.black;

    #endregion

    #region Mouse control

    /// <summary>
    /// The angle of the camera axis (in degrees) x.
    /// </summary>
    public float AngleCameraAxisX = 25.0f;
    /// <summary>
    /// The acceleration (speed rotation) factor.
    /// </summary>
    public float Acceleration = 50.0f;
    /// <summary>
    /// Define the interval
    /// </summary>
    public float ThresholdY = 0.2f;
    /// <summary>
    /// The duration of smoothly transition of the ship rotation.
    /// </summary>
    public float DurationResetShipRotation = 0.8f;
    /// <summary>
    /// The current rotation of the ship.
    /// </summary> 
    private Quaternion originShipRotation = Quaternion.identity;
    /// <summary>
    /// The new targeted rotation of the ship.
    /// </summary>
    private Quaternion newShipRotation = Quaternion.identity;

    #endregion

    #region private static members

    /// <summary>
    /// The path of the design overview panel in the town.
    /// </summary> 
    private static string designOverviewPanelPath = "/View/Gui/Panels/DesignOverviewPanel/";

    /// <summary>
    /// The path of a ship model dummy.
    /// </summary> 
    private static string shipDummyPath = "/ShipDummy";

    /// <summary>
    /// The path of the distance value for dimension of ship.
    /// </summary> 
    private static string distanceValuePath = "/View/Views/ShipDesignView/DistanceCameraTo";

    #endregion

    #region properties
    /// <summary>
    /// Gets or sets the ShipDesignViewport.
    /// </summary> 
    public AGEcontrol ShipDesignViewport { get; set; }

    /// <summary>
    /// Gets or sets the ship in the viewport.
    /// </summary>
    private GameObject Ship { get; set; }

    #endregion

    #region Unity and Tab overrides
    /// <summary>
    /// Loads the scene.
    /// </summary>
    public override void Load() {
        // Load only builds objects and leaves the camera and the viewport hierarchy inactive. Show
        // activates them after sizing the camera.
        base.Load();

        viewportCameraGameObject = new GameObject("ShipDesignViewportCamera");
        viewportCameraGameObject.SetActive(false);

        // init the viewport camera
        var viewportCamera = viewportCameraGameObject.AddComponent<Camera>();
        // Default depth; SetCameraDepth overrides it on every Show according to the current
        // screen.
        viewportCamera.depth = 3;
        // A mask with only the viewport layer's bit set, so this camera draws nothing but the
        // objects moved to that layer below and in Show.
        viewportCamera.cullingMask = 1 << LayerMask.NameToLayer("ShipDesignViewport");
        viewportCamera.backgroundColor = BackgroundColor;
        viewportCamera.farClipPlane = 5000;

        Diagnostics.Assert(ShipDesignViewportPrefab != null);
        // Show and ClearScene both rely on the prefab holding children named DummyCamera,
        // DummySpaceShip and DummyPlanes.
        shipDesignViewportGameObject = Instantiate(ShipDesignViewportPrefab) as GameObject;
        shipDesignViewportGameObject.transform.parent = this.transform;
        shipDesignViewportGameObject.transform.localPosition = Vector3.zero;
        // Parenting the camera under DummyCamera lets ClearScene return it to that anchor by
        // zeroing its local position before the next Show translates it by a distance.
        viewportCameraGameObject.transform.parent = shipDesignViewportGameObject.transform.Find("DummyCamera");

        // Puts the whole viewport hierarchy on the layer the camera's culling mask selects.
        shipDesignViewportGameObject.SetLayerRecursively(LayerMask.NameToLayer("ShipDesignViewport"));
        shipDesignViewportGameObject.SetActive(false);
    }

    /// <summary>
    /// UnLoads the game.
    /// </summary>
    public override void UnloadGame() {
        // Only drops the reference; destroying the model is left to ClearScene.
        Ship = null;
        base.UnloadGame();
    }

    /// <summary>
    /// Update the size of the control.
    /// </summary>
    private void ComputeSize() {
        // Leaves the result in marginRight, which Show subtracts from the viewport width right
        // after this call.
        ComputeSizeImpl();
    }
    
    /// <summary>
    /// Resets marginRight to zero, so it stays zero on any other screen, when the cast fails or
    /// when the panel has no AGEcontrol.
    /// </summary>
    void ComputeSize_Xp1() {
        var guiService = _Services.GetService<IGuiService>();
        marginRight = 0.0f;
        if (guiService.Screen.name == "19_ShipDesignScreen") {
            var shipDesignScreen = guiService.Screen as ShipDesignScreenXp1;
            if (shipDesignScreen != null) {
                var panel = shipDesignScreen.DesignOverViewPanel.GetComponent<AGEcontrol>();
                if (panel != null) {
                    Rect rect = new Rect();
                    panel.ComputeGlobalPosition(out rect);
                    // Width from the overview panel's left edge to the right side of the screen.
                    // For example, a 1920 pixel screen with the panel at x = 1500 gives a margin
                    // of 420, so the ship is centered in the part of the viewport the panel does
                    // not cover.
                    marginRight = Screen.width - rect.x;
                }
            }
        }
    }

    /// <summary>
    /// Same steps as ComputeSize_Xp1, but the current screen is cast to the base ShipDesignScreen
    /// type.
    /// </summary>
    void ComputeSize_Vanilla() {
        var guiService = _Services.GetService<IGuiService>();
        marginRight = 0.0f;
        if (guiService.Screen.name == "19_ShipDesignScreen") {
            var shipDesignScreen = guiService.Screen as ShipDesignScreen;
            if (shipDesignScreen != null) {
                var panel = shipDesignScreen.DesignOverViewPanel.GetComponent<AGEcontrol>();
                if (panel != null) {
                    Rect rect = new Rect();
                    panel.ComputeGlobalPosition(out rect);
                    marginRight = Screen.width - rect.x;
                }
            }
        }
    }

    /// <summary>
    /// Shows the MilitaryViewportTab.
    /// </summary>
    /// <param name="parameters">Parameters.</param>
    public override void Show(params object[] parameters) {
        base.Show();

        // Callers pass the empire first and a Ship or ShipDesign second; on the ship design screen
        // a third entry with the module summary map is read further down.
        Diagnostics.Assert(null != parameters, "[MilitaryViewportTab] Show: invalid null parameters.");
        Diagnostics.Assert(parameters.Length > 1, "[MilitaryViewportTab] Show: invalid parameters count.");
        if (viewportCameraGameObject != null) {
            // Camera depth is set again on every Show, because the same tab may be shown from
            // different screens.
            SetCameraDepth();
        }

        // Fills rectCameraViewport with the control's global GUI rectangle, which is then trimmed
        // and converted for the camera.
        ShipDesignViewport.ComputeGlobalPosition(out rectCameraViewport);
        ComputeSize();

        // Cuts off the width covered by the design overview panel, as measured by ComputeSize.
        rectCameraViewport.width -= marginRight;
        // GUI rectangles start at the top left, camera pixel rectangles at the bottom left. With a
        // 1080 pixel screen, y = 100 and height = 600, the new y is 1080 - 700 = 380.
        rectCameraViewport.y = Screen.height - (rectCameraViewport.y + rectCameraViewport.height);

        viewportCameraGameObject.camera.pixelRect = rectCameraViewport;
        viewportCameraGameObject.SetActive(true);
        shipDesignViewportGameObject.SetActive(true);

        // Destroys the previous model and pivot and resets the camera to its anchor, so the
        // Translate calls below start from zero rather than adding to the last distance.
        this.ClearScene();

        var viewMappingService = _Services.GetService<IViewMappingService>();
        Diagnostics.Assert(viewMappingService != null);

        Empire empire = parameters[0] as Empire;
        Diagnostics.Assert(null != empire, "[MilitaryViewportTab] Show : Invalid first parameter. This must be an empire.");
        // A live Ship is preferred. A ShipDesign is handled below as a fallback.
        Ship realShip = parameters[1] as Ship;
        if (null != realShip) {
            InterpreterContext context = new InterpreterContext(realShip.SimulationObject);
            // Makes the hull variation available under "$(Variation)" to the view mapping that
            // builds the model.
            context.Register("$(Variation)", realShip.ShipDesign.Hull.Variation);
            // we add the affinity mapping systematically if it does not exist
            if (null == realShip.SimulationObject.GetDescriptorFromType("AffinityMapping")) {
                // The ship's descriptor is taken from the empire, if the empire has one. When
                // neither has it, the model is built without it.
                SimulationObjectDescriptor affinityMappingDescriptor = empire.SimulationObject.GetDescriptorFromType("AffinityMapping");
                if (null != affinityMappingDescriptor) {
                    realShip.SimulationObject.AddDescriptor(affinityMappingDescriptor);
                }
            }
            // BuildDummy asks the view mapping service for a display model; the result is kept in
            // Ship only if it is a GameObject.
            Ship = viewMappingService.Instantiate(realShip.SimulationObject, _GameObject.InstantiateOption.BuildDummy, context) as GameObject;
        }
        else {
            // The log text itself says this path ignores empire modifiers.
            Diagnostics.LogWarning("[MilitaryViewportTab] Show: expecting a ship instance as second parameter.", "(fallback mode ain't taking empire modifiers into account)");
            ShipDesign shipDesign = parameters[1] as ShipDesign;
            if (shipDesign != null) {
                // The temporary ship is built without modules; only its simulation object and hull
                // variation are used to build the model.
                realShip = shipDesign.CreateShip(ShipDesign.CreateShipOptions.NoModules);
                // we add the affinity mapping systematically if it does not exist
                if (null == realShip.SimulationObject.GetDescriptorFromType("AffinityMapping")) {
                    SimulationObjectDescriptor affinityMappingDescriptor = empire.SimulationObject.GetDescriptorFromType("AffinityMapping");
                    if (null != affinityMappingDescriptor) {
                        realShip.SimulationObject.AddDescriptor(affinityMappingDescriptor);
                    }
                }
                InterpreterContext context = new InterpreterContext(realShip.SimulationObject);
                context.Register("$(Variation)", realShip.ShipDesign.Hull.Variation);
                Ship = viewMappingService.Instantiate(realShip.SimulationObject, _GameObject.InstantiateOption.BuildDummy, context) as GameObject;
            }
        }
       
        // If no model was produced, the viewport stays empty and Update has no pivot to rotate.
        if (Ship != null) {
            // manage ship
            var pivotModels = shipDesignViewportGameObject.transform.Find("DummySpaceShip");
            Ship.transform.position = Vector3.zero;
            Ship.transform.localRotation = Quaternion.identity;
            // The model must be on the viewport layer, or the culling mask set in Load would hide
            // it.
            Ship.SetLayerRecursively(LayerMask.NameToLayer("ShipDesignViewport"));
            var bounds = Ship.GetComponent<BoxCollider>();
            // Without a box collider there is no center or height to frame against. The camera is
            // only pushed back a fixed 1200 units, and the pivot, plane placement and connector
            // lines are skipped.
            if (bounds == null) {
                Diagnostics.LogWarning("The ship has not a box collider !");
                viewportCameraGameObject.transform.Translate(new Vector3(1200.0f, 0.0f, 0.0f));
                return;
            }
            // The ship size descriptor name is appended to the registry path to find a camera
            // distance per size; 900 is used when the registry has no entry for it.
            var size = realShip.SimulationObject.GetDescriptorNameFromType("ShipSize");
            var gameService = _Services.GetService<IGameService>();
            var registry = gameService.GameInfo.Registry;
            var value = registry.GetValue(distanceValuePath + size, 900.0f);
            // The camera was reset to its anchor in ClearScene, so this move sets the distance
            // rather than adding to an earlier one.
            viewportCameraGameObject.transform.Translate(new Vector3(value, 0.0f, 0.0f));

            // A fresh pivot placed at the collider's center, so rotations turn the ship about its
            // visual center rather than its origin.
            realShipPivot = new GameObject("realPivot");
            realShipPivot.transform.parent = pivotModels;
            realShipPivot.transform.position = bounds.bounds.center;
            realShipPivot.transform.localRotation = Quaternion.identity;
            // Reparenting after the pivot is placed keeps the ship where it is in the world and
            // only makes it follow the pivot.
            Ship.transform.parent = realShipPivot.transform;
            // Starting yaw of 25 degrees. originShipRotation records it as the pose Update returns
            // to after a drag.
            realShipPivot.transform.Rotate(Vector3.up, 25.0f);
            this.originShipRotation = realShipPivot.transform.rotation;

            // manage camera
            viewportCameraGameObject.transform.position = new Vector3(viewportCameraGameObject.transform.position.x, viewportCameraGameObject.transform.position.y, realShipPivot.transform.position.z);

            // Aims the camera at the pivot, then swings it around the model anchor's forward axis
            // by AngleCameraAxisX degrees to look at the ship at an angle.
            viewportCameraGameObject.transform.LookAt(realShipPivot.transform.position);
            viewportCameraGameObject.transform.RotateAround(pivotModels.position, Vector3.forward, this.AngleCameraAxisX);

            var plane = shipDesignViewportGameObject.transform.Find("DummyPlanes");
            if (plane != null && bounds != null) {
                // Drops the ground plane below the ship by two thirds of the collider's height,
                // for example to y = -200 for a height of 300.
                Vector3 position = new Vector3(0.0f, -bounds.size.y / 1.5f, 0.0f);
                plane.position = position;
            }

            var guiService = _Services.GetService<IGuiService>();
            // The module summary map, the connector lines and the drag fading only take effect on
            // the ship design screen.
            if (guiService.Screen.name == "19_ShipDesignScreen") {
                Diagnostics.Assert(parameters[2] is Dictionary<string, ModuleSummaryItem>);
                this.moduleCategoriesMap = parameters[2] as Dictionary<string, ModuleSummaryItem>;
                Diagnostics.Assert(this.moduleCategoriesMap != null);
                this.DrawLines();
            }
        }
    }

    /// <summary>
    /// Hides the MilitaryViewportTab.
    /// </summary>
    public override void Hide() {
        base.Hide();

        // Clearing before deactivating means a later Show always rebuilds the model from its
        // parameters.
        ClearScene();

        if (null != viewportCameraGameObject) {
            viewportCameraGameObject.SetActive(false);
        }

        if (shipDesignViewportGameObject != null) {
            shipDesignViewportGameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Updates the MilitaryViewportTab.
    /// </summary>
    public override void Update() {
        base.Update();

        // Rotation needs a shown tab and a built pivot. The pivot exists only after a Show that
        // found a model with a box collider.
        if (this.AGEcontrol.Visible && null != ShipDesignViewport && null != realShipPivot) {
            if (Input.GetMouseButton(0)) {
                Vector3 viewportPoint = viewportCameraGameObject.camera.ScreenToViewportPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, 0));
                // Only clicks inside the camera's pixel rectangle count, horizontally anywhere but
                // vertically away from the top and bottom bands. With ThresholdY = 0.2, y must lie
                // between 0.2 and 0.8.
                if (0.0f <= viewportPoint.x && viewportPoint.x <= 1.0 && 0.0f + this.ThresholdY <= viewportPoint.y && viewportPoint.y <= 1.0f - this.ThresholdY) {
                    // Maps the horizontal position from 0..1 to -1..1: the left edge spins one
                    // way, the center does not spin, and the right edge spins the other way.
                    float factor = (viewportPoint.x * 2.0f) - 1.0f;
                    // At the right edge with Acceleration = 50 the ship turns 50 degrees per
                    // second, and more slowly toward the center.
                    realShipPivot.transform.Rotate(Vector3.up, Time.deltaTime * factor * this.Acceleration);
                    // Records the latest dragged pose as the start of the ease back.
                    this.newShipRotation = realShipPivot.transform.rotation;
                    // Connector lines are hidden only on the first frame of a drag; refreshLines
                    // stays true until the button is released.
                    if (this.refreshLines == false)
                        this.FadeLines(true);
                    this.refreshLines = true;
                    this.reinitializeRotation = true;
                }
            }
            else {
                this.refreshLines = false;
                // After a drag the pivot eases back to originShipRotation over
                // DurationResetShipRotation seconds.
                if (this.reinitializeRotation) {
                    this.counterShipRotation += Time.deltaTime;
                    if (this.counterShipRotation >= this.DurationResetShipRotation) {
                        this.counterShipRotation = 0.0f;
                        this.reinitializeRotation = false;
                        this.newShipRotation = this.originShipRotation;
                        // When the time runs out the ease stops and the connector targets are
                        // placed and shown again for the restored pose.
                        this.DrawLines();
                    }
                    else {
                        // Fraction of the ease already elapsed; with the default 0.8 seconds, 0.4
                        // seconds in gives 0.5, halfway between the dragged pose and the original
                        // one.
                        float factor = Mathf.Clamp01(this.counterShipRotation / this.DurationResetShipRotation);
                        realShipPivot.transform.rotation = Quaternion.Slerp(this.newShipRotation, this.originShipRotation, factor);
                    }
                }
            }
        }
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Clears this instance.
    /// </summary>
    private void ClearScene() {
        // Returns the camera to its DummyCamera anchor with no rotation, so Show can frame the
        // next ship from a known start.
        if (null != viewportCameraGameObject) {
            viewportCameraGameObject.transform.localPosition = Vector3.zero;
            viewportCameraGameObject.transform.eulerAngles = Vector3.zero;
        }

        if (Ship != null) {
            // Destroying the ship and then its pivot removes the whole model; the pivot is
            // recreated on the next Show.
            Destroy(Ship);
        }

        if (realShipPivot != null) {
            Destroy(realShipPivot);
        }
        // Cancels any pending ease back, so it cannot act on a pivot built by a later Show.
        this.reinitializeRotation = false;
        this.newShipRotation = Quaternion.identity;
    }

    /// <summary>
    /// Draw the lines between the module connectors and the connection points.
    /// </summary>
    private void DrawLines() {
        // Runs only on the ship design screen. Elsewhere there is no module map to place.
        var guiService = _Services.GetService<IGuiService>();
        if (guiService.Screen.name == "19_ShipDesignScreen") {
            // Passing false shows the connector targets again and starts each connector's alpha
            // animation.
            this.FadeLines(false);
            // Collected once and searched for every map entry below.
            Transform[] children = this.Ship.GetComponentsInChildren<Transform>();
            Diagnostics.Assert(children != null);
            var viewportCamera = this.viewportCameraGameObject.GetComponent<Camera>();
            var gameService = _Services.GetService<IGameService>();
            var registry = gameService.GameInfo.Registry;
            foreach (KeyValuePair<string, ModuleSummaryItem> item in moduleCategoriesMap) {
                // The registry gives, for each module category key, the name of the dummy
                // transform on the ship model that its line should point to.
                var dummyId = registry.GetValue(designOverviewPanelPath + item.Key + shipDummyPath);
                Transform moduleDummyT = null;
                // The first child whose name matches is used. A category with no matching child
                // keeps its old target position.
                foreach (Transform child in children) {
                    if (child.name == dummyId) {
                        moduleDummyT = child;
                        break;
                    }
                }
                if (moduleDummyT != null) {
                    AGEcontrol connectorTarget = item.Value.ConnectorTarget;
                    Diagnostics.Assert(connectorTarget != null);
                    // Projects the dummy's world position to screen pixels. The z depth is
                    // discarded on the next line.
                    Vector3 dummyViewportPos = viewportCamera.WorldToScreenPoint(moduleDummyT.position);
                    Vector2 pos = dummyViewportPos; // silently remove z
                    pos.y = Screen.height - pos.y; // change screen origin from lower left to upper left
                    Rect connectorGlobalPosition;
                    // get the module panel position that include the connector control
                    item.Value.MainControl.ComputeGlobalPosition(out connectorGlobalPosition);
                    // The target's position is relative to the module panel, so the panel's global
                    // corner is subtracted from the screen point.
                    connectorTarget.Position.x = pos.x - connectorGlobalPosition.x;
                    connectorTarget.Position.y = pos.y - connectorGlobalPosition.y;
                }
            }
        }
    }

    /// <summary>
    /// true hides connectors during a drag by resetting their alpha modifier, zeroing their alpha
    /// and hiding the targets. false starts the alpha animation from full alpha and shows the
    /// targets again. Does nothing before a module map has been received.
    /// </summary>
    void FadeLines(bool value) {
        if (this.moduleCategoriesMap == null)
            return;
        foreach (KeyValuePair<string, ModuleSummaryItem> item in this.moduleCategoriesMap) {
            var modifier = item.Value.ModuleConnector.GetComponent<AGEmodifierAlpha>();
            if (value) {
                if (modifier != null) {
                    modifier.Reset();
                }
            }
            else {
                if (modifier != null) {
                    modifier.StartAnimation();
                }
            }
            item.Value.ModuleConnector.LocalAlpha = value ? 0.0f : 1.0f;
            item.Value.ConnectorTarget.Visible = value ? false : true;
        }
    }

    /// <summary>
    /// Sets up the camera depth.
    /// </summary>
    private void SetCameraDepth() {
        // Uses depth 2 on the ship design screen and 3 elsewhere. Unity draws cameras with a
        // higher depth later, on top of lower ones.
        var guiService = _Services.GetService<IGuiService>();
        Diagnostics.Assert(guiService != null);
        if (guiService.Screen.name == "19_ShipDesignScreen") {
            viewportCameraGameObject.camera.depth = 2;
        }
        else {
            viewportCameraGameObject.camera.depth = 3;
        }
    }

    #endregion

}
