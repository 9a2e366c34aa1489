/*
 * Keeps an empire's fleets, the ships parked in star-system hangars, its ship designs and its
 * pending encounters. Fleets sit in an index-addressed list and in a per-star-system orbit map,
 * and hangar ships sit in per-star-system lists. A ship's Index is its slot in whichever fleet
 * array or hangar list holds it, and DestroyShip relies on that to null the right slot.
 * End-of-turn pass 5 purges dead ships, empty fleet slots and unused deprecated designs, then pass
 * 6 grants idle experience, heals ships and recomputes military power. Update advances encounter
 * coroutines one step per call and acts on their final status.
 */
using Cyrotor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using UnityEngine;

public partial class DepartmentOfDefense : Agency, IXmlSerializable
{
	/// <summary>
	/// Runs two end-of-turn passes. Pass 5 cleans up and renumbers, and pass 6 then applies
	/// per-turn experience and healing to the cleaned collections. The result is true for passes
	/// below 6 and false from pass 6 on.
	/// </summary>
	public override bool EndTurn(int pass)
	{
		switch (pass)
		{
		case 5:
		{
			// Achievements and the destroyed-ships counter are handled only for the local player's
			// empire. Other empires' counters are not reset here.
			Player localPlayer = _Services.GetService<ISessionService>().LocalPlayer;
			if (this.Empire == localPlayer.Empire)
			{
				// The thresholds nest, so 12 ships destroyed in one turn activates the first two
				// achievements but not the third.
				if (this.NumberOfFloatDestroyedThisTurn >= 5)
				{
					ISteamAchievementService achievementService = _Services.GetService<ISteamAchievementService>();
					achievementService.ActivateAchievement(SteamAchievementManager.AchievementNames.FLEET_ONE_TURN_DESTROY_1.ToString());
					if (this.NumberOfFloatDestroyedThisTurn >= 10)
					{
						achievementService.ActivateAchievement(SteamAchievementManager.AchievementNames.FLEET_ONE_TURN_DESTROY_2.ToString());
						if (this.NumberOfFloatDestroyedThisTurn >= 15)
						{
							achievementService.ActivateAchievement(SteamAchievementManager.AchievementNames.FLEET_ONE_TURN_DESTROY_3.ToString());
						}
					}
				}
				this.numberOfFloatDestroyedThisTurn = 0;
			}
			// An eliminated empire has every non-null fleet deleted, with a Remove notification
			// for each one, before the renumbering loop below runs.
			if (this.Empire.IsEliminated)
			{
				for (int index = 0; index < this.Fleets.Count; index++)
				{
					if (this.Fleets[index] != null)
					{
						global::Fleet fleet = this.Fleets[index];
						this.DeleteFleet(fleet);
						this.NotifyFleetsCollectionChanged(fleet, CollectionChangeAction.Remove);
					}
				}
			}
			// Null fleet slots are removed, and index is stepped back so the element that shifted
			// into the slot is not skipped. Each surviving fleet's Index is set to its new
			// position, and its ship array is rebuilt from a cleaned copy, so it shrinks to the
			// surviving ships only.
			for (int index = 0; index < this.fleets.Count; index++)
			{
				if (this.fleets[index] != null)
				{
					this.fleets[index].Index = index;
					List<Ship> ships = new List<Ship>();
					if (this.fleets[index].Ships != null)
					{
						ships.AddRange(this.fleets[index].Ships);
					}
					this.CleanShips(ships);
					this.fleets[index].Ships = ships.ToArray();
				}
				else
				{
					this.fleets.RemoveAt(index);
					index--;
				}
			}
			// Hangar lists are cleaned in place, so dead and null entries disappear and the
			// surviving ships are renumbered.
			foreach (KeyValuePair<int, List<Ship>> hangar in this.hangarByStarSystemIndex)
			{
				this.CleanShips(hangar.Value);
			}
			this.Empire.RefreshLocalProperties(false);
			// A design is dropped only when it is deprecated, no live ship references it (the
			// count is raised in CreateShip and lowered in DestroyShip), and nothing is being
			// built from it.
			for (int index = 0; index < this.RegisteredShipDesigns.Count; index++)
			{
				if (this.RegisteredShipDesigns[index].Deprecated && this.RegisteredShipDesigns[index].ReferenceCount == 0 && this.RegisteredShipDesigns[index].ConstructionCount == 0)
				{
					this.RegisteredShipDesigns.RemoveAt(index);
					index--;
				}
			}
			this.NotifyFleetsCollectionChanged(null, CollectionChangeAction.Refresh);
			this.NotifyHangarCollectionChanged(null, CollectionChangeAction.Refresh);
			break;
		}
		case 6:
			// Hangar ships gain their star system's idle experience only when that value is
			// positive. They always heal at the allied rate.
			foreach (KeyValuePair<int, List<Ship>> hangar in this.hangarByStarSystemIndex)
			{
				for (int index = 0; index < hangar.Value.Count; index++)
				{
					if (hangar.Value[index] == null)
					{
						continue;
					}
					if (this.Empire.Galaxy.StarSystems[hangar.Key].GetPropertyValue(SimulationObjectProperties.IdleShipXPPerTurn) > 0f)
					{
						this.ShipUpdateExperience(hangar.Value[index], this.Empire.Galaxy.StarSystems[hangar.Key].GetPropertyValue(SimulationObjectProperties.IdleShipXPPerTurn));
					}
					this.HealShip(hangar.Value[index], true);
				}
			}
			for (int index = 0; index < this.Fleets.Count; index++)
			{
				global::Fleet fleet = this.Fleets[index];
				// Fleets without an orbit get neither experience nor healing this turn.
				if (fleet == null || fleet.Orbit == null || fleet.Ships == null)
				{
					continue;
				}
				fleet.RefreshProperties(false);
				for (int shipIndex = 0; shipIndex < fleet.Ships.Length; shipIndex++)
				{
					if (fleet.Ships[shipIndex] == null)
					{
						continue;
					}
					// Idle experience is granted only while orbiting a system that this empire
					// itself owns.
					if (fleet.Orbit.Empire != null && this.Empire == fleet.Orbit.Empire && fleet.Orbit.GetPropertyValue(SimulationObjectProperties.IdleShipXPPerTurn) > 0f)
					{
						this.ShipUpdateExperience(fleet.Ships[shipIndex], fleet.Orbit.GetPropertyValue(SimulationObjectProperties.IdleShipXPPerTurn));
					}
					// Allied healing applies in an owned system whose owner's bit is set in this
					// empire's alliance bits. It also applies in an unowned system where this
					// empire has the highest influence. Any other orbit heals at the normal rate.
					bool allied = false;
					if (fleet.Orbit.Empire != null && this.Empire.AllianceBits.AnyOn((BitField.Flag)fleet.Orbit.Empire.Bit))
					{
						allied = true;
					}
					else if (fleet.Orbit.Empire == null && this.Empire == fleet.Orbit.HighestInfluentEmpire)
					{
						allied = true;
					}
					this.HealShip(fleet.Ships[shipIndex], allied);
				}
				// Properties are refreshed again after healing and experience changes, so the
				// fleet's aggregate values reflect its updated ships.
				fleet.RefreshProperties(false);
			}
			this.ComputeMilitaryPower();
			break;
		}
		return pass < 6;
	}

