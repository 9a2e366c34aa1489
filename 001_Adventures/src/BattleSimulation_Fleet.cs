/*
 * Turns one or more game fleets into one side of a battle simulation. Load merges each fleet's
 * ships into simulation ships indexed by their slot in Ships, and gathers all their sub-ships into
 * per-class lists. Each round, BeginTurn rebuilds LivingShips and Health, the sort methods reorder
 * LivingShips and the sub-ship lists, and DoSubShipsTurn runs each sub-ship's state machine
 * against an enemy fleet and fires. The damage methods then resolve incoming sub-ship salvos, and
 * EndTurn retires dead ships and sub-ships. The XP1 or vanilla sort comparers are chosen once in
 * the constructor, and SubShipsCountByBattleState counts sub-ships per state to help choose new
 * states.
 */
using System;
using System.Collections.Generic;

public class BattleSimulation_Fleet
{
	// Delegates

	private delegate void SortHandler();

	/// <summary>
	/// Chosen once in the constructor, so SortAsAttacker and SortAsDefender keep using the same XP1
	/// or vanilla comparer for the life of the object.
	/// </summary>
	private readonly SortHandler sortAsAttackerImpl;
	private readonly SortHandler sortAsDefenderImpl;

	// Public Properties

	public float TargetingRatio { get; set; }

	// Private Properties

	private StaticString attackerSortingProperty;
	/// <summary>
	/// Sorting property names and directions are read from the game registry on every Load and can
	/// be overridden through ChangeSortingProperties. Each ship is given the two names through
	/// ComputeSortingProperties.
	/// </summary>
	private StaticString defenderSortingProperty;
	private bool attackerSortingAscending;
	private bool defenderSortingAscending;
	/// <summary>
	/// Shared generator from the constructor, also handed to every ship in LoadShip. It drives
	/// random enemy-ship targeting and the kinetic reflect roll, so the number and order of draws
	/// shape the outcome for a given seed.
	/// </summary>
	private Random battleSimulationRandom;

	// Constructors

	public BattleSimulation_Fleet(Random battleSimulationRandom)
	{
		if (DLC.ExpansionPack.Activated)
		{
			sortAsAttackerImpl = SortAsAttackerXp1;
			sortAsDefenderImpl = SortAsDefenderXp1;
		}
		else
		{
			sortAsAttackerImpl = SortAsAttackerVanilla;
			sortAsDefenderImpl = SortAsDefenderVanilla;
		}

		this.battleSimulationRandom = battleSimulationRandom;
		Retreat = false;
		TurnsLeftBeforeRetreat = -1;
	}

	// Fleet sorting overrides for XP1
	private void SortAsAttackerXp1()
	{
		// Orders living ships by AttackerPriority, multiplied by -1 when attackerSortingAscending
		// is false, then by Index. The Index tie-break gives ships with equal priority a
		// repeatable order, which List.Sort alone does not guarantee because it is unstable.
		LivingShips.Sort((left, right) =>
			{
				// Example: priorities 3 and 5 with ascending false give CompareTo -1, which times
				// -1 is 1, so the priority-5 ship comes first.
				int modifier = attackerSortingAscending ? 1 : -1;
				int sortPriority = left.AttackerPriority.CompareTo(right.AttackerPriority) * modifier;

				if (sortPriority == 0)
                {
                    sortPriority = left.Index.CompareTo(right.Index);
                }
				return sortPriority;
			});

		// Sub-ships are still in vanilla order
		SortAllSubShipAsAttackers();

		// The list is created on first use and gets one copied snapshot per sort. Later in-place
		// sorts of LivingShips therefore do not change earlier entries.
		if (DebugSortedShipList == null)
        {
            DebugSortedShipList = new List<List<BattleSimulation_Ship>>();
        }
        DebugSortedShipList.Add(new List<BattleSimulation_Ship>(LivingShips));
    }

	private void SortAsDefenderXp1()
	{
		// Same scheme as the attacker sort, but using DefenderPriority and
		// defenderSortingAscending, with Index again breaking ties.
		LivingShips.Sort((left, right) =>
			{
				int modifier = defenderSortingAscending ? 1 : -1;
				int sortPriority = left.DefenderPriority.CompareTo(right.DefenderPriority) * modifier;

				if (sortPriority == 0)
                {
                    sortPriority = left.Index.CompareTo(right.Index);
                }
				return sortPriority;
			});

		SortAllSubShipsAsDefenders();

		// Add this defender ship sort to the debugger list
		if (DebugSortedShipList == null)
        {
            DebugSortedShipList = new List<List<BattleSimulation_Ship>>();
        }
        DebugSortedShipList.Add(new List<BattleSimulation_Ship>(LivingShips));
	}

	public void ApplyFleetSorting(FleetSorting fleetSorting)
	{
		Diagnostics.Assert(!(null == fleetSorting));

		// The single TargetProperty and order feed both the defender and the attacker settings, so
		// afterwards both sorts use the same property and direction. A null or empty property
		// keeps the previous name.
		ChangeSortingProperties(
				fleetSorting.TargetProperty,
				fleetSorting.Order == FleetSorting.SortOrder.Asc,
				fleetSorting.TargetProperty,
				fleetSorting.Order == FleetSorting.SortOrder.Asc
		);
	}

	// Public Properties
	public List<List<BattleSimulation_Ship>> DebugSortedShipList { get; private set; }
	/// <summary>
	/// Returns the first loaded fleet. It needs Load to have added at least one fleet, and AddShip
	/// asserts on it.
	/// </summary>
	public Fleet Fleet
	{
		get
		{
			Diagnostics.Assert(!(null == Fleets));
			Diagnostics.Assert(!(0 == Fleets.Length));

			return Fleets[0];
		}
	}

