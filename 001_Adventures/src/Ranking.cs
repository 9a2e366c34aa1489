using UnityEngine;
using System.Collections.Generic;
using System;
public class Ranking
{

    #region Fields

    private List<Empire> empireList = new List<Empire>();
    private Dictionary<StaticString, List<Empire>> rankings = new Dictionary<StaticString, List<Empire>>();

    #endregion

    #region Constructors

    /// <summary>
    /// instantiates a new Ranking on a specified collection of empires.
    /// </summary>
    public Ranking(Empire[] empires)
    {
        Diagnostics.Assert(empireList.Count == 0);
        for (int i = 0; i < empires.Length; i++)
        {
            Empire empire = empires[i];

            // Only human and AI empires are ranked and subscribed to score refreshes.
            if (empire.EmpirePlayerType == Empire.PlayerType.Human || empire.EmpirePlayerType == Empire.PlayerType.AI)
            {
                empireList.Add(empire);
                empire.Scoring.ScoreRefreshed += new Scoring.ScoreRefreshedEventHandler(Scoring_ScoreRefreshed);
            }
        }

        for (int i = 0; i < Scoring.ScoreNames.Names.Length; i++)
        {
            StaticString scoreName = Scoring.ScoreNames.Names[i];

            this.rankings.Add(scoreName, new List<Empire>());
            // Each score keeps its own list of the same empires, so sorting one does not reorder
            // the others.
            this.rankings[scoreName].AddRange(this.empireList);
        }
    }

    #endregion

    #region Properties

    /// <summary>
    /// The number of Empire in the ranking.
    /// </summary>
    public int NumberOfEmpires
    {
        get
        {
            return this.empireList.Count;
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Called when to clean-up.
    /// </summary>
    public void UnloadGame()
    {
        for (int i = 0; i < empireList.Count; i++)
        {
            Empire empire = empireList[i];

            if (empire.EmpirePlayerType == Empire.PlayerType.Human || empire.EmpirePlayerType == Empire.PlayerType.AI)
            {
                empire.Scoring.ScoreRefreshed -= Scoring_ScoreRefreshed;
            }
        }

        this.empireList.Clear();
        this.rankings.Clear();
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the rank of the empire for the given score.
    /// </summary>
    /// <param name="empire"></param>
    /// <param name="scoreName"></param>
    /// <returns></returns>
    public int GetEmpireRank(Empire empire, StaticString scoreName)
    {
        if (this.rankings.ContainsKey(scoreName) == true)
        {
            List<Empire> empires = this.rankings[scoreName];

            // find the index of the empire in the list
            return empires.FindIndex( item => item == empire );
           
        }
        else
        {
            Diagnostics.LogError("[Ranking] Ranking doesn't exist for score : " + scoreName);
        }

        return -1;
    }


    /// <summary>
    /// Gets the Empires sorted by a specific score.
    /// </summary>
    /// <param name="scoreName"></param>
    /// <returns>list of Empires sorted by the specified score</returns>
    public List<Empire> GetRank(StaticString scoreName)
    {
        if (this.rankings.ContainsKey(scoreName) == true)
        {
            // The stored list itself is returned, so a later refresh reorders it in place.
            return this.rankings[scoreName];
        }
        else
        {
            Diagnostics.LogError("[Ranking] Ranking doesn't exist for score : " + scoreName);
        }

        return null;
    }


    /// <summary>
    /// Refreshes the Empires lists in the ranking.
    /// </summary>
    public void Refresh()
    {
        for (int i = 0; i < Scoring.ScoreNames.Names.Length; i++)
        {
            StaticString scoreName = Scoring.ScoreNames.Names[i];

            List<Empire> list = this.rankings[scoreName];

            // One static comparer is shared by all rankings, so its score name is set right before
            // each sort.
            empireScoreComparer.ScoreName = scoreName;
            list.Sort(empireScoreComparer);
        }
    }


    #endregion

    #region Event Handlers

    /// <summary>
    /// Refresh rank when an empire's score has changed.
    /// </summary>
    /// <param name="sender"></param>
    private void Scoring_ScoreRefreshed(object sender)
    {
        // Any single empire's score change re-sorts every score list.
        Refresh();
	}

	#endregion


	private static ScoreComparer empireScoreComparer = new ScoreComparer();
	private class ScoreComparer : IComparer<Empire>
	{
		public StaticString ScoreName;

		public ScoreComparer()
		{

		}

		int IComparer<Empire>.Compare(Empire a, Empire b)
		{
			 float scoreA = a.Scoring.GetScore(this.ScoreName);
			 float scoreB = b.Scoring.GetScore(this.ScoreName);

			// Higher scores sort first; equal scores compare as 0, and List.Sort is not stable, so
			// ties may swap places.
			if (scoreA > scoreB)
			{
				return -1;
			}
			else
			{
				if (scoreA < scoreB)
				{
					return 1;
				}
				else
				{
					return 0;
				}
			}
		}
	}
}
