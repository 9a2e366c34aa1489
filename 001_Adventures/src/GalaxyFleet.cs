/*
 * Animates one fleet between star systems from scheduler instructions. An instruction's
 * comma-separated command is parsed into start and end positions. A named-state coroutine machine
 * with FSM_ coroutines for Rotate, WaitBeforeMoving, Moving, PauseMoving, Parking and Parked then
 * animates against network time until the instruction's end time. Instructions arriving before
 * Start are queued and replayed when Start finishes. While the object is disabled, the last
 * instruction or wanted state is kept and resumed in OnEnable. Ending a movement raises
 * GalaxyFleetMovementEnd and refreshes stacking, and parking attaches the fleet to its empire's
 * orbit slot at the destination system.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class GalaxyFleet : _Behaviour
{
    #region Enumerations
    public enum GalaxyFleetState
    {
        Move,
        Pause,
        Park
    }
    #endregion

    #region Fields
    /// <summary>
    /// Interpolation endpoints of the current instruction, written by the parse methods and read by
    /// the FSM coroutines.
    /// </summary>
    private Vector3 startPosition = Vector3.zero;
    private Vector3 wantedPosition = Vector3.zero;
    private Vector3 wantedForward = Vector3.zero;
    /// <summary>
    /// startTime and endTime are network seconds, and instructionDuration is their difference.
    /// startTime is taken when the instruction is executed, not when it was scheduled.
    /// </summary>
    private float startTime = 0.0f;
    private float endTime = 0.0f;
    private float instructionDuration = 0.0f;
    /// <summary>
    /// True when the current move segment reaches the end of the path, so Moving finishes in
    /// Parking rather than PauseMoving.
    /// </summary>
    private bool willMovementEnd = false;
    /// <summary>
    /// Distance covered by the WaitBeforeMoving slide. Moving holds the fleet still until its
    /// interpolated position is at least this far from the segment start, then clears it.
    /// </summary>
    private float waitOffset = 0.0f;
    private Fleet fleet;
    /// <summary>
    /// pathStartOffset and pathAmoutOffset hold the current move segment's path offsets. FSM_Moving
    /// uses them to advance the movement's view offset.
    /// </summary>
    private int pathStartOffset = 0;
    private int pathAmoutOffset = 0;
    private float starSystemCircleRadius = 0.0f;
    private IGameService gameService = null;
    private FleetScheduler.Instruction lastInstruction = null;
    private INetworkManagementService  networkService;
    /// <summary>
    /// Set at the end of Start; until then ExecuteInstruction only queues.
    /// </summary>
    private bool started = false;
    private Empire localPlayerEmpire;
    #endregion
    #region Properties
    public GalaxyFleetRepresentation[] GalaxyFleetRepresentations { get; private set; }
    public GalaxyFleet.GalaxyFleetState CurrentState { get; private set; }
    public GalaxyFleetCursorTarget CursorTarget { get; private set; }
    public StarSystem Destination { get; private set; }
    public bool Destroyed { get; private set; }
    public float DetectionRadius { get; set; }
    public Fleet Fleet
    {
        get { return fleet; }
        // Each assignment subscribes to the fleet's property refreshes to keep DetectionRadius
        // current. The value is dereferenced here, so it cannot be null.
        set { fleet = value;
            fleet.PropertiesRefreshed += new SimulationObjectWrapper.PropertiesRefreshedEventHandler(DetectionRadius_PropertyRefreshed);
        }
    }
    public FogOfWarObjectManager FogOfWarObject { get; private set; }
    public GalaxyFleetManager GalaxyFleetManager { get; set; }
    /// <summary>
    /// Reads the state machine's current state name, not CurrentState.
    /// </summary>
    public bool IsMoving { get { return State == "Moving"; } }
    public bool IsStackable { get; set; }
    public int WarpId { get; private set; }
    /// <summary>
    /// Holds a single instruction received before Start; a later one replaces it.
    /// </summary>
    private FleetScheduler.Instruction QueuedInstruction { get; set; }
	/// <summary>
	/// State requested while the object could not run coroutines. OnEnable enters it and then
	/// clears it, and OnDisable also clears it.
	/// </summary>
	private string WantedState{ get; set; }
    #endregion

    #region Events
    /// <summary>
    /// Raised with this view and its fleet when a move segment stops short of the path end, and
    /// again on parking.
    /// </summary>
    public event GalaxyFleetMovementEndEventHandler GalaxyFleetMovementEnd = null;
    #endregion

    #region Methods
    public void ParseInstruction(FleetScheduler.Instruction instruction)
    {
        Diagnostics.Assert (null != instruction, "[GalaxyFleet] ParseInstruction: invalid null instruction.");
        // Token 0 picks the command kind; anything other than Move or Wait is ignored. Unlike
        // ExecuteInstruction, this only positions the fleet and sets Destination, without starting
        // a state.
        string[] tokens = instruction.Command.Split(',');

        if (tokens[0] == FleetScheduler.CommandToken.Move)
        {
            ParseMoveInstruction(instruction, tokens);
        }
        else if (tokens[0] == FleetScheduler.CommandToken.Wait)
        {
            ParseWaitInstruction(instruction, tokens);
        }
    }

    public void ExecuteInstruction(FleetScheduler.Instruction instruction)
    {
        Diagnostics.Assert(null != instruction, "[GalaxyFleet] ExecuteInstruction: invalid null instruction.");

        // A destroyed fleet rejects instructions. One that has not started yet keeps only the
        // newest instruction and replays it from Start.
        if (Destroyed == true)
        {
            Diagnostics.LogError("[GalaxyFleet] ExecuteInstruction: cannot comply because galaxy fleet was destroyed.");
            return;
        }

        if (started == false)
        {
            QueuedInstruction = instruction;
            Diagnostics.LogWarning("[GalaxyFleet] ExecuteInstruction: cannot comply because galaxy fleet was not started yet, queuing...");
            return;
        }

        // EndTime is in milliseconds. For example, network time 10.0 s and EndTime 12000 give
        // endTime 12.0 and a 2.0 s animation.
        startTime = (float)networkService.Time;
        endTime = (float)instruction.EndTime / 1000f;
        instructionDuration = endTime - startTime;
        lastInstruction = instruction;
        // While disabled or inactive, the instruction is only stored, and OnEnable resumes it.
        if (this.enabled == true && gameObject.activeInHierarchy == true)
        {
            ResumeLastInstruction();
        }
    }

    public void ResumeLastInstruction()
    {
        // Requires lastInstruction to be set. Timing is not recomputed here, so an animation
        // resumed after re-enabling continues at the point network time has reached.
        string[] tokens = lastInstruction.Command.Split(',');

        if (tokens[0] == FleetScheduler.CommandToken.Move)
        {
            ParseAndExecuteMoveInstruction(lastInstruction, tokens);
        }
        else if (tokens[0] == FleetScheduler.CommandToken.Wait)
        {
            ParseAndExecuteWaitInstruction(lastInstruction, tokens);
        }
    }

    public void InterruptFleet()
    {
        // Acts only when the fleet is in orbit. It restarts the machine directly in Parking, or
        // records Parking for OnEnable when the object is disabled or inactive.
        if(Fleet.Orbit != null)
        {
            Destination = Fleet.Orbit;
            StarSystemCursorTarget starSystemCursorTarget = GalaxyView.Instance.StarSystemGameObjects[Destination.Index].GetComponent<StarSystemCursorTarget>();
            Diagnostics.Assert(null != starSystemCursorTarget);
            starSystemCursorTarget.RefreshEmpireSlot(Fleet.Empire, false);
            StopFiniteStateMachine();
            if (this.enabled == true && gameObject.activeInHierarchy == true)
            {
                StartCoroutine(this.FiniteStateMachine("Parking"));
            }
            else
            {
                WantedState = "Parking";
            }
        }
    }
    #endregion

    #region MonoBehaviour
    protected override void Awake()
    {
        const bool Required = true;

        base.Awake();
        this.gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != this.gameService);
        Diagnostics.Assert(Required == this.gameService.Ready);

        this.QueuedInstruction = null;
    }
    protected virtual void OnEnable()
    {
        // Resuming the last instruction restores its animation. Without one, the representations
        // are shown only for a fleet that is not in orbit.
        if (lastInstruction != null)
        {
            // ResumeLastInstruction
            ResumeLastInstruction();
        }
        else
        {
            if (Fleet != null && GalaxyFleetRepresentations != null)
            {
                bool enable = Fleet.Orbit == null;
                foreach (GalaxyFleetRepresentation representation in GalaxyFleetRepresentations)
                {
                    if (null != representation)
                    {
                        representation.SetEnable(enable);
                    }
                }
            }
        }

		// A state requested while disabled is entered now, unless it is already the current state,
		// and is then forgotten.
		if (string.IsNullOrEmpty (WantedState) == false && WantedState != State) {
			StartCoroutine(this.FiniteStateMachine(WantedState));
			WantedState = string.Empty;
		}
    }

    protected virtual void OnDestroy()
    {
        Destroyed = true;
        
        // Must run before fleet is cleared below, because the handler is removed from that fleet.
        fleet.PropertiesRefreshed -= new SimulationObjectWrapper.PropertiesRefreshedEventHandler(DetectionRadius_PropertyRefreshed);

        fleet = null;
        CursorTarget = null;
        Destination = null;
        FogOfWarObject = null;
        GalaxyFleetManager = null;
        GalaxyFleetRepresentations = null;
        lastInstruction = null;
        networkService = null;
        QueuedInstruction = null;
    }

    protected virtual void OnDisable()
    {
        if (GalaxyFleetRepresentations != null)
        {
            foreach (GalaxyFleetRepresentation representation in GalaxyFleetRepresentations)
            {
                if (null != representation)
                {
                    representation.SetEnable(false);
                }
            }
        }

		WantedState = string.Empty;

        // The animation stops, but lastInstruction and its timing are kept so OnEnable can resume
        // them.
        StopFiniteStateMachine();
    }

    protected override IEnumerator Start()
    {
        const bool Required = true;

        GalaxyFleetRepresentations = GetComponentsInChildren<GalaxyFleetRepresentation>();

        ISessionService sessionService = _Services.GetService<ISessionService>();
        Diagnostics.Assert(null != sessionService);
        Diagnostics.Assert(Required == sessionService.Ready);

        localPlayerEmpire = sessionService.LocalPlayer.Empire;

        networkService = _Services.GetService<INetworkManagementService>();
        Diagnostics.Assert(null != networkService);
        Diagnostics.Assert(Required == networkService.Ready);

        CursorTarget = GetComponent<GalaxyFleetCursorTarget>();
        Diagnostics.Assert(null != CursorTarget);

        // Registry value used as the distance from a star system's centre: a fleet starting a path
        // at offset 0 appears there, and wait instructions slide it out to it.
        starSystemCircleRadius = gameService.GameInfo.Registry.GetValue<float>("/Game/Galaxy/CircleLayer/Radius");

        CurrentState = GalaxyFleetState.Pause;
        // A fleet already in orbit goes straight to Parked; otherwise its representations are
        // shown.
        if (Fleet.Orbit != null)
        {
            Destination = Fleet.Orbit;
            StopFiniteStateMachine();
            StartCoroutine(this.FiniteStateMachine("Parked"));
        }
        else
        {
            foreach (GalaxyFleetRepresentation representation in GalaxyFleetRepresentations)
            {
                if (null != representation)
                {
                    representation.SetEnable(true);
                }
            }
        }

        if (Fleet.Empire == sessionService.LocalPlayer.Empire)
        {
            // Only the local player's fleets get the highlight component. Its fleet is assigned
            // right after AddComponent, before that component's Start runs.
            FleetHilighted fleetHilighted = gameObject.AddComponent<FleetHilighted>();
            fleetHilighted.Fleet = fleet;
        }

        WarpId = -1;
        FogOfWarObject = GetComponent<FogOfWarObjectManager>();
        started = true;

        // started is already true, so the replayed instruction is executed rather than queued
        // again.
        if (null != QueuedInstruction)
        {
            ExecuteInstruction(QueuedInstruction);
            QueuedInstruction = null;
        }

        if (Fleet.Empire != null)
        {
            Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>();

            if (null != renderers)
            {
                for (int i = 0; i < renderers.Length; ++i)
                {
                    for (int j = 0; j < renderers[i].materials.Length; ++j)
                    {
                        // Every material of every child renderer gets the empire colour through
                        // _ColorFleet.
                        renderers[i].materials[j].SetColor("_ColorFleet", Fleet.Empire.Color);
                    }
                }
            }
        }

        yield return null;
    }
    #endregion

    #region Private Methods
    private void ParseMoveInstruction(FleetScheduler.Instruction instruction, string[] tokens)
    {
        Diagnostics.Assert(null != instruction, "[GalaxyFleet] ParseMoveInstruction : Invalid null instruction.");
        Diagnostics.Assert(null != tokens, "[GalaxyFleet] ParseMoveInstruction : Invalid null tokens.");
        // Tokens 1 to 5 are the start system index, end system index, path duration, start offset
        // and offset amount.
        Diagnostics.Assert(tokens.Length >= 7, "[GalaxyFleet] ParseMoveInstruction : Invalid tokens length.");

        int startSystemIndex = int.Parse(tokens[1]);
        int endSystemIndex = int.Parse(tokens[2]);
        int pathDuration = int.Parse(tokens[3]);
        int pathStartOffset = int.Parse(tokens[4]);
        int pathAmountOffset = int.Parse(tokens[5]);
        this.pathStartOffset = pathStartOffset;
        this.pathAmoutOffset = pathAmountOffset;

        // For example, duration 10, start 6 and amount 4 give 10 <= 10, so this segment ends the
        // movement.
        willMovementEnd = pathDuration <= (pathStartOffset + pathAmountOffset);

        StarSystem startSystem
            = gameService.Game.Galaxy.StarSystems[startSystemIndex];
        StarSystem endSystem
            = gameService.Game.Galaxy.StarSystems[endSystemIndex];
        
        Vector3 startStarSystemPosition = startSystem.Position;
        Vector3 endStarSystemPosition = endSystem.Position;

        Vector3 translationVector = endStarSystemPosition - startStarSystemPosition;

        Destination = endSystem;
        // Offsets are fractions of the straight line between the two systems. With duration 10,
        // start 6 and amount 4, the segment runs from 60% to 100% of the way.
        startPosition = startStarSystemPosition
                      + (translationVector * pathStartOffset / (float)pathDuration);

        wantedPosition = startStarSystemPosition
                       + translationVector * (pathStartOffset + pathAmountOffset) / (float)pathDuration;

        translationVector.Normalize();

        // If the fleet is on starsystem, position it just on the circlelayer.
        if (pathStartOffset == 0)
        {
            transform.position = startStarSystemPosition + translationVector * this.starSystemCircleRadius ;
        }
        else
        {
            transform.position = startPosition;
        }

        // translationVector was normalised above, so the fleet faces the end system.
        transform.forward = translationVector;
    }

    private void ParseAndExecuteMoveInstruction(FleetScheduler.Instruction instruction, string[] tokens)
    {
        ParseMoveInstruction(instruction, tokens);

        if (this.enabled == true && gameObject.activeInHierarchy == true)
        {
            StopFiniteStateMachine();
            StartCoroutine(this.FiniteStateMachine("Moving"));
        }
    }

    private void ParseWaitInstruction(FleetScheduler.Instruction instruction, string[] tokens)
    {
        Diagnostics.Assert(null != instruction, "[GalaxyFleet] ParseWaitInstruction : Invalid null instruction.");
        Diagnostics.Assert(null != tokens, "[GalaxyFleet] ParseWaitInstruction : Invalid null tokens.");
        Diagnostics.Assert(tokens.Length >= 3, "[GalaxyFleet] ParseWaitInstruction : Invalid tokens length.");

        int startSystemIndex = int.Parse(tokens[1]);
        int endSystemIndex = int.Parse(tokens[2]);

        StarSystem startSystem
            = gameService.Game.Galaxy.StarSystems[startSystemIndex];
        StarSystem endSystem
            = gameService.Game.Galaxy.StarSystems[endSystemIndex];

        Destination = endSystem;
        Vector3 startStarSystemPosition = startSystem.Position;
        Vector3 endStarSystemPosition = endSystem.Position;

        Vector3 translationVector = endStarSystemPosition - startStarSystemPosition;
        // The fleet is placed at the start system's centre. The animation targets a point one
        // circle radius toward the end system, facing it.
        transform.position = startSystem.Position;
        translationVector.Normalize();
        wantedForward = translationVector;

        startPosition = startStarSystemPosition;
        wantedPosition = startStarSystemPosition + translationVector * starSystemCircleRadius;
        // The sum of both system indices, so the same pair gives the same id in either direction;
        // for example, systems 3 and 5 give 8.
        WarpId = startSystem.Index + endSystem.Index;

    }

    private void ParseAndExecuteWaitInstruction(FleetScheduler.Instruction instruction, string[] tokens)
    {
        ParseWaitInstruction(instruction, tokens);

        // For a foreign fleet whose destination shares no exploration bit with the local player's
        // alliance bits, rotation and slide are skipped and the fleet jumps to its final pose.
        // Otherwise the Rotate state animates them.
        if (Fleet.Empire != localPlayerEmpire
            && Destination.ExplorationBits.AnyOn((BitField.Flag)localPlayerEmpire.AllianceBits.Bits) == false)
        {
            transform.position = wantedPosition;
            transform.forward = wantedForward;
        }
        else
        {
            if (this.enabled == true && gameObject.activeInHierarchy == true)
            {
                StopFiniteStateMachine();
                StartCoroutine(this.FiniteStateMachine("Rotate"));
            }
        }
    }
    private void UpdateEmpireSlot()
    {
        // Does nothing unless a galaxy view exists and the fleet is in orbit.
        if (GalaxyView.Instance != null && Fleet != null && Fleet.Orbit != null)
        {
            StarSystemCursorTarget starSystemCursorTarget = GalaxyView.Instance.StarSystemGameObjects[Fleet.Orbit.Index].GetComponent<StarSystemCursorTarget>();
            Diagnostics.Assert(null != starSystemCursorTarget);
            starSystemCursorTarget.RefreshEmpireSlot(Fleet.Empire, true);
        }
    }
    #endregion

    #region Coroutines
    private IEnumerator FSM_Rotate()
    {
        foreach (GalaxyFleetRepresentation representation in GalaxyFleetRepresentations)
        {
            UpdateEmpireSlot();
            representation.SetEnable(true);
        }

        // The wait instruction is split into halves: the first half turns the fleet and the second
        // half slides it. For example, with start 10 s and end 12 s, rotation runs until 11 s and
        // the slide from 11 s to 12 s.
        float rotationDuration                  = instructionDuration / 2.0f;
        float rotationEndTime                   = endTime - rotationDuration;
        UnityEngine.Vector3 startForward        = transform.forward;

        // If network time is already past the midpoint, the loop is skipped and the fleet snaps to
        // wantedForward.
        while (rotationEndTime > networkService.Time)
        {
            float lerpTime                  = (float)(networkService.Time - startTime) / rotationDuration;
            transform.forward               = UnityEngine.Vector3.Lerp(startForward, wantedForward, lerpTime);

            yield return null;
        }

        transform.forward                   = wantedForward;
        PostStateChange ("WaitBeforeMoving");
    }

    private IEnumerator FSM_WaitBeforeMoving()
    {
        // The slide uses the second half of the instruction, so lerpTime starts at 0 at the
        // midpoint.
        float moveDuration                      = instructionDuration / 2.0f;

        while (endTime > networkService.Time)
        {
            float lerpTime                      = (float)(networkService.Time - (startTime + moveDuration)) / moveDuration;
            transform.position = Vector3.Lerp(startPosition, wantedPosition, lerpTime);

            yield return null;
        }

        transform.position = wantedPosition;
        // Remembered so the following Moving state does not pull the fleet back inside the circle
        // it just slid to. No next state is posted, so the fleet stays here until another
        // instruction restarts the machine.
        waitOffset = Vector3.Distance(startPosition, wantedPosition);
        yield return null;
    }

    private IEnumerator FSM_Moving()
    {
        foreach (GalaxyFleetRepresentation representation in GalaxyFleetRepresentations)
        {
            representation.SetEnable(true);
        }

        GalaxyPath galaxyPath = Fleet.Path;
        Movement currentMovement = null;
        
        if (galaxyPath != null)
        {
            currentMovement = galaxyPath.CurrentMovement;
        }

        CurrentState = GalaxyFleetState.Move;
        // CurrentState is set before the stacking refresh, so the refresh is called with the fleet
        // already in Move.
        GalaxyFleetManager.StackingController.RefreshStackedFleet(this);
        
        while (endTime > networkService.Time)
        {
            float lerpTime = (float)(networkService.Time - startTime) / instructionDuration;
            // Clamped so neither the position nor the view offset overshoots the segment.
            lerpTime = Mathf.Min(lerpTime, 1.0f);
            if (currentMovement != null)
            {
                // For example, start 6, amount 4 and lerp 0.5 give 6 + round(2.0) = 8.
                int currentOffset = pathStartOffset +
                                  Mathf.RoundToInt(pathAmoutOffset * lerpTime);
                currentMovement.ViewOffset = currentOffset;
            }
            Vector3 position = Vector3.Lerp(startPosition, wantedPosition, lerpTime);
            // Once the interpolated point passes waitOffset, that offset is cleared so later
            // frames move freely.
            if ((waitOffset == 0.0f) || (Vector3.Distance(position, startPosition) >= waitOffset))
            {
                waitOffset = 0.0f;
                transform.position = position;
            }

            yield return null;
        }

        transform.position = wantedPosition;

        if (willMovementEnd == true)
        {
            PostStateChange("Parking");
        }
        else
        {
            PostStateChange("PauseMoving");
        }
    }

    private IEnumerator FSM_PauseMoving()
    {
        // Raised for each segment that ends before the path end, and also in Parking.
        if (GalaxyFleetMovementEnd != null)
        {
            GalaxyFleetMovementEnd(this, Fleet);
        }

        CurrentState = GalaxyFleetState.Pause;
        GalaxyFleetManager.StackingController.RefreshStackedFleet(this);

        yield return null;
    }

    private IEnumerator FSM_Parking()
    {
        if (GalaxyFleetMovementEnd != null)
        {
            GalaxyFleetMovementEnd(this, Fleet);
        }

        CurrentState = GalaxyFleetState.Park;
        GalaxyFleetManager.StackingController.RefreshStackedFleet(this);
        // Parked follows immediately to attach the fleet to an orbit slot.
        PostStateChange("Parked");
        yield return null;
    }

    private IEnumerator FSM_Parked()
    {
        foreach (GalaxyFleetRepresentation representation in GalaxyFleetRepresentations)
        {
            representation.SetEnable(false);
        }

        CursorTarget.SpawnFxFleetSelected(false);

        if (Destination != null)
        {
            IViewService viewService = _Services.GetService<IViewService>();

            Diagnostics.Assert(viewService != null);

            if (GalaxyView.Instance != null)
            {
                StarSystemCursorTarget starSystemCursorTarget = GalaxyView.Instance.StarSystemGameObjects[Destination.Index].GetComponent<StarSystemCursorTarget>();
                Diagnostics.Assert(null != starSystemCursorTarget);

                bool parked = false;

                // Retries each frame until the destination system has an orbit slot owned by the
                // fleet's empire. It checks the owner slot first and then the other slots, and the
                // coroutine keeps running until one is found.
                while (parked == false)
                {
                    if (null != starSystemCursorTarget.OwnerSlotCursorTarget && null != starSystemCursorTarget.OwnerSlotCursorTarget.Owner && Fleet.Empire == starSystemCursorTarget.OwnerSlotCursorTarget.Owner)
                    {
                        starSystemCursorTarget.OwnerSlotCursorTarget.AddShipDummy(this);
                        parked = true;
                        break;
                    }

                    foreach (OrbitCursorTarget orbitCursorTarget in starSystemCursorTarget.OtherSlotCursorTargets)
                    {
                        if (Fleet.Empire == orbitCursorTarget.Owner)
                        {
                            orbitCursorTarget.AddShipDummy(this);
                            parked = true;
                            break;
                        }
                    }

                    if (parked == false)
                    {
                        yield return null;
                    }
                }
            }
        }
    }
    #endregion
    #region Event handling
    private void DetectionRadius_PropertyRefreshed(object sender)
    {
        if (Fleet != null)
        {
            // Compares the cached radius with the simulation value, using 0 when the property is
            // absent. Only a change on a sentry fleet with an empire refreshes sentry detection,
            // and the cache is updated on every refresh.
            if(DetectionRadius != Fleet.SimulationObject.GetPropertyValue(SimulationObjectProperties.DetectionRadius, 0f))
            {
                if (Fleet.Empire != null)
                {
                    if (Fleet.IsSentry)
                    {
                        Fleet.Empire.DepartmentOfDefense.RefreshSentryDetection(Fleet);
                    }
                }
            }
            DetectionRadius = Fleet.SimulationObject.GetPropertyValue(SimulationObjectProperties.DetectionRadius, 0f);
        }
    }
    #endregion
    #region Delegates
    public delegate void GalaxyFleetMovementEndEventHandler(object sender, Fleet fleet);
    #endregion
}
