/*
 * Tracks an empire's ships and fleets as they are built, moved, destroyed and measured. Completed
 * ship constructions come in through the construction event handler. It creates the ship, places
 * it in the hangar list for its star system and raises the hangar change notification. The
 * transfer helpers move ships between hangar lists and fleet ship arrays by position tokens,
 * moving each ship's simulation object to its new owner and nulling the vacated slot so that
 * remaining positions keep their meaning. ComputeMilitaryPower walks the same fleet array and
 * hangar lists to rebuild the empire totals, and a departing network player hands its encounters
 * over to simulated resolution.
 */
#region Using Directives

#region System Types

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

#endregion

#endregion

public partial class DepartmentOfDefense : Agency, System.Xml.Serialization.IXmlSerializable
{
    /// <summary>
    /// Keeps ShipDesign.ConstructionCount in step with construction events: any action other than
    /// Completed or Cancelled adds one, and both of those remove one, so the count follows designs
    /// still in progress. Only Completed builds the ship, and the star system must be the first
    /// entry of args.Parameters.
    /// </summary>
    private void DepartmentOfIndustry_ShipDesignConstructionEvent(object sender, DepartmentOfIndustry.ConstructionEventArgs args, DepartmentOfIndustry.ConstructionEventAction action)
    {
        if (action == DepartmentOfIndustry.ConstructionEventAction.Completed)
        {
            var orbit = args.Parameters[0] as StarSystem;
            Diagnostics.Assert(null != orbit, "[DepartmentOfDefense] DepartmentOfIndustry_ShipDesignConstructionEvent : Invalid Parameter. The Parameters[0] must be the StarSystem.");

            var shipDesign = args.ConstructibleElement as ShipDesign;
            shipDesign.ConstructionCount--;
            // Hangars are created lazily per star system index, so a system where no ship was ever
            // built has no entry in hangarByStarSystemIndex.
            List<Ship> hangar;
            if (!this.hangarByStarSystemIndex.TryGetValue(orbit.Index, out hangar))
            {
                hangar = new List<Ship>();
                this.hangarByStarSystemIndex.Add(orbit.Index, hangar);
            }
            var ship = this.CreateShip(shipDesign);

            // Apply initial health boon
            var health = ship.SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.MaxHealth, 0f);
            // ShipInitialHPBonus acts as a multiplier on the base max health: a base of 100 with a
            // bonus of 1.2 gives 120.
            health *= orbit.GetPropertyValue(SimulationObjectProperties.ShipInitialHPBonus);
            ship.SimulationObject.SetPropertyBaseValue(SimulationObjectProperties.MaxHealth, health);

            // Apply initial experience boon
            this.ShipUpdateExperience(ship, orbit.GetPropertyValue(SimulationObjectProperties.ShipInitialXP));

            // Brings current health up to the boosted maximum before the ship is placed.
            ship.ResetHealth();

            // The index is the hangar count before the add, so it equals the ship's position in
            // the hangar list, which the transfer helpers take as a token.
            ship.Index = hangar.Count;
            ship.StarSystem = orbit;

            // Hack to fix the tag issue at the begin of the game where the kitbash can appear before the Ship Construction
            ship.Tags.Clear();
            // After this the ship carries exactly the tags of the construction, whatever tags it
            // had before.
            ship.Tags.AddTag(args.ConstructionTags);

            hangar.Add(ship);
            // Hangar ships live under the empire's simulation object; a move into a fleet puts
            // them under the fleet's simulation object instead.
            this.Empire.SimulationObject.AddObject(ship.SimulationObject);


            // pay the armor kit bash with population
            var populationCost = UnityEngine.Mathf.RoundToInt(shipDesign.GetPopulationCost(this.Empire, orbit.SimulationObject));
            if (populationCost > 0)
            {
                this.Empire.DepartmentOfTheInterior.RemovePopulationFromStarSystem(orbit, populationCost);
            }

            // steam acheivement
            var player = _Services.GetService<ISessionService>().LocalPlayer;
            // The statistic checks look at the local player's faction and empire, not at the
            // empire this department belongs to.
            if (null != player && player.Faction.Standard)
            {
                if (player.Faction.AffinityMapping == "AffinityMappingHissho")
                {
                    // The statistic rises by one for each improvement of the orbit that carries
                    // the unique descriptor name, provided the local empire holds either of the
                    // two victory descriptors.
                    foreach (var improvement in orbit.Improvements)
                    {
                        var improvementNames = improvement.GetDescriptorNamesFromType("StarSystemImprovement");
                        var improvementIndex = Array.FindIndex(improvementNames, name => name == "StarSystemImprovementUniqueHissho");
                        if (improvementIndex >= 0)
                        {
                            var hisshoInvasionVictory = player.Empire.SimulationObject.GetDescriptorFromType("AffinityHisshoInvasionVictory");
                            var hisshoBattleVictory = player.Empire.SimulationObject.GetDescriptorFromType("AffinityHisshoBattleVictory");
                            if ((null != hisshoInvasionVictory) || (null != hisshoBattleVictory))
                            {
                                _Services.GetService<IGameService>().Game.SteamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.UNIQUE_HISSHO_SHIPS_BUILT_BUSHIDO, 1);
                            }
                        }
                    }
                }
                if (player.Faction.AffinityMapping == "AffinityMappingAmoeba")
                {
                    // A design counts once if it has at least one module in the weapon family,
                    // however many weapons it carries.
                    var weaponCount = shipDesign.Modules.Count(m => m.Key.ModuleFamily == WeaponModule.WeaponModuleFamily);
                    if (weaponCount > 0)
                    {
                        this.Empire.DepartmentOfIndustry.NumberOfShipsWithWeaponBuilt++;
                    }
                }
            }

