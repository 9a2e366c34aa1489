/*
 * Decides how much combat and invasion shipbuilding the AI empire requests on each production
 * pass. ShipProductionNeed writes default AIContext modifiers and rebuilds the combat and invasion
 * design lists through ParseShipDesigns, which also sets mpPerCP and ipPerCP. It sums needs over
 * the defense zones against a target from command points and the strongest human rival. BuildShips
 * picks production and science modifiers from war state and approval. CreateShipRequest posts
 * randomly chosen designs as one MilitaryShipNeedAlert message.
 */
using System;
using System.Collections.Generic;
using Cyrotor;
using UnityEngine;

public class MilitaryMinister_Xp1 : MilitaryMinister
{
    /// <summary>
    /// Both design lists are cleared and refilled by ParseShipDesigns on every production pass.
    /// </summary>
    private List<ShipDesign> invasionShipDesign = new List<ShipDesign>();
    private List<ShipDesign> militaryShipDesign = new List<ShipDesign>();
    /// <summary>
    /// A design with invasion power above this share of its military power is classed as an
    /// invasion design; refreshed from the registry.
    /// </summary>
    private float invasionRatio = 0.2f;

    public MilitaryMinister_Xp1(AI_Master parent) : base(parent)
    {
    }

    public override void RefreshRegistryValues()
    {
        base.RefreshRegistryValues();
        this.invasionRatio = this.Empire.PersonalityController.GetRegistryValue<float>("/Game/AI/Ministers/MilitaryMinister/InvasionRatio/Default", 0.2f);
    }

    protected override void ShipProductionNeed()
    {
        // Defaults are written first, so every early return leaves the context at its default
        // values.
        this.Parent.AIContext["MilitaryProductionPercent"] = this.MilitaryProductionPercentDefault;
        this.Parent.AIContext["Military"] = this.militaryScienceBonusDefault;
        this.Parent.AIContext["Invasion"] = this.invasionScienceBonusDefault;

        this.invasionShipDesign.Clear();
        this.militaryShipDesign.Clear();
        this.ParseShipDesigns();

        if (this.invasionShipDesign.Count + this.militaryShipDesign.Count == 0)
        {
            return;
        }

        // find the highest military power among human empires
        float highestMp = 0f;
        // Only other human empires that are still alive count; with none, highestMp stays 0 and
        // only the command-point target applies.
        for (int i = 0; i < this.Empire.Galaxy.Empires.Length; i++)
        {
            if (i == this.Empire.Index || this.Empire.Galaxy.Empires[i].EmpirePlayerType != global::Empire.PlayerType.Human || this.Empire.Galaxy.Empires[i].IsEliminated)
            {
                continue;
            }

            if (highestMp < this.Empire.Galaxy.Empires[i].DepartmentOfDefense.EmpireMilitaryPower)
            {
                highestMp = this.Empire.Galaxy.Empires[i].DepartmentOfDefense.EmpireMilitaryPower;
            }
        }

        float empireCommandPoints = this.Empire.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
        // A fractional colony count: ColonizationPercent times the owned star systems.
        float numberOfColonies = this.Empire.Galaxy.ColonizationPercent * this.Empire.DepartmentOfTheInterior.StarSystems.Count;
        // Example: max command points 10, size factor 0.5, 4 colonies and mpPerCP 3 give 10 * 0.5
        // * 4 * 3 = 60.
        float targetMpFromCp = empireCommandPoints * this.shipProductionFleetSizeFactor * numberOfColonies * this.mpPerCP;
        float wantedMilitaryPower = 0.0f;
        float wantedInvasionMilitaryPower = 0.0f;

        float neededMP = 0f;
        float availableMP = 0f;
        for (int j = 0; j < this.defenseZones.Count; j++)
        {
            neededMP += this.defenseZones[j].NeededMilitaryPower;
            availableMP += this.defenseZones[j].OrbitingMilitaryPower;
            availableMP += this.defenseZones[j].GatheringMilitaryPower;
            wantedMilitaryPower += this.defenseZones[j].WantedMilitaryPower;
            wantedInvasionMilitaryPower += this.defenseZones[j].WantedInvasionPower;
        }

        // Example: 60 plus zone wants 40 is 100, and a rival at 200 times factor 0.6 is 120, so
        // 120. Minus own power 80 leaves 40, and zone need 50 raises it to 50.
        float possibleMP = Mathf.Max(targetMpFromCp + wantedMilitaryPower, highestMp * this.shipProductionBestPlayerMPFactor);
        float wantedIMP = wantedInvasionMilitaryPower;
        possibleMP = Mathf.Max(neededMP, possibleMP - this.Empire.DepartmentOfDefense.EmpireMilitaryPower);

        if (possibleMP <= 0.0f && wantedIMP <= 0.0f)
        {
            return;
        }

        BuildShips(neededMP, availableMP, possibleMP, wantedIMP);
    }

