/*
 * Decides end-of-game outcomes for the Human and AI empires and reports Steam statistics when the
 * local player wins. The constructor expects a ready game service. It fixes the competing empires,
 * finds the technology holding the configured science-victory unlock, derives diplomatic and
 * economic targets from registry values and galaxy size, and builds the active end-game
 * achievement list. ComputeVictoryCondition refreshes scores, tests each empire against that list,
 * ranks outcomes with VictoryStateComparer, marks undecided or rival winners defeated once the
 * leader holds a Victory, and writes descriptors back to the empires. UnloadGame makes later
 * computation a logged no-op.
 */
using System;
using System.Collections.Generic;
using UnityEngine;



public class VictoryController
{
    /// <summary>
    /// Descriptor type for a win, and the achievement category read as the candidate victory
    /// conditions in the constructor.
    /// </summary>
    public static StaticString Victory = new StaticString("Victory");

    /// <summary>
    /// Descriptor type for an eliminated empire, and the achievement category whose elements are
    /// appended to the active list whatever the game settings.
    /// </summary>
    public static StaticString Elimination = new StaticString("Elimination");

    /// <summary>
    /// Descriptor type given to ranked losers once a winner exists; CancelVictoryConditionForEmpire
    /// strips it from empires that hold no Victory.
    /// </summary>
    public static StaticString Defeat = new StaticString("Defeat");

    public static StaticString DiplomaticVictoryProgress = new StaticString("DiplomaticVictoryProgress");

    public static StaticString EconomicVictoryProgress = new StaticString("EconomicVictoryProgress");

    /// <summary>
    /// Static, so every constructed controller overwrites it; it is null when no technology carries
    /// the configured unlock, and ScientificVictory is then left out of the active list.
    /// </summary>
    public static Technology ScienceVictoryTechnology { get; private set; }
    
    /// <summary>
    /// Set once in the constructor from registry coefficients and galaxy size; the worked example
    /// sits where it is computed.
    /// </summary>
    public float DiplomaticTarget { get; private set; }

    public float EconomicTarget { get; private set; }

    private IGameService gameService;
    /// <summary>
    /// Human and AI empires only, in the order given; ComputeVictoryCondition builds its
    /// VictoryState list in this same order before sorting.
    /// </summary>
    private List<Empire> empireList = new List<Empire>();
    
    /// <summary>
    /// Incremented alongside numberOfEmpire for each Human or AI empire, so both equal
    /// empireList.Count after construction; UnloadGame does not reset them.
    /// </summary>
    private int numberOfDiplomaticEmpire;
    private float fixedPeacePointTarget;
    private float empireCountPeacePointCoef;
    private float systemCountPeacePointCoef;
    private float ratioPeacePointCoef;

    private int numberOfEmpire;
    private float fixedEconomicPointTarget;
    private float systemCountEconomicPointCoef;
    private float empireCountEconomicPointCoef;

    /// <summary>
    /// Set as the last constructor step and cleared by UnloadGame; ComputeVictoryCondition logs an
    /// error and returns while it is false.
    /// </summary>
    private bool initialized;

    /// <summary>
    /// One stateless comparer shared by every controller.
    /// </summary>
    private static VictoryStateComparer empireScoreComparer = new VictoryStateComparer();
    
    private IDatatable<SimulationObjectDescriptor> simulationObjectDescriptorDatatable;

    /// <summary>
    /// Achievements that can still end the game, in order: enabled victories (or the ScoreVictory
    /// fallback), then eliminations; awarded or cancelled victories are removed from it.
    /// </summary>
    private List<AchievementDatatableElement> endGameAchievements = new List<AchievementDatatableElement>();
    
    /// <summary>
    /// Expects the game service to be ready, since it reads the registry, the game settings and the
    /// galaxy's star systems straight away.
    /// </summary>
    public VictoryController(Empire[] empires)
    {
        bool shouldBeReady = true;

        this.gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != this.gameService);
        Diagnostics.Assert(shouldBeReady == this.gameService.Ready);

        this.simulationObjectDescriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
        Diagnostics.Assert(null != this.simulationObjectDescriptorDatatable);

        Diagnostics.Assert(this.empireList.Count == 0);
        for (int i = 0; i < empires.Length; i++)
        {
            Empire empire = empires[i];
            // Other player types are not tested, ranked or counted in either target.
            if (empire.EmpirePlayerType == Empire.PlayerType.Human ||
               empire.EmpirePlayerType == Empire.PlayerType.AI)
            {
                this.empireList.Add(empire);
                ++this.numberOfDiplomaticEmpire;
                ++this.numberOfEmpire;
            }
        }

