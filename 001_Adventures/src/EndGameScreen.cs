/*
 * Builds the end-of-game summary from the statistics service's last game snapshot. Show picks a
 * winner, fills the winner block and the local player's ending texts, creates one stats line and
 * one score gauge per counted player, then ranks the players by final score. The sort toggles each
 * call DisplayRanks with a different score name. DisplayRanks refills the stats lines in rank
 * order and lays the gauges out as slices of a 360-degree circle. Hide destroys the generated
 * rows, and validating posts the out-game application state.
 */
using UnityEngine;
using static AGEcontrol;
using System.Collections.Generic;

public class EndGameScreen : _Screen
{
	public AGEcontrol ScreenTitle;

	public AGEcontrol WinnerGroupTitle;
	public AGEcontrol WinnerImage;
	public AGEcontrol WinnerName;
	public AGEcontrol WinnerScore;
	public AGEcontrol WinnerFaction;
	public AGEcontrol WinnerVictoryType;

	public AGEcontrol PlayerEndingType;
	public AGEcontrol PlayerEndingDescription;
	public AGEcontrolScrollView PlayerEndingFlavorScrollView;
	public AGEcontrol PlayerEndingFlavor;

	public AGEcontrol PlayersStatsTable;
	public AGEcontrol GaugesTable;
	public AGEcontrol ToggleTable;

	public Transform PlayerStatsLinePrefab;
	public Transform ScoreGaugePrefab;

	public string LocalPlayerVictoryMusic;
	public string LocalPlayerDefeatMusic;

	/// <summary>
	/// Fetched in Load; Show and DisplayRanks read its player and game snapshots.
	/// </summary>
	private IStatisticsService statisticsService;

	public override void Load()
	{
		statisticsService = _Services.GetService<IStatisticsService>();
		Diagnostics.Assert(null != statisticsService);
	}

	public override void Show(params object[] parameters)
	{		
		PlayerEndingFlavorScrollView.ResetUp();

		base.Show(parameters);

		// [NRE] Patch in case the snapshot has not been gathered.
		if (statisticsService.PlayersSnapshot == null || statisticsService.PlayersSnapshot.Length == 0)
		{
			Diagnostics.LogWarning("[EndGameScreen] Show : no snapshot in statistics service");
			Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name);
			return;
		}

		// Only the last game snapshot is used, here and in DisplayRanks.
		StatisticsManager.GameSnapshot gameSnapshot = statisticsService.GameSnapshots[statisticsService.GameSnapshots.Count - 1];
		StatisticsManager.PlayerSnapshot winner = null;
		StatisticsManager.PlayerSnapshot localPlayer = null;
		// An empire whose victory descriptor has the Victory type wins outright, and bestScore
		// becomes infinity so that no score can displace it. Empires with no descriptor compete on
		// final score, and those with a descriptor of any other type are never chosen. Example:
		// scores 120 and 90 with no descriptors pick the empire with 120.
		float bestScore = -1;
		for (int i = 0; i < statisticsService.PlayersSnapshot.Length; ++i)
		{
			StatisticsManager.PlayerSnapshot playerParams = statisticsService.PlayersSnapshot[i];
			// Pirates and unknown players are skipped here and in DisplayRanks, so both loops see
			// the same players and the generated table and gauge children line up with them.
			if (playerParams.PlayerType == Empire.PlayerType.Pirates || playerParams.PlayerType == Empire.PlayerType.Unknown)
				continue;

			if (playerParams.IsLocalPlayer)
			{
				localPlayer = playerParams;
			}

			// Generate player stats line.
			Transform statsLine = Instantiate(PlayerStatsLinePrefab) as Transform;
			statsLine.parent = PlayersStatsTable.transform;
			statsLine.name = "PlayerStatsLinePrefab" + i.ToString();
			statsLine.GetComponent<AGEcontrol>().Init();

			int empireId = playerParams.EmpireId;
			if ((null != gameSnapshot.Empires[empireId].VictoryDescriptor) && (VictoryController.Victory == gameSnapshot.Empires[empireId].VictoryDescriptor.Type))
			{
				// Victory : the winner is the one who has achieved a victory condition
				winner = playerParams;
				bestScore = float.PositiveInfinity;
			}
			else if (null == gameSnapshot.Empires[empireId].VictoryDescriptor)
			{
				// If no victory, take the final score.
				float score = gameSnapshot.Empires[empireId].Score.GetScore(Scoring.ScoreNames.FinalScore);
				if (score > bestScore)
				{
					winner = playerParams;
					bestScore = score;
				}
			}

			// Generate score gauge line.
			statsLine = Instantiate(ScoreGaugePrefab) as Transform;
			statsLine.parent = GaugesTable.transform;
			statsLine.name = "StatsGauge" + i.ToString();
			statsLine.GetComponent<AGEcontrol>().Init();
		}

