/*
 * Drives one empire's military AI each turn. It turns fleet and star-system data into ship build
 * requests, defense zones, fleet requisitions between zones, and war fronts against other empires.
 * BeginProcess fixes the order: consume war-preparation alerts, rate each other empire's threat
 * factor, size the ship request, compute per-system threat and rebuild zones when they no longer
 * fit, balance power between zones, update war fronts, then regroup or disband idle fleets. The
 * per-empire arrays are indexed by Empire.Index, and results are shared through Parent.AIContext,
 * blackboard messages and the threat stored in each system's AI settings. Event handlers keep
 * zones, war fronts and interceptions in step with fleet, system and diplomatic changes between
 * turns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using UnityEngine;

/// <summary>
/// Each override below awaits or calls the MinisterFleets version first and only then runs this
/// class's own steps.
/// </summary>
public class MilitaryMinister : MinisterFleets
{
    #region Constant

    /// <summary>
    /// Prefix for every personality lookup in RefreshRegistryValues; each key is this path plus a
    /// relative name such as "ThreatFactors/Default".
    /// </summary>
    public const string MilitaryMinisterRegistry = "/Game/AI/Ministers/MilitaryMinister/";

    #endregion

    #region Fields

    /// <summary>
    /// Production share written to AIContext "MilitaryProductionPercent" at the start of
    /// ShipProductionNeed, and kept there when neither the high nor the medium tier is chosen.
    /// </summary>
    public float MilitaryProductionPercentDefault = 0.20f;

    /// <summary>
    /// Cached in the constructor so that Unbind removes the handlers from the same department
    /// instances that Bind attached them to.
    /// </summary>
    protected DepartmentOfDefense defense;
    protected DepartmentOfTheInterior interior;

    /// <summary>
    /// Average military power per hull command point over the buildable combat designs, set in
    /// ShipProductionNeed and copied into every defense zone by ComputeDefenseAI. When no design
    /// qualifies, the previous value is kept, because the method returns before this assignment.
    /// </summary>
    protected float mpPerCP; 
    /// <summary>
    /// Invasion power per command point, computed the same way as mpPerCP over the same designs.
    /// </summary>
    protected float ipPerCP; 
    /// <summary>
    /// Science bonuses read from the registry; the military one is the baseline written to
    /// AIContext "Military" before ShipProductionNeed picks a tier.
    /// </summary>
    protected float militaryScienceBonusDefault;
    protected float invasionScienceBonusDefault;

    #region Registry

    /// <summary>
    /// Multiplier applied to another empire's military power when it has no attitude entry;
    /// threatPowerPrepareWar replaces any attitude while this empire prepares war against it.
    /// </summary>
    protected float threatPowerDefault; 
    protected float threatPowerPrepareWar; 
    /// <summary>
    /// Parallel arrays walked by ComputeDistanceThreatFactor, so their lengths must match, as the
    /// assert in RefreshRegistryValues checks; thresholds are in turns of travel.
    /// </summary>
    protected float[] distanceThresholds;
    protected float[] distanceFactors;

    /// <summary>
    /// These initializers only hold until RefreshRegistryValues overwrites them with personality
    /// values; for empireMilitaryPowerHighLimit the registry fallback there is 0.20 rather than
    /// 0.5.
    /// </summary>
    protected float shipProductionFleetSizeFactor = 0.5f;
    protected float shipProductionBestPlayerMPFactor = 1.5f;
    protected float shipProductionBestPlayerCPFactor = 1.5f;
    protected float shipProductionBuildApprovalLimit = 75f;
    /// <summary>
    /// Fraction of this empire's current military power that the wanted power must exceed to select
    /// the high priority, production and science tier.
    /// </summary>
    protected float empireMilitaryPowerHighLimit = 0.5f;
    protected float militaryShipPriorityDefault = 0.20f;
    protected float militaryShipPriorityHigh = 0.80f;
    protected float militaryShipPriorityMedium = 0.5f;
    protected float militaryProductionPercentHigh = 0.8f;
    protected float militaryProductionPercentMedium = 0.5f;
    protected float militaryScienceBonusHigh = 1f;
    protected float militaryScienceBonusMedium = 0.5f;
    protected float invasionScienceBonusHigh = 1f;
    protected float invasionScienceBonusMedium = 0.5f;
    protected float militaryPowerEarlyGameFactor = 0.5f;
    protected float militaryPowerEarlyGameTurnLimit = 40;

    /// <summary>
    /// Threat value given to systems that the alliance has not explored, or that no empire owns, in
    /// the first pass of ComputeSystemsThreat; it is also the per-neighbour increment used by
    /// ComputeSystemThreat.
    /// </summary>
    protected float neutralSystemThreats = 1f;

    /// <summary>
    /// Upper bound on interceptions gathered into one zone by FilterDefendPoints, rally system
    /// included; it is not read from the registry.
    /// </summary>
    protected int defenseZoneMaxInterceptions = 6;
    /// <summary>
    /// Per-empire flag meaning war is being prepared against that empire. It is set by
    /// PrepareWarAlert messages and for every war loaded from save data. It is cleared by peace, by
    /// elimination, by a missing diplomatic status, or once the war front is allowed to attack.
    /// </summary>
    protected bool[] prepareWar;
    /// <summary>
    /// Countdown handed to a new WarFront that is only prepared; an already declared war gets -1
    /// instead.
    /// </summary>
    private int turnBeforeDeclareWar = 5;
    /// <summary>
    /// Copied into every WarFront's MaxAttackPerZone, both when a front is created and on each
    /// ProcessWarComponents and load.
    /// </summary>
    private int attackPerZone = 1;
    #endregion
    /// <summary>
    /// Rebuilt wholesale by FilterDefendPoints and re-sorted by ComputeDefenseAI, so index
    /// positions are not stable between turns.
    /// </summary>
    protected List<DefenseZone> defenseZones = new List<DefenseZone>();
    /// <summary>
    /// Rebuilt each turn from the zones' own lists in ComputeDefenseAI; commandos created there
    /// from alerts are added both here and to their zone.
    /// </summary>
    private List<Commando> commandos = new List<Commando>();
    private List<Attack> attacks = new List<Attack>();
    /// <summary>
    /// One entry per star system this empire owns, kept by the constructor and the star-system
    /// collection handler, and replaced when save data is read.
    /// </summary>
    private List<Interception> interceptions = new List<Interception>();
    private IGameService gameService;
    private IPathFindingService pathFindingService;
    /// <summary>
    /// A null slot means no war front against that empire; a non-null slot exists both during
    /// preparation and during open war.
    /// </summary>
    private WarFront[] onGoingWar;
    /// <summary>
    /// Stays false until the first ProcessWarComponents finishes; while false, existing fronts
    /// (such as loaded ones) re-link to the current defense zones.
    /// </summary>
    private bool isInitialized;

    #region Empire threat evaluation
    /// <summary>
    /// Threat multiplier per other empire, recomputed by EmpireThreatEvaluation each turn; this
    /// empire's own slot is 0.
    /// </summary>
    private float[] threatPowerByEmpire;
    /// <summary>
    /// Military power of each other empire's fleets that sit at, or head toward, systems the
    /// alliance has not explored, so they cannot be placed on the map.
    /// </summary>
    private float[] nonLocalizedFleetByEmpire;
    #endregion

    #region Defense Zone feature
    /// <summary>
    /// Sum of zone threats, built partly by ValidateCurrentDefendPoints and, after a rebuild, by
    /// FilterDefendPoints.
    /// </summary>
    private float overallDefensePointsThreat;
    private float overallDefensePointNeededMilitaryPower;
    private float overallDefensePointNeededInvasionPower;  
    #endregion

    /// <summary>
    /// Set in ProcessWarComponents when any front exists against a non-pirate status.
    /// ComputeDefenseAI runs earlier in BeginProcess, so zones receive the value from the previous
    /// turn's run.
    /// </summary>
    protected bool IsAtWars;

    #endregion

    #region Constructor

    /// <summary>
    /// Registers the three AIContext keys with their starting values and sizes every per-empire
    /// array to the galaxy's empire count, so Empire.Index can index them directly.
    /// </summary>
    public MilitaryMinister(AI_Master parent) : base(parent)
    {
        this.gameService = _Services.GetService<IGameService>();
        this.pathFindingService = _Services.GetService<IPathFindingService>();
        Diagnostics.Assert(null != gameService);
        Diagnostics.Assert(null != pathFindingService);

        Parent.AIContext.Add("MilitaryProductionPercent", 0.2f);
        Parent.AIContext.Add("Military", 0f);
        Parent.AIContext.Add("Invasion", 0f);

        int count = gameService.Game.Galaxy.Empires.Length;
        this.onGoingWar = new WarFront[count];
        this.prepareWar = new bool[count];
        this.threatPowerByEmpire = new float[count];
        this.nonLocalizedFleetByEmpire = new float[count];

        this.defense = this.Empire.DepartmentOfDefense;
        this.interior = this.Empire.DepartmentOfTheInterior;

        // Seeds one Interception per system already owned; later gains and losses are handled by
        // Interior_StarSystemCollectionChanged.
        for (int index = 0; index < this.Empire.DepartmentOfTheInterior.StarSystems.Count; index++)
        {
            this.interceptions.Add(new Interception(this.Empire, this.Empire.DepartmentOfTheInterior.StarSystems[index]));
        }
    }

    #endregion

    #region Properties

    public override string Name
    {
        get
        {

            return "MilitaryMinister";
        }
    }

    #endregion

    #region Behavior

    /// <summary>
    /// Order matters here. War-preparation flags feed the threat factors, and those factors feed
    /// the per-system threat that zones are built from. ShipProductionNeed reads zone needs left by
    /// the previous turn's ComputeDefenseAI, because it runs before that method. The yields spread
    /// the work across several frames.
    /// </summary>
    public override IEnumerator BeginProcess()
    {
        yield return base.BeginProcess();


        #region War Preparation fonctionnalities

        // Must run before EmpireThreatEvaluation, which reads prepareWar to choose
        // threatPowerPrepareWar.
        this.CheckWarPreparation();
        this.EmpireThreatEvaluation();

        #endregion

        #region Ship Production
        // Reads each zone's NeededMilitaryPower and WantedMilitaryPower as left by the previous
        // ComputeDefenseAI.
        this.ShipProductionNeed();
        #endregion

        #region Defense Zone feature

        // The zones this evaluation may rebuild are the ones that ComputeDefenseAI sorts and
        // balances next.
        yield return this.EmpireDefendSpotEvaluation();

        this.ComputeDefenseAI();
        yield return null;
        #endregion

        // Runs after the zones are settled, so new or updated war fronts link to the current
        // defense zones.
        this.ProcessWarComponents();
        yield return null;
        #region Others

        // Runs last, so idle fleets are regrouped into the zone list just built.
        this.DisbandAvailableFleets();

        #endregion
    }

    /// <summary>
    /// Subscribes four handlers; Unbind must remove the same four from the same sources.
    /// </summary>
    public override void Bind()
    {
        base.Bind();

        this.defense.FleetsCollectionChanged += Defense_FleetsCollectionChanged;
        this.interior.StarSystemsCollectionChanged += Interior_StarSystemCollectionChanged;
        this.Empire.Galaxy.StarSystemOwnerChanged += Galaxy_StarSystemOwnerChanged;
        this.Empire.DepartmentOfForeignAffairs.DiplomaticStatusChanged += DepartmentOfForeignAffairs_DiplomaticStatusChanged;
    }

    /// <summary>
    /// Posts the science orientation each Process, using the "Military" bonus that
    /// ShipProductionNeed last wrote.
    /// </summary>
    public override IEnumerator Process()
    {
        yield return base.Process();
        this.ScienceOrientation();
    }

    /// <summary>
    /// Ticks the zones first and then the war fronts, with a frame yield between them.
    /// </summary>
    public override IEnumerator Tick()
    {
        yield return base.Tick();

        TickDefenseZone();
        yield return null;
        TickAttackFront();
    }

	/// <summary>
	/// Each lookup passes a fallback value alongside the key under MilitaryMinisterRegistry.
	/// </summary>
	public override void RefreshRegistryValues()
	{
		base.RefreshRegistryValues();

        #region Threat Evaluator

        this.threatPowerDefault = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ThreatFactors/Default", 0.1f);
        this.threatPowerPrepareWar = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ThreatFactors/PrepareWar", 1.5f);
        this.neutralSystemThreats = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ThreatFactors", 1f);
        // Both arrays are parsed from semicolon-separated lists; with the fallbacks, thresholds
        // are 2, 5 and 10 turns and the matching factors are 1, 0.75 and 0.25.
        this.distanceThresholds = this.Empire.PersonalityController.GetRegistryArrayValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ThreatFactors/DistanceThreshole", "2;5;10");
        this.distanceFactors = this.Empire.PersonalityController.GetRegistryArrayValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ThreatFactors/DistanceFactors", "1;0.75;0.25");
        // ComputeDistanceThreatFactor indexes distanceFactors with the matching threshold index,
        // so a shorter factor array would go out of range.
        Diagnostics.Assert(this.distanceFactors.Length == this.distanceThresholds.Length, "[MilitaryMinister] Constructors : The distance factor count does not match the distance threshole count.");
        #endregion

        #region War preparation

        // Both values are passed on to WarFront instances in ProcessWarComponents and ReadWarXml.
        this.turnBeforeDeclareWar  = this.Empire.PersonalityController.GetRegistryValue<int>(MilitaryMinister.MilitaryMinisterRegistry + "TurnBeforeDeclareWar", 5);
        this.attackPerZone = this.Empire.PersonalityController.GetRegistryValue<int>(MilitaryMinister.MilitaryMinisterRegistry + "AttackPerZone", 1);
        #endregion
      
        #region Ship Production and Science orientation
        this.empireMilitaryPowerHighLimit = this.Empire.PersonalityController.GetRegistryValue(MilitaryMinister.MilitaryMinisterRegistry + "ShipRequests/EmpireMilitaryPowerHighLimit", 0.20f);
        this.shipProductionFleetSizeFactor = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ShipRequests/ShipProductionFleetSizeFactor", 0.5f);
        this.shipProductionBestPlayerMPFactor = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ShipRequests/ShipProductionBestPlayerMPFactor", 1.5f);
        this.shipProductionBestPlayerCPFactor = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ShipRequests/ShipProductionBestPlayerCPFactor", 1.5f);
        this.shipProductionBuildApprovalLimit = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ShipRequests/ShipProductionBuildApprovalLimit", 75f);

        this.militaryShipPriorityDefault = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ShipRequests/MilitaryShipPriorityDefault", 0.20f);
        this.militaryShipPriorityHigh = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ShipRequests/MilitaryShipPriorityHigh", 0.80f);
        this.militaryShipPriorityMedium = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ShipRequests/MilitaryShipPriorityMedium", 0.50f);

		this.MilitaryProductionPercentDefault = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ShipRequests/MilitaryProductionPercentDefault", 0.20f);
		this.militaryProductionPercentHigh = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ShipRequests/MilitaryProductionPercentHigh", 0.80f);
		this.militaryProductionPercentMedium = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ShipRequests/MilitaryProductionPercentMedium", 0.50f);

        this.militaryScienceBonusDefault = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinisterRegistry + "ShipRequests/MilitaryScienceBonusDefault", 0.0f);
        this.militaryScienceBonusHigh = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ShipRequests/MilitaryScienceBonusHigh", 1f);
        this.militaryScienceBonusMedium = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ShipRequests/MilitaryScienceBonusMedium", 0.5f);
        this.invasionScienceBonusDefault = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinisterRegistry + "ShipRequests/InvasionScienceBonusDefault", 0.0f);
        this.invasionScienceBonusHigh = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ShipRequests/InvasionScienceBonusHigh", 1f);
        this.invasionScienceBonusMedium = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ShipRequests/InvasionScienceBonusMedium", 0.5f);

        this.militaryPowerEarlyGameFactor = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ShipRequests/MilitaryPowerEarlyGameFactor", 0.5f);
        this.militaryPowerEarlyGameTurnLimit = this.Empire.PersonalityController.GetRegistryValue<float>(MilitaryMinister.MilitaryMinisterRegistry + "ShipRequests/MilitaryPowerEarlyGameTurnLimit", 40);
        #endregion
      
	}
    /// <summary>
    /// Removes the handlers that Bind added, using the departments cached in the constructor.
    /// </summary>
    public override void Unbind()
    {
        base.Unbind();
        this.Empire.Galaxy.StarSystemOwnerChanged -= Galaxy_StarSystemOwnerChanged;
        this.defense.FleetsCollectionChanged -= Defense_FleetsCollectionChanged;
        this.interior.StarSystemsCollectionChanged -= Interior_StarSystemCollectionChanged;
        this.Empire.DepartmentOfForeignAffairs.DiplomaticStatusChanged -= DepartmentOfForeignAffairs_DiplomaticStatusChanged;
    }

    /// <summary>
    /// Reads in the same order WriteXml writes: defense zones, then loose interceptions, then wars.
    /// Wars come last because WarFront.PostDeserialize needs the loaded zones.
    /// </summary>
    public override void ReadXml(XmlReader reader)
    {
        base.ReadXml(reader);

        Diagnostics.Assert(null != this.Parent.Empire, "[MilitaryMinister] ReadInnerXml : this.Parent.Empire must be set to serialized military minister");

        this.ReadDefenseXml(reader);
        this.ReadWarXml(reader);
    }

    /// <summary>
    /// Element order here must match ReadXml.
    /// </summary>
    public override void WriteXml(XmlWriter writer)
    {
        base.WriteXml(writer);

        this.WriteDefenseXml(writer);
        this.WriteWarXml(writer);
    }
    #endregion
    /// <summary>
    /// True while a WarFront exists for the target, which also covers the preparation phase before
    /// war is declared.
    /// </summary>
    public bool IsOnGoingWar(Empire target)
    {
        return !(null == this.onGoingWar[target.Index]);
    }

    #region Private

    /// <summary>
    /// Sizes how much military power to request and sets the production and science tiers in
    /// AIContext. It averages power per command point over the usable designs, targets the larger
    /// of a colonization-scaled fleet plus zone demand and a multiple of the strongest human rival,
    /// and subtracts what the empire already has. When approval or war conditions allow, it posts
    /// random-design build requests until the gap is covered.
    /// </summary>
    protected virtual void ShipProductionNeed()
    {
        // Resetting first means every early return below leaves the default tier in the context.
        this.Parent.AIContext["MilitaryProductionPercent"] = this.MilitaryProductionPercentDefault;
        this.Parent.AIContext["Military"] = this.militaryScienceBonusDefault;

        List<ShipDesign> availableDesigns = new List<ShipDesign>();
        Module colonizeModule = _Datatables.GetDatatable<ModuleDatatable>().GetValue("ModuleColonization");

        float mp = 0f;
        float ip = 0f;
        float cp = 0f;
        float cpForMPAndIP = 0f;

        for (int index = 0; index < this.defense.AvailableShipDesigns.Count; index++)
        {
            ShipDesign currentShipDesign = this.defense.AvailableShipDesigns[index] as ShipDesign;

            // Only designs that pass the unlock check, are not colonizers, and carry no scout or
            // engine support module count toward the averages and the random pick.
            if (!currentShipDesign.CheckUnlocked(this.Empire.DepartmentOfScience))
            {
                continue;
            }
            if (currentShipDesign.Modules.ContainsKey(colonizeModule))
            {                
                continue;
            }
            {
                bool found = false;
                foreach (KeyValuePair<Module, int> moduleCount in currentShipDesign.Modules)
                {
                    if (moduleCount.Key.Category == "SupportModuleScout" || moduleCount.Key.Category == "SupportModuleEngine")
                    {
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    continue;
                }
            }

            // cp and cpForMPAndIP accumulate the same hull command points, so both ratios share
            // one denominator.
            mp += currentShipDesign.MilitaryPower;
            cp += currentShipDesign.Hull.CommandPoint;
            ip += currentShipDesign.GetMilitaryPowerInvasion();
            cpForMPAndIP += currentShipDesign.Hull.CommandPoint;
            availableDesigns.Add(currentShipDesign);
        }
        // With no usable design there is nothing to request, and mpPerCP and ipPerCP keep their
        // previous values.
        if (availableDesigns.Count == 0)
        {
            return;
        }

        // Example: designs with power 30 and 50 on hulls of 2 and 3 command points give mpPerCP =
        // 80 / 5 = 16.
        mpPerCP = mp / cp;
        ipPerCP = ip / cpForMPAndIP;

        float availableCP = this.Empire.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
        // Example: 20 max command points, factor 0.5, ColonizationPercent 0.3 with 10 owned
        // systems, and mpPerCP 5 give 20 × 0.5 × 3 × 5 = 150.
        float futurWantedMilitaryPower = availableCP * this.shipProductionFleetSizeFactor * (this.Empire.Galaxy.ColonizationPercent * this.Empire.DepartmentOfTheInterior.StarSystems.Count) * mpPerCP;

        // Wanted power sums both the military and the invasion power each zone wants; needed power
        // is kept separately as a floor for the final amount.
        float wantedMilitaryPower = 0f;
        float neededMilitaryPower = 0f;
        for (int index = 0; index < this.defenseZones.Count; index++)
        {
            neededMilitaryPower += this.defenseZones[index].NeededMilitaryPower;
            wantedMilitaryPower += this.defenseZones[index].WantedMilitaryPower;
            wantedMilitaryPower += this.defenseZones[index].WantedInvasionPower;
        }

        float bestMPFromPlayer = 0f;
        float bestCPFromPlayer = 0f;
        for (int index = 0; index < this.Empire.Galaxy.Empires.Length; index++)
        {
            // Only living human empires other than this one are compared, so among AI-only rivals
            // both bests stay 0 and the zone-based sum decides.
            if (index == this.Empire.Index || this.Empire.Galaxy.Empires[index].EmpirePlayerType != Empire.PlayerType.Human || this.Empire.Galaxy.Empires[index].IsEliminated)
            {
                continue;
            }
            if (bestMPFromPlayer < this.Empire.Galaxy.Empires[index].DepartmentOfDefense.EmpireMilitaryPower)
            {
                bestMPFromPlayer = this.Empire.Galaxy.Empires[index].DepartmentOfDefense.EmpireMilitaryPower;
            }
            if (bestCPFromPlayer < this.Empire.Galaxy.Empires[index].DepartmentOfDefense.EmpireCommandPoints)
            {
                bestCPFromPlayer = this.Empire.Galaxy.Empires[index].DepartmentOfDefense.EmpireCommandPoints;

            }
        }

        // Example: 150 future plus 100 zone-wanted gives 250, while a human at 200 power × 1.5
        // gives 300, so the target is 300.
        float finalwantedMp = Mathf.Max(futurWantedMilitaryPower + wantedMilitaryPower, bestMPFromPlayer * this.shipProductionBestPlayerMPFactor);
        float finalWantedCP = bestCPFromPlayer * this.shipProductionBestPlayerCPFactor;

        // Both targets become gaps over what the empire already fields; continuing the example,
        // 300 − 220 current power leaves 80.
        finalwantedMp -= this.Empire.DepartmentOfDefense.EmpireMilitaryPower;
        finalWantedCP -= this.Empire.DepartmentOfDefense.EmpireCommandPoints;

        // The zones' summed needed power is a floor; with needed 120 the gap of 80 is raised to
        // 120.
        finalwantedMp = Mathf.Max(neededMilitaryPower, finalwantedMp);


        // With no power gap and a command-point gap of at most 1, nothing is requested and the
        // default tier set at the top stays.
        if (finalwantedMp <= 0 && finalWantedCP <= 1)
        {
            return;
        }
        else if (finalwantedMp <= 0 && finalWantedCP > 1)
        {
            // When only the command-point gap is positive, it is converted to power; for example,
            // 4 points × mpPerCP 16 = 64.
            finalwantedMp = finalWantedCP * this.mpPerCP;
        }


        float priority = this.militaryShipPriorityDefault;
        float productionPercent = this.MilitaryProductionPercentDefault;
        float scienceBonus = this.militaryScienceBonusDefault;

        float approval = this.Empire.GetPropertyValue(SimulationObjectProperties.Approval);
        float cash = this.Empire.GetPropertyValue(SimulationObjectProperties.MoneyNet);
        // Set when the overall diplomatic state is war, or when war is being prepared against any
        // empire.
        bool needAssest = false;
        needAssest = needAssest || this.Empire.DepartmentOfForeignAffairs.GetOverrallDiplomaticState() == DiplomaticStatusDatatableElement.War;
        if (!needAssest)
        {
            // The loop body is empty; the condition stops it at the first set preparation flag.
            for (int index = 0; index < this.prepareWar.Length && !needAssest; needAssest |=this.prepareWar[index], index++);

        }
        // Requests are posted only with approval at or above the limit, or with positive net money
        // while a war or preparation is under way.
        if (approval >= this.shipProductionBuildApprovalLimit || (cash > 0 && needAssest))
        {
            // Example: current power 200 × limit 0.2 = 40 is below a gap of 120, so the high tier
            // is chosen; otherwise the medium tier applies only during war or preparation.
            if (this.Empire.DepartmentOfDefense.EmpireMilitaryPower * this.empireMilitaryPowerHighLimit < finalwantedMp)
            {
                priority = this.militaryShipPriorityHigh;
                productionPercent = this.militaryProductionPercentHigh;
                scienceBonus = this.militaryScienceBonusHigh;
            }
            else if (needAssest)
            {
                priority = this.militaryShipPriorityMedium;
                productionPercent = this.militaryProductionPercentMedium;
                scienceBonus = this.militaryScienceBonusMedium;
            }

            List<EconomyMinister.ShipRequest> lstRequest = new List<EconomyMinister.ShipRequest>();
            // Adds random designs until their summed power covers the gap; for example, a gap of
            // 120 with designs of power 50 yields three requests (120, 70, 20, then −30).
            while (finalwantedMp > 0)
            {
                // Priority is re-evaluated as the remaining gap shrinks, so later requests can
                // drop to medium; when neither branch applies, the previous value carries over.
                if (this.Empire.DepartmentOfDefense.EmpireMilitaryPower * this.empireMilitaryPowerHighLimit < finalwantedMp)
                {
                    priority = this.militaryShipPriorityHigh;
                }
                else if (needAssest)
                {
                    priority = this.militaryShipPriorityMedium;
                }

                EconomyMinister.ShipRequest request = new EconomyMinister.ShipRequest();
                request.Destination = null;
                request.Priority = priority;
                request.ShipTags = new Tags("Military");

                // Picks uniformly from the usable designs; the request has no destination and is
                // tagged "Military".
                request.ShipDesign = availableDesigns[UnityEngine.Random.Range(0, availableDesigns.Count)];
                lstRequest.Add(request);

                finalwantedMp -= request.ShipDesign.MilitaryPower;
            }

            // All requests of the turn travel in a single MilitaryShipNeedAlert message.
            if (lstRequest.Count > 0)
            {
				this.Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_Master.Message.MilitaryShipNeedAlert, AIMessage.AIMessageType.Alert, 0, 1, lstRequest.ToArray()));

            }
        }

        // Written even when the approval gate failed, in which case these are still the defaults.
        this.Parent.AIContext["MilitaryProductionPercent"] = productionPercent;
        this.Parent.AIContext["Military"] = scienceBonus;
    }

    /// <summary>
    /// Pops the PrepareWarAlert, so each alert is consumed once, and flags every empire listed in
    /// its parameters; the flags persist until ProcessWarComponents or a peace event clears them.
    /// </summary>
    private void CheckWarPreparation()
    {
        if (this.Parent.AIBlackboard.ContainsKey(AI_Master.Message.PrepareWarAlert))
        {
            AIMessage message = this.Parent.AIBlackboard.PopMessage(AI_Master.Message.PrepareWarAlert) as AIMessage;
            for (uint index = 0; index < message.GetParametersCount(); index++)
            {
                Empire empire = message.GetParameter(index) as Empire;
                this.prepareWar[empire.Index] = true;
            }
        }
    }

    /// <summary>
    /// Sends one orientation per AIContext key. "Military" reflects the tier chosen in
    /// ShipProductionNeed; in this class, "Invasion" is only set at construction.
    /// </summary>
    private void ScienceOrientation()
    {
        List<ScienceMinister.TechnoOrientation> technoAI = new List<ScienceMinister.TechnoOrientation>();

        technoAI.Add(this.CreateTechnoOrientation("Military"));
        technoAI.Add(this.CreateTechnoOrientation("Invasion"));
        this.Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_Master.Message.MilitaryTechnoNeedAlert, AIMessage.AIMessageType.Alert, 1, 1, technoAI.ToArray()));
    }

    /// <summary>
    /// Builds an orientation whose bonus is the current AIContext value stored under the same name.
    /// </summary>
    private ScienceMinister.TechnoOrientation CreateTechnoOrientation(StaticString name)
    {
        return new ScienceMinister.TechnoOrientation
        {
            AIParameterName = name,
                Bonus = (float)this.Parent.AIContext[name],
        };
    }

    /// <summary>
    /// Routes a fleet change to the first owner that accepts it. Added tagged fleets go to the
    /// first zone that accepts them, else to the first war front that does. Untagged fleets are
    /// ignored here and are picked up by DisbandAvailableFleets.
    /// </summary>
    private void Defense_FleetsCollectionChanged(object sender, CollectionChangeEventArgs args)
    {
        if (args.Action == CollectionChangeAction.Add)
        {
            if (args.Element is Fleet)
            {
                Fleet fleet = args.Element as Fleet;
                if (null != fleet.Tags && !fleet.Tags.IsNullOrEmpty)
                {
                    for (int index = 0; index < this.defenseZones.Count; index++)
                    {
                        if (this.defenseZones[index].AssignFleet(fleet))
                        {
                            return;
                        }
                    }
                    for (int index = 0; index < this.onGoingWar.Length; index++)
                    {
                        if (null != this.onGoingWar[index] && this.onGoingWar[index].FleetAdded(fleet))
                        {
                            return;
                        }
                    }
                }
            }
        }
        else if (args.Action == CollectionChangeAction.Remove)
        {
            if (args.Element is Fleet)
            {
                Fleet fleet = args.Element as Fleet;
                if (null != fleet.Tags && !fleet.Tags.IsNullOrEmpty)
                {
                    // On removal, the first zone that releases the fleet ends the zone search, and
                    // war fronts are still checked afterward.
                    for (int index = 0; index < this.defenseZones.Count; index++)
                    {
                        if (this.defenseZones[index].UnAssignFleet(fleet))
                        {
                            break;
                        }
                    }
                    for (int index = 0; index < this.onGoingWar.Length; index++)
                    {
                        if (null != this.onGoingWar[index] && this.onGoingWar[index].FleetRemoved(fleet))
                        {
                            return;
                        }
                    }
                }
            }
        }
        else if (args.Action == CollectionChangeAction.Refresh)
        {
            // A refresh asks every zone and every existing war front to rebuild its fleet view.
            for (int index = 0; index < this.defenseZones.Count; index++)
            {
                this.defenseZones[index].RefreshFleets();
            }
            for (int index = 0; index < this.onGoingWar.Length; index++)
            {
                if (null != this.onGoingWar[index])
                {
                    this.onGoingWar[index].RefreshFleets();
                }
            }
        }
    }

    /// <summary>
    /// Keeps interceptions matched to owned systems: a gained system gets a new Interception. A
    /// lost one is disposed, detached from its zone and removed.
    /// </summary>
    private void Interior_StarSystemCollectionChanged(object sender, CollectionChangeEventArgs args)
    {
        if (args.Element is StarSystem)
        {
            if (args.Action == CollectionChangeAction.Add)
            {
                this.interceptions.Add(new Interception(this.Empire, args.Element as StarSystem));
            }
            else if (args.Action == CollectionChangeAction.Remove)
            {
                StarSystem starSystem = args.Element as StarSystem;
                // Only the first interception found for the lost system is removed.
                for (int index = 0; index < this.interceptions.Count; index++)
                {
                    if (this.interceptions[index].GarnisonRalliementPoint == starSystem)
                    {
                        this.interceptions[index].Dispose();
                        if (null != this.interceptions[index].DefenseZone)
                        {
                            this.interceptions[index].DefenseZone.RemoveInterception(this.interceptions[index]);
                        }
                        this.interceptions.RemoveAt(index);
                        break;
                    }
                }
            }
        }
    }

    private void DepartmentOfForeignAffairs_DiplomaticStatusChanged(object sender, DepartmentOfForeignAffairs.DiplomaticStatusChangedEventArgs e)
    {
        if (e.NewStatus != null &&
            e.NewStatus.Name == DiplomaticStatusDatatableElement.Peace)
        {
            // Clears the preparation flag for that empire; ProcessWarComponents then drops the
            // front once the two empires are no longer at war.
            this.prepareWar[e.OtherEmpire.Index] = false;
        }
    }

    /// <summary>
    /// When a system's new owner is an empire with a war front, that front recomputes which defense
    /// zones it uses.
    /// </summary>
    private void Galaxy_StarSystemOwnerChanged(object sender, CollectionChangeAction action, StarSystem system)
    {
        if (null != system.Empire && system.Empire != this.Empire && null != this.onGoingWar[system.Empire.Index])
        {
            this.onGoingWar[system.Empire.Index].UpdateUnderWarDefenseZone(this.defenseZones);
        }
    }

    /// <summary>
    /// Returns a uniformly random entry; the list must not be empty, because Random.Range(0, 0)
    /// returns 0 and indexing would fail.
    /// </summary>
    protected virtual ShipDesign ChooseShipDesign(List<ShipDesign> constructibleShipDesigns, float wantedMP, float wantedInvasionMP)
    {
        return constructibleShipDesigns[UnityEngine.Random.Range(0, constructibleShipDesigns.Count)];
    }



    /// <summary>
    /// Balances military and invasion power between zones each turn. It gathers commandos and
    /// attacks, orders zones, creates commandos requested on the blackboard, and updates every zone
    /// with current ratios. It then files requisition requests that move surplus from over-supplied
    /// zones to short ones, in two passes: military, then invasion.
    /// </summary>
    private void ComputeDefenseAI()
    {
        // Both lists are rebuilt from the zones, so they mirror zone state rather than carrying
        // anything over between turns.
        this.commandos.Clear();
        this.attacks.Clear();
        for (int index = 0; index < this.defenseZones.Count; index++)
        {
            if (0 < this.defenseZones[index].Commandos.Count)
            {
                this.commandos.AddRange(this.defenseZones[index].Commandos);
            }
            if (0 < this.defenseZones[index].Attacks.Count)
            {
                this.attacks.AddRange(this.defenseZones[index].Attacks);
            }
        }
        // Zones needing interception come first, ordered by descending threat; zoneWithNeed below
        // inherits this order, so those zones are served first.
        this.defenseZones.Sort(delegate(DefenseZone left, DefenseZone right)
        {
            if (left.NeedInterception && right.NeedInterception)
            {
                return -1 * left.Threat.CompareTo(right.Threat);
            }
            else if (left.NeedInterception)
            {
                return -1;
            }
            return 1;
        });
        // Each parameter of the popped CommandoNeedAlert is a destination; a commando already
        // heading there is reused, otherwise one is created in the zone FindCommandoDefenseZone
        // picks.
        if (this.Parent.AIBlackboard.ContainsKey(AI_Master.Message.CommandoNeedAlert))
        {
            AIMessage message = this.Parent.AIBlackboard.PopMessage(AI_Master.Message.CommandoNeedAlert) as AIMessage;
            for (uint index = 0; index < message.GetParametersCount(); index++)
            {
                StarSystem destination = message.GetParameter(index) as StarSystem;
                Commando commando = this.commandos.Find(delegate(Commando target)
                {
                    return target.GarnisonRalliementPoint == destination;
                });
                if (null == commando)
                {
                    // Destinations for which no zone can be found are skipped, and no commando is
                    // created for them.
                    DefenseZone defenseZone = this.FindCommandoDefenseZone(destination);
                    if (null == defenseZone)
                    {
                        continue;
                    }
                    commando = new Commando(this.Empire, defenseZone, destination);
                    defenseZone.Commandos.Add(commando);
                    this.commandos.Add(commando);
                }
            }
        }


        List<DefenseZone> zoneWithNeed = new List<DefenseZone>();
        List<DefenseZone> zoneWithOverflow = new List<DefenseZone>();

        this.overallDefensePointNeededMilitaryPower = 0;

        #region Defense Need

        // Update runs after WantedMilitaryPower is reset and the current war flag and ratios are
        // pushed in, so the zone recomputes its wants from fresh inputs.
        for (int index = 0; index < this.defenseZones.Count; index++)
        {
            this.defenseZones[index].WantedMilitaryPower = 0;
            this.defenseZones[index].IsAtWars = this.IsAtWars;
            this.defenseZones[index].MPPerCP = this.mpPerCP;
            this.defenseZones[index].IPPerCP = this.ipPerCP;
            this.defenseZones[index].Update();
            // A net figure: zones with surplus subtract from it, so it can be negative.
            this.overallDefensePointNeededMilitaryPower += this.defenseZones[index].WantedMilitaryPower - this.defenseZones[index].OverallMilitaryPower;
            // A zone whose wanted power exactly equals what it has counts as overflow here, unlike
            // the invasion pass.
            if (this.defenseZones[index].WantedMilitaryPower > this.defenseZones[index].OverallMilitaryPower)
            {
                zoneWithNeed.Add(this.defenseZones[index]);
            }
            else
            {
                zoneWithOverflow.Add(this.defenseZones[index]);
            }
        }

        // Example: overflow zones A (+50) and B (+20), needing zones X (30) then Y (40). X takes
        // 30 from A, and Y takes A's remaining 20 and then B's 20. That gives three requests.
        float overFlowMP = 0f;
        if (0 < zoneWithOverflow.Count)
        {
            overFlowMP = zoneWithOverflow[0].OverallMilitaryPower - zoneWithOverflow[0].WantedMilitaryPower;
            for (int index = 0; index < zoneWithNeed.Count; index++)
            {
                float need = zoneWithNeed[index].WantedMilitaryPower - zoneWithNeed[index].OverallMilitaryPower;

                while (0 < zoneWithOverflow.Count && 0 < need)
                {
                    // Drops overflow zones whose surplus is used up, or was zero from the start,
                    // and loads the next zone's surplus.
                    while (0 >= overFlowMP && 0 < zoneWithOverflow.Count)
                    {
                        zoneWithOverflow.RemoveAt(0);
                        if (0 < zoneWithOverflow.Count)
                        {
                            overFlowMP = zoneWithOverflow[0].OverallMilitaryPower - zoneWithOverflow[0].WantedMilitaryPower;
                        }
                        else
                        {
                            break;
                        }
                    }
                    if (0 < overFlowMP)
                    {

                        // For a transfer of 30, the request allows moving between 15 and 60 power
                        // toward the needing zone, at priority 0.5.
                        float trans = Mathf.Min(need, overFlowMP);
                        DefenseZone.RequisitionRequest request = new DefenseZone.RequisitionRequest();
                        request.DefensePercentAfterRequisition = 1.2f;
                        request.Priority = 0.5f;
                        request.RequisitionGarnision = zoneWithNeed[index];
                        request.RequisitionMax = trans * 2;
                        request.RequisitionMin = trans * 0.5f;
                        zoneWithOverflow[0].AddRequisitionRequest(request);

                        overFlowMP -= trans;
                        need -= trans;
                    }
                }
            }
        }
        #endregion
        #region Invasion Need
        {
            // The invasion pass reuses both lists and redoes the split using invasion power.
            zoneWithNeed.Clear();
            zoneWithOverflow.Clear();
            this.overallDefensePointNeededInvasionPower = 0;
            for (int index = 0; index < this.defenseZones.Count; index++)
            {
                float forceNeed = this.defenseZones[index].WantedInvasionPower - this.defenseZones[index].OverallInvasionMilitaryPower;

                this.overallDefensePointNeededInvasionPower += forceNeed;
                // Zones with exactly zero invasion gap join neither list.
                if (forceNeed > 0f)
                {
                    zoneWithNeed.Add(this.defenseZones[index]);
                }
                else if (forceNeed < 0)
                {
                    zoneWithOverflow.Add(this.defenseZones[index]);
                }
            }

            overFlowMP = 0f;
            if (0 < zoneWithOverflow.Count)
            {
                overFlowMP = zoneWithOverflow[0].OverallInvasionMilitaryPower - zoneWithOverflow[0].WantedInvasionPower;
                for (int attackIndex = 0; attackIndex < zoneWithNeed.Count; ++attackIndex)
                {
                    float invasionNeed = zoneWithNeed[attackIndex].WantedInvasionPower - zoneWithNeed[attackIndex].OverallInvasionMilitaryPower;

                    while (0 < zoneWithOverflow.Count && 0 < invasionNeed)
                    {
                        while (0 >= overFlowMP && 0 < zoneWithOverflow.Count)
                        {
                            zoneWithOverflow.RemoveAt(0);
                            if (0 < zoneWithOverflow.Count)
                            {
                                overFlowMP = zoneWithOverflow[0].OverallInvasionMilitaryPower - zoneWithOverflow[0].WantedInvasionPower;
                            }
                            else
                            {
                                break;
                            }
                        }
                        if (0 < overFlowMP)
                        {

                            // Invasion requests have priority 1, no minimum, and at most twice the
                            // transfer; for example, 25 allows up to 50.
                            float invasionTrans = Mathf.Min(invasionNeed, overFlowMP);
                            DefenseZone.RequisitionRequest request = new DefenseZone.RequisitionRequest();
                            request.DefensePercentAfterRequisition = 1f;
                            request.Priority = 1f;
                            request.RequisitionGarnision = zoneWithNeed[attackIndex];
                            request.RequisitionMax = invasionTrans * 2;
                            request.RequisitionMin = 0;
                            request.Invasion = true;
                            zoneWithOverflow[0].AddRequisitionRequest(request);

                            overFlowMP -= invasionTrans;
                            invasionNeed -= invasionTrans;
                        }
                    }

                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Picks the zone for a commando or idle fleet. For an owned system, it returns the zone of
    /// that system's interception when one exists, even if that zone is null. Otherwise it returns
    /// the zone whose rally point is nearest by path distance. It returns null for a null
    /// destination or when no zone has a rally point.
    /// </summary>
    private DefenseZone FindCommandoDefenseZone(StarSystem destination)
    {
        if (null == destination)
        {
            return null;
        }
        if (destination.Empire == this.Empire)
        {
            Predicate<Interception> predicate = delegate(Interception match)
            {
                return match.GarnisonRalliementPoint == destination;
            };
            Interception interception = this.interceptions.Find(predicate);
            if (null != interception)
            {
                return interception.DefenseZone;
            }
        }
        IPathFindingService pathFindingService = _Services.GetService<IPathFindingService>();
        float distance = float.MaxValue;
        DefenseZone result = null;
        for (int index = 0; index < this.defenseZones.Count; index++)
        {
            if (null == this.defenseZones[index].GarnisonRalliementPoint)
            {
                continue;
            }
            // Strict comparison keeps the earlier zone on equal distances.
            float distanceTmp = pathFindingService.GetDistance(destination, this.defenseZones[index].GarnisonRalliementPoint);
            if (distance > distanceTmp)
            {
                distance = distanceTmp;
                result = this.defenseZones[index];
            }
        }
        return result;
    }
    /// <summary>
    /// Cleans up fleets each turn. Empty fleets are disbanded. Tagged orbiting fleets without an
    /// agent are re-offered to zones and war fronts, and stripped of tags if nobody takes them.
    /// Untagged orbiting fleets join the nearest zone unless they hold colonizer or scout ships,
    /// which are disbanded.
    /// </summary>
    private void DisbandAvailableFleets()
    {
        Module colonizeModule = _Datatables.GetDatatable<ModuleDatatable>().GetValue("ModuleColonization");
        // Caches per design whether its ships may be regrouped (true) or force the fleet to be
        // disbanded (false), so each design's modules are scanned once per call.
        Dictionary<ShipDesign, bool> designToDisband = new Dictionary<ShipDesign, bool>();

        for (int index = 0; index < this.Empire.DepartmentOfDefense.Fleets.Count; index++)
        {
            Fleet fleet = this.Empire.DepartmentOfDefense.Fleets[index];

            if (null == fleet)
            {
                continue;
            }
            // A fleet with no ships is disbanded straight away.
            if (null == fleet.Ships || 0 == fleet.Ships.Length)
            {
                this.defense.OrderDisbandFleet(fleet);
            }
            else
            {
                // A tagged fleet in orbit with no agent may have lost its owner; clearing the
                // fleet's and its ships' tags when nobody accepts it lets the next check treat it
                // as idle.
                if (null != fleet.Orbit && null == fleet.FleetAgent && !fleet.Tags.IsNullOrEmpty)
                {
                    bool found = false;
                    for (int defenseZoneIndex = 0; defenseZoneIndex < this.defenseZones.Count; defenseZoneIndex++)
                    {
                        if (this.defenseZones[defenseZoneIndex].AssignFleet(fleet))
                        {
                            found = true;
                            break;
                        }
                    }
                    for (int warIndex = 0; warIndex < this.onGoingWar.Length; ++warIndex)
                    {
                        if (null != this.onGoingWar[warIndex] && this.onGoingWar[warIndex].FleetAdded(fleet))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found)
                    {
                        continue;
                    }
                    fleet.Tags.Clear();
                    for (int shipIndex = 0; shipIndex < fleet.Ships.Length; ++shipIndex)
                    {
                        if (null != fleet.Ships[shipIndex])
                        {
                            fleet.Ships[shipIndex].Tags.Clear();
                        }
                    }
                }
                // Reached both by fleets that were never tagged and by fleets just stripped above.
                if (null != fleet.Orbit && fleet.Tags.IsNullOrEmpty)
                {

                    bool disbanable = true;
                    for (int shipIndex = 0; shipIndex < fleet.Ships.Length; ++shipIndex)
                    {
                        if (null != fleet.Ships[shipIndex])
                        {
                            if (designToDisband.ContainsKey(fleet.Ships[shipIndex].ShipDesign))
                            {
                                disbanable &= designToDisband[fleet.Ships[shipIndex].ShipDesign];
                                if (!disbanable)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                // Any colonization or scout module marks the design, and thus the
                                // whole fleet, for disbanding.
                                if (fleet.Ships[shipIndex].ShipDesign.Modules.ContainsKey(colonizeModule))
                                {
                                    designToDisband.Add(fleet.Ships[shipIndex].ShipDesign, false);
                                    disbanable = false;
                                    break;
                                }
                                else
                                {
                                    bool found = false;
                                    foreach (KeyValuePair<Module, int> moduleCount in fleet.Ships[shipIndex].ShipDesign.Modules)
                                    {
                                        if (moduleCount.Key.Category == "SupportModuleScout")
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                    if (found)
                                    {
                                        designToDisband.Add(fleet.Ships[shipIndex].ShipDesign, false);
                                        disbanable = false;
                                        break;
                                    }
                                }
                                // Designs without those modules are cached as regroupable.
                                designToDisband.Add(fleet.Ships[shipIndex].ShipDesign, true);
                            }
                        }
                    }
                    if (disbanable)
                    {
                        DefenseZone defenseZone = this.FindCommandoDefenseZone(fleet.Orbit);
                        // For our own systems the fleet takes the tag of the matching
                        // interception; elsewhere it takes the zone tag.
                        if (null != defenseZone && fleet.Orbit.Empire == this.Empire)
                        {
                            for (int index2 = 0; index2 < defenseZone.Interceptions.Count; index2++)
                            {
                                if (defenseZone.Interceptions[index2].GarnisonRalliementPoint == fleet.Orbit)
                                {
                                    fleet.Tags.AddTag(defenseZone.Interceptions[index2].Tag);
                                    break;
                                }
                            }
                        }
                        else if (null != defenseZone)
                        {
                            fleet.Tags.AddTag(defenseZone.Tag);
                        }
                        // An idle fleet with no reachable zone is disbanded rather than left in
                        // orbit.
                        if (null != defenseZone)
                        {
                            defenseZone.AssignFleet(fleet);
                        }
                        else
                        {
                            this.Empire.DepartmentOfDefense.OrderDisbandFleet(fleet);
                        }
                    }
                    else
                    {
                        this.Empire.DepartmentOfDefense.OrderDisbandFleet(fleet);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ticks zones in their current list order, which ComputeDefenseAI sorted.
    /// </summary>
    private void TickDefenseZone()
    {
        for (int index = 0; index < this.defenseZones.Count; ++index)
        {
            this.defenseZones[index].Tick();
        }
    }
    #region Empire threat evaluation

    /// <summary>
    /// Sets each other empire's threat multiplier and measures its unplaceable fleet power.
    /// Preparing war overrides attitude. A missing attitude gives the default factor. When this
    /// empire is pirates, every other empire with an attitude gets a fixed 1.5. Otherwise the
    /// attitude's ThreatPower is used.
    /// </summary>
    private void EmpireThreatEvaluation()
    {
        for (int index = 0; index < this.threatPowerByEmpire.Length; ++index)
        {
            if (index == this.Empire.Index)
            {
                this.threatPowerByEmpire[index] = 0f;
                continue;
            }
            Empire otherEmpire = this.gameService.Game.Galaxy.Empires[index];
			// Reset here because the fleet loop below accumulates into it.
			this.nonLocalizedFleetByEmpire[otherEmpire.Index] = 0f;
			if (this.prepareWar[otherEmpire.Index])
			{
				// When preparing war, a constant threat factor is used regardless of the other empire's strength.
				this.threatPowerByEmpire[otherEmpire.Index] = this.threatPowerPrepareWar;
			}
			else
			{
				AI_Empire ai = this.Empire.EmpireAI as AI_Empire;
				Diagnostics.Assert(null != ai);
				AttitudeDatatableElement attitude = ai.AttitudeLayer.GetAttitudeTowards(otherEmpire);
				if (null == attitude)
				{
					this.threatPowerByEmpire[index] = this.threatPowerDefault;
				}
				else if (this.Empire.EmpirePlayerType == Empire.PlayerType.Pirates)
				{
					this.threatPowerByEmpire[index] = 1.5f;
				}
				else
				{
					this.threatPowerByEmpire[index] = attitude.ThreatPower;
				}
			}
			// Counts fleets in orbit at systems the alliance has not explored, and fleets in
			// motion whose path ends at such a system.
			for (int fleetIndex = 0; fleetIndex < otherEmpire.DepartmentOfDefense.Fleets.Count; fleetIndex++)
			{
				if (null != otherEmpire.DepartmentOfDefense.Fleets[fleetIndex])
				{
					if (null != otherEmpire.DepartmentOfDefense.Fleets[fleetIndex].Orbit)
					{
						if (!otherEmpire.DepartmentOfDefense.Fleets[fleetIndex].Orbit.ExplorationBits.AnyOn((BitField.Flag)this.Empire.AllianceBits.Bits))
						{
							this.nonLocalizedFleetByEmpire[otherEmpire.Index] += otherEmpire.DepartmentOfDefense.Fleets[fleetIndex].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
						}
					}
					else if (null != otherEmpire.DepartmentOfDefense.Fleets[fleetIndex].Path && null != otherEmpire.DepartmentOfDefense.Fleets[fleetIndex].Path.CurrentMovement && !otherEmpire.DepartmentOfDefense.Fleets[fleetIndex].Path.End.ExplorationBits.AnyOn((BitField.Flag)this.Empire.AllianceBits.Bits))
					{
						this.nonLocalizedFleetByEmpire[otherEmpire.Index] += otherEmpire.DepartmentOfDefense.Fleets[fleetIndex].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
					}
				}
			}
        }
    }

    #endregion

    #region Defend Spot Feature

    /// <summary>
    /// Refreshes system threat and then checks whether the current zones still cover the owned
    /// systems. A rebuild happens when a zone's rally system changed owner, a zone holds an
    /// interception no longer in the list, or an interception could not be attached to a zone next
    /// to it. After a rebuild, war fronts and commandos are re-linked to the new zones.
    /// </summary>
    private IEnumerator EmpireDefendSpotEvaluation()
    {

        yield return this.ComputeSystemsThreat();

        // A copy, because ValidateCurrentDefendPoints removes each interception it finds already
        // placed.
        List<Interception> defendList = new List<Interception>(this.interceptions);

        this.overallDefensePointsThreat = 0f;
        bool needRecompute = this.ValidateCurrentDefendPoints(defendList);

        if (needRecompute)
        {
            // Reset because validation may have summed part of the zones before asking for a
            // rebuild; FilterDefendPoints sums them again.
            this.overallDefensePointsThreat = 0f;
            this.FilterDefendPoints();
            for (int index = 0; index < this.onGoingWar.Length; ++index)
            {
                if (null != this.onGoingWar[index])
                {
                    this.onGoingWar[index].UpdateUnderWarDefenseZone(this.defenseZones);
                }
            }
            for (int index = 0; index < this.commandos.Count; ++index)
            {
                DefenseZone defenseZone = this.FindCommandoDefenseZone(this.commandos[index].GarnisonRalliementPoint);
                this.commandos[index].DefenseZone = defenseZone;
            }

        }
    }

    /// <summary>
    /// Writes a threat value for this empire into each system's AI settings in five passes. First,
    /// the threat of fleets at each system. Second, moving fleets are added at their destinations.
    /// Third, owned systems take the highest threat among owned neighbours. Fourth, explored
    /// unowned systems take the highest distance-scaled threat among their other explored,
    /// non-owned neighbours. Fifth, owned systems take the highest distance-scaled threat among
    /// non-owned neighbours.
    /// </summary>
    private IEnumerator ComputeSystemsThreat()
    {

        float systemThreat = 0f;
        AIStarSystemSettings systemSettings = null;
        AIStarSystemSettings neighbourSettings = null;
        StarSystem currentSystem = null;
        // Read once for the neutral-zone pass; the backward pass reads the property again for each
        // neighbour.
        float empireSpeed = this.Empire.GetPropertyValue(SimulationObjectProperties.Speed);

        for (int systemIndex = 0; systemIndex < this.Empire.Galaxy.StarSystems.Length; ++systemIndex)
        {
            currentSystem = this.Empire.Galaxy.StarSystems[systemIndex];

            systemThreat = this.ComputeFleetThreat(currentSystem);


            // Explored systems owned by someone keep their fleet threat, and a foreign owner adds
            // its hidden fleets. Unexplored or unowned systems instead get the flat neutral value,
            // which replaces the fleet threat.
            if (currentSystem.ExplorationBits.AnyOn((BitField.Flag)this.Empire.AllianceBits.Bits) && null != currentSystem.Empire )
            {
				if (this.Empire != currentSystem.Empire)
				{
					// Example: 200 power of hidden fleets × factor 0.1 adds 20 to the threat of
					// fleets already present.
					systemThreat += this.nonLocalizedFleetByEmpire[currentSystem.Empire.Index] * this.threatPowerByEmpire[currentSystem.Empire.Index];
				}
            }
            else
            {
				systemThreat = this.neutralSystemThreats;

            }
            systemSettings = currentSystem.GetAISettings(this.Empire);
            systemSettings.ThreatsByEmpire[this.Empire.Index] = systemThreat;
        }
        yield return null;
        Empire otherEmpire = null;
        // Only fleets with no orbit and an active movement count; their power, scaled by the
        // owner's factor, lands on the explored system where the current movement ends.
        for (int empireIndex = 0; empireIndex < this.Empire.Galaxy.Empires.Length; ++empireIndex)
        {
            if (empireIndex == this.Empire.Index)
            {
                continue;
            }
            otherEmpire = this.Empire.Galaxy.Empires[empireIndex];
            float empireThreatFactor = this.threatPowerByEmpire[otherEmpire.Index];

            for (int fleetIndex = 0; fleetIndex < otherEmpire.DepartmentOfDefense.Fleets.Count; fleetIndex++)
            {
                if (null == otherEmpire.DepartmentOfDefense.Fleets[fleetIndex] || null != otherEmpire.DepartmentOfDefense.Fleets[fleetIndex].Orbit)
                {
                    continue;
                }
                if (null == otherEmpire.DepartmentOfDefense.Fleets[fleetIndex].Path || null == otherEmpire.DepartmentOfDefense.Fleets[fleetIndex].Path.CurrentMovement)
                {
                    continue;
                }
                currentSystem = otherEmpire.DepartmentOfDefense.Fleets[fleetIndex].Path.CurrentMovement.End;
                if (currentSystem.ExplorationBits.AnyOn((BitField.Flag)this.Empire.AllianceBits.Bits))
                {
                    systemSettings = currentSystem.GetAISettings(this.Empire);

                    systemSettings.ThreatsByEmpire[this.Empire.Index] += otherEmpire.DepartmentOfDefense.Fleets[fleetIndex].GetPropertyValue(SimulationObjectProperties.MilitaryPower) * empireThreatFactor;
                }


            }
        }
        yield return null;

        //Forward computing
        float forwardThreat = 0f;
        for (int index = 0; index < this.interceptions.Count; ++index)
        {
            currentSystem = this.interceptions[index].GarnisonRalliementPoint;
            // This reads the threat of the system being processed; the value is replaced by the
            // neighbour maximum only when a neighbour is higher.
            systemSettings = currentSystem.GetAISettings(this.Empire);
            systemThreat = systemSettings.ThreatsByEmpire[this.Empire.Index];
            forwardThreat = 0f;
            // Only neighbours owned by this empire feed the forward pass. Values are updated in
            // place, so a system processed later can pick up a neighbour's already raised threat.
            for (int neighbourIndex = 0; neighbourIndex < systemSettings.Neighbours.Count; neighbourIndex++)
            {
                if (systemSettings.Neighbours[neighbourIndex].Empire != this.Empire)
                {
                    continue;
                }
                neighbourSettings = systemSettings.Neighbours[neighbourIndex].GetAISettings(this.Empire);
                forwardThreat = neighbourSettings.ThreatsByEmpire[this.Empire.Index];


                if (systemThreat < forwardThreat)
                {
                    systemThreat = forwardThreat;
                }
            }
            systemSettings.ThreatsByEmpire[this.Empire.Index] = systemThreat;
        }
        yield return null;

        //Compute system threat on neutral zone
        for (int systemIndex = 0; systemIndex < this.Empire.Galaxy.StarSystems.Length; ++systemIndex)
        {
            // Only explored systems that nobody owns are handled in this pass.
            currentSystem = this.Empire.Galaxy.StarSystems[systemIndex];
            if (null != currentSystem.Empire )
            {
                continue;
            }
            if (!currentSystem.ExplorationBits.AnyOn((BitField.Flag)this.Empire.AllianceBits.Bits))
            {
                continue;
            }
            systemSettings = currentSystem.GetAISettings(this.Empire);
            systemThreat = systemSettings.ThreatsByEmpire[this.Empire.Index];



            for (int neighbourIndex = 0; neighbourIndex < systemSettings.Neighbours.Count; ++neighbourIndex)
            {
                if (!systemSettings.Neighbours[neighbourIndex].ExplorationBits.AnyOn((BitField.Flag)this.Empire.AllianceBits.Bits))
                {
                    continue;
                }
                if (systemSettings.Neighbours[neighbourIndex].Empire == this.Empire)
                {
                    continue;
                }
                neighbourSettings = systemSettings.Neighbours[neighbourIndex].GetAISettings(this.Empire);

                // Example with the default tables: path length 6 at speed 2 gives 3 turns, so
                // factor 0.75, and a neighbour threat of 40 counts as 30.
                int turnToReach = Mathf.CeilToInt(this.pathFindingService.FindPathLength(this.Empire, currentSystem, systemSettings.Neighbours[neighbourIndex], PathMethod.GameRules) / empireSpeed);
                // forwardThreat is read from neighbourSettings and scaled by distance.
                forwardThreat = neighbourSettings.ThreatsByEmpire[this.Empire.Index];
                forwardThreat *= this.ComputeDistanceThreatFactor(turnToReach);
                if (systemThreat < forwardThreat)
                {
                    systemThreat = forwardThreat;
                }
                // Yields once per neighbour to spread path-length queries across frames.
                yield return null;
            }
            systemSettings.ThreatsByEmpire[this.Empire.Index] = systemThreat;
        }

        //Backward propagation
        for (int index = 0; index < this.interceptions.Count; ++index)
        {
            currentSystem = this.interceptions[index].GarnisonRalliementPoint;
            // As in the forward pass, this starts from the threat of the system being processed.
            systemSettings = currentSystem.GetAISettings(this.Empire);
            systemThreat = systemSettings.ThreatsByEmpire[this.Empire.Index];
            forwardThreat = 0f;
            for (int neighbourIndex = 0; neighbourIndex < systemSettings.Neighbours.Count; neighbourIndex++)
            {
                // The backward pass looks only at neighbours this empire does not own, including
                // unowned ones raised in the previous pass.
                if (systemSettings.Neighbours[neighbourIndex].Empire == this.Empire)
                {
                    continue;
                }

                neighbourSettings = systemSettings.Neighbours[neighbourIndex].GetAISettings(this.Empire);
                forwardThreat = neighbourSettings.ThreatsByEmpire[this.Empire.Index];

                int turnToReach = Mathf.CeilToInt(this.pathFindingService.FindPathLength(this.Empire, currentSystem, systemSettings.Neighbours[neighbourIndex], PathMethod.GameRules) / this.Empire.GetPropertyValue(SimulationObjectProperties.Speed));
                forwardThreat *= this.ComputeDistanceThreatFactor(turnToReach);


                if (systemThreat < forwardThreat)
                {
                    systemThreat = forwardThreat;
                }
                yield return null;
            }
            systemSettings.ThreatsByEmpire[this.Empire.Index] = systemThreat;
        }

    }



    /// <summary>
    /// Sums the power of every foreign fleet in orbit, each multiplied by its owner's factor; for
    /// example, 100 power at factor 1.5 gives 150. This empire's own fleets are skipped.
    /// </summary>
    private float ComputeFleetThreat(StarSystem orbit)
    {
        float threat = 0f;

        for (int index = 0; index < orbit.OrbitingFleets.Count; ++index)
        {
            Fleet fleet = orbit.OrbitingFleets[index];
            if (fleet.Empire == this.Empire)
            {
                continue;
            }
            float friendlyFleetThreat = fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
            friendlyFleetThreat *= this.threatPowerByEmpire[fleet.Empire.Index];
            threat += friendlyFleetThreat;
        }
        return threat;
    }

    /// <summary>
    /// Estimates one owned system's threat and stores it in that system's AI settings. Unexplored
    /// or unowned neighbours each add neutralSystemThreats to a floor. A foreign neighbour
    /// contributes its owner's hidden fleets, plus fleets at or heading to that neighbour, scaled
    /// by threat factor and distance. With allowRecursivity, unowned neighbours are evaluated one
    /// level deep.
    /// </summary>
    private float ComputeSystemThreat(StarSystem ownedStarSystem, bool allowRecursivity)
    {
        float neutralSystemThreat = 0f;
        float systemThreat = 0f;
        // Unlike ComputeFleetThreat, fleets of this empire are included, scaled by its own factor,
        // which is 0.
        for (int index = 0; index < ownedStarSystem.OrbitingFleets.Count; ++index)
        {
            Fleet fleet = ownedStarSystem.OrbitingFleets[index];
            float friendlyFleetThreat = fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
            friendlyFleetThreat *= this.threatPowerByEmpire[fleet.Empire.Index];
            systemThreat += friendlyFleetThreat;
        }

        AIStarSystemSettings AIsettings = ownedStarSystem.GetAISettings(this.Empire);
        for (int index = 0; index < AIsettings.Neighbours.Count; index++)
        {
            if (!AIsettings.Neighbours[index].ExplorationBits.AnyOn((BitField.Flag)this.Empire.AllianceBits.Bits))
            {
                neutralSystemThreat += this.neutralSystemThreats;
            }
            else if (AIsettings.Neighbours[index].Empire == this.Empire)
            {
                float neighbourThreat = 0f;
                for (int subIndex = 0; subIndex < ownedStarSystem.OrbitingFleets.Count; ++subIndex)
                {
                    Fleet fleet = ownedStarSystem.OrbitingFleets[subIndex];
                    float friendlyFleetThreat = fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
                    friendlyFleetThreat *= this.threatPowerByEmpire[fleet.Empire.Index];
                    neighbourThreat += friendlyFleetThreat;
                }

                if (systemThreat < neighbourThreat)
                {
                    systemThreat = neighbourThreat;
                }
            }
            else if (null != AIsettings.Neighbours[index].Empire) 
            {
                // The enemy figure starts from that empire's unplaceable fleet power and grows
                // only when the neighbour is explored.
                Empire enemyEmpire = AIsettings.Neighbours[index].Empire;

                float enemyFleetThreat = this.nonLocalizedFleetByEmpire[enemyEmpire.Index];

                if (AIsettings.Neighbours[index].ExplorationBits.AnyOn((BitField.Flag)this.Empire.AllianceBits.Bits))
                {
                    for (int subIndex = 0; subIndex < enemyEmpire.DepartmentOfDefense.Fleets.Count; subIndex++)
                    {
                        if (null != enemyEmpire.DepartmentOfDefense.Fleets[subIndex])
                        {
                            if (AIsettings.Neighbours[index] == enemyEmpire.DepartmentOfDefense.Fleets[subIndex].Orbit)
                            {
                                enemyFleetThreat += enemyEmpire.DepartmentOfDefense.Fleets[subIndex].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
                            }
                            else if (null == enemyEmpire.DepartmentOfDefense.Fleets[subIndex].Orbit && null != enemyEmpire.DepartmentOfDefense.Fleets[subIndex].Path && null != enemyEmpire.DepartmentOfDefense.Fleets[subIndex].Path.CurrentMovement && AIsettings.Neighbours[index] == enemyEmpire.DepartmentOfDefense.Fleets[subIndex].Path.CurrentMovement.End)
                            {
                                enemyFleetThreat += enemyEmpire.DepartmentOfDefense.Fleets[subIndex].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
                            }
                        }
                    }
                }
                enemyFleetThreat *= this.threatPowerByEmpire[AIsettings.Neighbours[index].Empire.Index];
                int turnToReach = Mathf.CeilToInt(this.pathFindingService.FindPathLength(this.Empire, ownedStarSystem, AIsettings.Neighbours[index], PathMethod.GameRules) / this.Empire.GetPropertyValue(SimulationObjectProperties.Speed));
                enemyFleetThreat *= this.ComputeDistanceThreatFactor(turnToReach);
                if (systemThreat < enemyFleetThreat)
                {
                    systemThreat = enemyFleetThreat;
                }

            }
            else
            {
                if (allowRecursivity)
                {
                    // The recursive call passes false, so recursion stops at one neighbour level.
                    float neighbourThreat = this.ComputeSystemThreat(AIsettings.Neighbours[index], false);
                    int turnToReach = Mathf.CeilToInt(this.pathFindingService.FindPathLength(this.Empire, ownedStarSystem, AIsettings.Neighbours[index], PathMethod.GameRules) / this.Empire.GetPropertyValue(SimulationObjectProperties.Speed));
                    neighbourThreat *= this.ComputeDistanceThreatFactor(turnToReach);
                    if (systemThreat < neighbourThreat)
                    {
                        systemThreat = neighbourThreat;
                    }
                }
                neutralSystemThreat += this.neutralSystemThreats;
            }

        }
        // Example: three unexplored neighbours at the default 1 give a floor of 3, so any lower
        // fleet-based threat is raised to 3.
        if (systemThreat < neutralSystemThreat)
        {
            systemThreat = neutralSystemThreat;
        }

        AIStarSystemSettings ownedStarSystemAIsettings = ownedStarSystem.GetAISettings(this.Empire);
        ownedStarSystemAIsettings.ThreatsByEmpire[this.Empire.Index] = systemThreat;
        return systemThreat;
    }

    /// <summary>
    /// Returns true when the zones must be rebuilt. Each zone's threat becomes the highest threat
    /// among its interceptions' systems, and zone threats are summed. Interceptions not yet in a
    /// zone are attached to a zone whose rally system is a neighbour, raising that zone's threat if
    /// needed. An empty zone list also returns true.
    /// </summary>
    private bool ValidateCurrentDefendPoints(List<Interception> defendList)
    {

        //First check if every defense zone has only star system that are still valid interception
        if (null != this.defenseZones && 0 < this.defenseZones.Count)
        {
            for (int index = 0; index < this.defenseZones.Count; index++)
            {
                DefenseZone currentDefenseZone = this.defenseZones[index];
                // A zone whose rally system is no longer owned by this empire invalidates the
                // whole layout.
                if (currentDefenseZone.GarnisonRalliementPoint.Empire != this.Empire)
                {
                    return true;
                }
                currentDefenseZone.Threat = 0f;

                for (int subindex = 0; subindex < currentDefenseZone.Interceptions.Count; subindex++)
                {
                    if (defendList.Contains(currentDefenseZone.Interceptions[subindex]))
                    {
                        defendList.Remove(currentDefenseZone.Interceptions[subindex]);
                        AIStarSystemSettings settings = currentDefenseZone.Interceptions[subindex].GarnisonRalliementPoint.GetAISettings(this.Empire);
                        if (currentDefenseZone.Threat < settings.ThreatsByEmpire[this.Empire.Index])
                        {
                            currentDefenseZone.Threat = settings.ThreatsByEmpire[this.Empire.Index];
                        }
                    }
                    else
                    {
                        // A zone holding an interception that is not in the current list means an
                        // owned system was lost, so a rebuild is required.
                        return true;
                    }
                }
                this.overallDefensePointsThreat += currentDefenseZone.Threat;
            }

        }
        else
        {
            return true;
        }

        if (0 < defendList.Count)
        {
            for (int index = 0; index < defendList.Count; index++)
            {
                bool found = false;
                AIStarSystemSettings settings = defendList[index].GarnisonRalliementPoint.GetAISettings(this.Empire);
                for (int neighboursIndex = 0; neighboursIndex < settings.Neighbours.Count; neighboursIndex++)
                {
                    for (int zoneIndex = 0; zoneIndex < this.defenseZones.Count; zoneIndex++)
                    {
                        if (this.defenseZones[zoneIndex].GarnisonRalliementPoint == settings.Neighbours[neighboursIndex])
                        {
                            found = true;
                            this.defenseZones[zoneIndex].AddInterception(defendList[index]);
                            // The running sum swaps the zone's old threat for the new one, keeping
                            // it consistent with the zone values.
                            if (this.defenseZones[zoneIndex].Threat < settings.ThreatsByEmpire[this.Empire.Index])
                            {
                                this.overallDefensePointsThreat -= this.defenseZones[zoneIndex].Threat;
                                this.defenseZones[zoneIndex].Threat = settings.ThreatsByEmpire[this.Empire.Index];
                                this.overallDefensePointsThreat += this.defenseZones[zoneIndex].Threat;

                            }
                            // Removing during iteration needs the index step back so the next
                            // element is not skipped.
                            defendList.RemoveAt(index);
                            index--;
                            break;
                        }
                    }
                    if (found)
                    {
                        break;
                    }

                }

            }
        }

        // Any interception left over had no neighbouring zone to join.
        return 0 != defendList.Count;
    }
    /// <summary>
    /// Rebuilds the zones greedily. Each interception is scored by its own threat plus its owned
    /// neighbours' threat and sorted high to low. Each not-yet-visited point becomes a zone's rally
    /// system and absorbs its unvisited neighbours, owned ones as interceptions, up to the cap. Old
    /// zones pass their state to a matching new zone and are disposed.
    /// </summary>
    private void FilterDefendPoints()
    {
        List<KeyValuePair<Interception, float>> sortedDefensePoints = new List<KeyValuePair<Interception, float>>();
        for (int index = 0; index < this.interceptions.Count; ++index)
        {
            AIStarSystemSettings settings = this.interceptions[index].GarnisonRalliementPoint.GetAISettings(this.Empire);
            float threat = settings.ThreatsByEmpire[this.Empire.Index];
            // Example: threat 10 with owned neighbours at 4 and 6 scores 20.
            for (int subIndex = 0; subIndex < settings.Neighbours.Count; subIndex++)
            {
                if (this.Empire.DepartmentOfTheInterior.StarSystems.Contains(settings.Neighbours[subIndex]))
                {
                    threat += settings.Neighbours[subIndex].GetAISettings(this.Empire).ThreatsByEmpire[this.Empire.Index];
                }
            }
            sortedDefensePoints.Add(new KeyValuePair<Interception, float>(this.interceptions[index], threat));
        }
        // Ties in the summed score go to the point whose own threat is higher.
        sortedDefensePoints.Sort(delegate(KeyValuePair<Interception, float> left, KeyValuePair<Interception, float> right)
        {
            int result = -1 * left.Value.CompareTo(right.Value);
            if (0 == result)
            {
                AIStarSystemSettings leftIASettings = left.Key.GarnisonRalliementPoint.GetAISettings(this.Empire);
                AIStarSystemSettings rightIASettings = right.Key.GarnisonRalliementPoint.GetAISettings(this.Empire);
                result = -1 * leftIASettings.ThreatsByEmpire[this.Empire.Index].CompareTo(rightIASettings.ThreatsByEmpire[this.Empire.Index]);
            }
            return result;
        });

        List<DefenseZone> newDefenseZone = new List<DefenseZone>();
        List<StarSystem> visitedStarSystem = new List<StarSystem>();
        List<Interception> zoneInterception = new List<Interception>();

        for (int index = 0; index < sortedDefensePoints.Count; ++index)
        {
            // A system already absorbed by a stronger zone is not used as a new rally point.
            if (visitedStarSystem.Contains(sortedDefensePoints[index].Key.GarnisonRalliementPoint))
            {
                continue;
            }

            zoneInterception.Add(sortedDefensePoints[index].Key);
            visitedStarSystem.Add(sortedDefensePoints[index].Key.GarnisonRalliementPoint);
            AIStarSystemSettings settings = sortedDefensePoints[index].Key.GarnisonRalliementPoint.GetAISettings(this.Empire);
            // Zone threat is the highest threat among the rally system and the neighbours it newly
            // absorbs; neighbours already visited do not count.
            float zoneThreat = settings.ThreatsByEmpire[this.Empire.Index];
            for (int neighboursIndex = 0; neighboursIndex < settings.Neighbours.Count; ++neighboursIndex)
            {
                float neighbourThreat;
                if (!visitedStarSystem.Contains(settings.Neighbours[neighboursIndex]))
                {
                    neighbourThreat = settings.Neighbours[neighboursIndex].GetAISettings(this.Empire).ThreatsByEmpire[this.Empire.Index];
                    if (zoneThreat < neighbourThreat)
                    {
                        zoneThreat = neighbourThreat;
                    }

                    // Non-owned neighbours are marked visited too, so they raise only the first
                    // zone's threat.
                    visitedStarSystem.Add(settings.Neighbours[neighboursIndex]);
                    if (settings.Neighbours[neighboursIndex].Empire == this.Empire)
                    {
                        Interception neighbour = this.FindInterception(settings.Neighbours[neighboursIndex]);
                        if (!zoneInterception.Contains(neighbour))
                        {
                            zoneInterception.Add(neighbour);
                        }
                    }
                }
                // The count includes the rally interception, so with a cap of 6 a zone holds at
                // most five owned neighbours besides it.
                if (zoneInterception.Count >= this.defenseZoneMaxInterceptions)
                {
                    break;
                }
            }

            DefenseZone newDefenseZ = new DefenseZone(this.Empire, sortedDefensePoints[index].Key.GarnisonRalliementPoint, zoneInterception, zoneThreat);
            newDefenseZone.Add(newDefenseZ);
            this.overallDefensePointsThreat += zoneThreat;
            zoneInterception.Clear();
        }

        //Try to find if an old defense zone match the new defense zone. If yes affect old defense zone value to the new one
        for (int index = 0; index < this.defenseZones.Count; index++)
        {

            // An old zone matches a new one that has the same rally system or contains the old
            // rally system's interception; only then is its state forwarded.
            Interception defenseZoneInterception = this.FindInterception(this.defenseZones[index].GarnisonRalliementPoint);
            DefenseZone match = newDefenseZone.Find(delegate(DefenseZone target)
            {
                return target.GarnisonRalliementPoint == this.defenseZones[index].GarnisonRalliementPoint || target.Interceptions.Contains(defenseZoneInterception);
            });
            if (null != match)
            {
                this.defenseZones[index].ForwardDefenseZone(match);
            }

            // Every old zone is disposed, matched or not, before the list is replaced.
            this.defenseZones[index].Dispose();
        }
        this.defenseZones.Clear();
        this.defenseZones.AddRange(newDefenseZone);
    }


    /// <summary>
    /// Returns the listed interception for a system, or a new Interception for it that is not added
    /// to this.interceptions.
    /// </summary>
    private Interception FindInterception(StarSystem starSystem)
    {
        for (int index = 0; index < this.interceptions.Count; ++index)
        {
            if (this.interceptions[index].GarnisonRalliementPoint == starSystem)
            {
                return this.interceptions[index];
            }
        }
        return new Interception(this.Empire, starSystem);
    }

    /// <summary>
    /// Returns the factor of the first threshold that is not below the turn count. With the
    /// defaults, 1 turn gives 1, 3 turns give 0.75 and 11 turns give 0, so threat that far away is
    /// ignored.
    /// </summary>
    private float ComputeDistanceThreatFactor(int turnsToReach)
    {
        for (int index = 0; index < this.distanceThresholds.Length; ++index)
        {
            if (turnsToReach <= this.distanceThresholds[index])
            {
                return this.distanceFactors[index];
            }
        }
        return 0;
    }


    /// <summary>
    /// Expects the reader on a "DefenseZones" element, then on "NewInterceptions". Loaded zones are
    /// appended, and the interception list is rebuilt from the zones' own interceptions plus the
    /// loose ones.
    /// </summary>
    private void ReadDefenseXml(XmlReader reader)
    {
        if (reader.Name == "DefenseZones")
        {
            reader.MoveToContent();
            if (!reader.IsEmptyElement)
            {
                reader.ReadStartElement("DefenseZones");
                // The interception list is cleared only when the zones element has content;
                // otherwise entries seeded by the constructor remain.
                this.interceptions.Clear();
                reader.MoveToContent();
                // ReadToNextSibling skips unexpected elements until the next "DefenseZone", and
                // the loop ends when none is left.
                while (reader.NodeType == XmlNodeType.Element && (reader.Name == "DefenseZone" || reader.ReadToNextSibling("DefenseZone")))
                {

                    // Built empty and then filled by ReadXml, so its rally point, interceptions
                    // and threat come from the save data.
                    DefenseZone defenseZone = new DefenseZone(this.Empire, null, null, 0);
                    defenseZone.ReadXml(reader);
                    this.defenseZones.Add(defenseZone);
                    this.interceptions.AddRange(defenseZone.Interceptions);
                    reader.MoveToContent();

                }
                reader.ReadEndElement();
            }
            else
            {
                reader.Skip();

            }
        }
        if (reader.Name == "NewInterceptions")
        {
            if (!reader.IsEmptyElement)
            {

                reader.MoveToContent();
                reader.ReadStartElement("NewInterceptions");
                reader.MoveToContent();
                while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Interception" || reader.ReadToNextSibling("Interception")))
                {
                    Interception interception = new Interception(this.Empire, null);
                    interception.ReadXml(reader);
                    this.interceptions.Add(interception);
                    reader.MoveToContent();
                }
                reader.ReadEndElement();
            }
            else
            {
                reader.Skip();

            }
        }
    }
    /// <summary>
    /// Interceptions that belong to a zone are written inside that zone, and only those without a
    /// zone go under "NewInterceptions". This matches how ReadDefenseXml reassembles the list.
    /// </summary>
    private void WriteDefenseXml(XmlWriter writer)
    {
        writer.WriteStartElement("DefenseZones");
        for (int index = 0; index < this.defenseZones.Count; index++)
        {
            this.defenseZones[index].WriteOuterXml(writer, null);
        }
        writer.WriteEndElement();


        writer.WriteStartElement("NewInterceptions");
        for (int index = 0; index < this.interceptions.Count; index++)
        {
            if (null == this.interceptions[index].DefenseZone)
            {
                this.interceptions[index].WriteOuterXml(writer, null);
            }
        }
        writer.WriteEndElement();
    }

    #endregion

    /// <summary>
    /// Keeps one war front per empire in step with diplomacy and preparation. A front is created
    /// when at war or preparing, disposed when neither holds, and updated otherwise. Finally every
    /// zone's requisitions are updated.
    /// </summary>
    private void ProcessWarComponents()
    {
        #region War Declaration

        this.IsAtWars = false;
        for (int index = 0; index < this.onGoingWar.Length; index++)
        {
            if (index == this.Empire.Index)
            {
                continue;
            }
            // Eliminated empires only have their preparation flag cleared.
            if (this.gameService.Game.Galaxy.Empires[index].IsEliminated)
            {
                this.prepareWar[index] = false;
                continue;
            }

            DiplomaticStatusDatatableElement otherStatus = this.Empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(this.gameService.Game.Galaxy.Empires[index]);
            // With no diplomatic status toward that empire, preparation is dropped and its front
            // is left as is.
            if (null == otherStatus)
            {
                this.prepareWar[index] = false;
                continue;
            }
            bool isAtWar = DiplomaticStatusDatatableElement.IsAtWar(otherStatus);

            if (null == this.onGoingWar[index])
            {
                if (isAtWar || this.prepareWar[index])
                {
                    // A prepared war starts the countdown from the registry value, while an
                    // already declared war uses -1.
                    int turnBeforeDeclareWar = this.turnBeforeDeclareWar;
                    if (isAtWar)
                    {
                        turnBeforeDeclareWar = -1;
                    }
                    this.onGoingWar[index] = new WarFront(this.Empire, this.gameService.Game.Galaxy.Empires[index], turnBeforeDeclareWar);
                    this.onGoingWar[index].MaxAttackPerZone = this.attackPerZone;
                    this.onGoingWar[index].UpdateUnderWarDefenseZone(this.defenseZones);
                    // Wars against a pirate status do not set IsAtWars.
                    if (DiplomaticStatusDatatableElement.Pirate != otherStatus.Name)
                    {
                        this.IsAtWars = true;
                    }
                }

            }
            else if (!isAtWar && !this.prepareWar[index])
            {
                // Neither at war nor preparing, so the front is disposed and the slot freed.
                this.onGoingWar[index].Dispose();
                this.onGoingWar[index] = null;
                this.prepareWar[index] = false;
            }
            else
            {
                if (DiplomaticStatusDatatableElement.Pirate != otherStatus.Name)
                {
                    this.IsAtWars = true;
                }
                // On the first run after construction or loading, existing fronts are re-linked to
                // the current zones.
                if (!this.isInitialized)
                {
                    this.onGoingWar[index].UpdateUnderWarDefenseZone(this.defenseZones);
                }
                // A front may attack only once war is actually declared; during preparation it
                // still updates its attacks.
                this.onGoingWar[index].CanAttack = isAtWar;
                this.onGoingWar[index].MaxAttackPerZone = this.attackPerZone;
                this.onGoingWar[index].UpdateAttacks();
                // Once the countdown reaches 0 without a declared war, a WarAcceptedAlert naming
                // the other empire is posted on every turn this holds.
                if (!this.onGoingWar[index].CanAttack && this.onGoingWar[index].TurnBeforeAttack <= 0)
                {
                    this.Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_Master.Message.WarAcceptedAlert, AIMessage.AIMessageType.Alert, 1, 1, this.onGoingWar[index].Other));
                }

                // After war is declared, the preparation flag is no longer needed.
                if (this.onGoingWar[index].CanAttack)
                {
                    this.prepareWar[index] = false;
                }
            }


        }
        #endregion


        this.isInitialized = true;
        for (int index = 0; index < this.defenseZones.Count; index++)
        {
            // Runs after war fronts have updated their attacks, so the requisitions see the
            // current fronts.
            this.defenseZones[index].UpdateRequisition();
        }
    }

    /// <summary>
    /// Ticks only existing fronts, in empire-index order.
    /// </summary>
    private void TickAttackFront()
    {
        for (int index = 0; index < this.onGoingWar.Length; index++)
        {
            if (null != this.onGoingWar[index])
            {
                this.onGoingWar[index].Tick();
            }
        }
    }


    /// <summary>
    /// Each existing front writes its own element; ReadWarXml takes that element's "Other"
    /// attribute as the empire index.
    /// </summary>
    private void WriteWarXml(XmlWriter writer)
    {
        writer.WriteStartElement("OnGoingWars");
        for (int index = 0; index < this.onGoingWar.Length; ++index)
        {
            if (null != this.onGoingWar[index])
            {
                this.onGoingWar[index].WriteXml(writer);
            }
        }
        writer.WriteEndElement();
    }

    /// <summary>
    /// Rebuilds fronts from "OnGoingWar" elements and returns whether the wars element was present.
    /// Each front starts with a countdown of -1 before ReadXml fills it. int.Parse throws if the
    /// "Other" attribute is missing or not a number.
    /// </summary>
    private bool ReadWarXml(XmlReader reader)
    {
        if (reader.Name == "OnGoingWars")
        {
            reader.MoveToContent();
            if (!reader.IsEmptyElement)
            {
                reader.ReadStartElement("OnGoingWars");
                reader.MoveToContent();
                while (reader.NodeType == XmlNodeType.Element && (reader.Name == "OnGoingWar" || reader.ReadToNextSibling("OnGoingWar")))
                {
                    int index = int.Parse(reader.GetAttribute("Other"));
                    Empire empire = this.Empire.Galaxy.Empires[index];
                    WarFront warSettings = new WarFront(this.Empire, empire, -1);
                    warSettings.ReadXml(reader);
                    warSettings.MaxAttackPerZone = this.attackPerZone;
                    this.onGoingWar[index] = warSettings;
                    // Called after the front is stored, with the zones ReadDefenseXml has already
                    // loaded.
                    warSettings.PostDeserialize(this.defenseZones);
                    // Setting the flag keeps ProcessWarComponents from disposing a loaded front
                    // before the diplomatic status is checked again.
                    prepareWar[index] = true;

                    reader.MoveToContent();
                }
                reader.ReadEndElement();
            }
            else
            {
                reader.Skip();

            }
            return true;
        }
        return false;
    }
    #endregion
}