            // The refresh can change the ship's max health, so health is reset again afterwards to
            // match the refreshed value.
            this.Empire.RefreshProperties(false);
            ship.ResetHealth();

            // Refresh tells listeners to reread the whole hangar of this orbit.
            this.NotifyHangarCollectionChanged(orbit, CollectionChangeAction.Refresh);
        }
        else if (action == DepartmentOfIndustry.ConstructionEventAction.Cancelled)
        {
            var shipDesign = args.ConstructibleElement as ShipDesign;
            shipDesign.ConstructionCount--;
        }
        else
        {
            var shipDesign = args.ConstructibleElement as ShipDesign;
            shipDesign.ConstructionCount++;
        }
    }

    /// <summary>
    /// Detaches a fleet from everything that refers to it, in this order: selection, fleet agent
    /// (cleared both ways), the orbit's fleet list, hero and ships; it then frees the fleet's slot.
    /// A null fleet is ignored.
    /// </summary>
    private void DeleteFleet(Fleet fleet)
    {
        if (null == fleet)
        {
            return;
        }

        if (Fleet.IsFleetSelected(fleet))
        {
            Fleet.UnselectFleet(fleet);
        }

        if (fleet.FleetAgent != null)
        {
            fleet.FleetAgent.Fleet = null;
            fleet.FleetAgent = null;
        }

        if (null != fleet.Orbit)
        {
            // The orbit is kept so that the remove notification can still name it after
            // fleet.Orbit is cleared.
            var oldOrbit = fleet.Orbit;
            if (this.fleetsByStarSystemIndex.ContainsKey(fleet.Orbit.Index))
            {
                this.fleetsByStarSystemIndex[fleet.Orbit.Index].Remove(fleet);
                this.NotifyFleetsByStarSystemCollectionChanged(oldOrbit, fleet, CollectionChangeAction.Remove);
            }
            fleet.Orbit = null;
        }

        if (null != fleet.Hero)
        {
            fleet.Hero.Unassign();
        }

        if (null != fleet.Ships)
        {
            for (int i = 0; i < fleet.Ships.Length; i++)
            {
                this.DestroyShip(fleet.Ships[i]);
            }
            fleet.Ships = null;
        }

        // The slot is set to null rather than removed, so the indices of other fleets stay valid;
        // an Index of -1 marks this fleet as deleted.
        this.fleets[fleet.Index] = null;
        fleet.Index = -1;
        this.Empire.SimulationObject.RemoveObject(fleet.SimulationObject);

        this.Empire.RefreshLocalProperties(false);
    }

    /// <summary>
    /// Orders fleets with guarding ones first, then by ascending military power truncated to int:
    /// powers of 12.7 and 12.2 both become 12 and compare as equal.
    /// </summary>
    public class CompareByMilitaryPower : IComparer<Fleet>
    {
        #region Constructors and Destructors

        public CompareByMilitaryPower() { }

        #endregion

        #region Public Methods and Operators

        public int Compare(Fleet x, Fleet y)
        {
            // force sentry fleet at top of the list
            if (x.IsGuarding && !y.IsGuarding) return -1;
            if (!x.IsGuarding && y.IsGuarding) return 1;

            return (int)x.GetPropertyValue(SimulationObjectProperties.MilitaryPower) - (int)y.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
        }

        #endregion
    }

    /// <summary>
    /// Order type names, each held as a StaticString, for fleet, ship, encounter, ship design and
    /// star system actions.
    /// </summary>
    public static class Orders
    {
        #region Statics

        public static StaticString CreateFleet = "Fleet.Create";
        public static StaticString CreateFleetFromHangar = "Fleet.CreateFromHangar";
        public static StaticString CreateFleetFromFleet = "Fleet.CreateFromFleet";
        public static StaticString CreateFleetFromShipDesigns = "Fleet.CreateFleetFromShipDesigns";
        public static StaticString RenameFleet = "Fleet.Rename";
        public static StaticString TransferFromFleetToFleet = "Fleet.Transfer.FromFleet";
        public static StaticString TransferFromHangarToFleet = "Fleet.Transfer.FromHangar";
        public static StaticString TransferFromFleetToHangar = "Fleet.Transfer.ToHangar";
        public static StaticString DisbandFleet = "Fleet.Disband";
        public static StaticString MergeFleet = "Fleet.Merge";
        public static StaticString RetrofitFleet = "Fleet.Retrofit";
        public static StaticString StartSystemInvasion = "Fleet.StartInvasion";
        public static StaticString StopSystemInvasion = "Fleet.StopInvasion";

        public static StaticString StartGuard = "Fleet.StartGuard";
        public static StaticString StopGuard = "Fleet.StopGuard";

        public static StaticString StartAutoExplore = "Fleet.StartAutoExplore";
        public static StaticString StopAutoExplore = "Fleet.StopAutoExplore";

        public static StaticString StartSentry = "Fleet.StartSentry";
        public static StaticString StopSentry = "Fleet.StopSentry";

        public static StaticString DestroyShipFromFleet = "Ship.Destroy.FromFleet";
        public static StaticString DestroyShipFromHangar = "Ship.Destroy.FromHangar";

        public static StaticString ResolveEncounter = "Encounter.Resolve";
        public static StaticString ResolvedEncounter = "Encounter.Resolved";

        public static StaticString CreateShipDesign = "ShipDesign.Create";
        public static StaticString DestroyShipDesign = "ShipDesign.Destroy";
        public static StaticString ModifyPirateEmpireSimulation = "PirateEmpire.ModifySimulation";
        public static StaticString BombStarSystem = "StarSystem.Bomb";
        public static StaticString LandInvasion = "StarSystem.LandInvasion";

        #endregion
    }

    #region Delegates

    public delegate void FleetIdleEventHandler(Fleet fleet, bool newIdleValue);

    #endregion

    /// <summary>
    /// When a player leaves, each encounter that involves that player's empire switches that side
    /// to simulated play and makes this client the host. The defender side is checked first. An
    /// encounter that is not yet active gets its simulated resolution started as a coroutine and is
    /// marked active, so it is not started twice.
    /// </summary>
    private void NetworkManagementService_ClientConnectionStateChanged(Player player, NetworkConnection.ClientConnectionState clientConnectionState, string playerName)
    {
        switch (clientConnectionState)
        {
            case NetworkConnection.ClientConnectionState.Left:
                #region Left

                {
                    if (0 == this.encounters.Count)
                    {
                        break;
                    }

                    foreach (var encounter in this.encounters.Values)
                    {
                        // Actors[1] is the defending side and Actors[0] the attacking one.
                        if (encounter.Actors[1].Empire.Index == player.EmpireIndex)
                        {
                            Diagnostics.LogWarning("[DepartmentOfDefense] NetworkManagementService_ClientConnectionStateChanged: player #" + player.Index + " has left the game while engaged in an encounter (defending).", "Taking over...");
                            encounter.Actors[1].Mode = Encounter.Mode.Simulated;
                        }
                        else if (encounter.Actors[0].Empire.Index == player.EmpireIndex)
                        {
                            Diagnostics.LogWarning("[DepartmentOfDefense] NetworkManagementService_ClientConnectionStateChanged: player #" + player.Index + " has left the game while engaged in an encounter (attacking).", "Taking over...");
                            encounter.Actors[0].Mode = Encounter.Mode.Simulated;
                        }
                        else
                        {
                            continue;
                        }
                        encounter.Host = true;
                        if (false == encounter.Active)
                        {
                            encounter.Processor = Coroutine.StartCoroutine(this.ResolveSimulatedEncounterAsync(encounter));
                            encounter.Active = true;
                        }
                    }
                }

                break;

                #endregion
        }
    }

    /// <summary>
    /// Raises HangarCollectionChanged only when it has subscribers, with the orbit as the changed
    /// element.
    /// </summary>
    public void NotifyHangarCollectionChanged(StarSystem orbit, CollectionChangeAction action)
    {
        if (null != this.HangarCollectionChanged)
        {
            this.HangarCollectionChanged(this, new CollectionChangeEventArgs(action, orbit));
        }
    }

    /// <summary>
    /// The changed element is a pair of orbit and fleet, so listeners know which fleet left or
    /// joined which system.
    /// </summary>
    private void NotifyFleetsByStarSystemCollectionChanged(StarSystem orbit, Fleet fleet, CollectionChangeAction action)
    {
        if (null != this.FleetsByStarSystemCollectionChanged)
        {
            this.FleetsByStarSystemCollectionChanged(this, new CollectionChangeEventArgs(action, new KeyValuePair<StarSystem, Fleet>(orbit, fleet)));
        }
    }

    /// <summary>
    /// Joins the Index values of the ships with ';' and skips null slots: ships with indices 0, 2
    /// and 5 give "0;2;5".
    /// </summary>
    private string ArrayToString(Ship[] ships)
    {
        var sb = new StringBuilder();

        for (int i = 0; i < ships.Length; i++)
        {
            if (null == ships[i]) continue;

            if (i > 0)
            {
                sb.Append(";");
            }

            sb.Append(ships[i].Index);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Uses the same format as the ship overload, applied to fleet indices.
    /// </summary>
    private string ArrayToString(Fleet[] fleets)
    {
        var sb = new StringBuilder();

        for (int i = 0; i < fleets.Length; i++)
        {
            if (null == fleets[i]) continue;

            if (0 < i)
            {
                sb.Append(";");
            }

            sb.Append(fleets[i].Index);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Moves hangar ships, given as positions in the hangar list, into the destination fleet. A
    /// ship is skipped when its position is out of range, its slot is empty, or it would push the
    /// fleet past the empire's MaxCommandPoint: with 4 of 6 points used, a 3-point ship is refused
    /// and a 2-point ship fits exactly. int.Parse throws on a non-numeric token.
    /// </summary>
    private void TransfertShips(List<Ship> hangarSource, Fleet destinationFleet, string[] shipTokens)
    {
        var shipList = new List<Ship>();
        if (null != destinationFleet.Ships)
        {
            shipList.AddRange(destinationFleet.Ships);
        }
        var currentCommandPoints = destinationFleet.GetPropertyValue(SimulationObjectProperties.CommandPoint);
        var maxCommandPoints = destinationFleet.Empire.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);

        int i;
        for (i = 0; i < shipTokens.Length; i++)
        {
            var index = int.Parse(shipTokens[i]);
            if (index < 0 || hangarSource.Count <= index)
            {
                Diagnostics.LogError(@"@@ index out of bounds");
                continue;
            }
            var ship = hangarSource[index];
            if (null == ship) continue;

            // check that CP won't fall out of bounds with this ship.
            var additionalCommandPoints = ship.GetPropertyValue(SimulationObjectProperties.CommandPoint);
            if (maxCommandPoints < currentCommandPoints + additionalCommandPoints)
            {
                Diagnostics.LogWarning("[DepartmentOfDefense] TransferShip(hangar, fleet): ignoring transfer of source ship #" + index + " because destination's command points won't allow the transfer.");
                continue;
            }
            // The running total carries over, so later tokens see the points already taken by
            // earlier ones.
            currentCommandPoints += additionalCommandPoints;

            this.Empire.SimulationObject.RemoveObject(ship.SimulationObject);
            // A ship in a fleet has no StarSystem of its own, and its Index becomes its position
            // in the fleet's new array.
            ship.StarSystem = null;
            ship.Fleet = destinationFleet;
            ship.Index = shipList.Count;
            destinationFleet.SimulationObject.AddObject(ship.SimulationObject);
            shipList.Add(ship);

            // The hangar slot is nulled instead of removed, so positions named by later tokens
            // still point at the same ships.
            hangarSource[index] = null;
        }

        // The new array holds the fleet's existing ships followed by the accepted ones, and it
        // replaces the old array.
        destinationFleet.Ships = shipList.ToArray();
    }


    /// <summary>
    /// Moves ships from one fleet's array into another's under the same command point limit as the
    /// hangar overload. Empty tokens and tokens that do not parse as integers are skipped.
    /// </summary>
    private void TransfertShips(Fleet sourceFleet, Fleet destinationFleet, string[] shipTokens)
    {
        var shipList = new List<Ship>();
        if (null != destinationFleet.Ships)
        {
            shipList.AddRange(destinationFleet.Ships);
        }

        try
        {
            // total destination's command points.
            var currentCommandPoints = destinationFleet.GetPropertyValue(SimulationObjectProperties.CommandPoint);
            var maxCommandPoints = destinationFleet.Empire.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);

            for (var i = 0; i < shipTokens.Length; i++)
            {
                var token = shipTokens[i];
                if (string.IsNullOrEmpty(token)) continue;

                int j;
                if (int.TryParse(token, out j))
                {
                    if (j < 0 || sourceFleet.Ships.Length <= j)
                    {
                        Diagnostics.LogError(@"@@ index out of bounds");
                        continue;
                    }
                    var ship = sourceFleet.Ships[j];
                    if (null == ship) continue;

                    // check that CP won't fall out of bounds with this ship.
                    var additionalCommandPoints = ship.GetPropertyValue(SimulationObjectProperties.CommandPoint);
                    if (maxCommandPoints < currentCommandPoints + additionalCommandPoints)
                    {
                        Diagnostics.LogWarning("[DepartmentOfDefense] TransferShip(fleet, fleet): ignoring transfer of source ship #" + j + " because destination's command points won't allow the transfer.");
                        continue;
                    }
                    currentCommandPoints += additionalCommandPoints;

                    sourceFleet.SimulationObject.RemoveObject(ship.SimulationObject);
                    ship.Fleet = destinationFleet;
                    ship.Index = shipList.Count;
                    shipList.Add(ship);
                    destinationFleet.SimulationObject.AddObject(ship.SimulationObject);

                    // The source slot is nulled, so the source array keeps its length and may be
                    // left with gaps or only nulls, which IsFleetEmpty detects.
                    sourceFleet.Ships[j] = null;
                }
            }
        }
        catch (Exception e)
        {
            throw e;
        }

        destinationFleet.Ships = shipList.ToArray();
    }

    /// <summary>
    /// Transfert the specified list of ship from the source fleet to the destination hangar.
    /// </summary>
    /// <param name="sourceFleet">Source fleet containing the ships to transfert.</param>
    /// <param name="hangar">Destination hangar.</param>
    /// <param name="shipTokens">List of ship to transfert, specified by indices.</param>
    private void TransfertShips(Fleet sourceFleet, List<Ship> hangar, string[] shipTokens)
    {
        // No command point check applies here. Each ship takes the fleet's orbit as its StarSystem
        // and is appended, so its Index is its hangar position. int.Parse throws on a non-numeric
        // token.
        for (int i = 0; i < shipTokens.Length; i++)
        {
            var j = int.Parse(shipTokens[i]);
            if (j < 0 || sourceFleet.Ships.Length <= j)
            {
                Diagnostics.LogError(@"@@ index out of bounds");
                continue;
            }

            var ship = sourceFleet.Ships[j];
            if (null == ship) continue;

            sourceFleet.SimulationObject.RemoveObject(ship.SimulationObject);
            ship.Fleet = null;
            ship.StarSystem = sourceFleet.Orbit;
            ship.Index = hangar.Count;
            this.Empire.SimulationObject.AddObject(ship.SimulationObject);
            hangar.Add(ship);

            sourceFleet.Ships[j] = null;
        }

        // The orbiting ship count is refreshed once after all moves; a fleet with no orbit skips
        // this step.
        if (null != sourceFleet.Orbit)
        {
            sourceFleet.Orbit.UpdateOrbitingShipsCount();
        }
    }

    /// <summary>
    /// Computes the empire military power.
    /// </summary>
    private void ComputeMilitaryPower()
    {
        // All totals are reset first, so each call rebuilds them from the fleet array and the
        // hangars instead of adding to old values.
        this.EmpireMilitaryPower = 0;
        this.EmpireShipCount = 0;
        this.EmpireCommandPoints = 0;
        this.EmpireShipUpkeep = 0f;
        this.EmpireMilitaryPowerInvasion = 0f;
        this.ShipCountPerModel.Clear();

        foreach (var fleet in fleets)
        {
            if (null == fleet)
            {
                continue;
            }
            for (int i = 0; i < fleet.Ships.Length; i++)
            {
                if (null != fleet.Ships[i])
                {
                    // Tracking the number of ship per ship model
                    if (this.ShipCountPerModel.ContainsKey(fleet.Ships[i].ShipDesign.Model))
                    {
                        this.ShipCountPerModel[fleet.Ships[i].ShipDesign.Model]++;
                    }
                    else
                    {
                        this.ShipCountPerModel.Add(fleet.Ships[i].ShipDesign.Model, 1);
                    }

                    // A fleet ship counts toward command points, power, ship count and upkeep when
                    // its design has either military power or invasion power, and it gets an
                    // AttackPoint base value of 1.
                    if (0 < fleet.Ships[i].ShipDesign.MilitaryPower || 0 < fleet.Ships[i].ShipDesign.GetMilitaryPowerInvasion())
                    {
                        this.EmpireCommandPoints += (int)fleet.Ships[i].ShipDesign.Hull.CommandPoint;
                        this.EmpireMilitaryPower += fleet.Ships[i].ShipDesign.MilitaryPower;
                        this.EmpireShipCount++;
                        this.EmpireShipUpkeep += fleet.Ships[i].GetPropertyValue(SimulationObjectProperties.Upkeep);
                        fleet.Ships[i].SetPropertyBaseValue(SimulationObjectProperties.AttackPoint, 1f);
                    }
                }
            }
            // This adds the fleet's whole invasion property once per fleet.
            this.EmpireMilitaryPowerInvasion += fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion);

            if (fleet.Orbit != null)
            {
                // A snapshot of each orbited system is taken for this empire.
                fleet.Orbit.TakeSnapshot(this.Empire);
            }
        }
        foreach (var hangarShips in hangarByStarSystemIndex)
        {
            for (int i = 0; i < hangarShips.Value.Count; i++)
            {
                if (null != hangarShips.Value[i])
                {
                    // Tracking the number of ship per ship model
                    if (this.ShipCountPerModel.ContainsKey(hangarShips.Value[i].ShipDesign.Model))
                    {
                        this.ShipCountPerModel[hangarShips.Value[i].ShipDesign.Model]++;
                    }
                    else
                    {
                        this.ShipCountPerModel.Add(hangarShips.Value[i].ShipDesign.Model, 1);
                    }

                    // Unlike fleet ships, hangar ships count only when their design has military
                    // power, while their invasion power is added whatever their power.
                    if (0 < hangarShips.Value[i].ShipDesign.MilitaryPower)
                    {
                        this.EmpireCommandPoints += (int)hangarShips.Value[i].ShipDesign.Hull.CommandPoint;
                        this.EmpireMilitaryPower += hangarShips.Value[i].ShipDesign.MilitaryPower;
                        this.EmpireShipCount++;
                        this.EmpireShipUpkeep += hangarShips.Value[i].GetPropertyValue(SimulationObjectProperties.Upkeep);
                        hangarShips.Value[i].SetPropertyBaseValue(SimulationObjectProperties.AttackPoint, 1f);
                    }
                    this.EmpireMilitaryPowerInvasion += hangarShips.Value[i].GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion);
                }
            }
        }
        // With no counted ships the average is set to 0 instead of dividing by zero.
        if (0 < this.EmpireShipCount)
        {
            this.MilitaryPowerPerShip = this.EmpireMilitaryPower / this.EmpireShipCount;
        }
        else
        {
            this.MilitaryPowerPerShip = 0f;
        }
    }

    /// <summary>
    /// Returns true when the ship array is null, empty or holds only null slots, which the
    /// transfers can leave behind.
    /// </summary>
    private bool IsFleetEmpty(Fleet fleet)
    {
        if (null != fleet.Ships)
        {
            for (int i = 0; i < fleet.Ships.Length; i++)
            {
                if (null != fleet.Ships[i])
                {
                    return false;
                }
            }
        }
        return true;
    }

    public override void PostBeginTurn()
    {
        base.PostBeginTurn();
    }

    /// <summary>
    /// Sorts in ascending order of Level, in the shape of a Comparison&lt;ShipLevel&gt; that
    /// List.Sort can take.
    /// </summary>
    private static int CompareShipLevels(ShipLevel left, ShipLevel right)
    {
        return left.Level.CompareTo(right.Level);
    }
}
