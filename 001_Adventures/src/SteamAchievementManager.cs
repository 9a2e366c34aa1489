/*
 * Keeps a local copy of the player's Steam stats and achievement flags and syncs it with Steam's
 * user stats API. BindServices builds one SteamStat per StatName member and one SteamAchievement
 * per AchievementNames member, binds three Steam callbacks and requests the current stats.
 * CallbackOnUserStatsReceived then fills the local copies and sets the initialized flag.
 * ActivateAchievement and CommitGameStatistics push changes back to Steam, and each stored-stats
 * callback re-checks the compound achievements. EndTurn is a coroutine that tests turn-based game
 * conditions and unlocks matching achievements through ActivateAchievement.
 */
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Implement the Steamworks Steam Achievement.
/// </summary>
/// <see cref="https://partner.steamgames.com/doc/features/achievements"/>
public class SteamAchievementManager : _Manager, IService, ISteamAchievementService
{
   #region SteamAchievement

   /// <summary>
   /// Local mirror of one Steam achievement; ApiName is matched by exact string comparison in
   /// ActivateAchievement and AchievementHasBeenAchieved.
   /// </summary>
   public class SteamAchievement
   {
      /// <summary>
      /// Filled from an AchievementNames member name, so callers must pass
      /// AchievementNames.X.ToString() to find it.
      /// </summary>
      public string ApiName;
      /// <summary>
      /// Written through an out argument by SteamUserStats.GetAchievement after each activation and
      /// on every successful stats reception.
      /// </summary>
      public bool Achieved;

      public SteamAchievement(string name)
      {
         ApiName = name;
      }
   }
   #endregion SteamAchievement

   #region SteamStat

   /// <summary>
   /// Local value of one Steam stat; the StatType decides which field CommitGameStatistics sends
   /// and which field CallbackOnUserStatsReceived overwrites.
   /// </summary>
   public class SteamStat
   {
      /// <summary>
      /// Holds the StatName ordinal, which RetrieveStat compares against; reordering StatName
      /// changes every ID.
      /// </summary>
      public int ID;
      public StatType StatType;
      public string Name;
      public int IntValue;
      public float FloatValue;
      public float AverageNumerator;
      public float AverageDenominator;

      /// <summary>
      /// Name becomes the enum member name, and that string is the key passed to SetStat, GetStat
      /// and their float variants.
      /// </summary>
      public SteamStat(StatName name, StatType type, int intValue, float floatValue, float valueAvgNumerator, float valueAvgDenominator)
      {
         ID = (int)name;
         StatType = type;
         Name = name.ToString();
         IntValue = intValue;
         FloatValue = floatValue;
         AverageNumerator = valueAvgNumerator;
         AverageDenominator = valueAvgDenominator;
      }

      /// <summary>
      /// Adds to the local value only; nothing reaches Steam until CommitGameStatistics runs.
      /// Returns false and leaves IntValue unchanged for a non-Int stat; with IntValue 5 and value
      /// 3 the result is 8.
      /// </summary>
      public bool TryAddToStat(int value)
      {
         if (StatType != StatType.Int)
         {
            return false;
         }

         IntValue += value;
         return true;
      }

      /// <summary>
      /// Float counterpart of the integer overload: it changes FloatValue only when StatType is
      /// Float and returns false otherwise.
      /// </summary>
      public bool TryAddToStat(float value)
      {
         if (StatType != StatType.Float)
         {
            return false;
         }

         FloatValue += value;
         return true;
      }

      /// <summary>
      /// Replaces, rather than accumulates, the numerator and denominator. It is accepted only when
      /// StatType is Float and returns false otherwise.
      /// </summary>
      public bool UpdateAverage(float numerator, float denominator)
      {
         if (StatType != StatType.Float)
         {
            return false;
         }

         AverageNumerator = numerator;
         AverageDenominator = denominator;
         return true;
      }
   }
   #endregion SteamStat

   /// <summary>
   /// Member names double as Steam achievement API names, because BindServices builds the
   /// achievement list with Enum.GetNames.
   /// </summary>
   public enum AchievementNames
   {
      SYSTEM_CAPTURE_GARDEN,
      HERO_CLONE_GALDOS,
      TRADEROUTE_ALL,

      GAME_WIN_AMOEBA,
      GAME_WIN_AUTOMATON,
      GAME_WIN_SWARM,
      GAME_WIN_HISSHO,
      GAME_WIN_HORATIO,
      GAME_WIN_RESISTANCE,
      GAME_WIN_SOPHON,
      GAME_WIN_SOWER,
      GAME_WIN_TERRAN,

      GAME_WIN_DIPLO,
      GAME_WIN_ECO,
      GAME_WIN_EXPANSION,
      GAME_WIN_SCIENCE,
      GAME_WIN_SCORE,
      GAME_WIN_SUPREMACY,
      GAME_WIN_WONDER,

