/*
 * Manages fleet movement for one empire. Move requests become a GalaxyPath that is scheduled on
 * each fleet's FleetScheduler, and each timed instruction is relayed through the player controller
 * as a "Fleet.Schedule" order and later closed by a "Fleet.EndSchedule" order. The order
 * processors apply those orders to the scheduler and to the fleet: ship movement, path offset and
 * arrival in orbit. Update is polled repeatedly. It ends expired instructions, dispatches queued
 * destinations and instructions, and starts auto-exploration, while FinishTurn promotes pending
 * instructions at turn end. All of this shares the scheduler's Current, Instructions,
 * PendingInstructions, NextDestinations and WaitingForOrder and the fleet's Path, and Bind must
 * run before any of it because it wires the order processors and the Fleets source.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;


public class DepartmentOfTransportation : Agency
{
    // Initializes a new instance of the DepartmentOfTransporation class.
    public DepartmentOfTransportation()
    {
        // The service's Time is read in seconds and multiplied by 1000 to build the millisecond
        // timestamps in OrderScheduleFleetInstruction and Update, so both must use this same
        // clock.
        this.NetworkManagementService = _Services.GetService<INetworkManagementService>();
    }


    /// <summary>
    /// Raised only from Galaxy_GuardRefreshed, after a trapped fleet has been rescheduled and still
    /// has a path.
    /// </summary>
    public delegate void FleetMovePlanningEventHandler(Fleet fleet);
    public event FleetMovePlanningEventHandler FleetMovePlanning;


    // Define events BeginScheduleInstruction and IteruptInstruction.
    public delegate void BeginScheduleInstructionEventHandler(
        object sender, BeginScheduleInstructionEventArgs e);

    /// <summary>
    /// Shared by BeginScheduleInstruction and InteruptInstruction. Both carry the fleet and the
    /// instruction that started or was running.
    /// </summary>
    public class BeginScheduleInstructionEventArgs : EventArgs
    {
        // Initializes an empty instance of the BeginScheduleInstructionEventArgs class.
        public BeginScheduleInstructionEventArgs()
        { }

        // Initializes a new instance of the BeginScheduleInstructionEventArgs class.
        public BeginScheduleInstructionEventArgs(Fleet fleet, FleetScheduler.Instruction instruction = null)
        {
            Diagnostics.Assert(null != fleet);
            this.Fleet = fleet;

            // With no instruction given, as in the interrupt path, the scheduler's Current is used
            // instead. It must still be set when this runs, or the assert below fails.
            if (instruction == null)
            {
                Diagnostics.Assert(null != fleet.Scheduler);
                instruction = fleet.Scheduler.Current;
            }
            Diagnostics.Assert(null != instruction);
            this.Instruction = instruction;
        }


        public Fleet Fleet
        {
            get;
            private set;
        }

        public FleetScheduler.Instruction Instruction
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// BeginScheduleInstruction fires after a schedule order has been applied. InteruptInstruction
    /// fires from InteruptFleet only while an instruction is current, and before the scheduler is
    /// interrupted, so handlers still see it.
    /// </summary>
    public event BeginScheduleInstructionEventHandler BeginScheduleInstruction;
    public event BeginScheduleInstructionEventHandler InteruptInstruction;


    #region Instructions
    
    /// <summary>
    /// Instruction requesting fleets to clear their next destinations queue.
    /// </summary>
    public bool ClearNextDestinationsInstruction(Fleet fleet)
    {
        // A null fleet only logs a warning in the array overload, and the call still returns true.
        return ClearNextDestinationsInstruction(new Fleet[] { fleet });
    }

    /// <summary>
    /// Instruction requesting fleets to clear their next destinations queue.
    /// </summary>
    public bool ClearNextDestinationsInstruction(Fleet[] fleets)
    {
        if (this.PlayerController == null)
        {
            Diagnostics.LogWarning("[DepartmentOfTransportation] OrderClearNextDestinations: PlayerController is null");
            return false;
        }

        if (fleets == null)
        {
            Diagnostics.LogError("[DepartmentOfTransportation] OrderClearNextDestinations: invalid null fleets array parameter.");
            return false;
        }

        // Null entries are skipped, and the result is true even when every entry was null. Only
        // the queued future destinations are dropped; the current path and scheduled instructions
        // keep running.
        for (int i = 0; i < fleets.Length; ++i)
        {
            if (fleets[i] == null)
            {
                Diagnostics.LogWarning("[DepartmentOfTransportation] OrderMoveFleets: invalid null fleet @" + i + ".");
                continue;
            }

            fleets[i].Scheduler.NextDestinations.Clear();
        }

        return true;
    }


    /// <summary>
    /// Instruction requesting fleets to enqueue the given MovementDestination queue.
    /// </summary>
    public bool EnqueueDestinationInstruction(Fleet fleet, Queue<FleetScheduler.MovementDestination> nextDestinations)
    {
        // Only the fleet is checked; nextDestinations is read directly and must be non-null.
        if (fleet == null)
        {
            Diagnostics.LogError("[DepartmentOfTransportation] OrderClearNextDestinations: invalid null fleet parameter.");
            return false;
        }
        // Destinations are appended after any already queued, in the source queue's order, and the
        // source queue itself is left as it was.
        for (int i = 0; i < nextDestinations.Count; ++i)
        {
            fleet.Scheduler.NextDestinations.Enqueue(nextDestinations.ToArray()[i]);
        }

        return true;
    }

    /// <summary>
    /// Instruction requesting fleets to dequeue a next destination.
    /// </summary>
    public bool DequeueDestinationInstruction(Fleet fleet)
    {
        if (fleet == null)
        {
            Diagnostics.LogError("[DepartmentOfTransportation] OrderClearNextDestinations: invalid null fleet parameter.");
            return false;
        }

        // Removes the oldest queued destination. The queue is not checked first, so callers should
        // only call this when a destination is queued.
        fleet.Scheduler.NextDestinations.Dequeue();

        return true;
    }

    /// <summary>
    /// Instruction requesting fleets to move to the nearest unvisited star system.
    /// </summary>
    public bool AutoExploreFleetInstruction(Fleet fleet)
    {
        IPathFindingService pathFinder = _Services.GetService<IPathFindingService>();
        Diagnostics.Assert(null != pathFinder);

        if (this.PlayerController == null)
        {
            Diagnostics.LogWarning("[DepartmentOfTransportation] AutoExploreFleetInstruction: PlayerController is null");
            return false;
        }
        if (fleet == null)
        {
            Diagnostics.LogError("[DepartmentOfTransportation] AutoExploreFleetInstruction: invalid null fleet array parameter.");
            return false;
        }
        
        // Only an idle fleet in auto-explore mode is routed: it must not be guarding, must be in
        // orbit of an unguarded system and must have no path.
        if (!fleet.IsAutoExplore || fleet.IsGuarding)
        {
            Diagnostics.LogError("[DepartmentOfTransportation] AutoExploreFleetInstruction: fleet is not in auto explore mode.");
            return false;
        }

        if (fleet.Orbit == null)
        {
            Diagnostics.LogError("[DepartmentOfTransportation] AutoExploreFleetInstruction: fleet orbit is null.");
            return false;
        }

        if (IsGuarded(fleet.Orbit))
        {
            Diagnostics.LogError("[DepartmentOfTransportation] AutoExploreFleetInstruction: orbit is guarded.");
            return false;
        }

        if (fleet.Path != null)
        {
            Diagnostics.LogError("[DepartmentOfTransportation] AutoExploreFleetInstruction: fleet path is not null.");
            return false;
        }

        Diagnostics.Assert(fleet.Empire == this.Empire);

        StarSystem start = fleet.Orbit;
        StarSystem end = null;

        // Gathers the unvisited systems that other fleets of this empire are already heading to,
        // so that two explorers do not choose the same target.
        var moveLocations = new System.Collections.Generic.List<StarSystem>();
        for (int i = 0; i < this.Empire.DepartmentOfDefense.Fleets.Count; ++i)
        {
            Fleet otherFleet = this.Empire.DepartmentOfDefense.Fleets[i];
            if (otherFleet == null || otherFleet == fleet)
            {
                continue;
            }

            if (otherFleet.Path == null)
            {
                continue;
            }
            
            StarSystem system = otherFleet.Path.End;
            if ((system != null) && (!system.VisitBits.AllOn(this.Empire.Bit)))
            {
                moveLocations.Add(system);
            }
        }
        
        // Picks the unvisited, untargeted system with the lowest NoEnemy path length. Unreachable
        // systems, whose cost is infinity, are skipped. For costs 5, 3 and infinity the system
        // costing 3 wins, and on a tie the earlier system is kept because the comparison is
        // strict.
        StarSystem[] systems = this.Empire.Galaxy.StarSystems;
        float minCost = float.PositiveInfinity;
        for (int i = 0; i < systems.Length; ++i)
        {
            StarSystem system = systems[i];
            if (system.VisitBits.AllOn(this.Empire.Bit))
            {
                continue;
            }

            if (moveLocations.Contains(system))
            {
                continue;
            }

            float cost = pathFinder.FindPathLength(fleet.Empire, start, system, PathMethod.NoEnemy);
            if (float.IsPositiveInfinity(cost))
            {
                continue;
            }

            if (cost < minCost)
            {
                end = system;
                minCost = cost;
            }
        }

        // When nothing is left to explore, an interactive player is warned by mail and the fleet's
        // auto-explore is stopped. StopAutoExploreLocked makes this happen only once per fleet,
        // and a non-interactive controller just gets false.
        if (end == null)
        {
            if (this.PlayerController.Interactive && !fleet.StopAutoExploreLocked)
            {
                // The mail parameter is the fleet index and name joined by a comma, for example
                // "3,Scout".
                string msgParam = fleet.Index.ToString() + "," + (string)(fleet.Name);
                Mail mail = new Mail(
                    this.Empire.Index, 
                    this.Empire.Index, 
                    "Event.WarningNoSystemToExplore", 
                    msgParam);
                this.PlayerController.Mailbox.Send(mail);
                this.Empire.DepartmentOfDefense.OrderStopAutoExplore(new Fleet[] { fleet });
                fleet.StopAutoExploreLocked = true;
            }
            return false;
        }

        // Goes through the fleet's own empire, which the earlier assert requires to be this
        // empire, so the move follows the normal validation and scheduling path.
        fleet.Empire.DepartmentOfTransportation.MoveFleetInstruction(fleet, end, PathMethod.NoEnemy);
        return true;
    }


    /// <summary>
    /// Instruction requesting a single fleet to move to a specific destination.
    /// </summary>
    public bool MoveFleetInstruction(
        Fleet fleet, 
        StarSystem destination, 
        PathMethod pathMethod = PathMethod.GameRules,
        GalaxyPath path = null,
        bool enqueueNewDestination = false,
        bool deferredScheduling = false)
    {
        // Wraps the fleet in a one-element array, so every rule of MoveFleetsInstruction applies,
        // including its refusals.
        return MoveFleetsInstruction(
            new Fleet[] { fleet }, 
            destination, 
            pathMethod, 
            path: path, 
            enqueueNewDestination: enqueueNewDestination,
            deferredScheduling: deferredScheduling);
    }


    /// <summary>
    /// Instruction requesting fleets to move to a specific destination.
    /// </summary>
    public bool MoveFleetsInstruction(
        Fleet[] fleets, 
        StarSystem destination, 
        PathMethod pathMethod = PathMethod.GameRules, 
        GalaxyPath path = null,
        bool enqueueNewDestination = false,
        bool deferredScheduling = false)
    {
        if (this.PlayerController == null)
        {
            Diagnostics.LogWarning("[DepartmentOfTransportation] OrderMoveFleets: PlayerController is null");
            return false;
        }

        if (destination == null)
        {
            Diagnostics.LogError("[DepartmentOfTransportation] OrderMoveFleets: invalid null (starsystem) destination parameter.");
            return false;
        }

        if (fleets == null)
        {
            Diagnostics.LogError("[DepartmentOfTransportation] OrderMoveFleets: invalid null fleets array parameter.");
            return false;
        }

        // Each fleet is checked here, and only fleets that pass go into fleetList. A fleet out of
        // orbit is accepted only while it has a current movement, and is then rerouted from that
        // movement's end. An orbiting fleet without the "Retreat" tag is rejected when its system
        // is encounter-locked or guarded.
        List<Fleet> fleetList = new List<Fleet>();
        StarSystem source = null;
        Movement currentMoment = null;
        for (int i = 0; i < fleets.Length; ++i)
        {
            if (fleets[i] == null)
            {
                Diagnostics.LogWarning("[DepartmentOfTransportation] OrderMoveFleets: invalid null fleet @" + i + ".");
                continue;
            }

            if (fleets[i].Orbit == null)
            {
                if (fleets[i].Path != null && fleets[i].Path.CurrentMovement != null)
                {
                    currentMoment = fleets[i].Path.CurrentMovement;
                }
                else
                {
                    // fleet is not in orbit and isn't moving, we can't move it.
                    Diagnostics.LogWarning("[DepartmentOfTransportation] OrderMoveFleets: invalid fleet location, fleet is not in orbit around a star system and is not moving.");
                    continue;
                }
            }

            else if (fleets[i].Tags.Contains("Retreat") == false)
            {
                // We cannot move a fleet from a "locked" system.
                if (fleets[i].Orbit.EncounterBits.AllOn(Empire.Bit))
                {
                    Diagnostics.LogWarning("[DepartmentOfTransportation] OrderMoveFleets: wont move the fleet because its orbiting system is locked.");
                    continue;
                }

                if (IsGuarded(fleets[i].Orbit))
                {
                    Diagnostics.LogWarning("[DepartmentOfTransportation] OrderMoveFleets: wont move the fleet because its orbiting system is guarded.");
                    continue;
                }
            }

            // One fleet owned by another empire makes the whole call fail, even if earlier fleets
            // were accepted.
            if (this.Empire != fleets[i].Empire)
            {
                Diagnostics.LogError("[DepartmentOfTransportation] OrderMoveFleets: invalid fleet owner, cannot move fleets (" + fleets[i].Empire.Index + ") that do not belong to the empire (" + this.Empire.Index + ").");
                return false;
            }

            // First fleet of the list determines the mode of action. 
            if (currentMoment != null)
            {
                source = currentMoment.End;
            }
            else if (currentMoment == null && source == null)
            {
                source = fleets[i].Orbit;
            }
            else if (currentMoment == null && source != fleets[i].Orbit)
            {
                Diagnostics.LogError("[DepartmentOfTransportation] OrderMoveFleets: invalid fleets locations, cannot move fleets that do not orbit the same star system.");
                return false;
            }

            Diagnostics.Assert(null != source);
            fleetList.Add(fleets[i]);
        }

        // When no fleet is usable, the path and pending instructions of every non-null fleet
        // passed in are cleared, which halts them.
        if (fleetList.Count == 0)
        {
            Diagnostics.LogWarning(
                "[DepartmentOfTransportation] OrderMoveFleets: invalid empty list of fleets.");

            for (int i = 0; i < fleets.Length; ++i)
            {
                if (fleets[i] == null)
                {
                    continue;
                }

                fleets[i].Path = null;
                fleets[i].Scheduler.PendingInstructions.Clear();
            }
            return false;
        }

        // In enqueue mode, a fleet that is already travelling only gets the destination queued.
        // Update pathfinds to it once the fleet's path becomes null and its instruction queue is
        // empty.
        if (enqueueNewDestination && fleetList[0].Path != null)
        {
            FleetScheduler.MovementDestination nextDestination = new FleetScheduler.MovementDestination(destination, pathMethod);
            fleetList[0].Scheduler.NextDestinations.Enqueue(nextDestination);

            Diagnostics.Log("[DepartmentOfTransportation] OrderMoveFleets: Enqueue new destination " + destination.LocalizedName + " by method " + pathMethod);

            this.PlayerController.Ready = false;
            return true;
        }

        // Only workc on first fleet.
        if (path == null)
        {
            IPathFindingService pathFinder = _Services.GetService<IPathFindingService>();
            if (pathFinder != null)
            {
                path = pathFinder.FindPath(
                    fleetList[0],
                    source,
                    destination,
                    pathMethod,
                    currentMoment);

                if (path == null)
                {
                    Diagnostics.LogError(
                        string.Format("[DepartmentOfTransportation] OrderMoveFleets: unable to find a path from star system ({0}) to ({1}).",
                            source.Index,
                            destination.Index));
                    return false;
                }
            }
        }
        // An empty path only clears pending instructions; scheduling still goes ahead below.
        if (path.Path.Count == 0)
        {
            Diagnostics.LogWarning(
                "[DepartmentOfTransportation] OrderMoveFleets: path is empty.",
                "(source = " + source.Index + ", destination = " + destination.Index + ")");
            fleetList[0].Scheduler.PendingInstructions.Clear();
        }
        // The check for several fleets comes only after a path has been found, so multi-fleet
        // calls throw rather than return false.
        if (1 < fleetList.Count)
        {
            throw new NotSupportedException("[DepartmentOfTransportation] OrderMoveFleets: moving several fleets at once is not supported.");
        }

        // A new path is refused while an instruction is running or still queued. Only pending
        // instructions for later turns are dropped and replaced by the new schedule.
        if (fleetList[0].Scheduler.Current != null)
        {
            Diagnostics.LogWarning("[DepartmentOfTransportation] OrderMoveFleets: cannot schedule until all queued instructions are processed.");
            return false;
        }

        if (fleetList[0].Scheduler.Instructions.Count != 0)
        {
            Diagnostics.LogWarning("[DepartmentOfTransportation] OrderMoveFleets: cannot schedule until all queued instructions are processed.");
            return false;
        }

        if (fleetList[0].Scheduler.PendingInstructions.Count != 0)
        {
            fleetList[0].Scheduler.PendingInstructions.Clear();
        }

        // The path must be assigned before Schedule builds instructions from it. Clearing Ready
        // keeps the controller from reporting ready while the fleet has work to do.
        fleetList[0].Path = path;
        fleetList[0].Scheduler.Schedule(fleetList[0], path, deferredScheduling);
        this.PlayerController.Ready = false;

        return true;
    }

    /// <summary>
    /// Wrapper around to ProcessorScheduleFleetInstruction Order.
    /// </summary>
    private bool OrderEndScheduleFleetInstruction(Fleet fleet)
    {
        if (this.PlayerController == null)
        {
            Diagnostics.LogWarning("[DepartmentOfTransportation] OrderEndScheduleFleetInstruction : PlayerController is null");
            return false;
        }

        Diagnostics.Assert(null != this.PlayerController.Player);
        // Only the local player posts orders. Other instances learn about the end of an
        // instruction from the order processor.
        if (!this.PlayerController.Player.IsLocal)
        {
            return false;
        }

        Diagnostics.Assert(null != fleet);
        Diagnostics.Assert(null != fleet.Scheduler);
        Diagnostics.Assert(null != fleet.Scheduler.Current);
        Diagnostics.Assert(fleet.Empire == this.PlayerController.Player.Empire);

        // The payload is "fleetIndex;command". EndScheduleFleetInstructionProcessor takes
        // everything after the first separator as the command, so a command holding further
        // separators still arrives whole.
        string parameters = (
            string.Format("{0};{1}",
                fleet.Index,
                fleet.Scheduler.Current.Command));

        // While WaitingForOrder is set, Update stops its loop at this fleet until a processor
        // clears the flag.
        fleet.Scheduler.WaitingForOrder = true;
        this.PlayerController.PostNewOrder(Format(DepartmentOfTransportation.Orders.EndScheduleFleetInstruction), parameters);

        return false; // don't want the caller to dequeue its own order since this one is pending on the network.
    }


    /// <summary>
    /// Wrapper around to ProcessorScheduleFleetInstruction Order.
    /// </summary>
    private bool OrderScheduleFleetInstruction(Fleet fleet, FleetScheduler.Instruction instruction)
    {
        if (this.PlayerController == null)
        {
            Diagnostics.LogWarning("[DepartmentOfTransportation] OrderScheduleFleetInstruction : PlayerController is null");
            return false;
        }

        if (!this.PlayerController.Player.IsLocal)
        {
            Diagnostics.LogWarning("[DepartmentOfTransportation] OrderScheduleFleetInstruction : Player is not local");
            return false;
        }

        Diagnostics.Assert(null != fleet, "[DepartmentOfTransportation] OrderScheduleFleetInstruction: invalid null fleet parameter.");
        Diagnostics.Assert(null != instruction, "[DepartmentOfTransportation] OrderScheduleFleetInstruction: invalid null fleet instruction parameter.");

        // We cannot put an instruction (like a move) to a fleet that's orbiting a locked system.
        if (fleet.Orbit != null)
        {
            // An encounter-locked orbit blocks every instruction, not just moves.
            if (fleet.Orbit.EncounterBits.AllOn(this.Empire.Bit))
            {
                Diagnostics.LogError("[DepartmentOfTransportation] OrderScheduleFleetInstruction: cannot schedule the instruction because the orbiting system is locked.");
                return false;
            }
        }

        Diagnostics.Assert(null != fleet.Scheduler);
        // A scheduler runs at most one instruction at a time; the next one waits until the end
        // order clears Current.
        if (fleet.Scheduler.Current != null)
        {
            Diagnostics.LogError("[DepartmentOfTransportation] OrderScheduleFleetInstruction: cannot schedule instruction (" + instruction.Command + "), target fleet is already running one (" + fleet.Scheduler.Current.Command + ").");
            return false;
        }

        // A "path" command names a source and a destination system index. For tokens path, 4 and
        // 9, the fleet must orbit system 4 and is then moved to system 9 by a fresh pathfind
        // instead of being posted as an order. Non-numeric indices make int.Parse throw.
        if (instruction.Command.StartsWith("path"))
        {
            string[] tokens = instruction.Command.Split(String.Separators);
            if (3 > tokens.Length)
            {
                Diagnostics.LogError("[DepartmentOfTransportation] OrderScheduleFleetInstruction: path instruction should contain at least 2 parameters; got " + tokens.Length + " (" + instruction.Command + ").");
                return false;
            }

            int source = int.Parse(tokens[1]);
            int destination = int.Parse(tokens[2]);

            if (destination < 0 || destination >= this.Empire.Galaxy.StarSystems.Length)
            {
                Diagnostics.LogError("[DepartmentOfTransportation] OrderScheduleFleetInstruction: destination (" + destination + ") is out of range.");
                return false;
            }

            if (fleet.Orbit == null)
            {
                Diagnostics.LogError("[DepartmentOfTransportation] OrderScheduleFleetInstruction: source (" + source + ") differs from fleet's orbit (null).");
                return false;
            }
            if (source != fleet.Orbit.Index)
            {
                Diagnostics.LogError("[DepartmentOfTransportation] OrderScheduleFleetInstruction: source (" + source + ") differs from fleet's orbit (" + fleet.Orbit.Index + ").");
                return false;
            }

            if (IsGuarded(fleet.Orbit))
            {
                return false;
            }

            StarSystem system = this.Empire.Galaxy.StarSystems[destination];
            return MoveFleetInstruction(fleet, system, PathMethod.GameRules);
        }


        // Only instructions with a positive duration are timed and posted; a zero or negative
        // duration is refused.
        if (0 >= instruction.Duration)
        {
            Diagnostics.LogWarning("[DepartmentOfTransportation] OrderScheduleFleetInstruction: cannot schedule instruction (" + instruction.Command + "), because it has a duration of 0.");
            return false;
        }

        // Times are in milliseconds and truncated by the ulong cast. With Time 12.5 s and Duration
        // 2, start is 12500 and end is 14500.
        ulong startTime = (ulong)(this.NetworkManagementService.Time * 1000);
        ulong endTime = startTime + (ulong)(instruction.Duration * 1000);

        string parameters = fleet.Index.ToString();
        if (fleet.Path == null)
        {
            Diagnostics.LogWarning(
                string.Format(
                    "[DepartmentOfTransportation] OrderScheduleFleetInstruction: invalid null path. Empire = {0}, FleetIndex = {1}, FleetName = {2}, instruction = {3}",
                    this.Empire.Index,
                    fleet.Index,
                    fleet.Name,
                    instruction.Command));
            return false;
        }

        Diagnostics.Assert(null != fleet.Path.CurrentMovement);
        // The movement is encoded so that remote instances, which have no path of their own for
        // this fleet, can rebuild it in ScheduleFleetInstructionProcessor.
        parameters += ";" + this.EncodeMovement(fleet.Path.CurrentMovement);

        // Current instruction
        parameters += string.Format(";{0},{1},{2},{3}", 
            startTime,
            endTime,
            -1,
            instruction.Command);
        
        // Pending instructions that will be executed on next turn
        foreach (FleetScheduler.Instruction EncodeInstruction in fleet.Scheduler.Instructions)
        {
            parameters += string.Format(";{0},{1},{2},{3}",
                EncodeInstruction.StartTime,
                EncodeInstruction.EndTime,
                EncodeInstruction.Turn,
                EncodeInstruction.Command);
        }

        // Pending instructions that will be executed on next.next turn
        foreach (FleetScheduler.Instruction EncodeInstruction in fleet.Scheduler.PendingInstructions)
        {
            parameters += string.Format(";{0},{1},{2},{3}",
                EncodeInstruction.StartTime,
                EncodeInstruction.EndTime,
                EncodeInstruction.Turn,
                EncodeInstruction.Command);
        }

        // Set before posting, so Update stops issuing work until the order comes back through
        // ScheduleFleetInstructionProcessor.
        fleet.Scheduler.WaitingForOrder = true;
        this.PlayerController.PostNewOrder(Format(Orders.ScheduleFleetInstruction), parameters);
        return true;
    }


    /// <summary>
    /// Decodes a text string into a fleet instruction. The string encoding format is defined as follows:
    /// "start,end,turn,command"; a negative turn stands for the current turn.
    /// </summary>
    private FleetScheduler.Instruction DecodeInstruction(string parameters)
    {
        // format all parameters on 4 fields
        string[] tokens = parameters.Split(new char[] { ',' }, 4);
        // The split is limited to 4 fields, so commas inside the command stay in tokens[3]. For
        // "12500,14500,-1,move a,b", the command is "move a,b" and turn -1 becomes the current
        // game turn.
        Diagnostics.Assert(tokens.Length == 4, 
            "[DepartmentOfDefense] DecodeInstruction: invalid number of parameters (" + parameters + "), expecting 4 or more.");

        ulong startTime = ulong.Parse(tokens[0]);
        ulong endTime   = ulong.Parse(tokens[1]);
        int   turn      = int.Parse(tokens[2]);
        if (turn < 0)
        {
            IGameService gameServices = _Services.GetService<IGameService>();
            turn = gameServices.GameInfo.Turn;
        }

        FleetScheduler.Instruction instruction = new FleetScheduler.Instruction()
        {
            Command   = tokens[3],
            StartTime = startTime,
            EndTime   = endTime,
            Turn      = turn
        };

        return instruction;
    }

    /// <summary>
    /// Decodes a text string into a Movement. The string encoding format is defined as follows:
    /// "cost,method,offset,speed,capacity,viewoffset,start,stop" where start and stop are the indices
    /// of the star systems in the galaxy.
    /// </summary>
    private Movement DecodeMovement(string parameters)
    {
        string[] tokens = parameters.Split(new char[] { ',' });
        // The field order must match EncodeMovement exactly. The method is parsed as an enum name,
        // which is the form string.Format writes for an enum value.
        Diagnostics.Assert(tokens.Length == 8, 
            "[DepartmentOfDefense] DecodeMovement: invalid number of parameters (" + parameters + "), expecting 8 or more.");

        IGameService gameServices = _Services.GetService<IGameService>();

        Movement Movement = new Movement();
        int pathCost = int.Parse(tokens[0]);
        MovementMethod method = (MovementMethod)Enum.Parse(typeof(MovementMethod), tokens[1]);
        
        int beginOffset = int.Parse(tokens[2]);
        int fleetSpeed = int.Parse(tokens[3]);
        int fleetStartCapacity = int.Parse(tokens[4]);
        int viewOffset = int.Parse(tokens[5]);

        int starIndex1 = int.Parse(tokens[6]);
        int starIndex2 = int.Parse(tokens[7]);

        // System indices are checked against the galaxy from the game service. An out-of-range
        // index makes this return null, and the caller then drops the whole order.
        int starCount = gameServices.Game.Galaxy.StarSystems.Length;
        if (starIndex1 < 0 || starIndex1 >= starCount || starIndex2 < 0 || starIndex2 >= starCount)
        {
            Diagnostics.LogError("[DepartmentOfDefense] DecodeMovement: star system index is out of range (" + parameters + ").");
            return null;
        }

        StarSystem sysStart = gameServices.Game.Galaxy.StarSystems[starIndex1];
        StarSystem sysStop = gameServices.Game.Galaxy.StarSystems[starIndex2];

        Movement.InitMovement(pathCost, method, beginOffset, fleetSpeed, fleetStartCapacity, viewOffset, sysStart, sysStop);
        return Movement;
    }

    /// <summary>
    /// Encodes a Movement into a comma separated text string.
    /// </summary>
    private string EncodeMovement(Movement movement)
    {
        // The eight fields are written in the order DecodeMovement reads them, with the start and
        // end systems sent as galaxy indices.
        return string.Format("{0},{1},{2},{3},{4},{5},{6},{7}", 
            movement.Cost,
            movement.Method,
            movement.Offset,
            movement.FleetSpeed,
            movement.FleetStartCapacity,
            movement.ViewOffset,
            movement.Start.Index,
            movement.End.Index);
    }


    /// <summary>
    /// "Player.EndSchedule" Order processor callbacks.
    /// </summary>
    private void EndScheduleFleetInstructionProcessor(string name, string parameters)
    {
        // Any exception raised while parsing or handling is caught and dropped, and in that case
        // the WaitingForOrder reset below is not reached.
        try
        {
            string[] tokens = parameters.Split(String.Separators);
            Diagnostics.Assert(tokens.Length >= 2,
                "[DepartmentOfDefense] EndScheduleFleetInstructionProcessor: invalid number of parameters (" + parameters + "), expecting 2 or more.");

            // read the fleet out of the parameters and update the instruction queue accordingly
            // (instead of keeping a reference to the fleet that's sent over the network).
            int fleetIndex = int.Parse(tokens[0]);
            Diagnostics.Assert(fleetIndex < this.Fleets.Count, "[DepartmentOfDefense] EndScheduleFleetInstructionProcessor: fleet index is out of range.");
            // The assert reports only the upper bound in debug builds; this check also rejects
            // negative indices at run time.
            if (fleetIndex < 0 || fleetIndex >= this.Fleets.Count)
            {
                return;
            }

            Fleet fleet = this.Fleets[fleetIndex];
            if (fleet == null)
            {
                return;
            }

            if (fleet.Scheduler.Current != null)
            {
                // The command is everything after the fleet index and one separator character. The
                // instruction is ended only when it still matches Current, so an order that
                // arrives late or twice does nothing.
                string currentInstruction = parameters.Substring(tokens[0].Length + 1);
                if (currentInstruction == fleet.Scheduler.Current.Command)
                {
                    this.OnEndScheduleFleetInstruction(fleet);
                }
            }

            // The flag is cleared even when nothing matched, which lets Update carry on.
            fleet.Scheduler.WaitingForOrder = false;
        }
        catch { }
    }

    // Process an Schedule Instruction and call the callback function OnBeginScheduleFleetInstruction
    private void ScheduleFleetInstructionProcessor(string name, string parameters)
    {
        // The fields are the fleet index, the encoded movement, the current instruction and then
        // any queued instructions, matching what OrderScheduleFleetInstruction posts.
        string[] tokens = parameters.Split(new char[] { ';' });
        Diagnostics.Assert(tokens.Length >= 3, 
            "[DepartmentOfDefense] ScheduleFleetInstructionProcessor: invalid number of parameters (" + parameters + "), expecting 3 or more.");
        if (tokens.Length < 3)
        {
            Diagnostics.LogError("[DepartmentOfDefense] ScheduleFleetInstructionProcessor: invalid number of parameters (" + parameters + "), expecting 3 or more.");
            return;
        }

        int fleetIndex;
        if (!int.TryParse(tokens[0], out fleetIndex) || fleetIndex < 0 || fleetIndex >= Fleets.Count)
        {
            Diagnostics.LogError("[DepartmentOfDefense] ScheduleFleetInstructionProcessor: fleet index is out of range.");
            return;
        }

        Fleet fleet = Fleets[fleetIndex];
        if (fleet == null)
        {
            Diagnostics.LogError("[DepartmentOfDefense] ScheduleFleetInstructionProcessor: fleet is null.");
            return;
        }

        // The local instance keeps its own path and queues. Remote instances rebuild a
        // one-movement path from the payload.
        if (this.Empire.Player.IsLocal == false)
        {
            Movement movement = this.DecodeMovement(tokens[1]);
            if (movement == null)
            {
                return;
            }
            fleet.Path = new GalaxyPath(fleet);
            fleet.Path.PushNode(movement);
        }

        // Every instance adopts the posted instruction as Current, so timing and the later end
        // order refer to the same command.
        fleet.Scheduler.Current = this.DecodeInstruction(tokens[2]);
        fleet.Scheduler.WaitingForOrder = false;

        // On remote instances both queues are replaced. A decoded turn of 0 goes to Instructions;
        // every other turn, including -1 after it has become the current turn, goes to
        // PendingInstructions.
        if (this.Empire.Player.IsLocal == false)
        {
            fleet.Scheduler.Instructions.Clear();
            fleet.Scheduler.PendingInstructions.Clear();
            for (int index = 3; index < tokens.Length; ++index)
            {
                FleetScheduler.Instruction instruction = this.DecodeInstruction(tokens[index]);
                if (instruction.Turn == 0)
                {
                    fleet.Scheduler.Instructions.Enqueue(instruction);
                }
                else
                {
                    fleet.Scheduler.PendingInstructions.Enqueue(instruction);
                }
            }
        }

        // Raised last, once Current and the queues reflect the order, so handlers see the final
        // state.
        this.OnBeginScheduleFleetInstruction(fleet, fleet.Scheduler.Current);
    }

    #endregion

    #region Order Handlers
    public static class Orders
    {
        /// <summary>
        /// These order names are registered in Bind and removed in Unbind. The posting code and the
        /// processors must use the same names.
        /// </summary>
        public static StaticString EndScheduleFleetInstruction = new StaticString("Fleet.EndSchedule");
        public static StaticString ScheduleFleetInstruction = new StaticString("Fleet.Schedule");
    }
    #endregion

    #region Properties

    /// <summary>
    /// Set in Bind, so Fleets and everything built on it can only be used after binding.
    /// </summary>
    public DepartmentOfDefense DepartmenentOfDefense
    {
        get;
        private set;
    }

    public System.Collections.ObjectModel.ReadOnlyCollection<Fleet> Fleets
    {
        // Returns the defense department's collection, so fleet indices sent in orders are
        // positions in that list. Entries may be null.
        get { return DepartmenentOfDefense.Fleets; }
    }

    public override string Name
    {
        get { return "DepartmentOfTransportation"; }
    }

    public INetworkManagementService NetworkManagementService
    {
        get;
        private set;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Returns true whether or not the base bind succeeded. The wiring below happens only on
    /// success.
    /// </summary>
    public override bool Bind()
    {
        if (base.Bind())
        {
            Diagnostics.Assert(null != this.PlayerController);

            this.DepartmenentOfDefense = this.Empire.DepartmentOfDefense;

            // Both the guard handler and the order processors are removed in Unbind, which uses
            // the same delegates.
            this.Empire.Galaxy.GuardRefreshed += new Galaxy.StarSystemEventHandler(Galaxy_GuardRefreshed);

            this.PlayerController.AddOrderProcessor(Format(Orders.ScheduleFleetInstruction), this.ScheduleFleetInstructionProcessor);
            this.PlayerController.AddOrderProcessor(Format(Orders.EndScheduleFleetInstruction), this.EndScheduleFleetInstructionProcessor);

        }
        return true;
    }

    public override bool EndTurn(int pass)
    {
        switch (pass)
        {
            // Pass 7 resets every ship, in fleets and in the hangars of the empire's systems.
            // Setting the Movement base to 0 is the state OnEndScheduleFleetInstruction builds on,
            // raising it towards 1 as parsecs are travelled.
            case 7: // All fleets refresh properties
                
                // For each fleets
                for (int i = 0; i < this.Fleets.Count; i++)
                {
                    if (this.Fleets[i] == null)
                    {
                        continue;
                    }

                    // For each ship refresh properties and forces max movement
                    foreach (Ship ship in this.Fleets[i].Ships)
                    {
                        if (ship == null)
                        {
                            continue;
                        }

                        // Force max movement
                        ship.SetPropertyBaseValue(SimulationObjectProperties.Movement, 0f);

                        // Allow healing
                        ship.SetPropertyBaseValue(SimulationObjectProperties.CanHeal, 1f);
                    }

                    // Ship base values change first; the fleet simulation object is then updated
                    // and the fleet refreshed, so the totals include the new ship values.
                    this.Fleets[i].SimulationObject.UpdateProperties();
                    this.Fleets[i].RefreshProperties(false);
                }

                // Star systems hangar refresh properties
                Ship[] hangar = null;
                ReadOnlyCollection<StarSystem> systems = this.Empire.DepartmentOfTheInterior.StarSystems;

                for (int systemIndex = 0; systemIndex < systems.Count; systemIndex++)
                {

                    // Get Hangar for this star system
                    hangar = DepartmenentOfDefense.GetHangarByStarSystem(systems[systemIndex]);

                    // Systems without a hangar are skipped.
                    if (hangar == null)
                    {
                        continue;
                    }

                    for (int shipIndex = 0; shipIndex < hangar.Length; shipIndex++)
                    {
                        if (hangar[shipIndex] != null)
                        {
                            hangar[shipIndex].SetPropertyBaseValue(SimulationObjectProperties.Movement, 0f);
                            hangar[shipIndex].SetPropertyBaseValue(SimulationObjectProperties.CanHeal, 1f);
                            hangar[shipIndex].RefreshLocalProperties(true);
                        }
                    }
                }

                return true;
        }

        // Any pass other than 7 returns pass < 7: true for passes 0 to 6, false for passes above
        // 7.
        return pass < 7;
    }

    public override bool FinishTurn(int pass)
    {
        Diagnostics.Assert(null != this.Empire);
        Diagnostics.Assert(null != this.Empire.Player);

        // Only the local empire promotes its pending instructions. Remote instances get their
        // queues through schedule orders.
        if (!this.Empire.Player.IsLocal)
        {
            return base.FinishTurn(pass);
        }

        PerformFleetsPlannedMoves();

        return base.FinishTurn(pass);
    }

    /// <summary>
    /// Read-only check: true when any fleet outside a guarded orbit has a pending instruction for
    /// exactly the current turn. Unlike PerformFleetsPlannedMoves it moves nothing.
    /// </summary>
    public bool FleetsHavePlannedMoves()
    {
        IGameService game = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != game);
        Diagnostics.Assert(null != game.GameInfo);

        for (int i = 0; i < this.Fleets.Count; i++)
        {
            if (this.Fleets[i] == null) continue;

            // Guarded system locked the diplo
            if (this.Fleets[i].Orbit != null && IsGuarded(this.Fleets[i].Orbit)) continue;

            FleetScheduler fleetScheduler = this.Fleets[i].Scheduler;
            Diagnostics.Assert(null != fleetScheduler);

            if (fleetScheduler.PendingInstructions.Count != 0)
            {
                foreach (FleetScheduler.Instruction EncodeInstruction in fleetScheduler.PendingInstructions)
                {
                    if (EncodeInstruction.Turn == game.GameInfo.Turn)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Logical pending moves must be performed before ending the turn.
    /// </summary>
    public void PerformFleetsPlannedMoves()
    {
        IGameService game = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != game);
        Diagnostics.Assert(null != game.GameInfo);
        for (int i = 0; i < this.Fleets.Count; i++)
        {
            if (this.Fleets[i] == null) continue;

            // Guarded system locked the diplo
            if (this.Fleets[i].Orbit != null && IsGuarded(this.Fleets[i].Orbit)) continue;

            // The simulation object is refreshed for every fleet not held in a guarded orbit, even
            // when it has nothing pending.
            this.Fleets[i].SimulationObject.RefreshProperties();
            FleetScheduler fleetScheduler = this.Fleets[i].Scheduler;
            Diagnostics.Assert(null != fleetScheduler);
            if (fleetScheduler.PendingInstructions.Count != 0)
            {
                FleetScheduler.Instruction instruction;
                instruction = fleetScheduler.PendingInstructions.Peek();

                // flush invalid pending instructions
                while (instruction.Turn < game.GameInfo.Turn)
                {
                    Diagnostics.LogWarning("[DepartmentOfTransportation] FinishTurn: flushing invalid instruction, command = \"" + instruction.Command + "\".");
                    fleetScheduler.PendingInstructions.Dequeue();

                    if (fleetScheduler.PendingInstructions.Count == 0)
                    {
                        // Setting instruction to null skips the promotion loop once the queue has
                        // been emptied.
                        instruction = null;
                        break;
                    }
                    instruction = fleetScheduler.PendingInstructions.Peek();
                }
                while (instruction != null && instruction.Turn == game.GameInfo.Turn)
                {
                    fleetScheduler.Instructions.Enqueue(fleetScheduler.PendingInstructions.Dequeue());
                    if (fleetScheduler.PendingInstructions.Count == 0)
                    {
                        break;
                    }
                    instruction = fleetScheduler.PendingInstructions.Peek();
                    Diagnostics.Assert(instruction.Turn >= game.GameInfo.Turn);
                }
            }
        }
    }

    /// <summary>
    /// Interupting the fleet will remove all the fleet's instructions.
    /// </summary>
    public void InteruptFleet(Fleet fleet)
    {
        Diagnostics.Assert(null != fleet);
        Diagnostics.Assert(null != fleet.Scheduler);

        // Only an orbiting fleet can be interrupted; a fleet in transit is left as it is.
        if (fleet.Orbit == null)
        {
            Diagnostics.LogError("[DepartmentOfTransportation] InteruptFleet: cannot interrupt a fleet that is not in orbit.");
            return;
        }

        if (fleet.Scheduler.Current != null)
        {
            // The event fires before Interupt, so handlers still see the running instruction
            // through the event arguments.
            this.OnInteruptFleetInstruction(fleet);
        }

        fleet.Scheduler.Interupt(fleet);

        // The idle state is refreshed after the scheduler has been emptied, so it reflects the
        // interrupted fleet.
        fleet.RefreshIdle();
    }
    
    // Release fleet a released fleet will resume from it's previous destination
    public void ReleaseFleet(Fleet fleet)
    {
        Diagnostics.Assert(null != fleet);

        // Reschedules along the fleet's existing path to its end. MoveFleetInstruction refuses
        // while an instruction is current or queued, so this only takes effect once the scheduler
        // is empty.
        if (fleet.Path != null && fleet.Path.End != null)
        {
            this.MoveFleetInstruction(fleet, fleet.Path.End, PathMethod.GameRules, fleet.Path);
        }

        fleet.RefreshIdle();
    }

    /// <summary>
    /// A system is guarded when another empire has its guard bit set on it and the diplomatic table
    /// does not let this empire move through that guard. An empire's own guards never block it.
    /// </summary>
    public bool IsGuarded(StarSystem starSystem)
    {
        // Is this guard an opponent ? 
        for (int i = 0; i < this.Empire.Galaxy.Empires.Length; i++)
        {
            if (i == this.Empire.Index)
                continue;

            if (starSystem.GuardBits.AnyOn(this.Empire.Galaxy.Empires[i].Bit))
            {
                if (!DiplomaticStatusDatatableElement.CanMoveThroughtGuard(this.Empire.Galaxy.Empires[i], this.Empire))
                    return true;
            }
        }
        
        return false;
    }

    public override void Unbind()
    {
        if (this.PlayerController != null)
        {
            // Removing a newly created delegate works because C# delegate equality compares the
            // target and the method.
            this.Empire.Galaxy.GuardRefreshed -= new Galaxy.StarSystemEventHandler(Galaxy_GuardRefreshed);
            this.PlayerController.RemoveOrderProcessor(Format(Orders.ScheduleFleetInstruction), this.ScheduleFleetInstructionProcessor);
            this.PlayerController.RemoveOrderProcessor(Format(Orders.EndScheduleFleetInstruction), this.EndScheduleFleetInstructionProcessor);
        }

        base.Unbind();
    }

    public override void Update()
    {
        // This uses the same millisecond clock as the EndTime values in
        // OrderScheduleFleetInstruction.
        ulong currentTimeMs = (ulong)(NetworkManagementService.Time * 1000);

        // Note that the the modification of the collection
        // should be done on end turn
        for (int i = 0; i < this.Fleets.Count; i++)
        {
            Fleet fleet = this.Fleets[i];

            // Could be null if the fleet was disbanded this turn
            if (fleet == null) continue;

            FleetScheduler scheduler = fleet.Scheduler;
            Diagnostics.Assert(null != scheduler);

            // A fleet waiting for a network order ends the whole update early. Fleets after it in
            // the list are not processed this time.
            if (fleet.Scheduler.WaitingForOrder)
            {
                this.PlayerController.Ready = false;
                return;
            }

            if (scheduler.Current != null)
            {
                this.PlayerController.Ready = false;
                // An expired instruction is only ended by posting the end order; Current stays set
                // until EndScheduleFleetInstructionProcessor handles that order.
                if (scheduler.Current.EndTime <= currentTimeMs)
                {
                    if (this.Empire.Player.IsLocal)
                    {
                        this.OrderEndScheduleFleetInstruction(fleet);
                        this.PlayerController.Ready = false;
                    }
                }
                else
                {
                    // Check for detection by all opponent empires
                    for (int j = 0; j < this.Empire.Galaxy.Empires.Length; j++)
                    {
                        if (this.Empire.Galaxy.Empires[j] == this.Empire)
                        {
                            continue;
                        }

                        this.Empire.Galaxy.Empires[j].DepartmentOfDefense.CheckSentriesDetectionForFleet(fleet);
                    }

                    continue;
                }
            }

            // Reached only when Current has expired. The update stops here, so only one expired
            // instruction is dealt with per call.
            if (scheduler.Current != null)
            {
                this.PlayerController.Ready = false;
                return;
            }

            // fleet is running in auto-mode.
            if (this.Empire.Player != null && this.Empire.Player.IsLocal)
            {
                // The next queued destination is dequeued only when the fleet has no path and no
                // instructions, so it starts as soon as the previous move has arrived.
                if (fleet.Path == null && scheduler.Instructions.Count == 0 && scheduler.NextDestinations.Count != 0)
                {
                    FleetScheduler.MovementDestination nextDestination = scheduler.NextDestinations.Dequeue();
                    this.MoveFleetInstruction(fleet, nextDestination.DestinationSystem, nextDestination.PathMethod);
                }

                // process next instruction scheduled
                if (scheduler.Instructions.Count != 0)
                {
                    // At most one instruction is dequeued per update. An encounter on the orbited
                    // system holds it in the queue until the next update.
                    this.PlayerController.Ready = false;
                    if (fleet.Orbit != null && fleet.Orbit.EncounterBits.AnyOn(this.Empire.Bit))
                    {
                        continue;
                    }

                    FleetScheduler.Instruction instruction = scheduler.Instructions.Dequeue();
                    this.OrderScheduleFleetInstruction(fleet, instruction);
                }

                // fleet has nothing scheduled, we ask explore if it is in auto-explore mode
                if (scheduler.Instructions.Count == 0
                    && scheduler.NextDestinations.Count == 0
                    && fleet.Path == null
                    && fleet.Orbit != null
                    && fleet.IsAutoExplore
                    && !IsGuarded(fleet.Orbit))
                {
                    // Do nothing if in system that is guarded.
                    this.AutoExploreFleetInstruction(fleet);
                }
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The service reference is released only on the first dispose; the base class then handles
        // its own disposal.
        if (!this.Disposed)
        {
            this.NetworkManagementService = null;
        }

        base.Dispose(disposing);
    }
    #endregion

    #region Events
    private void OnBeginScheduleFleetInstruction(Fleet fleet, FleetScheduler.Instruction instruction)
    {
        // Upon starting a move command, release system
        var commands = instruction.Command.Split(String.Separators);
        Diagnostics.Assert(0 <= commands.Length);
        // A move command releases the fleet from its orbit when the move starts, so the fleet
        // counts as in transit for the whole move.
        if ((StaticString)commands[0] == FleetScheduler.CommandToken.Move && fleet.Orbit != null)
        {
            this.DepartmenentOfDefense.Orbit(fleet, null);
        }

        if (this.BeginScheduleInstruction != null)
        {
            this.BeginScheduleInstruction(
                this, new BeginScheduleInstructionEventArgs(fleet, instruction));
        }
    }

    private void OnEndScheduleFleetInstruction(Fleet fleet)
    {
        try
        {
            Diagnostics.Assert(null != fleet);
            Diagnostics.Assert(null != fleet.Scheduler);
            Diagnostics.Assert(null != fleet.Scheduler.Current);

            // A move command's tokens, after "move", are the start index, end index, ETA, starting
            // offset, progress and movement method number, so at least 7 tokens are needed.
            string[] commands = fleet.Scheduler.Current.Command.Split(String.Separators);
            Diagnostics.Assert(0 <= commands.Length);
            if ((StaticString)commands[0] == FleetScheduler.CommandToken.Move)
            {
                Diagnostics.Assert(7 <= commands.Length);

                // the ETA of the move, and its destination.
                int eta = int.Parse(commands[3]);
                int offset = int.Parse(commands[4]);
                int progress = int.Parse(commands[5]);
                int method = int.Parse(commands[6]);

                // parsecs for achievements
                Player player = _Services.GetService<ISessionService>().LocalPlayer;

                // The travel statistic counts only moves made by the local player's empire.
                if (player.Empire == Empire)
                    _Services.GetService<IGameService>().Game.SteamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.PARSEC_TRAVEL, progress);

                // set fleet ships speed
                for (int index = 0; index < fleet.Ships.Length; ++index)
                {
                    if (fleet.Ships[index] == null)
                        continue;

                    SimulationObjectProperty movemmentProperty = fleet.Ships[index].SimulationObject.GetProperty(SimulationObjectProperties.Movement);

                    // Movement used is a fraction added to the base value and capped at 1. For
                    // Warp with progress 3 and Speed 6, a base of 0 becomes 0.5; Free uses
                    // FreeSpeed instead, and any other method marks movement as fully used.
                    switch ((MovementMethod)method)
                    {
                        case MovementMethod.Free:
                            SimulationObjectProperty freeMovementSpeedProperty = fleet.Ships[index].SimulationObject.GetProperty(SimulationObjectProperties.FreeSpeed);
                            movemmentProperty.BaseValue = Math.Min(1f, movemmentProperty.BaseValue + ((float)progress / freeMovementSpeedProperty.Value));
                            break;

                        case MovementMethod.Warp:
                            SimulationObjectProperty movementSpeedProperty = fleet.Ships[index].SimulationObject.GetProperty(SimulationObjectProperties.Speed);
                            movemmentProperty.BaseValue = Math.Min(1f, movemmentProperty.BaseValue + ((float)progress / movementSpeedProperty.Value));
                            break;

                        default:
                            movemmentProperty.BaseValue = 1f;
                            break;
                    }
                }
                // update fleet state.
                fleet.SimulationObject.RefreshProperties();

                // The path offset advances only when the current movement still joins the same two
                // systems the command names, so a path replaced in the meantime is not changed.
                if (null != fleet.Path && null != fleet.Path.CurrentMovement)
                {
                    // Move on to next...
                    int starIndex1 = int.Parse(commands[1]);
                    int starIndex2 = int.Parse(commands[2]);
                    if (fleet.Path.CurrentMovement.Start.Index == starIndex1
                    && fleet.Path.CurrentMovement.End.Index == starIndex2)
                    {
                        fleet.Path.CurrentMovement.Offset = offset + progress;
                    }
                }

                fleet.RefreshProperties(false);

                // Arrival happens once offset plus progress reaches the ETA: with ETA 10, offset 6
                // and progress 4, the fleet arrives.
                if (eta <= offset + progress)
                {
                    int starIndex = int.Parse(commands[2]);
                    StarSystem system = this.Empire.Galaxy.StarSystems[starIndex];

                    // A first visit is reported before the fleet enters orbit. A snapshot of the
                    // system is then taken for this empire.
                    if (!system.VisitBits.AllOn(this.Empire.Bit))
                    {
                        this.Empire.DepartmentOfTheInterior.OnSystemVisited(system, fleet);
                    }

                    this.DepartmenentOfDefense.Orbit(fleet, system);
                    system.TakeSnapshot(this.Empire);

                    // clear all move instructions.
                    while (fleet.Scheduler.Instructions.Count > 0
                        && fleet.Scheduler.Instructions.Peek().Command.StartsWith("move"))
                    {
                        fleet.Scheduler.Instructions.Dequeue();
                    }

                    fleet.Path = null;
                }
            }
        }
        catch (System.Exception ex)
        {
            Diagnostics.LogError("###################### DPT OF TRANS. EXCEPTION", ex.ToString());
        }

        // Current is cleared even when the handling above threw, so the scheduler can take the
        // next instruction.
        fleet.Scheduler.Current = null;
    }

    private void OnInteruptFleetInstruction(Fleet fleet)
    {
        if (null != this.InteruptInstruction)
        {
            // No instruction is passed, so the arguments take the scheduler's Current, which is
            // still set at this point.
            this.InteruptInstruction(this, new BeginScheduleInstructionEventArgs(fleet));
        }
    }

    // When guard is refreshed, load order to refresh the fleet path on connected clients
    private void Galaxy_GuardRefreshed(StarSystem starSystem, Empire invader)
    {
        IGameService game = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != game);
        Diagnostics.Assert(null != game.GameInfo);

        // Only the local instance issues new orders; remote instances follow through the resulting
        // schedule orders.
        if (!this.Empire.Player.IsLocal)
        {
            return;
        }

        for (int i = 0; i < this.Fleets.Count; i++)
        {
            if (this.Fleets[i] == null) continue;

            if (this.Fleets[i].Orbit != null && this.Fleets[i].Orbit == starSystem)
            {
                // The fleet is still trapped
                if (this.Fleets[i].Path != null && this.Fleets[i].Path.CurrentMovement != null)
                {
                    // A fleet in the refreshed system that still has a movement in flight is
                    // rescheduled along its existing path to that movement's end, with deferred
                    // scheduling.
                    this.MoveFleetInstruction(
                        this.Fleets[i],
                        this.Fleets[i].Path.CurrentMovement.End,
                        PathMethod.GameRules,
                        this.Fleets[i].Path,
                        false,
                        true);

                    // Listeners are told about the planned move only if the fleet still has a path
                    // after rescheduling.
                    if (this.Fleets[i].Path != null)
                    {
                        if (this.FleetMovePlanning != null)
                            this.FleetMovePlanning(this.Fleets[i]);
                    }
                }
            }
        }
    }

    #endregion
}
