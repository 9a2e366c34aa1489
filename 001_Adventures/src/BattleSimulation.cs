/*
 * Runs the turn-based combat model between two sides. Load turns the first given fleet into side
 * 0, merges all the others into side 1, and has both sides share one seeded Random. DoTurns then
 * plays rounds. Each round refreshes and begins both sides, lets the masked sides attack (ships
 * fire and sub-ships act), resolves each side's incoming salvos through interception, arrival,
 * deflection, absorption and armor, and ends the turn. The constructor picks the attack and turn
 * handlers from the expansion flag. NumberOfRounds counts played rounds until Reset.
 */
using System;
using System.Linq;
using System.Collections.Generic;

public class BattleSimulation
{
	private delegate void ComputeDefenseHandler(BattleSimulation_Fleet defender); 
	private delegate bool ComputeAttackHandler(BattleSimulation_Fleet attacker, BattleSimulation_Fleet defender);
	private delegate bool DoTuenHandler();
	/// <summary>
	/// Sortings that the next expansion attack applies; DoTurn_Xp1 sets them for each attacking
	/// side.
	/// </summary>
	private FleetSorting attackerFleetSortingForNextAttack;
	private FleetSorting defenderFleetSortingForNextAttack;

	private readonly ComputeDefenseHandler computeDefenseImpl;
	private readonly ComputeAttackHandler computeAttackImpl;
	private readonly DoTuenHandler doTurnImpl;
	/// <summary>
	/// Created from the seed in Load; the same instance goes to both sides and feeds the rolls in
	/// ComputeInterception.
	/// </summary>
	private System.Random battleSimulationRandom;

	/// <summary>
	/// Handlers are chosen once here, so the expansion flag at construction time governs the whole
	/// battle.
	/// </summary>
	public BattleSimulation()
	{
		NumberOfRounds = 0;
		if (DLC.ExpansionPack.Activated) {
			computeDefenseImpl = ComputeDefense_Xp1;
			computeAttackImpl = ComputeAttack_Xp1;
			doTurnImpl = DoTurn_Xp1;
		} else {
			computeDefenseImpl = ComputeDefense_Vanilla;
			computeAttackImpl = ComputeAttack_Vanilla;
			doTurnImpl = DoTurn_Vanilla;
		}
	}

	/// <summary>
	/// Indexed by side: the attacker's entry sorts the attacking side and the other entry sorts the
	/// defending side. Load sets both entries to the default sorting.
	/// </summary>
	public FleetSorting[] SelectedFleetSorting { get; set; }

	private void SetFleetSortingForNextAttack(FleetSorting attackerFleetSorting, FleetSorting defenderFleetSorting)
	{
		attackerFleetSortingForNextAttack = attackerFleetSorting;
		defenderFleetSortingForNextAttack = defenderFleetSorting;
	}

	private void ComputeDefense_Xp1(BattleSimulation_Fleet defender) {
        for (int defenderIndex = 0; defenderIndex < defender.LivingShips.Count; defenderIndex++) {
            BattleSimulation_Ship defenderShip;
            defenderShip = defender.LivingShips[defenderIndex];
            float armor;
            armor = defenderShip.ArmorProperty.Value;
            defenderShip.TouchedSalvosByWeaponClasses.Clear();
            foreach (var entry in defenderShip.IncomingSalvosByWeaponClasses) {
                StaticString weaponClass;
                weaponClass = entry.Key;
                List<BattleSimulation_Salvo> currentSalvos;
                currentSalvos = entry.Value;
                List<BattleSimulation_Defense> currentDefenses;
                bool hasDefenses;
                hasDefenses = defenderShip.DefensesByWeaponClasses.TryGetValue(weaponClass, out currentDefenses);
                if (hasDefenses) {
                    ComputeInterception(currentSalvos, currentDefenses);
                }
                List<BattleSimulation_Salvo> touchedSalvos;
                if (!defenderShip.TouchedSalvosByWeaponClasses.TryGetValue(weaponClass, out touchedSalvos)) {
                    touchedSalvos = new List<BattleSimulation_Salvo>();
                    defenderShip.TouchedSalvosByWeaponClasses.Add(weaponClass, touchedSalvos);
                }
                for (int salvoIndex = 0; salvoIndex < currentSalvos.Count; salvoIndex++) {
                    if (0 == currentSalvos[salvoIndex].TurnBeforeReach) {
                        touchedSalvos.Add(currentSalvos[salvoIndex]);
                        currentSalvos.RemoveAt(salvoIndex--);
                    } else {
                        currentSalvos[salvoIndex].TurnBeforeReach--;
                    }
                }
                if (hasDefenses) {
                    ComputeDeflection(touchedSalvos, currentDefenses);
                }
                float absorption;
                absorption = 0;
                if (hasDefenses) {
                    absorption = ComputeAbsorption(currentDefenses);
                }
                float damage;
                damage  = ComputeDamage(touchedSalvos, absorption, ref armor);
                defender.LivingShips[defenderIndex].Health -= damage;
                BattleSimulation_Ship.Statistics stats;
                stats = null;
                if (!defenderShip.StatisticsByWeaponClasses.TryGetValue(weaponClass, out stats)) {
                    stats = new BattleSimulation_Ship.Statistics();
                    defenderShip.StatisticsByWeaponClasses.Add(weaponClass, stats);
                }
                stats.DamageReceived += damage;
                stats.NumberOfSalvosReceived += touchedSalvos.Count;
            }
        }
        defender.ComputeSubShipIncomingSalvos();
    }

