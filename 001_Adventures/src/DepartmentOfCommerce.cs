using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Used to handle trade routes and resource-related game mechanisms of an empire
/// </summary>
public class DepartmentOfCommerce : Agency
{
	#region Nested types

	/// <summary>
	/// Holds all the information about a resource member of one or several deposits. Provides means to accurately
	/// calculate the number of resources that comes from deposits of current empire, a vitam empire and the number
	/// of resource given or received by the empire.
	/// </summary>
	public class ResourceInfo
	{
		public ResourceInfo()
		{
			Deposits = new List<Planet>();
			WasMonopolized = false;
			ResourceTreatyInputSize = 0;
			ResourceTreatyOutputSize = 0;
			DepositSize = 0;
		}

		/// <summary>
		/// Get the planets that exploit the resource
		/// </summary>
		public List<Planet> Deposits { get; set; }

		/// <summary>
		/// Get the total number of resources (sum of deposit size + resource inputs by diplomatic relations - resource outputs by diplomatic relations)
		/// </summary>
		public int ResourceSize
		{
			get
			{
				// Treaty outputs can exceed the deposit plus the inputs, so this value can be
				// negative. Example: a deposit of 2, input 0 and output 3 gives -1.
				return DepositSize + ResourceTreatyInputSize - ResourceTreatyOutputSize;
			}
		}

		/// <summary>
		/// Get the amount of resources that comes from deposits (sum of this resource deposit size of planets that are not blockaded)
		/// </summary>
		public int DepositSize { get; private set; }

		/// <summary>
		/// Get the amount of resources this resource has been increased by diplomatic treaty should this empire needed it (number that results of diplomatic treaty, if the resource is given to current empire it increases this amount)
		/// </summary>
		public int ResourceTreatyInputSize { get; set; }

		/// <summary>
		/// Get the amount of resources this resource has been decreased by diplomatic treaty should this empire have it (number that results of diplomatic treaty, if the resource is given by the current empire it increases this amount)
		/// </summary>
		public int ResourceTreatyOutputSize { get; set; }

		/// <summary>
		/// Get the amount of resource that current empire can trade, deposit size - resource given by diplomatic relation, clamped between 0 and the deposit size.
		/// </summary>
		public int TradebleResourceSize
		{
			get
			{
				// Example: with a deposit of 3 and 5 units given away by treaty, 3 - 5 = -2 is
				// clamped to 0. The result is never negative and never larger than the deposit.
				return Mathf.Clamp(DepositSize - ResourceTreatyOutputSize, 0, DepositSize);
			}
		}

		/// <summary>
		/// Get/Set if the resource was monopolized. This boolean is updated by DepartmentOfCommerce.
		/// </summary>
		public bool WasMonopolized { get; set; }

		/// <summary>
		/// Should be used only to update the DepositSize variable from external (internal down there).
		/// </summary>
		public void UpdateResourceSize()
		{
			DepositSize = 0;
			// Planets in a blockaded system add nothing. The deposit size of each remaining planet
			// is floored on its own before summing, so 1.6 + 1.6 gives 2, not 3.
			for (int depositIndex = 0; depositIndex < Deposits.Count; ++depositIndex)
			{
				if (false == Deposits[depositIndex].StarSystem.IsUnderBlocus)
				{
					DepositSize += Mathf.FloorToInt(Deposits[depositIndex].GetPropertyValue(SimulationObjectProperties.DepositSize));
				}
			}
		}

		/// <summary>
		/// Call Dispose to properly release this class.
		/// </summary>
		public void Dispose()
		{
			Deposits = null;
		}
	}

	private class TradeSystem
	{
		public StarSystem System;
		public int MaxTradeRoutes;
		public float Score;

		public TradeSystem(StarSystem system)
		{
			this.System = system;
			MaxTradeRoutes = (int)system.GetPropertyValue(SimulationObjectProperties.MaxTradeRoutes);
			Score = system.GetPropertyValue(SimulationObjectProperties.TradeRoutesBonuses) * system.GetPropertyValue(SimulationObjectProperties.TradeRoutesDistanceBonusFactor);
		}

		/// <summary>
		/// Sort comparer. A system with zero MaxTradeRoutes always ranks below any system that can
		/// hold routes, whatever its score. Otherwise the lower Score ranks first, and equal scores
		/// fall back to System.Index. It returns 0 only for the same index, which keeps List.Sort
		/// results stable between runs.
		/// </summary>
		public static int CompareTradeSystem(TradeSystem x, TradeSystem y)
		{
			if (x.MaxTradeRoutes == 0 && y.MaxTradeRoutes != 0)
			{
				return -1;
			}
			else if (x.MaxTradeRoutes != 0 && y.MaxTradeRoutes == 0)
			{
				return 1;
			}

			if (x.Score < y.Score)
			{
				return -1;
			}
			else if (x.Score > y.Score)
			{
				return 1;
			}
			else //equal
			{
				if (x.System.Index < y.System.Index)
				{
					return -1;
				}
				else if (x.System.Index > y.System.Index)
				{
					return 1;
				}
				else
				{
					return 0;
				}
			}
		}
	}

	#endregion

	#region Private variables

	/// <summary>
	/// Associates to each system the trade routes that we're currently managing.
	/// </summary>
	private Dictionary<StarSystem, List<TradeRoute>> activeTradeRoutes;

	/// <summary>
	/// List of system that can carry trade, sorted according to the system quality.
	/// Should be recomputed each time a new system is colonized.
	/// </summary>
	private List<TradeSystem> tradingSystems;

	/// <summary>
	/// Storing trade bonus to other empires.
	/// </summary>
	private TradeRoute.TradeRouteBonus[] tradeBonusByEmpire;

	private delegate void CountMonopoliesEventHandler();
	private CountMonopoliesEventHandler countMonopoliesImpl;

	private IDatatable<Resource> resourceDatatable;
	private IDatatable<SimulationObjectDescriptor> descriptorsDatatable;
	private IGameService gameService;
	private int[] depositSizeBonusLimit;
	private float[] productionBonusByDepositSize;
	/// <summary>
	/// resources of current empire
	/// </summary>
	private Dictionary<Resource, ResourceInfo> currentResources = new Dictionary<Resource, ResourceInfo>();
	#endregion

	#region Constructor

	public DepartmentOfCommerce()
	{
		gameService = Services.GetService<IGameService>();
		Diagnostics.Assert(gameService != null);
		Diagnostics.Assert(gameService.GameInfo != null);
		Diagnostics.Assert(gameService.GameInfo.Registry != null);

		depositSizeBonusLimit = gameService.GameInfo.Registry.GetArrayValue<int>("/Game/Empire/Agencies/DepartmentOfCommerce/ResourceProductionBonus/DepositSizeLimit", "0;1;2;3;4");
		productionBonusByDepositSize = gameService.GameInfo.Registry.GetArrayValue<float>("/Game/Empire/Agencies/DepartmentOfCommerce/ResourceProductionBonus/ProductionPercentBonus", "0;-0.1;-0.2;-0.3;-0.6");

		TradeRouteDistanceBonusMultiplier = gameService.GameInfo.Registry.GetValue<float>("/Game/Empire/Agencies/DepartmentOfCommerce/TradeRoutes/TradeRouteDistanceBonusMultiplier", 2.0f);
		TradeRouteDistanceBonusAdditiveValue = gameService.GameInfo.Registry.GetValue<float>("/Game/Empire/Agencies/DepartmentOfCommerce/TradeRoutes/TradeRouteDistanceBonusAdditiveValue", 4.0f);
		TradeRouteDustToScienceRatio = gameService.GameInfo.Registry.GetValue<float>("/Game/Empire/Agencies/DepartmentOfCommerce/TradeRoutes/TradeRouteDustToScienceRatio", 0.25f);
		TradeRoutePopulationMultiplier = gameService.GameInfo.Registry.GetValue<float>("/Game/Empire/Agencies/DepartmentOfCommerce/TradeRoutes/TradeRoutePopulationMultiplier", 0.2f);

		resourceDatatable = Datatables.GetDatatable<IDatatable<Resource>>();
		Diagnostics.Assert(resourceDatatable != null);
		descriptorsDatatable = Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
		Diagnostics.Assert(descriptorsDatatable != null);
		activeTradeRoutes = new Dictionary<StarSystem, List<TradeRoute>>();
		tradingSystems = new List<TradeSystem>();

		// XP1 monopoles counting implementation
		if(DLC.ExpansionPack.Activated)
		{
			// Monopolies are counted only when the expansion is active. Otherwise StartMonopoly
			// and StopMonopoly skip the count.
			countMonopoliesImpl = CountMonopolies_Xp1;
		}
	}

