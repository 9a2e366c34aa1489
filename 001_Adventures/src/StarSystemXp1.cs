/*
 * Extends the base star system with per-empire system action points, siege and blockade status,
 * land invasion and bombing resolution, recycling and razing, and saving and loading. Tuning
 * values are static, so every instance shares them, and the indexed constructor loads them once
 * from the game registry. EndTurnUpdate refills each empire's action points from empire
 * properties. LandInvade and Bomb each spend one of the invader's points, damage the system and
 * the invader's modules, and mail a report when the owner's player is local.
 * UpdateStarSystemMilitaryStatus keeps the siege and blockade descriptors in step with orbiting
 * fleets and stops invasions that can no longer go on. WriteGameInfoXml and ReadGameInfoXml must
 * change together, because the reader expects exactly the attributes and child elements the writer
 * emits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using UnityEngine;

/// <summary>
/// A system is a place where objects orbits the stars and where fleets can manœver.
/// Object can range from planet to asteroids or to wormhole.
/// </summary>
public class StarSystemXp1 : StarSystem
{
    /// <summary>
    /// Has no initializer, so it stays 0f until LoadParameterFromRegistry fills it from the
    /// ZeroPercent key. ComputeLandInvasionSucessRate returns it whenever the invasion coefficient
    /// is below 0.25.
    /// </summary>
    protected static float LandInvasionSuccessProbability0;
    /// <summary>
    /// Shared by all instances, so the registry is read by the first indexed construction only.
    /// RefreshParameterFromRegistry clears it to force a reread.
    /// </summary>
    static private bool registryLoaded;
    private IGameService gameService;
    /// <summary>
    /// Holds one entry per session player, indexed by empire index. EndTurnUpdate refills it,
    /// LandInvade and Bomb decrement the invader's entry, and the save format stores it as a
    /// comma-separated list.
    /// </summary>
    private readonly int[] systemActionPointsPerEmpire;



    #region Constructors
    /// <summary>
    /// Chains to the base default constructor only. It neither loads registry values nor allocates
    /// the action-point array.
    /// </summary>
    public StarSystemXp1()
        : base()
    {
    }

    /// <summary>
    /// Main constructor: runs the one-time registry load, then sizes the action-point array from
    /// the session's player count.
    /// </summary>
    public StarSystemXp1(int index)
        : base(index)
    {
        // Load game constant from the registry.
        LoadParameterFromRegistry();

        // The session service must exist here, because the player count fixes the array length for
        // the lifetime of the instance.
        ISessionService sessionService = _Services.GetService<ISessionService>();

        Diagnostics.Assert(null != sessionService);
        // The length must equal the number of galaxy empires, because EndTurnUpdate reads
        // Empires[i] for every slot and the loader asserts the same count.
        this.systemActionPointsPerEmpire = new int[sessionService.Players.Count];


        // Every empire starts with one point, so a system action is possible on the first turn,
        // before any EndTurnUpdate has run.
        for (int i = 0; i < this.systemActionPointsPerEmpire.Length; i++)
        {
            // Fixed at 1 here; later turns use the SystemActionPointsPerTurn property instead.
            this.systemActionPointsPerEmpire[i] = 1;
        }
    }

    #endregion

    #region LandInvasion

    // Get from registry file
    // StarSystem Control and Invasion
    protected static float minInvasionControlLoss = 1f;
    /// <summary>
    /// Returned directly by ComputeSystemLossControl when the system has no invasion defense, and
    /// used as the upper clamp otherwise. The registry may override both bounds.
    /// </summary>
    protected static float maxInvasionControlLoss = 10f;

    // StarSystem Control and Invasion
    protected static float OwnershipPerTroopModule = 0.05f;
    /// <summary>
    /// The four tiers map the invasion coefficient thresholds 0.25, 0.5, 0.75 and 1.0 to success
    /// probabilities. For example, a coefficient of 0.6 gives LandInvasionSuccessProbability2, 0.50
    /// by default.
    /// </summary>
    protected static float LandInvasionSuccessProbability1 = 0.05f;
    protected static float LandInvasionSuccessProbability2 = 0.50f;
    protected static float LandInvasionSuccessProbability3 = 0.80f;
    protected static float LandInvasionSuccessProbability4 = 1.00f;
    /// <summary>
    /// The defense coefficients scale collateral damage to population and improvements, and the
    /// invasion coefficients scale damage to the invader's modules. Each is multiplied by
    /// SystemControl in LandInvade, with the success or failure pair chosen by the roll.
    /// </summary>
    protected static float DefenseSuccessCoeffOnSucceededLandInvasion = 1.75f;
    protected static float DefenseSuccessCoeffOnFailedLandInvasion = 0.25f;
    protected static float InvasionSuccessCoeffOnSucceededLandInvasion = 0.5f;
    protected static float InvasionSuccessCoeffOnFailedLandInvasion = 1.5f;
    /// <summary>
    /// RecycleSystem grants this much dust per removed population unit, plus RecycleDustPerIndustry
    /// per unit of industrial cost.
    /// </summary>
    protected static float RecycleDustPerPopulation = 10;
    protected static float RecycleDustPerIndustry = 1;


    // A system is considered as under siege if an invader is set and the invasion is in progress.
    // Flag this status.
    public bool IsUnderSiege { get; private set; }


    #endregion

    #region methods

    /// <summary>
    /// Endturn call.
    /// </summary>
    public override void EndTurnUpdate()
    {
        // The base update runs first; the action-point refill follows it.
        base.EndTurnUpdate();

        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);

        // Slot i is refilled from empire i, so the galaxy's empire order must match the player
        // indexing used at construction.
        for (int i = 0; i < this.systemActionPointsPerEmpire.Length; i++)
        {
            // The property is rounded to the nearest integer; for example, 1.6 points per turn
            // gives 2. Points left unspent are overwritten, not accumulated.
            this.systemActionPointsPerEmpire[i] = Mathf.RoundToInt(gameService.Game.Galaxy.Empires[i].GetPropertyValue(SimulationObjectProperties.SystemActionPointsPerTurn));
        }
    }

    public bool EmpireCanUseSystemAction(int empireIndex)
    {
        // True while the empire has at least one point left. LandInvade and Bomb decrement without
        // a lower bound, so a point count below zero also reads as false.
        return this.systemActionPointsPerEmpire[empireIndex] > 0;
    }

    /// <summary>
    /// Update star system status on military.
    /// </summary>
    public override void UpdateStarSystemMilitaryStatus()
    {

        // Unowned systems are skipped entirely, so siege, blockade and invasion state stay as they
        // are. RazeSystem clears Empire before calling this, so its call returns here.
        if (this.Empire == null)
        {
            return;
        }


        // Set only when an active blockade passes from one empire to another; it triggers a second
        // OnBlocusStarted notification further down.
        bool changeGrindEmpire = false;

        //
        // Process: orbiting fleets blocus, land invasion
        // proceed blocus


        bool blocus = false;
        // A siege means an invader exists and the invasion state is During. It is compared against
        // the stored IsUnderSiege flag, so descriptors change only on transitions.
        bool siege = (Invader != null && CurrentInvasionState == StarSystem.InvasionState.During);

        // Acting only on a change keeps the siege descriptor from being swapped in or removed on
        // every call.
        if (siege != this.IsUnderSiege)
        {
            if (siege)
            {
                IDatatable<SimulationObjectDescriptor> statusDescriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();

                // Adding the siege descriptor also forces a blockade, because a siege implies one.
                this.SwapDescriptor(statusDescriptorDatatable.GetValue("StarSystemStatusSiege"), false);
                blocus = true;

                Diagnostics.LogWarning("+++++ swap siege descriptor");
            }
            else
            {
                // Leaving a siege removes its descriptor by name; the blockade is then recomputed
                // from the orbiting fleets below.
                this.SimulationObject.RemoveDescriptorByName("StarSystemStatusSiege");

                Diagnostics.LogWarning("----- remove siege descriptor");
            }

            // Properties are refreshed before the flag is stored, so BypassBlockade read next
            // already reflects the new descriptor set.
            this.RefreshProperties(true);
            this.IsUnderSiege = siege;
        }

        // A BypassBlockade value of 1 or more lets the system ignore hostile fleets. Fleet
        // blockades are also skipped during a siege, because the siege already sets the blockade.
        float bypassBlockade = this.GetPropertyValue(SimulationObjectProperties.BypassBlockade);
        if (bypassBlockade < 1f && siege == false && orbitingFleets.Count > 0 && this.Empire != null)
        {
            // Check if we have an hostile orbiting fleet.
            for (int i = 0; i < orbitingFleets.Count; i++)
            {
                // Only fleets allowed to attack the owner count. Among them, a fleet counts if it
                // is on guard or belongs to the current invader.
                if (DiplomaticStatusDatatableElement.CanAttackFleet(orbitingFleets[i].Empire, this.Empire, this))
                {
                    // The first matching fleet wins and the loop breaks, so fleet order decides
                    // which empire becomes Grind when several qualify.
                    if (orbitingFleets[i].IsGuarding || orbitingFleets[i].Empire == Invader)
                    {
                        blocus = true;
                        Grind = orbitingFleets[i].Empire;

                        // lastGrind persists between calls. A change of blockading empire while
                        // the blockade stays on is reported again through OnBlocusStarted.
                        if (lastGrind != null && lastGrind != Grind)
                        {
                            changeGrindEmpire = true;
                        }

                        lastGrind = Grind;

                        break;
                    }
                }
            }
        }


        // A siege always implies a blockade, even when no orbiting fleet qualified above.
        blocus |= siege;


        // Descriptor and galaxy events fire only when the blockade status flips; otherwise only a
        // change of blockading empire is announced.
        if (this.IsUnderBlocus != blocus)
        {
            IDatatable<SimulationObjectDescriptor> statusDescriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();

            this.IsUnderBlocus = blocus;

            IGameService gameService = _Services.GetService<IGameService>();

            if (this.IsUnderBlocus)
            {
                this.SwapDescriptor(statusDescriptorDatatable.GetValue("StarSystemStatusBlocus"), false);
                // The galaxy is told which empire started the blockade, so it can react to the
                // relation between the two empires.
                gameService.Game.Galaxy.OnBlocusStarted(this, Grind);
            }
            else
            {
                this.RemoveDescriptorsByName("StarSystemStatusBlocus");
                // Ending a blockade passes the last Grind value, so the galaxy knows which
                // empire's blockade ended.
                gameService.Game.Galaxy.OnBlocusEnded(this, Grind);
            }

            this.RefreshProperties(true);
        }
        else
        {
            // We just change the grind player.
            // we need to update the diplomatic status between the two players.

            if (changeGrindEmpire)
            {
                IGameService gameService = _Services.GetService<IGameService>();
                // The blockade continues under a new empire, so it is announced as started again
                // for the new Grind.
                gameService.Game.Galaxy.OnBlocusStarted(this, Grind);
            }
        }

        // An ongoing invasion is stopped when diplomacy no longer allows it or when the invader
        // has no fleets left in orbit.
        if (this.Invader != null && this.Empire != null)
        {
            // Diplomatic status is checked first, so a change such as peace ends the invasion even
            // when fleets remain.
            if (DiplomaticStatusDatatableElement.CanInvade(this.Invader, this) == false)
            {
                this.StopInvasion();
            }
            else
            {
                float invasionMP = this.GetInvasionMP();

                // An invasion needs at least one invader fleet in orbit to continue.
                if (this.GetInvadersFleetsOnOrbit() <= 0)
                {
                    this.StopInvasion();
                }
                else
                {
                    float newSystemLossControl = ComputeSystemLossControl();
                }

            }
        }
        else
        {
            // Empire is non-null at this point, so this branch runs only when there is no invader,
            // and the state is reset to Stop.
            this.CurrentInvasionState = StarSystem.InvasionState.Stop;
        }
    }

    /// <summary>
    /// Compute the landInvasion success rate for the player.
    /// </summary>
    public float ComputeLandInvasionSucessRate(out float trueSucess)
    {
        // Attack is the invader's summed TroopsEfficiency plus LandInvasionStrength, both taken
        // from fleets at this system. The system's Defense both scales and divides it.
        float troopsEfficiency = this.GetInvaderFleetAddedPropertyValue(SimulationObjectProperties.TroopsEfficiency);
        float invasionStrength = this.GetInvaderFleetAddedPropertyValue(SimulationObjectProperties.LandInvasionStrength);
        float defense = this.GetPropertyValue(SimulationObjectProperties.Defense);

        // The defense already covered by control is subtracted before dividing. For example,
        // troops 20, strength 30, defense 40 and SystemControl 0.5 give (50 − 20) / 40 = 0.75,
        // which selects tier 3. With zero defense, float division yields infinity (tier 4) or NaN
        // (no threshold met, tier 0).
        float coef = (troopsEfficiency + invasionStrength - (defense * this.SystemControl)) / defense;
        // The default is the zero tier, used when the coefficient is below 0.25, negative or NaN.
        float ret = LandInvasionSuccessProbability0;

        if (coef >= 1f)
        {
            ret = LandInvasionSuccessProbability4;
        }
        else
            if (coef >= 0.75f)
            {
                ret = LandInvasionSuccessProbability3;
            }
            else
                if (coef >= 0.5f)
                {
                    ret = LandInvasionSuccessProbability2;
                }
                else
                    if (coef >= 0.25f)
                    {
                        ret = LandInvasionSuccessProbability1;
                    }

        // The caller also receives the raw coefficient, not only the tiered probability.
        trueSucess = coef;
        return ret;
    }

    /// <summary>
    /// Apply effect of a land invasion.
    /// </summary>
    /// <param name="randomSeed">Seed of the random generator used to resolve the invasion.</param>
    public bool LandInvade(int randomSeed)
    {
        // Change movement to 1 on invasion engaged
        Fleet[] invFleets = Invader.DepartmentOfDefense.GetFleetByStarSystem(this);
        // Every ship of every invading fleet gets its base Movement set to 1 once an invasion is
        // engaged. Null ship slots are skipped.
        foreach (Fleet f in invFleets)
        {
            foreach (Ship s in f.Ships)
            {
                if (s != null)
                {
                    s.SimulationObject.SetPropertyBaseValue(SimulationObjectProperties.Movement, 1f);
                }
            }
            // Fleet properties are refreshed, so the new movement value takes effect.
            f.RefreshLocalProperties();
        }

        // The invasion spends one of the invader's action points for this turn.
        this.systemActionPointsPerEmpire[this.Invader.Index]--;


        // A seeded generator gives the same roll and the same module losses for the same seed.
        var random = new System.Random(randomSeed);

        // The two attack-side damages are summed over the invader's fleets; the remaining values
        // come from the defending system itself.
        float collateralDamageAgainstImprovements = GetInvaderFleetAddedPropertyValue(SimulationObjectProperties.CollateralDamageAgainstImprovements);
        float collateralDamageAgainstPopulation = GetInvaderFleetAddedPropertyValue(SimulationObjectProperties.CollateralDamageAgainstPopulation);
        
        float collateralDamageAgainstSubships = GetPropertyValue(SimulationObjectProperties.CollateralDamageAgainstSubships);
        float collateralDamageAgainstTroops = GetPropertyValue(SimulationObjectProperties.CollateralDamageAgainstTroops);
        
        float defenseShelter = GetPropertyValue(SimulationObjectProperties.DefenseShelter); // defenseShelter prevents invader infinite losses.
        float defenseAntiAircraft = GetPropertyValue(SimulationObjectProperties.DefenseAntiAircraft);
        float collateralPopulationMult = GetPropertyValue(SimulationObjectProperties.CollateralDamageOnPopulationMultiplier);
        // This reads the empire of the first invading fleet, so at least one invader fleet must be
        // at this system.
        float collateralTroopsMult = invFleets[0].Empire.GetPropertyValue(SimulationObjectProperties.CollateralDamageOnTroopsMultiplier);

        // Compute space for population.
        // Count the total class for each planet.
        float maxSystemPopulation = Planets.Where(p => p.IsColonized).Sum(p => p.GetPropertyValue(SimulationObjectProperties.PlanetClass));

        float trueSuccess;
        // NextDouble returns a value in [0,1), so a success rate of 1.0 always succeeds and a rate
        // of 0 never does.
        float ret = ComputeLandInvasionSucessRate(out trueSuccess);
        double probabilitySuccess = random.NextDouble();
        bool has_invade = (probabilitySuccess < ret);
        // The roll picks which coefficient pair applies. For example, with control 0.8 and a
        // success, defense is 1.75 × 0.8 = 1.4 and invasion is 0.5 × 0.8 = 0.4.
        float defenseSuccessCoeffOutcome = (has_invade ? DefenseSuccessCoeffOnSucceededLandInvasion : DefenseSuccessCoeffOnFailedLandInvasion) * this.SystemControl;
        float invasionSuccessCoeffOutcome = (has_invade ? InvasionSuccessCoeffOnSucceededLandInvasion : InvasionSuccessCoeffOnFailedLandInvasion) * this.SystemControl;

        // DefenseShelter is subtracted before scaling. For example, damage 10, shelter 4,
        // coefficient 1.4 and multiplier 1 give round(8.4) = 8 population removed.
        int collateralDamageOnPopulation = Mathf.RoundToInt(((collateralDamageAgainstPopulation - defenseShelter) * defenseSuccessCoeffOutcome) * collateralPopulationMult);
        int collateralDamageOnImprovements = Mathf.RoundToInt((collateralDamageAgainstImprovements - defenseShelter) * defenseSuccessCoeffOutcome);
        // Planet capacity adds to the troop damage, so larger colonized systems hit the invading
        // troops harder.
        int collateralDamageOnTroops = Mathf.RoundToInt((collateralDamageAgainstTroops + maxSystemPopulation) * invasionSuccessCoeffOutcome * collateralTroopsMult);
        int collateralDamageToSubships = Mathf.RoundToInt(collateralDamageAgainstSubships * invasionSuccessCoeffOutcome);
        int collateralDamageToSubshipsDefense = Mathf.RoundToInt(collateralDamageAgainstSubships * invasionSuccessCoeffOutcome);

        // Negative values, such as a shelter larger than the damage, are clamped to zero, so
        // collateral never restores anything.
        collateralDamageOnPopulation = (collateralDamageOnPopulation < 0) ? 0 : collateralDamageOnPopulation;
        collateralDamageOnImprovements = (collateralDamageOnImprovements < 0) ? 0 : collateralDamageOnImprovements;
        collateralDamageOnTroops = (collateralDamageOnTroops < 0) ? 0 : collateralDamageOnTroops;
        collateralDamageToSubships = (collateralDamageToSubships < 0) ? 0 : collateralDamageToSubships;
        collateralDamageToSubshipsDefense = (collateralDamageToSubshipsDefense < 0) ? 0 : collateralDamageToSubshipsDefense;


        // Module counts are taken before any damage, so the report shows what the invader brought.
        int nTroops = GetInvaderModuleCategoryCount(SpecialModule.TroopsSpecialModuleCategory);
        int nFighters = GetInvaderModuleCategoryCount(SpecialModule.FighterSpecialModuleCategory);
        int nBombers = GetInvaderModuleCategoryCount(SpecialModule.BomberSpecialModuleCategory);
        string invasionPlanetName;
        int nBefore;

        // Population before damage, kept for the invasion report.
        int previousPopulation = Mathf.RoundToInt(GetPropertyValue(SimulationObjectProperties.Population));

        // collateral damages to defending planet
        collateralDamageOnPopulation -= RemovePopulation(collateralDamageOnPopulation);
        // Improvement damage is replaced by the number actually destroyed, at most the number
        // eligible. The out values give the destroyed names and the eligible count before
        // destruction.
        collateralDamageOnImprovements = RandomlyDestroyImprovements(collateralDamageOnImprovements, randomSeed, out invasionPlanetName, out nBefore);
        // Each call returns the units actually removed, which can be less than requested when the
        // category runs out. Subship defense damage is applied to bomber modules.
        collateralDamageOnTroops = ApplyCollateralDamageOnInvaderModuleCategory(SpecialModule.TroopsSpecialModuleCategory, collateralDamageOnTroops, random);
        collateralDamageToSubships = ApplyCollateralDamageOnInvaderModuleCategory(SpecialModule.FighterSpecialModuleCategory, collateralDamageToSubships, random);
        collateralDamageToSubshipsDefense = ApplyCollateralDamageOnInvaderModuleCategory(SpecialModule.BomberSpecialModuleCategory, collateralDamageToSubshipsDefense, random);

        // The statistic is recorded only when the defending empire belongs to the local player.
        if (Empire == _Services.GetService<ISessionService>().LocalPlayer.Empire)
        {
            SteamStatisticsTracker steamStatisticsTracker = _Services.GetService<IGameService>().Game.SteamStatisticsTracker;
            steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.COLLATERAL_DAMAGE_ON_TROOPS, collateralDamageOnTroops);
        }

        // Refreshing here makes MaxSystemPopulation and Population below reflect the collateral
        // losses.
        RefreshProperties(false);

        int addedPop = 0;
        // Both empires are captured before InvadeSystem, so the report names the original defender
        // and invader whatever that call changes.
        Empire defender = Empire;
        Empire invader = Invader;
        if (has_invade)
        {
            Invader.DepartmentOfTheInterior.NumberOfSuccessfulLandInvasionsThisTurn++;
            // system actually conquered
            // management of the population added            

            int spaceAvailableOnSystem = Mathf.RoundToInt(this.GetPropertyValue(SimulationObjectProperties.MaxSystemPopulation) - this.GetPropertyValue(SimulationObjectProperties.Population));

            // troops available on the fleet 
            Fleet[] invadingFleets = Invader.DepartmentOfDefense.GetFleetByStarSystem(this);
            // Only troop modules that survived collateral damage count, because EffectiveCount was
            // already decremented above.
            int troopsAvailableToInvadeSystem = 0;
            foreach (Fleet fleet in invadingFleets)
            {
                foreach (Ship ship in fleet.Ships)
                {
                    foreach (ShipModule module in ship.ShipModules)
                    {
                        if (module.Module.Category == SpecialModule.TroopsSpecialModuleCategory)
                        {
                            troopsAvailableToInvadeSystem += Mathf.RoundToInt(module.SimulationObject.GetPropertyValue(SimulationObjectProperties.EffectiveCount));
                        }
                    }
                }
            }


            // Settlers are capped by both capacity and troops. For example, 3 slots and 5 troops
            // add 3 population.
            addedPop = Math.Min(spaceAvailableOnSystem, troopsAvailableToInvadeSystem);
            Diagnostics.Assert(CanAddPopulation(addedPop));

            // Execute the transfert at the sys level and at the system level.
            InvadeSystem();
            // The population is added through the interior department of Empire as it stands after
            // InvadeSystem.
            Empire.DepartmentOfTheInterior.AddPopulationOnStarSystem(this, addedPop);
            // Ownership grows with the troops landed. For example, 3 population × 0.05 adds 0.15
            // flat ownership.
            this.AddFlatOwnershipToOwner(addedPop * OwnershipPerTroopModule);


            // growth recalculation
            float pursantage = (CurrentGrowth - NeededGrowthForPopulation) / (NeededGrowthForPopulationPlusOne - NeededGrowthForPopulation);
            // It seems that NeededGrowthForPopulation and NeededGrowthForPopulationPlusOne may be modified later on, meaning
            // that pursantage may end up being outside the 0-1 range, causing issues with CurrentGrowth being out of range while
            // former pop is full.
            pursantage = Mathf.Clamp01(pursantage);

            Empire.DepartmentOfTheInterior.ComputeNewGrowth(this);
            // The saved fraction is reapplied to the new thresholds. For example, 0.5 between 12
            // and 24 sets CurrentGrowth to 18.
            CurrentGrowth = NeededGrowthForPopulation + (NeededGrowthForPopulationPlusOne - NeededGrowthForPopulation) * pursantage;
        }

        Empire empire = Empire;
        // Reports are sent only when the system owner's player is local. One mail goes to the
        // defender and one to the invader, both through that player's mailbox.
        if (Empire.Player.IsLocal)
        {
            // Fifteen comma-separated fields in a fixed order, which the Event.ReportInvasion
            // handler must parse in the same order. The last field is the semicolon-joined list of
            // destroyed improvement names.
            var parameters = string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12},{13},{14}", new object[] { Index, defender.Index, invader.Index, has_invade, collateralDamageOnPopulation, collateralDamageOnImprovements, collateralDamageOnTroops, collateralDamageToSubships, collateralDamageToSubshipsDefense, previousPopulation, nBefore, nTroops, nFighters, nBombers, invasionPlanetName });
            Mail mailToDefender = new Mail(defender.Index, invader.Index, "Event.ReportInvasion", parameters);
            Empire.Player.PlayerController.Mailbox.Send(mailToDefender);
            mailToDefender = new Mail(invader.Index, defender.Index, "Event.ReportInvasion", parameters);
            Empire.Player.PlayerController.Mailbox.Send(mailToDefender);
        }

        // True when the roll conquered the system.
        return has_invade;
    }


    /// <summary>
    /// Apply bomb effect.
    /// </summary>
    public void Bomb(string bombType, int randomSeed)
    {
        // Change movement to 1 on invasion engaged

        Fleet[] invFleets = Invader.DepartmentOfDefense.GetFleetByStarSystem(this);
        // Same movement lock as LandInvade, but each fleet gets a full property refresh instead of
        // a local one.
        foreach (Fleet f in invFleets)
        {
            foreach (Ship s in f.Ships)
            {
                if (s != null)
                {
                    s.SimulationObject.SetPropertyBaseValue(SimulationObjectProperties.Movement, 1f);
                }
            }
            f.RefreshProperties(false);
        }

        // The point is spent before the strength check, so a rejected bombing still costs it and
        // still keeps the movement change.
        this.systemActionPointsPerEmpire[this.Invader.Index]--;

        float invasionStrength = GetInvaderFleetAddedPropertyValue(SimulationObjectProperties.LandInvasionStrength);
        float defenseAntiAircraft = GetPropertyValue(SimulationObjectProperties.DefenseAntiAircraft);

        // Bombing needs invader strength strictly above the system's anti-aircraft; otherwise a
        // message box is shown and nothing is destroyed.
        if (invasionStrength <= defenseAntiAircraft)
        {
            RequesterPanel.Instance.RequestOK("BOMBING\n#FF0000#Not enough invasion strength.#REVERT#", null, string.Empty);
            return;
        }

        // Kills scale with the strength ratio. For example, strength 30 against anti-aircraft 10
        // gives 1 + 3 = 4 kills; with no anti-aircraft the raw strength is used, so strength 5
        // gives 6.
        var strengthModifier = 1f + (defenseAntiAircraft > 0f ? invasionStrength / defenseAntiAircraft : invasionStrength);
        var moduleKillCount = Mathf.RoundToInt(strengthModifier);
        var popKillCount = 0;
        var baseKillCount = 0;
        var parameters = string.Empty;

        switch (bombType)
        {
            case "Bomb.KillPopulation":
                // Population bombing records the population before removal, then stores the
                // requested kills minus the count RemovePopulation returned.
                popKillCount = Mathf.RoundToInt(GetPropertyValue(SimulationObjectProperties.Population));
                baseKillCount = moduleKillCount - this.RemovePopulation(moduleKillCount);
                break;
            case "Bomb.DestroyImprovements":
                // Improvement bombing stores the number destroyed, the destroyed names in
                // parameters, and the eligible count before destruction in popKillCount.
                baseKillCount = RandomlyDestroyImprovements(moduleKillCount, randomSeed, out parameters, out popKillCount);
                break;
            default:
                // An unknown type only logs an error; the counts stay zero, but the report and
                // statistics code below still runs.
                Diagnostics.LogError("[StarSystemXp1] Bomb: Unknown bomb type " + bombType);
                break;
        }

        if (Empire.Player.IsLocal)
        {
            // Eight comma-separated fields in a fixed order, which the Event.ReportBombing handler
            // must parse in the same order.
            var summaryMessage = string.Format("{0},{1},{2},{3},{4},{5},{6},{7}", new object[] { Index, Empire.Index, Invader.Index, bombType, moduleKillCount, baseKillCount, popKillCount, parameters });
            Diagnostics.LogWarning("#### " + summaryMessage);

            Mail mailToDefender = new Mail(Empire.Index, Invader.Index, "Event.ReportBombing", summaryMessage);
            Empire.Player.PlayerController.Mailbox.Send(mailToDefender);
            mailToDefender = new Mail(Invader.Index, Empire.Index, "Event.ReportBombing", summaryMessage);
            Empire.Player.PlayerController.Mailbox.Send(mailToDefender);
        }

        ISessionService sessionService = _Services.GetService<ISessionService>();
        Empire localEmpire = sessionService.LocalPlayer.Empire;
        // Statistics are credited to the invader, and only when the invader is the local player's
        // empire.
        if (Invader.Index == localEmpire.Index)
        {
            SteamStatisticsTracker steamStatisticsTracker = _Services.GetService<IGameService>().Game.SteamStatisticsTracker;

            switch (bombType)
            {
                case "Bomb.KillPopulation":
                    steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.POPULATION_KILLED_FROM_BOMBING, baseKillCount);
                    break;
                case "Bomb.DestroyImprovements":
                    steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.IMPROVEMENTS_KILLED_FROM_BOMBING, baseKillCount);
                    break;
            }
        }
    }
    /// <summary>
    /// Compute the land invasoin result for the defender.
    /// </summary>
    protected override float ComputeSystemLossControl()
    {
        // Mission points are compared with the system's invasion defense, and the siege
        // coefficient divides their ratio.
        float missionPoint = GetInvasionMP();
        float systemInvasionDefense = GetPropertyValue(SimulationObjectProperties.SystemInvasionDefense);
        float siegeCoef = GetPropertyValue(SimulationObjectProperties.SiegeCoef);
        float ret = 0f;


        // With no defense, the loss is the maximum at once.
        if (systemInvasionDefense <= 0)
        {
            return maxInvasionControlLoss;
        }
        else
        {
            // Mission points below the defense cause no control loss at all.
            if (missionPoint < systemInvasionDefense)
            {
                return 0f;
            }
            else
            {
                // For example, mission points 30, defense 10, siege coefficient 2 and loss
                // coefficient 1 give 1.5, which lies within the default [1,10] range. A result of
                // 0.4 would be raised to 1.
                ret = (missionPoint / (systemInvasionDefense * siegeCoef)) * invasionControlLossCoef;
                ret = Mathf.Clamp(ret, minInvasionControlLoss, maxInvasionControlLoss);
            }
        }

        return ret;
    }

    /// <summary>
    /// Get a summary property value of the invading fleet.
    /// </summary> 
    public float GetInvaderFleetAddedPropertyValue(string propertyName)
    {
        // Sums the named property over every invader fleet at this system. When there are none,
        // Sum returns 0.
        Diagnostics.Assert(null != Invader);
        Fleet[] invadingFleets = this.Invader.DepartmentOfDefense.GetFleetByStarSystem(this);
        return invadingFleets.Sum(t => t.GetPropertyValue(propertyName));
    }



    /// <summary>
    /// A negative amount, the default, means the whole rounded population. The return value is
    /// whatever RemovePopulationFromStarSystem reports.
    /// </summary>
    private int RemovePopulation(int amount = -1)
    {
        int removed = Empire.DepartmentOfTheInterior.RemovePopulationFromStarSystem(
            this, 
            amount < 0 ? Mathf.RoundToInt(GetPropertyValue(SimulationObjectProperties.Population)) : amount
            );
        
        return removed;
    }

    /// <summary>
    /// Removes every improvement except the colony base and the Harmony defense improvement, and
    /// returns how many were removed.
    /// </summary>
    private int RemoveAllImprovements(bool handleMaxPopulationReduction = false)
    {
        int removed = 0;

        List<SimulationObject> improvements = new List<SimulationObject>(Improvements);

        // Remove this one.
        improvements.RemoveAll(delegate (SimulationObject s) { return string.CompareOrdinal(s.Name, "StarSystemImprovementColonyBase") == 0 || string.CompareOrdinal(s.Name, "StarSystemImprovementDefense4Harmony") == 0; });

        for (int i = 0; i < improvements.Count; i++)
        {
            SimulationObject simulationObject = improvements[i];
            RemoveImprovement(simulationObject.Name);
            removed++;
        }

        // Optional clamp: removing improvements can lower MaxPopulation below the current
        // population, so each planet is capped.
        if (handleMaxPopulationReduction)
        {
            // Ensure that planet wouldn't end up with improper population count afterwards, as maxpop gets recomputed when improvements are removed.
            for (int i = 0; i < Planets.Length; i++)
            {
                Planet planet = Planets[i];
                int population = Mathf.RoundToInt(planet.SimulationObject.GetPropertyValue(SimulationObjectProperties.Population, 0));
                int maxPopulation = Mathf.RoundToInt(planet.SimulationObject.GetPropertyValue(SimulationObjectProperties.MaxPopulation, 0));

                // Update current population ammount if it has been set above the new maximum population because of the improvement being destroyed
                if (population > maxPopulation)
                {
                    planet.SimulationObject.SetPropertyBaseValue(SimulationObjectProperties.Population, maxPopulation);
                }
            }
        }

        // Properties are refreshed before the growth is recomputed, so the thresholds reflect the
        // lost improvements.
        this.RefreshProperties(false);

        RecomputeGrowth();

        return removed;
    }

    /// <summary>
    /// Destroys up to amount eligible improvements, picked at random, and returns how many were
    /// destroyed. The excluded names match RemoveAllImprovements.
    /// </summary>
    private int RandomlyDestroyImprovements(int amount, int randomSeed, out string parameters, out int countBeforeDestruction)
    {
        // This generator is separate from the caller's. With the same seed, it starts from the
        // same sequence as the one LandInvade created.
        System.Random random = new System.Random(randomSeed);
        
        parameters = string.Empty;
        List<SimulationObject> improvements = new List<SimulationObject>(Improvements);

        // Remove this one.
        improvements.RemoveAll(delegate (SimulationObject s) { return string.CompareOrdinal(s.Name, "StarSystemImprovementColonyBase") == 0 || string.CompareOrdinal(s.Name, "StarSystemImprovementDefense4Harmony") == 0; });

        // The eligible count before destruction is reported to the caller through this out value.
        countBeforeDestruction = improvements.Count;
        // The amount is capped to what exists. For example, amount 5 with 2 eligible destroys
        // both, and amount 0 destroys nothing.
        int removed = Math.Min(amount, improvements.Count);

        for (int i = 0; i < removed; i++)
        {
            // Each chosen improvement is removed from the local pool, so the same improvement
            // cannot be drawn twice.
            var simulationObject = improvements[random.Next(improvements.Count)];
            improvements.Remove(simulationObject);
            RemoveImprovement(simulationObject.Name);

            // Names are joined with semicolons, for example "A;B", so they fit into one field of
            // the comma-separated report.
            if (!string.IsNullOrEmpty(parameters))
            {
                parameters += ";";
            }
            parameters += simulationObject.Name; 
        }

        // This first refresh recomputes MaxPopulation after the removals; the clamp below depends
        // on it.
        this.RefreshProperties(false);

        // Ensure that planet wouldn't end up with improper population count afterwards, as maxpop gets recomputed when improvements are removed.
        for (int i = 0; i < Planets.Length; i++)
        {
            Planet planet = Planets[i];
            int population = Mathf.RoundToInt(planet.SimulationObject.GetPropertyValue(SimulationObjectProperties.Population, 0));
            int maxPopulation = Mathf.RoundToInt(planet.SimulationObject.GetPropertyValue(SimulationObjectProperties.MaxPopulation, 0));

            // Update current population ammount if it has been set above the new maximum population because of the improvement being destroyed
            if (population > maxPopulation)
            {
                planet.SimulationObject.SetPropertyBaseValue(SimulationObjectProperties.Population, maxPopulation);
            }
        }

        // A second refresh applies the clamped populations before the growth is recomputed.
        this.RefreshProperties(false);

        RecomputeGrowth();

        return removed;
    }

    /// <summary>
    /// Keeps the fractional progress toward the next population point across a threshold change.
    /// For example, 0.25 of the way stays 0.25 of the way between the new thresholds.
    /// </summary>
    private void RecomputeGrowth()
    {
        // growth recalculation
        float pursantage = (this.CurrentGrowth - this.NeededGrowthForPopulation) / (this.NeededGrowthForPopulationPlusOne - this.NeededGrowthForPopulation);
        // It seems that NeededGrowthForPopulation and NeededGrowthForPopulationPlusOne may be modified later on, meaning
        // that pursantage may end up being outside the 0-1 range, causing issues with CurrentGrowth being out of range while
        // former pop is full.
        pursantage = Mathf.Clamp01(pursantage);

        // New thresholds are computed here, between reading the old fraction and writing the new
        // growth.
        this.Empire.DepartmentOfTheInterior.ComputeNewGrowth(this);
        this.CurrentGrowth = this.NeededGrowthForPopulation + (this.NeededGrowthForPopulationPlusOne - this.NeededGrowthForPopulation) * pursantage;
    }

    /// <summary>
    /// Sums the rounded EffectiveCount of matching modules over all non-null invader ships at this
    /// system.
    /// </summary>
    private int GetInvaderModuleCategoryCount(StaticString moduleCategory)
    {
        int res = 0;
        foreach (Fleet fleet in Invader.DepartmentOfDefense.GetFleetByStarSystem(this))
        {
            for (int iship = 0; iship < fleet.Ships.Length; iship++)
            {
                Ship ship = fleet.Ships[iship];
                if (ship == null)
                {
                    continue;
                }

                for (int imodule = 0; imodule < ship.ShipModules.Length; imodule++)
                {
                    var module = ship.ShipModules[imodule];
                    if (module.Module.Category == moduleCategory)
                    {
                        res += Mathf.RoundToInt(module.GetPropertyValue("EffectiveCount"));
                    }
                }
            }
        }
        return res;
    }

    /// <summary>
    /// Collects the invader's modules of the category that still have units, then removes one unit
    /// at a time from a randomly chosen module.
    /// </summary>
    private int ApplyCollateralDamageOnInvaderModuleCategory(StaticString moduleCategory, int damageAmount, System.Random randomGenerator)
    {
        Fleet[] invadingFleets = Invader.DepartmentOfDefense.GetFleetByStarSystem(this);
        List<ShipModule> possibleTargetModules = new List<ShipModule>();
        for (int i = 0; i < invadingFleets.Length; i++)
        {
            Fleet fleet = invadingFleets[i];
            for (int iship = 0; iship < fleet.Ships.Length; iship++)
            {
                Ship ship = fleet.Ships[iship];
                if (ship == null)
                {
                    continue;
                }
                for (int imodule = 0; imodule < ship.ShipModules.Length; imodule++)
                {
                    var module = ship.ShipModules[imodule];
                    if (module.Module.Category == moduleCategory && module.GetPropertyValue(SimulationObjectProperties.EffectiveCount) > 0)
                    {
                        possibleTargetModules.Add(module);
                    }
                }
            }
        }

        int total = 0;

        // Stops when the damage is used up or no module has units left. For example, damage 5
        // against modules holding 2 and 1 applies 3 and returns 3.
        while (damageAmount > 0 && possibleTargetModules.Count > 0)
        {
            var module = possibleTargetModules[randomGenerator.Next(possibleTargetModules.Count)];
            // Lowers the base value by one unit; the local refresh below makes the effective value
            // reflect it.
            module.IncrementPropertyBaseValue(SimulationObjectProperties.EffectiveCount, -1);

            damageAmount--;
            total++;

            module.RefreshLocalProperties();

            // Emptied modules leave the pool, so later picks only hit modules that still have
            // units.
            if (module.SimulationObject.GetPropertyValue(SimulationObjectProperties.EffectiveCount) <= 0)
            {
                possibleTargetModules.Remove(module);
            }
        }

        // Fleets are refreshed once after all damage, rather than after each unit.
        for (int i = 0; i < invadingFleets.Length; i++)
        {
            invadingFleets[i].RefreshProperties(false);
        }

        return total;
    }

    /// <summary>
    /// UpdateOwnership reads the shared static gain factor, so it is swapped for the flat amount
    /// during this one call.
    /// </summary>
    private void AddFlatOwnershipToOwner(float amountOfOwnership)
    {
        // Simulate growth of ownership by hacking the static value to force a one time partial(?) ownership refill on owner, which is checked during UpdateOwnership.
        var oldOwnershipGainFactor = StarSystem.ownershipGain;
        StarSystem.ownershipGain = amountOfOwnership;

        this.UpdateOwnership();

        // The factor is restored immediately, so later ownership updates on any system use the
        // normal value.
        StarSystem.ownershipGain = oldOwnershipGainFactor;
    }

    static private void LoadParameterFromRegistry()
    {
        // Only the first call after a reset reads the registry.
        if (registryLoaded == true)
        {
            return;
        }

        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        // The &= chain attempts every key even after a miss, because &= does not short-circuit,
        // and then asserts that all were found.
        bool allFound = true;



        allFound &= gameService.GameInfo.Registry.TryGetValue("/Game/Galaxy/StarSystemControl/MinInvasionControlLoss", out minInvasionControlLoss);
        allFound &= gameService.GameInfo.Registry.TryGetValue("/Game/Galaxy/StarSystemControl/MaxInvasionControlLoss", out maxInvasionControlLoss);
        allFound &= gameService.GameInfo.Registry.TryGetValue("/Game/Galaxy/StarSystemControl/OwnershipPerTroopModule", out OwnershipPerTroopModule);
        
        allFound &= gameService.GameInfo.Registry.TryGetValue("/Game/Galaxy/StarSystemControl/LandInvasionSuccessProbability/ZeroPercent", out LandInvasionSuccessProbability0);
        allFound &= gameService.GameInfo.Registry.TryGetValue("/Game/Galaxy/StarSystemControl/LandInvasionSuccessProbability/TwentyFivePercent", out LandInvasionSuccessProbability1);
        allFound &= gameService.GameInfo.Registry.TryGetValue("/Game/Galaxy/StarSystemControl/LandInvasionSuccessProbability/FiftyPercent", out LandInvasionSuccessProbability2);
        allFound &= gameService.GameInfo.Registry.TryGetValue("/Game/Galaxy/StarSystemControl/LandInvasionSuccessProbability/SeventyFivePercent", out LandInvasionSuccessProbability3);
        allFound &= gameService.GameInfo.Registry.TryGetValue("/Game/Galaxy/StarSystemControl/LandInvasionSuccessProbability/OneHundredPercent", out LandInvasionSuccessProbability4);

        allFound &= gameService.GameInfo.Registry.TryGetValue("/Game/Galaxy/StarSystemControl/DefenseSuccessCoeff/SucceededLandInvasion", out DefenseSuccessCoeffOnSucceededLandInvasion);
        allFound &= gameService.GameInfo.Registry.TryGetValue("/Game/Galaxy/StarSystemControl/DefenseSuccessCoeff/FailedLandInvasion", out DefenseSuccessCoeffOnFailedLandInvasion);
        allFound &= gameService.GameInfo.Registry.TryGetValue("/Game/Galaxy/StarSystemControl/InvasionSuccessCoeff/SucceededLandInvasion", out InvasionSuccessCoeffOnSucceededLandInvasion);
        allFound &= gameService.GameInfo.Registry.TryGetValue("/Game/Galaxy/StarSystemControl/InvasionSuccessCoeff/FailedLandInvasion", out InvasionSuccessCoeffOnFailedLandInvasion);

        allFound &= gameService.GameInfo.Registry.TryGetValue("/Game/Galaxy/StarSystemControl/RecycleSystem/DustPerPopulation", out RecycleDustPerPopulation);
        allFound &= gameService.GameInfo.Registry.TryGetValue("/Game/Galaxy/StarSystemControl/RecycleSystem/DustPerIndustry", out RecycleDustPerIndustry);
        // This value feeds ComputeSystemLossControl.
        allFound &= gameService.GameInfo.Registry.TryGetValue("/Game/Galaxy/StarSystemControl/InvasionControlLossCoef", out invasionControlLossCoef);

        Diagnostics.Assert(allFound, "[StarSystemXp1.Invasion] LoadParameterFromRegistry : Serialization error");

        // The flag is set even if some keys were missing.
        registryLoaded = true;
    }

    static public void RefreshParameterFromRegistry()
    {
        // Clearing the flag makes the next load reread every value from the registry.
        registryLoaded = false;
        LoadParameterFromRegistry();
    }


    /// <summary>
    /// Apply the recycle order on the system.
    /// </summary>
    /// <param name="notify">Whether the empire is notified about the recycling.</param>
    /// <param name="noDust">Whether no dust is granted for the recycling.</param>
    /// <returns>The amount of dust granted.</returns>
    public float RecycleSystem(bool notify = true, bool noDust = false)
    {
        // The whole population is removed first, and its returned count sets the population part
        // of the dust.
        var rmPop = RemovePopulation(-1);
        // Industrial cost is read before the improvements are removed, because it is computed from
        // the improvements still present.
        float industrialImprovementCost = this.Empire.DepartmentOfIndustry.GetIndustrialCostOfallSystemImprovements(this);
        // The population clamp is not requested here, because the population was already removed.
        var rmImprove = RemoveAllImprovements();
        // Extract planet
        //planets extraction if exist
        for (int i = 0; i < this.Planets.Length; i++)
        {
            Planet planet = Planets[i];

            // Each planet with an exploitation type is cleared and counted as one more removed
            // improvement.
            if (string.IsNullOrEmpty(planet.ExploitationType) == false)
            {
                rmImprove++;
                planet.ExploitationType = string.Empty;
                planet.SimulationObject.RemoveDescriptorsByType("PlanetInfrastructure");
                planet.RefreshProperties();
            }
        }

        this.RefreshProperties(false);

        float dustInflow = 0;
        if (!noDust)
        {
            // For example, 4 population × 10 plus an industrial cost of 200 × 1 grants 240 dust.
            dustInflow += rmPop * RecycleDustPerPopulation;
            dustInflow += industrialImprovementCost * RecycleDustPerIndustry;
            this.Empire.DepartmentOfTheTreasury.TransferMoney(dustInflow);
        }

        if (notify)
        {
            // Send a message to notify the empire that the system was recycled.
            Mail mail = new Mail(this.Empire.Index, this.Empire.Index, "Event.SystemRecycled", string.Format("{0},{1}", this.LocalizedName, dustInflow));
            this.Empire.Player.PlayerController.Mailbox.Send(mail);
        }

        return dustInflow;
    }

    public void RazeSystem()
    {
        // Razing first recycles without a mail and without dust, then strips the remaining
        // colonization state.
        RecycleSystem(notify:false, noDust:true);

        for (int i = 0; i < Planets.Length; i++)
        {
            Planet planet = Planets[i];

            // Planet population is zeroed directly on each planet, in addition to the population
            // removed by the recycle.
            planet.SimulationObject.SetPropertyBaseValue(SimulationObjectProperties.Population, 0);
        }

        var hangar = Empire.DepartmentOfDefense.GetHangarByStarSystem(this);
        if (hangar != null)
        {
            foreach (var hangarShip in hangar)
            {
                // Each hangar ship is scrapped through the defense department.
                Empire.DepartmentOfDefense.ScrapShip(hangarShip); //deleting gets buggy because of events not being fired.
            }

            // The empire is refreshed, and then the hangar removal is announced.
            Empire.RefreshLocalProperties(true);
            Empire.DepartmentOfDefense.NotifyHangarCollectionChanged(this, System.ComponentModel.CollectionChangeAction.Remove);
        }

        if (Hero != null)
        {
            Hero.Unassign();
        }

        for (int i = 0; i < Planets.Length; i++)
        {
            Planet planet = Planets[i];

            // Planets are marked uncolonized and lose their colonized and locust colonization
            // descriptors.
            planet.IsColonized = false;

            planet.SimulationObject.RemoveDescriptorsByName("PlanetStatusColonized");
            planet.SimulationObject.RefreshProperties();
            planet.SimulationObject.RemoveDescriptorByName("PlanetColonizationStatusLocust");
        }

        // The old owner is kept, because Empire is cleared below and the rest of the method still
        // needs it.
        var oldEmpire = Empire;
        oldEmpire.DepartmentOfTheInterior.UnbindStarSystem(this);
        // The diplomatic-status handler is detached, so the razed system stops reacting to the old
        // owner's galaxy events.
        oldEmpire.Galaxy.DiplomaticStatusChanged -= Galaxy_DiplomaticStatusChanged;

        Empire = null;
        RightfulOwner = null;
        Invader = null;
        // Every empire's ownership share is reset to zero.
        for (int i = 0; i < ownership.Length; i++)
        {
            ownership[i] = 0;
        }

        // Empire is null by now, so this call returns at its first check.
        UpdateStarSystemMilitaryStatus();

        UpdateOrbitingShipsCount();

        CurrentStarSystemAssignation = "AIStarSystemAssignationNone";
        SetPropertyBaseValue(SimulationObjectProperties.StackedOverProduction, 0); // Clear this one

        oldEmpire.RefreshProperties(false);
        RefreshProperties(false);

        // The old empire announces the removal after its properties are refreshed.
        oldEmpire.DepartmentOfTheInterior.OnStarSystemsCollectionChanged(this, System.ComponentModel.CollectionChangeAction.Remove);

        // Send a message to notify the empire that the system was razed.
        Mail mail = new Mail(oldEmpire.Index, oldEmpire.Index, "Event.SystemRazed", string.Format("{0}", this.LocalizedName));
        oldEmpire.Player.PlayerController.Mailbox.Send(mail);

        // The reward runs last, once the system is fully detached.
        ApplyRazeSystemReward(oldEmpire);
    }

    // Grant the former owner a colony ship in a new fleet at this system.
    private void ApplyRazeSystemReward(Empire empire)
    {
        // Builds the colony ship design name from the empire's Affinity descriptor: for example, a
        // descriptor named "AffinityFoo" yields "ColonyShipFooDesign".
        var sempire = empire; // For a bit more clear line lengths
        var sdd = _Datatables.GetDatatable<IDatatable<ShipDesign>>();

        var faction = string.Empty;
        var affinityDescriptor = sempire.SimulationObject.GetDescriptorFromType("Affinity");
        // Without an Affinity descriptor no ship is created, and only a warning is logged.
        if(affinityDescriptor == null)
        {
            Diagnostics.LogWarning("AffinityDescriptor is null, so it's impossible to create a new colony ship.");
            return;
        }

        faction = affinityDescriptor.Name;
        faction = faction.Replace("Affinity", string.Empty);
        var designName = "ColonyShip" + faction + "Design";
        var design = sdd.GetValue(designName);

        // A missing design also ends the reward after a warning.
        if(design == null)
        {
            Diagnostics.LogWarning("The ship design instance is null, so it's impossible to create a new colony ship.");
            return;
        }

        // The hull GUI element is set on the design before a ship is created from it.
        design.SpecificGuiDatatableElement = sempire.DepartmentOfDefense.GetHullSpecificGuiElement(design.Hull, sempire.Player.Faction);

        var ship = sempire.DepartmentOfDefense.CreateShip(design);
        ship.Index = 0;

        // The design is registered with the empire only if it is not already registered, so the
        // list gets no duplicates.
        if (!sempire.DepartmentOfDefense.RegisteredShipDesigns.Contains(design))
        {
            sempire.DepartmentOfDefense.RegisteredShipDesigns.Add(design);
        }

        // The new fleet is created at this system's index and holds only the new ship.
        var fleet = sempire.DepartmentOfDefense.CreateFleet(sempire.DepartmentOfDefense.GenerateFleetName(), Index, string.Empty);
        ship.Fleet = fleet;
        fleet.Ships = new Ship[] { ship };

        fleet.SimulationObject.AddObject(ship.SimulationObject);
        fleet.RefreshProperties();
        // The fleet is refreshed and the ship's health reset before the new fleet is announced.
        ship.ResetHealth();

        sempire.DepartmentOfDefense.NotifyFleetsCollectionChanged(fleet, System.ComponentModel.CollectionChangeAction.Add);
    }

    protected override void InvadeSystem()
    {
        // The base conquest runs first, then the invasion is stopped.
        base.InvadeSystem();

        StopInvasion();

        // Capturing a home-bonus system increments the Empire's per-turn counter, using Empire as
        // it stands after base.InvadeSystem.
        if (SimulationObject.Tags.Contains("StarSystemBonusHome"))
        {
            Empire.HomeSystemsCapturedDuringCurrentTurn++;
            // The achievement fires only when the count reaches exactly 4 and that empire is the
            // local player's.
            if (Empire.HomeSystemsCapturedDuringCurrentTurn == 4 && Empire.Index == _Services.GetService<ISessionService>().LocalPlayer.Empire.Index)
            {
                _Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.CHESS_MATE.ToString());
            }
        }
    }


    #endregion


    #region XML template

    public override void WriteGameInfoXml(XmlWriter writer)
    {
        // Writes one System element whose attributes and child elements ReadGameInfoXml reads
        // back.
        writer.WriteStartElement("System");

        writer.WriteAttributeString("Index", this.Index.ToString());

        // The invasion state is stored as its integer value.
        int StarSystemInvasionStateAsInt = (int)CurrentInvasionState;
        writer.WriteAttributeString("InvasionState", StarSystemInvasionStateAsInt.ToString());
        // XmlConvert writes the float culture-invariantly and round-trips it exactly on reload.
        writer.WriteAttributeString("SystemControl", XmlConvert.ToString(systemControl));
        // Purified records whether the Harmony defense improvement is present; on load it is
        // re-added when missing.
        writer.WriteAttributeString("Purified", XmlConvert.ToString(ContainsImprovement("StarSystemImprovementDefense4Harmony")));

        writer.WriteStartElement("Bits");
        // Bits are written as hexadecimal with an 0x prefix, which Convert.ToUInt32 with base 16
        // accepts on read.
        writer.WriteAttributeString("Visit", "0x" + VisitBits.ToStringHexadecimal());
        writer.WriteAttributeString("Exploration", "0x" + ExplorationBits.ToStringHexadecimal());
        writer.WriteAttributeString("Visibility", "0x" + VisibilityBits.ToStringHexadecimal());
        writer.WriteEndElement();

        // Points are joined with commas, for example "1,0,2" for three empires, in empire-index
        // order.
        string[] serializedSystemActionPoints = new string[this.systemActionPointsPerEmpire.Length];
        for (int i = 0; i < this.systemActionPointsPerEmpire.Length; i++)
        {
            serializedSystemActionPoints[i] = this.systemActionPointsPerEmpire[i].ToString();
        }

        writer.WriteStartElement("SystemActionPoints");
        writer.WriteString(string.Join(",", serializedSystemActionPoints));
        writer.WriteEndElement();

        // Invader, RightfulOwner and HigherInfluence are written only when set, each as an element
        // with an Index attribute.
        if (this.Invader != null)
        {
            writer.WriteStartElement("Invader");
            writer.WriteAttributeString("Index", this.Invader.Index.ToString());
            writer.WriteEndElement();
        }

        if(this.RightfulOwner != null)
        {
            writer.WriteStartElement("RightfulOwner");
            writer.WriteAttributeString("Index", this.RightfulOwner.Index.ToString());
            writer.WriteEndElement();
        }

        // Each snapshot writes itself; Count tells the reader how large an array to allocate.
        if (null != this.snapshots)
        {
            writer.WriteStartElement("Snapshots");
            writer.WriteAttributeString("Count", this.snapshots.Length.ToString());
            for (int i = 0; i < this.snapshots.Length; ++i)
            {
                StarSystemSnapShot snapshot = this.snapshots[i];
                snapshot.WriteOuterXml(writer);
            }

            writer.WriteEndElement();
        }

        // Each planet writes its index and colonization bits, plus locust points and a wonder name
        // when present.
        writer.WriteStartElement("Planets");
        foreach (Planet planet in this.Planets)
        {
            writer.WriteStartElement("Planet");
            writer.WriteAttributeString("Index", planet.Index.ToString());
            writer.WriteAttributeString("ColonizationBits", "0x" + planet.PlanetColonizable.ToStringHexadecimal());
            // Locust points are stored only when above float.Epsilon, rounded to an integer.
            if (planet.GetPropertyValue(SimulationObjectProperties.LocustPoints) > float.Epsilon)
            {
                    writer.WriteAttributeString(SimulationObjectProperties.LocustPoints, XmlConvert.ToString(Mathf.RoundToInt(planet.GetPropertyValue(SimulationObjectProperties.LocustPoints))));
            }

            // Save the planet's 'wonder' descriptor, if any, so that it can be restored on load.
            var wonderDesc = planet.SimulationObject.GetDescriptorFromType("PlanetNaturalWonder");
            // A natural wonder descriptor is preferred; an endless wonder descriptor is used only
            // when there is none.
            if (wonderDesc == null) wonderDesc = planet.SimulationObject.GetDescriptorFromType("PlanetEndlessWonder");
            if (wonderDesc != null)
            {
                writer.WriteAttributeString("Wonder", wonderDesc.Name);
            }

            writer.WriteEndElement();
        }
        writer.WriteEndElement();

        if (this.ownership != null)
        {
            writer.WriteStartElement("Ownership");
            for (int i = 0; i < this.ownership.Length; i++)
            {
                writer.WriteStartElement("Empire");
                writer.WriteAttributeString("Index", i.ToString());
                // Values are written in round-trip format, one Empire element per ownership slot.
                writer.WriteAttributeString("OwnershipValue", this.ownership[i].ToString("R"));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        if (this.HighestInfluentEmpire != null)
        {
            writer.WriteStartElement("HigherInfluence");
            writer.WriteAttributeString("Index", this.HighestInfluentEmpire.Index.ToString());
            writer.WriteEndElement();
        }


        // Closes the System element.
        writer.WriteEndElement();
    }

    public override void ReadGameInfoXml(XmlReader reader)
    {
        // The empire list bounds every index read below and sizes the ownership array.
        IGameService gameService = _Services.GetService<IGameService>();
        Empire[] empires = gameService.Game.Galaxy.Empires;
        Diagnostics.Assert(empires.Length > 0);

        IDatatable<SimulationObjectDescriptor> simulationObjectDescriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
        Diagnostics.Assert(null != simulationObjectDescriptorDatatable);

        // Attributes are read while the reader is still on the System start tag, before
        // ReadStartElement moves past it.
        this.systemControl = XmlConvert.ToSingle(reader.GetAttribute("SystemControl"));

        string purified = reader.GetAttribute("Purified");
        if (!string.IsNullOrEmpty(purified))
        {
            bool resultPurified = XmlConvert.ToBoolean(purified);
            if (resultPurified)
            {
                // The Harmony improvement is added only if absent, so loading never duplicates it.
                if (Improvements.Count(s => string.CompareOrdinal(s.Name, "StarSystemImprovementDefense4Harmony") == 0) == 0)
                {
                    ConstructibleElement constructibleElement;
                    IConstructibleElementDatatable constructibleElementDatatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();
                    Diagnostics.Assert(null != constructibleElementDatatable);
                    Diagnostics.Assert(constructibleElementDatatable.TryGetValue("StarSystemImprovementDefense4Harmony", out constructibleElement));
                    AddImprovement(constructibleElement);
                }
            }
        }

        // The invasion state is read now but applied after the children, because an old save
        // without it needs Invader to decide.
        string invasionState = reader.GetAttribute("InvasionState");

        reader.ReadStartElement("System");

        // Children are handled in any order, and unknown elements are skipped.
        while (reader.NodeType == XmlNodeType.Element)
        {
            switch (reader.Name)
            {
                case "Bits":
                    this.ExplorationBits.Bits = Convert.ToUInt32(reader.GetAttribute("Exploration"), 16);
                    // Saves without a Visit attribute take the exploration bits as the visit bits.
                    if (!string.IsNullOrEmpty(reader.GetAttribute("Visit")))
                        this.VisitBits.Bits = Convert.ToUInt32(reader.GetAttribute("Visit"), 16);
                    else // framework compatibility
                        this.VisitBits.Bits = this.ExplorationBits.Bits;
                    this.VisibilityBits.Bits = Convert.ToUInt32(reader.GetAttribute("Visibility"), 16);
                    reader.Skip();
                    break;

                case "SystemActionPoints":
                    {
                        var content = reader.ReadElementString();
                        var splitContent = content.Split(new char[] { ',' });
                        // The stored count must match the array built from the session's player
                        // count.
                        Diagnostics.Assert(splitContent.Length == this.systemActionPointsPerEmpire.Length);

                        for (int i = 0; i < splitContent.Length; i++)
                        {
                            Diagnostics.Assert(int.TryParse(splitContent[i], out this.systemActionPointsPerEmpire[i]));
                        }
                    }
                    break;

                case "Invader":
                    {
                        int index = int.Parse(reader.GetAttribute("Index"));
                        Diagnostics.Assert(index < gameService.Game.Galaxy.Empires.Length);
                        // Empires are resolved by index, so the galaxy must already be populated
                        // when this runs.
                        Invader = gameService.Game.Galaxy.Empires[index];
                        reader.Skip();
                    }
                    break;

                case "RightfulOwner":
                    {
                        int index = int.Parse(reader.GetAttribute("Index"));
                        Diagnostics.Assert(index < gameService.Game.Galaxy.Empires.Length);
                        RightfulOwner = gameService.Game.Galaxy.Empires[index];
                        reader.Skip();
                    }
                    break;

                case "Snapshots":
                    {
                        int length = int.Parse(reader.GetAttribute("Count"));

                        // With Count 0 the element is skipped and the existing snapshots field is
                        // left unchanged.
                        if (length > 0)
                        {
                            this.snapshots = new StarSystemSnapShot[length];

                            reader.ReadStartElement("Snapshots");

                            reader.MoveToContent();
                            // Non-Snapshot nodes are skipped by advancing to the next Snapshot
                            // sibling.
                            while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Snapshot" || reader.ReadToNextSibling("Snapshot")))
                            {
                                StarSystemSnapShot snapshot = new StarSystemSnapShot(-1, this);
                                snapshot.ReadXml(reader);
                                // Each snapshot is stored at its own Index, not in read order.
                                this.snapshots[snapshot.Index] = snapshot;

                                reader.MoveToContent();
                            }

                            reader.ReadEndElement();
                        }
                        else
                        {
                            reader.Skip();
                        }
                    }
                    break;

                case "Planets":
                    reader.ReadStartElement("Planets");
                    reader.MoveToContent();
                    while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Planet" || reader.ReadToNextSibling("Planet")))
                    {
                        int planetIndex = int.Parse(reader.GetAttribute("Index"));
                        // A planet index must address an existing planet of this system.
                        Diagnostics.Assert(planetIndex >= 0 && planetIndex < this.Planets.Length);

                        this.Planets[planetIndex].PlanetColonizable.Bits = Convert.ToUInt32(reader.GetAttribute("ColonizationBits"), 16);

                        string locustPoints = reader.GetAttribute(SimulationObjectProperties.LocustPoints);
                        if (!String.IsNullOrEmpty(locustPoints))
                        {
                            float deserializedFloat = 0f;
                            // Parsing goes through the culture-dependent Single.TryParse; the
                            // value becomes the planet's base LocustPoints.
                            Diagnostics.Assert(Single.TryParse(locustPoints, out deserializedFloat));
                            this.Planets[planetIndex].SetPropertyBaseValue(SimulationObjectProperties.LocustPoints, deserializedFloat);
                        }

             
                        // Load the planet's 'wonder' descriptor, if any, and add it to the planet.
                        string wonderDescriptor = reader.GetAttribute("Wonder");
                        // Wonder names unknown to the descriptor datatable are ignored.
                        if (wonderDescriptor != null && !wonderDescriptor.Equals(String.Empty))
                        {
                            SimulationObjectDescriptor desc = null;
                            if (simulationObjectDescriptorDatatable.TryGetValue(wonderDescriptor, out desc))
                            {
                                this.Planets[planetIndex].AddDescriptor(desc);
                            }
                        }

                        reader.Skip();
                        reader.MoveToContent();
                    }
                    reader.ReadEndElement();
                    break;

                case "Ownership":
                    reader.ReadStartElement("Ownership");
                    // A fresh array is sized to the empire count, so empires missing from the save
                    // keep ownership 0.
                    this.ownership = new float[empires.Length];

                    reader.MoveToContent();
                    while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Empire" || reader.ReadToNextSibling("Empire")))
                    {
                        int empireIndex = int.Parse(reader.GetAttribute("Index"));
                        Diagnostics.Assert(empireIndex >= 0 && empireIndex < this.ownership.Length);

                        float ownershipValue = float.Parse(reader.GetAttribute("OwnershipValue"));
                        // Each stored share must lie between 0 and 1.
                        Diagnostics.Assert(ownershipValue >= 0f && ownershipValue <= 1f);

                        this.ownership[empireIndex] = ownershipValue;

                        reader.Skip();
                        reader.MoveToContent();
                    }
                    reader.ReadEndElement();
                    break;

                case "HigherInfluence":
                    {
                        int index = int.Parse(reader.GetAttribute("Index"));
                        Diagnostics.Assert(index < gameService.Game.Galaxy.Empires.Length);
                        HighestInfluentEmpire = gameService.Game.Galaxy.Empires[index];
                        reader.Skip();
                    }
                    break;

                default:
                    reader.Skip();
                    break;
            }
        }

        if (invasionState != null)
        {
            // The stored integer is cast back to the enum.
            this.CurrentInvasionState = (InvasionState)int.Parse(invasionState);
        }
        else // Compatibility with old savings
        {
            // Old saves without the attribute infer the state: During when an invader was loaded,
            // Stop otherwise.
            if (this.Invader == null)
            {
                this.CurrentInvasionState = InvasionState.Stop;
            }
            else
            {
                this.CurrentInvasionState = InvasionState.During;
            }
        }

        // Consumes the System end tag, leaving the reader on the next sibling.
        reader.ReadEndElement();
    }
    #endregion
}
