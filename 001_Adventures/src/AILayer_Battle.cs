/*
 * Scores and chooses the AI's battle card, fleet targeting and fleet sorting for a battle between
 * two fleets. RefreshRegistryValues loads personality multipliers and the candidate cap into
 * personnalityModifiers. ConstructBattleContext turns both fleets into named situation metrics
 * stored in battleContext. Each Choose method then scores its options with ComputeCardScore, keeps
 * up to MaxCardsToChoseFrom options with a positive score, and picks one by a seeded weighted
 * draw. The Choose methods assert a non-empty context, so ConstructBattleContext must run first;
 * without RefreshRegistryValues the cap falls back to 3 and no multipliers are applied.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DefenseModuleDatatableElement = DefenseModule.DefenseSimulation;
using WeaponModuleDatatableElement = WeaponModule.WeaponSimulation;


public class AILayer_Battle : AILayer
{
    #region fleetSorting & fleetTargeting

    /// <summary>
    /// Every fleet sorting definition, loaded once in the constructor; fleetSortingsScore is a
    /// parallel array, so index i in both refers to the same sorting, and ChooseFleetSortingCard
    /// rewrites all scores on each call.
    /// </summary>
    private FleetSorting[] fleetSortings;
    private float[] fleetSortingsScore;

    /// <summary>
    /// Every fleet targeting definition with its parallel score array, kept in step by index in the
    /// same way as the sortings above and rescored on each ChooseBattleTargetingCard call.
    /// </summary>
    private FleetTargeting[] fleetTargetings;
    private float[] fleetTargetingsScore;

    #endregion

    #region Registers parameters

    /// <summary>
    /// Set at the start of each Choose method from the MaxCardsToChoseFrom modifier, or 3 when it
    /// is missing, and read only within that same call.
    /// </summary>
    private int maxCardsToChoseFrom;

    /// <summary>
    /// Metric name to value for the current battle; the names match AI parameter names on cards,
    /// which is how ComputeCardScore links a card's parameters to the situation.
    /// </summary>
    private readonly Dictionary<StaticString, float> battleContext = new Dictionary<StaticString, float>();

    /// <summary>
    /// Multipliers keyed by the same names as battleContext, each defaulting to 1 so an absent
    /// registry entry leaves a parameter unchanged; also carries the candidate cap as a float.
    /// </summary>
    private readonly Dictionary<StaticString, float> personnalityModifiers = new Dictionary<StaticString, float>();

    /// <summary>
    /// Reused across calls to ChooseBattleCard and cleared at the start of each one.
    /// </summary>
    private List<PossibleCard> cardsScores = new List<PossibleCard>();

    #endregion


    /// <summary>
    /// Loads the sorting and targeting tables and sizes each score array to its table, which keeps
    /// the index-based pairing used by the Choose methods valid.
    /// </summary>
    public AILayer_Battle(AI parent)
        : base(parent)
    {
        Enable = true;

        IFleetSortingDatatable datatableFleetSortings = _Datatables.GetDatatable<IFleetSortingDatatable>();
        fleetSortings = datatableFleetSortings.GetValues();
        fleetSortingsScore = new float[fleetSortings.Length];

        IFleetTargetingDatatable datatableFleetTargeting = _Datatables.GetDatatable<IFleetTargetingDatatable>();
        fleetTargetings = datatableFleetTargeting.GetValues();
        fleetTargetingsScore = new float[fleetTargetings.Length];
    }

    #region AILayer 

    /// <summary>
    /// The coroutine steps only yield once each; this layer's work is done through the public
    /// methods called directly.
    /// </summary>
    public override System.Collections.IEnumerator BeginProcess()
    {
        yield return null;
    }

    public override System.Collections.IEnumerator Process()
    {
        yield return null;
    }

    public override System.Collections.IEnumerator EndProcess()
    {
        yield return null;
    }

    #endregion

    /// <summary>
    /// Clearing first lets this run repeatedly, since Add throws on a key that already exists.
    /// Range-share keys such as myWeaponLongRange and DeathBeforeDishonor have no entry here, so
    /// those context values are scored without a multiplier.
    /// </summary>
    public override void RefreshRegistryValues()
    {
        base.RefreshRegistryValues();

        personnalityModifiers.Clear();
        personnalityModifiers.Add("myHealth", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/myHealth", 1f));
        personnalityModifiers.Add("opponentHealth", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/opponentHealth", 1f));
        personnalityModifiers.Add("HigherMilitaryPower", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/HigherMilitaryPower", 1f));
        personnalityModifiers.Add("LowerMilitaryPower", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/LowerMilitaryPower", 1f));
        personnalityModifiers.Add("BiggerFleet", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/BiggerFleet", 1f));
        personnalityModifiers.Add("TinierFleet", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/TinierFleet", 1f));
        personnalityModifiers.Add("ProtectingMySystem", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/ProtectingMySystem", 1f));
        personnalityModifiers.Add("LongRange", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/LongRange", 1f));
        personnalityModifiers.Add("MediumRange", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/MediumRange", 1f));
        personnalityModifiers.Add("ShortRange", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/ShortRange", 1f));

        personnalityModifiers.Add("myWeaponMissile", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/myWeaponMissile", 1f));
        personnalityModifiers.Add("myWeaponLaser", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/myWeaponLaser", 1f));
        personnalityModifiers.Add("myWeaponKinetic", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/myWeaponKinetic", 1f));
        personnalityModifiers.Add("opponentWeaponMissile", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/opponentWeaponMissile", 1f));
        personnalityModifiers.Add("opponentWeaponLaser", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/opponentWeaponLaser", 1f));
        personnalityModifiers.Add("opponentWeaponKinetic", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/opponentWeaponKinetic", 1f));

        personnalityModifiers.Add("myDefenseMissile", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/myDefenseMissile", 1f));
        personnalityModifiers.Add("myDefenseLaser", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/myDefenseLaser", 1f));
        personnalityModifiers.Add("myDefenseKinetic", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/myDefenseKinetic", 1f));
        personnalityModifiers.Add("opponentDefenseMissile", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/opponentDefenseMissile", 1f));
        personnalityModifiers.Add("opponentDefenseLaser", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/opponentDefenseLaser", 1f));
        personnalityModifiers.Add("opponentDefenseKinetic", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/opponentDefenseKinetic", 1f));

        // The cap is read as a float with default 3 and is truncated to an int by each Choose
        // method.
        personnalityModifiers.Add("MaxCardsToChoseFrom", Empire.PersonalityController.GetRegistryValue<float>(@"/Game/AI/Ministers/MilitaryMinister/BattleParameters/MaxCardsToChoseFrom", 3));
    }

    /// <summary>
    /// fills the battle context from game data of ai fleet and oppenent fleet : compute situation metrics.
    /// </summary>
    public void ConstructBattleContext(Fleet aiFleet, Fleet opponentFleet, BattlePhase battlePhase, int aiIndex)
    {
        // Every key below is inserted with Add, so the previous battle's entries must be removed
        // first or the first Add would throw.
        battleContext.Clear();

        #region Fleet situation evaluation 
        //1. MilitaryPower of fleet
        float aiMilitaryPower = aiFleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
        // Each side's share of the combined power; for example AI 300 and opponent 100 give rates
        // 0.75 and 0.25, so HigherMilitaryPower is 0.5 and LowerMilitaryPower is -0.5. When both
        // are zero the rates stay 0 and both metrics are 0.
        float opponentMilitaryPower = opponentFleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
        float totalMilitaryPower = aiMilitaryPower + opponentMilitaryPower;

        float aiMilitaryPowerRate = 0;
        float opponentMilitaryPowerRate = 0;

        if (totalMilitaryPower != 0)
        {
            aiMilitaryPowerRate = aiMilitaryPower / totalMilitaryPower;
            opponentMilitaryPowerRate = opponentMilitaryPower / totalMilitaryPower;
        }

        battleContext.Add("HigherMilitaryPower", aiMilitaryPowerRate - opponentMilitaryPowerRate);
        battleContext.Add("LowerMilitaryPower", opponentMilitaryPowerRate - aiMilitaryPowerRate);

        //2. Number of ships
        float aiShipCount = aiFleet.GetShipsCount();
        // Same share scheme for ship counts: 2 ships against 6 gives 0.25 and 0.75, so BiggerFleet
        // is -0.5 and TinierFleet is 0.5.
        float opponentShipCount = opponentFleet.GetShipsCount();
        float totalShipCount = aiShipCount + opponentShipCount;

        float aiShipCountRate = 0;
        float opponentShipCountRate = 0;

        if (totalShipCount != 0)
        {
            aiShipCountRate = aiShipCount / totalShipCount;
            opponentShipCountRate = opponentShipCount / totalShipCount;
        }

        battleContext.Add("BiggerFleet", aiShipCountRate - opponentShipCountRate);
        battleContext.Add("TinierFleet", opponentShipCountRate - aiShipCountRate);

        //3. ratio of current health and max health for ai fleet and opponent fleet        
        float health;
        float maxHealth;
        // myHealth is the fraction of health lost, not kept: 30 of 120 gives 1 - 0.25 = 0.75. A
        // fleet with zero max health counts as fully damaged (1.0).
        FleetLine.ComputeFleetHealth(aiFleet, out health, out maxHealth);
        if (maxHealth != 0)
        {
            battleContext.Add("myHealth", 1.0f - (health / maxHealth));
        }
        else
        {
            battleContext.Add("myHealth", 1.0f);
        }

        // The same out variables are reused for the opponent, giving opponentHealth on the same
        // lost-fraction scale.
        FleetLine.ComputeFleetHealth(opponentFleet, out health, out maxHealth);
        if (maxHealth != 0)
        {
            battleContext.Add("opponentHealth", 1.0f - (health / maxHealth));
        }
        else
        {
            battleContext.Add("opponentHealth", 1.0f);
        }

        //Am I protecting my system
        if (aiFleet.Orbit.Empire == aiFleet.Empire)
        {
            battleContext.Add("ProtectingMySystem", 1.0f);
        }
        else
        {
            battleContext.Add("ProtectingMySystem", 0);
        }

        //4. Current battle phase
        if (battlePhase != null)
        {
            // At most one of the three flags is 1, namely the one whose phase type equals the
            // phase index.
            battleContext.Add("LongRange", battlePhase.Index == (int)BattlePhase.EPhaseType.LongRange ? 1 : 0);
            battleContext.Add("MediumRange", battlePhase.Index == (int)BattlePhase.EPhaseType.MediumRange ? 1 : 0);
            battleContext.Add("ShortRange", battlePhase.Index == (int)BattlePhase.EPhaseType.ShortRange ? 1 : 0);
        }

        //5. Weapons/defense types
        float kineticAtk;
        float missileAtk;
        float laserAtk;
        float kineticDef;
        float missileDef;
        float laserDef;
        float longRangeWeapons;
        float mediumRangeWeapons;
        float shortRangeWeapons;

        // These twelve keys are inserted as 0 up front so the indexer writes below only overwrite
        // them, and a fleet without weapons or defenses still reports zeros.
        battleContext.Add("myWeaponMissile", 0);
        battleContext.Add("myWeaponLaser", 0);
        battleContext.Add("myWeaponKinetic", 0);
        battleContext.Add("opponentWeaponMissile", 0);
        battleContext.Add("opponentWeaponLaser", 0);
        battleContext.Add("opponentWeaponKinetic", 0);
        battleContext.Add("myDefenseMissile", 0);
        battleContext.Add("myDefenseLaser", 0);
        battleContext.Add("myDefenseKinetic", 0);
        battleContext.Add("opponentDefenseMissile", 0);
        battleContext.Add("opponentDefenseLaser", 0);
        battleContext.Add("opponentDefenseKinetic", 0);

        // Raw totals become shares of the fleet's attack and defense; for example kinetic 50,
        // missile 150 and laser 0 give 0.25, 0.75 and 0.
        ComputeWeaponValues(aiFleet, out kineticAtk, out missileAtk, out laserAtk, out longRangeWeapons, out mediumRangeWeapons, out shortRangeWeapons);
        ComputeDefenseValues(aiFleet, out kineticDef, out missileDef, out laserDef);

        float attackTotal = kineticAtk + missileAtk + laserAtk;
        if (attackTotal != 0)
        {
            battleContext["myWeaponKinetic"] = kineticAtk / attackTotal;
            battleContext["myWeaponMissile"] = missileAtk / attackTotal;
            battleContext["myWeaponLaser"] = laserAtk / attackTotal;
        }

        float defenseTotal = kineticDef + missileDef + laserDef;
        if (defenseTotal != 0)
        {
            battleContext["myDefenseKinetic"] = kineticDef / defenseTotal;
            battleContext["myDefenseMissile"] = missileDef / defenseTotal;
            battleContext["myDefenseLaser"] = laserDef / defenseTotal;
        }

        float rangeTotal = longRangeWeapons + mediumRangeWeapons + shortRangeWeapons;
        if (rangeTotal != 0)
        {
            // The range keys are not pre-inserted, so the indexer adds them only when the fleet
            // has range-classed weapon power; otherwise they are absent from the context.
            battleContext["myWeaponLongRange"] = longRangeWeapons / rangeTotal;
            battleContext["myWeaponMediumRange"] = mediumRangeWeapons / rangeTotal;
            battleContext["myWeaponShortRange"] = shortRangeWeapons / rangeTotal;
        }

        // The same out variables are overwritten with the opponent's totals, which are normalised
        // into the opponent-prefixed keys.
        ComputeWeaponValues(opponentFleet, out kineticAtk, out missileAtk, out laserAtk, out longRangeWeapons, out mediumRangeWeapons, out shortRangeWeapons);
        ComputeDefenseValues(opponentFleet, out kineticDef, out missileDef, out laserDef);

        attackTotal = kineticAtk + missileAtk + laserAtk;
        if (attackTotal != 0)
        {
            battleContext["opponentWeaponKinetic"] = kineticAtk / attackTotal;
            battleContext["opponentWeaponMissile"] = missileAtk / attackTotal;
            battleContext["opponentWeaponLaser"] = laserAtk / attackTotal;
        }

        defenseTotal = kineticDef + missileDef + laserDef;
        if (defenseTotal != 0)
        {
            battleContext["opponentDefenseKinetic"] = kineticDef / defenseTotal;
            battleContext["opponentDefenseMissile"] = missileDef / defenseTotal;
            battleContext["opponentDefenseLaser"] = laserDef / defenseTotal;
        }

        rangeTotal = longRangeWeapons + mediumRangeWeapons + shortRangeWeapons;
        if (rangeTotal != 0)
        {
            battleContext["opponentWeaponLongRange"] = longRangeWeapons / rangeTotal;
            battleContext["opponentWeaponMediumRange"] = mediumRangeWeapons / rangeTotal;
            battleContext["opponentWeaponShortRange"] = shortRangeWeapons / rangeTotal;
        }

        // DeathBeforeDishonor is added exactly once on every branch; it is nonzero only for an
        // empire with either trait tag whose fleet has a hero.
        if (Empire.SimulationObject.Tags.Contains("TraitHero04Norm1") || Empire.SimulationObject.Tags.Contains("TraitHero04Norm2"))
        {
            if (aiFleet.Hero != null)
            {
                IDatatable<HeroLeveling> heroLevelingTable = _Datatables.GetDatatable<IDatatable<HeroLeveling>>();
                HeroLeveling[] heroLevelings = heroLevelingTable.GetValues();
                // The last HeroLeveling entry serves as the divisor for the hero's Level; the
                // checks keep this from indexing an empty table or dividing by a zero Level.
                if (heroLevelings != null && heroLevelings.Length != 0 && heroLevelings[heroLevelings.Length - 1].Level != 0)
                {
                    battleContext.Add("DeathBeforeDishonor", aiFleet.Hero.SimulationObject.GetPropertyBaseValue("Level", 0) / heroLevelings[heroLevelings.Length - 1].Level);
                }
                else
                {
                    battleContext.Add("DeathBeforeDishonor", 0);
                }
            }
            else
            {
                battleContext.Add("DeathBeforeDishonor", 0);
            }
        }
        else
        {
            battleContext.Add("DeathBeforeDishonor", 0);
        }
        #endregion
    }

    /// <summary>
    /// Given the autocomputed context, this function chooses a battle card to play for the battle phase
    /// </summary>
    /// <returns>Chosen BattleCard</returns>
    public BattleCard ChooseBattleCard(Fleet aiFleet, BattlePhase battlePhase, int aiIndex, int seed)
    {
        // These asserts state the call order: ConstructBattleContext must fill the context first,
        // and aiIndex selects this AI's interaction within the phase.
        Diagnostics.Assert(battleContext.Count > 0, "[AILayer_Battle.Battle] ChoseBattleCard : invalid empty battle context, try to call StartBattlePhase first.");
        Diagnostics.Assert(null != battlePhase, "[AILayer_Battle.Battle] ChoseBattleCard : invalid null battlePhase.");
        Diagnostics.Assert(aiIndex < battlePhase.Interactions.Length, "[AILayer_Battle.Battle] ChoseBattleCard : aiIndex > battlePhase.Interactions.Length.");
        BattlePhase.Interaction interaction = battlePhase.Interactions[aiIndex];
        // The deck is copied into a list; an empty deck returns null before any scoring or
        // logging.
        List<BattleCard> deck = new List<BattleCard>(interaction.Deck);

        if (deck.Count == 0)
        {
            return null;
        }

        //1 compute score for each card
        cardsScores.Clear();
        // Each card is paired with its context score so the list can be sorted by score.
        foreach (BattleCard battleCard in deck)
        {
            cardsScores.Add(new PossibleCard(battleCard, ComputeCardScore(battleCard)));
        }

        //2 sort deck 
        cardsScores.Sort();

        //3 search for maxCardsToChoseFrom candidates
        if (!personnalityModifiers.ContainsKey("MaxCardsToChoseFrom"))
        {
            // Reached when RefreshRegistryValues has not run; the default of 3 matches the
            // registry default.
            Diagnostics.LogWarning("MaxCardsToChoseFrom missing in personnalityModifiers. Has RefreshRegistryValues been called ?");
            maxCardsToChoseFrom = 3;
        }
        else
        {
            // The float cap is truncated, so 2.9 becomes 2; a cap of 0 or less yields no
            // candidates and the method returns null.
            maxCardsToChoseFrom = (int)personnalityModifiers["MaxCardsToChoseFrom"];
        }

        List<PossibleCard> candidates = new List<PossibleCard>();
        int weightSum = 0;
        Hero hero = aiFleet.Hero;
        // Walks the list from the highest score down and keeps the first cap cards that score
        // above zero, pass their enable prerequisites against the fleet, and cost no more than the
        // treasury's bank account; skipped cards do not count toward the cap.
        for (int i = 0, count = 0; count < maxCardsToChoseFrom && i < cardsScores.Count; i++)
        {
            if (cardsScores[i].Score <= 0)
            {
                continue;
            }

            if (!cardsScores[i].BattleCard.CheckEnablePrerequisites(aiFleet.SimulationObject))
            {
                continue;
            }

            float cost = cardsScores[i].BattleCard.GetCost(aiFleet.Empire, hero);
            if (cost > 0 && cost > aiFleet.Empire.DepartmentOfTheTreasury.BankAccount)
            {
                continue;
            }

            candidates.Add(cardsScores[i]);
            // Weights are ten times the score truncated to int, so scores 1.2 and 0.75 give
            // weights 12 and 7 and a weightSum of 19, while a score under 0.1 weighs 0.
            weightSum += (int)(10 * cardsScores[i].Score);
            count++;
        }

        BattleCard chosenBattleCard = null;
        if (candidates.Count == 0)
        {
            Diagnostics.LogWarning("AI did not choose a battle card.");
            return null;    // didn't chose a battle card
        }

        int index = -1;
        if (candidates.Count == 1)
        {
            index = 0;
        }
        else
        {
            // Seeding with the caller's seed makes the same seed and candidates always produce the
            // same pick. With weights 12 and 7, Next(19) returns 0 to 18; values 0 to 12 select
            // the first candidate and 13 to 18 the second.
            System.Random rng = new System.Random(seed);
            int random = rng.Next(weightSum);
            float currentSum = 0;
            // The draw is always below weightSum, which equals the final running sum, so the loop
            // always sets index; when every weight is 0 the draw is 0 and the first candidate is
            // taken.
            for (int i = 0; i < candidates.Count; ++i)
            {
                currentSum += (int)(10 * candidates[i].Score);
                if (random <= currentSum)
                {
                    index = i;
                    break;
                }
            }
        }

        // candidates keeps the score order, so index is the chosen card's rank among the accepted
        // candidates.
        float chosenScore = candidates[index].Score;
        chosenBattleCard = candidates[index].BattleCard;

        Diagnostics.Log("AI [" + aiFleet.Empire.Index + "] " + aiFleet.Empire.Player.Faction.Name
            + "chosen battle card for battlephase " + battlePhase.Index + " is " + chosenBattleCard.Name + " with score " +
            chosenScore + " at index " + index + ". (Fleet " + aiFleet.Index + " - " + aiFleet.Name + ") ");

        // Return the chosen BattleCard
        return chosenBattleCard;
    }

    /// <summary>
    /// Given the autocomputed context, this function chooses the fleet targeting card to play for the battle phase
    /// </summary>
    /// <returns>Chosen fleetTargeting</returns>
    public FleetTargeting ChooseBattleTargetingCard(Fleet aiFleet, BattlePhase battlePhase, int aiIndex, int seed)
    {
        // Scores every fleet targeting from the shared context; battlePhase only feeds the log
        // message.
        Diagnostics.Assert(battleContext.Count > 0, "[AILayer_Battle.Battle] ChooseBattleTargetingCard : invalid empty battle context, try to call StartBattlePhase first.");

        //1 compute score for each card
        Diagnostics.Assert(battleContext.Count > 0, "[AILayer_Battle.Battle] ChooseFleetSortingCard : invalid empty battle context, try to call StartBattlePhase first.");

        // All entries are rescored, so no score left from an earlier battle carries over.
        for (int i = 0; i < fleetTargetings.Length; ++i)
        {
            fleetTargetingsScore[i] = ComputeCardScore(fleetTargetings[i]);
        }

        //2 search for maxCardsToChoseFrom candidates

        if (!personnalityModifiers.ContainsKey("MaxCardsToChoseFrom"))
        {
            Diagnostics.LogWarning("MaxCardsToChoseFrom missing in personnalityModifiers. Has RefreshRegistryValues been called ?");
            maxCardsToChoseFrom = 3;
        }
        else
        {
            maxCardsToChoseFrom = (int)personnalityModifiers["MaxCardsToChoseFrom"];
        }

        List<int> candidates = new List<int>();
        int weightSum = 0;
        // Unlike ChooseBattleCard, entries are taken in table order rather than score order, so
        // the cap keeps the first positive-scoring entries found; candidates stores indexes into
        // both parallel arrays.
        for (int i = 0, count = 0; count < maxCardsToChoseFrom && i < fleetTargetingsScore.Length; i++)
        {
            if (fleetTargetingsScore[i] <= 0)
            {
                continue;
            }

            candidates.Add(i);
            weightSum += (int)(10 * fleetTargetingsScore[i]);
            count++;
        }

        FleetTargeting fleetTargeting = null;
        if (candidates.Count == 0)
        {
            Diagnostics.LogWarning("AI did not choose a battle card.");
            return null;    // didn't chose a fleet targeting
        }

        int index = -1;
        if (candidates.Count == 1)
        {
            index = 0;
        }
        else
        {
            // Same seeded weighted draw as for battle cards, with weights of ten times each score
            // truncated to int.
            System.Random rng = new System.Random(seed);
            int random = rng.Next(weightSum);
            float currentSum = 0;
            for (int i = 0; i < candidates.Count; ++i)
            {
                currentSum += (int)(10 * fleetTargetingsScore[candidates[i]]);
                if (random <= currentSum)
                {
                    index = i;
                    break;
                }
            }
        }

        // index points into candidates, which holds table positions, so it is translated back
        // before reading the score and the targeting.
        float chosenScore = fleetTargetingsScore[candidates[index]];
        fleetTargeting = fleetTargetings[candidates[index]];

        Diagnostics.Log("AI [" + aiFleet.Empire.Index + "] " + aiFleet.Empire.Player.Faction.Name
            + "chosen fleet targeting for phase " + battlePhase.Index + " is " + fleetTargeting.Name + " with score " +
            chosenScore + " at index " + index + ". (Fleet " + aiFleet.Index + " - " + aiFleet.Name + ") ");


        // Return the chosen fleetTargeting
        return fleetTargeting;
    }

    /// <summary>
    /// Given the autocomputed context, this function chooses an fleet sorting card to play for the battle phase 
    /// </summary>
    /// <returns>Chosen fleetSorting</returns>
    public FleetSorting ChooseFleetSortingCard(Fleet aiFleet, int seed)
    {
        // Follows the same steps as the targeting choice, but over the fleet sorting table and
        // with no phase involved.
        Diagnostics.Assert(battleContext.Count > 0, "[AILayer_Battle.Battle] ChooseFleetSortingCard : invalid empty battle context, try to call StartBattlePhase first.");

        //1 compute score for each card

        for (int i = 0; i < fleetSortings.Length; ++i)
        {
            fleetSortingsScore[i] = ComputeCardScore(fleetSortings[i]);
        }

        //2 search for maxCardsToChoseFrom candidates

        if (!personnalityModifiers.ContainsKey("MaxCardsToChoseFrom"))
        {
            Diagnostics.LogWarning("MaxCardsToChoseFrom missing in personnalityModifiers. Has RefreshRegistryValues been called ?");
            maxCardsToChoseFrom = 3;
        }
        else
        {
            maxCardsToChoseFrom = (int)personnalityModifiers["MaxCardsToChoseFrom"];
        }

        List<int> candidates = new List<int>();
        int weightSum = 0;
        // Entries are taken in table order, and only those scoring above zero count toward the
        // cap.
        for (int i = 0, count = 0; count < maxCardsToChoseFrom && i < fleetSortingsScore.Length; i++)
        {
            if (fleetSortingsScore[i] <= 0)
            {
                continue;
            }

            candidates.Add(i);
            weightSum += (int)(10 * fleetSortingsScore[i]);
            count++;
        }

        FleetSorting fleetSorting = null;
        if (candidates.Count == 0)
        {
            Diagnostics.LogWarning("AI did not choose a battle card.");
            return null;    // didn't chose a fleet sorting
        }

        int index = -1;
        if (candidates.Count == 1)
        {
            index = 0;
        }
        else
        {
            // Weighted draw over the kept entries; the same seed and scores always return the same
            // sorting.
            System.Random rng = new System.Random(seed);
            int random = rng.Next(weightSum);
            float currentSum = 0;
            for (int i = 0; i < candidates.Count; ++i)
            {
                currentSum += (int)(10 * fleetSortingsScore[candidates[i]]);
                if (random <= currentSum)
                {
                    index = i;
                    break;
                }
            }
        }

        // Translates the candidate position back to a table index for both the score and the
        // sorting.
        float chosenScore = fleetSortingsScore[candidates[index]];
        fleetSorting = fleetSortings[candidates[index]];

        Diagnostics.Log("AI [" + aiFleet.Empire.Index + "] " + aiFleet.Empire.Player.Faction.Name
            + "chosen fleet sorting is " + fleetSorting.Name + " with score " +
            chosenScore + " at index " + index + ". (Fleet " + aiFleet.Index + " - " + aiFleet.Name + ") ");

        // Return the chosen fleetSorting
        return fleetSorting;
    }

    #region ComputeCardScore 

    /// <summary>
    /// Compute BattleCard score with battleContext
    /// </summary>
    /// <returns>Score of given BattleCard</returns>
    private float ComputeCardScore(BaseElement baseElement)
    {
        // A card's score is the sum, over its AI parameters, of parameter value times personality
        // multiplier times context value; a null element or a card without parameters scores 0.
        Diagnostics.Assert(null != baseElement, "[MilitaryMinister.Battle] ComputeCardScore : invalid null battleCard.");
        float cardScore = 0.0f;

        if (baseElement != null && baseElement.AIParameters != null && baseElement.AIParameters.AIParameters != null)
        {
            foreach (AIParametersDatatableElement.AIParameter parameter in baseElement.AIParameters.AIParameters)
            {
                float parameterValue = parameter.Value;
                // For example a HigherMilitaryPower parameter of 2 with multiplier 1.5 and context
                // 0.5 adds 1.5; a parameter repeated on the card is added once per occurrence.
                if (personnalityModifiers.ContainsKey(parameter.Name))
                {
                    parameterValue *= personnalityModifiers[parameter.Name];
                }
                // Parameters whose name has no context entry, such as range keys when the phase
                // was null, add nothing.
                if (battleContext.ContainsKey(parameter.Name))
                {
                    cardScore += battleContext[parameter.Name] * parameterValue;
                }
            }
        }

        return cardScore;
    }

    #endregion

    #region Weapon & Defense Evaluation 

    /// <summary>
    /// Return weapon stats per type for given fleet
    /// </summary>
    private void ComputeWeaponValues(Fleet fleet,
            out float kineticAtk, out float missileAtk, out float laserAtk,
            out float longRange, out float mediumRange, out float shortRange)
    {
        // All outputs start at zero, so a fleet with no ships or no weapons reports zero for every
        // total.
        kineticAtk = 0.0f;
        missileAtk = 0.0f;
        laserAtk = 0.0f;
        longRange = 0.0f;
        mediumRange = 0.0f;
        shortRange = 0.0f;

        // Weapons
        IEnumerator<Ship> shipsEnumerator = ((IEnumerable<Ship>)fleet.Ships).GetEnumerator();

        while (shipsEnumerator.MoveNext())
        {
            if (shipsEnumerator.Current == null)
            {
                continue;
            }

            IList<ShipModule> modules = shipsEnumerator.Current.ShipModules;
            if (modules == null)
            {
                continue;
            }

            IEnumerator<ShipModule> modulesEnumerator = modules.GetEnumerator();
            while (modulesEnumerator.MoveNext())
            {
                if (modulesEnumerator.Current.Module is WeaponModule)
                {
                    WeaponModule weapon = modulesEnumerator.Current.Module as WeaponModule;
                    WeaponModuleDatatableElement simWeapon = weapon.Simulation;

                    // A module's weight is its MilitaryPower times its EffectiveCount, so power 10
                    // with count 3 adds 30.
                    float moduleMilitaryPower = modulesEnumerator.Current.Module.MilitaryPower * modulesEnumerator.Current.GetPropertyValue(SimulationObjectProperties.EffectiveCount);

                    // per weapon type
                    if (simWeapon.WeaponClass == "Kinetic")
                    {
                        kineticAtk += moduleMilitaryPower;
                    }
                    else if (simWeapon.WeaponClass == "Missile")
                    {
                        missileAtk += moduleMilitaryPower;
                    }
                    else if (simWeapon.WeaponClass == "Laser")
                    {
                        laserAtk += moduleMilitaryPower;
                    }

                    // per range type
                    if (simWeapon.RangeClass == WeaponModule.LongRangeClass)
                    {
                        longRange += moduleMilitaryPower;
                    }
                    else if (simWeapon.RangeClass == WeaponModule.MediumRangeClass)
                    {
                        mediumRange += moduleMilitaryPower;
                    }
                    else if (simWeapon.RangeClass == WeaponModule.ShortRangeClass)
                    {
                        shortRange += moduleMilitaryPower;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Return defense stats per type for given fleet
    /// </summary>
    private void ComputeDefenseValues(Fleet fleet,
            out float kineticDef, out float missileDef, out float laserDef)
    {
        // All three outputs start at zero, so a fleet with no defense modules reports zeros and
        // ConstructBattleContext keeps its pre-inserted 0 entries.
        kineticDef = 0.0f;
        missileDef = 0.0f;
        laserDef = 0.0f;

        // Defenses
        IEnumerator<Ship> shipsEnumerator = ((IEnumerable<Ship>)fleet.Ships).GetEnumerator();

        while (shipsEnumerator.MoveNext())
        {
            if (shipsEnumerator.Current == null)
            {
                continue;
            }

            IList<ShipModule> modules = shipsEnumerator.Current.ShipModules;
            if (modules == null)
            {
                continue;
            }

            IEnumerator<ShipModule> modulesEnumerator = modules.GetEnumerator();
            while (modulesEnumerator.MoveNext())
            {
                if (modulesEnumerator.Current.Module is DefenseModule)
                {
                    DefenseModule defense = modulesEnumerator.Current.Module as DefenseModule;
                    DefenseModuleDatatableElement simDefense = defense.Simulation;
                    // per weapon type
                    if (simDefense.WeaponClass == "Kinetic")
                    {
                        // Uses the same weight as weapons: the module's MilitaryPower times its
                        // EffectiveCount.
                        kineticDef += modulesEnumerator.Current.Module.MilitaryPower * modulesEnumerator.Current.GetPropertyValue(SimulationObjectProperties.EffectiveCount);
                    }
                    if (simDefense.WeaponClass == "Missile")
                    {
                        missileDef += modulesEnumerator.Current.Module.MilitaryPower * modulesEnumerator.Current.GetPropertyValue(SimulationObjectProperties.EffectiveCount);
                    }
                    if (simDefense.WeaponClass == "Laser")
                    {
                        laserDef += modulesEnumerator.Current.Module.MilitaryPower * modulesEnumerator.Current.GetPropertyValue(SimulationObjectProperties.EffectiveCount);
                    }
                }
            }
        }
    }

    #endregion

    #region PossibleCard 

    /// <summary>
    /// PossibleCards are ordering by score.
    /// </summary>
    public class PossibleCard : System.IComparable<PossibleCard>
    {
        /// <summary>
        /// Constructs an instance of a PossibleCard
        /// </summary>
        /// <param name="battleCard">Related BattleCard</param>
        /// <param name="score">Attributed score</param>
        public PossibleCard(BattleCard battleCard, float score)
        {
            // Holds a deck card with the score it received from ComputeCardScore for one
            // ChooseBattleCard call.
            this.BattleCard = battleCard;
            Score = score;
        }

        public BattleCard BattleCard { get; private set; }

        public float Score { get; private set; }

        #region System.IComparable<PossibleCard>

        /// <summary>Compare two PossibleCard with this order: A > B => A is before B</summary>
        /// <param name="other">PossibleCard to test against this</param>
        /// <returns>- Negative if this is lesser than (greater priority) to other</returns>
        public int CompareTo(PossibleCard other)
        {
            // Negating the usual comparison makes List.Sort put higher scores first: scores 0.2
            // and 1.0 sort as 1.0 then 0.2.
            return -1 * Score.CompareTo(other.Score);
        }

        #endregion

    }

    #endregion

}
