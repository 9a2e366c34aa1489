/*
 * Runs a per-empire AI minister that keeps a small set of scouting fleets moving toward unexplored
 * star systems. Each turn, BeginProcess rebuilds the shared target lists, refreshes scout-capable
 * designs when an event has flagged them, turns hangar ships into exploration fleets, and posts a
 * blackboard request for more ships when the empire is below its fleet cap. Tick then walks every
 * fleet agent and gives each a target through ChooseDestination, so that no two exploring agents
 * share one. ChooseDestination removes the targets it hands out from neighboursToExplore, so that
 * list is shared state between the turn pass and the tick pass. Defense events keep the agent list
 * and the design flag in step between Bind and Unbind.
 */
using System;

using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;


using UnityEngine;

using Hashtable = System.Collections.Hashtable;


public class ExplorationMinister : MinisterFleets
{

    /// <summary>
    /// Prefix for personality registry keys; RefreshRegistryValues appends the setting name to it.
    /// </summary>
    private const string ExplorationMinisterRegistry = "/Game/AI/Ministers/ExplorationMinister/";

    /// <summary>
    /// Tag placed on ships, fleets and ship requests; AssignFleet only adopts fleets that carry it.
    /// </summary>
    public const string ExplorationTag = "Exploration";
    
    private DepartmentOfTheInterior interior;
    private DepartmentOfDefense defense;

    /// <summary>
    /// Targets already claimed by an exploring agent during the current UpdateFleetAgent pass;
    /// cleared at the start of each pass.
    /// </summary>
    private List<StarSystem> systemTargeted = new List<StarSystem>();

    //contains all the neighbour system of discovered system that have not been explored by our empire
    private List<StarSystem> neighboursToExplore = new List<StarSystem>();

    //contains all the neighbour system of our discovered system that have been discovered by other empires
    private List<Minister.StarSystemHolder> neutralNeighbours = new List<Minister.StarSystemHolder>();

    /// <summary>
    /// Candidate destination with a score and a gathering system; CommandPointNeeded starts at 1
    /// and GatheringShipLists starts empty, while ShipList starts null.
    /// </summary>
    private struct ExplorationTarget
    {
        public StarSystem TargetSystem;
        public StarSystem GatheringSystem;

        public float Score;
        public float CommandPointNeeded;
        public List<Ship> ShipList;
        public List<List<Ship>> GatheringShipLists;

        public ExplorationTarget(StarSystem targetSystem, StarSystem gatheringSystem, float score)
        {
            this.TargetSystem = targetSystem;
            this.GatheringSystem = gatheringSystem;
            this.Score = score;

            this.CommandPointNeeded = 1.0f;
            this.ShipList = null;
            this.GatheringShipLists = new List<List<Ship>>();
        }
    }

    /// <summary>
    /// Orders targets by descending Score, so a score of 3 sorts before a score of 1; equal scores
    /// return 0.
    /// </summary>
    private class ExplorationTargetComparer : IComparer<ExplorationTarget> {
        int IComparer<ExplorationTarget>.Compare(ExplorationTarget a, ExplorationTarget b)
        {
            if (a.Score > b.Score)
                return -1;
            if (a.Score < b.Score)
                return 1;
            return 0;
        }
    }
    private List<Ship> shipsAvailable;
    /// <summary>
    /// Designs with a scout or engine support module and no colonization module, cheapest first;
    /// rebuilt by UpdateExplorationShipDesign and drawn from at random by AskSomeExplorationShips.
    /// </summary>
    private List<ShipDesign> shipDesigns = new List<ShipDesign>();
    /// <summary>
    /// Set by the design collection event and cleared after the rebuild, so the list is only
    /// rebuilt after that event has fired.
    /// </summary>
    private bool needShipDesignUpdate;
    /// <summary>
    /// Priority stamped on each ship request; BeginProcess resets it from Priority and
    /// ComputeExplorationList may raise or halve it.
    /// </summary>
    private float shipPriority = 0.8f;
    /// <summary>
    /// Bonus attached to the movement research alert; RefreshRegistryValues replaces it, falling
    /// back to 5 when the key is absent.
    /// </summary>
    private float maxMovementScienceBonus = 10f;