	/// <summary>
	/// Runs after loading. It recounts orbiting ships for every system that has a fleet list, then
	/// deletes fleets that were loaded with an empty ship array.
	/// </summary>
	public override void PostSerialization()
	{
		base.PostSerialization();
		if (this.fleetsByStarSystemIndex != null)
		{
			foreach (KeyValuePair<int, List<global::Fleet>> pair in this.fleetsByStarSystemIndex)
			{
				global::StarSystem starSystem = this.Empire.Galaxy.StarSystems[pair.Key];
				if (starSystem != null)
				{
					starSystem.UpdateOrbitingShipsCount();
				}
			}
		}
		for (int index = 0; index < this.fleets.Count; index++)
		{
			if (this.fleets[index] != null && this.fleets[index].Ships.Length == 0)
			{
				this.DeleteFleet(this.fleets[index]);
			}
		}
	}

	/// <summary>
	/// Raises FleetIdleChanged only when there are subscribers.
	/// </summary>
	public void OnFleetIdleChanged(global::Fleet fleet, bool newIdleValue)
	{
		if (this.FleetIdleChanged != null)
		{
			this.FleetIdleChanged(fleet, newIdleValue);
		}
	}

	/// <summary>
	/// Moves a fleet between orbits. Passing null detaches the fleet from its current orbit, which
	/// requires that orbit to be set and to have an entry in fleetsByStarSystemIndex. Passing a
	/// system first detaches the fleet from any previous orbit through a recursive call, then
	/// appends it to the target system's list, creating that list on first use. Each step raises
	/// its own Remove or Add notification.
	/// </summary>
	public void Orbit(global::Fleet fleet, global::StarSystem orbit)
	{
		Diagnostics.Assert(fleet != null);
		if (orbit == null)
		{
			orbit = fleet.Orbit;
			List<global::Fleet> orbitingFleets = this.fleetsByStarSystemIndex[fleet.Orbit.Index];
			orbitingFleets.Remove(fleet);
			fleet.Orbit = null;
			this.NotifyFleetsByStarSystemCollectionChanged(orbit, fleet, CollectionChangeAction.Remove);
		}
		else
		{
			if (fleet.Orbit != null)
			{
				this.Orbit(fleet, null);
			}
			List<global::Fleet> orbitingFleets;
			if (!this.fleetsByStarSystemIndex.TryGetValue(orbit.Index, out orbitingFleets))
			{
				orbitingFleets = new List<global::Fleet>();
				this.fleetsByStarSystemIndex.Add(orbit.Index, orbitingFleets);
			}
			orbitingFleets.Add(fleet);
			fleet.Orbit = orbit;
			this.NotifyFleetsByStarSystemCollectionChanged(orbit, fleet, CollectionChangeAction.Add);
			// Arriving in orbit triggers exploration of the orbit's highest-influence star system
			// when this empire's exploration bit is not yet set on it.
			if (orbit.HighestInfluentStarSystem != null && !orbit.HighestInfluentStarSystem.ExplorationBits.AllOn((BitField.Flag)this.Empire.Bit))
			{
				this.Empire.DepartmentOfTheInterior.OnSystemExplored(orbit.HighestInfluentStarSystem);
			}
		}
	}

	/// <summary>
	/// Searches in two passes. An exact Name match anywhere in the list wins over a LocalizedName
	/// match, even when the localized match comes earlier. Returns null when neither pass matches.
	/// </summary>
	[Obsolete]
	public ShipDesign GetShipDesignByName(StaticString shipDesignName)
	{
		if (this.RegisteredShipDesigns == null)
		{
			Diagnostics.LogError("[DepartmentOfDefense] GetShipDesignByName: the list of registered ship designs is null atm.");
			return null;
		}
		foreach (ShipDesign shipDesign in this.RegisteredShipDesigns)
		{
			if (shipDesign.Name == shipDesignName)
			{
				return shipDesign;
			}
		}
		foreach (ShipDesign shipDesign in this.RegisteredShipDesigns)
		{
			if ((StaticString)shipDesign.LocalizedName == shipDesignName)
			{
				return shipDesign;
			}
		}
		return null;
	}

