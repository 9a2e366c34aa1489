/*
 * Runs battle actions per fleet index. Start clones a template action, binds it to the fleets and
 * index, starts it, and records both the clone and the template in parallel lists. Execute runs
 * every live clone, Stop removes one matching clone, StopAll stops and clears everything, and
 * Shutdown clears without stopping.
 */
using System;
using System.Collections.Generic;

public class BattleActionManager
{
	/// <summary>
	/// Clones are keyed by fleet index, and each list stays index-aligned with its list in
	/// templates.
	/// </summary>
	Dictionary<int, List<BattleAction>> actions = new Dictionary<int, List<BattleAction>>();

	/// <summary>
	/// Template actions passed to Start, in the same order as the clones in actions.
	/// </summary>
	Dictionary<int, List<BattleAction>> templates = new Dictionary<int, List<BattleAction>>();

	public BattleFleet[] BattleFleets { get; set; }
	public BattleSimulation_Fleet[] SimulationFleets { get; set; }

	#region Public Methods

	public void Execute()
	{
		foreach (KeyValuePair<int, List<BattleAction>> pair in actions)
		{
			List<BattleAction> battleActions = pair.Value;
			for (int index = 0; index < battleActions.Count; index++)
			{
				battleActions[index].Execute();
			}
		}
	}

	public void Start(int index, BattleCard battleCard, BattleAction battleAction, BattlePhase battlePhase)
	{
		Diagnostics.Assert(null != BattleFleets || null != SimulationFleets);
		Diagnostics.Assert(null != battleCard);
		Diagnostics.Assert(null != battleAction);
		List<BattleAction> battleActions = null;
		if (false == actions.TryGetValue(index, out battleActions))
		{
			battleActions = new List<BattleAction>();
			actions.Add(index, battleActions);
			templates.Add(index, new List<BattleAction>());
		}
		BattleAction clone = battleAction.Clone() as BattleAction;
		// Each clone gets its own SourceIndex, so one template can run for both fleets at once.
		clone.SourceIndex = index;
		clone.SimulationFleets = SimulationFleets;
		clone.Start(BattleFleets, battleCard, battlePhase);
		Diagnostics.Assert(false == battleActions.Contains(clone));
		battleActions.Add(clone);
		templates[index].Add(battleAction);
	}

	/// <summary>
	/// Matches the started clone or the template passed to Start.
	/// </summary>
	public void Stop(int index, BattleAction battleAction, BattlePhase battlePhase)
	{
		List<BattleAction> battleActions = null;
		if (actions.TryGetValue(index, out battleActions))
		{
			List<BattleAction> battleActionTemplates = templates[index];
			for (int cloneIndex = 0; cloneIndex < battleActions.Count; cloneIndex++)
			{
				BattleAction battleActionClone = battleActions[cloneIndex];
				// Passing either the clone or its template matches. Only the first match is
				// stopped, so a template started twice needs two Stop calls.
				if (ReferenceEquals(battleActionClone, battleAction) || ReferenceEquals(battleActionTemplates[cloneIndex], battleAction))
				{
					battleActionClone.Stop(battlePhase);
					battleActions.RemoveAt(cloneIndex);
					// Both lists are trimmed at the same position to keep them aligned.
					battleActionTemplates.RemoveAt(cloneIndex);
					break;
				}
			}
		}
	}

	public void StopAll(BattlePhase battlePhase)
	{
		foreach (KeyValuePair<int, List<BattleAction>> pair in actions)
		{
			List<BattleAction> battleActions = pair.Value;
			for (int index = 0; index < battleActions.Count; index++)
			{
				battleActions[index].Stop(battlePhase);
			}
		}
		actions.Clear();
		templates.Clear();
	}

	public void Shutdown()
	{
		// Unlike StopAll, Shutdown drops the actions without calling Stop on them.
		actions.Clear();
		templates.Clear();
		BattleFleets = new BattleFleet[0];
	}

	#endregion
}