        // The registry holds the unlockable name that marks the science-victory technology;
        // technologies are matched by that unlockable, not by their own name.
        string scienceVictoryUnlock = gameService.GameInfo.Registry.GetValue(new StaticString("/Game/VictoryConditions/ScienceVictoryUnlockTarget"));
        ITechnologyElementDatatable technologyDatatable = _Datatables.GetDatatable<ITechnologyElementDatatable>();
        Diagnostics.Assert(null != technologyDatatable);
        Technology[] technologies = technologyDatatable.GetValues();
        Diagnostics.Assert(null != technologies);

        Technology tmpTechScienceVictory = null;

        for (int i = 0; i < technologies.Length; i++)
        {
            Technology.Unlockable[] unlockables = technologies[i].Unlockables;

            if (unlockables == null)
            {
                continue;
            }

            // The break leaves only this inner loop, so later technologies are still scanned; a
            // second match raises the assert and then replaces the earlier one.
            for (int jk = 0; jk < unlockables.Length; jk++)
            {
                if (unlockables[jk].Name == scienceVictoryUnlock)
                {
                    Diagnostics.Assert(tmpTechScienceVictory == null, "[VictoryController] There is many science victory unlocks");
                    tmpTechScienceVictory = technologies[i];
                    break;
                }
            }
        }

        if (tmpTechScienceVictory != null)
        {
            ScienceVictoryTechnology = tmpTechScienceVictory;
        }
        else
        {
            ScienceVictoryTechnology = null;
            Diagnostics.LogWarning("[VictoryController] Can't find victory technology who contains unlock : " + scienceVictoryUnlock);
        }

        this.gameService.GameInfo.Registry.TryGetValue("/Game/VictoryConditions/FixedPeacePointTarget", out this.fixedPeacePointTarget);
        this.gameService.GameInfo.Registry.TryGetValue("/Game/VictoryConditions/EmpireCountPeacePointCoef", out this.empireCountPeacePointCoef);
        this.gameService.GameInfo.Registry.TryGetValue("/Game/VictoryConditions/SystemCountPeacePointCoef", out this.systemCountPeacePointCoef);
        this.gameService.GameInfo.Registry.TryGetValue("/Game/VictoryConditions/RatioPeacePointCoef", out this.ratioPeacePointCoef);

        float systemCount = (float)this.gameService.Game.Galaxy.StarSystems.Length;
        // Fixed part, plus per-empire and per-system terms, plus a ratio term growing with the
        // square root of systems per empire. Example: fixed 100 and coefficients 10, 2 and 5, with
        // 4 empires and 36 systems, give 100 + 40 + 72 + 5 * 3 = 227. With no Human or AI empire
        // the float division yields infinity or NaN rather than an exception.
        this.DiplomaticTarget = this.fixedPeacePointTarget + (float)this.empireCountPeacePointCoef * this.numberOfDiplomaticEmpire
                           + this.systemCountPeacePointCoef * systemCount
                           + this.ratioPeacePointCoef * (float)Math.Sqrt(systemCount / (float)this.numberOfDiplomaticEmpire);
        
        this.gameService.GameInfo.Registry.TryGetValue("/Game/VictoryConditions/FixedEconomicPointTarget", out this.fixedEconomicPointTarget);
        this.gameService.GameInfo.Registry.TryGetValue("/Game/VictoryConditions/SystemCountEconomicPointCoef", out this.systemCountEconomicPointCoef);
        this.gameService.GameInfo.Registry.TryGetValue("/Game/VictoryConditions/EmpireCountEconomicPointCoef", out this.empireCountEconomicPointCoef);
        // Linear in system and empire counts, with no ratio term. Example: fixed 50, system
        // coefficient 3 with 36 systems and empire coefficient 20 with 4 empires give 50 + 108 +
        // 80 = 238.
        this.EconomicTarget = this.fixedEconomicPointTarget + this.systemCountEconomicPointCoef * this.gameService.Game.Galaxy.StarSystems.Length
                         + this.empireCountEconomicPointCoef * this.numberOfEmpire;

        IAchievementElementDatatable datatable = _Datatables.GetDatatable<IAchievementElementDatatable>();
        Diagnostics.Assert(null != datatable);
        
