
/// <summary>
/// Galaxy path-finding queries: a fleet's path between two star systems, an empire's path length,
/// neighbours within a turn distance, the distance between two systems, and whether a system is
/// allowed.
/// </summary>
public interface IPathFindingService : IService
{
	GalaxyPath FindPath(Fleet fleet, StarSystem start, StarSystem target, PathMethod pathMethod, Movement currentFleetMovement = null);

	float FindPathLength(Empire empire, StarSystem start, StarSystem target, PathMethod pathMethod);

	StarSystem[] FindNeighbours(Empire empire, StarSystem system, float maxTurnDistance, bool addWarpNeighbours, bool allowWormHoles = false);

	float GetDistance(StarSystem left, StarSystem right);

	/// <summary>
	/// pathMethod defaults to GameRules, which Standard and A_Star also name.
	/// </summary>
	bool IsSystemAuthorized(PathFindingManager.FleetParameters fleetParams, StarSystem system, PathMethod pathMethod = PathMethod.GameRules);
}
