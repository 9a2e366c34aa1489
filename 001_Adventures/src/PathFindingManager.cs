using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;


/// <summary>
/// The Manager that computes the paths of the fleets between the star systems of the galaxy.
/// </summary>
public class PathFindingManager : _Manager, IService, IPathFindingService
{
	#region Fields

	/// <summary>
	/// The galaxy graph that store the routes from one system to another.
	/// </summary>
	private GalaxyGraph galaxyGraph;

	/// <summary>
	/// Flag indicating if data from galaxy has been loaded correctly.
	/// </summary>
	private bool gameLoaded;

	#endregion

	#region Initialization methods
	/// <summary>
	/// Constructor is explicit to define the name inside the service
	/// </summary>
	public PathFindingManager()
		: base()
	{
		this.Name = "PathFindingManager";
	}

	protected override IEnumerator BindServices()
	{
		_Services.AddService<IPathFindingService>(this);
		return base.BindServices();
	}

	protected override void Awake()
	{
		base.Awake();
	}

	#endregion

	#region Class methods

	/// <summary>
	/// Compute the cost for a route. We need to check if the way is free first.
	/// </summary>
	/// <param name="x">The x component.</param>
	/// <param name="y">The y component.</param>
	/// <param name="galaxyGraph">The galaxy graph.</param>
	/// <param name="fleetParams">The fleet parameter.</param>
	public static void DistanceBetween(int x, int y, GalaxyGraph galaxyGraph, FleetParameters fleetParams, float lastDistance, float mvtCapacity, out MovementMethod method, out float turnCost, out int cost, float progress = 1.0f)
	{
		// By default infinite cost, will not take the path.
		turnCost = float.PositiveInfinity;
		cost = int.MaxValue;
		method = MovementMethod.None;

		Diagnostics.Assert(fleetParams.Empire != null);

        // Retrieve starsystem and check states
        StarSystem start = galaxyGraph.Galaxy.StarSystems[x];
        StarSystem target = galaxyGraph.Galaxy.StarSystems[y];

        // The route is refused only when neither end has been explored by the empire or its
        // allies; one explored end is enough.
        if (!(start.ExplorationBits.AnyOn(fleetParams.Empire.AllianceBits.Bits) || target.ExplorationBits.AnyOn(fleetParams.Empire.AllianceBits.Bits)))
        {
            // Totally unknown star system for the player => infinite cost
            turnCost = float.PositiveInfinity;
            cost = int.MaxValue;
            method = MovementMethod.None;
            return;
        }

        // Specific case for wormholes2
        if (fleetParams.WormHoles2Unlock && start.IsWormholeGate && target.IsWormholeGate && start.Empire == fleetParams.Empire && target.Empire == fleetParams.Empire)
        {
            cost = 1;
            turnCost = EvaluateTurnCost(MovementMethod.Wormhole2, cost, 1, lastDistance, 1 , progress );

            method = MovementMethod.Wormhole2;
            return;
        }

        GalaxyGraph.EdgesCost[,] graph = galaxyGraph.Graph;

        // A stored cost of 65535 marks a pair of systems with no direct route; any other value is
        // a usable edge.
        if (graph[x, y].Cost != 65535) // there is a way
        {
            if (graph[x, y].Method == MovementMethod.Warp)
            {
                // The movement budget is scaled by warp speed and rounded, so a fleet with 0.5 of
                // its movement left and speed 4 gets a capacity of 2.
                int capacity = UnityEngine.Mathf.RoundToInt(mvtCapacity * fleetParams.WarpSpeed);

                cost = graph[x, y].Cost;
                turnCost = EvaluateTurnCost(MovementMethod.Warp, cost, fleetParams.WarpSpeed, lastDistance, capacity, progress);
                method = MovementMethod.Warp;
            }
            else if (graph[x, y].Method == MovementMethod.Wormhole && fleetParams.WormHolesUnlock)
            {
                cost = graph[x, y].Cost;
                turnCost = EvaluateTurnCost(MovementMethod.Wormhole, cost, 1, lastDistance, 1, progress);

                method = MovementMethod.Wormhole;
            }
            else if (graph[x, y].Method == MovementMethod.Free && fleetParams.FreeUnlock)
            {
                cost = graph[x, y].Cost;
                int capacity = UnityEngine.Mathf.RoundToInt(mvtCapacity * fleetParams.FreeSpeed);

                turnCost = EvaluateTurnCost(MovementMethod.Free, cost, fleetParams.FreeSpeed, lastDistance, capacity , progress );
                method = MovementMethod.Free;
            }
        } 
	}