    /// <summary>
    /// Maps each attacker to a defender. Attackers are first dealt round-robin over the first
    /// min(defenders, firingShip) defenders, where firingShip is round(1 / targetingRatio), or all
    /// defenders when the ratio is near zero. For example, ratio 0.5 gives firingShip 2, so 5
    /// attackers over 4 defenders give counts [3, 2, 0, 0].
    /// </summary>
    private Dictionary<BattleSimulation_Ship, BattleSimulation_Ship> ProcessTargeting(List<BattleSimulation_Ship> attackerFleet, 
                                                                                      List<BattleSimulation_Ship> defenderFleet,
                                                                                      float targetingRatio) {
        var ret = new Dictionary<BattleSimulation_Ship, BattleSimulation_Ship>();
        var attackerCount = new int[defenderFleet.Count];
        int shipCount = attackerFleet.Count;
        int firingShip = targetingRatio < float.Epsilon ? defenderFleet.Count : (int)UnityEngine.Mathf.Round(1.0f / targetingRatio);

        while (shipCount > float.Epsilon) {
            for (int i = 0; i < UnityEngine.Mathf.Min(defenderFleet.Count, firingShip); i++) {
                if (shipCount > 0) {
                    attackerCount[i]++;
                    shipCount--;
                }
                else
                    break;
            }
        }

        int currentAttackerShip = 0;
        int[] attackerCountClone = (int[])attackerCount.Clone();

        //Focus Targeting
        if (targetingRatio > float.Epsilon) {
            // Focus targeting: consecutive attackers go to the same defender, so counts [3, 2, 0,
            // 0] put attackers 0 to 2 on defender 0 and attackers 3 and 4 on defender 1.
            for (int j = 0; j < defenderFleet.Count; j++) {
                for (int q = 0; q < attackerCount[j]; q++) {
                    ret.Add(attackerFleet[currentAttackerShip++], defenderFleet[j]);
                }
            }
        }
        //Multi Targeting
        else if (targetingRatio > -1e-45f) {
            while (attackerCountClone.Sum(i => i) != 0) {
                for (int m = 0; m < defenderFleet.Count; m++) {
                    if (attackerCountClone[m] > 0) {
                        ret.Add(attackerFleet[currentAttackerShip++], defenderFleet[m]);
                        attackerCountClone[m]--;
                    }
                }
            }
        }
        //Lone Soldier
        else {
            // Every attacker maps to null, so it fires at nobody but still runs its point
            // defenses.
            for (int n = 0; n < attackerFleet.Count; n++) {
                ret.Add(attackerFleet[n], null);
            }
        }
    
    return ret;

    }
	/// <summary>
	/// Returns false when either side has no living ships. Otherwise it applies the chosen sortings
	/// and then the attacker and defender sorts, and fires along the targeting map. Every attacker
	/// activates its point defenses whether or not it has a target.
	/// </summary>
	private bool ComputeAttack_Xp1(BattleSimulation_Fleet attacker, BattleSimulation_Fleet defender) {
        if (attacker.LivingShips.Count == 0) {
            return false;
        }
        int count = defender.LivingShips.Count;
        if (count == 0) {
            return false;
        }

        attacker.ApplyFleetSorting(attackerFleetSortingForNextAttack);
        defender.ApplyFleetSorting(defenderFleetSortingForNextAttack);

        attacker.SortAsAttacker();
        defender.SortAsDefender();

        var targetting = ProcessTargeting(attacker.LivingShips, defender.LivingShips, attacker.TargetingRatio);
        foreach (var item in targetting) {
            if (item.Value != null)
                item.Key.Fire(item.Value);

            item.Key.ActivatePointDefenses();
        }

        return true;
    }