	/// <summary>
	/// Indexed by BattleSimulation_Ship.Index. RemoveShip sets a slot to null when its ship is
	/// retired, and the loops here skip null slots.
	/// </summary>
	public Fleet[] Fleets { get; private set; }
	public BattleSimulation_Ship[] Ships { get; private set; }
	public float Health { get; private set; }
	public float MaxHealth { get; private set; }
	public bool Retreat { get; set; }
	public int TurnsLeftBeforeRetreat { get; set; }
	public bool UnilateralDamageDealer { get; set; }
	public Dictionary<StaticString, List<BattleSimulation_SubShip>> SubShipsBySubShipClasses { get; private set; }
	public Dictionary<StaticString, List<BattleSimulation_SubShip>> DestroyedSubShips { get; private set; }
	public Dictionary<StaticString, List<BattleSimulation_SubShip>> LivingSubShips { get; private set; }
	public Dictionary<StaticString, int> SubShipsCountByBattleState { get; private set; }

	// Internal Properties
	internal List<BattleSimulation_Ship> DestroyedShips { get; private set; }
	/// <summary>
	/// Rebuilt by BeginTurn and reordered in place by the sort methods. RemoveShip does not prune
	/// it, so ships destroyed in EndTurn stay listed until the next BeginTurn.
	/// </summary>
	public List<BattleSimulation_Ship> LivingShips { get; private set; }

	// Public Methods
	public void BeginTurn(int numberOfRound = -1)
	{
		// Health is recomputed from zero, so it counts only ships that still have positive health
		// after their own BeginTurn.
		Health = 0;
		LivingShips.Clear();
		for (int i = 0; i < Ships.Length; i++)
		{
			if (null == Ships[i])
			{
				continue;
			}
			Ships[i].BeginTurn();
			if (Ships[i].Health > 0)
			{
				LivingShips.Add(Ships[i]);
				Health += Ships[i].Health;
			}
		}

		// With the default round of -1, the sub-ship step does nothing.
		BeginSubShipsTurn(numberOfRound);
	}

	public void EndTurn(int numberOfRound = -1)
	{
		// Move salvos that reach their target this turn into ship.TouchedSalvosByWeaponClasses
		StaticString weaponClass;
		List<BattleSimulation_Salvo> ennemySalvos, touchedSalvos;
		// Salvos aimed at already destroyed ships still advance. Each salvo whose TurnBeforeReach
		// is 0 moves to the touched list, and the others count down by one. A salvo with 2 turns
		// left is moved on the third EndTurn.
		for (int i = 0; i < DestroyedShips.Count; i++)
        {
            if (DestroyedShips[i] != null && DestroyedShips[i].IncomingSalvosByWeaponClasses.Count > 0)
            {
                foreach (KeyValuePair<StaticString, List<BattleSimulation_Salvo>> pair in DestroyedShips[i].IncomingSalvosByWeaponClasses)
			    {
			        weaponClass = pair.Key;
			        ennemySalvos = pair.Value;
					DestroyedShips[i].TouchedSalvosByWeaponClasses.Clear();
					if (!DestroyedShips[i].TouchedSalvosByWeaponClasses.TryGetValue(weaponClass, out touchedSalvos))
					{
					    touchedSalvos = new List<BattleSimulation_Salvo>();
					    DestroyedShips[i].TouchedSalvosByWeaponClasses.Add(weaponClass, touchedSalvos);
					}

					for (int j = 0; j < ennemySalvos.Count; j++)
                    {
                        if (ennemySalvos[j].TurnBeforeReach == 0)
                        {
                            touchedSalvos.Add(ennemySalvos[j]);
                            // j is decremented after RemoveAt so the element that shifts into
                            // position j is not skipped.
                            ennemySalvos.RemoveAt(j--);
                        }
                        else
                        {
                            ennemySalvos[j].TurnBeforeReach--;
                        }
                    }
			    }
            }
        }

		for (int i = 0; i < Ships.Length; i++)
		{
			if (null == Ships[i])
			{
				continue;
			}
			Ships[i].EndTurn();
			if (Ships[i].Health <= 0)
			{
				// RemoveShip subtracts this ship's health, sets its Ships slot to null and moves
				// it to DestroyedShips.
				RemoveShip(Ships[i]);
			}
		}

		EndSubShipsTurn(numberOfRound);
	}

	public void BeginSubShipsTurn(int numberOfRound)
	{
		// A negative round number skips all sub-ship work, as it does in DoSubShipsTurn and
		// EndSubShipsTurn.
		if (numberOfRound < 0)
		{
			return;
		}

		// Rebuilt from the full per-class lists. A class with no survivors still gets an empty
		// entry, so later lookups by class find a key.
		LivingSubShips.Clear();
		foreach (KeyValuePair<StaticString,List<BattleSimulation_SubShip>> subShipsDuo in SubShipsBySubShipClasses)
		{
			if (!LivingSubShips.ContainsKey(subShipsDuo.Key))
			{
				LivingSubShips.Add(subShipsDuo.Key, new List<BattleSimulation_SubShip>());
			}

			for (int j = 0; j < subShipsDuo.Value.Count; j++)
			{
				BattleSimulation_SubShip subShip = subShipsDuo.Value[j];

				if (null == subShip)
				{
					continue;
				}

				// Reset new round flags
				subShip.StateChangedThisRound = false;
				// A living sub-ship enters its initial state the first time it is seen, then
				// begins the round. While the fleet is retreating, it is switched to the
				// interruption state and retargeted with no enemy fleet.
				if (subShip.IsAlive())
				{
					LivingSubShips[subShipsDuo.Key].Add(subShip);

					// for the first time
					if (subShip.CurrentBattleState == null)
                    {
                        SwitchSubShipState(subShip, subShip.BattleSequence.InitialStateName, numberOfRound);
					}

					subShip.BeginTurn(numberOfRound);
					if (Retreat)
					{
						SwitchSubShipState(subShip, subShip.BattleSequence.InterruptionStateName, numberOfRound);
						ComputeSubShipTarget(subShip, null);
					}
				}
				else
				{
					// Dead sub-ships still get BeginTurn with the round number but are left out of
					// LivingSubShips.
					subShip.BeginTurn(numberOfRound);
				}
			}
		}
	}

