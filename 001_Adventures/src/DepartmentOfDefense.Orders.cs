/*
 * Turns player requests about ships, fleets, star systems and guard, sentry or exploration modes
 * into orders posted through the player controller, and handles some create-fleet orders when they
 * come back to be applied. Each Order method checks its inputs and the current game state, marks
 * the affected ships or fleets as Locked where it needs to, and posts an order name plus a
 * comma-separated payload of indexes. It returns true only when an order was posted. The processor
 * methods split that same kind of payload and build the new fleet. They move ships into it, clear
 * the Locked flags, refresh properties and raise collection-changed notifications. Because a
 * processor may apply another empire's order, it selects the new fleet only for the local player's
 * empire.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;

/// <summary>
/// Agency that manage anything related to ship, fleet and defense.
/// </summary>
public partial class DepartmentOfDefense : Agency, IXmlSerializable
{
    #region Methods

    /// <summary>
    /// Orders the destruction of the specified ship.
    /// </summary>
    /// <param name="ship">Ship to destroyed.</param>
    public bool OrderDestroyShip(Ship ship, Tags tags = null)
    {
        // Every Order method starts with this guard: with no player controller nothing can be
        // posted, so the method returns false without checking anything else.
        if (this.PlayerController == null)
        {
            return false;
        }

        Diagnostics.Assert(ship != null, "[DepartmentOfDefense] OrderDestroyShip: invalid null ship parameter.");

        // The tags become the third comma-separated field. They are rendered with ';' so they stay
        // inside that one field. With no tags the field stays empty, and the payload ends with a
        // trailing comma.
        string parameter = string.Empty;
        if (tags != null && tags.IsNullOrEmpty == false)
        {
            parameter = tags.ToString(";");
        }
        // In hangar
        if (ship.Fleet != null)
        {
            // In orbit of a star system.
            if (ship.Fleet.Orbit != null && ship.Fleet.Orbit.EncounterBits.AnyOn(this.Empire.Bit))
            {
                // An encounter involving this empire in the fleet's orbit blocks the destruction.
                // The order is refused before the ship is locked, so nothing is left marked.
                Diagnostics.Assert(ship.Fleet.Orbit.EncounterBits.AnyOn(this.Empire.Bit), "[DepartmentOfDefense] OrderDestroyShip: orbit is under attack, destroy ships is not allowed.");
                return false;
            }
            // Locking the ship before posting marks it as claimed by a pending order. Other order
            // methods in this class check Locked and will ignore a locked fleet or ship until the
            // order is applied.
            ship.Locked = true;
            // Fleet-held ship payload: fleet index, ship index, tags. For example, ship 1 of fleet
            // 3 with no tags gives "3,1,".
            this.PlayerController.PostNewOrder(
                Format(DepartmentOfDefense.Orders.DestroyShipFromFleet),
                string.Format("{0},{1},{2}", ship.Fleet.Index, ship.Index, parameter));
            return true;
        }
        // In deep space
        else if (ship.StarSystem != null)
        {
            // In orbit of a star system.
            if (ship.StarSystem.EncounterBits.AnyOn(this.Empire.Bit))
            {
                // A ship with no fleet is taken from its star system's hangar. Here the encounter
                // bits of the star system itself are tested, because there is no fleet orbit to
                // look at.
                Diagnostics.Assert(ship.StarSystem.EncounterBits.AnyOn(this.Empire.Bit), "[DepartmentOfDefense] OrderCreateFleetFromShipDesigns: orbit is under attack, destroy ships is not allowed.");
                return false;
            }
            ship.Locked = true;
            // Hangar payload: the star system index takes the place of the fleet index. For
            // example, ship 4 in system 12 with no tags gives "12,4,".
            this.PlayerController.PostNewOrder(
                Format(DepartmentOfDefense.Orders.DestroyShipFromHangar),
                string.Format("{0},{1},{2}", ship.StarSystem.Index, ship.Index, parameter));
            return true;
        }
        // A ship that has neither a fleet nor a star system cannot be placed, so no order is
        // posted.
        return false;
    }

    /// <summary>
    /// Orders the destruction of the given ship design model.
    /// </summary>
    /// <param name="shipDesign">Ship design to destroy.</param>
    public bool OrderDestroyShipDesign(ShipDesign shipDesign)
    {
        // The design is identified by its model and revision, not by an index. No lock is set,
        // because a design is not a fleet or a ship.
        if (this.PlayerController != null)
        {
            Diagnostics.Assert(shipDesign != null);

            // Example payload: model 7 at revision 2 gives "7,2".
            this.PlayerController.PostNewOrder(
                Format(DepartmentOfDefense.Orders.DestroyShipDesign),
                string.Format("{0},{1}", shipDesign.Model, shipDesign.ModelRevision));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Orders the disbanding of the given fleet.
    /// </summary>
    /// <param name="fleet">Fleet to disband.</param>
    public bool OrderDisbandFleet(Fleet fleet)
    {
        if (this.PlayerController == null)
        {
            return false;
        }

        Diagnostics.Assert(fleet != null, "[DepartmentOfDefense] OrderDisband: invalid null fleet parameter.");

        // Disbanding is refused while this empire is in an encounter at the fleet's orbit. A fleet
        // with no orbit skips this check.
        if (fleet.Orbit != null && fleet.Orbit.EncounterBits.AnyOn(this.Empire.Bit))
        {
            Diagnostics.Assert(fleet.Orbit != null && fleet.Orbit.EncounterBits.AnyOn(this.Empire.Bit), "[DepartmentOfDefense] OrderDisband: orbit is under attack, disband is not allowed.");
            return false;
        }

        // A fleet already claimed by another pending order (retrofit, merge, disband) is refused
        // here, so two orders cannot act on it at once.
        if (fleet.Locked)
        {
            Diagnostics.LogWarning("[DepartmentOfDefense] OrderDisbandFleet: the given fleet is locked by another order. Order is ignored.");
            return false;
        }

        // The fleet stays locked until the processor for this order clears it.
        fleet.Locked = true;

        // The payload is only the fleet index, for example "5".
        this.PlayerController.PostNewOrder(Format(DepartmentOfDefense.Orders.DisbandFleet), string.Format("{0}", fleet.Index));
        return true;
    }

    /// <summary>
    /// Orders the renaming of the given fleet.
    /// </summary>
    /// <param name="fleet">Fleet to rename.</param>
    /// <param name="localizedName">Fleet new name.</param>
    public bool OrderRenameFleet(Fleet fleet, string localizedName)
    {
        if (this.PlayerController != null)
        {
            Diagnostics.Assert(fleet != null);
            // Only this empire's own fleets may be renamed. This is checked only by assertion, not
            // by a return.
            Diagnostics.Assert(this.Empire == fleet.Empire);

            if (fleet.Orbit != null && fleet.Orbit.EncounterBits.AnyOn(this.Empire.Bit))
            {
                Diagnostics.Assert(fleet.Orbit != null && fleet.Orbit.EncounterBits.AnyOn(this.Empire.Bit), "[DepartmentOfDefense] OrderRenameFleet: orbit is under attack, rename fleets is not allowed.");
                return false;
            }

            // A null or empty name is rejected before posting. Note that the name is written after
            // a comma, in the second field of the payload.
            if (string.IsNullOrEmpty(localizedName))
            {
                return false;
            }

            // Unlike disband and retrofit, renaming neither checks nor sets Locked.
            this.PlayerController.PostNewOrder(
                Format(DepartmentOfDefense.Orders.RenameFleet),
                string.Format("{0},{1}", fleet.Index, localizedName));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Orders the retrofit of all ships in the given fleet to the fleet new design.
    /// </summary>
    /// <param name="fleet">Fleet to retrofit.</param>
    public bool OrderRetrofitFleet(Fleet fleet)
    {
        if (this.PlayerController != null)
        {
            Diagnostics.Assert(fleet != null);
            Diagnostics.Assert(this.Empire == fleet.Empire);

            // The whole fleet is locked for the retrofit. A fleet already locked by another order
            // is refused.
            if (fleet.Locked)
            {
                Diagnostics.LogWarning("[DepartmentOfDefense] OrderRetrofitFleet: the given fleet is locked by another order. Order is ignored.");
                return false;
            }

            fleet.Locked = true;

            // The payload carries only the fleet index. The ship-list overload below produces this
            // same form when every ship is selected.
            this.PlayerController.PostNewOrder(
                Format(DepartmentOfDefense.Orders.RetrofitFleet),
                string.Format("{0}", fleet.Index));

            return true;
        }
        return false;
    }

    /// <summary>
    /// Orders the retrofit of the specified ships.
    /// </summary>
    /// <param name="ships">List of ships to retrofit.</param>
    public bool OrderRetrofitFleet(Ship[] ships)
    {
        if (this.PlayerController != null)
        {
            // The ships are expected to share one fleet. The parent fleet is taken from the first
            // ship, so the array must not be empty.
            Fleet fleetParent = null;
            string shipsIndex = string.Empty;

            int count = 0;
            // Each ship adds ",index", so ships 2 and 5 build ",2,5". The fleet index is put in
            // front later, giving "7,2,5" for fleet 7.
            for (int i = 0; i < ships.Length; i++)
            {
                shipsIndex += "," + ships[i].Index;
                count += 1;
            }
            fleetParent = ships[0].Fleet;

            // if all ships are selected, retrofit all ship of a fleet, so clear the ships to retrofit
            if (count == fleetParent.Ships.Length)
            {
                Diagnostics.LogWarning("[DepartmentOfDefense][Orders] OrderRetrofitFleet: all ships are selected, shall retrofit the entire fleet by canceling the selection.");
                // Clearing the list reduces the payload to just the fleet index. That matches what
                // the whole-fleet overload posts, so both paths lead to the same retrofit of every
                // ship.
                shipsIndex = string.Empty;
            }

            // Only the chosen ships are locked here, not the parent fleet, so the fleet can still
            // accept other orders.
            for (int i = 0; i < ships.Length; i++)
            {
                if (ships[i] == null)
                {
                    continue;
                }

                ships[i].Locked = true;
            }

            // The format has no comma between the fields because shipsIndex already starts with
            // one. For example, fleet 7 gives "7" or "7,2,5".
            this.PlayerController.PostNewOrder(
                Format(DepartmentOfDefense.Orders.RetrofitFleet),
                string.Format("{0}{1}", fleetParent.Index, shipsIndex));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Orders the invasion of a star system belonging to another empire.
    /// </summary>
    /// <param name="system">System to invade.</param>
    public bool OrderStartSystemInvasion(StarSystem system)
    {
        if (this.PlayerController != null)
        {
            // The checks run in this order: null system, already ours, already being invaded,
            // neutral, defended, and finally the diplomatic check. Each failure logs and returns
            // false.
            if (system == null)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderInvadeSystem: Can't invade, system is null.");
                return false;
            }
            if (this.Empire == system.Empire)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderInvadeSystem: Can't invade, system is already mine.");
                return false;
            }
            if (system.Invader != null)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderInvadeSystem: Can't invade, system is already in invasion.");
                return false;
            }
            if (system.Empire == null)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderInvadeSystem: Can't invade, system is neutral.");
                return false;
            }

            // Any positive defense value in the system's orbit blocks the invasion start.
            float defense = system.GetDefenseMP();
            if (defense > 0)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderInvadeSystem: Can't invade, system has an owner fleet in orbit.");
                return false;
            }

            string problem;
            // The diplomatic check is run through this empire's own department. The reason it
            // reports is not used; only the boolean decides.
            if (this.Empire.DepartmentOfDefense.CanInvadeSystem(system, out problem) == false)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderInvadeSystem: Can't invade, diplomatic condition incorrect.");
                return false;
            }

            // The payload is only the system index.
            this.PlayerController.PostNewOrder(
                Format(DepartmentOfDefense.Orders.StartSystemInvasion),
                string.Format("{0}", system.Index));

            return true;
        }
        return false;
    }

    /// <summary>
    /// Orders to interrupt the system invasion of a star system belonging to another empire.
    /// </summary>
    /// <param name="system">System under invasion.</param>
    public bool OrderStopSystemInvasion(StarSystem system)
    {
        if (this.PlayerController != null)
        {
            if (system == null)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStopSystemInvasion: system is null.");
                return false;
            }
            // Only the empire recorded as the system's invader may stop the invasion. A system
            // with no invader fails this test too.
            if (this.Empire != system.Invader)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStopSystemInvasion: Can't stop invasion, invader is not me.");
                return false;
            }

            this.PlayerController.PostNewOrder(
                Format(DepartmentOfDefense.Orders.StopSystemInvasion),
                string.Format("{0}", system.Index));

            return true;
        }
        return false;
    }

    /// <summary>
    /// Orders to transfer the specified ships from a source fleet into the destination fleet.
    /// </summary>
    /// <param name="destination">Fleet to receive the ships.</param>
    /// <param name="source">Fleet where ships originate.</param>
    /// <param name="ships">Array of ships to transfer.</param>
    public bool OrderTransferFromFleetToFleet(Fleet destination, Fleet source, Ship[] ships)
    {
        if (this.PlayerController != null)
        {
            // The fleet arguments are only asserted, but a null or empty ship array makes the
            // method return false.
            Diagnostics.Assert(destination != null, "[DepartmentOfDefense] OrderFleetToFleet: invalid null destination fleet parameter.");
            Diagnostics.Assert(source != null, "[DepartmentOfDefense] OrderFleetToFleet: invalid null source fleet parameter.");
            if (ships == null)
            {
                Diagnostics.Assert(ships != null, "[DepartmentOfDefense] OrderFleetToFleet: invalid null ships parameter.");
                return false;
            }

            if (ships.Length == 0)
            {
                Diagnostics.Assert(ships.Length > 0, "[DepartmentOfDefense] OrderFleetToFleet: invalid empty list ships parameter.");
                return false;
            }

            // if the source fleet orbit a star system
            if (source.Orbit != null && source.Orbit.EncounterBits.AnyOn(this.Empire.Bit))
            {
                // Transfers are refused while this empire is in an encounter in the source fleet's
                // orbit. The destination's orbit is not tested here.
                Diagnostics.Assert(source.Orbit != null && source.Orbit.EncounterBits.AnyOn(this.Empire.Bit), "[DepartmentOfDefense] OrderFleetToFleet: orbit is under attack, transfert are not allowed.");
                return false;
            }

            // Command point check
            float newCommandPointValue = destination.GetPropertyValue(SimulationObjectProperties.CommandPoint);
            // Command point check: the destination's current command points plus those of each
            // non-null moved ship must not exceed the empire maximum. For example, destination 6
            // plus ships of 2 and 3 gives 11, which is refused under a maximum of 10. A total
            // equal to the maximum is allowed.
            float maxCommandPoint = this.Empire.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
            for (int i = 0; i < ships.Length; i++)
            {
                if (ships[i] == null)
                {
                    continue;
                }
                newCommandPointValue += ships[i].GetPropertyValue(SimulationObjectProperties.CommandPoint);
            }
            if (newCommandPointValue > maxCommandPoint)
            {
                Diagnostics.LogError("[DepartmentOfDefense] OrderTransferFromFleetToFleet: attempting to create a fleet of " + newCommandPointValue + " command points whereas the maximum allowed is " + maxCommandPoint + ".");
                return false;
            }

            // merge two fleets
            int shipsInSource = 0;
            // Count the non-null ships in the source fleet and how many of them are in the
            // selection. This detects whether the selection empties the source.
            int shipInCommon = 0;
            for (int i = 0; i < source.Ships.Length; i++)
            {
                if (source.Ships[i] == null)
                {
                    continue;
                }

                ++shipsInSource;
                if (Array.IndexOf(ships, source.Ships[i]) >= 0)
                {
                    ++shipInCommon;
                }
            }

            // If every real ship of the source is selected, the whole source is merged instead.
            // For example, 3 source ships with all 3 selected becomes a merge. OrderMergeFleets
            // then applies its own lock and command point checks.
            if (shipsInSource == shipInCommon)
            {
                return this.OrderMergeFleets(destination, new Fleet[] { source });
            }

            // transfert ship from fleet
            string transferingShips = this.ArrayToString(ships);
            // In a partial transfer only the moved ships are locked. Neither fleet is locked.
            for (int i = 0; i < ships.Length; i++)
            {
                if (ships[i] == null)
                {
                    continue;
                }

                ships[i].Locked = true;
            }

            // Payload: destination index, source index, then the list of ship indexes.
            this.PlayerController.PostNewOrder(
                Format(DepartmentOfDefense.Orders.TransferFromFleetToFleet),
                string.Format("{0},{1},{2}", destination.Index, source.Index, transferingShips));

            return true;
        }
        return false;
    }

    /// <summary>
    /// Orders to transfer the specified ships from a fleet into the hangar of the star system it orbits.
    /// </summary>
    /// <param name="fleet">Fleet where ships originate.</param>
    /// <param name="ships">Array of ships to transfer.</param>
    public bool OrderTransferFromFleetToHangar(Fleet fleet, Ship[] ships)
    {
        if (this.PlayerController != null)
        {
            Diagnostics.Assert(fleet != null, "[DepartmentOfDefense] OrderHangarToFleet: invalid null source fleet parameter.");
            if (ships == null)
            {
                Diagnostics.Assert(ships != null, "[DepartmentOfDefense] OrderHangarToFleet: invalid null ships parameter.");
                return false;
            }

            if (ships.Length == 0)
            {
                Diagnostics.Assert(ships.Length > 0, "[DepartmentOfDefense] OrderHangarToFleet: invalid empty list ships parameter.");
                return false;
            }

            // Unloading into a hangar is refused while this empire is in an encounter at the
            // fleet's orbit.
            if (fleet.Orbit != null && fleet.Orbit.EncounterBits.AnyOn(this.Empire.Bit))
            {
                Diagnostics.Assert(fleet.Orbit != null && fleet.Orbit.EncounterBits.AnyOn(this.Empire.Bit), "[DepartmentOfDefense] OrderTransferFromFleetToHangar: orbit is under attack, transfering ships is not allowed.");
                return false;
            }

            // Ships can only be unloaded into a hangar when the fleet orbits a star system owned
            // by this empire. There is no command point check, because the receiver is a hangar,
            // not a fleet.
            if (fleet.Orbit != null && fleet.Orbit.Empire == this.Empire)
            {
                // transfert ship from fleet
                string transferingShips = this.ArrayToString(ships);
                for (int i = 0; i < ships.Length; i++)
                {
                    if (ships[i] == null)
                    {
                        continue;
                    }

                    ships[i].Locked = true;
                }

                this.PlayerController.PostNewOrder(
                    Format(DepartmentOfDefense.Orders.TransferFromFleetToHangar),
                    string.Format("{0},{1}", fleet.Index, transferingShips));

                return true;
            }
            // This is reached when the fleet has no orbit or the orbited system belongs to someone
            // else. The method then falls through and returns false.
            Diagnostics.LogWarning("[DepartmentOfDefense] OrderHangarToFleet: The fleet doesn't orbit around a star system or the star system is not owned by the player empire.");
        }
        return false;
    }

    /// <summary>
    /// Orders to transfer the specified ships from a star system hangar into the destination fleet.
    /// </summary>
    /// <param name="destination">Fleet to receive the ships.</param>
    /// <param name="source">Hangar where ships originate.</param>
    /// <param name="ships">Array of ships to transfer.</param>
    public bool OrderTransferFromHangarToFleet(Fleet destination, StarSystem source, Ship[] ships)
    {
        if (this.PlayerController != null)
        {
            Diagnostics.Assert(destination != null, "[DepartmentOfDefense] OrderHangarToFleet: invalid null destination fleet parameter.");
            Diagnostics.Assert(source != null, "[DepartmentOfDefense] OrderHangarToFleet: invalid null source orbital star system parameter.");
            if (ships == null)
            {
                Diagnostics.Assert(ships != null, "[DepartmentOfDefense] OrderHangarToFleet: invalid null ships parameter.");
                return false;
            }

            if (ships.Length == 0)
            {
                Diagnostics.Assert(ships.Length > 0, "[DepartmentOfDefense] OrderHangarToFleet: invalid empty list ships parameter.");
                return false;
            }

            // The encounter bits are read from the hangar's star system directly, since the ships
            // are not yet in a fleet.
            if (source.EncounterBits.AnyOn(this.Empire.Bit))
            {
                Diagnostics.Assert(source.EncounterBits.AnyOn(this.Empire.Bit), "[DepartmentOfDefense] OrderTransferFromHangarToFleet: orbit is under attack, transfering ship is not allowed.");
                return false;
            }

            // Command point check
            float newCommandPointValue = destination.GetPropertyValue(SimulationObjectProperties.CommandPoint);
            // Same limit as a fleet-to-fleet transfer: the destination's command points plus those
            // of each non-null incoming ship, compared with the empire maximum.
            float maxCommandPoint = this.Empire.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
            for (int i = 0; i < ships.Length; i++)
            {
                if (ships[i] == null)
                {
                    continue;
                }
                newCommandPointValue += ships[i].GetPropertyValue(SimulationObjectProperties.CommandPoint);
            }
            if (newCommandPointValue > maxCommandPoint)
            {
                Diagnostics.LogError("[DepartmentOfDefense] OrderTransferFromHangarToFleet: attempting to create a fleet of " + newCommandPointValue + " command points whereas the maximum allowed is " + maxCommandPoint + ".");
                return false;
            }

            // transfert ship from fleet
            string transferingShips = this.ArrayToString(ships);
            for (int i = 0; i < ships.Length; i++)
            {
                if (ships[i] == null)
                {
                    continue;
                }

                ships[i].Locked = true;
            }

            // Payload: destination fleet index, star system index, then the ship indexes.
            this.PlayerController.PostNewOrder(
                Format(DepartmentOfDefense.Orders.TransferFromHangarToFleet),
                string.Format("{0},{1},{2}", destination.Index, source.Index, transferingShips));

            return true;
        }
        return false;
    }

    /// <summary>
    /// Wraps a single source fleet in an array so that every check of the array overload applies.
    /// </summary>
    public bool OrderMergeFleets(Fleet destination, Fleet source)
    {
        return this.OrderMergeFleets(destination, new Fleet[] { source });
    }

    /// <summary>
    /// Orders to merge the fleets specified in the sources list with the destination fleet.
    /// </summary>
    /// <param name="destination">Destination fleet.</param>
    /// <param name="sources">Source fleets.</param>
    public bool OrderMergeFleets(Fleet destination, Fleet[] sources)
    {
        if (this.PlayerController != null)
        {
            Diagnostics.Assert(destination != null, "[DepartmentOfDefense] OrderMergeFleets: invalid null destination fleet parameter.");

            // A null or empty source list is logged as an error and refused.
            if (sources == null)
            {
                Diagnostics.LogError("[DepartmentOfDefense] OrderMergeFleets: invalid null source fleets parameter.");
                return false;
            }

            if (sources.Length == 0)
            {
                Diagnostics.LogError("[DepartmentOfDefense] OrderMergeFleets: invalid empty list source fleets parameter.");
                return false;
            }

            // Only the destination's orbit is tested for an encounter. The source fleets' orbits
            // are not checked.
            if (destination.Orbit != null && destination.Orbit.EncounterBits.AnyOn(this.Empire.Bit))
            {
                Diagnostics.LogWarning("[DepartmentOfDefense] OrderMergeFleets: orbit is under attack, merging fleets is not allowed.");
                return false;
            }

            // Locks are checked before any command point work. A locked destination or any locked
            // source aborts the merge.
            if (destination.Locked)
            {
                Diagnostics.LogWarning("[DepartmentOfDefense] OrderMergeFleets: the destination fleet is locked by another order. Order is ignored.");
                return false;
            }

            // The scan stops at the first locked source, because one is enough to refuse the
            // merge.
            bool foundLockedFleet = false;
            for (int i = 0; i < sources.Length; i++)
            {
                if (sources[i].Locked)
                {
                    foundLockedFleet = true;
                    break;
                }
            }

            if (foundLockedFleet)
            {
                Diagnostics.LogWarning("[DepartmentOfDefense] OrderMergeFleets: One of the source fleets is locked by another order. Order is ignored.");
                return false;
            }

            // Command point check
            float newCommandPointValue = destination.GetPropertyValue(SimulationObjectProperties.CommandPoint);
            // Every non-null ship of every source is added to the destination's current command
            // points. For example, destination 4 plus a source holding ships of 3 and 2 gives 9.
            // The test for a source that is the destination itself runs inside the same loop.
            float maxCommandPoint = this.Empire.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
            foreach (Fleet source in sources)
            {
                // Fleets are compared by Index, so a source that is the destination is rejected
                // even if it is a different object with the same index.
                if (source.Index == destination.Index)
                {
                    Diagnostics.LogWarning("[DepartmentOfDefense] OrderMergeFleets: one of the source fleet is equals to the destination one, merging fleets is not allowed.");
                    return false;
                }
                for (int i = 0; i < source.Ships.Length; i++)
                {
                    if (source.Ships[i] == null)
                    {
                        continue;
                    }
                    newCommandPointValue += source.Ships[i].GetPropertyValue(SimulationObjectProperties.CommandPoint);
                }
            }
            if (newCommandPointValue > maxCommandPoint)
            {
                Diagnostics.LogError("[DepartmentOfDefense] OrderMergeFleets: attempting to merge fleets for " + newCommandPointValue + " command points whereas the maximum allowed is " + maxCommandPoint + ".");
                return false;
            }

            // If the source list renders to an empty string, nothing is locked or posted, and the
            // method ends with false.
            string mergingFleet = this.ArrayToString(sources);
            if (!string.IsNullOrEmpty(mergingFleet))
            {
                // Locks are set only after every check has passed, so a refused merge leaves all
                // the fleets unlocked.
                destination.Locked = true;

                for (int i = 0; i < sources.Length; i++)
                {
                    sources[i].Locked = true;
                }

                // Payload: destination index followed by the source fleet indexes.
                this.PlayerController.PostNewOrder(
                    Format(DepartmentOfDefense.Orders.MergeFleet),
                    string.Format("{0},{1}", destination.Index, mergingFleet));

                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Orders to guard the system.
    /// </summary>
    /// <param name="guardianFleets">Array of guardian fleets.</param>
    public bool OrderStartGuard(Fleet[] guardianFleets)
    {
        if (this.PlayerController != null)
        {
            // The guard, auto-explore and sentry start and stop methods share this shape. A null
            // or empty array is rejected, and the payload is just the list of fleet indexes.
            if (guardianFleets == null)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStartGuard: Can't guard, fleet list is null.");
                return false;
            }
            if (guardianFleets.Length == 0)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStartGuard: Can't guard, fleet list is empty.");
                return false;
            }

            // No lock is set and no fleet state is checked. The fleet list is posted as it is.
            string fleets = this.ArrayToString(guardianFleets);
            this.PlayerController.PostNewOrder(Format(DepartmentOfDefense.Orders.StartGuard), string.Format("{0}", fleets));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Orders to stop guarding the system.
    /// </summary>
    /// <param name="guardianFleets">Array of guardian fleets.</param>
    public bool OrderStopGuard(Fleet[] guardianFleets)
    {
        if (this.PlayerController != null)
        {
            if (guardianFleets == null)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStopGuard: Can't stop guard, fleet list is null.");
                return false;
            }
            if (guardianFleets.Length == 0)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStopGuard: Can't stop guard, fleet list is empty.");
                return false;
            }

            // Stopping a guard posts the same fleet list with the StopGuard order name.
            string fleets = this.ArrayToString(guardianFleets);
            this.PlayerController.PostNewOrder(Format(DepartmentOfDefense.Orders.StopGuard), string.Format("{0}", fleets));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Orders to start auto exploring the system.
    /// </summary>
    /// <param name="guardianFleets">Fleets list.</param>
    public bool OrderStartAutoExplore(Fleet[] guardianFleets)
    {
        if (this.PlayerController != null)
        {
            if (guardianFleets == null)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStartAutoExplore: Can't auto explore, fleet list is null.");
                return false;
            }
            if (guardianFleets.Length == 0)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStartAutoExplore: Can't auto explore, fleet list is empty.");
                return false;
            }

            // Auto-explore uses the same payload as guard; only the order name differs.
            string fleets = this.ArrayToString(guardianFleets);
            this.PlayerController.PostNewOrder(Format(DepartmentOfDefense.Orders.StartAutoExplore), string.Format("{0}", fleets));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Orders to stop auto exploring the system.
    /// </summary>
    /// <param name="guardianFleets">Fleets list.</param>
    public bool OrderStopAutoExplore(Fleet[] guardianFleets)
    {
        if (this.PlayerController != null)
        {
            if (guardianFleets == null)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStopAutoExplore: Can't stop auto explore, fleet list is null.");
                return false;
            }
            if (guardianFleets.Length == 0)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStopAutoExplore: Can't stop auto explore, fleet list is empty.");
                return false;
            }

            // The stop form mirrors the start form, with only the order name changed.
            string fleets = this.ArrayToString(guardianFleets);
            this.PlayerController.PostNewOrder(Format(DepartmentOfDefense.Orders.StopAutoExplore), string.Format("{0}", fleets));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Orders to start sentry the system.
    /// </summary>
    /// <param name="sentryFleets">Array of sentry fleets.</param>
    public bool OrderStartSentry(Fleet[] sentryFleets)
    {
        if (this.PlayerController != null)
        {
            if (sentryFleets == null)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStartSentry: Can't start sentry, fleet list is null.");
                return false;
            }
            if (sentryFleets.Length == 0)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStartSentry: Can't start sentry, fleet list is empty.");
                return false;
            }

            // Sentry start sends the same list of fleet indexes as guard.
            string fleets = this.ArrayToString(sentryFleets);
            this.PlayerController.PostNewOrder(Format(DepartmentOfDefense.Orders.StartSentry), string.Format("{0}", fleets));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Orders to stop sentry the system.
    /// </summary>
    /// <param name="sentryFleets">Array of sentry fleets.</param>
    public bool OrderStopSentry(Fleet[] sentryFleets)
    {
        if (this.PlayerController != null)
        {
            if (sentryFleets == null)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStopSentry: Can't stop sentry, fleet list is null.");
                return false;
            }
            if (sentryFleets.Length == 0)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStopSentry: Can't stop sentry, fleet list is empty.");
                return false;
            }

            // Sentry stop is the same list again, under its own order name.
            string fleets = this.ArrayToString(sentryFleets);
            this.PlayerController.PostNewOrder(Format(DepartmentOfDefense.Orders.StopSentry), string.Format("{0}", fleets));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Orders to modify a pirate simulation parameter.
    /// </summary>
    /// <param name="propertyName">The property to modify.</param>
    /// <param name="value">The new value.</param>
    public bool OrderModifyPirateEmpireSimulation(StaticString propertyName, float value)
    {
        if (this.PlayerController != null)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderModifyPirateEmpireSimulation: invalid null propertyName.");
                return false;
            }

            // The "R" format with the invariant culture writes a float that parses back to the
            // same value and always uses '.' as the decimal mark. A culture that writes "1,5"
            // would add an extra comma-separated field. For example, 0.1f gives "0.1".
            this.PlayerController.PostNewOrder(Format(DepartmentOfDefense.Orders.ModifyPirateEmpireSimulation), string.Format("{0},{1}", propertyName, value.ToString("R", CultureInfo.InvariantCulture))); // R is for exact floating point representation in a string
            return true;
        }
        return false;
    }

    /// <summary>
    /// Orders to bomb the system.
    /// </summary>
    /// <param name="system">System to bomb.</param>
    /// <param name="bombType">Bomb type.</param>
    public bool OrderStarSystemBomb(StarSystem system, string bombType)
    {
        if (this.PlayerController != null)
        {
            if (system == null)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStartSystemBomb: Can't bomb, system is null.");
                return false;
            }
            if (system.Empire == null)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStartSystemBomb: Can't bomb, system is neutral.");
                return false;
            }
            // Empires are compared by Index here, while the invasion start above compares empire
            // references.
            if (this.Empire.Index == system.Empire.Index)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStartSystemBomb: Can't bomb, system is mine.");
                return false;
            }
            // This explicit cast throws InvalidCastException if the system is not a StarSystemXp1.
            StarSystemXp1 systemXp1 = (StarSystemXp1)system;
            if (systemXp1.IsUnderSiege == false)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStartSystemBomb: Can't bomb, system isn't under siege.");
                return false;
            }

            // A fresh random number is picked here and sent as the third field, so whatever
            // applies the order reads this value rather than drawing its own. Example payload:
            // "12,bombType,1804289383".
            System.Random seedGenerator = new System.Random();
            this.PlayerController.PostNewOrder(Format(DepartmentOfDefense.Orders.BombStarSystem), string.Format("{0},{1},{2}", system.Index, bombType, seedGenerator.Next()));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Orders to land forces and invade the system if opponents are dead.
    /// </summary>
    /// <param name="system">System to invade.</param>
    public bool OrderStarSystemLandInvasion(StarSystem system)
    {
        if (this.PlayerController != null)
        {
            if (system == null)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStartSystemLandInvasion: Can't invade, system is null.");
                return false;
            }
            if (system.Empire == null)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStartSystemLandInvasion: Can't invade, system is neutral.");
                return false;
            }
            if (this.Empire.Index == system.Empire.Index)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStartSystemLandInvasion: Can't invade, system is mine.");
                return false;
            }
            // The same siege requirement as bombing applies. The cast throws for a system that is
            // not a StarSystemXp1.
            StarSystemXp1 systemXp1 = (StarSystemXp1)system;
            if (systemXp1.IsUnderSiege == false)
            {
                Diagnostics.LogError("[DepartmentOfDefense][Orders] OrderStartSystemLandInvasion: Can't invade, system isn't under siege.");
                return false;
            }

            // Payload: system index and the random seed chosen here.
            System.Random seedGenerator = new System.Random();
            this.PlayerController.PostNewOrder(Format(DepartmentOfDefense.Orders.LandInvasion), string.Format("{0},{1}", system.Index, seedGenerator.Next()));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Applies a create-from-fleet order: it builds a new fleet at the parent fleet's orbit and
    /// moves the listed ships into it. The parent fleet is removed if it ends up empty; otherwise
    /// it is refreshed. Observers are notified, and the new fleet is selected when it belongs to
    /// the local player's empire.
    /// </summary>
    void CreateFleetFromFleetProcessor(string name, string parameters)
    {
        // Expected payload is "name,parentFleetIndex,ship;ship,guid", for example "Alpha,2,0;3,g".
        // A fleet name containing ',' would shift every later field.
        string[] splittedParameters = parameters.Split(',');
        Diagnostics.Assert(splittedParameters.Length == 4, "[DepartmentOfDefense] CreateFleetFromFleetProcessor: invalid number of parameters (" + parameters + ").");

        string fleetName = splittedParameters[0];
        int fleetParentIndex = int.Parse(splittedParameters[1]);
        string[] shipsToTransfert = splittedParameters[2].Split(';');
        string guid = splittedParameters[3];

        // The parent fleet is looked up by the index carried in the order. If that slot is null,
        // the method stops before anything is created.
        Fleet fleetParent = this.fleets[fleetParentIndex];

        #region Fleet infos

        // The new fleet is created at the parent's orbit index, so a parent with no orbit cannot
        // give rise to a fleet.
        if (fleetParent == null)
        {
            Diagnostics.LogWarning("[DepartmentOfDefense] CreateFleetFromFleetProcessor: The source fleet is null.");
            return;
        }

        if (fleetParent.Orbit == null)
        {
            Diagnostics.LogWarning("[DepartmentOfDefense] CreateFleetFromFleetProcessor: The source fleet is not in orbit.");
            return;
        }

        #endregion

        // Create fleet
        Fleet newFleet = this.CreateFleet(fleetName, fleetParent.Orbit.Index, guid);

        #region Transfert ships from source to dest

        // transfert ships
        this.TransfertShips(fleetParent, newFleet, shipsToTransfert);

        #endregion

        #region Cleaning

        // unlocked fleet
        fleetParent.Locked = false;

        // unlock ships
        for (int i = 0; i < newFleet.Ships.Length; i++)
        {
            // The ships were locked when the order was posted. Clearing them here, and clearing
            // the parent fleet just above, makes them available to new orders.
            if (newFleet.Ships[i] != null)
            {
                newFleet.Ships[i].Locked = false;
            }
        }

        //destroy
        if (this.IsFleetEmpty(fleetParent))
        {
            // A parent left with no ships is deleted and reported as removed, so observers drop it
            // rather than refreshing it.
            this.DeleteFleet(fleetParent);

            // Fleets update event
            this.NotifyFleetsCollectionChanged(fleetParent, CollectionChangeAction.Remove);
        }
        else
        {
            // Fleet agent update
            if (fleetParent.FleetAgent != null)
            {
                // Clearing this flag on the remaining parent fleet's agent hands the fleet back to
                // AI use after the split.
                fleetParent.FleetAgent.AIAlreadyUseIt = false;
            }

            // Fleet update properties
            fleetParent.RefreshProperties(false);

            // Fleets update event
            this.NotifyFleetsCollectionChanged(fleetParent, CollectionChangeAction.Refresh);
        }

        // Fleet update properties
        if (newFleet.FleetAgent != null)
        {
            newFleet.FleetAgent.AIAlreadyUseIt = false;
        }

        // The new fleet's properties are refreshed before the empire's, and both before the Add
        // notification, so listeners see the final values.
        newFleet.RefreshProperties(false);

        // Empire update
        this.Empire.RefreshProperties(false);

        // Fleets update event
        this.NotifyFleetsCollectionChanged(newFleet, CollectionChangeAction.Add);

        #endregion

        #region Select fleet

        // check if local player? because could be another empire
        if (newFleet.Empire == _Services.GetService<ISessionService>().LocalPlayer.Empire)
        {
            // Select only newly created fleet
            Fleet.UnselectAll();
            // The previous selection is cleared first, so afterwards only the new fleet is
            // selected.
            Fleet.SelectFleet(newFleet);
        }

        #endregion
    }
    /// <summary>
    /// Applies a create-from-hangar order: a fleet is created at the star system and the listed
    /// ships are moved into it from that system's hangar. The new fleet and the hangar are then
    /// refreshed and notified, and every other empire runs its sentry detection against the new
    /// fleet.
    /// </summary>
    void CreateFleetFromHangarProcessor(string name, string parameters)
    {
        // Payload is "name,starSystemIndex,ship;ship,guid", with the same ';' ship list as the
        // fleet-split form.
        string[] splittedParameters = parameters.Split(',');
        Diagnostics.Assert(splittedParameters.Length == 4, "[DepartmentOfDefense] CreateFleetFromHangarProcessor: invalid number of parameters (" + parameters + ").");

        string fleetName = splittedParameters[0];
        int starSystemIndex = int.Parse(splittedParameters[1]);
        string[] shipsToTransfert = splittedParameters[2].Split(';');
        string guid = splittedParameters[3];
        // Create fleet
        Fleet newFleet = this.CreateFleet(fleetName, starSystemIndex, guid);

        List<Ship> hangar;
        // Hangars are keyed by star system index. If none is found for this index, an error is
        // logged and no ships are moved.
        if (this.hangarByStarSystemIndex.TryGetValue(starSystemIndex, out hangar) == false)

        {
            Diagnostics.LogError("[DepartmentOfDefense] CreateFleetFromHangarProcessor : Invalid null hangar");
            return;
        }


        #region Ships

        // transfert ships
        this.TransfertShips(hangar, newFleet, shipsToTransfert);

        #endregion

        #region Clean

        // unlock ships
        for (int i = 0; i < newFleet.Ships.Length; i++)
        {
            // This clears the locks the hangar-to-fleet order set on the ships, now that they
            // belong to the new fleet.
            if (newFleet.Ships[i] != null)
            {
                newFleet.Ships[i].Locked = false;
            }
        }

        // Fleet update properties
        newFleet.RefreshProperties(false);

        // Empire update
        this.Empire.RefreshProperties(false);

        // Fleets update event
        this.NotifyFleetsCollectionChanged(newFleet, CollectionChangeAction.Add);
        // The hangar is notified through the new fleet's orbit, which is the star system the ships
        // came from.
        this.NotifyHangarCollectionChanged(newFleet.Orbit, CollectionChangeAction.Refresh);
        #endregion

        #region Select fleet

        // check if local player? because could be another empire
        if (newFleet.Empire == _Services.GetService<ISessionService>().LocalPlayer.Empire)
        {
            // Select only newly created fleet
            Fleet.UnselectAll();
            Fleet.SelectFleet(newFleet);
        }

        #endregion

        // Each other empire checks whether its sentries detect the fleet that just appeared. This
        // empire is skipped.
        for (int i = 0; i < this.Empire.Galaxy.Empires.Length; i++)
        {
            if (this.Empire.Galaxy.Empires[i] == this.Empire)
            {
                continue;
            }
            this.Empire.Galaxy.Empires[i].DepartmentOfDefense.CheckSentriesDetectionForFleet(newFleet);
        }
    }

    /// <summary>
    /// Applies a plain create-fleet order with payload "name,starSystemIndex,guid", for example
    /// "Alpha,12,g". The result is an empty fleet, which is refreshed and announced.
    /// </summary>
    void CreateFleetProcessor(string name, string parameters)
    {
        string[] splittedParameters = parameters.Split(',');
        Diagnostics.Assert(splittedParameters.Length == 3, "[DepartmentOfDefense] CreateFleetProcessor: invalid number of parameters (" + parameters + ").");

        string fleetName = splittedParameters[0];
        int starSystemIndex = int.Parse(splittedParameters[1]);
        string guid = splittedParameters[2];

        // Create fleet
        Fleet newFleet = this.CreateFleet(fleetName, starSystemIndex, guid);

        // Fleet update properties
        newFleet.RefreshProperties(false);

        // Fleets update event
        this.NotifyFleetsCollectionChanged(newFleet, CollectionChangeAction.Add);
    }

    /// <summary>
    /// Builds a new fleet from design serials with counts, keeping the total hull command points
    /// within the empire maximum. Payload is "name,count:serial;count:serial,starSystemIndex,guid".
    /// </summary>
    void CreateFleetFromShipDesignsProcessor(string name, string parameters)
    {
        string[] splittedParameters = parameters.Split(',');
        Diagnostics.Assert(splittedParameters.Length == 4, "[DepartmentOfDefense] CreateFleetFromShipDesignsProcessor: invalid number of parameters (" + parameters + ").");

        string fleetName = splittedParameters[0];
        string shipDesignList = splittedParameters[1];
        int starSystemIndex = int.Parse(splittedParameters[2]);
        string guid = splittedParameters[3];

        // Create fleet
        Fleet newFleet = this.CreateFleet(fleetName, starSystemIndex, guid);

        // add ships
        float newCommandPointValue = 0;
        // Because the fleet is new, the running total starts at zero and only hull command points
        // are added.
        float maxCommandPointValue = this.Empire.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);

        List<Ship> shipList = new List<Ship>();
        string[] shipDesigns = shipDesignList.Split(';');
        for (int i = 0; i < shipDesigns.Length; i++)
        {
            // Each entry must contain ':' before the serial. Without it IndexOf returns -1 and
            // Substring throws. For example, "3:S1" gives count 3 and serial "S1".
            int separatorIndex = shipDesigns[i].IndexOf(':');
            int shipCount = int.Parse(shipDesigns[i].Substring(0, separatorIndex));
            string shipDesignSerial = shipDesigns[i].Substring(separatorIndex + 1);

            ShipDesign shipDesign = this.GetShipDesignBySerial(shipDesignSerial);

            for (int j = 0; j < shipCount; j++)
            {
                float newCommandPointCost = shipDesign.Hull.CommandPoint;
                // A ship that would push the total past the maximum is skipped, not the whole
                // order, so a later cheaper design may still fit. For example, with a maximum of 5
                // and hulls of 2, three ships give 2, 4, then skip at 6.
                if (maxCommandPointValue < newCommandPointValue + newCommandPointCost)
                {
                    Diagnostics.LogWarning("[DepartmentOfDefense] CreateFleetFromShipDesignProcessor: skipping addition of ship #" + shipDesignSerial + "," + j + " because destination's command points won't allow it.");
                    continue;
                }
                newCommandPointValue += newCommandPointCost;

                // Create ship
                Ship newShip = this.CreateShip(shipDesign);
                // Indexes follow the list count, so they stay contiguous from 0 even when ships
                // are skipped.
                newShip.Index = shipList.Count;
                newShip.Fleet = newFleet;

                // Each ship is attached to the fleet's simulation object as it is created, before
                // the ship array is filled.
                newFleet.SimulationObject.AddObject(newShip.SimulationObject);

                // add ship to empire
                shipList.Add(newShip);
            }
        }
        // The fleet's ship array is set once, after all designs are processed, in the order the
        // ships were created.
        newFleet.Ships = shipList.ToArray();

        // Fleet update properties
        newFleet.RefreshProperties(false);

        // Fleets update event
        this.NotifyFleetsCollectionChanged(newFleet, CollectionChangeAction.Add);
    }

    #endregion
}
