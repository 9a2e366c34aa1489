/*
 * Builds and drives the view of one battle fleet. Load makes a view ship for each simulation ship,
 * orders them by a registry-named property to hand out formation slots, then builds a Pivot with a
 * BoxCollider, a Center child, one squadron object per simulation sub-ship and a separate
 * squadrons center. Reset places the pivot at the start of BattleSpline and every ship along it by
 * its formation offset, and Move then advances FlightDistance each call, speeding up along a curve
 * once ApplyRetreatSettings has run. Load must have finished before Reset, Move or UpdateBounds,
 * since they rely on Pivot, Collider, Center and the timer. AddShip and RemoveShip edit
 * BattleShips in place, and each ship's Index points into it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class BattleFleet : _Behaviour
{
    #region private variables

    /// <summary>
    /// Timer taken from ITimeService.Timers[1] in Load; its Delta scales every Move step, so Move
    /// cannot run before Load has set it.
    /// </summary>
    private Timer battleTimer;
    /// <summary>
    /// Names the ship property whose value becomes each ship's FormationPriority; the name itself
    /// comes from the registry in Load.
    /// </summary>
    private StaticString formationSortingProperty;
    /// <summary>
    /// Filled lazily by the AudioSource getter; Update pushes the orientation only once something
    /// has read that property.
    /// </summary>
    private _AudioSource audioSource;

    // retreat purpose
    private AnimationCurve fleetAccelerationCurve;
    /// <summary>
    /// Value of Timers[1] when ApplyRetreatSettings ran; Move subtracts it to measure retreat
    /// progress.
    /// </summary>
    private float startRetreatTime;
    /// <summary>
    /// Divisor that turns elapsed retreat time into the curve's input, so 1 means the whole last
    /// phase has passed.
    /// </summary>
    private float lastPhaseDuration;

    /// <summary>
    /// Pivot-local box around the live ships, rebuilt by UpdateBounds and copied into Collider.
    /// </summary>
    private Bounds bounds = default(Bounds);

    #endregion

    #region public properties

    /// <summary>
    /// Reuses a _AudioSource found on Pivot, otherwise adds one to the Center object, and caches
    /// it; both transforms come from Load, so reading this earlier fails.
    /// </summary>
    public _AudioSource AudioSource {
        get {
            if (null == audioSource) {
                audioSource = Pivot.GetComponent<_AudioSource>();
                if (null == audioSource) {
                    audioSource = Center.gameObject.AddComponent<_AudioSource>();
                }
            }
            return audioSource;
        }
        private set {
            audioSource = value;
            return;
        }
    }

    public float BattleDuration { get; set; }

    public BoxCollider Collider { get; private set; }

    public int Index { get; set; }

    public BattleShip[] BattleShips { get; set; }

    public List<BattleSquadron> BattleSquadrons { get; set; }

    public Transform SquadronsCenter { get; private set; }

    public Spline BattleSpline { get; set; }

    public BattleSimulation_Fleet BattleSimulationFleet { get; set; }

    public Transform Center { get; private set; }

    public float FlightDistance { get; set; }

    /// <summary>
    /// Spline distance per timer second, set in Reset as spline length over BattleDuration, e.g.
    /// 600 over 30 gives 20, and raised by Move during a retreat.
    /// </summary>
    public float FlightSpeed { get; private set; }

    public BattleFormation BattleFormation { get; set; }

    public bool Loaded { get; private set; }

    /// <summary>
    /// Sideways direction of the pivot toward the side the spline lies on; Update feeds it to the
    /// audio source each frame.
    /// </summary>
    public Vector3 Orientation {
        get {
            if (BattleSpline.IsRightSided) {
                return Pivot.right;
            }
            return -Pivot.right;
        }
    }

    public Transform Pivot { get; private set; }

    public bool Retreat { get; private set; }

    #endregion

    #region class methods

    /// <summary>
    /// BattleSimulationFleet and BattleFormation must be set first, and BattleShips must still be
    /// null. Each ship and squadron Load is awaited before the next begins.
    /// </summary>
    public IEnumerator Load(params object[] parameters)
    {
        // require required services
        IViewMappingService mappingService = _Services.GetService<IViewMappingService>();

        IGameService gameService = _Services.GetService<IGameService>();
        // The registry value is the name of the ship property used to order the formation.
        formationSortingProperty = (StaticString)gameService.GameInfo.Registry.GetValue("/View/Views/BattleView/BattleFormation/FormationSortingProperty");

        Diagnostics.Assert(false == (null == mappingService));

        // create battle ships (the hard way)
        Diagnostics.Assert(null == BattleShips);
        this.BattleShips = new BattleShip[BattleSimulationFleet.Ships.Length];
        for (int index = 0; index < BattleSimulationFleet.Ships.Length; index++) {
            // A failed LoadShip leaves a null slot, so array positions keep matching simulation
            // ship indices.
            BattleShips[index] = LoadShip(BattleSimulationFleet.Ships[index]);
            if (null == BattleShips[index]) {
                continue;
            }
            BattleShips[index].FormationPriority = BattleSimulationFleet.Ships[index].Ship.GetPropertyValue(formationSortingProperty);
            yield return StartCoroutine(BattleShips[index].Load(new object[0]));
        }

        // formation setup
        List<BattleShip> formationSortedShips = new List<BattleShip>(BattleShips);
        // A copy is sorted so BattleShips keeps simulation order; the negated comparison puts the
        // highest FormationPriority first, e.g. priorities 3, 7, 5 become 7, 5, 3.
        formationSortedShips.Sort(delegate(BattleShip l, BattleShip r) {
            if (l == null) {
                return -1;
            }
            if (r == null) {
                return 1;
            }
            return -1 * l.FormationPriority.CompareTo(r.FormationPriority);
        });

        for (int index = 0; index < formationSortedShips.Count; index++) {
            if (null == formationSortedShips[index]) {
                continue;
            }
            string shipSizeName = (string)formationSortedShips[index].BattleSimulationShip.Ship.SimulationObject.GetDescriptorNameFromType("ShipSize");
            Diagnostics.Assert(false == (null == this.BattleFormation));
            // Positions are requested in sorted order, so higher-priority ships ask the formation
            // first.
            BattleFormationNode_Position position = this.BattleFormation.GetPosition(shipSizeName);
            Diagnostics.Assert(false == (null == position), "[BattleFleet] LoadShip: invalid battle formation node position for ship #" + formationSortedShips[index].Index + ".");
            formationSortedShips[index].FormationPosition = position;
        }

        ITimeService timeService = _Services.GetService<ITimeService>();
        // Same timer index the retreat code reads, so flight speed and retreat progress share one
        // clock.
        this.battleTimer = timeService.Timers[1];

        // create the fleet's pivot
        GameObject pivot = new GameObject("Pivot");
        Pivot = pivot.transform;
        Pivot.parent = this.transform;
        Pivot.localPosition = Vector3.zero;
        Pivot.localRotation = Quaternion.identity;

        // enable the fleet collider
        Collider = Pivot.gameObject.AddComponent<BoxCollider>();

        // create the fleet's center
        GameObject center = new GameObject("Center");
        Center = center.transform;
        Center.parent = Pivot.transform;
        // Center starts on the collider center; Move and UpdateBounds keep it there as the
        // collider changes.
        Center.transform.localPosition = Collider.center;
        Center.localRotation = Quaternion.identity;

        // assign battle squadrons
        this.BattleSquadrons = new List<BattleSquadron>();
        foreach (KeyValuePair<StaticString, List<BattleSimulation_SubShip>> kvp in BattleSimulationFleet.SubShipsBySubShipClasses) {
            for (int subShipIndex = 0; subShipIndex < kvp.Value.Count; subShipIndex++) {
                // Squadron objects are parented to the fleet's parent, not the fleet, so moving
                // this transform does not carry them.
                BattleSquadron battleSquadron = new GameObject(string.Format("BattleSquadron[{0}]", kvp.Value[subShipIndex].Name)) {
                    transform = { parent = this.gameObject.transform.parent }
                }.AddComponent<BattleSquadron>();

                battleSquadron.BattleFleet = this;
                battleSquadron.BattleSimulationSubShip = kvp.Value[subShipIndex];
                // Matches the sub-ship's Owner against the view ships; with no match the squadron
                // has no mothership but is still listed and loaded.
                battleSquadron.MotherShip = this.GetBattleShip(battleSquadron.BattleSimulationSubShip.Owner);

                if (battleSquadron.MotherShip != null) {
                    battleSquadron.MotherShip.BattleSquadrons.Add(battleSquadron);
                }

                if (battleSquadron != null) {
                    BattleSquadrons.Add(battleSquadron);
                    yield return StartCoroutine(battleSquadron.Load(new object[0]));
                }
            }
        }

        // Standalone object whose BoxCollider and position Update refits around the live squadrons
        // every frame.
        GameObject gObject = new GameObject("BattleSquadrons' center");
        gObject.AddComponent<BoxCollider>();
        this.SquadronsCenter = gObject.transform;
        gObject.transform.parent = this.gameObject.transform.parent;
        this.SquadronsCenter.position = Vector3.zero;
        this.SquadronsCenter.rotation = Quaternion.identity;

        // Set only after every ship and squadron coroutine has completed.
        Loaded = true;
    }

    /// <summary>
    /// Each ship's spline distance is the fleet distance plus its formation z offset scaled per
    /// axis by AxisRatio, and the y and x parts push it up and sideways in the spline frame at that
    /// point. E.g. offset (2,0,-5) with ratio (10,1,2) gives (20,0,-10): 10 units behind the pivot,
    /// 20 to its right.
    /// </summary>
    public void Reset()
    {
        // set flight
        FlightSpeed = BattleSpline.Distance / BattleDuration;
        FlightDistance = 0f;

        // set pivot transform
        Vector3 position;
        Quaternion rotation;
        BattleSpline.ArcSplinePosition(FlightDistance, out position, out rotation);

        Pivot.position = position;
        Pivot.rotation = rotation;

        // Set each ship transform and ajust bound
        Bounds bounds;
        // Gathers the world-space collider bounds of every placed ship.
        bounds = new Bounds();

        for (int i = 0; i < BattleShips.Length; ++i) {
            if (null == BattleShips[i]) {
                continue;
            }

            BattleShip battleShip = BattleShips[i];
            Vector3 dimensions = Vector3.Scale(BattleShips[i].FormationPosition.GetPosition(), this.BattleFormation.Formation.AxisRatio);
            battleShip.FlightDistance = this.FlightDistance + dimensions.z;

            // set fleet position and rotation
            BattleSpline.ArcSplinePosition(battleShip.FlightDistance, out position, out rotation);

            position += rotation * Vector3.up * dimensions.y;
            position += rotation * Vector3.right * dimensions.x;

            battleShip.Reset(position, rotation);

            if (battleShip.GetComponent<Collider>() != null) {
                bounds.Encapsulate(battleShip.GetComponent<Collider>().bounds);
            }
            else {
                Diagnostics.Log("no bounds...");
            }
        }

        Collider.bounds.SetMinMax(bounds.min, bounds.max);

        for (int i = 0; i < this.BattleSquadrons.Count; ++i) {
            // Looks the mothership up by simulation ship index, so BattleShips must still match
            // simulation order; squadrons whose slot is null are skipped.
            BattleShip motherShip = this.BattleShips[this.BattleSquadrons[i].BattleSimulationSubShip.BattleSimulationShip.Index];
            if (null == motherShip) {
                continue;
            }
            Vector3 motherShipLocalPosition = motherShip.gameObject.transform.position;
            Quaternion motherShipRotation = motherShip.gameObject.transform.rotation;
            // Each squadron starts behind its mothership, along its backward direction, by the
            // length of the collider's extents, e.g. extents (3,4,0) put it 5 units back.
            this.BattleSquadrons[i].Reset(motherShipLocalPosition - motherShipRotation * Vector3.forward * motherShip.Collider.bounds.extents.magnitude, motherShipRotation);
        }
    }

    /// <summary>
    /// Linear search by reference; null input or no match returns null.
    /// </summary>
    public BattleSquadron GetBattleSquadron(BattleSimulation_SubShip subShip)
    {
        if (subShip == null) {
            return null;
        }
        for (int index = 0; index < BattleSquadrons.Count; index++) {
            if ((BattleSquadrons[index] != null) && (BattleSquadrons[index].BattleSimulationSubShip == subShip)) {
                return BattleSquadrons[index];
            }
        }
        return null;
    }

    /// <summary>
    /// Linear search by reference over BattleShips, skipping null slots; null input or no match
    /// returns null.
    /// </summary>
    public BattleShip GetBattleShip(BattleSimulation_Ship ship)
    {
        if (ship == null) {
            return null;
        }
        for (int index = 0; index < BattleShips.Length; index++) {
            if ((BattleShips[index] != null) && (BattleShips[index].BattleSimulationShip == ship)) {
                return BattleShips[index];
            }
        }
        return null;
    }

    /// <summary>
    /// Records the curve, the phase length and the current timer value, then flags Retreat; calling
    /// again restarts the elapsed time.
    /// </summary>
    public void ApplyRetreatSettings(float lastPhaseDuration, AnimationCurve fleetAccelerationCurve)
    {
        this.fleetAccelerationCurve = fleetAccelerationCurve;
        this.lastPhaseDuration = lastPhaseDuration;
        ITimeService timeService = _Services.GetService<ITimeService>();
        Timer timeWatch = timeService.Timers[1];
        this.startRetreatTime = timeWatch.Value;

        Retreat = true;
    }

    public void Move()
    {
        Diagnostics.Assert(null != BattleSpline, "[BattleFleet] Move : Invalid null BattleSpline.");
        if (Retreat) {
            ITimeService timeService = _Services.GetService<ITimeService>();
            Timer timeWatch = timeService.Timers[1];
            // Fraction of the last phase gone, e.g. 3 seconds into a 6-second phase gives 0.5 as
            // the curve input.
            float elapsedTime = (timeWatch.Value - this.startRetreatTime) / this.lastPhaseDuration;
            // interpolate speed
            float multiplier = this.fleetAccelerationCurve.Evaluate(elapsedTime);
            // The multiplier applies to the current speed on every call, so it compounds: a steady
            // 1.1 over 10 calls raises speed about 2.6 times.
            FlightSpeed *= multiplier;

            // apply some saturation (we might miss a few frames, hence really high speed...)
            FlightSpeed = Mathf.Min(FlightSpeed, 10000f);
        }

        // Distance grows by speed times this frame's timer delta.
        FlightDistance += (FlightSpeed * battleTimer.Delta);

        // update pivot orientation and positions
        Vector3 position;
        Quaternion rotation;
        BattleSpline.ArcSplinePosition(FlightDistance, out position, out rotation);

        Pivot.position = position;
        Pivot.rotation = rotation;

        // Keeps Center on the collider center, which UpdateBounds may have moved.
        Center.transform.localPosition = Collider.center;

        // update ship position and orientation
        for (int index = 0; index < BattleShips.Length; index++) {
            BattleShip battleShip = BattleShips[index];
            if (null == battleShip) {
                continue;
            }

            // compute each ship distance, add some offset if needed for formation purpose
            Diagnostics.Assert(false == (battleShip.FormationPosition == null));
            Vector3 offset = Vector3.Scale(battleShip.FormationPosition.GetPosition(), this.BattleFormation.Formation.AxisRatio);
            // Unlike Reset, no transform is set here; each ship only gets its new spline distance
            // and a ShipMove event.
            battleShip.FlightDistance = this.FlightDistance + offset.z;
            battleShip.AlterationController.NotifyEvent(Alteration.Events.ShipMove);
        }
    }

    /// <summary>
    /// Ships without a simulation ship or its Ship are skipped rather than unloaded. Afterwards
    /// BattleShips is empty and Loaded is false; Pivot and Center are not destroyed by this method.
    /// </summary>
    public void Shutdown()
    {
        for (int index = 0; index < BattleShips.Length; index++) {
            if (null != BattleShips[index]) {
                if (null != BattleShips[index].BattleSimulationShip && null != BattleShips[index].BattleSimulationShip.Ship) {
                    BattleShips[index].Unload();
                }
            }
        }

        for (int index = 0; index < BattleSquadrons.Count; index++) {
            if (null != BattleSquadrons[index]) {
                BattleSquadrons[index].Shutdown();
                Destroy(BattleSquadrons[index].gameObject);
            }
        }
        BattleSimulationFleet = null;
        BattleShips = new BattleShip[0];
        BattleSquadrons.Clear();

        Loaded = false;

        if (this.SquadronsCenter != null && this.SquadronsCenter.gameObject != null) {
            Destroy(this.SquadronsCenter.gameObject);
        }
    }

    #endregion

    #region private and protected methods

    /// <summary>
    /// Runs the ship's Load by stepping its enumerator to the end in the same call instead of as a
    /// coroutine. Index becomes the new last slot, replacing the simulation index LoadShip set; if
    /// LoadShip fails, null comes back and the array is untouched.
    /// </summary>
    internal BattleShip AddShip(BattleSimulation_Ship battleSimulationShip)
    {
        BattleShip battleShip = LoadShip(battleSimulationShip);
        if (null != battleShip) {
            IEnumerator iter = battleShip.Load(new object[0]);
            while (iter.MoveNext()) {
                continue;
            }

            // finalize setup
            battleShip.Index = BattleShips.Length;
            if(battleShip.FormationPosition == null)
            {
                string shipSizeName = (string)battleShip.BattleSimulationShip.Ship.SimulationObject.GetDescriptorNameFromType("ShipSize");
                Diagnostics.Assert(false == (null == this.BattleFormation));
                battleShip.FormationPosition = this.BattleFormation.GetPosition(shipSizeName);
                Diagnostics.Assert(false == (null == battleShip.FormationPosition), "[BattleFleet] AddShip: invalid battle formation node position for ship #" + battleShip.Index + ".");
            }

            // maintain list
            BattleShip[] copy = new BattleShip[BattleShips.Length + 1];
            copy[copy.Length - 1] = battleShip;
            BattleShips.CopyTo(copy, 0);
            BattleShips = copy;
        }
        return battleShip;
    }

    /// <summary>
    /// Leaves a null hole instead of shrinking the array, so other ships' Index values stay valid;
    /// the loops here skip nulls for that reason.
    /// </summary>
    internal void RemoveShip(BattleShip battleShip)
    {
        Diagnostics.Assert(battleShip.Index < BattleShips.Length);
        Diagnostics.Assert(BattleShips[battleShip.Index] == battleShip);

        BattleShips[battleShip.Index].Unload();
        BattleShips[battleShip.Index] = null;
        battleShip.Index = -1;
        battleShip.BattleFleet = null;
    }

    /// <summary>
    /// Builds the box in Pivot-local space from each live ship's position and box extents, then
    /// sizes Collider to it and moves Center to its middle. The first ship sets the box outright so
    /// the default Bounds at the origin is not included. E.g. ships at local x 0 and 10 with
    /// extents 1 give center x 5, size x 12.
    /// </summary>
    internal void UpdateBounds()
    {
        this.bounds = new Bounds();
        bool initFirstBounds = true;

        // Resize Bounds
        for (int i = 0; i < BattleShips.Length; ++i) {
            BattleShip battleShip = BattleShips[i];
            if (null == battleShip || battleShip.Destroyed) {
                continue;
            }

            if (battleShip.Collider != null) {
                // Ship colliders are expected to be BoxColliders here.
                BoxCollider boxCollider = battleShip.Collider as BoxCollider;
                // move the bounds with the fleet center
                Vector3 battleShipPosition = this.Pivot.transform.InverseTransformPoint(battleShip.transform.position);

                if (initFirstBounds) {
                    this.bounds.SetMinMax(battleShipPosition - boxCollider.extents, battleShipPosition + boxCollider.extents);
                    initFirstBounds = false;
                }
                else {
                    this.bounds.Encapsulate(battleShipPosition + boxCollider.extents);
                    this.bounds.Encapsulate(battleShipPosition - boxCollider.extents);
                }
            }
        }
        Collider.center = bounds.center;
        Collider.size = bounds.size;

        Center.transform.localPosition = Collider.center;
    }

    /// <summary>
    /// The first live squadron sets the box from its current position and extents, later ones add
    /// their collider's world bounds. The center object's collider stays at its own origin with the
    /// box size, and the object moves to the box center.
    /// </summary>
    private void UpdateSquadronsCenter()
    {
        if(null != this.SquadronsCenter) {
            bool initFirstBounds = true;
            Bounds squadronsBounds;
            squadronsBounds = new Bounds();

            Vector3 forward = Vector3.zero;
            int squadronsCount = 0;

            for (int i = 0; i < this.BattleSquadrons.Count; ++i) {
                // Verify If Squadron is destructed or not
                if (this.BattleSquadrons[i].IsDestroyed == false && this.BattleSquadrons[i].Collider != null) {
                    BoxCollider boxCollider = this.BattleSquadrons[i].Collider;
                    if (initFirstBounds) {
                        squadronsBounds.SetMinMax(this.BattleSquadrons[i].PositionCurrent - boxCollider.extents, this.BattleSquadrons[i].PositionCurrent + boxCollider.extents);
                        initFirstBounds = false;
                        forward += this.BattleSquadrons[i].RotationCurrent * Vector3.forward;
                        squadronsCount++;
                    }
                    else {
                        squadronsBounds.Encapsulate(this.BattleSquadrons[i].Collider.bounds);
                        forward += this.BattleSquadrons[i].RotationCurrent * Vector3.forward;
                        squadronsCount++;
                    }
                }
            }

            forward /= squadronsCount;

            BoxCollider squadronsCenterCollider = this.SquadronsCenter.GetComponent<BoxCollider>();
            if (squadronsCenterCollider != null) {
                squadronsCenterCollider.center = Vector3.zero;
                squadronsCenterCollider.size = squadronsBounds.size;
            }

            this.SquadronsCenter.position = squadronsBounds.center;
        }
    }


    /// <summary>
    /// Runs every frame after the component is enabled.
    /// </summary>
    private void Update()
    {
        if (null != this.audioSource) {
            this.audioSource.Orientation = this.Orientation;
        }

        // because it needs to follows the center of all squadrons position
        UpdateSquadronsCenter();
    }

    /// <summary>
    /// Returns null for null input, a ship without a design, or a failed mapping. Before mapping it
    /// gives the ship an AffinityMapping descriptor if it lacks one, then registers the hull
    /// Variation for the prefab, instantiates the view under this fleet at zero local transform,
    /// and finds or adds its BattleShip.
    /// </summary>
    private BattleShip LoadShip(BattleSimulation_Ship battleSimulationShip)
    {
        if (battleSimulationShip == null) {
            return null;
        }
        Diagnostics.Assert(null != (object)battleSimulationShip.Ship);
        Diagnostics.Assert(null != (object)battleSimulationShip.Ship.SimulationObject);
        if (battleSimulationShip.Ship.ShipDesign == null) {
            return null;
        }

        // retrieve required services
        IViewMappingService mappingService = _Services.GetService<IViewMappingService>();
        Diagnostics.Assert(null != mappingService);

        // check ship affinity
        if (battleSimulationShip.Ship.SimulationObject.GetDescriptorFromType("AffinityMapping") == null) {
            Empire empire = this.BattleSimulationFleet.Fleet.Empire;
            SimulationObjectDescriptor descriptor = empire.SimulationObject.GetDescriptorFromType("AffinityMapping");
            if (descriptor != null) {
                battleSimulationShip.Ship.SimulationObject.AddDescriptor(descriptor);
            }
            else {
                // Falls back to the registry default, then to a fixed id; if neither resolves, the
                // error is logged and loading goes on without the descriptor.
                Diagnostics.LogWarning("[BattleFleet] LoadShip: empire's mapping affinity is not set; looking up for default...");
                IGameService gameService = _Services.GetService<IGameService>();
                string mappingAffinityID;
                if (false == gameService.GameInfo.Registry.TryGetValue<string>("/Game/Empire/Faction/AffinityMapping", out mappingAffinityID)) {
                    mappingAffinityID = "AffinityMappingTerran";
                }

                IDatatable<SimulationObjectDescriptor> simulationObjectDescriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
                if (simulationObjectDescriptorDatatable.TryGetValue(mappingAffinityID, out descriptor)) {
                    battleSimulationShip.Ship.SimulationObject.AddDescriptor(descriptor);
                }
                else {
                    Diagnostics.LogError("[BattleFleet] LoadShip: unable to retrieve a simulation object descriptor for affinity mapping '" + mappingAffinityID + "'.");
                }
            }
        }

        // retrieve simulation context for prefab parametrization
        InterpreterContext interpreterContext = new InterpreterContext(battleSimulationShip.Ship.SimulationObject);
        interpreterContext.Register("$(Variation)", battleSimulationShip.Ship.ShipDesign.Hull.Variation);

        // map a view instance of the ship
        GameObject shipInstance = mappingService.Instantiate(battleSimulationShip.Ship.SimulationObject, _GameObject.InstantiateOption.ReferenceToSimulation, interpreterContext);
        if (null == shipInstance) {
            Diagnostics.LogError("[BattleFleet] LoadShip: failed to map an instance for ship '" + (string)battleSimulationShip.Ship.SimulationObject.Name + "'.");
            return null;
        }

        // initialize its transform
        shipInstance.transform.parent = this.transform;
        shipInstance.transform.localPosition = Vector3.zero;
        shipInstance.transform.localRotation = Quaternion.identity;

        // retreive battle ship
        BattleShip component = shipInstance.GetComponentInChildren<BattleShip>();
        if (null == component) {
            // only in case of missing component: warn instead of assert
            Diagnostics.LogWarning("[BattleFleet] LoadShip: unable to find a component of type 'BattleShip' on prefab instance '" + shipInstance.name + "'.", "Adding one...");
            component = shipInstance.AddComponent<BattleShip>();
        }

        component.BattleFleet = this;
        component.BattleSimulationShip = battleSimulationShip;
        // Index mirrors the simulation index so the ship's slot in BattleShips matches.
        component.Index = battleSimulationShip.Index;

        return component;
    }

    #endregion
}
