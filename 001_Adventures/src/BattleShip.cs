/*
 * Drives one ship's view inside a battle. The ship follows its fleet's spline at a formation
 * offset, drifts around that reference point with a random perturbation, leans into turns, sinks
 * and hides itself when destroyed, and plays battle action effects. Awake finds or adds the
 * dummies, collider, defenses and weapons components and rolls a random sink spin. Load must then
 * run as a coroutine before any movement method: it takes the battle timer, loads alterations,
 * defenses, weapons and point defenses in that order, and sizes the perturbation from the collider
 * and fleet speed. A caller then feeds the reference pose to MoveTo each frame, or calls
 * DoSinkMovement once the ship is sinking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Unity adds these two components next to this one when it is added in the editor; Awake also adds
/// them at runtime if they are absent.
/// </summary>
[RequireComponent(typeof(BattleShipWeapons))]
[RequireComponent(typeof(BattleShipDefenses))]
public class BattleShip : BattleEntity
{
    public Renderer Renderer;
    public float MaxLeanSpeed = 0.5f;
    public Range LeanRange = new Range(-30f, 30f);
    public BattleShipDummies BattleShipDummies;
    public Collider Collider;
    public float PerturbationAcceleration = 1.2f; // /!\ this should be enough for all fleet speeds
    public float PerturbationMaxSizePercent = 0.2f; // ship size relative, the maximum it moves away from the baseline
    public float PerturbationDistanceSpeedUp = 0.3f; // in percent of the maximum distance, when the perturbated ships are farther than this from their target they accelerate
    public float PerturbationDistanceSpeedDown = 0.15f; // in percent of the maximum distance, when the perturbated ships get close to their origin they start decelerating
    public float PerturbationSpeedMinPercent = 0.2f; // in percent of the fleet speed, determines the minimum speed they go towards their origin
    /// <summary>
    /// Clamp bounds used by UpdatePerturbation, scaled by fleet speed: at a speed of 10 the
    /// perturbation speed stays in -5..15, and a negative speed moves the ship away from its
    /// current perturbation target.
    /// </summary>
    public Range PerturbationFlightSpeedRange = new Range(-0.5f, 1.5f); // percentages of ship flight speed

    public delegate void ShipDestroyedEventHandler(object sender);
    /// <summary>
    /// Raised from the Unity OnDestroy message when the game object is destroyed, not from
    /// Destroy(delay), which only hides the ship.
    /// </summary>
    public event ShipDestroyedEventHandler OnDestroyed = null;

    public BattleAssaultSequenceController AssaultSequenceController { get; private set; }

    public BattleShipDefenses BattleShipDefenses { get; private set; }

    public BattleShipWeapons BattleShipWeapons { get; private set; }

    public BattleSimulation_Ship BattleSimulationShip { get; set; }

    /// <summary>
    /// Set by the first Destroy call so that later calls do not start a second CoDestroy coroutine.
    /// </summary>
    public bool Destroyed { get; private set; }

    public bool DestructionPending { get; set; }

    /// <summary>
    /// Arc length already travelled on the fleet spline; GetEstimatedPositionAndRotationAtTime
    /// extrapolates from it.
    /// </summary>
    public float FlightDistance { get; internal set; }

    public float FlightSpeed
    {
        get
        {
            Diagnostics.Assert(null != this.BattleFleet);
            return (this.BattleFleet.FlightSpeed);
        }
    }

    public float FormationPriority { get; set; }

    public BattleFormationNode_Position FormationPosition { get; set; }

    public int Index { get; set; }

    public bool IsSinking
    {
        get; set;
    }

    public bool IsIllusion
    {
        get; set;
    }

    /// <summary>
    /// Pose on the formation without perturbation; MoveAlongSpline places the transform at this
    /// position plus currentPerturbation.
    /// </summary>
    public Vector3 ReferencePosition { get; private set; }

    public Quaternion ReferenceOrientation { get; private set; }

    public bool Zombie { get; set; }

    public List<BattleShipPointDefense> PointDefenses { get; private set; }

    public List<BattleSquadron> BattleSquadrons { get; private set; }

    private float sinkSpeedScale = 1.2f;
    /// <summary>
    /// Magnitude ranges, in degrees per second, from which Awake rolls the sink spin on each axis;
    /// the y and z spins also get a random sign.
    /// </summary>
    private Range sinkXAngleRange = new Range(0.5f, 3f);
    private Range sinkYAngleRange = new Range(1f, 3f);
    private Range sinkZAngleRange = new Range(1f, 5f);
    /// <summary>
    /// Once the pitch angle reaches sinkXLimit, DoSinkMovement stops spinning around x, and
    /// sinkYLimit does the same for y; roll has no limit.
    /// </summary>
    private float sinkXLimit = 80f;
    private float sinkYLimit = 50f;


    /// <summary>
    /// Spin at the moment sinking starts; DoSinkMovement blends it toward sinkAngularSpeedTarget.
    /// </summary>
    private Vector3 currentSinkAngularSpeed = new Vector3(0.1f, 0f, 0f);
    private Vector3 sinkAngularSpeedTarget;


    private Timer battleTimer;

    private float perturbationSpeed;
    /// <summary>
    /// Both defaults are replaced in Load by values derived from the fleet speed and the collider
    /// length.
    /// </summary>
    private float perturbationSpeedMin = 8f;
    private float perturbationMax = 100f;
    /// <summary>
    /// currentPerturbation is the offset applied to ReferencePosition, and it moves toward
    /// wantedPerturbation, a random point within perturbationMax of the reference.
    /// </summary>
    private Vector3 currentPerturbation = Vector3.zero;
    private Vector3 wantedPerturbation = Vector3.zero;

    private float sinkXAngle = 0;
    private float sinkYAngle = 0;
    private float sinkZAngle = 0;

    /// <summary>
    /// Only the first call has an effect, so a later call with a different delay is ignored. The
    /// ship is hidden and its formation slot released, but the game object stays alive.
    /// </summary>
    public void Destroy(float delay = 0f)
    {
        if (false == Destroyed)
        {
            Destroyed = true;
            StartCoroutine(CoDestroy(delay));
        }
    }

    /// <summary>
    /// Removes this ship from the fleet's simulation fleet when both exist, then drops the link in
    /// every case.
    /// </summary>
    public void DestroySimulation()
    {
        if (null != BattleSimulationShip)
        {
            if (null != this.BattleFleet && null != this.BattleFleet.BattleSimulationFleet)
            {
                this.BattleFleet.BattleSimulationFleet.RemoveShip(BattleSimulationShip);
            }
            BattleSimulationShip = null;
        }
    }

    /// <summary>
    /// Extrapolates the arc distance linearly with fleet speed from the battle timer's current
    /// value: FlightDistance 200, speed 10 and a time 3 s ahead give 230. It samples the spline
    /// there and offsets by the formation position scaled by AxisRatio along the spline frame's up
    /// and right axes; the offset's z is not used. With addPerturbation it adds today's
    /// perturbation offset unchanged.
    /// </summary>
    public void GetEstimatedPositionAndRotationAtTime(float time, bool addPerturbation,
            out Vector3 estimatedPosition, out Quaternion estimatedRotation)
    {
        float timeDelta = time - battleTimer.Value;
        float distance = FlightDistance + 1.0f * (this.BattleFleet.FlightSpeed * timeDelta);
        this.BattleFleet.BattleSpline.ArcSplinePosition(distance, out estimatedPosition, out estimatedRotation);
        Vector3 adjustPosition = Vector3.Scale(this.FormationPosition.GetPosition(), this.BattleFleet.BattleFormation.Formation.AxisRatio);
        estimatedPosition += (estimatedRotation * Vector3.up) * adjustPosition.y;
        estimatedPosition += (estimatedRotation * Vector3.right) * adjustPosition.x;
        if (addPerturbation)
        {
            Vector3 deltaPosition = transform.position - ReferencePosition;
            estimatedPosition += deltaPosition;
        }
    }

    /// <summary>
    /// Requires BattleSimulationShip and BattleFleet to be set beforehand, since point defenses and
    /// the perturbation sizes read them.
    /// </summary>
    public IEnumerator Load(params object[] parameters)
    {
        ITimeService timeService = _Services.GetService<ITimeService>();
        // Every movement method reads Delta or Value from this timer, so none of them may run
        // before Load.
        battleTimer = timeService.Timers[1];

        Diagnostics.Assert(null != BattleShipDefenses);
        Diagnostics.Assert(null != BattleShipWeapons);

        yield return null;
        // Alterations must load first because BattleShipDefenses.Load adds an alteration through
        // this ship's AlterationController.
        yield return StartCoroutine(LoadAlterations());
        yield return StartCoroutine(BattleShipDefenses.Load());
        yield return StartCoroutine(BattleShipWeapons.Load());
        yield return StartCoroutine(LoadPointDefenses());

        // For example, a ship 50 units long on z with the default 0.2 gets perturbationMax = 10,
        // and a fleet speed of 10 gives perturbationSpeedMin = 2.
        perturbationMax = PerturbationMaxSizePercent * this.collider.bounds.size.z;
        perturbationSpeedMin = PerturbationSpeedMinPercent * FlightSpeed;

        BattleSquadrons = new List<BattleSquadron>();

    }

    /// <summary>
    /// Needs Load to have run, since it unloads the AlterationController and both child
    /// controllers. It strips the AffinityMapping descriptors from the simulation object before
    /// detaching the ship from the simulation fleet.
    /// </summary>
    public void Unload()
    {
        if (null != BattleSimulationShip)
        {
            BattleSimulationShip.Ship.SimulationObject.RemoveDescriptorsByType("AffinityMapping");
            DestroySimulation();
        }

        AlterationController.Unload();
        BattleShipDefenses.Unload();
        this.BattleShipDefenses = null;
        BattleShipWeapons.Unload();
        this.BattleShipWeapons = null;

        this.BattleSimulationShip = null;
        this.FormationPosition = null;
    }

    /// <summary>
    /// Snaps the transform to the reference pose. currentPerturbation is kept, so the next MoveTo
    /// adds it again.
    /// </summary>
    public void Reset(Vector3 wantedPosition, Quaternion wantedOrientation)
    {
        ReferencePosition = wantedPosition;
        ReferenceOrientation = wantedOrientation;
        transform.position = wantedPosition;
        transform.rotation = wantedOrientation;
    }

    /// <summary>
    /// The reference pose is stored first because MoveAlongSpline reads it to place and orient the
    /// ship.
    /// </summary>
    public void MoveTo(Vector3 wantedPosition, Quaternion wantedOrientation)
    {
        ReferencePosition = wantedPosition;
        ReferenceOrientation = wantedOrientation;
        MoveAlongSpline();
    }

    /// <summary>
    /// Moves forward at 1.2 times the fleet speed. The spin blends toward its target by a fraction
    /// Delta per frame, and only while the squared gap exceeds 0.2, so it settles near the target
    /// rather than exactly on it.
    /// </summary>
    public void DoSinkMovement()
    {
        float speed = this.BattleFleet.FlightSpeed * sinkSpeedScale;

        this.transform.position = this.transform.position + (this.transform.forward * speed * battleTimer.Delta);

        if (Vector3.SqrMagnitude(sinkAngularSpeedTarget - currentSinkAngularSpeed) > 0.2f)
        {
            currentSinkAngularSpeed = Vector3.Lerp(currentSinkAngularSpeed, sinkAngularSpeedTarget, battleTimer.Delta);
        }

        if (this.transform.eulerAngles.x >= sinkXLimit)
        {
            currentSinkAngularSpeed.x = 0f;
        }
        if (Mathf.Abs(this.transform.eulerAngles.y) >= sinkYLimit)
        {
            currentSinkAngularSpeed.y = 0f;
        }

        transform.Rotate(currentSinkAngularSpeed * battleTimer.Delta);
    }

    public void OnDestroy()
    {
        if (null != OnDestroyed)
        {
            OnDestroyed(this);
        }
    }

    /// <summary>
    /// Expects parameters as [fleets, BattleAction_Effect, wait time] plus an optional weapon class
    /// string at index 3. The wait time must be a boxed float, or the unboxing cast throws. After
    /// the wait, nothing is played if the simulation link has gone.
    /// </summary>
    public IEnumerator CoroutineBattleEffects(params object[] parameters)
    {
        Diagnostics.Assert(false == (null == parameters));
        Diagnostics.Assert(3 <= parameters.Length);

        BattleFleet[] battleFleets = parameters[0] as BattleFleet[];
        Diagnostics.Assert(false == (null == battleFleets));

        BattleAction_Effect battleActionEffect = parameters[1] as BattleAction_Effect;
        Diagnostics.Assert(false == (null == battleActionEffect));

        float waitTime = (float)parameters[2];

        yield return new WaitForSeconds(waitTime);

        if (null != BattleSimulationShip && null != BattleSimulationShip.Ship && null != BattleSimulationShip.Ship.SimulationObject)
        {
            IViewMappingService viewMappingService = _Services.GetService<IViewMappingService>();
            Diagnostics.Assert(!(null == viewMappingService));

            // The registered variables let the view mapping service pick the effect prefab for
            // this ship's simulation object, hull variation and optional weapon class.
            InterpreterContext context = new InterpreterContext(BattleSimulationShip.Ship.SimulationObject);
            context.Register("$(EffectName)", battleActionEffect.Prefab);
            context.Register("$(Variation)", BattleSimulationShip.Ship.ShipDesign.Hull.Variation);
            if (3 < parameters.Length)
            {
                string weaponClass = parameters[3] as string;
                context.Register("$(WeaponClass)", weaponClass);
            }

            GameObject battleActionFx = viewMappingService.Instantiate(BattleSimulationShip.Ship.SimulationObject, _GameObject.InstantiateOption.None, context, ViewMapper.Type.BattleAction.ToString());

            if (null == battleActionFx)
            {
                Diagnostics.LogWarning("The Fx of the battle action : "+battleActionEffect.BattleCard.Name+" cannot be played.");
            }
            else
            {
                // Parents the effect to the ship at its origin. For effects targeting another
                // fleet, it is turned to face along the source fleet's orientation.
                battleActionFx.transform.parent = this.transform;
                battleActionFx.transform.localPosition = Vector3.zero;
                battleActionFx.transform.localRotation = Quaternion.identity;
                if (BattleAction.TargetMode.Other == battleActionEffect.Target)
                {
                    battleActionFx.transform.forward = battleFleets[battleActionEffect.SourceIndex].Orientation;
                }

                ParticleSystem[] particleSystems = battleActionFx.GetComponentsInChildren<ParticleSystem>();
                if (null != particleSystems)
                {
                    battleActionFx.AddComponent<AutoDestructParticule>();
                }

                if (null != this.AudioSource)
                {
                    // The audio event name is built from the battle card name.
                    string eventName = "BattleScenes/Battle_Actions/" + battleActionEffect.BattleCard.Name;
                    this.AudioSource.Play(eventName);
                }
            }
        }

        yield return null;
    }

    /// <summary>
    /// Linear search that returns null when no point defense wraps the module; PointDefenses exists
    /// only after Load.
    /// </summary>
    public BattleShipPointDefense GetBattleShipPointDefenseFromModule(PointDefenseModule module)
    {
        for (int i = 0; i < PointDefenses.Count; ++i)
        {
            if (PointDefenses[i].PointDefenseModule == module)
            {
                return PointDefenses[i];
            }
        }

        return null;
    }

    /// <summary>
    /// For each sub-ship weapon, picks the impact dummy of the squadron's current assault sequence
    /// that lies at the smallest angle from the weapon's forward. For a forward of (0,0,1), a dummy
    /// straight ahead scores 1 and one to the side scores 0, so the first wins. Because bestDot
    /// starts at -1, a dummy exactly behind is never chosen, and an empty dummy list maps weapons
    /// to null. The method returns null when there is no assault controller or no current sequence.
    /// </summary>
    public override Dictionary<BattleSubShipWeapon, Transform> GetBestImpactsForSubShip(BattleSquadronSubShip subShip)
    {
        Dictionary<BattleSubShipWeapon, Transform> dict = null;
        if (this.AssaultSequenceController != null && subShip.Squadron.CurrentAssaultSequence != null)
        {
            dict = new Dictionary<BattleSubShipWeapon, Transform>();
            for (int i = 0; i < subShip.Weapons.Length; ++i)
            {
                Vector3 weaponDummyPosition = subShip.Weapons[i].Dummy.position;
                Vector3 weaponDummyForward = subShip.Weapons[i].Dummy.forward;
                float bestDot = -1f;
                Transform bestDummy = null;
                for (int j = 0; j < subShip.Squadron.CurrentAssaultSequence.ImpactDummies.Length; ++j)
                {
                    Vector3 dummyDistance = Vector3.Normalize(subShip.Squadron.CurrentAssaultSequence.ImpactDummies[j].position - weaponDummyPosition);
                    float weaponDotDummy = Vector3.Dot(weaponDummyForward, dummyDistance);
                    if (weaponDotDummy > bestDot)
                    {
                        bestDummy = subShip.Squadron.CurrentAssaultSequence.ImpactDummies[j];
                        bestDot = weaponDotDummy;
                    }
                }
                dict.Add(subShip.Weapons[i], bestDummy);
            }
        }
        return dict;
    }

    /// <summary>
    /// Reads from the simulation ship, so it fails before BattleSimulationShip is assigned.
    /// </summary>
    public override float GetMaxHealthValue()
    {
        return this.BattleSimulationShip.MaxHealthProperty.Value;
    }

    protected override void Awake()
    {
        base.Awake();

        // Every ship gets its own added _AudioSource, whose orientation Update keeps in step with
        // the spline side.
        this.AudioSource = base.gameObject.AddComponent<_AudioSource>();
        if (null == this.BattleShipDummies)
        {
            this.BattleShipDummies = GetComponent<BattleShipDummies>();
            if (null == this.BattleShipDummies)
            {
                Diagnostics.LogError("[BattleShip] Battle ship has no dummies component.");
            }
        }

        // A ship without a collider gets a default BoxCollider so that the bounds used by gizmos
        // stay available.
        if (null == this.Collider)
        {
            this.Collider = GetComponent<Collider>();
            if (null == this.Collider)
            {
                Diagnostics.LogWarning("[BattleShip] Battle ship has no collider component.", "Adding a box collider...");
                this.Collider = gameObject.AddComponent<BoxCollider>();
            }
        }
        this.BattleShipDefenses = GetComponent<BattleShipDefenses>();
        if (null == this.BattleShipDefenses)
        {
            this.BattleShipDefenses = this.gameObject.AddComponent<BattleShipDefenses>();
        }
        this.BattleShipWeapons = GetComponent<BattleShipWeapons>();
        if (null == this.BattleShipWeapons)
        {
            this.BattleShipWeapons = this.gameObject.AddComponent<BattleShipWeapons>();
        }

        DestructionPending = false;
        IsSinking = false;
        IsIllusion = false;
        // The x magnitude keeps a positive sign, so every sinking ship pitches the same way while
        // yaw and roll direction are random.
        sinkXAngle = UnityEngine.Random.Range(sinkXAngleRange.Min, sinkXAngleRange.Max);
        sinkYAngle = UnityEngine.Random.Range(sinkYAngleRange.Min, sinkYAngleRange.Max);

        if (UnityEngine.Random.value > 0.5f)
        {
            sinkYAngle = -sinkYAngle;
        }
        
        sinkZAngle = UnityEngine.Random.Range(sinkZAngleRange.Min, sinkZAngleRange.Max);
        if (UnityEngine.Random.value > 0.5f)
        {
            sinkZAngle = -sinkZAngle;
        }        

        sinkAngularSpeedTarget = new Vector3(sinkXAngle, sinkYAngle, sinkZAngle);



        AlterationStatus = this.gameObject.GetComponent<Alteration_Status>();
        AssaultSequenceController = this.gameObject.GetComponent<BattleAssaultSequenceController>();
    }

    /// <summary>
    /// Reuses an existing AlterationController or adds one, then registers every Alteration
    /// component by name, one per frame.
    /// </summary>
    protected IEnumerator LoadAlterations(params object[] parameters)
    {
        this.AlterationController = this.gameObject.GetComponent<AlterationController>();
        if (null == this.AlterationController)
        {
            this.AlterationController = this.gameObject.AddComponent<AlterationController>();
        }

		Alteration[] alterations = this.GetComponents<Alteration>();

		foreach (Alteration alteration in alterations)
		{
            this.AlterationController.AddAlteration(alteration.Name);

            yield return null;
        }
    }

    protected virtual void OnDrawGizmos()
    {
        Gizmos.DrawSphere(ReferencePosition, 10f);
        Gizmos.DrawLine(ReferencePosition, transform.position);

        if (Collider != null)
        {
            Gizmos.DrawWireSphere(transform.position, Collider.bounds.extents.magnitude);
        }
    }

    private void Update()
    {
        if (null != AudioSource && null != BattleFleet && null != BattleFleet.BattleSpline)
        {
            // Points the audio source toward the ship's side that faces the spline's side: right
            // for right-sided splines, left otherwise.
            AudioSource.Orientation = BattleFleet.BattleSpline.IsRightSided ? transform.right : -transform.right;
        }
    }

    /// <summary>
    /// Hides every child renderer instead of destroying the object, then releases the formation
    /// slot.
    /// </summary>
    private IEnumerator CoDestroy(float delay)
    {
        if (0f < delay)
        {
            yield return new WaitForSeconds(delay);
        }

        // When directed, the hiding waits one extra frame.
        if (this.directed) yield return null;

        Renderer[] renderers = this.GetComponentsInChildren<Renderer>();
        foreach (Renderer renderer in renderers)
        {
            renderer.enabled = false;
        }

        FormationPosition.Release();
    }

    /// <summary>
    /// Builds one BattleShipPointDefense per simulation point defense, in the same order, loading
    /// its prefabs and yielding a frame after each.
    /// </summary>
    private IEnumerator LoadPointDefenses()
    {
        PointDefenses = new List<BattleShipPointDefense>();

        for (int i = 0; i < BattleSimulationShip.PointDefenses.Count; ++i)
        {
            BattleShipPointDefense pointDefense = new BattleShipPointDefense();
            pointDefense.Ship = this;
            pointDefense.PointDefenseModule = BattleSimulationShip.PointDefenses[i].PointDefenseModule;
            pointDefense.LoadPrefabs();
            PointDefenses.Add(pointDefense);

            yield return null;
        }
    }

    private void MoveAlongSpline()
    {
        // Lean: when the ship's forward differs from the reference forward by more than 1 degree,
        // the lean target is ten times the signed angle, so a 3 degree turn aims at 30 or -30.
        Vector3 referenceForward = ReferenceOrientation * Vector3.forward;
        Quaternion wantedOrientation = ReferenceOrientation;

        float angle = Vector3.Angle(transform.forward, referenceForward);
        if (1f < angle)
        {
            Vector3 cross = Vector3.Cross(transform.forward, referenceForward);
            // A positive cross y means the reference forward lies clockwise when viewed from
            // above, and that gives a negative lean.
            if (0f < cross.y)
            {
                angle = -angle;
            }
            LeanRange.Value = Mathf.SmoothStep(LeanRange.Value, angle * 10f, battleTimer.Delta);

        }
        else
        {
            // Below 1 degree the lean relaxes toward zero at MaxLeanSpeed times the frame time.
            LeanRange.Value = Mathf.Lerp(LeanRange.Value, 0f, MaxLeanSpeed * battleTimer.Delta);
        }

        // 2. orientation with lean
        Vector3 leanFactor = wantedOrientation.eulerAngles;
        // The lean replaces the roll of the reference orientation.
        leanFactor.z = LeanRange.Value;
        wantedOrientation.eulerAngles = leanFactor;

        // 3. interpolate the real transform value toward this value
        transform.position = currentPerturbation + ReferencePosition;
        transform.rotation = Quaternion.Lerp(transform.rotation, wantedOrientation, battleTimer.Delta);

        // 4. update perturbation movement
        UpdatePerturbation();
    }

    /// <summary>
    /// Directed ships keep their perturbation frozen. Taking perturbationMax 10 with the defaults:
    /// farther than 3 from the target it accelerates; nearer than 1.5 with speed below the minimum
    /// it picks a new random target within 10; otherwise it decelerates. The direction is taken
    /// before a new target is picked, so a new target steers from the next frame, and a zero
    /// distance normalizes to a zero direction, which means no movement.
    /// </summary>
    private void UpdatePerturbation()
    {
        if (Directed) return;
        Vector3 directionToWantedPerturbation = wantedPerturbation - currentPerturbation;
        float distance = directionToWantedPerturbation.magnitude;
        directionToWantedPerturbation.Normalize();
        if (distance > perturbationMax * PerturbationDistanceSpeedUp)
            perturbationSpeed += battleTimer.Delta * PerturbationAcceleration;
        else
            if (distance < perturbationMax * PerturbationDistanceSpeedDown && perturbationSpeed < perturbationSpeedMin)
                    wantedPerturbation = UnityEngine.Random.insideUnitSphere * perturbationMax;
                else
                    perturbationSpeed -= battleTimer.Delta * PerturbationAcceleration;
        perturbationSpeed = Mathf.Clamp(perturbationSpeed, PerturbationFlightSpeedRange.Min * FlightSpeed, PerturbationFlightSpeedRange.Max * FlightSpeed);
        Vector3 wantedDisplacement = directionToWantedPerturbation * perturbationSpeed;
        currentPerturbation += wantedDisplacement * battleTimer.Delta;
    }
}