    /// <summary>
    /// Command points each exploration fleet should reach, capped by the empire's maximum in
    /// CreateNewExplorationFleets.
    /// </summary>
    private float recommendedExplorationCommandPointPerFleet = 1f;

    public ExplorationMinister(AI_Master parent) : base(parent)
    {
        // Both departments are cached here and used by every later pass, and the event handlers
        // are attached to this defense instance.
        this.interior = this.Empire.DepartmentOfTheInterior;
        this.defense = this.Empire.DepartmentOfDefense;

        Diagnostics.Assert(interior != null);
        Diagnostics.Assert(defense != null);

        if (this.Empire.SimulationObject.Tags.Contains("TraitEconomy07Norm1"))
            shipPriority = 1.0f;
    }

    public override string Name
    {
        get
        {
            return "ExplorationMinister";
        }
    }


    public override void Bind()
    {
        base.Bind();

        // Design changes only raise a flag, while fleet additions and removals update the agent
        // list immediately.
        defense.AvailableShipDesignsCollectionChanged += this.Defense_AvailableShipDesignsCollectionChanged;
        defense.FleetsCollectionChanged += this.Defense_FleetsCollectionChanged;
    }
    public override IEnumerator BeginProcess()
    {
        yield return base.BeginProcess();

        // Reset before ComputeExplorationList, which adjusts this value for the no-agent and
        // at-war cases.
        shipPriority = Priority;

        ComputeExplorationList();
        if (needShipDesignUpdate)
            UpdateExplorationShipDesign();


        // Fleets ordered this turn are passed on so the ship request counts them alongside the
        // existing agents.
        int newFleets = CreateNewExplorationFleets();
        AskSomeExplorationShips(newFleets);
    }
    public override void RefreshRegistryValues()
    {
        base.RefreshRegistryValues();

        // Falls back to 5 when the personality registry has no value.
        maxMovementScienceBonus = (float)this.Empire.PersonalityController.GetRegistryValue<float>(
            ExplorationMinisterRegistry + "MaxMovementScienceBonus",
            5f);
    }