		Diagnostics.Assert(null != localPlayer);
		Diagnostics.Assert(null != winner);

		// Recomputed because bestScore may hold infinity; the displayed score is the winner's
		// final score, rounded.
		bestScore = gameSnapshot.Empires[winner.EmpireId].Score.GetScore(Scoring.ScoreNames.FinalScore);
		WinnerName.LocalColor = winner.Color;
		WinnerScore.Text = Mathf.RoundToInt(bestScore).ToString();
		AGEutils.TruncateString(GuiHelpers.GetLeaderName(winner.Name, winner.PlayerType, winner.EmpireId, winner.Faction, true), WinnerName, ref WinnerName.Text);
		AGEutils.TruncateString(GuiHelpers.GetFactionName(winner.Faction, true), WinnerFaction, ref WinnerFaction.Text);
		WinnerImage.Image = GuiHelpers.GetFactionImage(winner.Faction, true);

		// The first branch below tests the winner's descriptor for the Victory type, and the
		// second tests the local player's descriptor for the Elimination type. Any other case is
		// shown as a quit-game overview.
		SimulationObjectDescriptor localPlayerVictory = gameSnapshot.Empires[winner.EmpireId].VictoryDescriptor;
		SimulationObjectDescriptor winnerVictory = gameSnapshot.Empires[localPlayer.EmpireId].VictoryDescriptor;

