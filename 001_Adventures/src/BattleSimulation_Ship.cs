using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A ship in the battle simulation: its weapons, defenses, squadrons and point defenses grouped
/// by class, the salvos on their way to it, and the statistics of what it fired and received.
/// Its health is the ship's own Health property.
/// </summary>
public class BattleSimulation_Ship
{
	#region Fields

	/// <summary>
	/// Shared by every weapon, defense, squadron and point defense built in Load, so all draw from
	/// one sequence.
	/// </summary>
	private readonly System.Random battleSimulationRandom;

	#endregion

	/// <summary>
	/// All collections start empty; Load fills them from a ship.
	/// </summary>
	public BattleSimulation_Ship(System.Random battleSimulationRandom)
	{
		this.battleSimulationRandom = battleSimulationRandom;
		this.WeaponsByWeaponClasses = new Dictionary<StaticString, List<BattleSimulation_Weapon>>();
		this.DefensesByWeaponClasses = new Dictionary<StaticString, List<BattleSimulation_Defense>>();
		this.IncomingSalvosByWeaponClasses = new Dictionary<StaticString, List<BattleSimulation_Salvo>>();
		this.TouchedSalvosByWeaponClasses = new Dictionary<StaticString, List<BattleSimulation_Salvo>>();
		this.IncomingSalvosBySubShipClasses = new Dictionary<StaticString, List<BattleSimulation_SubShipSalvo>>();
		this.StatisticsByWeaponClasses = new Dictionary<StaticString, Statistics>();
		this.StatisticsBySubShipClasses = new Dictionary<StaticString, Statistics>();
		this.SubShipsBySubShipClasses = new Dictionary<StaticString, List<BattleSimulation_SubShip>>();
		this.SubShipAssailants = new List<BattleSimulation_SubShip>();
		this.PointDefenses = new List<BattleSimulation_PointDefense>();
	}

	#region Properties

	public float AttackerPriority { get; private set; }

	public SimulationObjectProperty ArmorProperty { get; private set; }

	public float CurrentPhaseHealing { get; private set; }

	public float DefenderPriority { get; private set; }

	public Dictionary<StaticString, List<BattleSimulation_Defense>> DefensesByWeaponClasses { get; private set; }

	public SimulationObjectProperty EvadeProperty { get; private set; }

	public SimulationObjectProperty EvasionDisorientationProperty { get; private set; }

	public float Health
	{
		get
		{
			return this.HealthProperty.Value;
		}

		set
		{
			// Value and BaseValue are both written, so they agree after every change.
			this.HealthProperty.Value = this.HealthProperty.BaseValue = value;
		}
	}

	/// <summary>
	/// Health when the turn began, taken at Load and at each BeginTurn.
	/// </summary>
	public float HealthAtTurnStart { get; set; }

	public SimulationObjectProperty HealthProperty { get; private set; }

	public SimulationObjectProperty HullWeaknessProperty { get; private set; }

	public Dictionary<StaticString, List<BattleSimulation_SubShipSalvo>> IncomingSalvosBySubShipClasses { get; private set; }

	public Dictionary<StaticString, List<BattleSimulation_Salvo>> IncomingSalvosByWeaponClasses { get; private set; }

	public int Index { get; set; }

	public SimulationObjectProperty MaxHealthProperty { get; private set; }

	public List<BattleSimulation_PointDefense> PointDefenses { get; private set; }

	public Ship Ship { get; private set; }

	public string ShipSize { get; private set; }

	public Dictionary<StaticString, Statistics> StatisticsBySubShipClasses { get; private set; }

	public Dictionary<StaticString, Statistics> StatisticsByWeaponClasses { get; private set; }

	/// <summary>
	/// The enemy squadrons that attack this ship, which its point defenses fire on.
	/// </summary>
	public List<BattleSimulation_SubShip> SubShipAssailants { get; private set; }

	public Dictionary<StaticString, List<BattleSimulation_SubShip>> SubShipsBySubShipClasses { get; private set; }

	public int SuccessfullEvasionsCount { get; set; }

	public Dictionary<StaticString, List<BattleSimulation_Salvo>> TouchedSalvosByWeaponClasses { get; private set; }

	public Dictionary<StaticString, List<BattleSimulation_Weapon>> WeaponsByWeaponClasses { get; private set; }

	#endregion

	#region Methods

