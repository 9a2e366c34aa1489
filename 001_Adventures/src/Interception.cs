/*
 * Keeps a garrison at one star system and sizes its wanted military power from attackable foreign
 * fleets in orbit. When the system's ownership or control is below a limit, it adds the empire's
 * average power per command point. Each Update adopts idle military-tagged fleets of the owner
 * that are in orbit, runs the base update and gathering steps, and turns hangar ships at the
 * system into fleets. It then either asks the DefenseZone for more power or sends surplus ships
 * back to the hangar. The DefenseZone receives requisitions, gets invasion fleets every update,
 * and gets every fleet list on Dispose in place of base disposal.
 */
using Cyrotor;
using System;
using System.Collections.Generic;

public class Interception : Garnison
{
    public const string InterceptionTag = "Interception";

    /// <summary>
    /// Prefix joined with each key name read in the constructor.
    /// </summary>
    private const string InterceptionRegistry = "/Game/AI/Ministers/MilitaryMinister/Interception/";

    /// <summary>
    /// Copied into every requisition request as DefensePercentAfterRequisition; the registry
    /// default is 0.
    /// </summary>
    private float defenseRatioAfterRequisition;

    /// <summary>
    /// Scales WantedMilitaryPower in UpdateShips and is copied onto each assigned fleet's agent as
    /// EnnemyThreatFactor.
    /// </summary>
    private float ennemyPowerFactor = 1.2f;
    /// <summary>
    /// Sets the upper bound of a requisition: a need of 100 gives RequisitionMax 120, while
    /// RequisitionMin is always 0.8 of the need, here 80.
    /// </summary>
    private float requisitionMaxFactor = 1.2f;
    /// <summary>
    /// In Update this is compared against the system's CurrentOwnership, and the next field against
    /// SystemControl.
    /// </summary>
    private float systemControlLimit = 0.8f;
    private float systemOwnershipLimit = 0.8f;

    /// <summary>
    /// The registry defaults passed here overwrite the field initializers, so the two limits and
    /// the defense ratio become 0 unless the personality registry sets them.
    /// </summary>
    public Interception(Empire owner, StarSystem interceptionDestination) : base(owner, InterceptionTag, interceptionDestination, false)
    {
        this.AtRalliementPointBehavior = FleetAgent.FleetBehaviors.Interception;
        this.ennemyPowerFactor = owner.PersonalityController.GetRegistryValue<float>(InterceptionRegistry + "EnnemyPowerFactor", 1.2f);
        this.requisitionMaxFactor = owner.PersonalityController.GetRegistryValue<float>(InterceptionRegistry + "RequisitionMaxFactor", 1.2f);
        this.defenseRatioAfterRequisition = owner.PersonalityController.GetRegistryValue<float>(InterceptionRegistry + "DefenseRatioAfterRequisition", 0f);
        this.systemControlLimit = owner.PersonalityController.GetRegistryValue<float>(InterceptionRegistry + "SystemControlLimit", 0f);
        this.systemOwnershipLimit = owner.PersonalityController.GetRegistryValue<float>(InterceptionRegistry + "SystemOwnershipLimit", 0f);
        this.Priority = owner.PersonalityController.GetRegistryValue<float>(InterceptionRegistry + "RequisitionPriority", 1.0f);
    }

    public override string Name
    {
        get
        {
            return InterceptionTag;
        }
    }
    /// <summary>
    /// Passed unchanged into each requisition request sent to the DefenseZone.
    /// </summary>
    public float Priority { get; set; }
    public DefenseZone DefenseZone { get; set; }