	public void DoSubShipsTurn(BattleSimulation_Fleet target, int numberOfRound)
	{
		if (numberOfRound < 0)
		{
			return;
		}

		foreach (KeyValuePair<StaticString,List<BattleSimulation_SubShip>> subShipsDuo in LivingSubShips)
		{
			for (int j = 0; j < subShipsDuo.Value.Count; j++)
			{
				BattleSimulation_SubShip subShip = subShipsDuo.Value[j];

				bool fallBack = false;

				// The loop repeats while IsCurrentStateValid is false. Each pass may replace the
				// state, the target or both.
				while (!subShip.IsCurrentStateValid())
				{
					if (subShip.CurrentStateNeedsToBeRefreshed)
					{
						// fallBack is set on the previous pass when retargeting failed and the
						// state names an alternative. That alternative is taken once and the flag
						// cleared; otherwise the usual next-state choice runs.
						if (fallBack)
						{
							SwitchSubShipState(subShip, new StaticString(subShip.CurrentBattleState.AssociatedState.AlternativeState), numberOfRound);
							fallBack = false;
						}
						else
						{
							ComputeSubShipNextState(subShip, target, numberOfRound);
						}
					}

					if (!subShip.HasValidTarget())
					{
						ComputeSubShipTarget(subShip, target);
						if (!subShip.HasValidTarget())
						{
							// Marks the state for replacement on the next pass. The alternative
							// state is used instead of NextStates only when one is named.
							subShip.CurrentStateNeedsToBeRefreshed = true;
							if (subShip.CurrentBattleState != null && !string.IsNullOrEmpty(subShip.CurrentBattleState.AssociatedState.AlternativeState))
							{
								fallBack = true;
							}
						}
						else if (subShip.TargetChangedThisRound && !subShip.StateResetedThisRound && subShip.CurrentBattleState.AssociatedState.ResetOnTargetSwitching)
						{
							// A forced switch into the same state restarts it.
							// StateResetedThisRound limits this restart to once per round.
							SwitchSubShipState(subShip, subShip.CurrentBattleState.AssociatedState.Name, numberOfRound, true);
							subShip.StateResetedThisRound = true;
						}
					}
				}

				// A sub-ship whose state is null does not fire.
				if (subShip.CurrentBattleState != null && subShip.CanAttack(numberOfRound))
				{
					subShip.Fire();
				}
			}
		}
	}

	public void EndSubShipsTurn(int numberOfRound)
	{
		if (numberOfRound < 0)
		{
			return;
		}

		foreach (KeyValuePair<StaticString,List<BattleSimulation_SubShip>> subShipsDuo in LivingSubShips)
		{
			for (int j = 0; j < subShipsDuo.Value.Count; j++)
			{
				BattleSimulation_SubShip subShip = subShipsDuo.Value[j];

				// A sub-ship that dies this round is appended to DestroyedSubShips under its class
				// and OnDestroy is called. It stays in LivingSubShips until the next
				// BeginSubShipsTurn rebuilds that dictionary.
				subShip.EndTurn(numberOfRound);
				if (!subShip.IsAlive())
				{
					if (!DestroyedSubShips.ContainsKey(subShipsDuo.Key))
					{
						DestroyedSubShips.Add(subShipsDuo.Key, new List<BattleSimulation_SubShip>());
					}
					DestroyedSubShips[subShipsDuo.Key].Add(subShip);
					subShip.OnDestroy();
				}
			}
		}
	}

	public void Heal()
	{
		Health = 0;
		// Every remaining ship is healed, and Health becomes the sum of their new health values.
		for (int i = 0; i < Ships.Length; i++)
		{
			if (null != Ships[i])
			{
				Ships[i].Heal();
				Health += Ships[i].Health;
			}
		}
	}

	public void InstantHeal(float repairValue, float repairPercent)
	{
		Health = 0;
		// Like Heal, but passes the flat and percentage repair amounts to each ship, which decides
		// how to combine them.
		for (int i = 0; i < Ships.Length; i++)
		{
			if (null != Ships[i])
			{
				Ships[i].InstantHeal(repairValue, repairPercent);
				Health += Ships[i].Health;
			}
		}
	}

