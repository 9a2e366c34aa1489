/*
 * Chooses research for an empire and publishes its picks on the AI blackboard. Each technology's
 * priority combines two parts. One is a weighted sum of its AI parameters against the empire's AI
 * context plus AIContextModifier. The other is cost and research-time terms, and available
 * technologies also get a share of the value of what they unlock. EndProcess rebuilds
 * AIContextModifier from growth, colonization, module, building and research-orientation alerts
 * and from planet-type ratios. The next Process uses those modifiers, and only when the research
 * queue is empty. GetMostWantedTechnology and GetMostExpensiveAvailableTechnology reuse the same
 * element list and compute it on demand.
 */
using System.Collections;
using System.Collections.Generic;
using System;


public class AILayer_Science : AILayer
{
	public class ProductionElement : IComparable<ProductionElement> {

		public ProductionElement(Technology technology, float priority)
		{
			Technology = technology;
			Priority = priority;
		}

		public Technology Technology {
			get;
			private set;
		}

		public float Priority {
			get;
			private set;
		}

		/// <summary>
		/// Orders by descending priority, so sorting puts the highest-priority technology at index
		/// 0.
		/// </summary>
		public int CompareTo(ProductionElement other) {
			if (Priority > other.Priority)
			{
				return -1;
			}
			else if(Priority < other.Priority)
			{
				return 1;
			}

			return 0;
		}

		public void SetElement(Technology technology, float priority) { Technology = technology; Priority = priority; }

	}


	private DepartmentOfScience departmentOfScience;
	/// <summary>
	/// Filled by ProcessResearchComponent, which appends without clearing; only Process clears it
	/// first.
	/// </summary>
	private List<ProductionElement> productionElements = new List<ProductionElement>();
	private Dictionary<Technology, float> technologyPriorities;
	private ITechnologyElementDatatable technologiesDatabase;
	private float growthAlertBoostCoef;
	/// <summary>
	/// Never reset, so it keeps the costliest technology found Available in any pass so far.
	/// </summary>
	private Technology mostExpensiveAvailableTechnology;
	public Dictionary<StaticString, object> AIContextModifier { get; private set; }
	/// <summary>
	/// Defaults used until RefreshRegistryValues reads personality registry values.
	/// </summary>
	private float colonizationAlertMaxBonus = 1f;
	private float expandAlertMaxBonus = 0.5f;
	private float technoPrioritySpreadingCoef = 0.5f;

	public AILayer_Science(AI_Empire parent) : base(parent)
	{

		technologiesDatabase = _Datatables.GetDatatable<ITechnologyElementDatatable>();
		technologyPriorities = new Dictionary<Technology, float>();
		AIContextModifier = new Dictionary<StaticString, object>();

		departmentOfScience =this.Empire.DepartmentOfScience;
		Diagnostics.Assert(departmentOfScience != null);

		mostExpensiveAvailableTechnology = null;

		foreach (Technology technology in technologiesDatabase.GetValues())
		{
			// Seeds a zero priority for every database technology, so later dictionary lookups by
			// technology find an entry.
			technologyPriorities.Add(technology, 0);
		}
		
	}

	public override IEnumerator BeginProcess() {
		
		yield return null;
		
	}
	
