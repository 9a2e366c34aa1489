/*
 * A do-nothing statistics service that reports itself ready at once, returns null for both
 * snapshot collections and ignores load and snapshot calls, so callers must handle null snapshots.
 */
using UnityEngine;

public class NullStatisticsService : IService, IStatisticsService
{
    #region IService implementation
    public bool Ready
    {
        get
        {
            return true;
        }
    }
    #endregion

    #region Properties
    public System.Collections.ObjectModel.ReadOnlyCollection<StatisticsManager.GameSnapshot> GameSnapshots
    {
        get
        {
            return null;
        }
    }

    public StatisticsManager.PlayerSnapshot[] PlayersSnapshot
    {
        get
        {
            return null;
        }
    }
    #endregion

    #region Methods
    public void LoadGame()
    {
    }

    public void TakeSnapshot(Session session, GameInfo gameInfo, Game game)
    {
    }
    #endregion
}
