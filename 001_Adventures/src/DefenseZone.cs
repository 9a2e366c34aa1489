/*
 * Runs a defense group for an empire around a center star system, as a Garnison that also owns
 * child interceptions, commandos and attacks. Fleets tagged for interception or commando are
 * offered to matching children first, and otherwise the base garnison takes them. Update refreshes
 * the children, adds up their unmet power into WantedMilitaryPower and NeededMilitaryPower,
 * disposes commandos the zone cannot support, and adds a colonization reserve before gathering
 * runs. Requisition requests are queued in priority order and served by UpdateRequisition, which
 * splits ships off fleets at the rally point. ReadInnerXml and WriteXml save and load the three
 * child lists.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;

public class DefenseZone : Garnison
{
    public const string DefenseZoneTag = "Defense";
    public const string InterceptionTag = "Interception";

    /// <summary>
    /// Each attack is handed to the new zone by ForwardDefenseZone, and the list is then emptied.
    /// </summary>
    private List<Attack> attacks = new List<Attack>();
    private List<Interception> interceptions = new List<Interception>();
    private List<Commando> commandos = new List<Commando>();

    /// <summary>
    /// Interceptions are attached through AddInterception, so each one is first detached from any
    /// zone it belonged to before.
    /// </summary>
    public DefenseZone(Empire owner, StarSystem center, List<Interception> interceptions, float threat)
        : base(owner, DefenseZoneTag, center, true)
    {
        AtRalliementPointBehavior = FleetAgent.FleetBehaviors.Defense;
        if (interceptions != null)
        {
            for (var i = 0; i < interceptions.Count; i++)
            {
                AddInterception(interceptions[i]);
            }
        }
        Threat = threat;
    }

    public List<Attack> Attacks
    {
        get { return attacks; }
    }

    public List<Commando> Commandos
    {
        get { return commandos; }
    }

    /// <summary>
    /// Set in Update from the interception whose rally point equals this zone's, minus orbiting
    /// power. If no interception matches, the previous value stays.
    /// </summary>
    public float EnnemyMilitaryPower
    {
        get;
        private set;
    }

    public List<Interception> Interceptions
    {
        get { return interceptions; }
    }
    public override string Name
    {
        get
        {
            return "DefenseZone";
        }
    }

    /// <summary>
    /// Recomputed in each Update and clamped to zero or more. UpdateRequisition also uses it as the
    /// power the zone must keep.
    /// </summary>
    public float NeededMilitaryPower
    {
        get;
        private set;
    }

    public bool NeedInterception
    {
        get;
        set;
    }

    public float Threat
    {
        get;
        set;
    }

    public bool IsAtWars
    {
        get;
        set;
    }
    
    /// <summary>
    /// Update copies this into every commando and attack, and uses it to size the colonization
    /// reserve.
    /// </summary>
    public float MPPerCP
    {
        get;
        set;
    }
    
    public float IPPerCP
    {
        get;
        set;
    }

    /// <summary>
    /// An interception is listed in at most one zone, because it is removed from its previous zone
    /// first. Re-adding an interception already in this zone moves it to the end of the list. Null
    /// is logged and ignored.
    /// </summary>
    public void AddInterception(Interception interception)
    {
        if (interception == null)
        {
            Diagnostics.LogWarning("[DefenseZone] AddInterception : interception is null");
            return;
        }
        if (interception.DefenseZone != null)
        {
            interception.DefenseZone.RemoveInterception(interception);
        }
        interceptions.Add(interception);
        interception.DefenseZone = this;
    }

    /// <summary>
    /// Interception children are tried, then commando children, and the first one to accept the
    /// fleet wins. If none accepts, the base garnison takes it, and on success the fleet agent's
    /// threat factor is reset to 1.
    /// </summary>
    public override bool AssignFleet(Fleet fleet)
    {
        if (fleet.Tags.Contains(InterceptionTag))
        {
            for (var i = 0; i < interceptions.Count; i++)
            {
                if (interceptions[i].AssignFleet(fleet))
                {
                    return true;
                }
            }
        }
        if (fleet.Tags.Contains("Commando"))
        {
            for (int i = 0; i < commandos.Count; i++)
            {
                if (commandos[i].AssignFleet(fleet))
                {
                    return true;
                }
            }
        }
        var result = base.AssignFleet(fleet);
        if (result)
        {
            fleet.FleetAgent.EnnemyThreatFactor = 1f;
        }
        return result;
    }

    /// <summary>
    /// Back references are cleared before the list, so no interception keeps pointing at this zone.
    /// </summary>
    public void ClearInterceptions()
    {
        for (var i = 0; i < interceptions.Count; i++)
        {
            interceptions[i].DefenseZone = null;
        }
        interceptions.Clear();
    }

    public override void Dispose()
    {
        base.Dispose();
        ClearInterceptions();
    }
    
    /// <summary>
    /// Moves every fleet in the four gathering and destination lists to newDefenseZone. Each fleet
    /// is released, its agent and tags cleared, retagged with the new zone's tag, and assigned
    /// there. Gathering fleets are also renamed with " to " and the new rally point index.
    /// </summary>
    public void ForwardDefenseZone(DefenseZone newDefenseZone)
    {
        for (var i = 0; i < gathering.Count; i++)
        {
            ReleaseFleet(gathering[i]);
            gathering[i].FleetAgent = null;
            gathering[i].Tags.Clear();
            gathering[i].Tags.AddTag(newDefenseZone.Tag);
            gathering[i].Name += " to " + newDefenseZone.GarnisonRalliementPoint.Index;
            Owner.DepartmentOfDefense.OrderRenameFleet(gathering[i], gathering[i].Name);
            newDefenseZone.AssignFleet(gathering[i]);
        }
        for (var i = 0; i < atDestination.Count; i++)
        {
            ReleaseFleet(atDestination[i]);
            atDestination[i].FleetAgent = null;
            atDestination[i].Tags.Clear();
            atDestination[i].Tags.AddTag(newDefenseZone.Tag);
            newDefenseZone.AssignFleet(atDestination[i]);
        }
        for (var i = 0; i < invasionGathering.Count; i++)
        {
            ReleaseFleet(invasionGathering[i]);
            invasionGathering[i].FleetAgent = null;
            invasionGathering[i].Tags.Clear();
            invasionGathering[i].Tags.AddTag(newDefenseZone.Tag);
            invasionGathering[i].Name += " to " + newDefenseZone.GarnisonRalliementPoint.Index;
            Owner.DepartmentOfDefense.OrderRenameFleet(invasionGathering[i], invasionGathering[i].Name);
            newDefenseZone.AssignFleet(invasionGathering[i]);
        }
        for (var i = 0; i < invasionAtDestination.Count; i++)
        {
            ReleaseFleet(invasionAtDestination[i]);
            invasionAtDestination[i].FleetAgent = null;
            invasionAtDestination[i].Tags.Clear();
            invasionAtDestination[i].Tags.AddTag(newDefenseZone.Tag);
            newDefenseZone.AssignFleet(invasionAtDestination[i]);
        }

        // Attacks are pointed at the new zone, and all local lists are then cleared so this zone
        // keeps no reference to the moved fleets.
        for (var i = 0; i < attacks.Count; i++)
        {
            attacks[i].ChangeDefenseZone(newDefenseZone);
        }
        attacks.Clear();

        gathering.Clear();
        atDestination.Clear();
        invasionAtDestination.Clear();
        invasionGathering.Clear();
    }

    /// <summary>
    /// Interceptions are refreshed after the base fleets; commandos are not refreshed here.
    /// </summary>
    public override void RefreshFleets()
    {
        base.RefreshFleets();
        for (var i = 0; i < interceptions.Count; i++)
        {
            interceptions[i].RefreshFleets();
        }
    }

    /// <summary>
    /// No null check, unlike AddInterception.
    /// </summary>
    public void RemoveInterception(Interception interception)
    {
        interceptions.Remove(interception);
        interception.DefenseZone = null;
    }

    /// <summary>
    /// Only interception children are asked before the base; commando fleets go straight to the
    /// base.
    /// </summary>
    public override bool UnAssignFleet(Fleet fleet)
    {
        if (fleet.Tags.Contains(InterceptionTag))
        {
            for (var i = 0; i < interceptions.Count; i++)
            {
                if (interceptions[i].UnAssignFleet(fleet))
                {
                    return true;
                }
            }
        }
        return base.UnAssignFleet(fleet);
    }
    
    public override void Update()
    {
        base.Update();

        // availablePower starts at the zone's own power and grows with the surplus of
        // interceptions and of disposed commandos.
        var availablePower = OverallMilitaryPower;
        NeedInterception = false;
        NeededMilitaryPower = 0;
        WantedInvasionPower = 0;
        WantedMilitaryPower = 0;
        for (var i = 0; i < interceptions.Count; i++)
        {
            interceptions[i].Update();
            WantedMilitaryPower += interceptions[i].WantedMilitaryPower;
            if (interceptions[i].GarnisonRalliementPoint == GarnisonRalliementPoint)
            {
                EnnemyMilitaryPower = interceptions[i].WantedMilitaryPower;
                EnnemyMilitaryPower -= OrbitingMilitaryPower;
            }
            // Example: wanted 100 and overall 60 sets NeedInterception and adds 40 to
            // NeededMilitaryPower, while wanted 50 and overall 80 adds 30 to availablePower.
            if (interceptions[i].WantedMilitaryPower > interceptions[i].OverallMilitaryPower)
            {
                NeedInterception = true;
                NeededMilitaryPower += interceptions[i].WantedMilitaryPower - interceptions[i].OverallMilitaryPower;
            }
            else
            {
                availablePower += interceptions[i].OverallMilitaryPower - interceptions[i].WantedMilitaryPower;
            }
        }

        var potentialMilitaryPower = 0f;
        // The loop runs backwards so a commando can be disposed without skipping the next index.
        for (var i = commandos.Count - 1; i >= 0; i--)
        {
            commandos[i].MPPerCP = MPPerCP;
            commandos[i].IPPerCP = IPPerCP;
            commandos[i].Update();
            // A commando is dropped when its target system already belongs to the owner, when
            // interceptions need more than the zone can spare, or when it wants negative power.
            // Its power is then counted as available again.
            if (commandos[i].GarnisonRalliementPoint.Empire == Owner || NeededMilitaryPower > availablePower || commandos[i].WantedMilitaryPower < 0)
            {
                availablePower += commandos[i].OverallMilitaryPower;
                commandos[i].Dispose();
            }
            else
            {
                if (commandos[i].WantedMilitaryPower > commandos[i].OverallMilitaryPower)
                {
                    WantedMilitaryPower += commandos[i].WantedMilitaryPower - commandos[i].OverallMilitaryPower;
                    if (commandos[i].CurrentState == FleetAgent.FleetBehaviors.AtRalliementPoint)
                    {
                        // potentialMilitaryPower is overwritten, not summed, so only one idle
                        // group's power is counted.
                        potentialMilitaryPower = commandos[i].OverallMilitaryPower;
                    }
                }

                if (commandos[i].WantedInvasionPower > commandos[i].OverallInvasionMilitaryPower)
                {
                    WantedInvasionPower += commandos[i].WantedInvasionPower - commandos[i].OverallInvasionMilitaryPower;
                }
            }
        }

        // Sorted by descending priority. The reverse loop visits the highest priority last, so an
        // idle attack overrides any commando value in potentialMilitaryPower, and among idle
        // attacks the highest priority one is kept.
        attacks.Sort((left, right) => -1 * left.Priority.CompareTo(right.Priority));
        for (var i = attacks.Count-1; i >= 0; i--)
        {
            attacks[i].MPPerCP = MPPerCP;
            attacks[i].IPPerCP = IPPerCP;
            if (attacks[i].CurrentState == FleetAgent.FleetBehaviors.AtRalliementPoint)
            {
                potentialMilitaryPower = attacks[i].OverallMilitaryPower;
            }
            if (attacks[i].WantedMilitaryPower > attacks[i].OverallMilitaryPower)
            {
                WantedMilitaryPower += attacks[i].WantedMilitaryPower - attacks[i].OverallMilitaryPower;
            }
            if (attacks[i].WantedInvasionPower > attacks[i].OverallInvasionMilitaryPower)
            {
                WantedInvasionPower += attacks[i].WantedInvasionPower - attacks[i].OverallInvasionMilitaryPower;
            }
        }
        
        var maxCP = Owner.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
        // Reserve kept for colonization. Example: MPPerCP 10 and max command points 8 give 40, and
        // when not at war with ColonizationPercent 0.5 that becomes 20.
        var colonizationPower = (MPPerCP * maxCP) / 2;
        if (!IsAtWars)
        {
            colonizationPower *= Owner.Galaxy.ColonizationPercent;
        }
        NeededMilitaryPower += colonizationPower;
        
        // Power the zone already has, plus one idle group, is subtracted. Example: needed 60,
        // overall 30 and potential 20 leave 10; needed 40 leaves 0.
        NeededMilitaryPower = Mathf.Max(0, NeededMilitaryPower - OverallMilitaryPower - potentialMilitaryPower);

        // Gathering runs only after the wanted and needed totals are final.
        WantedMilitaryPower += NeededMilitaryPower;
        UpdateGathering();
        OptimizeGathering();
    }


    /// <summary>
    /// Priority orders requests in descending order, SecondPriority breaks ties in descending
    /// order, and RequisitionMin breaks remaining ties in ascending order.
    /// DefensePercentAfterRequisition is the share of wanted power the zone keeps. Invasion selects
    /// the queue.
    /// </summary>
    public class RequisitionRequest
    {
        public float Priority { get; set; }
        public float SecondPriority { get; set; }
        public float DefensePercentAfterRequisition { get; set; }
        public float RequisitionMin { get; set; }
        public float RequisitionMax { get; set; }
        public Garnison RequisitionGarnision { get; set; }
        public bool Invasion { get; set; }
    }

    /// <summary>
    /// Kept sorted by AddRequisitionRequest and emptied by each UpdateRequisition pass that
    /// processes them.
    /// </summary>
    private List<RequisitionRequest> requisition = new List<RequisitionRequest>();
    private List<RequisitionRequest> invasionRequisition = new List<RequisitionRequest>();

    public void AddRequisitionRequest(RequisitionRequest request)
    {
        if (request.Invasion)
        {
            // The comparer puts higher Priority first, then higher SecondPriority, then lower
            // RequisitionMin. Following List.BinarySearch convention, a negative result is
            // complemented into the insertion point; an equal match inserts at its position.
            int index = invasionRequisition.BinarySearchForMatch(match => {
                var ret = -1 * request.Priority.CompareTo(match.Priority);
                if(ret == 0) {
                    ret = -1 * request.SecondPriority.CompareTo(match.SecondPriority);
                    if(ret == 0) {
                        ret = request.RequisitionMin.CompareTo(match.RequisitionMin);
                    }
                }
                return ret;
            });
            if(index < 0) {
                index = ~index;
            }
            invasionRequisition.Insert(index, request);
        }
        else
        {
            int index = requisition.BinarySearchForMatch(match => {
                var ret = -1 * request.Priority.CompareTo(match.Priority);
                if(ret == 0) {
                    ret = -1 * request.SecondPriority.CompareTo(match.SecondPriority);
                    if(ret == 0) {
                        ret = request.RequisitionMin.CompareTo(match.RequisitionMin);
                    }
                }
                return ret;
            });
            if(index < 0) {
                index = ~index;
            }
            requisition.Insert(index, request);
        }
    }

    private bool HonorRequisition(RequisitionRequest request, List<Fleet> availableFleets, List<Ship> availableShips, StaticString powerProperty, StaticString otherPowerProperty, float otherPowerPropertyFactor, float wantedPower, float overallPower)
    {
        // Power that may leave the zone. Example: overall 100, percent 0.5 and wanted 120 give 40;
        // a RequisitionMin of 50 refuses the request, while a RequisitionMax of 30 caps remaining
        // at 30.
        var requisitionAuthorization = overallPower - request.DefensePercentAfterRequisition * wantedPower;
        if (requisitionAuthorization < request.RequisitionMin)
        {
            return false;
        }
        var remaining = Mathf.Min(requisitionAuthorization, request.RequisitionMax);
        var moveFromFleet = new List<Ship>();
        Fleet sourceFleet = null;
        while (remaining > 0 && (availableFleets.Count > 0 || availableShips.Count > 0))
        {
            // When no leftover ships remain, the next fleet is opened. Ships whose requested power
            // does not exceed the other power times the factor are filtered out, for example
            // military requests skip ships that are mainly invasion ships.
            if (availableShips.Count == 0)
            {
                sourceFleet = availableFleets[0];
                availableShips.AddRange(sourceFleet.Ships);
                availableShips.RemoveAll(match => match == null || match.GetPropertyValue(powerProperty) <= match.GetPropertyValue(otherPowerProperty) * otherPowerPropertyFactor);
                availableFleets.RemoveAt(0);
            }
            else
            {
                // Leftover ships from an earlier request keep their own fleet as source.
                sourceFleet = availableShips[0].Fleet;
            }
            var maxCP = Owner.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
            var fleetCpMoved = 0f;
            // initialCount tracks usable ships, so the whole-fleet transfer below can be detected.
            var initialCount = availableShips.Count;
            for (int i = 0; i < availableShips.Count; i++)
            {
                // Null or locked ships are dropped and also removed from initialCount, so a fleet
                // whose other ships are all taken still counts as fully moved.
                if (availableShips[i] == null || availableShips[i].Locked)
                {
                    availableShips.RemoveAt(i);
                    i--;
                    initialCount--;
                    continue;
                }
                var shipPower = availableShips[i].GetPropertyValue(powerProperty);
                fleetCpMoved += availableShips[i].GetPropertyValue(SimulationObjectProperties.CommandPoint);
                
                // When the command points of the collected ships pass the owner's maximum, the
                // ships collected so far are split off into their own fleet. The ship that caused
                // the overflow starts the next batch.
                if (fleetCpMoved > maxCP)
                {
                    Owner.DepartmentOfDefense.OrderCreateFleetFromFleet(request.RequisitionGarnision.Tag.ToString(" "), sourceFleet, moveFromFleet.ToArray(), request.RequisitionGarnision.Tag);
                    moveFromFleet.Clear();
                    fleetCpMoved -= maxCP;
                }
                remaining -= shipPower;
                moveFromFleet.Add(availableShips[i]);
                availableShips.RemoveAt(i);
                i--;
                if (0 >= remaining)
                {
                    break;
                }                
            }
            if (moveFromFleet.Count > 0)
            {
                // When every usable ship was taken, the fleet itself is moved to the requesting
                // garnison instead of being split.
                if (moveFromFleet.Count == initialCount)
                {
                    UnAssignFleet(sourceFleet);
                    sourceFleet.Tags.Clear();
                    sourceFleet.Tags.AddTag(request.RequisitionGarnision.Tag);
                    request.RequisitionGarnision.AssignFleet(sourceFleet);
                }
                else
                {
                    Owner.DepartmentOfDefense.OrderCreateFleetFromFleet(request.RequisitionGarnision.Tag.ToString(" "), sourceFleet, moveFromFleet.ToArray(), request.RequisitionGarnision.Tag);
                }
                moveFromFleet.Clear();
            }
        }
        // True only when the request's power was fully delivered.
        return 0 >= remaining;
    }

    /// <summary>
    /// Works on a copy with locked fleets removed, so the garnison's own list is not changed. Ships
    /// left over from one request stay available to the next.
    /// </summary>
    private void UpdateRequisition(List<Fleet> fleets, List<RequisitionRequest> requisitions, StaticString powerProperty, StaticString otherPowerProperty, float otherPowerPropertyFactor, float wantedPower, float overallPower)
    {
        var availableFleets = new List<Fleet>(fleets);
        for (int i = 0; i < availableFleets.Count; i++)
        {
            if (availableFleets[i].Locked)
            {
                availableFleets.RemoveAt(i);
                i--;
            }
        }
        var availableShips = new List<Ship>();
        var honored = true;
        var lastHonored = -1f;

        for (int i = 0; i < requisitions.Count; i++)
        {
            // After a failed request, remaining requests of the same priority are still tried, and
            // the first lower one stops the pass.
            if (!honored)
            {
                if (requisitions[i].Priority < lastHonored)
                {
                    break;
                }
            }
            honored = HonorRequisition(requisitions[i], availableFleets, availableShips, powerProperty, otherPowerProperty, otherPowerPropertyFactor, wantedPower, overallPower);
            lastHonored = requisitions[i].Priority;
            if (availableShips.Count == 0 && availableFleets.Count == 0)
            {
                break;
            }
        }
        // Every request is dropped after the pass, whether it was served or not.
        requisitions.Clear();
    }
    public void UpdateRequisition()
    {
        if (requisition.Count > 0)
        {
            // Military requests draw from fleets at the rally point and must leave
            // NeededMilitaryPower scaled by the request's percent. Ships are filtered against
            // invasion power times invasionRatio.
            UpdateRequisition(atDestination, requisition, SimulationObjectProperties.MilitaryPower, SimulationObjectProperties.MilitaryPowerInvasion, invasionRatio, NeededMilitaryPower, OverallMilitaryPower);
        }

        if (invasionRequisition.Count > 0)
        {
            // Invasion requests pass 0 as wanted power, so all invasion power can be authorized.
            UpdateRequisition(invasionAtDestination, invasionRequisition, SimulationObjectProperties.MilitaryPowerInvasion, SimulationObjectProperties.MilitaryPower, invasionRatio, 0, OverallInvasionMilitaryPower);
        }
    }

    /// <summary>
    /// Interceptions and commandos are ticked after the base; attacks are not ticked here.
    /// </summary>
    public override void Tick()
    {
        base.Tick();
        for (int i = 0; i < interceptions.Count; i++)
        {
            interceptions[i].Tick();
        }

        for (int i = 0; i < commandos.Count; i++)
        {
            commandos[i].Tick();
        }
    }

    protected override bool ReadInnerXml(System.Xml.XmlReader reader)
    {
        // Attack elements are read until the end element. This branch returns through the final
        // return true.
        if (reader.Name == "Attacks")
        {
            if (!reader.IsEmptyElement)
            {
                reader.ReadStartElement();
                reader.MoveToContent();
                // Child elements of other names are skipped by ReadToNextSibling.
                while (reader.NodeType == System.Xml.XmlNodeType.Element && (reader.Name == "Attack" || reader.ReadToNextSibling("Attack")))
                {
                    var attack = new Attack(Owner, this, null, false);
                    attack.ReadXml(reader);
                    attacks.Add(attack);
                }
                reader.ReadEndElement();
            }
            else
            {
                reader.Skip();
            }
        }
        else if (reader.Name == "Interceptions")
        {
            reader.MoveToContent();
            if (!reader.IsEmptyElement)
            {
                reader.ReadStartElement("Interceptions");
                reader.MoveToContent();

                while (reader.NodeType == System.Xml.XmlNodeType.Element && (reader.Name == InterceptionTag || reader.ReadToNextSibling(InterceptionTag)))
                {
                    // Created without a zone; AddInterception sets its back reference to this
                    // zone.
                    var interception = new Interception(Owner, null);
                    interception.ReadXml(reader);
                    AddInterception(interception);
                    reader.MoveToContent();
                }
                reader.ReadEndElement();
            }
            else
            {
                reader.Skip();
            }
            return true;
        }
        else if  (reader.Name == "Commandos")
        {
            reader.MoveToContent();
            if (!reader.IsEmptyElement)
            {
                reader.ReadStartElement("Commandos");
                reader.MoveToContent();

                while (reader.NodeType == System.Xml.XmlNodeType.Element && (reader.Name == "Commando" || reader.ReadToNextSibling("Commando")))
                {
                    // The commando is listed before it reads its content.
                    var commando = new Commando(Owner, this, null);
                    commandos.Add(commando);
                    commando.ReadXml(reader);
                    reader.MoveToContent();
                }
                reader.ReadEndElement();
            }
            else
            {
                reader.Skip();
            }
            return true;
        }
        else
        {
            // Elements with other names are read by the base.
            return base.ReadInnerXml(reader);
        }
        return true;
    }

    protected override void WriteXml(System.Xml.XmlWriter writer)
    {
        // Each list is written even when empty, and the reader skips empty elements. Child lists
        // come before the base content.
        writer.WriteStartElement("Interceptions");
        for (int i = 0; i < interceptions.Count; i++)
        {
            interceptions[i].WriteOuterXml(writer, null);
        }
        writer.WriteEndElement();

        writer.WriteStartElement("Attacks");
        for (int i = 0; i < attacks.Count; i++)
        {
            attacks[i].WriteOuterXml(writer, null);
        }
        writer.WriteEndElement();

        writer.WriteStartElement("Commandos");
        for (int i = 0; i < commandos.Count; i++)
        {
            commandos[i].WriteOuterXml(writer, null);
        }
        writer.WriteEndElement();
        base.WriteXml(writer);
    }
}