    public override IEnumerator Tick()
    {
        yield return base.Tick();

        // Runs every tick, so targets are reassigned as soon as fleets arrive or paths close.
        UpdateFleetAgent();
    }
    public override void Unbind()
    {
        base.Unbind();

        // Detaches the same handlers that Bind attached.
        defense.AvailableShipDesignsCollectionChanged -= this.Defense_AvailableShipDesignsCollectionChanged;
        defense.FleetsCollectionChanged -= this.Defense_FleetsCollectionChanged;
    }
    /// <summary>
    /// Find neighbour of explored system that for this empire have not been explored
    /// </summary>
    private void ComputeExplorationList()
    {
        // Walks every neighbour of every owned system. Neighbours without this empire's
        // exploration bit become candidates, and neighbours with the bit that another empire owns
        // become fallback targets.
        IPathFindingService pathfinding = Services.GetService<IPathFindingService>();
        PathFindingManager.FleetParameters fleetParameter = new PathFindingManager.FleetParameters(this.Empire);

        neighboursToExplore.Clear();
        neutralNeighbours.Clear();

        for (int i = 0; i < interior.StarSystems.Count; i++)
        {
            AIStarSystemSettings aiSystemSetting = interior.StarSystems[i].GetAISettings(this.Empire);

            for (int j = 0; j < aiSystemSetting.Neighbours.Count; j++)
            {
                // A neighbour with this empire's bit is never added to neighboursToExplore; it
                // only goes to neutralNeighbours when another empire owns it and game rules
                // authorize the path.
                if (aiSystemSetting.Neighbours[j].ExplorationBits.AnyOn(this.Empire.Bit))
                {
                    if ((object)aiSystemSetting.Neighbours[j].Empire != (object)this.Empire && pathfinding.IsSystemAuthorized(fleetParameter, aiSystemSetting.Neighbours[j], PathMethod.GameRules))
                    {
                        // Two owned systems can share a neighbour, so the lookup by system keeps
                        // each entry single; its desire score is computed with a distance term of
                        // 0.
                        if (neutralNeighbours.Find(target => target.StarSystem == aiSystemSetting.Neighbours[j]) == null)
                            neutralNeighbours.Add(this.Empire.DepartmentOfTheInterior.GetStarSystemExploreDesireScore(aiSystemSetting.Neighbours[j], 0f));
                    }
                    continue;
                }

                // Keeps the list unique for the same shared-neighbour reason.
                if (neighboursToExplore.Contains(aiSystemSetting.Neighbours[j]))
                    continue;

                neighboursToExplore.Add(aiSystemSetting.Neighbours[j]);
            }
        }

        // With no unexplored neighbour, the visible systems are scanned for any unexplored system
        // with a finite path from an owned system; a path length of 42 is below infinity and ends
        // the scan. This only decides whether the alert below is sent, and neighboursToExplore
        // stays empty.
        bool thereIsNeighbourToExplore = neighboursToExplore.Count > 0;
        if (!thereIsNeighbourToExplore)
        {
            List<StarSystem> list = interior.GetVisibleStarSystems();
            StarSystem system = null;
            for (int i = 0; i < list.Count; i++)
            {
                system = list[i];
                if (system.ExplorationBits.AnyOn(this.Empire.Bit))
                    continue;

                float minDistance = float.PositiveInfinity;

                for (int j = 0; j < interior.StarSystems.Count; j++)
                {
                    float distance = pathfinding.FindPathLength(this.Empire, interior.StarSystems[j], system, PathMethod.GameRules);
                    if (distance < minDistance)
                    {
                        thereIsNeighbourToExplore = true;
                        break;
                    }
                }

                if (thereIsNeighbourToExplore)
                    break;
            }
        }

        // With nothing reachable left to explore, asks for movement research through a blackboard
        // alert carrying the bonus.
        if (!thereIsNeighbourToExplore)
        {
            ScienceMinister.TechnoOrientation technoMovement = new ScienceMinister.TechnoOrientation();
            technoMovement.AIParameterName = "Movement";
            technoMovement.Bonus = maxMovementScienceBonus;

            Parent.AIBlackboard.AddMessage(new AIMessage(this,
                                                         AI_Master.Message.ExplorationTechnoNeedAlert,
                                                         AIMessage.AIMessageType.Alert,
                                                         1,
                                                         1,
                                                         technoMovement));

        }
        else
        {
            // Having no agents at all raises the request priority to 1, and any war halves it
            // afterwards; with Priority 0.8 and existing agents, a war gives 0.4, while no agents
            // and a war give 0.5.
            if (this.FleetAgents.Count == 0)
                shipPriority = 1f;

            //less priority when empire is in war
            if (this.Empire.DepartmentOfForeignAffairs.GetWars().Count != 0)
                shipPriority *= 0.5f;
 
        }



    }
    private void UpdateExplorationShipDesign()
    {
        // Colonization designs are skipped here by module key, and IsExplorationReady also rejects
        // them by module name.
        Module colonizationModule = Datatables.GetDatatable<ModuleDatatable>().GetValue("ModuleColonization");
        shipDesigns.Clear();

        for (int i = 0; i < defense.AvailableShipDesigns.Count; i++)
        {
            ShipDesign shipDesign = defense.AvailableShipDesigns[i];

            if (shipDesign.Modules.ContainsKey(colonizationModule))
                continue;

            if (IsExplorationReady(shipDesign))
                shipDesigns.Add(shipDesign);
        }
        // Every kept design has already passed IsExplorationReady, so in practice the order comes
        // down to ascending Cost.
        shipDesigns.Sort((left, right) =>
        {
            bool leftIsExploration = IsExplorationReady(left);
            bool rightIsExploration = IsExplorationReady(right);

            if (leftIsExploration && !rightIsExploration)
                return -1;//left is better

            if (!leftIsExploration && rightIsExploration)
                return 1;//right is better

            //pick the cheapest design
            return left.Cost.CompareTo(right.Cost);
        });

        needShipDesignUpdate = false;
    }


