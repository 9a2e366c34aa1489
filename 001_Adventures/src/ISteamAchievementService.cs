/*
 * Activates achievements by name, commits and resets stats, and supplies an enumerator for the end
 * of a turn.
 */
using System.Collections;

public interface ISteamAchievementService : IService
{
	bool ActivateAchievement(string achievementName);

	IEnumerator EndTurn();

	bool CommitGameStatistics();

	void ResetAllStats();
}