	private void ColonizeProcessor(string name, string parameters)
	{
		try
		{
			string[] p = parameters.Split(new char[] { ',' });
			// The parameters are "system,planet,..." and at least three fields are expected. Any
			// parsing or indexing failure is swallowed and nothing is exploited.
			Diagnostics.Assert(p.Length > 2, "[DepartmentOfCommerce] ColonizeProcessor: invalid number of parameters (" + parameters + ").");

			int systemIndex = int.Parse(p[0]);
			int planetIndex = int.Parse(p[1]);

			IGameService gameService = Services.GetService<IGameService>();
			StarSystem starSystem = gameService.Game.Galaxy.StarSystems[systemIndex];
			Planet planet = starSystem.Planets[planetIndex];

			ExploitResources(planet);
		}
		catch
		{
		}
	}
	#endregion

	#region Public properties

	/// <summary>
	/// Defines a multiplier that is applied for trade routes from systems to systems of another empire, computed in 100 parsec.
	/// </summary>
	public float TradeRouteDistanceBonusMultiplier
	{
		get;
		private set;
	}

	/// <summary>
	/// Defines bonus to add to a trade route distance value coming from 2 systems of the same empire.
	/// This value will be divided by the galaxy size of the game (Small = 0, Medium, ...)
	/// </summary>
	public float TradeRouteDistanceBonusAdditiveValue
	{
		get;
		private set;
	}

	/// <summary>
	/// Defines the proportion that will act on the trade route value, from the population size of the whole partner empire.
	/// </summary>
	public float TradeRoutePopulationMultiplier
	{
		get;
		private set;
	}

	/// <summary>
	/// Defines the ratio that will be applied between the trade route value and the dust gain, to get the science gain.
	/// </summary>
	public float TradeRouteDustToScienceRatio
	{
		get;
		private set;
	}
	#endregion

	#region Public methods

	/// <summary>
	/// Tell if we currently have trade connection with at least another empire (either trading treaty or alliance).
	/// </summary>
	/// <returns></returns>
	public bool CanTradeWithSomeone()
	{
		Empire[] empires = Empire.Galaxy.Empires;
		for (int empireIndex = 0; empireIndex < empires.Length; ++empireIndex)
		{
			if (empires[empireIndex] == null)
				continue;
			if (IsTradeAvailableBetweenEmpires(this.Empire, empires[empireIndex]))
				return true;
		}
		return false;
	}

	/// <summary>
	/// Check if the empire has a trade bonus to another empire.
	/// </summary>
	/// <param name="empire"></param>
	/// <returns></returns>
	public bool IsTradeBonusActiveForEmpire(global::Empire empire)
	{
		if (tradeBonusByEmpire == null)
			return false;
		// An empire whose index lies past the end of the array counts as having no bonus, just
		// like an array that was never allocated.
		if (tradeBonusByEmpire.Length <= empire.Index)
			return false;
		return tradeBonusByEmpire[empire.Index].IsActive;
	}

	/// <summary>
	/// Get the value of the trade bonus to another empire ; will be zero if the empire has no bonus.
	/// </summary>
	/// <param name="empire"></param>
	public float GetTradeBonusValueForEmpire(global::Empire empire)
	{
		if (tradeBonusByEmpire == null)
			return 0f;
		if (tradeBonusByEmpire.Length <= empire.Index)
			return 0f;
		if (tradeBonusByEmpire[empire.Index].IsActive)
			return tradeBonusByEmpire[empire.Index].BonusValue;
		return 0f;
	}

	/// <summary>
	/// Get the trade bonus information (can be null), for a specific empire.
	/// </summary>
	/// <param name="empire"></param>
	/// <returns></returns>
	public TradeRoute.TradeRouteBonus GetTradeBonusForEmpire(global::Empire empire)
	{
		if (tradeBonusByEmpire == null)
			return null;
		if (tradeBonusByEmpire.Length <= empire.Index)
			return null;
		return tradeBonusByEmpire[empire.Index];
	}

	/// <summary>
	/// Set a trade bonus to a specific empire, with a positive value, and with a positive number of turns.
	/// /!\ Doesn't call PostTradeRouteBonus /!\
	/// </summary>
	/// <param name="empire"></param>
	/// <param name="value"></param>
	/// <param name="duration"></param>
	public void SetTradeBonusForEmpire(global::Empire empire, float value, int duration, int elapsedTurns = 0)
	{
		// The array is created on the first set, with one entry per galaxy empire, each holding a
		// default bonus. Until then, the getters report no bonus.
		if (tradeBonusByEmpire == null)
		{
			tradeBonusByEmpire = new TradeRoute.TradeRouteBonus[this.Empire.Galaxy.Empires.Length];
			for (int i = 0; i < tradeBonusByEmpire.Length; ++i)
			{
				tradeBonusByEmpire[i] = new TradeRoute.TradeRouteBonus();
			}
		}

		Diagnostics.Assert(tradeBonusByEmpire.Length > empire.Index);
		tradeBonusByEmpire[empire.Index].SetBonus(value, duration, elapsedTurns);
	}

	/// <summary>
	/// Cancel a trade bonus to a specific empire.
	/// </summary>
	/// <param name="empire"></param>
	public void CancelTradeBonusForEmpire(global::Empire empire)
	{
		if (tradeBonusByEmpire == null)
			return;
		Diagnostics.Assert(tradeBonusByEmpire.Length > empire.Index);
		tradeBonusByEmpire[empire.Index].CancelBonus();
	}

	/// <summary>
	/// Get the trade routes that are set on a specific system ; return "null" if the system is not trading.
	/// /!\ This method doesn't update the temporary bonuses of trade routes /!\
	/// </summary>
	/// <param name="system"></param>
	/// <returns></returns>
	public System.Collections.ObjectModel.ReadOnlyCollection<TradeRoute> GetTradeRoutes(StarSystem system)
	{
		if (activeTradeRoutes.ContainsKey(system))
		{
			return activeTradeRoutes[system].AsReadOnly();
		}
		return null;
	}

	/// <summary>
	/// Count the total number of trade routes set with a specific empire.
	/// </summary>
	/// <param name="partner"></param>
	/// <returns></returns>
	public int GetTradeRoutesCountWithEmpire(global::Empire partner)
	{
		int count = 0;
		System.Collections.ObjectModel.ReadOnlyCollection<StarSystem> starSystems = this.Empire.DepartmentOfTheInterior.StarSystems;
		for (int i = 0; i < starSystems.Count; ++i)
		{
			StarSystem starSystem = starSystems[i];
			if (starSystem == null)
				continue;

			// The dictionary indexer throws if one of our systems has no entry yet. Entries are
			// added in UpdateTradeRoutes.
			List<TradeRoute> tradeRoutes = activeTradeRoutes[starSystem];
			if (tradeRoutes != null)
			{
				for (int i2 = 0; i2 < tradeRoutes.Count; ++i2)
				{
					global::Empire destEmpire = tradeRoutes[i2].DestinationSystem.Empire;
					if (destEmpire == partner)
					{
						++count;
					}
				}
			}
		}
		return count;
	}

