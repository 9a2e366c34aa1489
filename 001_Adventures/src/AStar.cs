/*
 * Finds a route between two star systems with A*, returning system indices from start to target
 * inclusive, or an empty list when no route is found. FindPath keeps one Node per system in an
 * array indexed by system index. Each round, FindMin picks the open node with the lowest Score.
 * Once the target is picked, ReconstructPath follows the Previous links back to the start. Step
 * costs come from PathFindingManager.DistanceBetween, and the heuristic is the stored graph cost
 * from a system to the target.
 */
using System.Collections.Generic;

using UnityEngine;

public static class AStar
{
    /// <summary>
    /// Search record for one system: Dist is the cost from the start, Heuristic is the graph cost
    /// to the target, Score is their sum, and Previous is the node it was reached from.
    /// </summary>
    private class Node
    {
        public float Dist;
        public float Heuristic;
        public float Score;
        public float MvtCapacity;
        public Node Previous;
        public int Index;
    }

    public static List<int> FindPath(GalaxyGraph galaxyGraph, PathFindingManager.FleetParameters fleetParams, List<int> accessibleSystems, StarSystem start, StarSystem target)
    {
        GalaxyGraph.EdgesCost[,] edges = galaxyGraph.Graph;

        Diagnostics.Assert(galaxyGraph.SystemCount > 0);

        Node[] astar = new Node[galaxyGraph.SystemCount];
        for (int i = 0; i < galaxyGraph.SystemCount; ++i)
        {
            astar[i] = new Node();
            astar[i].Dist = Mathf.Infinity;
            astar[i].Heuristic = Mathf.Infinity;
            astar[i].Score = Mathf.Infinity;
            astar[i].MvtCapacity = 1.0f;
            astar[i].Previous = null;
            astar[i].Index = i;
        }

        List<int> closedset = new List<int>();
        List<int> openset = new List<int>();

        openset.Add(start.Index);
        astar[start.Index].Dist = 0;
        // If the start's graph cost to the target is infinite, its Score is infinite, so FindMin
        // returns -1 and the search ends with an empty list.
        astar[start.Index].Heuristic = edges[start.Index, target.Index].Cost;
        astar[start.Index].Score = astar[start.Index].Dist + astar[start.Index].Heuristic;
        astar[start.Index].MvtCapacity = fleetParams.MvtCapacity;

        while (openset.Count > 0)
        {
            int currentIndex = FindMin(openset, astar);
            if (currentIndex < 0)
                return new List<int>();

            // The target is accepted only when it is picked as the cheapest open node, not when it
            // is first reached, so a cheaper later route can still replace it.
            if (currentIndex == target.Index)
                return ReconstructPath(astar, start.Index, target.Index);

            openset.Remove(currentIndex);
            closedset.Add(currentIndex);

            // Every accessible system is treated as a neighbour of the current one, and no system
            // outside accessibleSystems is ever entered except the start.
            for (int n = 0; n < accessibleSystems.Count; ++n)
            {
                int index = accessibleSystems[n];
                bool newPath = false;

                // ignore self-connection in the graph
                if (index == currentIndex)
                    continue;

                // if already in the closedset, skip
                if (closedset.Contains(index))
                    continue;

                int additionalTurns;
                float cost;
                MovementMethod movementMethod;

                PathFindingManager.DistanceBetween(
                    currentIndex,
                    index,
                    galaxyGraph,
                    fleetParams,
                    astar[currentIndex].Dist,
                    astar[currentIndex].MvtCapacity,
                    out movementMethod,
                    out cost,
                    out additionalTurns
                );

                // For example, a current Dist of 4 plus a step cost of 3 gives 7, which replaces a
                // stored Dist of 9 but not one of 6.
                float tentativeGscore = astar[currentIndex].Dist + cost;

                // If it's a new node, then we don't evaluate if it's better or not since it is the first time.
                // We will add it to the open set and set its Gscore
                if (!openset.Contains(index))
                {
                    openset.Add(index);
                    newPath = true;
                }
                // Else, we compare the current one with the one previously found.
                else if (tentativeGscore < astar[index].Dist)
                    newPath = true;
                else
                    newPath = false;

                // If it is a better path, the new node is more interesting.
                // In this case, we add it to the open set with its new cost, and we update the Fscore.
                if (newPath)
                {
                    // Nodes already in the open set are updated in place, and FindMin sees the new
                    // Score on its next scan.
                    astar[index].Previous = astar[currentIndex];
                    astar[index].Dist = tentativeGscore;
                    astar[index].Heuristic = edges[index, target.Index].Cost;
                    astar[index].Score = astar[index].Dist + astar[index].Heuristic;
                }
            }
        }
        // empty list if failure
        return new List<int>();
    }

    /// <summary>
    /// Walks the Previous links back from the target, inserting each index at the front. If 7 was
    /// reached from 5 and 5 from 3, a start of 3 gives [3, 5, 7]. A broken chain yields an empty
    /// list.
    /// </summary>
    private static List<int> ReconstructPath(Node[] astar, int startId, int targetId)
    {
        List<int> pathOut = new List<int>();

        pathOut.Add(targetId);
        Node current = astar[targetId];

        while (current.Index != startId)
        {
            if (current.Previous != null)
            {
                current = current.Previous;
                pathOut.Insert(0, current.Index);
            }
            else
                return new List<int>();
        }
        return pathOut;
    }

    /// <summary>
    /// Ties keep the earliest entry, and -1 is returned when the set is empty or every Score is
    /// infinite.
    /// </summary>
    private static int FindMin(List<int> openset, Node[] nodes)
    {
        int index = -1;
        float minVal = Mathf.Infinity;

        for (int i = 0; i < openset.Count; ++i)
        {
            int id = openset[i];
            if (nodes[id].Score < minVal)
            {
                minVal = nodes[id].Score;
                index = id;
            }
        }

        return index;
    }
}