    /// <summary>
    /// The third argument receives possibleMP from ShipProductionNeed.
    /// </summary>
    private void BuildShips(float neededMP, float availableMP, float wantedMP, float wantedIMP)
    {
        float empireApproval = this.Empire.GetPropertyValue(SimulationObjectProperties.Approval);
        float empireMoney = this.Empire.GetPropertyValue(SimulationObjectProperties.MoneyNet);
        bool isAtWar = this.Empire.DepartmentOfForeignAffairs.GetOverrallDiplomaticState() == DepartmentOfForeignAffairs.DiplomaticStateWar;

        if (!isAtWar)
        {
            // Empty-bodied loop that ORs the prepareWar flags and stops at the first true, so a
            // pending war preparation counts as war.
            for (int i = 0; i < this.prepareWar.Length && !isAtWar; isAtWar |= this.prepareWar[i], ++i) ;
        }

        float shipPriority = this.militaryShipPriorityDefault;
        float productionModifier = this.MilitaryProductionPercentDefault;
        float militaryScienceModifier = this.militaryScienceBonusDefault;
        float invasionScienceModifier = this.invasionScienceBonusDefault;

        // if not at war, a minimum approval is required
        if (empireApproval >= this.shipProductionBuildApprovalLimit || (empireMoney > 0 && isAtWar))
        {
            // High effort when the wanted power exceeds own power times
            // empireMilitaryPowerHighLimit.
            if (this.Empire.DepartmentOfDefense.EmpireMilitaryPower * this.empireMilitaryPowerHighLimit < wantedMP)
            {
                productionModifier = this.militaryProductionPercentHigh;
                militaryScienceModifier = this.militaryScienceBonusHigh;
            }
            else if (isAtWar)
            {
                productionModifier = this.militaryProductionPercentMedium;
                militaryScienceModifier = this.militaryScienceBonusMedium;
            }

            // With no invasion design unlocked, invasion research is raised instead and the
            // invasion request is dropped.
            if (wantedIMP > 0 && this.invasionShipDesign.Count == 0)
            {
                invasionScienceModifier = this.invasionScienceBonusHigh;
                wantedIMP = 0.0f;
            }
            else if (this.Empire.DepartmentOfDefense.EmpireMilitaryPowerInvasion * this.empireMilitaryPowerHighLimit < wantedIMP)
            {
                productionModifier = this.militaryProductionPercentHigh;
                invasionScienceModifier = this.invasionScienceBonusHigh;
            }
            else if (isAtWar)
            {
                // Max keeps a high production level already chosen by the combat check above.
                productionModifier = Mathf.Max(productionModifier, this.militaryProductionPercentMedium);
                invasionScienceModifier = this.invasionScienceBonusMedium;
            }

            // A combat shortfall across the defense zones cancels invasion requests for this pass.
            if (availableMP < neededMP)
            {
                wantedIMP = 0f;
            }

            this.CreateShipRequest(neededMP, wantedMP, wantedIMP, isAtWar, shipPriority);
        }

        // Always written, whether or not ships were requested.
        this.Parent.AIContext["MilitaryProductionPercent"] = productionModifier;
        this.Parent.AIContext["Military"] = militaryScienceModifier;
        this.Parent.AIContext["Invasion"] = invasionScienceModifier;
    }