	public void Load(Fleet fleet)
	{
		// Fleets is null only before the first Load, so this block creates the collections once.
		// Each later call appends another fleet to the same collections.
		if (null == Fleets)
		{
			Diagnostics.Assert(null != fleet);
			Diagnostics.Assert(null != fleet.Empire);

			Fleets = new Fleet[0];
			Ships = new BattleSimulation_Ship[0];
			DestroyedShips = new List<BattleSimulation_Ship>();
			LivingShips = new List<BattleSimulation_Ship>();
			SubShipsBySubShipClasses = new Dictionary<StaticString, List<BattleSimulation_SubShip>>();
			DestroyedSubShips = new Dictionary<StaticString, List<BattleSimulation_SubShip>>();
			LivingSubShips = new Dictionary<StaticString, List<BattleSimulation_SubShip>>();
			SubShipsCountByBattleState = new Dictionary<StaticString, int>();
			MaxHealth = 0;
		}

		Diagnostics.Assert(null != fleet);
		Diagnostics.Assert(null != fleet.Empire);

		// A fleet with Index -1 is logged and skipped, so nothing from it is appended.
		if (fleet.Index == -1)
        {
            Diagnostics.LogError("[BattleSimulation_Fleet] Load: asked to load a fleet that seems to have been destroyed already.");
            return;
        }

		Diagnostics.Assert(null != fleet.Ships);

		Fleet[] fleets = new Fleet[Fleets.Length + 1];
		Array.Copy(Fleets, fleets, Fleets.Length);

		fleets[Fleets.Length] = fleet;

		Diagnostics.Assert(null != Ships);

		// The new array keeps the existing slots and reserves one slot per incoming ship, null
		// ones included, so Index matches the slot. With 3 existing ships, incoming ship 2 lands
		// in slot 5.
		BattleSimulation_Ship[] ships = new BattleSimulation_Ship[Ships.Length + fleet.Ships.Length];
		Array.Copy(Ships, ships, Ships.Length);

		IGameService gameService = _Services.GetService<IGameService>();
		// The sorting settings are re-read on every Load, replacing values set earlier through
		// ChangeSortingProperties. They are set here, before LoadShip below computes each ship's
		// sorting properties.
		attackerSortingProperty = (StaticString)gameService.GameInfo.Registry.GetValue("/View/Views/BattleView/BattleSimulation/AttackerSortingProperty");
		defenderSortingProperty = (StaticString)gameService.GameInfo.Registry.GetValue("/View/Views/BattleView/BattleSimulation/DefenderSortingProperty");
		attackerSortingAscending = gameService.GameInfo.Registry.GetValue<bool>("/View/Views/BattleView/BattleSimulation/AttackerSortingAscending", false);
		defenderSortingAscending = gameService.GameInfo.Registry.GetValue<bool>("/View/Views/BattleView/BattleSimulation/DefenderSortingAscending", false);

		for (int i = 0; i < fleet.Ships.Length; i++)
		{
			if (null == fleet.Ships[i])
			{
				continue;
			}
			fleet.Ships[i].Tags.RemoveTag("Zombie");

			int index = Ships.Length + i;

			ships[index] = LoadShip(fleet.Ships[i]);
			ships[index].Index = index;
			LivingShips.Add(ships[index]);
			// Health adds each ship's current health and MaxHealth adds its MaxHealthProperty, so
			// a damaged ship adds less to Health than to MaxHealth.
			Health += ships[index].Health;
			MaxHealth += ships[index].MaxHealthProperty.Value;
		}

		// Fleets and Ships are replaced only after the loop, because index is computed from the
		// old Ships.Length.
		Fleets = fleets;
		Ships = ships;

		// BuildSubShipsList merges the sub-ships of all ships into the per-class lists.
		// LivingSubShips then becomes a new dictionary holding the same list objects, so until
		// BeginSubShipsTurn rebuilds it, changing a list through either dictionary changes both.
		BuildSubShipsList();
		LivingSubShips = new Dictionary<StaticString, List<BattleSimulation_SubShip>>(SubShipsBySubShipClasses);
	}

	public void Unload()
	{
		// Unloads living and destroyed ships, then empties the ship and fleet arrays and most
		// lists. SubShipsBySubShipClasses, SubShipsCountByBattleState, Health and MaxHealth keep
		// their values. Fleets becomes an empty array, not null, so a later Load appends to the
		// existing collections.
		for (int i = 0; i < Ships.Length; i++)
		{
			if (null != Ships[i])
			{
				Ships[i].Unload();
			}
		}
		Ships = new BattleSimulation_Ship[0];
		for (int i = 0 ; i < DestroyedShips.Count ; i++)
		{
			if (null != DestroyedShips[i])
			{
				DestroyedShips[i].Unload();
			}
		}
		DestroyedShips.Clear();
		Fleets = new Fleet[0];

		LivingShips.Clear();
		LivingSubShips.Clear();
		DestroyedSubShips.Clear();
	}

	// Note: This member just maps to a sort function based on if XP1 is installed
	public void SortAsDefender()
	{
		sortAsDefenderImpl();
	}

	/// <summary>
	/// Unlike the XP1 comparer, there is no Index tie-break, so ships with equal DefenderPriority
	/// may end up in any order after this unstable sort.
	/// </summary>
	public void SortAsDefenderVanilla()
	{
		if (defenderSortingAscending)
		{
                LivingShips.Sort((l, r) =>
				{
					return -l.DefenderPriority.CompareTo(r.DefenderPriority);
				});

				SortAllSubShipsAsDefenders();
		}
		else
		{
                LivingShips.Sort((l, r) =>
				{
					return l.DefenderPriority.CompareTo(r.DefenderPriority);
				});

				SortAllSubShipsAsDefenders();
		}
	}

	// Note: This member just maps to a sort function based on if XP1 is installed
	public void SortAsAttacker()
	{
		sortAsAttackerImpl();
	}

	/// <summary>
	/// Same as the vanilla defender sort but on AttackerPriority, again with no tie-break for equal
	/// priorities.
	/// </summary>
	public void SortAsAttackerVanilla()
	{
		if (attackerSortingAscending)
		{
                LivingShips.Sort((l, r) =>
				{
					return -l.AttackerPriority.CompareTo(r.AttackerPriority);
				});

				SortAllSubShipAsAttackers();
		}
		else
		{
                LivingShips.Sort((l, r) =>
				{
					return l.AttackerPriority.CompareTo(r.AttackerPriority);
				});

				SortAllSubShipAsAttackers();
		}
	}