	/// <summary>
	/// Has the same round shape as DoTurn_Vanilla, but sets the fleet sortings for each attacking
	/// side before that side attacks.
	/// </summary>
	private bool DoTurn_Xp1() {
        for (int fleetIndex = 0; fleetIndex < this.BattleSimulationFleets.Length; fleetIndex++) {
            this.BattleSimulationFleets[fleetIndex].RefreshProperties();
            this.BattleSimulationFleets[fleetIndex].BeginTurn(this.NumberOfRounds);
        }
        bool attacked = false;
        Diagnostics.Assert(2 == BattleSimulationFleets.Length);
        for (int attackerIndex = 0; attackerIndex < BattleSimulationFleets.Length; attackerIndex++) {
            // Bit i of Mask lets side i attack this round.
            if (0 == ((ulong)Mask & ((ulong)1 << attackerIndex))) {
                continue;
            }
            // attackerIndex ^ 1 is the opposing side: 0 faces 1 and 1 faces 0.
            SetFleetSortingForNextAttack(SelectedFleetSorting[attackerIndex], SelectedFleetSorting[attackerIndex ^ 1]);
            attacked |= ComputeAttack(BattleSimulationFleets[attackerIndex], BattleSimulationFleets[attackerIndex ^ 1]);
            attacked |= this.ComputeSubShipsActions(this.BattleSimulationFleets[attackerIndex], 
                                                    this.BattleSimulationFleets[attackerIndex ^ 1]);
        }
        // Defense runs only after both sides have acted, so both sides' attacks happen before
        // either side's damage is resolved.
        for (int i = 0; i < this.BattleSimulationFleets.Length; i++) {
            ComputeDefense(this.BattleSimulationFleets[i]);
        }
        for (int fleetIndex = 0; fleetIndex < this.BattleSimulationFleets.Length; fleetIndex++) {
            this.BattleSimulationFleets[fleetIndex].EndTurn(this.NumberOfRounds);
            this.BattleSimulationFleets[fleetIndex].RefreshProperties();
        }
        return attacked;
    }
	public BattleSimulation_Fleet[] BattleSimulationFleets { get; private set; }

	/// <summary>
	/// Number of the last played round, or -1 before any round.
	/// </summary>
	public int LastRoundNumber { get { return NumberOfRounds - 1; } }

	public uint Mask { get; private set; }

	public int NumberOfRounds { get; private set; }

	public int NumberOfRoundsPerPhase { get; set; }

	/// <summary>
	/// Plays numberOfRounds rounds and returns whether any attack or sub-ship action happened. Zero
	/// rounds only takes each side through a refresh and a begin/end pass with round -1, then
	/// returns false.
	/// </summary>
	public bool DoTurns(int numberOfRounds) {
		if (0 == numberOfRounds) {
			for (int i = 0; i < BattleSimulationFleets.Length; i++) {
				BattleSimulationFleets[i].RefreshProperties();
				BattleSimulationFleets[i].BeginTurn(-1);
				BattleSimulationFleets[i].EndTurn(-1);
				BattleSimulationFleets[i].RefreshProperties();
			}
			return false;
		}
		// Only sides flagged UnilateralDamageDealer attack. If no side is flagged, the mask gets
		// all bits set and both sides attack. For example, flagging only side 1 gives Mask 2, so
		// side 0 never fires.
		Mask = 0;
		for (int i = 0; i < BattleSimulationFleets.Length; i++) {
			BattleSimulation_Fleet fleet;
			fleet = BattleSimulationFleets[i];
			if (fleet.UnilateralDamageDealer) {
				Mask |= (uint)1 << i;
			}
		}
		if (0 == Mask) {
			Mask = uint.MaxValue;
		}
		bool attacked;
		attacked = false;
		// Each round runs with the current count as its round number, and the count then goes up
		// by one.
		while (0 < numberOfRounds--) {
			attacked |= DoTurn();
			NumberOfRounds += 1;
		}
		return attacked;
	}