	/// <summary>
	/// Evaluates the cost a a path section taking into account how the previous section keep in advance the fleet position (in turn).
	/// </summary>
	/// <param name="method">movement method.</param>
	/// <param name="cost">The cost in parsec.</param>
	/// <param name="speed">The speed.</param>
	/// <param name="mvtCapacity">The percentage of the fleet movement capacity we want to take into account (wrt speed) .</param>
	/// <param name="lastTurnCost">The previous cost of the path, we need to consider the potential difference wiwth a new turn.</param>
	/// <returns>the cumulated cost in turn</returns>
	public static float EvaluateTurnCost(MovementMethod method, int cost, int speed, float lastTurnCost, int mvtCapacity, float progress = 1.0f)
	{
        // By default infinite cost, will not take the path.
        float turnCost = float.PositiveInfinity;

        if (cost != 65535) // there is a way
        {
            if (method == MovementMethod.Warp)
            {
                // Mvt cost is in turn
                Diagnostics.Assert(speed > 0);
                // Warp cost is distance over speed plus the unused share of the turn budget; cost
                // 10, speed 4 and capacity 2 give 2.5 + 0.5 = 3.0 turns.
                turnCost = (cost * progress) / speed + (1.0f - (float)mvtCapacity / (float)speed);
            }
            else if (method == MovementMethod.Wormhole || method == MovementMethod.Wormhole2)
            {

                // A zero-cost wormhole is free, and returning early keeps it from being charged
                // the remainder of the current turn below.
                if (cost == 0) //must handled ( WormHole2 OR 0 cost )
                {
                    turnCost = 0.0f;
                    return turnCost;
                }

                // Wormhole travel starts at a turn boundary, so the fraction left to the next
                // whole turn is added first; with lastTurnCost 1.3 that is 0.7.
                turnCost = Mathf.CeilToInt(lastTurnCost) - lastTurnCost;

                // When the previous section ends exactly on a turn, the full cost is paid;
                // otherwise the partial turn already counted replaces one turn, so 0.7 + (3 - 1) =
                // 2.7.
                turnCost += (turnCost == 0.0f) ? cost : (cost - 1);
                turnCost *= progress;
            }
            else if (method == MovementMethod.Free)
            {
                // Free movement uses the same formula as warp, with the free speed and its scaled
                // capacity.
                Diagnostics.Assert(speed > 0);
                turnCost = (cost * progress) / speed + (1.0f - (float)mvtCapacity / (float)speed);
            }
        }

		return turnCost;
	}

	public override void LoadGame()
	{
		base.LoadGame();

		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(gameService != null);
		Diagnostics.Assert(gameService.Game != null);
		Diagnostics.Assert(gameService.Game.Galaxy != null);

		// The graph is rebuilt for every loaded game, and path requests are accepted only after it
		// has been refreshed.
		this.galaxyGraph = new GalaxyGraph(gameService.Game.Galaxy);
		this.galaxyGraph.RefreshGalaxyGraph();

		// from this point we can start to handle path!
		gameLoaded = true;
	}


