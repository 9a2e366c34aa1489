using System;
using System.Linq;

using UnityEngine;

/// <summary>
/// Shows one fleet's ships, health bar, hero and per-phase actions during a battle, with a cursor
/// marking the current phase.
/// </summary>
public class CombatFleetInfo : MonoBehaviour
{
	//////////////////////////////////////////////////
	/* Propertis */
	public float		MaxHealth { get; protected set; }
	public int			MaxShips { get; protected set; }

	//////////////////////////////////////////////////
	/* Members */
	public Color		FullHealthColor;
	public Color		CriticalHealthColor;

	public HeroCard		HeroInfo;
	public AGEcontrolBox	FleetHealth;
	public AGEcontrolLabel	ShipsNumber;

	public AGEcontrol		PhaseActionsTable;
	public AGEcontrol		Cursor;

	public AGEcontrol		FleetName;
	public AGEcontrolBox	FleetDetailsLeft;
	public AGEcontrolBox	FleetDetailsRight;

	public AGEmodifierPosition CursorPosition;
	public AGEmodifierAlpha	CursorAlpha;

	public Transform		PhaseActionPrefab;

	public float			CursorInitialY;
	public float			CursorDeltaY;

	//////////////////////////////////////////////////
	/* Privates */
	protected PhaseAction[]		phaseActions;

	protected BattlePhase[]		battlePhases;
	protected bool				isPlayer;
	protected int				fleetIndex;
	protected Fleet				fleet;

	protected AGEformAnchor		fleetHealtAgeFormAnchor;

	//////////////////////////////////////////////////
	#region Methods

	public virtual void LoadGame(int numActionPhases)
	{
		// One PhaseAction per action phase; phases where this fleet has no deck get no slot.
		this.phaseActions = new PhaseAction[numActionPhases];
		for (int i = 0; i < this.phaseActions.Length; ++i)
		{
			Transform newTransform = GameObject.Instantiate(this.PhaseActionPrefab) as Transform;
			newTransform.name = "PhaseAction" + i;
			newTransform.parent = this.PhaseActionsTable.transform;
			this.phaseActions[i] = newTransform.GetComponent<PhaseAction>();
		}

		this.fleetHealtAgeFormAnchor = this.FleetHealth.GetComponent<AGEformAnchor>();
		Diagnostics.Assert(this.fleetHealtAgeFormAnchor != null);
	}

	public virtual void UnloadGame()
	{
		this.PhaseActionsTable.DestroyAllChildren();

		this.fleet = null;
		// An empty array rather than null keeps later loops over battlePhases from throwing.
		this.battlePhases = new BattlePhase[0];
		this.HeroInfo.Clear();
	}

	public void InitContent(Fleet theFleet, Hero hero, int maxShips, float maxHealth, BattlePhase[] battlePhases, bool isPlayer, int fleetIndex, string callbackMethod, GameObject callbackClient)
	{
		fleet = theFleet;
		this.battlePhases = battlePhases;
		this.isPlayer = isPlayer;
		this.fleetIndex = fleetIndex;

		if (string.IsNullOrEmpty(fleet.Name) == false)
		{
			this.FleetName.Text = fleet.Name;
		}

		HeroInfo.SetContent(hero, HeroCardMode.OVERVIEW, HeroAssignmentType.FLEET);

		HeroInfo.Image.Tooltip = string.Empty;

		this.MaxHealth = maxHealth;
		this.MaxShips = maxShips;
		// Must follow setting MaxHealth and MaxShips, since UpdateStrength divides by them.
		UpdateStrength(maxShips, maxHealth);

		this.fleetHealtAgeFormAnchor.PercentRight = 100;
		this.FleetHealth.LocalColor = FullHealthColor;

		for (int i = 0; i < this.battlePhases.Length; i++)
		{
			// Assumes each phase's Index equals its position in battlePhases, because
			// ComputeActionPhaseNumber indexes the array with it.
			int actionPhaseNumber = ComputeActionPhaseNumber(this.battlePhases[i].Index);
			if (actionPhaseNumber >= 0 && actionPhaseNumber < this.phaseActions.Length)
			{
				this.phaseActions[actionPhaseNumber].InitContent(this.battlePhases[i], this.isPlayer, callbackMethod, callbackClient);
			}
		}

		this.Cursor.Visible = false;
		this.CursorPosition.StartY = CursorInitialY;
		this.CursorPosition.EndY = CursorInitialY;
		this.CursorPosition.Reset();
		this.CursorAlpha.Reset();
	}