    public override void Update()
    {
        // Only logged; the steps that need the zone check for null themselves and are skipped.
        if (this.DefenseZone == null)
        {
            Diagnostics.LogWarning("[Interception] Update : Defense zone is null for interception : " + this.GarnisonRalliementPoint.LocalizedName);
        }
        base.Update();
        // Reset every update so the target is rebuilt from the current orbit, not accumulated
        // across turns.
        this.WantedMilitaryPower = 0.0f;
        // Sums the power of hangar ships earmarked for this garrison; UpdateHangar fills it by ref
        // before UpdateShips reads it, so that call order matters.
        float waitingMilitaryPower = 0.0f;
        for (int i = 0; i < this.GarnisonRalliementPoint.OrbitingFleets.Count; i++)
        {
            Fleet enemyFleet = this.GarnisonRalliementPoint.OrbitingFleets[i];
            // The loop variable holds every orbiting fleet, the owner's too; foreign fleets count
            // only when diplomacy allows attacking them at that orbit.
            if (enemyFleet.Empire != this.Owner && DiplomaticStatusDatatableElement.CanAttackFleet(this.Owner, enemyFleet.Empire, enemyFleet.Orbit))
            {
                this.WantedMilitaryPower += enemyFleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
            }
            if (enemyFleet.Empire == this.Owner)
            {
                // Owner fleets with no agent or no behavior and a Military tag are retagged with
                // this garrison's Tag, assigned, and added to both power totals.
                if (enemyFleet.FleetAgent == null || enemyFleet.FleetAgent.FleetBehavior == FleetAgent.FleetBehaviors.None)
                {
                    if (enemyFleet.Tags != null && enemyFleet.Tags.Contains("Military"))
                    {
                        enemyFleet.Tags.Clear();
                        enemyFleet.Tags.AddTag(this.Tag);
                        this.AssignFleet(enemyFleet);
                        this.OrbitingMilitaryPower += enemyFleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
                        this.OverallMilitaryPower += enemyFleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
                    }
                }
            }
        }
        // Adds a full-garrison target: empire power per command point times max command points.
        // Example: power 300, command points 10, max 4 gives 300 / 10 * 4 = 120 more.
        if (this.GarnisonRalliementPoint.CurrentOwnership < this.systemControlLimit || this.GarnisonRalliementPoint.SystemControl < this.systemOwnershipLimit)
        {
            if (this.Owner.DepartmentOfDefense.EmpireCommandPoints != 0.0f)
            {
                this.WantedMilitaryPower += (this.Owner.DepartmentOfDefense.EmpireMilitaryPower / this.Owner.DepartmentOfDefense.EmpireCommandPoints) * this.Owner.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
            }
            else
            {
                Diagnostics.LogWarning("[Interception] Update : The empire command point is equal to 0. The AI is really bad...");
                // This branch assigns instead of adding, so the sum of hostile fleets gathered
                // above is replaced.
                this.WantedMilitaryPower = this.Owner.DepartmentOfDefense.MilitaryPowerPerShip * this.Owner.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
            }
        }

        // Swarm empires lower the target by the depletion share: ratio 0.5 and multiplier 0.4 on a
        // target of 200 give 200 - 0.5 * 0.4 * 200 = 160.
        if (this.Owner.Player.Faction.Affinity == "AffinitySwarm")
        {
            float depletionMultiplier = this.Owner.PersonalityController.GetRegistryValue<float>("/Game/AI/Ministers/MilitaryMinister/DepletedSystemDefenseMalus", 0f);
            this.WantedMilitaryPower -= this.GarnisonRalliementPoint.GetDepletionRatio() * depletionMultiplier * this.WantedMilitaryPower;
        }

        this.UpdateGathering();
        this.OptimizeGathering();
        this.UpdateHangar(ref waitingMilitaryPower);
        this.UpdateShips(waitingMilitaryPower);

        // Invasion fleets are not kept here; they go straight to the defense zone once one is
        // set.
        if (this.DefenseZone != null)
        {
            this.ForwardToDefenseZone(this.invasionAtDestination);
            this.ForwardToDefenseZone(this.invasionGathering);
        }
    }

    /// <summary>
    /// With a zone, all four fleet lists move to it and base.Dispose is not called; without one,
    /// base disposal handles them.
    /// </summary>
    public override void Dispose()
    {
        if(this.DefenseZone != null)
        {
            this.ForwardToDefenseZone(this.gathering);
            this.ForwardToDefenseZone(this.atDestination);
            this.ForwardToDefenseZone(this.invasionGathering);
            this.ForwardToDefenseZone(this.invasionAtDestination);
        }
        else
        {
            base.Dispose();
        }
    }

