/*
 * Manages an empire's heroes: those it owns, the few on offer for recruitment, and a static pool
 * shared by every instance from which recruits are drawn. Public Order methods check a request and
 * post a named order through the PlayerController. The processors registered in Bind then apply
 * the order: they pay through the treasury, move heroes between the lists and the pool, and raise
 * collection events. EndTurn grants experience, lowers fatigue and counts turns toward a new
 * recruit, using a variant picked once in the constructor. ReadXml and WriteXml save both lists,
 * and one department also saves the shared pool and clone counters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using UnityEngine;

/// <summary>
/// Instances share static state. Each constructor empties the shared Pool, so building a department
/// after others have drawn heroes takes away the pool those others draw from.
/// </summary>
public class DepartmentOfEducation : Agency, System.Xml.Serialization.IXmlSerializable
{
    #region Const

    // Registry path 
    private const string DepartmentOfEducationRegistryPath = "/Game/Empire/Agencies/DepartmentOfEducation/";

    private const string EndlessHeroName = "";

    #endregion

    #region Fields

    /// <summary>
    /// Cap on HeroesToRecruit. EndTurn stops counting turns and drawing once the list holds this
    /// many, and InitializeHeroesPools and RefreshHeroesToRecruitList fill the list up to it. The
    /// constructor passes this field as an out argument to the registry lookup, so the initial 3
    /// does not outlive construction.
    /// </summary>
    private uint maxHeroesToRecruitmentPool = 3;
    /// <summary>
    /// Copied into a hero's TurnBeforeLeave when HeroInjured runs.
    /// </summary>
    private int recoveredHeroTurnBeforeLeave;
    /// <summary>
    /// Counts of hired non-clone heroes and of clones. Hiring, cloning and loading raise them,
    /// HeroLeave lowers them, and the slot methods compare them with the MaxHeroes and
    /// ExtraClonesAllowed properties. They are not written by WriteXml; ReadXml rebuilds them from
    /// the loaded Heroes list.
    /// </summary>
    int heroesCount, clonesCount;
    /// <summary>
    /// Turns counted toward the next recruit. EndTurn raises it only while the recruit list has
    /// room, and subtracts the TurnsBeforeNewHero rate once it reaches that rate, so any surplus
    /// carries into the next count. It is saved as the TurnsSincePoolLastUpdate element.
    /// </summary>
    private int turnsSincePoolLastUpdate = 0;
    /// <summary>
    /// Fetched once in the constructor. Used for the registry, the current turn number, the
    /// galaxy's star system array and, in FillGlobalPool, the number of empires.
    /// </summary>
    private IGameService gameService;
    /// <summary>
    /// These three delegates are bound once in the constructor to either the _Xp1 or the _Vanilla
    /// methods, depending on DLC.ExpansionPack.Activated. GenerateAvailableHeroes, EndTurn and
    /// RefreshHeroesToRecruitList all call through them.
    /// </summary>
    private readonly CanGenerateHeroPoolHandler canGenerateHeroPoolImpl;
    private readonly EndTurnHandler endTurnImpl;
    private readonly RefreshHeroesToRecruitListHandler refreshHeroesToRecruitListImpl;
    /// <summary>
    /// True for a new department. GenerateAvailableHeroes does nothing unless it is set, and clears
    /// it after pass 2. ReadXml also clears it, so a loaded game keeps its saved recruits instead
    /// of drawing new ones.
    /// </summary>
    private bool needToReloadHeroPool = true;

    #endregion

    #region Constructors

    /// <summary>
    /// Reads the tuning values from the game registry. A missing key only logs an error, so
    /// construction always goes on to choose the variant handlers below.
    /// </summary>
    public DepartmentOfEducation()
    {
        this.Heroes = new List<Hero>();
        this.HeroesToRecruit = new List<Hero>();
        // The pool is shared by the empires of a game: a new game's starts empty, not with the last game's heroes.
        DepartmentOfEducation.Pool.Clear();

        gameService = _Services.GetService<IGameService>();

        Diagnostics.Assert(null != gameService);
        Diagnostics.Assert(null != gameService.GameInfo);
        Diagnostics.Assert(null != gameService.GameInfo.Registry);


        // The int and uint values go straight into fields. The float values further down pass
        // through locals because C# does not allow properties as out arguments.
        if (!gameService.GameInfo.Registry.TryGetValue(DepartmentOfEducationRegistryPath + "MaxHeroesToRecruitmentPool", out maxHeroesToRecruitmentPool))
        {
            Diagnostics.LogError("MaxHeroesToRecruitmentPool not found in Registry.xml");
        }

        if (!gameService.GameInfo.Registry.TryGetValue(DepartmentOfEducationRegistryPath + "RecoveredHeroTurnsBeforeLeave", out this.recoveredHeroTurnBeforeLeave))
        {
            Diagnostics.LogError("RecoveredHeroTurnsBeforeLeave not found in Registry.xml");
        }

        var variableHeroRecruitmentCost = 0.0f;
        if (!gameService.GameInfo.Registry.TryGetValue(DepartmentOfEducationRegistryPath + "VariableHeroRecruitmentCost", out variableHeroRecruitmentCost))
        {
            Diagnostics.LogError("VariableHeroRecruitmentCost not found in Registry.xml");
        }
        this.VariableHeroRecruitmentCost = variableHeroRecruitmentCost;

        var fixedHeroRecruitmentCost = 0.0f;
        if (!gameService.GameInfo.Registry.TryGetValue(DepartmentOfEducationRegistryPath + "FixedHeroRecruitmentCost", out fixedHeroRecruitmentCost))
        {
            Diagnostics.LogError("FixedHeroRecruitmentCost not found in Registry.xml");
        }
        this.FixedHeroRecruitmentCost = fixedHeroRecruitmentCost;

        var powerHeroCountRecruitmentCost = 0.0f;
        if (!gameService.GameInfo.Registry.TryGetValue(DepartmentOfEducationRegistryPath + "PowerHeroCountRecruitmentCost", out powerHeroCountRecruitmentCost))
        {
            Diagnostics.LogError("PowerHeroCountRecruitmentCost not found in Registry.xml");
        }
        this.PowerHeroCountRecruitmentCost = powerHeroCountRecruitmentCost;

        var heroHealingCostConstant = 10.0f;
        if (!gameService.GameInfo.Registry.TryGetValue(DepartmentOfEducationRegistryPath + "HeroHealingCostConstant", out heroHealingCostConstant))
        {
            Diagnostics.LogError("HeroHealingCostConstant not found in Registry.xml");
        }
        this.HeroHealingCostConstant = heroHealingCostConstant;

        var heroHealingCostFatigueCoef = 15.0f;
        if (!gameService.GameInfo.Registry.TryGetValue(DepartmentOfEducationRegistryPath + "HeroHealingCostFatigueCoef", out heroHealingCostFatigueCoef))
        {
            Diagnostics.LogError("HeroHealingCostFatigueCoef not found in Registry.xml");
        }
        this.HeroHealingCostFatigueCoef = heroHealingCostFatigueCoef;

        var heroRecruitmentLevelRatio = 0.0f;
        if (!gameService.GameInfo.Registry.TryGetValue(DepartmentOfEducationRegistryPath + "HeroRecruitmentLevelRatio", out heroRecruitmentLevelRatio))
        {
            Diagnostics.LogError("HeroRecruitmentLevelRatio not found in Registry.xml");
        }
        this.HeroRecruitmentLevelRatio = heroRecruitmentLevelRatio;
        // The choice is made once. Changing the expansion flag later does not switch an existing
        // department to the other variant.
        if (DLC.ExpansionPack.Activated)
        {
            this.canGenerateHeroPoolImpl = new CanGenerateHeroPoolHandler(this.CanGenerateHeroPool_Xp1);
            this.endTurnImpl = new EndTurnHandler(this.EndTurn_Xp1);
            this.refreshHeroesToRecruitListImpl = new RefreshHeroesToRecruitListHandler(this.RefreshHeroesToRecruitList_Xp1);
        }
        else
        {
            this.canGenerateHeroPoolImpl = new CanGenerateHeroPoolHandler(this.CanGenerateHeroPool_Vanilla);
            this.endTurnImpl = new EndTurnHandler(this.EndTurn_Vanilla);
            this.refreshHeroesToRecruitListImpl = new RefreshHeroesToRecruitListHandler(this.RefreshHeroesToRecruitList_Vanilla);
        }
    }
    #endregion

    #region Statics

    /// <summary>
    /// Shared by every DepartmentOfEducation in the process. Each hero's PoolRecruitmentBits holds
    /// a bit per empire. GetHeroFromPool gives a hero only to an empire whose bit is on, then
    /// clears that bit and removes the hero from the pool. Dismissals, refreshes and departures
    /// insert heroes back at index 0 when any bit is still on.
    /// </summary>
    public static List<Hero> Pool = new List<Hero>();

    /// <summary>
    /// Last clone number handed out for each hero profile name, shared by all empires.
    /// CloneHeroProcessor raises an entry, FillGlobalPool empties the whole dictionary, and only
    /// one department writes it to the save.
    /// </summary>
    public static Dictionary<string, int> HeroCloneCounters = new Dictionary<string, int>();

    /// <summary>
    /// Written to and read from the Pool element's Index attribute. FillGlobalPool increments it
    /// every time it adds a set of heroes.
    /// </summary>
    public static uint IndexFirstName = 0;
    #endregion

    #region Events

    /// <summary>
    /// The element passed with the CollectionChangeAction is sometimes one hero and sometimes the
    /// whole list, depending on the caller, so handlers must accept both.
    /// </summary>
    public event CollectionChangeEventHandler RecruitableHeroesCollectionChanged;
    public event CollectionChangeEventHandler MyHeroesCollectionChanged;

    #endregion

    #region Order Management

    /// <summary>
    /// Orders to increase the experience of a hero by a given amount.
    /// </summary>
    /// <param name="hero">Hero to update.</param>
    /// <param name="gainedXP">Experience's amount to add.</param>
    /// <returns></returns>
    public bool OrderHeroSetXP(int heroIndex, int gainedXP)
    {
        // Sends the hero's position in Heroes as the first value, not its ID. That index must
        // still point at the same hero when SetHeroXpProcessor runs. Returns false when there is
        // no controller.
        if (this.PlayerController != null)
        {
            this.PlayerController.PostNewOrder(Format(Orders.HeroXP), string.Format("{0},{1}", heroIndex, gainedXP));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Orders to dimiss a recruitable hero.
    /// </summary>
    /// <param name="targetName">Name of the hero.</param>
    /// <returns></returns>
    public bool OrderDismissHero(Hero hero)
    {
        // One call covers two cases. An owned hero is sent as a FireHero order, and a hero on the
        // recruit list as a DismissHero order. A hero on neither list, or a missing controller,
        // gives false.
        if (this.PlayerController != null)
        {
            Diagnostics.Assert(null != hero);

            if (this.Heroes.Contains(hero))
            {
                this.PlayerController.PostNewOrder(Format(Orders.FireHero), string.Format("{0}", hero.ID));
                return true;
            }
            else if (this.HeroesToRecruit.Contains(hero))
            {
                this.PlayerController.PostNewOrder(Format(Orders.DismissHero), string.Format("{0}", hero.ID));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Orders to hire a recruitable hero.
    /// </summary>
    /// <param name="hero">Hero to hire.</param>
    /// <returns></returns>
    public bool OrderHeroHire(Hero hero)
    {
        // Set to true so the assert requires the hero to be on the recruit list. The same
        // membership is tested again as an if before posting, so in builds without asserts a hero
        // not on offer just returns false.
        bool checkHeroIsInRecrutablePool = true;
        if (this.PlayerController != null)
        {
            Diagnostics.Assert(null != hero);
            Diagnostics.Assert(checkHeroIsInRecrutablePool == this.HeroesToRecruit.Contains(hero));

            // Money is tested before slots, so a hero that is both too costly and over the limit
            // logs only the money warning. HireHeroProcessor pays through TransferMoney and stops
            // if that fails, but it does not test slots again.
            if (this.IsHeroAffordable(hero) == false)
            {
                Diagnostics.LogWarning("[DepartmentOfEducation] OrderHeroHire: cannot hire hero ("
                                            + hero.FirstName + " " + hero.LastName
                                            + ") because the empire has not enough money.");
                return false;
            }

            if (this.CanHireHero(hero) == false)
            {
                Diagnostics.LogWarning("[DepartmentOfEducation] OrderHeroHire: cannot hire hero ("
                                            + hero.FirstName + " " + hero.LastName
                                            + ") because the empire has already reach the hero number limit.");
                return false;
            }

            if (this.HeroesToRecruit.Contains(hero))
            {
                this.PlayerController.PostNewOrder(Format(Orders.HireHero), string.Format("{0}", hero.ID));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Orders to (re)affect an hero to a fleet.
    /// </summary>
    /// <param name="hero">Hero to (re)affect.</param>
    /// <param name="fleet">Target fleet.</param>
    /// <returns>True if the order has been registered, False else.</returns>
    public bool OrderAssignHeroToFleet(Hero hero, Fleet fleet)
    {
        // A leader already on the fleet, or the hero's own previous fleet, is released first by
        // posting unassign orders. Those orders are queued ahead of the assign order posted below.
        if (this.PlayerController != null)
        {
            Diagnostics.Assert(null != hero, "[DepartmentOfEducation.Order] OrderAssignHeroToFleet : invalid null hero.");
            Diagnostics.Assert(null != fleet, "[DepartmentOfEducation.Order] OrderAssignHeroToFleet : invalid null fleet.");

            // Asking to assign a hero to the fleet it already leads posts nothing and returns
            // false.
            if (hero.Fleet == fleet)
            {
                return false;
            }

            if (hero.CanChangeAssignation == false)
            {
                Diagnostics.LogWarning("[DepartmentOfEducation][Orders] OrderAssignHeroToFleet: cannot (re)assign hero with remaining assignation delay of "
                + hero.TurnBeforeChangeAssignation + ".");
                return false;
            }

            // If the fleet is already assigned an hero, unassign it.
            if (fleet.Hero != null && fleet.Hero != hero)
            {
                // The current leader must also be free to move. If it is not, the whole request is
                // refused before any order has been posted.
                if (fleet.Hero.CanChangeAssignation == false)
                {
                    Diagnostics.LogWarning("[DepartmentOfEducation][Orders] OrderAssignHeroToFleet: cannot unassign inplace hero with remaining assignation delay of "
                    + fleet.Hero.TurnBeforeChangeAssignation + ".");
                    return false;
                }
                this.OrderUnassignHeroToFleet(fleet.Hero);
            }
            // If the hero is already assigned another fleet, unassign it from its old assignation place.
            if (hero.Fleet != null && hero.Fleet != fleet)
            {
                this.OrderUnassignHeroToFleet(hero);
            }

            // Is the hero owned by the empire (error mean is the departement is not correctly synchronized.
            if (this.Heroes.Contains(hero))
            {
                int heroIndex = this.Heroes.IndexOf(hero);

                // Post the order.
                this.PlayerController.PostNewOrder(Format(Orders.AssignHeroToFleet), string.Format("{0}, {1}", hero.ID, fleet.Index));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Orders to (re)affect an hero to a star system.
    /// </summary>
    /// <param name="hero">Hero to (re)affect.</param>
    /// <param name="fleet">Target star system.</param>
    public bool OrderAssignHeroToStarSystem(Hero hero, StarSystem starSystem)
    {
        // Follows the same steps as OrderAssignHeroToFleet. It uses the hero's and the system's
        // StarSystem links, and sends the system's Index into the galaxy's StarSystems array.
        if (this.PlayerController != null)
        {
            Diagnostics.Assert(null != hero);
            Diagnostics.Assert(null != starSystem);

            if (hero.StarSystem == starSystem)
            {
                return false;
            }

            if (hero.CanChangeAssignation == false)
            {
                Diagnostics.LogWarning("[DepartmentOfEducation][Orders] OrderAssignHeroToStarSystem: cannot (re)assign hero with remaining assignation delay of "
                + hero.TurnBeforeChangeAssignation + ".");
                return false;
            }

            // If the starsystem is already assigned an hero, unassign it.
            if (starSystem.Hero != null && starSystem.Hero != hero)
            {
                if (starSystem.Hero.CanChangeAssignation == false)
                {
                    Diagnostics.LogWarning("[DepartmentOfEducation][Orders] OrderAssignHeroToFleet: cannot unassign inplace hero with remaining assignation delay of "
                    + starSystem.Hero.TurnBeforeChangeAssignation + ".");
                    return false;
                }
                this.OrderUnassignHeroToStarSystem(starSystem.Hero);
            }
            // If the hero is already assigned another starsystem, unassign it from its old assignation place.
            if (hero.StarSystem != null && hero.StarSystem != starSystem)
            {
                this.OrderUnassignHeroToStarSystem(hero);
            }

            // Is the hero owned by the empire (error mean is the departement is not correctly synchronized.
            if (this.Heroes.Contains(hero))
            {
                int heroIndex = this.Heroes.IndexOf(hero);

                // Post the order.
                this.PlayerController.PostNewOrder(Format(Orders.AssignHeroToStarSystem), string.Format("{0}, {1}", hero.ID, starSystem.Index));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Orders to unaffect an hero from a fleet.
    /// </summary>
    /// <param name="hero">Target.</param>
    /// <returns>True if the order has been registered, False else.</returns>
    public bool OrderUnassignHeroToFleet(Hero hero)
    {
        // Both unassign methods post the same UnassignHero order, and its processor just calls
        // hero.Unassign. The fleet and star system split exists only in the checks made here.
        // Unlike the assign methods, a blocked delay is logged as an error.
        if (this.PlayerController != null)
        {
            Diagnostics.Assert(null != hero);

            if (hero.CanChangeAssignation == false)
            {
                Diagnostics.LogError("[DepartmentOfEducation][Orders] OrderUnassignHeroToFleet: cannot unassign hero with remaining assignation delay of "
                + hero.TurnBeforeChangeAssignation + ".");
                return false;
            }

            Fleet assignedFleet = hero.Fleet;
            Diagnostics.Assert(null != assignedFleet);

            // Is the hero owned by the empire (error mean is the departement is not correctly synchronized.
            if (this.Heroes.Contains(hero))
            {
                int heroIndex = this.Heroes.IndexOf(hero);

                // Post the order.
                this.PlayerController.PostNewOrder(Format(Orders.UnassignHero), string.Format("{0}", hero.ID));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Orders to unaffect an hero from a star system.
    /// </summary>
    /// <param name="hero">Target.</param>
    /// <returns>True if the order has been registered, False else.</returns>
    public bool OrderUnassignHeroToStarSystem(Hero hero)
    {
        if (this.PlayerController != null)
        {
            Diagnostics.Assert(null != hero);

            if (hero.CanChangeAssignation == false)
            {
                Diagnostics.LogError("[DepartmentOfEducation][Orders] OrderUnassignHeroToStarSystem: cannot unassign hero with remaining assignation delay of "
                + hero.TurnBeforeChangeAssignation + ".");
                return false;
            }

            StarSystem assignedStarSystem = hero.StarSystem;
            Diagnostics.Assert(null != assignedStarSystem);

            // Is the hero owned by the empire (error mean is the departement is not correctly synchronized.
            if (this.Heroes.Contains(hero))
            {
                int heroIndex = this.Heroes.IndexOf(hero);

                // Post the order.
                this.PlayerController.PostNewOrder(Format(Orders.UnassignHero), string.Format("{0}", hero.ID));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Orders to add a new ability to an hero.
    /// </summary>
    /// <param name="hero">Targetted hero.</param>
    /// <param name="ability">Ability's name.</param>
    /// <returns>True if the order has been registered, False else.</returns>
    public bool OrderAddAbility(Hero hero, string ability)
    {
        // Like OrderHeroSetXP, this sends the list index, followed by a comma and the ability
        // name. An ability name that contains a comma would split into more than two values, and
        // the processor would drop the order.
        if (this.PlayerController != null)
        {
            Diagnostics.Assert(null != hero);
            Diagnostics.Assert(!string.IsNullOrEmpty(ability));

            // Is the hero owned by the empire (error mean is the departement is not correctly synchronized.
            if (this.Heroes.Contains(hero))
            {
                int heroIndex = this.Heroes.IndexOf(hero);

                // Post the order.
                this.PlayerController.PostNewOrder(Format(Orders.AddHeroAbility), string.Format("{0},{1}", heroIndex, ability));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Heals an injured hero
    /// </summary>
    /// <param name="hero">Targetted hero.</param>
    /// <returns>True if the order has been registered, False else.</returns>
    public bool OrderHeroHeal(Hero hero)
    {
        // Refuses before posting when the hero is not owned, is not injured, or has a
        // GetToIdleCost above the current BankAccount. HealHeroProcessor checks the status again
        // and pays through TransferMoney.
        if (this.PlayerController == null)
        {
            return false;
        }

        Diagnostics.Assert(null != hero);

        if (this.Heroes.Contains(hero) == false)
        {
            Diagnostics.LogWarning("[DepartmentOfEducation][Orders] OrderHeroHeal : Hero is registered in the department of education");
            return false;
        }

        if (hero.HeroStatus != Hero.Status.Injured)
        {
            Diagnostics.LogWarning("[DepartmentOfEducation][Orders] OrderHeroHeal : Hero is not injured");
            return false;
        }

        if (hero.GetToIdleCost() > this.Empire.DepartmentOfTheTreasury.BankAccount)
        {
            Diagnostics.LogWarning("[DepartmentOfEducation][Orders] OrderHeroHeal : You don't have enough money to heal hero");
            return false;
        }

        int heroIndex = this.Heroes.IndexOf(hero);
        this.PlayerController.PostNewOrder(Format(Orders.HealHero), string.Format("{0}", hero.ID));
        return true;
    }

    /// <summary>
    /// Only ownership is checked before posting. CloneHeroPending stays set until
    /// CloneHeroProcessor makes the clone or EndTurn pass 6 clears it.
    /// </summary>
    public bool OrderHeroClone(Hero hero)
    {
        if (this.PlayerController != null)
        {
            Diagnostics.Assert(hero != null);

            if (this.Heroes.Contains(hero))
            {
                this.PlayerController.PostNewOrder(Format(Orders.CloneHero), string.Format("{0}", hero.ID));
                this.CloneHeroPending = true;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Processes the add hero ability orders.
    /// </summary>
    /// <param name="name">Order name</param>
    /// <param name="parameters">String representation of the hero and ability indexes.</param>
    private void AddHeroAbilityProcessor(string name, string parameters)
    {
        // Takes the 'index,abilityName' format from OrderAddAbility. The ability is applied only
        // if it exists in the HeroAbility datatable and the hero's AbilityPoint value covers its
        // AbilityPointCost. The spending is recorded by AddHeroAbility, which raises
        // AbilityPointSpent.
        string[] tokens = parameters.Split(new char[] { ',' });
        Diagnostics.Assert(tokens.Length == 2, "[DepartmentOfEducation] AddHeroAbilityProcessor: invalid number of parameters (" + parameters + ").");

        int heroIndex;
        // The conditions short-circuit, so the index is parsed and range-checked before Heroes is
        // indexed. A stale or malformed index only logs a warning.
        if (tokens.Length != 2 || !int.TryParse(tokens[0], out heroIndex) || heroIndex < 0 || heroIndex >= this.Heroes.Count)
        {
            Diagnostics.LogWarning("[DepartmentOfEducation] AddHeroAbilityProcessor: invalid parameters (" + parameters + ").");
            return;
        }
        Diagnostics.Assert(null != this.Heroes[heroIndex]);

        Hero hero = this.Heroes[heroIndex];
        string heroAbilityName = tokens[1];

        IDatatable<HeroAbility> datatableHeroAbilities = _Datatables.GetDatatable<IDatatable<HeroAbility>>();
        Diagnostics.Assert(null != datatableHeroAbilities);

        HeroAbility heroAbility;
        if (datatableHeroAbilities.TryGetValue(heroAbilityName, out heroAbility))
        {
            // Can the empire pay this ability ?
            int abilityPoint = (int)hero.GetPropertyValue("AbilityPoint");
            if (heroAbility.AbilityPointCost > abilityPoint)
            {
                Diagnostics.LogWarning("[DepartmentOfEducation] AddHeroAbilityProcessor: cannot afford the ability because its cost (" + heroAbility.AbilityPointCost
                                        + " / " + abilityPoint + ") is too high.");
                return;
            }

            // The ability is added between StopLeech and StartLeech, so leeching is not running
            // while the hero's descriptors change.
            hero.StopLeech();
            this.AddHeroAbility(hero, heroAbility);
            hero.StartLeech();

            // 重新计算舰队属性 到 恒星系属性
            if (hero.Fleet != null)
            {
                // The fleet takes precedence. The star system is refreshed only when the hero has
                // no fleet.
                hero.Fleet.RefreshLocalProperties();
            }
            else if (hero.StarSystem != null)
            {
                // 是否有改变和谐度
                var oldApproval = hero.StarSystem.GetPropertyValue(SimulationObjectProperties.Approval);
                hero.StarSystem.RefreshProperties();
                var newApproval = hero.StarSystem.GetPropertyValue(SimulationObjectProperties.Approval);
                // The treasury recomputes approval only when the system's Approval value read
                // before and after RefreshProperties differs.
                if (oldApproval != newApproval)
                {
                    hero.StarSystem.Empire.DepartmentOfTheTreasury.RefreshStarSystemApproval(hero.StarSystem);
                }

            }

        }
        else
        {
            Diagnostics.LogError("[DepartmentOfEducation] AddHeroAbilityProcessor: unable to find the ability (" + heroAbilityName + ") in the datatable.");
        }
    }

    /// <summary>
    /// Processes the assignation of an hero to a fleet.
    /// </summary>
    /// <param name="name">Order name</param>
    /// <param name="parameters">String representation of the hero and fleet indexes.</param>
    private void AssignHeroToFleetProcessor(string name, string parameters)
    {
        // Finds the hero by ID and the fleet by its index in DepartmentOfDefense.Fleets. The
        // heroes event is raised on every path that gets past the lookups, even when the delay
        // blocked the move.
        string[] tokens = parameters.Split(new char[] { ',' });
        Diagnostics.Assert(tokens.Length == 2, "[DepartmentOfEducation] AssignHeroToFleetProcessor: invalid number of parameters (" + parameters + ").");
        if (tokens.Length != 2)
        {
            return;
        }

        var heroIndex = this.Heroes.FindIndex(h => h.ID == int.Parse(tokens[0]));
        Diagnostics.Assert(this.Heroes.Count > heroIndex && heroIndex != -1);
        if (heroIndex == -1)
        {
            Diagnostics.LogWarning("[DepartmentOfEducation] AssignHeroToFleetProcessor: hero not found.");
            return;
        }

        Hero hero = this.Heroes[heroIndex];
        Diagnostics.Assert(null != hero);

        int fleetIdx;
        Diagnostics.Assert(null != this.Empire.DepartmentOfDefense.Fleets);
        // OrderAssignHeroToFleet joins the values with a comma and a space. The fleet token
        // therefore starts with a space, which int.TryParse accepts.
        if (!int.TryParse(tokens[1], out fleetIdx) || fleetIdx < 0 || fleetIdx >= this.Empire.DepartmentOfDefense.Fleets.Count)
        {
            Diagnostics.LogWarning("[DepartmentOfEducation] AssignHeroToFleetProcessor: invalid fleet index (" + parameters + ").");
            return;
        }

        Fleet fleet = this.Empire.DepartmentOfDefense.Fleets[fleetIdx];
        if (null == fleet)
        {
            return;
        }

        // The delay is tested again here because the order is processed after the checks in the
        // posting method. The hero is unassigned from wherever it is before the new assignment.
        if (hero.CanChangeAssignation)
        {
            hero.Unassign();
            hero.Assign(fleet, true);
        }
        else
        {
            Diagnostics.LogWarning("[DepartmentOfEducation] AssignHeroToFleetProcessor: Cannot assign hero, delay is not over.");
        }

        this.NotifyMyHeroesCollectionChanged(CollectionChangeAction.Refresh, this.Heroes);

    }

    /// <summary>
    /// Processes the assignation of an hero to a star system.
    /// </summary>
    /// <param name="name">Order name</param>
    /// <param name="parameters">String representation of the hero and star system indexes.</param>
    private void AssignHeroToStarSystemProcessor(string name, string parameters)
    {
        // Same steps as the fleet processor, except the second value indexes
        // gameService.Game.Galaxy.StarSystems and is bounds-checked against that array's Length.
        string[] tokens = parameters.Split(new char[] { ',' });
        Diagnostics.Assert(tokens.Length == 2, "[DepartmentOfEducation] AssignHeroToStarSystemProcessor: invalid number of parameters (" + parameters + ").");
        if (tokens.Length != 2)
        {
            return;
        }

        var heroIndex = this.Heroes.FindIndex(h => h.ID == int.Parse(tokens[0]));
        Diagnostics.Assert(this.Heroes.Count > heroIndex);
        if (heroIndex == -1)
        {
            Diagnostics.LogWarning("[DepartmentOfEducation] AssignHeroToStarSystemProcessor: hero not found, probably already assigned.");
            return;
        }

        Hero hero = this.Heroes[heroIndex];
        Diagnostics.Assert(null != hero);

        int starSystemIndex;
        if (!int.TryParse(tokens[1], out starSystemIndex) || starSystemIndex < 0 || starSystemIndex >= gameService.Game.Galaxy.StarSystems.Length)
        {
            Diagnostics.LogWarning("[DepartmentOfEducation] AssignHeroToStarSystemProcessor: invalid star system index (" + parameters + ").");
            return;
        }

        if (hero.CanChangeAssignation)
        {
            hero.Unassign();
            var starSystem = gameService.Game.Galaxy.StarSystems[starSystemIndex];
            Diagnostics.Assert(null != starSystem, "[DepartmentOfEducation] AssignHeroToStarSystemProcessor: starSystem is null.");
            hero.Assign(starSystem, true);
        }
        else
        {
            Diagnostics.LogWarning("[DepartmentOfEducation] AssignHeroToStarSystemProcessor: Cannot assign hero, delay is not over.");
        }

        this.NotifyMyHeroesCollectionChanged(CollectionChangeAction.Refresh, this.Heroes);
    }

    /// <summary>
    /// Processes the dismissal of an hero.
    /// </summary>
    /// <param name="name">Order name</param>
    /// <param name="parameters">String representation of the hero index.</param>
    private void DismissHeroProcessor(string name, string parameters)
    {
        // Takes the hero off the recruit list by ID. This empire's bit was cleared when the hero
        // was drawn, so this empire can never draw the same hero object again; it returns to the
        // pool only for empires whose bit is still on.
        string[] tokens = parameters.Split(new char[] { ',' });
        Diagnostics.Assert(tokens.Length == 1, "[DepartmentOfEducation] DismissHeroProcessor: invalid number of parameters (" + parameters + ").");

        var heroIndex = this.HeroesToRecruit.FindIndex(h => h.ID == int.Parse(tokens[0]));
        if (heroIndex == -1)
        {
            Diagnostics.LogWarning("[DepartmentOfEducation] DismissHeroProcessor: hero not found, probably already dismissed.");
            return;
        }

        Hero hero = this.HeroesToRecruit[heroIndex];
        Diagnostics.Assert(null != hero);

        this.HeroesToRecruit.RemoveAt(heroIndex);

        // The event element here is the whole list, while HireHeroProcessor passes the single
        // hero.
        this.NotifyRecruitableHeroesCollectionChanged(CollectionChangeAction.Remove, this.HeroesToRecruit);

        // A hero with no bits left is not put back, so it leaves the pool for good.
        if (hero.PoolRecruitmentBits.Bits != 0)
        {
            DepartmentOfEducation.Pool.Insert(0, hero);
        }
        // make the hero idle
        hero.HeroStatus = Hero.Status.Idle;
    }

    /// <summary>
    /// Processes the firing of an hero.
    /// </summary>
    /// <param name="name">Order name</param>
    /// <param name="parameters">String representation of the hero index.</param>
    private void FireHeroProcessor(string name, string parameters)
    {
        // Resolves the ID, then hands over to FireHero. That unassigns the hero and calls
        // HeroLeave with heroMayComeBack false and no mail.
        string[] tokens = parameters.Split(new char[] { ',' });
        Diagnostics.Assert(tokens.Length == 1, "[DepartmentOfEducation] FireHeroProcessor: invalid number of parameters (" + parameters + ").");

        var heroIndex = this.Heroes.FindIndex(h => h.ID == int.Parse(tokens[0]));
        Diagnostics.Assert(this.Heroes.Count > heroIndex);
        if (heroIndex == -1)
        {
            Diagnostics.LogWarning("[DepartmentOfEducation] FireHeroProcessor: hero not found, probably already fired.");
            return;
        }

        Hero hero = this.Heroes[heroIndex];
        Diagnostics.Assert(null != hero);

        this.FireHero(hero);
    }

    /// <summary>
    /// Processes the healing of an hero.
    /// </summary>
    /// <param name="name">Order name</param>
    /// <param name="parameters">String representation of the hero index.</param>
    private void HealHeroProcessor(string name, string parameters)
    {
        // A hero no longer injured when the order runs is left alone. If TransferMoney takes the
        // GetToIdleCost, the hero becomes Idle and free to reassign, with Fatigue reset to 1. If
        // payment fails nothing changes, but the refresh event is still raised.
        string[] tokens = parameters.Split(new char[] { ',' });
        Diagnostics.Assert(tokens.Length == 1, "[DepartmentOfEducation] HealHeroProcessor: invalid number of parameters (" + parameters + ").");

        var heroIndex = this.Heroes.FindIndex(h => h.ID == int.Parse(tokens[0]));

        Diagnostics.Assert(heroIndex < this.Heroes.Count && -1 != heroIndex);
        if (heroIndex == -1)
        {
            Diagnostics.LogWarning("[DepartmentOfEducation] HealHeroProcessor: hero not found.");
            return;
        }

        Diagnostics.Assert(null != this.Heroes[heroIndex]);

        Hero hero = this.Heroes[heroIndex];
        if (hero.HeroStatus != Hero.Status.Injured)
        {
            return;
        }

        float healCost = hero.GetToIdleCost();

        // A negative amount is passed to TransferMoney, and it returns false when the withdrawal
        // cannot be made.
        if (this.Empire.DepartmentOfTheTreasury.TransferMoney(-healCost))
        {
            // hero is healed 
            hero.HeroStatus = Hero.Status.Idle;
            hero.CanChangeAssignation = true;

            hero.SetPropertyBaseValue("Fatigue", 1.0f);
        }

        this.NotifyMyHeroesCollectionChanged(CollectionChangeAction.Refresh, this.Heroes);
    }

    /// <summary>
    /// Processes the heroing of an hero.
    /// </summary>
    /// <param name="name">Order name</param>
    /// <param name="parameters">String representation of the hero index.</param>
    private void HireHeroProcessor(string name, string parameters)
    {
        // Steps in order: pay and stop if TransferMoney fails, grant the empire's HeroInitialXP,
        // move the hero from HeroesToRecruit to Heroes, attach it and its simulation object to the
        // empire, refresh the empire, then mark the hero Idle.
        string[] tokens = parameters.Split(new char[] { ',' });
        Diagnostics.Assert(tokens.Length == 1, "[DepartmentOfEducation] HireHeroProcessor: invalid number of parameters (" + parameters + ").");

        var heroIndex = this.HeroesToRecruit.FindIndex(h => h.ID == int.Parse(tokens[0]));
        Diagnostics.Assert(this.HeroesToRecruit.Count > heroIndex);
        if (heroIndex == -1)
        {
            Diagnostics.LogWarning("[DepartmentOfEducation] HireHeroProcessor: hero not found, probably already hired.");
            return;
        }

        Hero hero = this.HeroesToRecruit[heroIndex];
        Diagnostics.Assert(null != hero);

        float fRecruitmentCost = hero.GetRecruitmentCost(this.Empire);
        if (this.Empire.DepartmentOfTheTreasury.TransferMoney(-fRecruitmentCost) == false)
        {
            Diagnostics.LogError("[DepartmentOfEducation] HireHeroProcessor: cannot hire hero because target empire does not have enough money.");
            return;
        }

        // Experience is granted before the hero joins Heroes or the empire. HeroUpdateExperience
        // can raise several levels at once and mails any level-up to this controller.
        this.HeroGainExperience(hero, this.Empire.GetPropertyValue(SimulationObjectProperties.HeroInitialXP));

        // Add the character to the list of the hero, remove it from the list of recruitable.
        this.Heroes.Add(hero);
        this.HeroesToRecruit.RemoveAt(heroIndex);

        this.NotifyRecruitableHeroesCollectionChanged(CollectionChangeAction.Remove, hero);
        this.NotifyMyHeroesCollectionChanged(CollectionChangeAction.Add, hero);

        hero.Empire = this.Empire;
        this.Empire.SimulationObject.AddObject(hero.SimulationObject);
        this.Empire.RefreshProperties();

        hero.HeroStatus = Hero.Status.Idle;

        // Steam achievements hiring Christo
        var sessionService = _Services.GetService<ISessionService>();

        var localPlayer = sessionService.LocalPlayer;
        // Achievement checks compare the localisation keys of last names. They run only when the
        // hiring empire belongs to the local player, and a null LocalPlayer skips them.
        if (localPlayer != null && this.Empire == localPlayer.Empire)
        {
            if (hero.LastName == "%Hero61LastName")
            {
                // Hiring Christo!
                _Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.HERO_HIRE_ENDLESS.ToString());

            }
            if ((hero.LastName == "%Hero26LastName" && this.Heroes.Exists(h => h.LastName == "%Hero66LastName")) ||
                    (hero.LastName == "%Hero66LastName" && this.Heroes.Exists(h => h.LastName == "%Hero26LastName")))
            {
                // Hiring Romeo and Juliette!
                _Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.HERO_ROMEO_AND_JULIET.ToString());
            }
        }

        // We need to add the same steam achievement condition to both clone creation order code and hero hiring code.
        if (hero.IsClone)
        {
            // Kept in step with HeroLeave, which lowers the same counter for the same IsClone
            // value. The slot methods read both counters.
            clonesCount++;
        }
        else
        {
            heroesCount++;
        }
    }

    /// <summary>
    /// Processes the assignation of an hero to a fleet.
    /// </summary>
    /// <param name="name">Order name</param>
    /// <param name="parameters">String representation of the hero and fleet indexes.</param>
    private void SetHeroXpProcessor(string name, string parameters)
    {
        // Takes the 'index,xp' format. Both values must parse and the index must fall inside
        // Heroes. HeroUpdateExperience adds the amount to CurrentXP, so a negative value lowers
        // experience but never lowers Level.
        string[] tokens = parameters.Split(new char[] { ',' });
        Diagnostics.Assert(tokens.Length == 2, "[DepartmentOfEducation] SetHeroXpProcessor: invalid number of parameters (" + parameters + ").");

        int heroIndex;
        int gainedXP;
        if (tokens.Length != 2 || !int.TryParse(tokens[0], out heroIndex) || heroIndex < 0 || heroIndex >= this.Heroes.Count || !int.TryParse(tokens[1], out gainedXP))
        {
            Diagnostics.LogWarning("[DepartmentOfEducation] SetHeroXpProcessor: invalid parameters (" + parameters + ").");
            return;
        }

        Hero hero = this.Heroes[heroIndex];
        Diagnostics.Assert(null != hero);

        this.HeroUpdateExperience(hero, gainedXP);
    }

    /// <summary>
    /// Processes the unassignation of an hero from a fleet.
    /// </summary>
    /// <param name="name">Order name</param>
    /// <param name="parameters">String representation of the hero and fleet indexes.</param>
    private void UnassignHeroProcessor(string name, string parameters)
    {
        // Handles both unassign orders. hero.Unassign clears whichever assignment the hero has,
        // and the delay is not checked again here.
        string[] tokens = parameters.Split(new char[] { ',' });
        Diagnostics.Assert(tokens.Length == 1, "[DepartmentOfEducation] UnassignHeroFromFleetProcessor: invalid number of parameters (" + parameters + ").");

        var heroIndex = this.Heroes.FindIndex(h => h.ID == int.Parse(tokens[0]));
        Diagnostics.Assert(this.Heroes.Count > heroIndex && heroIndex != -1);
        if (heroIndex == -1)
        {
            Diagnostics.LogWarning("[DepartmentOfEducation] UnassignHeroProcessor: hero not found.");
            return;
        }

        Hero hero = this.Heroes[heroIndex];
        Diagnostics.Assert(null != hero);

        hero.Unassign();
        this.NotifyMyHeroesCollectionChanged(CollectionChangeAction.Refresh, this.Heroes);
    }

    /// <summary>
    /// Charges the original hero's recruitment cost. It then builds a new Hero with the next global
    /// ID, the next clone number for the profile, a cloned simulation object with Fatigue reset to
    /// 1, and the original's profile, ability list entries, pool bits and names. The clone joins
    /// Heroes and the empire's simulation directly and never passes through the recruit list.
    /// </summary>
    private void CloneHeroProcessor(string name, string parameters)
    {
        string[] tokens = parameters.Split(new char[] { ',' });

        Diagnostics.Assert(tokens.Length == 1, "[DepartmentOfEducation] CloneHeroProcessor: invalid number of parameters (" + parameters + ").");

        var heroID = int.Parse(tokens[0]);

        // Find the hero to clone
        var heroIndex = this.Heroes.FindIndex(h => h.ID == heroID);
        Diagnostics.Assert(heroIndex >= 0 && heroIndex < this.Heroes.Count);
        if (heroIndex == -1)
        {
            Diagnostics.LogWarning("[DepartmentOfEducation] CloneHeroProcessor: hero not found.");
            return;
        }

        Diagnostics.Assert(null != this.Heroes[heroIndex]);

        Hero hero = this.Heroes[heroIndex];

        // Recruting a clone is as expensive as recruting the original hero.
        float fRecruitmentCost = hero.GetRecruitmentCost(this.Empire);

        if (this.Empire.DepartmentOfTheTreasury.TransferMoney(-fRecruitmentCost) == false)
        {
            // If not enough money to pay the clone, do nothing
            return;
        }

        // Assign a new Clone number to the hero 
        string profileName = hero.HeroProfile.Name;
        // Worked example: a profile with no entry reads 0, then stores and uses 1; an entry of 2
        // becomes 3. The dictionary is static, so two empires cloning the same profile get
        // different numbers.
        var cloneNumber = 0;
        if (HeroCloneCounters.TryGetValue(profileName, out cloneNumber) == false)
        {
            HeroCloneCounters.Add(profileName, ++cloneNumber);
        }
        else
        {
            HeroCloneCounters[profileName] = ++cloneNumber;
        }

        // Create a new Hero object that will hold the Clone.
        Hero clone = new Hero();
        // Hero.LastID is static and is saved in the Pool element. It is advanced before use, so
        // the clone gets a number above every ID previously handed out through it.
        clone.ID = ++Hero.LastID;

        clone.CloneNumber = cloneNumber;
        clone.HeroStatus = Hero.Status.Idle;

        // Deep clone simulation object. 
        clone.SimulationObject = hero.SimulationObject.Clone();

        clone.SimulationObject.SetPropertyBaseValue("Fatigue", 1.0f);
        clone.SimulationObject.RefreshProperties();

        clone.HeroProfile = hero.HeroProfile;

        // Copy hero abilities        
        for (int i = 0; i < hero.HeroAbilities.Count; i++)
        {
            // The abilities are added to the list directly, not through AddHeroAbility, so no
            // descriptors are added and AbilityPointSpent is not changed at this point.
            clone.HeroAbilities.Add(hero.HeroAbilities[i]);
        }

        clone.PoolRecruitmentBits = hero.PoolRecruitmentBits;
        clone.FirstName = hero.FirstName;
        clone.LastName = hero.LastName;

        // Add hero to the list of Heroes
        this.Heroes.Add(clone);
        this.NotifyMyHeroesCollectionChanged(CollectionChangeAction.Add, clone);

        // Empire management
        clone.Empire = this.Empire;
        this.Empire.SimulationObject.AddObject(clone.SimulationObject);
        this.Empire.RefreshLocalProperties();

        // Cleared only on success. When TransferMoney fails the flag stays set until EndTurn pass
        // 6.
        this.CloneHeroPending = false;

        // Steam achievement
        var sessionService = _Services.GetService<ISessionService>();

        Player player = sessionService.LocalPlayer;

        if (this.Empire == player.Empire)
        {
            if (hero.LastName == "%Hero48LastName")
            {
                _Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.HERO_CLONE_GALDOS.ToString());
            }
        }
        // Counts toward clone slots. This processor does not test CanCloneHero.
        ++this.clonesCount;
    }
    #endregion

    #region IXmlSerializable Members

    /// <summary>
    /// Deserializes the object from xml.
    /// </summary>
    /// <param name="reader">Reader that contains the serialized object.</param>
    public override void ReadXml(XmlReader reader)
    {
        // Reads the children of the Agency element in whatever order they appear. Heroes and
        // Recruits rebuild this empire's lists, while Pool and HeroCloneCounters replace shared
        // static data. Unknown elements, and heroes whose Profile is not in the datatable, are
        // skipped.
        Diagnostics.Assert(null != reader);

        // Move the reader cursor to head of the first node.
        reader.MoveToContent();

        // Read the element marker.
        reader.ReadStartElement("Agency");

        HeroProfile heroProfile;
        IDatatable<HeroProfile> datatableHeroProfiles = _Datatables.GetDatatable<IDatatable<HeroProfile>>();

        // Clear properties.
        this.Heroes.Clear();
        this.HeroesToRecruit.Clear();
        // The loaded recruits stand in for generated ones, so GenerateAvailableHeroes must not
        // draw more after a load.
        this.needToReloadHeroPool = false;

        // We need to iterate over the heroes.
        reader.MoveToContent();
        while (reader.NodeType == XmlNodeType.Element)
        {
            if (reader.IsEmptyElement)
            {
                if (reader.Name == "TurnsSincePoolLastUpdate")
                {
                    string val = reader.GetAttribute("Value");
                    if (!string.IsNullOrEmpty(val))
                        this.turnsSincePoolLastUpdate = Convert.ToInt32(val);
                }

                // Among empty elements, only TurnsSincePoolLastUpdate is read, from its Value
                // attribute. Skip then moves past the element, and continue keeps it away from the
                // switch, whose cases call ReadStartElement and expect content.
                reader.Skip();
                continue;
            }

            switch (reader.Name)
            {
                case "Pool": // The hero pool.
                    Diagnostics.Assert(null != this.Empire);
                    Diagnostics.Assert(null != this.Empire.Galaxy);
                    Diagnostics.Assert(null != this.Empire.Galaxy.Empires);

                    // WriteXml writes this element for one department only, so on load the shared
                    // pool, IndexFirstName and Hero.LastID are replaced once rather than per
                    // empire.
                    DepartmentOfEducation.Pool.Clear();

                    DepartmentOfEducation.IndexFirstName = 0;
                    string indexValue = reader.GetAttribute("Index");
                    if (string.IsNullOrEmpty(indexValue) == false)
                    {
                        DepartmentOfEducation.IndexFirstName = Convert.ToUInt32(indexValue);
                    }

                    string lastIdValue = reader.GetAttribute("LastID");
                    if (string.IsNullOrEmpty(lastIdValue) == false)
                    {
                        Hero.LastID = Convert.ToInt32(lastIdValue);
                    }

                    Diagnostics.Log("handling hero pool...");

                    // Go to the first sub element.
                    reader.ReadStartElement("Pool");
                    reader.MoveToContent();

                    // ReadToNextSibling skips any non-Hero elements between heroes. When no Hero
                    // sibling is left it returns false, and ReadEndElement then consumes the Pool
                    // end tag.
                    while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Hero" || reader.ReadToNextSibling("Hero")))
                    {
                        string heroProfileName = reader.GetAttribute("Profile");
                        if (datatableHeroProfiles.TryGetValue(heroProfileName, out heroProfile))
                        {
                            // When creating from profiles, assume the hero is dead for the given empire.
                            Hero hero = heroProfile.CreateDummy();

                            // The Profile attribute is read before ReadXml advances the reader.
                            // CreateDummy builds a hero from that profile, and ReadXml then loads
                            // the saved state into it.
                            hero.ReadXml(reader);
                            // Add the hero to the pool.
                            DepartmentOfEducation.Pool.Add(hero);
                        }
                        else
                        {
                            reader.Skip();
                        }
                        // Move to the next node
                        reader.MoveToContent();
                    }

                    reader.ReadEndElement();
                    break;

                case "Heroes": // The hero list.
                    reader.ReadStartElement("Heroes");
                    reader.MoveToContent();
                    while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Hero" || reader.ReadToNextSibling("Hero")))
                    {
                        string heroProfileName = reader.GetAttribute("Profile");
                        if (datatableHeroProfiles.TryGetValue(heroProfileName, out heroProfile))
                        {
                            // When creating from profiles, assume the hero is dead for the given empire.
                            Hero hero = heroProfile.CreateDummy();

                            // Empire is set before ReadXml. Only heroes not assigned to a fleet or
                            // star system are added to the empire's simulation object here.
                            hero.Empire = this.Empire;

                            hero.ReadXml(reader);
                            switch (hero.HeroStatus)
                            {
                                case Hero.Status.AssignedToFleet:
                                case Hero.Status.AssignedToStarSystem:
                                    break;
                                default:
                                    this.Empire.SimulationObject.AddObject(hero.SimulationObject);
                                    break;
                            }
                            this.Empire.RefreshLocalProperties();
                            this.Heroes.Add(hero);
                            // We need to add the same steam achievement condition to both clone creation order code and hero hiring code.
                            if (hero.IsClone)
                            {
                                // Rebuilds the unsaved counters from the loaded list, just as
                                // HireHeroProcessor and CloneHeroProcessor raise them while
                                // playing.
                                ++this.clonesCount;
                            }
                            else
                            {
                                ++this.heroesCount;
                            }
                        }
                        else
                        {
                            reader.Skip();
                        }
                        reader.MoveToContent();
                    }
                    Diagnostics.Log("reader.name = " + reader.Name + ", type = " + reader.NodeType);
                    reader.ReadEndElement();
                    break;

                case "Recruits": // The recruits list.
                    reader.ReadStartElement("Recruits");
                    reader.MoveToContent();
                    while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Hero" || reader.ReadToNextSibling("Hero")))
                    {
                        string heroProfileName = reader.GetAttribute("Profile");
                        if (datatableHeroProfiles.TryGetValue(heroProfileName, out heroProfile))
                        {
                            // When creating from profiles, assume the hero is dead for the given empire.
                            Hero hero = heroProfile.CreateDummy();
                            hero.ReadXml(reader);
                            this.HeroesToRecruit.Add(hero);
                        }
                        else
                        {
                            reader.Skip();
                        }
                        // Move to the next node
                        reader.MoveToContent();
                    }
                    reader.ReadEndElement();
                    break;

                case "HeroCloneCounters": // The clone counters
                    reader.ReadStartElement("HeroCloneCounters");
                    HeroCloneCounters.Clear();
                    reader.MoveToContent();
                    while (reader.NodeType == XmlNodeType.Element && (reader.Name == "CloneCounter" || reader.ReadToNextSibling("CloneCounter")))
                    {
                        string profileName = reader.GetAttribute("Profile");
                        // ReadElementString reads the text and moves past the element, so the loop
                        // needs no Skip before the next CloneCounter.
                        int counter = int.Parse(reader.ReadElementString());

                        HeroCloneCounters.Add(profileName, counter);
                        reader.MoveToContent();
                    }
                    reader.ReadEndElement();
                    break;

                default:
                    reader.Skip();
                    break;
            }
            reader.MoveToContent();
        }
        // After the loop the reader must sit on the Agency end tag. Anything else means the
        // children were not read in step.
        Diagnostics.TAssert(reader.Name == "Agency", "[DepartmentOfEducation] ReadXml: corruption.");
        reader.ReadEndElement();
    }

    /// <summary>
    /// Serializes the object in xml.
    /// </summary>
    /// <param name="writer">Writer that will contain the serialized object.</param>
    public override void WriteXml(XmlWriter writer)
    {
        // Writes TurnsSincePoolLastUpdate, then the shared pool and clone counters for one
        // department only, then this empire's Heroes and Recruits. ReadXml ignores the Count
        // attributes and reads until no element remains.
        Diagnostics.Assert(null != writer);

        // Save the number of turn before we can add a new hero to the recruitment pool.
        writer.WriteStartElement("TurnsSincePoolLastUpdate");
        writer.WriteAttributeString("Value", this.turnsSincePoolLastUpdate.ToString());
        writer.WriteEndElement();

        Diagnostics.Assert(null != this.Empire);
        Diagnostics.Assert(null != this.Empire.Galaxy);
        Diagnostics.Assert(null != this.Empire.Galaxy.Empires);

        // Only save the pool and the clone counters once for efficiency as this save is system wide.
        foreach (Empire empire in this.Empire.Galaxy.Empires)
        {
            // The break after the first non-null empire means Pool and HeroCloneCounters are
            // written only when this department's empire is the first non-null entry of
            // Galaxy.Empires. Every other department writes neither.
            if (empire == null)
                continue;

            if (empire == this.Empire)
            {
                // Save the hero pool.
                writer.WriteStartElement("Pool");
                writer.WriteAttributeString("Count", Pool.Count.ToString());
                writer.WriteAttributeString("Index", DepartmentOfEducation.IndexFirstName.ToString());
                writer.WriteAttributeString("LastID", Hero.LastID.ToString());

                for (int i = 0; i < Pool.Count; i++)
                {
                    Pool[i].WriteOuterXml(writer);
                }
                writer.WriteEndElement();

                // Save the hero clone counters
                writer.WriteStartElement("HeroCloneCounters");
                foreach (var kp in HeroCloneCounters)
                {
                    writer.WriteStartElement("CloneCounter");
                    writer.WriteAttributeString("Profile", kp.Key);
                    writer.WriteValue(kp.Value.ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            break;
        }

        // Save the list of the hero.
        writer.WriteStartElement("Heroes");
        writer.WriteAttributeString("Count", this.Heroes.Count.ToString());
        for (int i = 0; i < this.Heroes.Count; i++)
        {
            this.Heroes[i].WriteOuterXml(writer);
        }
        writer.WriteEndElement();

        // Save the list of the recruits.
        writer.WriteStartElement("Recruits");
        writer.WriteAttributeString("Count", this.HeroesToRecruit.Count.ToString());
        for (int i = 0; i < this.HeroesToRecruit.Count; i++)
        {
            this.HeroesToRecruit[i].WriteOuterXml(writer);
        }
        writer.WriteEndElement();
    }
    #endregion

    #region Virtual Methods

    /// <summary>
    /// With the expansion, an empire tagged AffinityHarmony gets no generated recruits. The same
    /// tag also skips the recruitment countdown in EndTurn_Xp1 and refreshes of the recruit list.
    /// </summary>
    private bool CanGenerateHeroPool_Xp1()
    {
        return (this.Empire.SimulationObject.Tags.Contains("AffinityHarmony") == false);
    }
    /// <summary>
    /// Matches EndTurn_Vanilla for hero experience, fatigue and each hero's own EndTurn, which run
    /// for every empire.
    /// </summary>
    private bool EndTurn_Xp1(int pass)
    {
        if (pass == 6)
        {
            // Process heroes hp reduction when inclusted in fleet or not healing in starsystem.
            if (this.Heroes != null)
            {
                for (int i = 0; i < this.Heroes.Count; i++)
                {
                    var hero = this.Heroes[i];
                    switch (hero.HeroStatus)
                    {
                        case Hero.Status.AssignedToFleet:
                        case Hero.Status.AssignedToStarSystem:
                            float xpGain = this.Empire.GetPropertyValue(SimulationObjectProperties.HeroXPPerAssignedTurn);
                            xpGain *= this.Heroes[i].GetPropertyValue(SimulationObjectProperties.XPPerAssignedTurnBonus);
                            this.HeroUpdateExperience(this.Heroes[i], xpGain);
                            hero.EndTurn();
                            break;

                        case Hero.Status.Injured:
                            // Make the hero heal.
                            this.HeroUpdateFatigue(this.Heroes[i]);
                            break;

                        case Hero.Status.Idle:
                            hero.EndTurn();
                            break;

                        default:
                            break;

                    }
                }
                this.CloneHeroPending = false;
            }

            // For AffinityHarmony empires this whole block is skipped, so turnsSincePoolLastUpdate
            // stays where it was and no recruit is drawn.
            if (this.Empire.SimulationObject.Tags.Contains("AffinityHarmony") == false)
            {
                // Update the recruitment pool (add one hero if the needed amount of turns has elapsed).
                if (this.HeroesToRecruit.Count < this.maxHeroesToRecruitmentPool)
                {
                    ++this.turnsSincePoolLastUpdate;
                }

                int recruitmentRate = (int)Math.Round(this.Empire.SimulationObject.GetPropertyBaseValue("TurnsBeforeNewHero"));
                if (this.turnsSincePoolLastUpdate >= recruitmentRate)
                {
                    this.turnsSincePoolLastUpdate -= recruitmentRate;

                    if (this.HeroesToRecruit.Count < this.maxHeroesToRecruitmentPool)
                    {
                        this.GetHeroFromPool();
                    }
                }
            }
        }

        return pass < 6;
    }
    /// <summary>
    /// An AffinityHarmony empire's recruit list is left untouched. Other empires get the vanilla
    /// refresh.
    /// </summary>
    private void RefreshHeroesToRecruitList_Xp1(bool switchOnly)
    {
        if (this.Empire.SimulationObject.Tags.Contains("AffinityHarmony") == false)
        {
            this.RefreshHeroesToRecruitList_Vanilla(switchOnly);
        }
    }
    #endregion

    #region Properties

    public override string Name
    {
        get { return "DepartmentOfEducation"; }
    }

    /// <summary>
    /// Amount of indebtedness caused by an hero recruitment.
    /// </summary>
    public float FixedHeroRecruitmentCost
    {
        get;
        private set;
    }

    /// <summary>
    /// Amount of indebtedness caused by an hero recruitment per turn and pro rata to hero's level.
    /// </summary>
    public float VariableHeroRecruitmentCost
    {
        get;
        private set;
    }

    /// <summary>
    /// Amount of indebtedness caused by an hero recruitment per turn and pro rata to empire power (hero not counted).
    /// </summary>
    public float PowerHeroCountRecruitmentCost
    {
        get;
        private set;
    }

    /// <summary>
    /// Indebtedness x coef per hero's level (< 1) when an hero costs more.
    /// </summary>
    public float HeroRecruitmentLevelRatio
    {
        get;
        private set;
    }

    /// <summary>
    /// Indebtedness of healing an hero.
    /// </summary>
    public float HeroHealingCostConstant
    {
        get;
        private set;
    }

    /// <summary>
    /// Indebtedness x coef per hero's fatigue corrected by wounded base value.
    /// </summary>
    public float HeroHealingCostFatigueCoef
    {
        get;
        private set;
    }

    /// <summary>
    /// List of owned heroes.
    /// </summary>
    public List<Hero> Heroes
    {
        // Owned heroes in hiring order. The XP and ability orders address heroes by their position
        // here, so removing a hero shifts the index of every hero after it.
        get;
        private set;
    }

    /// <summary>
    /// List of recruitable heroes.
    /// </summary>
    public List<Hero> HeroesToRecruit
    {
        // Recruits on offer. GetHeroFromPool fills it from the shared pool, and dismissals and
        // refreshes empty it back into the pool.
        get;
        private set;
    }

    /// <summary>
    /// Number of turns remaining the addition of a new hero in the pool.
    /// </summary>
    public int NewHeroRemainingTurns
    {
        get
        {
            // Rounds the rate up with CeilToInt and never goes below 0. A rate of 4.2 becomes 5,
            // and with 2 turns counted it shows 3.
            return Math.Max(Mathf.CeilToInt(this.Empire.SimulationObject.GetPropertyBaseValue("TurnsBeforeNewHero")) - this.turnsSincePoolLastUpdate
                                , 0);
        }
    }

    public bool CloneHeroPending
    {
        // Set when a clone order is posted. It is cleared when the clone is made, or at EndTurn
        // pass 6 once the heroes have been processed.
        get;
        private set;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// When base.Bind succeeds, registers one processor per order name and listens to construction
    /// completions and invasion ends. Unbind removes the same set, so any handler added here needs
    /// a matching removal there. Every construction type listed shares one handler, which expects a
    /// star system in args.Parameters[0].
    /// </summary>
    public override bool Bind()
    {
        if (base.Bind())
        {
            Diagnostics.Assert(null != this.PlayerController);
            this.PlayerController.AddOrderProcessor(Format(Orders.HeroXP), this.SetHeroXpProcessor);
            this.PlayerController.AddOrderProcessor(Format(Orders.DismissHero), this.DismissHeroProcessor);
            this.PlayerController.AddOrderProcessor(Format(Orders.FireHero), this.FireHeroProcessor);
            this.PlayerController.AddOrderProcessor(Format(Orders.HireHero), this.HireHeroProcessor);
            this.PlayerController.AddOrderProcessor(Format(Orders.AddHeroAbility), this.AddHeroAbilityProcessor);
            this.PlayerController.AddOrderProcessor(Format(Orders.AssignHeroToFleet), this.AssignHeroToFleetProcessor);
            this.PlayerController.AddOrderProcessor(Format(Orders.AssignHeroToStarSystem), this.AssignHeroToStarSystemProcessor);
            this.PlayerController.AddOrderProcessor(Format(Orders.UnassignHero), this.UnassignHeroProcessor);
            this.PlayerController.AddOrderProcessor(Format(Orders.HealHero), this.HealHeroProcessor);
            this.PlayerController.AddOrderProcessor(Format(Orders.CloneHero), this.CloneHeroProcessor);

            // Start to listen to the construction complete of system improvements. Those improvements can give
            // exeperience to the heroes.
            this.Empire.DepartmentOfIndustry.AddConstructionEventHandler(typeof(ConstructibleElement_SystemImprovement), this.DepartmentOfIndustry_ConstructibleElementConstructionEvent);
            this.Empire.DepartmentOfIndustry.AddConstructionEventHandler(typeof(ConstructibleElement_PlanetInfrastructure), this.DepartmentOfIndustry_ConstructibleElementConstructionEvent);
            this.Empire.DepartmentOfIndustry.AddConstructionEventHandler(typeof(ConstructibleElement_PlanetColonization_Colonize), this.DepartmentOfIndustry_ConstructibleElementConstructionEvent);
            this.Empire.DepartmentOfIndustry.AddConstructionEventHandler(typeof(ConstructibleElement_PlanetColonization_MoonSurvey), this.DepartmentOfIndustry_ConstructibleElementConstructionEvent);
            this.Empire.DepartmentOfIndustry.AddConstructionEventHandler(typeof(ConstructibleElement_PlanetImprovement_TerraFormation), this.DepartmentOfIndustry_ConstructibleElementConstructionEvent);
            this.Empire.DepartmentOfIndustry.AddConstructionEventHandler(typeof(ConstructibleElement_PlanetImprovement_AnomalyReduction), this.DepartmentOfIndustry_ConstructibleElementConstructionEvent);
            this.Empire.DepartmentOfIndustry.AddConstructionEventHandler(typeof(ShipDesign), this.DepartmentOfIndustry_ConstructibleElementConstructionEvent);

            // Register to the InvasionEnded event.
            this.Empire.Galaxy.InvasionEnded += this.Galaxy_InvasionEnded;
        }

        return true;
    }

    /// <summary>
    /// Runs in two passes. Pass 1 draws recruits for any TraitHeroForceClass descriptors on the
    /// empire. Pass 2 tops the list up to the cap and clears needToReloadHeroPool. Both return at
    /// once when the variant forbids generation or the recruits were already generated or loaded.
    /// </summary>
    public void GenerateAvailableHeroes(int pass)
    {
        if (this.canGenerateHeroPoolImpl() == false)
        {
            return;
        }

        if (this.needToReloadHeroPool == false)
        {
            return;
        }

        switch (pass)
        {
            case 1:
                // The part after the first underscore is taken as the class, so
                // TraitHeroForceClass_Alpha gives Alpha.
                var availableHeroesDescriptors = this.Empire.SimulationObject.GetDescriptors(d => d.Name.ToString().StartsWith("TraitHeroForceClass"));

                if (availableHeroesDescriptors.Count > 0)
                {
                    // A Stack, so classes come off in reverse order of the descriptors.
                    var classesQueue = new Stack<string>();
                    foreach (var descriptor in availableHeroesDescriptors)
                    {
                        string fullClassName = descriptor.Name.ToString();
                        Diagnostics.Assert(fullClassName.Contains("_"), "Badly formatted descriptor name " + fullClassName);
                        string forcedClass = fullClassName.Substring(fullClassName.IndexOf('_') + 1);
                        classesQueue.Push(forcedClass);
                    }

                    // Worked example with cap 2 and classes A, B, C pushed in that order. With 3
                    // left, 3 > 1 and 3 > 2, so the limit drops to 1 and one hero must have C and
                    // B. With 1 left, the first test fails, the limit is not decremented, and a
                    // hero with A is drawn. Three classes then fill two recruits.
                    uint heroesLimit = this.maxHeroesToRecruitmentPool;
                    while (classesQueue.Count > 0)
                    {
                        if (classesQueue.Count > 1 && classesQueue.Count > heroesLimit--)
                        {
                            // Pops two classes for one hero. This is reached only while more than
                            // one class is left, so the second Pop has a class to take.
                            this.GetHeroFromPool(classesQueue.Pop(), classesQueue.Pop());
                        }
                        else
                        {
                            this.GetHeroFromPool(classesQueue.Pop());
                        }
                    }
                }

                break;

            case 2:
                this.InitializeHeroesPools();
                needToReloadHeroPool = false;
                break;
            default:
                Diagnostics.LogError("[DepartmentOfEducation] GenerateAvailableHeroes: Unhandled pass " + pass);
                break;
        }
    }

    /// <summary>
    /// Removal mirrors Bind and is skipped entirely when there is no PlayerController. base.Unbind
    /// runs in both cases.
    /// </summary>
    public override void Unbind()
    {
        if (this.PlayerController != null)
        {
            this.PlayerController.RemoveOrderProcessor(Format(Orders.HeroXP), this.SetHeroXpProcessor);
            this.PlayerController.RemoveOrderProcessor(Format(Orders.DismissHero), this.DismissHeroProcessor);
            this.PlayerController.RemoveOrderProcessor(Format(Orders.FireHero), this.FireHeroProcessor);
            this.PlayerController.RemoveOrderProcessor(Format(Orders.HireHero), this.HireHeroProcessor);
            this.PlayerController.RemoveOrderProcessor(Format(Orders.AddHeroAbility), this.AddHeroAbilityProcessor);
            this.PlayerController.RemoveOrderProcessor(Format(Orders.AssignHeroToFleet), this.AssignHeroToFleetProcessor);
            this.PlayerController.RemoveOrderProcessor(Format(Orders.AssignHeroToStarSystem), this.AssignHeroToStarSystemProcessor);
            this.PlayerController.RemoveOrderProcessor(Format(Orders.UnassignHero), this.UnassignHeroProcessor);
            this.PlayerController.RemoveOrderProcessor(Format(Orders.HealHero), this.HealHeroProcessor);
            this.PlayerController.RemoveOrderProcessor(Format(Orders.CloneHero), this.CloneHeroProcessor);

            this.Empire.DepartmentOfIndustry.RemoveConstructionEventHandler(typeof(ConstructibleElement_SystemImprovement), this.DepartmentOfIndustry_ConstructibleElementConstructionEvent);
            this.Empire.DepartmentOfIndustry.RemoveConstructionEventHandler(typeof(ConstructibleElement_PlanetInfrastructure), this.DepartmentOfIndustry_ConstructibleElementConstructionEvent);
            this.Empire.DepartmentOfIndustry.RemoveConstructionEventHandler(typeof(ConstructibleElement_PlanetColonization_Colonize), this.DepartmentOfIndustry_ConstructibleElementConstructionEvent);
            this.Empire.DepartmentOfIndustry.RemoveConstructionEventHandler(typeof(ConstructibleElement_PlanetColonization_MoonSurvey), this.DepartmentOfIndustry_ConstructibleElementConstructionEvent);
            this.Empire.DepartmentOfIndustry.RemoveConstructionEventHandler(typeof(ConstructibleElement_PlanetImprovement_TerraFormation), this.DepartmentOfIndustry_ConstructibleElementConstructionEvent);
            this.Empire.DepartmentOfIndustry.RemoveConstructionEventHandler(typeof(ConstructibleElement_PlanetImprovement_AnomalyReduction), this.DepartmentOfIndustry_ConstructibleElementConstructionEvent);
            this.Empire.DepartmentOfIndustry.RemoveConstructionEventHandler(typeof(ShipDesign), this.DepartmentOfIndustry_ConstructibleElementConstructionEvent);

            // Unregister from the InvasionEnded event.
            this.Empire.Galaxy.InvasionEnded -= this.Galaxy_InvasionEnded;
        }

        base.Unbind();
    }


    /// <summary>
    /// GetHeroFromPool sends no availability mail at turn 0, so the first pass of turn 0 mails
    /// every recruit already on the list instead.
    /// </summary>
    public override bool BeginTurn(int pass)
    {
        if (pass == 0 &&
            this.gameService.GameInfo.Turn == 0 &&
            this.HeroesToRecruit != null && this.HeroesToRecruit.Count > 0)
        {
            for (int i = 0; i < this.HeroesToRecruit.Count; ++i)
            {
                NotifyNewHeroesAvailable(this.HeroesToRecruit[i]);
            }
        }

        return base.BeginTurn(pass);
    }

    /// <summary>
    /// Calls the variant chosen in the constructor.
    /// </summary>
    public override bool EndTurn(int pass)
    {
        return this.endTurnImpl(pass);
    }
    /// <summary>
    /// All the work happens in pass 6. Assigned heroes gain experience and run their own EndTurn,
    /// idle heroes only run EndTurn, and injured heroes recover fatigue without EndTurn. The
    /// recruitment countdown may then add one recruit.
    /// </summary>
    private bool EndTurn_Vanilla(int pass)
    {
        if (pass == 6)
        {
            // Process heroes hp reduction when inclusted in fleet or not healing in starsystem.
            if (this.Heroes != null)
            {
                for (int i = 0; i < this.Heroes.Count; i++)
                {
                    var hero = this.Heroes[i];
                    switch (hero.HeroStatus)
                    {
                        case Hero.Status.AssignedToFleet:
                        case Hero.Status.AssignedToStarSystem:
                            // The empire's HeroXPPerAssignedTurn is scaled by the hero's
                            // XPPerAssignedTurnBonus; for example 10 times 1.2 gives 12.
                            float xpGain = this.Empire.GetPropertyValue(SimulationObjectProperties.HeroXPPerAssignedTurn);
                            xpGain *= this.Heroes[i].GetPropertyValue(SimulationObjectProperties.XPPerAssignedTurnBonus);
                            this.HeroUpdateExperience(this.Heroes[i], xpGain);
                            hero.EndTurn();
                            break;

                        case Hero.Status.Injured:
                            // Make the hero heal.
                            this.HeroUpdateFatigue(this.Heroes[i]);
                            break;

                        case Hero.Status.Idle:
                            hero.EndTurn();
                            break;

                        default:
                            break;

                    }
                }
                this.CloneHeroPending = false;
            }

            // Update the recruitment pool (add one hero if the needed amount of turns has elapsed).
            if (this.HeroesToRecruit.Count < this.maxHeroesToRecruitmentPool)
            {
                // Worked example with a rate of 3 and room on the list: turns 1 and 2 count up,
                // and on turn 3 the count reaches 3, drops to 0 and one hero is drawn. While the
                // list is full the count stops. If it has already reached the rate, the
                // subtraction still runs and the draw is skipped.
                ++this.turnsSincePoolLastUpdate;
            }
            int recruitmentRate = (int)Math.Round(this.Empire.SimulationObject.GetPropertyBaseValue("TurnsBeforeNewHero"));
            if (this.turnsSincePoolLastUpdate >= recruitmentRate)
            {
                this.turnsSincePoolLastUpdate -= recruitmentRate;

                if (this.HeroesToRecruit.Count < this.maxHeroesToRecruitmentPool)
                {
                    this.GetHeroFromPool();
                }
            }
        }

        // True for passes below 6 and false from pass 6 on.
        return pass < 6;


    }
    #endregion

    #region methods

    /// <summary>
    /// Finds an hero by its id.
    /// </summary>
    /// <param name="name"></param>
    /// <returns>A reference to the hero or null if not found.</returns>
    public Hero FindHeroByID(int id)
    {
        // Searches only owned heroes, in order. Recruits and pool heroes are not found and give
        // null.
        for (int i = 0; i < this.Heroes.Count; i++)
        {
            if (this.Heroes[i].ID == id)
            {
                return this.Heroes[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Increases an hero's experience.
    /// </summary>
    /// <param name="name">Hero's name.</param>
    /// <param name="gainedExperience">Added experience.</param>
    public void HeroGainExperience(Hero hero, float gainedExperience)
    {
        // Public route to HeroUpdateExperience. The amount is added, with the same level-up, mail
        // and achievement effects.
        this.HeroUpdateExperience(hero, gainedExperience);
    }

    /// <summary>
    /// This method is called when an hero is injured.
    /// </summary>
    public void HeroInjured(Hero hero)
    {
        // Resets Fatigue to 1, drops the assignment and marks the hero Injured but free to
        // reassign. EndTurn then lowers Fatigue each turn while it stays above 0. The mail goes
        // only to a local player, and PlayerController must be set.
        hero.TurnBeforeLeave = this.recoveredHeroTurnBeforeLeave;
        hero.SetPropertyBaseValue("Fatigue", 1.0f);
        hero.Unassign();
        hero.HeroStatus = Hero.Status.Injured;
        hero.CanChangeAssignation = true;

        string stringParameter = string.Format("{0},{1}", hero.FirstName, hero.ID);
        // No send mail to ai player only
        if (this.PlayerController.Player.IsLocal)
        {
            Mail mailToSend = new Mail(this.Empire.Index, this.Empire.Index, "Event.HeroInjured", stringParameter);
            this.PlayerController.Mailbox.Send(mailToSend);
        }
    }

    /// <summary>
    /// Checks if the empire has slots available for a new hero
    /// regarding clone and hero slots.
    /// </summary>
    /// <param name="hero">The newly recruited hero</param>
    /// <returns>True if the hero can be hired (ie an appropriate slot is available)</returns>
    public bool CanHireHero(Hero hero)
    {
        // Needs at least one free slot of the right kind. A clone calls
        // GetAvailableSlotsCountForNewClones(true), so it may also use generic slots.
        if (hero.IsClone)
        {
            return GetAvailableSlotsCountForNewClones(true) >= 1;
        }
        else
        {
            return GetAvailableSlotsCountForNewHeroes() >= 1;
        }
    }

    /// <summary>
    /// Checks if the empire has slots available for a new hero clone.
    /// </summary>
    /// <returns>True if the hero can be hired (ie an appropriate slot is available)</returns>
    public bool CanCloneHero()
    {
        return GetAvailableSlotsCountForNewClones(true) >= 1;
    }

    /// <summary>
    /// Checks if the empire has enough money to hire the hero.
    /// </summary>
    /// <param name="hero">Targetted hero</param>
    /// <returns>True if the empire has enoug money to recruit the hero, False else.</returns>
    public bool IsHeroAffordable(Hero hero)
    {
        // A cost equal to the balance counts as affordable.
        float heroCost = hero.GetRecruitmentCost(this.Empire);
        float money = this.Empire.DepartmentOfTheTreasury.BankAccount;
        return heroCost <= money;
    }

    /// <summary>
    /// Get the number of slots available for a *new* hero (not a clone).
    /// </summary>     
    /// <returns>The number of available slots</returns>
    public int GetAvailableSlotsCountForNewHeroes()
    {
        // The ExtraClonesAllowed slots are kept for clones. While clones fit inside them, regular
        // heroes see MaxHeroes minus heroesCount; once clones spill into generic slots, the
        // combined total applies. Example with MaxHeroes 3, ExtraClonesAllowed 1 and 2 heroes:
        // with 0 clones it gives 3-2 = 1, and with 2 clones it gives (3+1)-(2+2) = 0.
        int maxHeroes = Mathf.RoundToInt(this.Empire.SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.MaxHeroes));
        int extraClonesSlots = Mathf.RoundToInt(this.Empire.SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.ExtraClonesAllowed));
        if (clonesCount < extraClonesSlots)
        {
            return maxHeroes - heroesCount;
        }
        else
        {
            return (maxHeroes + extraClonesSlots) - (heroesCount + clonesCount);
        }
    }

    /// <summary>
    /// Get the number of slots available for a *new* hero clone.
    /// </summary>
    /// <param name="includeAvailableGenericSlots">Whether to include generic hero slots unused by regular heroes.</param>
    /// <returns>The number of available slots.</returns>
    public int GetAvailableSlotsCountForNewClones(bool includeAvailableGenericSlots = true)
    {
        int maxHeroes = Mathf.RoundToInt(this.Empire.SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.MaxHeroes));
        int extraClonesSlots = Mathf.RoundToInt(this.Empire.SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.ExtraClonesAllowed));
        // With generic slots, any free slot counts: 3+1 slots with 2 heroes and 1 clone leaves 1.
        // Without them, only the extra clone slots count: 1-1 = 0.
        if (includeAvailableGenericSlots)
        {
            return (maxHeroes + extraClonesSlots) - (heroesCount + clonesCount);
        }
        else
        {
            return extraClonesSlots - clonesCount;
        }
    }

    /// <summary>
    /// Get the total number of slots available for employing heroes.
    /// </summary>
    /// <param name="includeExtraCloneSlots">Whether to include additional slots dedicated to clones.</param>
    /// <returns></returns>
    public int GetMaxHeroesCount(bool includeExtraCloneSlots = true)
    {
        // Returns MaxHeroes alone, or MaxHeroes plus ExtraClonesAllowed, each rounded to the
        // nearest integer first.
        int maxHeroes = Mathf.RoundToInt(this.Empire.SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.MaxHeroes));
        if (includeExtraCloneSlots)
        {
            int extraClonesSlots = Mathf.RoundToInt(this.Empire.SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.ExtraClonesAllowed));
            return (maxHeroes + extraClonesSlots);
        }
        else
        {
            return maxHeroes;
        }
    }

    /// <summary>
    /// Unassigns first so HeroLeave works on a hero with no fleet or system. heroMayComeBack is
    /// false, so the hero returns to the pool only if some other empire's bit is still on.
    /// </summary>
    public void FireHero(Hero hero, bool sendNotification = false)
    {
        hero.Unassign();

        this.HeroLeave(hero, false, sendNotification);
    }

    /// <summary>
    /// Adds the ability, raises AbilityPointSpent by its cost, and adds each of its descriptors
    /// that exist in the descriptor datatable. Names not found are skipped without a log.
    /// </summary>
    public void AddHeroAbility(Hero hero, HeroAbility heroAbility)
    {
        hero.HeroAbilities.Add(heroAbility);
        hero.SetPropertyBaseValue("AbilityPointSpent", hero.SimulationObject.GetPropertyBaseValue("AbilityPointSpent") + heroAbility.AbilityPointCost);

        SimulationObjectDescriptor descriptor;
        IDatatable<SimulationObjectDescriptor> datatableSimulationObjectDescriptors = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
        Diagnostics.Assert(null != datatableSimulationObjectDescriptors);

        foreach (string descriptorName in heroAbility.Descriptors)
        {
            if (datatableSimulationObjectDescriptors.TryGetValue(descriptorName, out descriptor))
            {
                hero.AddDescriptor(descriptor);
            }
        }
        hero.RefreshLocalProperties();
    }

    /// <summary>
    /// Reverses AddHeroAbility: lowers AbilityPointSpent by the cost and removes each matching
    /// descriptor before refreshing.
    /// </summary>
    public void RemoveHeroAbility(Hero hero, HeroAbility heroAbility)
    {
        hero.HeroAbilities.Remove(heroAbility);
        hero.SetPropertyBaseValue("AbilityPointSpent", hero.SimulationObject.GetPropertyBaseValue("AbilityPointSpent") - heroAbility.AbilityPointCost);

        SimulationObjectDescriptor descriptor;
        IDatatable<SimulationObjectDescriptor> datatableSimulationObjectDescriptors = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
        Diagnostics.Assert(null != datatableSimulationObjectDescriptors);

        foreach (string descriptorName in heroAbility.Descriptors)
        {
            if (datatableSimulationObjectDescriptors.TryGetValue(descriptorName, out descriptor))
            {
                hero.RemoveDescriptor(descriptor);
            }
        }

        hero.RefreshLocalProperties();
    }

    /// <summary>
    /// Calls the variant chosen in the constructor.
    /// </summary>
    public void RefreshHeroesToRecruitList(bool switchOnly)
    {
        this.refreshHeroesToRecruitListImpl(switchOnly);
    }
    /// <summary>
    /// Puts every current recruit with a bit still on back at the front of the pool, empties the
    /// list and draws a new set. Each of those heroes had this empire's bit cleared when drawn, so
    /// this empire cannot draw them again.
    /// </summary>
    private void RefreshHeroesToRecruitList_Vanilla(bool switchOnly)
    {
        int numberOfRecruitsAfterSwitchOnly = this.HeroesToRecruit.Count;
        for (int i = 0; i < this.HeroesToRecruit.Count; i++)
        {
            Hero hero = this.HeroesToRecruit[i];
            Diagnostics.Assert(null != hero);

            if (hero.PoolRecruitmentBits.Bits != 0)
            {
                DepartmentOfEducation.Pool.Insert(0, hero);
            }
        }
        this.HeroesToRecruit.Clear();

        int heroCount = (int)this.maxHeroesToRecruitmentPool;
        if (switchOnly)
        {
            // For example, with a cap of 3 and 2 recruits on offer, switchOnly draws 2 and a full
            // refresh draws 3.
            heroCount = numberOfRecruitsAfterSwitchOnly;
        }

        for (int j = 0; j < heroCount; j++)
        {
            GetHeroFromPool();
        }

        this.NotifyRecruitableHeroesCollectionChanged(CollectionChangeAction.Refresh, this.HeroesToRecruit);
    }
    /// <summary>
    /// Update hero and empire states after serialization.
    /// </summary>
    public override void PostSerialization()
    {

        // Runs after loading. Each owned hero updates its leeching state only once everything has
        // been read.
        base.PostSerialization();

        for (int i = 0; i < Heroes.Count; ++i)
        {
            Heroes[i].UpdateLeech();
        }
    }

    /// <summary>
    /// Raises the event only when it has subscribers.
    /// </summary>
    protected virtual void NotifyRecruitableHeroesCollectionChanged(CollectionChangeAction action, object element)
    {
        if (this.RecruitableHeroesCollectionChanged != null)
        {
            this.RecruitableHeroesCollectionChanged(this, new CollectionChangeEventArgs(action, element));
        }
    }
    protected virtual void NotifyMyHeroesCollectionChanged(CollectionChangeAction action, object element)
    {
        if (this.MyHeroesCollectionChanged != null)
        {
            this.MyHeroesCollectionChanged(this, new CollectionChangeEventArgs(action, element));
        }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Fills the empire's hero recruitment pool.
    /// </summary>
    private void InitializeHeroesPools()
    {
        // Starts from the current count, so recruits drawn in pass 1 count toward the cap: with
        // cap 3 and 1 forced-class recruit, two more are drawn. A draw that adds nobody still uses
        // up an iteration.
        for (int i = HeroesToRecruit.Count; i < this.maxHeroesToRecruitmentPool; ++i)
        {
            this.GetHeroFromPool();
        }
    }

    /// <summary>
    /// Gets a hero from the pool of hero.
    /// </summary>
    private void GetHeroFromPool(string forcedClass1 = null, string forcedClass2 = null)
    {
        // Draws one recruit for this empire. Each round makes as many random tries as the pool
        // holds and takes the first hero whose bit for this empire is on and who has the forced
        // classes. If a round fails, FillGlobalPool adds heroes and one more round runs; after
        // that the method gives up without adding anyone.
        if (Pool != null)
        {
            if (Pool.Count == 0)
            {
                // An empty pool is refilled before drawing.
                FillGlobalPool();
            }

            bool poolFull = false;
            Hero hero = null;
            // Reseeding from the galaxy seed on every call means two calls against the same pool
            // contents and order make the same picks.
            UnityEngine.Random.seed = (int)this.Empire.Galaxy.Seed;
            while (null == hero)
            {
                for (int i = 0; i < Pool.Count; ++i)
                {
                    // Indices are random with repetition, so a round of Pool.Count tries can miss
                    // an eligible hero.
                    int randomHero = UnityEngine.Random.Range(0, Pool.Count);

                    // Is the hero is the pool available for the empire ?
                    if (Pool[randomHero].PoolRecruitmentBits.AnyOn(this.Empire.Bit))
                    {
                        hero = Pool[randomHero];

                        // Check if this hero has all the specified classes (unless we have none set).
                        if (!string.IsNullOrEmpty(forcedClass1))
                        {
                            // forcedClass2 is tested only when forcedClass1 is set.
                            if (!hero.SimulationObject.DescriptorExists(d => (d.Name == forcedClass1)))
                            {
                                // hero is cleared before each "continue", so a rejected pick
                                // does not stop the outer while.
                                hero = null;
                                continue;
                            }
                            if (!string.IsNullOrEmpty(forcedClass2) && !hero.SimulationObject.DescriptorExists(d => (d.Name == forcedClass2)))
                            {
                                hero = null;
                                continue;
                            }
                        }

                        // For the profile matching EndlessHeroName, AI empires and human empires
                        // without DLC.EmperorEdition.Installed never take the hero. They reject it
                        // and keep drawing, or return with no recruit when it is the only hero in
                        // the pool.
                        if (hero.HeroProfile.Name == EndlessHeroName)
                        {
                            if (this.Empire.EmpirePlayerType == global::Empire.PlayerType.Human)
                            {
                                if (DLC.EmperorEdition.Installed == false)
                                {
                                    if (DepartmentOfEducation.Pool.Count == 1)
                                    {
                                        // Last hero on the pool, do not take it. Instead
                                        // the hero pool will be full at the moment so we'll
                                        // handle that later.
                                        return;
                                    }
                                    else
                                    {
                                        // Dispatching
                                        hero = null;
                                        continue;
                                    }
                                }
                            }
                            else if (this.Empire.EmpirePlayerType == global::Empire.PlayerType.AI)
                            {
                                if (DepartmentOfEducation.Pool.Count == 1)
                                {
                                    // Last hero on the pool, do not take it. Instead
                                    // the hero pool will be full at the moment so we'll
                                    // handle that later.
                                    return;
                                }
                                else
                                {
                                    // Dispatching
                                    hero = null;
                                    continue;
                                }
                            }
                        }

                        // Taking the hero clears this empire's bit, removes it from the pool,
                        // marks it available and adds it to the recruit list. At turn 0 the
                        // availability mail is left to BeginTurn.
                        hero.PoolRecruitmentBits.SetOff(this.Empire.Bit);
                        Pool.RemoveAt(randomHero);
                        hero.HeroStatus = Hero.Status.AvailableForRecruitment;
                        hero.SimulationObject.RefreshProperties();

                        this.HeroesToRecruit.Add(hero);

                        this.NotifyRecruitableHeroesCollectionChanged(CollectionChangeAction.Add, this.HeroesToRecruit);

                        if (this.gameService.GameInfo.Turn != 0)
                        {
                            NotifyNewHeroesAvailable(hero);
                        }
                        return;
                    }
                    else
                    {
                        Diagnostics.Log("fail, " + DepartmentOfEducation.Pool[randomHero].PoolRecruitmentBits.ToStringBinary());
                    }
                }
                // The first failed round adds heroes through FillGlobalPool and the second breaks
                // out, so at most two rounds run.
                if (poolFull)
                {
                    break;
                }
                poolFull = true;
                this.FillGlobalPool();
            }
        }
    }

    /// <summary>
    /// Without the expansion, generation is always allowed.
    /// </summary>
    private bool CanGenerateHeroPool_Vanilla()
    {
        return true;
    }

    /// <summary>
    /// Fills the pool of hero that empires can use for physical recruitment.
    /// </summary>
    private void FillGlobalPool()
    {
        // Appends one hero for each profile whose CreateHero returns a hero, keeps heroes already
        // in the pool, and clears the shared clone counters.
        IDatatable<HeroProfile> datatableHeroProfiles = _Datatables.GetDatatable<IDatatable<HeroProfile>>();
        Diagnostics.Assert(null != datatableHeroProfiles, "[DepartmentOfEducation] FillGlobalPool: hero profiles datatable is null.");

        HeroCloneCounters.Clear();

        // Iterate over the datatable and add heroes if allowed/needed
        foreach (HeroProfile heroProfile in datatableHeroProfiles.GetValues())
        {
            Hero hero = heroProfile.CreateHero();
            if (hero != null)
            {
                DepartmentOfEducation.Pool.Add(hero);
                Diagnostics.Assert(null != this.gameService.Game.Galaxy);
                Diagnostics.Assert(null != this.gameService.Game.Galaxy.Empires);
                // Turns on the low Empires.Length + 1 bits: with 4 empires, 2 << 4 = 32, and 32 -
                // 1 = 31, which is binary 11111.
                hero.PoolRecruitmentBits.Bits = (2u << (this.gameService.Game.Galaxy.Empires.Length)) - 1;
            }
        }

        // Counts how many times heroes were added to the pool. It is saved as the Pool element's
        // Index attribute.
        ++(IndexFirstName);
    }

    /// <summary>
    /// Adds experience so an hero.
    /// </summary>
    /// <param name="name">Hero to affect.</param>
    /// <param name="gainedExperience">Amount of experience.</param>
    private void HeroUpdateExperience(Hero hero, float gainedExperience)
    {
        // Adds the gain to CurrentXP, then walks the HeroLeveling table. An entry whose Level
        // equals the hero's level and whose Xp is reached raises the level by one and adds that
        // entry's AbilityPointGain. The last entry is never used as a step. The do-while repeats
        // until a pass raises nothing, and a single mail reports the final level.
        float oldExperience = hero.SimulationObject.GetPropertyBaseValue("CurrentXP");
        float newExperience = oldExperience + gainedExperience;
        hero.SimulationObject.SetPropertyBaseValue("CurrentXP", newExperience);
        hero.SimulationObject.RefreshProperties();

        IDatatable<HeroLeveling> heroLevelingDatatable = _Datatables.GetDatatable<IDatatable<HeroLeveling>>();
        Diagnostics.Assert(null != heroLevelingDatatable);

        HeroLeveling[] heroLevelings = heroLevelingDatatable.GetValues();

        float currentSimulationLevel = hero.SimulationObject.GetPropertyBaseValue("Level");
        bool leveledUp;
        bool sendNotification = false;
        do
        {
            leveledUp = false;
            // Example with entries Level 1 at 100 XP and Level 2 at 250 XP plus a final entry: a
            // level-1 hero reaching 300 XP rises to 2 at i = 0 and to 3 at i = 1 in the same pass.
            // The next pass finds no match and stops.
            for (int i = 0; i < heroLevelings.Length - 1; i++)
            {
                if (heroLevelings[i].Level == currentSimulationLevel && heroLevelings[i].Xp <= newExperience)
                {
                    leveledUp = true;
                    sendNotification = true;

                    hero.SetPropertyBaseValue("Level", ++currentSimulationLevel);

                    int abilityPoints = (int)hero.SimulationObject.GetPropertyBaseValue("AbilityPoint");
                    abilityPoints += heroLevelings[i].AbilityPointGain;

                    hero.SetPropertyBaseValue("AbilityPoint", abilityPoints);

                    hero.RefreshProperties();

                    this.HeroLevelUp(hero, currentSimulationLevel);
                }
            }
        } while (leveledUp);

        // Sent whenever at least one level was gained, with no check for a local player.
        if (sendNotification)
        {
            string stringParameter = string.Format("{0},{1},{2}", hero.FirstName, hero.ID, currentSimulationLevel);

            Mail mailToSend = new Mail(this.Empire.Index, this.Empire.Index, "Event.HeroLevelUp", stringParameter);
            this.PlayerController.Mailbox.Send(mailToSend);
        }

        IAchievementElementDatatable achievementDatatable = _Datatables.GetDatatable<IAchievementElementDatatable>();
        Diagnostics.Assert(null != achievementDatatable);

        //Hero level achievements
        AchievementDatatableElement_NarrativeEvent heroLeveledUpAchievement1 = achievementDatatable.GetValue(AchievementDatatableElement_NarrativeEvent.FirstHeroLevelX) as AchievementDatatableElement_NarrativeEvent;
        Diagnostics.Assert(heroLeveledUpAchievement1 != null);

        AchievementDatatableElement_NarrativeEvent heroLeveledUpAchievement2 = achievementDatatable.GetValue(AchievementDatatableElement_NarrativeEvent.FirstHeroLevelY) as AchievementDatatableElement_NarrativeEvent;
        Diagnostics.Assert(heroLeveledUpAchievement2 != null);

        // Only the final level is compared with the two values read from the achievement
        // datatable, so at most one of the two refreshes per call.
        if (currentSimulationLevel == int.Parse(heroLeveledUpAchievement1.Value))
        {
            Diagnostics.Assert(AchievementManager.Instance != null);
            AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_NarrativeEvent.FirstHeroLevelX, this.Empire);
        }
        else if (currentSimulationLevel == int.Parse(heroLeveledUpAchievement2.Value))
        {
            Diagnostics.Assert(AchievementManager.Instance != null);
            AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_NarrativeEvent.FirstHeroLevelY, this.Empire);
        }
    }

    /// <summary>
    /// Called once for each level gained, and acts only for the local player's empire. A hero
    /// reaching 20 meets both tests.
    /// </summary>
    private void HeroLevelUp(Hero hero, float level)
    {
        var sessionService = _Services.GetService<ISessionService>();

        Player player = sessionService.LocalPlayer;
        if (this.Empire == player.Empire)
        {
            if (level >= 10.0f)
            {
                // 1 hero at level 10!
                _Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.HERO_LEVEL_10.ToString());
            }
            if (level >= 20.0f)
            {
                // 1 hero at level 20!
                _Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.HERO_LEVEL_20.ToString());
            }
        }
    }

    private void HeroUpdateFatigue(Hero hero)
    {
        // Lowers Fatigue by FatigueRecoveryPerTurn while it is above 0. The result can drop below
        // 0: 0.1 minus 0.25 gives -0.15, which ends further recovery.
        float fatigue = hero.SimulationObject.GetPropertyBaseValue("Fatigue");

        if (fatigue > 0)
        {
            fatigue -= hero.SimulationObject.GetPropertyBaseValue("FatigueRecoveryPerTurn");
            hero.SetPropertyBaseValue("Fatigue", fatigue);
            hero.SimulationObject.RefreshProperties();
        }
    }

    private void HeroLeave(Hero hero, bool heroMayComeBack, bool sendNotification = false)
    {
        // Detaches the hero from the empire's simulation and list, optionally gives this empire
        // its bit back, and returns the hero to the front of the pool when any bit is on. It then
        // sets the hero Idle and free to move and lowers the matching counter. Callers unassign
        // the hero first, as FireHero does.
        this.Empire.SimulationObject.RemoveObject(hero.SimulationObject);
        this.Empire.RefreshLocalProperties();
        hero.RefreshLocalProperties();

        this.Heroes.Remove(hero);
        this.NotifyMyHeroesCollectionChanged(CollectionChangeAction.Remove, hero);

        if (heroMayComeBack)
        {
            hero.PoolRecruitmentBits.SetOn(this.Empire.Bit);
        }

        if (hero.PoolRecruitmentBits.Bits != 0)
        {
            DepartmentOfEducation.Pool.Insert(0, hero);
        }

        hero.HeroStatus = Hero.Status.Idle;
        hero.CanChangeAssignation = true;

        if (hero.IsClone)
        {
            --this.clonesCount;
        }
        else
        {
            --this.heroesCount;
        }

        if (sendNotification)
        {
            string stringParameter = string.Format("{0},{1}", hero.FirstName, hero.ID);
            Mail mailToSend = new Mail(this.Empire.Index, this.Empire.Index, "Event.HeroLeft", stringParameter);
            this.PlayerController.Mailbox.Send(mailToSend);
        }
    }

    /// <summary>
    /// Handles the complete construction of a system improvement.
    /// </summary>
    /// <param name="sender">Sender of the event.</param>
    /// <param name="args">Arguments of the event.</param>
    /// <param name="action">Kind of event.</param>
    private void DepartmentOfIndustry_ConstructibleElementConstructionEvent(object sender, DepartmentOfIndustry.ConstructionEventArgs args, DepartmentOfIndustry.ConstructionEventAction action)
    {
        // Update hero xp only if the constuction is complete
        if (action == DepartmentOfIndustry.ConstructionEventAction.Completed)
        {
            // Construction XP is the empire's HeroXPPerConstruction plus one hundredth of the
            // element's cost, times the system hero's XPPerConstructionBonus: 5 + 200/100 = 7, and
            // 7 times 1.5 gives 10.5. Only the hero assigned to the star system in Parameters[0]
            // gains it.
            ConstructibleElement constructibleElement = args.ConstructibleElement;

            StarSystem starSystem = args.Parameters[0] as StarSystem;
            if (starSystem.Hero != null)
            {
                float xpGain = this.Empire.GetPropertyValue(SimulationObjectProperties.HeroXPPerConstruction) + (constructibleElement.GetCost(this.Empire, starSystem) / 100f);
                xpGain *= starSystem.Hero.GetPropertyValue(SimulationObjectProperties.XPPerConstructionBonus);
                this.HeroUpdateExperience(starSystem.Hero, xpGain);
            }
        }
    }


    private void NotifyNewHeroesAvailable(Hero hero)
    {
        // Mails only a local human player. AI and remote empires get no message.
        if (hero == null)
        {
            return;
        }

        if (this.Empire.Player.IsLocal && this.Empire.EmpirePlayerType == global::Empire.PlayerType.Human)
        {
            string stringParameter = string.Format("{0},{1}", hero.FirstName, hero.ID);
            Mail mailToSend = new Mail(this.Empire.Index, this.Empire.Index, "Event.HeroAvailable", stringParameter);
            this.PlayerController.Mailbox.Send(mailToSend);
        }
    }

    /// <summary>
    /// When this empire loses a system, its heroes whose fleets orbit that system start leeching;
    /// when it gains one, they stop. Heroes assigned to star systems are not touched.
    /// </summary>
    private void Galaxy_InvasionEnded(Empire oldOwner, Empire newOwner, StarSystem system)
    {
        if (oldOwner == this.Empire)
        {
            for (int i = 0; i < Heroes.Count; ++i)
            {
                if (Heroes[i].Fleet != null && system == Heroes[i].Fleet.Orbit)
                {
                    Heroes[i].StartLeech();
                }
            }
        }
        else if (newOwner == this.Empire)
        {
            for (int i = 0; i < Heroes.Count; ++i)
            {
                if (Heroes[i].Fleet != null && system == Heroes[i].Fleet.Orbit)
                {
                    Heroes[i].StopLeech();
                }
            }
        }
    }
    #endregion

    #region Orders Enum
    /// <summary>
    /// Order names used by the Order methods, Bind and Unbind. Each is passed through Format
    /// wherever it is used, so the posted name and the registered name come from the same entry.
    /// </summary>
    public static class Orders
    {
        public static StaticString HeroXP = "Hero.XP";
        public static StaticString DismissHero = "Hero.Dismiss";
        public static StaticString FireHero = "Hero.Fire";
        public static StaticString HireHero = "Hero.Hire";
        public static StaticString AddHeroAbility = "Hero.Add.Ability";
        public static StaticString AssignHeroToFleet = "Hero.Assign.Fleet";
        public static StaticString AssignHeroToStarSystem = "Hero.Assign.StarSystem";
        public static StaticString UnassignHero = "Hero.Unassign";
        public static StaticString HealHero = "Hero.Heal";
        public static StaticString CloneHero = "Hero.Clone";
    }

    /// <summary>
    /// Signatures of the variant methods bound in the constructor.
    /// </summary>
    private delegate bool CanGenerateHeroPoolHandler();
    private delegate bool EndTurnHandler(int pass);
    private delegate void RefreshHeroesToRecruitListHandler(bool switchOnly);
    #endregion
}
