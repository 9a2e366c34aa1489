using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Groups squadrons that fight together and builds one shared list of timed motion states per round
/// from a motion sequence.
/// </summary>
public class BattleSquadronFightingGroup
{
	float requestedDelay;
	float currentMotionSequenceStartingTime;

	// ------------------------------------------------------------------------------------------

	public BattleSquadronFightingGroup()
	{
		InvolvedSquadrons = new List<BattleSquadron>();
	}

	public List<BattleSquadron> InvolvedSquadrons
    {
        get;
        set;
    }

	// ------------------------------------------------------------------------------------------

	public BattleSquadronMotionSequence BattleSequence
    {
        get;
        set;
    }

	public List<BattleSquadron.MotionStateData> BattleSequenceMotionStates
    {
        get;
        set;
    }

	public bool IsFree
	{
		get { return (InvolvedSquadrons.Count == 0); }
	}

	public void AddSquadron(BattleSquadron squadron)
    {
        if (!InvolvedSquadrons.Contains(squadron))
        {
            InvolvedSquadrons.Add(squadron);
            // Only a newly added squadron takes this group as its current one, so adding the same
            // squadron twice leaves one list entry.
            squadron.CurrentFightingGroup = this;
        }
    }

	public void RemoveSquadron(BattleSquadron squadron)
    {
        InvolvedSquadrons.Remove(squadron);
		// The link is cleared even when the squadron was not in this group.
		squadron.CurrentFightingGroup = null;
    }

	public void Unload()
	{
		InvolvedSquadrons.Clear();
	}

	public bool HasBeenInitialized()
	{
		// The state list is created only once a non-null sequence has been given, so a group that
		// only received a null sequence still counts as uninitialized.
		return (BattleSequenceMotionStates != null);
	}

	public void BuildFightingStates(BattleSquadronMotionSequence battleSequence, float roundStartTime, float roundDuration)
    {
		BattleSequence = battleSequence;

        if (BattleSequence == null)
        {
            return;
        }
        
        // Compute the smallest delay
        ComputeRequestedDelay(roundStartTime);
        // The list is created before the negative-delay check, so a group whose delay is negative
        // ends with an empty but non-null list.
        BattleSequenceMotionStates = new List<BattleSquadron.MotionStateData>();

        if (requestedDelay < 0)
        {
            return;
        }

		StaticString previousStateName = null;
		BattleSquadronMotionSequence.MotionState motionState = null;

        // Create all the motion states
        for (float accumulatedTime = requestedDelay; accumulatedTime < roundDuration; ) 
        {
            // Get the next state
			motionState = battleSequence.GetNextMotionState(previousStateName);

            // If the motion state is "null", it means that the previous state was the last one
            if (motionState == null)
            {
                break;
            }

            // If we a entering in a loop, then we need to store the current time: this starting time will permit to check if the loop is finished
			if (motionState.Name == battleSequence.LoopBeginningStateName)
            {
                // The loop start time is absolute (round start plus offset), so
                // FillSequenceRemainingDuration states measure elapsed loop time across rounds.
                currentMotionSequenceStartingTime = roundStartTime + accumulatedTime;
            }

            // Estimate the motion state duration
            // By convention:
            // -1   --> the state will never end
            //  0   --> the state is temporary (it will be removed when it will be considered as expired)
            //  > 0 --> the state will end within some time
            float durationInSeconds = -1.0f;

			if (motionState.DurationType == BattleSquadronMotionSequence.MotionState.DurationManagementType.FillSequenceRemainingDuration)
			{
				// Example: round start 20, offset 4, loop started at 12 gives 12 seconds already
				// spent in the loop.
				float currentMotionLoopDuration = (roundStartTime + accumulatedTime) - currentMotionSequenceStartingTime;

				// We check :
				// - that the duration will not be zero
				// - that the loop is not complete
				if (battleSequence.LoopNumberOfRoundsRequested > 0)
                {
                    // Example: 3 rounds of 10 seconds requested and 12 already spent leaves an 18
                    // second state. If no loop length is requested, the duration stays -1 and the
                    // state never ends.
                    float durationDifferencewithLoopRequested = (battleSequence.LoopNumberOfRoundsRequested * roundDuration) - currentMotionLoopDuration;
                    durationInSeconds = durationDifferencewithLoopRequested;
                }
			}
            else
            {
                // If the duration must be infinite
                if (motionState.NumberOfRoundsDurationMax < 0)
                {
                    durationInSeconds = -1.0f;
                }
                else
                {
                    // The range takes floats, so the round count may be fractional. For example
                    // 1.5 rounds of 10 seconds gives 15 seconds.
                    durationInSeconds = Random.Range(motionState.NumberOfRoundsDurationMin, motionState.NumberOfRoundsDurationMax) * roundDuration;
                } 
            }

            // Create the state
            BattleSquadron.MotionStateData newState = new BattleSquadron.MotionStateData(motionState, accumulatedTime, durationInSeconds);
            BattleSequenceMotionStates.Add(newState);

            if (durationInSeconds < 0)
            {
                // A never-ending state has no end time, so no later state can follow it.
                break;
            }

			previousStateName = motionState.Name;
            // A zero duration does not advance the time, and the loop then goes on until the
            // sequence returns null or a non-zero duration appears.
            accumulatedTime += durationInSeconds;
        }
    }

    /// <summary>
    /// Keeps the smallest remaining time among squadrons that carry a state over from the previous
    /// round. Squadrons reset this round, or with no previous state, count as 0.
    /// </summary>
    private void ComputeRequestedDelay(float roundStartTime)
    {
        requestedDelay = 0.0f;
        for (int i = 0 ; i < InvolvedSquadrons.Count ; i++)
        {
            BattleSquadron battleSquadron = InvolvedSquadrons[i];
            
            // delay computed for this squadron
            float squadronDelay = 0.0f;

            if (!battleSquadron.BattleSimulationSubShip.StateResetedThisRound && battleSquadron.PreviousRoundLastTheoricalMotionState != null)
            {
                if (battleSquadron.PreviousRoundLastTheoricalMotionState.Duration < 0)
                {
                    squadronDelay = -1.0f;
                }
                // This assignment overwrites the -1 set just above, so the remaining time is
                // always what is kept.
                squadronDelay = battleSquadron.PreviousRoundLastTheoricalMotionState.GetRemainingTime(roundStartTime);
            }

            // Save the smallest delay
            if (squadronDelay < requestedDelay)
            {
                // The comparison starts from the value set at the beginning of this call.
                requestedDelay = squadronDelay;
            }
        }
    }
}