    public override bool AssignFleet(Fleet fleet)
    {
        // The threat factor is set only when the base accepted the fleet, since an unassigned
        // fleet may lack a FleetAgent.
        bool assigned = base.AssignFleet(fleet);
        if (assigned)
        {
            fleet.FleetAgent.EnnemyThreatFactor = this.ennemyPowerFactor;
        }
        return assigned;
    }

    /// <summary>
    /// Consumes the list from the front, packing ships into fleets whose summed CommandPoint stays
    /// within the empire's MaxCommandPoint. Example: max 5 and ships costing 2, 2, 3 give an order
    /// for [2, 2] when adding 3 would make 7, then [3] at the end.
    /// </summary>
    private void CreateFleetFromHangarShips(List<Ship> ships, Tags tags)
    {
        List<Ship> list = new List<Ship>();
        float maxCommandPoint = this.Owner.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
        float fleetCumulatedCommandPoint = 0f;
        float currentShipCommandPoint = 0f;
        while (ships.Count > 0)
        {
            currentShipCommandPoint = ships[0].GetPropertyValue(SimulationObjectProperties.CommandPoint);
            if (fleetCumulatedCommandPoint + currentShipCommandPoint > maxCommandPoint)
            {
                this.Owner.DepartmentOfDefense.OrderCreateFleetFromHangar(tags.ToString(" "), this.GarnisonRalliementPoint, list.ToArray(), tags);
                fleetCumulatedCommandPoint = 0f;
                list.Clear();
            }
            fleetCumulatedCommandPoint += currentShipCommandPoint;
            // Each ship takes the fleet's tags, replacing whatever it had.
            ships[0].Tags.Clear();
            ships[0].Tags.AddTag(tags);
            list.Add(ships[0]);
            ships.RemoveAt(0);
        }
        // Orders the last partial fleet; an empty input list orders nothing.
        if (fleetCumulatedCommandPoint > 0f)
        {
            this.Owner.DepartmentOfDefense.OrderCreateFleetFromHangar(tags.ToString(" "), this.GarnisonRalliementPoint, list.ToArray(), tags);
            fleetCumulatedCommandPoint = 0f;
        }
    }