    private void Defense_AvailableShipDesignsCollectionChanged(object sender, CollectionChangeEventArgs e)
    {
        // The rebuild is deferred to the next BeginProcess, so several changes within a turn cost
        // one rebuild.
        needShipDesignUpdate = true;
    }

    private void Defense_FleetsCollectionChanged(object sender, CollectionChangeEventArgs args)
    {
        // Only Add and Remove of a Fleet are handled; other actions and element types are ignored.
        if (args.Action == CollectionChangeAction.Add && args.Element is Fleet)
            AssignFleet(args.Element as Fleet);

        else if (args.Action == CollectionChangeAction.Remove && args.Element is Fleet)
            UnassignFleet(args.Element as Fleet);
    }
    /// <summary>
    /// Add fleet to our fleet agent list
    /// </summary>
    /// <param name="fleet"></param>
    private void AssignFleet(Fleet fleet)
    {
        // Untagged fleets are left to other ministers. A new agent starts with no target, and
        // ChooseDestination then writes one through fleet.FleetAgent; if it finds none,
        // UpdateFleetAgent retries on later ticks.
        if (fleet.Tags != null && fleet.Tags.Contains(ExplorationTag))
        {
            this.FleetAgents.Add(new FleetAgent(fleet, null, FleetAgent.FleetBehaviors.Explore));

            ChooseDestination(fleet);
        }

    }
    private void UnassignFleet(Fleet fleet)
    {
        // Fleets without an agent are ignored, and the result of Remove is not used.
        if (fleet.FleetAgent != null)
        {
            if (this.FleetAgents.Remove(fleet.FleetAgent))
            {
            }
        }
     }

