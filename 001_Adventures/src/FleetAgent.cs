/*
 * Runs one fleet's AI through a behavior tree that is rebuilt per agent and ticked each turn. A
 * common root runs a precondition, then a flee branch, then the subtree chosen by FleetBehavior,
 * and falls back to an idle action when that fails. FleetBehavior and Context (the target star
 * system) are shared state that the leaf actions both read and rewrite, so one tick can switch the
 * fleet to Idle or give it a new destination for the next tick. Leaf actions act only by issuing
 * orders through the empire's transportation, defense and interior departments. An agent is saved
 * and restored as one XML element holding its behavior, context index and fleet index.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;


/// <summary>
/// Subclasses may override the virtual leaf actions and InitializeTree. The private subtree
/// builders fill specializedTrees by behavior index.
/// </summary>
public class FleetAgent
{
    /// <summary>
    /// Root of the tree built in InitializeTree. Tick resets and ticks it every turn, and it
    /// reaches the per-behavior subtree only through SpecializationTreeAction.
    /// </summary>
    private TreeNode fleetTree;
    /// <summary>
    /// Indexed by (int)FleetBehavior and sized to the enum's member count. Slots for
    /// AtRalliementPoint, Scar and None are never assigned and stay null, so
    /// SpecializationTreeAction fails for those behaviors.
    /// </summary>
    private TreeNode[] specializedTrees;
    /// <summary>
    /// Out target for ResolveBestDefenderFleets in AttackAround; it is set back to null right after
    /// each call.
    /// </summary>
    private List<Empire> potentialEmpires;
    /// <summary>
    /// Values double as array indices into specializedTrees and are written to XML as integers.
    /// Inserting or reordering members therefore shifts both the tree lookup and the meaning of
    /// saved data.
    /// </summary>
    public enum FleetBehaviors
    {
        Idle = 0,
        Explore,
        AutoExplore,
        Reach,
        ExpandTo,
        Defense,
        Interception,
        Attack,
        AttackIdle,
        Invasion,
        AtRalliementPoint,
        Scar,
        None,
    }

    /// <summary>
    /// SetFleetAgent must run before InitializeTree so that the behavior and context exist before
    /// the trees that read them are built. The threat factor starts at 1, which means own power
    /// must at least match hostile power.
    /// </summary>
    public FleetAgent(Fleet fleet, StarSystem context, FleetBehaviors behavior)
    {
        Fleet = fleet;
        // The back-reference lets AttackAround inspect the FleetAgent of other fleets in the same
        // orbit.
        this.Fleet.FleetAgent = this;
        UseSafePath = false;
        SetFleetAgent(context, behavior);
        InitializeTree();
        EnnemyThreatFactor = 1f;
    }
    public TreeNode SpecializedTree
    {
        get;
        set;
    }
    public Fleet Fleet
    {
        get;
        set;
    }
    /// <summary>
    /// Target system of the current behavior. It is null when there is no destination, and in that
    /// case SpecializationTreeAction skips every subtree.
    /// </summary>
    public StarSystem Context
    {
        get;
        set;
    }
    public FleetBehaviors FleetBehavior
    {
        get;
        set;
    }

    /// <summary>
    /// When true, Common_MoveAction first asks for a NoEnemy path and falls back to a GameRules
    /// path if none is found.
    /// </summary>
    public bool UseSafePath
    {
        get;
        set;
    }

    /// <summary>
    /// Multiplier applied to hostile power. With factor 1.5 and hostile power 100, the fleet needs
    /// at least 150 of its own. A value of 0 or less skips the movement check in Common_MoveAction,
    /// and 0 makes the comparison in AttackAround always pass.
    /// </summary>
    public float EnnemyThreatFactor
    {
        get;
        set;
    }
    /// <summary>
    /// Once true, Tick does nothing for this agent. DestinationReached sets it right before
    /// ordering a disband.
    /// </summary>
    public bool AIAlreadyUseIt
    {
        get;
        set;
    }
    /// <summary>
    /// Writes a single empty element. Context is left out when null, but Fleet is dereferenced
    /// without a check, so the agent must have a fleet.
    /// </summary>
    public static void WriteFleetAgentXml(XmlWriter writer, FleetAgent fleetAgent)
    {
        Diagnostics.Assert(!(null == fleetAgent));

        writer.WriteStartElement("FleetAgent");
        writer.WriteAttributeString("FleetBehavior", ((int)fleetAgent.FleetBehavior).ToString());
        if(null != fleetAgent.Context)
            writer.WriteAttributeString("Context", fleetAgent.Context.Index.ToString());
        writer.WriteAttributeString("Fleet", fleetAgent.Fleet.Index.ToString());
        writer.WriteEndElement();
    }

    /// <summary>
    /// Mirrors WriteFleetAgentXml. A missing FleetBehavior gives Idle and a missing Context gives
    /// null. Fleet has no default, so a missing or non-numeric attribute makes int.Parse throw. It
    /// returns null when the fleet index is outside the owner's fleet list.
    /// </summary>
    public static FleetAgent ReadFleetAgentXml(XmlReader reader, Empire owner)
    {
        string attribute = reader.GetAttribute("FleetBehavior");
        FleetBehaviors fleetBehavior = FleetBehaviors.Idle;
        if (!string.IsNullOrEmpty(attribute))
            fleetBehavior = (FleetBehaviors)int.Parse(attribute);

        attribute = reader.GetAttribute("Context");
        StarSystem context = null;
        if (!string.IsNullOrEmpty(attribute))
        {
            int contextId = int.Parse(attribute);
            // The saved index is used directly as a position in the galaxy's StarSystems
            // collection.
            context = owner.Galaxy.StarSystems[contextId];
        }

        int fleetId = int.Parse(reader.GetAttribute("Fleet"));

        // All attributes are read before Skip, which moves the reader past this element so the
        // caller continues at the next node.
        reader.Skip();
        // Bounds check on the saved index. With 3 fleets, ids 0 to 2 give an agent and id 3 or -1
        // gives null.
        if (0 <= fleetId && fleetId < owner.DepartmentOfDefense.Fleets.Count)
        {
            return new FleetAgent(owner.DepartmentOfDefense.Fleets[fleetId], context, fleetBehavior);
        }

        return null;
    }
    /// <summary>
    /// Empty virtual hook, not called by anything in this class.
    /// </summary>
    public virtual void Process()
    {
    }
    /// <summary>
    /// Resets only the root tree. Tick also resets the current specialized subtree.
    /// </summary>
    public void Reset()
    {
        fleetTree.Reset();
    }
    /// <summary>
    /// Resets the root and the subtree for the current behavior, then ticks the root, which
    /// descends into that subtree. If an action changes FleetBehavior mid-tick, the new subtree is
    /// reset on the next tick before it runs.
    /// </summary>
    public virtual void Tick()
    {
        if (AIAlreadyUseIt)
            return;
        fleetTree.Reset();
        specializedTrees[(int)FleetBehavior].Reset();
        fleetTree.Tick();
    }

    protected void SetFleetAgent(StarSystem context, FleetBehaviors behavior)
    {
        Context = context;
        FleetBehavior = behavior;
    }

    /// <summary>
    /// Builds Selector[Sequence[PreCondition, Selector[Sequence[Flee], SpecializedTree]], Idle].
    /// With the base actions, PreCondition succeeds and Flee fails, so the specialized subtree
    /// decides the result, and IdleAction runs only when that subtree fails. An override of
    /// FleeAction that returns Success bypasses the specialized subtree entirely.
    /// </summary>
    protected virtual void InitializeTree()
    {
        TreeNode_Selector globalBehaviorSelector = new TreeNode_Selector();
        //the common parent
        TreeNode_Sequence preConditionSequence = new TreeNode_Sequence();
        preConditionSequence.AddChild(new TreeNode_Action(PreConditionAction));

        TreeNode_Selector executionSelector = new TreeNode_Selector();

        TreeNode_Sequence fleeSequence = new TreeNode_Sequence();
        fleeSequence.AddChild(new TreeNode_Action(FleeAction));
        executionSelector.AddChild(fleeSequence);

        TreeNode_Action specializedTreeAction = new TreeNode_Action(SpecializationTreeAction);
        executionSelector.AddChild(specializedTreeAction);

        preConditionSequence.AddChild(executionSelector);
        globalBehaviorSelector.AddChild(preConditionSequence);

        globalBehaviorSelector.AddChild(new TreeNode_Action(IdleAction));
        fleetTree = globalBehaviorSelector;

        // Counting the enum's names gives 13 slots, one per FleetBehaviors value.
        int behaviorCount = Enum.GetNames(typeof(FleetBehaviors)).Length;
        specializedTrees = new TreeNode[behaviorCount];

        // Only ten behaviors get a subtree here, so the rest keep null slots.
        InitializeIdleTree();
        InitializeExploreAroundTree();
        InitializeExploreAutoTree();
        InitializeExpandToTree();
        InitializeReachTree();
        InitializeMilitaryDefenseTree();
        InitializeMilitaryInterceptionTree();
        InitializeAttackTree();
        InitializeAttackIdleTree();
        InitializeInvasionTree();
    }

    /// <summary>
    /// Leaf of the Idle and AttackIdle subtrees. It always succeeds without issuing any orders.
    /// </summary>
    protected virtual TreeNode.TreeResult Idle(object context = null)
    {
        return TreeNode.TreeResult.Success;
    }

    /// <summary>
    /// Fails when the behavior has no subtree or when Context is null. In either case the root
    /// falls through to IdleAction.
    /// </summary>
    protected virtual TreeNode.TreeResult SpecializationTreeAction(object context = null)
    {
        if (null != specializedTrees[(int)FleetBehavior] &&
            null != Context)
            return specializedTrees[(int)FleetBehavior].Tick();
        return TreeNode.TreeResult.Fail;
    }

    protected virtual TreeNode.TreeResult PreConditionAction(object context = null)
    {
        return TreeNode.TreeResult.Success;
    }

    /// <summary>
    /// Fail lets the execution selector move on to the specialized subtree.
    /// </summary>
    protected virtual TreeNode.TreeResult FleeAction(object context = null)
    {
        return TreeNode.TreeResult.Fail;
    }

    protected virtual TreeNode.TreeResult IdleAction(object context = null)
    {
        return TreeNode.TreeResult.Success;
    }

    /// <summary>
    /// Handles three cases. If the fleet is already on a path, it advances one stop. If it is in
    /// orbit without a path, it computes a path to Context and orders the move. Otherwise it fails.
    /// It returns Success while movement is in progress, and Fail when the fleet is at the target,
    /// has no route or is held in place, so later selector children can run.
    /// </summary>
    protected virtual TreeNode.TreeResult Common_MoveAction(object context = null)
    {
        if (null == Fleet || null == Context)
        {
            return TreeNode.TreeResult.Fail;
        }

        // When every encounter bit for this empire is set in the current orbit, the action reports
        // Success without ordering anything.
        if (Fleet.Orbit != null && Fleet.Orbit.EncounterBits.AllOn(Fleet.Empire.Bit))
        {
            return TreeNode.TreeResult.Success;
        }

        IPathFindingService pathFindingService = _Services.GetService<IPathFindingService>();
        Diagnostics.Assert(null != pathFindingService);

        // A path already exists, so the fleet moves toward the current movement's end only when
        // nothing is scheduled and Movement is below MaxMovement.
        if (null != Fleet.Path)
        {
            // move fleet to the next stop
            if (Fleet.Path.CurrentMovement != null && Fleet.Scheduler.Current == null && Fleet.GetPropertyValue(SimulationObjectProperties.Movement) < Fleet.GetPropertyValue(SimulationObjectProperties.MaxMovement))
            {
                // don't go if there is too much range power
                bool isOK = true;
                // Threat check at the next stop. If hostile fleets of power 40 and 30 orbit there,
                // rangePower is 70; with factor 1 and own power 60, 60 < 70 so no move is ordered
                // this tick.
                if (this.EnnemyThreatFactor > 0f)
                {
                    float rangePower = 0f;
                    for (int i = 0; i < Fleet.Path.CurrentMovement.End.OrbitingFleets.Count; ++i)
                    {
                        // Only fleets this empire may attack are counted. The diplomatic check
                        // uses the path's final system, not the stop being checked.
                        if (DiplomaticStatusDatatableElement.CanAttackFleet(Fleet.Empire, Fleet.Path.CurrentMovement.End.OrbitingFleets[i].Empire, Fleet.Path.End))
                            rangePower += Fleet.Path.CurrentMovement.End.OrbitingFleets[i].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
                    }
                    
                    float currentPower = Fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
                    if (currentPower < rangePower * this.EnnemyThreatFactor)
                    {
                        isOK = false;
                    }
                }
                // The move is retried on a later tick if it was blocked. The method still returns
                // Success below, so the selector stays on this branch.
                if (isOK)
                    Fleet.Empire.DepartmentOfTransportation.MoveFleetInstruction(Fleet, Fleet.Path.CurrentMovement.End, PathMethod.GameRules, Fleet.Path, false, false);

            }

            return TreeNode.TreeResult.Success;
        }
        else if (null != Fleet.Orbit)
        {
            // nothing to do if we are on the target
            if (Context == Fleet.Orbit)
            {
                // Already in orbit of the target. Fail lets a following child run, such as
                // Explore_PickNewDestination in the auto-explore subtree.
                return TreeNode.TreeResult.Fail;
            }

            Empire empire = Fleet.Empire;

            GalaxyPath path = null;

            // The safe route is tried first. A null result falls through to the normal rules.
            if (UseSafePath)
                path = pathFindingService.FindPath(Fleet, Fleet.Orbit, Context, PathMethod.NoEnemy);

            if (null == path)
                path = pathFindingService.FindPath(Fleet, Fleet.Orbit, Context, PathMethod.GameRules);

            // nowhere to go
            if (null == path || 0 == path.Path.Count)
            {
                // No route, or an empty one, to Context.
                return TreeNode.TreeResult.Fail;
            }

            // guarded starsystem
            else if (Fleet.Orbit.EncounterBits.AnyOn(empire.Bit))
            {
                // The fleet does not leave a system where this empire has any encounter bit set,
                // or one the transportation department reports as guarded.
                return TreeNode.TreeResult.Fail;
            }

            else if (Fleet.Empire.DepartmentOfTransportation.IsGuarded(Fleet.Orbit))
            {
                return TreeNode.TreeResult.Fail;
            }
            // else move
            Fleet.Empire.DepartmentOfTransportation.MoveFleetInstruction(Fleet, Context, PathMethod.GameRules, path, false, false);
        }
        else
        {
            return TreeNode.TreeResult.Fail;
        }

        // Reached only after a move order toward Context has been issued.
        return TreeNode.TreeResult.Success;
    }
    /// <summary>
    /// Succeeds only when there is no destination. Because SpecializationTreeAction already fails
    /// when Context is null, the subtree is never ticked in that state.
    /// </summary>
    protected virtual TreeNode.TreeResult Explore_WithoutDestinationAction(object context = null)
    {
        if (null == Context)
        {
            return TreeNode.TreeResult.Success;
        }

        return TreeNode.TreeResult.Fail;
    }
    /// <summary>
    /// On arrival, clears Context and succeeds. From the next tick on, SpecializationTreeAction
    /// fails because Context is null, so the root runs IdleAction.
    /// </summary>
    protected virtual TreeNode.TreeResult Explore_DestinationReachedAction(object context = null)
    {
        if (Fleet.Orbit == Context)
        {
            // nothing more to do
            Context = null;

            return TreeNode.TreeResult.Success;
        }

        return TreeNode.TreeResult.Fail;
    }
    /// <summary>
    /// Picks the neighbour whose snapshot for this empire has the smallest Date. On ties the first
    /// one is kept. For dates 12, 5 and 5, the second neighbour wins. If any neighbour has no
    /// snapshot, the whole pick fails. It only sets Context; the actual move happens on a later
    /// tick through Common_MoveAction.
    /// </summary>
    protected virtual TreeNode.TreeResult Explore_PickNewDestination(object context = null)
    {
        if (null == Fleet)
            return TreeNode.TreeResult.Fail;

        if (null != Fleet.Orbit)
        {
            StarSystem orbit = Fleet.Orbit;
            AIStarSystemSettings system_settings = orbit.GetAISettings(Fleet.Empire);
            if (null == system_settings)
                return TreeNode.TreeResult.Fail;

            // Starting at int.MaxValue lets the first real snapshot date win the initial
            // comparison.
            int lastDate = int.MaxValue;
            StarSystem target = null;

            foreach (StarSystem neighbour in system_settings.Neighbours)
            {
                StarSystemSnapShot neighbourSnapshot = neighbour.GetSnapshot(Fleet.Empire);
                if (null == neighbourSnapshot)
                    return TreeNode.TreeResult.Fail;

                if (neighbourSnapshot.Date < lastDate)
                {
                    lastDate = neighbourSnapshot.Date;
                    target = neighbour;
                }
            }

            if (null == target)
                return TreeNode.TreeResult.Fail;

            Context = target;

            return TreeNode.TreeResult.Success;
        }

        return TreeNode.TreeResult.Fail;
    }
    /// <summary>
    /// On arrival, switches to Idle while keeping Context, and succeeds. In any other orbit, it
    /// either disbands the fleet in its own guarded system after a successful AttackAround, or
    /// starts guarding once Movement has reached MaxMovement. That branch always returns Fail, so
    /// Common_MoveAction runs next in the Reach subtree.
    /// </summary>
    protected virtual TreeNode.TreeResult DestinationReached(object context = null)
    {
        if (Fleet.Orbit == Context)
        {
            // nothing more to do
            SetFleetAgent(Context, FleetBehaviors.Idle);
            return TreeNode.TreeResult.Success;
        }

        else if (Fleet.Orbit != null)
        {
            //check if we are guarding or not

            if (Fleet.Empire.DepartmentOfTransportation.IsGuarded(Fleet.Orbit))
            {
                // AttackAround is evaluated first and may request an encounter even when the later
                // conditions are false. The flag is set before the disband so that Tick ignores
                // this agent afterwards.
                if (TreeNode.TreeResult.Success == AttackAround() && false == AIAlreadyUseIt && Fleet.Orbit.Empire == Fleet.Empire)
                {
                    AIAlreadyUseIt = true;
                    
                    Fleet.Empire.DepartmentOfDefense.OrderDisbandFleet(Fleet);
                }
            }
            else
            {
                // Guarding is ordered only when Movement has reached MaxMovement and the fleet is
                // not already guarding.
                if (Fleet.GetPropertyValue(SimulationObjectProperties.Movement) >= Fleet.GetPropertyValue(SimulationObjectProperties.MaxMovement) && 
                    false == Fleet.IsGuarding)
                {
                    Fleet.Empire.DepartmentOfDefense.OrderStartGuard(new Fleet[] { Fleet });
                }
            }

        }

        return TreeNode.TreeResult.Fail;
    }
    /// <summary>
    /// At Context, scores each colonizable planet as (food + industry) × maxPopulation + approval,
    /// using base values. For planets with 2, 3, 4, 1 and 1, 1, 10, 0, the scores are 21 and 20, so
    /// the first planet is chosen; ties keep the earlier planet. The first unlocked ship with
    /// colonization modules colonizes it and is destroyed, then the fleet is disbanded. With no
    /// colonizable planet, it succeeds without issuing any order.
    /// </summary>
    protected virtual TreeNode.TreeResult ExpandToAction(object context = null)
    {
        if (Fleet.Orbit == Context)
        {
            int bestPlanet = -1;
            string reason;
            float bestValue = 0f;
            // Starting at float.MinValue ensures any colonizable planet is chosen, even one with a
            // negative score.
            float score = float.MinValue;
            for (int i = 0; i < Context.Planets.Length; ++i)
            {
                if (Context.Planets[i].IsPlanetColonizable(Fleet.Empire, out reason))
                {
                    float basefood = Context.Planets[i].SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.Food);
                    float baseindus = Context.Planets[i].SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.Industry);
                    float maxpop = Context.Planets[i].SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.MaxPopulation);
                    float baseApproval = Context.Planets[i].SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.Approval);
                    bestValue = (basefood + baseindus) * maxpop + baseApproval;

                    if (bestValue > score)
                    {
                        score = bestValue;
                        bestPlanet = i;
                    }
                }
            }

            if (0 <= bestPlanet)
            {
                int pop = 0;
                for (int i = 0; i < Fleet.Ships.Length; ++i)
                {
                    if (null != Fleet.Ships[i] && false == Fleet.Ships[i].Locked)
                    {
                        // Population is the rounded module count plus the rounded extra
                        // population. For 2 modules and 0.6 extra, that gives 2 + 1 = 3.
                        pop = Mathf.RoundToInt(Fleet.Ships[i].ShipDesign.GetColonizationModuleCount());
                        if (0 < pop)
                        {
                            pop += Mathf.RoundToInt(Fleet.Ships[i].ExtraPopulationOnBoard);
                            Fleet.Empire.DepartmentOfTheInterior.OrderPlanetColonization(Context, Context.Planets[bestPlanet], pop, Fleet.Ships[i]);
                            Fleet.Empire.DepartmentOfDefense.OrderDestroyShip(Fleet.Ships[i]);
                            // Only one ship colonizes per call.
                            break;
                        }
                    }
                }

                // The fleet is disbanded after the loop whether or not a ship was able to
                // colonize.
                Fleet.Empire.DepartmentOfDefense.OrderDisbandFleet(Fleet);
            }

            return TreeNode.TreeResult.Success;
        }

        // Not at the target yet, so the selector moves on to Common_MoveAction.
        return TreeNode.TreeResult.Fail;
    }
    /// <summary>
    /// Starts guarding whenever the fleet is in orbit, then defers the result to AttackAround.
    /// </summary>
    protected virtual TreeNode.TreeResult AttackAction(object context = null)
    {
        if (Fleet.Orbit != null && false == Fleet.IsGuarding)
        {
            Fleet.Empire.DepartmentOfDefense.OrderStartGuard(new Fleet[] { Fleet });
        }
        return AttackAround();
    }
    /// <summary>
    /// Same steps as AttackAction.
    /// </summary>
    protected virtual TreeNode.TreeResult InterceptionAction(object context = null)
    {
        if (Fleet.Orbit != null && false == Fleet.IsGuarding)
        {
            Fleet.Empire.DepartmentOfDefense.OrderStartGuard(new Fleet[] { Fleet });
        }
        return AttackAround();
    }

    /// <summary>
    /// Runs only at Context. In a system the fleet's own empire owns, it switches to Idle and
    /// succeeds. Otherwise it starts guarding and fails when the system is unowned, when this
    /// empire is already the invader, when this empire has no power here, or when any fleet of the
    /// owning empire has power. Fleets of third empires are not counted on either side.
    /// </summary>
    protected virtual TreeNode.TreeResult InvasionAction(object context = null)
    {
        if (null == Fleet.Orbit || Context != Fleet.Orbit)
            return TreeNode.TreeResult.Fail;
        
        //in case we are in this starsystem and we own the starsystem which the objective is to invade
        if(Fleet.Empire == Fleet.Orbit.Empire)
        {
            // nothing more to do
            SetFleetAgent(Context, FleetBehaviors.Idle);
            return TreeNode.TreeResult.Success;
        }

        if (false == Fleet.IsGuarding)
        {
            Fleet.Empire.DepartmentOfDefense.OrderStartGuard(new Fleet[] { Fleet });
        }

        if (null == Fleet.Orbit.Empire)
            return TreeNode.TreeResult.Fail;

        // Once this empire is the invader, LandingAction and BombingAction, which require exactly
        // that, are the ones earlier in the invasion selector that can act.
        if (Fleet.Empire == Fleet.Orbit.Invader)
            return TreeNode.TreeResult.Fail;

        float friendlyPower = 0f;
        float enemyPower = 0f;

        for (int i = 0; i < Fleet.Orbit.OrbitingFleets.Count; ++i)
        {
            Fleet fleet = Fleet.Orbit.OrbitingFleets[i];
            float soFleetPower = fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
            if (fleet.Empire == Fleet.Empire)
                friendlyPower += soFleetPower;
            else if (fleet.Empire == Fleet.Orbit.Empire)
                enemyPower += soFleetPower;
        }

        // For example, friendly 50 and owner 0 lets the invasion proceed, while owner power 5
        // blocks it.
        if ((friendlyPower <= 0) || (enemyPower > 0))
            return TreeNode.TreeResult.Fail;

        string reason;
        if (!Fleet.Empire.DepartmentOfDefense.CanInvadeSystem(Fleet.Orbit, out reason))
            return TreeNode.TreeResult.Fail;

        Fleet.Empire.DepartmentOfDefense.OrderStartSystemInvasion(Fleet.Orbit);
        return TreeNode.TreeResult.Success;
    }

    /// <summary>
    /// Orders a land invasion when the system is a StarSystemXp1 under siege with this empire as
    /// invader, system actions are allowed for the empire, the fleet has troop efficiency above 0,
    /// and the computed success rate is strictly above the personality minimum.
    /// </summary>
    protected virtual TreeNode.TreeResult LandingAction(object context = null)
    {
        if (null == Fleet.Orbit || Context != Fleet.Orbit)
            return TreeNode.TreeResult.Fail;

        StarSystemXp1 systemXp1 = Fleet.Orbit as StarSystemXp1;
        if (null == systemXp1 || false == systemXp1.IsUnderSiege)
            return TreeNode.TreeResult.Fail;

        if (Fleet.Empire != Fleet.Orbit.Invader)
            return TreeNode.TreeResult.Fail;

        if (false == systemXp1.EmpireCanUseSystemAction(Fleet.Empire.Index))
            return TreeNode.TreeResult.Fail;

        if (Fleet.GetPropertyValue(SimulationObjectProperties.TroopsEfficiency) <= 0)
            return TreeNode.TreeResult.Fail;

        string mangepath = "/Game/AI/Ministers/MilitaryMinister/Commando/";

        // The registry value falls back to 1 when it is not set.
        float minlandinvasionsuccessrate = Fleet.Empire.PersonalityController.GetRegistryValue<float>(mangepath + "MinLandInvasionSucessRate", 1);

        float enemyValue;
        if (systemXp1.ComputeLandInvasionSucessRate(out enemyValue) > minlandinvasionsuccessrate)
        {
            Fleet.Empire.DepartmentOfDefense.OrderStarSystemLandInvasion(Fleet.Orbit);
            return TreeNode.TreeResult.Success;
        }

        return TreeNode.TreeResult.Fail;
    }

    /// <summary>
    /// Bombs a besieged system this empire is invading when fleet invasion strength is strictly
    /// above anti-aircraft defense × ratio. With strength 30, defense 20 and ratio 1.5, 30 &lt;= 30
    /// fails. It then picks one of the available bomb orders at random.
    /// </summary>
    protected virtual TreeNode.TreeResult BombingAction(object context = null)
    {
        if (null == Fleet.Orbit || Context != Fleet.Orbit)
            return TreeNode.TreeResult.Fail;

        StarSystemXp1 systemXp1 = Fleet.Orbit as StarSystemXp1;
        if (null == systemXp1 || false == systemXp1.IsUnderSiege)
            return TreeNode.TreeResult.Fail;

        if (Fleet.Empire != Fleet.Orbit.Invader)
            return TreeNode.TreeResult.Fail;

        if(null == systemXp1 || false == systemXp1.EmpireCanUseSystemAction(Fleet.Empire.Index))
            return TreeNode.TreeResult.Fail;

        float fleetInvasionStrength = Fleet.GetPropertyValue(SimulationObjectProperties.LandInvasionStrength);
        float systemDefense = Fleet.Orbit.GetPropertyValue(SimulationObjectProperties.DefenseAntiAircraft);

        string mangepath = "/Game/AI/Ministers/MilitaryMinister/Commando/";
        float acceptedDefenseInvasionRatio = Fleet.Empire.PersonalityController.GetRegistryValue<float>(mangepath + "AcceptedDefenseRatioForBombing", 1);

        if (fleetInvasionStrength <= systemDefense * acceptedDefenseInvasionRatio)
            return TreeNode.TreeResult.Fail;

        const string k_KillPopulation = "Bomb.KillPopulation";
        const string k_DestroyImprovements = "Bomb.DestroyImprovements";
        List<StaticString> ordersAvailable = new List<StaticString>();
        // Comparing against float.Epsilon treats any positive property value as having that bomb
        // order.
        if(Fleet.GetPropertyValue(SimulationObjectProperties.HasBombKillPopulation) > float.Epsilon)     {  ordersAvailable.Add(k_KillPopulation);   }
        if(Fleet.GetPropertyValue(SimulationObjectProperties.HasBombDestroyImprovements) > float.Epsilon) {  ordersAvailable.Add(k_DestroyImprovements); }

        if(ordersAvailable.Count > 0)
        {
            // Unity's integer Random.Range excludes its upper bound, so the index always falls in
            // 0 to Count-1.
            Fleet.Empire.DepartmentOfDefense.OrderStarSystemBomb(Fleet.Orbit, ordersAvailable[UnityEngine.Random.Range(0, ordersAvailable.Count)]);
            return TreeNode.TreeResult.Success;
        }

        return TreeNode.TreeResult.Fail;
    }

    /// <summary>
    /// Decides whether to request an encounter in the current orbit. It returns Fail with no orbit,
    /// no empire or zero own power. It returns Asserted, not Fail, when attack points are below 1
    /// or an encounter bit for this empire is already set. It adds up friendly power including this
    /// fleet, and hostile power from fleets it may attack.
    /// </summary>
    protected TreeNode.TreeResult AttackAround()
    {
        if (null == this.Fleet.Orbit || null == this.Fleet.Empire)
            return TreeNode.TreeResult.Fail;

        float attackPoint = this.Fleet.GetPropertyValue(SimulationObjectProperties.AttackPoint);
        // Asserted is a separate result from Fail for callers and selectors.
        if (attackPoint < 1 || this.Fleet.Orbit.EncounterBits.AnyOn(this.Fleet.Empire.Bit))
            return TreeNode.TreeResult.Asserted;

        float myPower = this.Fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
        float friendlyPower = myPower;
        float enemyPower = 0f;

        if (0f == myPower)
        {
            return TreeNode.TreeResult.Fail;
        }

        for (int i = 0; i < this.Fleet.Orbit.OrbitingFleets.Count; ++i)
        {
            Fleet fleet = this.Fleet.Orbit.OrbitingFleets[i];
            if (fleet == this.Fleet)
                continue;

            float soFleetPower = fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
            //if the fleet is a friendly fleet
            if (fleet.Empire == this.Fleet.Empire)
            {
                //retrieve the attack point of the fleet and increase the final friendlyPower value
                float friendlyFleetAttackPoint = fleet.GetPropertyValue(SimulationObjectProperties.AttackPoint);
                friendlyPower += soFleetPower;

                //if there is a friend fleet that isn't busy and with a higher power than mine, we got nothing to do here
                if (friendlyFleetAttackPoint >= 1 && soFleetPower > myPower && null != fleet.FleetAgent && CanAttack(fleet.FleetAgent))
                {
                    // A stronger friendly fleet here that has attack points and a combat behavior
                    // is left to fight, so this fleet backs off.
                    return TreeNode.TreeResult.Fail;
                }
            }
            else if (DiplomaticStatusDatatableElement.CanAttackFleet(this.Fleet.Empire, fleet.Empire, this.Fleet.Orbit))
            {
                enemyPower += soFleetPower;
            }
        }

        // For example, self 50 plus an ally's 30 gives 80 against hostile 70. With factor 1 this
        // proceeds; with factor 1.2 the threshold is 84 and no encounter is requested.
        if (friendlyPower >= enemyPower * EnnemyThreatFactor)
        {
            //choose the empire which we need to resolve our fleet orders
            Fleet[] defenders = null;
            Empire weakerEnemyEmpire = null;
            // The system owner is preferred as the opponent when it may be attacked here.
            if (this.Fleet.Orbit.Empire != null && DiplomaticStatusDatatableElement.CanAttackFleet(this.Fleet.Empire, this.Fleet.Orbit.Empire, this.Fleet.Orbit))
            {
                weakerEnemyEmpire = this.Fleet.Orbit.Empire;
                // weakerEnemyEmpire is both the requested empire going in and the resolved one
                // coming out. potentialEmpires is cleared right after.
                defenders = this.Fleet.Empire.DepartmentOfDefense.ResolveBestDefenderFleets(this.Fleet, ref weakerEnemyEmpire, out this.potentialEmpires);
                //needed for next time we call this function.
                this.potentialEmpires = null;
            }

            // With no defenders against the owner, resolution is retried with no preferred empire.
            if (defenders == null || defenders.Length == 0)
            {
                weakerEnemyEmpire = null;
                defenders = this.Fleet.Empire.DepartmentOfDefense.ResolveBestDefenderFleets(this.Fleet, ref weakerEnemyEmpire, out this.potentialEmpires);
                //needed for next time we call this function.
                this.potentialEmpires = null;
            }

            if (defenders != null && defenders.Length > 0)
            {
                this.Fleet.Empire.DepartmentOfDefense.RequestEncounter(this.Fleet, defenders);
                return TreeNode.TreeResult.Success;
            }
        }

        // Without an encounter, the action succeeds only at Context. Fail elsewhere lets
        // Common_MoveAction run in the Attack, Interception and Invasion subtrees.
        if (this.Fleet.Orbit == Context)
        {
            return TreeNode.TreeResult.Success;
        }
        else
        {
            return TreeNode.TreeResult.Fail;
        }
    }

    void InitializeIdleTree()
    {
        TreeNode_Selector specializedSelector = new TreeNode_Selector();
        specializedSelector.AddChild(new TreeNode_Action(Idle));

        specializedTrees[(int)FleetBehaviors.Idle] = specializedSelector;
    }

    /// <summary>
    /// The arrival and no-destination checks come before movement, so a fleet at its target stops
    /// instead of trying to move.
    /// </summary>
    void InitializeExploreAroundTree()
    {
        TreeNode_Selector specializedSelector = new TreeNode_Selector();

        TreeNode_Selector eventSelector = new TreeNode_Selector();
        eventSelector.AddChild(new TreeNode_Action(Explore_DestinationReachedAction));
        eventSelector.AddChild(new TreeNode_Action(Explore_WithoutDestinationAction));
        specializedSelector.AddChild(eventSelector);

        specializedSelector.AddChild(new TreeNode_Action(Common_MoveAction));

        specializedTrees[(int)FleetBehaviors.Explore] = specializedSelector;
    }

    /// <summary>
    /// Same as the explore subtree, plus Explore_PickNewDestination as the last child. It runs only
    /// when Common_MoveAction fails, for example when there is no route to Context.
    /// </summary>
    void InitializeExploreAutoTree()
    {
        TreeNode_Selector specializedSelector = new TreeNode_Selector();

        TreeNode_Selector eventSelector = new TreeNode_Selector();
        eventSelector.AddChild(new TreeNode_Action(Explore_DestinationReachedAction));
        eventSelector.AddChild(new TreeNode_Action(Explore_WithoutDestinationAction));
        specializedSelector.AddChild(eventSelector);

        specializedSelector.AddChild(new TreeNode_Action(Common_MoveAction));
        specializedSelector.AddChild(new TreeNode_Action(Explore_PickNewDestination));

        specializedTrees[(int)FleetBehaviors.AutoExplore] = specializedSelector;
    }

    /// <summary>
    /// ExpandToAction comes first so that colonization happens on arrival; otherwise the fleet
    /// keeps moving.
    /// </summary>
    void InitializeExpandToTree()
    {
        TreeNode_Selector specializedSelector = new TreeNode_Selector();

        specializedSelector.AddChild(new TreeNode_Action(ExpandToAction));
        specializedSelector.AddChild(new TreeNode_Action(Common_MoveAction));

        specializedTrees[(int)FleetBehaviors.ExpandTo] = specializedSelector;
    }

    /// <summary>
    /// DestinationReached always fails away from Context, so Common_MoveAction runs after it.
    /// </summary>
    void InitializeReachTree()
    {
        TreeNode_Selector specializedSelector = new TreeNode_Selector();

        specializedSelector.AddChild(new TreeNode_Action(DestinationReached));
        specializedSelector.AddChild(new TreeNode_Action(Common_MoveAction));


        specializedTrees[(int)FleetBehaviors.Reach] = specializedSelector;
    }

    /// <summary>
    /// Has no movement child, so a defending fleet only fights where it already is.
    /// </summary>
    void InitializeMilitaryDefenseTree()
    {
        TreeNode_Selector specializedSelector = new TreeNode_Selector();
        specializedSelector.AddChild(new TreeNode_Action(AttackAction));

        specializedTrees[(int)FleetBehaviors.Defense] = specializedSelector;
    }

    /// <summary>
    /// Uses AttackAction, not InterceptionAction, so it matches the Attack subtree.
    /// </summary>
    void InitializeMilitaryInterceptionTree()
    {
        TreeNode_Selector specializedSelector = new TreeNode_Selector();
        specializedSelector.AddChild(new TreeNode_Action(AttackAction));
        specializedSelector.AddChild(new TreeNode_Action(Common_MoveAction));

        specializedTrees[(int)FleetBehaviors.Interception] = specializedSelector;
    }

    void InitializeAttackTree()
    {
        TreeNode_Selector specializedSelector = new TreeNode_Selector();
        specializedSelector.AddChild(new TreeNode_Action(AttackAction));
        specializedSelector.AddChild(new TreeNode_Action(Common_MoveAction));

        specializedTrees[(int)FleetBehaviors.Attack] = specializedSelector;
    }

    void InitializeAttackIdleTree()
    {
        TreeNode_Selector specializedSelector = new TreeNode_Selector();
        specializedSelector.AddChild(new TreeNode_Action(Idle));

        specializedTrees[(int)FleetBehaviors.AttackIdle] = specializedSelector;
    }

    /// <summary>
    /// In orbit of Context, landing is tried before bombing and bombing before starting an
    /// invasion. Only when all three fail does the fleet fight through AttackAction, and then move.
    /// </summary>
    void InitializeInvasionTree()
    {
        TreeNode_Selector specializedSelector = new TreeNode_Selector();

        // when the fleet reach his target, we are trying to do certain actions
        TreeNode_Selector eventSelector = new TreeNode_Selector();
        {
            TreeNode actionNode = new TreeNode_Action(LandingAction);
            eventSelector.AddChild(actionNode);
        }
        {
            TreeNode actionNode = new TreeNode_Action(BombingAction);
            eventSelector.AddChild(actionNode);
        }
        {
            TreeNode actionNode = new TreeNode_Action(InvasionAction);
            eventSelector.AddChild(actionNode);
        }

        specializedSelector.AddChild(eventSelector);

        // or do the classical attack/defense stuff 
        {
            TreeNode actionNode = new TreeNode_Action(AttackAction);
            specializedSelector.AddChild(actionNode);
        }

        // if nothing particular happend, simply move
        {
            TreeNode actionNode = new TreeNode_Action(Common_MoveAction);
            specializedSelector.AddChild(actionNode);
        }

        specializedTrees[(int)FleetBehaviors.Invasion] = specializedSelector;
    }

    /// <summary>
    /// True for Attack, Interception, Invasion and Defense. AttackAround uses it to decide whether
    /// a stronger friendly fleet will fight in this fleet's place.
    /// </summary>
    private bool CanAttack(FleetAgent fleetAgent)
    {
        return fleetAgent.FleetBehavior == FleetAgent.FleetBehaviors.Attack || fleetAgent.FleetBehavior == FleetAgent.FleetBehaviors.Interception || fleetAgent.FleetBehavior == FleetAgent.FleetBehaviors.Invasion || fleetAgent.FleetBehavior == FleetAgent.FleetBehaviors.Defense;
    }
}