	public void UpdateStrength(int currentShips, float currentHealth)
	{
		this.ShipsNumber.Text = GuiHelpers.FormatGui(currentShips) + "/" + GuiHelpers.FormatGui(this.MaxShips);
		// A MaxHealth of zero yields NaN or infinity here.
		this.fleetHealtAgeFormAnchor.PercentRight = 100.0f * (currentHealth / this.MaxHealth);
		// Blends linearly from the full to the critical color: at 25 of 100 health it is 0.25 full
		// plus 0.75 critical.
		this.FleetHealth.LocalColor = (currentHealth / this.MaxHealth) * FullHealthColor + ((this.MaxHealth - currentHealth) / this.MaxHealth) * CriticalHealthColor;
	}

	#region Phase handling

	public void ChangeAction(int phaseIndex, BattleCard battlecard)
	{
		int actionPhaseNumber = ComputeActionPhaseNumber(phaseIndex);
		if (actionPhaseNumber >= 0 && actionPhaseNumber < this.phaseActions.Length)
		{
			this.phaseActions[actionPhaseNumber].ChangeAction(battlecard, fleet);
		}
	}

	public bool IsPhaseLocked(int phaseIndex)
	{
		int actionPhaseNumber = ComputeActionPhaseNumber(phaseIndex);
		if (actionPhaseNumber >= 0 && actionPhaseNumber < this.phaseActions.Length)
		{
			return this.phaseActions[actionPhaseNumber].Locked;
		}
		return false;
	}

	public virtual void LockPhase(int phaseIndex)
	{
		int actionPhaseNumber = ComputeActionPhaseNumber(phaseIndex);
		if (actionPhaseNumber >= 0 && actionPhaseNumber < this.phaseActions.Length)
		{
			this.phaseActions[actionPhaseNumber].LockPhase();
		}
	}

	public virtual void StartPhase(int phaseIndex, bool isPlayer)
	{
		int actionPhaseNumber = ComputeActionPhaseNumber(phaseIndex);
		if (actionPhaseNumber >= 0 && actionPhaseNumber < this.phaseActions.Length)
		{
			string category = string.Empty;
			// Indexes by phaseIndex directly, relying on Index matching array position.
			BattleCard battleCard = this.battlePhases[phaseIndex].Interactions[fleetIndex].BattleCard;
			if (battleCard != null)
			{
				if (battleCard.RuntimeTags.Contains("Counter"))
				{
					category = "Counter";
				}
				else if (battleCard.RuntimeTags.Contains("Countered"))
				{
					category = "Countered";
				}
				else
				{
					category = "Regular";
				}
			}
			this.phaseActions[actionPhaseNumber].StartPhase(category, isPlayer);

			// The first action phase shows the cursor; later phases slide it down by CursorDeltaY.
			if (actionPhaseNumber == 0)
			{
				ShowCursor();
			}
			else
			{
				MoveCursor();
			}
		}
	}

	/// <summary>
	/// End actions phase.
	/// </summary>
	public virtual void EndPhase(int phaseIndex)
	{
		int actionPhaseNumber = ComputeActionPhaseNumber(phaseIndex);
		if (actionPhaseNumber >= 0 && actionPhaseNumber < this.phaseActions.Length)
		{
			this.phaseActions[actionPhaseNumber].EndPhase();
			// The cursor fades out after the last action phase.
			if (actionPhaseNumber == this.phaseActions.Length - 1)
			{
				HideCursor();
			}
		}
	}

	#endregion

	#region Cursor Handling

	public void ShowCursor()
	{
		this.Cursor.Visible = true;
		this.CursorAlpha.StartAnimation();
	}

	public void MoveCursor()
	{
		// Starts from the previous end, so each call moves one step further; InitContent resets it
		// to CursorInitialY.
		this.CursorPosition.StartY = CursorPosition.EndY;
		this.CursorPosition.EndY += CursorDeltaY;
		this.CursorPosition.StartAnimation();
	}

	public void HideCursor()
	{
		this.CursorAlpha.StartAnimationReverse();
	}

	#endregion

	#region Private Methods
	/// <summary>
	/// Maps a battle phase to its slot among phases where this fleet has cards, or -1 when it has
	/// none.
	/// </summary>
	protected int ComputeActionPhaseNumber(int phaseIndex)
	{
		BattlePhase phase = this.battlePhases[phaseIndex];
		if (phase.Interactions[fleetIndex].Deck.Length == 0)
		{
			return -1;
		}

		int currentActionPhaseIndex = -1;
		for (int index = 0; index < this.battlePhases.Length; ++index)
		{
			if (this.battlePhases[index].Interactions[fleetIndex].Deck.Length != 0 && currentActionPhaseIndex < 0)
			{
				currentActionPhaseIndex = index;
			}

			if (this.battlePhases[index] == phase)
			{
				// Counts from the first phase with a deck: if phases 0 and 1 are empty and 2 and 3
				// are not, phase 3 gives 1. Empty phases after the first one still add to the
				// count.
				return index - currentActionPhaseIndex;
			}
		}

		return -1;
	}

	#endregion

	#endregion
}