	/// <summary>
	/// Find the best path for a fleet from a starsystem to another one
	/// </summary>
	/// <param name="fleet">the fleet</param>
	/// <param name="start">The starting system</param>
	/// <param name="target">The ending system</param>
	/// <param name="pathMethod">The method to define how to find the fastest road</param>
	/// <param name="currentFleetMovement">The movement of the "traveler", if the fleet wasn't previously moving this parameter can be NULL</param>
	/// <returns> the Galaxy path will start from the system where the fleet is located</returns>
	public GalaxyPath FindPath(Fleet fleet, StarSystem start, StarSystem target, PathMethod pathMethod, Movement currentFleetMovement = null)
	{
		Diagnostics.Assert(gameLoaded, "[PathFindingManager] FindPath: cannot search a path (galaxy is not loaded yet).");
		Diagnostics.Assert(fleet != null);

		if (start == null || target == null)
		{
			return null;
		}

		//
		// Firstly, checks some special conditions.
		//

		// Get the fleet parameters - with dechargement of the next movement.
		FleetParameters fleetParams = new FleetParameters(fleet);

		// add the start range factor , (because fleet isn't in the right position)
		if (currentFleetMovement != null)
		{
			// For a fleet already moving, the search starts from the movement left at the end of
			// that move rather than from the fleet's current budget.
			fleetParams.MvtCapacity = currentFleetMovement.GetFleetMvtCapacityAtTheEnd();
		}

		// Specific case when the fleet is already on the target system.
		if (start == target)
		{
			// An empty node list still yields a path holding only the current movement, if any.
			return CreatePath(fleet, new List<int>(), currentFleetMovement);
		}

		// Checks if the fleet can go to target.
		if (!IsSystemAuthorized(fleetParams, target, pathMethod))
		{
			// An unreachable target gives the same empty path as being already there; callers
			// cannot tell them apart by the node list.
			return CreatePath(fleet, new List<int>(), currentFleetMovement);
		}
		// If we have a star system unknown, use the "no rule" method
		if (!IsSystemAuthorized(fleetParams, start, pathMethod))
		{
			// A start system that fails the rules would block the search at its first node, so all
			// rules are dropped for this search.
			pathMethod = PathMethod.NoRules;
		}

		List<int> accessibles = AccessibleSystems(fleet.Empire, fleetParams, pathMethod);

		List<int> nodes = null;

		// Both ends must pass the access rules for the method used; otherwise nodes stays null and
		// the path carries no new movements.
		if (accessibles.Contains(start.Index) && accessibles.Contains(target.Index))
		{
			if (pathMethod == PathMethod.FreeMovement)
			{
				// For free movement there is no path. We only add the start and end system
				nodes = new List<int>();
				int cost;
				float turnCost;
				MovementMethod method;

				// Free movement is a single straight jump; an infinite turn cost leaves the node
				// list empty.
				DistanceBetween(start.Index, target.Index,galaxyGraph,fleetParams,0.0f,fleetParams.MvtCapacity,out method, out turnCost, out cost);
				if ( turnCost != float.PositiveInfinity)
				{
					nodes.Add(start.Index);
					nodes.Add(target.Index);
				}
			}
			else
			{
				nodes = Dijkstra.FindPath(this.galaxyGraph, fleetParams, accessibles, start, target);
			}
		}

		return CreatePath(fleet, nodes, currentFleetMovement);
	}

	/// <summary>
	/// Evaluate the length from a starsystem to another one
	/// </summary>
	/// <param name="empire">the empire</param>
	/// <param name="start">The starting system</param>
	/// <param name="target">The ending system</param>
	/// <param name="pathMethod">The method to define how to find the fastest road</param>
	/// <returns> a float which is the length </returns>
	public float FindPathLength(Empire empire, StarSystem start, StarSystem target, PathMethod pathMethod)
	{
		Diagnostics.Assert(gameLoaded, "[PathFindingManager] PathLength: cannot search a path (galaxy is not loaded yet).");

		if (start == null || target == null)
		{
			return float.PositiveInfinity;
		}

		// Get the fleet parameters - with dechargement of the next movement.
		FleetParameters fleetParams = new FleetParameters(empire);

		List<int> accessibles = AccessibleSystems(empire, fleetParams, pathMethod);
		List<int> nodes = null;

		// Unlike FindPath, this applies no special cases for a matching start and target or for an
		// unknown start.
		if (accessibles.Contains(start.Index) && accessibles.Contains(target.Index))
		{
			nodes = Dijkstra.FindPath(this.galaxyGraph, fleetParams, accessibles, start, target);
		}

		// A null or one-node result gives an infinite length.
		return GetLength(nodes);
	}


	/// <summary>
	/// immediate neighbours
	/// </summary>
	public StarSystem[] FindNeighbours(Empire empire, StarSystem system, float maxTurnDistance, 
        bool addWarpNeighbours, bool allowWormHoles = false)
	{
		List<StarSystem> neighboursList = new List<StarSystem>();
		FleetParameters parameters = new FleetParameters(empire);
        InternalFindNeighbours(empire.Galaxy.StarSystems, system, maxTurnDistance, addWarpNeighbours, 
            ref neighboursList, parameters, allowWormHoles );
		return neighboursList.ToArray();
	}

	public float GetDistance(StarSystem left, StarSystem right)
	{
		return this.galaxyGraph.Graph[left.Index, right.Index].Distance;
	}