      GAME_WIN_DIFFICULTY_ENDLESS,
      GAME_WIN_DIFFICULTY_HARD,
      GAME_WIN_DIFFICULTY_IMPOSSIBLE,
      GAME_WIN_DIFFICULTY_NORMAL,
      GAME_WIN_DIFFICULTY_SERIOUS,
      GAME_WIN_SUPREMACY_SWARM,

      HERO_LEVEL_10,
      HERO_LEVEL_20,
      TURNS_1,
      GREAT_BUILDER_1,
      GREAT_BUILDER_2,
      GREAT_BUILDER_3,
      BATTLE_ACTION_ALL,

      GAME_UNIQUE_HORATIO,
      GAME_UNIQUE_HORATIO_2,

      GAME_UNIQUE_AMOEBA,
      GAME_UNIQUE_AMOEBA_2,

      GAME_UNIQUE_AUTOMATON,
      GAME_UNIQUE_AUTOMATON_2,

      GAME_UNIQUE_SWARM,
      GAME_UNIQUE_SWARM_2,

      GAME_UNIQUE_HISSHO,
      GAME_UNIQUE_HISSHO_2,

      GAME_UNIQUE_RESISTANCE,
      GAME_UNIQUE_RESISTANCE_2,

      GAME_UNIQUE_SOPHON,
      GAME_UNIQUE_SOPHON_2,

      GAME_UNIQUE_SOWER,
      GAME_UNIQUE_SOWER_2,

      GAME_UNIQUE_TERRAN,
      GAME_UNIQUE_TERRAN_2,

      SYSTEM_PROD_1000_DUST,
      SYSTEM_PROD_1000_FOOD,
      SYSTEM_PROD_1000_INDUSTRY,
      SYSTEM_PROD_1000_SCIENCE,
      GAME_WIN_CUSTOM,
      GAME_WIN_CUSTOM_HANDICAP_1,
      GAME_WIN_CUSTOM_HANDICAP_2,
      GAME_WIN_CUSTOM_HANDICAP_3,
      GAME_WIN_RANDOM,
      NO_PLACE_LIKE_HOME,
      CAN_BE_ONLY_ONE,
      CULTURAL_ASSIMILATION,
      GAME_LEADING_1,
      GAME_LEADING_2,
      GAME_LEADING_3,
      TRAVEL_DISTANCE_1,
      TRAVEL_DISTANCE_2,
      TRAVEL_DISTANCE_3,
      GALAXY_DISCOVERY_1,
      GALAXY_DISCOVERY_2,
      GALAXY_DISCOVERY_3,
      GAME_WIN_EXPANSION_SOWER_ENDLESS,
      HERO_HIRE_ENDLESS,
      COMPLETE_DIPLOMATIC_TREE,
      COMPLETE_EXPANSION_TREE,
      COMPLETE_SCIENCE_TREE,
      COMPLETE_WARFARE_TREE,
      FLEET_ONE_TURN_DESTROY_1,
      FLEET_ONE_TURN_DESTROY_2,
      FLEET_ONE_TURN_DESTROY_3,
      HOLY_TERRA,
      GAME_WIN_EMPEROR,
      GAME_WIN_CUSTOM_HANDICAP_4,
      HERO_ROMEO_AND_JULIET,
      GAME_UNIQUE_EMPEROR_1,
      KILL_POP_WITH_BOMB,
      KILL_IMPROVEMENTS_WITH_BOMB,
      GAME_WIN_HARMONY,
      SUCCESS_LAND_INVASION_TURN,
      FLEET_SORTING_ACTION_ALL,
      FLEET_TARGETING_ACTION_ALL,
      COLLATERAL_DAMAGE_ON_TROOPS_1,
      COLLATERAL_DAMAGE_ON_TROOPS_2,
      COLLATERAL_DAMAGE_ON_TROOPS_3,
      UNIQUE_HARMONY_PURIFICATION,
      CHESS_MATE
   }