	public ShipDesign GetShipDesignBySerial(string serial)
	{
		if (this.RegisteredShipDesigns == null)
		{
			Diagnostics.LogError("[DepartmentOfDefense] GetShipDesignBySerial: the list of registered ship designs is null atm.");
			return null;
		}
		foreach (ShipDesign shipDesign in this.RegisteredShipDesigns)
		{
			if (shipDesign.Serial == serial)
			{
				return shipDesign;
			}
		}
		return null;
	}

	/// <summary>
	/// Returns the first design in AvailableShipDesigns order whose Model equals the argument, or
	/// null when there is none.
	/// </summary>
	public ShipDesign GetLastShipDesignByModel(uint model)
	{
		if (this.AvailableShipDesigns == null)
		{
			Diagnostics.LogError("[DepartmentOfDefense] GetLastShipDesignByModel: the list of registered ship designs is null atm.");
			return null;
		}
		for (int index = 0; index < this.AvailableShipDesigns.Count; index++)
		{
			if (this.AvailableShipDesigns[index].Model == model)
			{
				return this.AvailableShipDesigns[index];
			}
		}
		return null;
	}

	/// <summary>
	/// Returns a clone of the hull's GUI element, so the icon swap below never alters the hull's
	/// own element. When a faction is given and the empire's AffinityMapping descriptor short name
	/// differs from its Affinity one, the icon is replaced. The replacement comes from the first
	/// datatable hull that has the same ship size and variation and whose name contains the mapping
	/// name.
	/// </summary>
	public _GuiDatatableElement GetHullSpecificGuiElement(Hull hull, global::Faction empireFaction)
	{
		_GuiDatatableElement guiElement = hull._GuiDatatableElement.Clone() as _GuiDatatableElement;
		string affinityMapping = this.Empire.SimulationObject.GetDescriptorShortNameFromType((StaticString)"AffinityMapping");
		string affinity = this.Empire.SimulationObject.GetDescriptorShortNameFromType((StaticString)"Affinity");
		if (empireFaction != null && affinityMapping != affinity)
		{
			Datatable<Hull> hullDatatable = _Datatables.GetDatatable<HullDatatable>();
			foreach (Hull candidate in hullDatatable.GetValues())
			{
				if (candidate.ShipSize == hull.ShipSize && candidate.Variation == hull.Variation && candidate.Name.ToString().Contains(affinityMapping))
				{
					guiElement.Icon = candidate._GuiDatatableElement.Icon;
					break;
				}
			}
		}
		return guiElement;
	}

	/// <summary>
	/// Returns a snapshot array of the hangar at this system, which may contain null slots. Returns
	/// null, not an empty array, when the system has no hangar entry.
	/// </summary>
	public Ship[] GetHangarByStarSystem(global::StarSystem starSystem)
	{
		List<Ship> hangar;
		if (this.hangarByStarSystemIndex.TryGetValue(starSystem.Index, out hangar))
		{
			return hangar.ToArray();
		}
		return null;
	}

	public Ship[] GetHangarByStarSystem(int starSystemIndex)
	{
		List<Ship> hangar;
		if (this.hangarByStarSystemIndex.TryGetValue(starSystemIndex, out hangar))
		{
			return hangar.ToArray();
		}
		return null;
	}

	/// <summary>
	/// Counts only non-null hangar slots, so a hangar holding [ship, null, ship] reports 2. A
	/// system with no hangar entry reports 0.
	/// </summary>
	public int GetHangarSizeByStarSystem(int starSystemIndex)
	{
		List<Ship> hangar;
		int size = 0;
		if (this.hangarByStarSystemIndex.TryGetValue(starSystemIndex, out hangar))
		{
			for (int index = 0; index < hangar.Count; index++)
			{
				if (hangar[index] != null)
				{
					size++;
				}
			}
		}
		return size;
	}

	/// <summary>
	/// Returns a copy of the fleets orbiting the system, or null when no list exists for it.
	/// </summary>
	public global::Fleet[] GetFleetByStarSystem(global::StarSystem starSystem)
	{
		List<global::Fleet> orbitingFleets;
		if (this.fleetsByStarSystemIndex.TryGetValue(starSystem.Index, out orbitingFleets))
		{
			return orbitingFleets.ToArray();
		}
		return null;
	}

	public global::Fleet[] GetFleetByStarSystem(int starSystemIndex)
	{
		List<global::Fleet> orbitingFleets;
		if (this.fleetsByStarSystemIndex.TryGetValue(starSystemIndex, out orbitingFleets))
		{
			return orbitingFleets.ToArray();
		}
		return null;
	}

	/// <summary>
	/// Adds the Upkeep of every non-null fleet to the Upkeep of hangar ships in this empire's own
	/// star systems. Ships in hangars at systems outside DepartmentOfTheInterior.StarSystems are
	/// not counted.
	/// </summary>
	public float GetMilitaryUpkeepCost()
	{
		float upkeep = 0f;
		for (int index = 0; index < this.Fleets.Count; index++)
		{
			if (this.Fleets[index] != null)
			{
				upkeep += this.Fleets[index].GetPropertyValue(SimulationObjectProperties.Upkeep);
			}
		}
		for (int index = 0; index < this.Empire.DepartmentOfTheInterior.StarSystems.Count; index++)
		{
			global::StarSystem starSystem = this.Empire.DepartmentOfTheInterior.StarSystems[index];
			Ship[] hangar = this.GetHangarByStarSystem(starSystem);
			if (hangar != null)
			{
				for (int shipIndex = 0; shipIndex < hangar.Length; shipIndex++)
				{
					if (hangar[shipIndex] != null)
					{
						upkeep += hangar[shipIndex].GetPropertyValue(SimulationObjectProperties.Upkeep);
					}
				}
			}
		}
		return upkeep;
	}

