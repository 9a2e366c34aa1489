/*
 * Plans and tracks fleet travel between star systems. GalaxyGraph.RefreshGalaxyGraph must run
 * first: it sizes a symmetric matrix of edge costs over the galaxy's systems, and until then
 * SystemCount is 0, which Dijkstra.FindPath asserts against. FindPath hands the graph to
 * PathFindingManager.DistanceBetween to relax edges between accessible systems and returns a list
 * of system indices. Movement legs get their cost from the same distance call and are kept in
 * order in a GalaxyPath whose first entry is the current leg. GalaxyPath sums leg costs to find
 * positions, turn costs and how far a fleet gets in a number of turns, and Movement saves itself
 * as XML attributes that store systems by index.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using UnityEngine;

using Cyrotor;


public static class Dijkstra
{
	/// <summary>
	/// Per-system search record: Dist is the best total found so far, Previous the predecessor used
	/// to rebuild the path, and Index the system's position in the graph.
	/// </summary>
	private class Node
	{
		public float MvtCapacity;
		public float Dist;
		public Node Previous;
		public int Index;
	}

	public static List<int> FindPath(GalaxyGraph galaxyGraph, PathFindingManager.FleetParameters fleetParams, List<int> accessibleSystems,
								 StarSystem start, StarSystem target)
	{
		int graphSize = galaxyGraph.SystemCount;
		Diagnostics.Assert(graphSize > 0);

		List<int> nodesRemaining = new List<int>(graphSize);

		Node [] nodes = new Node[graphSize];
		for (int i = 0; i < graphSize; ++i)
		{
			nodes[i] = new Node();
			nodes[i].Dist = float.PositiveInfinity;
			// Every node but the start keeps a capacity of 1.0; only the start takes the fleet's
			// own capacity, and the relaxation loop never changes these values.
			nodes[i].MvtCapacity = 1.0f;
			nodes[i].Previous = null;
			nodes[i].Index = i;
		}

		nodes[start.Index].Dist = 0.0f;
		nodes[start.Index].MvtCapacity = fleetParams.MvtCapacity;

		int accessCount = accessibleSystems.Count;
		// Only systems in accessibleSystems are ever settled or relaxed; any other index keeps an
		// infinite distance and a null predecessor.
		for (int i = 0; i < accessCount; ++i)
		{
			nodesRemaining.Add(accessibleSystems[i]);
		}

		int minIndex;
		while (nodesRemaining.Count != 0)
		{
			minIndex = FindMin(nodesRemaining, nodes);
			// FindMin returns -1 once every remaining node has infinite distance, so nothing left
			// is reachable and the search ends early.
			if (minIndex == -1)
			{
				nodesRemaining.Clear();
				break;
			}

			nodesRemaining.Remove(minIndex);

			// Relaxation visits every accessible system, settled or not; the strict comparison
			// means an entry changes only when a strictly shorter total is found.
			for (int i = 0; i < accessCount; ++i)
			{
				int id = accessibleSystems[i];

				if (id == minIndex)
				{
					continue;
				}

				float tempDist;
				MovementMethod method;
				int cost;

				// The settled node's own Dist and MvtCapacity go into the lookup; only the edge
				// length in tempDist is used here, while method and cost are discarded.
				PathFindingManager.DistanceBetween(minIndex, id, galaxyGraph, fleetParams, nodes[minIndex].Dist, nodes[minIndex].MvtCapacity, out method, out tempDist, out cost, 1.0f);

				if (nodes[id].Dist > nodes[minIndex].Dist + tempDist)
				{
					nodes[id].Dist = nodes[minIndex].Dist + tempDist;
					nodes[id].Previous = nodes[minIndex];
				}
			}
		}
		List<int> path = new List<int>();

		Node current = nodes[target.Index];
		Node endPointer = nodes[start.Index];

		// Walks predecessors back from the target. Meeting a node with no predecessor before the
		// start empties the path, so an unreachable target yields just [start], as does a target
		// equal to the start.
		while (current != endPointer)
		{
			if (current.Previous == null)
			{
				path.Clear();
				break;
			}

			path.Insert(0, current.Index);
			current = current.Previous;
		}

		path.Insert(0, start.Index);

		return path;
	}

	private static int FindMin(List<int> nodesRemaining, Node [] nodes)
	{
		// Strict less-than sends ties to the earliest entry in nodesRemaining and never picks an
		// infinite distance.
		int minimumDist = -1;
		float distance = float.PositiveInfinity;

		int remainCount = nodesRemaining.Count;
		for (int i = 0; i < remainCount; ++i)
		{
			int id = nodesRemaining[i];
			if (nodes[id].Dist < distance)
			{
				distance = nodes[id].Dist;
				minimumDist = id;
			}
		}
		return minimumDist;
	}
}

public class GalaxyGraph
{
	public struct EdgesCost
	{
		public float Distance;
		public ushort Cost;
		public MovementMethod Method;
	}

	public GalaxyGraph(Galaxy galaxy)
	{
		Galaxy = galaxy;
	}

	public int SystemCount { get; private set; }

	public Galaxy Galaxy { get; private set; }

	private EdgesCost[,] graph;

	public EdgesCost[,] Graph
	{
		get { return graph; }
	}

	public void RefreshGalaxyGraph()
	{
		IGameService gameService = Services.GetService<IGameService>();

		float freeCoef;
		if (!gameService.GameInfo.Registry.TryGetValue<float>("/Game/Galaxy/PathFinding/FreeDistanceCoef", out freeCoef))
		{
			Diagnostics.LogError("FreeDistanceCoef not found in Registry.xml");
		}

		float warpCoef;
		if (!gameService.GameInfo.Registry.TryGetValue<float>("/Game/Galaxy/PathFinding/WarpDistanceCoef", out warpCoef))
		{
			Diagnostics.LogError("WarpDistanceCoef not found in Registry.xml");
		}

		float wormholeTurnCost;
		if (!gameService.GameInfo.Registry.TryGetValue<float>("/Game/Galaxy/PathFinding/WormholeTurnCost", out wormholeTurnCost))
		{
			Diagnostics.LogError("WormholeTurnCost not found in Registry.xml");
		}

		// The matrix is reallocated only when absent or when the system count has changed;
		// otherwise the loops below overwrite every entry in place.
		if (graph == null || SystemCount != this.Galaxy.StarSystems.Length)
		{
			SystemCount = this.Galaxy.StarSystems.Length;

			graph = new EdgesCost[this.SystemCount, this.SystemCount];
		}

		for (int i = 0; i < SystemCount; ++i)
		{
			// Systems are addressed by their Index field, so each must equal its array position.
			Diagnostics.Assert(this.Galaxy.StarSystems[i].Index == i);

			// Only the lower triangle is walked, and each assignment writes both [i, j] and [j,
			// i], keeping the matrix symmetric. Off-diagonal pairs get a Free edge costing
			// ceil(distance × freeCoef), e.g. distance 12.3 with coef 2 gives 25; the diagonal
			// costs 0 with no method.
			for (int j = 0; j <= i; ++j)
			{
				graph[i, j].Cost = graph[j, i].Cost = ((ushort)ushort.MaxValue);
				graph[i, j].Method = graph[j, i].Method = MovementMethod.None;

				float distance = Vector3.Distance(this.Galaxy.StarSystems[i].Position, this.Galaxy.StarSystems[j].Position);

				graph[i, j].Distance = graph[j, i].Distance = distance;
				if (i == j)
				{
					graph[i, j].Method = MovementMethod.None;
					graph[i, j].Cost = 0;
				}
				else
				{
					ushort freeCost = ((ushort)Mathf.CeilToInt(distance * freeCoef));

					graph[i, j].Cost = graph[j, i].Cost = freeCost;
					graph[i, j].Method = graph[j, i].Method = MovementMethod.Free;
				}
			}
		}

		// Warp lanes run after the free pass and overwrite its cost and method with ceil(distance
		// × warpCoef); Distance keeps the straight-line value.
		for (int i = 0; i < this.Galaxy.Warps.Length; ++i)
		{
			StarSystem sys1 = this.Galaxy.Warps[i].StarSystems[0];
			StarSystem sys2 = this.Galaxy.Warps[i].StarSystems[1];

			float distance = Vector3.Distance(sys1.Position, sys2.Position);

			int s1 = sys1.Index;
			int s2 = sys2.Index;

			graph[s1, s2].Cost = graph[s2, s1].Cost = ((ushort)Mathf.CeilToInt(distance * warpCoef));
			graph[s1, s2].Method = graph[s2, s1].Method = MovementMethod.Warp;
		}

		// Wormholes come last, so they override a warp on the same pair; their cost is the
		// registry turn cost cast to ushort, dropping any fraction, whatever the distance.
		for (int i = 0; i < this.Galaxy.Wormholes.Length; ++i)
		{
			StarSystem sys1 = this.Galaxy.Wormholes[i].StarSystems[0];
			StarSystem sys2 = this.Galaxy.Wormholes[i].StarSystems[1];

			int s1 = sys1.Index;
			int s2 = sys2.Index;

			graph[s1, s2].Cost = graph[s2, s1].Cost = ((ushort)wormholeTurnCost);
			graph[s1, s2].Method = graph[s2, s1].Method = MovementMethod.Wormhole;
		}
	}
}

public class GalaxyPath
{
	public GalaxyPath(Fleet fleet)
	{
		this.Fleet = fleet;
		this.Path = new List<Movement>();
	}

	public Fleet Fleet { get; private set; }

	public List<Movement> Path { get; private set; }

	public StarSystem Start
	{
		get
		{
			if (this.Path.Count > 0)
			{
				return this.Path[0].Start;
			}
			else
			{
				return null;
			}
		}
	}

	public StarSystem End
	{
		get
		{
			if (this.Path.Count > 0)
			{
				return this.Path[this.Path.Count - 1].End;
			}
			else
			{
				return null;
			}
		}
	}

	public Movement CurrentMovement
	{
		get
		{
			if (this.Path.Count == 0)
			{
				return null;
			}

			return this.Path[0];
		}
	}

	public void PushNode(Movement movement)
	{
		// Every leg after the first gets a full start capacity equal to FleetSpeed instead of the
		// partial value from the Movement constructor.
		if (this.Path.Count != 0)
		{
			movement.FleetStartCapacity = movement.FleetSpeed;
		}

		this.Path.Add(movement);
	}

	public void InsertNode(Movement movement)
	{
		// The inserted leg becomes the new first leg, yet it is the one reset to FleetSpeed when
		// the path is non-empty; the former first leg keeps its value.
		if (this.Path.Count != 0)
		{
			movement.FleetStartCapacity = movement.FleetSpeed;
		}

		this.Path.Insert(0, movement);
	}

	public void PushPath(GalaxyPath path)
	{
		if (path == null)
		{
			return;
		}

		// Appends the same Movement objects rather than copies, so both paths share them, and each
		// passes through PushNode's capacity reset.
		for (int i = 0; i < path.Path.Count; i++)
		{
			this.PushNode(path.Path[i]);
		}
	}

	public Movement NextMovement()
	{
		if (this.Path.Count == 0)
		{
			return null;
		}

		// After dropping the current leg, CurrentMovement gives the next one, or null when the
		// removed leg was the last.
		this.Path.RemoveAt(0);

		return this.CurrentMovement;
	}

	public int GetReachableCost(int turn)
	{
		int offset = 0;

		float mvtMax = this.Fleet.SimulationObject.GetPropertyValue(SimulationObjectProperties.MaxMovement, 0.0f);
		float mvt = this.Fleet.SimulationObject.GetPropertyValue(SimulationObjectProperties.Movement, 0.0f);

		// mvtCap is MaxMovement minus Movement; each leg's FleetSpeed scales it into cost units.
		float mvtCap = mvtMax - mvt;

		int costOffset = 0;

		// offset is the cumulative cost reached, and each leg adds its own Offset first; the inner
		// loop spends capacity until it reaches the leg's end at costOffset + Cost, using a turn
		// and refilling to mvtMax whenever capacity runs out. Example: mvtCap 1, one leg with Cost
		// 10 and FleetSpeed 4, turn 2: the first pass spends 4 and turn drops to 1, the second
		// spends 4 more and turn hits 0, so 8 is returned.
		for(int i = 0; i < this.Path.Count; i++)
		{
			offset += this.Path[i].Offset;

			int cost = costOffset + this.Path[i].Cost;

			while(cost > offset)
			{
				// If mvtCap × FleetSpeed rounds to 0, nothing is spent and a turn is used up
				// without progress.
				int capacity = Mathf.RoundToInt(mvtCap * this.Path[i].FleetSpeed);

				int dec = ((offset + capacity) > cost) ? (cost - offset) : capacity;

				offset += dec;

				capacity -= dec;

				// Leftover capacity goes back to a fraction so that the next leg, with another
				// FleetSpeed, can rescale it.
				mvtCap = capacity / (float)this.Path[i].FleetSpeed;

				if (capacity <= 0)
				{
					turn--;

					mvtCap = mvtMax;

					if(turn <= 0)
					{
						break;
					}
				}
			}

			costOffset += this.Path[i].Cost;

			if(turn <= 0)
			{
				break;
			}
		}

		return offset;
	}

	public int GetPathCost()
	{
		int cost = 0;

		for (int i = 0; i < this.Path.Count; i++)
		{
			cost += this.Path[i].Cost;
		}

		return cost;
	}

	/// <summary>
	/// Finds the leg containing pathCost and sums the full turn costs of earlier legs, each
	/// evaluated with the total so far. It then adds the covered fraction of that leg, using the
	/// default prior turn cost of 0. Example: for legs costing 5 and 8, pathCost 9 gives 4 / 8 =
	/// 0.5 on the second leg. An empty path, or a pathCost above the total, leaves movement null.
	/// </summary>
	public float GetPathTurnCost(int pathCost)
	{
		float cost = 0.0f;

		int lastCost = 0;

		Movement movement = null;

		for (int i = 0; i < this.Path.Count; i++)
		{
			if (lastCost + this.Path[i].Cost >= pathCost)
			{
				movement = this.Path[i];

				break;
			}

			lastCost += this.Path[i].Cost;

			cost += this.Path[i].GetTurnCost(1.0f, cost);
		}

		float percent = ((float)(pathCost - lastCost)) / movement.Cost;

		return cost + movement.GetTurnCost(percent);
	}

	/// <summary>
	/// Uses the same search; if no leg reaches pathCost, movement keeps the caller's value. For
	/// legs costing 5 and 8, pathCost 9 gives progress 0.5 on the second leg.
	/// </summary>
	public void GetPathPosition(int pathCost, ref Movement movement, out float progress)
	{
		int lastCost = 0;

		for (int i = 0; i < this.Path.Count; i++)
		{
			if (lastCost + this.Path[i].Cost >= pathCost)
			{
				movement = this.Path[i];
				break;
			}

			lastCost += this.Path[i].Cost;
		}

		Diagnostics.Assert(movement != null);
		Diagnostics.Assert(movement.Cost != 0);

		int tmp = (pathCost - lastCost);

		progress = tmp / (float)movement.Cost;
	}
}
public class Movement : IXmlSerializable
{
	public Movement()
	{ }

	public Movement(GalaxyPath galaxyPath, StarSystem start, StarSystem end, GalaxyGraph graph, PathFindingManager.FleetParameters fleetParams)
	{
		this.Start = start;
		this.End = end;

		float dist;
		int cost;

		MovementMethod method;

		// The capacity is passed in movement points, as the path search does, since FleetSpeed is set only below.
		PathFindingManager.DistanceBetween(start.Index, end.Index, graph, fleetParams, 0.0f, fleetParams.MvtCapacity, out method, out dist, out cost, 1.0f);

		this.Cost = cost;
		this.Method = method;

		// Any other method, such as None, leaves FleetSpeed at 0 and so FleetStartCapacity at 0; a
		// wormhole's speed equals its cost, so one full capacity covers the whole leg.
		if (this.Method == MovementMethod.Free)
		{
			this.FleetSpeed = fleetParams.FreeSpeed;
		}
		else if (this.Method == MovementMethod.Warp)
		{
			this.FleetSpeed = fleetParams.WarpSpeed;
		}
		else if (this.Method == MovementMethod.Wormhole || this.Method == MovementMethod.Wormhole2)
		{
			this.FleetSpeed = this.Cost;
		}

		// Example: MvtCapacity 0.5 with FleetSpeed 5 gives ceil(2.5) = 3.
		this.FleetStartCapacity = Mathf.CeilToInt(fleetParams.MvtCapacity * this.FleetSpeed);

		this.Offset = 0;

		this.ViewOffset = 0;

		this.GalaxyPath = galaxyPath;
	}

	public int Cost
	{
		get;
		private set;
	}

	public StarSystem End
	{
		get;
		private set;
	}

	public GalaxyPath GalaxyPath
	{
		get;
		private set;
	}

	public MovementMethod Method
	{
		get;
		private set;
	}

	public int Offset
	{
		get;
		set;
	}

	public int FleetSpeed
	{
		get;
		private set;
	}

	public int FleetStartCapacity
	{
		get;
		set;
	}

	public StarSystem Start
	{
		get;
		private set;
	}

	private int viewOffset;

	public int ViewOffset
	{
		get { return this.viewOffset; }
		set
		{
			int oldOffset = viewOffset;
			this.viewOffset = value;

			// Fires only on an actual change with subscribers present, including when set through
			// InitMovement or ReadXml.
			if (viewOffset != oldOffset && OffsetChange != null)
			{
				OffsetChange(this);
			}
		}
	}

	public virtual XmlSchema GetSchema()
	{
		return null;
	}

	/// <summary>
	/// progress is the covered fraction of this leg and lastTurnCost the turn cost of earlier legs.
	/// </summary>
	public float GetTurnCost(float progress = 1.0f, float lastTurnCost = 0.0f)
	{
		return PathFindingManager.EvaluateTurnCost(this.Method, this.Cost, this.FleetSpeed, lastTurnCost, this.FleetStartCapacity, progress);
	}

	/// <summary>
	/// Capacity fraction left at the leg's end: the remaining cost Cost − Offset modulo FleetSpeed,
	/// subtracted from FleetSpeed. Example: Cost 10, Offset 0, FleetSpeed 4 leave 10 % 4 = 2, so (4
	/// − 2) / 4 = 0.5; an exact multiple returns 1.0. The assert guards the modulo, which throws on
	/// zero.
	/// </summary>
	public float GetFleetMvtCapacityAtTheEnd()
	{
		Diagnostics.Assert(0 != this.FleetSpeed);

		int realCost = this.Cost - this.Offset;

		int dec = this.FleetSpeed - (realCost % this.FleetSpeed);

		return dec / (float)this.FleetSpeed;
	}

	public event OffsetChangeEventHandler OffsetChange;

	public delegate void OffsetChangeEventHandler(object sender);

	/// <summary>
	/// Sets every field directly without the distance lookup; GalaxyPath stays unset.
	/// </summary>
	public void InitMovement(int cost, MovementMethod movementMethod, int offset, int fleetSpeed, int fleetStartCapacity,
		int viewOffset, StarSystem end, StarSystem start)
	{
		this.Cost = cost;
		this.Method = movementMethod;
		this.Offset = offset;
		this.FleetSpeed = fleetSpeed;
		this.FleetStartCapacity = fleetStartCapacity;
		this.ViewOffset = viewOffset;
		this.End = end;
		this.Start = start;
	}

	public virtual void ReadXml(XmlReader reader)
	{
		const bool Check = true;

		// Attributes are matched by the names WriteXml uses, and Method by its enum name. A
		// missing or bad attribute throws; the exception is logged, not rethrown, and fields
		// already assigned keep their new values.
		try
		{
			IGameService gameService = Services.GetService<IGameService>();
			Diagnostics.Assert(null != gameService);
			Diagnostics.Assert(Check == gameService.Ready);

			if(reader.HasAttributes)
			{
				this.Cost = Int32.Parse(reader.GetAttribute("Cost"));
				this.Method = ((MovementMethod)(Enum.Parse(typeof(MovementMethod), reader.GetAttribute("Method"))));
				this.Offset = Int32.Parse(reader.GetAttribute("Offset"));
				this.FleetSpeed = Int32.Parse(reader.GetAttribute("FleetSpeed"));
				this.FleetStartCapacity = Int32.Parse(reader.GetAttribute("FleetStartCapacity"));
				this.ViewOffset = Int32.Parse(reader.GetAttribute("ViewOffset"));

				int endIndex = Int32.Parse(reader.GetAttribute("End"));
				int startIndex = Int32.Parse(reader.GetAttribute("Start"));

				// Indices resolve into the current game's galaxy, so it must be loaded; GalaxyPath
				// is not restored.
				this.End = gameService.Game.Galaxy.StarSystems[endIndex];
				this.Start = gameService.Game.Galaxy.StarSystems[startIndex];
			}
		}
		catch(System.Exception e)
		{
			Diagnostics.LogError("[Movement] ReadXml: exception caught.", e.ToString());
		}

		// Skip runs even after an error or with no attributes, moving the reader past this
		// element.
		reader.Skip();
	}

	public virtual void WriteOuterXml(XmlWriter writer, string elementName = null)
	{
		Diagnostics.Assert(null != writer);

		// A null or empty elementName falls back to "Movement".
		writer.WriteStartElement(string.IsNullOrEmpty(elementName) ? "Movement" : elementName);

		this.WriteXml(writer);

		writer.WriteEndElement();
	}

	public virtual void WriteXml(XmlWriter writer)
	{
		writer.WriteAttributeString("Cost", this.Cost.ToString());
		// Start and End are written as system indices, so both must be set.
		writer.WriteAttributeString("End", this.End.Index.ToString());
		writer.WriteAttributeString("Method", this.Method.ToString());
		writer.WriteAttributeString("Offset", this.Offset.ToString());
		writer.WriteAttributeString("FleetSpeed", this.FleetSpeed.ToString());
		writer.WriteAttributeString("FleetStartCapacity", this.FleetStartCapacity.ToString());
		writer.WriteAttributeString("Start", this.Start.Index.ToString());
		writer.WriteAttributeString("ViewOffset", this.ViewOffset.ToString());
	}
}