   /// <summary>
   /// Member names are the Steam stat API names and ordinals become SteamStat.ID.
   /// CheckCompoundAchievements groups members by name prefix, such as BATTLECARD_HERO_ or
   /// FLEET_SORTING_ACTION_.
   /// </summary>
   public enum StatName
   {
      GAME_WON,
      GAME_WON_AMOEBA,
      GAME_WON_AUTOMATON,
      GAME_WON_SWARM,
      GAME_WON_HISSHO,
      GAME_WON_HORATIO,
      GAME_WON_RESISTANCE,
      GAME_WON_SOPHON,
      GAME_WON_SOWER,
      GAME_WON_TERRAN,
      GAME_WON_DIPLO,
      GAME_WON_ECO,
      GAME_WON_EXPANSION,
      GAME_WON_SCIENCE,
      GAME_WON_SCORE,
      GAME_WON_SUPREMACY,
      GAME_WON_WONDER,
      GAME_WON_DIFF_ENDLESS,
      GAME_WON_DIFF_HARD,
      GAME_WON_DIFF_IMPOSSIBLE,
      GAME_WON_DIFF_NORMAL,
      GAME_WON_DIFF_SERIOUS,
      GAME_WON_DIFF_NEWBIE,
      GAME_WON_DIFF_EASY,
      GAME_WON_CUSTOM,
      GAME_WON_CUSTOM_HANDICAP_1,
      GAME_WON_CUSTOM_HANDICAP_2,
      GAME_WON_CUSTOM_HANDICAP_3,
      GAME_WON_RANDOM,
      TURNS_PLAYED,
      BUILT_IMPROVEMENTS,
      BATTLECARD_HERO_1,
      BATTLECARD_HERO_2,
      BATTLECARD_HERO_3,
      BATTLECARD_HERO_4,
      BATTLECARD_HERO_5,
      BATTLECARD_HERO_6,
      BATTLECARD_HERO_7,
      BATTLECARD_HERO_8,
      BATTLECARD_HERO_9,
      UNIQUE_AMOEBA_SHIPS_BUILT_NOWEAPONS,
      UNIQUE_AUTOMATON_STACKED_INDUSTRY,
      UNIQUE_SWARM_DEPLETED_PLANETS,
      UNIQUE_HISSHO_SHIPS_BUILT_BUSHIDO,
      UNIQUE_HORATIO_COLONIZED_SYSTEM,
      UNIQUE_RESISTANCE_CAPTURE_TERRAN,
      UNIQUE_SOPHON_ACCUMULATED_SCIENCE,
      PARSEC_TRAVEL,
      GAME_WON_EMPEROR,
      GAME_WON_CUSTOM_HANDICAP_4,
      UNIQUE_EMPEROR_COLONIZER_DESTROYED_BATTLENET,
      POPULATION_KILLED_FROM_BOMBING,
      IMPROVEMENTS_KILLED_FROM_BOMBING,
      GAME_WON_HARMONY,
      FLEET_SORTING_ACTION_1,
      FLEET_SORTING_ACTION_2,
      FLEET_SORTING_ACTION_3,
      FLEET_SORTING_ACTION_4,
      FLEET_SORTING_ACTION_5,
      FLEET_SORTING_ACTION_6,
      FLEET_TARGETING_ACTION_1,
      FLEET_TARGETING_ACTION_2,
      FLEET_TARGETING_ACTION_3,
      FLEET_TARGETING_ACTION_4,
      COLLATERAL_DAMAGE_ON_TROOPS,
      UNIQUE_HARMONY_PURIFIED_SYSTEMS,
      SUB_SHIPS_DESTROYED
   }

   /// <summary>
   /// Chooses the Steam call per stat: SetStat for Int, SetStatF for Float and UpdateAverateStat
   /// for AverageRate when committing.
   /// </summary>
   public enum StatType
   {
      Int,
      Float,
      AverageRate

   }
   public SteamAchievementManager()
       : base()
   {
      Name = "SteamAchievementManager";
   }

   /// <summary>
   /// Gets Steam User Stats class.
   /// </summary>
   public SteamUserStats SteamUserStats { get; private set; }
   /// <summary>
   /// Gets shared callbacks object.
   /// </summary>
   private Steamworks.Callbacks AchievementCallbacks { get; set; }


   /// <summary>
   /// Starts as the return value of RequestCurrentStats and is set to true by a successful
   /// UserStatsReceived callback. CommitGameStatistics skips pushing stat values and
   /// ActivateAchievement skips SetAchievement while it is false.
   /// </summary>
   private bool initialized;
   private bool disposed;
   /// <summary>
   /// Created once in BindServices, in StatName enum order, with every entry typed Int and valued
   /// zero until Steam's values arrive.
   /// </summary>
   private SteamStat[] steamStats;
   private SteamAchievement[] steamAchievements;