	/// <summary>
	/// fleets must hold at least two entries: the first becomes side 0 and every further one is
	/// loaded into side 1. Both sides start on the default sorting.
	/// </summary>
	public void Load(Fleet[] fleets, int seed = 0) {
		Diagnostics.Assert(null != fleets);
		Diagnostics.Assert(0 != fleets.Length);
		battleSimulationRandom = new System.Random(seed);
		Diagnostics.Assert(2 <= fleets.Length);
		BattleSimulationFleets = new BattleSimulation_Fleet[2];
		BattleSimulationFleets[0] = new BattleSimulation_Fleet(battleSimulationRandom);
		BattleSimulationFleets[0].Load(fleets[0]);
		BattleSimulationFleets[1] = new BattleSimulation_Fleet(battleSimulationRandom);
		for (int i = 1; i < fleets.Length; i++)
		{
			BattleSimulationFleets[1].Load(fleets[i]);
		}
		IFleetSortingDatatable fleetSortingDatatable;
		fleetSortingDatatable = _Datatables.GetDatatable<IFleetSortingDatatable>();
		Diagnostics.Assert(null != fleetSortingDatatable);
		FleetSorting fleetSorting;
		fleetSorting = fleetSortingDatatable.GetValue("DefaultFleetSorting");
		SelectedFleetSorting = new[]{ fleetSorting, fleetSorting };
		for (int index = 0; index <= 1; index++)
		{
			var fleet = BattleSimulationFleets[index];
			var otherFleet = BattleSimulationFleets[index ^ 1];
			// A side facing an empire tagged AffinityEmperor gets the AffectedByBattleNet
			// descriptor, which is added only if its fleet lacks it; Unload removes it again.
			if (otherFleet.Fleet.Empire.SimulationObject.Tags.Contains("AffinityEmperor"))
			{
				var datatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
				Diagnostics.Assert(null != datatable);
				var descriptorName = "AffectedByBattleNet";
				if (!fleet.Fleet.SimulationObject.DescriptorExists(d => string.CompareOrdinal((string)d.Name, descriptorName) == 0))
				{
					SimulationObjectDescriptor descriptor;
					Diagnostics.Assert(datatable.TryGetValue(descriptorName, out descriptor));
					fleet.AddDescriptor(descriptor);
				}
			}
		}
	}

	/// <summary>
	/// Only rewinds the round counter; the sides keep their state.
	/// </summary>
	public void Reset() {
		NumberOfRounds = 0;
	}

	/// <summary>
	/// Removes the descriptor added in Load, unloads both sides and drops the array, so Load must
	/// run again before any other call.
	/// </summary>
	public void Unload() {
		for (int index = 0; index <= 1; index++)
		{
			this.BattleSimulationFleets[index].RemoveDescriptorByName("AffectedByBattleNet");
		}
		for (int i = 0; i < BattleSimulationFleets.Length; i++) {
			BattleSimulationFleets[i].Unload();
		}
		BattleSimulationFleets = null;
	}

	/// <summary>
	/// Refreshes properties before healing each side.
	/// </summary>
	public void Heal()
	{
		for (int i = 0; i < BattleSimulationFleets.Length; i++)
		{
			BattleSimulationFleets[i].RefreshProperties();
			BattleSimulationFleets[i].Heal();
		}
	}

	public void ChangeSortingProperties(StaticString defenderPropertyName, bool defenderAscending, StaticString attackerPropertyName, bool attackerAscending)
	{
		for (int fleetIndex = 0; fleetIndex < BattleSimulationFleets.Length; fleetIndex++)
		{
			BattleSimulationFleets[fleetIndex].ChangeSortingProperties(defenderPropertyName, defenderAscending, attackerPropertyName, attackerAscending);
		}
	}

	private bool DoTurn() {
		return doTurnImpl.Invoke();
	}