	/// <summary>
	/// Count the total number of potential trade routes available
	/// </summary>
	/// <returns></returns>
	public int GetPotentialTradeRoutesCount()
	{
		int potentialTradeRoutesCount = 0;

		foreach (Empire empire in Empire.Galaxy.Empires)
		{
			if (empire != this.Empire)
			{
				DiplomaticStatusDatatableElement diplomaticStatus = this.Empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(empire);
				if (diplomaticStatus != null)
				{
					// Every system of an empire at peace or allied counts, whether or not it is
					// blockaded, explored or already served.
					if (diplomaticStatus.Name == DiplomaticStatusDatatableElement.Peace || diplomaticStatus.Name == DiplomaticStatusDatatableElement.Alliance)
					{
						potentialTradeRoutesCount += empire.DepartmentOfTheInterior.StarSystems.Count;
					}
				}
			}
		}
		return potentialTradeRoutesCount;
	}

	/// <summary>
	/// Count the total number of trade routes
	/// </summary>
	public int GetTradeRoutesCount()
	{
		int count = 0;
		System.Collections.ObjectModel.ReadOnlyCollection<StarSystem> starSystems = this.Empire.DepartmentOfTheInterior.StarSystems;
		for (int i = 0; i < starSystems.Count; ++i)
		{
			StarSystem starSystem = starSystems[i];
			if (starSystem == null)
				continue;

			List<TradeRoute> tradeRoutes = activeTradeRoutes[starSystem];
			if (tradeRoutes != null)
			{
				for (int i2 = 0; i2 < tradeRoutes.Count; ++i2)
				{
					++count;
				}
			}
		}
		return count;
	}

	/// <summary>
	/// Count the total dust gain of all trade routes set with a specific empire.
	/// </summary>
	/// <param name="partner"></param>
	/// <returns></returns>
	public float GetTradeRoutesDustGainWithEmpire(global::Empire partner)
	{
		float dustGain = 0f;
		System.Collections.ObjectModel.ReadOnlyCollection<StarSystem> starSystems = this.Empire.DepartmentOfTheInterior.StarSystems;
		for (int i = 0; i < starSystems.Count; ++i)
		{
			StarSystem starSystem = starSystems[i];
			if (starSystem == null)
				continue;

			List<TradeRoute> tradeRoutes = activeTradeRoutes[starSystem];
			if (tradeRoutes == null)
				continue;
			for (int i2 = 0; i2 < tradeRoutes.Count; ++i2)
			{
				global::Empire destEmpire = tradeRoutes[i2].DestinationSystem.Empire;
				if (destEmpire == partner)
				{
					dustGain += tradeRoutes[i2].GetDustGain();
				}
			}
		}
		return dustGain;
	}

	/// <summary>
	/// Test if the current empire can trade with another one.
	/// </summary>
	/// <param name="empire"></param>
	/// <returns></returns>
	public bool CanTradeWith(global::Empire empire)
	{
		return IsTradeAvailableBetweenEmpires(this.Empire, empire);
	}

	/// <summary>
	/// Get a list of systems that are available for receiving a trade route.
	/// </summary>
	/// <returns></returns>
	protected List<StarSystem> GetAvailableTradeDestinationSystems()
	{
		List<StarSystem> availableTradeDestinationSystems = new List<StarSystem>();

		Empire[] empires = Empire.Galaxy.Empires;
		for (int empireIndex = 0; empireIndex < empires.Length; ++empireIndex)
		{
			if (empires[empireIndex] == null)
				continue;
			if (IsTradeAvailableBetweenEmpires(this.Empire, empires[empireIndex]))
			{
				System.Collections.ObjectModel.ReadOnlyCollection<StarSystem> starSystems = empires[empireIndex].DepartmentOfTheInterior.StarSystems;
				for (int starSystemIndex = 0; starSystemIndex < starSystems.Count; ++starSystemIndex)
				{
					// Only systems explored by us or by one of our allies are offered as
					// destinations.
					if (starSystems[starSystemIndex].ExplorationBits.AnyOn((BitField.Flag)(int)this.Empire.AllianceBits.Bits))
					{
						if (IsTradeDestinationAvailable(starSystems[starSystemIndex]))
						{
							availableTradeDestinationSystems.Add(starSystems[starSystemIndex]);
						}
					}
				}
			}
		}

		return availableTradeDestinationSystems;
	}

	/// <summary>
	/// Update all the trade routes to other systems, given the set of established treaties.
	/// </summary>
	protected void UpdateTradeRoutes()
	{
		System.Collections.ObjectModel.ReadOnlyCollection<StarSystem> starSystems = this.Empire.DepartmentOfTheInterior.StarSystems;
		tradingSystems.Clear();

		for (int i = 0; i < starSystems.Count; ++i)
		{
			if (activeTradeRoutes.ContainsKey(starSystems[i]) == false)
			{
				activeTradeRoutes.Add(starSystems[i], new List<TradeRoute>());
			}

			List<TradeRoute> tradeRoutes = activeTradeRoutes[starSystems[i]];

			// Effects from the previous pass must be removed before the list is cleared. Once
			// cleared, the routes can no longer be reached to undo their bonuses.
			for (int i2 = 0; i2 < tradeRoutes.Count; ++i2)
			{
				tradeRoutes[i2].RemoveEffect();
			}
			tradeRoutes.Clear();
			// The route count is reset to 0 first, so a system that no longer trades, or gets no
			// destination, does not keep the count from last time. CreateTradeRoutes writes the
			// new count afterwards.
			starSystems[i].SetPropertyBaseValue(SimulationObjectProperties.TradeRoutes, 0f);

			if (CanSystemTrade(starSystems[i]))
			{
				tradingSystems.Add(new TradeSystem(starSystems[i]));
			}
		}

		// Ascending order: systems with zero MaxTradeRoutes come first, then lower scores, and
		// ties are broken by system index so the order stays deterministic. The loop below walks
		// the list backwards.
		tradingSystems.Sort(TradeSystem.CompareTradeSystem);

		List<StarSystem> availableTradeDestinationSystems = GetAvailableTradeDestinationSystems();
		// Destinations are handed out from the highest-ranked system downward, and each system
		// removes the destinations it took from the shared list. The best systems therefore get
		// first pick, and a destination is never served by two of our systems. The loop stops
		// early once no destinations are left.
		for (int i = tradingSystems.Count - 1; i >= 0 && availableTradeDestinationSystems.Count > 0; --i)
		{
			CreateTradeRoutes(tradingSystems[i], availableTradeDestinationSystems);
		}

		// Check Trade Routes Achievment Unlock
		Player player = Services.GetService<ISessionService>().LocalPlayer;
		if (this.Empire == player.Empire)
		{
			// Get nb Total Sys
			int totalSystemCount = this.Empire.Galaxy.StarSystems.Length;
			// Get nb  Sys Trading
			int tradingNumber = this.Empire.DepartmentOfTheInterior.StarSystems.Count;
			// Get nb Trade
			int tradeNumber = 0;

			foreach (var systemData in activeTradeRoutes)
			{
				tradeNumber = tradeNumber + systemData.Value.Count;
			}

			// The achievement condition compares the number of galaxy systems with our systems
			// plus every active route. activeTradeRoutes may still hold entries for systems that
			// are no longer ours, and their lists are counted as well.
			if (totalSystemCount == (tradeNumber + tradingNumber))
			{
				ISteamAchievementService steamAchievements = Services.GetService<ISteamAchievementService>();
				steamAchievements.ActivateAchievement(SteamAchievementManager.AchievementNames.TRADEROUTE_ALL.ToString());
			}
		}

		Empire.RefreshProperties(false);
	}

