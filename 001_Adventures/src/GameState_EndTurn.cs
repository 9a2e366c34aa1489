/*
 * Ends the current turn. A coroutine runs each player controller's end-turn work in order,
 * computes victory conditions, then updates achievements and statistics. Run posts the transition
 * state once the coroutine has finished. In debug builds the coroutine also writes a text dump of
 * game state before and after the end-turn work. Each dump is hashed with MD5, the hash is
 * published with the turn as the local player's rich presence value, and only the newest ten dump
 * files are kept. End advances the turn counter and game time and resends the game server details.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class GameState_EndTurn : GameState
{
    public GameState_EndTurn()
        : base(GameState_EndTurn.Serial, GameState_EndTurn.Name)
    { }

    static GameState_EndTurn()
    {
        GameState_EndTurn.Serial = GameServerStates.EndTurn;
        GameState_EndTurn.Name = "GameState_EndTurn";
    }

    public static short Serial { get; private set; }
    public static StaticString Name { get; private set; }

    private Coroutine coroutine = null;

    /// <summary>
    /// Does nothing in single-player sessions. The text begins with the version and the shared hero
    /// pool, followed by one block per player slot from DumpPlayer. The MD5 of its UTF-8 bytes
    /// names the file and, together with the turn, forms the rich presence value.
    /// </summary>
    public static void Dump(string fileName)
    {
        ISessionManagementService sessionManagementService = Services.GetService<ISessionManagementService>();
        if (sessionManagementService.Session.SessionMode == SessionMode.SinglePlayer)
        {
            return;
        }

        StringBuilder stringBuilder = new StringBuilder();

        stringBuilder.AppendFormat("Application Version {0}\r\n", Application.Version.ToString());
        stringBuilder.AppendFormat("Heroes Pool\r\n");
        for (int i = 0; i < DepartmentOfEducation.Pool.Count; ++i)
        {
            stringBuilder.AppendFormat("  Hero #{0} {1}\r\n",
                DepartmentOfEducation.Pool[i].ID,
                DepartmentOfEducation.Pool[i].LastName);
        }

        foreach (Player player in sessionManagementService.Session.PlayerSlots)
        {
            DumpPlayer(player, stringBuilder);
        }

        // http://msdn.microsoft.com/en-us/library/system.cryptography.md5.aspx
        MD5 md5 = System.Security.Cryptography.MD5.Create();
        byte[] data = md5.ComputeHash(Encoding.UTF8.GetBytes(stringBuilder.ToString()));

        string md5HashAsHex = "0x";
        // Each byte becomes two uppercase hex digits, so the 16-byte hash yields 32 digits after
        // the 0x prefix. For example, bytes 0A and FF give 0x0AFF.
        foreach (var b in data)
        {
            md5HashAsHex += b.ToString("X2");
        }     

        if (sessionManagementService != null &&
            sessionManagementService.Session != null &&
            sessionManagementService.Session.Opened &&
            sessionManagementService.Session.SessionMode != SessionMode.SinglePlayer)
        {
            // D3 pads the turn to three digits, so turn 7 with hash 0x0AFF gives 007-0AFF.
            string value = string.Format(@"{0:D3}-{1}", Services.GetService<IGameService>().GameInfo.Turn, md5HashAsHex.Substring(2)); // trim 0x prefix

            NetworkMessage.RichPresenceMessage updateRichPresenceMessage = new NetworkMessage.RichPresenceMessage();
            updateRichPresenceMessage.PID = sessionManagementService.Session.LocalPlayer.Index;
            updateRichPresenceMessage.Key = "hash";
            updateRichPresenceMessage.Value = value;

            // Update my data
            sessionManagementService.Session.LocalPlayer.SetRichPresence(updateRichPresenceMessage.Key, updateRichPresenceMessage.Value);

            // Propagate to others.
            sessionManagementService.Session.ForwardMessage(null, updateRichPresenceMessage);
        }

        // dump to .txt
        ISessionService sessionService = Services.GetService<ISessionService>();

        // fileName is a format string that takes the turn, the local player index and the hash.
        // With RunAsync's PRE pattern, turn 7 and player 1, it yields /Turn 007 PLAYER 1 PRE
        // followed by the 0x-prefixed hash and .txt, under the game directory.
        string path = Application.GameDirectory + string.Format(fileName,
            Services.GetService<IGameService>().GameInfo.Turn,
            sessionService.LocalPlayer.Index,
            md5HashAsHex);

        // StreamWriter on a path creates or truncates the file, so a dump with the same name
        // replaces the earlier one.
        using (StreamWriter w = new StreamWriter(path))
        {
            w.Write(stringBuilder);
        }

        // clean up excess
        string[] files = Directory.GetFiles(Application.GameDirectory, "Turn*PLAYER*0x*.txt");
        // The search pattern matches the names built above, both PRE and PST dumps. Files are
        // sorted by last write time, oldest first, and removed from the front until ten remain.
        // For example, 13 matching files lose their 3 oldest.
        if (10 < files.Length)
        {
            List<string> files2 = new List<string>(files);
            files2.Sort((a, b) => {
                return File.GetLastWriteTime(a).CompareTo(File.GetLastWriteTime(b));
            });
            while (10 < files2.Count)
            {
                Diagnostics.Log(string.Format("Deleting Dump {0}", files2[0]));
                File.Delete(files2[0]);
                files2.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Appends one player's block: treasury values, technology count, scores, hero recruitment,
    /// order history, simulation properties, diplomatic statuses and owned systems. Like Dump, it
    /// returns at once in single player.
    /// </summary>
    public static void DumpPlayer(Player player, StringBuilder stringBuilder)
    {
        ISessionManagementService sessionManagementService = Services.GetService<ISessionManagementService>();
        if (sessionManagementService.Session.SessionMode == SessionMode.SinglePlayer)
        {
            return;
        }

        player.Empire.RefreshProperties(true);  // dump with refreshed properties

        stringBuilder.AppendFormat("Empire {0}\r\n", player.EmpireIndex);
        // Floating values are written twice: rounded to three decimals, and as their raw bytes
        // from BitConverter. Differences below the rounding therefore still show up in the text
        // and hence in the hash.
        stringBuilder.AppendFormat("  Tax = {0:F3}, BankAccount = {1:F3} {2}, DustPool {3:F3} {4}\r\n",
            player.Empire.DepartmentOfTheTreasury.TaxRate,
            player.Empire.DepartmentOfTheTreasury.BankAccount, BitConverter.ToString(BitConverter.GetBytes(player.Empire.DepartmentOfTheTreasury.BankAccount)),
            player.Empire.DepartmentOfTheTreasury.DustPool, BitConverter.ToString(BitConverter.GetBytes(player.Empire.DepartmentOfTheTreasury.DustPool)));

        stringBuilder.AppendFormat("  Number of unlocked technologies = {0}\r\n", player.Empire.DepartmentOfScience.UnlockedTechnologies.Count);

        // Pirate empires get no score section. For other empires, every score name except
        // PirateBlockadeStarted is listed, in the order of ScoreNames.Names.
        if (player.Empire.EmpirePlayerType != Empire.PlayerType.Pirates)
        {
            // dump scores
            stringBuilder.AppendFormat("  Scores: Factor {0:F3} {1}\r\n",
                player.Empire.Scoring.FinalScoreMultiplier, BitConverter.ToString(BitConverter.GetBytes(player.Empire.Scoring.FinalScoreMultiplier)));
            for (int i = 0; i < Scoring.ScoreNames.Names.Length; ++i)
            {
                    if (string.CompareOrdinal(Scoring.ScoreNames.Names[i], Scoring.ScoreNames.PirateBlockadeStarted) == 0)
                    {
                        continue;
                    }

                stringBuilder.Append(string.Format("    " + Scoring.ScoreNames.Names[i] + " = {0:F3} {1}\r\n",
                    player.Empire.Scoring.GetScore(Scoring.ScoreNames.Names[i]), BitConverter.ToString(BitConverter.GetBytes(player.Empire.Scoring.GetScore(Scoring.ScoreNames.Names[i])))));
            }
        }

        // dump hero recruitment
        stringBuilder.AppendFormat("Heroes to Recruit - Next in {0} turns\r\n", Mathf.RoundToInt(player.Empire.SimulationObject.GetPropertyBaseValue("TurnsBeforeNewHero")));
        // Heroes are listed in the order HeroesToRecruit holds them.
        for (int i = 0; i < player.Empire.DepartmentOfEducation.HeroesToRecruit.Count; ++i)
        {
            stringBuilder.AppendFormat("  Hero #{0} {1}\r\n",
                player.Empire.DepartmentOfEducation.HeroesToRecruit[i].ID,
                player.Empire.DepartmentOfEducation.HeroesToRecruit[i].LastName);
       }

        // dump orders
        stringBuilder.AppendFormat("  Orders ({0})\r\n", player.PlayerController.History.Count);
        // Each order is written through its default string formatting, in history order.
        foreach (var order in player.PlayerController.History)
        {
            stringBuilder.AppendFormat("    {0}\r\n", order);
        }

        // dump simulation
        string simulationProperties = player.Empire.SimulationObject.Dump(string.Empty).ToString();
        stringBuilder.Append(simulationProperties);

        DiplomaticStatusDatatableElement diplomaticStatus;
        string text = string.Empty;
        // Writes one line per galaxy empire by index, including the player's own empire. A missing
        // status prints null instead of failing.
        for (int i = 0; i < player.Empire.Galaxy.Empires.Length; ++i)
        {
            diplomaticStatus = player.Empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(player.Empire.Galaxy.Empires[i]);
            if (diplomaticStatus == null)
            {
                text = "null";
            }
            else
            {
                text = diplomaticStatus.Name;
            }
            stringBuilder.Append(string.Format("   DiplomaticStatus with {0} = {1}\r\n", i, text));
        }

        // dump systems
        List<StarSystem> systems = new List<StarSystem>(player.Empire.DepartmentOfTheInterior.StarSystems);
        // Systems are copied and sorted by Index, so the order of the text does not depend on how
        // the interior department stores them. The fleets below are sorted by UID for the same
        // reason.
        systems.Sort((left, right) => {
            return left.Index.CompareTo(right.Index);
        });
        // This list is reused for every system. It is filled with that system's trade routes and
        // cleared after they are printed, so it is empty again when the next system starts.
        List<TradeRoute> tradeRoutes = new List<TradeRoute>();
        for (int i = 0; i < systems.Count; ++i)
        {
            StarSystem system = systems[i];

            stringBuilder.AppendFormat("System {0} {1} {2}\r\n", system.Index, system.LocalizedName, system.Name);
            stringBuilder.AppendFormat("  Growth {0:F3} {1}\r\n" , system.CurrentGrowth, BitConverter.ToString(BitConverter.GetBytes(system.CurrentGrowth)));
            stringBuilder.AppendFormat("  OwnerShip {0:F3} {1}\r\n", system.CurrentOwnership, BitConverter.ToString(BitConverter.GetBytes(system.CurrentOwnership)));
            stringBuilder.AppendFormat("  System control {0:F3} {1}\r\n", system.SystemControl, BitConverter.ToString(BitConverter.GetBytes(system.SystemControl)));
            stringBuilder.AppendFormat("  Improvements count {0}\r\n", system.Improvements.Count);

            tradeRoutes.AddRange(player.Empire.DepartmentOfCommerce.GetTradeRoutes(systems[i]));
            if (tradeRoutes.Count > 0)
            {
                // Loop trough all the sorted routes
                for (int j = 0; j < tradeRoutes.Count; j++)
                {
                    stringBuilder.AppendFormat("   TradeRoute to {0} ({1}) : dust = {2:F3}, science = {3:F3}\r\n",
                        tradeRoutes[j].DestinationSystem.LocalizedName,
                        tradeRoutes[j].DestinationSystem.Empire.Index,
                        tradeRoutes[j].GetDustGain(),
                        tradeRoutes[j].GetScienceGain());
                }
                // Clean the tradeRoutes list
                tradeRoutes.Clear();
            }

            // Copy the fleets
            List<Fleet> orbitingFleets = new List<Fleet>(system.OrbitingFleets);
            // Sort the fleets
            orbitingFleets.Sort((left, right) => left.UID.CompareTo(right.UID));
            // Dump the fleets
            stringBuilder.AppendFormat("  Orbiting fleets - Count {0}\r\n", orbitingFleets.Count);
            // One line per orbiting fleet, giving its empire index and UID in UID order.
            for (int j = 0; j < orbitingFleets.Count; ++j)
            {
                stringBuilder.AppendFormat("    Empire #{0} - UID = {1}\r\n",
                    orbitingFleets[j].Empire.Index,
                    orbitingFleets[j].UID);
            }
        }
    }

    public override void Begin(params object[] parameters)
    {
        base.Begin(parameters);

        this.coroutine = Coroutine.StartCoroutine(this.RunAsync());
    }

    /// <summary>
    /// Runs however the state ends, including aborts, since the flag only goes to the base class.
    /// The turn counter rises by one and game time by one year, so turn 7 becomes 8. Server details
    /// are then resent as a maintenance update.
    /// </summary>
    public override void End(bool abort)
    {
        const bool True = true;

        base.End(abort);

        // Turn update.
        this.GameInfo.Turn++;
        this.GameInfo.GameTime = this.GameInfo.GameTime.AddYears(1);

        // Update game server info on steam (based on turn)
        INetworkManagementService networkManagementService = Services.GetService<INetworkManagementService>();
        Diagnostics.Assert(null != networkManagementService);
        Diagnostics.Assert(True == networkManagementService.Ready);

        // Update steam info we aren't expecting to game setup just yet. But we want to update on all turn events.
        // Send with isSessionCreate false because we aren't using this for a create, rather a maintentance update.
        networkManagementService.SendUpdatedSteamGameServerFullDetails(false);
    }

    /// <summary>
    /// Transition is posted only after the whole end-turn coroutine, including any dumps, has
    /// finished.
    /// </summary>
    public override void Run()
    {
        this.coroutine.Run();

        if (this.coroutine.Finished == false)
            return;

        this.Game.FSM.PostStateChange(GameState_Transition.Name);
    }

    #region Coroutines

    /// <summary>
    /// The PRE dump captures state before any controller's end-turn work. The PST dump captures it
    /// after every controller and the victory computation, so the two hashes bracket the end-turn
    /// simulation.
    /// </summary>
    private IEnumerator RunAsync()
    {
        const bool True = true;

        ISessionService sessionService = Services.GetService<ISessionService>();
        Diagnostics.Assert(null != sessionService);
        Diagnostics.Assert(True == sessionService.Ready);

        // Dump before EndTurn
        if (NetworkManager.IsDebugBuild)
        {
            GameState_EndTurn.Dump("/Turn {0:D3} PLAYER {1} PRE {2}.txt");
        }

        // Post empire turn end for all empires.
        foreach(Player player in sessionService.Players)
        {
            Diagnostics.Assert(null != player.PlayerController);
            // Controllers end their turn one at a time in session order, and each coroutine
            // completes before the next starts.
            yield return player.PlayerController.EndTurnAsync();
        }

        IGameManagementService gameManagementService = Services.GetService<IGameManagementService>();
        Diagnostics.Assert(null != gameManagementService);
        Diagnostics.Assert(True == gameManagementService.Ready);
        // Victory conditions are computed only after every empire's end-turn work and before the
        // post-turn dump.
        gameManagementService.Game.VictoryController.ComputeVictoryCondition();

        // Dump after EndTurn
        if (NetworkManager.IsDebugBuild)
        {
            GameState_EndTurn.Dump("/Turn {0:D3} PLAYER {1} PST {2}.txt");
        }

        // Achievements, then statistics, then the achievement service's end-turn step, each
        // finishing before the next begins.
        yield return this.Game.AchievementManager.EndTurn();

        // Calculate empire steam stats.
        yield return this.Game.SteamStatisticsTracker.EndTurn();

        // Calculate empire steam achievements.
        yield return Services.GetService<ISteamAchievementService>().EndTurn();

        yield return null;
    }

    #endregion
}