		if ((null != localPlayerVictory) && (VictoryController.Victory == localPlayerVictory.Type))
		{
			WinnerGroupTitle.Text = "%EndGameWinnerTitle";
			WinnerVictoryType.Text = "%" + localPlayerVictory.Name + "Title";
			string description;
			// Localization keys are built from the victory name, with Defeat variants when the
			// local player is not the winner.
			if (winner.IsLocalPlayer)
			{
				ScreenTitle.Text = "%EndGameVictoryTitle";
				PlayerEndingType.Text = "%EndGame" + localPlayerVictory.Name + "Title";
				description = Localiser.LocalizeString("%EndGame" + localPlayerVictory.Name + "Description");
				PlayerEndingFlavor.Text = "%EndGame" + localPlayerVictory.Name + "Flavor";
			}
			else
			{
				ScreenTitle.Text = "%EndGameDefeatTitle";
				PlayerEndingType.Text = "%DefeatTitle";
				description = Localiser.LocalizeString("%EndGame" + localPlayerVictory.Name + "DefeatDescription");
				PlayerEndingFlavor.Text = "%EndGame" + localPlayerVictory.Name + "DefeatFlavor";
			}

			IAchievementElementDatatable achievementElementDatatable = _Datatables.GetDatatable<IAchievementElementDatatable>();
			Diagnostics.Assert(null != achievementElementDatatable);
			AchievementDatatableElement victory = null;
			if (!achievementElementDatatable.TryGetValue(localPlayerVictory.Name, out victory))
			{
				Diagnostics.LogError("[EndGameScreen] Show : Can't find victory");
			}

			Dictionary<string, float> victoryTargets = gameSnapshot.Empires[winner.EmpireId].VictoryTargets;
			// Fills the condition placeholders from the winner's victory targets. The percent form
			// is replaced first, using the value times 100, so a target of 0.5 with a following %
			// becomes 50%. The bare placeholder then becomes 0.5. In the reverse order, the
			// percent form would read 0.5%.
			for (int i = 0; i < victory.Conditions.Count; ++i)
			{
				Diagnostics.Assert(victoryTargets.ContainsKey(victory.Conditions[i].Name), "[EndGameScreen] Show : can't find vicory condition");
				float conditionValue = victoryTargets[victory.Conditions[i].Name];
				string conditionString = "$" + victory.Name + victory.Conditions[i].Name;
				description = description.Replace(conditionString + "%", (conditionValue * 100).ToString() + "%");
				description = description.Replace(conditionString, conditionValue.ToString());
			}

			Technology tech = VictoryController.ScienceVictoryTechnology;
			Diagnostics.Assert(null != tech);
			// The science and wonder placeholders are filled in every victory text, whatever the
			// victory type.
			description = description.Replace("$ScienceVictoryTechName", Localiser.LocalizeString("%" + tech.Name + "Title"));
			description = description.Replace("$WonderVictoryConstructibleName", Localiser.LocalizeString("%StarSystemImprovementBuildingVictoryTitle"));

			PlayerEndingDescription.Text = description;
		}
		else if ((null != winnerVictory) && (VictoryController.Elimination == winnerVictory.Type))
		{
			WinnerGroupTitle.Text = "%EndGameWinningFactionTitle";
			ScreenTitle.Text = "%EndGameEliminationTitle";
			WinnerVictoryType.Text = string.Empty;

			PlayerEndingType.Text = "%EndGameEliminationTypeTitle";
			PlayerEndingDescription.Text = "%EndGameEliminationDescription";
			PlayerEndingFlavor.Text = "%EndGameEliminationFlavor";
		}
		else
		{
			WinnerGroupTitle.Text = "%EndGameWinningFactionTitle";
			ScreenTitle.Text = "%EndGameOverviewTitle";
			WinnerVictoryType.Text = string.Empty;

			PlayerEndingType.Text = "%EndGameQuitGameTitle";
			PlayerEndingDescription.Text = "%EndGameQuitGameDescription";
			PlayerEndingFlavor.Text = "%EndGameQuitGameFlavor";
		}

		// The initial ranking uses the first toggle, passed to the final-score handler.
		OnSortByScoreCB(ToggleTable.GetChildrenControls()[0].gameObject);
		