	/// <summary>
	/// Try to create some actual trade routes from a source system to multiple destinations systems.
	/// If there are too much routes that can be create from this source system, the farest one will be removed.
	/// </summary>
	private void CreateTradeRoutes(TradeSystem tradeSystem, List<StarSystem> availableTradeDestinationSystems)
	{
		StarSystem fromSystem = tradeSystem.System;
		int maxRoutes = tradeSystem.MaxTradeRoutes;
		float galaxyMaxDistance = Empire.Galaxy.Size.x;

		Diagnostics.Assert(activeTradeRoutes.ContainsKey(fromSystem));
		List<TradeRoute> tradeRoutes = activeTradeRoutes[fromSystem];

		for (int availableIndex = 0; availableIndex < availableTradeDestinationSystems.Count; ++availableIndex)
		{
			StarSystem toSystem = availableTradeDestinationSystems[availableIndex];
			float distanceSqr = Vector3.SqrMagnitude(fromSystem.Position - toSystem.Position);

			bool insertedInTradeRoute = false;

			// Routes are kept sorted from farthest to nearest. A candidate is inserted in front of
			// the first route that is nearer than it. Example: with routes at squared distances
			// 900 and 400, a candidate at 625 goes at index 1, giving 900, 625, 400.
			for (int tradeRouteIndex = 0; tradeRouteIndex < tradeRoutes.Count; ++tradeRouteIndex)
			{
				if (distanceSqr > tradeRoutes[tradeRouteIndex].SqrDistance)
				{
					tradeRoutes.Insert(tradeRouteIndex, new TradeRoute(fromSystem, toSystem, distanceSqr, galaxyMaxDistance));
					insertedInTradeRoute = true;
					break;
				}
			}

			// A candidate nearer than every existing route is appended only while there is free
			// capacity. With maxRoutes 0 the list therefore always stays empty.
			if (insertedInTradeRoute == false)
			{
				if (tradeRoutes.Count < maxRoutes)
				{
					tradeRoutes.Add(new TradeRoute(fromSystem, toSystem, distanceSqr, galaxyMaxDistance));
				}
			}

			// Trimming from the tail drops the nearest routes. Because the list runs from farthest
			// to nearest, the routes that survive are the longest ones, up to maxRoutes.
			while (tradeRoutes.Count > maxRoutes)
			{
				tradeRoutes.RemoveAt(tradeRoutes.Count - 1);
			}
		}

		// Only the routes that survived the trimming claim their destinations. The gains and
		// effects are applied after all candidates have been considered, so routes that were
		// trimmed never apply an effect.
		for (int tradeRouteIndex = 0; tradeRouteIndex < tradeRoutes.Count; ++tradeRouteIndex)
		{
			availableTradeDestinationSystems.Remove(tradeRoutes[tradeRouteIndex].DestinationSystem);

			tradeRoutes[tradeRouteIndex].ComputeTradeGain();
			tradeRoutes[tradeRouteIndex].ApplyEffect();
		}

		fromSystem.SetPropertyBaseValue(SimulationObjectProperties.TradeRoutes, tradeRoutes.Count);
	}

	/// <summary>
	/// Check if a StarSystem is valid for creating a trade route.
	/// </summary>
	private bool IsTradeDestinationAvailable(StarSystem starSystem)
	{
		return starSystem.IsUnderBlocus == false;
	}

	/// <summary>
	/// Check is a StarSystem can handle a trade route.
	/// </summary>
	/// <param name="starSystem"></param>
	/// <returns></returns>
	private bool CanSystemTrade(StarSystem starSystem)
	{
		// An empire with this tag can trade even from blockaded systems.
		if (starSystem.Empire.SimulationObject.Tags.Contains("TraitEconomy07Norm1"))
			return true;

		return (starSystem.IsUnderBlocus == false);
	}

	/// <summary>
	/// Check if trade routes can be defined between two empires.
	/// </summary>
	/// <param name="empireFrom"></param>
	/// <param name="empireTo"></param>
	/// <returns></returns>
	private bool IsTradeAvailableBetweenEmpires(global::Empire empireFrom, global::Empire empireTo)
	{
		if (empireFrom == empireTo)
			return false;

		DiplomaticStatusDatatableElement diplomaticStatus = empireFrom.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(empireTo);

		// A missing diplomatic status, or war, always blocks trade.
		if (diplomaticStatus != null && diplomaticStatus.Name != DiplomaticStatusDatatableElement.War)
		{
			// An empire with this tag trades under any status other than war, unless the other
			// empire is a pirate empire.
			if (empireFrom.SimulationObject.Tags.Contains("TraitEconomy07Norm1"))
				return (empireTo.EmpirePlayerType != global::Empire.PlayerType.Pirates);

			if (diplomaticStatus.Name == DiplomaticStatusDatatableElement.Peace || diplomaticStatus.Name == DiplomaticStatusDatatableElement.Alliance)
			{
				return true;
			}
		}
		return false;
	}

	public void CountMonopolies_Xp1()
	{
		int numberOfLuxury = 0;
		int numberOfStrategic = 0;

		foreach (KeyValuePair<Resource, ResourceInfo> resourceInfoPair in CurrentResources)
		{
			if (resourceInfoPair.Value.WasMonopolized)
			{
				if (resourceInfoPair.Key.Type == Resource.StrategicResource)
				{
					numberOfStrategic++;
				}
				else
				{
					numberOfLuxury++;
				}
			}
		}

		// Both counts are recomputed from every resource, so the totals stay correct whichever
		// resource changed.
		Empire.SetPropertyBaseValue(SimulationObjectProperties.NumberOfStrategicResourcesMonopolies, (float)numberOfStrategic);
		Empire.SetPropertyBaseValue(SimulationObjectProperties.NumberOfLuxuryResourcesMonopolies, numberOfLuxury);
	}

	#endregion

	#region IGameAgency & Departament methods

	/// <summary>
	/// Holds all the current resources of current empire, resources of big peices and resources and diplomatic relation
	/// in one structure, usable by almost every method of the department.
	/// </summary>
	public Dictionary<Resource, ResourceInfo> CurrentResources
	{
		get { return currentResources; }
	}

	public override string Name
	{
		get { return "DepartmentOfCommerce"; }
	}