    private void UpdateFleetAgent()
    {
        IPathFindingService pathfinding = Services.GetService<IPathFindingService>();
        // Two passes follow. The first removes targets already held by exploring agents from
        // neighboursToExplore so ChooseDestination cannot hand them out again. The second walks
        // the list backwards so that RemoveAt(i) never shifts agents that have not been visited
        // yet.
        systemTargeted.Clear();

        for (int i = FleetAgents.Count - 1; i >= 0; i--)
        {
            if ((FleetAgents[i].FleetBehavior == FleetAgent.FleetBehaviors.Explore) && (FleetAgents[i].Context != null))
                this.neighboursToExplore.Remove(FleetAgents[i].Context);
        }

        for (int i = (FleetAgents.Count - 1); i >= 0; i--)
        {
            if (FleetAgents[i].Fleet == null)
                continue;

            Diagnostics.Assert(FleetAgents[i] != null);

            // Scar agents choose a destination again on every tick, and a successful choice
            // switches them to Explore; with nowhere to go, the fleet is disbanded and its agent
            // dropped.
            if (FleetAgents[i].FleetBehavior == FleetAgent.FleetBehaviors.Scar)
            {
                if (!ChooseDestination(FleetAgents[i].Fleet))
                {
                    Diagnostics.Assert(FleetAgents[i].Fleet != null);
                    Diagnostics.Assert(FleetAgents[i].Fleet.Orbit != null);
                    defense.OrderDisbandFleet(FleetAgents[i].Fleet);
                    FleetAgents.RemoveAt(i);
                }
            }
            else if (FleetAgents[i].FleetBehavior == FleetAgent.FleetBehaviors.Explore)
            {
                // An exploring agent with no target retries; on failure it falls back to Reach
                // toward the first owned system, which assumes the empire owns at least one
                // system.
                if (FleetAgents[i].Context == null)
                {
                    if (!ChooseDestination(FleetAgents[i].Fleet))
                    {
                        FleetAgents[i].FleetBehavior = FleetAgent.FleetBehaviors.Reach;
                        FleetAgents[i].Context = interior.StarSystems[0];
                    }
                }
                else if((FleetAgents[i].Fleet.Orbit != null) 
                            && float.IsInfinity(pathfinding.FindPathLength(this.Empire, FleetAgents[i].Fleet.Orbit, FleetAgents[i].Context, PathMethod.GameRules)))
                {
                    if (!ChooseDestination(FleetAgents[i].Fleet))
                    {
                        this.Empire.DepartmentOfDefense.OrderDisbandFleet(FleetAgents[i].Fleet);
                        FleetAgents.RemoveAt(i);
                        continue;
                    }
                }

                Diagnostics.Assert(FleetAgents[i].Context != null);
                // Runs at most once because of the final break. If an earlier agent in this pass
                // already claimed the target, a new choice is kept only when it differs from the
                // old one; otherwise, including when ChooseDestination returns the same neighbour,
                // the agent falls back to Reach toward the first owned system.
                while (systemTargeted.Contains(FleetAgents[i].Context))
                {
                    StarSystem oldTarget = FleetAgents[i].Context;

                    if (ChooseDestination(FleetAgents[i].Fleet))
                    {
                        if (oldTarget != FleetAgents[i].Context)
                            break;
                    }
                        
                    FleetAgents[i].FleetBehavior = FleetAgent.FleetBehaviors.Reach;
                    FleetAgents[i].Context = interior.StarSystems[0];
                    break;
                }

                // Only exploring agents claim targets, so several Reach fallbacks can share the
                // first owned system.
                if (FleetAgents[i].FleetBehavior == FleetAgent.FleetBehaviors.Explore)
                {
                    systemTargeted.Add(FleetAgents[i].Context);
                }
            }

        }
    }
    private int CreateNewExplorationFleets()
    {
        // The threshold is the smaller of the empire maximum and the recommended value, so a
        // maximum of 0.5 gives a threshold of 0.5.
        float maxCmdPoint = this.Empire.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
        float commandPoint = Mathf.Min(maxCmdPoint, recommendedExplorationCommandPointPerFleet);

        int fleetCreated = 0;

        // create new fleet from hurried ship in each docked hangar
        for (int i = 0; i < this.Empire.DepartmentOfTheInterior.StarSystems.Count; i++)
        {
            // In each owned system's hangar, unlocked ships that are already tagged, or untagged
            // and scout-ready, are gathered. A fleet order is issued whenever their command points
            // reach the threshold, and leftovers form one final fleet. With a threshold of 1 and
            // three 0.5-point ships, ships one and two form a fleet and ship three forms another.
            Ship[] hangar = this.Empire.DepartmentOfDefense.GetHangarByStarSystem(this.Empire.DepartmentOfTheInterior.StarSystems[i].Index);

            if (hangar != null && hangar.Length > 0)
            {
                List<Ship> selectedShips = new List<Ship>();
                float currentCommandPoint = 0;
                for (int j = 0; j < hangar.Length; j++)
                {
                    if (hangar[j] == null)
                        continue;

                    if (hangar[j].Locked)
                        continue;

                    if (hangar[j].Tags != null && hangar[j].Tags.Contains(ExplorationTag))
                    {
                        selectedShips.Add(hangar[j]);
                        currentCommandPoint += hangar[j].GetPropertyValue(SimulationObjectProperties.CommandPoint);
                    }
                    else if (hangar[j].Tags == null || hangar[j].Tags.IsNullOrEmpty)
                    {
                        if (IsExplorationReady(hangar[j].ShipDesign))
                        {
                            // The tag is added before the order so the ship is recognised as
                            // exploration on later passes.
                            hangar[j].Tags.AddTag(ExplorationTag);
                            selectedShips.Add(hangar[j]);
                            currentCommandPoint += hangar[j].GetPropertyValue(SimulationObjectProperties.CommandPoint);
                        }
                    }

                    if (currentCommandPoint >= commandPoint)
                    {
                        defense.OrderCreateFleetFromHangar(ExplorationTag,
                            this.Empire.DepartmentOfTheInterior.StarSystems[i], selectedShips.ToArray(),
                            new Tags(ExplorationTag));

                        currentCommandPoint = 0f;
                        selectedShips.Clear();
                        fleetCreated++;
                    }
                }

                if (selectedShips.Count > 0)
                {
                    defense.OrderCreateFleetFromHangar(ExplorationTag,
                                this.Empire.DepartmentOfTheInterior.StarSystems[i], selectedShips.ToArray(),
                                new Tags(ExplorationTag));

                    currentCommandPoint = 0f;
                    selectedShips.Clear();
                    fleetCreated++;
                }
            }
        }

        // Counts fleet orders issued, not ships moved.
        return fleetCreated;
    }
    private void AskSomeExplorationShips(int newFleet)
    {
        // Without a candidate design, nothing can be requested.
        if (shipDesigns.Count == 0)
            return;

        // The fleet cap is 2, or 3 with the trait tag.
        int maxExplorationFleet = 2;
        if (this.Empire.SimulationObject.Tags.Contains("TraitEconomy07Norm1"))
            maxExplorationFleet++;
        newFleet += FleetAgents.Count;

        if (newFleet < maxExplorationFleet)
        {
            // The shortfall in fleets becomes command points to fill. With a cap of 2, no new
            // fleets and one agent, 1 point is needed; designs with 0.5-point hulls then produce
            // two requests. Designs are picked at random and may repeat.
            float totalCommandPoint = (maxExplorationFleet - newFleet) * recommendedExplorationCommandPointPerFleet;
            List<EconomyMinister.ShipRequest> shipsRequested = new List<EconomyMinister.ShipRequest>();

            while (totalCommandPoint > 0f)
            {
                int indexShip = UnityEngine.Random.Range(0, shipDesigns.Count);
                ShipDesign chosenDesign = shipDesigns[indexShip];

                totalCommandPoint -= chosenDesign.Hull.CommandPoint;

                EconomyMinister.ShipRequest shipRequest = new EconomyMinister.ShipRequest();
                shipRequest.ShipDesign = chosenDesign;
                shipRequest.Priority = shipPriority;
                // Each request carries the exploration tag so the built ship is gathered by
                // CreateNewExplorationFleets.
                shipRequest.NeedSafeSystem = true;
                shipRequest.ShipTags = new Tags(ExplorationTag);

                shipsRequested.Add(shipRequest);
            }

            // All requests go in one alert, so the blackboard receives at most one exploration
            // ship message per turn.
            Parent.AIBlackboard.AddMessage(new AIMessage(this,
                                                         AI_Master.Message.ExplorationShipNeedAlert,
                                                         AIMessage.AIMessageType.Alert,
                                                         1,
                                                         1,
                                                         shipsRequested.ToArray()));
        }



    }