	public void Load(Ship ship)
	{
		// Load needs a ship; every property below comes from its simulation object.
		Diagnostics.Assert(null != ship);
		this.Ship = ship;

		SimulationObject simulationObject = ship.SimulationObject;
		this.HealthProperty = simulationObject.GetProperty(SimulationObjectProperties.Health);
		this.MaxHealthProperty = simulationObject.GetProperty(SimulationObjectProperties.MaxHealth);
		this.ArmorProperty = simulationObject.GetProperty("Armor");
		this.EvadeProperty = simulationObject.GetProperty(SimulationObjectProperties.Evade);
		this.EvasionDisorientationProperty = simulationObject.GetProperty("EvasionDisorientation");
		this.HullWeaknessProperty = simulationObject.GetProperty("HullWeakness");
		Diagnostics.Assert(null != this.HealthProperty, "[BattleSimulation_Ship] Load: Invalid null HealthProperty.");
		Diagnostics.Assert(null != this.MaxHealthProperty, "[BattleSimulation_Ship] Load: Invalid null MaxHealthProperty.");
		Diagnostics.Assert(null != this.ArmorProperty, "[BattleSimulation_Ship] Load: Invalid null ArmorProperty.");
		Diagnostics.Assert(null != this.EvadeProperty, "[BattleSimulation_Ship] Load: Invalid null EvadeProperty.");
		Diagnostics.Assert(null != this.EvasionDisorientationProperty, "[BattleSimulation_Ship] Load: Invalid null EvasionDisorientationProperty.");
		Diagnostics.Assert(null != this.HullWeaknessProperty, "[BattleSimulation_Ship] Load: Invalid null HullWeaknessProperty.");
		this.ShipSize = (string)simulationObject.GetDescriptorNameFromType("ShipSize");
		this.HealthAtTurnStart = this.Health;
		this.SuccessfullEvasionsCount = 0;

		for (int index = 0; index < ship.ShipModules.Length; index++)
		{
			ShipModule shipModule = ship.ShipModules[index];
			if (shipModule.Module is WeaponModule)
			{
				BattleSimulation_Weapon weapon = new BattleSimulation_Weapon(this.battleSimulationRandom);
				weapon.Load(shipModule, this);
				// Weapons are grouped by weapon class; GetList creates a class's list the first
				// time it is used.
				BattleSimulation_Ship.GetList(this.WeaponsByWeaponClasses, weapon.WeaponClass).Add(weapon);
			}
			else if (shipModule.Module is DefenseModule)
			{
				BattleSimulation_Defense defense = new BattleSimulation_Defense(this.battleSimulationRandom);
				defense.Load(shipModule);
				BattleSimulation_Ship.GetList(this.DefensesByWeaponClasses, defense.WeaponClass).Add(defense);
			}
			else if (shipModule.Module is SubShipModule)
			{
				// One squadron per module still standing.
				int count = (int)shipModule.GetPropertyValue(SimulationObjectProperties.EffectiveCount);
				for (int squadron = 0; squadron < count; squadron++)
				{
					BattleSimulation_SubShip subShip = new BattleSimulation_SubShip(this.battleSimulationRandom);
					subShip.Load(shipModule, this, squadron);
					BattleSimulation_Ship.GetList(this.SubShipsBySubShipClasses, subShip.SubShipClass).Add(subShip);
				}
			}
			else if (shipModule.Module is PointDefenseModule)
			{
				BattleSimulation_PointDefense pointDefense = new BattleSimulation_PointDefense(this.battleSimulationRandom);
				pointDefense.Load(shipModule, this);
				this.PointDefenses.Add(pointDefense);
			}
		}

		// Each class list is sorted once all modules are loaded, so later passes walk them in
		// module priority order.
		foreach (List<BattleSimulation_Weapon> weapons in this.WeaponsByWeaponClasses.Values)
		{
			weapons.Sort(new BattleSimulation_Weapon.CompareByWeaponModulePriority());
		}
		foreach (List<BattleSimulation_Defense> defenses in this.DefensesByWeaponClasses.Values)
		{
			defenses.Sort(new BattleSimulation_Defense.CompareByDefenseModulePriority());
		}
	}