	public void ChangeSortingProperties(StaticString defenderPropertyName, bool defenderAscending, StaticString attackerPropertyName, bool attackerAscending)
	{
		// A null or empty name leaves the current property in place, but both ascending flags are
		// overwritten on every call. Only ships still in Ships recompute their priorities;
		// destroyed ships do not.
		if (!string.IsNullOrEmpty(defenderPropertyName))
		{
			defenderSortingProperty = defenderPropertyName;
		}
		defenderSortingAscending = defenderAscending;

		if (!string.IsNullOrEmpty(attackerPropertyName))
		{
			attackerSortingProperty = attackerPropertyName;
		}
		attackerSortingAscending = attackerAscending;

		for (int i = 0; i < Ships.Length; i++)
		{
			if (null != Ships[i])
			{
				Ships[i].ComputeSortingProperties(defenderSortingProperty, attackerSortingProperty);
			}
		}
	}

	public void ComputeSubShipIncomingSalvos()
	{
		// Ships are resolved before sub-ships.
		ComputeSubShipIncomingSalvosForShips();
		ComputeIncomingSalvosForSubShips();
	}

	// Internal Methods

	internal void ComputeSubShipIncomingSalvosForShips()
	{
		// For each living ship, every incoming sub-ship salvo is adjusted by the ship's Kinetic
		// and Laser defenses and then applied. Armor is read once per ship and passed by
		// reference, so each salvo works from what earlier salvos left.
		for (int i = 0; i < LivingShips.Count; i++)
		{
			BattleSimulation_Ship target = LivingShips[i];
			float armor = target.ArmorProperty.Value;

			foreach (KeyValuePair<StaticString,List<BattleSimulation_SubShipSalvo>> pair in target.IncomingSalvosBySubShipClasses)
			{
				StaticString subShipClass = pair.Key;
				List<BattleSimulation_SubShipSalvo> subShipSalvos = pair.Value;

				for (int j = 0; j < subShipSalvos.Count; j++)
				{
					BattleSimulation_SubShipSalvo subShipSalvo = subShipSalvos[j];

					List<BattleSimulation_Defense> kineticDefenses = null;
					if (target.DefensesByWeaponClasses.TryGetValue("Kinetic", out kineticDefenses))
					{
						int kineticResistPower = 0;
						int defensesCount = 0;
						for (int k = 0; k < kineticDefenses.Count; k++)
						{
							kineticResistPower += kineticDefenses[k].DefenseModule._GuiDatatableElement.CharCode;
						}
						defensesCount = kineticDefenses.Count;
						kineticResistPower = kineticResistPower / defensesCount;

						int kineticOverWhelm = defensesCount * kineticResistPower;
						// When Kinetic defenses are present, one value is drawn from the shared
						// generator per salvo. If it is below the overwhelm value, every shot that
						// touches is marked as returned. Next(100) yields 0 to 99, so an overwhelm
						// of 100 or more always returns the shots.
						bool shotReturn = battleSimulationRandom.Next(100) < kineticOverWhelm;
						if (shotReturn)
						{
							subShipSalvo.ShotsThatAreReturnedCount = subShipSalvo.ShotsThatTouchCount; // All shots that touch the target will be reflect
						}
					}

					List<BattleSimulation_Defense> laserDefenses = null;
					if (target.DefensesByWeaponClasses.TryGetValue("Laser", out laserDefenses))
					{
						int laserAbsorbPower = 0;
						int defensesCount = 0;
						for (int k = 0; k < laserDefenses.Count; k++)
						{
							laserAbsorbPower += laserDefenses[k].DefenseModule._GuiDatatableElement.CharCode;
						}
						defensesCount = laserDefenses.Count;
						laserAbsorbPower = laserAbsorbPower / defensesCount;

						float laserOverWhelm =  defensesCount * laserAbsorbPower;
						// Laser defenses set an absorption amount on the salvo instead of rolling.
						subShipSalvo.Absorbed = laserOverWhelm;
					}

					DealSubShipSalvoDamage(target, subShipSalvo, ref armor);
				}
			}
		}
	}

	internal void ComputeIncomingSalvosForSubShips()
	{
		// Sub-ship targets take sub-ship salvos first and then point-defense salvos, with no armor
		// or defense step.
		foreach (KeyValuePair<StaticString, List<BattleSimulation_SubShip>> subShipDuo in LivingSubShips)
		{
			for (int i = 0; i < subShipDuo.Value.Count; i++)
			{
				BattleSimulation_SubShip target = subShipDuo.Value[i];

				foreach (KeyValuePair<StaticString, List<BattleSimulation_SubShipSalvo>> pair in target.IncomingSalvosBySubShipClasses)
				{
					StaticString subShipClass = pair.Key;
					List<BattleSimulation_SubShipSalvo> subShipSalvos = pair.Value;

					for (int j = 0; j < subShipSalvos.Count; j++)
					{
						BattleSimulation_SubShipSalvo subShipSalvo = subShipSalvos[j];

						DealSubShipSalvoDamage(target, subShipSalvo);
					}
				}

				for (int j = 0; j < target.IncomingPointDefenseSalvos.Count; j++)
				{
					DealPointDefenseSalvoDamage(target, target.IncomingPointDefenseSalvos[j]);
				}
			}
		}
	}