	public override bool Bind()
	{
		if (base.Bind())
		{
			Diagnostics.Assert(null != PlayerController);

			Empire.DepartmentOfTheInterior.StarSystemsCollectionChanged += new System.ComponentModel.CollectionChangeEventHandler(DepartmentOfTheInterior_StarSystemsCollectionChanged);
			Empire.DepartmentOfTheInterior.SystemExplored += new DepartmentOfTheInterior.SystemExplorationEventHandler(DepartmentOfTheInterior_SystemExplored);
			Empire.DepartmentOfForeignAffairs.DiplomaticStatusChanged += new DepartmentOfForeignAffairs.DiplomaticStatusChangedEventHandler(DepartmentOfForeignAffairs_DiplomaticStatusChanged);
			Empire.Galaxy.BlocusStarted += new Galaxy.StarSystemEventHandler(Galaxy_BlocusStarted);
			Empire.Galaxy.BlocusEnded += new Galaxy.StarSystemEventHandler(Galaxy_BlocusEnded);
			Empire.DepartmentOfForeignAffairs.ContractCollectionChanged += new System.ComponentModel.CollectionChangeEventHandler(DepartmentOfForeignAffairs_ContractCollectionChanged);
			Empire.DepartmentOfTheInterior.SystemVisited += new DepartmentOfTheInterior.SystemVisitEventHandler(DepartmentOfTheInterior_OnSystemVisited);

			System.Collections.ObjectModel.ReadOnlyCollection<Technology> unlockedTechnologies = Empire.DepartmentOfScience.UnlockedTechnologies;
			for (int unlockedTechnologyIndex = 0; unlockedTechnologyIndex < unlockedTechnologies.Count; ++unlockedTechnologyIndex)
			{
				UpdateResourceUnlocks(unlockedTechnologies[unlockedTechnologyIndex].Unlockables, false);
			}

			Empire.DepartmentOfScience.AddResearchCompletedEventHandler(new DepartmentOfScience.ResearchCompletedEventHandler(DepartmentOfCommerce_OnTechnologyComplete));

			for (int starSystemIndex = 0; starSystemIndex < Empire.DepartmentOfTheInterior.StarSystems.Count; ++starSystemIndex)
			{
				// Update resource deposits
				AddSystemResources(Empire.DepartmentOfTheInterior.StarSystems[starSystemIndex]);
			}

			// update all colony resources once all resources have been added (this will compute the empire strategic resource and luxury resources)
			foreach (KeyValuePair<Resource, ResourceInfo> resourceInfoPair in CurrentResources)
			{
				resourceInfoPair.Value.UpdateResourceSize();
			}
		}
		return true;
	}

	public override bool EndTurn(int pass)
	{
		if (pass == 0)
		{
			UpdateTradeRoutes();
		}

		// Returning pass < 0 means this agency asks for no further end-turn passes after pass 0.
		return pass < 0;
	}

	public override void Unbind()
	{
		if (PlayerController != null)
		{
			Empire.DepartmentOfScience.RemoveResearchCompletedEventHandler(new DepartmentOfScience.ResearchCompletedEventHandler(DepartmentOfCommerce_OnTechnologyComplete));
			Empire.DepartmentOfTheInterior.StarSystemsCollectionChanged -= new System.ComponentModel.CollectionChangeEventHandler(DepartmentOfTheInterior_StarSystemsCollectionChanged);
			Empire.DepartmentOfTheInterior.SystemExplored -= new DepartmentOfTheInterior.SystemExplorationEventHandler(DepartmentOfTheInterior_SystemExplored);
			Empire.DepartmentOfForeignAffairs.DiplomaticStatusChanged -= new DepartmentOfForeignAffairs.DiplomaticStatusChangedEventHandler(DepartmentOfForeignAffairs_DiplomaticStatusChanged);

			Empire.Galaxy.BlocusStarted -= new Galaxy.StarSystemEventHandler(Galaxy_BlocusStarted);
			Empire.Galaxy.BlocusEnded -= new Galaxy.StarSystemEventHandler(Galaxy_BlocusEnded);
			Empire.DepartmentOfForeignAffairs.ContractCollectionChanged -= new System.ComponentModel.CollectionChangeEventHandler(DepartmentOfForeignAffairs_ContractCollectionChanged);
			Empire.DepartmentOfTheInterior.SystemVisited -= new DepartmentOfTheInterior.SystemVisitEventHandler(DepartmentOfTheInterior_OnSystemVisited);
		}
		base.Unbind();
	}

	public override bool BeginTurn(int pass)
	{
		if (pass == 0)
		{
			UpdateTradeRoutes();
		}
		if (pass == 1)
		{
			UpdateEmpireResourceBonus();
		}

		// Pass 0 rebuilds the trade routes and pass 1 recomputes the resource bonuses, after which
		// no more passes are requested.
		return pass < 1;
	}

	/// <summary>
	/// Return resource stock for a specified resource name.
	/// </summary>
	/// <param name="resourceName"></param>
	public int GetResourceEmpireStock(StaticString resourceName)
	{
		Resource resource = resourceDatatable.GetValue(resourceName);
		return GetResourceEmpireStock(resource);
	}

	/// <summary>
	/// Return resource stock for a specified resource.
	/// </summary>
	public int GetResourceEmpireStock(Resource resource)
	{
		if (resource != null && currentResources.ContainsKey(resource))
		{
			ResourceInfo ri = currentResources[resource];
			return ri.ResourceSize;
		}
		return 0;
	}

	/// <summary>
	/// Return the strategic resource production bonus given in percent by the empire (0 or negative value lower to 1 (100%).
	/// </summary>
	public float GetStrategicResourceProductionBonus(StaticString resourceName, StarSystem context)
	{
		int amount = 0;
		// When the system is not blockaded, or no system is given, the stock of the whole empire
		// is used. Inside a blockaded system, only that system's own colonised deposits count.
		if (context == null || context.IsUnderBlocus == false)
		{
			amount = GetResourceEmpireStock(resourceName);
		}
		else
		{
			for (int i = 0; i < context.Planets.Length; ++i)
			{
				if (context.Planets[i].Resource != null && context.Planets[i].IsColonized && context.Planets[i].Resource.IsAvailable(Empire))
				{
					amount += Mathf.FloorToInt(context.Planets[i].GetPropertyValue("DepositSize"));
				}
			}
		}

		float percentBonus = 0;
		// Both arrays are walked in step, and the last threshold the amount reaches selects the
		// bonus. With the default tables, an amount of 2 meets the limits 0, 1 and 2, stops at 3,
		// and returns -0.2. An amount of 4 or more returns -0.6. If the arrays differ in length,
		// the shorter one sets the bound.
		for (int i = 0; i < depositSizeBonusLimit.Length; ++i)
		{
			if (i >= productionBonusByDepositSize.Length)
				break;
			if (amount >= depositSizeBonusLimit[i])
			{
				percentBonus = productionBonusByDepositSize[i];
			}
			else
			{
				break;
			}
		}
		return percentBonus;
	}

	/// <summary>
	///  Return the amount of resource present in a given star system taking into account planet blockage.
	/// </summary>
	public Dictionary<Resource, int> GetResourcesFor(StarSystem starSystem)
	{
		Dictionary<Resource, int> result = new Dictionary<Resource, int>();
		if (starSystem.IsUnderBlocus)
		{
			for (int planetIndex = 0; planetIndex < starSystem.Planets.Length; ++planetIndex)
			{
				if (starSystem.Planets[planetIndex].Resource != null && starSystem.Planets[planetIndex].IsColonized && starSystem.Planets[planetIndex].Resource.IsAvailable(Empire))
				{
					int resourceSize = Mathf.FloorToInt(starSystem.Planets[planetIndex].GetPropertyValue("DepositSize"));
					if (result.ContainsKey(starSystem.Planets[planetIndex].Resource))
					{
						result[starSystem.Planets[planetIndex].Resource] += resourceSize;
					}
					else
					{
						result.Add(starSystem.Planets[planetIndex].Resource, resourceSize);
					}
				}
			}
		}
		else
		{
			foreach (KeyValuePair<Resource, ResourceInfo> resourceInfoPair in currentResources)
			{
				result.Add(resourceInfoPair.Key, resourceInfoPair.Value.ResourceSize);
			}
		}

		return result;
	}

	/// <summary>
	/// Return a boolean that tell if the passed size matches the monopoly condition
	/// </summary>
	public bool IsMonopoly(int size, StaticString resourceType)
	{
		// A size that exactly equals the threshold already counts as a monopoly.
		return size >= GetMonopolyThreshold(resourceType);
	}