	/// <summary>
	/// Find whether a system can be accessed by a fleet or not. It uses the diplomatic status.
	/// </summary>
	/// <param name="fleetParams">The fleet parameters.</param>
	/// <param name="system">The system.</param>
	/// <param name="pathMethod">The method to check if we can go through.</param>
	/// <returns></returns>
	public bool IsSystemAuthorized(FleetParameters fleetParams, StarSystem system, PathMethod pathMethod)
	{
		bool result = false;

        Empire empire = fleetParams.Empire;

		// First check, we only need to look for systems known and that the highest influent system is not player owned.
		if (system.Empire == empire)
		{
			// It's us => ok
			return true;
		}

		if (system.ExplorationBits.AnyOn(empire.AllianceBits.Bits))
		{
			// Access rules apply only when another empire has the highest influence and its most
			// influent system has been explored by this empire.
			bool empireHighestInfluente = (system.HighestInfluentEmpire != null) && (empire != system.HighestInfluentEmpire);

			if (empireHighestInfluente)
			{
				empireHighestInfluente &= system.HighestInfluentStarSystem != null && system.HighestInfluentStarSystem.ExplorationBits.AllOn(empire.Bit);
			}

			if (empireHighestInfluente)
			{
				DiplomaticStatusDatatableElement diplomaticState = empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(system.HighestInfluentEmpire);
				switch (pathMethod)
				{
					case PathMethod.FreeMovement:
					case PathMethod.GameRules:
					case PathMethod.NoEnemy:
						// With no known status, war, pirates, peace with open borders or an
						// alliance, the system is allowed; cold war and peace without open borders
						// are refused.
						if (null == diplomaticState)
						{
							result = true;
						}
						else if (null != diplomaticState && diplomaticState.Name == DiplomaticStatusDatatableElement.War)
						{
							result = true;
						}
						else if (null != diplomaticState && diplomaticState.Name == DiplomaticStatusDatatableElement.Pirate)
						{
							result = true;
						}
						else if (null != diplomaticState && diplomaticState.Name == DiplomaticStatusDatatableElement.Peace && empire.DepartmentOfForeignAffairs.ContainsTerm(system.HighestInfluentEmpire, Term.OpenBordersTerm))
						{
							result = true;
						}
						else if (null != diplomaticState && diplomaticState.Name == DiplomaticStatusDatatableElement.Alliance)
						{
							result = true;
						}
						break;

					case PathMethod.NoRules:
						result = true;

						break;

					default:
						Diagnostics.LogError("[PathFindingManager] IsSystemAuthorized : not implemented case");
						break;
				}


				// special condition : don't use a system with one enemy fleet on it (if it's the only one else the fleet can use the system as a starting point)
				if (pathMethod == PathMethod.NoEnemy)
				{
					float enemyStrength = 0.0f;
					for (int i = 0; i < system.OrbitingFleets.Count; i++)
					{
						Fleet otherFleet = system.OrbitingFleets[i];

						DiplomaticStatusDatatableElement diplomaticStatus = empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(otherFleet.Empire);

						// A null status counts as hostile, and so does cold war, unlike the
						// diplomacy check above.
						if (diplomaticStatus == null || diplomaticStatus.Name == DiplomaticStatusDatatableElement.Pirate || diplomaticStatus.Name == DiplomaticStatusDatatableElement.War || diplomaticStatus.Name == DiplomaticStatusDatatableElement.ColdWar)
						{
							enemyStrength += otherFleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
						}
					}
					// A power-0 parameter set, as built from an empire, passes only when no
					// hostile power is present.
					if (!(0.0f >= enemyStrength || fleetParams.MilitaryPower > enemyStrength))
					{
						result = false;
					}
				}

			}
			else
			{
				// Explored systems that no other empire dominates are always allowed.
				result = true;
			}
		}
        else if (system.VisibilityBits.AnyOn(empire.AllianceBits.Bits) && !system.ExplorationBits.AnyOn(empire.AllianceBits.Bits))
        {
            result = true;
        }

		return result;
	}


	/// <summary>
	/// unload data when the player is back to main menu
	/// </summary>
	public override void UnloadGame()
	{
		base.UnloadGame();

		this.galaxyGraph = null;
		this.gameLoaded = false;
	}
    #endregion