	internal void DealSubShipSalvoDamage(BattleSimulation_Ship target, BattleSimulation_SubShipSalvo salvo, ref float armor)
	{
		target.DealDamages(salvo, ref armor);

		// Damage returned by the target's defenses is dealt back to the sub-ship that fired the
		// salvo.
		float returnedDamage = salvo.ReturnedDamage;
		salvo.BattleSimulationSubShip.ApplyDamage(returnedDamage);
	}

	internal void DealSubShipSalvoDamage(BattleSimulation_SubShip target, BattleSimulation_SubShipSalvo salvo)
	{
		float damage = salvo.Damage;
		// Non-positive damage is skipped. The returned damage is then applied to the firing
		// sub-ship without that check.
		if (damage > 0)
		{
			target.ApplyDamage(damage);
		}

		float returnedDamage = salvo.ReturnedDamage;
		salvo.BattleSimulationSubShip.ApplyDamage(returnedDamage);
	}

	internal void DealPointDefenseSalvoDamage(BattleSimulation_SubShip target, BattleSimulation_PointDefenseSalvo salvo)
	{
		float damage = salvo.Damage;
		if (damage > 0)
		{
			target.ApplyDamage(damage);
		}
	}

	internal void BuildSubShipsList()
	{
		// Runs on every Load, so earlier ships are visited again. AddMissingSubShips skips entries
		// already present, keeping each sub-ship at most once per class list.
		for (int i = 0; i < Ships.Length; i++)
		{
			if (null == Ships[i])
			{
				continue;
			}
			foreach (KeyValuePair<StaticString, List<BattleSimulation_SubShip>> subShipDuo in Ships[i].SubShipsBySubShipClasses)
			{
				if (SubShipsBySubShipClasses.ContainsKey(subShipDuo.Key))
				{
					AddMissingSubShips(SubShipsBySubShipClasses[subShipDuo.Key], subShipDuo.Value);
				}
				else
				{
					SubShipsBySubShipClasses.Add(subShipDuo.Key, new List<BattleSimulation_SubShip>());
					AddMissingSubShips(SubShipsBySubShipClasses[subShipDuo.Key], subShipDuo.Value);
				}
			}
		}
	}

	private static void AddMissingSubShips(List<BattleSimulation_SubShip> list, List<BattleSimulation_SubShip> subShips)
	{
		// Each item is checked with a linear Contains, so merging costs grow with the square of
		// the list size.
		for (int k = 0; k < subShips.Count; k++)
		{
			if (!list.Contains(subShips[k]))
			{
				list.Add(subShips[k]);
			}
		}
	}

	internal void ComputeSubShipNextState(BattleSimulation_SubShip subShip, BattleSimulation_Fleet ennemyFleet, int numberOfRound)
	{
		// NextStates is read from the current state, so CurrentBattleState must not be null here.
		string[] nextStates = subShip.CurrentBattleState.AssociatedState.NextStates;

		if (nextStates != null && nextStates.Length > 0)
		{
			// A single next state is taken as is, without checking whether its target type is
			// currently available.
			if (nextStates.Length == 1)
			{
				StaticString nextState = new StaticString(nextStates[0]);
				SwitchSubShipState(subShip, nextState, numberOfRound);
			}
			else
			{
				List<BattleStateSubShips> availableNextStates = new List<BattleStateSubShips>();
				Dictionary<BattleStateSubShips, float> availableStateBonus = new Dictionary<BattleStateSubShips, float>();
				for (int i = 0; i < nextStates.Length; i++)
				{
					StaticString nextStateName = new StaticString(nextStates[i]);
					BattleStateSubShips battleStateSubShips = subShip.BattleSequence.GetBattleStateByName(nextStateName);
					if (battleStateSubShips != null)
					{
						// Bomber and Fighter candidates are kept only if the enemy fleet has a
						// living, targetable sub-ship of that class. Each kept state is scored
						// with the sub-ship's damage coefficient against that target, or 1 when it
						// targets nothing or its own side.
						switch (battleStateSubShips.PreferredTargetType)
						{
							case BattleStateSubShips.TargetType.EnnemyShip:
								availableNextStates.Add(battleStateSubShips);
								availableStateBonus.Add(battleStateSubShips, subShip.DamageCoefOnShipProperty.Value);
								break;
							case BattleStateSubShips.TargetType.NoTarget:
							case BattleStateSubShips.TargetType.MyShip:
								availableNextStates.Add(battleStateSubShips);
								availableStateBonus.Add(battleStateSubShips, 1);
								break;
							case BattleStateSubShips.TargetType.Bomber:
								if (ennemyFleet.CanSubShipClassBeTargeted(SubShipModule.SubShipClass_Bomber))
								{
									availableNextStates.Add(battleStateSubShips);
									availableStateBonus.Add(battleStateSubShips, subShip.DamageCoefOnBomberProperty.Value);
								}
								break;
							case BattleStateSubShips.TargetType.Fighter:
								if (ennemyFleet.CanSubShipClassBeTargeted(SubShipModule.SubShipClass_Fighter))
								{
									availableNextStates.Add(battleStateSubShips);
									availableStateBonus.Add(battleStateSubShips, subShip.DamageCoefOnFighterProperty.Value);
								}
								break;
						}
					}
				}

				if (availableNextStates.Count > 1)
				{
					// Order: higher score first, then the state with fewer sub-ships currently in
					// it, then the lower Priority value. Example: two states both scored 1.5 with
					// 4 and 2 sub-ships in them; the one with 2 is picked.
					availableNextStates.Sort((left, right) =>
					{
						int sortPriority = -availableStateBonus[left].CompareTo(availableStateBonus[right]);
						if(sortPriority == 0)
						{
							int leftCount = 0;
							if(SubShipsCountByBattleState.ContainsKey(left.Name))
							{
								leftCount = SubShipsCountByBattleState[left.Name];
							}
							int rightCount = 0;
							if(SubShipsCountByBattleState.ContainsKey(right.Name))
							{
								rightCount = SubShipsCountByBattleState[right.Name];
							}
							sortPriority = leftCount.CompareTo(rightCount);
							if(sortPriority == 0)
							{
								sortPriority = left.Priority.CompareTo(right.Priority);
							}
						}
						return sortPriority;
					});
				}

				if(availableNextStates.Count == 0)
				{
					Diagnostics.LogWarning("[BattleSimulation_Fleet] ComputeSubShipNextState: no available state found. The interruption state is launched for the sub ship (" + subShip.SubShipModule.Name + ")");
					SwitchSubShipState(subShip, subShip.BattleSequence.InterruptionStateName, numberOfRound);
				}
				else
				{
					SwitchSubShipState(subShip, availableNextStates[0].Name, numberOfRound);
				}
			}
		}
		else
		{
			Diagnostics.LogWarning("[BattleSimulation_Fleet] ComputeSubShipNextState: no available state found after (" + subShip.CurrentBattleState.AssociatedState.Name + "). State null is set");
			SwitchSubShipState(subShip, null, numberOfRound);
		}
	}