   /// <summary>
   /// Activate an Achievement on Steam
   /// </summary>
   /// <param name="achievementName">An Achievement ApiName as defined in the Steam Features Tab of the dashboard</param>
   /// <returns>Returns true if the action is successful</returns>
   public bool ActivateAchievement(string achievementName)
   {
      // While a modification is active, no achievement is sent and false is returned before any
      // lookup.
      if (Modification.Current != null)
      {
         return false;
      }

      if (string.IsNullOrEmpty(achievementName))
      {
         return false;
      }

      SteamAchievement achievement = null;

      try
      {
         // Single throws InvalidOperationException when no entry, or more than one entry, has this
         // name; the catch logs the error and leaves achievement null.
         achievement = steamAchievements.Single(ach => ach.ApiName == achievementName);
      }
      catch (InvalidOperationException)
      {
         Diagnostics.LogError("[SteamAchievementManager] ActivateAchievement : the provided argument is not a valid AchievementName.");
      }

      if (achievement == null)
      {
         return false;
      }

      // don't send a fresh achievement not to flood Steam
      if (achievement.Achieved == true)
      {
         Diagnostics.Log(string.Format("[SteamAchievementManager] ActivateAchievement : Achievement {0} has already been unlocked.", achievementName));
         // Already-unlocked achievements return true without calling Steam or committing. This
         // early return is what ends the chain in which a commit's stored-stats callback re-runs
         // CheckCompoundAchievements and activates the same achievement again.
         return true;
      }
      bool ok = false;

      // When not yet initialized, ok stays false and the warning below is logged, but the commit
      // and re-read still run.
      if (initialized == true)
      {
         ok = SteamUserStats.SetAchievement(achievementName);
      }

      if (ok == false)
      {
         Diagnostics.LogWarning(string.Format("[SteamAchievementManager] ActivateAchievement : Error while setting the achievement {0}.", achievement.ApiName));
      }

      // apply changes immediately
      CommitGameStatistics();

      // re-get achievement state, so achievement.Achieved is up-to-date
      // regardless of Initialized flag
      SteamUserStats.GetAchievement(achievement.ApiName, out achievement.Achieved);

      return ok;
   }

   /// <summary>
   /// Retrieve a Statistics stored in Steam
   /// </summary>
   /// <param name="statistic">A value in the Statname enum</param>
   /// <returns>The statistic with the provided name, else null</returns>
   public SteamStat RetrieveStat(StatName statistic)
   {
      // Matches on the ordinal stored in SteamStat.ID. Returns null when no entry matches, for
      // example before BindServices has built the array.
      return steamStats.FirstOrDefault(stat => stat.ID == (int)statistic);
   }

