/*
 * Builds and rescores an expansion-pack empire AI's ship designs from its per-weapon-class and
 * per-range-class analyses. RefreshRegistryValues reads personality registry tables into two
 * dictionaries: one of range-versus-range coefficients and one of range-versus-weapon-class
 * coefficients. RecomputeShipDesigns combines those tables, the analyses and the enemy's strongest
 * range into a list of scored module repartition summaries, sorted highest first. Each
 * ShipDesignTemplateHolder_Xp1 then fills a candidate design from that list and keeps it only if
 * it outscores the current design. Until a refresh has filled the dictionaries, every efficiency
 * lookup falls back to 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

public class AILayer_ShipDesign_Xp1 : AILayer_ShipDesign
{
	/// <summary>
	/// One scored target for module selection. Match requires the family to be equal, and treats an
	/// empty range or specialization on the template repartition as a wildcard.
	/// </summary>
	public class ModuleRepartitionSummary
	{
		// Series of descriptors of the target module repartition
		public StaticString ModuleFamily{ get; set;}
		public StaticString ModuleCategory{ get; set;}
		public StaticString ModuleRange{ get; set;}
		public StaticString ModuleSpecialization{ get; set;}

		public float Scoring{ get; set;}

		public bool Match(ShipDesignTemplate.ModuleRepartition match)
		{
			return (match.ModuleFamily == ModuleFamily && 
				(string.IsNullOrEmpty(match.ModuleRange) || match.ModuleRange == ModuleRange) && 
				(string.IsNullOrEmpty(match.ModuleSpecialization) || match.ModuleSpecialization == ModuleSpecialization));
		}
	}

	public class ShipDesignTemplateHolder_Xp1 : ShipDesignTemplateHolder
	{
		public ShipDesignTemplateHolder_Xp1(Empire empire, ShipDesignTemplate shipDesignTemplate) : base(empire, shipDesignTemplate)
		{

		}

		/// <summary>
		/// Starts from a copy of the current design, or from a fresh design if there is none and
		/// the hull is unlocked; otherwise it does nothing. The copy is cleared so that its modules
		/// are chosen again from scratch.
		/// </summary>
		public void UpdateShipDesign(List<ModuleRepartitionSummary> moduleRepartitionSumaries)
		{
			ShipDesign shipDesignRecompute = null;

			if (ShipDesign != null)
				shipDesignRecompute = Owner.DepartmentOfDefense.CreateShipDesign(ShipDesign);
			else if (DatatableElement.Hull.CheckUnlocked(Owner.DepartmentOfScience))
				shipDesignRecompute = CreateShipDesign();
			else
				return;
			shipDesignRecompute.Clear();

			// This temporary ship sits under the owner's simulation object so that module
			// prerequisites are evaluated in the empire's context. It is removed at the end of the
			// method.
			Ship ship = shipDesignRecompute.CreateShip(-1);
			Owner.SimulationObject.AddObject(ship.SimulationObject);
			InterpreterContext ctx = new InterpreterContext(ship.SimulationObject);

			ShipDesignTemplate.RepartitionTemplate rt = DatatableElement.Repartitions[CurrentRepartitionIndex];
			rt.ComputeOverallWeight(Owner);

			ModuleDatatable moduleDataTable = _Datatables.GetDatatable<ModuleDatatable>();
			List<Module> availableModules = new List<Module>(moduleDataTable.GetValues());
			// Only modules that research has unlocked and whose prerequisites hold for the
			// temporary ship remain candidates.
			availableModules.RemoveAll(item => !item.CheckUnlocked(Owner.DepartmentOfScience) || !item.CheckPrerequisites(Owner, ship.SimulationObject, ctx));
			
			// The summaries are handed to the repartition template before PopulateShipDesign_Xp1
			// reads them.
			rt.ModuleRepartitionSummaries = moduleRepartitionSumaries;

			rt.PopulateShipDesign_Xp1(Owner, shipDesignRecompute, ship, availableModules);

			float shipDesignRecomputeScore = GetShipDesignScore(shipDesignRecompute, moduleRepartitionSumaries);
			// With no current design, this score is 0, so any candidate with a positive score
			// replaces it. Equal scores keep the existing design.
			float shipDesignScore = GetShipDesignScore(ShipDesign, moduleRepartitionSumaries);

			if (shipDesignScore < shipDesignRecomputeScore) {
				ShipDesign = shipDesignRecompute;
				BattleEfficiency = 1f;

				Owner.DepartmentOfDefense.OrderCreateShipDesign(shipDesignRecompute);
			}

			Owner.SimulationObject.RemoveObject(ship.SimulationObject);
		}

		/// <summary>
		/// For each module, takes its count times the larger of its military power and its invasion
		/// military power. That product is multiplied by the Scoring of the first summary whose
		/// category matches and, for weapons, whose range also matches; modules with no matching
		/// summary count at weight 1. Example: 2 modules with power 10, invasion power 4 and a
		/// matching scoring of 1.5 give 2*10*1.5 = 30.
		/// </summary>
		private float GetShipDesignScore(ShipDesign shipDesign, List<ModuleRepartitionSummary> summaries)
		{
			if (shipDesign == null)
				return 0;

			float overAllScore = 0;		
			StaticString weaponRange = StaticString.Empty;
			foreach(KeyValuePair<Module, int> kvp in shipDesign.Modules)
			{
				float moduleScore = kvp.Key.MilitaryPower * kvp.Value;
				float moduleScoreInvasion = kvp.Key.MilitaryPowerInvasion * kvp.Value;
				moduleScore = Mathf.Max(moduleScore, moduleScoreInvasion);

				// The range is reset for every module, so a non-weapon module listed after a
				// weapon does not inherit that weapon's range.
				weaponRange = StaticString.Empty;
				if (kvp.Key is WeaponModule)
					weaponRange = (kvp.Key as WeaponModule).Simulation.RangeClass;

				ModuleRepartitionSummary moduleSummary = summaries.Find(match => match.ModuleCategory == kvp.Key.Category && (weaponRange == StaticString.Empty || match.ModuleRange == weaponRange));
				if (moduleSummary != null)
					overAllScore += moduleScore * moduleSummary.Scoring;
				else
					overAllScore += moduleScore;
			}

			return overAllScore;
		}
	}

	/// <summary>
	/// Keyed by allied range class. Each entry pairs every analysed range class with a registry
	/// coefficient, which defaults to 1.
	/// </summary>
	private Dictionary<StaticString, List<KeyValuePair<StaticString, float>>> rangeEfficiencies = new Dictionary<StaticString, List<KeyValuePair<StaticString, float>>>();
	/// <summary>
	/// Keyed by allied range class. Each entry pairs every analysed weapon class with a registry
	/// coefficient, which defaults to 1.
	/// </summary>
	private Dictionary<StaticString, List<KeyValuePair<StaticString, float>>> weaponClassEfficiencies = new Dictionary<StaticString, List<KeyValuePair<StaticString, float>>>();

	public AILayer_ShipDesign_Xp1(AI_Empire parent): base(parent) {}

	public override void RefreshRegistryValues()
	{
		base.RefreshRegistryValues();

		rangeEfficiencies.Clear();
		weaponClassEfficiencies.Clear();

		// Efficiency of the weapon class used by the allies
		{
			// For all types of range class
			for (int i = 0; i < RangeClassAnalyzes.Count; i++) {
				// Empty range classes are never used as keys, but the inner loops still add
				// entries for them.
				if (RangeClassAnalyzes[i].RangeClass == StaticString.Empty)
					continue;

				// Keys are read as <registry root><range>/RangeClasses/<other range> and as
				// <registry root><range>/WeaponClasses/<weapon class>.
				string path = ShipDesingLayerRegistry + RangeClassAnalyzes[i].RangeClass.ToString() + "/";

				// Range efficiencies
				List<KeyValuePair<StaticString, float>> effs = new List<KeyValuePair<StaticString, float>>();
				for (int j = 0; j < RangeClassAnalyzes.Count; j++)
					effs.Add(new KeyValuePair<StaticString, float>(RangeClassAnalyzes[j].RangeClass, Empire.PersonalityController.GetRegistryValue<float>(path + "RangeClasses/" + RangeClassAnalyzes[j].RangeClass, 1)));
				// Dictionary.Add throws if two analyses share a range class. The Clear calls above
				// let a repeated refresh refill the dictionaries without that error.
				rangeEfficiencies.Add(RangeClassAnalyzes[i].RangeClass, effs);

				// Weapon class efficiencies
				effs = new List<KeyValuePair<StaticString, float>>();
				for (int j = 0; j < WeaponClassAnalyzes.Count; j++)
					effs.Add(new KeyValuePair<StaticString, float>(WeaponClassAnalyzes[j].WeaponClass, Empire.PersonalityController.GetRegistryValue<float>(path + "WeaponClasses/" + WeaponClassAnalyzes[j].WeaponClass, 1)));
				weaponClassEfficiencies.Add(RangeClassAnalyzes[i].RangeClass, effs);
			}
		}
	}

	protected override ShipDesignTemplateHolder CreateShipDesignTemplateHolder(Empire empire, ShipDesignTemplate shipDesignTemplate)
	{
		return new ShipDesignTemplateHolder_Xp1(empire, shipDesignTemplate);
	}

	/// <summary>
	/// Yields after each holder, so the caller can step the redesign one template at a time.
	/// </summary>
	protected override IEnumerator RecomputeShipDesigns()
	{
		List<ModuleRepartitionSummary> moduleRepartitionSumaries = new List<ModuleRepartitionSummary>();

		// Find best enemy range
		StaticString ennemyBestRange = StaticString.Empty;
		float bestEnemyMilitaryPower = 0;
		// Picks the range class whose MilitaryPower[1] is highest; strict comparison keeps the
		// first of any ties. If no value is positive, the best range stays empty, and the range
		// coefficient then comes from the entry paired with the empty range, or is 1 if there is
		// none.
		for (int i = 0; i < RangeClassAnalyzes.Count; i++)
			if (RangeClassAnalyzes[i].MilitaryPower[1] > bestEnemyMilitaryPower)
			{
				ennemyBestRange = RangeClassAnalyzes[i].RangeClass;
				bestEnemyMilitaryPower = RangeClassAnalyzes[i].MilitaryPower[1];
			}

		{
			float weaponLevel = 0;
			for (int i = 0; i < WeaponClassAnalyzes.Count; i++)
			{
				weaponLevel = WeaponClassAnalyzes[i].AlliedBestLevel;
				for (int j = 0; j < RangeClassAnalyzes.Count; j++)
				{
					if (RangeClassAnalyzes[j].RangeClass == StaticString.Empty)
						continue;

					ModuleRepartitionSummary summary = new ModuleRepartitionSummary();
					summary.ModuleFamily = WeaponModule.WeaponModuleFamily;
					summary.ModuleCategory = WeaponClassAnalyzes[i].WeaponModuleCategory;
					summary.ModuleRange = RangeClassAnalyzes[j].RangeClass;

					// Their budget = Total budget * weight * eff
					// Their power =  Average Module MP * (budget / cost) = Average Module MP * Total budget * weight * eff / cost
					// So we need the weapon module with the best MP/Cost ratio and module so we adjust our weight distribution

					// Finaly, our scoring should be something like
					// score = (this weapon mp / cost) * rangeCoeff * currentBonus
					// With currentBonus == weaponEfficiency * currentLevel
					float weaponEfficiencyAtRange = GetAlliedWeaponEfficiencyAtRange(RangeClassAnalyzes[j].RangeClass, WeaponClassAnalyzes[i].WeaponClass);
					float rangeCoefficient = GetAlliedRangeCoefficient(RangeClassAnalyzes[j].RangeClass, ennemyBestRange);
					
					// Use a +1 so, whatever happend, a weapon's scoring will never be null.
					float score = WeaponClassAnalyzes[i].CurrentWeaponBonus + 1;
					score *= rangeCoefficient;
					score *= weaponEfficiencyAtRange;
					score *= weaponLevel;

					summary.Scoring = score;

					moduleRepartitionSumaries.Add(summary);
				}

				// Armor and Shield
				ModuleRepartitionSummary sumDef = new ModuleRepartitionSummary();
				sumDef.ModuleFamily = DefenseModule.DefenseModuleFamily;
				sumDef.ModuleCategory = WeaponClassAnalyzes[i].DefenseModuleCategory;
				sumDef.Scoring = WeaponClassAnalyzes[i].CurrentDefenseBonus;
				moduleRepartitionSumaries.Add(sumDef);
			}
		}

		// The list is sorted in descending order, so Find in GetShipDesignScore returns the
		// highest-scoring matching summary.
		moduleRepartitionSumaries.Sort(delegate(ModuleRepartitionSummary left, ModuleRepartitionSummary right) {
			return -1 * left.Scoring.CompareTo(right.Scoring);
		});

		for (int i = 0; i < ShipDesignTemplateHolders.Count; i++)
		{
			// Holders of other types are skipped but still cost one yield.
			if (ShipDesignTemplateHolders[i] is ShipDesignTemplateHolder_Xp1)
				(ShipDesignTemplateHolders[i] as ShipDesignTemplateHolder_Xp1).UpdateShipDesign(moduleRepartitionSumaries);
			yield return null;
		}		
	}

	/// <summary>
	/// Returns the coefficient for fighting at alliedRange against enemyBestRange. It falls back to
	/// 1 when either key is missing.
	/// </summary>
	float GetAlliedRangeCoefficient(StaticString alliedRange, StaticString enemyBestRange)
	{
		float rangeCoefficient = 1;

		if (rangeEfficiencies.ContainsKey(alliedRange))
		{
			int index = rangeEfficiencies[alliedRange].FindIndex(match => match.Key == enemyBestRange);
			if (index >= 0)
				rangeCoefficient = rangeEfficiencies[alliedRange][index].Value;
		}

		return rangeCoefficient;
	}

	/// <summary>
	/// Returns the coefficient for weaponClass used at alliedRange. It falls back to 1 when either
	/// key is missing.
	/// </summary>
	float GetAlliedWeaponEfficiencyAtRange(StaticString alliedRange, StaticString weaponClass)
	{
		float weaponEfficiencyAtRange = 1;

		if (weaponClassEfficiencies.ContainsKey(alliedRange))
		{
			int index = weaponClassEfficiencies[alliedRange].FindIndex(match => match.Key == weaponClass);
			if (index >= 0)
				weaponEfficiencyAtRange = weaponClassEfficiencies[alliedRange][index].Value;
		}

		return weaponEfficiencyAtRange;
	}
}