    private void CreateShipRequest(float neededMP, float wantedMP, float wantedIMP, bool isAtWar, float shipPriority)
    {
        List<EconomyMinister.ShipRequest> shipDesignRequests = new List<EconomyMinister.ShipRequest>();

        int tagCount = 0;
        // Designs in this list have nonzero MilitaryPower by ParseShipDesigns' split, so each
        // request lowers wantedMP.
        while (wantedMP > 0 && this.militaryShipDesign.Count > 0)
        {
            float priority = this.militaryShipPriorityDefault;
            if (this.Empire.DepartmentOfDefense.EmpireMilitaryPower * this.empireMilitaryPowerHighLimit < wantedMP)
            {
                priority = this.militaryShipPriorityHigh;
            }
            else if (isAtWar)
            {
                priority = this.militaryShipPriorityMedium;
            }

            // Each later request is 0.01 lower: a base of 1 gives 1, 0.99, 0.98.
            priority -= 0.01f * tagCount;
            tagCount++;

            EconomyMinister.ShipRequest shipRequest = new EconomyMinister.ShipRequest();
            shipRequest.Destination = null;
            shipRequest.Priority = priority;
            shipRequest.ShipTags = new Tags("Military");
            // Random.Range on ints excludes the upper bound, so any index of the list can be
            // picked.
            shipRequest.ShipDesign = this.militaryShipDesign[UnityEngine.Random.Range(0, this.militaryShipDesign.Count)];
            shipDesignRequests.Add(shipRequest);

            wantedMP -= shipRequest.ShipDesign.MilitaryPower;
            // A combat design's own invasion power also reduces the invasion need left for the
            // second loop.
            wantedIMP -= shipRequest.ShipDesign.GetMilitaryPowerInvasion();
        }

        tagCount = 0;
        while (wantedIMP > 0 && this.invasionShipDesign.Count > 0)
        {
            float priority = this.militaryShipPriorityDefault;
            // Invasion requests use a fixed 0.3 factor on own invasion power here, not
            // empireMilitaryPowerHighLimit.
            if (this.Empire.DepartmentOfDefense.EmpireMilitaryPowerInvasion * 0.3f < wantedIMP)
            {
                priority = this.militaryShipPriorityHigh;
            }
            else if (isAtWar)
            {
                priority = this.militaryShipPriorityMedium;
            }
            priority -= 0.01f * tagCount;
            tagCount++;

            EconomyMinister.ShipRequest shipRequest = new EconomyMinister.ShipRequest();
            shipRequest.Destination = null;
            shipRequest.Priority = priority;
            shipRequest.ShipTags = new Tags("Military");
            shipRequest.Invasion = true;
            shipRequest.ShipDesign = this.invasionShipDesign[UnityEngine.Random.Range(0, this.invasionShipDesign.Count)];
            shipDesignRequests.Add(shipRequest);

            wantedIMP -= shipRequest.ShipDesign.GetMilitaryPowerInvasion();
        }

        if (shipDesignRequests.Count > 0)
        {
            // All requests of this pass travel in a single alert message.
            this.Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_Master.Message.MilitaryShipNeedAlert, AIMessage.AIMessageType.Alert, 0, 1, shipDesignRequests.ToArray()));
        }
    }

    private void ParseShipDesigns()
    {
        Module coloModule = _Datatables.GetDatatable<ModuleDatatable>().GetValue("ModuleColonization");

        float MP = 0.0f;
        float CP = 0.0f;
        float IP = 0.0f;
        float invasionCP = 0.0f;
        float shipInvasionPower = 0.0f;
        for (int i = 0; i < this.defense.AvailableShipDesigns.Count; i++)
        {
            ShipDesign shipDesign = this.defense.AvailableShipDesigns[i];
            // Designs that are not unlocked or that carry the colonization module are never built
            // here.
            if (!shipDesign.CheckUnlocked(this.Empire.DepartmentOfScience) || shipDesign.Modules.ContainsKey(coloModule))
            {
                continue;
            }

            bool isGardTransport = false;
            foreach (KeyValuePair<Module, int> moduleData in shipDesign.Modules)
            {
                // Designs with a scout or engine support module are skipped as well.
                if (moduleData.Key.Category == "SupportModuleScout" || moduleData.Key.Category == "SupportModuleEngine")
                {
                    isGardTransport = true;
                    break;
                }
            }
            if (isGardTransport)
            {
                continue;
            }

            shipInvasionPower = shipDesign.GetMilitaryPowerInvasion();
            // Examples with ratio 0.2: military 0 goes to invasion if it has invasion power;
            // military 50 and invasion 15 gives 0.3, so invasion; military 100 and invasion 10
            // gives 0.1, so combat.
            if (shipDesign.MilitaryPower == 0 || shipInvasionPower / shipDesign.MilitaryPower > this.invasionRatio)
            {
                if (shipInvasionPower == 0)
                {
                    continue;
                }
                IP += shipInvasionPower;
                invasionCP += shipDesign.Hull.CommandPoint;
                this.invasionShipDesign.Add(shipDesign);
            }
            else
            {
                MP += shipDesign.MilitaryPower;
                CP += shipDesign.Hull.CommandPoint;
                this.militaryShipDesign.Add(shipDesign);
            }
        }

        // Reset first so both ratios stay 0 when a list is empty, which also avoids dividing by
        // zero.
        this.mpPerCP = 0.0f;
        this.ipPerCP = 0.0f;
        if (CP != 0f)
        {
            this.mpPerCP = MP / CP;
        }
        if (invasionCP != 0f)
        {
            this.ipPerCP = IP / invasionCP;
        }
    }
}