	/// <summary>
	/// Drives the encounters one step per call. If any encounters exist, the player controller is
	/// marked not ready. Encounters that are inactive or still waiting on pending encounters are
	/// skipped. An encounter without a processor gets a coroutine started and is run from the next
	/// call on.
	/// </summary>
	public override void Update()
	{
		base.Update();
		Diagnostics.Assert(this.encounters != null);
		if (this.encounters.Count == 0)
		{
			return;
		}
		this.PlayerController.Ready = false;
		foreach (KeyValuePair<string, global::Encounter> pair in this.encounters)
		{
			global::Encounter encounter = pair.Value;
			if (!encounter.Active)
			{
				continue;
			}
			Diagnostics.Assert(encounter.PendingEncounters != null);
			if (encounter.PendingEncounters.Count != 0)
			{
				continue;
			}
			if (encounter.Processor == null)
			{
				Diagnostics.Assert(encounter.Host);
				Diagnostics.Assert(string.IsNullOrEmpty(encounter.Status));
				encounter.Processor = Coroutine.StartCoroutine(this.ProcessEncounterAsync(encounter));
				continue;
			}
			// The processor advances one step per Update. Its Status is acted on only once it
			// reports Finished.
			encounter.Processor.Run();
			if (!encounter.Processor.Finished)
			{
				continue;
			}
			Diagnostics.Log("[DepartmentOfDefense] Update: encounter processor has finished.", "Encounter status is '" + encounter.Status + "'.");
			switch (encounter.Status)
			{
			// A cancel notice is mailed to both actors' empires. The return ends this Update, so
			// encounters later in the dictionary are processed on a later call.
			case "Canceled":
				encounter.Active = false;
				Diagnostics.LogWarning("[DepartmentOfDefense] Update: the encounter was canceled.");
				this.PlayerController.Mailbox.Send(new Mail(this.Empire.Index, encounter.Actors[0].Empire.Index, "Encounter.Cancel", pair.Key));
				this.PlayerController.Mailbox.Send(new Mail(this.Empire.Index, encounter.Actors[1].Empire.Index, "Encounter.Cancel", pair.Key));
				return;
			case "CountdownComplete":
			{
				Diagnostics.Assert(encounter.Host);
				// Any actor that never chose a mode is forced to Simulated, so the choice of
				// interactive actor below sees only defined modes.
				for (int index = 0; index < encounter.Actors.Length; index++)
				{
					if (encounter.Actors[index].Mode == global::Encounter.Mode.Undefined)
					{
						Diagnostics.LogWarning("[DepartmentOfDefense][Encounter] Update: actor (" + index + ") did not chose its encounter mode.", "(forcing mode to 'simulated')");
						encounter.Actors[index].Mode = global::Encounter.Mode.Simulated;
					}
				}
				// Only one encounter may be interactive for this seat. If another encounter
				// already has the same actor slot set to Interactive, this one is downgraded to
				// Simulated.
				if (encounter.Actors[encounter.WhoAmI].Mode == global::Encounter.Mode.Interactive)
				{
					foreach (KeyValuePair<string, global::Encounter> other in this.encounters)
					{
						if (other.Value.Actors[encounter.WhoAmI].Mode == global::Encounter.Mode.Interactive && other.Value != encounter)
						{
							Diagnostics.LogWarning("[DepartmentOfDefense] Update: forcing encounter mode to 'simulated' because another one is already interactive.");
							encounter.Actors[encounter.WhoAmI].Mode = global::Encounter.Mode.Simulated;
							break;
						}
					}
				}
				// The interactive actor index is 1 only when the modes differ and actor 1 is the
				// interactive one. Interactive/Simulated gives 0, Simulated/Interactive gives 1,
				// and matching modes give 0.
				int interactiveActorIndex = 0;
				if (encounter.Actors[0].Mode != encounter.Actors[1].Mode && encounter.Actors[1].Mode == global::Encounter.Mode.Interactive)
				{
					interactiveActorIndex = 1;
				}
				encounter.Active = false;
				encounter.Host = false;
				this.OrderResolveEncounter(encounter, interactiveActorIndex);
				break;
			}
			case "Resolved":
			case "Reported":
				encounter.Active = false;
				break;
			// An unrecognised status is asserted and the encounter is deactivated, so it is not
			// processed again.
			default:
				Diagnostics.Assert("[DepartmentOfDefense] Update: unhandled encounter status (" + encounter.Status + ")");
				encounter.Active = false;
				break;
			}
		}
	}

	public void NotifyFleetsCollectionChanged(global::Fleet fleet, CollectionChangeAction action)
	{
		if (this.FleetsCollectionChanged != null)
		{
			this.FleetsCollectionChanged(this, new CollectionChangeEventArgs(action, fleet));
		}
	}