	/// <summary>
	/// One round: refresh and begin both sides, let each masked side attack and run sub-ship
	/// actions against the other side, resolve defense on both sides, then end and refresh. Returns
	/// whether anything acted.
	/// </summary>
	private bool DoTurn_Vanilla() {
		for (int fleetIndex = 0; fleetIndex < BattleSimulationFleets.Length; fleetIndex++) {
			BattleSimulationFleets[fleetIndex].RefreshProperties();
			BattleSimulationFleets[fleetIndex].BeginTurn(NumberOfRounds);
		}
		bool attacked;
		attacked = false;
		Diagnostics.Assert(2 == BattleSimulationFleets.Length);
		for (int attackerIndex = 0; attackerIndex < BattleSimulationFleets.Length; attackerIndex++) {
			if (0 == (Mask & ((ulong)1 << attackerIndex))) {
				continue;
			}
			attacked |= ComputeAttack(BattleSimulationFleets[attackerIndex], BattleSimulationFleets[attackerIndex ^ 1]);
			attacked |= ComputeSubShipsActions(BattleSimulationFleets[attackerIndex], BattleSimulationFleets[attackerIndex ^ 1]);
		}
		for (int fleetIndex = 0; fleetIndex < BattleSimulationFleets.Length; fleetIndex++) {
			ComputeDefense(BattleSimulationFleets[fleetIndex]);
		}
		for (int fleetIndex = 0; fleetIndex < BattleSimulationFleets.Length; fleetIndex++) {
			BattleSimulationFleets[fleetIndex].EndTurn(NumberOfRounds);
			BattleSimulationFleets[fleetIndex].RefreshProperties();
		}
		return attacked;
	}

	/// <summary>
	/// Reports activity when either side has living sub-ships, even if only the defender has them;
	/// only the attacker's sub-ships take their turn here.
	/// </summary>
	private bool ComputeSubShipsActions(BattleSimulation_Fleet attacker, BattleSimulation_Fleet defender) {
		if (0 == attacker.LivingSubShips.Count && 0 == defender.LivingSubShips.Count) {
			return false;
		}
		attacker.DoSubShipsTurn(defender, NumberOfRounds);
		return true;
	}

	private bool ComputeAttack(BattleSimulation_Fleet attacker, BattleSimulation_Fleet defender) {
		return computeAttackImpl.Invoke(attacker, defender);
	}

	/// <summary>
	/// Ships fire round-robin over the sorted defenders: attacker i hits defender i % count, so 5
	/// attackers on 2 defenders hit 0, 1, 0, 1, 0.
	/// </summary>
	private bool ComputeAttack_Vanilla(BattleSimulation_Fleet attacker, BattleSimulation_Fleet defender) {
		if (0 == attacker.LivingShips.Count) {
			return false;
		}
		int count;
		count = defender.LivingShips.Count;
		if (0 == count) {
			return false;
		}
		attacker.SortAsAttacker();
		defender.SortAsDefender();
		for (int index = 0; index < attacker.LivingShips.Count; index++) {
			int currentTarget;
			currentTarget = index % count;
			attacker.LivingShips[index].Fire(defender.LivingShips[currentTarget]);
		}
		return true;
	}

	private void ComputeDefense(BattleSimulation_Fleet defender) {
        ComputeDefense_Vanilla(defender);
    }

