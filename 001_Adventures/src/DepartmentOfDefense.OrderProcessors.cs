/*
 * Applies one kind of empire order per method, turning a comma-separated parameter string into
 * changes to fleets, hangars, ship designs or star systems; none of these handlers read the name
 * argument. Top-level fields are split on ',', and lists inside a field (ship identifiers, fleet
 * indices, destroy tags) are split on ';'. Fleets are looked up by index in this.fleets, and
 * hangars by star system index in hangarByStarSystemIndex, which is filled lazily the first time
 * ships are moved into a system's hangar. After changing state, most handlers refresh the touched
 * fleet, system or empire and then raise a Refresh or Remove notification so listeners see the
 * final state. Most bodies sit in try/catch blocks that either log the exception or discard it.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using UnityEngine;

public partial class DepartmentOfDefense : Agency, IXmlSerializable
{
    #region Processor methods.
    /// <summary>
    /// Decodes a design and makes it the only available revision of its model, while every revision
    /// stays in RegisteredShipDesigns for later lookups. If ShipDesign.Decode returns null, nothing
    /// changes and no event is raised.
    /// </summary>
    void CreateShipDesignProcessor(string name, string parameters)
    {
        ShipDesign shipDesign = ShipDesign.Decode(parameters);
        if (shipDesign != null)
        {
            // The index advances only when nothing was removed, so consecutive matches are not
            // skipped: for [A r1, A r2, B] and a new A r3, index 0 is removed twice, then B is
            // kept and the loop ends.
            for (int index = 0; index < this.AvailableShipDesigns.Count; )
            {
                if (this.AvailableShipDesigns[index].Model == shipDesign.Model)
                {
                    // The incoming design is expected to have a higher revision than any available
                    // design of the same model.
                    Diagnostics.Assert(this.AvailableShipDesigns[index].ModelRevision < shipDesign.ModelRevision);
                    this.AvailableShipDesigns.RemoveAt(index);
                }
                else
                {
                    index++;
                }
            }
            // The GUI element depends on the hull and on the owning player's faction, so it is set
            // before the design is published.
            shipDesign.SpecificGuiDatatableElement = this.Empire.DepartmentOfDefense.GetHullSpecificGuiElement(shipDesign.Hull, this.Empire.Player.Faction);
            this.AvailableShipDesigns.Add(shipDesign);
            // Older revisions were taken out of AvailableShipDesigns above but not out of
            // RegisteredShipDesigns, so DestroyShipDesignProcessor can still find them by model
            // and revision.
            this.RegisteredShipDesigns.Add(shipDesign);
            if (this.AvailableShipDesignsCollectionChanged != null)
            {
                this.AvailableShipDesignsCollectionChanged(this, new CollectionChangeEventArgs(CollectionChangeAction.Add, shipDesign));
            }
            AchievementCreateShipDesign(shipDesign);
            // The UI step below runs only on the machine whose local player owns this empire.
            ISessionService sessionService = _Services.GetService<ISessionService>();
            if (sessionService.LocalPlayer.Empire.Index == this.Empire.Index)
            {
                IViewService viewService = _Services.GetService<IViewService>();
                // Posting a change to the view that is already current lets the military screen
                // pick up the new design; a different current view is left alone.
                if (viewService.CurrentView == viewService.FindByName("MilitaryView"))
                {
                    viewService.PostViewChange("MilitaryView", this.Empire);
                }
            }
        }
    }

    /// <summary>
    /// Expects "model,revision" as two unsigned integers, e.g. "12,3". The first registered design
    /// with that exact pair is deprecated and dropped from the available list, and the method
    /// returns after it. If the parse fails or a token is missing, the exception is swallowed with
    /// no log.
    /// </summary>
    void DestroyShipDesignProcessor(string name, string parameters)
    {
        // Find matching design.
        try
        {
            string[] tokens = parameters.Split(new char[] { ',' });
            uint model = Convert.ToUInt32(tokens[0]), modelRevision = Convert.ToUInt32(tokens[1]);
            for (int index = 0; index < this.RegisteredShipDesigns.Count; index++)
            {
                ShipDesign shipDesign = this.RegisteredShipDesigns[index];
                if (shipDesign.Model == model && shipDesign.ModelRevision == modelRevision)
                {
                    shipDesign.Deprecated = true;
                    this.AvailableShipDesigns.Remove(shipDesign);
                    // A design whose ReferenceCount is not zero stays registered, flagged
                    // Deprecated, and only leaves AvailableShipDesigns.
                    if (shipDesign.ReferenceCount == 0)
                    {
                        this.RegisteredShipDesigns.RemoveAt(index);
                    }
                    if (this.AvailableShipDesignsCollectionChanged != null)
                    {
                        this.AvailableShipDesignsCollectionChanged(this, new CollectionChangeEventArgs(CollectionChangeAction.Remove, shipDesign));
                    }
                    return;
                }
            }
            // Reached only when no registered design matched both model and revision.
            Diagnostics.LogError("[DepartmentOfDefense] DestroyShipDesignProcessor: corruption! cannot destroy unregistered design (model " + model + ", revision " + modelRevision + ")");
        }
        catch { }
    }

    /// <summary>
    /// Expects "fleetIndex,shipIndex,tags", with the tags separated by ';', e.g.
    /// "4,2,TransferPopulation". There is no try/catch, so a bad number or index propagates to the
    /// caller. The population transfer reads the ship, so it must run before DestroyShip.
    /// </summary>
    void DestroyShipFromFleetProcessor(string name, string parameters)
    {
        string[] tokens = parameters.Split(new char[] { ',' });
        Diagnostics.Assert(tokens.Length == 3, "[DepartmentOfDefense] DestroyShipFromFleetProcessor: invalid number of parameters (" + parameters + ").");
        int fleetIndex = int.Parse(tokens[0]);
        Fleet parentFleet = this.fleets[fleetIndex];
        int shipIndex = int.Parse(tokens[1]);
        string destroyTags = tokens[2];
        Tags destroyTagsContainer = new Tags(destroyTags, ';');
        if (destroyTagsContainer.Contains("TransferPopulation"))
        {
            // Population is handed over only when the fleet orbits a system owned by this empire.
            if (parentFleet.Orbit != null && parentFleet.Orbit.Empire == this.Empire)
            {
                // A design with 2 colonization modules and 0.6 extra population on board gives
                // RoundToInt(2.6) = 3.
                int population = Mathf.RoundToInt(parentFleet.Ships[shipIndex].ShipDesign.GetColonizationModuleCount() + parentFleet.Ships[shipIndex].ExtraPopulationOnBoard);
                if (population > 0)
                {
                    // Improvements carried by the ship are copied only when population is positive
                    // and the list exists. Names the system already has are skipped, so the same
                    // improvement is never added twice.
                    if (parentFleet.Ships[shipIndex].StarSystemImprovements != null)
                    {
                        for (int i = 0; i < parentFleet.Ships[shipIndex].StarSystemImprovements.Count; i++)
                        {
                            if (!parentFleet.Orbit.ContainsImprovement(parentFleet.Ships[shipIndex].StarSystemImprovements[i].Name))
                            {
                                parentFleet.Orbit.AddImprovement(parentFleet.Ships[shipIndex].StarSystemImprovements[i]);
                            }
                        }
                        parentFleet.Orbit.RefreshProperties(true);
                        parentFleet.Orbit.UpdateStarSystemMilitaryStatus();
                    }
                }
                // This call sits outside the population > 0 test, so it runs even when the rounded
                // population is 0. The evacuation tag on the ship is passed as the final flag.
                this.Empire.DepartmentOfTheInterior.AddPopulationOnStarSystem(parentFleet.Orbit, population, parentFleet.Ships[shipIndex].SimulationObject.Tags.Contains("ShipClassificationEvacuation"));
            }
        }
        DestroyShip(parentFleet.Ships[shipIndex]);
        // An emptied fleet is deleted and announced as removed. Otherwise its AI flag is cleared
        // and it is refreshed, so the fleet is reported either as gone or as changed.
        if (this.IsFleetEmpty(parentFleet))
        {
            DeleteFleet(parentFleet);
            NotifyFleetsCollectionChanged(parentFleet, CollectionChangeAction.Remove);
        }
        else
        {
            if (parentFleet.FleetAgent != null)
            {
                parentFleet.FleetAgent.AIAlreadyUseIt = false;
            }
            parentFleet.RefreshProperties(false);
            NotifyFleetsCollectionChanged(parentFleet, CollectionChangeAction.Refresh);
        }
        // The empire is refreshed last, after every ship and fleet change.
        this.Empire.RefreshLocalProperties(false);
    }

    /// <summary>
    /// Expects "starSystemIndex,shipIndex,tags" and works on the hangar of that system. If the
    /// system has no hangar entry, it returns quietly before reading the ship index. The population
    /// transfer here only needs the galaxy entry to be non-null, not owned by this empire.
    /// </summary>
    void DestroyShipFromHangarProcessor(string name, string parameters)
    {
        string[] tokens = parameters.Split(new char[] { ',' });
        Diagnostics.Assert(tokens.Length == 3, "[DepartmentOfDefense] DestroyShipFromHangarProcessor: invalid number of parameters (" + parameters + ").");
        int starSystemIndex = int.Parse(tokens[0]);
        List<Ship> hangar;
        if (!this.hangarByStarSystemIndex.TryGetValue(starSystemIndex, out hangar))
            return;

        int shipIndex = int.Parse(tokens[1]);
        string destroyTags = tokens[2];
        Tags destroyTagsContainer = new Tags(destroyTags, ';');

        StarSystem starSystem = this.Empire.Galaxy.StarSystems[starSystemIndex];

        if (destroyTagsContainer.Contains("TransferPopulation"))
        {
            if (starSystem != null)
            {
                // Same rounding as the fleet variant: the colonization module count plus the extra
                // population, rounded to the nearest integer.
                int population = Mathf.RoundToInt(hangar[shipIndex].ShipDesign.GetColonizationModuleCount() + hangar[shipIndex].ExtraPopulationOnBoard);
                if (population > 0)
                {
                    if (hangar[shipIndex].StarSystemImprovements != null)
                    {
                        for (int i = 0; i < hangar[shipIndex].StarSystemImprovements.Count; i++)
                        {
                            if (!starSystem.ContainsImprovement(hangar[shipIndex].StarSystemImprovements[i].Name))
                            {
                                starSystem.AddImprovement(hangar[shipIndex].StarSystemImprovements[i]);
                            }
                        }
                        // The system is refreshed only when the ship carried an improvement list.
                        starSystem.RefreshProperties(false);
                        starSystem.UpdateStarSystemMilitaryStatus();
                    }
                }
                this.Empire.DepartmentOfTheInterior.AddPopulationOnStarSystem(starSystem, population, hangar[shipIndex].SimulationObject.Tags.Contains("ShipClassificationEvacuation"));
            }
        }
            
        // The ship is destroyed after its population and improvements were applied to the system.
        // The hangar notification is sent for the system taken from the parsed index.
        DestroyShip(hangar[shipIndex]);
        this.Empire.RefreshLocalProperties(false);
        NotifyHangarCollectionChanged(this.Empire.Galaxy.StarSystems[starSystemIndex], CollectionChangeAction.Refresh);
    }

    /// <summary>
    /// Expects a single fleet index and returns on a null fleet. In a system the empire owns, the
    /// ships go back to that system's hangar; anywhere else, every ship slot is passed to
    /// DestroyShip. In both cases the fleet itself is deleted afterwards.
    /// </summary>
    void DisbandFleetProcessor(string name, string parameters)
    {
        string[] tokens = parameters.Split(new char[] { ',' });
        Diagnostics.Assert(tokens.Length == 1, "[DepartmentOfDefense] DisbandFleetProcessor: invalid number of parameters (" + parameters + ").");
        int fleetIndex = int.Parse(tokens[0]);
        Fleet fleet = this.fleets[fleetIndex];
        if (fleet == null)
            return;

        // The fleet is unlocked before its ships are moved or destroyed.
        fleet.Locked = false;

        // Put ships back to the hangar.
        if (fleet.Orbit != null && fleet.Orbit.Empire == this.Empire)
        {
            List<Ship> hangar;
            // A hangar list is created and registered the first time ships land in a system, so
            // later lookups by orbit index succeed.
            if (!this.hangarByStarSystemIndex.TryGetValue(fleet.Orbit.Index, out hangar))
            {
                hangar = new List<Ship>();
                this.hangarByStarSystemIndex.Add(fleet.Orbit.Index, hangar);
            }

            // TransfertShips takes string identifiers; here they are the Index values of the
            // non-null ships, so empty slots are not passed on.
            List<string> shipArray = new List<string>();
            for (int index = 0; index < fleet.Ships.Length; index++)
            {
                if (fleet.Ships[index] != null)
                    shipArray.Add(fleet.Ships[index].Index.ToString());
            }
            TransfertShips(fleet, hangar, shipArray.ToArray());
            this.NotifyHangarCollectionChanged(fleet.Orbit, CollectionChangeAction.Refresh);
        }
        else
        {
            // Destroy ships of the fleet.
            for (int shipIndex = 0; shipIndex < fleet.Ships.Length; shipIndex++)
                DestroyShip(fleet.Ships[shipIndex]);
        }

        // The deletion and the Remove notification come after the ships have been moved or
        // destroyed.
        DeleteFleet(fleet);

        this.Empire.RefreshLocalProperties(false);

        this.NotifyFleetsCollectionChanged(fleet, CollectionChangeAction.Remove);
    }

    /// <summary>
    /// Expects "targetIndex,i;j;...", e.g. "3,5;7", and moves every ship of each listed fleet into
    /// the target. Validation runs before any ship moves. If a listed index equals the target or
    /// points to a null fleet, the method returns with the target unlocked and nothing merged.
    /// </summary>
    void MergeFleetProcessor(string name, string parameters)
    {
        string[] tokens = parameters.Split(new char[] { ',' });
        Diagnostics.Assert(tokens.Length == 2, "[DepartmentOfDefense] MergeFleetProcessor: invalid number of parameters (" + parameters + ").");
        int fleetIndex = int.Parse(tokens[0]);
        Fleet targetFleet = this.fleets[fleetIndex];
        string[] indices = tokens[1].Split(new char[] { ';' });
        if (targetFleet == null)
            return;

        targetFleet.Locked = false;

        for (int index = 0; index < indices.Length; index++)
        {
            int otherIndex = int.Parse(indices[index]);
            if (otherIndex == fleetIndex || this.fleets[otherIndex] == null)
                return;
        }

        // Only a target with no hero receives one, and only the first hero after sorting is
        // assigned. Heroes of the other source fleets are not reassigned here.
        if (targetFleet.Hero == null)
        {
            List<Hero> heros = new List<Hero>();
            for (int index = 0; index < indices.Length; index++)
            {
                int otherIndex = int.Parse(indices[index]);
                Fleet otherFleet = this.fleets[otherIndex];
                if (otherFleet.Hero != null)
                    heros.Add(otherFleet.Hero);
            }

            if (0 < heros.Count)
            {
                if (1 < heros.Count)
                {
                    // Sorts ascending by Level and breaks ties by ID, so heros[0] is the
                    // lowest-level hero. With levels 4 and 2, the level 2 hero goes to the target.
                    heros.Sort(
                        delegate(Hero left, Hero right)
                        {
                            float leftLevel = left.GetPropertyValue(SimulationObjectProperties.Level), rightLevel = right.GetPropertyValue(SimulationObjectProperties.Level);
                            return leftLevel.CompareTo(rightLevel) != 0 ? leftLevel.CompareTo(rightLevel) : left.ID.CompareTo(right.ID);
                        });
                }

                heros[0].Assign(targetFleet, false);
            }
        }

        for (int index = 0; index < indices.Length; index++)
        {
            int otherIndex = int.Parse(indices[index]);
            Fleet sourceFleet = this.fleets[otherIndex];
            sourceFleet.Locked = false;

            // Guarding spreads by merging: if any source fleet guards, the target guards
            // afterwards. A guarding target is never cleared here.
            if (sourceFleet.IsGuarding && targetFleet.IsGuarding == false)
            {
                targetFleet.IsGuarding = true;
            }

            // ArrayToString turns the source's ships into the ';'-joined form, which is split back
            // into the identifier array TransfertShips takes.
            string sourceShipIndices = ArrayToString(sourceFleet.Ships);
            TransfertShips(sourceFleet, targetFleet, sourceShipIndices.Split(new char[] { ';' }));
            // Each source is checked right after its own transfer, so each one is either deleted
            // or refreshed before the next source is handled.
            if (IsFleetEmpty(sourceFleet))
            {
                DeleteFleet(sourceFleet);
                this.NotifyFleetsCollectionChanged(sourceFleet, CollectionChangeAction.Remove);
            }
            else
            {
                if (sourceFleet.FleetAgent != null)
                {
                    sourceFleet.FleetAgent.AIAlreadyUseIt = false;
                }
                sourceFleet.RefreshProperties(false);
                this.NotifyFleetsCollectionChanged(sourceFleet, CollectionChangeAction.Refresh);
            }
        }

        // The target is refreshed and notified once, after all sources have been merged.
        if(targetFleet.FleetAgent!=null)
            targetFleet.FleetAgent.AIAlreadyUseIt = false;
        targetFleet.RefreshProperties(false);
        this.NotifyFleetsCollectionChanged(targetFleet, CollectionChangeAction.Refresh);
    }

    /// <summary>
    /// Expects "fleetIndex,newName". Only tokens[1] is used as the name, so text after a further
    /// comma is not part of it. An empty name or a null fleet leaves the fleet unchanged, and
    /// exceptions are swallowed without a log.
    /// </summary>
    void RenameFleetProcessor(string name, string parameters)
    {
        try
        {
            string[] tokens = parameters.Split(new char[] { ',' });
            Diagnostics.Assert(tokens.Length == 2, "[DepartmentOfDefense] RenameFleetProcessor: invalid number of parameters (" + parameters + ").");
            int fleetIndex = int.Parse(tokens[0]);
            string newName = tokens[1];
            Fleet fleet = this.fleets[fleetIndex];
            if (fleet != null && !string.IsNullOrEmpty(newName))
            {
                fleet.Name = newName;
                fleet.RefreshLocalProperties(false);
            }
        }
        catch { }
    }

    /// <summary>
    /// Expects "fleetIndex" followed by optional comma-separated positions in targetFleet.Ships.
    /// With no positions every slot is tried, e.g. "2" retrofits all ships and "2,0,3" only slots 0
    /// and 3. The costs are summed and charged once after the loop.
    /// </summary>
    void RetrofitFleetProcessor(string name, string parameters)
    {
        try
        {
            string[] tokens = parameters.Split(new char[] { ',' });
            int fleetIndex = int.Parse(tokens[0]);
            Diagnostics.TAssert(0 <= fleetIndex && fleetIndex < this.fleets.Count);
            Fleet targetFleet = this.fleets[fleetIndex];
            List<int> shipIndices = new List<int>();
            for (int index = 1; index < tokens.Length; index++)
                shipIndices.Add(int.Parse(tokens[index]));
            float retrofitCosts, totalRetrofitCosts = 0f;
            targetFleet.Locked = false;
            string retrofitFailureReason;
            for (int shipIndex = 0; shipIndex < targetFleet.Ships.Length; shipIndex++)
            {
                // A non-empty position list acts as a filter on the loop position, not on ship
                // identifiers.
                if (shipIndices.Count != 0 && false == shipIndices.Contains(shipIndex))
                {
                    continue;
                }

                Ship ship = targetFleet.Ships[shipIndex];
                if (ship == null)
                    continue;
                ShipDesign retrofitedShipDesign;
                // Ships that CanRetrofit rejects are skipped without any effect. The failure
                // reason is not used here.
                if (ship.CanRetrofit(out retrofitedShipDesign, out retrofitCosts, out retrofitFailureReason))
                {

                    float previousShipPopCost, actualShipPopCost;
                    // The population cost is measured against the orbit's simulation object, so
                    // ship.Fleet.Orbit must be non-null. Otherwise the access throws and the catch
                    // below logs it.
                    previousShipPopCost = ship.ShipDesign.GetPopulationCost(this.Empire, ship.Fleet.Orbit.SimulationObject);
                    ship.Retrofit(retrofitedShipDesign);

                    totalRetrofitCosts += retrofitCosts;
                    actualShipPopCost= ship.ShipDesign.GetPopulationCost(this.Empire, ship.Fleet.Orbit.SimulationObject);
                    // Remove total pop to the system.
                    previousShipPopCost = actualShipPopCost - previousShipPopCost;
                    if (previousShipPopCost > 0f)
                        this.Empire.DepartmentOfTheInterior.RemovePopulationFromStarSystem(ship.Fleet.Orbit, Mathf.RoundToInt(previousShipPopCost));

                    // The property value is truncated to int, then lowered by one when positive.
                    // For example, 3.7 becomes 3 and the base value is set to 2.
                    int bioWeaponAttackPoint = (int)ship.GetPropertyValue(SimulationObjectProperties.AttackPoint);
                    if (0 < bioWeaponAttackPoint)
                    {
                        ship.SetPropertyBaseValue(SimulationObjectProperties.AttackPoint, --bioWeaponAttackPoint);
                    }
                }
            }

            // The total is charged as one negative transfer and skipped when nothing was
            // retrofitted.
            if (totalRetrofitCosts != 0f)
                this.Empire.DepartmentOfTheTreasury.TransferMoney(-totalRetrofitCosts);

            if(targetFleet.FleetAgent!=null)
                targetFleet.FleetAgent.AIAlreadyUseIt = false;
            targetFleet.SimulationObject.RefreshProperties();
            this.Empire.RefreshLocalProperties(false);
            // Passing a null fleet raises a general Refresh rather than one tied to this fleet.
            this.NotifyFleetsCollectionChanged(null, CollectionChangeAction.Refresh);
        }
        catch (Exception e)
        {
            Diagnostics.LogError("[DepartmentOfDefense] RetrofitFleetProcessor: exception caught.", e.ToString());
        }
    }

    /// <summary>
    /// Expects one field of ';'-separated fleet indices. Each non-null fleet leaves guard and
    /// sentry mode, then starts auto-exploring. A parse or index error stops the loop; fleets
    /// already handled keep their new state, and the error is logged.
    /// </summary>
    void StartAutoExploreProcessor(string name, string parameters)
    {
        try
        {
            string[] tokens = parameters.Split(new char[] { ',' });
            Diagnostics.Assert(tokens.Length == 1, "[DepartementOfDefense] StartAutoExploreProcessor : Invalid number of Tokens: " + parameters);
            string[] fleetIndices = tokens[0].Split(new char[] { ';' });

            for (int index = 0; index < fleetIndices.Length; index++)
            {
                int fleetIndex = int.Parse(fleetIndices[index]);
                if (this.fleets[fleetIndex] != null)
                {
                    if (this.fleets[fleetIndex].IsGuarding)
                    {
                        this.fleets[fleetIndex].IsGuarding = false;
                    }
                    if (this.fleets[fleetIndex].IsSentry)
                    {
                        this.fleets[fleetIndex].IsSentry = false;
                    }
                    this.fleets[fleetIndex].StartAutoExplore();
                }
            }
        }
        catch (Exception e)
        {
            Diagnostics.LogError("[DepartementOfDefense] StartAutoExploreProcessor : Exception caught : " + e.ToString());
        }
    }

    /// <summary>
    /// Puts each listed fleet that is in orbit into guard mode. Sentry mode, auto-explore and any
    /// pending path are cleared first, so guarding is the only active stance. Fleets with no orbit
    /// are ignored.
    /// </summary>
    void StartGuardProcessor(string name, string parameters)
    {
        try
        {
            string[] tokens = parameters.Split(new char[] { ',' });
            Diagnostics.Assert(tokens.Length == 1, "[DepartementOfDefense] StartGuard : Invalid number of Tokens: " + parameters);
            string[] fleetIndices = tokens[0].Split(new char[] { ';' });
            List<StarSystem> orbits = new List<StarSystem>();

            for (int index = 0; index < fleetIndices.Length; index++)
            {
                int fleetIndex = int.Parse(fleetIndices[index]);
                if (this.fleets[fleetIndex] != null && this.fleets[fleetIndex].Orbit != null)
                {
                    if (this.fleets[fleetIndex].IsSentry)
                    {
                        this.fleets[fleetIndex].IsSentry = false;
                    }
                    if (this.fleets[fleetIndex].IsAutoExplore)
                    {
                        this.fleets[fleetIndex].StopAutoExplore();
                    }
                    if (this.fleets[fleetIndex].Path != null)
                    {
                        this.fleets[fleetIndex].Path = null;
                    }
                    this.fleets[fleetIndex].IsGuarding = true;
                    // Each distinct system is collected once, so two fleets in the same system
                    // cause a single military status update.
                    if (!orbits.Contains(this.fleets[fleetIndex].Orbit))
                    {
                        orbits.Add(this.fleets[fleetIndex].Orbit);
                    }
                }
            }

            // Status updates run after every fleet's flag is set, so each system sees all of its
            // new guards at once.
            for (int index = 0; index < orbits.Count; index++)
            {
                orbits[index].UpdateStarSystemMilitaryStatus();
            }
        }
        catch (Exception e)
        {
            Diagnostics.LogError("[DepartementOfDefense] StartGuard : Exception caught : " + e.ToString());
        }
    }

    /// <summary>
    /// Switches each listed non-null fleet to sentry, clearing guarding, auto-explore and the path
    /// first. There is no orbit requirement, and no system military status is updated here.
    /// </summary>
    void StartSentryProcessor(string name, string parameters)
    {
        try
        {
            string[] tokens = parameters.Split(new char[] { ',' });
            Diagnostics.Assert(tokens.Length == 1, "[DepartementOfDefense] StartSentryProcessor : Invalid number of Tokens: " + parameters);
            string[] fleetIndices = tokens[0].Split(new char[] { ';' });
            for (int index = 0; index < fleetIndices.Length; index++)
            {
                int fleetIndex = int.Parse(fleetIndices[index]);
                if (this.fleets[fleetIndex] != null)
                {
                    if (this.fleets[fleetIndex].IsGuarding)
                    {
                        this.fleets[fleetIndex].IsGuarding = false;
                    }
                    if (this.fleets[fleetIndex].IsAutoExplore)
                    {
                        this.fleets[fleetIndex].StopAutoExplore();
                    }
                    if (this.fleets[fleetIndex].Path != null)
                    {
                        this.fleets[fleetIndex].Path = null;
                    }
                    this.fleets[fleetIndex].IsSentry = true;
                }
            }
        }
        catch (Exception e)
        {
            Diagnostics.LogError("[DepartementOfDefense] StartSentryProcessor : Exception caught : " + e.ToString());
        }
    }

    /// <summary>
    /// Expects one star system index. Invading a system this empire already owns, or a neutral one,
    /// is refused with an error log. Exceptions are swallowed without a log.
    /// </summary>
    void StartSystemInvasionProcessor(string name, string parameters)
    {
        try
        {
            StarSystem[] starsystems = this.Empire.Galaxy.StarSystems;
            string[] tokens = parameters.Split(new char[] { ',' });
            Diagnostics.Assert(tokens.Length == 1);
            int starSystemIndex = int.Parse(tokens[0]);
            Diagnostics.TAssert(0 <= starSystemIndex && starSystemIndex < starsystems.Length);
            StarSystem starSystem = starsystems[starSystemIndex];
            Diagnostics.Assert(null != starSystem);
            if (this.Empire == starSystem.Empire)
            {
                Diagnostics.LogError("[DepartmentOfDefense] InvadeSystemProcessor : can't invade, you already own this system");
                return;
            }
            if (starSystem.Empire == null)
            {
                Diagnostics.LogError("[DepartmentOfDefense] InvadeSystemProcessor : can't invade, system is neutral");
                return;
            }
            starSystem.StartInvasion(this.Empire);
        }
        catch (Exception)
        { }
    }

    /// <summary>
    /// Calls StopAutoExplore on every listed non-null fleet without checking IsAutoExplore first.
    /// Errors are logged.
    /// </summary>
    void StopAutoExploreProcessor(string name, string parameters)
    {
        try
        {
            string[] tokens = parameters.Split(new char[] { ',' });
            Diagnostics.Assert(tokens.Length == 1, "[DepartementOfDefense] StartGuard : Invalid number of Tokens: " + parameters);
            string[] fleetIndices = tokens[0].Split(new char[] { ';' });
            for (int index = 0; index < fleetIndices.Length; index++)
            {
                int fleetIndex = int.Parse(fleetIndices[index]);
                if (this.fleets[fleetIndex] != null)
                {
                    this.fleets[fleetIndex].StopAutoExplore();
                }
            }
        }
        catch (Exception e)
        {
            Diagnostics.LogError("[DepartementOfDefense] StartGuard : Exception caught : " + e.ToString());
        }
    }

    /// <summary>
    /// Only clears the sentry flag on each listed non-null fleet. Other stances and paths are left
    /// as they are.
    /// </summary>
    void StopSentryProcessor(string name, string parameters)
    {
        try
        {
            string[] tokens = parameters.Split(new char[] { ',' });
            Diagnostics.Assert(tokens.Length == 1, "[DepartementOfDefense] StopSentryProcessor : Invalid number of Tokens: " + parameters);
            string[] fleetIndices = tokens[0].Split(new char[] { ';' });
            for (int index = 0; index < fleetIndices.Length; index++)
            {
                int fleetIndex = int.Parse(fleetIndices[index]);
                if (this.fleets[fleetIndex] != null)
                {
                    this.fleets[fleetIndex].IsSentry = false;
                }
            }
        }
        catch (Exception e)
        {
            Diagnostics.LogError("[DepartementOfDefense] StopSentryProcessor : Exception caught : " + e.ToString());
        }
    }

    /// <summary>
    /// Mirrors StartGuardProcessor: clears guarding on each listed fleet that is in orbit, then
    /// updates each affected system once.
    /// </summary>
    void StopGuardProcessor(string name, string parameters)
    {
        try
        {
            string[] tokens = parameters.Split(new char[] { ',' });
            Diagnostics.Assert(tokens.Length == 1, "[DepartementOfDefense] StartGuard : Invalid number of Tokens: " + parameters);
            string[] fleetIndices = tokens[0].Split(new char[] { ';' });
            List<StarSystem> orbits = new List<StarSystem>();

            for (int index = 0; index < fleetIndices.Length; index++)
            {
                int fleetIndex = int.Parse(fleetIndices[index]);
                if (this.fleets[fleetIndex] != null && this.fleets[fleetIndex].Orbit != null)
                {
                    this.fleets[fleetIndex].IsGuarding = false;
                    if (!orbits.Contains(this.fleets[fleetIndex].Orbit))
                    {
                        orbits.Add(this.fleets[fleetIndex].Orbit);
                    }
                }
            }

            for (int index = 0; index < orbits.Count; index++)
            {
                orbits[index].UpdateStarSystemMilitaryStatus();
            }
        }
        catch (Exception e)
        {
            Diagnostics.LogError("[DepartementOfDefense] StartGuard : Exception caught : " + e.ToString());
        }
    }


    /// <summary>
    /// Only the empire recorded as the system's Invader can stop the invasion. The military status
    /// is updated right after the invasion stops.
    /// </summary>
    void StopSystemInvasionProcessor(string name, string parameters)
    {
        try
        {
            StarSystem[] starsystems = this.Empire.Galaxy.StarSystems;
            string[] tokens = parameters.Split(new char[] { ',' });
            Diagnostics.Assert(tokens.Length == 1);
            int starSystemIndex = int.Parse(tokens[0]);
            Diagnostics.TAssert(0 <= starSystemIndex && starSystemIndex < starsystems.Length);
            StarSystem starSystem = starsystems[starSystemIndex];
            Diagnostics.Assert(null != starSystem);
            if (this.Empire != starSystem.Invader)
            {
                Diagnostics.LogError("[DepartmentOfDefense] InvadeSystemProcessor : Empire is not the invader");
                return;
            }
            starSystem.StopInvasion();
            starSystem.UpdateStarSystemMilitaryStatus();
        }
        catch (Exception)
        { }
    }

    /// <summary>
    /// Expects "targetIndex,sourceIndex,ids", where ids are ';'-separated and passed straight to
    /// TransfertShips. A null fleet on either side, or the same fleet twice, makes it return with
    /// no change.
    /// </summary>
    void TransferFromFleetToFleetProcessor(string name, string parameters)
    {
        try
        {
            string[] tokens = parameters.Split(new char[] { ',' });
            Diagnostics.Assert(tokens.Length == 3, "[DepartmentOfDefense] TransferFromFleetToFleetProcessor: invalid number of parameters (" + parameters + ").");
            int targetFleetIndex = int.Parse(tokens[0]);
            Fleet targetFleet = this.fleets[targetFleetIndex];
            int sourceFleetIndex = int.Parse(tokens[1]);
            Fleet sourceFleet = this.fleets[sourceFleetIndex];
            string[] indices = tokens[2].Split(new char[] { ';' });
            if (sourceFleet == null)
                return;
            if (targetFleet == null)
                return;
            if (sourceFleet.Index == targetFleet.Index)
                return;
            TransfertShips(sourceFleet, targetFleet, indices);
            // Every locked ship in the target is unlocked, including ships that were already there
            // before the transfer.
            for (int index = 0; index < targetFleet.Ships.Length; index++)
            {
                if (targetFleet.Ships[index] != null && targetFleet.Ships[index].Locked)
                    targetFleet.Ships[index].Locked = false;
            }

            // The source is deleted if the transfer emptied it, and refreshed otherwise. The
            // target is always refreshed after that.
            if (this.IsFleetEmpty(sourceFleet))
            {
                DeleteFleet(sourceFleet);
                this.NotifyFleetsCollectionChanged(sourceFleet, CollectionChangeAction.Remove);
            }
            else
            {
                if (sourceFleet.FleetAgent != null)
                {
                    sourceFleet.FleetAgent.AIAlreadyUseIt = false;
                }
                sourceFleet.RefreshProperties(false);
                this.NotifyFleetsCollectionChanged(sourceFleet, CollectionChangeAction.Refresh);
            }

            if (targetFleet.FleetAgent != null)
            {
                targetFleet.FleetAgent.AIAlreadyUseIt = false;
            }
            targetFleet.RefreshProperties(false);
            this.NotifyFleetsCollectionChanged(targetFleet, CollectionChangeAction.Refresh);
        }
        catch (Exception e)
        {
            Diagnostics.LogError("[DepartmentOfDefense] TransferFromFleetToFleetProcessor: exception caught.", e.ToString());
        }
    }

    /// <summary>
    /// Expects "sourceIndex,ids" and moves the listed ships into the hangar of the system the
    /// source fleet orbits. The source must be in orbit, because its Orbit.Index chooses the
    /// hangar.
    /// </summary>
    void TransferFromFleetToHangarProcessor(string name, string parameters)
    {
        try
        {
            string[] tokens = parameters.Split(new char[] { ',' });
            Diagnostics.Assert(tokens.Length == 2, "[DepartmentOfDefense] TransferFromFleetToHangarProcessor: invalid number of parameters (" + parameters + ").");
            int sourceFleetIndex = int.Parse(tokens[0]);
            Fleet sourceFleet = this.fleets[sourceFleetIndex];
            if (sourceFleet == null)
            {
                Diagnostics.LogWarning("[DepartmentOfDefense] TransferFromFleetToHangarProcessor: invalid null source fleet.");
                return;
            }
            Diagnostics.Assert(null != sourceFleet.Orbit, "[DepartmentOfDefense] TransferFromFleetToHangarProcessor: invalid null fleet orbit.");
            string[] shipArray = tokens[1].Split(new char[] { ';' });
            List<Ship> hangar;
            // Creates and registers the hangar on first use, as DisbandFleetProcessor does.
            if (false == this.hangarByStarSystemIndex.TryGetValue(sourceFleet.Orbit.Index, out hangar))
            {
                hangar = new List<Ship>();
                this.hangarByStarSystemIndex.Add(sourceFleet.Orbit.Index, hangar);
            }

            // Move ships.
            TransfertShips(sourceFleet, hangar, shipArray);
            // Every locked ship in the hangar is unlocked, not only the ships just moved.
            for (int index = 0; index < hangar.Count; index++)
            {
                if (null != hangar[index] && hangar[index].Locked)
                    hangar[index].Locked = false;
            }
            // The system and hangar are refreshed before the source fleet is deleted or refreshed.
            sourceFleet.Orbit.RefreshLocalProperties(false);
            this.NotifyHangarCollectionChanged(sourceFleet.Orbit, CollectionChangeAction.Refresh);

            // Delete fleet if empty.
            if (this.IsFleetEmpty(sourceFleet))
            {
                DeleteFleet(sourceFleet);
                this.NotifyFleetsCollectionChanged(sourceFleet, CollectionChangeAction.Remove);
            }
            else
            {
                if (sourceFleet.FleetAgent != null)
                {
                    sourceFleet.FleetAgent.AIAlreadyUseIt = false;
                }
                sourceFleet.RefreshProperties(false);
                this.NotifyFleetsCollectionChanged(sourceFleet, CollectionChangeAction.Refresh);
            }
        }
        catch (Exception e)
        {
            Diagnostics.LogError("[DepartmentOfDefense] TransferFromFleetToHangarProcessor: exception caught.", e.ToString());
        }
    }

    /// <summary>
    /// Expects "targetIndex,starSystemIndex,ids". The target fleet must orbit exactly that system,
    /// so ships only leave a hangar for a fleet in the same place. A null target fleet throws and
    /// is logged by the catch.
    /// </summary>
    void TransferFromHangarToFleetProcessor(string name, string parameters)
    {
        try
        {
            string[] tokens = parameters.Split(new char[] { ',' });
            Diagnostics.Assert(tokens.Length == 3, "[DepartmentOfDefense] TransferFromHangarToFleetProcessor: invalid number of parameters (" + parameters + ").");
            int targetFleetIndex = int.Parse(tokens[0]);
            Fleet targetFleet = this.fleets[targetFleetIndex];
            int starSystemIndex = int.Parse(tokens[1]);
            if (targetFleet.Orbit == null || starSystemIndex != targetFleet.Orbit.Index)
            {
                Diagnostics.LogWarning("[DepartmentOfDefense] TransferFromHangarToFleetProcessor: destination fleet orbit is either null or different that the hangar's location.");
                // Invalid parameter.
                return;
            }

            List<Ship> hangar;
            // A system that never had a hangar has no ships to take, so the method returns
            // quietly.
            if (false == this.hangarByStarSystemIndex.TryGetValue(starSystemIndex, out hangar))
                return;

            string[] shipArray = tokens[2].Split(new char[] { ';' });

            // Move ships.
            TransfertShips(hangar, targetFleet, shipArray);
            for (int index = 0; index < targetFleet.Ships.Length; index++)
            {
                if (null != targetFleet.Ships[index] && targetFleet.Ships[index].Locked)
                    targetFleet.Ships[index].Locked = false;
            }
            // The target fleet is never deleted here; only the system, the fleet and both
            // collections are refreshed.
            targetFleet.Orbit.RefreshLocalProperties(false);
            targetFleet.RefreshProperties(false);
            if (targetFleet.FleetAgent != null)
            {
                targetFleet.FleetAgent.AIAlreadyUseIt = false;
            }
            NotifyFleetsCollectionChanged(targetFleet, CollectionChangeAction.Refresh);
            this.NotifyHangarCollectionChanged(targetFleet.Orbit, CollectionChangeAction.Refresh);
        }
        catch (Exception e)
        {
            Diagnostics.LogError("[DepartmentOfDefense] TransferFromHangarToFleetProcessor: exception caught.", e.ToString());
        }
    }

    /// <summary>
    /// Expects "propertyName,value", e.g. "Name,1.5". The value is parsed with the invariant
    /// culture, so it must use '.' as its decimal mark; a ',' would split it into another field.
    /// The base value is set on this department's own empire.
    /// </summary>
    void ModifyPirateEmpireSimulationProcessor(string name, string parameters)
    {
        try
        {
            string[] tokens = parameters.Split(new char[] { ',' });
            Diagnostics.Assert(tokens.Length == 2, "[DepartmentOfDefense] ModifyPirateEmpireSimulationProcessor: invalid number of parameters (" + parameters + ").");
            StaticString propertyName = tokens[0];
            float propertyValue = float.Parse(tokens[1], System.Globalization.CultureInfo.InvariantCulture);
            // Update the pirate empire simulation property.
            this.Empire.SetPropertyBaseValue(propertyName, propertyValue);
        }
        catch (Exception e)
        {
            Diagnostics.LogError("[DepartmentOfDefense] ModifyPirateEmpireSimulationProcessor: exception caught.", e.ToString());
        }
    }

    /// <summary>
    /// Expects "starSystemIndex,bomb,turns". The system is cast with as, so a system that is not a
    /// StarSystemXp1 becomes null, the next member access throws, and the empty catch discards it.
    /// Systems this empire owns, and neutral ones, are refused with a log.
    /// </summary>
    void StartSysteBombProcessor(string name, string parameters)
    {
        try
        {
            StarSystem[] starsystems = this.Empire.Galaxy.StarSystems;
            string[] tokens = parameters.Split(new char[] { ',' });
            Diagnostics.Assert(tokens.Length == 3);
            int starSystemIndex = int.Parse(tokens[0]);
            string bomb = tokens[1];
            int nbTurn = int.Parse(tokens[2]);

            Diagnostics.TAssert(0 <= starSystemIndex && starSystemIndex < starsystems.Length);
            StarSystemXp1 starSystem = starsystems[starSystemIndex] as StarSystemXp1;
            Diagnostics.Assert(null != starSystem);
            if (this.Empire == starSystem.Empire)
            {
                Diagnostics.LogError("[DepartmentOfDefense] InvadeSystemProcessor : can't invade, system is mine");
                return;
            }
            if (starSystem.Empire == null)
            {
                Diagnostics.LogError("[DepartmentOfDefense] InvadeSystemProcessor : can't invade, system is neutral");
                return;
            }
            starSystem.Bomb(bomb, nbTurn);
        }
        catch (Exception)
        { }
    }

    /// <summary>
    /// Expects "starSystemIndex,invasionPower", both integers. It uses the same StarSystemXp1 cast
    /// and the same owner checks as StartSysteBombProcessor before calling LandInvade. Exceptions
    /// are swallowed without a log.
    /// </summary>
    void StarSystemLandInvasionProcessor(string name, string parameters)
    {
        try
        {
            StarSystem[] starsystems = this.Empire.Galaxy.StarSystems;
            string[] tokens = parameters.Split(new char[] { ',' });
            Diagnostics.Assert(tokens.Length == 2);
            int starSystemIndex = int.Parse(tokens[0]);
            int invasionPower = int.Parse(tokens[1]);
            Diagnostics.TAssert(0 <= starSystemIndex && starSystemIndex < starsystems.Length);
            StarSystemXp1 starSystem = starsystems[starSystemIndex] as StarSystemXp1;
            Diagnostics.Assert(null != starSystem);
            if (this.Empire == starSystem.Empire)
            {
                Diagnostics.LogError("[DepartmentOfDefense] InvadeSystemProcessor : can't invade, system is mine");
                return;
            }
            if (starSystem.Empire == null)
            {
                Diagnostics.LogError("[DepartmentOfDefense] InvadeSystemProcessor : can't invade, system is neutral");
                return;
            }
            starSystem.LandInvade(invasionPower);
        }
        catch (Exception)
        { }
    }
    #endregion
}
