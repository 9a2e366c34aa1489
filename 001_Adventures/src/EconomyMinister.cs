/*
 * An empire AI minister that turns money into decisions each turn. Process refreshes a local copy
 * of the bank balance, approves hero clone, engage and heal requests read from the blackboard, and
 * asks for money technologies when net income is low. EndProcess gathers three kinds of ship-need
 * alerts into currentShipRequests and spreads them over idle star systems as per-system request
 * messages. It then re-reads the balance and spends what lies above a reserve on retrofits and
 * buy-outs. The bankAccount field is lowered as each purchase is ordered, so the spending steps of
 * one pass share a single budget, and the buy step only sees requests that no system took.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

public class EconomyMinister : Minister
{
  /// <summary>
  /// Prefix joined with each key name to form the personality registry paths read in
  /// RefreshRegistryValues.
  /// </summary>
  private const string EconomyMinisterRegistry = "/Game/AI/Ministers/EconomyMinister/";
  /// <summary>
  /// Multiplied by the bank balance to get the net-income threshold in ProcessScienceOrientation;
  /// with 0, only a negative net income triggers the alert.
  /// </summary>
  private float needBoostMoneyBankAccountFactor = 0f;
  // Ship requests
  private List<ShipRequest> currentShipRequests = new List<ShipRequest>();

  // Bonuses/Malus and limits according bank account and money net
  private float newHeroUpkeepFactor = 1f;
  private float newHeroUpkeepAddition = 5f;
  private float engagedHeroUpkeepFactor = 1f;
  private float engagedHeroUpkeepAddition = 5f;
  private float moneyScienceBonus = 5f;

  /// <summary>
  /// Working copy of the treasury balance. It is reloaded at the start of Process and again before
  /// ProcessBuyOut, and lowered locally by each retrofit or buy so that later orders in the same
  /// pass see what is left.
  /// </summary>
  private float bankAccount;
  /// <summary>
  /// Reserve = max(minimum limit, MoneyNet * factor); with MoneyNet 30 and factor 5 the peace
  /// reserve is max(50, 150) = 150.
  /// </summary>
  private float peaceReserveFactor = 5f;
  private float minPeaceReserveLimit = 50f;
  private float warReserveFactor = 5f;
  private float minWarReserveLimit = 50f;
  /// <summary>
  /// A system whose DevelopmentPercent is above this may also take requests with priority below 1
  /// in ProcessShipRequests.
  /// </summary>
  private float developmentPercentLimit = 0.6f;
  /// <summary>
  /// Share of empire production allowed for ships; it is overwritten from the parent AI context at
  /// each EndProcess before requests are placed.
  /// </summary>
  private float militaryProductionPercent = 0.2f;
  /// <summary>
  /// Retrofit happens only for fleets whose average newest-to-current power ratio exceeds this, so
  /// the lower war value retrofits more readily than the peace value.
  /// </summary>
  private float retrofitMilitaryPowerLimitAtWar = 1f;
  private float retrofitMilitaryPowerLimitAtPeace = 1.5f;

  public EconomyMinister(AI_Master parent) :
    base(parent)
  {
  }

  public override string Name { get { return "EconomyMinister"; } }

  public override IEnumerator Process()
  {
    yield return base.Process();

    bankAccount = Empire.DepartmentOfTheTreasury.BankAccount;
    ProcessHeroesRequests();
    ProcessScienceOrientation();
  }

  public override IEnumerator EndProcess()
  {
    yield return base.EndProcess();

    currentShipRequests.Clear();
    // The requests are rebuilt from scratch each turn: the list is cleared, the budget share is
    // refreshed, then the three alert types are drained before placement.
    militaryProductionPercent = (float)Parent.AIContext[(StaticString)"MilitaryProductionPercent"];
    ProcessShipNeed_Alert(AI_Master.Message.ExpandShipNeedAlert);
    ProcessShipNeed_Alert(AI_Master.Message.ExplorationShipNeedAlert);
    ProcessShipNeed_Alert(AI_Master.Message.MilitaryShipNeedAlert);
    ProcessShipRequests();

    // Reloaded because the real balance may have changed since Process; Retrofit and Buy both rely
    // on this value as their starting budget.
    bankAccount = Empire.DepartmentOfTheTreasury.BankAccount;
    ProcessBuyOut();
    yield return null;
  }

  public override void RefreshRegistryValues()
  {
    base.RefreshRegistryValues();

    newHeroUpkeepFactor = Empire.PersonalityController.GetRegistryValue(EconomyMinisterRegistry + "NewHeroUpkeepFactor", 1f);
    newHeroUpkeepAddition = Empire.PersonalityController.GetRegistryValue(EconomyMinisterRegistry + "NewHeroUpkeepAddition", 5f);
    moneyScienceBonus = Empire.PersonalityController.GetRegistryValue(EconomyMinisterRegistry + "MoneyScienceBonus", 5f);
    needBoostMoneyBankAccountFactor = Empire.PersonalityController.GetRegistryValue(EconomyMinisterRegistry + "NeedBoostMoneyBankAccountFactor", 0f);
    // The fallback here differs from the field initializer, so the value in effect before the
    // first refresh and after it can differ when the registry has no entry.
    engagedHeroUpkeepFactor = Empire.PersonalityController.GetRegistryValue(EconomyMinisterRegistry + "EngagedHeroUpkeepFactor", 10f);
    engagedHeroUpkeepAddition = Empire.PersonalityController.GetRegistryValue(EconomyMinisterRegistry + "EngagedHeroUpkeepAddition", 10f);

    peaceReserveFactor = Empire.PersonalityController.GetRegistryValue(EconomyMinisterRegistry + "PeaceReserveFactor", 5f);
    warReserveFactor = Empire.PersonalityController.GetRegistryValue(EconomyMinisterRegistry + "WarReserveFactor", 1f);
    minPeaceReserveLimit = Empire.PersonalityController.GetRegistryValue(EconomyMinisterRegistry + "MinPeaceReserve", 50f);
    minWarReserveLimit = Empire.PersonalityController.GetRegistryValue(EconomyMinisterRegistry + "MinWarReserve", 50f);
    developmentPercentLimit = Empire.PersonalityController.GetRegistryValue(EconomyMinisterRegistry + "DevelopmentPercentLimit", 0.6f);
    retrofitMilitaryPowerLimitAtWar = Empire.PersonalityController.GetRegistryValue(EconomyMinisterRegistry + "RetrofitMilitaryPowerLimitAtWar", 1f);
    retrofitMilitaryPowerLimitAtPeace = Empire.PersonalityController.GetRegistryValue(EconomyMinisterRegistry + "RetrofitMilitaryPowerLimitAtPeace", 1.5f);
  }

  private void ProcessShipNeed_Alert(StaticString shipNeedAlert)
  {
    // Pops the whole message, so each alert is consumed once. Only parameters that are ShipRequest
    // with a design are kept, since the later placement code reads ShipDesign without a null
    // check.
    if (Parent.AIBlackboard.ContainsKey(shipNeedAlert))
    {
      AIMessage message = Parent.AIBlackboard.PopMessage(shipNeedAlert);
      for (uint i = 0; i < message.GetParametersCount(); i++)
      {
        ShipRequest request = message.GetParameter(i) as ShipRequest;
        if (request != null && request.ShipDesign != null)
        { currentShipRequests.Add(request); }
      }
    }
  }

  private void ProcessShipRequests()
  {
    // First pass: inspect every system's queue to cancel requests that are already being met and
    // to pick idle candidate systems. Second pass: give the remaining requests to candidates, most
    // developed first.
    if (currentShipRequests.Count > 0)
    {
      // Construction system to fill
      float totalProduction = Empire.GetPropertyValue(SimulationObjectProperties.Production);
      // Military budget, e.g. production 200 * 0.2 = 40. Each busy system's production is
      // subtracted below, and once it reaches 0 or less, requests that do not need a safe system
      // are skipped.
      float militaryProductionCost = totalProduction * militaryProductionPercent;
      List<AIStarSystemSettings> sortedSystems = new List<AIStarSystemSettings>();
      Construction peekedConstruction = null;
      ConstructionQueue constructionQueue = null;
      // Non blocking queue
      for (int i = 0; i < Empire.DepartmentOfTheInterior.StarSystems.Count; i++)
      {
        constructionQueue = Empire.DepartmentOfIndustry.GetConstructionQueueByStarSystem(Empire.DepartmentOfTheInterior.StarSystems[i]);
        bool startedConstructionExist = false;
        if (constructionQueue != null && constructionQueue.Length > 0)
        {
          for (int j = 0; j < constructionQueue.Length; j++)
          {
            peekedConstruction = constructionQueue.PeekAt(j);
            if (peekedConstruction.ConstructibleElement is ShipDesign)
            {
              // A ship counts as started and unfinished while its progress is below its cost; such
              // a system is treated as busy and is not a candidate for new requests.
              float shipCost = peekedConstruction.ConstructibleElement.GetCost(Empire, constructionQueue.Peek().Context);
              if (peekedConstruction.Progress < shipCost)
              {
                // Only the first request with equal tags is removed, so two identical requests
                // against one queued ship still leave one.
                int requestIndex = currentShipRequests.FindIndex(match => match.ShipTags.Equals(peekedConstruction.ConstructionTags)); // if there is an equal ship request, the ship is gonna be buyed anyway
                if (requestIndex >= 0)
                {
                  // Ship is on the way to the destination, no need request
                  currentShipRequests.RemoveAt(requestIndex);
                }
                startedConstructionExist = true;
              }
            }
            else if (peekedConstruction.ConstructibleElement is ConstructibleElement_SystemImprovement_Evacuation)
            {
              // This system is out of panis, create colonization ship
              Module module = _Datatables.GetDatatable<ModuleDatatable>().GetValue("ModuleColonization");
              // An evacuation in the queue cancels the first request whose design carries the
              // colonization module; the break keeps it to one removal per evacuation entry.
              for (int index = 0; index < currentShipRequests.Count; index++)
              {
                if (currentShipRequests[index].ShipDesign.Modules.ContainsKey(module))
                {
                  // A ship is allready in construction, don't add an other one
                  currentShipRequests.RemoveAt(index);
                  break;
                }
              }
            }
          }
        }
        if (!startedConstructionExist)
        {
          // Idle systems join the candidates only with at least two improvements and an
          // assignation other than money.
          if (Empire.DepartmentOfTheInterior.StarSystems[i].Improvements.Count >= 2)
          {
            AIStarSystemSettings aiSettings = Empire.DepartmentOfTheInterior.StarSystems[i].GetAISettings(Empire);
            if(aiSettings.AssignationName != "AIStarSystemAssignationMoney")
            {
              sortedSystems.Add(aiSettings);
            }
          }
        }
        else
        {
          // Busy systems already spend their production, so it is taken from the military budget.
          militaryProductionCost -= Empire.DepartmentOfTheInterior.StarSystems[i].GetPropertyValue(SimulationObjectProperties.Production);
        }
      }

      // Order by most developped to least developped
      sortedSystems.Sort((left, right) =>
      {
        // Negated compare gives descending DevelopmentPercent; ties fall back to descending
        // production.
        int result = -1 * left.DevelopmentPercent.CompareTo(right.DevelopmentPercent);
        if (result == 0)
        { result = -1 * left.CompareBy(SimulationObjectProperties.Production, right); }
        return result;
      });
      // Order request by priority
      currentShipRequests.Sort((left, right) => { return -1 * left.Priority.CompareTo(right.Priority); });

      if (currentShipRequests.Count == 0)
      { return; }

      int lastUsedRequestIndex = 0;
      string dependenciesError = string.Empty;
      // Normal Filling
      List<ShipRequest> usedRequests = new List<ShipRequest>();
      for (int i = 0; i < sortedSystems.Count; i++)
      {
        StarSystem starSystem = sortedSystems[i].StarSystem;
        float systemPotentialProduction = starSystem.GetPropertyValue(SimulationObjectProperties.Production);
        systemPotentialProduction += starSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProduction);
        float stackedPotentialProduction = systemPotentialProduction;
        // The index only advances when a request is skipped; taking one removes it, and the next
        // request shifts into the same slot.
        lastUsedRequestIndex = 0;
        usedRequests.Clear();
        bool mustGetLessPrioritaryBuilding = sortedSystems[i].DevelopmentPercent > developmentPercentLimit;
        // The system may overcommit by one ship: with a potential of 100 and two ships costing 60,
        // both are taken (100 → 40 → -20) before the loop stops.
        while (currentShipRequests.Count > 0 && lastUsedRequestIndex < currentShipRequests.Count && systemPotentialProduction > 0)
        {
          constructionQueue = Empire.DepartmentOfIndustry.GetConstructionQueueByStarSystem(starSystem);
          ConstructibleElement constructibleElement = Empire.DepartmentOfIndustry.ResolveConstructibleElementByName("StarSystemEvacuation");
          // A system that has an evacuation queued gets no ship requests at all.
          if (constructibleElement != null && constructionQueue.Contains(constructibleElement, starSystem.SimulationObject))
          { break; }

          // Systems at or below the development limit stop at the first low-priority request; more
          // developed ones go on down the list.
          if (!mustGetLessPrioritaryBuilding && currentShipRequests[lastUsedRequestIndex].Priority < 1f)
          { break; }
          ShipDesign shipDesign = currentShipRequests[lastUsedRequestIndex].ShipDesign;
          if (currentShipRequests[lastUsedRequestIndex].NeedSafeSystem && sortedSystems[i].StarSystem.IsUnderBlocus)
          {
            // Current request need a safe system, skip it
            lastUsedRequestIndex += 1;
            continue;
          }
          // Once the military budget is used up, requests that do not need a safe system are
          // passed over and left for other systems or for Buy.
          if ((!currentShipRequests[lastUsedRequestIndex].NeedSafeSystem) && militaryProductionCost <= 0)
          {
            // Current request is economic building, skip it because we are already getting enough military ships
            lastUsedRequestIndex += 1;
            continue;
          }
          // Prerequisites are checked against this system; failing requests stay in the list for
          // the next system.
          if (!shipDesign.CheckPrerequisites(Empire, sortedSystems[i].StarSystem.SimulationObject, ref dependenciesError, null))
          {
            // Not enough dependencies on current system, skip it
            lastUsedRequestIndex += 1;
            continue;
          }
          float cost = shipDesign.GetCost(Empire, starSystem);
          systemPotentialProduction -= cost;
          usedRequests.Add(currentShipRequests[lastUsedRequestIndex]);
          currentShipRequests.RemoveAt(lastUsedRequestIndex);
        }
        // End of filling, apply a message to produce ships
        if (usedRequests.Count > 0)
        {
          // The whole potential of a system that received requests counts against the military
          // budget, not just the cost of the ships it took.
          militaryProductionCost -= stackedPotentialProduction;
          // All requests placed in this system go in one message to that system's own AI
          // blackboard.
          sortedSystems[i].StarSystem.SystemAI.AIBlackboard.AddMessage(new AIMessage(this, AI_System.Message.ShipRequest, AIMessage.AIMessageType.Request, 1, 1, usedRequests.ToArray()));
        }
      }
    }
  }

  private void ProcessHeroesRequests()
  {
    // Starts at the full balance and is lowered by each approved recruitment and heal, so both
    // share one budget within this call.
    float mustKeepMoney = Empire.DepartmentOfTheTreasury.BankAccount;
    float economyBalance = Empire.GetPropertyValue(SimulationObjectProperties.MoneyNet);
    // Hero Clone
    if (Parent.AIBlackboard.ContainsKey(AI_Master.Message.EducationHeroEngage) ||
        Parent.AIBlackboard.ContainsKey(AI_Master.Message.EducationHeroClone))
    {
      bool needClone = false;
      AIMessage message = null;
      // Clone takes precedence; only one of clone or engage is handled per call, and only
      // parameter 0 of the popped message is read.
      if (Parent.AIBlackboard.ContainsKey(AI_Master.Message.EducationHeroClone))
      {
        needClone = true;
        message = Parent.AIBlackboard.PopMessage(AI_Master.Message.EducationHeroClone);
      }
      else
      {
        message = Parent.AIBlackboard.PopMessage(AI_Master.Message.EducationHeroEngage);
      }
      EducationMinister.HeroInfo heroInfo = message.GetParameter(0) as EducationMinister.HeroInfo;
      if (heroInfo != null)
      {
        Hero hero = heroInfo.Hero;
        hero.RefreshLocalProperties(false);
        AI_Master parentMinister = Parent as AI_Master;
        // Difference between the education minister's hero info count and the empire's current
        // heroes; it is passed to the recruitment cost and adds one upkeep term per unit below.
        int ratio = parentMinister.EducationMinister.HeroInfos.Count - Empire.DepartmentOfEducation.Heroes.Count;
        float moneyNeed = hero.GetRecruitmentCost(Empire, ratio);
        float upKeepNeed = hero.GetPropertyValue(SimulationObjectProperties.Upkeep);
        // Upkeep is taken as absolute value; e.g. upkeep -4 with factor 1 and addition 5 gives 9
        // before the engaged heroes' terms are added.
        upKeepNeed = Mathf.Abs(upKeepNeed) * newHeroUpkeepFactor + newHeroUpkeepAddition;
        for (int i = 0; i < Empire.DepartmentOfEducation.Heroes.Count; i++)
        {
          upKeepNeed += (Mathf.Abs(Empire.DepartmentOfEducation.Heroes[i].GetPropertyValue(SimulationObjectProperties.Upkeep)) * engagedHeroUpkeepFactor + engagedHeroUpkeepAddition);
        }
        for (int i = 0; i < ratio; i++)
        {
          upKeepNeed += (newHeroUpkeepAddition * engagedHeroUpkeepFactor + engagedHeroUpkeepAddition);
        }
        // Approval needs net income above the estimated total upkeep and a balance above the
        // recruitment cost; otherwise the popped request is dropped without a reply.
        if (economyBalance > upKeepNeed && mustKeepMoney > moneyNeed)
        {
          mustKeepMoney -= moneyNeed;
          if (needClone)
          {
            Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_Master.Message.EconomyHeroClone, AIMessage.AIMessageType.Alert, 1, 1, new object[] { heroInfo }));
          }
          else
          {
            Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_Master.Message.EconomyHeroEngage, AIMessage.AIMessageType.Alert, 1, 1, new object[] { heroInfo }));
          }
        }
      }
    }
    if (Parent.AIBlackboard.ContainsKey(AI_Master.Message.EducationHeroHeal))
    {
      AIMessage message = Parent.AIBlackboard.PopMessage(AI_Master.Message.EducationHeroHeal);
      List<Hero> heroList = new List<Hero>();
      for (uint i = 0; i < message.GetParametersCount(); i++)
      {
        Hero heal = message.GetParameter(i) as Hero;
        if (heal != null)
        {
          float healCost = heal.GetToIdleCost();
          // Heals are approved greedily in message order, each only if it costs less than what
          // remains, so a costly early hero can block later ones.
          if (healCost < mustKeepMoney)
          {
            heroList.Add(heal);
            mustKeepMoney -= healCost;
          }
        }
      }
      if (heroList.Count > 0)
      {
        Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_Master.Message.EconomyHeroHeal, AIMessage.AIMessageType.Alert, 1, 1, heroList.ToArray()));
      }
    }
  }

  private void ProcessScienceOrientation()
  {
    float economyBalance = Empire.GetPropertyValue(SimulationObjectProperties.MoneyNet);
    // E.g. balance 1000 with factor 0.1 gives a threshold of 100; a net income of 80 then posts a
    // money orientation carrying moneyScienceBonus.
    if (economyBalance < bankAccount * needBoostMoneyBankAccountFactor)
    {
      ScienceMinister.TechnoOrientation technoOrientation = new ScienceMinister.TechnoOrientation();
      technoOrientation.AIParameterName = "Money";
      technoOrientation.Bonus = moneyScienceBonus;
      Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_Master.Message.EconomyTechnoNeedAlert, AIMessage.AIMessageType.Alert, 1, 1, new ScienceMinister.TechnoOrientation[] { technoOrientation }));
    }
  }

  private void ProcessBuyOut()
  {
    StaticString overrallDiplomaticState = Empire.DepartmentOfForeignAffairs.GetOverrallDiplomaticState();
    // At war: retrofit with the war ratio limit, then buy ships only and queue extra military
    // ships. At peace: the peace limit, buildings allowed, no extra ships.
    if (overrallDiplomaticState == DepartmentOfForeignAffairs.DiplomaticStateWar)
    {
      float warReserveLimit = Mathf.Max(minWarReserveLimit, Empire.GetPropertyValue(SimulationObjectProperties.MoneyNet) * warReserveFactor);
      Retrofit(warReserveLimit, retrofitMilitaryPowerLimitAtWar);
      // Use remaining money to buy things
      Buy(warReserveLimit, false, true);
    }
    else
    {
      float peaceReserveLimit = Mathf.Max(minPeaceReserveLimit, Empire.GetPropertyValue(SimulationObjectProperties.MoneyNet) * peaceReserveFactor);
      Retrofit(peaceReserveLimit, retrofitMilitaryPowerLimitAtPeace);
      Buy(peaceReserveLimit, true, false);
    }
  }

  private void Buy(float reserveLimit, bool canBuyBuilding, bool shipRequestRefilling)
  {
    // Spending is only allowed above the reserve; a negative reserve, possible when MoneyNet is
    // negative and the minimum limit is negative, disables buying.
    if (bankAccount <= reserveLimit || reserveLimit < 0)
    { return; }
    List<AIStarSystemSettings> sortedSystems = new List<AIStarSystemSettings>();
    for (int i = 0; i < Empire.DepartmentOfTheInterior.StarSystems.Count; i++)
    {
      sortedSystems.Add(Empire.DepartmentOfTheInterior.StarSystems[i].GetAISettings(Empire));
    }
    // Ascending DevelopmentPercent, so the least developed systems are bought out first, the
    // reverse of the order used in ProcessShipRequests.
    sortedSystems.Sort((left, right) => { return left.DevelopmentPercent.CompareTo(right.DevelopmentPercent); });

    int i_sortedSystems = 0;
    int i_currentShipRequests = 0;
    while (bankAccount > reserveLimit && i_sortedSystems < sortedSystems.Count)
    {
      AIStarSystemSettings sortedSystem = sortedSystems[i_sortedSystems];
      ConstructionQueue constructionQueue = Empire.DepartmentOfIndustry.GetConstructionQueueByStarSystem(sortedSystem.StarSystem);
      for (int i = 0; i < constructionQueue.Length; i++)
      {
        Construction construction = constructionQueue.PeekAt(i);
        float buyCost = Empire.DepartmentOfIndustry.GetConstructionBuyCost(construction);
        if (buyCost <= 0)
        { continue; }
        // Pending transfers count toward affordability here, but only bankAccount is lowered after
        // ordering the buy.
        if (buyCost > bankAccount + Empire.DepartmentOfTheTreasury.PendingMoneyTransfer)
        { continue; }
        if (!CanBuy(construction, canBuyBuilding))
        { continue; }
        if (construction.Locked)
        { continue; }

        Empire.DepartmentOfIndustry.OrderBuyConstructionAt(sortedSystem.StarSystem, i);
        bankAccount -= buyCost;

        // Order a specific ship request if it is a high defense request
        if (shipRequestRefilling && i == 0 && construction.ConstructibleElement is ShipDesign)
        {
          i_currentShipRequests = 0;
          float shipCost = 0f;
          while (i_currentShipRequests < currentShipRequests.Count)
          {
            ShipRequest shipRequest = currentShipRequests[i_currentShipRequests];
            // Stops at the first request with negative priority or no military power, so
            // colonization ships never come through this path.
            if (shipRequest.Priority >= 0 && shipRequest.ShipDesign.MilitaryPower > 0)
            {
              // We only buy the ship with military power to avoid two colonization ships
              ShipDesign shipDesign = shipRequest.ShipDesign;
              if (shipDesign.CheckPrerequisites(Empire, sortedSystem.StarSystem.SimulationObject, null))
              {
                Empire.DepartmentOfIndustry.OrderInsertConstruction(0, shipDesign, sortedSystem.StarSystem, null, shipRequest.ShipTags);
                // A throwaway construction built from the same design, tags and system, used only
                // to ask its buy cost.
                Construction searhCo = new Construction(shipDesign, shipRequest.ShipTags, sortedSystem.StarSystem, -2);
                searhCo.RollbackUID();
                shipCost = Empire.DepartmentOfIndustry.GetConstructionBuyCost(searhCo);
                currentShipRequests.RemoveAt(i_currentShipRequests);
                // The request is already inserted and removed from the list, so when money runs
                // short the ship stays queued without being bought.
                if (bankAccount < shipCost + reserveLimit)
                  break;
                bankAccount -= shipCost;
                Empire.DepartmentOfIndustry.OrderBuyConstructionAt(sortedSystem.StarSystem, 0);
                if (bankAccount < reserveLimit)
                  break;
              }
              else
              {
                i_currentShipRequests++;
              }
            }
            else
            {
              break;
            }
          }
        }
      }
      i_sortedSystems++;
      if (bankAccount < reserveLimit)
      { break; }
    }
  }

  private bool CanBuy(Construction construction, bool canBuyBuilding)
  {
    // Ships are always buyable; other constructions only when the caller allows buildings.
    return construction.ConstructibleElement is ShipDesign || canBuyBuilding;
  }

  public class ShipRequest : IComparable<ShipRequest>
  {
    private float militaryPowerCost = 0f;
    private float invasionPowerCost = 0f;
    /// <summary>
    /// Setting ShipDesign caches power per unit cost, so Invasion must be set before the design for
    /// the invasion case to apply.
    /// </summary>
    private ShipDesign shipDesign;
    public ShipRequest()
    { }

    public ShipDesign ShipDesign
    {
      get { return shipDesign; }
      set
      {
        shipDesign = value;
        if (shipDesign != null)
        {
          float cost = shipDesign.GetCost();
          if (Invasion)
          {
            militaryPowerCost = 0f;
            invasionPowerCost = shipDesign.GetMilitaryPowerInvasion() / cost;
          }
          else
          {
            militaryPowerCost = shipDesign.MilitaryPower / cost;
            invasionPowerCost = shipDesign.GetMilitaryPowerInvasion() / cost;
          }
        }
      }
    }
    public float MilitaryPowerCost { get { return militaryPowerCost; } }
    public float Priority { get; set; }
    public Tags ShipTags { get; set; }
    public StarSystem Destination { get; set; }
    public bool NeedSafeSystem { get; set; }
    public bool Invasion { get; set; }
    #region IComparable implementation
    public int CompareTo(ShipRequest other)
    {
      // Order: descending priority, then descending hull command points, then ascending military
      // power per cost, then ascending invasion power per cost.
      int result = -1 * Priority.CompareTo(other.Priority);
      if (result == 0)
      {
        result = -1 * shipDesign.Hull.CommandPoint.CompareTo(other.shipDesign.Hull.CommandPoint);
        if (result == 0)
        {
          result = militaryPowerCost.CompareTo(other.militaryPowerCost);
          if (result == 0)
          {
            result = invasionPowerCost.CompareTo(other.invasionPowerCost);
          }
        }
      }
      return result;
    }
    #endregion
  }

  private void Retrofit(float reserveLimit, float militaryPowerRatioLimit)
  {
    if (bankAccount <= reserveLimit || reserveLimit < 0)
    { return; }

    // Compute fleets
    SortedList<float, Fleet> retrofitFleets = new SortedList<float, Fleet>();
    ReadOnlyCollection<Fleet> fleets = Empire.DepartmentOfDefense.Fleets;
    ShipDesign lastDesign;
    float shipMilitaryRatio = 0;
    int playableShipCount = 0;
    for (int fleetIdx = 0; fleetIdx < fleets.Count; fleetIdx++)
    {
      // Only fleets whose orbit belongs to this empire, and whose agent has not already been used
      // this turn, are candidates.
      if (fleets[fleetIdx] == null || fleets[fleetIdx].Orbit == null || Empire != fleets[fleetIdx].Orbit.Empire)
      { continue; }
      if (fleets[fleetIdx].FleetAgent != null && fleets[fleetIdx].FleetAgent.AIAlreadyUseIt)
      { continue; } // This fleet has already been retrofitted this turn.
      playableShipCount = 0;
      shipMilitaryRatio = 0;
      for (int shipIdx = 0; shipIdx < fleets[fleetIdx].Ships.Length; shipIdx++)
      {
        if (fleets[fleetIdx].Ships[shipIdx] != null)
        {
          playableShipCount++;
          // Each ship's design is compared with the newest design of its model; an up-to-date
          // ship, or one with no newer design, adds 1.
          lastDesign = Empire.DepartmentOfDefense.GetLastShipDesignByModel(fleets[fleetIdx].Ships[shipIdx].ShipDesign.Model);
          if (lastDesign != null && lastDesign != fleets[fleetIdx].Ships[shipIdx].ShipDesign)
          {
            float invasionPower = fleets[fleetIdx].Ships[shipIdx].ShipDesign.MilitaryPower + fleets[fleetIdx].Ships[shipIdx].ShipDesign.GetMilitaryPowerInvasion();
            if (invasionPower > 0)
            {
              // Last design military power / current design military power
              shipMilitaryRatio += ((lastDesign.MilitaryPower + lastDesign.GetMilitaryPowerInvasion()) / invasionPower);
            }
          }
          else
          {
            shipMilitaryRatio += 1f;
          }
        }
      }
      if (shipMilitaryRatio > 0)
      {
        // Average over non-null ships; e.g. one ship going from power 10 to 15 (1.5) and one
        // current ship (1) give 1.25, which passes the war limit of 1 but not the peace limit of
        // 1.5.
        shipMilitaryRatio /= playableShipCount;
        if (shipMilitaryRatio > militaryPowerRatioLimit)
        {
          // SortedList rejects duplicate keys, so equal ratios are nudged up by 0.001 until the
          // key is free. The key is negated so the largest ratio comes first.
          while (retrofitFleets.ContainsKey(-shipMilitaryRatio))
          { shipMilitaryRatio += 0.001f; }
          retrofitFleets.Add(-shipMilitaryRatio, fleets[fleetIdx]);
        }
      }
    }
    float retrofitCost = 0;


    // First retrofit the weakest fleets because the more powerfull will remain the same for a while
    for (int i = 0; i < retrofitFleets.Count; i++)
    {
      if (bankAccount <= reserveLimit)
      {
        break;
      }

      string errorMsg;
      // The fleet is retrofitted only if its cost keeps the balance at or above the reserve; its
      // agent is then marked so later passes this turn skip it.
      if (retrofitFleets.Values[i].CanRetrofit(out retrofitCost, out errorMsg))
      {
        if (bankAccount >= retrofitCost + reserveLimit)
        {
          bankAccount -= retrofitCost;
          Empire.DepartmentOfDefense.OrderRetrofitFleet(retrofitFleets.Values[i]);

          if (retrofitFleets.Values[i].FleetAgent != null)
            retrofitFleets.Values[i].FleetAgent.AIAlreadyUseIt = true;
        }
      }
    }
  }
}