		// The background stays visible but disabled while this screen is up; Hide turns it off.
		BackgroundScreen.Instance.AGEcontrol.Visible = true;
		BackgroundScreen.Instance.AGEcontrol.Enable = false;
	}

	public override void Hide(bool instant)
	{
		base.Hide(instant);

		// Removes the rows Show generated; without this, the next Show would add a second set.
		PlayersStatsTable.DestroyAllChildren();
		GaugesTable.DestroyAllChildren();
		
		BackgroundScreen.Instance.AGEcontrol.Visible = false;
		BackgroundScreen.Instance.AGEcontrol.Enable = false;
	}

	public void OnValidateCB(GameObject gameObject)
	{
		Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name);
	}

	void OnSortByScoreCB(GameObject gameObject)
	{
		DisplayRanks(Scoring.ScoreNames.FinalScore, gameObject.GetComponent<AGEcontrolToggle>());
	}

	void OnSortByFIDSCB(GameObject gameObject)
	{
		DisplayRanks(Scoring.ScoreNames.FIDS, gameObject.GetComponent<AGEcontrolToggle>());
	}

	void OnSortByPopCB(GameObject gameObject)
	{
		DisplayRanks(Scoring.ScoreNames.Population, gameObject.GetComponent<AGEcontrolToggle>());
	}

	void OnSortBySystemsCB(GameObject gameObject)
	{
		DisplayRanks(Scoring.ScoreNames.System, gameObject.GetComponent<AGEcontrolToggle>());
	}

	void OnSortByAchievementsCB(GameObject gameObject)
	{
		DisplayRanks(Scoring.ScoreNames.Achievement, gameObject.GetComponent<AGEcontrolToggle>());
	}

	void OnSortByResearchCB(GameObject gameObject)
	{
		DisplayRanks(Scoring.ScoreNames.Research, gameObject.GetComponent<AGEcontrolToggle>());
	}

	void OnSortByMilitaryPointsCB(GameObject gameObject)
	{
		DisplayRanks(Scoring.ScoreNames.MilitaryPower, gameObject.GetComponent<AGEcontrolToggle>());
	}

	void OnSortByCommandPointsCB(GameObject gameObject)
	{
		DisplayRanks(Scoring.ScoreNames.CommandPoint, gameObject.GetComponent<AGEcontrolToggle>());
	}

	/// <summary>
	/// Switches the toggles so that only the given one is on, then sums the counted players' base
	/// scores for the filter.
	/// </summary>
	void DisplayRanks(StaticString filter, AGEcontrolToggle toggle)
	{	
		for (int i = 0; i < ToggleTable.GetChildrenControls().Count; ++i)
		{
			AGEcontrolToggle currentToggle = ToggleTable.GetChildrenControls()[i].GetComponent<AGEcontrolToggle>();

			currentToggle.State = (toggle == currentToggle);
		}

		float totalValue = 0;
		for (int i = 0; i < statisticsService.PlayersSnapshot.Length; ++i)
		{
			StatisticsManager.PlayerSnapshot playerParams = statisticsService.PlayersSnapshot[i];
			if (playerParams.PlayerType == Empire.PlayerType.Pirates || playerParams.PlayerType == Empire.PlayerType.Unknown)
				continue;

			StatisticsManager.GameSnapshot gameSnapshot = statisticsService.GameSnapshots[statisticsService.GameSnapshots.Count - 1];
			int empireId = playerParams.EmpireId;
			totalValue += gameSnapshot.Empires[empireId].Score.GetBaseScore(filter);
		}

		// With a zero total no slice can be sized, so every gauge is hidden and the method returns
		// before the stats lines are updated.
		if (totalValue == 0)
		{
			for (int i = 0; i < GaugesTable.GetChildrenControls().Count; ++i)
			{
				GaugesTable.GetChildrenControls()[i].Visible = false;
			}

			return;
		}

		int gaugeChildIndex = 0;
		float startAngle = 0;
		for (int i = 0; i < statisticsService.PlayersSnapshot.Length; ++i)
		{
			StatisticsManager.PlayerSnapshot playerParams = statisticsService.PlayersSnapshot[i];
			if (playerParams.PlayerType == Empire.PlayerType.Pirates || playerParams.PlayerType == Empire.PlayerType.Unknown)
				continue;

			int empireId = playerParams.EmpireId;
			StatisticsManager.GameSnapshot gameSnapshot = statisticsService.GameSnapshots[statisticsService.GameSnapshots.Count - 1];
			// The stats line at index rank gets snapshot index i and a one-based rank, so the
			// lines end up in rank order.
			int rank = gameSnapshot.Empires[empireId].GetRank(filter);

			PlayersStatsTable.GetChildrenControls()[rank].GetComponent<PlayerStatsLine>().SetContent(i, rank + 1);

			// Gauges advance in player order, one child per counted player. Each positive score
			// becomes an arc from the running sum before it to the running sum after it, scaled to
			// 360 and rounded. Example: a total of 10 with scores 3 then 7 gives arcs 0–108 and
			// 108–360. A score of zero or less hides its gauge and leaves the running sum
			// unchanged.
			float score = gameSnapshot.Empires[empireId].Score.GetBaseScore(filter);
			if (score > 0)
			{
				GaugesTable.GetChildrenControls()[gaugeChildIndex].Visible = true;

				StatsGauge component = GaugesTable.GetChildrenControls()[gaugeChildIndex].GetComponent<StatsGauge>();
				float startValue = Mathf.Round(360 * startAngle / totalValue);
				startAngle += score;
				float endValue = Mathf.Round(360 * startAngle / totalValue);
				component.SetContent(startValue, endValue, playerParams.Color, score);
			}
			else
			{
				GaugesTable.GetChildrenControls()[gaugeChildIndex].Visible = false;
			}

			++gaugeChildIndex;
		}
	}
}