	internal bool CanSubShipClassBeTargeted(StaticString subShipClass)
	{
		// Returns true as soon as one living sub-ship of the class can be targeted. A class
		// missing from LivingSubShips gives false.
		if (LivingSubShips.ContainsKey(subShipClass))
		{
			List<BattleSimulation_SubShip> subShips = LivingSubShips[subShipClass];
			for (int i = 0; i < subShips.Count; i++)
			{
				if (subShips[i].CanBeTargetedBySubShip())
				{
					return true;
				}
			}
		}
		return false;
	}

	internal void ComputeSubShipTarget(BattleSimulation_SubShip subShip, BattleSimulation_Fleet ennemyFleet)
	{
		switch(subShip.CurrentBattleState.AssociatedState.PreferredTargetType)
		{
			case BattleStateSubShips.TargetType.NoTarget:
				subShip.SetTargetAsSubShip(null);
				subShip.SetTargetAsShip(null);
				break;

			case BattleStateSubShips.TargetType.Bomber:
				// A bomber target that has no target of its own is made to target this sub-ship
				// back, so the two engage each other.
				BattleSimulation_SubShip target = GetSubShipTargetByType(SubShipModule.SubShipClass_Bomber, ennemyFleet);
				subShip.SetTargetAsSubShip(target);
				if (target != null && !target.HasTarget())
				{
					target.SetTargetAsSubShip(subShip)	;
				}
				break;

			case BattleStateSubShips.TargetType.Fighter:
				BattleSimulation_SubShip fighterTarget = null;
				// The preferred fighter target is a living, targetable fighter among this
				// sub-ship's chasers; if there are several, the last one in the list wins. Failing
				// that, the enemy fleet's best fighter is used.
				for (int i = 0; i < subShip.SubShipChasers.Count; i++)
				{
					if (subShip.SubShipChasers[i].SubShipClass == SubShipModule.SubShipClass_Fighter && subShip.SubShipChasers[i].IsAlive() && subShip.SubShipChasers[i].CanBeTargetedBySubShip())
					{
						fighterTarget = subShip.SubShipChasers[i];
					}
				}
				if (fighterTarget == null)
				{
					fighterTarget = GetSubShipTargetByType(SubShipModule.SubShipClass_Fighter, ennemyFleet);
				}
				subShip.SetTargetAsSubShip(fighterTarget);
				// The chosen fighter is made to target this sub-ship back when it has no valid
				// target.
				if (fighterTarget != null && !fighterTarget.HasValidTarget())
				{
					fighterTarget.SetTargetAsSubShip(subShip)	;
				}
				break;

			case BattleStateSubShips.TargetType.EnnemyShip:
				if (ennemyFleet.LivingShips.Count > 0)
				{
					// Picks a living enemy ship uniformly at random. With 3 living enemy ships,
					// Next(0, 3) yields 0, 1 or 2.
					int battleSimulatioNumber = battleSimulationRandom.Next(0, ennemyFleet.LivingShips.Count);
					BattleSimulation_Ship battleSimulatioShip = ennemyFleet.LivingShips[battleSimulatioNumber];
					subShip.SetTargetAsShip(battleSimulatioShip);
				}
				break;

			case BattleStateSubShips.TargetType.MyShip:
				BattleSimulation_Ship ship = subShip.Owner;
				// If the owner is no longer among this fleet's living ships, the first living ship
				// in the current sort order is used instead, or null when none are left.
				if (!LivingShips.Contains(ship))
				{
					if (LivingShips.Count > 0)
					{
						ship = LivingShips[0];
					}
					else
					{
						ship = null;
					}
				}
				subShip.SetTargetAsShip(ship);
				break;
		}
	}

	internal BattleSimulation_SubShip GetSubShipTargetByType(StaticString targetType, BattleSimulation_Fleet ennemyFleet)
	{
		BattleSimulation_SubShip target = null;
		if (ennemyFleet.LivingSubShips.ContainsKey(targetType))
		{
			List<BattleSimulation_SubShip> subShips = ennemyFleet.LivingSubShips[targetType];
			if (subShips.Count > 0)
			{
				// Sorts the enemy fleet's own list in place, putting targetable, least-chased and
				// weakest sub-ships first. This also reorders that list for anything that iterates
				// it later.
				if (subShips.Count > 1)
				{
					SortSubShipsListAsDefenders(subShips);
				}
				target = subShips[0];

				// Targetable sub-ships sort first, so a head that cannot be targeted means no
				// sub-ship of the class can be.
				if (!target.CanBeTargetedBySubShip())
				{
					target = null;
				}
			}
		}
		return target;
	}