   // Delegates and callbacks for handling achievements are defined here
   [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1650:ElementDocumentationMustBeSpelledCorrectly", Justification = "Reviewed. Suppression is OK here. Stylecop should know Steamworks")]
   private static class SteamAchievementCallback
   {
      /// <summary>
      /// callback for OnAchievementStored events.
      /// </summary>
      public static OnAchievementStoredCallback CallbackOnAchievementStored;

      /// <summary>
      /// callback for OnUserStatsReceived events.
      /// </summary>
      public static OnUserStatsReceivedCallback CallbackOnUserStatsReceived;

      /// <summary>
      /// callback for OnUserStatsStored events.
      /// </summary>
      public static OnUserStatsStoredCallback CallbackOnUserStatsStored;
   };

   /// <summary>
   /// Sends all the stats to Steam
   /// </summary>
   /// <returns>True if the sent has succeeded</returns>
   [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1650:ElementDocumentationMustBeSpelledCorrectly", Justification = "Reviewed. Suppression is OK here. Stylecop should know Steamworks")]
   public bool CommitGameStatistics()
   {
      // Returns the result of StoreStats even when not initialized. In that case no stat value is
      // pushed, so only changes already set in Steam, such as an achievement, are stored.
      Diagnostics.Log("[SteamAchievementManager] Sending Stats to Steam");

      // Each stat is sent with the call matching its StatType; a type outside the three cases is
      // skipped.
      if (initialized == true)
      {
         foreach (var stat in steamStats)
         {
            switch (stat.StatType)
            {
               case StatType.Int:
                  SteamUserStats.SetStat(stat.Name, stat.IntValue);
                  break;
               case StatType.Float:
                  SteamUserStats.SetStatF(stat.Name, stat.FloatValue);
                  break;
               case StatType.AverageRate:
                  SteamUserStats.UpdateAverateStat(stat.Name, stat.AverageNumerator, stat.AverageDenominator);
                  break;
               default:
                  break;
            }
         }
      }

      return SteamUserStats.StoreStats();
   }

   /// <summary>
   /// Debug Only method. Resets all stats (not achievements).
   /// </summary>
   public void ResetAllStats()
   {
      // After resetting and storing, RequestCurrentStats triggers CallbackOnUserStatsReceived,
      // which reloads the local stat values and achievement flags from Steam.
      SteamUserStats.ResetAllStats(true);
      SteamUserStats.StoreStats();
      SteamUserStats.RequestCurrentStats();
   }

   protected override IEnumerator BindServices()
   {
      // Waits for the network management service to be bound before touching Steam, then registers
      // this object as the achievement service.
      yield return base.StartCoroutine(base.BindService<INetworkManagementService>(null));

      _Services.AddService<ISteamAchievementService>(this);

      // Gets Steam User Stats in shared context
      SteamUserStats = SteamAPI.SteamUserStats;

      // The callback binding and array creation run only when not yet initialized, so a second
      // pass after a successful stats request rebuilds nothing.
      if (initialized == false)
      {
         // Create Achievements and Stats Callbacks 
         AchievementCallbacks = new Callbacks();
         // The delegates are kept in static fields, so they stay referenced until Dispose clears
         // them.
         SteamAchievementManager.SteamAchievementCallback.CallbackOnAchievementStored = new OnAchievementStoredCallback(CallbackOnAchievementStored);
         SteamAchievementManager.SteamAchievementCallback.CallbackOnUserStatsReceived = new OnUserStatsReceivedCallback(CallbackOnUserStatsReceived);
         SteamAchievementManager.SteamAchievementCallback.CallbackOnUserStatsStored = new OnUserStatsStoredCallback(CallbackOnUserStatsStored);

         // Binds callbacks
         AchievementCallbacks.Bind(new SteamAPI_OnAchievementStoredDelegate(SteamAchievementCallback.CallbackOnAchievementStored));
         AchievementCallbacks.Bind(new SteamAPI_OnUserStatsReceivedDelegate(SteamAchievementCallback.CallbackOnUserStatsReceived));
         AchievementCallbacks.Bind(new SteamAPI_OnUserStatsStoredDelegate(SteamAchievementCallback.CallbackOnUserStatsStored));

         // Steam answers this request asynchronously through CallbackOnUserStatsReceived, which
         // sets initialized to true on success whatever this call returned.
         initialized = SteamUserStats.RequestCurrentStats();

         // Initialize all Stats   
         var statNames = (StatName[])Enum.GetValues(typeof(StatName));
         // One entry per StatName member, in enum order, so index i holds the stat whose ID is i.
         steamStats = new SteamStat[statNames.Length];
         int i = 0;
         foreach (var statName in statNames)
         {
            // NOTE: only IntType are used for the moment
            steamStats[i] = new SteamStat(statName, StatType.Int, 0, 0f, 0f, 0f);
            i++;
         }
         //Initialize all Achievements
         string[] achievementsNames = Enum.GetNames(typeof(AchievementNames));
         // Sized from the AchievementNames members, so adding a member to the enum adds a tracked
         // achievement.
         steamAchievements = new SteamAchievement[achievementsNames.Length];
         for (int j = 0; j < steamAchievements.Length; j++)
         {
            // Achieved starts false; the first successful UserStatsReceived callback loads the
            // real state from Steam.
            steamAchievements[j] = new SteamAchievement(achievementsNames[j]);
         }
      }

      // The base binding runs last, after this object is registered and its Steam state is set up.
      yield return base.BindServices();
   }

   /// <summary>
   /// Unity destruction path; it calls Dispose with false, and the method has no separate branch
   /// for managed resources.
   /// </summary>
   protected virtual void OnDestroy()
   {
      Diagnostics.Log(string.Format("[SteamAchievementManager] OnDestroy: was destroyed, forcing disposal..."));

      Dispose(false);
   }

   /// <summary>
   /// Disposes this instance.
   /// </summary>
   /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
   protected virtual void Dispose(bool disposing)
   {
      // The disposed flag makes repeated calls do nothing, so callbacks are unbound and the static
      // delegates cleared only once.
      if (disposed == false)
      {
         Diagnostics.Log(string.Format("[SteamAchievementManager] Disposing({0})...", disposing.ToString()));

         // release shared AchievementCallbacks
         Diagnostics.Log(string.Format("[SteamAchievementManager] Dispose: unbinding callbacks..."));
         this.AchievementCallbacks.UnbindAll();

         // release shared callbacks
         Diagnostics.Log(string.Format("[SteamAchievementManager] Dispose: releasing shared callbacks..."));
         SteamAchievementManager.SteamAchievementCallback.CallbackOnAchievementStored = null;
         SteamAchievementManager.SteamAchievementCallback.CallbackOnUserStatsReceived = null;
         SteamAchievementManager.SteamAchievementCallback.CallbackOnUserStatsStored = null;

         disposed = true;
      }
   }

   /// <summary>
   /// Callback for OnAchievementStored events. (stats stored).
   /// </summary>
   /// <param name="data">A struct holding data about the current user's achievement status.</param>
   private void CallbackOnAchievementStored(ref UserAchievementStored data)
   {
      // Events whose game ID is not 208140 are ignored; the same check guards the other two
      // callbacks.
      if (data.m_nGameID != 208140ul)
      {
         return;
      }

      Diagnostics.Log(string.Format("[SteamAchievementManager] SetAchievement Callback : Achievement {0} Stored.", data.m_rgchAchievementName));
   }

   /// <summary>
   /// Callback for OnUserStatsReceived events. (updated stats from server).
   /// </summary>
   /// <param name="data">A struct holding data about the current user status.</param>
   private void CallbackOnUserStatsReceived(ref UserStatsReceived data)
   {
      if (data.m_nGameID != 208140ul)
      {
         return;
      }
      // On a failed request the local copies and the initialized flag are left unchanged.
      if (data.m_eResult != EResult.k_EResultOK)
      {
         Diagnostics.LogError("[SteamAchievementManager] RequestStats Callback : Request Stats Failed. Result Message from Steam_API : " + data.m_eResult.ToString());
         return;
      }

      // Steam's values overwrite the local ones, so increments made through TryAddToStat but not
      // yet committed are lost here.
      foreach (var stat in steamStats)
      {
         switch (stat.StatType)
         {
            case StatType.Int:
               SteamUserStats.GetStat(stat.Name, out stat.IntValue);
               break;
            case StatType.Float:
            case StatType.AverageRate:
               // Float and AverageRate stats are both read into FloatValue; average numerator and
               // denominator are never read back.
               SteamUserStats.GetStatF(stat.Name, out stat.FloatValue);
               break;
            default:
               break;
         }
      }
      foreach (var achievement in steamAchievements)
      {
         SteamUserStats.GetAchievement(achievement.ApiName, out achievement.Achieved);

      }
      Diagnostics.Log("[SteamAchievementManager] RequestStats Callback : Request stats succeeded");
      // Setting this after the reload lets later CommitGameStatistics calls push stat values and
      // lets ActivateAchievement call SetAchievement.
      this.initialized = true;
   }

   /// <summary>
   /// Callback for OnUserStatsStored events. (stats stored on server).
   /// </summary>
   /// <param name="data">A struct holding data about the current user's stat operation.</param>
   private void CallbackOnUserStatsStored(ref UserStatsStored data)
   {
      if (data.m_nGameID == 208140ul)
      {
         if (data.m_eResult == EResult.k_EResultOK)
         {
            Diagnostics.Log("[SteamAchievementManager] UserStatsStored Callback : OK");
         }
         else if (data.m_eResult == EResult.k_EResultInvalidParam)
         {
            Diagnostics.LogWarning("[SteamAchievementManager] UserStatsStored Callback : StoreStats - some failed to validate");
            // On an InvalidParam result, a successful UserStatsReceived event for the same game ID
            // is built and handled directly, so the local values are reloaded from Steam without a
            // new request.
            UserStatsReceived pCallback = new UserStatsReceived();
            pCallback.m_nGameID = 208140ul;
            pCallback.m_eResult = EResult.k_EResultOK;
            CallbackOnUserStatsReceived(ref pCallback);
         }
         else
         {
            Diagnostics.LogError("[SteamAchievementManager] UserStatsStored Callback : StoreStats - failed");
         }
      }
      // Runs for every stored-stats event, whatever its game ID or result.
      CheckCompoundAchievements();
      Diagnostics.Log("[SteamAchievementManager] UserStatsStored Callback : UserStats stored");
   }

   /// <summary>
   /// Each block unlocks an aggregate achievement once every stat with the given name prefix is
   /// above zero. For example, if BATTLECARD_HERO_1 to BATTLECARD_HERO_9 are all at least 1 except
   /// BATTLECARD_HERO_4 at 0, count is 1 and BATTLE_ACTION_ALL is not activated.
   /// </summary>
   private void CheckCompoundAchievements()
   {
      //BATTLE_ACTION_ALL
      {
         //Update the aggregated stats
         var battleCardHeroStats = steamStats.Where((SteamStat s) => s.Name.StartsWith("BATTLECARD_HERO"));
         // Counts the stats still at zero or below, so count 0 means all of them are positive.
         var count = battleCardHeroStats.Count((SteamStat s) => s.IntValue <= 0);
         if (count == 0)
         {
            ActivateAchievement(AchievementNames.BATTLE_ACTION_ALL.ToString());
         }
      }

      //FLEET_TARGETING_ACTION_ALL
      {
         //Update the aggregated stats
         var fleetTargetingHeroStats = steamStats.Where((SteamStat s) => s.Name.StartsWith("FLEET_TARGETING_ACTION"));
         var count = fleetTargetingHeroStats.Count((SteamStat s) => s.IntValue <= 0);
         if (count == 0)
         {
            ActivateAchievement(AchievementNames.FLEET_TARGETING_ACTION_ALL.ToString());
         }
      }

      //FLEET_SORTING_ACTION_ALL
      {
         //Update the aggregated stats
         var fleetTargetingHeroStats = steamStats.Where((SteamStat s) => s.Name.StartsWith("FLEET_SORTING_ACTION"));
         var count = fleetTargetingHeroStats.Count((SteamStat s) => s.IntValue <= 0);
         if (count == 0)
         {
            ActivateAchievement(AchievementNames.FLEET_SORTING_ACTION_ALL.ToString());
         }
      }
   }

   /// <summary>
   /// Looks the entry up by enum member name and returns its locally cached flag without querying
   /// Steam.
   /// </summary>
   private bool AchievementHasBeenAchieved(AchievementNames achievementName)
   {
      return Array.Find(this.steamAchievements, ach => ach.ApiName == achievementName.ToString()).Achieved;
   }

   /// <summary>
   /// Coroutine that checks turn-based achievement conditions for the local player and yields once.
   /// Each activation that reaches Steam also commits all stats.
   /// </summary>
   public IEnumerator EndTurn()
   {
      Player localPlayer = _Services.GetService<ISessionService>().LocalPlayer;

      StarSystem[] starSystems = _Services.GetService<IGameService>().Game.Galaxy.StarSystems;

      // Every check below needs a local player; without one the coroutine only yields.
      if (localPlayer != null)
      {
         // Get current Turn
         int turn = _Services.GetService<IGameService>().GameInfo.Turn;

         // The faction-specific unique achievements are checked only for standard factions.
         if (localPlayer.Faction.Standard == true)
         {
            // Global Achievements for each empire
            // -----------------------------------
            if (localPlayer.Faction.AffinityMapping == "AffinityMappingSwarm" && turn == 79 && localPlayer.Empire.HomeSystemHasBeenLost == false)
            {

               // Swarm condition: on turn 79, with the home system still held, at least one home
               // system planet has the PlanetQualityDepleted descriptor among its PlanetQuality
               // descriptors.
               Planet depletedPlanet = Array.Find(localPlayer.Empire.HomeSystem.Planets, planet => planet.SimulationObject.GetDescriptorNamesFromType("PlanetQuality").Contains<StaticString>("PlanetQualityDepleted"));
               if (depletedPlanet != null)
               {
                  ActivateAchievement(AchievementNames.GAME_UNIQUE_SWARM.ToString());
               }
            }

            // Sophon condition: at least 30 technologies both given and received by the empire.
            if (localPlayer.Faction.AffinityMapping == "AffinityMappingSophon"
               && localPlayer.Empire.NumberOfTechGiven >= 30
               && localPlayer.Empire.NumberOfTechReceived >= 30)
            {
               ActivateAchievement(AchievementNames.GAME_UNIQUE_SOPHON.ToString());
            }

            if (localPlayer.Faction.AffinityMapping == "AffinityMappingTerran")
            {
               foreach (var currentResource in localPlayer.Empire.DepartmentOfCommerce.CurrentResources)
               {
                  // Any strategic resource with a deposit size of 20 or more qualifies. Several
                  // qualifying resources cause repeated calls, and calls after the first return
                  // early once Achieved is true.
                  if (currentResource.Key.Type == Resource.StrategicResource && currentResource.Value.DepositSize >= 20)
                  {
                     ActivateAchievement(AchievementNames.GAME_UNIQUE_TERRAN.ToString());
                  }
               }
            }

            if (localPlayer.Faction.AffinityMapping == "AffinityMappingAutomaton")
            {
               // Counts owned systems whose orbiting-ship bonus is at its maximum; ten or more
               // unlock the Automaton achievement.
               int starSystemWithMaxBonusFromOrbitalPlatform = 0;
               foreach (StarSystem starSystem in _Services.GetService<IGameService>().Game.Galaxy.StarSystems.Where(s => s.Empire == localPlayer.Empire))
               {
                  SimulationObjectProperty bonus = starSystem.SimulationObject.GetProperty("BonusFromMyOrbitingShips");
                  if (bonus != null)
                  {
                     // Both values are scaled by 100 and rounded before comparing, so tiny float
                     // differences are absorbed: Value 0.299 and MaxValue 0.3 both round to 30 and
                     // count as at maximum.
                     int max = UnityEngine.Mathf.RoundToInt(bonus.MaxValue * 100);
                     int currentValue = UnityEngine.Mathf.RoundToInt(bonus.Value * 100);
                     if (currentValue >= max)
                     {
                        starSystemWithMaxBonusFromOrbitalPlatform++;
                     }
                  }
               }
               if (starSystemWithMaxBonusFromOrbitalPlatform >= 10)
               {
                  ActivateAchievement(AchievementNames.GAME_UNIQUE_AUTOMATON.ToString());
               }
            }
         }

         Empire[] empires = _Services.GetService<IGameService>().Game.Galaxy.Empires;

         //can be only one
         if (empires.Length >= 9)
         {
            // Unlocks when the galaxy holds at least 9 empires and none with Index above 1 is
            // uneliminated.
            if (!empires.Any(em => em.Index > 1 && em.IsEliminated == false))
            {
               ActivateAchievement(AchievementNames.CAN_BE_ONLY_ONE.ToString());
            }

         }

         // Cultural assimilation
         if (!AchievementHasBeenAchieved(AchievementNames.CULTURAL_ASSIMILATION))
         {
            // The achieved flag is checked once before this loop, so every other-owned system
            // where the local empire has the highest influence triggers a call; later calls return
            // early.
            foreach (StarSystem system in starSystems)
            {
               if (system.Empire == null)
                  continue;
               if (system.Empire == localPlayer.Empire)
                  continue;
               if (system.HighestInfluentEmpire == localPlayer.Empire)
                  ActivateAchievement(AchievementNames.CULTURAL_ASSIMILATION.ToString());
            }
         }

         StaticString difficulty = _Services.GetService<IGameService>().GameInfo.GameDifficulty;

         // A rank of 0 in TotalScore is treated as holding the highest score; only turns 24, 49
         // and 99 are checked.
         if (_Services.GetService<IGameService>().Game.Rankings.GetEmpireRank(localPlayer.Empire, Scoring.ScoreNames.TotalScore) == 0)
         {
            switch (turn)
            {
               case 24: //If you have the highest score at the end of Turn 25
                  // GAME_LEADING_2 and GAME_LEADING_1 need a difficulty of Hard1 to Hard4, and
                  // GAME_LEADING_3 needs Hard3 or Hard4.
                  if (difficulty == "Hard1" || difficulty == "Hard2" || difficulty == "Hard3" || difficulty == "Hard4")
                  {
                     ActivateAchievement(AchievementNames.GAME_LEADING_2.ToString());
                  }
                  break;
               case 49: //If you have the highest score at the end of Turn 50
                  if (difficulty == "Hard1" || difficulty == "Hard2" || difficulty == "Hard3" || difficulty == "Hard4")
                  {
                     ActivateAchievement(AchievementNames.GAME_LEADING_1.ToString());
                  }
                  break;
               case 99: //If you have the highest score at the end of Turn 100
                  if (difficulty == "Hard3" || difficulty == "Hard4")
                  {
                     ActivateAchievement(AchievementNames.GAME_LEADING_3.ToString());
                  }
                  break;
            }
         }

         // Galaxy covering
         string galaxySize = string.Empty;
         // If the configuration has no GalaxySize key, the value is not "GalaxySizeHuge" and the
         // discovery checks are skipped.
         _Services.GetService<IGameService>().GameInfo.GalaxyConfiguration.TryGetValue("GalaxySize", out galaxySize);
         if (galaxySize == "GalaxySizeHuge")
         {
            // compute the percentage of visited systems
            int numberOfStarSystems = starSystems.Length;
            // A system counts as visited when any of its visit bits overlaps the local empire's
            // alliance bits, so systems seen by allies count too.
            int visitedStarSystems = starSystems.Count((StarSystem s) => s.VisitBits.AnyOn((BitField.Flag)localPlayer.Empire.AllianceBits.Bits));
            // For example, 110 visited out of 200 systems gives 0.55.
            float percentage = (float)visitedStarSystems / (float)numberOfStarSystems;

            // The turn checks are not exclusive. At turn 20 with 0.55 explored, this block grants
            // GALAXY_DISCOVERY_1, and the turn 40 block also runs and grants GALAXY_DISCOVERY_2.
            if (turn <= 25)
            {
               if (percentage >= 0.25f)
               {
                  ActivateAchievement(AchievementNames.GALAXY_DISCOVERY_1.ToString());
               }

               if (percentage >= 0.75f)
               {
                  ActivateAchievement(AchievementNames.GALAXY_DISCOVERY_2.ToString());
               }
               // Full exploration is tested by closeness to 1; when visited equals total, the
               // division yields exactly 1 and the test passes.
               if (Math.Abs(percentage - 1f) < Single.Epsilon)
               {
                  ActivateAchievement(AchievementNames.GALAXY_DISCOVERY_3.ToString());
               }
            }

            // At turn 30 with 0.55 explored, only this block and the turn 50 block run, and this
            // one grants GALAXY_DISCOVERY_2.
            if (turn <= 40)
            {
               if (percentage >= 0.5f)
               {
                  ActivateAchievement(AchievementNames.GALAXY_DISCOVERY_2.ToString());
               }
               if (Math.Abs(percentage - 1f) < Single.Epsilon)
               {
                  ActivateAchievement(AchievementNames.GALAXY_DISCOVERY_3.ToString());
               }
            }

            if (turn <= 50)
            {
               if (Math.Abs(percentage - 1f) < Single.Epsilon)
               {
                  ActivateAchievement(AchievementNames.GALAXY_DISCOVERY_3.ToString());
               }
            }
         }
      }

      // Single yield; all checks above run synchronously before it.
      yield return null;
   }

   /// <summary>
   /// Explicit IService implementation that reports the base manager's readiness.
   /// </summary>
   bool IService.Ready
   {
      get { return base.Ready; }
   }
}
