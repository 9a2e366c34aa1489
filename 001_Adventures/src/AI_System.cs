/*
 * Runs the AI for one star system. It owns a population layer and a production layer, reads
 * messages from its blackboard, and turns them into empire orders: population transfers,
 * construction queue changes, and the industry-to-dust conversion. It keeps the current star
 * system assignation and copies that assignation's parameters into the AI context, each scaled by
 * a personality registry modifier. Each pass, BeginAIProcess brings the assignation in line with
 * the star system's own and applies enable requests before handing off to the base process. The
 * enable flags and the assignation name are saved as XML attributes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml;

public class AI_System : AI
{
    /// <summary>
    /// Prefix for every personality registry key read here, e.g. "SystemSettings/Default" becomes
    /// "/Game/AI/System/SystemSettings/Default".
    /// </summary>
    private const string AISystemRegistryPath = "/Game/AI/System/";
    /// <summary>
    /// Resolved once in the constructor; ChangeSystemSettingsTo looks assignation names up in it.
    /// </summary>
    private IDatatable<AIStarSystemAssignation> starSystemAssignations;
    /// <summary>
    /// ChangeSystemSettingsTo compares an assignation name against this value to decide whether
    /// both layers are switched off. RefreshRegistryValues may replace it with a registry value.
    /// </summary>
    private string noneAssignation = "AIStarSystemAssignationNone";
    
    /// <summary>
    /// Blackboard keys. ProcessOrders consumes the Order_ keys, and BeginAIProcess consumes the
    /// three enable and system-setting Request_ keys.
    /// </summary>
    public static class Message
    {
        public static StaticString ColonizationAlert = new StaticString("Alert_Colonization");
        public static StaticString MovePopulationOrder = new StaticString("Order_MovePopulation");
        public static StaticString GrowthAlert = new StaticString("Alert_GrowthTargetNotReached");
        public static StaticString ConstructionOrder = new StaticString("Order_Construction");
        public static StaticString ConstructionInsertOrder = new StaticString("Order_InsertConstruction");
        public static StaticString ConstructionCancelOrder = new StaticString("Order_CancelConstruction");
        public static StaticString CleanInfinityBuildingsOrder = new StaticString("Order_ConstructionCleanInfinityBuildings");
        public static StaticString ForceIndustryToDustOrder = new StaticString("Order_ForceIndustryToDust");

        public static StaticString PopulationEnable = new StaticString("Request_PopulationEnable");
        public static StaticString ProductionEnable = new StaticString("Request_ProductionEnable");
        public static StaticString SystemSettingIdRequest = new StaticString("Request_SystemSettingId");
        public static StaticString MilitarySettingsRequest = new StaticString("Request_MilitarySettings");
        public static StaticString ShipRequest = new StaticString("Request_Ship");
    }

    /// <summary>
    /// Layers are registered population first, then production.
    /// </summary>
    public AI_System(StarSystem starSystem) : base(starSystem.Empire)
    {
        Diagnostics.Assert(null != starSystem);
        this.StarSystem = starSystem;

        PopulationLayer = new AILayer_Population(this);
        ProductionLayer = new AILayer_Production(this);

        layers.Add(this.PopulationLayer);
        layers.Add(this.ProductionLayer);

        // Must run before the next line, because looking up an assignation by name reads this
        // datatable.
        starSystemAssignations = _Datatables.GetDatatable<IDatatable<AIStarSystemAssignation>>();
        // If the name is found, the assignation becomes non-null and both layers start disabled.
        ChangeSystemSettingsTo(this.noneAssignation);

        AIContext.Add("StarSystem", this.StarSystem);
        AIContext.Add("Empire", this.StarSystem.Empire);
        // Growth starts at zero here and is recomputed by FillContext.
        AIContext.Add("Growth", 0.0f);
        AIContext.Add("DevelopmentPercent", 0.0f);
    }

    #region properties

    /// <summary>
    /// Stays null until a name lookup succeeds. Its parameters are the ones currently stored in
    /// AIContext.
    /// </summary>
    public AIStarSystemAssignation Assignation { get; private set; }

    public AILayer_Population PopulationLayer { get; private set; }

    public AILayer_Production ProductionLayer { get; private set; }

    public StarSystem StarSystem { get; private set; }
    #endregion

    #region saving

    /// <summary>
    /// A missing or unparsable attribute leaves its value unchanged, because bool.TryParse fails.
    /// The assignation is applied before the layer flags because ChangeSystemSettingsTo overwrites
    /// both flags, so reading the flags afterwards restores the saved state.
    /// </summary>
    public override void ReadXml(XmlReader reader)
    {
        bool boolValue;
        
        if (bool.TryParse(reader.GetAttribute("Enable"), out boolValue))
            Enable = boolValue;

        // A name that is not in the datatable only logs a warning, and the assignation set earlier
        // is kept.
        ChangeSystemSettingsTo(reader.GetAttribute("Assignation"));

        if (bool.TryParse(reader.GetAttribute("ProductionEnable"), out boolValue))
            ProductionLayer.Enable = boolValue;

        if (bool.TryParse(reader.GetAttribute("PopulationEnable"), out boolValue))
            PopulationLayer.Enable = boolValue;

        // Moves the reader past this whole element so the caller continues with the next node.
        reader.Skip();
    }

    /// <summary>
    /// bool.ToString writes "True"/"False", which bool.TryParse in ReadXml reads back. The
    /// Assignation attribute is left out while no assignation is set.
    /// </summary>
    public override void WriteXml(XmlWriter writer)
    {
        writer.WriteAttributeString("Enable", Enable.ToString());

        if (null != Assignation)
            writer.WriteAttributeString("Assignation", Assignation.Name.ToString());

        writer.WriteAttributeString("ProductionEnable", ProductionLayer.Enable.ToString());
        writer.WriteAttributeString("PopulationEnable", PopulationLayer.Enable.ToString());
    }

    #endregion

    #region proceses
    public override void RefreshRegistryValues()
    {
        // get the registry values
        base.RefreshRegistryValues();

        Empire.PersonalityController.TryGetRegistryValue(AISystemRegistryPath + "SystemSettings/None", out noneAssignation);
        float turnCostWeightingCoef = 0.0f;
        Empire.PersonalityController.TryGetRegistryValue(AISystemRegistryPath + "TurnCostWeightingCoef", out turnCostWeightingCoef);
        
        if (AIContext.ContainsKey("TurnCostWeightingCoef"))
            AIContext["TurnCostWeightingCoef"] = turnCostWeightingCoef;
        else
            AIContext.Add("TurnCostWeightingCoef", turnCostWeightingCoef);
       
        // Reapplying re-reads each parameter's registry modifier and rechecks the none name. It
        // also resets both layer Enable flags, overriding any earlier requests or loaded values.
        if (null != Assignation)
            ChangeSystemSettingsTo(Assignation);

        // Defaults to 0.5 when the registry has no value.
        float assimilationValue = Empire.PersonalityController.GetRegistryValue<float>(AISystemRegistryPath + "Assimilation", 0.5f);

        if (AIContext.ContainsKey("Assimilation"))
            AIContext["Assimilation"] = assimilationValue;
        else
            AIContext.Add("Assimilation", assimilationValue);
    }

    /// <summary>
    /// Growth is the food surplus divided by the growth still needed for one more population. For
    /// example, needs of 100 and 160 with a surplus of 15 give 15 / 60 = 0.25. A zero gap yields 0
    /// instead of dividing by zero.
    /// </summary>
    protected override void FillContext()
    {
        this.AIContext["StarSystem"] = this.StarSystem;
        this.AIContext["Empire"] = this.StarSystem.Empire;

        // growth
        if ((this.StarSystem.NeededGrowthForPopulationPlusOne - this.StarSystem.NeededGrowthForPopulation) == 0.0f)
            this.AIContext["Growth"] = 0.0f;
        else
            this.AIContext["Growth"] = this.StarSystem.GetPropertyValue(SimulationObjectProperties.FoodSurplus) /
                                   (this.StarSystem.NeededGrowthForPopulationPlusOne - this.StarSystem.NeededGrowthForPopulation);
    }

    /// <summary>
    /// Every handled order is removed from the blackboard, either by Remove or by PopMessage, so it
    /// is not replayed on the next pass.
    /// </summary>
    protected override void ProcessOrders()
    {
        if (AIBlackboard.ContainsKey(AI_System.Message.MovePopulationOrder))
        {
            var message = AIBlackboard[AI_System.Message.MovePopulationOrder];
            Diagnostics.Assert(message.Type == AIMessage.AIMessageType.Order);

            var parameterCount = message.GetParametersCount();
            Diagnostics.Assert(parameterCount % 2 == 0, "[AI_System] ProcessOrders - MovePopulationOrder : wrong number of parameters");
            Diagnostics.Assert(parameterCount >= 4, "[AI_System] ProcessOrders - MovePopulationOrder : wrong number of parameters");

            // Parameters are (planet, population index) pairs, and each step transfers from pair k
            // to pair k+1, so the pairs form a chain. With 6 parameters (A, B, C): i=0 moves A→B,
            // i=2 moves B→C, and i=4 stops because 4 < 3 is false.
            for(uint i = 0; i < parameterCount - 3 ; i+=2)
            {
                var sourcePlanet = message.GetParameter(i) as Planet;
                var sourcePopulationIndex = (int)message.GetParameter(i+1);
                var destinationPlanet = message.GetParameter(i + 2) as Planet;
                var destinationPopulationIndex = (int)message.GetParameter(i+3);

                Diagnostics.Assert(sourcePlanet.StarSystem == this.StarSystem);
                Diagnostics.Assert(destinationPlanet.StarSystem == this.StarSystem);

                // A failed transfer is only logged, and the remaining pairs are still processed.
                if (!Empire.DepartmentOfTheInterior.OrderPopulationTransfer(StarSystem, sourcePlanet, destinationPlanet, sourcePopulationIndex, destinationPopulationIndex))
                    Diagnostics.LogError("Can't do population transfer");
            }

            AIBlackboard.Remove(AI_System.Message.MovePopulationOrder);
        }

        if (AIBlackboard.ContainsKey(AI_System.Message.ConstructionCancelOrder))
        {
            var message = AIBlackboard[AI_System.Message.ConstructionCancelOrder];

            // Each parameter is a queue index, passed as given, in message order.
            for (uint i = 0; i < message.GetParametersCount(); ++i)
            {
                int cancelIndex = (int)message.GetParameter(i);
                Empire.DepartmentOfIndustry.OrderCancelConstructionAt(StarSystem, cancelIndex);
            }

            AIBlackboard.Remove(AI_System.Message.ConstructionCancelOrder);
        }

        if (AIBlackboard.ContainsKey(AI_System.Message.ConstructionOrder))
        {
            // Entries with a negative cost are cleared before the new elements are queued.
            CancelInfinityBuildings();

            var message = AIBlackboard[AI_System.Message.ConstructionOrder];

            for (uint i = 0; i < message.GetParametersCount(); ++i)
            {
                var productionElement = message.GetParameter(i) as AILayer_Production.ProductionElement;

                // A Context that is not a Planet becomes null through the as cast.
                Empire.DepartmentOfIndustry.OrderQueueConstruction(productionElement.ConstructibleElement, this.StarSystem, productionElement.Context as Planet, productionElement.ConstructionTags);
            }

            AIBlackboard.Remove(AI_System.Message.ConstructionOrder);
        }

        if (AIBlackboard.ContainsKey(AI_System.Message.ConstructionInsertOrder))
        {
            // PopMessage both reads and removes the message. Parameter 0 is the insert index and
            // parameter 1 is the element array.
            var message = AIBlackboard.PopMessage(AI_System.Message.ConstructionInsertOrder);
            int insertIndex = (int)message.GetParameter(0);
            var productionElements = message.GetParameter(1) as AILayer_Production.ProductionElement[];

            // Every element is inserted at the same index, in array order.
            for(uint i = 0;  i < productionElements.Length; ++i)
            {
                var productionElement = productionElements[i];
                Empire.DepartmentOfIndustry.OrderInsertConstruction(insertIndex, productionElement.ConstructibleElement, this.StarSystem, productionElement.Context as Planet, productionElement.ConstructionTags);
            }
        }

        if (AIBlackboard.ContainsKey(AI_System.Message.CleanInfinityBuildingsOrder))
        {
            AIBlackboard.Remove(AI_System.Message.CleanInfinityBuildingsOrder);
            CancelInfinityBuildings();
        }

        // Entries with a negative cost are cancelled, then the industry-to-dust conversion is put
        // at the front of the queue with no planet and no tags.
        if (AIBlackboard.ContainsKey(AI_System.Message.ForceIndustryToDustOrder))
        {
            AIBlackboard.Remove(AI_System.Message.ForceIndustryToDustOrder);

            var queue = Empire.DepartmentOfIndustry.GetConstructionQueueByStarSystem(this.StarSystem);

            // Counts only the entries kept so far. Cancelling at removeIndex therefore targets
            // entry j once the entries cancelled before it are gone. For costs [5, -1, -2, 7],
            // entries 1 and 2 are both cancelled at index 1, and removeIndex ends at 2.
            int removeIndex = 0;
            for (var j = 0; j < queue.Length; j++)
            {
                if (queue.PeekAt(j).ConstructibleElement.Cost < 0.0f)
                {
                    Diagnostics.Log("[UIDLOG] IA orders construiction cancellation. Reason : ForceIndustryToDustOrder");
                    Empire.DepartmentOfIndustry.OrderCancelConstructionAt(StarSystem, removeIndex);
                }
                else
                {
                    removeIndex++;
                }
            }


            var datatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();

            var element = datatable.GetValue("StarSystemConversionIndustryToDust");

            // Index 0 puts the conversion ahead of every remaining entry.
            Empire.DepartmentOfIndustry.OrderInsertConstruction(0, element, this.StarSystem, null, null);
        }
    }

    /// <summary>
    /// Cancels each queued entry whose cost is below zero. The index is adjusted in the same way as
    /// in the ForceIndustryToDustOrder branch.
    /// </summary>
    protected void CancelInfinityBuildings()
    {
        var queue = Empire.DepartmentOfIndustry.GetConstructionQueueByStarSystem(this.StarSystem);

        int removeIndex = 0;
        for (var j = 0; j < queue.Length; j++)
        {
            if (queue.PeekAt(j).ConstructibleElement.Cost < 0.0f)
            {
                Diagnostics.Log("[AI_System] OrderCancelConstructionAt");
                Empire.DepartmentOfIndustry.OrderCancelConstructionAt(StarSystem, removeIndex);
            }
            else
            {
                removeIndex++;
            }
        }
    }

    /// <summary>
    /// When Enable is false, the assignation and requests are left untouched and only the base
    /// process runs. The assignation is changed only when its name differs, because reapplying
    /// resets the layer flags and the context parameters.
    /// </summary>
    protected override IEnumerator BeginAIProcess()
    {
        if (Enable)
        {
            // refresh system infos
            // change assignation if needed
            if ((null == Assignation) || (Assignation.Name != this.StarSystem.CurrentStarSystemAssignation))
            {
                if (string.IsNullOrEmpty(this.StarSystem.CurrentStarSystemAssignation)) // no assignation, get default from empire
                {
                    string defaultSystemSettings = string.Empty;
                    // Used only when the star system itself has no assignation name.
                    Empire.PersonalityController.TryGetRegistryValue(AISystemRegistryPath + "SystemSettings/Default", out defaultSystemSettings);

                    if ((null == Assignation) || (Assignation.Name != defaultSystemSettings))
                        ChangeSystemSettingsTo(defaultSystemSettings);
                }
                else
                    ChangeSystemSettingsTo(this.StarSystem.CurrentStarSystemAssignation);
            }

            // Mesages processing
            if (AIBlackboard.ContainsKey(AI_System.Message.ProductionEnable))
            {
                var message = AIBlackboard.PopMessage(AI_System.Message.ProductionEnable);
                Diagnostics.Assert(1 == message.GetParametersCount());
                ProductionLayer.Enable = (bool)message.GetParameter(0);
            }

            if (AIBlackboard.ContainsKey(AI_System.Message.PopulationEnable))
            {
                var message = AIBlackboard.PopMessage(AI_System.Message.PopulationEnable);
                Diagnostics.Assert(1 == message.GetParametersCount());
                PopulationLayer.Enable = (bool)message.GetParameter(0);
            }

            if (AIBlackboard.ContainsKey(AI_System.Message.SystemSettingIdRequest))
            {
                var message = AIBlackboard.PopMessage(AI_System.Message.SystemSettingIdRequest);
                Diagnostics.Assert(1 == message.GetParametersCount());

                // The setting may arrive as an assignation object, a StaticString, or a string.
                // Any other type is ignored, although the message is still popped.
                if (message.GetParameter(0) is AIStarSystemAssignation)
                    ChangeSystemSettingsTo(message.GetParameter(0) as AIStarSystemAssignation);
                else if (message.GetParameter(0) is StaticString)
                    ChangeSystemSettingsTo((StaticString)(message.GetParameter(0)));
                else if (message.GetParameter(0) is string)
                    ChangeSystemSettingsTo((StaticString)(message.GetParameter(0) as string));
            }
        }

        // Runs the base class's process as a nested step of this coroutine.
        yield return base.BeginAIProcess();
    }

    /// <summary>
    /// An unknown name logs a warning and keeps the current assignation, context and layer flags.
    /// </summary>
    private void ChangeSystemSettingsTo(StaticString starSystemAssignationName)
    {
        var assignation = starSystemAssignations.GetValue(starSystemAssignationName);
        if (null == assignation)
        {
            Diagnostics.LogWarning("[AI_System] ChangeSystemSettingsTo : assignation is null. Asked name = " + starSystemAssignationName);
            return;
        }
        ChangeSystemSettingsTo(assignation);
    }

    /// <summary>
    /// The previous assignation's parameter keys are removed from AIContext first, so none are left
    /// behind when the new assignation has different ones.
    /// </summary>
    private void ChangeSystemSettingsTo(AIStarSystemAssignation assignation)
    {
        if (null == assignation)
        {
            Diagnostics.LogError("[AI_System] ChangeSystemSettingsTo : assignation is null.");
            return;
        }

        if (null != Assignation)
        {
            // remove parameters from the context
            for (int i = 0; i < Assignation.Parameters.Count; i++)
                AIContext.Remove(Assignation.Parameters[i].Name);
        }
        Assignation = assignation;

        // enable or disable AILayers based on the SystemSettings
        if (Assignation.Name == noneAssignation)
        {
            this.PopulationLayer.Enable = false;
            this.ProductionLayer.Enable = false;
        }
        else
        {
            this.PopulationLayer.Enable = true;
            this.ProductionLayer.Enable = true;

            for (int i = 0; i < Assignation.Parameters.Count; i++)
            {
                // The context value is the parameter value times its registry modifier, which
                // defaults to 1. For example, a value of 2 with modifier 1.5 stores 3, and with no
                // modifier in the registry it stores 2.
                float modifier = Empire.PersonalityController.GetRegistryValue<float>(AISystemRegistryPath + "SystemSettings/Modifiers/" + Assignation.Parameters[i].Name, 1.0f);

                if (AIContext.ContainsKey(Assignation.Parameters[i].Name))
                    AIContext[Assignation.Parameters[i].Name] = Assignation.Parameters[i].Value * modifier;
                else
                    AIContext.Add(Assignation.Parameters[i].Name, Assignation.Parameters[i].Value * modifier);
            }
        }
    }

    #endregion
}
