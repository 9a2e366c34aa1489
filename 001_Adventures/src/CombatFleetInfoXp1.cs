using UnityEngine;

/// <summary>
/// Adds per-phase targeting choices and the fleet sorting label for the expansion.
/// </summary>
public class CombatFleetInfoXp1 : CombatFleetInfo
{
	//////////////////////////////////////////////////
	/* Members */
	public AGEcontrol FleetTargetingPanel;
	public AGEcontrol FleetSortingPanel;
	public AGEcontrolLabel FleetSortingLabel;

	public AGEcontrol FleetTargetingActionsTable;

	public Transform FleetTargetingActionPrefab;

	private AGEcontrol fleetTargetingActionPlaceHolder;
	private FleetTargetingAction[] fleetTargetingActions;

	//////////////////////////////////////////////////
	#region Methods

	public override void LoadGame(int numActionPhases)
	{
		base.LoadGame(numActionPhases);

		this.fleetTargetingActions = new FleetTargetingAction[numActionPhases];

		// Placeholder box keeps the table's spacing until the first targeting phase starts.
		GameObject fleetTargetingActionPlaceHolderGo = new GameObject("FleetTargetingAction_PlaceHolder");
		fleetTargetingActionPlaceHolderGo.transform.parent = FleetTargetingActionsTable.transform;
		// Created before the targeting actions so it is the first child of the table.
		this.fleetTargetingActionPlaceHolder = fleetTargetingActionPlaceHolderGo.AddComponent<AGEcontrolBox>();
		this.fleetTargetingActionPlaceHolder.Position = new Rect(0.0f, 0.0f, 108.0f, 50.0f);

		for (int i = 0; i < this.fleetTargetingActions.Length; ++i)
		{
			Transform newTransform = GameObject.Instantiate(this.FleetTargetingActionPrefab) as Transform;
			newTransform.name = "FleetTargetingAction" + i;
			newTransform.parent = this.FleetTargetingActionsTable.transform;
			this.fleetTargetingActions[i] = newTransform.GetComponent<FleetTargetingAction>();
		}
	}

	public override void UnloadGame()
	{
		base.UnloadGame();
		FleetTargetingActionsTable.DestroyAllChildren();
	}

	public void InitContent(Fleet theFleet, Hero hero, int maxShips, float maxHealth, BattlePhase[] battlePhases, FleetSorting fleetSorting, bool isPlayer, int fleetIndex, string callbackMethod, GameObject callbackClient, string targetingCallbackMethod, GameObject targetingCallbackClient)
	{
		base.InitContent(theFleet, hero, maxShips, maxHealth, battlePhases, isPlayer, fleetIndex, callbackMethod, callbackClient);

		for (int i = 0; i < this.battlePhases.Length; i++)
		{
			int actionPhaseNumber = ComputeActionPhaseNumber(this.battlePhases[i].Index);
			if (actionPhaseNumber >= 0 && actionPhaseNumber < this.fleetTargetingActions.Length)
			{
				this.fleetTargetingActions[actionPhaseNumber].InitContent(this.battlePhases[i], this.isPlayer, targetingCallbackMethod, targetingCallbackClient);
				// All targeting slots start hidden; only the first is revealed below and later
				// ones as phases start.
				this.fleetTargetingActions[actionPhaseNumber].SetVisible(false);
			}
		}

		this.FleetTargetingPanel.Visible = this.isPlayer;
		this.FleetSortingPanel.Visible = this.isPlayer;
		this.fleetTargetingActionPlaceHolder.Visible = true;
		// Throws when there are no action phases, since the array is then empty.
		this.fleetTargetingActions[0].SetVisible(true);
		this.FleetSortingLabel.Text = fleetSorting._GuiDatatableElement.Title;
		this.FleetSortingLabel.Tooltip = "General:" + fleetSorting.Name;
	}

	#region Update actions (Xp1)

	public void ChangeAction(int phaseIndex, FleetTargeting fleetTargeting)
	{
		int actionPhaseNumber = ComputeActionPhaseNumber(phaseIndex);
		if (actionPhaseNumber >= 0 && actionPhaseNumber < this.fleetTargetingActions.Length)
		{
			this.fleetTargetingActions[actionPhaseNumber].ChangeAction(fleetTargeting);
		}
	}

	#endregion

	#region Phase handling (Xp1)

	public override void LockPhase(int phaseIndex)
	{
		int actionPhaseNumber = ComputeActionPhaseNumber(phaseIndex);
		if (actionPhaseNumber >= 0 && actionPhaseNumber < this.phaseActions.Length)
		{
			this.phaseActions[actionPhaseNumber].LockPhase();
		}
		if (actionPhaseNumber >= 0 && actionPhaseNumber < this.fleetTargetingActions.Length)
		{
			this.fleetTargetingActions[actionPhaseNumber].LockPhase();
		}
	}

	public override void StartPhase(int phaseIndex, bool isPlayer)
	{
		base.StartPhase(phaseIndex, isPlayer);
	}

	public void StartTargetingPhase(int phaseIndex)
	{
		int actionPhaseNumber = ComputeActionPhaseNumber(phaseIndex);
		if (actionPhaseNumber >= 0 && actionPhaseNumber < this.fleetTargetingActions.Length)
		{
			this.fleetTargetingActions[actionPhaseNumber].StartPhase();
		}
		// Reached even for -1, in which case slot 0 is revealed below.
		if (actionPhaseNumber == 0)
		{
			this.fleetTargetingActionPlaceHolder.Visible = false;
		}
		// Reveals and enables the next slot so the player can pick the next phase's targeting
		// ahead of time.
		if (actionPhaseNumber + 1 < this.fleetTargetingActions.Length)
		{
			this.fleetTargetingActions[actionPhaseNumber + 1].SetVisible(true);
			this.fleetTargetingActions[actionPhaseNumber + 1].TargetingImage.Enable = true;
		}
	}

	public override void EndPhase(int phaseIndex)
	{
		base.EndPhase(phaseIndex);
		int actionPhaseNumber = ComputeActionPhaseNumber(phaseIndex);

		if (actionPhaseNumber >= 0 && actionPhaseNumber < this.fleetTargetingActions.Length)
		{
			this.fleetTargetingActions[actionPhaseNumber].EndPhase();
		}
	}

	#endregion

	#endregion
}