	/// <summary>
	/// Get the missing resources for a constructible
	/// </summary>
	/// <param name="starSystem"></param>
	/// <param name="constructible"></param>
	/// <param name="resourceList"></param>
	/// <returns></returns>
	public List<string> GetMissingResourcesForConstructible(StarSystem starSystem, ConstructibleElement constructible, List<KeyValuePair<Resource, int>> resourceList)
	{
		List<string> toReturn = new List<string>();

		if (constructible.ResourcesPrerequisites != null && constructible.ResourcesPrerequisites.Length > 0)
		{
			for (int resourceIndex = 0; resourceIndex < constructible.ResourcesPrerequisites.Length; resourceIndex++)
			{
				bool missing = true;

				// The inner loop is ended by pushing the index to Count once a matching name is
				// found.
				for (int pcIndex = 0; pcIndex < resourceList.Count; pcIndex++)
				{
					if (resourceList[pcIndex].Key.Name == constructible.ResourcesPrerequisites[resourceIndex])
					{
						missing = false;
						pcIndex = resourceList.Count;
					}
				}

				if (missing)
				{
					toReturn.Add(constructible.ResourcesPrerequisites[resourceIndex]);
				}
			}
		}
		
		return toReturn;
	}

	/// <summary>
	/// Apply or cancel (depending on termCanceled)
	/// the amounts specified in the resource term of the resources and their present state.
	/// </summary>
	/// <param name="resourceTerm"></param>
	/// <param name="termCanceled"></param>
	public bool ExchangeResourcesViaTreaty(ResourceTerm resourceTerm, bool termCanceled = false)
	{
		// The receiving empire cannot cancel a term for a resource it never recorded, because
		// there would be no entry to subtract from.
		if ((Empire == resourceTerm.Contractors[1]) && !currentResources.ContainsKey(resourceTerm.ResourceLended) && termCanceled == true)
		{
			Diagnostics.LogWarning("[DepartmentOfCommerce] ExchangeResourcesViaTreaty : Remote can't cancel contract because he doesn't have the ressource.");
			return false;
		}

		// A cancellation applies the same term value with the opposite sign, so applying a term
		// and then cancelling it returns the counter to where it started.
		int sign = (termCanceled) ? -1 : 1;

		if (Empire == resourceTerm.Contractors[0])
		{
			if (!currentResources.ContainsKey(resourceTerm.ResourceLended))
			{
				Diagnostics.LogWarning("[DepartmentOfCommerce] ExchangeResourcesViaTreaty : InstigatorEmpire can't give ressource that he doesn't have.");
				return false;
			}
			Dictionary<Resource, ResourceInfo> tempDic = new Dictionary<Resource, ResourceInfo>(currentResources);
			foreach (KeyValuePair<Resource, ResourceInfo> item in tempDic)
			{
				if (item.Key == resourceTerm.ResourceLended)
				{
					item.Value.ResourceTreatyOutputSize += (int)resourceTerm.Value * sign;
					// The giver's output is floored at 0, so an extra cancellation cannot leave a
					// negative output, which would otherwise inflate ResourceSize.
					if (item.Value.ResourceTreatyOutputSize < 0)
					{
						item.Value.ResourceTreatyOutputSize = 0;
					}
					break;
				}
			}
		}
		else if (Empire == resourceTerm.Contractors[1])
		{
			if (!currentResources.ContainsKey(resourceTerm.ResourceLended))
			{
				// A receiver with no entry can only be gaining the resource. A cancellation in
				// this state was rejected at the top of the method.
				Diagnostics.Assert(!termCanceled);
				ResourceInfo newResourceInfo = new ResourceInfo();
				newResourceInfo.ResourceTreatyInputSize += (int)resourceTerm.Value;
				currentResources.Add(resourceTerm.ResourceLended, newResourceInfo);
			}
			else
			{
				ResourceInfo ri;
				currentResources.TryGetValue(resourceTerm.ResourceLended, out ri);
				ri.ResourceTreatyInputSize += ((int)resourceTerm.Value) * sign;
			}
		}
		// All resources are recomputed, not only the traded one, and the properties are refreshed
		// once at the end.
		UpdateEmpireResourceBonus();
		return true;
	}

	/// <summary>
	/// Add the specified planet to the deposits of its resource and start its exploitation.
	/// </summary>
	/// <param name="planet"></param>
	public void ExploitResources(Planet planet)
	{
		if (planet.Resource == null || planet.IsColonized == false || planet.Resource.IsAvailable(Empire) == false)
		{
			return;
		}

		ResourceInfo resourceInfo;
		// The first deposit of a resource creates its entry. Only on that first discovery does a
		// strategic resource send an exploitation mail, listing every one of our systems that has
		// a planet with this resource.
		if (currentResources.TryGetValue(planet.Resource, out resourceInfo) == false)
		{
			resourceInfo = new ResourceInfo();
			currentResources.Add(planet.Resource, resourceInfo);

			// send mail
			if (PlayerController != null && planet.Resource.Type == Resource.StrategicResource)
			{
				string parameter = string.Format("{0}", planet.Resource.Name);
				foreach (var system in Empire.DepartmentOfTheInterior.StarSystems)
				{
					bool hasResource = false;
					foreach (var p in system.Planets)
					{
						if (p.Resource == planet.Resource)
						{
							hasResource = true;
							break;
						}
					}

					if (hasResource)
						parameter += "," + system.Index;
				}
				Mail mail = new Mail(Empire.Index, Empire.Index, "Event.ResourceExploitation", parameter);
				PlayerController.Mailbox.Send(mail);
			}
		}

		// The Contains check keeps a planet from being listed twice and from receiving its
		// exploitation descriptor twice when it is exploited again.
		if (resourceInfo.Deposits.Contains(planet) == false)
		{
			resourceInfo.Deposits.Add(planet);
			StartExploitation(planet);
		}

		UpdateEmpireResourceBonus(planet.Resource, resourceInfo);
	}

	/// <summary>
	/// Remove the specified planet from the ResourcesInfo of the resource.
	/// </summary>
	/// <param name="planet"></param>
	public void AbandonResources(Planet planet)
	{
		// Unlike ExploitResources, this does not require the planet to be colonised, so a planet
		// that is losing its colony can still be removed from the deposits.
		if (planet.Resource == null || planet.Resource.IsAvailable(Empire) == false)
		{
			return;
		}

		ResourceInfo resourceInfo;
		if (currentResources.TryGetValue(planet.Resource, out resourceInfo))
		{
			if (resourceInfo.Deposits.Contains(planet))
			{
				resourceInfo.Deposits.Remove(planet);
				resourceInfo.UpdateResourceSize();
				StopExploitation(planet);

				UpdateEmpireResourceBonus(planet.Resource, resourceInfo);
				Empire.DepartmentOfForeignAffairs.UpdateResourceSize(planet.Resource, resourceInfo);
			}
		}
	}

	/// <summary>
	/// Recalculate the amount of bonus the specified resource gives.
	/// </summary>
	/// <param name="planet"></param>
	public void UpdateResourceSize(Planet planet)
	{
		if (planet.Resource == null || planet.Resource.IsAvailable(Empire) == false)
		{
			return;
		}

		ResourceInfo resourceInfo;
		if (currentResources.TryGetValue(planet.Resource, out resourceInfo))
		{
			resourceInfo.UpdateResourceSize();

			UpdateEmpireResourceBonus(planet.Resource, resourceInfo);
			Empire.DepartmentOfForeignAffairs.UpdateResourceSize(planet.Resource, resourceInfo);
		}
	}
	#endregion