	public override System.Collections.IEnumerator EndProcess() {
		
		// All modifier work happens after the first resume. Clearing first means each turn's
		// modifiers come only from the alerts read below.
		yield return null;
		AIContextModifier.Clear();
		GrowthAltertProcessComponent();
		ColonizationAltertProcessComponent();
		ModuleAlertProcessComponent();
		BuildingAlertProcessComponent();
		
		if (Parent.AIBlackboard.ContainsKey(AI_Empire.Message.ResearchOrientationOrder))
		{
			AIMessage researchOrientationOrder = Parent.AIBlackboard[AI_Empire.Message.ResearchOrientationOrder];
			for (uint i = 0; i < researchOrientationOrder.GetParametersCount(); i++)
			{
				ScienceMinister.TechnoOrientation technoOrientation = researchOrientationOrder.GetParameter(i) as ScienceMinister.TechnoOrientation;

				if (AIContextModifier.ContainsKey(technoOrientation.AIParameterName))
				{
					// Orientation bonuses add onto any modifier the alert handlers already set for
					// the same parameter name.
					AIContextModifier[technoOrientation.AIParameterName] = (float)AIContextModifier[technoOrientation.AIParameterName] + technoOrientation.Bonus;
				}
				else
				{
					AIContextModifier.Add(technoOrientation.AIParameterName, technoOrientation.Bonus);
				}
			}
			Parent.AIBlackboard.Remove(AI_Empire.Message.ResearchOrientationOrder);
		}
		

		// Adds one key per planet type, such as its name plus "Ratio" with 3 of 12 planets giving
		// 0.25. Dictionary.Add throws on a duplicate, so no earlier step may add such a key.
		foreach (KeyValuePair<StaticString, int> planetCountPerType in Empire.DepartmentOfTheInterior.PlanetCountPerType)
		{
			AIContextModifier.Add(planetCountPerType.Key + "Ratio", (float)planetCountPerType.Value / (float)Empire.DepartmentOfTheInterior.OverallPlanetCount);
		}
	}

	public override IEnumerator Process()
	{
		ResearchQueue queue = departmentOfScience.Queue;
		// Research is only chosen when the queue is empty; otherwise the queued research is left
		// as is.
		if (queue.Length > 0 || Empire == null)
		{
			yield break;
		}

		productionElements.Clear();
		ProcessResearchComponent();

		if (productionElements.Count > 0)
		{
			productionElements.Sort();
			List<ProductionElement> choosenTechnologies = new List<ProductionElement>();

			float science = Empire.GetPropertyValue(SimulationObjectProperties.ScienceNet);
			int index = 0;
			// Greedy picks in priority order until the science budget is spent. The pick that
			// overdraws is kept, so with net 50 and costs 30, 40 and 10, the first two are chosen
			// and the loop stops at -20.
			while ((science > 0) && (index < productionElements.Count))
			{
				if (productionElements[index].Technology != null)
				{
					science -= (productionElements[index].Technology.GetCost(Empire, null));
					choosenTechnologies.Add(productionElements[index]);
				}
				index++;
			}

			if (choosenTechnologies.Count > 0)
			{
				AIMessage message = new AIMessage(this, AI_Empire.Message.ResearchOrder, AIMessage.AIMessageType.Order,
				                                  0, 0, choosenTechnologies.ToArray());

				Parent.AIBlackboard.AddMessage(message);
			}

		}

		yield return null;
	}

	public override void RefreshRegistryValues()
	{
		base.RefreshRegistryValues();

		this.Empire.PersonalityController.TryGetRegistryValue<float>((StaticString)"/Game/AI/Empire/Layer_Science/GrowthAlertBoostCoef", out growthAlertBoostCoef);
		this.Empire.PersonalityController.TryGetRegistryValue<float>((StaticString)"/Game/AI/Empire/Layer_Science/ColonizationAlertMaxBonus", out colonizationAlertMaxBonus);
		this.Empire.PersonalityController.TryGetRegistryValue<float>((StaticString)"/Game/AI/Empire/Layer_Science/ExpandAlertMaxBonus", out expandAlertMaxBonus);
		this.Empire.PersonalityController.TryGetRegistryValue<float>((StaticString)"/Game/AI/Empire/Layer_Science/TechnoPrioritySpreadingCoef", out technoPrioritySpreadingCoef);
	}
	
	public ProductionElement GetMostWantedTechnology()
	{
		// Computes and sorts the list only when it is empty, so between Process calls this returns
		// the element from the last computation.
		if (productionElements.Count == 0)
		{
			ProcessResearchComponent();
			productionElements.Sort();
		}

		if (productionElements.Count > 0)
		{
			return productionElements[0];
		}
		
		return null;
	}