	/// <summary>
	/// The statistics dictionaries are left in place, so the battle's figures stay readable after
	/// Unload.
	/// </summary>
	public void Unload()
	{
		foreach (List<BattleSimulation_Weapon> weapons in this.WeaponsByWeaponClasses.Values)
		{
			for (int index = 0; index < weapons.Count; index++)
			{
				weapons[index].Unload();
			}
		}
		foreach (List<BattleSimulation_Defense> defenses in this.DefensesByWeaponClasses.Values)
		{
			for (int index = 0; index < defenses.Count; index++)
			{
				defenses[index].Unload();
			}
		}
		foreach (List<BattleSimulation_SubShip> subShips in this.SubShipsBySubShipClasses.Values)
		{
			for (int index = 0; index < subShips.Count; index++)
			{
				subShips[index].Unload();
			}
		}
		for (int index = 0; index < this.PointDefenses.Count; index++)
		{
			this.PointDefenses[index].Unload();
		}

		this.WeaponsByWeaponClasses.Clear();
		this.DefensesByWeaponClasses.Clear();
		this.IncomingSalvosByWeaponClasses.Clear();
		this.TouchedSalvosByWeaponClasses.Clear();
		this.IncomingSalvosBySubShipClasses.Clear();
		this.SubShipAssailants.Clear();
		this.PointDefenses.Clear();
	}

	public void ComputeSortingProperties(StaticString defenderPropertyName, StaticString attackerPropertyName)
	{
		// A null or empty property name gives priority 0, and 0 is also the default passed for a
		// missing property.
		this.DefenderPriority = string.IsNullOrEmpty(defenderPropertyName) ? 0f : this.Ship.SimulationObject.GetPropertyValue(defenderPropertyName, 0f);
		this.AttackerPriority = string.IsNullOrEmpty(attackerPropertyName) ? 0f : this.Ship.SimulationObject.GetPropertyValue(attackerPropertyName, 0f);
	}

	public void BeginTurn()
	{
		// Only squadron salvos are cleared each turn; the weapon salvo lists are left as they are.
		this.HealthAtTurnStart = this.Health;
		foreach (List<BattleSimulation_SubShipSalvo> salvos in this.IncomingSalvosBySubShipClasses.Values)
		{
			salvos.Clear();
		}
	}

	/// <summary>
	/// A ship brought down while it has an emergency shelter is tagged "Zombie": it counts as
	/// lost in the battle and is restored with a little health at the report.
	/// </summary>
	public void EndTurn()
	{
		// The Contains check means a ship downed again is not tagged twice. A restoration value of
		// 0 or less means no tag.
		if (0f >= this.Health && !this.Ship.Tags.Contains("Zombie") && 0f < this.Ship.SimulationObject.GetPropertyValue("EmergencyShelterHealthRestoration", 0f))
		{
			this.Ship.Tags.AddTag("Zombie");
		}
	}

	/// <summary>
	/// Every weapon due to fire launches one salvo per module on the target.
	/// </summary>
	public void Fire(BattleSimulation_Ship target)
	{
		foreach (KeyValuePair<StaticString, List<BattleSimulation_Weapon>> pair in this.WeaponsByWeaponClasses)
		{
			List<BattleSimulation_Weapon> weapons = pair.Value;
			for (int index = 0; index < weapons.Count; index++)
			{
				BattleSimulation_Weapon weapon = weapons[index];
				// Weapons that are not due to fire this turn are skipped.
				if (!weapon.NeedFire())
				{
					continue;
				}

				// One weapon entry stands for identical modules: a ModuleCount of 3 gives three
				// salvos.
				int count = (int)weapon.ModuleCount.Value;
				for (int module = 0; module < count; module++)
				{
					BattleSimulation_Salvo salvo = weapon.Fire(target);
					// Salvos are filed on the target under the firing weapon's class.
					BattleSimulation_Ship.GetList(target.IncomingSalvosByWeaponClasses, pair.Key).Add(salvo);

					Statistics statistics = BattleSimulation_Ship.GetStatistics(this.StatisticsByWeaponClasses, pair.Key);
					statistics.NumberOfSalvosFired++;
					// Counts every projectile at full damage, before armor or evasion: 4
					// projectiles of 10 add 40.
					statistics.DamageFired += salvo.NumberPerSalvo * salvo.DamagePerProjectile;
				}
			}
		}
	}

	/// <summary>
	/// Each point defense fires on every living squadron assailing the ship.
	/// </summary>
	public void ActivatePointDefenses()
	{
		if (0 == this.PointDefenses.Count)
		{
			return;
		}

		// Copied to an array so this loop is not disturbed if firing changes SubShipAssailants.
		BattleSimulation_SubShip[] assailants = this.SubShipAssailants.ToArray();
		for (int index = 0; index < assailants.Length; index++)
		{
			// Dead squadrons draw no fire.
			if (!assailants[index].IsAlive())
			{
				continue;
			}
			for (int pointDefense = 0; pointDefense < this.PointDefenses.Count; pointDefense++)
			{
				this.PointDefenses[pointDefense].Fire(assailants[index]);
			}
		}
	}