        AchievementDatatableElement[] victoryAchievements = datatable.GetElementsByCategory(Victory);

        List<AchievementDatatableElement> tmpVictories = new List<AchievementDatatableElement>();

        if (victoryAchievements != null)
        {
            foreach (AchievementDatatableElement victory in victoryAchievements)
            {
                // The achievement name is matched case-insensitively to a public instance property
                // of GameSettings, and that property's value, converted to bool, decides whether
                // the victory is active.
                System.Reflection.PropertyInfo gameSettingInfo = typeof(GameSettings).GetProperty(victory.Name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                if (gameSettingInfo != null)
                {
                    object result = gameSettingInfo.GetValue((object)gameService.GameInfo.GameSettings, null);
                    bool resultBool = (bool)Convert.ChangeType(result, typeof(bool));
                    if (resultBool)
                    {
                        // An enabled ScientificVictory is still dropped, with a warning, when
                        // ScienceVictoryTechnology is null.
                        if (victory.Name == "ScientificVictory")
                        {
                            if (ScienceVictoryTechnology == null)
                            {
                                Diagnostics.LogWarning("[VictoryController] Scientific victory removed because ScienceVictoryTechnology can't be found");
                                continue;
                            }
                        }
                        tmpVictories.Add(victory);
                    }
                }
                else
                {
                    // A victory with no matching setting is always kept.
                    tmpVictories.Add(victory);
                }
            }
        }

        endGameAchievements.Clear();
        // If filtering leaves no victory, ScoreVictory alone is used without checking its setting;
        // if the datatable lacks it, only elimination achievements remain active.
        if (tmpVictories.Count != 0)
        {
            endGameAchievements.AddRange(tmpVictories);
        }
        else
        {
            AchievementDatatableElement scoreVictory = ((IDatatable<AchievementDatatableElement>)datatable).GetValue("ScoreVictory");
            if (scoreVictory != null)
            {
                endGameAchievements.Add(scoreVictory);
            }
            else
            {
                Diagnostics.LogWarning("[VictoryController] No victories activated");
            }
        }

        // Eliminations are appended after every victory, which matters in ComputeVictoryCondition,
        // where the last matching achievement wins.
        AchievementDatatableElement[] eliminationAchievements = datatable.GetElementsByCategory(Elimination);
        if (eliminationAchievements != null)
        {
            endGameAchievements.AddRange(eliminationAchievements);
        }
        
        this.initialized = true;
    }

    /// <summary>
    /// Looks the victory up by name without checking whether it is active, then returns its
    /// progression for the empire.
    /// </summary>
    public static float GetVictoryProgress(string victoryName, Empire empire)
    {
        IAchievementElementDatatable datatable = _Datatables.GetDatatable<IAchievementElementDatatable>();
        Diagnostics.Assert(null != datatable);
        AchievementDatatableElement victory = null;
        if (!datatable.TryGetValue(victoryName, out victory))
        {
            Diagnostics.LogError("[VictoryController] GetVictoryProgress : can't get diplomacy value");
        }
        return victory.GetProgression(empire);
    }

    /// <summary>
    /// Check if the player got a victory or a defeat
    /// </summary>
    /// <param name="player"></param>
    /// <returns>True if the partie is over, false if the player is still alive</returns>
    public static bool IsTheGameOverForPlayer(Player player)
    {
        // Any Victory, Defeat or Elimination descriptor on the empire counts as game over.
        return VictoryState.GetVictoryDescriptor(player.Empire) != null;
    }

    /// <summary>
    /// Same lookup as VictoryState: Victory first, then Defeat, then Elimination.
    /// </summary>
    public static SimulationObjectDescriptor GetVictoryDescriptor(Empire empire)
    {
        return VictoryState.GetVictoryDescriptor(empire);
    }

    /// <summary>
    /// A known victory counts as activated only while it is still in endGameAchievements, so one
    /// already awarded or cancelled reads false; an unknown name warns and reads false.
    /// </summary>
    public bool IsVictoryActivated(string victoryName)
    {
        IAchievementElementDatatable datatable = _Datatables.GetDatatable<IAchievementElementDatatable>();
        Diagnostics.Assert(null != datatable);
        AchievementDatatableElement victory = null;
        if (!datatable.TryGetValue(victoryName, out victory))
        {
            Diagnostics.LogWarning("[VictoryController] IsVictoryActivated : invalid victory key : {0}", victoryName);
            return false;
        }
        return endGameAchievements.Contains(victory);
    }

