/*
 * Directs the battle camera by building a queue of shots for each battle phase from realization
 * stacks, then playing them one after another and driving the bound camera from the active shot's
 * channels each frame. ComputeShotsSequence fills selectedShots within each phase's time budget,
 * and LateUpdate loads, updates and advances those shots and then adds noise and explosion shake
 * on top of the channel pose. A follow-squadron mode can replace the camera-driving shot
 * (CurrentShot) with a shot built around one chosen squadron while the directed shot
 * (CurrentDirectedShot) keeps running underneath. Load must run before BattleStart, and
 * BattleEnded resets the state that BattleStart asserts.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

// Note about FOV / FrustumPlanes for distance computing :
// http://answers.unity3d.com/questions/361275/cant-convert-world-space-to-viewplane-space.html
// http://answers.unity3d.com/questions/23761/what-is-the-camera-planes-normal-vectors.html

public class Director : _Behaviour, ICameraController
{
    // -------------------------------------------------------------------
    #region Properties

    private string[] followSquadronShotNames;
    /// <summary>
    /// Follow shots found in the shot datatable, in the order their names appear in the registry
    /// value; currentShotIndex indexes this list, not the name array.
    /// </summary>
    private List<Shot> baseFollowShots;
    /// <summary>
    /// Index into baseFollowShots of the follow shot to use; it is cycled by ComputeNextShotIndex
    /// and ComputePreviousShotIndex.
    /// </summary>
    private int currentShotIndex;

    /// <summary>
    /// Set by callers to ask for the follow camera; UpdateFollowSquadron compares it with
    /// FollowSquadronApplied to decide whether to start or stop following.
    /// </summary>
    public bool FollowSquadronRequested { get; set; }
    /// <summary>
    /// True while CurrentShot is a follow shot built by UpdateFollowSquadron rather than the
    /// directed shot.
    /// </summary>
    public bool FollowSquadronApplied { get; set; }
    /// <summary>
    /// Candidate squadrons for the follow camera, with the human player's squadrons first; invalid
    /// entries are removed from it as they are met while searching for targets.
    /// </summary>
    public List<BattleSquadron> AvailableSquadrons { get; set; }
    public bool FollowSquadronAvailable { get; set; }

    /// <summary>
    /// Index into AvailableSquadrons of the followed squadron; -1 means no target has been chosen
    /// yet, so the next request starts at index 0.
    /// </summary>
    public int CurrentTargetedSquadronIndex { get; set; }
    /// <summary>
    /// Tells UpdateFollowSquadron to rebuild the follow shot around the new target on the next
    /// frame.
    /// </summary>
    public bool CurrentTargetedSquadronJustChanged { get; set; }

    /// <summary>
    /// Tells UpdateFollowSquadron to rebuild the follow shot with the newly selected entry of
    /// baseFollowShots.
    /// </summary>
    public bool CurrentShotJustChanged { get; set; }

    /// <summary>
    /// Turning the follow camera on is refused while no squadron is available, but turning it off
    /// is always accepted.
    /// </summary>
    public void RequestFollowSquadron(bool followSquadron)
    {
        if (followSquadron && !FollowSquadronAvailable)
            return;

        FollowSquadronRequested = followSquadron;
    }

    /// <summary>
    /// Steps forward through AvailableSquadrons, wrapping to the start. If no valid squadron
    /// remains, following is both cancelled and marked unavailable, so later requests to follow are
    /// ignored.
    /// </summary>
    public void RequestNextTarget()
    {
        CurrentTargetedSquadronIndex = GetNextSquadronToTargetIndex();
        if (CurrentTargetedSquadronIndex < 0)
        {
            RequestFollowSquadron(false);
            FollowSquadronAvailable = false;
        }
        else
        {
            CurrentTargetedSquadronJustChanged = true;
        }
    }
    /// <summary>
    /// Mirror of RequestNextTarget that steps backward. From the starting index -1 the search
    /// begins at -2, which wraps to the last entry, so the first previous request targets the end
    /// of the list.
    /// </summary>
    public void RequestPreviousTarget()
    {
        CurrentTargetedSquadronIndex = GetPreviousSquadronToTargetIndex();
        if (CurrentTargetedSquadronIndex < 0)
        {
            RequestFollowSquadron(false);
            FollowSquadronAvailable = false;
        }
        else
        {
            CurrentTargetedSquadronJustChanged = true;
        }
    }

    /// <summary>
    /// Only moves the index and raises the flag; UpdateFollowSquadron ends the running follow shot
    /// and builds the new one during LateUpdate.
    /// </summary>
    public void RequestNextShot()
    {
        ComputeNextShotIndex();
        CurrentShotJustChanged = true;
    }
    public void RequestPreviousShot()
    {
        ComputePreviousShotIndex();
        CurrentShotJustChanged = true;
    }
    
    /// <summary>
    /// Called from Load. Reads the follow shot names from the game registry, where several names
    /// may be given separated by ';'. For example, "A;;B;" yields the two names A and B. Names that
    /// are missing from the shot datatable are skipped without a message, so baseFollowShots can be
    /// shorter than the name list.
    /// </summary>
    private void LoadFollowSquadronData()
    {
        FollowSquadronRequested = false;
        FollowSquadronApplied = false;

        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(gameService != null);
        // Load config from game registry
        string shotName = gameService.GameInfo.Registry.GetValue<string>(new StaticString("/View/Views/BattleView/Realization/FollowSquadronShotName"), "Squadron_Follow_Test3");

        // Are we given multiple shots ?
        followSquadronShotNames = shotName.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        
        // Load all shots
        ShotDatatable shotsDatatable = _Datatables.GetDatatable<ShotDatatable>();
        Diagnostics.Assert(shotsDatatable != null);
        baseFollowShots = new List<Shot>();
        Shot tempShot = null;
        for (int i = 0; i < followSquadronShotNames.Length; i++)
        {
            if (shotsDatatable.TryGetValue(followSquadronShotNames[i], out tempShot))
            {
                baseFollowShots.Add(tempShot);
            }
        }

        // Reset 
        CurrentTargetedSquadronJustChanged = false;
        CurrentShotJustChanged = false;
    }

    /// <summary>
    /// Called at the end of BattleStart, after BattleFleets is set, because the squadron list is
    /// built from those fleets.
    /// </summary>
    private void Reset()
    {
        FollowSquadronRequested = false;
        FollowSquadronApplied = false;

        BuildAvailableSquadronsList();
        // -> start as last given shot
        currentShotIndex = 0;
    }

    /// <summary>
    /// Gathers every non-null squadron from the fleets whose owner chain is fully set, and records
    /// the index of the human-owned fleet. If several fleets are human-owned, the last one found is
    /// kept.
    /// </summary>
    private void BuildAvailableSquadronsList()
    {
        AvailableSquadrons = new List<BattleSquadron>();

        int myFleetIndex = -1;
        for (int i = 0; i < BattleFleets.Length; i++)
        {
            // Get fleet
            BattleFleet battleFleet = BattleFleets[i];
            // Fleets with a missing simulation, fleet or empire reference are skipped entirely, so
            // their squadrons are never targets.
            if (battleFleet == null || battleFleet.BattleSimulationFleet == null || battleFleet.BattleSimulationFleet.Fleet == null || battleFleet.BattleSimulationFleet.Fleet.Empire == null)
                continue;
            // Detect fleet owner
            if (battleFleet.BattleSimulationFleet.Fleet.Empire.EmpirePlayerType == Empire.PlayerType.Human)
            {
                // Savage sides should be invariant
                myFleetIndex = i;
            }
            // Add available targets
            for (int j = 0; j < battleFleet.BattleSquadrons.Count; j++)
            {
                // Get squadron
                if (battleFleet.BattleSquadrons[j] == null)
                    continue;
                // Add to list
                AvailableSquadrons.Add(battleFleet.BattleSquadrons[j]);
            }
        }

        // Start by listing my fleet's squadrons
        if (AvailableSquadrons.Count > 0)
        {
            // Only the side matters for ordering. Squadrons whose BattleFleet.Index equals the
            // human fleet index sort first, and every other pair compares as equal. With no human
            // fleet, myFleetIndex stays -1 and the comparator returns 0 for all pairs.
            AvailableSquadrons.Sort(
                delegate(BattleSquadron left, BattleSquadron right)
                {
                    // Savage sides if needed
                    if (left.BattleFleet.Index == myFleetIndex && right.BattleFleet.Index != myFleetIndex)
                        return -1;
                    else if (right.BattleFleet.Index == myFleetIndex && left.BattleFleet.Index != myFleetIndex)
                        return 1;

                    return 0;
                }
            );

            // At least one target !
            FollowSquadronAvailable = true;
            // No squadron is targeted yet; the first RequestNextTarget moves from -1 to index 0,
            // which is one of the player's own squadrons when that player has any.
            CurrentTargetedSquadronIndex = -1;
        }
        else
            // Nuff say
            FollowSquadronAvailable = false;
    }

    /// <summary>
    /// Runs once per LateUpdate before the directed shot is advanced. It first drops a dead target,
    /// then starts or stops the follow shot on a change of request, and finally rebuilds the follow
    /// shot when the target or the shot selection has changed.
    /// </summary>
    private void UpdateFollowSquadron()
    {
        // Nothing to do
        if (FollowSquadronApplied == false && FollowSquadronRequested == false)
            return;

        // First check requested squadron is okay
        UpdateTargetedSquadron();

        // The follow shot is started only once, while it is not yet applied, and only when the
        // current target index points to a living squadron; otherwise the request stays pending
        // for later frames.
        if (FollowSquadronRequested)
        {
            // We are asking for a follow cam around a given squadron
            if (!FollowSquadronApplied && IsCurrentTargetedSquadronStillValid())
            {
                // Start following squadron
                FollowSquadronApplied = true;

                BattleSquadron targetedSquadron = AvailableSquadrons[CurrentTargetedSquadronIndex];
                // The follow shot wraps the selected base shot and binds its "Squadron" actor to
                // the target's transform, so the shot's channels move with that squadron.
                CurrentShot = new RealizationShot(baseFollowShots[currentShotIndex], null, 0.0f);
                CurrentShot.Actors.Add(new RealizationActor("Squadron", targetedSquadron.transform, false));
                
                CurrentShot.Load();
                
                // Cleared so that the rebuild block below does not immediately recreate the shot
                // that was just loaded for this same target.
                CurrentTargetedSquadronJustChanged = false;
            }
        }
        else
        {
            // We are asking to leave the follow cam
            if (FollowSquadronApplied)
            {
                // Leaving follow mode ends the follow shot and hands the camera back to the
                // directed shot, which kept running in the meantime.
                FollowSquadronApplied = false;

                if (CurrentShot != null)
                {
                    // Stop current shot

                    CurrentShot.IsEnded = true;
                    CurrentShot.ProcessEnding();

                    CurrentShot = CurrentDirectedShot;
                }
            }
        }

        // Next, continue with follow squadron cam
        if (FollowSquadronApplied)
        {
            // Either flag rebuilds the shot: the old follow shot is ended first so that its ending
            // logic runs before the replacement is loaded.
            if (CurrentTargetedSquadronJustChanged || CurrentShotJustChanged)
            {
                // First close current shot if any
                if (CurrentShot != null)
                {
                    CurrentShot.IsEnded = true;
                    CurrentShot.ProcessEnding();
                }

                // Then start new one
                BattleSquadron targetedSquadron = AvailableSquadrons[CurrentTargetedSquadronIndex];
                CurrentShot = new RealizationShot(baseFollowShots[currentShotIndex], null, 0.0f);
                CurrentShot.Actors.Add(new RealizationActor("Squadron", targetedSquadron.transform, false));
                
                CurrentShot.Load();
                
                // Both flags are consumed here, so one change request causes exactly one rebuild.
                CurrentTargetedSquadronJustChanged = false;
                CurrentShotJustChanged = false;
            }
        }
    }
    
    /// <summary>
    /// Returns false for the -1 "no target" index as well as for an index past the end of a list
    /// that has shrunk.
    /// </summary>
    private bool IsCurrentTargetedSquadronStillValid()
    {
        if (0 > CurrentTargetedSquadronIndex || CurrentTargetedSquadronIndex >= AvailableSquadrons.Count)
            return false;
        
        BattleSquadron squadron = AvailableSquadrons[CurrentTargetedSquadronIndex];

        return IsSquadronValid(squadron);
    }

    /// <summary>
    /// A squadron counts as alive only if some of its ships are neither dead nor already being
    /// destroyed. For example, 3 alive with 3 being destroyed gives 0 and is rejected, so the
    /// camera does not lock onto a squadron that is about to vanish.
    /// </summary>
    private bool IsSquadronValid(BattleSquadron squadron)
    {
        // Null (fail)
        if (squadron == null)
            return false;
        
        // Empty squadron
        if (squadron.SubShipsAliveCount == 0)
            return false;

        // Squadron about to be empty
        if (squadron.SubShipsAliveCount - squadron.SubShipsBeingDestroyedCount <= 0)
            return false;

        return  true;
    }

    /// <summary>
    /// Removes the current target from the list when it is no longer valid and asks for the next
    /// one; if none is left, RequestNextTarget turns following off and marks it unavailable.
    /// </summary>
    private void UpdateTargetedSquadron()
    {
        if (!IsCurrentTargetedSquadronStillValid())
        {
            // Remove from list
            if (0 <= CurrentTargetedSquadronIndex && CurrentTargetedSquadronIndex < AvailableSquadrons.Count)
                AvailableSquadrons.RemoveAt(CurrentTargetedSquadronIndex);
            // Try to load a valid target
            RequestNextTarget();
        }
    }

    /// <summary>
    /// Searches forward from the current target with wrap-around, removing invalid squadrons from
    /// AvailableSquadrons as they are met. The loop ends on the first valid squadron or when the
    /// list has been emptied, in which case -1 is returned.
    /// </summary>
    private int GetNextSquadronToTargetIndex()
    {
        int foundIndex = -1;

        bool foundNewTarget = false;
        // From the starting value -1 this is 0, so the first search begins at the head of the
        // list.
        int nextIndex = CurrentTargetedSquadronIndex + 1;
        while (!foundNewTarget)
        {
            // Nothing to do if there s no more target available
            if (AvailableSquadrons.Count == 0)
                break;
            
            // Careful if we reach end of list
            if (nextIndex >= AvailableSquadrons.Count)
                nextIndex = 0;
            
            // When the previous step removed an element, nextIndex may now equal Count; the wrap
            // check above has already reset it to 0 in that case.
            BattleSquadron nextSquadron = AvailableSquadrons[nextIndex];
            
            if (!IsSquadronValid(nextSquadron))
            {
                // Remove from available targets
                AvailableSquadrons.RemoveAt(nextIndex);
            }
            else
            {
                // We found a target
                foundIndex = nextIndex;
                foundNewTarget = true;
            }
            
            nextIndex++;
        }
        
        return foundIndex;
    }

    /// <summary>
    /// Backward counterpart of GetNextSquadronToTargetIndex, wrapping from below 0 to the last
    /// entry and removing invalid squadrons in the same way.
    /// </summary>
    private int GetPreviousSquadronToTargetIndex()
    {
        int foundIndex = -1;
        
        bool foundNewTarget = false;
        int nextIndex = CurrentTargetedSquadronIndex - 1;
        while (!foundNewTarget)
        {
            // Nothing to do if there s no more target available
            if (AvailableSquadrons.Count == 0)
                break;

            // Careful if we reach start of list
            if (nextIndex < 0)
                nextIndex = AvailableSquadrons.Count - 1;
            
            // RemoveAt shifts later elements down; the index still decreases by one after a
            // removal.
            BattleSquadron nextSquadron = AvailableSquadrons[nextIndex];
            
            if (!IsSquadronValid(nextSquadron))
            {
                // Remove from available targets
                AvailableSquadrons.RemoveAt(nextIndex);
            }
            else
            {
                // We found a target
                foundIndex = nextIndex;
                foundNewTarget = true;
            }
            
            nextIndex--;
        }
        
        return foundIndex;
    }

    /// <summary>
    /// Cyclic increment. For example, with 3 follow shots, index 2 moves to 0.
    /// </summary>
    private void ComputeNextShotIndex()
    {
        // Find shot index to use for next shot
        currentShotIndex++;
        if (currentShotIndex >= baseFollowShots.Count)
            currentShotIndex = 0;
    }
    /// <summary>
    /// Cyclic decrement. For example, with 3 follow shots, index 0 moves to 2.
    /// </summary>
    private void ComputePreviousShotIndex()
    {
        // Find shot index to use for previous shot
        currentShotIndex--;
        if (currentShotIndex < 0)
            currentShotIndex = baseFollowShots.Count - 1;
    }

    #endregion
    

    // -------------------------------------------------------------------
    #region Variables

    public float nearPlane = 10f;
    /// <summary>
    /// Reported through FarClipPlane and NearClipPlane.
    /// </summary>
    public float farPlane = 100000f;

    public int Seed = -1;

    /// <summary>
    /// Inspector-assigned assets for the stacks. Load itself fills the stack table from the
    /// "RealizationEvent" repository.
    /// </summary>
    public List<TextAsset> RealizationStackAssets = new List<TextAsset>();

    public float PositionNoiseFactor = 1f;
    /// <summary>
    /// Per-axis scale applied to the accumulated noise when it is turned into Euler angles. The
    /// default Z of 0 means noise never adds roll.
    /// </summary>
    public Vector3 RotationNoiseFactor = new Vector3(0.2f, 0.15f, 0f);

    /// <summary>
    /// The camera field of view is divided by this and clamped to 0..1 before the result is looked
    /// up in NoiseMultiplierByFov.
    /// </summary>
    public float FovMaximal = 80.0f;
    /// <summary>
    /// With the default curve, a normalized FOV of 0 doubles the noise and 1 halves it. For
    /// example, FOV 40 over a maximum of 80 gives 0.5 and a factor of 1.25.
    /// </summary>
    public AnimationCurve NoiseMultiplierByFov = AnimationCurve.Linear(0f, 2f, 1f, 0.5f);
    
    /// <summary>
    /// Multiplier applied to the shake power on each FixedUpdate step. At 0.9, a power of 150 falls
    /// below the 0.1 cutoff after about 70 steps.
    /// </summary>
    public float ShakePowerDrag = 0.9f;

    public float ExplosionImpulse = 100.0f;
    public float ExplosionDistanceMax = 10000.0f;
    /// <summary>
    /// Maps distance divided by ExplosionDistanceMax to a power factor; the default is linear from
    /// 1 at the camera to 0 at the maximum distance.
    /// </summary>
    public AnimationCurve ExplosionDistanceAttenuation = AnimationCurve.Linear(0, 1f, 1f, 0f);

    #endregion
    // -------------------------------------------------------------------
    #region Variables - Realization Assets & Parameters

    public BattleFleet[] BattleFleets { get; private set; }

    // Current play sequence of realization objects
    private Datatable<RealizationActor> realizationActorDatatable = new Datatable<RealizationActor>();
    
    // Current stack of shot sequences
    private Datatable<RealizationStack> realizationStackDatatable = new Datatable<RealizationStack>();
    
    // Current selected realization shots
    private List<RealizationShot> selectedShots = new List<RealizationShot>();
    
    // Current selected realization shot index
    private int currentShot = -1;
    /// <summary>
    /// The shot whose channels drive the camera; it is the follow shot while following and
    /// otherwise the directed shot.
    /// </summary>
    public RealizationShot CurrentShot { get; set; }
    /// <summary>
    /// The shot taken from selectedShots at index currentShot; it keeps updating even while a
    /// follow shot drives the camera.
    /// </summary>
    public RealizationShot CurrentDirectedShot { get; set; }
    
    #endregion
    // -------------------------------------------------------------------
    #region Variables - Camera

    private Camera camera;
    public Camera Camera { get { return camera; } private set { camera = value; } }
    /// <summary>
    /// Null while no camera is bound.
    /// </summary>
    public Transform Transform { get { return null != camera ? camera.transform : null; } }
    
    /// <summary>
    /// Reported through FieldOfView.
    /// </summary>
    public float fieldOfView = 0f;

    public float FarClipPlane { get { return farPlane; ; } }
    public float FieldOfView { get { return fieldOfView; } }
    public float NearClipPlane { get { return nearPlane; } }
    
    #endregion
    // -------------------------------------------------------------------
    #region Variables - Time

    private float lastPhaseProductionOverhead = 0.0f;
    
    #endregion
    // -------------------------------------------------------------------
    #region Variables - Transforms

    private Transform fleetsCenter;
    
    /// <summary>
    /// Transforms of the randomly chosen squadron on each side, referenced by the
    /// "MyRandomSquadron" and "OtherRandomSquadron" actors.
    /// </summary>
    private Transform myRandomSquadronTransform;
    private Transform otherRandomSquadronTransform;
    
    #endregion
    // -------------------------------------------------------------------
    #region Variables - Misc

    private StaticString currentStackFilter;

    /// <summary>
    /// Timer 1 of the time service, set in Load; its Delta advances the shots and scales the noise
    /// in LateUpdate.
    /// </summary>
    private Timer battleTimer = null;
    /// <summary>
    /// Created in BattleStart and passed to every stack so that the stacks share one random
    /// sequence.
    /// </summary>
    private System.Random randomSequencer = null;
    
    #endregion
    // -------------------------------------------------------------------
    #region Constants

    // Percentage of battle squadron target (versus single battle ship)
    public static float SquadronEventsRatio = 0.33f;

    #endregion
    // -------------------------------------------------------------------
    #region Variables - Realization shot : Noise

    private float noiseImpulsePower = 3.0f;
    /// <summary>
    /// Limit on the length of currentNoise, relative to the current noise power, beyond which
    /// outward impulses are turned around in FixedUpdate.
    /// </summary>
    private float noiseMax = 1.0f;
    
    /// <summary>
    /// Decay applied to the accumulated noise velocity on each FixedUpdate step before the new
    /// impulse is added.
    /// </summary>
    private float noiseDrag = 0.99f;

    /// <summary>
    /// Noise offset added to the camera; LateUpdate integrates noiseAccumulation into it, and
    /// FixedUpdate zeroes it when noise is off.
    /// </summary>
    private Vector3 currentNoise = Vector3.zero;
    private Vector3 noiseImpulse = Vector3.zero;
    /// <summary>
    /// Decaying sum of random impulses, used as the rate at which currentNoise changes.
    /// </summary>
    private Vector3 noiseAccumulation = Vector3.zero;

    /// <summary>
    /// Set from the shot's "Noise" channel; below 0.1 the noise is switched off and reset.
    /// </summary>
    private float currentNoisePower = 0.0f;

    #endregion
    // -------------------------------------------------------------------
    #region Variables - Realization shot : Shake

    // Current shake (explosion impulse) vector
    private Vector3 currentShake = Vector3.zero;
    /// <summary>
    /// Set by Explosion and decayed by ShakePowerDrag in FixedUpdate, which turns it into a random
    /// currentShake offset.
    /// </summary>
    private float currentShakePower = 0.0f;

    #endregion
    // -------------------------------------------------------------------
    #region Variables - Realization shot : Sound

    // Current sound listener opening angle
    private float currentSoundListenerAngle = 0;

    #endregion
    // -------------------------------------------------------------------
    #region Properties

    public bool IsInitialized { get; private set; }

    #endregion
    // -------------------------------------------------------------------
    #region Statistics

    public static int SelectedEventsCount;
    /// <summary>
    /// Counters reset in BattleStart and incremented through SelectBattleEvent, which gives the
    /// share of selected events tied to squadrons.
    /// </summary>
    public static int SelectedSquadronEventsCount;

    public static void SelectBattleEvent(bool isLinkedToSquadron)
    {
        SelectedEventsCount++;
        if (isLinkedToSquadron)
            SelectedSquadronEventsCount++;
    }

    #endregion

    #region Behaviour

    /// <summary>
    /// Cancels the current realization.
    /// </summary>
    public void CancelCurrentRealization()
    {
        // Clearing the overhead makes the next ComputeShotsSequence start its phase at time 0.
        // Only shots after the one now playing are removed. For example, with currentShot 2 and 6
        // shots, indices 3 to 5 are dropped; with currentShot -1, every queued shot is dropped.
        lastPhaseProductionOverhead = 0.0f;
        int removeAfterIndex = currentShot + 1;
        if (removeAfterIndex < selectedShots.Count)
            selectedShots.RemoveRange(removeAfterIndex, selectedShots.Count - removeAfterIndex);
    }

    /// <summary>
    /// Appends shots to selectedShots until their total duration covers the phase. Times are
    /// relative to the phase start, and any overrun is carried into the next phase through
    /// lastPhaseProductionOverhead.
    /// </summary>
    public void ComputeShotsSequence(BattlePhase phase)
    {
        if (phase == null)
        {
            Diagnostics.LogError("[Director] ComputeShotsSequence: Phase is null, we cannot find some sequence");
            return;
        }

        // Refreshes which squadrons are alive and removes the random-squadron actors for sides
        // that have none, without choosing new random squadrons.
        UpdateRandomSquadrons(false);

        // Starts after the overrun of the previous phase. For example, if the last shot ran 3
        // seconds past the phase end, this phase's first shot is placed at time 3.
        float currentTime = lastPhaseProductionOverhead;
        float endTime = phase.Duration;
        // For example, a 30 second phase with 3 rounds gives rounds of 10 seconds; without a
        // simulation the whole phase counts as one round.
        float roundDuration = phase.Duration;
        if (phase.Simulation != null)
            roundDuration = endTime / phase.Simulation.NumberOfRounds;

        UpdateRealizationEventsPriority(RealizationStack.RealizationDelay.Phase);

        float lastRoundTime = 0.0f;
        bool specificStackFilterApplied = false;
        // The loop ends when time reaches endTime, when the stack for the current filter is
        // missing, or when even the default stack yields no shot.
        while (currentTime < endTime)
        {
            // Apply duration to the actual round
            while (currentTime - lastRoundTime > roundDuration)
            {                
                // Applies one round-level priority update for each full round that currentTime has
                // passed. The comparison is strict, so a time of exactly 10 with 10 second rounds
                // does not yet trigger an update.
                UpdateRealizationEventsPriority(RealizationStack.RealizationDelay.Round);
                lastRoundTime += roundDuration;
            }

            // Apply stack from phase GUI filter
            if (!specificStackFilterApplied)
            {
                // The phase's own stack choice for this time is used unless a fallback to the
                // default stack is in force; an empty name keeps the previous filter.
                StaticString localStackFilter = phase.Realization.GetRealizationStackNameByTime(currentTime);
                if (!string.IsNullOrEmpty(localStackFilter))
                    currentStackFilter = localStackFilter;
            }
            
            // Fecth current stack
            RealizationStack stack;
            // currentStackFilter is a field, so the stack chosen at the end of one phase carries
            // over into the next one.
            if (!realizationStackDatatable.TryGetValue(currentStackFilter, out stack))
            {
                Diagnostics.LogError("[Director] ComputeShotsSequence: Director has no priority Stack for " + currentStackFilter + " type");
                break;
            }
            
            // Order shots
            stack.Sort();
            
            // Get the next choosen shot sequence
            RealizationShot realizationShot = null;
            // The stack chooses a shot for the current time using the phase's absolute time window
            // and its battle events.
            if (stack.TryGetShot(currentTime, phase.StartTime, phase.StartTime + phase.Duration, phase.BattleEvents, out realizationShot))
            {
                // Update usage statistics
                realizationShot.Shot.Occurence++;
                // The usage counters are stored on the shared Shot object, so they persist across
                // phases.
                realizationShot.Shot.LastUsedTimer = DateTime.Now.Ticks;

                // The clock advances by the shot's own duration, so shots are placed back to back.
                currentTime += realizationShot.EndTime - realizationShot.StartTime;
                
                selectedShots.Add(realizationShot);

                // Done with filter, if we had any
                specificStackFilterApplied = false;
            }
            else
            {
                // Detect failure
                if (currentStackFilter != phase.Realization.DefaultRealizationStackName)
                {
                    // Retry with default stack
                    currentStackFilter = phase.Realization.DefaultRealizationStackName;
                    // Setting this flag stops the next iteration from restoring the phase's stack
                    // name, so the retry really uses the default stack. After a successful pick,
                    // the flag is cleared again.
                    specificStackFilterApplied = true;
                }
                else
                {
                    // Could not build next shot, don't try anymore for this phase
                    Diagnostics.LogWarning("[Director] ComputeShotSequence: cannot find any event or sequence for time (" + currentTime + ").", "Breaking and waiting for next phase...");
                    break;
                }
            }
        }
        
        // Positive when the last shot overran the phase end; the next call starts from this value.
        lastPhaseProductionOverhead = currentTime - endTime;
    }

    #endregion

    #region ICameraController

    public void OnBindCamera(Camera camera)
    {
        this.camera = camera;
    }

    public void OnUnbindCamera()
    {
        camera = null;
    }

    /// <summary>
    /// Left empty; the camera is positioned in LateUpdate instead.
    /// </summary>
    public void OnUpdateCamera()
    {
    }

    #endregion

    #region _Behaviour

    /// <summary>
    /// Coroutine that prepares the director before any battle: it takes timer 1, creates the
    /// fleets-center object, loads every realization stack and the follow-shot data, then yields
    /// once.
    /// </summary>
    public System.Collections.IEnumerator Load()
    {
        // Timer 1 supplies the delta that advances the shots and the camera noise.
        battleTimer = _Services.GetService<ITimeService>().Timers[1];
        
        // Load visual
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(gameService != null);

        // Load ratio from game registry
        SquadronEventsRatio = gameService.GameInfo.Registry.GetValue<float>(new StaticString("/View/Views/BattleView/Realization/SquadronRealizationEventsRatio"), 0.33f);

        // Init actors (FleetUtil, Sequence)
        GameObject fleetsCenterGO = new GameObject("BattleFleets' center");
        // The fleets-center object is parented to the director at its local origin;
        // UpdateFleetsCenter later moves it and resizes its BoxCollider.
        this.fleetsCenter = fleetsCenterGO.transform;
        this.fleetsCenter.parent = this.gameObject.transform;
        this.fleetsCenter.localPosition = Vector3.zero;
        this.fleetsCenter.localRotation = Quaternion.identity;

        // Fills the stack table from the "RealizationEvent" repository; the table keys are the
        // stack names that ComputeShotsSequence looks up.
        realizationStackDatatable.DeserializeFromTargetRepository<RealizationStack>("RealizationEvent");
        RealizationStack[] stacks = realizationStackDatatable.GetValues();
        
        for (int i = 0; i < stacks.Length; i++)
        {
            stacks[i].Load();
        }

        // Puts the fields into the state that BattleStart asserts.
        currentShot = -1;
        lastPhaseProductionOverhead = 0.0f;
        IsInitialized = false;

        // Init farward camera animations
        LoadFollowSquadronData();

        yield return null;
    }

    /// <summary>
    /// Registers the camera actors for this battle, hands them to every stack, and enables
    /// LateUpdate. The asserts require that BattleEnded has cleared the previous battle's actors,
    /// shots and time overhead.
    /// </summary>
    public void BattleStart(BattleFleet[] battleFleets, int mainIndex)
    {
        // The selection statistics cover one battle.
        SelectedEventsCount = 0;
        SelectedSquadronEventsCount = 0;

        Diagnostics.Assert(null != battleFleets);
        Diagnostics.Assert(0 < battleFleets.Length);
        Diagnostics.Assert(0 <= mainIndex);
        Diagnostics.Assert(mainIndex < battleFleets.Length);
        Diagnostics.Assert(this.realizationActorDatatable.Count == 0);
        Diagnostics.Assert(selectedShots.Count == 0);
        Diagnostics.Assert(currentShot == -1);
        Diagnostics.Assert(lastPhaseProductionOverhead == 0);

        BattleFleets = battleFleets;

        // Add key actors
        this.realizationActorDatatable.Add("Fleets", new RealizationActor("Fleets", this.fleetsCenter, false));
        this.realizationActorDatatable.Add("MyFleet", new RealizationActor("MyFleet", battleFleets[mainIndex].Pivot, battleFleets[mainIndex].BattleSpline.IsRightSided));
        // Picks the opposing fleet when there are two: main index 0 gives 1, and main index 1
        // gives 0.
        int otherFleetIndex = (mainIndex + 1) %2;
        this.realizationActorDatatable.Add("OtherFleet", new RealizationActor("OtherFleet", battleFleets[otherFleetIndex].Pivot, battleFleets[otherFleetIndex].BattleSpline.IsRightSided));

        this.realizationActorDatatable.Add("MySquadrons", new RealizationActor("MySquadrons", battleFleets[mainIndex].SquadronsCenter, false));
        this.realizationActorDatatable.Add("OtherSquadrons", new RealizationActor("OtherSquadrons", battleFleets[otherFleetIndex].SquadronsCenter, false));

        // Fleet bounds are refreshed first because UpdateFleetsCenter reads the fleets'
        // BoxColliders.
        UpdateFleetsBounds();
        UpdateFleetsCenter();

        // These entries may start with null transforms; UpdateRandomSquadrons then replaces them
        // with a real squadron or removes them.
        this.realizationActorDatatable.Add("MyRandomSquadron", new RealizationActor("MyRandomSquadron", myRandomSquadronTransform, false));
        this.realizationActorDatatable.Add("OtherRandomSquadron", new RealizationActor("OtherRandomSquadron", otherRandomSquadronTransform, false));

        UpdateRandomSquadrons();

        // Init of random sequencer
        randomSequencer = new System.Random();

        // Init all the sequences with actors
        RealizationStack[] stacks = realizationStackDatatable.GetValues();
        for (int i = 0; i < stacks.Length; i++)
        {
            // Every stack receives the same actor table, main fleet index and random source.
            stacks[i].BattleStart(this.realizationActorDatatable, mainIndex, randomSequencer);
        }

        // Apply priority before first sequence
        UpdateRealizationEventsPriority(RealizationStack.RealizationDelay.Battle);

        // Ready to update realizations
        IsInitialized = true;

        // Follow squadron
        Reset();
    }

    /// <summary>
    /// Stops LateUpdate from driving the camera and clears the per-battle state, so the asserts in
    /// the next BattleStart hold.
    /// </summary>
    public void BattleEnded()
    {
        // Stop Update des Realizations
        IsInitialized = false;
        
        // Misc
        currentShot = -1;
        lastPhaseProductionOverhead = 0;

        // Clear actors and sequences and stuff
        this.realizationActorDatatable.Clear();
        selectedShots.Clear();
        // An empty array rather than null, so loops over BattleFleets simply do nothing after the
        // battle.
        BattleFleets = new BattleFleet[0];
    }
    #endregion

    #region Shots

    /// <summary>
    /// Sets, rather than adds to, the shake power, so the latest explosion in range decides the
    /// shake. Explosions outside the view frustum or beyond ExplosionDistanceMax have no effect.
    /// For example, power 2 at a distance of 2500 with a maximum of 10000 gives a ratio of 0.25, a
    /// factor of 0.75 on the default curve, and a shake power of 1.5 × 100 = 150.
    /// </summary>
    public void Explosion(Vector3 position, float power)
    {
        // Sanity check
        if (enabled == false || Camera == null)
            return;

        // Don't apply shake if we are outside camera frustum ...
        Plane[] cameraFrustumPlanes = GeometryUtility.CalculateFrustumPlanes(Camera);
        if (cameraFrustumPlanes != null)
        {
            // The explosion is tested as a 1 unit box around its position against the camera's six
            // frustum planes.
            if (false == GeometryUtility.TestPlanesAABB(cameraFrustumPlanes, new Bounds(position, Vector3.one)))
            {
                // Not in FOV, don't bother with the noise
                return;
            }

            // Find distance from camera
            float distance = Vector3.Distance(Camera.transform.position, position);
            if (distance < ExplosionDistanceMax)
            {
                // Apply distance attenuation
                power *= ExplosionDistanceAttenuation.Evaluate(distance / ExplosionDistanceMax);
                currentShakePower = power * ExplosionImpulse;
            }
        }
    }

    /// <summary>
    /// Same as Explosion; the position and power are forwarded unchanged.
    /// </summary>
    public void Shake(Vector3 position, float power)
    {
        Explosion(position, power);
    }

    /// <summary>
    /// Gets the currently directed shot.
    /// </summary>
    /// <returns>The current directed shot.</returns>
    public RealizationShot GetCurrentShot()
    {
        // Returns null before the first shot has started, while currentShot is still -1.
        if (selectedShots.Count > 0 && currentShot >= 0)
            return selectedShots[currentShot];

        return null;
    }

    #endregion

    #region Behaviour

    /// <summary>
    /// Uses fixed steps so that noise impulses and shake decay run at a rate independent of frame
    /// time; LateUpdate applies the results to the camera.
    /// </summary>
    protected virtual void FixedUpdate()
    {
        // Update noise *impulse pushes* in fixedupdate, don't use deltaTime (etc...)

        // No noise required ?
        if (currentNoisePower < 0.1f)
        {
            noiseAccumulation = Vector3.zero;
            currentNoise = Vector3.zero;
        }
        else
        {
            // Field of View attenuation
            float fovNormalized = Mathf.Clamp01(camera.fov / FovMaximal);
            float fovNoiseMultiplier = NoiseMultiplierByFov.Evaluate(fovNormalized);
            
            // Find noise impulse
            noiseImpulse = UnityEngine.Random.insideUnitSphere;

            // Filter noise vector based on current noise
            noiseImpulse *= noiseImpulsePower * currentNoisePower * fovNoiseMultiplier;
            
            // If the noise offset is longer than noiseMax times the noise power and the new
            // impulse points outward, away from the origin, the impulse is reversed, so the offset
            // is pushed back toward the origin.
            bool maxNoise = (noiseMax * currentNoisePower) < currentNoise.magnitude;
            bool negativeDot = (Vector3.Dot(noiseImpulse, -currentNoise) < 0.0f);
            if (negativeDot && maxNoise)
            {
                // InterMax : ignore axis that forces us outside limits
                // InterDirection : don't go back in the same direction
                noiseImpulse *= -1;
            }
            
            // Update current noise
            noiseAccumulation *= noiseDrag;
            // The impulse goes into the decaying velocity rather than the offset itself, which
            // smooths the motion.
            noiseAccumulation += noiseImpulse;
        }

        // No Shake required ?
        if (currentShakePower < 0.1f)
        {
            currentShake = Vector3.zero;
        }
        else
        {
            // Apply shake
            Vector3 shakeVector = UnityEngine.Random.insideUnitSphere;
            // Each step picks a new random direction within the unit sphere, scaled by the
            // decaying power, so the camera jitters rather than drifts.
            currentShake = shakeVector * currentShakePower;
            
            // Next...
            currentShakePower *= ShakePowerDrag;
        }
    }

    /// <summary>
    /// Runs after the other scripts have updated. It advances the follow and directed shots, writes
    /// the channel values to the camera, and then adds noise and shake on top.
    /// </summary>
    protected virtual void LateUpdate()
    {
        // Nothing plays until BattleStart has run and ComputeShotsSequence has queued at least one
        // shot.
        if (!IsInitialized || selectedShots.Count == 0)
            return;

        // Follow dev stuffs ? Process and video overrideing
        UpdateFollowSquadron();

        // We need to perform shot starting stuff
        if (currentShot < 0)
        {
            // On the first frame with shots, the first queued shot is loaded; it only becomes the
            // camera shot if follow mode is not active.
            UpdateFleetsBounds();

            // Start first shot
            currentShot = 0;
            
            CurrentDirectedShot = selectedShots[currentShot];
            CurrentDirectedShot.Load();

            if (!FollowSquadronApplied)
                CurrentShot = CurrentDirectedShot;
        }

        // Progress always follows the directed shot, even while a follow shot drives the camera.
        RealizationShot activeRealizationShot = CurrentDirectedShot;

        // When the last queued shot has ended and no next shot exists yet, it stays current, and
        // ProcessEnding is called again on each frame until more shots are queued.
        if (activeRealizationShot.IsEnded)
        {
            activeRealizationShot.ProcessEnding();

            // Start the next shot
            if (currentShot + 1 < selectedShots.Count)
            {
                // Before each new shot, the bounds and the random squadrons are refreshed so that
                // its actors point at current positions and living squadrons.
                UpdateFleetsBounds();
                UpdateRandomSquadrons();

                currentShot++;
                activeRealizationShot = selectedShots[currentShot];
                CurrentDirectedShot = activeRealizationShot;
                CurrentDirectedShot.Load();

                if (!FollowSquadronApplied)
                    CurrentShot = CurrentDirectedShot;
            }
        }
        
        // The fleets center is recomputed on every frame, because the "Fleets" actor follows it.
        UpdateFleetsCenter();

        // The directed shot is always updated; the camera shot is updated separately only when it
        // is a different object, so no shot is updated twice.
        try
        {
            // Update current shot
            CurrentDirectedShot.Update(battleTimer.Delta);

            // Update current shot
            if (CurrentShot != CurrentDirectedShot)
                CurrentShot.Update(battleTimer.Delta);
        }
        catch (Exception e)
        {
            throw e;
        }

        //-------------------------
        // Apply Camera Channels
        //-------------------------
        UpdateCameraChannel();
        //-------------------------
        // Apply Shake
        //-------------------------

        currentNoise += noiseAccumulation * battleTimer.Delta;

        // Apply Shake Noise
        camera.transform.position += (currentNoise * PositionNoiseFactor + currentShake);
        // Apply Rotation Noise
        camera.transform.eulerAngles += Vector3.Scale(currentNoise, RotationNoiseFactor);
    }

    #endregion

    #region Utils
    
    /// <summary>
    /// Updates the realization events priorities.
    /// </summary>
    private void UpdateRealizationEventsPriority(RealizationStack.RealizationDelay delay)
    {
        // Forwards the delay level (Battle, Phase or Round) to every stack so that each one can
        // adjust its priorities.
        RealizationStack[] stacks = realizationStackDatatable.GetValues();
        for (int i = 0; i < stacks.Length; i++)
        {
            stacks[i].UpdatePriority(delay);
        }
    }
    private void UpdateFleetsBounds()
    {
        // Update bounds
        for (int i = 0; i < BattleFleets.Length; i++)
        {
            BattleFleets[i].UpdateBounds();
        }
    }

    /// <summary>
    /// Moves and resizes the fleets-center object to cover every fleet whose pivot has a
    /// BoxCollider of nonzero size. No fleet gives a zero box at the origin, one fleet gives a copy
    /// of its box and facing, and several fleets give a box around all of them.
    /// </summary>
    private void UpdateFleetsCenter()
    {
        // The collider is added on first use and kept afterwards.
        BoxCollider fleetCollider = fleetsCenter.GetComponent<BoxCollider>();
        if (null == fleetCollider)
        {
            fleetCollider = fleetsCenter.gameObject.AddComponent<BoxCollider>();
        }
        
        // Compute Fleets center and size
        BoxCollider[] fleetBB = new BoxCollider[BattleFleets.Length];
        Vector3 allFleetsCenter = Vector3.zero;

        for (int i = 0; i < BattleFleets.Length; i++)
        {
            fleetBB[i] = BattleFleets[i].Pivot.GetComponent<BoxCollider>();

            // The centroid sums the pivot positions, while the single-fleet and bounds cases use
            // collider bounds.
            if (null != fleetBB[i] && fleetBB[i].size != Vector3.zero)
                allFleetsCenter += BattleFleets[i].Pivot.position;
        }

        List<BoxCollider> fleetBBList = new List<BoxCollider>();
        foreach (BoxCollider foo in fleetBB)
        {
            if (null != foo && foo.size != Vector3.zero)
                fleetBBList.Add(foo);
        }

        // No Fleet...
        if (fleetBBList.Count == 0)
        {
            fleetCollider.size = Vector3.zero;
            fleetCollider.center = Vector3.zero;
            fleetsCenter.position = fleetCollider.center;
            fleetsCenter.forward = Vector3.forward;
        }
        // Only one fleet ...
        else if (fleetBBList.Count == 1)
        {
            fleetCollider.size = fleetBBList[0].size;
            fleetCollider.center = Vector3.zero;
            fleetsCenter.forward = fleetBBList[0].transform.forward;
            // The position is the world-space center of that fleet's collider bounds, which can
            // differ from its pivot.
            fleetsCenter.position = fleetBBList[0].bounds.center;
        }
        // Centroid
        else
        {
            // Center
            fleetsCenter.position = allFleetsCenter / fleetBBList.Count;

            // Size
            Bounds holderBB = new Bounds(fleetsCenter.position, Vector3.zero);

            // The box starts with zero size at the centroid, so the centroid is always inside it.
            // For example, pivots at (0,0,0) and (100,0,0) start the box at (50,0,0), and it then
            // grows to enclose both fleets' bounds.
            for (int i = 0; i < fleetBBList.Count; i++)
            {
                holderBB.Encapsulate(fleetBBList[i].bounds);
            }
            fleetCollider.size = new Vector3(holderBB.size.x, holderBB.size.y, holderBB.size.z);
            fleetCollider.center = Vector3.zero;
            fleetsCenter.forward = Vector3.forward;
            // The final position is the box center, which can differ from the centroid used to
            // seed the box.
            fleetsCenter.position = holderBB.center;
        }

        // Release
        fleetBBList.Clear();
        fleetBBList = null;
    }

    /// <summary>
    /// Updates the random squadrons transform if required
    /// </summary>
    private void UpdateRandomSquadrons(bool selectRandomSquadron = true)
    {
        // For all battle fleets
        for (int i = 0; i < BattleFleets.Length; i++)
        {
            // Get fleet
            BattleFleet battleFleet = BattleFleets[i];
            // The fleet side is taken from whether its owning empire is human, and fleets with an
            // incomplete owner chain are ignored.
            if (battleFleet == null || battleFleet.BattleSimulationFleet == null || battleFleet.BattleSimulationFleet.Fleet == null || battleFleet.BattleSimulationFleet.Fleet.Empire == null)
                continue;
            // Detect fleet owner
            bool isMine = (battleFleet.BattleSimulationFleet.Fleet.Empire.EmpirePlayerType == Empire.PlayerType.Human);

            // Get squadron list
            List<BattleSquadron> availableSquadrons = new List<BattleSquadron>();
            // Only squadrons with a remaining quantity above zero are candidates.
            for (int j = 0; j < battleFleet.BattleSquadrons.Count; j++)
            {
                // Get squadron
                if (battleFleet.BattleSquadrons[j] == null)
                    continue;

                // Check status
                if (battleFleet.BattleSquadrons[j].BattleSimulationSubShip.RemainingQuantity <= 0)
                    continue;
                else
                    availableSquadrons.Add(battleFleet.BattleSquadrons[j]);
            }

            // A side with no living squadron loses its random-squadron actor, whether or not a new
            // selection was requested.
            if (availableSquadrons.Count == 0)
            {
                // No transform (and one fleet at least don't have any)
                SetRandomSquadronTransform(null, isMine);
                // When called with false, only removals of dead sides happen, and existing choices
                // are kept.
                continue;
            }

            // Skip random squadron selection
            if (!selectRandomSquadron)
                continue;

            // Random index
            int uniqueIndex = UnityEngine.Random.Range(0, availableSquadrons.Count);
            // Apply random selection
            SetRandomSquadronTransform(availableSquadrons[uniqueIndex].transform, isMine);
        }
    }

    /// <summary>
    /// Sets the random squadron transform.
    /// </summary>
    /// <param name="transform">The transform.</param>
    /// <param name="isMine">if set to <c>true</c> [is mine].</param>
    private void SetRandomSquadronTransform(Transform transform, bool isMine)
    {
        // Null removes the actor for that side but leaves the stored transform field unchanged. A
        // non-null transform is stored, and the actor is added or replaced by a new
        // RealizationActor.
        if (transform == null)
        {
            if (isMine)
            {
                // Remove "action" actor
                if (realizationActorDatatable.Contains("MyRandomSquadron"))
                    this.realizationActorDatatable.Remove("MyRandomSquadron");
            }
            else
            {
                // Remove "action" actor
                if (realizationActorDatatable.Contains("OtherRandomSquadron"))
                    this.realizationActorDatatable.Remove("OtherRandomSquadron");
            }
        }
        else
        {
            if (isMine)
            {
                // Set reference position
                myRandomSquadronTransform = transform;

                // Update "action" Actor
                if (!realizationActorDatatable.Contains("MyRandomSquadron"))
                    this.realizationActorDatatable.Add("MyRandomSquadron", new RealizationActor("MyRandomSquadron", myRandomSquadronTransform, false));
                else
                    this.realizationActorDatatable["MyRandomSquadron"] = new RealizationActor("MyRandomSquadron", myRandomSquadronTransform, false);
            }
            else
            {
                // Set reference position
                otherRandomSquadronTransform = transform;
                
                // Update "action" Actor
                if (!realizationActorDatatable.Contains("OtherRandomSquadron"))
                    this.realizationActorDatatable.Add("OtherRandomSquadron", new RealizationActor("OtherRandomSquadron", otherRandomSquadronTransform, false));
                else
                    this.realizationActorDatatable["OtherRandomSquadron"] = new RealizationActor("OtherRandomSquadron", otherRandomSquadronTransform, false);
            }
        }
    }

    /// <summary>
    /// Copies the camera shot's named channel values onto the camera. A channel that is missing or
    /// has no value leaves that property as it was on the previous frame.
    /// </summary>
    private void UpdateCameraChannel()
    {
        // Uses CurrentShot, so the follow shot controls the camera while following.
        RealizationShot activeRealizationShot = CurrentShot;

        // Position (Channels)
        Channel positionChannel = activeRealizationShot.Shot.GetChannelByName("Position");
        if (positionChannel != null && positionChannel.Value != null)
            camera.transform.position = (Vector3)positionChannel.Value;

        // Rotation (Channels)
        Channel rotationChannel = activeRealizationShot.Shot.GetChannelByName("Rotation");
        if (rotationChannel != null && rotationChannel.Value != null)
            camera.transform.rotation = (Quaternion)rotationChannel.Value;

        // Field of view (Channels)
        Channel fovChannel = activeRealizationShot.Shot.GetChannelByName("Fov");
        // Convert.ChangeType accepts any convertible boxed number, such as an int or a double, not
        // only a float.
        if (fovChannel != null && fovChannel.Value != null)
            camera.fov = (float)Convert.ChangeType(fovChannel.Value, typeof(float));

        // Noise (Channels)
        Channel noiseChannel = activeRealizationShot.Shot.GetChannelByName("Noise");
        // The noise power stays in effect until a shot's "Noise" channel sets a new value.
        if (noiseChannel != null && noiseChannel.Value != null)
            currentNoisePower = (float)Convert.ChangeType(noiseChannel.Value, typeof(float));

        // Sound Listener Angle (Channels)
        Channel soundListenerAngleChannel = activeRealizationShot.Shot.GetChannelByName("SoundListenerAngle");
        if (soundListenerAngleChannel != null && soundListenerAngleChannel.Value != null)
        {
            float tmp = (float)Convert.ChangeType(soundListenerAngleChannel.Value, typeof(float));
            // The angle is only stored here; no other line shown reads it.
            if (tmp != currentSoundListenerAngle)
            {
                currentSoundListenerAngle = tmp;
            }
        }
    }

    #endregion
}