    protected void InternalFindNeighbours(StarSystem[] starSystems, StarSystem system, float maxTurnDistance, 
        bool addWarpNeighbours, ref List<StarSystem> neighbours, FleetParameters parameters, bool allowWormHoles = false )
	{
		Diagnostics.Assert(gameLoaded, "[PathFindingManager] PathLength: cannot search a path (galaxy is not loaded yet).");

		int index = system.Index;
		int count = this.galaxyGraph.SystemCount;
		GalaxyGraph.EdgesCost[,] graph = this.galaxyGraph.Graph;


		// These are the distances the fleet covers in maxTurnDistance turns; with free speed 3 and
		// 2 turns, free edges under 6 qualify.
		float freeDistance = (float)parameters.FreeSpeed * maxTurnDistance;
		float warpDistance = (float)parameters.WarpSpeed * maxTurnDistance;

		for (int n = 0; n < count; n++)
		{
			if (index == n)
			{
				continue;
			}

			// A zero cost between two different systems would break the distance bookkeeping of
			// the recursion.
			Diagnostics.Assert(0 != graph[index, n].Cost);

			switch (graph[index, n].Method)
			{
				case MovementMethod.Free:
					if (parameters.FreeUnlock && graph[index, n].Cost < freeDistance)
					{
						// Each system is expanded at most once; the first route that reaches it
						// decides how far the search continues from there.
						if (!neighbours.Contains(starSystems[n]))
						{
							neighbours.Add(starSystems[n]);

							float distLeft = maxTurnDistance - (float)graph[index, n].Cost / (float)parameters.FreeSpeed;
							if (distLeft > 0.0f)
							{
								// Recursive calls pass addWarpNeighbours false, so only the first
								// hop may take warp edges without a distance limit.
								this.InternalFindNeighbours(starSystems, starSystems[n], distLeft, false, ref neighbours, parameters);
							}
						}
					}
					break;
				case MovementMethod.Warp:
					if (addWarpNeighbours || graph[index, n].Cost < warpDistance)
					{
						if (!neighbours.Contains(starSystems[n]))
						{
							neighbours.Add(starSystems[n]);

							float distLeft = maxTurnDistance - (float)graph[index, n].Cost / (float)parameters.WarpSpeed;

							if (distLeft > 0.0f)
							{
								this.InternalFindNeighbours(starSystems, starSystems[n], distLeft, false, ref neighbours, parameters);
							}
						}
					}
					break;
				case MovementMethod.Wormhole:
                    // With allowWormHoles set, the check for systems already in the list is
                    // skipped, so duplicates can be added, and recursive calls reset it to false.
                    if (allowWormHoles || 
                        (
                        parameters.WormHolesUnlock && 
                        (addWarpNeighbours  || graph[index, n].Cost < maxTurnDistance) && 
                        !neighbours.Contains(starSystems[n])))

					{
						neighbours.Add(starSystems[n]);

						// Wormhole cost is already counted in turns, so it is subtracted from the
						// remaining turns without dividing by a speed.
						float distLeft = maxTurnDistance - graph[index, n].Cost;
						if (distLeft > 0.0f)
						{
							this.InternalFindNeighbours(starSystems, starSystems[n], distLeft, false, ref neighbours, parameters);
						}
					}
					break;
			}
		}
	}

	protected virtual void Update()
	{
		
	}

	protected void OnDestroy()
	{

	}



	/// <summary>
	/// Create a galaxy path from a single node
	/// </summary>
	/// <param name="fleet">The considered Fleet</param>
	/// <param name="nodes">correspond to the starsystems indexes</param>
	/// <returns>Return the GalaxyPath computed.</returns>
	private GalaxyPath CreatePath(Fleet fleet, List<int> nodes, Movement currentFleetMovement)
	{
		// Parameters are rebuilt from the fleet, so the movement capacity set for a moving fleet
		// in FindPath is not used here.
		FleetParameters fleetParams = new FleetParameters(fleet);
		GalaxyPath path = new GalaxyPath(fleet);
		
		if (currentFleetMovement != null)
		{
			path.PushNode(currentFleetMovement);
		}

		// Each consecutive pair of nodes becomes one movement.
		if (nodes != null && nodes.Count >= 2)
		{
			for (int n = 0; n < (nodes.Count - 1); n++)
			{
				int x = nodes[n];
				int y = nodes[n + 1];

				path.PushNode(new Movement(path, this.galaxyGraph.Galaxy.StarSystems[x], this.galaxyGraph.Galaxy.StarSystems[y], this.galaxyGraph, fleetParams));
			}
		}

		return path;
	}


	/// <summary>
	/// get length from a list of nodes
	/// </summary>
	/// <param name="nodes"> correspond to the starsystems indexes</param>
	/// <returns> the length from the first node to the last one</returns>
	private float GetLength(List<int> nodes)
	{
		float length = float.PositiveInfinity;

		if (nodes != null && nodes.Count >= 2)
		{
			length = 0.0f;

			for (int n = 0; n < (nodes.Count - 1); n++)
			{
				// The length is the sum of the raw edge costs, not of turn costs.
				length += this.galaxyGraph.Graph[nodes[n], nodes[n + 1]].Cost;
			}
		}

		return length;
	}