    /// <summary>
    /// The empire argument only supplies the galaxy: every empire in it is processed, including
    /// ones outside empireList.
    /// </summary>
    public void CancelVictoryConditionForEmpire(Empire empire)
    {
        if(empire == null)
        {
            return;
        }
        foreach (Empire emp in empire.Galaxy.Empires)
        {
            // An empire holding a Victory loses that victory from the active list and also loses
            // its Victory descriptors; any other empire loses its Defeat descriptors, while
            // Elimination descriptors are left.
            SimulationObjectDescriptor victory = emp.SimulationObject.GetDescriptorFromType(Victory);
            if(victory != null)
            {
                foreach (AchievementDatatableElement victoryElement in endGameAchievements)
                {
                    if (victoryElement.Name == victory.Name)
                    {
                        // Removing inside the foreach is followed at once by break, so the
                        // enumerator is never advanced over the changed list.
                        endGameAchievements.Remove(victoryElement);
                        break;
                    }
                }

                emp.SimulationObject.RemoveDescriptorsByType(VictoryController.Victory);
            }
            else
            {
                emp.SimulationObject.RemoveDescriptorsByType(VictoryController.Defeat);
            }
        }
    }

    /// <summary>
    /// Inactive or unknown victories are never displayed; otherwise the achievement's
    /// Display-trigger condition decides.
    /// </summary>
    public bool CanDisplayVictoryConditionForEmpire(string victoryName, Empire empire)
    {
        IAchievementElementDatatable datatable = _Datatables.GetDatatable<IAchievementElementDatatable>();
        Diagnostics.Assert(null != datatable);
        AchievementDatatableElement victory = null;
        if (!datatable.TryGetValue(victoryName, out victory))
        {
            Diagnostics.LogWarning("[VictoryController] CanDisplayVictoryConditionForEmpire : invalid victory key : " + victoryName);
            return false;
        }
        if (!endGameAchievements.Contains(victory))
        {
            return false;
        }
        return victory.CheckCondition(empire, Condition.CheckTriggerType.Display);
    }

    /// <summary>
    /// Same gate as the display check, but evaluated with the Notification trigger.
    /// </summary>
    public bool CanNotifyVictoryConditionForEmpire(string victoryName, Empire empire)
    {
        IAchievementElementDatatable datatable = _Datatables.GetDatatable<IAchievementElementDatatable>();
        Diagnostics.Assert(null != datatable);
        AchievementDatatableElement victory = null;
        if (!datatable.TryGetValue(victoryName, out victory))
        {
            Diagnostics.LogWarning("[VictoryController] CanNotifyVictoryConditionForEmpire : invalid victory key : " + victoryName);
            return false;
        }
        if (!endGameAchievements.Contains(victory))
        {
            return false;
        }
        return victory.CheckCondition(empire, Condition.CheckTriggerType.Notification);
    }

    /// <summary>
    /// Only the empire list and the flag are reset; counters, targets and the active achievement
    /// list keep their values.
    /// </summary>
    public void UnloadGame()
    {
        this.initialized = false;
        this.empireList.Clear();
    }