    /// <summary>
    /// Sorts the usable hangar ships at this system into invasion ships, free combat ships and
    /// ships already earmarked here. It then earmarks more until the target is met and creates
    /// fleets only once the garrison is covered.
    /// </summary>
    private void UpdateHangar(ref float waitingMilitaryPower)
    {
        Ship[] hangarShips = this.Owner.DepartmentOfDefense.GetHangarByStarSystem(this.GarnisonRalliementPoint.Index);
        if (hangarShips != null)
        {
            List<Ship> shipsForMilitaryFleet = new List<Ship>();
            List<Ship> shipsForInvasionFleet = new List<Ship>();
            List<Ship> shipsCreateFleet = new List<Ship>();

            for (int i = 0; i < hangarShips.Length; i++)
            {
                // Null and locked ships are left in the hangar untouched.
                if (hangarShips[i] == null || hangarShips[i].Locked)
                {
                    continue;
                }

                float shipMilitaryPower = hangarShips[i].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
                float shipInvasionPower = hangarShips[i].GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion);

                // Ships with neither kind of power are ignored.
                if (shipMilitaryPower == 0f && shipInvasionPower == 0f)
                {
                    continue;
                }

                Diagnostics.Assert(null != hangarShips[i].Tags);
                // Invasion-leaning ships: with invasionRatio 0.2, military 10 and invasion 60, 10
                // < 12, so the ship goes to the invasion list, still tagged Military.
                if (shipMilitaryPower < this.invasionRatio * shipInvasionPower)
                {
                    hangarShips[i].Tags.Clear();
                    hangarShips[i].Tags.AddTag("Military");
                    shipsForInvasionFleet.Add(hangarShips[i]);
                }
                else if (hangarShips[i].Tags.IsNullOrEmpty || hangarShips[i].Tags.Contains("Military"))
                {
                    // Untagged or Military-tagged ships are free for any use; ships tagged for
                    // some other owner fall through and are left alone.
                    hangarShips[i].Tags.Clear();
                    hangarShips[i].Tags.AddTag("Military");
                    shipsForMilitaryFleet.Add(hangarShips[i]);
                }
                else if (hangarShips[i].Tags.Contains(this.Tag))
                {
                    // Ships earmarked on an earlier update count as waiting power and go straight
                    // to fleet creation.
                    waitingMilitaryPower = waitingMilitaryPower + hangarShips[i].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
                    shipsCreateFleet.Add(hangarShips[i]);
                }
            }

            if (shipsForMilitaryFleet.Count > 0)
            {
                // Sorts by ascending invasion power, then descending military power, so the
                // strongest pure combat ships are earmarked first.
                shipsForMilitaryFleet.Sort((left, right) =>
                {
                    int comp = left.GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion).CompareTo(right.GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion));
                    if (comp == 0)
                    {
                        comp = -left.GetPropertyValue(SimulationObjectProperties.MilitaryPower).CompareTo(right.GetPropertyValue(SimulationObjectProperties.MilitaryPower));
                    }
                    return comp;
                });
                if (this.WantedMilitaryPower > this.OverallMilitaryPower + waitingMilitaryPower)
                {
                    int i = 0;
                    // Removing an earmarked ship shifts the next one into slot i, so i advances
                    // only when a ship is skipped.
                    while (this.WantedMilitaryPower > this.OverallMilitaryPower + waitingMilitaryPower && shipsForMilitaryFleet.Count > i)
                    {
                        float shipMilitaryPower = shipsForMilitaryFleet[i].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
                        float shipInvasionPower = shipsForMilitaryFleet[i].GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion);
                        if (shipMilitaryPower < this.invasionRatio * shipInvasionPower)
                        {
                            i++;
                        }
                        else
                        {
                            waitingMilitaryPower = waitingMilitaryPower + shipMilitaryPower;
                            shipsForMilitaryFleet[i].Tags.Clear();
                            shipsForMilitaryFleet[i].Tags.AddTag(this.Tag);
                            shipsCreateFleet.Add(shipsForMilitaryFleet[i]);
                            shipsForMilitaryFleet.RemoveAt(i);
                        }
                    }
                }
            }

            // Until orbiting plus waiting power covers the target, earmarked ships stay in the
            // hangar with this Tag and are counted again next update through the earmarked branch.
            if (shipsCreateFleet.Count > 0 && this.WantedMilitaryPower <= this.OrbitingMilitaryPower + waitingMilitaryPower)
            {
                CreateFleetFromHangarShips(shipsCreateFleet, this.Tag);
            }

            // Once the garrison is covered and its waiting power matches the zone's enemy power,
            // the leftover combat and invasion ships become fleets tagged for the DefenseZone.
            if (this.WantedMilitaryPower <= this.OrbitingMilitaryPower + waitingMilitaryPower && this.DefenseZone != null && waitingMilitaryPower >= this.DefenseZone.EnnemyMilitaryPower)
            {
                if (shipsForMilitaryFleet.Count > 0)
                {
                    CreateFleetFromHangarShips(shipsForMilitaryFleet, this.DefenseZone.Tag);
                }
                if (shipsForInvasionFleet.Count > 0)
                {
                    CreateFleetFromHangarShips(shipsForInvasionFleet, this.DefenseZone.Tag);
                }
            }
        }
    }

    /// <summary>
    /// Compares the threat-scaled target with held plus waiting power: a deficit becomes a
    /// requisition to the DefenseZone; otherwise ships from fleets at the destination go back to
    /// the hangar.
    /// </summary>
    private void UpdateShips(float waitingMilitaryPower)
    {
        // Example: target 100 and factor 1.2 give 120; with 90 held the need is 30, so the
        // requisition asks for 24 to 36.
        float wantedMilitaryPower = this.WantedMilitaryPower * this.ennemyPowerFactor;
        float currentMilitaryPower = this.OverallMilitaryPower + waitingMilitaryPower;
        if (this.DefenseZone != null && wantedMilitaryPower > currentMilitaryPower)
        {
            float militaryPowerNeeded = wantedMilitaryPower - currentMilitaryPower;
            DefenseZone.RequisitionRequest requisitionRequest = new DefenseZone.RequisitionRequest();
            requisitionRequest.DefensePercentAfterRequisition = this.defenseRatioAfterRequisition;
            requisitionRequest.Priority = this.Priority;
            requisitionRequest.RequisitionMax = this.requisitionMaxFactor * militaryPowerNeeded;
            requisitionRequest.RequisitionMin = militaryPowerNeeded * 0.8f;
            requisitionRequest.RequisitionGarnision = this;
            this.DefenseZone.AddRequisitionRequest(requisitionRequest);
        }
        else
        {
            // This branch also runs with a deficit when DefenseZone is null, and then the surplus
            // starts negative.
            float militaryPowerNeeded = currentMilitaryPower - wantedMilitaryPower;
            List<Ship> shipsToTransfer = new List<Ship>();
            List<Ship> availableShips = new List<Ship>();
            int idOrbited = 0;
            while (this.atDestination.Count > idOrbited)
            {
                Fleet item = this.atDestination[idOrbited];
                // Fleets without ships or already used this turn are skipped; a fleet is marked
                // used after a transfer so it is not stripped twice.
                if (item.Ships == null || item.FleetAgent.AIAlreadyUseIt)
                {
                    idOrbited++;
                }
                else
                {
                    availableShips.AddRange(item.Ships);
                    // Each fleet's ships are sorted with Ship.CompareByMilitaryPower before
                    // walking them; null and locked ships are removed in place, with i stepped
                    // back.
                    availableShips.Sort(Ship.CompareByMilitaryPower);
                    for (int i = 0; i < availableShips.Count; i++)
                    {
                        if (availableShips[i] == null || availableShips[i].Locked)
                        {
                            availableShips.RemoveAt(i);
                            i--;
                        }
                        else
                        {
                            float shipMilitaryPower = availableShips[i].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
                            float shipInvasionPower = availableShips[i].GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion);
                            militaryPowerNeeded -= shipMilitaryPower;
                            // Each ship's power comes off the surplus; the walk stops at the first
                            // combat-leaning ship once the remaining surplus is below the target.
                            // Example: surplus 50 and target 120 stop at the first combat ship,
                            // having moved only invasion-leaning ships before it.
                            if (militaryPowerNeeded < wantedMilitaryPower && shipMilitaryPower > this.invasionRatio * shipInvasionPower)
                            {
                                break;
                            }
                            shipsToTransfer.Add(availableShips[i]);
                            if (availableShips[i].Tags != null)
                            {
                                // Cleared tags let UpdateHangar later treat these ships as free
                                // combat ships.
                                availableShips[i].Tags.Clear();
                            }
                        }
                    }
                    if (shipsToTransfer.Count > 0)
                    {
                        this.Owner.DepartmentOfDefense.OrderTransferFromFleetToHangar(item, shipsToTransfer.ToArray());
                        item.FleetAgent.AIAlreadyUseIt = true;
                        shipsToTransfer.Clear();
                    }
                    availableShips.Clear();
                    idOrbited++;
                }
            }
        }
    }

    /// <summary>
    /// Always takes index 0, so the loop needs UnAssignFleet to remove the fleet from the given
    /// list.
    /// </summary>
    private void ForwardToDefenseZone(List<Fleet> fleets)
    {
        while (fleets.Count > 0)
        {
            Fleet fleet = fleets[0];
            this.UnAssignFleet(fleet);
            fleet.Tags.Clear();
            fleet.Tags.AddTag(this.DefenseZone.Tag);
            this.DefenseZone.AssignFleet(fleet);
        }
    }
}