	/// <summary>
	/// The salvo's damage is soaked by the armor left to the ship this round, then taken from its
	/// health.
	/// </summary>
	public void DealDamages(BattleSimulation_SubShipSalvo salvo, ref float armor)
	{
		float damage = salvo.Damage;
		// Armor is shared through ref across the round's salvos: with 30 armor, a salvo of 20 is
		// fully soaked and leaves 10 for the next.
		if (0f < damage && 0f < armor)
		{
			float soaked = Mathf.Min(armor, damage);
			armor -= soaked;
			damage -= soaked;
		}
		// Clamped so that a negative salvo damage never raises health.
		damage = Mathf.Max(0f, damage);
		this.Health -= damage;

		Statistics statistics = BattleSimulation_Ship.GetStatistics(this.StatisticsBySubShipClasses, salvo.BattleSimulationSubShip.SubShipClass);
		statistics.NumberOfSalvosReceived++;
		// Received damage counts only what got past the armor.
		statistics.DamageReceived += damage;
	}

	/// <summary>
	/// The repairs of the phase: the ship's battle healing plus its percentage of max health.
	/// </summary>
	public void Heal()
	{
		this.InstantHeal(this.Ship.SimulationObject.GetPropertyValue("BattleHealing", 0f), this.Ship.SimulationObject.GetPropertyValue("BattleHealingPercent", 0f));
	}

	/// <summary>
	/// Heals a living ship by the value plus the percentage of its max health, up to its max health.
	/// </summary>
	public void InstantHeal(float repairValue, float repairPercent)
	{
		// Reset first, so a dead ship reports no healing for the phase.
		this.CurrentPhaseHealing = 0f;
		float health = this.Health;
		// Ships at 0 health or below are not healed.
		if (0f >= health)
		{
			return;
		}

		float maxHealth = this.MaxHealthProperty.Value;
		// Percent is a fraction of max health: a value of 10 and a percent of 0.05 on max health
		// 200 heal 20.
		float healing = Mathf.Max(0f, repairValue + repairPercent * maxHealth);
		// Capped at max health and never negative: at 190 of 200 with 20 healing, only 10 is
		// applied.
		this.CurrentPhaseHealing = Mathf.Max(0f, Mathf.Min(maxHealth, health + healing) - health);
		this.Health = health + this.CurrentPhaseHealing;
	}

	internal Statistics GetSubShipStatistics(StaticString subShipClass)
	{
		return BattleSimulation_Ship.GetStatistics(this.StatisticsBySubShipClasses, subShipClass);
	}

	/// <summary>
	/// Returns the key's list, adding an empty one on first use.
	/// </summary>
	private static List<T> GetList<T>(Dictionary<StaticString, List<T>> dictionary, StaticString key)
	{
		List<T> list;
		if (!dictionary.TryGetValue(key, out list))
		{
			list = new List<T>();
			dictionary.Add(key, list);
		}
		return list;
	}

	/// <summary>
	/// Returns the key's statistics, adding a zeroed entry on first use.
	/// </summary>
	private static Statistics GetStatistics(Dictionary<StaticString, Statistics> dictionary, StaticString key)
	{
		Statistics statistics;
		if (!dictionary.TryGetValue(key, out statistics))
		{
			statistics = new Statistics();
			dictionary.Add(key, statistics);
		}
		return statistics;
	}

	#endregion

	#region Nested types

	/// <summary>
	/// What was fired and received for a weapon or squadron class.
	/// </summary>
	public class Statistics
	{
		public float DamageFired { get; set; }

		public float DamageReceived { get; set; }

		public float NumberOfSalvosFired { get; set; }

		public float NumberOfSalvosReceived { get; set; }

		/// <summary>
		/// Sums field by field into a new object; neither operand is changed.
		/// </summary>
		public static Statistics operator +(Statistics left, Statistics right)
		{
			Statistics sum = new Statistics();
			sum.DamageFired = left.DamageFired + right.DamageFired;
			sum.DamageReceived = left.DamageReceived + right.DamageReceived;
			sum.NumberOfSalvosFired = left.NumberOfSalvosFired + right.NumberOfSalvosFired;
			sum.NumberOfSalvosReceived = left.NumberOfSalvosReceived + right.NumberOfSalvosReceived;
			return sum;
		}
	}

	#endregion
}
