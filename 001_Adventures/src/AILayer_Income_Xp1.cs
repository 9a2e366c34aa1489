/*
 * Picks a tax rate for empires whose faction affinity is Harmony and hands every other empire to
 * the inherited income logic. ResetStarSystemSettings adds each system's population figures into
 * fields that BeginProcess zeroes. TaxComponent then turns those sums into averages and derives a
 * food weight and a science-lag weight. HarmonyFindBestTaxRate tries each of twenty candidate
 * rates on the treasury and scores growth, science and production for each. HarmonyTaxComponent
 * posts the winning rate as a TaxOrder and writes per-system HarmonyFood and HarmonyScience
 * context values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class AILayer_Income_Xp1 : AILayer_Income
{
  /// <summary>
  /// Holds one candidate rate. Industry, Science and Growth first hold raw readings for that rate,
  /// then are divided in place by the maxima over all candidates before Score is computed.
  /// </summary>
  public class Tax
  {
    public Tax() {}

    public float Industry { get; set; }

    public float Science { get; set; }

    public float Growth { get; set; }

    public float Score { get; set; }

    public int TaxValue { get; set; }
  }

  /// <summary>
  /// Sum of population over colonizable capacity for each reset system; TaxComponent divides it in
  /// place into a mean.
  /// </summary>
  private float averagePopulationPercent;

  private float overallPopulationPercent;

  private float overallMaxColonizedPopulation;

  private float overallPopulation;

  private float foodPercentage;

  private float sciencePercentage;

  /// <summary>
  /// Counts systems at or above max population, then becomes the fraction of such systems once
  /// divided by the system count.
  /// </summary>
  private float percentFullSystem;

  private Tax[] taxes;

  public AILayer_Income_Xp1(AI_Empire parent) : base(parent)
  {
    // Twenty candidates with TaxValue equal to index times five, so 0, 5, ..., 95; a rate of 100
    // is never tried.
    var taxCount = Mathf.RoundToInt(20);
    taxes = new Tax[taxCount];

    for (int i = 0; i < taxes.Length; i++)
    {
      taxes[i] = new Tax();
      taxes[i].TaxValue = Mathf.RoundToInt(0 + i * 5);
    }
  }

  /// <summary>
  /// The accumulators must be zero before the base process runs, or the sums
  /// ResetStarSystemSettings adds to would carry over from the previous turn.
  /// </summary>
  public override IEnumerator BeginProcess()
  {
    overallMaxColonizedPopulation = 0;
    overallPopulationPercent = 0;
    averagePopulationPercent = 0.0f;
    overallPopulation = 0;
    percentFullSystem = 0.0f;
    yield return base.BeginProcess();
  }

  protected override IEnumerator TaxComponent()
  {
    if (this.Empire.Player.Faction.Affinity == "AffinityHarmony")
    {
      // These divisions overwrite the accumulated sums with averages, so they must follow every
      // reset of the turn and must not repeat until BeginProcess zeroes the fields again.
      averagePopulationPercent /= starSystemSettings.Count;
      overallPopulationPercent = overallPopulation / overallMaxColonizedPopulation;
      // Example: systems 50% and 100% full average 0.75, giving a food weight of 0.25.
      foodPercentage = 1.0f - averagePopulationPercent;

      ComputeSciencePercentage();
      percentFullSystem /= starSystemSettings.Count;
      yield return HarmonyTaxComponent();
    }
    else
    {
      yield return base.TaxComponent();
    }
  }

  protected override void ResetStarSystemSettings(AIStarSystemSettings setting)
  {
    base.ResetStarSystemSettings(setting);

    float population = setting.StarSystem.GetPropertyValue(SimulationObjectProperties.Population);
    float maxPopulation = setting.StarSystem.GetPropertyValue(SimulationObjectProperties.MaxPopulation);

    overallMaxColonizedPopulation += setting.TotalPopulationOnColonizablePlanet;
    overallPopulation += population;
    averagePopulationPercent += population / setting.TotalPopulationOnColonizablePlanet;

    if (population >= maxPopulation)
    {
      percentFullSystem += 1.0f;
    }
  }

  #region Harmony Taxe Manager

  /// <summary>
  /// Sets sciencePercentage to how far this empire's science score trails a target halfway between
  /// the median and the maximum of the other non-pirate empires, clamped at zero.
  /// </summary>
  void ComputeSciencePercentage()
  {
    var sciences = new List<float>();
    var averageSciences = 0.0f;
    var maxScience = 0.0f;
    var minScience = float.PositiveInfinity;

    // compute empire science
    for (int i = 0; i < this.Empire.Galaxy.Empires.Length; i++)
    {
      if (i == this.Empire.Index || this.Empire.Galaxy.Empires[i].EmpirePlayerType == global::Empire.PlayerType.Pirates)
      {
        continue;
      }

      var otherScience = this.Empire.Galaxy.Empires[i].Scoring.GetScore(Scoring.ScoreNames.Science);
      if (otherScience > maxScience)
      {
        maxScience = otherScience;
      }

      if (otherScience < minScience)
      {
        minScience = otherScience;
      }

      averageSciences += otherScience;
      sciences.Add(otherScience);
    }

    // For an even count, (n - 1) / 2 is the lower middle index; four sorted values give index 1,
    // and the median averages entries 1 and 2.
    sciences.Sort();
    var medianScience = 0.0f;
    if (sciences.Count % 2 != 0)
    {
      var index = (sciences.Count - 1) / 2;
      medianScience = sciences[index];
    }
    else
    {
      var index = (sciences.Count - 1) / 2;
      medianScience = sciences[index];
      medianScience += sciences[index + 1];
      medianScience /= 2.0f;
    }

    averageSciences /= (this.Empire.Galaxy.Empires.Length - 1);
    var empireScience = this.Empire.Scoring.GetScore(Scoring.ScoreNames.Science);
    // Example: others at 10, 20 and 40 give median 20, max 40 and pole 30; an own score of 15
    // yields 0.5, and 30 or more yields 0.
    var poleScience = (medianScience + maxScience) / 2.0f;
    this.sciencePercentage = poleScience > 0.0f ? Mathf.Max(0.0f, 1.0f - empireScience / poleScience) : 0.0f;
  }

  IEnumerator HarmonyTaxComponent()
  {
    global::Diagnostics.Log("[AILayer_Income_Xp1] HarmonyTaxComponent: science = " + this.sciencePercentage + ", food = " + this.foodPercentage);
    // The rate search runs first, so the TaxOrder below carries the rate it left on the treasury.
    yield return HarmonyFindBestTaxRate();

    Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_Empire.Message.TaxOrder, AIMessage.AIMessageType.Alert,
                                                 1, 1,
                                                 new object[] { this.Empire.DepartmentOfTheTreasury.TaxRate }));

    for (int i = 0; i < starSystemSettings.Count; i++)
    {
      var starSystem = starSystemSettings[i].StarSystem;
      var systemPopulationPercent = starSystemSettings[i].PopulationPercent;
      // HarmonyFood is per system (one minus that system's PopulationPercent), while
      // HarmonyScience is the same empire-wide value for every system; each is updated if present,
      // otherwise added.
      if (starSystem.SystemAI.AIContext.ContainsKey((StaticString)"HarmonyFood"))
      {
        starSystem.SystemAI.AIContext[(StaticString)"HarmonyFood"] = 1.0f - systemPopulationPercent;
      }
      else
      {
        starSystem.SystemAI.AIContext.Add((StaticString)"HarmonyFood", 1.0f - systemPopulationPercent);
      }

      if (starSystem.SystemAI.AIContext.ContainsKey((StaticString)"HarmonyScience"))
      {
        starSystem.SystemAI.AIContext[(StaticString)"HarmonyScience"] = sciencePercentage;
      }
      else
      {
        starSystem.SystemAI.AIContext.Add((StaticString)"HarmonyScience", sciencePercentage);
      }
    }

    yield break;
  }

  /// <summary>
  /// Scores every candidate rate and leaves the best on the treasury.
  /// </summary>
  IEnumerator HarmonyFindBestTaxRate()
  {
    // compute raw values
    var maxIndustry = 0.0f;
    var maxScience = 0.0f;
    var maxGrowth = 0.0f;

    for (int i = 0; i < taxes.Length; i++)
    {
      // Each candidate rate is assigned before that rate's growth, science and production are
      // read, so the loop ends with the rate set to 95.
      this.Empire.DepartmentOfTheTreasury.TaxRate = taxes[i].TaxValue;
      float growth = 0.0f;

      for (int j = 0; j < this.starSystemSettings.Count; ++j)
      {
        var foodSurplus = starSystemSettings[j].StarSystem.GetPropertyValue(SimulationObjectProperties.FoodSurplus);
        // A system whose food cannot reach the next growth step counts -1. A fully populated
        // system with colonizable capacity contributes nothing. Any other system adds its surplus
        // as a share of the growth needed for one more population.
        if (starSystemSettings[j].StarSystem.CurrentGrowth + foodSurplus < starSystemSettings[j].StarSystem.NeededGrowthForPopulation)
        {
          growth += -1.0f;
        }
        else
        {
          if (starSystemSettings[j].TotalPopulationOnColonizablePlanet > 0)
          {
            var population = starSystemSettings[j].StarSystem.GetPropertyValue(SimulationObjectProperties.Population);
            var maxPopulation = starSystemSettings[j].StarSystem.GetPropertyValue(SimulationObjectProperties.MaxPopulation);
            if (population >= maxPopulation)
            {
              continue;
            }
          }

          // Example: a surplus of 7 against a 20-point step gives 0.35, floored to 0.3. Negative
          // shares are scaled by 1.5, and flooring rounds them down, so -0.25 becomes -0.3.
          float localGrowth = Mathf.Min(1f, foodSurplus / (starSystemSettings[j].StarSystem.NeededGrowthForPopulationPlusOne - starSystemSettings[j].StarSystem.NeededGrowthForPopulation));
          if (localGrowth < 0.0f)
          {
            localGrowth *= 1.5f;
          }

          growth += Mathf.Floor(localGrowth * 10) / 10;
        }
      }

      taxes[i].Growth = growth;
      if (taxes[i].Growth > maxGrowth)
      {
        maxGrowth = taxes[i].Growth;
      }

      taxes[i].Science = this.Empire.GetPropertyValue(SimulationObjectProperties.ScienceNet);
      if (taxes[i].Science > maxScience)
      {
        maxScience = taxes[i].Science;
      }

      taxes[i].Industry = this.Empire.GetPropertyValue(SimulationObjectProperties.Production);
      if (taxes[i].Industry > maxIndustry)
      {
        maxIndustry = taxes[i].Industry;
      }
    }

    var bestScore = 0.0f;
    var bestTax = -1.0f;

    // Growth is weighted 0.8 plus the food weight and science 1 plus the science lag, while
    // industry has a fixed 0.5.
    var growthModifier = 0.8f + foodPercentage;
    var scienceModifier = 1.0f + sciencePercentage;
    var industryModifier = 0.5f;

    for (int i = 0; i < taxes.Length; i++)
    {
      taxes[i].Industry /= maxIndustry;
      taxes[i].Science /= maxScience;

      // Only positive growth is normalized and reduced by the share of full systems; negative
      // totals stay raw and lower the score.
      if (taxes[i].Growth > 0.0f)
      {
        taxes[i].Growth /= maxGrowth;
        taxes[i].Growth *= 1.0f - percentFullSystem;
      }

      var score = taxes[i].Growth * growthModifier;
      score += taxes[i].Industry * industryModifier;
      score += taxes[i].Science * scienceModifier;
      taxes[i].Score = score;

      // A strict comparison keeps the lowest rate on ties. If no score is above zero, bestTax
      // stays -1 and is clamped to 0 below.
      if (score > bestScore)
      {
        bestScore = score;
        bestTax = taxes[i].TaxValue;
      }
    }

    bestTax = Mathf.Max(0.0f, Mathf.Min(100.0f, bestTax));
    global::Diagnostics.Log("[AILayer_Income_Xp1] HarmonyFindBestTaxRate: bestTax = " + bestTax);
    if (this.Empire.DepartmentOfTheTreasury.TaxRate != bestTax)
    {
      this.Empire.DepartmentOfTheTreasury.TaxRate = bestTax;
    }

    yield break;
  }

  #endregion
}
