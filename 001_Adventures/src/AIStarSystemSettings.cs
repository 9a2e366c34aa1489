/*
 * Scores one star system as seen by one empire, for the AI's expansion and attack choices. The
 * constructor loads the empire's tuning weights once into a static cache keyed by empire index,
 * then seeds the per-property strength maps. Refresh rebuilds every score each time in a fixed
 * order: it reads system property values, then runs RefreshPlanetsInfo, which resets the counters
 * and adds planet scores, and then RefreshNeighboursInfo, which fills Neighbours. It then takes
 * the AttackScore snapshot and runs RefreshDiplomacyInfo, which reads those Neighbours and changes
 * shared Amas counters. CompareBy and CompareExpandScore let callers sort settings by these
 * results.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class AIStarSystemSettings
{
	private const string AIStarSystemSettingsRegistry = "/Game/AI/AIStarSystemSettings/";

	/// <summary>
	/// Tuning values for one owner empire, shared by all of that empire's settings objects. Every
	/// field with an initializer is overwritten when the constructor builds a new registry, so the
	/// initializers never reach Refresh.
	/// </summary>
	private class StarSystemSettingsRegistry
	{
		// Fields
		public StaticString[] fims = 
			new StaticString[] 
			{
				SimulationObjectProperties.Food, 
				SimulationObjectProperties.Industry, 
				SimulationObjectProperties.Money, 
				SimulationObjectProperties.Science, 
			};
		public int turnToReachNeighbours = 2;
		public float scoreApprovalFactor = 0.2f;
		public float scoreAssimilationFactor;
		public float scoreBestPlanetFactor;
		public float scoreEnnemyOwnIt;
		public float scoreLinkToEmpireFactor = 2.0f;
		public float scoreLinkToFoesFactor;
		public float scoreLinkToFriendsFactor;
		public float scoreLuxuryFactor;
		public float scoreNeutralZoneFactor = 1.5f;
		public float scorePlanetFactor;
		public float scoreStrategicFactor;
		public float scienceTurnCostWeighting;
		public StaticString balancedAssignation;
		/// <summary>
		/// Weights parallel to fims, one per property, each defaulting to 1.0 when the personality
		/// registry has no value.
		/// </summary>
		public float[] fimsValue;
		public Empire owner;

		public bool registreInitialized
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Keyed by empire index and static, so the first settings built for an empire fix its registry
	/// values for all later instances of that empire; an empire of a later game reads its own.
	/// </summary>
	private static Dictionary<int, StarSystemSettingsRegistry> registryByEmpire = new Dictionary<int, StarSystemSettingsRegistry>();
	private StarSystemSettingsRegistry registry;

	// fields
	private float[] planetScore;
	private int bestPlanetIndex = 0;
	private StarSystem starSystem;
	private Empire ownerEmpire;
	private IPathFindingService pathFindingService;
	/// <summary>
	/// One slot per galaxy empire, sized when the object is built.
	/// </summary>
	private float[] threatsByEmpire;
	private int colonizedPlanets = 0;
	private int colonizablePlanets = 0;
	private int turnToReach = 0;
	private bool isNeutral = false;

	/// <summary>
	/// Current system value of each fims property as of the last Refresh; its keys are fixed in the
	/// constructor.
	/// </summary>
	private Dictionary<StaticString, float> strengthValuesByPropertyName = new Dictionary<StaticString, float>();
	/// <summary>
	/// Summed room left for growth on colonized planets for each fims property, rebuilt from zero
	/// on each Refresh.
	/// </summary>
	private Dictionary<StaticString, float> potentialStrengthValuesByPropertyName = new Dictionary<StaticString, float>();

	// Properties
	public Planet BestPlanetToColonize
	{
		get;
		set;
	}

	public StarSystem StarSystem
	{
		get
		{
			return this.starSystem;
		}
	}

	public int StarSystemIndex
	{
		get
		{
			return this.starSystem.Index;
		}
	}

	public float OverallFims
	{
		get;
		set;
	}

	/// <summary>
	/// Keeps its earlier value when no property is above zero, because Refresh only assigns it on a
	/// value strictly greater than its running maximum, which starts at 0.
	/// </summary>
	public StaticString BestStrength
	{
		get;
		private set;
	}

	public StaticString AssignationName
	{
		get;
		set;
	}

	/// <summary>
	/// -1 when the system has no owner or its system AI holds no development value.
	/// </summary>
	public float DevelopmentPercent
	{
		get;
		private set;
	}

	/// <summary>
	/// System population divided by the total max population of colonized planets, or 0 when no
	/// planet is colonized.
	/// </summary>
	public float PopulationPercent
	{
		get;
		private set;
	}

	public float ExpandScore
	{
		get;
		set;
	}

	/// <summary>
	/// Copy of ExpandScore taken after the neutral-zone bonus but before diplomacy and the
	/// no-planet zeroing.
	/// </summary>
	public float AttackScore
	{
		get;
		private set;
	}

	public float BushidoScore
	{
		get;
		set;
	}

	public List<StarSystem> Neighbours
	{
		get;
		private set;
	}

	public int LinkToMyEmpire
	{
		get;
		private set;
	}

	public int LinkToMyFriends
	{
		get;
		private set;
	}

	public int LinkToFoe
	{
		get;
		private set;
	}

	public StarSystem MyEmpireClosestSystem
	{
		get;
		private set;
	}

	/// <summary>
	/// Sum of max populations, each truncated to int, over colonized planets and over uncolonized
	/// planets not blocked by a technology requirement.
	/// </summary>
	public int TotalPopulationOnColonizablePlanet
	{
		get;
		private set;
	}

	/// <summary>
	/// int.MaxValue when no owned neighbour was found and the empire owns no star system to measure
	/// against.
	/// </summary>
	public int TurnToReach
	{
		get
		{
			return this.turnToReach;
		}
	}

	public float[] ThreatsByEmpire
	{
		get
		{
			return this.threatsByEmpire;
		}
	}

	// constructor
	public AIStarSystemSettings(StarSystem starSystem, Empire settingsOwnerEmpire)
	{
		Diagnostics.Assert(null != settingsOwnerEmpire, "[AIStarSystemSettings] Invalid null empire");
		this.starSystem = starSystem;
		this.ownerEmpire = settingsOwnerEmpire;
		this.Neighbours = new List<StarSystem>();
		this.pathFindingService = _Services.GetService<IPathFindingService>();
		IGameService gameService = _Services.GetService<IGameService>();
		// Allocated zero-filled and never rebuilt, so the galaxy's empire count must not change
		// afterwards.
		this.threatsByEmpire = new float[gameService.Game.Galaxy.Empires.Length];
		this.planetScore = new float[starSystem.Planets.Length];
		this.bestPlanetIndex = 0;

		// The cached registry is reused only when the same Empire object owns it; otherwise a
		// fresh one is loaded and replaces that index's entry.
		if (registryByEmpire.ContainsKey(settingsOwnerEmpire.Index) && registryByEmpire[settingsOwnerEmpire.Index].owner == settingsOwnerEmpire)
		{
			registry = registryByEmpire[settingsOwnerEmpire.Index];
		}
		else
		{
			registry = new StarSystemSettingsRegistry();
			registry.owner = settingsOwnerEmpire;
			// Assignation that Refresh reports whenever the system has none of its own.
			registry.balancedAssignation = (StaticString)settingsOwnerEmpire.PersonalityController.GetRegistryValue("/Game/AI/System/SystemSettings/Default");
			// The second argument of each lookup is the value used when the personality has no
			// entry at that path.
			registry.turnToReachNeighbours = settingsOwnerEmpire.PersonalityController.GetRegistryValue<int>("/Game/AI/AIStarSystemSettings/TurnToReachNeighbours", 2);
			registry.scoreLinkToEmpireFactor = settingsOwnerEmpire.PersonalityController.GetRegistryValue<float>("/Game/AI/AIStarSystemSettings/ScoreLinkToEmpireFactor", 2.0f);
			registry.scoreNeutralZoneFactor = settingsOwnerEmpire.PersonalityController.GetRegistryValue<float>("/Game/AI/AIStarSystemSettings/ScoreNeutralZoneFactor", 1.5f);
			registry.scoreApprovalFactor = settingsOwnerEmpire.PersonalityController.GetRegistryValue<float>("/Game/AI/AIStarSystemSettings/ApprovalFactor", 0.2f);
			registry.scoreAssimilationFactor = settingsOwnerEmpire.PersonalityController.GetRegistryValue<float>("/Game/AI/AIStarSystemSettings/ScoreAssimilationFactor", 0.2f);
			registry.scoreBestPlanetFactor = settingsOwnerEmpire.PersonalityController.GetRegistryValue<float>("/Game/AI/AIStarSystemSettings/ScoreBestPlanetFactor", 0.2f);
			registry.scoreEnnemyOwnIt = settingsOwnerEmpire.PersonalityController.GetRegistryValue<float>("/Game/AI/AIStarSystemSettings/ScoreEnnemyOwnIt", 0.2f);
			registry.scoreLuxuryFactor = settingsOwnerEmpire.PersonalityController.GetRegistryValue<float>("/Game/AI/AIStarSystemSettings/ScoreLuxuryFactor", 0.2f);
			registry.scoreStrategicFactor = settingsOwnerEmpire.PersonalityController.GetRegistryValue<float>("/Game/AI/AIStarSystemSettings/ScoreStrategicFactor", 0.2f);
			registry.scoreLinkToFoesFactor = settingsOwnerEmpire.PersonalityController.GetRegistryValue<float>("/Game/AI/AIStarSystemSettings/ScoreLinkToFoesFactor", 0.2f);
			registry.scoreLinkToFriendsFactor = settingsOwnerEmpire.PersonalityController.GetRegistryValue<float>("/Game/AI/AIStarSystemSettings/ScoreLinkToFriendsFactor", 0.2f);
			registry.scorePlanetFactor = settingsOwnerEmpire.PersonalityController.GetRegistryValue<float>("/Game/AI/AIStarSystemSettings/ScorePlanetFactor", 0.2f);
			// Divisor for technology turn costs in RefreshPlanetsInfo: with 50, a 25-turn
			// technology halves the colonization malus.
			registry.scienceTurnCostWeighting = settingsOwnerEmpire.PersonalityController.GetRegistryValue<float>("/Game/AI/AIStarSystemSettings/ScienceTurnCostWeighting", 50.0f);
			registry.fimsValue = new float[registry.fims.Length];
			for (int indexFims = 0; indexFims < registry.fims.Length; indexFims++)
			{
				// Each weight's path ends in the property name, so the weights can be tuned for
				// each of the four properties.
				registry.fimsValue[indexFims] = ownerEmpire.PersonalityController.GetRegistryValue<float>("/Game/AI/AIStarSystemSettings/FIMS/" + (string)registry.fims[indexFims], 1.0f);
			}
			
			registryByEmpire[settingsOwnerEmpire.Index] = registry;
		}

		// Keys are added here so Refresh can assign them by indexer and the getters find every
		// fims property.
		for (int i = 0; i < registry.fims.Length; i++)
		{
			this.strengthValuesByPropertyName.Add(registry.fims[i], 0.0f);
			this.potentialStrengthValuesByPropertyName.Add(registry.fims[i], 0.0f);
		}
	}

	/// <summary>
	/// Returns 0 for any property outside fims, and the last refreshed value otherwise.
	/// </summary>
	public float GetPropertyStrength(StaticString propertyName)
	{
		if (this.strengthValuesByPropertyName.ContainsKey(propertyName))
		{
			return this.strengthValuesByPropertyName[propertyName];
		}
		return 0.0f;
	}

	public float GetPotentialPropertyStrength(StaticString propertyName)
	{
		if (this.potentialStrengthValuesByPropertyName.ContainsKey(propertyName))
		{
			return this.potentialStrengthValuesByPropertyName[propertyName];
		}
		return 0.0f;
	}

	public void Refresh()
	{
		// Scores are rebuilt from zero because the refresh helpers add onto them rather than
		// assign.
		this.ExpandScore = 0.0f;
		this.AttackScore = 0.0f;
		this.isNeutral = (null == this.starSystem.Empire);
		float maxValue = 0.0f;

		this.OverallFims = 0.0f;
		for (int indexFims = 0; indexFims < registry.fims.Length; indexFims++)
		{
			float fimValue = this.starSystem.GetPropertyValue(registry.fims[indexFims]);
			this.OverallFims += fimValue;
			this.strengthValuesByPropertyName[registry.fims[indexFims]] = fimValue;
			if (maxValue < fimValue)
			{
				maxValue = fimValue;
				this.BestStrength = registry.fims[indexFims];
			}

			// Cleared here because RefreshPlanetsInfo only adds to the potential values.
			this.potentialStrengthValuesByPropertyName[registry.fims[indexFims]] = 0;
		}

		// Order matters: planet scores start ExpandScore, and RefreshNeighboursInfo must fill
		// Neighbours before RefreshDiplomacyInfo reads them.
		this.RefreshPlanetsInfo();
		this.RefreshNeighboursInfo();

		if (this.isNeutral)
		{
			Constellation constellation = this.ownerEmpire.Galaxy.Constellations[this.starSystem.Constellation];
			// Unowned systems in a constellation with no home count are boosted; for example, an
			// ExpandScore of 10 with factor 1.5 becomes 15.
			if (constellation.HomeCount == 0)
			{
				this.ExpandScore *= registry.scoreNeutralZoneFactor;
			}
		}

		this.AttackScore = this.ExpandScore;

		this.RefreshDiplomacyInfo();

		// A system with no colonized and no colonizable planets is never worth expanding to, yet
		// its AttackScore snapshot is kept.
		if ((this.colonizablePlanets + this.colonizedPlanets) == 0)
		{
			this.ExpandScore = 0.0f;
		}

		// Reset to zero on every refresh; any other value comes only through the public setter.
		this.BushidoScore = 0.0f;

		this.DevelopmentPercent = this.ComputeDevelopmentPercent();

		// Assignation Section
		if (!string.IsNullOrEmpty(this.starSystem.CurrentStarSystemAssignation))
		{
			this.AssignationName = this.starSystem.CurrentStarSystemAssignation;
		}
		else
		{
			this.AssignationName = registry.balancedAssignation;
		}
	}

	/// <summary>
	/// Sorts in descending order of the named strength: if this is 5 and other is 3, CompareTo
	/// gives 1 and the method returns -1, so this comes first. A null other also returns -1,
	/// placing non-null items before it.
	/// </summary>
	public int CompareBy(StaticString propertyName, AIStarSystemSettings other)
	{
		if (other == null)
		{
			return -1;
		}

		float otherValue = other.GetPropertyStrength(propertyName);
		float curValue = this.GetPropertyStrength(propertyName);
		return -1 * curValue.CompareTo(otherValue);
	}

	/// <summary>
	/// Ascending order by ExpandScore; a null other returns 1, so nulls sort before real entries.
	/// </summary>
	public int CompareExpandScore(AIStarSystemSettings other)
	{
		if (other == null)
		{
			return 1;
		}

		return this.ExpandScore.CompareTo(other.ExpandScore);
	}

	/// <summary>
	/// -1 means there is no value to read: the system is unowned, has no system AI, or that AI has
	/// not stored a development percent.
	/// </summary>
	private float ComputeDevelopmentPercent()
	{
		if (null == this.starSystem.Empire)
		{
			return -1.0f;
		}

		if ((null == this.starSystem.SystemAI) ||
			(false == this.starSystem.SystemAI.AIContext.ContainsKey("DevelopmentPercent")))
		{
			return -1.0f;
		}

		// This is an unboxing cast, so the stored object must be a boxed float.
		return (float)this.starSystem.SystemAI.AIContext["DevelopmentPercent"];
	}

	/// <summary>
	/// Picks the first colonization improvement whose prerequisites pass for this empire on this
	/// planet, returning null when there is none. It then scans technologies that are not hidden
	/// and not in the Invalid state. A technology is returned at its first unlockable when its
	/// prerequisites on the empire fail or that unlockable has the improvement's name. A technology
	/// with no unlockables is never returned.
	/// </summary>
	private Technology GetNeededTechnologyToAvoidMalus(Planet planet)
	{
		IImprovementElementDatatable improvementDatatable = _Datatables.GetDatatable<IImprovementElementDatatable>();
		IDatatable<SimulationObjectDescriptor> simulationObjectDescriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();

		Diagnostics.Assert(null != improvementDatatable);
		Diagnostics.Assert(null != simulationObjectDescriptorDatatable);

		EmpireImprovement[] colonizationEmpireImprovement = improvementDatatable.GetImprovementElementsByCategory("EmpireImprovement_Colonization");
		EmpireImprovement availableColonizationEmpireImprovement = null;
		for (int index = 0; index < colonizationEmpireImprovement.Length; index++)
		{
			if (colonizationEmpireImprovement[index].CheckPrerequisites(this.ownerEmpire, planet.SimulationObject))
			{
				availableColonizationEmpireImprovement = colonizationEmpireImprovement[index];
				break;
			}
		}

		if (availableColonizationEmpireImprovement == null)
		{
			return null;
		}

		Technology[] technologies = _Datatables.GetDatatable<ITechnologyElementDatatable>().GetValues();
		for (int technologyIndex = 0; technologyIndex < technologies.Length; technologyIndex++)
		{
			if (technologies[technologyIndex].Hidden)
			{
				continue;
			}

			if (this.ownerEmpire.DepartmentOfScience.GetTechnologyState(technologies[technologyIndex]) == Technology.State.Invalid)
			{
				continue;
			}

			for (int techUnlockIndex = 0; techUnlockIndex < technologies[technologyIndex].Unlockables.Length; techUnlockIndex++)
			{
				if (technologies[technologyIndex].CheckPrerequisites(this.ownerEmpire, this.ownerEmpire.SimulationObject) && (availableColonizationEmpireImprovement.Name != technologies[technologyIndex].Unlockables[techUnlockIndex].Name))
				{
					continue;
				}

				return technologies[technologyIndex];
			}
		}

		return null;
	}

	private void RefreshPlanetsInfo()
	{
		string colonizationReportInfo = null;
		this.colonizedPlanets = 0;
		this.colonizablePlanets = 0;
		this.TotalPopulationOnColonizablePlanet = 0;
		this.bestPlanetIndex = 0;
		// Total max population of colonized planets only, used as the PopulationPercent divisor.
		float maxPopulation = 0.0f;
		float hasLuxuryWithAccess = 0.0f;
		float luxuryFound = 0.0f;
		float hasStrategicWithAccess = 0.0f;
		float strategicFound = 0.0f;

		for (int indexPlanet = 0; indexPlanet < this.starSystem.Planets.Length; indexPlanet++)
		{
			this.planetScore[indexPlanet] = 0.0f;
			float maxPopulationValue = this.starSystem.Planets[indexPlanet].GetPropertyValue(SimulationObjectProperties.MaxPopulation);
			float currentPopulationValue = this.starSystem.Planets[indexPlanet].GetPropertyValue(SimulationObjectProperties.Population);
			if (this.starSystem.Planets[indexPlanet].Resource != null)
			{
				if (this.starSystem.Planets[indexPlanet].Resource.Type == Resource.Luxury)
				{
					// Counts every luxury planet, while the next line adds deposit size only where
					// this empire can use the resource; the score later multiplies the two.
					luxuryFound++;
					if (this.starSystem.Planets[indexPlanet].Resource.IsAvailable(this.ownerEmpire))
					{
						hasLuxuryWithAccess += this.starSystem.Planets[indexPlanet].GetPropertyValue(SimulationObjectProperties.DepositSize);
					}
				}
				else if (this.starSystem.Planets[indexPlanet].Resource.Type == Resource.StrategicResource)
				{
					strategicFound++;
					if (this.starSystem.Planets[indexPlanet].Resource.IsAvailable(this.ownerEmpire))
					{
						hasStrategicWithAccess += this.starSystem.Planets[indexPlanet].GetPropertyValue(SimulationObjectProperties.DepositSize);
					}
				}
			}

			float mallusFactor = 0.0f;
			// Returns whether colonizing carries a malus and writes the malus percentage into
			// mallusFactor.
			bool predicateMalus = this.ownerEmpire.DepartmentOfTheInterior.HasMalusOnPlanetColonization(this.starSystem.Planets[indexPlanet], ref mallusFactor);
			float technologyValue = 0.0f;
			if (predicateMalus)
			{
				Technology technology = this.GetNeededTechnologyToAvoidMalus(this.starSystem.Planets[indexPlanet]);
				if (technology != null)
				{
					technologyValue = (float)this.ownerEmpire.DepartmentOfScience.GetTechnologyTurnCost(technology);
					// The malus is scaled by how long the fixing technology takes: a factor of 20
					// with a 25-turn technology and weighting 50 becomes 10.
					mallusFactor *= technologyValue / this.registry.scienceTurnCostWeighting;
				}
			}

			for (int indexFims = 0; indexFims < registry.fims.Length; indexFims++)
			{
				float fimValue = this.starSystem.Planets[indexPlanet].SimulationObject.GetPropertyBaseValue(registry.fims[indexFims]);
				if (predicateMalus)
				{
					// Adds mallusFactor percent of the base value; with a factor of 10, a base
					// value of 4 becomes 4.4.
					float fullValue = fimValue * (mallusFactor / 100.0f);
					fimValue += fullValue;
				}

				if (this.starSystem.Planets[indexPlanet].IsColonized)
				{
					// currentPopulationValue holds the current population, so this adds only the
					// room left between current and max population.
					this.potentialStrengthValuesByPropertyName[registry.fims[indexFims]] += (fimValue * maxPopulationValue) - (fimValue * currentPopulationValue);
				}

				// With base value 2, max population 5 and weight 1, each property adds 10 to the
				// planet's score.
				this.planetScore[indexPlanet] += (fimValue * maxPopulationValue) * registry.fimsValue[indexFims];
			}

			this.planetScore[indexPlanet] += this.starSystem.Planets[indexPlanet].SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.Approval) * registry.scoreApprovalFactor;

			if (this.starSystem.Planets[indexPlanet].IsColonized)
			{
				this.colonizedPlanets++;
				currentPopulationValue = this.starSystem.Planets[indexPlanet].GetPropertyValue(SimulationObjectProperties.Population);
				maxPopulation += maxPopulationValue;
				this.TotalPopulationOnColonizablePlanet += (int)maxPopulationValue;
			}
			else
			{
				// Called only for its report text; a planet whose report carries the
				// technology-requirement marker counts as not colonizable, and its score is zeroed
				// so it cannot become the best planet.
				this.starSystem.Planets[indexPlanet].IsPlanetColonizable(this.ownerEmpire, out colonizationReportInfo, false);
				if (!colonizationReportInfo.Contains("!technoRequirement;"))
				{
					this.colonizablePlanets++;
					this.TotalPopulationOnColonizablePlanet += (int)maxPopulationValue;
				}
				else
				{
					this.planetScore[indexPlanet] = 0.0f;
				}
			}

			// bestPlanetIndex is reset at the start of this method, so it is compared only with
			// scores of this refresh. It moves only when another planet strictly beats the current
			// best.
			if (indexPlanet == this.bestPlanetIndex)
			{
				continue;
			}

			if (this.planetScore[indexPlanet] > this.planetScore[this.bestPlanetIndex])
			{
				this.bestPlanetIndex = indexPlanet;
			}
		}

		// Requires at least one planet. When every score ties, the best planet stays planet 0.
		this.BestPlanetToColonize = this.starSystem.Planets[this.bestPlanetIndex];

		// The best planet is weighted by its own factor and every other planet by the plain planet
		// factor; scores 10 and 4 with both factors at 0.2 add 2 plus 0.8.
		for (int indexPlanet = 0; indexPlanet < this.starSystem.Planets.Length; indexPlanet++)
		{
			if (indexPlanet == this.bestPlanetIndex)
			{
				this.ExpandScore += (this.planetScore[indexPlanet] * registry.scoreBestPlanetFactor);
			}
			else
			{
				this.ExpandScore += (this.planetScore[indexPlanet] * registry.scorePlanetFactor);
			}
		}

		// With two luxury planets, one usable deposit of size 3 and factor 0.2, this adds 2 × 3 ×
		// 0.2 = 1.2.
		this.ExpandScore += luxuryFound * hasLuxuryWithAccess * registry.scoreLuxuryFactor;
		// Besides the weighted term, each strategic planet also earns the empire's fixed bonus per
		// deposit, whether or not its resource is usable.
		this.ExpandScore += (strategicFound * hasStrategicWithAccess * registry.scoreStrategicFactor) + (strategicFound * this.ownerEmpire.DepartmentOfTheInterior.GetStrategicResourceScoreBonusPerDeposit());
		// Compares the best planet's approval-weighted capacity with the empire's population:
		// approval 50, max population 6 and empire population 30 with factor 0.2 add 2.
		this.ExpandScore += this.BestPlanetToColonize.SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.Approval) * this.BestPlanetToColonize.GetPropertyValue(SimulationObjectProperties.MaxPopulation) / this.ownerEmpire.GetPropertyValue(SimulationObjectProperties.Population) * registry.scoreAssimilationFactor;
		this.PopulationPercent = (maxPopulation == 0) ? 0.0f : (this.starSystem.GetPropertyValue(SimulationObjectProperties.Population) / maxPopulation);
	}

	private void RefreshNeighboursInfo()
	{
		this.Neighbours.Clear();
		this.Neighbours.AddRange(
			this.pathFindingService.FindNeighbours(
				this.ownerEmpire,
				this.starSystem,
				registry.turnToReachNeighbours,
				true,
				false));
		// int.MaxValue marks that no owned neighbour has been measured yet.
		this.turnToReach = int.MaxValue;
		this.LinkToMyEmpire = 0;
		this.LinkToMyFriends = 0;
		this.LinkToFoe = 0;
		float foeMilitaryPower = 0.0f;

		for (int indexNeighbour = 0; indexNeighbour < this.Neighbours.Count; indexNeighbour++)
		{
			if (this.Neighbours[indexNeighbour].Empire == this.ownerEmpire)
			{
				this.LinkToMyEmpire++;
				// Path length divided by empire speed, rounded up: a length of 7 at speed 3 takes
				// 3 turns.
				int currentTurnToReach = UnityEngine.Mathf.CeilToInt(this.pathFindingService.FindPathLength(
					this.ownerEmpire,
					this.starSystem,
					this.Neighbours[indexNeighbour],
					PathMethod.GameRules) / this.ownerEmpire.GetPropertyValue(SimulationObjectProperties.Speed));

				if (currentTurnToReach < this.turnToReach)
				{
					this.turnToReach = currentTurnToReach;
					this.MyEmpireClosestSystem = this.Neighbours[indexNeighbour];
				}
			}
			else if (this.Neighbours[indexNeighbour].Empire != null)
			{
				// Is the empire a friend?
				DiplomaticStatusDatatableElement currentStatus = this.ownerEmpire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(this.Neighbours[indexNeighbour].Empire);

				// A null status falls through and is counted as a foe, as is any status other than
				// Alliance or Peace.
				if (currentStatus != null)
				{
					if (currentStatus.Name == DiplomaticStatusDatatableElement.Alliance ||
						currentStatus.Name == DiplomaticStatusDatatableElement.Peace)
					{
						this.LinkToMyFriends++;
						continue;
					}
				}

				// Overwritten on each foe, so only the last foe neighbour's military power is
				// compared below.
				foeMilitaryPower = this.Neighbours[indexNeighbour].Empire.DepartmentOfDefense.EmpireMilitaryPower;

				this.LinkToFoe++;
			}
		}

		// With no owned system among the neighbours, the nearest owned system by GetDistance is
		// used instead, and the path to it is turned into turns the same way.
		if (this.turnToReach == int.MaxValue)
		{
			float absoluteMinTurn = int.MaxValue;
			StarSystem closestStarSystem = null;

			for (int indexAlreadyOwnedSystem = 0; indexAlreadyOwnedSystem < this.ownerEmpire.DepartmentOfTheInterior.StarSystems.Count; indexAlreadyOwnedSystem++)
			{
				float euclidianDistanceBetweenTheTwo = this.pathFindingService.GetDistance(this.starSystem, this.ownerEmpire.DepartmentOfTheInterior.StarSystems[indexAlreadyOwnedSystem]);
				if (absoluteMinTurn > euclidianDistanceBetweenTheTwo)
				{
					absoluteMinTurn = euclidianDistanceBetweenTheTwo;
					closestStarSystem = this.ownerEmpire.DepartmentOfTheInterior.StarSystems[indexAlreadyOwnedSystem];
				}
			}

			if (closestStarSystem != null)
			{
				this.turnToReach = UnityEngine.Mathf.CeilToInt(
					this.pathFindingService.FindPathLength(
						this.ownerEmpire,
						this.starSystem,
						closestStarSystem,
						PathMethod.GameRules) / this.ownerEmpire.GetPropertyValue(SimulationObjectProperties.Speed));
			}
		}

		this.ExpandScore += (this.LinkToMyEmpire * registry.scoreLinkToEmpireFactor);
		this.ExpandScore += (this.LinkToMyFriends * registry.scoreLinkToFriendsFactor);
		float factor = 1.0f;
		// Foe links add to ExpandScore only when this empire's military power is at least that
		// last foe's; otherwise each subtracts, so two foes with factor 0.2 give -0.4.
		if (this.ownerEmpire.DepartmentOfDefense.EmpireMilitaryPower < foeMilitaryPower)
		{
			factor = -1.0f;
		}

		this.ExpandScore += this.LinkToFoe * (registry.scoreLinkToFoesFactor * factor);
	}

	private void RefreshDiplomacyInfo()
	{
		AI_Master master = this.ownerEmpire.AI as AI_Master;
		// Runs only for an AI_Master that has an Amas layer.
		if (master == null || master.Amas == null)
		{
			return;
		}

		// Don't run the diplomacy computation of pirates
		if (this.ownerEmpire.AI != null && this.ownerEmpire.AI is AI_Pirate)
		{
			return;
		}

		// Reads the neighbours that RefreshNeighboursInfo found just before.
		int connexionWithAnEnemy = 0;
		for (int indexNeighbour = 0; indexNeighbour < this.Neighbours.Count; indexNeighbour++)
		{
			if (this.Neighbours[indexNeighbour].Empire == null)
			{
				continue;
			}

			if (this.Neighbours[indexNeighbour].Empire == this.ownerEmpire)
			{
				continue;
			}

			// Only neighbours whose empire the Amas layer marks as a tense connection are counted.
			if (!master.Amas.IsConnexionSpaceTenseToken(this.Neighbours[indexNeighbour].Empire))
			{
				continue;
			}

			connexionWithAnEnemy++;
			// Lowers that empire's desired-connection counter once per such neighbouring system,
			// on every refresh of every system.
			master.Amas.TokenConnexionDesiredByEmpire[this.Neighbours[indexNeighbour].Empire.Index]--;
		}

		// Weighted with the same factor as links to this empire's own systems.
		this.ExpandScore += connexionWithAnEnemy * registry.scoreLinkToEmpireFactor;
	}

	private void RefreshOwnershipInfo()
	{
		if (false == this.isNeutral &&
			this.ownerEmpire != this.starSystem.Empire) 
		{
			Empire foe = this.starSystem.Empire;
			DiplomaticStatusDatatableElement currentStatus = this.ownerEmpire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(foe);

			if (currentStatus == null ||
				(currentStatus.Name != DiplomaticStatusDatatableElement.Alliance &&
				 currentStatus.Name != DiplomaticStatusDatatableElement.Peace))
			{
				float factor = 1.0f;
				if (this.ownerEmpire.DepartmentOfDefense.EmpireMilitaryPower < foe.DepartmentOfDefense.EmpireMilitaryPower)
				{
					factor = -1.0f;
				}

				this.ExpandScore += registry.scoreEnnemyOwnIt * factor;
			}
		}
	}
}