    /// <summary>
    /// Gets the indexes of the systems the fleet may go through.
    /// </summary>
	/// <returns>the list of systems accessible</returns>
	private List<int> AccessibleSystems(Empire empire, FleetParameters fleetParams, PathMethod pathMethod)
	{
		List<int> accessibles = new List<int>();

		for (int n = 0; n < empire.Galaxy.StarSystems.Length; n++)
		{
			StarSystem system = empire.Galaxy.StarSystems[n];

			if (IsSystemAuthorized(fleetParams, system, pathMethod) == true)
			{
				accessibles.Add(n);
			}
		}

		return accessibles;
	}

	#region IService implementation

	bool IService.Ready
	{
		get
		{
			return this.Ready;
		}
	}

	#endregion


    /// <summary>
    /// The movement characteristics of a fleet or an empire.
    /// </summary>
    public class FleetParameters
    {
        public int FreeSpeed;
        public int WarpSpeed;
        public bool FreeUnlock;
        public bool WormHolesUnlock;
        public bool WormHoles2Unlock;
        public float FlightRange;
        public float MvtCapacity;
        public Empire Empire;
        public float MilitaryPower;

        public FleetParameters( Fleet fleet)
        {
            // A null fleet gives zero speeds with all movement types unlocked and no empire;
            // DistanceBetween asserts that an empire is set.
            if (fleet == null)
            {
                this.FreeSpeed = 0;
                this.WarpSpeed = 0;
                this.FlightRange = 0.0f;
                this.MvtCapacity = 0.0f;
                this.FreeUnlock = true;
                this.WormHolesUnlock = true;
                this.WormHoles2Unlock = true;
                this.Empire = null;
                this.MilitaryPower = 0.0f;
            }
            else
            {
                this.WarpSpeed = UnityEngine.Mathf.RoundToInt(fleet.GetPropertyValue(SimulationObjectProperties.Speed));
                this.FreeSpeed = UnityEngine.Mathf.RoundToInt(fleet.GetPropertyValue(SimulationObjectProperties.FreeSpeed));
                this.FlightRange = float.PositiveInfinity;
                this.WormHolesUnlock = fleet.Empire.GetPropertyValue(SimulationObjectProperties.FleetWormholeUnlock) == 0.0f ? false : true;
                this.WormHoles2Unlock = fleet.Empire.GetPropertyValue(SimulationObjectProperties.FleetWormhole2Unlock) == 0.0f ? false : true;
                // Free movement is considered unlocked exactly when the rounded free speed is
                // non-zero.
                this.FreeUnlock = this.FreeSpeed == 0 ? false : true;
                float fullMvt = fleet.SimulationObject.GetPropertyValue(SimulationObjectProperties.MaxMovement, 0.0f);
                float currentMvt = fleet.SimulationObject.GetPropertyValue(SimulationObjectProperties.Movement, 0.0f);
                // Capacity is the movement left this turn, the maximum minus the amount already
                // used.
                float remainingMvt = fullMvt - currentMvt;
                this.MvtCapacity = remainingMvt;
                this.Empire = fleet.Empire;
                this.MilitaryPower = fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
            }
        }

        public FleetParameters(Empire empire)
        {
            Diagnostics.Assert(empire != null);
            this.WarpSpeed = UnityEngine.Mathf.RoundToInt(empire.GetPropertyValue(SimulationObjectProperties.Speed));
            this.FreeSpeed = UnityEngine.Mathf.RoundToInt(empire.GetPropertyValue(SimulationObjectProperties.FreeSpeed));
            this.FlightRange = float.PositiveInfinity;
            this.WormHolesUnlock = empire.GetPropertyValue(SimulationObjectProperties.FleetWormholeUnlock) == 0.0f ? false : true;
            this.WormHoles2Unlock = empire.GetPropertyValue(SimulationObjectProperties.FleetWormhole2Unlock) == 0.0f ? false : true;
            this.FreeUnlock = this.FreeSpeed == 0 ? false : true;
            // An empire has no current turn budget, so a full capacity of 1 is assumed.
            this.MvtCapacity = 1.0f;
            this.Empire = empire;
            this.MilitaryPower = 0.0f;
        }
    }

}