	public Technology GetMostExpensiveAvailableTechnology()
	{
		if (productionElements.Count == 0)
		{
			ProcessResearchComponent();
		}

		return mostExpensiveAvailableTechnology;
	}

	public float GetTechnologyScore(Technology technology)
	{
		Diagnostics.Assert(technology != null, "[AILayer_Science] ComputeTechnologyPrice : invalid null element.");
		float technologyScore = 0;
		if (technologyPriorities.ContainsKey(technology))
		{
			technologyScore = technologyPriorities[technology];
		}
		return technologyScore;
	}
	
	/// <summary>
	/// Adds two exponential terms to the parameter score. With cost 100 and net science 20,
	/// research takes 5 turns, so the cost term is coef * power^5 and the interest term uses
	/// power^0.2. A zero denominator makes the exponent infinite, and Math.Pow then returns 0 for
	/// bases below 1 and infinity for bases above 1.
	/// </summary>
	private float ComputeTechnologyPriority(Technology technology)
	{
		Diagnostics.Assert(technology != null, "[AILayer_Science] ComputeTechnologyPriority : invalid null element.");
		
		float priority = ComputeTechnologyScore(technology);
		float technoCost = technology.GetCost(Empire, null);

		float scienceNet = Empire.GetPropertyValue(SimulationObjectProperties.ScienceNet);

		float reverseCostTimeInverse = (technoCost == 0) ? float.PositiveInfinity : (scienceNet / technoCost);
		float reverseTimeInverse = (scienceNet == 0) ? float.PositiveInfinity : (technoCost / scienceNet);

		var costWeightingCoef = (float)Parent.AIContext["TechnoCostWeightingCoef"];
		var costWeightingPower = (float)Parent.AIContext["TechnoCostWeightingPower"];

		var interestWeightingCoef = (float)Parent.AIContext["TechnoInterestWeightingCoef"];
		var interestWeightingPower = (float)Parent.AIContext["TechnoInterestWeightingPower"];

		priority += costWeightingCoef * (float)Math.Pow(costWeightingPower, reverseTimeInverse);
		priority += interestWeightingCoef * (float)Math.Pow(interestWeightingPower, reverseCostTimeInverse);

		return priority;
	}

	private float ComputeTechnologyScore(Technology technology)
	{
		Diagnostics.Assert(technology != null, "[AILayer_Science] ComputeTechnologyScore : invalid null element.");

		float score = 0f;

		// Only parameters whose name exists in the parent AI context count; a modifier without a
		// matching context entry has no effect.
		if (technology.AIParameters != null && technology.AIParameters.AIParameters != null)
		{
			foreach (AIParametersDatatableElement.AIParameter parameter in technology.AIParameters.AIParameters)
			{
				if (Parent.AIContext.ContainsKey(parameter.Name))
				{
					float mul = 0;
					if (AIContextModifier.ContainsKey(parameter.Name))
					{
						mul = (float)AIContextModifier[parameter.Name];
					}

					score += parameter.Value * ((float)Parent.AIContext[parameter.Name] + mul);
				}
			}
		}
		return score;
	}

	private void ComputeTechnologiesPriorities()
	{
		Technology[] technologies = technologiesDatabase.GetValues();
		// The first pass must finish before the second, because spreading reads the freshly
		// computed priorities of unlocked technologies.
		for (int i = technologies.Length - 1; i >= 0; i--)
		{	
			technologyPriorities[technologies[i]] = ComputeTechnologyPriority(technologies[i]);
		}
	
		for (int i = technologies.Length - 1; i >= 0; i--)
		{
			//Apply a bonus if this element is a prerequisite of more interresting elements.
			if (departmentOfScience.GetTechnologyState(technologies[i]) == Technology.State.Available)
			{	
				technologyPriorities[technologies[i]] += technoPrioritySpreadingCoef * ScoreSpreading(technologies[i]);}
		}
	}

