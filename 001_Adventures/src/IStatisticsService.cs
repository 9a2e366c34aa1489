/*
 * Keeps a collection of game snapshots and an array of player snapshots. TakeSnapshot takes the
 * session, the game info and the game.
 */
using System.Collections.ObjectModel;

public interface IStatisticsService : IService
{
	ReadOnlyCollection<StatisticsManager.GameSnapshot> GameSnapshots
	{
		get;
	}

	StatisticsManager.PlayerSnapshot[] PlayersSnapshot
	{
		get;
	}

	void LoadGame();

	void TakeSnapshot(Session session, GameInfo gameInfo, Game game);
}