	internal void SortAllSubShipsAsDefenders()
	{
		foreach (List<BattleSimulation_SubShip> subShipList in LivingSubShips.Values)
		{
			SortSubShipsListAsDefenders(subShipList);
		}
	}

	internal void SortAllSubShipAsAttackers()
	{
		foreach (List<BattleSimulation_SubShip> subShipList in LivingSubShips.Values)
		{
			subShipList.Sort((left, right) =>
			{
				// Each class list is ordered by ascending health, then by Name, so lower-health
				// sub-ships come first.
				int sortPriority = left.Health.CompareTo(right.Health);
				if (sortPriority == 0)
				{
					sortPriority = left.Name.CompareTo(right.Name);
				}
				return sortPriority;
			});
		}
	}

	internal void SortSubShipsListAsDefenders(List<BattleSimulation_SubShip> list)
	{
		list.Sort((left, right) =>
			{
				// Negating the bool comparison puts targetable sub-ships first, because true
				// compares above false. Ties go to fewer chasers, then lower health, then Name.
				// Example: two targetable fighters with 1 and 0 chasers; the one with 0 comes
				// first.
				int sortPriority = -left.CanBeTargetedBySubShip().CompareTo(right.CanBeTargetedBySubShip());
				if (sortPriority == 0)
				{
					sortPriority = left.GetChasersCount().CompareTo(right.GetChasersCount());
					if (sortPriority == 0)
					{
						sortPriority = left.Health.CompareTo(right.Health);
						if (sortPriority == 0)
						{
							sortPriority = left.Name.CompareTo(right.Name);
						}
					}
				}
				return sortPriority;
			});
	}

	internal void SwitchSubShipState(BattleSimulation_SubShip subShip, StaticString newStateName, int numberOfRound, bool forceSwitch = false)
	{
		// Without forceSwitch, a switch to the state already held does nothing and leaves the
		// counts alone. With forceSwitch, the same state is entered again, its count going down
		// and back up.
		if (!forceSwitch && subShip.IsInState(newStateName))
		{
			return;
		}

		// The old state's count is lowered before SwitchState is tried, and the new state's count
		// is raised only when SwitchState reports success.
		if(subShip.CurrentBattleState != null)
        {
            StaticString oldState = subShip.CurrentBattleState.AssociatedState.Name;
            if(SubShipsCountByBattleState.ContainsKey(oldState))
            {
                SubShipsCountByBattleState[oldState]--;
            }
        }

        if(subShip.SwitchState(newStateName, numberOfRound))
        {
            if(!SubShipsCountByBattleState.ContainsKey(newStateName))
            {
                SubShipsCountByBattleState.Add(newStateName, 1);
            }
            else
            {
                SubShipsCountByBattleState[newStateName]++;
            }
        }
    }
	
	internal BattleSimulation_Ship AddShip(Ship ship)
	{
		Diagnostics.Assert(null != Fleet);
		Diagnostics.Assert(null != ship);

		// Grows Ships by one and loads the ship into the new last slot with a matching Index. The
		// ship is not added to LivingShips or Health, so it only counts from the next BeginTurn.
		BattleSimulation_Ship[] newShips = new BattleSimulation_Ship[Ships.Length + 1];
		Ships.CopyTo(newShips, 0);
		Ships = newShips;
		Ships[Ships.Length - 1] = LoadShip(ship);
		Ships[Ships.Length - 1].Index = Ships.Length - 1;
		MaxHealth += Ships[Ships.Length - 1].MaxHealthProperty.Value;

		return Ships[Ships.Length - 1];
	}

	internal void AddDescriptor(SimulationObjectDescriptor descriptor)
	{
		Diagnostics.Assert(null != Fleets);

		// The descriptor is added to the simulation object of every merged fleet, not only the
		// first.
		for (int i = 0 ; i < Fleets.Length ; i++)
		{
			Fleets[i].SimulationObject.AddDescriptor(descriptor);
		}
	}

	internal void RefreshProperties()
	{
		Diagnostics.Assert(null != Fleets);

		for (int i = 0 ; i < Fleets.Length ; i++)
		{
			Fleets[i].RefreshProperties(false);
		}
	}

	internal void RemoveDescriptorByName(StaticString name)
	{
		Diagnostics.Assert(null != Fleets);
		for (int i = 0 ; i < Fleets.Length ; i++)
		{
			Fleets[i].SimulationObject.RemoveDescriptorByName(name);
		}
	}

	internal void RemoveShip(BattleSimulation_Ship ship)
	{
		Diagnostics.Assert(null != ship);

		Health -= ship.Health;

		// The slot is cleared and the ship listed as destroyed only when Ships[ship.Index] is this
		// exact instance. A ship whose slot is already null is therefore not added to
		// DestroyedShips a second time.
		if (object.ReferenceEquals(Ships[ship.Index], ship))
		{
			Diagnostics.Assert(ship.Index < Ships.Length);
			Ships[ship.Index] = null;
			DestroyedShips.Add(ship);
		}
	}

	// Private Methods
	private BattleSimulation_Ship LoadShip(Ship ship)
	{
		Diagnostics.Assert(null != ship);

		// Each ship shares the fleet's random generator and takes its priorities from the sorting
		// names current at call time.
		BattleSimulation_Ship result = new BattleSimulation_Ship(battleSimulationRandom);
		result.Load(ship);
		result.ComputeSortingProperties(defenderSortingProperty, attackerSortingProperty);
		return result;
	}
}
