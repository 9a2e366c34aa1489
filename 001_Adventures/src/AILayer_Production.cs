/*
 * Per-star-system AI layer that decides what the system's construction queue should build next. It
 * posts its decisions as orders on the parent AI's blackboard rather than changing the queue
 * itself. Bind caches the department of industry and this system's queue, and
 * RefreshRegistryValues loads tuning values from the personality registry; both must run before
 * the coroutines. Each turn BeginProcess sets priority modifiers from approval. Process then
 * handles scrapping, dust conversion, ship requests and cancelling invalid queue entries, and
 * gathers candidates from the Process*Component methods into productionElements. The candidates
 * are sorted by descending priority and taken while this turn's production plus stacked
 * overproduction lasts, then sent as one ConstructionOrder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrotor;

public class AILayer_Production : AILayer
{
    /// <summary>
    /// Candidate construction with its computed priority and the simulation object it will be built
    /// on, either the star system or a planet; ConstructionTags carries the tags of a ship request.
    /// </summary>
    public class ProductionElement : IComparable<ProductionElement>
    {
        public ProductionElement(ConstructibleElement constructibleElement, float priority, SimulationObjectWrapper context, Tags tags = null)
        {
            ConstructibleElement = constructibleElement;
            Priority = priority;
            Context = context;
            ConstructionTags = tags;
        }

        public ConstructibleElement ConstructibleElement { get; private set; }
        public float Priority { get; private set; }
        public SimulationObjectWrapper Context { get; private set; }
        public Tags ConstructionTags { get; set; }

        /// <summary>
        /// Negates the priority comparison so List.Sort orders candidates from highest to lowest
        /// priority, e.g. priorities 1, 5, 3 sort as 5, 3, 1.
        /// </summary>
        public int CompareTo(AILayer_Production.ProductionElement other)
        {
            return -1 * this.Priority.CompareTo(other.Priority);
        }
    }

    private StarSystem                               starSystem;
    private DepartmentOfIndustry                     departmentOfIndustry;
    private ConstructionQueue                        queue;


    /// <summary>
    /// Defaults only; RefreshRegistryValues replaces them with personality registry values. While
    /// approval is under approvalLimit, BeginProcess multiplies every Approval AI parameter by
    /// approvalUnderLimitMultiplier.
    /// </summary>
    private float                                    approvalLimit = 50f;
    private float                                    approvalUnderLimitMultiplier = 2f;

    private float                                    tradeRouteWhenNoTraderMultiplier = -5f;
    
    /// <summary>
    /// Multiplier per AI parameter name, applied in ComputeConstructibleElementPriority;
    /// BeginProcess adds, updates or removes the Approval entry.
    /// </summary>
    private Dictionary<StaticString, float>          productionModifiers = new Dictionary<StaticString, float>();

    /// <summary>
    /// Candidates rebuilt on each Process call: cleared before the components run and sorted before
    /// the production budget is spent.
    /// </summary>
    private List<AILayer_Production.ProductionElement> productionElements  = new List<AILayer_Production.ProductionElement>();

    //Pourcentage de production stockée / quantité maximum de production stockée
    private float                                   maxStackedProductionFactorBeforeUse = 0.75f;

    //Pourcentage de production stockée / quantité maximum de production stockée
    private float                                   maxStackedProductionFactorBeforeInfinityBuilding = 0.30f;


    /// <summary>
    /// Turns since a moon survey was last queued. ProcessMoonSurveyComponent adds one per Process
    /// call and the budget loop resets it to 0 when a survey is queued, so survey priority grows
    /// while none is built.
    /// </summary>
    private int                                     lastMoonSurvey;

    //
    // Constructor
    //

    public AILayer_Production(AI parent) : base(parent)
    {
        // The layer needs an AI_System parent, which supplies the star system it manages for its
        // whole lifetime.
        AI_System ai = this.Parent as AI_System;
        Diagnostics.Assert(ai != null);

        this.starSystem = ai.StarSystem;
        Diagnostics.Assert(this.starSystem != null, "[AILayer_Production] Constructor : Invalid null StarSystem.");
    }

    //
    // Methods
    //

    public override void Bind()
    {
        base.Bind();

        this.departmentOfIndustry = this.Empire.DepartmentOfIndustry;

        // The queue is looked up for this star system; BeginProcess and Process read it, so Bind
        // must run before them, and Unbind clears it.
        this.queue = this.departmentOfIndustry.GetConstructionQueueByStarSystem(this.starSystem);
    }

    public override void Unbind()
    {
        base.Unbind();

        this.departmentOfIndustry = null;

        this.queue = null;
    }

    public override void RefreshRegistryValues()
    {
        base.RefreshRegistryValues();

        // Registry values replace the field defaults on each refresh, so the thresholds follow the
        // empire's personality.
        this.approvalLimit = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/System/Layer_Production/ApprovalLimit");
        this.approvalUnderLimitMultiplier = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/System/Layer_Production/ApprovalUnderLimitMultiplier");

        this.tradeRouteWhenNoTraderMultiplier = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/System/Layer_Production/TradeRouteWhenNoTraderMultiplier");
        
        this.maxStackedProductionFactorBeforeUse = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/System/Layer_Production/MaxStackedProductionFactorBeforeUse");
        this.maxStackedProductionFactorBeforeInfinityBuilding = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/System/Layer_Production/MaxStackedProductionFactorBeforeInfinityBuilding");
    }

    public override System.Collections.IEnumerator BeginProcess()
    {
        // When the first queued construction already has progress, the approval modifier keeps
        // last turn's value.
        if (this.queue.Length > 0 && this.queue.Peek().Progress > 0)
            yield break;

        float approval = this.starSystem.GetPropertyValue(SimulationObjectProperties.Approval);

        // Example: approval 40 with limit 50 gives Approval parameters a ×2 weight in
        // ComputeConstructibleElementPriority; approval 60 removes the entry so they count at face
        // value.
        if (approval < this.approvalLimit)
        {
            if (this.productionModifiers.ContainsKey(SimulationObjectProperties.Approval))
                this.productionModifiers[SimulationObjectProperties.Approval] = this.approvalUnderLimitMultiplier;
            else
                this.productionModifiers.Add(SimulationObjectProperties.Approval, this.approvalUnderLimitMultiplier);
        }
        else
        {
            this.productionModifiers.Remove(SimulationObjectProperties.Approval);
        }

        yield return null;
    }
   
    public override System.Collections.IEnumerator Process()
    {
        // Improvement scrapping runs for AI empires, and for other empires only when the AI auto
        // scrap game option is on.
        IGameOptionsService gameOptionsService = _Services.GetService<IGameOptionsService>();
        Diagnostics.Assert(gameOptionsService != null);

        if (this.Empire.EmpirePlayerType == Empire.PlayerType.AI
            || gameOptionsService.AIAutoScrap)
            {
                this.Empire.DepartmentOfIndustry.ProcessStarSystemImprovementScrap(starSystem, true);

            }
        // A system assigned to money makes the AI order its industry converted to dust and plans
        // nothing else this turn.
        if (this.Empire.EmpirePlayerType == Empire.PlayerType.AI && starSystem.CurrentStarSystemAssignation == "AIStarSystemAssignationMoney")
        {
            this.Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_System.Message.ForceIndustryToDustOrder, AIMessage.AIMessageType.Order, 1, 1, null));
            yield break;
        }

        // Ship requests take precedence: when any are inserted, no other planning happens this
        // turn.
        bool shipOrderProcessed = this.ProcessMilitaryComponent();

        if (shipOrderProcessed)
            yield break;
        
        bool infiniteBuildingRemoved = false;
        List<int> buildingToCancel = new List<int>();

        // Scans the queue for finite constructions (cost 0 or more); a negative cost marks what
        // the comments below call an infinity building.
        for (int index = 0; index < this.queue.Length; index++)
        {
            Construction currentConstruction = this.queue.PeekAt(index);
            InterpreterContext interpreter = new InterpreterContext(currentConstruction.Context.SimulationObject);

            if (currentConstruction.ConstructibleElement.Cost >= 0)
            {
                //No current building and not first so remove spamming builder
                if (index > 0 && !infiniteBuildingRemoved)
                {
                    // A finite construction found past index 0 means entries before it are
                    // infinity buildings or failed finite ones, so one clean order is posted for
                    // the whole scan.
                    this.Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_System.Message.CleanInfinityBuildingsOrder, AIMessage.AIMessageType.Order, 1, 1, null));
                    infiniteBuildingRemoved = true;
                }

                // The first finite construction still meeting AI and normal prerequisites keeps
                // the queue busy, so the layer stops without queuing anything; indexes collected
                // before it are not sent in that case. Failing ones are collected for
                // cancellation.
                if (currentConstruction.ConstructibleElement.CheckAIPrerequisites(this.Empire, interpreter) && currentConstruction.ConstructibleElement.CheckPrerequisites(this.Empire, currentConstruction.Context.SimulationObject, interpreter) == true)
                    //Did not cancel
                    yield break;
                else
                    buildingToCancel.Add(index);
            }
        }

        if (buildingToCancel.Count > 0)
        {
            // Indexes are boxed into an object array so they can travel as message parameters.
            object[] cancelIndexes = Array.ConvertAll(buildingToCancel.ToArray(), index => (object) index);
            this.Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_System.Message.ConstructionCancelOrder, AIMessage.AIMessageType.Order, 1, 1, cancelIndexes));
        }

        // Stacking state: the cap, the current stack and the share of overproduction that goes to
        // the stack; a factor above 0 means stacking is active.
        float maxStackedProduction = this.starSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProductionMaxValue);
        float stackedProduction = this.starSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProduction);
        float overProductionToStackFactor = this.starSystem.GetPropertyValue(SimulationObjectProperties.OverProductionToStackFactor);

        // Star system improvements must be gathered first, because
        // ProcessStarSystemImprovementComponent derives DevelopmentPercent from
        // productionElements.Count right after this Clear.
        this.productionElements.Clear();

        this.ProcessStarSystemImprovementComponent();
        
        this.ProcessPlanetInfrastructureComponent();

        this.ProcessPlanetImprovementComponent();

        // Colonization candidates only come from a pending ColonizationAlert, which is consumed
        // here.
        if (this.Parent.AIBlackboard.ContainsKey(AI_System.Message.ColonizationAlert))
        {
            AIMessage colonizationMessage = this.Parent.AIBlackboard.PopMessage(AI_System.Message.ColonizationAlert);
            this.ProcessPlanetColonizationComponent(colonizationMessage);
        }


        this.ProcessMoonSurveyComponent();
        
        this.productionElements.Sort();

        // Example for the skip below: cap 100, factor 0.30 and stack 20, which is under 30, with
        // an infinity building on top, stop planning so overproduction keeps filling the stack.
        if (this.productionElements.Count > 0)
        {
            //Skip infinity building when stacking
            if (this.productionElements[0].ConstructibleElement.Cost < 0
                && overProductionToStackFactor > 0
                && stackedProduction < this.maxStackedProductionFactorBeforeInfinityBuilding * maxStackedProduction)
                yield break;


            // The budget is this turn's production plus the stack, e.g. 30 + 50 = 80.
            float production = this.starSystem.GetPropertyValue(SimulationObjectProperties.Production);

            production += stackedProduction;

            List<ProductionElement> elementToQueue = new List<ProductionElement>();

            // Candidates are taken in priority order until the budget is spent. Example: budget
            // 80, cap 100, stack 50, costs 40, 30, 20: 40 leaves 40, 30 leaves 10, then 20 exceeds
            // 10 and the stack 50 is not above 0.75 × 100, so the loop breaks with two elements
            // queued.
            for (int index = 0; production > 0 && index < this.productionElements.Count; ++index)
            {
                ProductionElement productionElement = this.productionElements[index];

                // Entries without a constructible element are skipped and do not use budget.
                if (productionElement.ConstructibleElement != null)
                {
                    if (productionElement.ConstructibleElement is ConstructibleElement_PlanetColonization_MoonSurvey)
                        this.lastMoonSurvey = 0;

                    //If is an infinit building
                    if (productionElement.ConstructibleElement.Cost < 0)
                    {
                        // With stacking on, a remaining budget under the stacking threshold ends
                        // the loop here; otherwise the infinity building takes the whole remaining
                        // budget, so it is always the last element queued.
                        if (overProductionToStackFactor > 0
                        && production < this.maxStackedProductionFactorBeforeInfinityBuilding * maxStackedProduction )
                        {
                            // Only the top candidate triggers the clean order, and only when the
                            // queue has entries.
                            if(index == 0 && queue.Length > 0)
                                this.Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_System.Message.CleanInfinityBuildingsOrder, AIMessage.AIMessageType.Order, 1, 1, null));
                            
                            break;
                        }

                        production = 0;
                    }
                    else
                    {
                        // Cost is evaluated against the candidate's own context, the star system
                        // or a planet.
                        float cost = productionElement.ConstructibleElement.GetCost(this.Empire, productionElement.Context);

                        if (overProductionToStackFactor > 0)
                        {
                            // A candidate is queued when it fits the budget, or when the stack is
                            // above the BeforeUse fraction of the cap; in that case the budget may
                            // drop below 0, which ends the loop after this element.
                            if (cost <= production || stackedProduction > this.maxStackedProductionFactorBeforeUse * maxStackedProduction)
                            {
                                production -= cost;
                            }
                            else if (maxStackedProduction > 0)
                            {
                                // As above, only a top candidate with a non-empty queue posts the
                                // clean order. With a cap of 0 or less this branch is not taken
                                // and the element is queued without its cost being deducted.
                                if (index == 0 && queue.Length > 0)
                                    this.Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_System.Message.CleanInfinityBuildingsOrder, AIMessage.AIMessageType.Order, 1, 1, null));
                                
                                break;
                            }
                        }
                        else
                        {
                            // Without stacking every candidate is queued until the budget reaches
                            // 0 or below, so the last one may cost more than what remained.
                            production -= cost;
                        }
                    }

                    elementToQueue.Add(productionElement);
                }
            }
            if (elementToQueue.Count > 0)
            {
                // One message carries all chosen elements, in priority order.
                AIMessage message = new AIMessage(this, AI_System.Message.ConstructionOrder, AIMessage.AIMessageType.Order, 1, 1, elementToQueue.ToArray());
                this.Parent.AIBlackboard.AddMessage(message);
            }
        }

        yield return null;
    }

    public override System.Collections.IEnumerator EndProcess()
    {
        yield return null;
    }

    /// <summary>
    /// Sums each AI parameter's value, times any productionModifiers multiplier, times its
    /// AIContext weight, counting only names present in AIContext, then subtracts
    /// TurnCostWeightingCoef times the turn cost. Example: value 2, modifier 2, weight 3 gives 12;
    /// coef 0.5 and 4 turns subtract 2, for 10.
    /// </summary>
    private float ComputeConstructibleElementPriority(ConstructibleElement element)
    {
        Diagnostics.Assert(element != null, "[AILayer_Production] ComputeConstructibleElementPriority : invalid null element.");

        float priority = 0f;

        if (element.AIParameters != null && element.AIParameters.AIParameters != null)
        {
            foreach (AIParametersDatatableElement.AIParameter aiParameter in element.AIParameters.AIParameters)
            {
                float aiParameteValue = aiParameter.Value;

                if (this.productionModifiers.ContainsKey(aiParameter.Name))
                    aiParameteValue *= this.productionModifiers[aiParameter.Name];

                if (this.Parent.AIContext.ContainsKey(aiParameter.Name))
                {
                    priority += aiParameteValue * (float)this.Parent.AIContext[aiParameter.Name];
                }
            }
        }

        // The coefficient is read without a presence check, unlike in ComputeColonizationPriority.
        float coef = (float)Parent.AIContext[(StaticString)"TurnCostWeightingCoef"];
        int cost = departmentOfIndustry.GetConstructibleElementTurnCost(starSystem, element);
        priority -= coef * cost;


        return priority;
    }

    /// <summary>
    /// Scores colonizing a planet: parameters the planet has as a positive base property scale with
    /// its max population, others use the parameter value; approval and a deadline term are then
    /// added.
    /// </summary>
    private float ComputeColonizationPriority(ConstructibleElement element, int turnLeft, Planet planet)
    {
        Diagnostics.Assert(element != null, "[AILayer_Production] ComputeColonizationPriority : invalid null element.");

        float priority = 0f;
        float propertyValue = 0f;
        if (element.AIParameters != null && element.AIParameters.AIParameters != null)
        {
            float maxPopulation = planet.GetPropertyValue(SimulationObjectProperties.MaxPopulation);
            foreach (AIParametersDatatableElement.AIParameter aiParameter in element.AIParameters.AIParameters)
            {
                propertyValue = planet.SimulationObject.GetPropertyBaseValue(aiParameter.Name, 0f);
                // Example: base property 2, max population 8, weight 1.5 gives 2 × 8 / 4 × 1.5 =
                // 6.
                if (propertyValue > 0f && this.Parent.AIContext.ContainsKey(aiParameter.Name))
                {
                    priority += propertyValue * maxPopulation / 4f * (float)Parent.AIContext[aiParameter.Name];
                }
                else if (this.Parent.AIContext.ContainsKey(aiParameter.Name))
                {
                    priority += aiParameter.Value * (float)this.Parent.AIContext[aiParameter.Name];
                }
            }

        }

        // Assimilation is 0.5 when AIContext has no entry.
        float assimilation = 0.5f;
        if (this.Parent.AIContext.ContainsKey("Assimilation"))
            assimilation = (float)Parent.AIContext["Assimilation"];

        // Adds approval weighted by the planet's share of the empire's population: approval 10,
        // planet max population 8, empire population 40, assimilation 0.5 gives 10 × 8 / 40 × 0.5
        // = 1.
        priority += planet.SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.Approval, 0f) * planet.GetPropertyValue(SimulationObjectProperties.MaxPopulation) / this.Empire.GetPropertyValue(SimulationObjectProperties.Population) * assimilation;

        int turnCost = departmentOfIndustry.GetConstructibleElementTurnCost(starSystem, element);

        //Computing time constraint
        if (turnLeft <= turnCost)
        {
            // Turn cost only enters this score when the turns left are at or under it; turnLeft is
            // raised to at least 1 before dividing. Example: turn cost 6, 3 turns left, bonus 2,
            // coef 0.5 add 2 × (6 / 3 − 1) − 0.5 × 6 = −1.
            turnLeft = turnLeft <= 0 ? 1 : turnLeft;            
            float coef = 1f;
            if(Parent.AIContext.ContainsKey((StaticString)"TurnCostWeightingCoef"))
                coef = (float)Parent.AIContext[(StaticString)"TurnCostWeightingCoef"];
            float bonus = 0;
            this.Empire.PersonalityController.TryGetRegistryValue<float>((StaticString) "/Game/AI/System/ColonizationTurnLeftBonusCoef", out bonus);
            priority += bonus * ((float)turnCost / (float)turnLeft - 1f) - coef * turnCost;
        }

        return priority;
    }

    /// <summary>
    /// Priority is turns since the last queued survey minus the turn cost penalty: 5 turns, coef
    /// 0.5 and a cost of 4 turns give 3.
    /// </summary>
    private float ComputeMoonPriority(ConstructibleElement element)
    {
        float coef = (float) Parent.AIContext[(StaticString)"TurnCostWeightingCoef"];
        int cost = departmentOfIndustry.GetConstructibleElementTurnCost(starSystem, element);
        float priority = this.lastMoonSurvey - coef * cost;

        return priority;
    }

    /// <summary>
    /// Adds every unlocked star system improvement passing AI and normal prerequisites, and stores
    /// DevelopmentPercent in AIContext as built improvements over available ones, e.g. 3 built and
    /// 6 available give 0.5; none available gives 0.
    /// </summary>
    private void ProcessStarSystemImprovementComponent()
    {
        ConstructibleElement[] availableElements   = this.departmentOfIndustry.GetConstructibleElementsByCategory("StarSystemImprovement");
        InterpreterContext     interpreter = new InterpreterContext(this.starSystem.SimulationObject);
        DepartmentOfScience    departmentOfScience = this.Empire.DepartmentOfScience;

        for (int index = availableElements.Length - 1; index >= 0; --index)
        {
            bool unlocked = availableElements[index].CheckUnlocked(departmentOfScience);

            if (unlocked && 
                availableElements[index].CheckAIPrerequisites(this.Empire, interpreter) && 
                availableElements[index].CheckPrerequisites(this.Empire, this.starSystem.SimulationObject, interpreter))
            {
                float priority = this.ComputeConstructibleElementPriority(availableElements[index]);
                this.productionElements.Add(new ProductionElement(availableElements[index], priority, this.starSystem));
            }
        }

        // The count equals this component's candidates only because Process calls it right after
        // clearing the list.
        int improvementPossibilities = this.productionElements.Count;

        if (improvementPossibilities == 0)
        {
            this.Parent.AIContext[(StaticString) "DevelopmentPercent"] = 0.0f;
        }
        else
        {
            this.Parent.AIContext[(StaticString) "DevelopmentPercent"]  = (float)this.starSystem.Improvements.Count / (float)improvementPossibilities;
        }
    }

    /// <summary>
    /// For each colonized planet, keeps the single best terraformation or anomaly reduction; other
    /// PlanetImprovement types are ignored. With bestPriority starting at -1, an element scoring -1
    /// or less is never chosen.
    /// </summary>
    private void ProcessPlanetImprovementComponent()
    {
        IDatatable<SimulationObjectDescriptor> simulationObjectDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
        Diagnostics.Assert(simulationObjectDatatable != null);
        DepartmentOfScience departmentOfScience = this.Empire.DepartmentOfScience;

        ConstructibleElement[] terraFormationElements = this.departmentOfIndustry.GetConstructibleElementsByCategory("PlanetImprovement");
        foreach (Planet planet in this.starSystem.Planets)
        {
            if (!planet.IsColonized)
                continue;

            ConstructibleElement bestElement = null;

            float bestPriority = -1;
            InterpreterContext interpreter = new InterpreterContext(planet.SimulationObject);
            for (int index = terraFormationElements.Length - 1; index >= 0; --index)
            {
                bool unlocked = terraFormationElements[index].CheckUnlocked(departmentOfScience);

                if (unlocked &&
                     terraFormationElements[index].CheckPrerequisites(this.Empire, planet.SimulationObject, interpreter) &&
                     terraFormationElements[index].CheckAIPrerequisites(this.Empire, interpreter))
                {
                    if (terraFormationElements[index] is ConstructibleElement_PlanetImprovement_TerraFormation)
                    {
                        // The target class is the PlanetClass property of the first descriptor of
                        // the element that defines one; it stays -1 when none does, so the check
                        // below lets the element through for any class level of 0 or more.
                        int classLevel = (int)planet.GetPropertyValue("PlanetClass");
                        int terraFormationPlanetClass = -1;
                        foreach (string descriptorName in terraFormationElements[index].Descriptors)
                        {
                            SimulationObjectDescriptor simulationObjectDescriptor;
                            if (simulationObjectDatatable.TryGetValue(descriptorName, out simulationObjectDescriptor))
                            {
                                foreach (SimulationObjectPropertyDescriptor simulationObjectPropertyDescriptor in simulationObjectDescriptor.PropertyDescriptors)
                                {
                                    if ("PlanetClass" == simulationObjectPropertyDescriptor.Name)
                                    {
                                        terraFormationPlanetClass = (int)simulationObjectPropertyDescriptor.Value;
                                    }
                                }

                                if (terraFormationPlanetClass != -1)
                                    break;
                            }
                        }

                        //Do not terraform smaller planet
                        if (classLevel <= terraFormationPlanetClass)
                            continue;

                        // The highest priority wins; on a tie the element met first, scanning from
                        // the end of the array, is kept.
                        float currentPriority = ComputeConstructibleElementPriority(terraFormationElements[index]);

                        if (currentPriority > bestPriority)
                        {
                            bestElement = terraFormationElements[index];
                            bestPriority = currentPriority;
                        }
                    }
                    else if (terraFormationElements[index] is ConstructibleElement_PlanetImprovement_AnomalyReduction)
                    {
                        float currentPriority = ComputeConstructibleElementPriority(terraFormationElements[index]);

                        if (currentPriority > bestPriority)
                        {
                            bestElement = terraFormationElements[index];
                            bestPriority = currentPriority;
                        }
                    }
                }
            }

            if (bestElement != null)
            {
                this.productionElements.Add(new ProductionElement(bestElement, bestPriority, planet));
            }
        }
    }

    /// <summary>
    /// Picks, per colonized planet, the best unlocked ConstructibleElement_PlanetInfrastructure
    /// using AI prerequisites only; full prerequisites are then checked on the winner alone, so if
    /// it fails the planet gets no candidate even when a lower one would pass.
    /// </summary>
    private void ProcessPlanetInfrastructureComponent()
    {
        DepartmentOfScience departmentOfScience = this.Empire.DepartmentOfScience;
        ConstructibleElement[] infrastructureElements   = this.departmentOfIndustry.GetConstructibleElementsByCategory("PlanetInfrastructure");
        ConstructibleElement bestElement = null;

        float                  bestPriority = -1;

        foreach (Planet planet in this.starSystem.Planets)
        {
            if (!planet.IsColonized)
                continue;

            // Reset per planet so a winner from one planet does not carry over to the next.
            bestElement = null;
            bestPriority = -1;

            InterpreterContext interpreter = new InterpreterContext(planet.SimulationObject);
            for (int index = infrastructureElements.Length - 1; index >= 0; --index)
            {
                bool unlocked = infrastructureElements[index].CheckUnlocked(departmentOfScience);

                if (unlocked && infrastructureElements[index] is ConstructibleElement_PlanetInfrastructure &&
                    infrastructureElements[index].CheckAIPrerequisites(this.Empire, interpreter))
                {
                    float currentPriority = ComputeConstructibleElementPriority(infrastructureElements[index]);
                    if (currentPriority > bestPriority)
                    {
                        bestElement = infrastructureElements[index];
                        bestPriority = currentPriority;
                    }
                }
            }

            if (bestElement != null && bestElement.CheckPrerequisites(this.Empire, planet.SimulationObject, interpreter))
            {
                this.productionElements.Add(new ProductionElement(bestElement, bestPriority, planet));
            }
        }
    }

    /// <summary>
    /// Adds at most one moon survey: the first eligible survey element on the first colonized
    /// planet that has one, then returns.
    /// </summary>
    private void ProcessMoonSurveyComponent()
    {
        // Incremented on every Process call that reaches this point, even when no survey is
        // eligible.
        this.lastMoonSurvey += 1;
        ConstructibleElement[] elements = this.departmentOfIndustry.GetConstructibleElementsByCategory("PlanetColonization");
        foreach(Planet planet in this.starSystem.Planets)
        {
            if (!planet.IsColonized)
                continue;
            for (int index = elements.Length - 1; index >= 0; --index)
            {
                if (elements[index] is ConstructibleElement_PlanetColonization_MoonSurvey && 
                    elements[index].CheckUnlocked(this.Empire.DepartmentOfScience) && 
                    elements[index].CheckPrerequisites(this.Empire, planet.SimulationObject))
                {
                    float priority = this.ComputeMoonPriority(elements[index]);
                    this.productionElements.Add(new ProductionElement(elements[index], priority, planet));
                    return;
                }
            }
        }
        return;
    }

    /// <summary>
    /// Message parameters are planets. The first eligible colonization element for a planet is
    /// scored and added if its priority is 0 or more; the ColonizationAlert is then removed and the
    /// method returns, so at most one planet is handled per call.
    /// </summary>
    private void ProcessPlanetColonizationComponent(AIMessage colonizationMessage)
    {
        for (uint index1 = 0; (long)index1 < (long)colonizationMessage.GetParametersCount(); ++index1)
        {
            Planet planet = colonizationMessage.GetParameter(index1) as Planet;
            Diagnostics.Assert(planet != null, "[AILayer_Production] ParseColonizationMessage : Invalid null planet.");
            // An already colonized planet ends the whole method, so later planets in the message
            // are not considered.
            if (planet.IsColonized)
                return;

            InterpreterContext interpreter = new InterpreterContext(planet.SimulationObject);

            ConstructibleElement[] elements   = this.departmentOfIndustry.GetConstructibleElementsByCategory("PlanetColonization");

            for (int index2 = elements.Length - 1; index2 >= 0; --index2)
            {
                if (elements[index2].CheckUnlocked(this.Empire.DepartmentOfScience) &&
                    elements[index2].CheckPrerequisites(this.Empire, planet.SimulationObject, interpreter) &&
                    elements[index2].CheckAIPrerequisites(this.Empire, interpreter))
                {
                    float priority = this.ComputeColonizationPriority(elements[index2], colonizationMessage.TurnLeft, planet);
                    if(priority >= 0f)
                        this.productionElements.Add(new ProductionElement(elements[index2], priority, planet));
                    this.Parent.AIBlackboard.Remove(AI_System.Message.ColonizationAlert);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Turns a pending ShipRequest message into a ConstructionInsertOrder and returns true when it
    /// queued anything, which makes Process stop for this turn; returns false when there is no
    /// request or it yields no elements.
    /// </summary>
    private bool ProcessMilitaryComponent()
    {
        if (this.Parent.AIBlackboard.ContainsKey(AI_System.Message.ShipRequest))
        {
            AIMessage shipMessage = this.Parent.AIBlackboard.PopMessage(AI_System.Message.ShipRequest);

            List<ProductionElement> elementToQueue = new List<ProductionElement>();
            for (uint index = 0; (long)index < (long)shipMessage.GetParametersCount(); ++index)
            {
                EconomyMinister.ShipRequest shipRequest = shipMessage.GetParameter(index) as EconomyMinister.ShipRequest;
                ShipDesign shipDesign = shipRequest.ShipDesign;
                Tags shipTags = shipRequest.ShipTags;

                // For the AffinityResistance faction, a colony ship request may be replaced by
                // StarSystemEvacuation at priority 100 when the system's hero has Administrator as
                // first or second class, or the system has StarSystemImprovementIndustry1.
                if (this.Empire.Player.Faction.Affinity == "AffinityResistance")
                {
                    Module colonyModule = _Datatables.GetDatatable<ModuleDatatable>().GetValue("ModuleColonization");
                    if (shipDesign.Modules.ContainsKey(colonyModule))
                    {
                        bool govOK = false;
                        if (this.starSystem.Hero != null)
                        {
                            string[] heroClasses = this.starSystem.Hero.SimulationObject.GetDescriptorShortNamesFromType("HeroClass");
                            if (heroClasses[0] == "Administrator" || heroClasses[1] == "Administrator")
                                govOK = true;
                        }
                        if (govOK || this.starSystem.GetImprovement("StarSystemImprovementIndustry1") != null)
                        {
                            // Evacuation is only added when unlocked and not already queued for
                            // this system; otherwise the colony ship is queued as usual.
                            ConstructibleElement elementEvac = this.Empire.DepartmentOfIndustry.ResolveConstructibleElementByName("StarSystemEvacuation");
                            if (elementEvac == null)
                            {
                                Diagnostics.LogError("StarSystemEvacuation not found.");
                            }
                            else if (elementEvac.CheckUnlocked(this.Empire.DepartmentOfScience) && !this.queue.Contains(elementEvac, starSystem.SimulationObject))
                            {
                                elementToQueue.Add(new ProductionElement(elementEvac, 100f, starSystem));
                                // The break leaves this ship and every remaining request in the
                                // message unqueued; only entries added before it and the
                                // evacuation are sent.
                                break;
                            }
                        }
                    }
                }

                // Ships go in at priority 0 with the request's tags, in message order.
                elementToQueue.Add(new ProductionElement(shipDesign, 0, starSystem, shipTags));
            }

            if (elementToQueue.Count > 0)
            {
                // Sent as an insert order of Alert type, not as the ConstructionOrder used by
                // Process.
                AIMessage message = new AIMessage(this, AI_System.Message.ConstructionInsertOrder, AIMessage.AIMessageType.Alert, 1, 1, 0, elementToQueue.ToArray());
                this.Parent.AIBlackboard.AddMessage(message);
                return true;
            }
        }

        return false;
    }
}
