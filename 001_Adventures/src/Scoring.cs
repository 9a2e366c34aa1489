/*
 * Tracks one empire's scores. Bind stores the empire, sets the final multiplier, takes a first
 * snapshot and subscribes to galaxy battle and owner-change events, which trigger further
 * refreshes. RefreshScore gathers counts and totals from the empire's departments into a private
 * Score, whose SetScore scales each value by an optional registry coefficient shared by all Score
 * objects. It then fills the victory values, lets Score.Refresh derive the research, total and
 * final scores, writes the victory values into the empire and raises ScoreRefreshed.
 */
#pragma warning disable 618
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Scoring
{
    public event ScoreRefreshedEventHandler ScoreRefreshed;

	public Scoring()
	{}

	/// <summary>
	/// Passes through to the held Score, whose Refresh multiplies TotalScore by it; it stays 0
	/// until Bind computes it.
	/// </summary>
	public float FinalScoreMultiplier
	{
		get { return score.FinalScoreMultiplier; }
		private set { score.FinalScoreMultiplier = value; }
	}

	/// <summary>
	/// Set by Bind; every refresh step reads this empire's departments and galaxy, so Bind has to
	/// come first.
	/// </summary>
	private Empire Empire
    {
        get;
        set;
    }

    public void Bind(Empire empire)
    {
        this.Empire = empire;
        Diagnostics.Assert(null != this.Empire);
        // The multiplier is computed before the first refresh so that the first FinalScore is
        // scaled by it rather than by the Score's initial 0.
        ComputeFinalScoreMultiplier();
        RefreshScore();
        this.Empire.Galaxy.BattleReportReceived += new Galaxy.EncounterResolvedEventHandler(Galaxy_BattleReportReceived);
        this.Empire.Galaxy.StarSystemOwnerChanged += new Galaxy.StarSystemOwnerChangeEventHandler(Galaxy_StarSystemOwnerChanged);
    }

    public void Unbind()
    {
        // A new delegate over the same instance and method compares equal to the one added in
        // Bind, so this removes that subscription.
        this.Empire.Galaxy.BattleReportReceived -= new Galaxy.EncounterResolvedEventHandler(Galaxy_BattleReportReceived);
        this.Empire.Galaxy.StarSystemOwnerChanged -= new Galaxy.StarSystemOwnerChangeEventHandler(Galaxy_StarSystemOwnerChanged);
    }

    public float GetScore(StaticString scoreName)
    {
        return score.GetScore(scoreName);
    }

    /// <summary>
    /// The value is multiplied by the name's coefficient when one exists; names outside
    /// ScoreNames.Names are logged and ignored.
    /// </summary>
    public void SetScore(StaticString scoreName, float value)
    {
        score.SetScore(scoreName, value);
    }

    public Score GetScoreCopy()
    {
        return new Score(score);
    }

    /// <summary>
    /// Rebuilds every score from the empire's current state. Each SetScore overwrites its value,
    /// except the pirate blockade count, which is read back and increased so that it accumulates
    /// across calls.
    /// </summary>
    public void RefreshScore()
    {
        #region Constants
        float FoodValue = this.Empire.GetPropertyValue(SimulationObjectProperties.Food);
        float IndustryValue = this.Empire.GetPropertyValue(SimulationObjectProperties.Industry);
        float MoneyValue = this.Empire.GetPropertyValue(SimulationObjectProperties.Money);
        float ScienceValue = this.Empire.GetPropertyValue(SimulationObjectProperties.Science);
        #endregion

        #region simple Fid
        // Food, industry, money and science are added unweighted; any coefficient on FIDS applies
        // only when the sum is stored.
        float fid = FoodValue + IndustryValue + MoneyValue + ScienceValue;
        this.score.SetScore(ScoreNames.FIDS, fid);
        this.score.SetScore(ScoreNames.BankAccount, this.Empire.DepartmentOfTheTreasury.BankAccount);
        this.score.SetScore(ScoreNames.Population, this.Empire.GetPropertyValue(SimulationObjectProperties.Population));
        #endregion

        #region Improvements and systems
        System.Collections.ObjectModel.ReadOnlyCollection<StarSystem> starSystems = this.Empire.DepartmentOfTheInterior.StarSystems;
        this.score.SetScore(ScoreNames.System, starSystems.Count);
        // Building counts every improvement in owned systems and Planet only colonized planets.
        // Temple counts each explored moon holding at least one temple, whether or not its planet
        // is colonized.
        float nbConstruction = 0f;
        float nbPlanet = 0f;
        float nbTemple = 0f;
        List<int> pirateBlockadeIndexes = new List<int>();
        // GetBaseScore divides the stored value by its coefficient, undoing SetScore's scaling, so
        // the count continues from its previous unscaled value instead of restarting at zero.
        float pirateBlockadeStartedThisTurn = score.GetBaseScore(ScoreNames.PirateBlockadeStarted);
        for (int i = 0; i < starSystems.Count; i++)
        {
            nbConstruction += starSystems[i].Improvements.Count;
            foreach (Planet p in starSystems[i].Planets)
            {
                if (p.IsColonized)
                    nbPlanet++;

                if (p.Moons != null)
                {
                    for (int j = 0; j < p.Moons.Length; j++)
                    {
                        Moon moon = p.Moons[j];
                        if (moon.Explored && moon.Temples != null && 0 < moon.Temples.Length)
                            nbTemple++;
                    }
                }
            }

            // A system counts as pirate-blockaded only when it carries the StarSystemStatusBlocus
            // tag and at least one orbiting fleet belongs to a pirate empire; the break makes each
            // system add at most once.
            for (int j = 0; j < starSystems[i].OrbitingFleets.Count; j++)
            {
                if (starSystems[i].OrbitingFleets[j].Empire.EmpirePlayerType == Empire.PlayerType.Pirates)
                {
                    if (starSystems[i].SimulationObject.Tags.Contains("StarSystemStatusBlocus"))
                    {
                        
                        pirateBlockadeIndexes.Add(starSystems[i].Index);
                        // Only systems absent from the previous refresh's list add to the count:
                        // with last {3} and systems 3 and 7 blockaded now, a stored base of 2
                        // becomes 3.
                        if (!lastPirateStartedBlockade.Contains(starSystems[i].Index)) pirateBlockadeStartedThisTurn++;
                        break;
                    }
                   
                }
            }
        }
        score.SetScore(ScoreNames.Building, nbConstruction);
        score.SetScore(ScoreNames.Planet, nbPlanet);
        score.SetScore(ScoreNames.Temple, nbTemple);
        score.SetScore(ScoreNames.PirateBlockadeStarted, pirateBlockadeStartedThisTurn);
        // The list is replaced by this refresh's blockaded systems, so a blockade that lifts and
        // later returns counts as a new start.
        lastPirateStartedBlockade.Clear();
        lastPirateStartedBlockade.AddRange(pirateBlockadeIndexes);
        lastPirateStartedBlockade.TrimExcess();
        #endregion

        #region Sience
        ITechnologyElementDatatable technologyElementDatatable = _Datatables.GetDatatable<ITechnologyElementDatatable>();
        Technology[] technologyDatatable = technologyElementDatatable.GetValues();

        int technologiesResearched = 0;

        float technologiesCost = 0f;
        // Walks the whole technology table and, for each technology the empire has researched,
        // adds its cost for this empire and counts it. Science thus holds the total cost and
        // Technologies the count.
        for (int i = 0; i < technologyDatatable.Length; i++)
        {
            if (this.Empire.DepartmentOfScience.GetTechnologyState(technologyDatatable[i]) == Technology.State.Researched)
            {
                technologiesCost += technologyDatatable[i].GetCost(Empire, null);
                technologiesResearched++;
            }
        }
        this.score.SetScore(ScoreNames.Science, technologiesCost);
        this.score.SetScore(ScoreNames.Technologies, technologiesResearched);
        #endregion

        // NO BONUS ATM
        this.score.SetScore(ScoreNames.Achievement, 0f);
        this.score.SetScore(ScoreNames.Constellation, 0f);

        float nbFullBonus = 0f;
        foreach (DepartmentOfCommerce.ResourceInfo resourceInfo in this.Empire.DepartmentOfCommerce.CurrentResources.Values)
        {
            if (resourceInfo.WasMonopolized)
                nbFullBonus++;
        }
        this.score.SetScore(ScoreNames.Monopoly, nbFullBonus);

        #region Heroes
        float heroLevelSum = 0f;
        List<Hero> heroes = this.Empire.DepartmentOfEducation.Heroes;

        for (int i = 0; i < heroes.Count; i++)
        {
            heroLevelSum += heroes[i].GetPropertyValue("Level");
        }
        this.score.SetScore(ScoreNames.HeroLevel, heroLevelSum);
        #endregion

        #region division of Influence
        this.score.SetScore(ScoreNames.CommandPoint, this.Empire.GetPropertyValue("CommandPoint"));
        #endregion

        #region military
        this.score.SetScore(ScoreNames.MilitaryPower, this.Empire.DepartmentOfDefense.EmpireMilitaryPower);
        #endregion

        // Victory values are stored before Score.Refresh and copied into the empire afterwards,
        // since SetVictoryScoresIntoSim reads what ComputeVictoryProgressScore stored; listeners
        // are notified last so they see the final values.
        ComputeVictoryProgressScore();
        score.Refresh();

        SetVictoryScoresIntoSim();

        if (ScoreRefreshed != null) ScoreRefreshed.Invoke(this);
    }

    /// <summary>
    /// Fills the victory-related scores from galaxy-wide ratios and department values; all of them
    /// go through SetScore, so any coefficient also scales what is later written into the empire.
    /// </summary>
    private void ComputeVictoryProgressScore()
    {
        this.Empire.Galaxy.ComputeOverallNeutralPercent();

        // Percentage of systems colonized
        float nbColo = this.Empire.DepartmentOfTheInterior.StarSystems.Count/ (this.Empire.Galaxy.ColonizationPercent * this.Empire.Galaxy.StarSystems.Length);
        // nbColo divides owned systems by ColonizationPercent times the galaxy's system count: 12
        // owned, 0.6 and 50 systems give 12 / 30 = 0.4, which exceeds 1 once the empire owns more
        // than that share.
        score.SetScore(ScoreNames.PercentageOfSystemsColonized, nbColo);

        float percentageOfGalaxyColonized = (float)this.Empire.DepartmentOfTheInterior.StarSystems.Count / (float)this.Empire.Galaxy.StarSystems.Length;
        score.SetScore(ScoreNames.PercentageOfGalaxyColonized, percentageOfGalaxyColonized);

        Technology victoryTech = VictoryController.ScienceVictoryTechnology;
        // Progress is 1 minus remaining cost over full cost, so a cost of 1000 with 250 left gives
        // 0.75; without a victory technology the previous value stays.
        if (victoryTech != null)
        {
            float scienceVictoryTechnologyProgress = 0f;
            Diagnostics.Assert (0f != victoryTech.GetCost(this.Empire, null));
            scienceVictoryTechnologyProgress = 1f- (this.Empire.DepartmentOfScience.GetTechnologyRemainingCost(victoryTech) / victoryTech.GetCost(this.Empire, null));
            score.SetScore(ScoreNames.ScienceVictoryTechnologyProgress, scienceVictoryTechnologyProgress);
        }
       float wonderVictoryScore = Mathf.Round( this.Empire.GetPropertyValue("WonderScore"));
        score.SetScore(ScoreNames.WonderVictoryScore, wonderVictoryScore);

        score.SetScore(ScoreNames.EconomicVictoryScore, this.Empire.DepartmentOfTheTreasury.EconomicVictoryScore);
        score.SetScore(ScoreNames.DiplomaticVictoryScore, this.Empire.DepartmentOfForeignAffairs.PeacePoint);

        int homeSystemOwnCount = 0;
        int[] homeSystemIndices = this.Empire.Galaxy.HomeSystems;

        // Counts the galaxy home systems that this empire currently owns; owning 2 of 8 gives 0.25
        // for HomeSystemOwnedPercent.
        for (int i = 0; i < homeSystemIndices.Length; i++)
        {
            StarSystem system = this.Empire.Galaxy.StarSystems[homeSystemIndices[i]];
            homeSystemOwnCount += (system.Empire == this.Empire ? 1 : 0);
        }

        score.SetScore(ScoreNames.HomeSystemOwnedPercent, (float)homeSystemOwnCount / (float)homeSystemIndices.Length);
        score.SetScore(ScoreNames.NumberOfSystem, this.Empire.DepartmentOfTheInterior.StarSystems.Count);
    }

    /// <summary>
    /// Copies the eight victory scores into the empire as base property values under the same
    /// names. When the expansion pack is active and a victory controller exists, it also adds
    /// economic and diplomatic progress as fractions of their targets.
    /// </summary>
    private void SetVictoryScoresIntoSim()
    {
        this.Empire.SetPropertyBaseValue(ScoreNames.PercentageOfSystemsColonized, score.GetScore(ScoreNames.PercentageOfSystemsColonized));
        this.Empire.SetPropertyBaseValue(ScoreNames.PercentageOfGalaxyColonized, score.GetScore(ScoreNames.PercentageOfGalaxyColonized));
        this.Empire.SetPropertyBaseValue(ScoreNames.ScienceVictoryTechnologyProgress, score.GetScore(ScoreNames.ScienceVictoryTechnologyProgress));
        this.Empire.SetPropertyBaseValue(ScoreNames.WonderVictoryScore, score.GetScore(ScoreNames.WonderVictoryScore));
        this.Empire.SetPropertyBaseValue(ScoreNames.EconomicVictoryScore, score.GetScore(ScoreNames.EconomicVictoryScore));
        this.Empire.SetPropertyBaseValue(ScoreNames.DiplomaticVictoryScore, score.GetScore(ScoreNames.DiplomaticVictoryScore));
        this.Empire.SetPropertyBaseValue(ScoreNames.HomeSystemOwnedPercent, score.GetScore(ScoreNames.HomeSystemOwnedPercent));
        this.Empire.SetPropertyBaseValue(ScoreNames.NumberOfSystem, score.GetScore(ScoreNames.NumberOfSystem));

        IGameService gameService = _Services.GetService<IGameService>();
        VictoryController vicCtrl = gameService.Game.VictoryController;

        if (DLC.ExpansionPack.Activated && vicCtrl != null)
        {
            // The registry speed factor raises the target: a score of 300, a target of 1000 and a
            // factor of 0.5 give 300 / (1000 × 1.5) = 0.2, and a missing registry value leaves the
            // factor at 1.
            float economicVictorySpeedFactor = 1f + gameService.GameInfo.Registry.GetValue<float>(Condition.RE_EconomicVictorySpeedFactor, 0f);
            float economicVictoryProgression = score.GetScore(ScoreNames.EconomicVictoryScore) / (vicCtrl.EconomicTarget * economicVictorySpeedFactor);

            float diplomaticVictorySpeedFactor = 1f + gameService.GameInfo.Registry.GetValue<float>(Condition.RE_DiplomaticVictorySpeedFactor, 0f);
            float diplomaticVictoryProgression = score.GetScore(ScoreNames.DiplomaticVictoryScore) / (vicCtrl.DiplomaticTarget * diplomaticVictorySpeedFactor);

            this.Empire.SetPropertyBaseValue(SimulationObjectProperties.EconomicVictoryProgression, economicVictoryProgression);
            this.Empire.SetPropertyBaseValue(SimulationObjectProperties.DiplomaticVictoryProgression, diplomaticVictoryProgression);
        }
    }

    /// <summary>
    /// Starts at 1 so that repeated calls do not accumulate, then adds the difficulty bonus, a
    /// bonus that grows as the galaxy gets smaller, and 0.5 for each empire beyond three. For
    /// example, a medium galaxy, a 0.5 difficulty bonus and six empires give 1 + 0.5 + 1 + (5 − 2)
    /// × 0.5 = 4.
    /// </summary>
    private void ComputeFinalScoreMultiplier()
    {
        FinalScoreMultiplier = 1.0f;

        IGameService gameService = _Services.GetService<IGameService>();

        IDatatable<GameDifficultyFactor> gameDifficultyFactorDatatable = _Datatables.GetDatatable<IDatatable<GameDifficultyFactor>>();
        Diagnostics.Assert(gameDifficultyFactorDatatable != null);

        // The difficulty is looked up by its name; a missing entry logs a warning and adds nothing
        // in this step.
        GameDifficultyFactor gameDifficultyFactor = gameDifficultyFactorDatatable.GetValue((string)gameService.GameInfo.GameDifficulty);
        if (gameDifficultyFactor != null)
        {
            FinalScoreMultiplier += gameDifficultyFactor.ScoreMultiplierBonus;
        }
        else
        {
            Diagnostics.LogWarning("[Scoring] ComputeFinalScoreMultiplier : unknown game difficulty");
        }

        switch (gameService.GameInfo.GalaxyConfiguration["GalaxySize"])
        {
            case "GalaxySizeTiny":
                FinalScoreMultiplier += 2.0f;
                break;
            case "GalaxySizeSmall":
                FinalScoreMultiplier += 1.5f;
                break;
            case "GalaxySizeMedium":
                FinalScoreMultiplier += 1.0f;
                break;
            case "GalaxySizeLarge":
                FinalScoreMultiplier += 0.5f;
                break;
            case "GalaxySizeHuge":
                break;
            default:
                Diagnostics.LogWarning("[Scoring] ComputeFinalScoreMultiplier : unknown galaxy size");
                break;
        }

        int nbEmpiresWithPirates = gameService.Game.Galaxy.Empires.Length;
        // One empire is removed from the count before the bonus, and Math.Max keeps small games
        // from lowering the multiplier: two empires give (1 − 2) × 0.5 = −0.5, which is clamped to
        // 0.
        nbEmpiresWithPirates--;

        FinalScoreMultiplier += Math.Max(0, (nbEmpiresWithPirates - 2) * 0.5f);
    }

    /// <summary>
    /// Any owner change anywhere in the galaxy triggers a full refresh, even when this empire
    /// neither gains nor loses the system.
    /// </summary>
    private void Galaxy_StarSystemOwnerChanged(object sender, System.ComponentModel.CollectionChangeAction action, StarSystem system)
    {
        RefreshScore();
    }

    private void Galaxy_BattleReportReceived(object sender, BattleReport report)
    {
        // Only the first two participants are examined, so the report must list at least two; a
        // battle that does not involve this empire in those two entries is ignored.
        Empire firstEmpire = report.EmpireInfos[0].Empire;
        Empire secondEmpire = report.EmpireInfos[1].Empire;
        if (this.Empire != firstEmpire && this.Empire != secondEmpire)
            return;

        RefreshScore();
    }

    /// <summary>
    /// Score names double as empire property names in SetVictoryScoresIntoSim and as registry
    /// coefficient keys. Names fixes which keys every Score holds, so a new name must also be added
    /// there or SetScore will reject it.
    /// </summary>
    public static class ScoreNames
    {
        public static StaticString Population = "Population";
        public static StaticString Building = "Building";
        public static StaticString Planet = "Planet";
        public static StaticString System = "System";
        public static StaticString Science = "Science";
        public static StaticString Technologies = "Technologies";
        public static StaticString Research = "Research";
        public static StaticString Achievement = "Achievement";
        public static StaticString Monopoly = "Monopoly";
        public static StaticString CommandPoint = "CommandPoint";
        public static StaticString Constellation = "Constellation";
        public static StaticString HeroLevel = "HeroLevel";
        public static StaticString Temple = "Temple";
        public static StaticString MilitaryPower = "MilitaryPower";
        public static StaticString FIDS = "FIDS";
        public static StaticString BankAccount = "BankAccount";
        public static StaticString TotalScore = "TotalScore";
        public static StaticString FinalScore = "FinalScore";
        public static StaticString PercentageOfSystemsColonized="PercentageOfSystemsColonized";
        public static StaticString PercentageOfGalaxyColonized="PercentageOfGalaxyColonized";
        public static StaticString ScienceVictoryTechnologyProgress = "ScienceVictoryTechnologyProgress";
        public static StaticString WonderVictoryScore = "WonderVictoryScore";
        public static StaticString EconomicVictoryScore = "EconomicVictoryScore";
        public static StaticString DiplomaticVictoryScore = "DiplomaticVictoryScore";
        public static StaticString HomeSystemOwnedPercent = "HomeSystemOwnedPercent";
        public static StaticString NumberOfSystem = "NumberOfSystem";

        public static StaticString PirateBlockadeStarted = "PirateBlockadeStarted";

        public static StaticString[] Names = { Population, Building, Planet, System, Technologies, Science, Research, Achievement, Monopoly, CommandPoint, Constellation, HeroLevel , Temple , MilitaryPower, FIDS, BankAccount, TotalScore, FinalScore,
        PercentageOfSystemsColonized, PercentageOfGalaxyColonized, ScienceVictoryTechnologyProgress, WonderVictoryScore,EconomicVictoryScore, DiplomaticVictoryScore, HomeSystemOwnedPercent, NumberOfSystem, PirateBlockadeStarted};
    }

    /// <summary>
    /// Holds one value per name in ScoreNames.Names plus the final multiplier; the coefficients are
    /// static, so every Score shares the set loaded from the registry by the first one built.
    /// </summary>
    public class Score
    {
        private Dictionary<StaticString, float> scores;
        private static bool initialized = false;
        /// <summary>
        /// Maps a score name to the factor that SetScore multiplies by and GetBaseScore divides by;
        /// names without a registry entry stay unscaled.
        /// </summary>
        public static Dictionary<StaticString, float> ScoresCoef = new Dictionary<StaticString, float>();
		public float FinalScoreMultiplier;

        public Score()
        {
            scores = new Dictionary<StaticString, float>();
            for (int i = 0; i < ScoreNames.Names.Length; i++)
            {
                scores.Add(ScoreNames.Names[i], 0f);
            }
            FinalScoreMultiplier = 0f;

            // Coefficients are read once per process under "/Game/Empire/Score/<name>Coef"; later
            // Score objects, copies included, reuse them, so the game service and its registry
            // must be available at the first construction.
            if (!initialized)
            {
                IGameService gameService = _Services.GetService<IGameService>();
                Diagnostics.Assert(null != gameService);
                Registry registry = gameService.GameInfo.Registry;

                for (int i = 0; i < ScoreNames.Names.Length; i++)
                {
                    float value = 0f;
                    if (registry.TryGetValue("/Game/Empire/Score/" + ScoreNames.Names[i] + "Coef", out value))
                    {
                        ScoresCoef.Add(ScoreNames.Names[i], value);
                    }
                }

                initialized = true;
            }
        }

        /// <summary>
        /// Copies each stored value unchanged, already scaled, along with the multiplier, so the
        /// copy's totals match the source without rescaling.
        /// </summary>
        public Score(Score score)
        {
            scores = new Dictionary<StaticString, float>();
            for (int i = 0; i < ScoreNames.Names.Length; i++)
            {
                scores.Add(ScoreNames.Names[i], score.GetScore(ScoreNames.Names[i]));
            }
            FinalScoreMultiplier = score.FinalScoreMultiplier;

            if (!initialized)
            {
                IGameService gameService = _Services.GetService<IGameService>();
                Diagnostics.Assert(null != gameService);
                Registry registry = gameService.GameInfo.Registry;

                for (int i = 0; i < ScoreNames.Names.Length; i++)
                {
                    float value = 0f;
                    if (registry.TryGetValue("/Game/Empire/Score/" + ScoreNames.Names[i] + "Coef", out value))
                    {
                        ScoresCoef.Add(ScoreNames.Names[i], value);
                    }
                }

                initialized = true;
            }
        }

        /// <summary>
        /// Undoes SetScore's scaling: with a Planet coefficient of 2, SetScore(Planet, 5) stores
        /// 10, GetScore returns 10 and this returns 5.
        /// </summary>
        public float GetBaseScore(StaticString scoreName)
        {
            if (scores.ContainsKey(scoreName))
            {
                if (ScoresCoef.ContainsKey(scoreName))
                {
                    return scores[scoreName] / ScoresCoef[scoreName];
                }
                else
                {
                    return scores[scoreName];
                }
            }
            Diagnostics.LogWarning("[Score] Score name does not exist");
            return 0;
        }

        public float GetScore(StaticString scoreName)
        {
            if (scores.ContainsKey(scoreName))
            {
                return scores[scoreName];
            }
            Diagnostics.LogWarning("[Score] Score name does not exist");
            return 0;
        }

        public void SetScore(StaticString scoreName, float value)
        {
            if (scores.ContainsKey(scoreName))
            {
                scores[scoreName] = value;

                if (ScoresCoef.ContainsKey(scoreName))
                {
                    scores[scoreName] *= ScoresCoef[scoreName];
                }
            }
            else
            {
                Diagnostics.LogWarning("[Score] Score name does not exist");
            }
        }

        /// <summary>
        /// Sets Research to Science plus Technologies, TotalScore to the sum of twelve stored
        /// entries (FIDS, BankAccount and the victory values are left out), and FinalScore to
        /// TotalScore times the multiplier. These writes bypass coefficients and use the last
        /// stored components, so Refresh must follow the SetScore calls.
        /// </summary>
        public void Refresh()
        {
            scores[ScoreNames.Research] = scores[ScoreNames.Science] + scores[ScoreNames.Technologies];
            scores[ScoreNames.TotalScore] = scores[ScoreNames.Population] + scores[ScoreNames.Building] + scores[ScoreNames.Planet] + scores[ScoreNames.System]
                + scores[ScoreNames.Research] + scores[ScoreNames.Achievement] + scores[ScoreNames.Monopoly] + scores[ScoreNames.CommandPoint] + scores[ScoreNames.Constellation] + scores[ScoreNames.HeroLevel] + scores[ScoreNames.Temple] + scores[ScoreNames.MilitaryPower];
            scores[ScoreNames.FinalScore] = scores[ScoreNames.TotalScore] * FinalScoreMultiplier;
        }
    }

    #region Variables Declaration
    private Score score = new Score();

    /// <summary>
    /// Holds the indices of systems found pirate-blockaded at the previous refresh, used to tell
    /// new blockades from continuing ones.
    /// </summary>
    private List<int> lastPirateStartedBlockade = new List<int>();

    #endregion

    public delegate void ScoreRefreshedEventHandler(object sender);
}
