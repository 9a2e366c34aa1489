using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Looks after the population of one star system: moves a population unit to the planet where the
/// context's weights make it yield most, warns when the system grows too slowly, and asks for new
/// colonies before the colonized planets are full.
/// </summary>
public class AILayer_Population : AILayer
{
	#region Fields
	private const string PopulationLayerRegistryPath = "/Game/AI/System/Layer_Population/";

	private static readonly StaticString[] yieldProperties = new StaticString[]
	{
		SimulationObjectProperties.Food,
		SimulationObjectProperties.Industry,
		SimulationObjectProperties.Money,
		SimulationObjectProperties.Science
	};

	private readonly StarSystem starSystem;

	/// <summary>
	/// A unit moves only when it yields this much more (0.1 = 10 %) where it goes, so that units do
	/// not go back and forth.
	/// </summary>
	private float moveMargin = 0.1f;
	private float growthTargetTurns = 10f;
	private int colonizationTurnLeftLimit = 10;
	#endregion

	#region Constructors
	public AILayer_Population(AI_System parent) : base(parent)
	{
		this.starSystem = parent.StarSystem;
		Diagnostics.Assert(this.starSystem != null, "[AILayer_Population] Constructor : Invalid null StarSystem.");
	}
	#endregion

	#region Methods
	public override void RefreshRegistryValues()
	{
		base.RefreshRegistryValues();

		this.moveMargin = this.Empire.PersonalityController.GetRegistryValue<float>(AILayer_Population.PopulationLayerRegistryPath + "MoveMargin", 0.1f);
		this.growthTargetTurns = this.Empire.PersonalityController.GetRegistryValue<float>(AILayer_Population.PopulationLayerRegistryPath + "GrowthTargetTurns", 10f);
		this.colonizationTurnLeftLimit = this.Empire.PersonalityController.GetRegistryValue<int>(AILayer_Population.PopulationLayerRegistryPath + "ColonizationTurnLeftLimit", 10);
	}

	public override IEnumerator Process()
	{
		this.ProcessPopulationMoveComponent();
		this.ProcessGrowthComponent();
		this.ProcessColonizationComponent();
		yield return null;
	}

	/// <summary>
	/// Moves one unit from the planet where a unit yields least to the one with room where it
	/// yields most. A source keeps at least one unit.
	/// </summary>
	private void ProcessPopulationMoveComponent()
	{
		Planet source = null;
		Planet destination = null;
		float sourceScore = float.MaxValue;
		float destinationScore = float.MinValue;
		for (int index = 0; index < this.starSystem.Planets.Length; index++)
		{
			Planet planet = this.starSystem.Planets[index];
			if (!planet.IsColonized)
			{
				continue;
			}

			int population = Mathf.RoundToInt(planet.GetPropertyValue(SimulationObjectProperties.Population));
			float score = this.ComputeYieldPerPopulation(planet, population);
			if (population >= 2 && score < sourceScore)
			{
				source = planet;
				sourceScore = score;
			}

			if (population < Mathf.RoundToInt(planet.GetPropertyValue(SimulationObjectProperties.MaxPopulation)) && score > destinationScore)
			{
				destination = planet;
				destinationScore = score;
			}
		}

		if (source == null || destination == null || source == destination)
		{
			return;
		}

		if (destinationScore <= sourceScore + Mathf.Abs(sourceScore) * this.moveMargin)
		{
			return;
		}

		int sourcePopulation = Mathf.RoundToInt(source.GetPropertyValue(SimulationObjectProperties.Population));
		int destinationPopulation = Mathf.RoundToInt(destination.GetPropertyValue(SimulationObjectProperties.Population));
		this.Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_System.Message.MovePopulationOrder, AIMessage.AIMessageType.Order, 0, 0, source, sourcePopulation - 1, destination, destinationPopulation + 1));
	}

	/// <summary>
	/// Warns when, with room left in the system, the food surplus would need more than the target
	/// number of turns to grow the next unit. Parameters: the system, the surplus, the surplus
	/// needed.
	/// </summary>
	private void ProcessGrowthComponent()
	{
		if (this.ComputePopulationRoom() <= 0f || this.growthTargetTurns <= 0f)
		{
			return;
		}

		float foodSurplus = this.starSystem.GetPropertyValue(SimulationObjectProperties.FoodSurplus);
		float neededSurplus = (this.starSystem.NeededGrowthForPopulationPlusOne - this.starSystem.NeededGrowthForPopulation) / this.growthTargetTurns;
		if (foodSurplus < neededSurplus)
		{
			this.Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_System.Message.GrowthAlert, AIMessage.AIMessageType.Alert, 1, Mathf.CeilToInt(this.growthTargetTurns), this.starSystem, foodSurplus, neededSurplus));
		}
	}

	/// <summary>
	/// Asks for the planets still to colonize, the largest first, once the colonized planets will
	/// be full within the limit; TurnLeft says in how many turns.
	/// </summary>
	private void ProcessColonizationComponent()
	{
		List<Planet> planets = new List<Planet>();
		for (int index = 0; index < this.starSystem.Planets.Length; index++)
		{
			if (!this.starSystem.Planets[index].IsColonized)
			{
				planets.Add(this.starSystem.Planets[index]);
			}
		}

		if (planets.Count == 0)
		{
			return;
		}

		float room = this.ComputePopulationRoom();
		float growth = this.Parent.AIContext.ContainsKey("Growth") ? (float)this.Parent.AIContext["Growth"] : 0f;
		int turnLeft;
		if (room <= 0f)
		{
			turnLeft = 0;
		}
		else if (growth > 0f)
		{
			turnLeft = Mathf.CeilToInt(room / growth);
		}
		else
		{
			return;
		}

		if (turnLeft > this.colonizationTurnLeftLimit)
		{
			return;
		}

		planets.Sort((left, right) => right.GetPropertyValue(SimulationObjectProperties.MaxPopulation).CompareTo(left.GetPropertyValue(SimulationObjectProperties.MaxPopulation)));
		this.Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_System.Message.ColonizationAlert, AIMessage.AIMessageType.Alert, 1, turnLeft, planets.ToArray()));
	}

	private float ComputePopulationRoom()
	{
		float room = 0f;
		for (int index = 0; index < this.starSystem.Planets.Length; index++)
		{
			Planet planet = this.starSystem.Planets[index];
			if (planet.IsColonized)
			{
				room += Mathf.Max(0f, planet.GetPropertyValue(SimulationObjectProperties.MaxPopulation) - planet.GetPropertyValue(SimulationObjectProperties.Population));
			}
		}

		return room;
	}

	/// <summary>
	/// The planet's yields per unit, each weighted by the context (1 when the context has no
	/// weight for it).
	/// </summary>
	private float ComputeYieldPerPopulation(Planet planet, int population)
	{
		if (population <= 0)
		{
			return 0f;
		}

		float score = 0f;
		for (int index = 0; index < AILayer_Population.yieldProperties.Length; index++)
		{
			StaticString property = AILayer_Population.yieldProperties[index];
			float weight = this.Parent.AIContext.ContainsKey(property) ? (float)this.Parent.AIContext[property] : 1f;
			score += weight * planet.GetPropertyValue(property) / population;
		}

		return score;
	}
	#endregion
}