	/// <summary>
	/// Resolves each living ship's incoming salvos class by class. The armor pool is read once per
	/// ship and passed by ref, so armor spent against one class is gone for the next class;
	/// absorption is recomputed for each class.
	/// </summary>
	private void ComputeDefense_Vanilla(BattleSimulation_Fleet defender) {
		for (int defenderIndex = 0; defenderIndex < defender.LivingShips.Count; defenderIndex++) {
			BattleSimulation_Ship defenderShip;
			defenderShip = defender.LivingShips[defenderIndex];
			float armor;
			armor = defenderShip.ArmorProperty.Value;
			// Touched lists hold only this turn's arrivals.
			defenderShip.TouchedSalvosByWeaponClasses.Clear();
			foreach (var entry in defenderShip.IncomingSalvosByWeaponClasses) {
				StaticString weaponClass;
				weaponClass = entry.Key;
				List<BattleSimulation_Salvo> currentSalvos;
				currentSalvos = entry.Value;
				List<BattleSimulation_Defense> currentDefenses;
				bool hasDefenses;
				hasDefenses = defenderShip.DefensesByWeaponClasses.TryGetValue(weaponClass, out currentDefenses);
				// Interception runs on every salvo still in flight, so a salvo faces a roll each
				// turn until it lands.
				if (hasDefenses) {
					ComputeInterception(currentSalvos, currentDefenses);
				}
				List<BattleSimulation_Salvo> touchedSalvos;
				if (!defenderShip.TouchedSalvosByWeaponClasses.TryGetValue(weaponClass, out touchedSalvos)) {
					touchedSalvos = new List<BattleSimulation_Salvo>();
					defenderShip.TouchedSalvosByWeaponClasses.Add(weaponClass, touchedSalvos);
				}
				// Salvos with zero turns left land and leave the incoming list, and the rest count
				// down, so a salvo with 2 turns left lands on the third call. Intercepted salvos
				// stay in the lists; deflection and damage skip them.
				for (int salvoIndex = 0; salvoIndex < currentSalvos.Count; salvoIndex++) {
					if (0 == currentSalvos[salvoIndex].TurnBeforeReach) {
						touchedSalvos.Add(currentSalvos[salvoIndex]);
						currentSalvos.RemoveAt(salvoIndex--);
					} else {
						currentSalvos[salvoIndex].TurnBeforeReach--;
					}
				}
				if (hasDefenses) {
					ComputeDeflection(touchedSalvos, currentDefenses);
				}
				float absorption;
				absorption = 0;
				if (hasDefenses) {
					absorption = ComputeAbsorption(currentDefenses);
				}
				float damage;
				damage = ComputeDamage(touchedSalvos, absorption, ref armor);
				defender.LivingShips[defenderIndex].Health -= damage;
				// Stats are kept per weapon class, created on first use, and accumulate over
				// turns.
				BattleSimulation_Ship.Statistics stats;
				stats = null;
				if (!defenderShip.StatisticsByWeaponClasses.TryGetValue(weaponClass, out stats)) {
					stats = new BattleSimulation_Ship.Statistics();
					defenderShip.StatisticsByWeaponClasses.Add(weaponClass, stats);
				}
				stats.DamageReceived += damage;
				stats.NumberOfSalvosReceived += touchedSalvos.Count;
			}
		}
        // Sub-ship salvos are handled by the fleet after the main ships.
        defender.ComputeSubShipIncomingSalvos();
    }

	/// <summary>
	/// Each defense shoots ModuleCount times at salvos not yet intercepted, aiming at (defenseIndex
	/// + shot) modulo the remaining count. A shot hits when a roll in [0, 1), times the salvo's
	/// evasion, times its weapon's turns-to-reach plus 1, is at most the accuracy. For example,
	/// evasion 2 and 1 turn give a factor of 4, so accuracy 1 hits when the roll is at most 0.25. A
	/// hit salvo is flagged and dropped from the pool, and the method returns once the pool is
	/// empty.
	/// </summary>
	private void ComputeInterception(List<BattleSimulation_Salvo> currentSalvos,
									 List<BattleSimulation_Defense> currentDefenses) {
		Predicate<BattleSimulation_Salvo> filterPredicate;
		filterPredicate = delegate(BattleSimulation_Salvo salvo) {
			return !salvo.IsIntercepted;
		};
		List<BattleSimulation_Salvo> currentNotInterceptedSalvos;
		currentNotInterceptedSalvos = currentSalvos.FindAll(filterPredicate);
		for (int defenseIndex = 0; defenseIndex < currentDefenses.Count; defenseIndex++) {
			for (int index = 0; index < currentDefenses[defenseIndex].ModuleCountProperty.Value; index++) {
				if (0 == currentNotInterceptedSalvos.Count) {
					return;
				}
				// Defenses with no accuracy skip their shots.
				if (0 >= currentDefenses[defenseIndex].InterceptionAccuracyProperty.Value) {
					continue;
				}
				int currentSalvoIndex;
				currentSalvoIndex = (defenseIndex + index) % currentNotInterceptedSalvos.Count;
				bool intercepted;
				intercepted = (float)battleSimulationRandom.NextDouble() * currentNotInterceptedSalvos[currentSalvoIndex].InterceptionEvasion * (currentNotInterceptedSalvos[currentSalvoIndex].BattleSimulationWeapon.TurnBeforeReachProperty.Value + 1) <= currentDefenses[defenseIndex].InterceptionAccuracyProperty.Value;
				if (intercepted) {
					currentNotInterceptedSalvos[currentSalvoIndex].IsIntercepted = intercepted;
					currentNotInterceptedSalvos.RemoveAt(currentSalvoIndex);
				}
			}
		}
	}