	/// <summary>
	/// Averages, over unlocked technologies with positive priority, each one's priority plus its
	/// own recursive spreading. Children at 4, 2 and -1 with no further unlocks give (4 + 2) / 2 =
	/// 3, which the 0.5 default coefficient turns into a bonus of 1.5.
	/// </summary>
	private float ScoreSpreading(Technology technology)
	{
		var totalScore = 0.0f;
		var count = 0;
		for(int i = 0; i < technology.TechnologiesUnlocks.Count; i++)
		{
			var child = technology.TechnologiesUnlocks[i];
			if(technologyPriorities[child] > 0.0f)
			{
				count++;
				totalScore += technologyPriorities[child] + ScoreSpreading(child);
			}
		}

		return count > 0 ? totalScore/count : 0.0f;
	}

	private void ProcessResearchComponent() {

		ComputeTechnologiesPriorities();

		Technology[] technologies = technologiesDatabase.GetValues ();

		for (int i = technologies.Length - 1; i >= 0; i--)
		{
			// Only Available technologies become candidates, each carrying the priority just
			// computed.
			if(departmentOfScience.GetTechnologyState(technologies[i]) == Technology.State.Available) {
				if(mostExpensiveAvailableTechnology == null || mostExpensiveAvailableTechnology.Cost < technologies[i].Cost) {
					mostExpensiveAvailableTechnology = technologies[i];
				}

				float priority = technologyPriorities[technologies[i]];
				productionElements.Add(new ProductionElement(technologies[i], priority));
			}
		}
	}

	private void ModuleAlertProcessComponent()
	{
		if (Parent.AIBlackboard.ContainsKey(AI_Empire.Message.ModuleOrientationAlert))
		{
			// The alert is popped, and its modifiers replace existing values rather than adding to
			// them.
			AIMessage message = Parent.AIBlackboard.PopMessage(AI_Empire.Message.ModuleOrientationAlert);
			SortedList<StaticString, float> modifiers = message.GetParameter(0) as SortedList<StaticString, float>;
			for (int i = 0; i < modifiers.Count; i++)
			{
				if (AIContextModifier.ContainsKey(modifiers.Keys[i]))
				{
					AIContextModifier[modifiers.Keys[i]] = modifiers.Values[i];
				}
				else
				{
					AIContextModifier.Add(modifiers.Keys[i], modifiers.Values[i]);
				}
			}
		}
	}

	private void BuildingAlertProcessComponent()
	{
		if (Parent.AIBlackboard.ContainsKey(AI_Empire.Message.BuildingOrientationAlert))
		{
			AIMessage alert = Parent.AIBlackboard.PopMessage(AI_Empire.Message.BuildingOrientationAlert);

			// A malformed alert has already been popped, so returning here drops it.
			if (alert.GetParametersCount() != 2)
				return;

			string[] events = (string[])alert.GetParameter(0);
			float[] addValues = (float[])alert.GetParameter(1);

			if (events == null || addValues == null || events.Length != addValues.Length)
				return;

			for (int i = 0; i < events.Length; i++)
			{
				if (AIContextModifier.ContainsKey(events[i]))
				{
					AIContextModifier[events[i]] = (float)AIContextModifier[events[i]] + addValues[i];
				}
				else
				{
					AIContextModifier.Add(events[i], addValues[i]);
				}
			}
		}
	}