	#region Protected methods

	protected override void Dispose(bool disposing)
	{
		if (!Disposed)
		{
			if (disposing)
			{
				if (currentResources != null)
				{
					var allResourcesInfo = currentResources.Values;
					foreach (var resourcesInfo in allResourcesInfo)
					{
						if (resourcesInfo == null)
							continue;
						if (resourcesInfo.Deposits == null)
							continue;
						for (int i = 0; i < resourcesInfo.Deposits.Count; ++i)
						{
							resourcesInfo.Deposits.Clear();
						}
						resourcesInfo.Deposits = null;
					}
					currentResources.Clear();
				}
			}

			// Deposits were already cleared above when disposing, so the Dispose loop here only
			// nulls the lists again.
			activeTradeRoutes = null;
			if (currentResources != null)
			{
				foreach (KeyValuePair<Resource, ResourceInfo> resourceInfoPair in currentResources)
				{
					resourceInfoPair.Value.Dispose();
				}
			}
			currentResources = null;
			depositSizeBonusLimit = new int[] { };
			descriptorsDatatable = null;
			Empire = null;
			productionBonusByDepositSize = new float[] { };
			resourceDatatable = null;
			tradeBonusByEmpire = new TradeRoute.TradeRouteBonus[] { };
			tradingSystems = null;
		}
		base.Dispose(disposing);
	}

	#endregion

	#region Private methods

	/// <summary>
	/// Recalculate resource bonus of the whole empire.
	/// </summary>
	private void UpdateEmpireResourceBonus()
	{
		foreach (KeyValuePair<Resource, ResourceInfo> resourceInfoPair in currentResources)
		{
			UpdateEmpireResourceBonus(resourceInfoPair.Key, resourceInfoPair.Value, false);
		}
		this.Empire.RefreshProperties(false);
	}

	/// <summary>
	/// Recalculate one resource bonus.
	/// </summary>
	/// <param name="resource"></param>
	/// <param name="resourceInfo"></param>
	private void UpdateEmpireResourceBonus(Resource resource, ResourceInfo resourceInfo, bool refreshSimulation = true)
	{
		// The resource size is updated in the case when a new system has been colonized, such as the number of our resources has changed
		resourceInfo.UpdateResourceSize();

		// The monopoly state is evaluated on the freshly recomputed size, before the bonus
		// descriptor and the property are changed.
		UpdateMonopole(resource, resourceInfo);

		SimulationObjectDescriptor resourceBonusDescriptor = descriptorsDatatable.GetValue(resource.BonusDescriptor);
		if (resourceInfo.ResourceSize > 0)
		{
			if (Empire.SimulationObject.Descriptors.Contains(resourceBonusDescriptor) == false)
			{
				Empire.AddDescriptor(resourceBonusDescriptor);
			}

			// The empire property holds at most the monopoly threshold for this resource. Example:
			// with a threshold of 4 and a size of 6, it stores 4.
			int monopolyRequiredResources = Mathf.RoundToInt(Empire.GetPropertyValue(resource.Type == (StaticString)"StrategicResource" ? SimulationObjectProperties.StrategicResourcesForMonopoly : SimulationObjectProperties.LuxuryResourcesForMonopoly));
			int finalValue = Mathf.Min(monopolyRequiredResources, resourceInfo.ResourceSize);
			Empire.SetPropertyBaseValue(resource.Name, finalValue);
		}
		else
		{
			if (Empire.SimulationObject.Descriptors.Contains(resourceBonusDescriptor))
			{
				Empire.RemoveDescriptor(resourceBonusDescriptor);
			}
			Empire.SetPropertyBaseValue(resource.Name, 0);
		}

		if (refreshSimulation)
		{
			Empire.RefreshProperties(false);
		}
	}

	/// <summary>
	/// Add per-planet resource exploitation bonuses to the planet.
	/// </summary>
	/// <param name="planet"></param>
	private void StartExploitation(Planet planet)
	{
		SimulationObjectDescriptor resourceExploitationBonusDescriptor = descriptorsDatatable.GetValue(planet.Resource.Name);
		planet.AddDescriptor(resourceExploitationBonusDescriptor);
	}

	/// <summary>
	/// Remove per-planet resource exploitation bonuses from the planet.
	/// </summary>
	/// <param name="planet"></param>
	private void StopExploitation(Planet planet)
	{
		StaticString resourceExploitationBonusDescriptorName = planet.Resource.Name;
		planet.SimulationObject.RemoveDescriptorByName(resourceExploitationBonusDescriptorName);
	}

	private void UpdateMonopole(Resource resource, ResourceInfo resourceInfo)
	{
		int monopolyThreshold = GetMonopolyThreshold(resource);

		// OnMonopolized
		if (!resourceInfo.WasMonopolized && resourceInfo.ResourceSize >= monopolyThreshold)
		{
			resourceInfo.WasMonopolized = true;
			StartMonopoly(resource);
		}

		// OnDemonopolized		
		if (resourceInfo.WasMonopolized && resourceInfo.ResourceSize < monopolyThreshold)
		{
			resourceInfo.WasMonopolized = false;
			StopMonopoly(resource);
		}
	}

	public int GetMonopolyThreshold(Resource resource)
	{
		return GetMonopolyThreshold(resource.Type);
	}

	public int GetMonopolyThreshold(StaticString resourceType)
	{
		return Mathf.RoundToInt(resourceType == Resource.StrategicResource ? Empire.GetPropertyValue(SimulationObjectProperties.StrategicResourcesForMonopoly) : Empire.GetPropertyValue(SimulationObjectProperties.LuxuryResourcesForMonopoly));
	}

	private void StartMonopoly(Resource resource)
	{
		SimulationObjectDescriptor resourceMonoPolyAchievedBonusDescriptor = descriptorsDatatable.GetValue(resource.MonopolyDescriptor);
		if (resourceMonoPolyAchievedBonusDescriptor != null)
		{
			Empire.AddDescriptor(resourceMonoPolyAchievedBonusDescriptor);

			Diagnostics.Assert(Empire != null);
			Diagnostics.Assert(resource != null);

			if (PlayerController != null)
			{
				Mail m = new Mail(Empire.Index, Empire.Index, "Event.ResourceMonopoly", string.Format("{0},{1},{2}", resource.Name, resourceMonoPolyAchievedBonusDescriptor.Name, GetMonopolyThreshold(resource)));
				PlayerController.Mailbox.Send(m);
			}
		}

		if (countMonopoliesImpl != null)
		{
			countMonopoliesImpl();
		}
	}

	private void StopMonopoly(Resource resource)
	{
		StaticString resourceMonoPolyAchievedBonusDescriptorName = resource.MonopolyDescriptor;
		Empire.SimulationObject.RemoveDescriptorByName(resourceMonoPolyAchievedBonusDescriptorName);
		if (countMonopoliesImpl != null)
		{
			countMonopoliesImpl();
		}
	}

	/// <summary>
	/// This is a linear search by name that returns the first key whose Name matches.
	/// </summary>
	private bool ContainsResource(Dictionary<Resource, int> resourcesCount, StaticString resourceName, out Resource resource)
	{
		foreach (KeyValuePair<Resource, int> a in resourcesCount)
		{
			if (a.Key.Name == resourceName)
			{
				resource = a.Key;
				return true;
			}
		}
		resource = null;
		return false;
	}

	#endregion

	#region Event handlers