	/// <summary>
	/// Spends each defense's budget, floor(DeflectionPerTurn × ModuleCount), on the touched salvos
	/// in order, skipping intercepted ones. The budget is added to a salvo's Deflected. When
	/// LivingProjectiles then reads zero or below, its negation carries on to the next salvo;
	/// otherwise the budget is spent. For example, a budget of 5 on a salvo left at -2 moves 2 on.
	/// Each defense starts a fresh budget where the previous one stopped.
	/// </summary>
	private void ComputeDeflection(List<BattleSimulation_Salvo> currentSalvos,
								   List<BattleSimulation_Defense> currentDefenses) {
		BattleSimulation_Salvo salvo;
		int firstIndex;
		firstIndex = 0;
		for (; currentSalvos.Count > firstIndex && currentSalvos[firstIndex].IsIntercepted; firstIndex++) ;
		for (int defenseIndex = 0; defenseIndex < currentDefenses.Count; defenseIndex++) {
			if (currentSalvos.Count <= firstIndex) {
				return;
			}
			int deflectLeft;
			deflectLeft = UnityEngine.Mathf.FloorToInt(currentDefenses[defenseIndex].DeflectionPerTurnProperty.Value * currentDefenses[defenseIndex].ModuleCountProperty.Value);
			while (0 < deflectLeft && currentSalvos.Count > firstIndex) {
				salvo = currentSalvos[firstIndex];
				salvo.Deflected += deflectLeft;
				if (0 >= salvo.LivingProjectiles) {
					deflectLeft = -salvo.LivingProjectiles;
					firstIndex++;
					for (; currentSalvos.Count > firstIndex && currentSalvos[firstIndex].IsIntercepted; firstIndex++) ;
				} else {
					deflectLeft = 0;
				}
			}
		}
	}

	/// <summary>
	/// Sums Absorption × ModuleCount over the class's defenses; for example, defenses of 3 × 2 and
	/// 5 × 1 give 11.
	/// </summary>
	private float ComputeAbsorption(List<BattleSimulation_Defense> currentDefenses) {
		float absorptionIncrement;
		absorptionIncrement = 0;
		for (int defenseIndex = 0; defenseIndex < currentDefenses.Count; defenseIndex++) {
			absorptionIncrement += currentDefenses[defenseIndex].AbsorptionProperty.Value * currentDefenses[defenseIndex].ModuleCountProperty.Value;
		}
		return absorptionIncrement;
	}

	/// <summary>
	/// Adds up what is left of each landing salvo after absorption and then armor, skipping salvos
	/// that miss, were intercepted or have no damage. Absorption is first set as the salvo's
	/// Absorbed. If Damage then reads zero or below, its negation carries on to the next salvo and
	/// Absorbed is trimmed to the part used: Damage -4 after 10 absorbed leaves 4 and sets Absorbed
	/// to 6. Otherwise absorption is used up, and armor is applied the same way, with leftover
	/// armor going back to the caller through ref.
	/// </summary>
	private float ComputeDamage(List<BattleSimulation_Salvo> salvos,
								float absorption,
								ref float armor) {
		float ret;
		ret = 0;
		BattleSimulation_Salvo salvo;
		for (int index = 0; index < salvos.Count; index++) {
			salvo = salvos[index];
			if (!salvo.WillTouch || salvo.IsIntercepted || 0 >= salvo.Damage) {
				continue;
			} 
			salvo.Absorbed = absorption;
			if (0 >= salvo.Damage) {
				absorption = -salvo.Damage;
				salvo.Absorbed -= absorption;
				continue;
			}
			absorption = 0;
			if (0 < armor) {
				salvo.Absorbed += armor;
				if (0 >= salvo.Damage) {
					armor = -salvo.Damage;
					salvo.Absorbed -= armor;
					continue;
				}
				armor = 0;
			}
			if (0 >= salvo.Damage) {
				continue;
			}
			ret += salvo.Damage;
		}
		return ret;
	}
}