	private void ColonizationAltertProcessComponent()
	{
		Empire empire = (Parent as AI_Empire).Empire;

		foreach(StarSystem starSystem in empire.DepartmentOfTheInterior.StarSystems)
		{
			if(starSystem.SystemAI.AIBlackboard.ContainsKey(AI_System.Message.ColonizationAlert))
			{
				AIMessage message = starSystem.SystemAI.AIBlackboard[AI_System.Message.ColonizationAlert];

				for (uint indexPlanet = 0; indexPlanet < message.GetParametersCount(); indexPlanet++)
				{
					Planet planet = message.GetParameter(indexPlanet) as Planet;
					// Each planet named in a system's colonization alert yields a bonus on its
					// planet-type modifier. A bonus is added once per colonization constructible
					// that is not yet unlocked but whose prerequisites that planet meets. The
					// bonus shrinks with the planet's position: maximum 1 gives 1 for the first
					// planet and 0.5 for the second, and the running value is capped at the
					// maximum.
					ConstructibleElement[] constructibleElements = empire.DepartmentOfIndustry.GetConstructibleElementsByCategory("PlanetColonization");
					for (int j = constructibleElements.Length - 1; j >= 0; j--)
					{
						if(constructibleElements[j].CheckUnlocked(departmentOfScience) == false
						   && constructibleElements[j].CheckPrerequisites(empire, planet.SimulationObject))
						{
							string planetType = (string)planet.SimulationObject.GetDescriptorNameFromType("PlanetType");
							float bonus = colonizationAlertMaxBonus / (indexPlanet + 1);
							if (AIContextModifier.ContainsKey(planetType))
							{
								AIContextModifier[planetType] = UnityEngine.Mathf.Min(colonizationAlertMaxBonus, (float)AIContextModifier[planetType] + bonus);
							}
							else
							{
								AIContextModifier.Add(planetType, bonus);
							}
						}
					}
				}
				starSystem.SystemAI.AIBlackboard.Remove(AI_System.Message.ColonizationAlert);

			}
			
		}	
		if(Parent.AIBlackboard.ContainsKey(AI_Master.Message.ExpandTechnoNeedAlert))
		{
			AIMessage message = Parent.AIBlackboard[AI_Master.Message.ExpandTechnoNeedAlert];
			for(uint i = 0; i < message.GetParametersCount() ; i++)
			{
				Planet planet = message.GetParameter(i) as Planet;
				string planetType = (string)planet.SimulationObject.GetDescriptorNameFromType("PlanetType");
				float bonus = expandAlertMaxBonus / (i + 1);
				if (AIContextModifier.ContainsKey(planetType))
				{
					AIContextModifier[planetType] = UnityEngine.Mathf.Min(expandAlertMaxBonus, (float)AIContextModifier[planetType] + bonus);
				}
				else
				{
					// A new key starts at 1 plus the bonus, while an existing key is capped at
					// expandAlertMaxBonus.
					AIContextModifier.Add(planetType, 1 + bonus);
				}
			}
			Parent.AIBlackboard.Remove(AI_Master.Message.ExpandTechnoNeedAlert);
		}
	}

	//if a starSystem is going to fall into starvation, increase food
	private void GrowthAltertProcessComponent()
	{
		Empire empire = (Parent as AI_Empire).Empire;
		
		foreach(StarSystem starSystem in empire.DepartmentOfTheInterior.StarSystems)
		{
			if(starSystem.SystemAI.AIBlackboard.ContainsKey(AI_System.Message.GrowthAlert))
			{
				AIMessage message = starSystem.SystemAI.AIBlackboard[AI_System.Message.GrowthAlert];
				float remaining = (float) message.GetParameter(1);
				float needed = (float) message.GetParameter(2);

				// Example: needed 30, remaining 10 and coefficient 0.05 add 1.0 to the Food
				// modifier; each system's alert adds separately and is then removed.
				float growthAlertBonus = ((needed - remaining) * growthAlertBoostCoef);
				
				if (AIContextModifier.ContainsKey("Food"))
				{
					AIContextModifier["Food"] = (float)AIContextModifier["Food"] + growthAlertBonus;		
				}
				else
				{
					AIContextModifier.Add("Food", growthAlertBonus);
				}

				starSystem.SystemAI.AIBlackboard.Remove(AI_System.Message.GrowthAlert);
			}
		}		
	}
}
