/*
 * Chooses star systems for the empire to colonize and steers colonizer fleets toward them. Each
 * process pass rebuilds a ranked target list from the neutral or foreign systems next to owned
 * ones. It also rebuilds a list of systems that need armed support. Each fleet agent is then
 * retargeted, recalled or disbanded, and idle colonizer ships in hangars become new fleets. When
 * targets still outnumber the ships found, ship requests are posted to the blackboard. Fleets join
 * through the defense department's collection-changed event, which Bind subscribes and Unbind
 * releases, and each target is removed from the list when an agent takes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using UnityEngine;

/// <summary>
/// This minister is in charge of expanding the empire. Finding systems to expand, creating fleet to colonize.
/// </summary>
public class ExpansionMinister : MinisterFleets
{
    /// <summary>
    /// Prefix for this minister's personality registry keys; RefreshRegistryValues appends each key
    /// name to it.
    /// </summary>
    private const string ExpansionMinisterRegistry = "/Game/AI/Ministers/ExpansionMinister/";

    /// <summary>
    /// Marks expansion fleets and ships. AssignFleet adopts only fleets with this tag, hangar ships
    /// tagged otherwise are skipped, and new fleets and ship requests carry it.
    /// </summary>
    public const string ExpansionTag = "Expansion";

    private DepartmentOfTheInterior interior;

    private DepartmentOfDefense defense;

    /// <summary>
    /// The first available design whose modules include the colonization module, found in the
    /// constructor. It stays null when no design has the module, and it is the design used in ship
    /// requests.
    /// </summary>
    private ShipDesign colonizer;

    /// <summary>
    /// Share of owned systems whose TurnBeforeColony is at most zero, plus shipPriorityBonus. For
    /// example, 3 of 4 such systems before the early-game turn limit gives 0.75 + 0.3 = 1.05.
    /// </summary>
    private float shipPriority;
    
    /// <summary>
    /// Reset to zero in BeginProcess and raised only while the turn is below
    /// earlyGameBonusTurnLimit.
    /// </summary>
    private float shipPriorityBonus;

    private Module colonizerModule;
     
    #region Registry Stuff

    /// <summary>
    /// These defaults hold until RefreshRegistryValues reads the personality registry, which uses
    /// the same fallback values.
    /// </summary>
    private float neutralRatioLimitForExtendedExpansion = 0.5f;

    private int limitExpansionFleets = 2;

    /// <summary>
    /// Owned systems within the first this-many positions of the ranked list are checked for
    /// invasion and flagged for commando support.
    /// </summary>
    private int rankLimitForCommando = 5;

    private float shipPriorityBonusEarlyGame = 0.3f;

    private int earlyGameBonusTurnLimit = 40;
    
    #endregion

    /// <summary>
    /// Expansion candidates sorted by descending expand score and rebuilt on every Process.
    /// GetNextExplorationTarget removes entries as it hands them out, so the list shrinks during a
    /// pass.
    /// </summary>
    private List<AIStarSystemSettings> starSystemScore = new List<AIStarSystemSettings>();
    
    /// <summary>
    /// Systems where this empire can attack an orbiting fleet, or that it can invade. The list is
    /// sent as one CommandoNeedAlert at the end of Process.
    /// </summary>
    private List<StarSystem> commandoRequired = new List<StarSystem>();


    public ExpansionMinister(AI_Master parent) : base(parent)
    {
        interior = Empire.DepartmentOfTheInterior;
        defense = Empire.DepartmentOfDefense;

        Diagnostics.Assert(null != interior);
        Diagnostics.Assert(null != defense);

       
        // The module is looked up once so the loop below, the hangar filter and the colonizer
        // design all compare against the same key.
        colonizerModule = _Datatables.GetDatatable<ModuleDatatable>().GetValue("ModuleColonization");

        for (int i = 0; i < defense.AvailableShipDesigns.Count; i++)
        {
            ShipDesign shipDesign = defense.AvailableShipDesigns[i];
            if (shipDesign.Modules.ContainsKey(colonizerModule))
            {
                colonizer = shipDesign;
                break;
            }
        }
    }

	#region Properties

    public override string Name
    {
        get
        {
            return "ExpansionMinister";
        }
    }

    public List<AIStarSystemSettings> WantedStarSystems
    {
        get
        {
            return starSystemScore;
        }
    }

	#endregion
	#region MinisterFleets Methods

    public override void Bind()
    {
        base.Bind();
        // New fleets reach AssignFleet through this event, so the handler must be removed in
        // Unbind.
        defense.FleetsCollectionChanged += Defense_FleetsCollectionChanged;  
    }

    public override IEnumerator BeginProcess()
    {
        yield return base.BeginProcess();
        // Cleared first so the bonus doesn't build up across turns.
        shipPriorityBonus = 0;
        IGameService gameService = _Services.GetService<IGameService>();
        if (gameService.GameInfo.Turn < this.earlyGameBonusTurnLimit)
        {
            shipPriorityBonus += this.shipPriorityBonusEarlyGame;
        }
    }

    public override IEnumerator Process()
    {
        yield return base.Process();
        // Both lists start empty each pass. commandoRequired is filled here from agent contexts
        // before ComputeSystemToExpand adds more.
        commandoRequired.Clear();
        starSystemScore.Clear();

        for (int i=0; i<FleetAgents.Count; i++)
        {
            if (null != FleetAgents[i].Context)
            {
                for (int j=0; j<FleetAgents[i].Context.OrbitingFleets.Count; j++)
                {
                    // The break stops after the first attackable fleet, so each agent adds its
                    // context at most once here.
                    if (DiplomaticStatusDatatableElement.CanAttackFleet(Empire, FleetAgents[i].Context.OrbitingFleets[j].Empire, FleetAgents[i].Context))
                    {
                        commandoRequired.Add(FleetAgents[i].Context);
                        break;
                    }
                }
            }
        }

        int colony = 0;
        for (int i=0; i<Empire.DepartmentOfTheInterior.StarSystems.Count; i++)
        {
            if (this.Empire.DepartmentOfTheInterior.StarSystems[i].TurnBeforeColony <= 0) colony++;
        }

        // Must run before UpdateFleetAgent, because ship requests copy this priority.
        shipPriority = (float)colony / (float)Empire.DepartmentOfTheInterior.StarSystems.Count + shipPriorityBonus;
        
        // Targets must be computed before the agents are updated, since the updates take their
        // destinations from starSystemScore.
        ComputeSystemToExpand();

        UpdateFleetAgent();

        if (commandoRequired.Count > 0)
        {
            // One alert carries every flagged system at once.
            Parent.AIBlackboard.AddMessage
                 (new AIMessage(this, AI_Master.Message.CommandoNeedAlert, AIMessage.AIMessageType.Alert, 1, 1, commandoRequired.ToArray()));
        }
    }

    public override void RefreshRegistryValues()
    {
        base.RefreshRegistryValues();
        // Each key falls back to the same value as its field initializer.
        this.neutralRatioLimitForExtendedExpansion = this.Empire.PersonalityController.GetRegistryValue(ExpansionMinisterRegistry + "NeutralRatioLimitForExtendedExpansion", 0.5f);
        this.limitExpansionFleets = this.Empire.PersonalityController.GetRegistryValue(ExpansionMinisterRegistry + "LimitExpansionFleets", 2);
        this.rankLimitForCommando = this.Empire.PersonalityController.GetRegistryValue(ExpansionMinisterRegistry + "RankLimitForCommando", 5);
        this.shipPriorityBonusEarlyGame = this.Empire.PersonalityController.GetRegistryValue(ExpansionMinisterRegistry + "ShipPriorityBonusEarlyGame", 0.3f);
        this.earlyGameBonusTurnLimit = this.Empire.PersonalityController.GetRegistryValue(ExpansionMinisterRegistry + "EarlyGameBonusTurnLimit", 40);
    }

    public override IEnumerator Tick()
    {
        for (int i = 0; i < FleetAgents.Count; i++)
        {
            // Agents whose fleet is gone are dropped, and the i-- keeps the element that shifts
            // into slot i from being skipped.
            if (null == FleetAgents[i].Fleet)
            {
                FleetAgents.RemoveAt(i);
                i--;
            }
            else
            {
                FleetAgents[i].Tick();
            }
        }
        yield break;
    }

    public override void Unbind()
    {
        base.Unbind();
        defense.FleetsCollectionChanged -= Defense_FleetsCollectionChanged;  
    }

    #endregion

    #region Events

    private void Defense_FleetsCollectionChanged(object sender, CollectionChangeEventArgs args)
    {
        // Only Fleet elements are handled; an Add assigns the fleet, a Remove unassigns it, and
        // other actions are ignored.
        if (args.Action == CollectionChangeAction.Add && args.Element is Fleet)
        {
            AssignFleet(args.Element as Fleet);
        }

        if (args.Action == CollectionChangeAction.Remove && args.Element is Fleet)
        {
            UnassignFleet(args.Element as Fleet);
        }
    }

	#endregion

    private bool IsAccessible(StarSystem system)
    {
        // A system qualifies only if this empire does not own it and any alliance member has
        // explored it. It is then rejected if any fleet agent already targets it, so two fleets
        // are never sent to the same system.
        if (system.Empire != Empire && system.ExplorationBits.AnyOn((BitField.Flag)Empire.AllianceBits.Bits))
        {
            for (int i = 0; i < FleetAgents.Count; i++)
            {
                if (FleetAgents[i].Context == system) return false;
            }
            return true;
        }
        return false;
    }

    private List<StarSystem> GetAccessibleSystems()
    {
        List<StarSystem> result = new List<StarSystem>();
        // Collects the neighbours of every owned system that pass IsAccessible, once each;
        // Contains keeps duplicates out when two owned systems share a neighbour.
        ReadOnlyCollection<StarSystem> systems = Empire.DepartmentOfTheInterior.StarSystems;
        for (int i=0; i<systems.Count; i++)
        {
            AIStarSystemSettings settings = systems[i].GetAISettings(Empire);
            
            for (int j=0; j<settings.Neighbours.Count; j++)
            {
                if (IsAccessible(settings.Neighbours[j]) && !result.Contains(settings.Neighbours[j]))
                {
                    result.Add(settings.Neighbours[j]);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Assign a fleet to the fleet agent collection.
    /// </summary>
    /// <param name="fleet"></param>
    private void AssignFleet(Fleet fleet)
    {
        // Untagged fleets are ignored. A tagged fleet gets an agent with no context, and when
        // targets exist it takes the next one from its orbit, which also removes that target from
        // the list.
        if (null != fleet.Tags && fleet.Tags.Contains(ExpansionTag))
        {
            FleetAgents.Add(new FleetAgent(fleet, null, FleetAgent.FleetBehaviors.ExpandTo));
            if (0 < starSystemScore.Count)
            {
                fleet.FleetAgent.Context = GetNextExplorationTarget(fleet.Orbit);
            }
        }
    }

    /// <summary>
    /// Unnassign a fleet from the fleet agent collection.
    /// </summary>
    /// <param name="fleet"></param>
    private void UnassignFleet(Fleet fleet)
    {
        // Removes the agent only when the fleet has one and it is in the collection.
        if (null != fleet.FleetAgent && FleetAgents.Remove(fleet.FleetAgent))
        {
        }
    }

    void ComputeSystemToExpand()
    {
        // Candidates are built, sorted and filtered in stages: owned systems are dropped, low
        // scores can trigger an extended search, assigned targets and non-positive scores are
        // removed, and guarded systems are handed to commando support.
        starSystemScore.Clear();
        List<StarSystem> accessibleSystems = GetAccessibleSystems();

        // No more system to explore nearby.
        if (accessibleSystems.Count == 0)
        {
            return;
        }

        for (int i = 0; i < accessibleSystems.Count; i++)
        {
            starSystemScore.Add(accessibleSystems[i].GetAISettings(Empire));
        }

        // The comparison is negated so the highest expand score comes first.
        starSystemScore.Sort((left, right) => -1 * left.CompareExpandScore(right));

        for (int i=0; i < starSystemScore.Count; i++)
        {
            // Systems owned by any empire are removed. Because i steps back after each removal,
            // the rank limit is measured on positions in the shrinking list, not on the original
            // ranks.
            if (null != starSystemScore[i].StarSystem.Empire)
            {
                // Protect slot for ennemy commando if needed.
                string error;
                if (i < rankLimitForCommando && Empire.DepartmentOfDefense.CanInvadeSystem(starSystemScore[i].StarSystem, out error) && !commandoRequired.Contains(starSystemScore[i].StarSystem))
                {
                    commandoRequired.Add(starSystemScore[i].StarSystem);
                }

                starSystemScore.RemoveAt(i);
                i--;
            }
        }

        // Sorting puts the best score first, so a non-positive top score means no candidate is
        // expandable yet. The best planets of all candidates are then sent as a technology
        // request.
        if (starSystemScore.Count > 0 && starSystemScore[0].ExpandScore<=0 )
        {
            List<Planet> bestPlanetToColonize = new List<Planet>();
            for (int i=0; i<starSystemScore.Count; i++)
            {
                if (null != starSystemScore[i].BestPlanetToColonize)
                {
                    bestPlanetToColonize.Add(starSystemScore[i].BestPlanetToColonize);
                }
            }

            if (bestPlanetToColonize.Count > 0)
            {
                Empire.EmpireAI.AIBlackboard.AddMessage
                     (new AIMessage(this, AI_Master.Message.ExpandTechnoNeedAlert, AIMessage.AIMessageType.Request, 2, 2, bestPlanetToColonize.ToArray()));
            }

            // Not possible to expand but still system neutral avalaibles.
            if (Empire.Galaxy.OverallNeutralPercent >= neutralRatioLimitForExtendedExpansion)
            {
                // Reached only when neutral systems make up at least the registry ratio. It adds
                // one more ring of accessible neighbours around the current candidates,
                // de-duplicated through accessibleSystems, and then sorts again.
                List<AIStarSystemSettings> extended = new List<AIStarSystemSettings>();
                for (int i = 0; i < starSystemScore.Count; i++)
                {
                    for (int j = 0; j < starSystemScore[i].Neighbours.Count; j++)
                    {
                        if (IsAccessible(starSystemScore[i].Neighbours[j]) && !accessibleSystems.Contains(starSystemScore[i].Neighbours[j]))
                        {
                            accessibleSystems.Add(starSystemScore[i].Neighbours[j]);
                            extended.Add(starSystemScore[i].Neighbours[j].GetAISettings(Empire));
                        }
                    }
                }

                starSystemScore.AddRange(extended);
                starSystemScore.Sort((left, right) => -1 * left.CompareExpandScore(right));
            }
        }

        for (int i = 0; i < FleetAgents.Count; i++)
        {
            // Targets already held by agents are dropped, unless the agent's destination is a
            // system this empire owns.
            if (null != FleetAgents[i].Context && FleetAgents[i].Context.Empire != Empire)
            {
                starSystemScore.RemoveAll(match => match.StarSystem == FleetAgents[i].Context);
            }
        }

        // Remove star system which cannot be expand.
        starSystemScore.RemoveAll(match => match.ExpandScore <= 0);


        // Reserve protection for commando
        for (int i=0; i<starSystemScore.Count; i++)
        {
            // A candidate guarded by an attackable fleet moves to commandoRequired. The break is
            // needed because after RemoveAt slot i holds a different system.
            for (int j=0; j < starSystemScore[i].StarSystem.OrbitingFleets.Count; ++j)
            {                
                if (DiplomaticStatusDatatableElement.CanAttackFleet(Empire, starSystemScore[i].StarSystem.OrbitingFleets[j].Empire, starSystemScore[i].StarSystem))
                {
                    if (!commandoRequired.Contains(starSystemScore[i].StarSystem))
                    {
                        commandoRequired.Add(starSystemScore[i].StarSystem);
                    }

                    starSystemScore.RemoveAt(i);
                    i--;
                    break;
                }
            }
        }
    }

    void UpdateFleetAgent()
    {       
        // With no targets, each agent is recalled or disbanded; otherwise each is retargeted, and
        // the retargeting uses up list entries.
        for (int i=0; i<FleetAgents.Count; i++)
        {
            // No system to expand, call back or disband the fleet agent.
            if (0 >= starSystemScore.Count)
            {
                UpdateFleetAgentWithoutSystemToExpand(FleetAgents[i]);
            }
            else
            {
                // Update fleet agent target.
                UpdateFleetAgent(FleetAgents[i]);
            }
        }

        // Get ship in production pipelines.
        List<Ship> spawningShips = new List<Ship>();
        // Spawn new fleet if avalaible system to expand is more than the number of existing fleet agent.
        int sysEnumerator = 0;
        // Counts the hangar colonizers handled, including those held back by a blockade. All
        // eligible ships of one system are handled before the loop condition is checked again, so
        // index can pass the target count.
        int index = 0;
        while (index < starSystemScore.Count && sysEnumerator < interior.StarSystems.Count)
        {
            spawningShips.Clear();
                        
            Ship[] ships = defense.GetHangarByStarSystem(interior.StarSystems[sysEnumerator]);
            if (null != ships && 0 < ships.Length)
            {
                for (int i = 0; i < ships.Length; ++i)
                {
                    // A ship is eligible if it is unlocked, has the colonization module, and is
                    // either untagged or tagged for expansion.
                    if (null != ships[i] && !ships[i].Locked && (null == ships[i].Tags || ships[i].Tags.IsNullOrEmpty ||  ships[i].Tags.Contains(ExpansionTag)) && ships[i].ShipDesign.Modules.ContainsKey(colonizerModule))
                    {
                        spawningShips.Add(ships[i]);
                    }
                }
            }
            
            sysEnumerator++;
                 
            for (int i = 0; i < spawningShips.Count; i++)
            {
                // A blockaded ship is not launched, but index still counts it, so no replacement
                // is requested for it.
                if (!spawningShips[i].StarSystem.IsUnderBlocus)
                {
                    // Each ship becomes its own tagged fleet, which AssignFleet can then adopt
                    // through the collection event.
                    defense.OrderCreateFleetFromHangar("ExpansionFleet", spawningShips[i].StarSystem, new Ship[] { spawningShips[i] }, new Tags(ExpansionTag));
                }
                index++;
            }
        }

        // Not enough fleets, request new ship creation.
        if (index < starSystemScore.Count)
        {
            List<EconomyMinister.ShipRequest> shipsRequests = new List<EconomyMinister.ShipRequest>();
            // Requests cover the targets not matched by hangar ships, up to limitExpansionFleets.
            // For example, 5 targets with 1 ship found gives min(4, 2) = 2 requests.
            for (int i= Mathf.Min((starSystemScore.Count - index), this.limitExpansionFleets); i>0; i--)
            {
                EconomyMinister.ShipRequest request = new EconomyMinister.ShipRequest();
                request.ShipDesign = colonizer;
                request.Priority = shipPriority;
                request.NeedSafeSystem = true;
                request.ShipTags = new Tags(ExpansionTag);
                shipsRequests.Add(request);
            }

            Parent.AIBlackboard.AddMessage
                (new AIMessage(this, AI_Master.Message.ExpandShipNeedAlert, AIMessage.AIMessageType.Alert, 1, 1, shipsRequests.ToArray()));
        }
    }

    void UpdateFleetAgent(FleetAgent fleetAgent)
    {
        // An agent without a destination gets the next target from where it orbits.
        if (null == fleetAgent.Context)
        {
            // Find new system to expand.
            ExpandTo(fleetAgent, GetNextExplorationTarget(fleetAgent.Fleet.Orbit));
        }
        else
        {
            // Whether the fleet has arrived or is still moving, it is retargeted only when its
            // destination is no longer colonizable. A moving fleet searches from the end of its
            // current movement when it has no orbit.
            if (fleetAgent.Context == fleetAgent.Fleet.Orbit)
            {
                // Destination is reached, check if still valid.
                if (!CanColonizeSystem(fleetAgent.Context))
                {
                    // Find new system to expand.
                    ExpandTo(fleetAgent, GetNextExplorationTarget(fleetAgent.Fleet.Orbit));
                }
            }
            else
            {
                // Destination is not reached, check if to halt fleet agent.
                if (!CanColonizeSystem(fleetAgent.Context))
                {
                    // Find new system to expand.
                    ExpandTo(fleetAgent, GetNextExplorationTarget(fleetAgent.Fleet.Orbit ?? fleetAgent.Fleet.Path.CurrentMovement.End));
                }
            }
        }        
    }

    /// <summary>
    /// An idle agent is disbanded if more than 70% of the galaxy is colonized or it sits in an
    /// owned system; otherwise it returns home. An agent that has arrived at a system now owned by
    /// this empire is disbanded.
    /// </summary>
    void UpdateFleetAgentWithoutSystemToExpand(FleetAgent fleetAgent)
    {
        // FleetAgent is empty.
        if (null == fleetAgent.Context)
        {
            // Galaxy is mostly colonized so disband.
            if (Empire.Galaxy.ColonizationPercent > 0.7f)
            {
                defense.OrderDisbandFleet(fleetAgent.Fleet);
            }
            else
            {
                // Check if we are in our own system.
                if (fleetAgent.Fleet.Orbit.Empire == Empire)
                {
                    defense.OrderDisbandFleet(fleetAgent.Fleet);
                }
                else
                {
                    ComeBack(fleetAgent);
                }
            }
        }
        else
        {
            // Destination is reached, check if still valid.
            if (fleetAgent.Context == fleetAgent.Fleet.Orbit)
            {                
                if (fleetAgent.Context.Empire == Empire)
                {
                    defense.OrderDisbandFleet(fleetAgent.Fleet);
                }
                else if (!CanColonizeSystem(fleetAgent.Context))
                {
                    ComeBack(fleetAgent);
                }
            }
            else
            {
                // Destination is not reached, check if to halt fleet agent.
                if (!CanColonizeSystem(fleetAgent.Context))
                {
                    ComeBack(fleetAgent);
                }
            }
        }        
    }

    void ComeBack(FleetAgent fleetAgent)
    {
        IPathFindingService pathFindingService = _Services.GetService<IPathFindingService>();
        List<StarSystem> home = new List<StarSystem>(interior.StarSystems);
        // Sorts owned systems by path distance to the fleet's current position and sends the fleet
        // to the closest; this throws if the empire owns no system.
        home.Sort
            (
                (left, right) =>
                {
                    // Distance is measured from the orbit, or from the end of the current movement
                    // when the fleet is in transit.
                    float lDist = pathFindingService.GetDistance(left, fleetAgent.Fleet.Orbit ?? fleetAgent.Fleet.Path.CurrentMovement.End);
                    float rDist = pathFindingService.GetDistance(right, fleetAgent.Fleet.Orbit ?? fleetAgent.Fleet.Path.CurrentMovement.End);
                    return lDist.CompareTo(rDist);
                }
            );
        // Taking fleet back home to obtain orders.
        fleetAgent.Context = home[0];
        // Reach sends the fleet to the nearest owned system; the ExpandTo behaviour is restored
        // only by a later ExpandTo call.
        fleetAgent.FleetBehavior = FleetAgent.FleetBehaviors.Reach;
    }

    void ExpandTo(FleetAgent fleetAgent, StarSystem context)
    {
        // Replaces both the destination and the behaviour, which also undoes an earlier ComeBack.
        fleetAgent.Context = context;
        fleetAgent.FleetBehavior = FleetAgent.FleetBehaviors.ExpandTo;
    }

    bool CanColonizeSystem(StarSystem starSystem)
    {
        // Colonizable means unowned and either not influenced by any empire or most influenced by
        // this one.
        return null == starSystem.Empire && (null == starSystem.HighestInfluentEmpire || starSystem.HighestInfluentEmpire == Empire);
    }

    StarSystem GetNextExplorationTarget(StarSystem currentOrbit)
    {
        // Prefers a neighbour of the current orbit that is still a candidate, matched by Index and
        // tried in neighbour order rather than by score. Otherwise it takes the top-ranked entry.
        // The chosen entry is removed so no other agent receives it.
        AIStarSystemSettings setting = currentOrbit.GetAISettings(Empire);
        AIStarSystemSettings selectedTarget = null;

        // Trying to find system targets in our neighbourhood.
        for (int i=0; i < setting.Neighbours.Count; ++i)
        {
            selectedTarget = starSystemScore.Find(targetSetting => targetSetting.StarSystem.Index == setting.Neighbours[i].Index);
            // Target find, breaking loop.
            if (null != selectedTarget)
            {
                starSystemScore.Remove(selectedTarget);
                break;
            }
        }

        // Not found, ok we have no choice.
        if (null == selectedTarget)
        {
            // With an empty list this indexing throws, which is why AssignFleet checks the count
            // before calling.
            selectedTarget = starSystemScore[0];
            starSystemScore.RemoveAt(0);
        }

        return selectedTarget.StarSystem;
    }
}
