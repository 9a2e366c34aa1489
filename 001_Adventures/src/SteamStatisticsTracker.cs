using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Gathers during a turn what the local player's game adds to its Steam statistics, and hands it
/// to the achievement manager's statistics at the end of the turn.
/// </summary>
public class SteamStatisticsTracker
{
	#region Fields

	private readonly Dictionary<SteamAchievementManager.StatName, int> pendingIntegers = new Dictionary<SteamAchievementManager.StatName, int>();
	private readonly Dictionary<SteamAchievementManager.StatName, float> pendingFloats = new Dictionary<SteamAchievementManager.StatName, float>();

	#endregion

	#region Methods

	public void OnStatModification(object sender, SteamAchievementManager.StatName statName, int value)
	{
		int pending;
		this.pendingIntegers.TryGetValue(statName, out pending);
		this.pendingIntegers[statName] = pending + value;
	}

	public void OnStatModification(object sender, SteamAchievementManager.StatName statName, float value)
	{
		float pending;
		this.pendingFloats.TryGetValue(statName, out pending);
		this.pendingFloats[statName] = pending + value;
	}

	/// <summary>
	/// Adds the turn's modifications to the statistics; those of a statistic the manager does not
	/// keep are dropped with a warning.
	/// </summary>
	public IEnumerator EndTurn()
	{
		SteamAchievementManager achievementManager = _Services.GetService<ISteamAchievementService>() as SteamAchievementManager;
		if (achievementManager != null)
		{
			foreach (KeyValuePair<SteamAchievementManager.StatName, int> pending in this.pendingIntegers)
			{
				SteamAchievementManager.SteamStat stat = achievementManager.RetrieveStat(pending.Key);
				if (stat == null || !stat.TryAddToStat(pending.Value))
				{
					Diagnostics.LogWarning("[SteamStatisticsTracker] EndTurn: cannot add " + pending.Value + " to the statistic " + pending.Key + ".");
				}
			}

			foreach (KeyValuePair<SteamAchievementManager.StatName, float> pending in this.pendingFloats)
			{
				SteamAchievementManager.SteamStat stat = achievementManager.RetrieveStat(pending.Key);
				if (stat == null || !stat.TryAddToStat(pending.Value))
				{
					Diagnostics.LogWarning("[SteamStatisticsTracker] EndTurn: cannot add " + pending.Value + " to the statistic " + pending.Key + ".");
				}
			}
		}

		this.pendingIntegers.Clear();
		this.pendingFloats.Clear();
		yield return null;
	}

	#endregion
}
