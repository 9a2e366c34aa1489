/*
 * Runs an empire's AI hero management each turn: healing injured heroes, choosing one hero to hire
 * or clone, spending ability points, and placing heroes on star systems and fleets. Process runs
 * the phases in a fixed order. Recruitment rebuilds heroClassNeed, and the level-up and
 * assignation phases read it afterwards. Each phase either posts alert messages to the parent
 * blackboard or issues department orders directly, and EndProcess turns engage, clone and heal
 * messages taken from the blackboard into orders. heroInfos is seeded in the constructor and kept
 * in step with the hero collection through the event handler hooked up in Bind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public class EducationMinister : Minister
{
    /// <summary>
    /// Per-hero working record that pairs a hero with its recruitment score (Fitness) and its
    /// scored assignation options. CompareTo reverses the float comparison, so List.Sort puts the
    /// highest Fitness first. For example, Fitness 3 against 5 gives 3.CompareTo(5) = -1, which
    /// becomes 1, so the 5 entry sorts ahead. A null other returns -1, so non-null entries sort
    /// before null.
    /// </summary>
    public class HeroInfo : IComparable<HeroInfo>
    {
        public HeroInfo(Hero hero)
        {
            this.Hero = hero;
            // ComputeFitness clears this list and refills it with one entry per assignation bucket
            // (administrator, corporate, fighter, explorater), then ProcessAssignation sorts it so
            // that index 0 holds the best.
            AssignationFitnesses = new List<KeyValuePair<string, float>>();
        }

        public Hero Hero { get; set; }

        public Hero.Status PreferedAssignation { get; set; }

        public float Fitness { get; set; }

        public List<KeyValuePair<string, float>> AssignationFitnesses { get; private set; }

        public bool AlreadyModified { get; set; }

        public int CompareTo(HeroInfo other)
        {
            if (other == null)
            {
                return -1;
            }

            return -1 * Fitness.CompareTo(other.Fitness);
        }
    }

    /// <summary>
    /// Prefix joined to each key name in RefreshRegistryValues to read personality overrides.
    /// </summary>
    private const string EducationMinisterRegistry = "/Game/AI/Ministers/EducationMinister/";

    private List<HeroInfo> heroToRecruitInfos;
    private List<HeroInfo> heroInfos;
    private Dictionary<string, float> heroClassNeed;

    /// <summary>
    /// Injured heroes whose Fatigue is below this value are queued for healing in ProcessHeal. Like
    /// the other tunables, it is replaced in RefreshRegistryValues, which falls back to the same
    /// default.
    /// </summary>
    private float fatigueLimitToHeal = 0.5f;
 
    private float administratorPeaceFactor = 1.0f;
    private float administratorNeutralFactor = 0.75f;
    private float administratorWarFactor = 0.25f;
    private float administratorDefaultFactor = 0.5f;

    /// <summary>
    /// Risk term in ComputeFighterNeed, chosen by the empire's overall diplomatic state: war, peace
    /// or neutral.
    /// </summary>
    private float needFighterWar = 1.0f;
    private float needFigherPeace = 0.0f;
    private float needFighterNeutral = 0.5f;

    /// <summary>
    /// Weight applied to the class parameters of abilities that depend on a candidate ability, so
    /// that unlocking prerequisites earns part of the value of what they lead to.
    /// </summary>
    private float abilitySpreadCoef = 0.3f;

    /// <summary>
    /// Per-war multiplier on commander and pilot fitness in ComputeFitness; with 2 wars and 0.1,
    /// those fitnesses are scaled by 1.2.
    /// </summary>
    private float warBonusFleetAssignement = 0.1f;

    /// <summary>
    /// Sum of each class's AI parameter over every datatable ability whose ModifyStats parameter is
    /// zero. Filled once in the constructor and used as denominators in ComputeFitness to turn a
    /// hero's own ability totals into ratios.
    /// </summary>
    private float administratorTotalAbilities = 0f;
    private float corporateTotalAbilities = 0f;
    private float pilotTotalAbilities = 0f;
    private float adventurerTotalAbilities = 0f;
    private float commanderTotalAbilities = 0f;

    /// <summary>
    /// Maps each hero attribute to the class it favours: Labor to Administrator, Wit to Corporate,
    /// Melee to Commander, Offense to Pilot and Defense to Adventurer. Any attribute name outside
    /// these five keys throws when looked up in ComputeFitness or ComputeRecruitementNeed.
    /// </summary>
    private Dictionary<StaticString, StaticString> heroClassAttributeAffinity;
    /// <summary>
    /// Marks each class as system-side or fleet-side, which decides which fitnesses that class's
    /// need multiplies in ComputeFitness.
    /// </summary>
    private Dictionary<StaticString, string> heroClassAssignmentAffinity;
    /// <summary>
    /// Per-class turn counter. A hero joining resets its classes to 0, BeginProcess raises the
    /// counter by one each turn up to timerNbTurn, and ComputeRecruitementNeed scales own-class
    /// attributes by timer times timerStep.
    /// </summary>
    private Dictionary<string, int> heroClassTimer;

    private static StaticString administrator = new StaticString("Administrator");
    private static StaticString corporate = new StaticString("Corporate");
    private static StaticString commander = new StaticString("Commander");
    private static StaticString adventurer = new StaticString("Adventurer");
    private static StaticString pilot = new StaticString("Pilot");

    /// <summary>
    /// These two are assignation buckets used by ProcessAssignation, not hero classes; fighter
    /// merges pilot and commander fitness, and explorater merges adventurer and commander fitness.
    /// </summary>
    private static StaticString fighter = new StaticString("Fighter");
    private static StaticString explorater = new StaticString("Explorater");

    private static StaticString labor = new StaticString("Labor");
    private static StaticString wit = new StaticString("Wit");
    private static StaticString melee = new StaticString("Melee");
    private static StaticString offense = new StaticString("Offense");
    private static StaticString defense = new StaticString("Defense");

    /// <summary>
    /// timerNbTurn is the number of turns it takes, at timerStep per turn, for the recruitment
    /// timer factor to climb from 0 to full. A timer of 5 gives a factor of 5 × 0.1 = 0.5.
    /// </summary>
    private static float timerStep = 0.1f;
    private static int timerNbTurn = (int)(1 / timerStep);

    // Properties

    public override string Name
    {
        get { return "EducationMinister"; }
    }

    /// <summary>
    /// Exposes the live list, not a copy, so callers see the entries that the collection-changed
    /// handler adds and removes.
    /// </summary>
    public List<HeroInfo> HeroInfos
    {
        get { return heroInfos; }
    }

    // Constructor

    public EducationMinister(AI_Master master)
        : base(master)
    {
        heroToRecruitInfos = new List<HeroInfo>();
        heroInfos = new List<HeroInfo>();
        heroClassNeed = new Dictionary<string, float>();

        // Only heroes present at construction are wrapped here; later arrivals and departures come
        // through DepartmentOfEducation_MyHeroesCollectionChanged once Bind has run.
        for (int i = 0; i < Empire.DepartmentOfEducation.Heroes.Count; i++)
        {
            HeroInfo heroInfo = new HeroInfo(Empire.DepartmentOfEducation.Heroes[i]);
            heroInfos.Add(heroInfo);
        }

        heroClassAttributeAffinity = new Dictionary<StaticString, StaticString>
        {
            { labor, administrator },
            { wit, corporate },
            { melee, commander},
            { offense, pilot },
            { defense, adventurer }
        };

        heroClassAssignmentAffinity = new Dictionary<StaticString, string>
        {
            { administrator, "System" },
            { corporate, "System" },
            { commander, "Fleet" },
            { pilot, "Fleet" },
            { adventurer, "Fleet" }
        };

        // All timers start at the cap, so no class is damped in recruitment scoring until a hero
        // of that class joins.
        heroClassTimer = new Dictionary<string, int>
        {
            { administrator, timerNbTurn },
            { corporate, timerNbTurn },
            { commander, timerNbTurn },
            { pilot, timerNbTurn },
            { adventurer, timerNbTurn }
        };

        // Uses the same ModifyStats == 0 filter as the per-hero totals in ComputeFitness, so a
        // hero's ratio compares like with like.
        IDatatable<HeroAbility> abilityDatatable = _Datatables.GetDatatable<IDatatable<HeroAbility>>();
        foreach (HeroAbility ability in abilityDatatable.GetValues())
        {
            if (ability.AIParameters.GetAIParameter(new StaticString("ModifyStats")) == 0f)
            {
                administratorTotalAbilities += ability.AIParameters.GetAIParameter(administrator);
                corporateTotalAbilities += ability.AIParameters.GetAIParameter(corporate);
                pilotTotalAbilities += ability.AIParameters.GetAIParameter(pilot);
                adventurerTotalAbilities += ability.AIParameters.GetAIParameter(adventurer);
                commanderTotalAbilities += ability.AIParameters.GetAIParameter(commander);
            }
        }
    }

    // Processing

    public override void Bind()
    {
        base.Bind();
        // Keeps heroInfos in step with the empire's heroes; Unbind removes the same handler, since
        // delegates built from the same method and target compare equal.
        this.Empire.DepartmentOfEducation.MyHeroesCollectionChanged += new System.ComponentModel.CollectionChangeEventHandler(DepartmentOfEducation_MyHeroesCollectionChanged);
    }

    public override void Unbind()
    {
        base.Unbind();
        this.Empire.DepartmentOfEducation.MyHeroesCollectionChanged -= new System.ComponentModel.CollectionChangeEventHandler(DepartmentOfEducation_MyHeroesCollectionChanged);
    }

    /// <summary>
    /// Waits one step before working. It then clears the per-turn AlreadyModified marks and empties
    /// heroClassNeed, which ProcessRecruitement refills before anything reads it. Each class timer
    /// is raised by one until it reaches the cap. Every class name in the datatable must be a key
    /// of heroClassTimer, or the indexer throws.
    /// </summary>
    public override IEnumerator BeginProcess()
    {
        // Unmark the heroes
        yield return null;
        for (int i = 0; i < heroInfos.Count; i++)
        {
            heroInfos[i].AlreadyModified = false;
        }
        
        IDatatable<HeroClass> classTable = _Datatables.GetDatatable<IDatatable<HeroClass>>();
        heroClassNeed.Clear();

        HeroClass[] classes = classTable.GetValues();

        for (int classIndex = 0; classIndex < classes.Length; classIndex++)
        {
            if (heroClassTimer[classes[classIndex].Name] < timerNbTurn)
            {
                heroClassTimer[classes[classIndex].Name]++;
            }
        }
    }

    /// <summary>
    /// Handles at most one engage message and one clone message each turn, ordering a hire or clone
    /// of the hero wrapped in its first parameter. The heal message can carry many heroes, and each
    /// parameter that is a Hero gets a heal order. Parameters of any other type are skipped by the
    /// as casts.
    /// </summary>
    public override IEnumerator EndProcess()
    {
        yield return base.EndProcess();

        if (Parent.AIBlackboard.ContainsKey(AI_Master.Message.EconomyHeroEngage))
        {
            AIMessage alert = Parent.AIBlackboard.PopMessage(AI_Master.Message.EconomyHeroEngage);
            HeroInfo heroInfo = alert.GetParameter(0) as HeroInfo;
            if (heroInfo != null)
            {
                Hero wantedHero = heroInfo.Hero;
                this.Empire.DepartmentOfEducation.OrderHeroHire(wantedHero);
            }
        }

        if (Parent.AIBlackboard.ContainsKey(AI_Master.Message.EconomyHeroClone))
        {
            AIMessage alert = Parent.AIBlackboard.PopMessage(AI_Master.Message.EconomyHeroClone);
            HeroInfo heroInfo = alert.GetParameter(0) as HeroInfo;
            if (heroInfo != null)
            {
                Hero wantedHero = heroInfo.Hero;
                this.Empire.DepartmentOfEducation.OrderHeroClone(wantedHero);
            }
        }
		
        if (Parent.AIBlackboard.ContainsKey(AI_Master.Message.EconomyHeroHeal))
        {
            AIMessage alert = Parent.AIBlackboard.PopMessage(AI_Master.Message.EconomyHeroHeal);
            for (uint i = 0; i < alert.GetParametersCount(); ++i)
            {
                Hero hero = alert.GetParameter(i) as Hero;
                if (hero != null)
                {
                    this.Empire.DepartmentOfEducation.OrderHeroHeal(hero);
                }
            }
        }
    }

    /// <summary>
    /// The order matters: ProcessRecruitement rebuilds heroClassNeed after BeginProcess cleared it,
    /// and ProcessLevelUp and ProcessAssignation index that dictionary for each hero's classes.
    /// </summary>
    public override IEnumerator Process()
    {
        yield return base.Process();
        yield return ProcessHeal();
        yield return ProcessRecruitement();
        yield return ProcessLevelUp();
        yield return ProcessAssignation();
    }

    // Internal

    public override void RefreshRegistryValues()
    {
        // Replaces each tunable with the empire personality's registry value, using the field
        // initialisers' defaults as fallbacks.
        base.RefreshRegistryValues();
        fatigueLimitToHeal = this.Empire.PersonalityController.GetRegistryValue<float>(EducationMinisterRegistry + "FatigueLimitToHeal", 0.5f);

        administratorPeaceFactor = this.Empire.PersonalityController.GetRegistryValue<float>(EducationMinisterRegistry + "AdministratorPeaceFactor", 1f);
        administratorNeutralFactor = this.Empire.PersonalityController.GetRegistryValue<float>(EducationMinisterRegistry + "AdministratorNeutralFactor", 0.75f);
        administratorWarFactor = this.Empire.PersonalityController.GetRegistryValue<float>(EducationMinisterRegistry + "AdministratorWarFactor", 0.25f);
        administratorDefaultFactor = this.Empire.PersonalityController.GetRegistryValue<float>(EducationMinisterRegistry + "AdministratorDefaultFactor", 0.5f);

        needFighterWar = this.Empire.PersonalityController.GetRegistryValue<float>(EducationMinisterRegistry + "NeedFighterWar", 1f);
        needFigherPeace = this.Empire.PersonalityController.GetRegistryValue<float>(EducationMinisterRegistry + "NeedFighterPeace", 0f);
        needFighterNeutral = this.Empire.PersonalityController.GetRegistryValue<float>(EducationMinisterRegistry + "NeedFighterNeutral", 0.5f);

        warBonusFleetAssignement = this.Empire.PersonalityController.GetRegistryValue<float>(EducationMinisterRegistry + "WarBonusFleetAssignement", 0.1f);
        abilitySpreadCoef = this.Empire.PersonalityController.GetRegistryValue<float>(EducationMinisterRegistry + "AbilitySpreadCoef", 0.3f);
    }

    /// <summary>
    /// On Remove, every HeroInfo whose hero ID matches the removed hero is dropped. On Add, the new
    /// hero is wrapped, and the timers of its first two HeroClass descriptors drop to 0, which
    /// damps recruitment scoring for those classes until BeginProcess brings them back up. An added
    /// element must be a Hero with at least two class descriptors, or this throws.
    /// </summary>
    private void DepartmentOfEducation_MyHeroesCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs e)
    {
        if (e.Action == System.ComponentModel.CollectionChangeAction.Remove)
        {
            Hero removedHero = e.Element as Hero;
            if (removedHero != null)
            {
                heroInfos.RemoveAll(heroInfo => heroInfo.Hero.ID == removedHero.ID);
            }
        }

        if (e.Action == System.ComponentModel.CollectionChangeAction.Add)
        {
            Hero newHero = e.Element as Hero;
            heroInfos.Add(new HeroInfo(newHero));
            string[] types = newHero.SimulationObject.GetDescriptorShortNamesFromType("HeroClass");
            heroClassTimer[types[0]] = 0;
            heroClassTimer[types[1]] = 0;
        }
    }

    /// <summary>
    /// Collects injured heroes under the fatigue limit; with a limit of 0.5, fatigue 0.3 qualifies
    /// and 0.7 does not. All of them go out as parameters of a single alert, and no message is
    /// posted when none qualify.
    /// </summary>
    private IEnumerator ProcessHeal()
    {
        List<Hero> heroToHeal = new List<Hero>();
        for (int i = 0; i < heroInfos.Count; i++)
        {
            if (heroInfos[i].Hero.HeroStatus == Hero.Status.Injured)
            {
                float fatigue = heroInfos[i].Hero.GetPropertyValue("Fatigue");
                if (fatigue < fatigueLimitToHeal)
                {
                    heroToHeal.Add(heroInfos[i].Hero);
                }
            }
        }

        if (heroToHeal.Count > 0)
        {
            Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_Master.Message.EducationHeroHeal, AIMessage.AIMessageType.Alert, 1, 1, heroToHeal.ToArray()));
        }
        
        yield break;
    }

    private IEnumerator ProcessRecruitement()
    {
        // This phase compute the hero need : adm, comm, explorer, ...
        // it also add to the list the heroes that can be clone
        ComputeHeroClassNeed();

        heroToRecruitInfos.Clear();
        int heroToRecruitIndex = 0;

        // Add and compute the recrutable heroes
        for (heroToRecruitIndex = 0; heroToRecruitIndex < Empire.DepartmentOfEducation.HeroesToRecruit.Count; heroToRecruitIndex++)
        {
            HeroInfo heroInfo = new HeroInfo(Empire.DepartmentOfEducation.HeroesToRecruit[heroToRecruitIndex]);
            heroToRecruitInfos.Add(heroInfo);
            ComputeRecruitementNeed(heroToRecruitInfos[heroToRecruitIndex]);
        }
        // With the AffinityHoratio tag, when cloning is possible and none is pending, every
        // non-injured owned hero also becomes a candidate. The index carries on from the first
        // loop, so it keeps addressing the entry just appended.
        if (Empire.SimulationObject.Tags.Contains("AffinityHoratio") && Empire.DepartmentOfEducation.CanCloneHero() && !Empire.DepartmentOfEducation.CloneHeroPending)
        {
            foreach (Hero currentHero in Empire.DepartmentOfEducation.Heroes)
            {
                if (currentHero.HeroStatus != Hero.Status.Injured)
                {
                    heroToRecruitInfos.Add(new HeroInfo(currentHero));
                    ComputeRecruitementNeed(heroToRecruitInfos[heroToRecruitIndex]);
                    heroToRecruitIndex++;
                }
            }
        }
         
        // Sort the recruting
        if (heroToRecruitInfos.Count == 0)
        {
            yield break;
        }

        // The sorting is done according to the compute metrics
        heroToRecruitInfos.Sort();

        // Decide to recruit or not
        foreach (HeroInfo heroToRecruit in heroToRecruitInfos)
        {
            if (Empire.DepartmentOfEducation.IsHeroAffordable(heroToRecruit.Hero))
            {
                // The best-ranked affordable entry is ordered, and the loop stops once a message
                // is posted.
                if (Empire.DepartmentOfEducation.Heroes.Contains(heroToRecruit.Hero))
                {
                    Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_Master.Message.EducationHeroClone, AIMessage.AIMessageType.Alert, 1, 1, heroToRecruit));
                    break;
                }
                else if (Empire.DepartmentOfEducation.CanHireHero(heroToRecruit.Hero))
                {
                    Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_Master.Message.EducationHeroEngage, AIMessage.AIMessageType.Alert, 1, 1, heroToRecruit));
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Every hero with ability points gets abilities chosen and ordered. The coroutine yields once
    /// after each such hero, spreading the work across steps.
    /// </summary>
    private IEnumerator ProcessLevelUp()
    {
        // Computing the abilities to unlock here
        for (int heroIndex = 0; heroIndex < heroInfos.Count; heroIndex++)
        {
            float abilityPoints = heroInfos[heroIndex].Hero.GetPropertyValue("AbilityPoint");

            if (abilityPoints > 0f)
            {
                HeroAbility[] choosenAbilities = GetBestAbilities(heroInfos[heroIndex], abilityPoints);

                if (choosenAbilities != null)
                {
                    for (int j = 0; j < choosenAbilities.Length; j++)
                    {
                        this.Empire.DepartmentOfEducation.OrderAddAbility(heroInfos[heroIndex].Hero, choosenAbilities[j].Name);
                    }
                }

                yield return null;                
            }
        }
    }

    /// <summary>
    /// Greedy choice: scores every currently unlockable ability, sorts them highest first, and
    /// takes each one whose cost fits the points left. It skips abilities that are too expensive
    /// but keeps trying cheaper ones. For example, with 3 points and sorted costs 2, 2, 1, it takes
    /// the first (1 left), skips the second, then takes the third and stops at 0. The unlockable
    /// list is fetched once, so abilities opened by a pick are not considered until a later turn.
    /// The result is an empty array, not null, when nothing fits.
    /// </summary>
    private HeroAbility[] GetBestAbilities(HeroInfo heroInfo, float abilityPoints)
    {
        List<HeroAbility> returnedAbilities = new List<HeroAbility>();
        List<HeroAbility> heroUnlockableAbilities = new List<HeroAbility>();
        heroInfo.Hero.GetUnlockableAbilities(ref heroUnlockableAbilities);

        List<KeyValuePair<HeroAbility, float>> scoredAbilities = new List<KeyValuePair<HeroAbility, float>>();
        for (int abilityIndex = 0; abilityIndex < heroUnlockableAbilities.Count; abilityIndex++)
        {
            float score = GetHeroAbilityScore(heroUnlockableAbilities[abilityIndex], heroInfo);
            scoredAbilities.Add(new KeyValuePair<HeroAbility, float>(heroUnlockableAbilities[abilityIndex], score));
        }

        scoredAbilities.Sort((left, right) => -1 * left.Value.CompareTo(right.Value));

        for (int abilityIndex = 0; abilityIndex < scoredAbilities.Count; abilityIndex++)
        {
            if (abilityPoints >= scoredAbilities[abilityIndex].Key.AbilityPointCost)
            {
                abilityPoints -= scoredAbilities[abilityIndex].Key.AbilityPointCost;
                returnedAbilities.Add(scoredAbilities[abilityIndex].Key);

                if (abilityPoints == 0)
                {
                    break;
                }
            }
        }

        return returnedAbilities.ToArray();
    }

    /// <summary>
    /// Sums the ability's parameters for the hero's first two classes, each weighted by 1 plus that
    /// class's need. It adds abilitySpreadCoef times the same weighted sum for every datatable
    /// ability that lists this one as a dependency. For example, an Administrator parameter of 2
    /// with need 0.5 gives 3, and one dependent with 4 adds 4 × 1.5 × 0.3 = 1.8. heroClassNeed must
    /// already hold both classes.
    /// </summary>
    private float GetHeroAbilityScore(HeroAbility ability, HeroInfo heroInfo)
    {
        string[] heroTypes = heroInfo.Hero.SimulationObject.GetDescriptorShortNamesFromType("HeroClass");
        float score = 0f;
        score += ability.AIParameters.GetAIParameter(heroTypes[0]) * (1 + heroClassNeed[heroTypes[0]]);
        score += ability.AIParameters.GetAIParameter(heroTypes[1]) * (1 + heroClassNeed[heroTypes[1]]);

        IDatatable<HeroAbility> abilityDatatable = _Datatables.GetDatatable<IDatatable<HeroAbility>>();
        foreach (HeroAbility otherAbility in abilityDatatable.GetValues())
        {
            if (string.IsNullOrEmpty(ability.Name))
            {
                Diagnostics.LogError("Error, " + ability.XmlSerializableName + " as a null Name.");
            }
            if (otherAbility.AbilitiesDependencies.Contains((string)ability.Name))
            {
                score += otherAbility.AIParameters.GetAIParameter(heroTypes[0]) * (1 + heroClassNeed[heroTypes[0]]) * abilitySpreadCoef;
                score += otherAbility.AIParameters.GetAIParameter(heroTypes[1]) * (1 + heroClassNeed[heroTypes[1]]) * abilitySpreadCoef;
            }
        }

        return score;
    }

    /// <summary>
    /// Each hero's fitness is recomputed. Heroes allowed to change assignation go into the bucket
    /// of their best-scoring assignation, and heroes that cannot are left out of every list, so
    /// HeroAssignation never moves or unassigns them. Buckets are then settled in a fixed order:
    /// administrator, corporate, fighter, explorater.
    /// </summary>
    private IEnumerator ProcessAssignation()
    {
        if (heroInfos.Count == 0)
        {
            yield break;
        }

        Dictionary<string, List<HeroInfo>> assignTo = new Dictionary<string, List<HeroInfo>>();

        assignTo.Add(administrator, new List<HeroInfo>());
        assignTo.Add(corporate, new List<HeroInfo>());
        assignTo.Add(fighter, new List<HeroInfo>());
        assignTo.Add(explorater, new List<HeroInfo>());

        foreach (HeroInfo heroInfo in heroInfos)
        {
            this.ComputeFitness(heroInfo);
            if (heroInfo.Hero.CanChangeAssignation)
            {
                // Sorting in place puts the best assignation at index 0; HeroComparer relies on
                // that ordering.
                heroInfo.AssignationFitnesses.Sort((left, right) => -left.Value.CompareTo(right.Value));
                assignTo[heroInfo.AssignationFitnesses[0].Key].Add(heroInfo);
            }
        }

        List<Hero> heroList = GetSortedHeroByAssignation(assignTo, administrator);
        HeroAssignation(administrator, heroList);

        heroList = GetSortedHeroByAssignation(assignTo, corporate);
        HeroAssignation(corporate, heroList);

        heroList = GetSortedHeroByAssignation(assignTo, fighter);
        HeroAssignation(fighter, heroList);

        heroList = GetSortedHeroByAssignation(assignTo, explorater);
        HeroAssignation(explorater, heroList);
    }

    /// <summary>
    /// Orders the bucket by each hero's best fitness, highest first, and returns just the heroes;
    /// this also reorders the bucket list inside assignTo.
    /// </summary>
    private List<Hero> GetSortedHeroByAssignation(Dictionary<string, List<HeroInfo>> assignTo, string assignation)
    {
        assignTo[assignation].Sort(HeroComparer);
        return assignTo[assignation].Select(x => x.Hero).ToList();
    }

    /// <summary>
    /// Compares the index-0 fitness of each HeroInfo and negates it so that higher values come
    /// first. It is only meaningful after the sort in ProcessAssignation has moved each hero's best
    /// entry to index 0.
    /// </summary>
    private int HeroComparer(HeroInfo left, HeroInfo right)
    {
        int orderSense = -1;

        var leftFitness = left.AssignationFitnesses[0];

        return orderSense * leftFitness.Value.CompareTo(right.AssignationFitnesses[0].Value);
    }

    /// <summary>
    /// Builds the targets for one bucket (star systems for administrator and corporate, fleets for
    /// the other two), scores them by need and visits them from highest to lowest while heroes
    /// remain. A target that already has a hero keeps it, and that hero leaves the list. An empty
    /// target gets the first hero in the list whose status is Ok, and the walk stops once no such
    /// hero remains. Heroes still in the list afterwards are unassigned, including any whose
    /// current target was never reached.
    /// </summary>
    private void HeroAssignation(StaticString assignation, List<Hero> heroList)
    {
        // The population total is only needed for administrators, where each system is compared
        // with the empire mean.
        float averagePopEvaluation = 0f;
        if (assignation == administrator)
        {
            for (int i = 0; i < Empire.DepartmentOfTheInterior.StarSystems.Count; i++)
            {
                averagePopEvaluation += Empire.DepartmentOfTheInterior.StarSystems[i].GetPopulationEvaluation();
            }
        }

        List<KeyValuePair<object, float>> neededAssignations = new List<KeyValuePair<object, float>>();
        if (assignation == administrator || assignation == corporate)
        {
            for (int starSystemIndex = 0; starSystemIndex < Empire.DepartmentOfTheInterior.StarSystems.Count; starSystemIndex++)
            {
                StarSystem starSys = Empire.DepartmentOfTheInterior.StarSystems[starSystemIndex];
                if (Empire.DepartmentOfTheInterior.StarSystems[starSystemIndex] == null)
                {
                    continue;
                }

                float score = 0f;
                if (assignation == administrator)
                {
                    float popCoef = 0f;

                    // popCoef is the system's population evaluation divided by the mean. With
                    // evaluations 2, 4 and 6, the mean is 4, so the third system gets 1.5, and
                    // with an administrator need of 0.6 its score is 0.9. If the total is not
                    // positive, popCoef stays 0 and every system scores 0.
                    if (averagePopEvaluation > 0f)
                    {
                        float starSysPopEvaluation = starSys.GetPopulationEvaluation();
                        float colonyMeanPopEvaluation = averagePopEvaluation / Empire.DepartmentOfTheInterior.StarSystems.Count;
                        popCoef = starSysPopEvaluation / colonyMeanPopEvaluation;                        
                    }

                    float adminNeed = ComputeStarSystemAdministratorNeed(starSys);
                    score = popCoef * adminNeed;
                }
                else
                {
                    // Corporate score is the number of trade routes touching the system, or -1
                    // when the system has no AI settings.
                    score = ComputeStarSystemCorporateNeed(starSys);
                }

                neededAssignations.Add(new KeyValuePair<object, float>(starSys, score));
            }
        }

        // Explorater targets are scored by fleet speed and fighter targets by military power. Only
        // fleets with a FleetAgent are listed, although the score is computed for every non-null
        // fleet.
        if (assignation == explorater || assignation == fighter)
        {
            for (int fleetIndex = 0; fleetIndex < Empire.DepartmentOfDefense.Fleets.Count; fleetIndex++)
            {
                if (Empire.DepartmentOfDefense.Fleets[fleetIndex] == null)
                {
                    continue;
                }

                float score = 0f;
                if (assignation == explorater)
                {
                    score = ComputeFleetExploraterHeroNeed(Empire.DepartmentOfDefense.Fleets[fleetIndex]);
                }
                else
                {
                    score = ComputeFleetFighterHeroNeed(Empire.DepartmentOfDefense.Fleets[fleetIndex]);
                }

                if (Empire.DepartmentOfDefense.Fleets[fleetIndex].FleetAgent != null)
                {
                    neededAssignations.Add(new KeyValuePair<object, float>(Empire.DepartmentOfDefense.Fleets[fleetIndex], score));
                }
            }
        }
        
        neededAssignations.Sort((left, right) => -left.Value.CompareTo(right.Value));

        // Assigning heroes
        for (int index = 0; index < neededAssignations.Count && heroList.Count != 0; index++)
        {
            if (neededAssignations[index].Key == null)
            {
                Diagnostics.LogWarning("[EducationMinister] HeroAssignation : StarSystem / Fleet is null for empire " + Empire.Index);
                continue;
            }

            Hero oldHero = null;
            if (assignation == administrator || assignation == corporate)
            {
                StarSystem starSys = neededAssignations[index].Key as StarSystem;
                oldHero = starSys.Hero;
            }
            else
            {
                Fleet fleet = neededAssignations[index].Key as Fleet;
                oldHero = fleet.Hero;
            }

            // A hero already on this target stays put. Removing it from the list keeps it from
            // being sent elsewhere and from the unassign pass below. An occupant from outside this
            // bucket is left alone, and no hero from the list is placed here.
            if (oldHero != null)
            {
                if (heroList.Contains(oldHero))
                {
                    heroList.Remove(oldHero);
                }
            }
            else
            {
                Hero newHero = null;
                for (int heroIndex = 0; heroIndex < heroList.Count; heroIndex++)
                {
                    if (heroList[heroIndex].HeroStatus == Hero.Status.Ok)
                    {
                        newHero = heroList[heroIndex];
                        break;
                    }
                }

                if (newHero != null)
                {
                    if (assignation == administrator || assignation == corporate)
                    {
                        this.Empire.DepartmentOfEducation.OrderAssignHeroToStarSystem(newHero, (neededAssignations[index].Key as StarSystem));
                    }
                    else
                    {
                        this.Empire.DepartmentOfEducation.OrderAssignHeroToFleet(newHero, (neededAssignations[index].Key as Fleet));
                    }

                    heroList.Remove(newHero);
                }
                else
                {
                    break;
                }
            }
        }

        // Heroes left over hold no target this bucket wants; a hero on a star system is released
        // from it, and otherwise a hero on a fleet is released from that.
        foreach (Hero hero in heroList)
        {
            if (hero.StarSystem != null)
            {
                this.Empire.DepartmentOfEducation.OrderUnassignHeroToStarSystem(hero);
            }
            else if (hero.Fleet != null)
            {
                this.Empire.DepartmentOfEducation.OrderUnassignHeroToFleet(hero);
            }
        }        
    }

    // Computing heroes needs
    private void ComputeHeroClassNeed()
    {
        // Rebuilds the need per class from the HeroClass datatable. Pilot uses fighter need,
        // Adventurer uses explorer need, and Commander takes the average of the two. An
        // unrecognised class name is logged and gets no entry, so any later lookup of it in
        // heroClassNeed throws.
        IDatatable<HeroClass> classTable = _Datatables.GetDatatable<IDatatable<HeroClass>>();
        heroClassNeed.Clear();

        foreach (HeroClass heroClass in classTable.GetValues())
        {
            switch (heroClass.Name)
            {
                case "Administrator":
                    heroClassNeed.Add(heroClass.Name, ComputeAdministratorNeed());
                    break;
                case "Corporate":
                    heroClassNeed.Add(heroClass.Name, ComputeCorporateNeed());
                    break;
                case "Pilot":
                    heroClassNeed.Add(heroClass.Name, ComputeFighterNeed());
                    break;
                case "Commander":
                    heroClassNeed.Add(heroClass.Name, (ComputeExploratorNeed() + ComputeFighterNeed()) / 2f);
                    break;
                case "Adventurer":
                    heroClassNeed.Add(heroClass.Name, ComputeExploratorNeed());
                    break;
                default:
                    Diagnostics.LogError("No need computation for HeroClass " + heroClass.Name);
                    break;
            }
        }
    }

    /// <summary>
    /// Sums the hero's attribute values. An attribute whose favoured class is one of the hero's
    /// classes is weighted by that class's need and timer factor, and the others count in full. For
    /// example, Labor 10 on an Administrator with need 0.6 and timer 5 gives 10 × 0.6 × 0.5 = 3,
    /// and Wit 8 for a class the hero lacks adds 8, for a total of 11.
    /// </summary>
    private void ComputeRecruitementNeed(HeroInfo heroInfo)
    {
        float score = 0f;
        string[] types = heroInfo.Hero.SimulationObject.GetDescriptorShortNamesFromType("HeroClass");
        List<string> typesList = new List<string>(types);
        foreach (string attributName in heroInfo.Hero.HeroProfile.AttributesName)
        {
            string type = heroClassAttributeAffinity[attributName];
            
            if (typesList.Contains(type))
            {
                score += heroInfo.Hero.GetPropertyValue(attributName) * heroClassNeed[type] * (heroClassTimer[type] * timerStep);
            }
            else
            {
                score += heroInfo.Hero.GetPropertyValue(attributName);
            }         
        }

        heroInfo.Fitness = score;
    }

    /// <summary>
    /// Returns -1 for a null fleet, otherwise its military power as the fighter need score.
    /// </summary>
    private float ComputeFleetFighterHeroNeed(Fleet fleet)
    {
        if (fleet == null)
        {
            return -1f;
        }

        return fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
    }

    /// <summary>
    /// Returns -1 for a null fleet, otherwise its speed as the explorater need score.
    /// </summary>
    private float ComputeFleetExploraterHeroNeed(Fleet fleet)
    {
        if (fleet == null)
        {
            return -1f;
        }

        return fleet.GetPropertyValue(SimulationObjectProperties.Speed);
    }

    /// <summary>
    /// Ratio of current to potential trade routes; 2 of 5 gives 0.4. With no potential routes it
    /// returns 0 rather than dividing by zero.
    /// </summary>
    private float ComputeCorporateNeed()
    {
        int currentTradeRoutesCount = this.Empire.DepartmentOfCommerce.GetTradeRoutesCount();
        int potentialTradeRoutesCount = this.Empire.DepartmentOfCommerce.GetPotentialTradeRoutesCount();

        if (potentialTradeRoutesCount != 0)
        {
            return ((float)currentTradeRoutesCount / (float)potentialTradeRoutesCount);
        }

        return 0f;
    }

    /// <summary>
    /// Averages the empire's military rank divided by the number of empires with the risk factor
    /// for the current diplomatic state. For example, rank 3 of 4 gives 0.75, and at war with
    /// factor 1 the result is 0.875. A state matching none of the three keeps a risk of 1.
    /// </summary>
    private float ComputeFighterNeed()
    {
        int milRank = _Services.GetService<IGameService>().Game.Rankings.GetEmpireRank(this.Empire, Scoring.ScoreNames.MilitaryPower);
        int numberOfEmpires = _Services.GetService<IGameService>().Game.Rankings.NumberOfEmpires;
        float militaryFactor = (float)milRank / (float)numberOfEmpires;

        float riskFactor = 1f;
        StaticString diplomaticState = this.Empire.DepartmentOfForeignAffairs.GetOverrallDiplomaticState();
        if (diplomaticState == DepartmentOfForeignAffairs.DiplomaticStatePeace)
        {
            riskFactor = needFigherPeace;
        }
        else if (diplomaticState == DepartmentOfForeignAffairs.DiplomaticStateWar)
        {
            riskFactor = needFighterWar;
        }
        else if (diplomaticState == DepartmentOfForeignAffairs.DiplomaticStateNeutral)
        {
            riskFactor = needFighterNeutral;
        }

        return (militaryFactor + riskFactor) / 2.0f;
    }

    /// <summary>
    /// Need falls linearly as SystemExploredPourcentage rises.
    /// </summary>
    private float ComputeExploratorNeed()
    {
        return (1 - Empire.DepartmentOfTheInterior.SystemExploredPourcentage);
    }

    /// <summary>
    /// Mean of the per-system administrator needs, built by adding each share divided by the count.
    /// With no systems the loop does not run and the result is 0. Systems without AI settings each
    /// add -1 divided by the count.
    /// </summary>
    private float ComputeAdministratorNeed()
    {
        float adminNeed = 0f;

        int systemCount = Empire.DepartmentOfTheInterior.StarSystems.Count;
        for (int systemIndex = 0; systemIndex < systemCount; systemIndex++)
        {
            adminNeed += ComputeStarSystemAdministratorNeed(Empire.DepartmentOfTheInterior.StarSystems[systemIndex]) / systemCount;
        }

        return adminNeed;
    }

    /// <summary>
    /// Returns 1 minus the system's development percent, or -1 when the system has no AI settings
    /// for this empire.
    /// </summary>
    private float ComputeStarSystemAdministratorNeed(StarSystem starSystem)
    {
        AIStarSystemSettings starSystemAI = starSystem.GetAISettings(Empire);
        if (starSystemAI == null)
        {
            return -1f;
        }

        return (1.0f - starSystemAI.DevelopmentPercent);
    }

    /// <summary>
    /// Counts the trade routes for the system, or returns -1 when it has no AI settings for this
    /// empire.
    /// </summary>
    private float ComputeStarSystemCorporateNeed(StarSystem starSystem)
    {
        AIStarSystemSettings starSystemAI = starSystem.GetAISettings(Empire);
        if (starSystemAI == null)
        {
            return -1f;
        }

        System.Collections.ObjectModel.ReadOnlyCollection<TradeRoute> corporateNeed = Empire.DepartmentOfCommerce.GetTradeRoutes(starSystem);

        return corporateNeed.Count;
    }

    /// <summary>
    /// First adds up raw fitness per class from the attributes that favour it. Commander and pilot
    /// fitness are then scaled by the war bonus. Each of the hero's classes multiplies either the
    /// three fleet fitnesses or the two system fitnesses by 1 plus its need, so a hero with two
    /// fleet classes gets both multipliers. Last, each fitness is raised by the hero's share of
    /// that class's empire-wide ability total. For example, admFitness 10 with need 0.5 becomes 15,
    /// and ability totals of 2 against 8 take it to 18.75.
    /// </summary>
    private void ComputeFitness(HeroInfo heroInfo)
    {
        float admFitness = 0f;
        float corporateFitness = 0f;
        float commanderFitness = 0f;
        float pilotFitness = 0f;
        float adventurerFitness = 0f;

        foreach (string attributName in heroInfo.Hero.HeroProfile.AttributesName)
        {
            if (heroClassAttributeAffinity[attributName] == administrator)
            {
                admFitness += heroInfo.Hero.GetPropertyValue(attributName);
                continue;
            }

            if (heroClassAttributeAffinity[attributName] == corporate)
            {
                corporateFitness += heroInfo.Hero.GetPropertyValue(attributName);
                continue;
            }

            if (heroClassAttributeAffinity[attributName] == commander)
            {
                commanderFitness += heroInfo.Hero.GetPropertyValue(attributName);
                continue;
            }

            if (heroClassAttributeAffinity[attributName] == pilot)
            {
                pilotFitness += heroInfo.Hero.GetPropertyValue(attributName);
                continue;
            }

            if (heroClassAttributeAffinity[attributName] == adventurer)
            {
                adventurerFitness += heroInfo.Hero.GetPropertyValue(attributName);
            }
        }

        if (heroInfo.Hero.Empire != null && heroInfo.Hero.Empire.DepartmentOfForeignAffairs != null)
        {
            // wars is counted from the hero's own empire; both fleet-combat fitnesses rise by
            // warBonusFleetAssignement for each war.
            int wars = heroInfo.Hero.Empire.DepartmentOfForeignAffairs.GetWars().Count;
            commanderFitness *= 1 + (wars * this.warBonusFleetAssignement);
            pilotFitness *= 1 + (wars * this.warBonusFleetAssignement);
        }

        string[] types = heroInfo.Hero.SimulationObject.GetDescriptorShortNamesFromType("HeroClass");
        List<string> typesList = new List<string>(types);
        foreach (string type in typesList)
        {
            if (this.heroClassAssignmentAffinity[type] == "Fleet")
            {
                commanderFitness *= 1 + heroClassNeed[type];
                pilotFitness *= 1 + heroClassNeed[type];
                adventurerFitness *= 1 + heroClassNeed[type];
            }
            else
            {
                admFitness *= 1 + heroClassNeed[type];
                corporateFitness *= 1 + heroClassNeed[type];
            }
        }

        // Now, use the abilities to refine fitness
        float heroTotalAdmAbilities = 0f;
        float heroTotalCorporateAbilities = 0f;
        float heroTotalPilotAbilities = 0f;
        float heroTotalAdventurerAbilities = 0f;
        float heroTotalCommanderAbilities = 0f;
        foreach (HeroAbility ability in heroInfo.Hero.HeroAbilities)
        {
            if (ability.AIParameters.GetAIParameter(new StaticString("ModifyStats")) == 0f)
            {
                heroTotalAdmAbilities += ability.AIParameters.GetAIParameter(administrator);
                heroTotalCorporateAbilities += ability.AIParameters.GetAIParameter(corporate);
                heroTotalPilotAbilities += ability.AIParameters.GetAIParameter(pilot);
                heroTotalAdventurerAbilities += ability.AIParameters.GetAIParameter(adventurer);
                heroTotalCommanderAbilities += ability.AIParameters.GetAIParameter(commander);
            }
        }

        // Clearing first stops entries from piling up across turns. The four entries go in as
        // administrator, corporate, fighter and explorater, with the last two averaging their two
        // underlying classes, before ProcessAssignation re-sorts them.
        heroInfo.AssignationFitnesses.Clear();
        heroInfo.AssignationFitnesses.Add(new KeyValuePair<string, float>(administrator, admFitness * (1f + heroTotalAdmAbilities / administratorTotalAbilities)));
        heroInfo.AssignationFitnesses.Add(new KeyValuePair<string, float>(corporate, corporateFitness * (1f + heroTotalCorporateAbilities / corporateTotalAbilities)));

        heroInfo.AssignationFitnesses.Add(new KeyValuePair<string, float>(fighter, (pilotFitness + commanderFitness) / 2f * (1f + (heroTotalCommanderAbilities / commanderTotalAbilities + heroTotalPilotAbilities / pilotTotalAbilities) / 2)));
        heroInfo.AssignationFitnesses.Add(new KeyValuePair<string, float>(explorater, (adventurerFitness + commanderFitness) / 2f * (1f + (heroTotalCommanderAbilities / commanderTotalAbilities + heroTotalAdventurerAbilities / adventurerTotalAbilities) / 2)));
    }
}