    private bool IsExplorationReady(ShipDesign shipDesign)
    {
        // A design qualifies when any module has the scout or engine support category, but any
        // module named for colonization disqualifies it at once, whatever else it carries.
        bool hasSupportModuleScout = false;

        foreach (KeyValuePair<Module, int> design in shipDesign.Modules)
        {
            if (design.Key.Name == "ModuleColonization")
                return false;

            if (design.Key.Category == "SupportModuleScout"
                || design.Key.Category == "SupportModuleEngine")
            {
                hasSupportModuleScout = true;
            }
        }

        return hasSupportModuleScout;
    }



    private void SortByPosition(StarSystem orbit, List<StarSystem> starSystems)
    {
        // Sorts nearest first by GetDistance from the orbit; reachability is checked separately by
        // FindPathLength in ChooseDestination.
        IPathFindingService pathFindingService = Services.GetService<IPathFindingService>();

        starSystems.Sort(delegate (StarSystem left, StarSystem right)
        {
            float leftDistance = pathFindingService.GetDistance(orbit, left);
            float rightDistance = pathFindingService.GetDistance(orbit, right);

            return leftDistance.CompareTo(rightDistance);
        });
    }
    private void SortByPosition(StarSystem orbit, List<ExplorationTarget> explorationTargets)
    {
        // Same ordering as the overload above, keyed on each target's TargetSystem.
        IPathFindingService pathFindingService = Services.GetService<IPathFindingService>();

        explorationTargets.Sort(delegate (ExplorationTarget left, ExplorationTarget right)
        {
            float leftDistance = pathFindingService.GetDistance(orbit, left.TargetSystem);
            float rightDistance = pathFindingService.GetDistance(orbit, right.TargetSystem);

            return leftDistance.CompareTo(rightDistance);
        });
    }
    /// <summary>
    /// Find a new destination for a fleet
    /// </summary>
    /// <param name="fleet"></param>
    /// <returns></returns>
    private bool ChooseDestination(Fleet fleet)
    {
        // Starts from the orbit or, while moving, from the end of the current movement, and
        // returns false when neither exists. It then tries three sources in turn: the nearest
        // reachable unexplored neighbour, the best-scored authorized neighbour of the start that
        // this empire does not own, and the best neutral neighbour.
        IPathFindingService pathFindingService = Services.GetService<IPathFindingService>();
        StarSystem orbit = fleet.Orbit;
        if (orbit == null)
        {
            if ((fleet.Path == null) || (fleet.Path.CurrentMovement == null))
                return false;

            orbit = fleet.Path.CurrentMovement.End;
        }

        if (neighboursToExplore.Count > 0)
        {
            SortByPosition(orbit, neighboursToExplore);
            for (int i = 0; i < neighboursToExplore.Count; ++i)
            {
                if (!float.IsInfinity(pathFindingService.FindPathLength(fleet.Empire, orbit, neighboursToExplore[i], PathMethod.GameRules)))
                {
                    // The chosen system is removed from the shared list so that no other fleet
                    // receives it from this source.
                    fleet.FleetAgent.Context = neighboursToExplore[i];
                    fleet.FleetAgent.FleetBehavior = FleetAgent.FleetBehaviors.Explore;
                    neighboursToExplore.RemoveAt(i);
                    return true;
                }
            }
        }

        List<StarSystem> neighbours = fleet.Empire.DepartmentOfTheInterior.GetStarSystemNeighbours(orbit);
        List<Minister.StarSystemHolder> explorations = new List<Minister.StarSystemHolder>();
        PathFindingManager.FleetParameters fleetParameters = new PathFindingManager.FleetParameters(fleet);
        foreach (StarSystem neighbour in neighbours)
        {
            if ((object)neighbour.Empire != (object)this.Empire && pathFindingService.IsSystemAuthorized(fleetParameters, neighbour, PathMethod.GameRules))
            {
                // The path length is scaled by 0.01 before it goes into the desire score, so a
                // length of 300 passes 3.
                float distance = pathFindingService.FindPathLength(fleet.Empire, orbit, neighbour, PathMethod.GameRules);
                explorations.Add(fleet.Empire.DepartmentOfTheInterior.GetStarSystemExploreDesireScore(neighbour, distance * 0.01f));
            }
         }

        if (explorations.Count > 0)
        {
            explorations.Sort(delegate(Minister.StarSystemHolder left, Minister.StarSystemHolder right)
                              {
                                  // Negating CompareTo sorts the scores from highest to lowest.
                                  return -1 * left.Score.CompareTo(right.Score);
                              });

            fleet.FleetAgent.Context = explorations[0].StarSystem;
            fleet.FleetAgent.FleetBehavior = FleetAgent.FleetBehaviors.Explore;
            return true;
        }

        if (neutralNeighbours.Count > 0)
        {
            neutralNeighbours.Sort(delegate (Minister.StarSystemHolder left, Minister.StarSystemHolder right)
            {
                return -1 * left.Score.CompareTo(right.Score);
            });

            // Neutral neighbours are not removed when chosen, so several fleets can pick the same
            // one; UpdateFleetAgent's systemTargeted check then redirects the later ones.
            fleet.FleetAgent.Context = neutralNeighbours[0].StarSystem;
            fleet.FleetAgent.FleetBehavior = FleetAgent.FleetBehaviors.Explore;
            return true;
        }

        // False lets callers disband the fleet or fall back to Reach.
        return false;
    }

}