	/// <summary>
	/// Automatically update the trade routes when the player colonize a new system.
	/// </summary>
	private void DepartmentOfTheInterior_StarSystemsCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs e)
	{
		// Find all possible trade route systems
		UpdateTradeRoutes();

		if (e.Action == System.ComponentModel.CollectionChangeAction.Add)
		{
			if (e.Element is StarSystem)
			{
				StarSystem starSystem = e.Element as StarSystem;
				AddSystemResources(starSystem);
			}
		}
		else if (e.Action == System.ComponentModel.CollectionChangeAction.Remove)
		{
			if (e.Element is StarSystem)
			{
				StarSystem starSystem = e.Element as StarSystem;
				for (int planetIndex = 0; planetIndex < starSystem.Planets.Length; ++planetIndex)
				{
					if (starSystem.Planets[planetIndex].IsColonized)
					{
						AbandonResources(starSystem.Planets[planetIndex]);
					}
				}
			}
		}
	}


	private void AddSystemResources(StarSystem starSystem)
	{
		for (int planetIndex = 0; planetIndex < starSystem.Planets.Length; ++planetIndex)
		{
			if (starSystem.Planets[planetIndex].IsColonized)
			{
				ExploitResources(starSystem.Planets[planetIndex]);
			}
		}
	}

	private void UpdateResourceUnlocks(Technology.Unlockable[] unlockables, bool sendMail)
	{
		System.Collections.ObjectModel.ReadOnlyCollection<StarSystem> starSystems = Empire.DepartmentOfTheInterior.StarSystems;
		for (int unlockablesIndex = 0; unlockablesIndex < unlockables.Length; ++unlockablesIndex)
		{
			Technology.Unlockable unlockable = unlockables[unlockablesIndex];
			Resource resource;
			if (resourceDatatable.TryGetValue(unlockable.Name, out resource))
			{
				resource.Unlock(Empire);

				string messageParameter = string.Format("{0}", resource.Name);

				for (int starSystemIndex = 0; starSystemIndex < starSystems.Count; ++starSystemIndex)
				{
					StarSystem starSystem = starSystems[starSystemIndex];
					for (int planetIndex = 0; planetIndex < starSystem.Planets.Length; ++planetIndex)
					{
						Planet planet = starSystem.Planets[planetIndex];
						// Planets are matched by resource name, and ExploitResources still skips
						// planets that are not colonised. Each match adds its system and planet
						// index to the mail parameter.
						if (planet.Resource != null && planet.Resource.Name == resource.Name)
						{
							ExploitResources(planet);

							messageParameter += string.Format(",{0},{1}", starSystem.Index, planet.Index);
						}
					}
				}

				if (sendMail)
				{
					Mail m = new Mail(Empire.Index, Empire.Index, "Event.ResourceDiscovered", messageParameter);
					PlayerController.Mailbox.Send(m);
				}
			}
		}
	}

	/// <summary>
	/// Automatically update the trade routes when the player contact a new empire.
	/// </summary>
	private void DepartmentOfTheInterior_SystemExplored(object sender, DepartmentOfTheInterior.SystemExploredEventArgs e)
	{
		if (e.StarSystem.Empire != null)
		{
			UpdateTradeRoutes();
		}
	}

	/// <summary>
	/// Automatically update the trade routes when the player change its relation with another empire.
	/// </summary>
	private void DepartmentOfForeignAffairs_DiplomaticStatusChanged(object sender, DepartmentOfForeignAffairs.DiplomaticStatusChangedEventArgs e)
	{
		if (e.OldStatus == null)
		{
			UpdateTradeRoutes();
		}
		else if (((e.OldStatus.Name == DiplomaticStatusDatatableElement.Peace || e.OldStatus.Name == DiplomaticStatusDatatableElement.Alliance) &&
			((e.NewStatus.Name != DiplomaticStatusDatatableElement.Peace) && (e.NewStatus.Name != DiplomaticStatusDatatableElement.Alliance))) ||
			((e.NewStatus.Name == DiplomaticStatusDatatableElement.Peace || e.NewStatus.Name == DiplomaticStatusDatatableElement.Alliance) &&
			((e.OldStatus.Name != DiplomaticStatusDatatableElement.Peace) && (e.OldStatus.Name != DiplomaticStatusDatatableElement.Alliance))))
		{
			UpdateTradeRoutes();
		}
	}

	/// <summary>
	/// Registered event handler for the player departement of science
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="args"></param>
	private void DepartmentOfCommerce_OnTechnologyComplete(object sender, DepartmentOfScience.ResearchCompletedEventArgs args)
	{
		// get the unlockables
		if (args.Technology != null && args.Technology.Unlockables != null)
		{
			IDatatable<Resource> resourceDatatable = Datatables.GetDatatable<IDatatable<Resource>>();
			Diagnostics.Assert(resourceDatatable != null);

			Technology.Unlockable[] tabUnlockables = args.Technology.Unlockables;

			UpdateResourceUnlocks(tabUnlockables, true);
		}
	}

	/// <summary>
	/// Automatically updates the trade routes when a system is under blocus
	/// </summary>
	private void Galaxy_BlocusStarted(StarSystem starSystem, Empire invader)
	{
		// Only our own systems matter. Blockade changes the deposit sizes, so the sizes and
		// monopolies are refreshed before the routes are rebuilt.
		if (starSystem.Empire == Empire)
		{
			foreach (KeyValuePair<Resource, ResourceInfo> resourceInfoPair in CurrentResources)
			{
				resourceInfoPair.Value.UpdateResourceSize();
				UpdateMonopole(resourceInfoPair.Key, resourceInfoPair.Value);
			}

			UpdateTradeRoutes();
		}
	}

	private void Galaxy_BlocusEnded(StarSystem starSystem, Empire invader)
	{
		if (starSystem.Empire == Empire)
		{
			foreach (KeyValuePair<Resource, ResourceInfo> resourceInfoPair in CurrentResources)
			{
				resourceInfoPair.Value.UpdateResourceSize();
				UpdateMonopole(resourceInfoPair.Key, resourceInfoPair.Value);
			}

			UpdateTradeRoutes();
		}
	}

	private void DepartmentOfForeignAffairs_ContractCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs e)
	{
		UpdateTradeRoutes();
	}

	private void UnveilStrategicResourcesOnSystem(StarSystem starSystem)
	{
		for (int planetIndex = 0; planetIndex < starSystem.Planets.Length; ++planetIndex)
		{
			Planet planet = starSystem.Planets[planetIndex];
			if (planet.Resource != null && planet.Resource.Type == Resource.StrategicResource)
			{
				planet.Resource.VisibilityBits.SetOn((BitField.Flag)this.Empire.Bit);
			}
		}
	}

	private void DepartmentOfTheInterior_OnSystemVisited(object sender, DepartmentOfTheInterior.SystemVisitedEventArgs e)
	{
		// Any positive value of this property turns the unveiling on.
		if (Empire.GetPropertyValue(SimulationObjectProperties.UnveilStrategicResourcesOnVisitedSystem) > float.Epsilon)
		{
			UnveilStrategicResourcesOnSystem(e.StarSystem);
		}
	}

	/// <summary>
	/// Called by the Game class after it gets deserialized.
	/// </summary>
	public override void PostSerialization()
	{
		base.PostSerialization();
		// The unveiling effect is reapplied to all our systems after loading.
		if (Empire.GetPropertyValue(SimulationObjectProperties.UnveilStrategicResourcesOnVisitedSystem) > float.Epsilon)
		{
			for (int starSystemIndex = 0; starSystemIndex < Empire.DepartmentOfTheInterior.StarSystems.Count; ++starSystemIndex)
			{
				UnveilStrategicResourcesOnSystem(Empire.DepartmentOfTheInterior.StarSystems[starSystemIndex]);
			}
		}
	}

	#endregion
}
