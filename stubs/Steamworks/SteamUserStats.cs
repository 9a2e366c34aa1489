// Stands in for the Steam user stats interface: the local user's stats and achievements are kept in
// memory; requesting and storing them raise UserStatsReceived, UserStatsStored and
// UserAchievementStored (one per achievement unlocked since the last store).
using System.Collections.Generic;

namespace Steamworks
{
	public class SteamUserStats
	{
		private readonly Dictionary<string, int> intStats = new Dictionary<string, int>();
		private readonly Dictionary<string, float> floatStats = new Dictionary<string, float>();
		private readonly Dictionary<string, float[]> averageStats = new Dictionary<string, float[]>();
		private readonly HashSet<string> achievements = new HashSet<string>();
		private readonly List<string> unstoredAchievements = new List<string>();

		internal SteamUserStats()
		{
		}

		public bool RequestCurrentStats()
		{
			SteamAPI_CallbackDelegate.Post(new UserStatsReceived { m_nGameID = SteamAPI.AppID, m_eResult = EResult.k_EResultOK }, false);
			return true;
		}

		public bool StoreStats()
		{
			SteamAPI_CallbackDelegate.Post(new UserStatsStored { m_nGameID = SteamAPI.AppID, m_eResult = EResult.k_EResultOK }, false);
			foreach (string achievement in this.unstoredAchievements)
			{
				SteamAPI_CallbackDelegate.Post(new UserAchievementStored { m_nGameID = SteamAPI.AppID, m_rgchAchievementName = achievement }, false);
			}

			this.unstoredAchievements.Clear();
			return true;
		}

		public bool GetStat(string name, out int value)
		{
			// An unknown name gives 0 and true here; Steam returns false for a stat it does not
			// define.
			this.intStats.TryGetValue(name, out value);
			return true;
		}

		public bool GetStatF(string name, out float value)
		{
			this.floatStats.TryGetValue(name, out value);
			return true;
		}

		public bool SetStat(string name, int value)
		{
			this.intStats[name] = value;
			return true;
		}

		public bool SetStatF(string name, float value)
		{
			this.floatStats[name] = value;
			return true;
		}

		/// <summary>Adds to the stat's running totals; its value is the total count over the total length.</summary>
		public bool UpdateAverateStat(string name, float countThisSession, float sessionLength)
		{
			float[] totals;
			if (!this.averageStats.TryGetValue(name, out totals))
			{
				totals = new float[2];
				this.averageStats.Add(name, totals);
			}

			totals[0] += countThisSession;
			totals[1] += sessionLength;
			this.floatStats[name] = totals[1] > 0f ? totals[0] / totals[1] : 0f;
			return true;
		}

		public bool GetAchievement(string name, out bool achieved)
		{
			achieved = this.achievements.Contains(name);
			return true;
		}

		public bool SetAchievement(string name)
		{
			if (this.achievements.Add(name))
			{
				this.unstoredAchievements.Add(name);
			}

			return true;
		}

		public bool ResetAllStats(bool achievementsToo)
		{
			this.intStats.Clear();
			this.floatStats.Clear();
			this.averageStats.Clear();
			if (achievementsToo)
			{
				this.achievements.Clear();
				this.unstoredAchievements.Clear();
			}

			return true;
		}
	}
}
