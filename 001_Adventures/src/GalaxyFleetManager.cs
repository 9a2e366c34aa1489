/*
 * Singleton that keeps one view-side GalaxyFleet object for each simulation Fleet, grouped by
 * empire and then by fleet. LoadGame subscribes to each empire's fleet-collection and
 * transportation events, and those callbacks add, refresh or remove view objects or pass movement
 * instructions to them. Refresh reconciles the dictionaries against the simulation's fleet lists,
 * and UnloadGame unsubscribes and destroys every view object. Move orders given while Shift is
 * held are buffered per fleet in waitingPaths, and a coroutine submits them once Shift is
 * released. GetFleetPath chains the current path, the buffered destinations and an optional new
 * destination into one GalaxyPath for display.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

using UnityEngine;

public class GalaxyFleetManager : _Behaviour {
    /// <summary>
    /// Instance of singleton
    /// </summary>
    public static GalaxyFleetManager Instance { get; private set; }

    /// <summary>
    /// Collection of GFleets, one sub collection per empire; associate each GFleet with its
    /// 'simulation' counterpart (Fleet)
    /// </summary>
    public Dictionary<Empire, Dictionary<Fleet, GalaxyFleet>> GalaxyFleets { get; private set; }
    
    /// <summary>
    /// Reference to the selected GalaxyFleet (Player's property)
    /// </summary>
    public GalaxyFleet SelectedGalaxyFleet { get; private set; }
    
    /// <summary>
    /// Reference to the GalaxyView
    /// </summary>
    public GalaxyView GalaxyView { get; set; }

    /// <summary>
    /// Galaxy cleaner
    /// </summary>
    public StackingController StackingController { get; private set; }

    /// <summary>
    /// Should be raised when one GalaxyFleet is added or removed in the collection of GalaxyFleets
    /// </summary>
    public event CollectionChangeEventHandler GalaxyFleetsCollectionChanged;

    /// <summary>
    /// Get the Path of a fleet 
    /// If shiftOrder is true this fonction will make a GalaxyPath of PreviousMovement + CurrentMovement + NextMovement + wayPointPath
    /// </summary>
    public GalaxyPath GetFleetPath(Fleet fleet, FleetScheduler.MovementDestination destinationToAdd = null, bool shiftOrder = false)
    {
        // The result is built by pushing segments in order. After each push, galaxyPath.End is the
        // end of the last segment, and it becomes the start of the next one.
        GalaxyPath galaxyPath = new GalaxyPath(fleet);
        IPathFindingService pathfinding = _Services.GetService<IPathFindingService>();
        Diagnostics.Assert(null != pathfinding);

        GalaxyPath currentPath = fleet.GetFleetCompletePath(shiftOrder);

        StarSystem startPoint = null;
        Movement currentMovementClone = null;

        // With no current movement, the fleet is expected to be in orbit, so the path starts at
        // that system. Otherwise it starts at the current path's end, and the current movement is
        // kept for the non-shift case.
        if (currentPath == null || currentPath.CurrentMovement == null)
        {
            Diagnostics.Assert(null != fleet.Orbit);
            startPoint = fleet.Orbit;
        }
        else
        {
            currentMovementClone = currentPath.CurrentMovement;
            startPoint = currentPath.End;
        }


        if (shiftOrder)
        {
            // In shift mode the whole existing path is pushed first, so the current movement is
            // not passed to pathfinding again.
            currentMovementClone = null;

            if (currentPath != null)
            {
                galaxyPath.PushPath(currentPath);
                startPoint = galaxyPath.End;
            }

            if (waitingPaths.ContainsKey(fleet))
            {
                Queue<FleetScheduler.MovementDestination> queue = waitingPaths[fleet];

                // Buffered destinations are chained in enqueue order, each starting where the
                // previous one ended. For example, a path ending at A, a queue of [B, C] and a
                // destinationToAdd of D give the segments A→B, B→C and C→D.
                for (int i = 0; i < queue.Count; ++i)
                {
                    galaxyPath.PushPath(pathfinding.FindPath(fleet, startPoint, queue.ToArray()[i].DestinationSystem, queue.ToArray()[i].PathMethod, null));
                    startPoint = galaxyPath.End;
                }
            }

            // In shift mode the extra destination is optional, so a null value only shows the
            // existing and buffered segments.
            if (null != destinationToAdd)
            {
                galaxyPath.PushPath(pathfinding.FindPath(fleet, startPoint, destinationToAdd.DestinationSystem, destinationToAdd.PathMethod, null));
            }
        }
        else
        {
            // Without shift, destinationToAdd must be non-null. A single segment is built from
            // startPoint, and the current movement is passed so pathfinding can take it into
            // account.
            galaxyPath.PushPath(pathfinding.FindPath(fleet, startPoint, destinationToAdd.DestinationSystem, destinationToAdd.PathMethod, currentMovementClone));
            currentMovementClone = null;
        }

        return galaxyPath;
    }

    /// <summary>
    /// Shift-click destinations are buffered per fleet here. An entry exists only between a fleet's
    /// first buffered order and the moment its ValidateShiftOrder coroutine submits the queue and
    /// removes the entry.
    /// </summary>
    Dictionary<Fleet, Queue<FleetScheduler.MovementDestination>> waitingPaths = new Dictionary<Fleet, Queue<FleetScheduler.MovementDestination>>();
    public void OrderMoveFleet(Fleet fleet, StarSystem destination) {

        ISessionService sessionService = _Services.GetService<ISessionService>();
        Diagnostics.Assert(null != sessionService);
        Empire localEmpire = sessionService.LocalPlayer.Empire;
        // Only the local player's fleets may be ordered, because the instructions below go to the
        // local empire's department.
        Diagnostics.Assert(localEmpire == fleet.Empire);

        ISoundService soundService = _Services.GetService<ISoundService>();
        Diagnostics.Assert(null != soundService);
        soundService.Play2DSound("GUI/Main_GUI/GUI_FleetDestination_01");

        PathMethod pathMethod = PathMethod.Standard;

        // Holding either Control key switches pathfinding to PathMethod.AllowUnknown for this
        // order.
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
        {
            pathMethod = PathMethod.AllowUnknown;
        }

        bool isShiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        // The first buffered order for a fleet creates its queue and starts its coroutine. Later
        // shift orders only enqueue, so each fleet has at most one coroutine running at a time.
        if (isShiftDown)
        {
            FleetScheduler.MovementDestination movementDestination = new FleetScheduler.MovementDestination(destination, pathMethod);
            if (waitingPaths.ContainsKey(fleet))
            {
                waitingPaths[fleet].Enqueue(movementDestination);
            }
            else
            {
                waitingPaths.Add(fleet, new Queue<FleetScheduler.MovementDestination>());
                waitingPaths[fleet].Enqueue(movementDestination);

                StartCoroutine(ValidateShiftOrder(fleet));
            }
            
        }
        else
        {
            // A plain click first clears any queued next destinations and then issues the move at
            // once. isShiftDown is always false in this branch.
            localEmpire.DepartmentOfTransportation.ClearNextDestinationsInstruction(fleet);
            localEmpire.DepartmentOfTransportation.MoveFleetInstruction(fleet, destination, pathMethod, null, isShiftDown, false);
        }
    }

    /// <summary>
    /// The check compares squared distance with the squared radius, which avoids a square root.
    /// With a radius of 10 and a distance of 8, 64 ≤ 100 gives true. Both fleets need view objects,
    /// or the result is false, and only the sentry's DetectionRadius counts.
    /// </summary>
    public bool IsFleetDetectedByOther(Fleet fleetToDetect, Fleet sentry)
    {
        // Not very intelligent 
        if (GalaxyFleets.ContainsKey(fleetToDetect.Empire) && GalaxyFleets[fleetToDetect.Empire].ContainsKey(fleetToDetect))
        {
            GalaxyFleet fleetToDetectPresentation = Instance.GalaxyFleets[fleetToDetect.Empire][fleetToDetect] as GalaxyFleet;

            if (fleetToDetectPresentation != null)
            {
                if (GalaxyFleets.ContainsKey(sentry.Empire) && GalaxyFleets[sentry.Empire].ContainsKey(sentry))
                {
                    GalaxyFleet sentryPresentation = Instance.GalaxyFleets[sentry.Empire][sentry] as GalaxyFleet;

                    if (sentryPresentation != null)
                    {
                        Vector3 detectPos = fleetToDetectPresentation.transform.position;
                        Vector3 sentryPos = sentryPresentation.transform.position;
                        float sqrDistance = Vector3.SqrMagnitude(sentryPos - detectPos);
                        if (sqrDistance <= sentryPresentation.DetectionRadius * sentryPresentation.DetectionRadius)
                        {
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }
    #region internal- most likely called through reflection
    /// <summary>
    /// Add and Remove log an error for a non-Fleet element. Refresh ignores one silently, and any
    /// other action does nothing.
    /// </summary>
    internal void DepartmentOfDefense_FleetsCollectionChanged(object sender, CollectionChangeEventArgs e)
    {
        switch (e.Action)
        {
            case CollectionChangeAction.Add:
                {
                    Fleet fleet = e.Element as Fleet;
                    if (null == fleet)
                    {
                        Diagnostics.LogError("[GalaxyFleetManager] DepartmentOfDefense_FleetsCollectionChanged: element is not of expected type 'fleet'.");
                        return;
                    }
                    this.AddFleet(fleet);
                }
                break;

            case CollectionChangeAction.Remove:
                {
                    Fleet fleet = e.Element as Fleet;
                    if (null == fleet)
                    {
                        Diagnostics.LogError("[GalaxyFleetManager] DepartmentOfDefense_FleetsCollectionChanged: element is not of expected type 'fleet'.");
                        return;
                    }
                    this.RemoveFleet(fleet);
                }
                break;
            case CollectionChangeAction.Refresh:
                {
                    Fleet fleet = e.Element as Fleet;
                    if (null == fleet)
                    {
                        return;
                    }
                    this.RefreshFleet(fleet);
                }
                break;
        }
    }

    /// <summary>
    /// Called by the game is loading
    /// </summary>
    internal void LoadGame() {
        // Each handler added here has a matching removal in UnloadGame, which needs the same
        // session players. The stacking controller loads after the subscriptions are in place.
        ISessionService sessionService = _Services.GetService<ISessionService>();
        Diagnostics.Assert(null != sessionService);
        Diagnostics.Assert(null != sessionService.Players);

        foreach (Player player in sessionService.Players) {
            player.Empire.DepartmentOfDefense.FleetsCollectionChanged += new CollectionChangeEventHandler(this.DepartmentOfDefense_FleetsCollectionChanged);
            player.Empire.DepartmentOfTransportation.BeginScheduleInstruction += new DepartmentOfTransportation.BeginScheduleInstructionEventHandler(this.DepartmentOfTransportation_BeginScheduleInstruction);
            player.Empire.DepartmentOfTransportation.InteruptInstruction += new DepartmentOfTransportation.BeginScheduleInstructionEventHandler(this.DepartmentOfTransportation_InterruptInstruction);
        }
        this.StackingController.LoadGame();
    }

    /// <summary>
    /// Custom refresh system
    /// </summary>
    internal void Refresh() {
        ISessionService sessionService = _Services.GetService<ISessionService>();
        Diagnostics.Assert(null != sessionService);
        Diagnostics.Assert(null != sessionService.Players);

        foreach (Player player in sessionService.Players) {
            Diagnostics.Assert(null != player);
            Diagnostics.Assert(null != player.PlayerController);
            Diagnostics.Assert(null != player.Empire);

            Dictionary<Fleet, GalaxyFleet> galaxyFleets;
            // An empire seen for the first time gets an empty dictionary so that its fleets can be
            // added below.
            if (!this.GalaxyFleets.TryGetValue(player.Empire, out galaxyFleets)) {
                galaxyFleets = new Dictionary<Fleet, GalaxyFleet>();
                this.GalaxyFleets[player.Empire] = galaxyFleets;
            }

            // Obsolete fleets are collected first and removed afterwards, because removing entries
            // while enumerating a Dictionary throws.
            Stack<Fleet> obsolete = new Stack<Fleet>();
            ReadOnlyCollection<Fleet> fleets = player.Empire.DepartmentOfDefense.Fleets;
            // Check all the galaxyFleets to spot the ones which don't exist anymore
            foreach (KeyValuePair<Fleet, GalaxyFleet> pair in galaxyFleets) {
                if (false == fleets.Contains(pair.Key)) {
                    Diagnostics.LogWarning("[GalaxyFleetManager] Refresh: removing fleet...");
                    obsolete.Push(pair.Key);
                }
            }

            // Destroy obsolete fleets
            while (0 != obsolete.Count) {
                this.RemoveFleet(obsolete.Pop());
            }
            obsolete.Clear();

            // Look for new fleets
            foreach(Fleet fleet in fleets) {
                // Null entries in the simulation's fleet list are skipped.
                if (null == fleet) {
                    continue;
                }
                // Is it a new fleet?
                if (false == galaxyFleets.ContainsKey(fleet)) {
                    // Yes, add it to the scene
                    this.AddFleet(fleet);
                }
            }
        }
    }


    /// <summary>
    /// Called the current game is over
    /// </summary>
    internal void UnloadGame() {
        ISessionService sessionService = _Services.GetService<ISessionService>();
        Diagnostics.Assert(null != sessionService);
        Diagnostics.Assert(null != sessionService.Players);

        foreach (Player player in sessionService.Players) {
            player.Empire.DepartmentOfDefense.FleetsCollectionChanged -= new CollectionChangeEventHandler(this.DepartmentOfDefense_FleetsCollectionChanged);
            player.Empire.DepartmentOfTransportation.BeginScheduleInstruction -= new DepartmentOfTransportation.BeginScheduleInstructionEventHandler(this.DepartmentOfTransportation_BeginScheduleInstruction);
            player.Empire.DepartmentOfTransportation.InteruptInstruction -= new DepartmentOfTransportation.BeginScheduleInstructionEventHandler(this.DepartmentOfTransportation_InterruptInstruction);
        }

        // Remove all GfleetCursorTarget
        foreach (KeyValuePair<Empire, Dictionary<Fleet, GalaxyFleet>> kvp in GalaxyFleets) {
            foreach (KeyValuePair<Fleet, GalaxyFleet> p in kvp.Value) {
                GalaxyFleetCursorTarget cursorTarget = p.Value.GetComponent<GalaxyFleetCursorTarget>();
                // The cursor target is deselected before its object is destroyed. Every view
                // object must have a GalaxyFleetCursorTarget, because the result is used without a
                // null check.
                cursorTarget.Selected = false;
                Destroy(p.Value.gameObject);
            }
        }
        // The dictionary is cleared only after the loop, since it cannot be changed while being
        // enumerated.
        GalaxyFleets.Clear();
        this.StackingController.Unload();
    }
    #endregion

    protected virtual IEnumerator ValidateShiftOrder(Fleet fleet)
    {
        while (true)
        {
            // This stops with a warning if the fleet's entry has already been removed.
            if (!waitingPaths.ContainsKey(fleet))
            {
                Diagnostics.LogWarning("[GalaxyFleetManager] ValidateShiftOrder : fleet is not reference in waiting path list");
                yield break;
            }

            bool isShiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            // Once Shift is released, the whole queue goes out in one instruction. For example,
            // shift-clicking B and then C and releasing Shift submits [B, C]. The entry is removed
            // so that the next shift order starts a new queue and a new coroutine.
            if (!isShiftDown)
            {
                fleet.Empire.DepartmentOfTransportation.EnqueueDestinationInstruction(fleet, waitingPaths[fleet]);
                waitingPaths.Remove(fleet);

                PathLayer.Instance.CreatePath(new Fleet[] { fleet });
                yield break;
            }

            // The coroutine checks again on the next frame.
            yield return null;
        }
    }

    #region MonoBehaviour
    protected override void Awake() {
        base.Awake();

        GalaxyFleets = new Dictionary<Empire, Dictionary<Fleet, GalaxyFleet>>();

        // Instance is set only once, and a second manager trips this assert.
        Diagnostics.Assert(null == Instance, "Only one instance of GalaxyFleetManager must exist (singleton)");
        Instance = this;

        // This is a static event, so the subscription is removed in OnDestroy, or the event would
        // keep calling a destroyed manager.
        Fleet.SelectedFleetsCollectionChanged += Fleet_SelectedFleetsCollectionChanged;

        // The stacking controller lives on the same object and keeps a back-reference to this
        // manager.
        StackingController = this.gameObject.AddComponent<StackingController>();
        StackingController.GalaxyFleetManager = this;
    }

    protected virtual void OnDestroy() {
        Fleet.SelectedFleetsCollectionChanged -= Fleet_SelectedFleetsCollectionChanged;
    }

    #endregion //MonoBehaviour

    #region private

    #region Internal Callbacks

    private void Fleet_SelectedFleetsCollectionChanged(object sender, CollectionChangeEventArgs e) {
        if (null != PathLayer.Instance) {
            // Any change in selection first clears every drawn path.
            PathLayer.Instance.ClearPaths();
        }

        if (0 < Fleet.SelectedFleets.Length) {
            // Check if there are no enhemy fleet selected
            List<Fleet> localFleets = new List<Fleet>();
            for (int i = 0; i < Fleet.SelectedFleets.Length; i++) {
                Fleet fleet = Fleet.SelectedFleets[i];
                Player player = fleet.Empire.Player;
                // Paths are drawn only for selected fleets of local human-controlled players.
                // Enemy and AI fleets in the selection get none.
                if (player.IsLocal && player.PlayerController is HumanPlayerController) {
                    localFleets.Add(fleet);
                }
            }
            if (0 != localFleets.Count) {
                this.DrawPaths(localFleets.ToArray());
            }
        }
    }

    void DrawPaths(Fleet[] fleets) {
        PathLayer pathLayer = PathLayer.Instance;
        // This is a no-op when there is no PathLayer or no fleets.
        if (null == pathLayer) {
            return;
        }

        if (fleets.Length > 0)
        {
            pathLayer.CreatePath(fleets);
        }
    }

    #endregion

    #region Various Methods

    /// <summary>
    /// The 'backend Fleet' has been added to the galaxy, add its (UI) GFleet counterpart
    /// </summary>
    void AddFleet(Fleet fleet) {
        Diagnostics.Assert(null != fleet);
        Diagnostics.Assert(null != fleet.Empire);

        Dictionary<Fleet, GalaxyFleet> galaxyFleets;
        if (!this.GalaxyFleets.TryGetValue(fleet.Empire, out galaxyFleets)) {
            galaxyFleets = new Dictionary<Fleet, GalaxyFleet>();
            this.GalaxyFleets[fleet.Empire] = galaxyFleets;
        }

        // A fleet already present is not instantiated again, but the Add notification below is
        // still raised.
        if (false == galaxyFleets.ContainsKey(fleet)) {
            IViewMappingService viewMappingService = _Services.GetService<IViewMappingService>();
            Diagnostics.Assert(null != viewMappingService);
            Diagnostics.Assert(null != fleet.SimulationObject);

            GameObject go = viewMappingService.Instantiate(fleet.SimulationObject, "Fleet");
            // If view mapping fails, an empty default GameObject is used, and it gets a
            // GalaxyFleet component below.
            if (null == go) {
                Diagnostics.LogError("[GalaxyFleetManager] AddFleet: failed to map the fleet (" + fleet.SimulationObject.Name + "; " + fleet.SimulationObject.Tags + "); creating a default one...");
                go = new GameObject("Fleet: (default)");
            }

            go.transform.parent = transform;

            Diagnostics.Assert(null != GalaxyView.Instance);

            go.SetLayerRecursively(LayerMask.NameToLayer(GalaxyView.Instance.LayerMaskName));

            if (null != fleet.Orbit) {
                // A fleet in orbit is placed at its system's position with no rotation.
                go.transform.position = new Vector3(fleet.Orbit.Position.x, fleet.Orbit.Position.y, fleet.Orbit.Position.z);
                go.transform.rotation = Quaternion.identity;
            }

            GalaxyFleet galaxyFleet = go.GetComponent<GalaxyFleet>();
            if (null == galaxyFleet) {
                galaxyFleet = go.AddComponent<GalaxyFleet>();
            }
            galaxyFleet.Fleet = fleet;
            galaxyFleet.GalaxyFleetManager = this;
            // The radius defaults to 0 when the property is absent. IsFleetDetectedByOther then
            // returns true only when the two fleets share the same position, since 0 ≤ 0 holds.
            galaxyFleet.DetectionRadius = fleet.SimulationObject.GetPropertyValue(SimulationObjectProperties.DetectionRadius, 0f);
         
            GalaxyFleetCursorTarget galaxyFleetCursorTarget = go.GetComponent<GalaxyFleetCursorTarget>();
    
            // This is called after Fleet is assigned, so the fog state is set from the fleet's
            // real owner.
            if (galaxyFleetCursorTarget != null)
            {
                galaxyFleetCursorTarget.ActiveFogOfWar();
            }

            // The fleet is stored before any instruction is parsed.
            galaxyFleets.Add(fleet, galaxyFleet);

            // A fleet with no orbit is placed by its first scheduled instruction. If there is
            // none, its first pending instruction is used, and if both queues are empty a warning
            // is logged.
            if (null == fleet.Orbit) {
                // Fleet will inbound star system on next turn, or the fleet is teleporting (drop-pod in action)
                // that means that a pending instruction exist
                if (0 != fleet.Scheduler.Instructions.Count)
                {                
                    FleetScheduler.Instruction instruction = fleet.Scheduler.Instructions.Peek();
                    galaxyFleet.ParseInstruction(instruction);
                }
                else if (0 != fleet.Scheduler.PendingInstructions.Count)
                {
                    FleetScheduler.Instruction instruction = fleet.Scheduler.PendingInstructions.Peek();
                    galaxyFleet.ParseInstruction(instruction);                
                }
                else
                {
                    Diagnostics.LogWarning("[GalaxyFleetManager] AddFleet: don't know where to place the fleet, orbit is null... no pending instructions...");
                }
                
                galaxyFleet.transform.parent = transform;
                galaxyFleet.transform.localScale = Vector3.one;
                
                // Every representation is enabled, which turns on its renderers, gives it a
                // collider and sets the galaxy view layer.
                GalaxyFleetRepresentation[] gfleetRepresentations = galaxyFleet.GetComponentsInChildren<GalaxyFleetRepresentation>();

                foreach (GalaxyFleetRepresentation gfleetRepresentation in gfleetRepresentations)
                {
                    gfleetRepresentation.SetEnable(true);
                }                
            }
        }

        // This is raised even when the fleet was already present.
        NotifyGalaxyFleetsCollectionChanged(fleet, CollectionChangeAction.Add);
    }

    void NotifyGalaxyFleetsCollectionChanged(Fleet fleet, CollectionChangeAction action) {
        if (null != this.GalaxyFleetsCollectionChanged) {
            this.GalaxyFleetsCollectionChanged(this, new CollectionChangeEventArgs(action, fleet));
        }
    }

    /// <summary>
    /// Refresh fleet Data (like detection radius after bonus)
    /// </summary>
    void RefreshFleet(Fleet fleet)
    {
        Diagnostics.Assert(null != fleet);
        Diagnostics.Assert(null != fleet.Empire);
        Dictionary<Fleet, GalaxyFleet> galaxyFleets;
        if (this.GalaxyFleets.TryGetValue(fleet.Empire, out galaxyFleets))
        {
            // Only the detection radius is refreshed. The notification is raised even when the
            // fleet has no view object, but not when its empire has no dictionary.
            if (galaxyFleets.ContainsKey(fleet))
            {
                GalaxyFleet gFleet = galaxyFleets[fleet];
                gFleet.DetectionRadius = fleet.SimulationObject.GetPropertyValue(SimulationObjectProperties.DetectionRadius, 0f);
            }
            NotifyGalaxyFleetsCollectionChanged(fleet, CollectionChangeAction.Refresh);
        }
    }
    
    /// <summary>
    /// Remove the gfleet from the scene, based on the 'backend fleet' object
    /// </summary>
    void RemoveFleet(Fleet fleet) {
        Diagnostics.Assert(null != fleet);
        Diagnostics.Assert(null != fleet.Empire);
        Dictionary<Fleet, GalaxyFleet> galaxyFleets;
        if (this.GalaxyFleets.TryGetValue(fleet.Empire, out galaxyFleets)) {
            if (galaxyFleets.ContainsKey(fleet)) {
                GalaxyFleet galaxyFleet = galaxyFleets[fleet];
                // The entry is removed from the stacking controller and the dictionary before the
                // null check, so a view object that is already gone leaves no stale entry. That
                // path returns without notifying.
                this.StackingController.RemoveGalaxyFleet(galaxyFleet);
                galaxyFleets.Remove(fleet);
                if (null == galaxyFleet || null == galaxyFleet.gameObject) {
                    Diagnostics.LogError("[GalaxyFleetManager] RemoveFleet: galaxy fleet object is null.");
                    return;
                }
                GalaxyFleetCursorTarget cursorTarget = galaxyFleet.GetComponent<GalaxyFleetCursorTarget>();
                cursorTarget.Selected = false;
                Destroy(galaxyFleet.gameObject);
            }
            // Remove is raised even when the fleet had no entry, as long as its empire has a
            // dictionary.
            NotifyGalaxyFleetsCollectionChanged(fleet, CollectionChangeAction.Remove);
        }
    }
    #endregion

    #region DepartmentOfTransportation Events
    void DepartmentOfTransportation_BeginScheduleInstruction(object sender,
                                                             DepartmentOfTransportation.BeginScheduleInstructionEventArgs args) {
        Fleet fleet = args.Fleet;
        FleetScheduler.Instruction instruction = args.Instruction;

        Dictionary<Fleet, GalaxyFleet> galaxyFleets;
        GalaxyFleet galaxyFleet = null;
        if (this.GalaxyFleets.TryGetValue(fleet.Empire, out galaxyFleets)) {
            galaxyFleets.TryGetValue(fleet, out galaxyFleet);
        }
        // The fleet must already have a view object, because galaxyFleet is used without a null
        // check.
        galaxyFleet.ExecuteInstruction(instruction);
    }

    void DepartmentOfTransportation_InterruptInstruction(object sender, DepartmentOfTransportation.BeginScheduleInstructionEventArgs args)
    {
        Fleet fleet = args.Fleet;

        Dictionary<Fleet, GalaxyFleet> galaxyFleets;
        GalaxyFleet galaxyFleet = null;
        if (this.GalaxyFleets.TryGetValue(fleet.Empire, out galaxyFleets))
        {
            galaxyFleets.TryGetValue(fleet, out galaxyFleet);
        }

        // As with scheduling, an interrupt is forwarded to the fleet's view object, which must
        // exist.
        galaxyFleet.InterruptFleet();
    }
    #endregion 
    #endregion
}
