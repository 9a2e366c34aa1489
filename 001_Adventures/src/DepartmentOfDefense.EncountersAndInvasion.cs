/*
 * Applies the outcome of space battles, checks whether a system can be invaded or bombed, and
 * posts fleet and ship-design orders. An encounter gets a BattleManager from BuildBattleEncounter
 * and is then run by one of the two resolve coroutines. When a battle ends, the host posts
 * OrderResolvedEncounter with the battle report. ResolvedEncounterProcessor later decodes that
 * report and applies it: it unregisters encounters, notifies the galaxy, picks retreat targets and
 * updates heroes, ships and fleets. The invasion checks return a bool and put one ';'-terminated
 * failure code in their out string. The Order methods validate their input, then post a
 * comma-separated order through PlayerController.PostNewOrder, and return false when there is no
 * player controller.
 */
using Cyrotor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using UnityEngine;

public partial class DepartmentOfDefense : Agency, System.Xml.Serialization.IXmlSerializable
{
    #region Encounters management. Processing

    /// <summary>
    /// Handler for the resolved-encounter order: parameters is decoded into a BattleReport for this
    /// empire, and every change is applied to the fleets and heroes listed in its EmpireInfos. Any
    /// exception is logged at the end and the remaining entries are skipped.
    /// </summary>
    private void ResolvedEncounterProcessor(string name, string parameters)
    {
        try
        {
            Diagnostics.TAssert(!string.IsNullOrEmpty(parameters));

            // A null report skips all processing; only the assertion above guards an empty
            // parameter string.
            BattleReport battleReport = BattleReport.Decode(this.Empire, parameters);
            var pathFindingService = _Services.GetService<IPathFindingService>();
            Diagnostics.Assert(null != pathFindingService);

            if (battleReport != null)
            {
                Diagnostics.Log("[DepartmentOfDefense][Encounters] ResolvedEncounterProcessor: processing the battle report...");

                if (battleReport.Encounter != null)
                {
                    // Marks the encounter as reported, then each actor's empire drops it by ID, so
                    // no department keeps tracking a finished battle.
                    battleReport.Encounter.Status = "Reported";

                    for (int i = 0; i < battleReport.Encounter.Actors.Length; i++)
                    {
                        Empire otherEmpire = battleReport.Encounter.Actors[i].Empire;
                        otherEmpire.DepartmentOfDefense.UnregisterEncounter(battleReport.Encounter.ID);
                    }
                }
                else
                {
                    // With no encounter attached, the report's Message is used as a
                    // pending-encounter ID and removed from every local empire's pending lists.
                    foreach (Empire empire in this.Empire.Galaxy.Empires)
                    {
                        if (empire.Player.IsLocal)
                        {
                            empire.DepartmentOfDefense.UnregisterPendingEncounter(battleReport.Message);
                        }
                    }
                }

                // Galaxy listeners receive the report while Encounter is still set; the field is
                // cleared only after they return.
                this.Empire.Galaxy.OnBattleReportReceived(this, battleReport);
                battleReport.Encounter = null;

                for (int i = 0; i < battleReport.EmpireInfos.Length; i++)
                {
                    BattleReport.EmpireInfo empireInfo = battleReport.EmpireInfos[i];
                    Diagnostics.TAssert(null != empireInfo.Empire);

                    // The retreat decision and target are made per empire entry and shared by all
                    // of that empire's fleets.
                    bool retreat = false;
                    StarSystem retreatSystem = null;

                    for (int j = 0; j < empireInfo.BattleCards.Length; j++)
                    {
                        // Either of these two battle card names makes the empire retreat; one
                        // match is enough, so the scan stops.
                        if (empireInfo.BattleCards[j].Equals("BattleTechAction0")
                           || empireInfo.BattleCards[j].Equals("BattleTechAction6"))
                        {
                            retreat = true;
                            break;
                        }
                    }

                    if (retreat)
                    {
                        // The retreat target is chosen from the first fleet's orbit and movement
                        // rules, even when the entry lists several fleets.
                        Diagnostics.Assert(empireInfo.FleetInfos.Length > 0);

                        PathFindingManager.FleetParameters fleetParameters = new PathFindingManager.FleetParameters(empireInfo.FleetInfos[0].Fleet);
                        StarSystem fleetOrbitSystem = empireInfo.FleetInfos[0].Fleet.Orbit;
                        StarSystem[] neighbours = pathFindingService.FindNeighbours(empireInfo.Empire, fleetOrbitSystem, 0f, true);
                        // Starts below every valid rank, so any authorised neighbour with rank 0
                        // or more replaces it. A neighbour left at -1 never does.
                        int retreatRank = -1;

                        for (int j = 0; j < neighbours.Length; j++)
                        {
                            // Higher rank is preferred: own system 5, allied 4, peace 3, unowned
                            // 2, unexplored 1, no diplomatic status 0. For example, an unexplored
                            // neighbour (1) followed by an own system (5) ends with the own system
                            // chosen.
                            const int RETREAT_RANK_NOT_AUTHORIZED = -1;
                            const int RETREAT_RANK_UNKNOWN = 1;
                            const int RETREAT_RANK_NEUTRAL = 2;
                            const int RETREAT_RANK_ENEMY = 0;
                            const int RETREAT_RANK_ALLIED = 4;
                            const int RETREAT_RANK_FRIENDLY = 3;
                            const int RETREAT_RANK_FRIENDLY_HOME = 5;

                            int rank = RETREAT_RANK_NOT_AUTHORIZED;

                            // Neighbours the fleet may not enter under game rules are never
                            // candidates.
                            if (pathFindingService.IsSystemAuthorized(fleetParameters, neighbours[j], PathMethod.GameRules) == false)
                                continue;

                            // Unexplored means none of the empire's alliance bits are set in the
                            // system's exploration bits; it is tested before ownership, so an
                            // unexplored owned system still ranks 1.
                            if (neighbours[j].ExplorationBits.AnyOn(empireInfo.Empire.AllianceBits.Bits) == false)
                            {
                                rank = RETREAT_RANK_UNKNOWN;
                            }
                            else if (neighbours[j].Empire == null)
                            {
                                rank = RETREAT_RANK_NEUTRAL;
                            }
                            else if (neighbours[j].Empire == empireInfo.Empire)
                            {
                                rank = RETREAT_RANK_FRIENDLY_HOME;
                            }
                            else
                            {
                                // A status other than Alliance or Peace leaves rank at -1, and
                                // since -1 never beats the initial -1, such systems are never
                                // picked.
                                DiplomaticStatusDatatableElement diplomaticRelation = empireInfo.Empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(neighbours[j].Empire);
                                if (diplomaticRelation == null)
                                {
                                    rank = RETREAT_RANK_ENEMY;
                                }
                                else if (diplomaticRelation.Name == DiplomaticStatusDatatableElement.Alliance)
                                {
                                    rank = RETREAT_RANK_ALLIED;
                                }
                                else if (diplomaticRelation.Name == DiplomaticStatusDatatableElement.Peace)
                                {
                                    rank = RETREAT_RANK_FRIENDLY;
                                }
                            }
                            // Strict comparison keeps the first neighbour among equally ranked
                            // ones.
                            if (rank > retreatRank)
                            {
                                retreatSystem = neighbours[j];
                                retreatRank = rank;
                            }
                        }
                    }

                    Player localPlayer = _Services.GetService<ISessionService>().LocalPlayer;
                    if (localPlayer != null && localPlayer.Empire == empireInfo.Empire)
                    {
                        // Single requires exactly one entry from another empire; zero or several
                        // throw, which the outer catch logs.
                        BattleReport.EmpireInfo otherEmpireInfo = battleReport.EmpireInfos.Single(eInfos => eInfos.Empire != localPlayer.Empire);
                        // The other side's ship count is rounded; a result of 0 counts as one more
                        // destruction this turn for the local empire's department.
                        int otherEmpireShipsDead = Mathf.RoundToInt(otherEmpireInfo.NumberOfShips);
                        if (otherEmpireShipsDead == 0)
                        {
                            empireInfo.Empire.DepartmentOfDefense.numberOfFloatDestroyedThisTurn++;
                        }
                    }

                    if (empireInfo.HeroInfo != null)
                    {
                        if (0.0f < empireInfo.HeroInfo.Experience)
                        {
                            empireInfo.Empire.DepartmentOfEducation.HeroGainExperience(empireInfo.HeroInfo.Hero, empireInfo.HeroInfo.Experience);
                        }

                        // An injury takes precedence; otherwise a retreating hero is injured only
                        // when the empire carries either of the two trait tags.
                        if (0 < empireInfo.HeroInfo.Injured)
                        {
                            empireInfo.Empire.DepartmentOfEducation.HeroInjured(empireInfo.HeroInfo.Hero);
                        }
                        else if (retreat)
                        {
                            if (empireInfo.Empire.SimulationObject.Tags.Contains("TraitHero04Norm1") || empireInfo.Empire.SimulationObject.Tags.Contains("TraitHero04Norm2"))
                            {
                                empireInfo.Empire.DepartmentOfEducation.HeroInjured(empireInfo.HeroInfo.Hero);
                            }
                        }
                    }

                    // Index of this entry in the report; the entry in position 0 has attack points
                    // reduced on its surviving ships below.
                    int ownerIndex = Array.IndexOf(battleReport.EmpireInfos, empireInfo);
                    int ownerSelectedFleetsCount = 0;

                    foreach (BattleReport.FleetInfo fleetInfo in empireInfo.FleetInfos)
                    {
                        // Counted so the selection is refreshed once after the fleets may have
                        // been deleted.
                        if (Fleet.IsFleetSelected(fleetInfo.Fleet))
                            ++ownerSelectedFleetsCount;


                        // WORKAROUND - Fix 12385: Battlenet: Subship destruction achievement doesn't work.
                        if (localPlayer != null && localPlayer.Empire.Index == this.Empire.Index && localPlayer.Empire.Index != empireInfo.Empire.Index)
                        {
                            // Counts damaged sub-ship modules on fleets of other empires, only
                            // when this department belongs to the local player's empire.
                            int subShipsDestroyed = 0;
                            for (int j = 0; j < fleetInfo.ShipInfos.Length; ++j)
                            {
                                BattleReport.ShipInfo shipInfo = fleetInfo.ShipInfos[j];
                                if (shipInfo != null && shipInfo.DamagedSubShipModuleNames != null)
                                    subShipsDestroyed += shipInfo.DamagedSubShipModuleNames.Count;
                            }

                            if (0 < subShipsDestroyed)
                            {
                                SteamStatisticsTracker steamStatisticsTracker = _Services.GetService<IGameService>().Game.SteamStatisticsTracker;
                                steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.SUB_SHIPS_DESTROYED, subShipsDestroyed);
                            }
                        }


                        // Removed from every fleet in the report, whether it survives, retreats or
                        // is deleted.
                        fleetInfo.Fleet.SimulationObject.RemoveDescriptorByName("AffectedByBattleNet");
                        // A fleet with health left keeps its surviving ships; a fleet at zero goes
                        // straight to deletion below.
                        if (0.0f < fleetInfo.Health)
                        {
                            for (int j = 0; j < fleetInfo.ShipInfos.Length; j++)
                            {
                                BattleReport.ShipInfo shipInfo = fleetInfo.ShipInfos[j];
                                // ShipInfos and Fleet.Ships are read in parallel by index, so the
                                // report's ship order must match the fleet's ship array.
                                Ship ship = fleetInfo.Fleet.Ships[j];

                                if (shipInfo == null || ship == null)
                                {
                                    continue;
                                }

                                if (0.0f < shipInfo.RemainingHealth)
                                {
                                    // The reported remaining health becomes the ship's new base
                                    // health.
                                    ship.SetPropertyBaseValue(SimulationObjectProperties.Health, shipInfo.RemainingHealth);

                                    if (ownerIndex == 0)
                                    {
                                        // Ships of the entry at position 0 lose one attack point
                                        // each, never going below 0; e.g. 2 becomes 1, 0 stays 0.
                                        int attackPoint = (int)ship.GetPropertyValue(SimulationObjectProperties.AttackPoint);
                                        if (0 < attackPoint)
                                        {
                                            ship.SetPropertyBaseValue(SimulationObjectProperties.AttackPoint, --attackPoint);
                                        }
                                    }

                                    if (shipInfo.DamagedSubShipModuleNames != null)
                                    {
                                        // Each listed name removes one EffectiveCount from every
                                        // module with that name, so a name listed twice on a
                                        // module with count 3 leaves 1.
                                        for (int moduleToDamageIndex = 0; moduleToDamageIndex < shipInfo.DamagedSubShipModuleNames.Count; ++moduleToDamageIndex)
                                        {
                                            StaticString moduleToDamage = shipInfo.DamagedSubShipModuleNames[moduleToDamageIndex];
                                            for (int k = 0; k < ship.ShipModules.Length; k++)
                                            {
                                                if (ship.ShipModules[k].Module.Name == moduleToDamage)
                                                {
                                                    float initialValue = ship.ShipModules[k].GetPropertyValue(SimulationObjectProperties.EffectiveCount);
                                                    ship.ShipModules[k].SetPropertyBaseValue(SimulationObjectProperties.EffectiveCount, initialValue - 1);
                                                    ship.ShipModules[k].RefreshLocalProperties(false);
                                                }
                                            }
                                        }
                                    }

                                    // Refreshes derived ship values after the base health, attack
                                    // and module counts changed.
                                    ship.RefreshLocalProperties(false);

                                    // EXPERIENCE
                                    if (0.0f < shipInfo.Experience)
                                    {
                                        this.ShipUpdateExperience(ship, shipInfo.Experience);
                                    }
                                }
                                else
                                {
                                    // i ^ 1 maps entry 0 to 1 and 1 to 0, i.e. the opposing empire
                                    // in a two-empire report.
                                    Empire emperor = battleReport.EmpireInfos[i ^ 1].Empire;
                                    Empire localEmpire = _Services.GetService<ISessionService>().LocalPlayer.Empire;
                                    // The stat is raised when the opposing empire is the local one
                                    // and has the AffinityEmperor tag, and the destroyed ship is
                                    // of the colonization class.
                                    if (emperor.SimulationObject.Tags.Contains("AffinityEmperor") && emperor.Index == localEmpire.Index && ship.SimulationObject.Tags.Contains("ShipClassColonization"))
                                    {
                                        SteamStatisticsTracker steamStatisticsTracker = _Services.GetService<IGameService>().Game.SteamStatisticsTracker;
                                        steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.UNIQUE_EMPEROR_COLONIZER_DESTROYED_BATTLENET, 1);
                                    }

                                    // Ships with no remaining health are destroyed by their
                                    // owner's department.
                                    empireInfo.Empire.DepartmentOfDefense.DestroyShip(ship);
                                }
                            }

                            // Recomputes fleet values after ships were changed or destroyed,
                            // before the movement check below reads them.
                            fleetInfo.Fleet.RefreshLocalProperties(false);

                            // Retreating fleets are kept only if a retreat system exists and the
                            // move is handled; otherwise the player is mailed and the fleet is
                            // deleted.
                            if (retreat)
                            {
                                if (retreatSystem != null)
                                {
                                    // With at least 1 movement left, each ship's base movement
                                    // becomes 1 - 1/speed; e.g. speed 4 gives 0.75.
                                    if (fleetInfo.Fleet.GetPropertyValue(SimulationObjectProperties.Movement) >= 1.0f)
                                    {
                                        for (int j = 0; j < fleetInfo.Fleet.Ships.Length; ++j)
                                        {
                                            if (fleetInfo.Fleet.Ships[j] == null)
                                            {
                                                continue;
                                            }

                                            float percent = (1.0f / fleetInfo.Fleet.Ships[j].GetPropertyValue(SimulationObjectProperties.Speed));
                                            fleetInfo.Fleet.Ships[j].SetPropertyBaseValue(SimulationObjectProperties.Movement, 1.0f - percent);
                                        }

                                        fleetInfo.Fleet.RefreshProperties(false);
                                    }

                                    // The Retreat tag makes ValidateEncounter reject any encounter
                                    // that includes this fleet.
                                    fleetInfo.Fleet.Tags.AddTag("Retreat");

                                    if (empireInfo.Empire.Player.IsLocal)
                                    {
                                        // For the local empire the fleet survives only if the move
                                        // order to the retreat system is accepted; a refused move
                                        // leads to the warning mail and deletion.
                                        if (empireInfo.Empire.DepartmentOfTransportation.MoveFleetInstruction(fleetInfo.Fleet, retreatSystem, PathMethod.GameRules))
                                        {
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        // Fleets of non-local empires with a retreat target are
                                        // kept; no move is issued for them here.
                                        continue;
                                    }
                                }

                                // No retreat target, or a refused local move: the fleet's own
                                // empire is mailed a retreat warning before the fleet is deleted.
                                string content = string.Format(string.Empty);
                                Mail mail = new Mail(empireInfo.Empire.Index, empireInfo.Empire.Index, "Event.RetreatWarningFleetDestroyed", content);
                                empireInfo.Empire.Player.PlayerController.Mailbox.Send(mail);
                            }
                            else
                            {
                                // Surviving fleets that did not retreat are kept as they are.
                                continue;
                            }
                        }
                        else
                        {
                            // Whole fleet lost: each colonization ship counts once toward the stat
                            // when the opposing empire is the local AffinityEmperor empire.
                            Empire emperor = battleReport.EmpireInfos[i ^ 1].Empire;
                            Empire localEmpire = _Services.GetService<ISessionService>().LocalPlayer.Empire;
                            if (emperor.SimulationObject.Tags.Contains("AffinityEmperor") && emperor.Index == localEmpire.Index)
                            {
                                for (int j = 0; j < fleetInfo.ShipInfos.Length; ++j)
                                {
                                    Ship ship = fleetInfo.Fleet.Ships[j];
                                    if (ship != null && ship.SimulationObject.Tags.Contains("ShipClassColonization"))
                                    {
                                        SteamStatisticsTracker steamStatisticsTracker = _Services.GetService<IGameService>().Game.SteamStatisticsTracker;
                                        steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.UNIQUE_EMPEROR_COLONIZER_DESTROYED_BATTLENET, 1);
                                    }
                                }
                            }
                        }

                        // Deletes the fleet and then raises the Remove change for it, so listeners
                        // see the fleet already gone.
                        empireInfo.Empire.DepartmentOfDefense.DeleteFleet(fleetInfo.Fleet);
                        empireInfo.Empire.DepartmentOfDefense.NotifyFleetsCollectionChanged(fleetInfo.Fleet, CollectionChangeAction.Remove);
                    }

                    // Update selection (just in case ?)
                    if(ownerSelectedFleetsCount > 0)
                        Fleet.RefreshSelection();

                    // Refreshes the empire's values once all of its fleets from this report were
                    // handled.
                    empireInfo.Empire.RefreshLocalProperties(false);
                }
            }
        }
        catch (Exception exception)
        {
            Diagnostics.LogError("[DepartmentOfDefense.Encounters] ResolvedEncounter : Exception caught : " + exception.ToString());
        }
    }

    /// <summary>
    /// Shows the battle in the BattleView and waits for it to finish, then marks the encounter
    /// resolved. Only the host posts the resolved-encounter order; other instances just mark it
    /// locally.
    /// </summary>
    private IEnumerator ResolveInteractiveEncounterAsync(Encounter encounter)
    {
        bool local = true;

        Diagnostics.Log("[DepartmentOfDefense][Encounters] ResolveInteractiveEncounterAsync: resolving encounter (" + encounter.ID + ")...");

        Diagnostics.Assert(null != encounter);

        IViewService viewService = _Services.GetService<IViewService>();
        Diagnostics.Assert(null != viewService);
        // local is always true, so this asserts that the view service is ready before the view is
        // switched.
        Diagnostics.Assert(local == viewService.Ready);

        BattleManager battleManager = encounter.BattleManager;
        Diagnostics.Assert(battleManager != null, "[DepartmentOfDefense][Encounters] ResolveSimulatedEncounterAsync: the encounter battle hasn't been properly init");

        // Saves the current view before switching to BattleView, so the previous view can be
        // restored afterwards.
        viewService.BackupView();
        viewService.PostViewChange("BattleView", battleManager);

        // Polls once per frame until the battle encounter reports "Finished".
        while (battleManager.BattleEncounter.Status != "Finished")
        {
            yield return null;
        }

        encounter.Status = "Resolved";
        encounter.Active = false;

        if (encounter.Host)
        {
            // Uses the report stored on the battle encounter; the simulated path reads it from the
            // manager instead.
            this.OrderResolvedEncounter(encounter, battleManager.BattleEncounter.BattleReport);
        }
    }

    /// <summary>
    /// Runs the battle without a view, stepping it a little each frame, then posts the report if
    /// this is the host and releases the battle manager.
    /// </summary>
    private IEnumerator ResolveSimulatedEncounterAsync(Encounter encounter)
    {
        Diagnostics.Log("[DepartmentOfDefense][Encounters] ResolveSimulatedEncounterAsync: resolving encounter (" + encounter.ID + ")...");

        Diagnostics.Assert(null != encounter);

        BattleManager battleManager = encounter.BattleManager;
        Diagnostics.Assert(battleManager != null, "[DepartmentOfDefense][Encounters] ResolveSimulatedEncounterAsync: the encounter battle hasn't been properly init");

        // "Resolving" marks the encounter for the time the battle runs in the background.
        encounter.Status = "Resolving";

        Coroutine coroutine = Coroutine.StartCoroutine(battleManager.RunBattle());

        while (!coroutine.Finished)
        {
            // Advances the battle coroutine by a 0.1 slice per call, then yields, so one battle is
            // spread over many frames.
            coroutine.RunFor(0.1f);

            yield return null;
        }

        encounter.Status = "Resolved";
        encounter.Active = false;

        if (encounter.Host)
        {
            // Must run before Shutdown, because it reads the report from the manager.
            this.OrderResolvedEncounter(encounter, battleManager.BattleReport);
        }

        // The manager is shut down and every reference to it is cleared before GC.Collect, so its
        // objects are no longer reachable when the collection runs.
        battleManager.Shutdown();
        battleManager = null;
        encounter.BattleManager = null;
        coroutine = null;

        System.GC.Collect();
    }

    /// <summary>
    /// Creates a BattleManager for the encounter and runs its setup steps in a fixed order: load,
    /// sequence, simulation, resets, action manager. The result is stored on the encounter for the
    /// resolve coroutines.
    /// </summary>
    private void BuildBattleEncounter(Encounter encounter)
    {
        Diagnostics.Assert(null != encounter);

        BattleEncounter battleEncounter = new BattleEncounter(encounter);
        BattleManager battleManager = new BattleManager();
        battleManager.LoadEncounter(new object[] { battleEncounter });

        IDatatable<BattleSequence> battleSequenceDatable = _Datatables.GetDatatable<IDatatable<BattleSequence>>();
        // The "Default" battle sequence is cloned, so this manager gets its own copy rather than
        // the datatable entry.
        BattleSequence debugBattleSequence = (BattleSequence)battleSequenceDatable.GetValue("Default").Clone();
        battleManager.BuildSequence(debugBattleSequence);
        battleManager.BuildSimulation();
        battleManager.Reset();
        battleManager.ResetSimulation();
        battleManager.BuildBattleActionManager();

        encounter.BattleManager = battleManager;
    }

    /// <summary>
    /// Removes every occurrence of the ID from each encounter's pending list; an unknown ID changes
    /// nothing.
    /// </summary>
    private void UnregisterPendingEncounter(string encounterID)
    {
        foreach (Encounter encounter in this.encounters.Values)
        {
            encounter.PendingEncounters.RemoveAll(item => item == encounterID);
        }
    }

    /// <summary>
    /// Returns false at the first fleet that is retreating, unindexed (-1), or has no empire, orbit
    /// or ship array. An empty ship array only triggers the assertion, and an encounter with no
    /// actors is valid.
    /// </summary>
    private bool ValidateEncounter(Encounter encounter)
    {
        for (int i = 0; i < encounter.Actors.Length; i++)
        {
            Encounter.Actor actor = encounter.Actors[i];
            foreach (Fleet fleet in actor.Fleets.Keys)
            {
                if (fleet.Tags.Contains("Retreat"))
                {
                    return false;
                }
                if (-1 == fleet.Index)
                {
                    return false;
                }
                if (fleet.Empire == null)
                {
                    return false;
                }
                if (fleet.Orbit == null)
                {
                    return false;
                }
                if (fleet.Ships == null)
                {
                    return false;
                }

                Diagnostics.Assert(0 != fleet.Ships.Length, "[DepartmentOfDefense.Encounters] ValidateEncounter : Fleet is empty " + fleet.Name);
            }
        }
        return true;
    }
    
    #endregion

    public float EmpireMilitaryPower { get; private set; }
    public float EmpireMilitaryPowerInvasion { get; private set; }
    public float MilitaryPowerPerShip { get; private set; }
    public int EmpireShipCount { get; private set; }
    public int EmpireCommandPoints { get; private set; }
    public float EmpireShipUpkeep { get; private set; }
    public Dictionary<uint, int> ShipCountPerModel { get; private set; }

    /// <summary>
    /// Returns a value in [-1, 1]: positive when this empire is stronger, negative when weaker, 0
    /// when equal. Powers below 1 are raised to 1, which also prevents division by zero. Example:
    /// 300 vs 100 gives 1 - 100/300 ≈ 0.67; 100 vs 400 gives -(1 - 0.25) = -0.75; 0 vs 0 gives 0.
    /// </summary>
    public float GetMilitaryBalanceAgaintsEmpire(Empire target)
    {
        float empireMilitaryPower = Mathf.Clamp(this.EmpireMilitaryPower, 1.0f, this.Empire.DepartmentOfDefense.EmpireMilitaryPower);
        float targetEmpireMilitaryPower = Mathf.Clamp(target.DepartmentOfDefense.EmpireMilitaryPower, 1.0f, target.DepartmentOfDefense.EmpireMilitaryPower);

        if (empireMilitaryPower > targetEmpireMilitaryPower)
        {
            return Mathf.Clamp01(1.0f - Mathf.Clamp01(targetEmpireMilitaryPower / empireMilitaryPower));
        }

        if (empireMilitaryPower < targetEmpireMilitaryPower)
        {
            return -Mathf.Clamp01(1.0f - Mathf.Clamp01(empireMilitaryPower / targetEmpireMilitaryPower));
        }

        return 0.0f;
    }

    #region Invasion

    /// <summary>
    /// Checks if the player can invade the system, even if he is at war, or in an alliance.
    /// Usefull if you want to have an informative UI, ie. still displaying the invasion process, but missed battaliors to start the invasion.
    /// Needed to provide the failure reason to the player
    /// </summary>
    public bool CouldInvadeSystem(StarSystem system, out string failure)
    {
        // The checks run in order; the first four return at once, so failure holds a single code.
        bool couldInvadeSystem = true;

        failure = string.Empty;
        if (system == null)
        {
            failure += "invalidSystem;";
            return false;
        }

        if (this.Empire == system.Empire)
        {
            failure += "systemIsMine;";
            return false;
        }

        if (system.Empire == null)
        {
            failure += "neutralSystem;";
            return false;
        }

        // Last check, so the diplomatic failure is reported without an early return.
        if (null != system.Empire && this.Empire != system.Empire && DiplomaticStatusDatatableElement.CanInvade(this.Empire, system) == false)
        {
            failure += "diplomaticCondition;";
            couldInvadeSystem = false;
        }

        return couldInvadeSystem;
    }

    /// <summary>
    /// Returns true if the player can invade the system an decide to lure is orbital defense fleet in space.
    /// </summary>
    public bool CanInvadeSystem(StarSystem system, out string failure)
    {
        // Adds two rejections to CouldInvadeSystem's checks: a system already being invaded and
        // any orbiting defense power.
        bool canInvadeSystem = true;

        failure = string.Empty;
        if (system == null)
        {
            failure += "invalidSystem;";
            return false;
        }

        if (this.Empire == system.Empire)
        {
            failure += "systemIsMine;";
            return false;
        }

        if (system.Invader != null)
        {
            failure += "systemAlreadyInInvasion;";
            return false;
        }

        if (system.Empire == null)
        {
            failure += "neutralSystem;";
            return false;
        }

        // Any defense military power above 0 blocks the invasion.
        if (system.GetDefenseMP() > 0)
        {
            failure += "defenseFleetOrbiting;";
            return false;
        }

        if (null != system.Empire && this.Empire != system.Empire && DiplomaticStatusDatatableElement.CanInvade(this.Empire, system) == false)
        {
            failure += "diplomaticCondition;";
            canInvadeSystem = false;
        }

        return canInvadeSystem;
    }

    /// <summary>
    /// Returns true if it can invade the system. When the player selects the system, the invade order is issued.
    /// </summary>
    public bool CanLandInvadeSystem(StarSystem system, out string failure)
    {
        failure = string.Empty;
        // The siege and system-action checks below read the system through its StarSystemXp1 type.
        StarSystemXp1 systemXp = system as StarSystemXp1;

        if (system == null)
        {
            failure += "invalidSystem;";
            return false;
        }

        if (this.Empire == system.Empire)
        {
            failure += "systemIsMine;";
            return false;
        }

        if (system.Empire == null)
        {
            failure += "neutralSystem;";
            return false;
        }

        // An ongoing encounter in the system blocks landing before the siege state is looked at.
        if (system.Encounters.Count > 0)
        {
            failure += "encounterInProgress;";
            return false;
        }

        if (systemXp.IsUnderSiege == false)
        {
            failure += "systemNotUnderSiege;";
            return false;
        }

        // The empire also needs a system action available in this system.
        if (systemXp.EmpireCanUseSystemAction(this.Empire.Index) == false)
        {
            failure += "noSystemActionPoints;";
            return false;
        }

        bool eligibaleFleetFound = false;
        // Needs at least one of this empire's fleets in orbit with troops efficiency above 0; the
        // first one found ends the search.
        for (int i = 0; i < system.OrbitingFleets.Count; i++)
        {
            Fleet fleet = system.OrbitingFleets[i];
            if (fleet == null)
            {
                continue;
            }
            if (fleet.Empire != this.Empire)
            {
                continue;
            }
            if (fleet.GetPropertyValue(SimulationObjectProperties.TroopsEfficiency) > 0.0f)
            {
                eligibaleFleetFound = true;
                break;
            }
        }
        if (false == eligibaleFleetFound)
        {
            failure += "noEligibaleFleet;";
            return false;
        }
        return true;

    }


    /// <summary>
    /// Returns true if the player can bomb the system
    /// </summary>
    public bool CanBombSystem(StarSystem system, out string failure)
    {
        failure = string.Empty;
        // Same preconditions as CanLandInvadeSystem, followed by a strength test against
        // anti-aircraft defense and a search for a bombing-capable fleet.
        StarSystemXp1 systemXp = system as StarSystemXp1;

        if (system == null)
        {
            failure += "invalidSystem;";
            return false;
        }

        if (this.Empire == system.Empire)
        {
            failure += "systemIsMine;";
            return false;
        }

        if (system.Empire == null)
        {
            failure += "neutralSystem;";
            return false;
        }

        if (system.Encounters.Count > 0)
        {
            failure += "encounterInProgress;";
            return false;
        }

        if (systemXp.IsUnderSiege == false)
        {
            failure += "systemNotUnderSiege;";
            return false;
        }

        if (systemXp.EmpireCanUseSystemAction(this.Empire.Index) == false)
        {
            failure += "noSystemActionPoints;";
            return false;
        }

        ModuleDatatable moduleDatatable = _Datatables.GetDatatable<ModuleDatatable>();
        Diagnostics.Assert(null != moduleDatatable);

        float invasionMP = 0.0f;
        bool eligibaleFleetFound = false;
        // The loop stops at the first fleet that can bomb, so only fleets up to and including it
        // count toward invasionMP. E.g. fleets of strength 5 (no bombs), 4 (bombs) and 6 sum to 9.
        for (int i = 0; i < system.OrbitingFleets.Count; i++)
        {
            Fleet fleet = system.OrbitingFleets[i];
            if (fleet == null)
            {
                continue;
            }
            if (fleet.Empire != this.Empire)
            {
                continue;
            }

            invasionMP += fleet.GetPropertyValue(SimulationObjectProperties.LandInvasionStrength);

            // A fleet qualifies if either bombing property is above float.Epsilon.
            if (fleet.GetPropertyValue(SimulationObjectProperties.HasBombKillPopulation) > float.Epsilon || fleet.GetPropertyValue(SimulationObjectProperties.HasBombDestroyImprovements) > float.Epsilon)
            {
                eligibaleFleetFound = true;
            }

            if (eligibaleFleetFound)
                break;
        }

        // The strength test comes first, so a weak force is reported as too weak even when no
        // bombing fleet exists.
        if (invasionMP < systemXp.GetPropertyValue(SimulationObjectProperties.DefenseAntiAircraft))
        {
            failure += "!InvasionStrength";
            return false;
        }

        if (false == eligibaleFleetFound)
        {
            failure += "noEligibaleFleet;";
            return false;
        }
        return true;
    }

    #endregion

    #region Orders

    /// <summary>
    /// Posts a create-fleet order with parameters "name,orbitIndex,tags". It is refused while the
    /// orbit has an encounter involving this empire.
    /// </summary>
    public bool OrderCreateFleet(string fleetName, StarSystem orbit, Tags tags = null)
    {
        if (this.PlayerController != null)
        {
            if (string.IsNullOrEmpty(fleetName))
            {
                fleetName = this.GenerateFleetName();
            }

            Diagnostics.Assert(false == string.IsNullOrEmpty(fleetName), "[DepartmentOfDefense] OrderCreateFleet: invalid null or empty fleet name parameter.");
            Diagnostics.Assert(null != orbit, "[DepartmentOfDefense] OrderCreateFleet: invalid null orbital star system parameter.");

            // An encounter bit for this empire on the orbit means a battle is in progress there.
            if (orbit.EncounterBits.AnyOn(this.Empire.Bit))
            {
                Diagnostics.Assert(orbit.EncounterBits.AnyOn(this.Empire.Bit), "[DepartmentOfDefense] OrderCreateFleet: orbit is under attack, create new Fleet is not allowed.");
                return false;
            }

            string tagsArgument = string.Empty;
            if (tags != null && false == tags.IsNullOrEmpty)
            {
                // Tags are joined with ';' so they stay one field of the comma-separated parameter
                // string.
                tagsArgument = tags.ToString(";");
            }
            this.PlayerController.PostNewOrder(this.Format(DepartmentOfDefense.Orders.CreateFleet), string.Format("{0},{1},{2}", fleetName, orbit.Index, tagsArgument));

            return true;
        }

        return false;
    }

    /// <summary>
    /// Creates a fleet from ships in an owned system's hangar. It rejects null or empty ship lists,
    /// systems owned by another empire, systems in battle and totals above the empire's command
    /// points.
    /// </summary>
    public bool OrderCreateFleetFromHangar(string fleetName, StarSystem source, Ship[] ships, Tags tags = null)
    {
        if (this.PlayerController != null)
        {
            if (string.IsNullOrEmpty(fleetName))
            {
                fleetName = this.GenerateFleetName();
            }

            Diagnostics.Assert(false == string.IsNullOrEmpty(fleetName), "[DepartmentOfDefense] OrderCreateFleetFromHangar: invalid null or empty fleet name parameter.");
            Diagnostics.Assert(null != source, "[DepartmentOfDefense] OrderCreateFleetFromHangar: invalid null orbital star system parameter.");
            if (ships == null)
            {
                Diagnostics.Assert(null != ships, "[DepartmentOfDefense] OrderCreateFleetFromHangar: invalid null ships parameter.");
                return false;
            }
            if (ships.Length == 0)
            {
                Diagnostics.Assert(ships.Length > 0, "[DepartmentOfDefense] OrderCreateFleetFromHangar: invalid empty list ships parameter.");
                return false;
            }
            if (this.Empire != source.Empire)
            {
                Diagnostics.Assert(this.Empire != source.Empire, "[DepartmentOfDefense] OrderCreateFleetFromHangar: invalid non owned star system source.");
                return false;
            }

            if (source.EncounterBits.AnyOn(this.Empire.Bit))
            {
                Diagnostics.Assert(source.EncounterBits.AnyOn(this.Empire.Bit), "[DepartmentOfDefense] OrderCreateFleetFromHangar: orbit is under attack, create new Fleet is not allowed.");
                return false;
            }

            float totalCommandPoints = 0.0f;
            float maxCommandPointAvailable = this.Empire.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
            // Null entries are skipped in the sum; e.g. ships of 2, 3 and 4 command points total
            // 9, which fails against a maximum of 8.
            for (int j = 0; j < ships.Length; j++)
            {
                if (ships[j] == null)
                {
                    continue;
                }
                totalCommandPoints += ships[j].GetPropertyValue(SimulationObjectProperties.CommandPoint);
            }
            if (totalCommandPoints > maxCommandPointAvailable)
            {
                Diagnostics.LogError("[DepartmentOfDefense] OrderCreateFleetFromHangar: empire " + this.Empire.Index + " attempting to create a fleet of " + totalCommandPoints + " command points whereas the maximum allowed is " + maxCommandPointAvailable + ".");
                return false;
            }

            string shipsArgument = this.ArrayToString(ships);
            string tagsArgument = string.Empty;
            if (tags != null && false == tags.IsNullOrEmpty)
            {
                tagsArgument = tags.ToString(";");
            }

            // Each ship is marked Locked when the order is posted, ahead of its processing.
            for (int i = 0; i < ships.Length; i++)
            {
                ships[i].Locked = true;
            }
            this.PlayerController.PostNewOrder(this.Format(DepartmentOfDefense.Orders.CreateFleetFromHangar), string.Format("{0},{1},{2},{3}", fleetName, source.Index, shipsArgument, tagsArgument));

            return true;
        }

        return false;
    }

    /// <summary>
    /// Splits the given ships off a source fleet into a new one. It is refused if the source orbit
    /// is in battle or if every ship of the source would move.
    /// </summary>
    public bool OrderCreateFleetFromFleet(string fleetName, Fleet source, Ship[] ships, Tags tags = null)
    {
        if (this.PlayerController != null)
        {
            if (string.IsNullOrEmpty(fleetName))
            {
                fleetName = this.GenerateFleetName();
            }

            Diagnostics.Assert(false == string.IsNullOrEmpty(fleetName), "[DepartmentOfDefense] OrderCreateFleetFromFleet: invalid null or empty fleet name parameter.");
            Diagnostics.Assert(null != source, "[DepartmentOfDefense] OrderCreateFleetFromFleet: invalid null source fleet parameter.");
            if (ships == null)
            {
                Diagnostics.Assert(null != ships, "[DepartmentOfDefense] OrderCreateFleetFromFleet: invalid null ships parameter.");
                return false;
            }
            if (ships.Length == 0)
            {
                Diagnostics.Assert(ships.Length > 0, "[DepartmentOfDefense] OrderCreateFleetFromFleet: invalid empty list ships parameter.");
                return false;
            }

            if (source.Orbit != null && source.Orbit.EncounterBits.AnyOn(this.Empire.Bit))
            {
                Diagnostics.Assert(source.Orbit != null && source.Orbit.EncounterBits.AnyOn(this.Empire.Bit), "[DepartmentOfDefense] OrderCreateFleetFromFleet: orbit is under attack, create new Fleet is not allowed.");
                return false;
            }

            int shipsOfSourceInNewFleet = 0;
            int totalShipsOfSource = 0;
            // Only non-null source ships are counted; e.g. a source of 3 ships with all 3 listed
            // is rejected, with 2 listed it is allowed. A source with no ships also matches (0 ==
            // 0) and is rejected.
            for (int i = 0; i < source.Ships.Length; i++)
            {
                if (source.Ships[i] == null)
                {
                    continue;
                }
                totalShipsOfSource++;
                if (Array.IndexOf(ships, source.Ships[i]) >= 0)
                {
                    shipsOfSourceInNewFleet++;
                }
            }
            if (shipsOfSourceInNewFleet == totalShipsOfSource)
            {
                Diagnostics.LogWarning("[DepartmentOfDefense] OrderCreateFleetFromFleet: new fleet would be the same as the source one, rejecting the fleet creation order...");
                return false;
            }

            string shipsArgument = this.ArrayToString(ships);
            string tagsArgument = string.Empty;
            if (tags != null && false == tags.IsNullOrEmpty)
            {
                tagsArgument = tags.ToString(";");
            }

            // The source fleet, not the individual ships, is marked Locked before the order is
            // posted.
            source.Locked = true;
            this.PlayerController.PostNewOrder(this.Format(DepartmentOfDefense.Orders.CreateFleetFromFleet), string.Format("{0},{1},{2},{3}", fleetName, source.Index, shipsArgument, tagsArgument));

            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds a fleet from ship designs at a spawn system. The order content groups designs by
    /// serial as "count:serial" entries joined by ';'.
    /// </summary>
    public bool OrderCreateFleetFromShipDesigns(string fleetName, List<ShipDesign> shipDesigns, StarSystem spawnPoint, Tags tags = null)
    {
        if (this.PlayerController != null)
        {
            if (string.IsNullOrEmpty(fleetName))
            {
                fleetName = this.GenerateFleetName();
            }

            Diagnostics.Assert(false == string.IsNullOrEmpty(fleetName), "[DepartmentOfDefense] OrderCreateFleetFromFleet: invalid null or empty fleet name parameter.");
            if (shipDesigns.Count == 0)
            {
                Diagnostics.Assert(shipDesigns.Count > 0, "[DepartmentOfDefense] OrderCreateFleetFromFleet: invalid empty list shipDesigns parameter.");
                return false;
            }

            if (spawnPoint.EncounterBits.AnyOn(this.Empire.Bit))
            {
                Diagnostics.Assert(spawnPoint.EncounterBits.AnyOn(this.Empire.Bit), "[DepartmentOfDefense] OrderCreateFleetFromShipDesigns: orbit is under attack, create new Fleet is not allowed.");
                return false;
            }

            float totalCommandPoints = 0.0f;
            float maxCommandPointAvailable = this.Empire.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
            string content = string.Empty;
            // Consumes the caller's list: each pass takes the first design's serial, removes every
            // design with it and counts them, so the list is empty afterwards. E.g. [A, A, B] with
            // hull points 2 and 3 gives "2:A;1:B" and 2*2 + 1*3 = 7 command points.
            while (shipDesigns.Count > 0)
            {
                string shipDesignSerial = shipDesigns[0].Serial;
                // Command points for the whole group come from the first design with that serial.
                float commandPointPerShip = shipDesigns[0].Hull.CommandPoint;
                int quantityOfShip = shipDesigns.RemoveAll(target => target.Serial == shipDesignSerial);
                if (!string.IsNullOrEmpty(content))
                {
                    content += ";";
                }
                content += string.Concat(new object[] { quantityOfShip, ":", shipDesignSerial });
                totalCommandPoints += quantityOfShip * commandPointPerShip;
            }
            if (totalCommandPoints > maxCommandPointAvailable)
            {
                Diagnostics.LogError("[DepartmentOfDefense] OrderCreateFleetFromShipDesigns: attempting to create a fleet of " + totalCommandPoints + " command points whereas the maximum allowed is " + maxCommandPointAvailable + ".");
                return false;
            }

            string tagsArgument = string.Empty;
            if (tags != null && false == tags.IsNullOrEmpty)
            {
                tagsArgument = tags.ToString(";");
            }

            // Parameter order here is name, designs, spawn index, tags, unlike the other create
            // orders, which put the source index second.
            this.PlayerController.PostNewOrder(this.Format(DepartmentOfDefense.Orders.CreateFleetFromShipDesigns), string.Format("{0},{1},{2},{3}", fleetName, content, spawnPoint.Index.ToString(), tagsArgument));

            return true;
        }

        return false;
    }

    /// <summary>
    /// Tries localized names "%FleetNameIndex0", 1, ... up to the registry's maximum, then wraps
    /// and appends a suffix starting at 2, until a name no current fleet uses is found.
    /// </summary>
    public string GenerateFleetName()
    {
        string fleetName = string.Empty;
        IGameService gameService = _Services.GetService<IGameService>();
        Registry gameInfoRegistry = gameService.GameInfo.Registry;
        int maxIndex;
        // If the registry has no value, maxIndex stays 0. Every retry then resets idx to 0 and
        // only the suffix grows: name0, name02, name03, ...
        gameInfoRegistry.TryGetValue("/Game/Empire/Agencies/DepartmentOfDefense/FleetNameMaxIndex", out maxIndex);
        
        int idx = 0;
        int nameSuffix = 1;
        bool found = false;
        ILocalizationDatatable localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
        while (!found)
        {
            StaticString baseFleetName;
            localizationDatatable.TryGetValue("%FleetNameIndex" + idx, out baseFleetName);
            fleetName = baseFleetName;
            if (nameSuffix > 1)
            {
                fleetName += nameSuffix.ToString();
            }
            bool foundFleetName = false;
            // Exact name match against all non-null fleets of this department.
            for (int j = 0; j < Fleets.Count; j++)
            {
                if (Fleets[j] != null && Fleets[j].Name == fleetName)
                {
                    foundFleetName = true;
                    break;
                }
            }
            if (!foundFleetName)
            {
                found = true;
                continue;
            }
            
            idx++;
            // Example with maxIndex 3 and names 0 to 2 taken: the next attempt is name 0 with
            // suffix "2".
            if (idx >= maxIndex)
            {
                idx = 0;
                nameSuffix++;
            }
        }
        return fleetName;
    }

    /// <summary>
    /// Posts the encoded design as a create-ship-design order, giving a new model number to designs
    /// that have none.
    /// </summary>
    public bool OrderCreateShipDesign(ShipDesign shipDesign)
    {
        if (this.PlayerController != null)
        {
            Diagnostics.Assert(null != shipDesign);

            // Model 0 marks a new design: it takes the next ShipDesignModel value and starts at
            // revision 1. Designs that already have a model keep their model and revision.
            if (shipDesign.Model == 0)
            {
                shipDesign.Model = ++this.ShipDesignModel;
                shipDesign.ModelRevision = 1;
            }

            string parameter = shipDesign.Encode();
            this.PlayerController.PostNewOrder(this.Format(DepartmentOfDefense.Orders.CreateShipDesign), parameter);

            return true;
        }

        return false;
    }
    #endregion
}
