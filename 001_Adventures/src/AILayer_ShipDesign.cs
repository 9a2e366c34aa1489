/*
 * Adapts an AI empire's ship designs to how its weapon and defense classes perform in battle.
 * AnalyseEncounter adds each battle's military power and damage figures, per weapon class and per
 * side (0 ally, 1 enemy), into WeaponClassAnalyze entries, and lowers a holder's BattleEfficiency
 * when its ships die. BeginProcess turns those figures into ranked weapon and defense bonuses and
 * posts them to the blackboard as a ModuleOrientationAlert. When needRecompute is set, it has
 * every ShipDesignTemplateHolder rebuild its design against the bonus-sorted categories. Bind sets
 * up the analyses and event handlers, and Tick steps the coroutine that drops templates whose hull
 * has no reachable technology.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class AILayer_ShipDesign : AILayer
{
	#region Inner classes
	/// <summary>
	/// Pairs one datatable template with the ship design currently built from it, the repartition
	/// chosen for it and a running battle efficiency that starts at 1.
	/// </summary>
	public class ShipDesignTemplateHolder
	{
		public ShipDesignTemplateHolder(Empire owner, ShipDesignTemplate datatableElement)
		{
			this.owner = owner;
			this.datatableElement = datatableElement;
			BattleEfficiency = 1;
		}
		public int BattleCount
		{
			get;
			set;
		}
		public float BattleEfficiency
		{
			get;
			set;
		}
		public int CurrentRepartitionIndex
		{
			get
			{
				return currentRepartition;
			}
		}
		public ShipDesignTemplate DatatableElement
		{
			get
			{
				return datatableElement;
			}
		}
		public Empire Owner
		{
			get
			{
				return owner;
			}
		}
		public ShipDesign ShipDesign
		{
			get
			{
				return shipDesign;
			}
			protected set
			{
				shipDesign = value;
			}
		}
		public void BindShipDesign(ShipDesign shipDesign)
		{
			this.shipDesign = shipDesign;
		}
		/// <summary>
		/// Besides binding the design, copies the template's tags onto it and records which
		/// repartition it matched, so later rebuilds reuse that repartition.
		/// </summary>
		public void BindShipDesign(ShipDesign shipDesign, int repartitionIndex)
		{
			this.shipDesign = shipDesign;
			if (datatableElement != null && null != datatableElement.Tags)
			{
				this.shipDesign.Tags = new Tags(datatableElement.Tags.ToString());
			}
			currentRepartition = repartitionIndex;
		}
		/// <summary>
		/// Builds a candidate design, either a copy of the bound one or a fresh one if the template
		/// hull is unlocked, and keeps it only if it scores higher. The temporary ship is attached
		/// to the owner's simulation only while modules are checked and placed, and the categories
		/// are handed to the repartition only for the duration of PopulateShipDesign.
		/// </summary>
		public void UpdateShipDesign(Dictionary<StaticString, SortedList<float, StaticString>> categoriesByFamily)
		{
			ShipDesign sdtmp = null;
			if (shipDesign != null)
			{
				sdtmp = owner.DepartmentOfDefense.CreateShipDesign(shipDesign);
			}
			else if (datatableElement.Hull.CheckUnlocked(owner.DepartmentOfScience))
			{
				sdtmp = CreateShipDesign();
			}
			else
			{
				// The hull is locked and nothing is bound, so there is nothing to build yet.
				return;
			}
			sdtmp.Clear();
			// The throwaway ship is added to the empire simulation so that module prerequisite
			// checks run against a ship inside the owner's context.
			Ship ship = sdtmp.CreateShip(-1);
			owner.SimulationObject.AddObject(ship.SimulationObject);
			InterpreterContext actionInterpreter = new InterpreterContext(ship.SimulationObject);
			ShipDesignTemplate.RepartitionTemplate sdrt = datatableElement.Repartitions[currentRepartition];
			sdrt.ComputeOverallWeight(owner);
			ModuleDatatable moduleDatatable = _Datatables.GetDatatable<ModuleDatatable>();
			List<Module> modules = new List<Module>(moduleDatatable.GetValues());
			// Only modules the empire has researched and whose prerequisites hold for this ship
			// are offered to the repartition.
			modules.RemoveAll(item => !item.CheckUnlocked(owner.DepartmentOfScience)
				|| !item.CheckPrerequisites(owner, ship.SimulationObject, actionInterpreter)
				);
			sdrt.SortedCategoriesByFamily = new Dictionary<StaticString, SortedList<float, StaticString>>(categoriesByFamily);
			sdrt.PopulateShipDesign(owner, sdtmp, ship, modules);
			if (sdtmp.Modules.Count > 0)
			{
				// A candidate with no modules is ignored. A replacement resets BattleEfficiency to
				// 1, so the new design gets a fresh record before AnalyseEncounter can flag it
				// again.
				if (shipDesign == null || GetShipDesignScore(shipDesign, categoriesByFamily) < GetShipDesignScore(sdtmp, categoriesByFamily))
				{
					shipDesign = sdtmp;
					BattleEfficiency = 1;
					owner.DepartmentOfDefense.OrderCreateShipDesign(sdtmp);
				}
			}
			owner.SimulationObject.RemoveObject(ship.SimulationObject);
			sdrt.SortedCategoriesByFamily = null;
		}
		/// <summary>
		/// Each battle halves the weight of past results. Starting at 1, a battle with 40%
		/// survivors gives 0.7, and a following one with 20% gives 0.45.
		/// </summary>
		public void AddBattleEfficiency(float efficiency)
		{
			BattleCount++;
			BattleEfficiency = (BattleEfficiency + efficiency) / 2f;
		}
		public void ShuffleRepartition()
		{
			currentRepartition = UnityEngine.Random.Range(0, datatableElement.Repartitions.Count);
		}
		/// <summary>
		/// Creates an empty design on the template hull, with the template tags and a localized
		/// name made unique by a numeric suffix, then picks a random repartition.
		/// </summary>
		protected ShipDesign CreateShipDesign()
		{
			ShipDesign shipDesign = owner.DepartmentOfDefense.CreateShipDesign();
			string shipDesignName = datatableElement.ShipDesignName;
			if (string.IsNullOrEmpty(shipDesignName))
			{
				shipDesignName = datatableElement.Name;
			}
			Diagnostics.Assert(datatableElement != null);
			shipDesign.Tags = new Tags(datatableElement.Tags.ToString());
			ILocalizationDatatable localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
			if (localizationDatatable != null)
			{
				// The lookup falls back to the key itself when no localized text exists, and the
				// uniqueness check compares against this localized form.
				shipDesignName = localizationDatatable.GetValue(shipDesignName, shipDesignName);
			}
			int nameIndex = 0;
			for (int i = 0; i < owner.DepartmentOfDefense.RegisteredShipDesigns.Count; i++)
			{
				if (owner.DepartmentOfDefense.RegisteredShipDesigns[i].LocalizedName == shipDesignName)
				{
					nameIndex++;
				}
			}
			// With two registered designs already named "Raider", nameIndex is 2 and becomes 3,
			// giving "Raider3". A first duplicate therefore gets the suffix 2, and the original
			// keeps no suffix.
			if (nameIndex > 0)
			{
				nameIndex++;
				string indexName = nameIndex.ToString();
				shipDesignName = shipDesignName + indexName;
			}
			shipDesign.LocalizedName = shipDesignName;
			shipDesign.SwapHull(datatableElement.Hull);
			ShuffleRepartition();
			return shipDesign;
		}
		/// <summary>
		/// Sums, for each module kind, military power times count times the negated key of its
		/// category in that family's sorted list. RecomputeShipDesigns stores keys as minus the
		/// bonus, so the key -3 for a weapon category makes a module of power 10 fitted twice add 3
		/// * 20 = 60. Modules whose category has no entry add nothing.
		/// </summary>
		private float GetShipDesignScore(ShipDesign shipDesign, Dictionary<StaticString, SortedList<float, StaticString>> categoriesByFamily)
		{
			float result = 0;
			foreach (KeyValuePair<Module, int> element in shipDesign.Modules)
			{
				float mp = element.Key.MilitaryPower * element.Value;
				if (categoriesByFamily.ContainsKey(element.Key.ModuleFamily))
				{
					for (int i = 0; i < categoriesByFamily[element.Key.ModuleFamily].Count; i++)
					{
						if (categoriesByFamily[element.Key.ModuleFamily].Values[i] == element.Key.Category)
						{
							float rank = -categoriesByFamily[element.Key.ModuleFamily].Keys[i];
							result += rank * mp;
						}
					}
				}
			}
			return result;
		}
		private ShipDesign shipDesign = null;
		private Empire owner = null;
		private ShipDesignTemplate datatableElement = null;
		/// <summary>
		/// Stays at -1 until a repartition is bound or shuffled.
		/// </summary>
		private int currentRepartition = -1;
	}
	/// <summary>
	/// Tracks the total weapon military power per range class for each side, gathered only when the
	/// expansion is active.
	/// </summary>
	public class RangeClassAnalyze
	{
		
		public RangeClassAnalyze()
		{
			MilitaryPower = new float[2];
		}
		/// <summary>
		/// Equals 1 when the enemy slot is 0. When ally power leads, the value is above 1: for
		/// example, 300 against 100 gives 1 + 100/300 ≈ 1.33. Otherwise it is the plain ratio, so
		/// 100 against 400 gives 0.25.
		/// </summary>
		public float AlliedRangeEfficiency
		{
			get
			{
				if (MilitaryPower[1] == 0)
				{
					return 1;
				}
				if (MilitaryPower[0] > MilitaryPower[1])
				{
					return 1 + (MilitaryPower[1]) / (MilitaryPower[0]);
				}
				else
				{
					return (MilitaryPower[0]) / (MilitaryPower[1]);
				}
			}
		}
		public bool HasFight
		{
			get;
			set;
		}
		public float[] MilitaryPower
		{
			get;
			set;
		}
		public StaticString RangeClass
		{
			get;
			set;
		}
		public void BeginTurn()
		{
			MilitaryPower[0] = -1;
			MilitaryPower[1] = -1;
			HasFight = false;
		}
	}
	/// <summary>
	/// Holds per-side battle figures for one weapon class, together with the decaying weapon and
	/// defense bonuses that BeginProcess derives from them. Index 0 is the AI's own fleet and index
	/// 1 is the enemy's.
	/// </summary>
	public class WeaponClassAnalyze
	{
		/// <summary>
		/// Being static, these thresholds are shared by every instance and every empire's layer.
		/// RefreshRegistryValues overwrites them from the empire's personality.
		/// </summary>
		public static float WeaponEfficiencyMin = 0.5f;
		public static float DefenseEfficiencyMin = 0.8f;
		public static float WeaponBonusMax = 5;
		public static float DefenseBonusMax = 5;
		public static float WeaponBonusLossPerTurn = 1;
		public static float DefenseBonusLossPerTurn = 1;
		public WeaponClassAnalyze()
		{
			WeaponMp = new float[2];
			DefenseMp = new float[2];
			FiredDamage = new float[2];
			ReceivedDamage = new float[2];
		}
		public StaticString WeaponClass
		{
			get;
			set;
		}
		public StaticString WeaponModuleCategory
		{
			get
			{
				// Category names are built by joining the module family name with the weapon class
				// name. RecomputeShipDesigns and the blackboard message use these same strings.
				return (StaticString)((string)WeaponModule.WeaponModuleFamily + (string)WeaponClass);
			}
		}
		public StaticString DefenseModuleCategory
		{
			get
			{
				return (StaticString)((string)DefenseModule.DefenseModuleFamily + (string)WeaponClass);
			}
		}
		public float AlliedBestLevel
		{
			get;
			set;
		}
		public float[] WeaponMp
		{
			get;
			private set;
		}
		public float[] DefenseMp
		{
			get;
			private set;
		}
		public float[] FiredDamage
		{
			get;
			private set;
		}
		public float[] ReceivedDamage
		{
			get;
			private set;
		}
		public bool HasFight
		{
			get;
			set;
		}
		/// <summary>
		/// Compares the damage the enemy received from this class with the damage our ships fired
		/// with it. Firing 200 while the enemy takes 150 gives 0.75, which passes the default
		/// minimum of 0.5. If we had no weapons of the class, the value is 0 when the enemy carried
		/// matching defense and 1 otherwise.
		/// </summary>
		public float AlliedWeaponEfficiency
		{
			get
			{
				if (WeaponMp[0] > 0)
				{
					return (ReceivedDamage[1]) / (FiredDamage[0]);
				}
				else
				{
					if (DefenseMp[1] > 0)
					{
						return 0;
					}
					else
					{
						return 1;
					}
				}
			}
		}
		/// <summary>
		/// Compares the damage our ships received in this class with what the enemy fired in it.
		/// When the enemy used the class but we had no matching defense, the value is 0. When the
		/// enemy did not use the class, it is 1, so the defense bonus is never raised for it.
		/// </summary>
		public float AlliedDefenseEfficiency
		{
			get
			{
				if (WeaponMp[1] > 0)
				{
					if (DefenseMp[0] > 0)
					{
						return (ReceivedDamage[0]) / (FiredDamage[1]);
					}
					else
					{
						return 0;
					}
				}
				else
				{
					return 1;
				}
			}
		}
		public float CurrentWeaponBonus
		{
			get;
			set;
		}
		public float CurrentDefenseBonus
		{
			get;
			set;
		}
		/// <summary>
		/// Sets every per-side slot to -1 and clears HasFight. AnalyseEncounter then adds into
		/// these slots during the next turn.
		/// </summary>
		public void BeginTurn()
		{
			WeaponMp[0] = -1;
			WeaponMp[1] = -1;
			DefenseMp[0] = -1;
			DefenseMp[1] = -1;
			FiredDamage[0] = -1;
			FiredDamage[1] = -1;
			ReceivedDamage[0] = -1;
			ReceivedDamage[1] = -1;
			HasFight = false;
		}
		/// <summary>
		/// The rank comes from the class's position after sorting. If the class fought and was
		/// efficient enough, the bonus rises to at least WeaponBonusMax - rank: with the default
		/// maximum of 5, rank 0 gives 5 and rank 2 gives 3. Otherwise a positive bonus decays by
		/// WeaponBonusLossPerTurn each call.
		/// </summary>
		public void UpdateWeaponBonus(int rank)
		{
			if (HasFight && AlliedWeaponEfficiency > WeaponEfficiencyMin)
			{
				this.CurrentWeaponBonus = Mathf.Max(CurrentWeaponBonus, WeaponBonusMax - rank);
			}
			else
			{
				if (CurrentWeaponBonus > 0)
				{
					this.CurrentWeaponBonus -= WeaponBonusLossPerTurn;
				}
			}
		}
		/// <summary>
		/// Mirrors UpdateWeaponBonus. Here the bonus is raised when defense efficiency falls below
		/// DefenseEfficiencyMin, so classes we defend badly against are favoured.
		/// </summary>
		public void UpdateDefenseBonus(int rank)
		{
			if (HasFight && AlliedDefenseEfficiency < DefenseEfficiencyMin)
			{
				this.CurrentDefenseBonus = Mathf.Max(CurrentDefenseBonus, DefenseBonusMax - rank);
			}
			else
			{
				if (CurrentDefenseBonus > 0)
				{
					this.CurrentDefenseBonus -= DefenseBonusLossPerTurn;
				}
			}
		}
		public int CompareByWeaponStat(WeaponClassAnalyze right)
		{
			return this.AlliedWeaponEfficiency.CompareTo(right.AlliedWeaponEfficiency);
		}
		public int CompareByDefenseStat(WeaponClassAnalyze right)
		{
			return this.AlliedDefenseEfficiency.CompareTo(right.AlliedDefenseEfficiency);
		}
	}
	#endregion

	#region Instance variables
	/// <summary>
	/// Prefix for the personality registry keys read in RefreshRegistryValues.
	/// </summary>
	protected const string ShipDesingLayerRegistry = @"/Game/AI/Empire/Layer_ShipDesign/";
	protected ModuleDatatable moduleDatatable;
	/// <summary>
	/// When set, the next BeginProcess rebuilds all designs and then clears the flag. Bind,
	/// research unlocks and poor battle results set it.
	/// </summary>
	private bool needRecompute = false;
	private HullDatatable hullDatatable;
	private IDatatable<Resource> resourceDatatable;
	/// <summary>
	/// Holds the template prerequisite check, which Tick advances one step per tick until it
	/// finishes.
	/// </summary>
	private Coroutine templateCleaner;
	private List<ShipDesignTemplateHolder> shipDesignTemplates = new List<ShipDesignTemplateHolder>();
	/// <summary>
	/// Starting weapon bonus given to one random weapon class when the layer binds before turn 2.
	/// </summary>
	private float firstWeaponChoiceBonus = 2;
	/// <summary>
	/// A holder whose BattleEfficiency drops below this value triggers a recompute.
	/// </summary>
	private float battleEfficiencyLimit = 0.5f;
	/// <summary>
	/// Efficiency recorded for a design whose ships were all lost. From 1 it averages to 0.45,
	/// which is already below the default limit of 0.5.
	/// </summary>
	private float battleEfficiencyAllDestroyed = -0.1f;
	/// <summary>
	/// Maps module category to its current positive weapon or defense bonus. It is rebuilt in each
	/// BeginProcess and sent with the ModuleOrientationAlert.
	/// </summary>
	private SortedList<StaticString, float> moduleCategories = new SortedList<StaticString, float>();
	private List<WeaponClassAnalyze> weaponClassAnalyzes = new List<WeaponClassAnalyze>();
	private List<RangeClassAnalyze> rangeClassAnalyzes = new List<RangeClassAnalyze>();
	#endregion

	public AILayer_ShipDesign(AI_Empire parent): base(parent)
	{
		moduleDatatable = _Datatables.GetDatatable<ModuleDatatable>();
		hullDatatable = _Datatables.GetDatatable<HullDatatable>();
		resourceDatatable = _Datatables.GetDatatable<IDatatable<Resource>>();
	}
	#region Properties
	public List<ShipDesignTemplateHolder> ShipDesignTemplateHolders
	{
		get
		{
			return shipDesignTemplates;
		}
	}
	public List<RangeClassAnalyze> RangeClassAnalyzes
	{
		get
		{
			return rangeClassAnalyzes;
		}
	}
	public List<WeaponClassAnalyze> WeaponClassAnalyzes
	{
		get 
		{
			return weaponClassAnalyzes;
		}
	}
	#endregion
	#region Instance methods
	/// <summary>
	/// Folds one battle report into the analyses. Power and damage figures go into each weapon
	/// class, and, only while no recompute is pending, per-design survival updates the matching
	/// holders' BattleEfficiency.
	/// </summary>
	public void AnalyseEncounter(BattleStatistics battleStatistics)
	{
		Diagnostics.Log("[AILayer_ShipDesign] AnalyseEncounter : AI try to understand what works or not.");
		int allyIndex = battleStatistics.WhoAmI;
		// Maps the AI's side to the other one: 0 becomes 1, and 1 becomes 0.
		int enemyIndex = (allyIndex + 1) % 2;
		// A clean win is ignored. For example, with no ships lost and 950 of 1000 maximum health
		// left, nothing is recorded.
		if (battleStatistics.Fleets[allyIndex].Result == BattleReport.Result.Win
			&& battleStatistics.Fleets[allyIndex].ShipsLost == 0
			&& battleStatistics.Fleets[allyIndex].RemainingHealth >= 0.9f * battleStatistics.Fleets[allyIndex].RemainingMaxHealth)
		{
			return;
		}
		// Only classes already known are marked as having fought. Classes first created by the
		// calls below stay unmarked this turn.
		for (int i = 0; i < weaponClassAnalyzes.Count; i++)
		{
			weaponClassAnalyzes[i].HasFight = true;
		}
		AnalyzeShips(battleStatistics.Fleets[allyIndex].RemainingShipsByShipDesign, 0);
		AnalyzeShips(battleStatistics.Fleets[allyIndex].ShipsLostByShipDesign, 0);
		AnalyzeShips(battleStatistics.Fleets[enemyIndex].RemainingShipsByShipDesign, 1);
		AnalyzeShips(battleStatistics.Fleets[enemyIndex].ShipsLostByShipDesign, 1);
		AnalyzeWeaponStatistics(battleStatistics.Fleets[allyIndex].StatisticsByWeaponClass, 0);
		AnalyzeWeaponStatistics(battleStatistics.Fleets[enemyIndex].StatisticsByWeaponClass, 1);
		if(!needRecompute)
		{
			// For each design with survivors, the survivor share, remaining / (remaining + lost),
			// becomes the battle result. With 3 remaining and 1 lost, that is 0.75.
			foreach (KeyValuePair<ShipDesign, int> remainingShipsByShipDesign in battleStatistics.Fleets[allyIndex].RemainingShipsByShipDesign)
			{
				for (int i = 0; i < shipDesignTemplates.Count; i++)
				{
					if (shipDesignTemplates[i].ShipDesign != null && shipDesignTemplates[i].ShipDesign.Serial == remainingShipsByShipDesign.Key.Serial)
					{
						float lost = 0;
						if (battleStatistics.Fleets[allyIndex].ShipsLostByShipDesign.ContainsKey(remainingShipsByShipDesign.Key))
						{
							lost = battleStatistics.Fleets[allyIndex].ShipsLostByShipDesign[remainingShipsByShipDesign.Key];
						}
						float total = (float)remainingShipsByShipDesign.Value + lost;
						shipDesignTemplates[i].AddBattleEfficiency((float)remainingShipsByShipDesign.Value / total);
						if (shipDesignTemplates[i].BattleEfficiency < battleEfficiencyLimit)
						{
							this.needRecompute = true;
						}
					}
				}
			}
			// Designs with no survivors at all get battleEfficiencyAllDestroyed instead. Falling
			// under the limit also reshuffles the repartition, so the rebuild tries a different
			// layout.
			foreach (KeyValuePair<ShipDesign, int> shipsLostByShipDesign in battleStatistics.Fleets[allyIndex].ShipsLostByShipDesign)
			{
				if (battleStatistics.Fleets[allyIndex].RemainingShipsByShipDesign.ContainsKey(shipsLostByShipDesign.Key))
				{
					continue;
				}
				for (int i = 0; i < shipDesignTemplates.Count; i++)
				{
					if (shipDesignTemplates[i].ShipDesign != null && shipDesignTemplates[i].ShipDesign.Serial == shipsLostByShipDesign.Key.Serial)
					{
						shipDesignTemplates[i].AddBattleEfficiency(battleEfficiencyAllDestroyed);
						if (shipDesignTemplates[i].BattleEfficiency < battleEfficiencyLimit)
						{
							shipDesignTemplates[i].ShuffleRepartition();
							this.needRecompute = true;
						}
					}
				}
			}
		}
	}
	/// <summary>
	/// On the first call after binding, this creates one holder per datatable template, binds the
	/// empire's existing designs to them and starts the template cleaner. Every call then ranks the
	/// classes, refreshes the bonuses, recomputes designs if flagged, resets the battle figures and
	/// posts the module categories.
	/// </summary>
	public override IEnumerator BeginProcess()
	{
		if (shipDesignTemplates.Count == 0)
		{
			ShipDesignTemplateDatatable datatable = _Datatables.GetDatatable<ShipDesignTemplateDatatable>();
			ShipDesignTemplate[] datatableElements = datatable.GetValues();
			for (int i = 0; i < datatableElements.Length; i++)
			{
				ShipDesignTemplate datatableElement = datatableElements[i];
				shipDesignTemplates.Add(CreateShipDesignTemplateHolder(this.Empire, datatableElement));
			}
			for (int i = 0; i < this.Empire.DepartmentOfDefense.AvailableShipDesigns.Count; i++)
			{
				ShipDesign shipDesign = this.Empire.DepartmentOfDefense.AvailableShipDesigns[i];
				BindToTemplate(shipDesign);
			}
			templateCleaner = Coroutine.StartCoroutine(CheckTemplatePrerequisites());
		}
		moduleCategories.Clear();
		// The sort is descending, so the most efficient class gets rank 0 and the largest
		// potential bonus.
		weaponClassAnalyzes.Sort(
			delegate(WeaponClassAnalyze left, WeaponClassAnalyze right)
			{
				return right.CompareByWeaponStat(left);
			});
		for (int i = 0; i < weaponClassAnalyzes.Count; i++)
		{
			weaponClassAnalyzes[i].UpdateWeaponBonus(i);
			if (weaponClassAnalyzes[i].CurrentWeaponBonus > 0)
			{
				moduleCategories.Add(weaponClassAnalyzes[i].WeaponModuleCategory, weaponClassAnalyzes[i].CurrentWeaponBonus);
			}
		}
		// Sorted ascending, the class with the lowest defense efficiency gets rank 0 and therefore
		// the largest defense bonus.
		weaponClassAnalyzes.Sort(
			delegate(WeaponClassAnalyze left, WeaponClassAnalyze right)
			{
				return left.CompareByDefenseStat(right);
			});
		for (int i = 0; i < weaponClassAnalyzes.Count; i++)
		{
			weaponClassAnalyzes[i].UpdateDefenseBonus(i);
			if (weaponClassAnalyzes[i].CurrentDefenseBonus > 0)
			{
				moduleCategories.Add(weaponClassAnalyzes[i].DefenseModuleCategory, weaponClassAnalyzes[i].CurrentDefenseBonus);
			}
		}
		// The recompute runs before BeginTurn resets the figures, and it reads the bonuses just
		// updated above.
		if (needRecompute)
		{
			yield return RecomputeShipDesigns();
			this.needRecompute = false;
		}
		for (int i = 0; i < weaponClassAnalyzes.Count; i++)
		{
			weaponClassAnalyzes[i].BeginTurn();
		}
		Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_Empire.Message.ModuleOrientationAlert, AIMessage.AIMessageType.Alert, 1, 0, new object[] { moduleCategories }));

		yield return null;
	}
	/// <summary>
	/// Subscribes to research and ship design changes, sets needRecompute so that the first
	/// BeginProcess builds designs, and creates one WeaponClassAnalyze per weapon class and one
	/// RangeClassAnalyze per range class found among the modules.
	/// </summary>
	public override void Bind()
	{
		base.Bind();
		Diagnostics.Assert(this.Empire != null);
		this.Empire.DepartmentOfScience.AddResearchCompletedEventHandler(DepartmentOfScience_ResearchCompleted);
		this.Empire.DepartmentOfDefense.AvailableShipDesignsCollectionChanged += DepartmentOfDefense_AvailableShipDesignsCollectionChanged;
		needRecompute = true;
		Module[] modulesDatable = moduleDatatable.GetValues();
		for (int i = 0; i < modulesDatable.Length; i++)
		{
			if (modulesDatable[i] is WeaponModule)
			{
				WeaponModule weapon = modulesDatable[i] as WeaponModule;
				WeaponClassAnalyze analyze = weaponClassAnalyzes.Find(
					delegate(WeaponClassAnalyze target)
					{
						return target.WeaponClass == weapon.Simulation.WeaponClass;
					});
				if (analyze == null)
				{
					analyze = new WeaponClassAnalyze();
					analyze.WeaponClass = weapon.Simulation.WeaponClass;
					weaponClassAnalyzes.Add(analyze);
				}
				// AlliedBestLevel records the highest level among weapons of this class that the
				// empire already has available.
				if (this.Empire.DepartmentOfScience.IsElementAvailable(weapon.Name))
				{
					if (analyze.AlliedBestLevel < weapon.Level)
					{
						analyze.AlliedBestLevel = weapon.Level;
					}
				}
				RangeClassAnalyze analyze2 = rangeClassAnalyzes.Find(delegate(RangeClassAnalyze match)
				{
					return match.RangeClass == weapon.Simulation.RangeClass;
				});
				if (analyze2 == null)
				{
					analyze2 = new RangeClassAnalyze();
					analyze2.RangeClass = weapon.Simulation.RangeClass;
					rangeClassAnalyzes.Add(analyze2);
				}
			}
			else if (modulesDatable[i] is DefenseModule)
			{
				DefenseModule defense = modulesDatable[i] as DefenseModule;
				WeaponClassAnalyze analyze = weaponClassAnalyzes.Find(
					delegate(WeaponClassAnalyze target)
					{
						return target.WeaponClass == defense.Simulation.WeaponClass;
					});
				if (analyze == null)
				{
					analyze = new WeaponClassAnalyze();
					analyze.WeaponClass = defense.Simulation.WeaponClass;
					weaponClassAnalyzes.Add(analyze);
				}
			}
		}
		IGameService gameService = _Services.GetService<IGameService>();
		if (gameService.GameInfo.Turn < 2)
		{
			// Randomize choice
			System.Random seeder = new System.Random((int)this.Empire.Galaxy.Seed + this.Empire.Index);
			WeaponClassAnalyze analyze = weaponClassAnalyzes[seeder.Next(weaponClassAnalyzes.Count)];
			analyze.CurrentWeaponBonus = firstWeaponChoiceBonus;
		}
	}
	public override IEnumerator EndProcess()
	{
		yield break;
	}
	public override IEnumerator Process()
	{
		yield break;
	}
	/// <summary>
	/// Clearing the holders makes the next BeginProcess rebuild them from the datatable and rebind
	/// the existing designs.
	/// </summary>
	public override void Unbind()
	{
		this.Empire.DepartmentOfScience.RemoveResearchCompletedEventHandler(DepartmentOfScience_ResearchCompleted);
		this.Empire.DepartmentOfDefense.AvailableShipDesignsCollectionChanged -= DepartmentOfDefense_AvailableShipDesignsCollectionChanged;
		if (templateCleaner != null)
		{
			templateCleaner = null;
		}
		base.Unbind();
		shipDesignTemplates.Clear();
	}
	/// <summary>
	/// Advances the template cleaner by one step per tick, after the base tick, and drops it once
	/// it has finished.
	/// </summary>
	public override IEnumerator Tick()
	{
		yield return base.Tick();
		if (templateCleaner != null)
		{
			templateCleaner.Run();
			if (templateCleaner.Finished)
			{
				templateCleaner = null;
			}
		}
	}
	/// <summary>
	/// Reads the tuning values from the empire's personality under ShipDesingLayerRegistry, falling
	/// back to the same defaults as the field initializers.
	/// </summary>
	public override void RefreshRegistryValues()
	{
		base.RefreshRegistryValues();
		WeaponClassAnalyze.WeaponEfficiencyMin = Empire.PersonalityController.GetRegistryValue<float>(ShipDesingLayerRegistry + "WeaponEfficiencyMin", 0.5f);
		WeaponClassAnalyze.DefenseEfficiencyMin = Empire.PersonalityController.GetRegistryValue<float>(ShipDesingLayerRegistry + "DefenseEfficiencyMin", 0.8f);
		WeaponClassAnalyze.WeaponBonusMax = Empire.PersonalityController.GetRegistryValue<float>(ShipDesingLayerRegistry + "WeaponBonusMax", 5f);
		WeaponClassAnalyze.DefenseBonusMax = Empire.PersonalityController.GetRegistryValue<float>(ShipDesingLayerRegistry + "DefenseBonusMax", 5f);
		WeaponClassAnalyze.WeaponBonusLossPerTurn = Empire.PersonalityController.GetRegistryValue<float>(ShipDesingLayerRegistry + "WeaponBonusLossPerTurn", 1);
		WeaponClassAnalyze.DefenseBonusLossPerTurn = Empire.PersonalityController.GetRegistryValue<float>(ShipDesingLayerRegistry + "DefenseBonusLossPerTurn", 1);
		firstWeaponChoiceBonus = Empire.PersonalityController.GetRegistryValue<float>(ShipDesingLayerRegistry + "FirstWeaponChoiceBonus", 2);
		battleEfficiencyAllDestroyed = Empire.PersonalityController.GetRegistryValue<float>(ShipDesingLayerRegistry + "BattleEfficiencyAllDestroyed", -0.1f);
		battleEfficiencyLimit = Empire.PersonalityController.GetRegistryValue<float>(ShipDesingLayerRegistry + "BattleEfficiencyLimit", 0.5f);
	}
	protected virtual ShipDesignTemplateHolder CreateShipDesignTemplateHolder(Empire empire, ShipDesignTemplate shipDesignTemplate)
	{
		return new ShipDesignTemplateHolder(empire, shipDesignTemplate);
	}
	/// <summary>
	/// Builds, for each of the defense and weapon families, a list of categories keyed by minus
	/// their current bonus. Because SortedList orders keys ascending, the highest bonus comes
	/// first. Then it updates one holder per frame.
	/// </summary>
	protected virtual IEnumerator RecomputeShipDesigns()
	{
		Dictionary<StaticString, SortedList<float, StaticString>> sortedCategoriesByFamily = new Dictionary<StaticString, SortedList<float, StaticString>>();
		sortedCategoriesByFamily.Add(DefenseModule.DefenseModuleFamily, new SortedList<float, StaticString>());
		sortedCategoriesByFamily.Add(WeaponModule.WeaponModuleFamily, new SortedList<float, StaticString>());
		for (int i = 0; i < weaponClassAnalyzes.Count; i++)
		{
			float key = -weaponClassAnalyzes[i].CurrentDefenseBonus;
			while (sortedCategoriesByFamily[DefenseModule.DefenseModuleFamily].ContainsKey(key))
			{
				// Equal bonuses would clash as keys, so later classes are pushed back by 0.01. Two
				// classes with bonus 3 get the keys -3 and -2.99.
				key += 0.01f;
			}
			sortedCategoriesByFamily[DefenseModule.DefenseModuleFamily].Add(key, weaponClassAnalyzes[i].DefenseModuleCategory);
			key = -weaponClassAnalyzes[i].CurrentWeaponBonus;
			while (sortedCategoriesByFamily[WeaponModule.WeaponModuleFamily].ContainsKey(key))
			{
				key += 0.01f;
			}
			sortedCategoriesByFamily[WeaponModule.WeaponModuleFamily].Add(key, weaponClassAnalyzes[i].WeaponModuleCategory);
		}

		for (int i = 0; i < shipDesignTemplates.Count; i++)
		{
			shipDesignTemplates[i].UpdateShipDesign(sortedCategoriesByFamily);
			yield return null;
		}
	}
	/// <summary>
	/// When a completed technology unlocks a module, a hull or a resource, a recompute is flagged.
	/// The loop stops at the first such unlockable, and a weapon module also raises the best known
	/// level of its class.
	/// </summary>
	private void DepartmentOfScience_ResearchCompleted(object sender, global::DepartmentOfScience.ResearchCompletedEventArgs e)
	{
		if (e.Technology != null)
		{
			for (int i = 0; i < e.Technology.Unlockables.Length; i++)
			{
				if (moduleDatatable.ContainsKey(e.Technology.Unlockables[i].Name))
				{
					Module module = moduleDatatable[e.Technology.Unlockables[i].Name];
					if (module is WeaponModule)
					{
						WeaponModule weaponModule = module as WeaponModule;
						WeaponClassAnalyze analyze = weaponClassAnalyzes.Find(match => match.WeaponClass == weaponModule.Simulation.WeaponClass);
						if (analyze == null)
						{
							analyze = new WeaponClassAnalyze();
							analyze.WeaponClass = weaponModule.Simulation.WeaponClass;
							weaponClassAnalyzes.Add(analyze);
						}
						if (analyze.AlliedBestLevel < weaponModule.Level)
						{
							analyze.AlliedBestLevel = weaponModule.Level;
						}
					}
					this.needRecompute = true;
					break;
				}
				if (hullDatatable.ContainsKey(e.Technology.Unlockables[i].Name))
				{
					this.needRecompute = true;
					break;
				}
				if (resourceDatatable.Contains(e.Technology.Unlockables[i].Name))
				{
					this.needRecompute = true;
					break;
				}
			}
		}
	}
	/// <summary>
	/// When a design is added, each holder whose current design has the same model switches to the
	/// added instance.
	/// </summary>
	private void DepartmentOfDefense_AvailableShipDesignsCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs e)
	{
		if (e.Action == System.ComponentModel.CollectionChangeAction.Add)
		{
			ShipDesign shipDesign = e.Element as ShipDesign;
			for (int i = 0; i < shipDesignTemplates.Count; i++)
			{
				if (shipDesignTemplates[i].ShipDesign != null && shipDesignTemplates[i].ShipDesign.Model == shipDesign.Model)
				{
					shipDesignTemplates[i].BindShipDesign(shipDesign);
				}
			}
		}
	}
	/// <summary>
	/// Designs without modules are destroyed. For the others, every repartition of every template
	/// with the same hull is scored, and the best one strictly above 0 wins. If that template's
	/// holder is already bound, a second holder for the same template is added, so one template can
	/// track several designs.
	/// </summary>
	private void BindToTemplate(ShipDesign shipDesign)
	{
		Diagnostics.Assert(this.Empire != null);
		if (shipDesign.Modules.Count == 0)
		{
			this.Empire.DepartmentOfDefense.OrderDestroyShipDesign(shipDesign);
		}
		else
		{
			ShipDesignTemplate.RepartitionTemplate shipDesignRepartition = ShipDesign.GenerateRepartitionTemplate(this.Empire, shipDesign, false, null);
			float bestScore = 0;
			int bestRepartitionIndex = -1;
			int bestTemplateIndex = -1;
			for (int i = 0; i < shipDesignTemplates.Count; i++)
			{
				if (shipDesignTemplates[i].DatatableElement.HullName == shipDesign.Hull.Name)
				{
					for (int j = 0; j < shipDesignTemplates[i].DatatableElement.Repartitions.Count; j++)
					{
						float score = CompareTemplateRepartition(this.Empire, shipDesignRepartition, shipDesignTemplates[i].DatatableElement.Repartitions[j]);
						if (score > bestScore)
						{
							bestScore = score;
							bestRepartitionIndex = j;
							bestTemplateIndex = i;
						}
					}
				}
			}
			if (bestTemplateIndex >= 0)
			{
				if (shipDesignTemplates[bestTemplateIndex].ShipDesign == null)
				{
					Diagnostics.Log("[AILayer_ShipDesign] Bind ship design: '" + shipDesign.UserFriendlyName + "' with template " + shipDesignTemplates[bestTemplateIndex].DatatableElement.Name);
					shipDesignTemplates[bestTemplateIndex].BindShipDesign(shipDesign, bestRepartitionIndex);
				}
				else
				{

					ShipDesignTemplateHolder newTemplate = new ShipDesignTemplateHolder(this.Empire, shipDesignTemplates[bestTemplateIndex].DatatableElement);
					newTemplate.BindShipDesign(shipDesign, bestRepartitionIndex);
					shipDesignTemplates.Add(newTemplate);
					Diagnostics.LogWarning("[AILayer_ShipDesign] We have create a new template for ship design : " + shipDesign.LocalizedName);
				}
			}
			else
			{
				Diagnostics.LogWarning("[AILayer_ShipDesign] No ship design template match the ship design : " + shipDesign.LocalizedName);
			}
		}
		
	}
	/// <summary>
	/// Scores how well a design's module layout fits a template repartition. Each template entry
	/// consumes the design entries that match its category, or its family when it has no category.
	/// Matched shares add to the score, while an unmatched entry costs 0.8 times its expected
	/// share.
	/// </summary>
	private float CompareTemplateRepartition(Empire empire, ShipDesignTemplate.RepartitionTemplate shipDesignRepartition, ShipDesignTemplate.RepartitionTemplate templateRepartition)
	{				
		List<ShipDesignTemplate.ModuleRepartition> moduleRepartition = new List<ShipDesignTemplate.ModuleRepartition>(shipDesignRepartition.ModuleRepartitions);
		List<ShipDesignTemplate.ModuleRepartition> templateModuleRepartition = new List<ShipDesignTemplate.ModuleRepartition>(templateRepartition.ModuleRepartitions);
		Dictionary<StaticString, float> missing = new Dictionary<StaticString, float>();
		shipDesignRepartition.ComputeOverallWeight(empire);
		templateRepartition.ComputeOverallWeight(empire);
		float result = 0f;
		for (int i = 0; i < templateModuleRepartition.Count; i++)
		{
			if (string.IsNullOrEmpty(templateModuleRepartition[i].ModuleCategory) &&
				string.IsNullOrEmpty(templateModuleRepartition[i].ModuleFamily))
			{
				continue;
			}
			if (moduleRepartition.Count == 0)
			{
				break;
			}
			// The expected share is the entry weight over the overall weight: a weight of 2 out of
			// 10 gives 0.2, so a miss costs 0.16. Negative weights are spread over the unique
			// module count instead.
			float value = templateModuleRepartition[i].Weight / templateRepartition.OverallWeight;
			if (templateModuleRepartition[i].Weight < 0)
			{
				value = -templateModuleRepartition[i].Weight / (float)templateRepartition.UniqueModulesCount;
			}
			float removedWeight = 0;
			int removed = moduleRepartition.RemoveAll(
				delegate(ShipDesignTemplate.ModuleRepartition item)
					{
						bool rm = false;
						if (!string.IsNullOrEmpty(templateModuleRepartition[i].ModuleCategory))
						{
							rm |= templateModuleRepartition[i].ModuleCategory == item.ModuleCategory;
						}
						else if (!string.IsNullOrEmpty(templateModuleRepartition[i].ModuleFamily))
						{
							rm |= templateModuleRepartition[i].ModuleFamily == item.ModuleFamily;
						}
						if (rm)
						{
							removedWeight += item.Weight;
						}
						return rm;
					});
			// missing holds, per family, how far earlier family-only matches went beyond their
			// expected share. An unmatched entry of that family first draws from this amount, for
			// example 0.3 - 0.2 leaves 0.1, instead of being penalized.
			if (removed == 0)
			{
				if (!string.IsNullOrEmpty(templateModuleRepartition[i].ModuleFamily) &&
					missing.ContainsKey(templateModuleRepartition[i].ModuleFamily) &&
					missing[templateModuleRepartition[i].ModuleFamily] > 0
					)
				{
					missing[templateModuleRepartition[i].ModuleFamily] = Mathf.Max(missing[templateModuleRepartition[i].ModuleFamily] - value, 0);
				}
				else
				{
					result -= 0.8f * value;
				}
			}
			else if (!string.IsNullOrEmpty(templateModuleRepartition[i].ModuleFamily)
				&& string.IsNullOrEmpty(templateModuleRepartition[i].ModuleCategory))
			{
				float removedValue = removedWeight / shipDesignRepartition.OverallWeight;
				result += removedValue;
				if (removedValue > value)
				{
					if (!missing.ContainsKey(templateModuleRepartition[i].ModuleFamily))
					{
						missing.Add(templateModuleRepartition[i].ModuleFamily, removedValue - value);
					}
					else
					{
						missing[templateModuleRepartition[i].ModuleFamily] += removedValue - value;
					}
				}
			}
			else
			{
				if (removedWeight < 0)
				{
					result -= removedWeight / templateRepartition.UniqueModulesCount;
				}
				else
				{
					result += removedWeight / shipDesignRepartition.OverallWeight;
				}
			}
		}
		// Design entries that no template entry claimed still add their own share to the score.
		for (int i = 0; i < moduleRepartition.Count; i++)
		{
			if (moduleRepartition[i].Weight < 0)
			{
				result -= moduleRepartition[i].Weight / templateRepartition.UniqueModulesCount;
			}
			else
			{
				result += moduleRepartition[i].Weight / shipDesignRepartition.OverallWeight;
			}
		}
		return result;
	}
	/// <summary>
	/// Adds military power times module count into the analysis for each module's class, on the
	/// given side. Unknown classes get a new analysis, and range classes are tracked only with the
	/// expansion active.
	/// </summary>
	private void AnalyzeShips(Dictionary<ShipDesign, int> remainingShipsByShipDesign, int sideIndex)
	{
		foreach (KeyValuePair<ShipDesign, int> remaining in remainingShipsByShipDesign)
		{
			foreach (KeyValuePair<Module, int> modulesByShipDesign in remaining.Key.Modules)
			{
				Module module = modulesByShipDesign.Key;
				if (module is WeaponModule)
				{
					WeaponModule weapon = module as WeaponModule;
					WeaponClassAnalyze analyze = weaponClassAnalyzes.Find(match => match.WeaponClass == weapon.Simulation.WeaponClass);
					if (analyze == null)
					{
						analyze = new WeaponClassAnalyze();
						analyze.WeaponClass = weapon.Simulation.WeaponClass;
						weaponClassAnalyzes.Add(analyze);
					}
					analyze.WeaponMp[sideIndex] += weapon.MilitaryPower * modulesByShipDesign.Value;
					if (DLC.ExpansionPack.Activated)
					{
						RangeClassAnalyze analyze2 = rangeClassAnalyzes.Find(match => match.RangeClass == weapon.Simulation.RangeClass);
						if (analyze2 == null)
						{
							analyze2 = new RangeClassAnalyze();
							analyze2.RangeClass = weapon.Simulation.RangeClass;
							rangeClassAnalyzes.Add(analyze2);
						}
						analyze2.MilitaryPower[sideIndex] += weapon.MilitaryPower * modulesByShipDesign.Value;
					}
				}
				else if (module is DefenseModule)
				{
					DefenseModule defense = module as DefenseModule;
					WeaponClassAnalyze analyze = weaponClassAnalyzes.Find(match => match.WeaponClass == defense.Simulation.WeaponClass);
					if (analyze == null)
					{
						analyze = new WeaponClassAnalyze();
						analyze.WeaponClass = defense.Simulation.WeaponClass;
						weaponClassAnalyzes.Add(analyze);
					}
					analyze.DefenseMp[sideIndex] += defense.MilitaryPower * modulesByShipDesign.Value;
				}
			}
		}
	}
	/// <summary>
	/// Adds the damage fired and received per weapon class for one side, creating analyses for
	/// classes seen for the first time.
	/// </summary>
	private void AnalyzeWeaponStatistics(Dictionary<StaticString, BattleSimulation_Ship.Statistics> statisticsByWeapons, int sideIndex)
	{
		foreach (KeyValuePair<StaticString, BattleSimulation_Ship.Statistics> statisticsByWeaponClass in statisticsByWeapons)
		{
			WeaponClassAnalyze analyze = weaponClassAnalyzes.Find(
				delegate(WeaponClassAnalyze target)
				{
					return target.WeaponClass == statisticsByWeaponClass.Key;
				});
			if (analyze == null)
			{
				analyze = new WeaponClassAnalyze();
				analyze.WeaponClass = statisticsByWeaponClass.Key;
				weaponClassAnalyzes.Add(analyze);
			}
			analyze.FiredDamage[sideIndex] += statisticsByWeaponClass.Value.DamageFired;
			analyze.ReceivedDamage[sideIndex] += statisticsByWeaponClass.Value.DamageReceived;
		}
	}
	/// <summary>
	/// Removes each holder whose hull is unlocked by no technology whose prerequisites hold for
	/// this empire. It yields after each holder so that Tick spreads the work over several ticks.
	/// </summary>
	private IEnumerator CheckTemplatePrerequisites()
	{
		ITechnologyElementDatatable technologieDatatable = _Datatables.GetDatatable<ITechnologyElementDatatable>();
		if (technologieDatatable == null)
		{
			yield break;
		}
		Technology[] technologies = technologieDatatable.GetValues();
		#region Check if our datatables are consistent (templates can be removed)
		for (int i = 0; i < ShipDesignTemplateHolders.Count; i++)
		{
			int technoIndex = 0;
			bool found = false;
			for (; technoIndex < technologies.Length; technoIndex++)
			{
				for (int l = 0; l < technologies[technoIndex].Unlockables.Length; l++)
				{
					if (technologies[technoIndex].Unlockables[l].Name == ShipDesignTemplateHolders[i].DatatableElement.HullName)
					{
						if (technologies[technoIndex].CheckPrerequisites(this.Empire, this.Empire.SimulationObject))
						{
							found = true;
							break;
						}
					}
				}
				if (found)
				{
					break;
				}
			}
			yield return null;
			if (!found || technoIndex >= technologies.Length)
			{
				ShipDesignTemplateHolders.RemoveAt(i);
				// Stepping back keeps the holder that moved into the removed slot from being
				// skipped.
				i--;
			}
		}
		#endregion
	}
	#endregion
}