	/// <summary>
	/// Adds the gain to the ship's base experience value, not its modified one, and stores the new
	/// total. It refreshes properties before ShipLeveling so that the level check and the health
	/// ratio work on current values.
	/// </summary>
	public void ShipUpdateExperience(Ship ship, float gainedExperience)
	{
		float experience = ship.SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.ShipExperience, 0f);
		experience += gainedExperience;
		ship.SetPropertyBaseValue((string)SimulationObjectProperties.ShipExperience, experience);
		ship.RefreshProperties(false);
		this.ShipLeveling(ship, experience);
	}

	/// <summary>
	/// Appends the ship to the system's hangar, creating the list on first use. The ship's Index is
	/// set to the slot it lands in, which DestroyShip later nulls.
	/// </summary>
	public void AddShipInStarSystemHangar(global::StarSystem starSystem, Ship ship)
	{
		List<Ship> hangar;
		if (!this.hangarByStarSystemIndex.TryGetValue(starSystem.Index, out hangar))
		{
			hangar = new List<Ship>();
			this.hangarByStarSystemIndex.Add(starSystem.Index, hangar);
		}
		ship.Index = hangar.Count;
		ship.StarSystem = starSystem;
		hangar.Add(ship);
		this.NotifyHangarCollectionChanged(starSystem, CollectionChangeAction.Refresh);
	}

	/// <summary>
	/// Keeps the sentries list free of duplicates. Removing a fleet that is not a sentry has no
	/// effect.
	/// </summary>
	public void RefreshSentryModeForFleet(global::Fleet fleet, bool isSentry)
	{
		if (isSentry)
		{
			if (!this.sentries.Contains(fleet))
			{
				this.sentries.Add(fleet);
			}
		}
		else
		{
			this.sentries.Remove(fleet);
		}
	}

	/// <summary>
	/// Clears a sentry's status as soon as any fleet of an empire at war, cold war or pirate status
	/// with this empire is detected by it. A missing diplomatic status counts as hostile too.
	/// Nothing happens when the fleet manager instance does not exist.
	/// </summary>
	public void RefreshSentryDetection(global::Fleet sentry)
	{
		if (GalaxyFleetManager.Instance == null)
		{
			return;
		}
		for (int index = 0; index < this.Empire.Galaxy.Empires.Length; index++)
		{
			if (this.Empire.Galaxy.Empires[index] == this.Empire)
			{
				continue;
			}
			Empire otherEmpire = this.Empire.Galaxy.Empires[index];
			DiplomaticStatusDatatableElement diplomaticStatus = this.Empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(otherEmpire);
			if (diplomaticStatus == null || diplomaticStatus.Name == DiplomaticStatusDatatableElement.War || diplomaticStatus.Name == DiplomaticStatusDatatableElement.ColdWar || diplomaticStatus.Name == DiplomaticStatusDatatableElement.Pirate)
			{
				for (int fleetIndex = 0; fleetIndex < otherEmpire.DepartmentOfDefense.fleets.Count; fleetIndex++)
				{
					global::Fleet fleet = otherEmpire.DepartmentOfDefense.fleets[fleetIndex];
					if (fleet != null && GalaxyFleetManager.Instance.IsFleetDetectedByOther(fleet, sentry))
					{
						sentry.IsSentry = false;
						return;
					}
				}
			}
		}
	}

	/// <summary>
	/// The reverse of the check above. When the given fleet's empire counts as hostile, each of
	/// this empire's sentries that detects the fleet loses its sentry status.
	/// </summary>
	public void CheckSentriesDetectionForFleet(global::Fleet fleet)
	{
		DiplomaticStatusDatatableElement diplomaticStatus = this.Empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(fleet.Empire);
		if (diplomaticStatus == null || diplomaticStatus.Name == DiplomaticStatusDatatableElement.War || diplomaticStatus.Name == DiplomaticStatusDatatableElement.ColdWar || diplomaticStatus.Name == DiplomaticStatusDatatableElement.Pirate)
		{
			if (GalaxyFleetManager.Instance != null)
			{
				for (int index = this.sentries.Count - 1; index >= 0; index--)
				{
					if (GalaxyFleetManager.Instance.IsFleetDetectedByOther(fleet, this.sentries[index]))
					{
						this.sentries[index].IsSentry = false;
					}
				}
			}
		}
	}

	/// <summary>
	/// Builds a fleet and its simulation object under the empire's object, but does not add it to
	/// the fleets list or set its Index or Empire. Its simulation object is named "Fleet" without a
	/// UID and "Fleet-7" for UID 7.
	/// </summary>
	internal global::Fleet CreateFleetIndirect(string name, string tagString, int UID = -1)
	{
		global::Fleet fleet = new global::Fleet();
		fleet.Name = (StaticString)name;
		fleet.Tags = new Tags(tagString, ';');
		if (this.simulationObjectDescriptorDatatable == null)
		{
			this.simulationObjectDescriptorDatatable = _Datatables.GetDatatable<IDatatable<global::SimulationObjectDescriptor>>();
		}
		string simulationObjectName;
		if (UID < 0)
		{
			simulationObjectName = "Fleet";
		}
		else
		{
			simulationObjectName = "Fleet-" + UID;
		}
		fleet.UID = UID;
		global::SimulationObjectDescriptor classDescriptor = this.simulationObjectDescriptorDatatable.GetValue("ClassFleet");
		fleet.SimulationObject = new SimulationObject(simulationObjectName, classDescriptor);
		this.Empire.SimulationObject.AddObject(fleet.SimulationObject);
		// The affinity descriptor is taken from the empire if it has one. Otherwise the name comes
		// from the game registry, with "AffinityMappingTerran" as the final fallback. If that
		// descriptor is missing as well, only an error is logged and the fleet is still returned
		// without it.
		global::SimulationObjectDescriptor affinityDescriptor = this.Empire.SimulationObject.GetDescriptorFromType((StaticString)"AffinityMapping");
		if (affinityDescriptor != null)
		{
			fleet.SimulationObject.AddDescriptor(affinityDescriptor);
		}
		else
		{
			IGameService gameService = _Services.GetService<IGameService>();
			Diagnostics.Assert(gameService != null);
			Diagnostics.LogWarning("[DepartmentOfDefense] CreateFleet: empire's mapping affinity is not set; looking up for default...");
			string affinityMapping;
			if (!gameService.GameInfo.Registry.TryGetValue((StaticString)"/Game/Empire/Faction/AffinityMapping", out affinityMapping))
			{
				affinityMapping = "AffinityMappingTerran";
			}
			IDatatable<global::SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<global::SimulationObjectDescriptor>>();
			if (descriptorDatatable.TryGetValue(affinityMapping, out affinityDescriptor))
			{
				fleet.SimulationObject.AddDescriptor(affinityDescriptor);
			}
			else
			{
				Diagnostics.LogError("[DepartmentOfDefense] CreateFleet: unable to retrieve a simulation object descriptor for affinity mapping '" + affinityMapping + "'.");
			}
		}
		fleet.RefreshProperties(false);
		this.Empire.RefreshLocalProperties(false);
		return fleet;
	}

	/// <summary>
	/// Pads the fleets list with null slots until its count equals index, so that the appended
	/// fleet lands exactly at index. For example, a count of 3 and an index of 5 add two nulls, and
	/// the fleet takes slot 5. If the list is already longer than index, the fleet goes at the end
	/// instead.
	/// </summary>
	internal global::Fleet CreateFleetAt(int index, string name, string tagString, int UID = -1)
	{
		while (this.fleets.Count < index)
		{
			this.fleets.Add(null);
		}
		global::Fleet fleet = this.CreateFleet(name, tagString, UID);
		fleet.RefreshIdle();
		return fleet;
	}

	internal global::Fleet CreateFleet(string name, string tagString, int UID = -1)
	{
		global::Fleet fleet = this.CreateFleetIndirect(name, tagString, UID);
		// The Index is the count before the add, so it matches the fleet's slot in the list.
		fleet.Index = this.fleets.Count;
		fleet.Empire = this.Empire;
		this.fleets.Add(fleet);
		return fleet;
	}

	/// <summary>
	/// Takes the next fleet UID and places the fleet in orbit directly rather than through Orbit.
	/// That skips Orbit's exploration check, and the system is marked visited instead when this
	/// empire's visit bit is not set on it.
	/// </summary>
	internal global::Fleet CreateFleet(string name, int starSystemIndex, string tagString)
	{
		global::Fleet fleet = this.CreateFleet(name, tagString, this.fleetNextUID++);
		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(gameService != null);
		fleet.Orbit = gameService.Game.Galaxy.StarSystems[starSystemIndex];
		List<global::Fleet> orbitingFleets;
		if (!this.fleetsByStarSystemIndex.TryGetValue(starSystemIndex, out orbitingFleets))
		{
			orbitingFleets = new List<global::Fleet>();
			this.fleetsByStarSystemIndex.Add(starSystemIndex, orbitingFleets);
		}
		orbitingFleets.Add(fleet);
		this.NotifyFleetsByStarSystemCollectionChanged(fleet.Orbit, fleet, CollectionChangeAction.Add);
		if (!fleet.Orbit.VisitBits.AllOn((BitField.Flag)this.Empire.Bit))
		{
			this.Empire.DepartmentOfTheInterior.OnSystemVisited(fleet.Orbit, fleet);
		}
		fleet.RefreshIdle();
		return fleet;
	}

	/// <summary>
	/// A Model of 0 yields a fresh design that uses the default hull, swapped to the original's
	/// hull when they differ. Any other model yields a copy of the original, which is asserted to
	/// be among the available designs.
	/// </summary>
	internal ShipDesign CreateShipDesign(ShipDesign original)
	{
		ShipDesign shipDesign;
		if (original.Model == 0u)
		{
			shipDesign = this.CreateShipDesign();
			if (shipDesign.Hull != original.Hull)
			{
				shipDesign.SwapHull(original.Hull);
			}
			return shipDesign;
		}
		shipDesign = new ShipDesign(original);
		Diagnostics.Assert(this.AvailableShipDesigns.Contains(original), "[DepartmentOfDefense] CreateShipDesign : original " + original.LocalizedName + " is not in the available list.");
		return shipDesign;
	}

	/// <summary>
	/// Picks the available hull with the largest MaxWeight. Because the comparison is strict, the
	/// first hull found wins a tie. If no hull is available, Hull stays null.
	/// </summary>
	internal ShipDesign CreateShipDesign()
	{
		ShipDesign shipDesign = new ShipDesign();
		if (shipDesign.Hull == null)
		{
			HullDatatable hullDatatable = _Datatables.GetDatatable<HullDatatable>();
			Diagnostics.Assert(hullDatatable != null);
			foreach (Hull hull in ((Dictionary<StaticString, Hull>)hullDatatable).Values)
			{
				if (!this.Empire.DepartmentOfScience.IsElementAvailable(hull.Name))
				{
					continue;
				}
				if (shipDesign.Hull == null)
				{
					shipDesign.SwapHull(hull);
				}
				else if (hull.MaxWeight > shipDesign.Hull.MaxWeight)
				{
					shipDesign.SwapHull(hull);
				}
			}
		}
		return shipDesign;
	}

	/// <summary>
	/// Each new ship takes the next UID and raises its design's ReferenceCount, which DestroyShip
	/// lowers again. The empire's ShipInitialXP is applied at once through ShipUpdateExperience, so
	/// a ship created with enough experience starts above level 0.
	/// </summary>
	internal Ship CreateShip(ShipDesign shipDesign)
	{
		int shipUID = this.ShipNextUID++;
		Ship ship = shipDesign.CreateShip(shipUID);
		shipDesign.ReferenceCount++;
		this.ShipUpdateExperience(ship, this.Empire.SimulationObject.GetPropertyValue((StaticString)"ShipInitialXP", 0f));
		return ship;
	}

	internal void ScrapShip(Ship ship)
	{
		if (ship == null)
		{
			return;
		}
		this.DestroyShip(ship);
	}

	/// <summary>
	/// Deletes the fleet and raises a Remove notification. A null fleet is ignored.
	/// </summary>
	internal void ScrapFleet(global::Fleet fleet)
	{
		if (fleet == null)
		{
			return;
		}
		this.DeleteFleet(fleet);
		this.NotifyFleetsCollectionChanged(fleet, CollectionChangeAction.Remove);
	}

	/// <summary>
	/// Disposes owned fleets and hangar ships, then drops every reference the department holds
	/// before the base class disposes itself. The Disposed check guards against repeated calls.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (!this.Disposed)
		{
			if (disposing)
			{
				if (this.fleets != null)
				{
					for (int index = 0; index < this.fleets.Count; index++)
					{
						global::Fleet fleet = this.fleets[index];
						if (fleet != null)
						{
							fleet.Dispose();
						}
					}
				}
				if (this.hangarByStarSystemIndex != null)
				{
					foreach (List<Ship> hangar in this.hangarByStarSystemIndex.Values)
					{
						for (int index = 0; index < hangar.Count; index++)
						{
							Ship ship = hangar[index];
							if (ship != null)
							{
								ship.Dispose();
							}
						}
					}
				}
			}
			this.AvailableShipDesigns = null;
			this.Empire = null;
			this.encounters = null;
			if (this.fleets != null)
			{
				for (int index = 0; index < this.fleets.Count; index++)
				{
					if (this.fleets[index] != null)
					{
						this.fleets[index].Dispose();
					}
				}
				this.fleets = null;
			}
			this.fleetsByStarSystemIndex = null;
			if (this.hangarByStarSystemIndex != null)
			{
				foreach (KeyValuePair<int, List<Ship>> pair in this.hangarByStarSystemIndex)
				{
					List<Ship> hangar = pair.Value;
					for (int index = 0; index < hangar.Count; index++)
					{
						if (hangar[index] != null)
						{
							hangar[index].Dispose();
						}
					}
				}
				this.hangarByStarSystemIndex = null;
			}
			this.recordedEncounters = null;
			this.RegisteredShipDesigns = null;
			this.shipLevelDatatable = null;
			this.shipLevels = null;
			this.simulationObjectDescriptorDatatable = null;
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// Reports the first-medium or first-large narrative achievement according to the hull's ship
	/// size. Designs with other sizes, or with no hull, report nothing.
	/// </summary>
	private void AchievementCreateShipDesign(ShipDesign shipDesign)
	{
		if (shipDesign == null || shipDesign.Hull == null)
		{
			return;
		}
		if (shipDesign.Hull.ShipSize == (StaticString)"ShipSizeMedium")
		{
			Diagnostics.Assert(AchievementManager.Instance != null);
			AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_NarrativeEvent.FirstMediumShipCreated, this.Empire, null);
		}
		else if (shipDesign.Hull.ShipSize == (StaticString)"ShipSizeLarge")
		{
			Diagnostics.Assert(AchievementManager.Instance != null);
			AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_NarrativeEvent.FirstLargeShipCreated, this.Empire, null);
		}
	}

	/// <summary>
	/// Levels only go up. The level advances while the next threshold key is at or below the
	/// experience. With thresholds [0, 100, 250], a ship at level 0 with 260 experience moves to
	/// level 2.
	/// </summary>
	private void ShipLeveling(Ship ship, float experience)
	{
		int level = (int)ship.SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.ShipLevel, 0f);
		int newLevel = level;
		while (newLevel < this.shipLevels.Count - 1 && this.shipLevels.Keys[newLevel + 1] <= experience)
		{
			newLevel++;
		}
		if (level == newLevel)
		{
			return;
		}
		float health = ship.GetPropertyValue(SimulationObjectProperties.Health);
		float maxHealth = ship.GetPropertyValue(SimulationObjectProperties.MaxHealth);
		// The health ratio is captured before descriptors change. It is applied to the new maximum
		// at the end, so a ship at 50 of 100 health whose maximum rises to 120 ends at 60.
		float healthRatio = health / maxHealth;
		bool hasDescriptors = true;
		if (newLevel < 0 || this.shipLevels.Values[newLevel].Descriptors == null || this.shipLevels.Values[newLevel].Descriptors.Length == 0)
		{
			hasDescriptors = false;
		}
		// The previous level's descriptors are removed only when the new level brings descriptors
		// of its own. A level without descriptors leaves the earlier bonuses in place.
		if (hasDescriptors && ship.LastLevelWithDescriptors >= 0)
		{
			global::ShipLevel lastLevel = this.shipLevels.Values[ship.LastLevelWithDescriptors];
			for (int index = 0; index < lastLevel.Descriptors.Length; index++)
			{
				global::SimulationObjectDescriptor descriptor;
				if (this.simulationObjectDescriptorDatatable.TryGetValue((string)lastLevel.Descriptors[index], out descriptor))
				{
					ship.RemoveDescriptor(descriptor);
				}
			}
			ship.LastLevelWithDescriptors = -1;
		}
		level = newLevel;
		ship.SetPropertyBaseValue((string)SimulationObjectProperties.ShipLevel, (float)level);
		if (hasDescriptors)
		{
			ship.LastLevelWithDescriptors = level;
			global::ShipLevel currentLevel = this.shipLevels.Values[level];
			for (int index = 0; index < currentLevel.Descriptors.Length; index++)
			{
				global::SimulationObjectDescriptor descriptor;
				if (this.simulationObjectDescriptorDatatable.TryGetValue((string)currentLevel.Descriptors[index], out descriptor))
				{
					ship.AddDescriptor(descriptor);
				}
			}
		}
		ship.RefreshProperties(false);
		maxHealth = ship.GetPropertyValue(SimulationObjectProperties.MaxHealth);
		ship.SetPropertyBaseValue((string)SimulationObjectProperties.Health, healthRatio * maxHealth);
		ship.RefreshLocalProperties(false);
	}

	/// <summary>
	/// Repairs modules first, then heals the hull. It returns early at full health, or when both
	/// healing values are zero after being clamped to be non-negative.
	/// </summary>
	private void HealShip(Ship ship, bool allied)
	{
		ship.RepairModules(allied);
		float maxHealth = ship.GetPropertyValue(SimulationObjectProperties.MaxHealth);
		float health = ship.GetPropertyValue(SimulationObjectProperties.Health);
		if (health == maxHealth)
		{
			return;
		}
		StaticString healingProperty = SimulationObjectProperties.Healing;
		StaticString healingPercentProperty = SimulationObjectProperties.HealingPercent;
		if (allied)
		{
			healingProperty = SimulationObjectProperties.HealingAllied;
			healingPercentProperty = SimulationObjectProperties.HealingPercentAllied;
		}
		float healing = Mathf.Max(0f, ship.GetPropertyValue(healingProperty));
		// The percentage property is treated as a multiplier, with 1 meaning no bonus. With a
		// maximum of 200, health of 100, flat healing of 10 and a percentage of 1.2, the heal is
		// 10 + 0.2 × 200 = 50, giving 150, and the result is capped at the maximum.
		float healingPercent = Mathf.Max(0f, ship.GetPropertyValue(healingPercentProperty) - 1f);
		if (healing == 0f && healingPercent == 0f)
		{
			return;
		}
		healing += healingPercent * maxHealth;
		health = Mathf.Min(maxHealth, health + healing);
		ship.SetPropertyBaseValue((string)SimulationObjectProperties.Health, health);
		ship.RefreshLocalProperties(false);
	}

	/// <summary>
	/// When diplomacy changes, this empire stops its invasions of the other empire's systems if
	/// CanInvadeSystem now fails and the failure reason names a diplomatic condition.
	/// </summary>
	private void DepartmentOfForeignAffairs_DiplomaticStatusChanged(object sender, DepartmentOfForeignAffairs.DiplomaticStatusChangedEventArgs e)
	{
		foreach (global::StarSystem starSystem in this.Empire.Galaxy.StarSystems)
		{
			string failureReason;
			if (starSystem.Invader == this.Empire && e.OtherEmpire == starSystem.Empire && !this.CanInvadeSystem(starSystem, out failureReason) && failureReason.Contains("diplomaticCondition"))
			{
				starSystem.StopInvasion();
			}
		}
	}

	/// <summary>
	/// Works in place. Null slots are removed, and ships at zero health or below are destroyed and
	/// removed. Survivors are renumbered to their new positions and lose the "Zombie" tag. [A,
	/// null, deadB, C] becomes [A, C], with indices 0 and 1.
	/// </summary>
	private void CleanShips(List<Ship> ships)
	{
		List<Ship> validShips = new List<Ship>();
		for (int index = 0; index < ships.Count; index++)
		{
			if (ships[index] != null)
			{
				if (ships[index].GetPropertyValue(SimulationObjectProperties.Health) <= 0f)
				{
					// The dying ship's Index is set to its current position first, so DestroyShip
					// nulls the matching slot.
					ships[index].Index = index;
					this.DestroyShip(ships[index]);
					ships.RemoveAt(index);
					index--;
				}
				else
				{
					ships[index].Index = validShips.Count;
					validShips.Add(ships[index]);
					ships[index].Tags.RemoveTag("Zombie");
				}
			}
			else
			{
				ships.RemoveAt(index);
				index--;
			}
		}
	}

	/// <summary>
	/// Releases the ship's design reference and clears its slot in the owning fleet or hangar. The
	/// ship's Index must still point at that slot. Its simulation object is detached from the fleet
	/// or from the empire, and the owner's properties are refreshed.
	/// </summary>
	private void DestroyShip(Ship ship)
	{
		if (ship == null)
		{
			return;
		}
		if (ship.ShipDesign != null)
		{
			ship.ShipDesign.ReferenceCount--;
			ship.ShipDesign = null;
		}
		if (ship.Fleet != null)
		{
			ship.Fleet.Ships[ship.Index] = null;
			ship.Fleet.SimulationObject.RemoveObject(ship.SimulationObject);
			ship.Fleet.RefreshProperties(true);
			if (ship.Fleet.Orbit != null)
			{
				ship.Fleet.Orbit.UpdateOrbitingShipsCount();
			}
		}
		else if (ship.StarSystem != null)
		{
			if (this.hangarByStarSystemIndex.ContainsKey(ship.StarSystem.Index))
			{
				this.hangarByStarSystemIndex[ship.StarSystem.Index][ship.Index] = null;
			}
			this.Empire.SimulationObject.RemoveObject(ship.SimulationObject);
			this.Empire.RefreshLocalProperties(true);
		}
	}
}