    public void ComputeVictoryCondition()
    {
        if (!this.initialized)
        {
            Diagnostics.LogError("[VictoryController] Victory condition is not initialized");
            return;
        }

        // Scores must be refreshed first because each VictoryState reads TotalScore when
        // constructed; doing it later would rank on stale scores.
        for (int i = 0; i < empireList.Count; i++)
        {
            empireList[i].Scoring.RefreshScore();
        }

        // Built in empireList order, so victoryStates[i] belongs to empireList[i] until the sort
        // below.
        List<VictoryState> victoryStates = new List<VictoryState>(empireList.Count);
        for (int i = 0; i < empireList.Count; i++)
        {
            victoryStates.Add(new VictoryState(empireList[i]));
            // An eliminated empire keeps that outcome and is not re-tested; empires already
            // holding Victory or Defeat are re-tested and keep their descriptor only if nothing
            // matches.
            if (victoryStates[i].Descriptor != null && victoryStates[i].Descriptor.Type == Elimination)
                continue;

            // Each met achievement overwrites the descriptor, so the last match in list order
            // wins, and an elimination met in the same pass overrides a victory.
            for (int j = 0; j < this.endGameAchievements.Count; j++)
            {
                if (endGameAchievements[j].CheckCondition(empireList[i], false))
                {
                    SimulationObjectDescriptor descriptor;
                    if (simulationObjectDescriptorDatatable.TryGetValue(endGameAchievements[j].Name, out descriptor))
                    {
                        victoryStates[i].Descriptor = descriptor;
                    }
                    else
                    {
                        Diagnostics.LogError("[VictoryController] cannot find the empire victory descriptor : " + endGameAchievements[j].Name);
                    }
                }
            }
        }

        victoryStates.Sort(empireScoreComparer);

        // Nothing is decided until the top-ranked empire has a Victory descriptor. Because Victory sorts
        // first, a winner is always at index 0 when one exists.
        if (victoryStates[0].Descriptor != null && victoryStates[0].Descriptor.Type == VictoryController.Victory)
        {
            SimulationObjectDescriptor defeatDescriptor;
            if (!simulationObjectDescriptorDatatable.TryGetValue(VictoryController.Defeat, out defeatDescriptor))
            {
                Diagnostics.LogError("[VictoryController] cannot find the empire defeat descriptor.");
            }

            // Index 0 is the winner. Rivals that were undecided or also met a victory get Defeat,
            // while existing Defeat and Elimination stay. Example: sorted A Victory 900, B Victory
            // 700, C undecided, D Elimination leaves A the winner, B and C defeated and D
            // unchanged.
            for (int i = 1; i < victoryStates.Count; ++i)
            {
                if (victoryStates[i].Descriptor == null || victoryStates[i].Descriptor.Type == VictoryController.Victory)
                    victoryStates[i].Descriptor = defeatDescriptor;
            }

            // The awarded victory leaves the active list, matched by name because descriptors were
            // fetched under the achievement name, so later passes and IsVictoryActivated no longer
            // see it.
            for (int i = 0; i < endGameAchievements.Count; ++i)
            {
                if (endGameAchievements[i].Name == victoryStates[0].Descriptor.Name)
                {
                    endGameAchievements.RemoveAt(i);
                    break;
                }
            }
        }

        // Every state is written back, including undecided ones, whose null descriptor is skipped
        // inside ApplyDescriptor.
        for (int i = 0; i < victoryStates.Count; i++)
        {
            victoryStates[i].ApplyDescriptor();
        }

        var sessionService = _Services.GetService<ISessionService>();
        // No statistics are recorded without a local player, without an empire for it, or without
        // a Victory-type descriptor on that empire.
        if (sessionService.LocalPlayer == null)
        {
            return;
        }

        var localPlayerEmpire = _Services.GetService<ISessionService>().LocalPlayer.Empire;
        if (localPlayerEmpire == null)
            return;

        var victoryOrDefeatDescriptor = localPlayerEmpire.SimulationObject.GetDescriptorFromType("Victory");
        if (victoryOrDefeatDescriptor == null)
            return;

        if (victoryOrDefeatDescriptor.Type == "Victory")
        {
            // Statistics are recorded only when the achievement service is a
            // SteamAchievementManager; any other implementation skips this whole block.
            SteamAchievementManager achievementManager = _Services.GetService<ISteamAchievementService>() as SteamAchievementManager;
            if (achievementManager != null)
            {
                SteamStatisticsTracker tracker = gameService.Game.SteamStatisticsTracker;

                // GAME_WON counts every local win, then the switch adds one stat named after the
                // victory descriptor; unlisted names add only GAME_WON.
                tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON, 1);
                switch (victoryOrDefeatDescriptor.Name)
                {
                    case "ExpansionVictory":
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_EXPANSION, 1);

                        break;
                    case "ScoreVictory":
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_SCORE, 1);
                        break;
                    case "ScientificVictory":
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_SCIENCE, 1);
                        break;
                    case "WonderVictory":
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_WONDER, 1);
                        break;
                    case "EconomicVictory":
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_ECO, 1);
                        break;
                    case "DiplomaticVictory":
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIPLO, 1);
                        break;
                    case "SupremacyVictory":
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_SUPREMACY, 1);

                        // The swarm supremacy achievement needs both the swarm affinity mapping
                        // and a standard faction.
                        if (localPlayerEmpire.Player.Faction.AffinityMapping == "AffinityMappingSwarm" && localPlayerEmpire.Player.Faction.Standard)
                        {
                            achievementManager.ActivateAchievement(SteamAchievementManager.AchievementNames.GAME_WIN_SUPREMACY_SWARM.ToString());
                        }
                        break;
                }

                // Standard factions get a per-faction win stat and, when their traits include
                // TraitRandomFaction, a random-faction stat; custom factions get the custom and
                // handicap stats instead.
                if (localPlayerEmpire.Player.Faction.Standard)
                {
                    UpdateFactionStats(tracker, localPlayerEmpire.Player);

                    // Array.Find returns null when no trait matches, so the random-faction stat
                    // needs this exact trait name.
                    string randomTrait = Array.Find<string>(localPlayerEmpire.Player.Faction.Traits, (string trait) => { return (trait == "TraitRandomFaction"); });
                    if (randomTrait != null)
                    {
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_RANDOM, 1);
                    }
                }
                else
                {
                    Faction faction = localPlayerEmpire.Player.Faction;
                    tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_CUSTOM, 1);

                    IDatatable<Trait> traitDatatable = _Datatables.GetDatatable<IDatatable<Trait>>();
                    // handicap sums each trait's cost rounded to an int; traits missing from the
                    // datatable add nothing. Example: costs -60.4, -45.6 and 10 round to -60, -46
                    // and 10, giving -96, which earns HANDICAP_1 only.
                    int handicap = 0;

                    for (int i = 0; i < faction.Traits.Length; ++i)
                    {
                        Trait t = traitDatatable.GetValue(faction.Traits[i]);
                        if (t != null)
                        {
                            handicap += Mathf.RoundToInt(t.Cost);
                        }
                    }

                    // The thresholds nest: at most 0 adds HANDICAP_1, at most -100 also adds
                    // HANDICAP_2 (and HANDICAP_4 on Hard4 difficulty), and at most -195 adds
                    // HANDICAP_3 as well.
                    if (handicap <= 0)
                    {
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_CUSTOM_HANDICAP_1, 1);
                        if (handicap <= -100)
                        {
                            if (string.CompareOrdinal(this.gameService.GameInfo.GameDifficulty, "Hard4") == 0)
                            {
                                tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_CUSTOM_HANDICAP_4, 1);
                            }

                            tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_CUSTOM_HANDICAP_2, 1);
                            if (handicap <= -195)
                            {
                                tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_CUSTOM_HANDICAP_3, 1);
                            }
                        }
                    }
                }

                // Each difficulty adds its own stat plus every stat from the cases above it, so a
                // Hard2 win counts NEWBIE, EASY, NORMAL, HARD and SERIOUS; unlisted difficulties
                // add none.
                switch (this.gameService.GameInfo.GameDifficulty)
                {
                    case "Easy2":
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_NEWBIE, 1);
                        break;
                    case "Easy1":
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_NEWBIE, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_EASY, 1);
                        break;
                    case "Normal":
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_NEWBIE, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_EASY, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_NORMAL, 1);
                        break;
                    case "Hard1":
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_NEWBIE, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_EASY, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_NORMAL, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_HARD, 1);
                        break;
                    case "Hard2":
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_NEWBIE, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_EASY, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_NORMAL, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_HARD, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_SERIOUS, 1);
                        break;
                    case "Hard3":
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_NEWBIE, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_EASY, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_NORMAL, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_HARD, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_SERIOUS, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_IMPOSSIBLE, 1);
                        break;
                    case "Hard4":
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_NEWBIE, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_EASY, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_NORMAL, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_HARD, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_SERIOUS, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_IMPOSSIBLE, 1);
                        tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_DIFF_ENDLESS, 1);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Adds one win stat keyed by the faction's affinity mapping; Sower and Amoeba wins can also
    /// unlock unique achievements, and unknown mappings add nothing.
    /// </summary>
    private void UpdateFactionStats(SteamStatisticsTracker tracker, Player player)
    {
        switch (player.Faction.AffinityMapping)
        {
            case "AffinityMappingTerran":
                tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_TERRAN, 1);
                break;
            case "AffinityMappingSwarm":
                tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_SWARM, 1);
                break;
            case "AffinityMappingSophon":
                tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_SOPHON, 1);
                break;
            case "AffinityMappingHoratio":
                tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_HORATIO, 1);
                break;
            case "AffinityMappingHissho":
                tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_HISSHO, 1);
                break;
            case "AffinityMappingSower":
                tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_SOWER, 1);

                // Granted when the empire's FoodImprovementBuilt flag is false at the time of the
                // win.
                if (!player.Empire.FoodImprovementBuilt)
                {
                    _Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.GAME_UNIQUE_SOWER.ToString());
                }

                // Reads the Victory-type descriptor again; the achievement needs an
                // ExpansionVictory and a hero whose LastName equals the key given here.
                if (player.Empire.SimulationObject.GetDescriptorFromType("Victory").Name == "ExpansionVictory")
                {
                    if (player.Empire.DepartmentOfEducation.Heroes.Find((Hero h) => { return h.LastName == "%Hero61LastName"; }) != null)
                    {
                        _Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.GAME_WIN_EXPANSION_SOWER_ENDLESS.ToString());
                    }
                }
                break;
            case "AffinityMappingAmoeba":
                tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_AMOEBA, 1);
                // Granted only when the empire's count of weapon-armed ships built is zero.
                if (player.Empire.DepartmentOfIndustry.NumberOfShipsWithWeaponBuilt == 0)
                {
                    _Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.GAME_UNIQUE_AMOEBA.ToString());
                }
                break;
            case "AffinityMappingResistance":
                tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_RESISTANCE, 1);
                break;
            case "AffinityMappingAutomaton":
                tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_AUTOMATON, 1);
                break;
            case "AffinityMappingEmperor":
                tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_EMPEROR, 1);
                break;
            case "AffinityMappingHarmony":
                tracker.OnStatModification(this, SteamAchievementManager.StatName.GAME_WON_HARMONY, 1);
                break;
        }
    }

    /// <summary>
    /// Holds one empire's outcome and total score for a single ranking pass; Descriptor starts as
    /// the empire's current outcome and may be replaced before ApplyDescriptor writes it back.
    /// </summary>
    private class VictoryState
    {
        public Empire Empire;
        public SimulationObjectDescriptor Descriptor;
        public float Score;

        public VictoryState(Empire empire)
        {
            Diagnostics.Assert(null != (object)empire);
            this.Empire = empire;
            this.Descriptor = GetVictoryDescriptor(this.Empire);
            this.Score = empire.Scoring.GetScore(global::Scoring.ScoreNames.TotalScore);
        }

        public static SimulationObjectDescriptor GetVictoryDescriptor(Empire empire)
        {
            // Victory takes priority over Defeat, and Defeat over Elimination, so an empire
            // carrying several reports the first found; null means undecided.
            SimulationObjectDescriptor victoryDescriptor = empire.SimulationObject.GetDescriptorFromType(VictoryController.Victory);
            if (victoryDescriptor == null)
            {
                victoryDescriptor = empire.SimulationObject.GetDescriptorFromType(VictoryController.Defeat);
            }
            if (victoryDescriptor == null)
            {
                victoryDescriptor = empire.SimulationObject.GetDescriptorFromType(VictoryController.Elimination);
            }
            return victoryDescriptor;
        }

        public void ApplyDescriptor()
        {
            Diagnostics.Assert(null != (object)this.Empire);
            if (this.Descriptor != null)
            {
                // A null descriptor is not written, so undecided empires are left as they are.
                this.Empire.SwapDescriptor(this.Descriptor, false);
            }
        }
    }

    private class VictoryStateComparer : IComparer<VictoryState>
    {
        public VictoryStateComparer()
        {
        }

        #region IComparer<VictoryState> Members

        /// <summary>
        /// Sorts Victory states first, then by descending score. The same type, or two undecided
        /// states, compare by score, and a Victory beats any other type. Any other mix, such as
        /// Defeat against undecided, also compares by score, so those interleave. Example: a
        /// Victory with 100 against an undecided state with 900 returns -1, putting the winner
        /// first.
        /// </summary>
        int IComparer<VictoryState>.Compare(VictoryState a, VictoryState b)
        {
            if ((a.Descriptor == null && b.Descriptor == null) ||
                (a.Descriptor != null && b.Descriptor != null && a.Descriptor.Type == b.Descriptor.Type))
            {
                if (a.Score > b.Score)
                {
                    return -1;
                }
                else if (a.Score < b.Score)
                {
                    return 1;
                }
                return 0;
            }
            else if (a.Descriptor != null && a.Descriptor.Type == VictoryController.Victory)
            {
                return -1;
            }
            else if (b.Descriptor != null && b.Descriptor.Type == VictoryController.Victory)
            {
                return 1;
            }
            else if (a.Score > b.Score)
            {
                return -1;
            }
            else if (a.Score < b.Score)
            {
                return 1;
            }
            return 0;

        }

        #endregion
    }
}
