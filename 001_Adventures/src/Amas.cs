/*
 * Runs a multi-agent valuation model for one AI empire's diplomacy. On the first cycle it builds a
 * fixed set of agents, some global and some per rival non-pirate empire, loads their curves from
 * datatables and wires weighted UP/DOWN influences between them. Each AI cycle then goes
 * BeginProcess, Process, EndProcess. Agents are refreshed and computed agents record a starting
 * value, every enabled agent is processed for a fixed number of rounds, and treaty agents that
 * pass their output check are collected, thinned and published into AIContext. Query methods read
 * agent values and test proposed diplomatic terms against the agents, and EndProcess posts the
 * technology orientation list to the blackboard.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using UnityEngine;

/// <summary>
/// Owns the agent list for one empire. ValidTreatyList and TechnoOrientation are cleared each cycle
/// and AIContext keys are rewritten each Process, so readers see only the latest cycle's results.
/// </summary>
public class Amas : Minister
{
  const string amasRegistry = "/Game/AI/Amas/";

  /// <summary>
  /// Number of rounds Process runs over the agents in every cycle.
  /// </summary>
  const int loopMaxNb = 40;

  /// <summary>
  /// Filled once by Create and never reordered here. Every lookup below scans it linearly and
  /// returns the first match, so creation order decides which agent answers when several share a
  /// type.
  /// </summary>
  readonly List<Agent> agentList;

  /// <summary>
  /// Set after the first BeginProcess has run Create, so the agent graph is built only once per
  /// Amas instance.
  /// </summary>
  bool initialized;

  /// <summary>
  /// Curve table loaded in Create; every agent's response curve is read from it there.
  /// </summary>
  IDatatable<AmasCurve> curveDatabase;
  public List<DEBUG_avtValue> DEBUG_avtValueList;

  /// <summary>
  /// Sizes TokenConnexionDesiredByEmpire to the galaxy's empire count, so it is indexed by
  /// Empire.Index. The game service and its galaxy must already exist when the minister is
  /// constructed, and the assert is the only check.
  /// </summary>
  public Amas(AI_Master parent) : base(parent)
  {
    DEBUG_avtValueList = new List<DEBUG_avtValue>();
    agentList = new List<Agent>();
    ValidTreatyList = new List<AgentComputed>();
    TechnoOrientation = new List<ScienceMinister.TechnoOrientation>();

    AIContext = new Dictionary<StaticString, object>();

    IGameService gameService = _Services.GetService<IGameService>();
    Diagnostics.Assert(gameService != null);
    TokenConnexionDesiredByEmpire = new int[gameService.Game.Galaxy.Empires.Length];
    for (int i = 0; i < gameService.Game.Galaxy.Empires.Length; i++)
    {
      TokenConnexionDesiredByEmpire[i] = 0;
    }
    NegociationBalance = 0f;
  }

  /// <summary>
  /// Keys are built in RefreshAIContext as "Output " plus the agent type, followed for targeted
  /// agents by a space, the target's faction name and its index.
  /// </summary>
  public Dictionary<StaticString, object> AIContext { get; private set; }

  public float NegociationBalance { get; set; }

  public List<ScienceMinister.TechnoOrientation> TechnoOrientation { get; private set; }

  /// <summary>
  /// One slot per empire, indexed by Empire.Index and starting at zero; IsConnexionSpaceTenseToken
  /// treats a slot as set when it is above zero.
  /// </summary>
  public int[] TokenConnexionDesiredByEmpire { get; private set; }

  public override string Name
  {
    get { return "Amas"; }
  }

  /// <summary>
  /// Treaty agents that passed SelectTreaty and survived FilterTreaty in the current cycle, cleared
  /// at the start of each BeginProcess.
  /// </summary>
  public List<AgentComputed> ValidTreatyList { get; private set; }

  /// <summary>
  /// Each phase does all its work synchronously and yields a single null at the end, so the whole
  /// phase completes on the first MoveNext.
  /// </summary>
  public override System.Collections.IEnumerator BeginProcess()
  {
    // Create needs Empire and its player faction, so agent construction waits for the first cycle
    // instead of running in the constructor.
    if (!this.initialized)
    {
      this.Create(this.Empire.Player.Faction.Affinity);
      Diagnostics.Log("[AMAS] Amas empire " + this.Empire.Player.Faction.Name + " initialized");
      this.initialized = true;
    }
    // Both lists are per-cycle outputs. Clearing them here keeps last cycle's treaties out of
    // SelectTreaty's additions, out of CheckOffer with mustBeValid and out of the blackboard
    // message.
    TechnoOrientation.Clear();
    ValidTreatyList.Clear();

    // Every agent is refreshed and begun, including disabled ones; only the compute pass below
    // skips disabled agents.
    foreach (var agent in agentList)
    {
      agent.RefreshValue();
      agent.BeginProcess();
    }

    // Computed agents get their value now, and ValueInit freezes it before the Process rounds
    // change Value. RemoveTreatyFiltered later compares treaties on this frozen ValueInit first
    // and uses Value only to break near-ties.
    var agentIndex = 0;
    while (agentIndex < agentList.Count)
    {
      Agent agent = this.agentList[agentIndex];
      if (agent is AgentComputed && agent.Enable)
      {
        (agent as AgentComputed).Compute();
        (agent as AgentComputed).ValueInit = (agent as AgentComputed).Value;
      }
      agentIndex++;
    }
    yield return null;
  }

  public override System.Collections.IEnumerator Process()
  {
    int loopNb = 0;

    List<InfluenceTrend<AmasTrendType, float>> influenceList = new List<InfluenceTrend<AmasTrendType, float>>();
    List<StaticString> influenceOriginList = new List<StaticString>();
    // A do-while with a constant count, so exactly loopMaxNb rounds always run. In each round
    // every enabled agent is processed and then refreshed against this Amas before the next agent
    // runs, so the order within a round follows agentList.
    do
    {
      int agentIndex = 0;
      while (agentIndex < agentList.Count)
      {
        Agent ag = this.agentList[agentIndex];
        if (!ag.Enable)
        {
          agentIndex++;
          continue;
        }
        ag.Process();
        ag.RefreshContext(this);

        influenceList.Clear();
        influenceOriginList.Clear();
        agentIndex++;
      }

      loopNb++;
    } while (loopNb < loopMaxNb);

    // Order matters here. FilterTreaty only prunes what SelectTreaty has just added, and
    // RefreshAIContext publishes treaty values only for agents still in ValidTreatyList after
    // filtering.
    SelectTreaty();
    FilterTreaty();
    RefreshAIContext();

    yield return null;
  }

  public override System.Collections.IEnumerator EndProcess()
  {
    // Unlike Process, this pass runs EndProcess on every agent regardless of Enable.
    int agentIndex = 0;
    while (agentIndex < agentList.Count)
    {
      Agent agent = this.agentList[agentIndex];
      agent.EndProcess();
      agentIndex++;
    }

    // The message carries an array made by ToArray, so clearing TechnoOrientation next cycle does
    // not empty the posted payload. Nothing is posted when the parent is not an AI_Master.
    var aiMaster = this.Parent as AI_Master;
    if (aiMaster != null)
    {
      // Speaker for Technology
      AIMessage message = new AIMessage(aiMaster.DiplomacyMinister, AI_Master.Message.DiplomacyTechnoNeedAlert, AIMessage.AIMessageType.Alert, 1, 1, TechnoOrientation.ToArray());
      aiMaster.AIBlackboard.AddMessage(message);
    }

    yield return null;
  }

  /// <summary>
  /// Returns true when a visible agent supports the proposed term for this contractor. It scans
  /// either all agents or, with mustBeValid, only this cycle's filtered treaties, and the first
  /// deciding agent ends the scan. Example: proposing CreateAllianceTerm to empire 2 returns true
  /// if a CreateAllianceTerm agent aimed at 2 comes first, false if an InviteToAllianceTerm agent
  /// aimed at 2 comes first, and true for any LeaveAllianceTerm agent whatever its target.
  /// </summary>
  public bool CheckOffer(Term term, Empire contractor, bool mustBeValid = false)
  {
    // A ceasefire is accepted before any agent is consulted.
    if (term.Name.ToString().Equals("CeaseFireTerm"))
    {
      return true;
    }
    List<Agent> testedAgentList;
    if (mustBeValid)
    {
      testedAgentList = ValidTreatyList.Cast<Agent>().ToList();
    }
    else
    {
      testedAgentList = agentList;
    }
    for (int i = 0; i < testedAgentList.Count; i++)
    {
      Agent tmpAgent = testedAgentList[i];
      // Hidden agents never decide the answer; the scan moves on to the next agent.
      if (tmpAgent.Hide)
      {
        continue;
      }
      // For an alliance invitation, a CreateAllianceTerm agent aimed at the contractor or any
      // LeaveAllianceTerm agent accepts, and all other agents are passed over.
      if (term.Name.ToString().Equals("InviteToAllianceTerm"))
      {
        if (tmpAgent.Type.ToString().Equals("CreateAllianceTerm") && tmpAgent.ValueTarget.Index == contractor.Index)
        {
          return true;
        }
        else if (tmpAgent.Type.ToString().Equals("LeaveAllianceTerm"))
        {
          return true;
        }
      }
      else if (term.Name.ToString().Equals("CreateAllianceTerm"))
      {
        if (tmpAgent.Type.ToString().Equals("CreateAllianceTerm") && tmpAgent.ValueTarget.Index == contractor.Index)
        {
          return true;
        }
        else if (tmpAgent.Type.ToString().Equals("InviteToAllianceTerm") && tmpAgent.ValueTarget.Index == contractor.Index)
        {
          return false;
        }
        else if (tmpAgent.Type.ToString().Equals("LeaveAllianceTerm"))
        {
          return true;
        }
      }
      else if (tmpAgent.Type.ToString().Equals(term.Name.ToString()) && tmpAgent.ValueTarget.Index == contractor.Index)
      {
        return true;
      }
    }
    // Finding no deciding agent, including when the scanned list is empty, means refusal.
    return false;
  }

  /// <summary>
  /// On enlève les accords les plus mauvais afin de ne pas obtenir un empire au système amical.
  /// </summary>
  public void FilterTreaty()
  {
    // Pruning runs in two passes over ValidTreatyList. First, each rival non-pirate empire keeps
    // at most one treaty aimed at it. Then, among the CreateAllianceTerm treaties that remain
    // across all rivals, at most one is kept. Example: if rivals 1 and 2 each still hold an
    // alliance treaty after the first pass, the second pass drops one of them.
    IGameService gameService = _Services.GetService<IGameService>();
    Diagnostics.Assert(gameService != null);
    Empire[] empireList = gameService.Game.Galaxy.Empires;

    for (int empireIndex = 0; empireIndex < empireList.Length; empireIndex++)
    {
      if (empireList[empireIndex] != Empire && empireList[empireIndex].EmpirePlayerType != Empire.PlayerType.Pirates)
      {
        // Treaties with no target never match here, so the per-empire pass leaves them alone.
        List<AgentComputed> validTreatyForEmpire = ValidTreatyList.Where(agentTreaty => agentTreaty.ValueTarget != null && agentTreaty.ValueTarget.Index == empireList[empireIndex].Index).ToList();
        RemoveTreatyFiltered(ref validTreatyForEmpire);
      }
    }
    // Built from the list after the per-empire pass, so only alliance treaties that already won
    // for their own rival compete here.
    List<AgentComputed> validAllianceInvitationForEmpire = ValidTreatyList.Where(agentTreaty => agentTreaty.Type.ToString().Equals("CreateAllianceTerm")).ToList();
    RemoveTreatyFiltered(ref validAllianceInvitationForEmpire);
  }

  /// <summary>
  /// Returns ValueFinal of the first agent of the given type aimed at valueTarget, or of the first
  /// agent of that type when no target is given. Unlike GetValueOfAgent it ignores IsTargeted. A
  /// miss logs a warning and returns 0, which callers cannot tell apart from a real zero.
  /// </summary>
  public float GetFinalValueOfAgent(StaticString agentType, Empire valueTarget = null)
  {
    for (int agentIndex = 0; agentIndex < this.agentList.Count; agentIndex++)
    {
      Agent agent = this.agentList[agentIndex];
      if (agent.Type.ToString().Equals(agentType.ToString()))
      {
        if (valueTarget == null || agent.ValueTarget.Index == valueTarget.Index)
        {
          return agent.ValueFinal;
        }
      }
    }
    Diagnostics.LogWarning("AMAS : Agent of type " + agentType + " not found");
    return 0.0f;
  }

  /// <summary>
  /// Matches on DebugName rather than Type and returns the raw Value of the first match, or 0 with
  /// a warning.
  /// </summary>
  public float GetValueOfAgentByName(StaticString debugName)
  {
    foreach (var agent in this.agentList)
    {
      if (agent.DebugName.ToString().Equals(debugName.ToString()))
      {
        return agent.Value;
      }
    }
    Diagnostics.LogWarning("AMAS : Agent not found " + debugName.ToString());
    return 0.0f;
  }

  /// <summary>
  /// Untargeted agents match on type alone. For a targeted type, a call without a target returns
  /// null at the first agent of that type, with no warning. A call with a target keeps scanning
  /// until an agent aimed at that empire appears, and otherwise returns null with a warning.
  /// </summary>
  public Agent GetAgentByType(StaticString agentType, Empire valueTarget = null)
  {
    for (int agentIndex = 0; agentIndex < this.agentList.Count; agentIndex++)
    {
      Agent agent = this.agentList[agentIndex];
      if (agent.Type.ToString().Equals(agentType.ToString()))
      {
        if (agent.IsTargeted)
        {
          if (valueTarget == null)
          {
            return null;
          }
          else if (agent.ValueTarget.Index == valueTarget.Index)
          {
            return agent;
          }
        }
        else
        {
          return agent;
        }
      }
    }
    Diagnostics.LogWarning("AMAS : Agent of type " + agentType + " not found");
    return null;
  }

  /// <summary>
  /// Uses the same search rules as GetAgentByType but yields Value. A targeted type asked without a
  /// target gives 0 at once, without the not-found warning.
  /// </summary>
  public float GetValueOfAgent(StaticString agentType, Empire valueTarget = null)
  {
    for (int agentIndex = 0; agentIndex < this.agentList.Count; agentIndex++)
    {
      Agent agent = this.agentList[agentIndex];
      if (agent.Type.ToString().Equals(agentType.ToString()))
      {
        if (agent.IsTargeted)
        {
          if (valueTarget == null)
          {
            return 0f;
          }
          else if (agent.ValueTarget.Index == valueTarget.Index)
          {
            return agent.Value;
          }
        }
        else
        {
          return agent.Value;
        }
      }
    }
    Diagnostics.LogWarning("AMAS : Agent of type " + agentType + " not found");
    return 0;
  }

  /// <summary>
  /// target.Index must lie within the empire count captured at construction, or the array access
  /// throws.
  /// </summary>
  public bool IsConnexionSpaceTenseToken(Empire target)
  {
    return TokenConnexionDesiredByEmpire[target.Index] > 0;
  }

  public void RefreshAIContext()
  {
    // Each key is removed before it may be re-added, so an agent that stops qualifying loses its
    // entry instead of keeping a stale value. Example: a PeaceTerm agent aimed at an empire with
    // index 3 writes its ValueFinal under "Output PeaceTerm ", then that empire's faction name,
    // then "3", and only while it is in ValidTreatyList.
    foreach (Agent agent in agentList)
    {
      StaticString key = "Output " + agent.Type.ToString();
      if (agent.ValueTarget != null)
      {
        key += " " + agent.ValueTarget.Player.Faction.Name;
        key += agent.ValueTarget.Index.ToString();
      }
      if (AIContext.ContainsKey(key))
      {
        AIContext.Remove(key);
      }

      // Treaty agents are published only if they survived filtering, with ValueFinal. Any other
      // agent is published with Value when its own AllowOutputEffect check passes.
      if (DEBUG_IsTreatyAgent(agent))
      {
        AgentComputed tmpAgent = agent as AgentComputed;
        if (tmpAgent != null)
        {
          if (ValidTreatyList.Contains(tmpAgent))
          {
            AIContext.Add(key, tmpAgent.ValueFinal);
          }
        }
      }
      else if (agent.AllowOutputEffect())
      {
        AIContext.Add(key, agent.Value);
      }
    }
  }

  /// <summary>
  /// Keeps one treaty of the given group in ValidTreatyList and removes the rest; the passed list
  /// itself is only read. A candidate whose ValueInit is within 0.1 of the current best is decided
  /// by the higher Value, otherwise the higher ValueInit wins. Example: ValueInit 0.5, 0.55 and 0.8
  /// with Values 0.6, 0.4 and 0.2. The second loses the Value tie-break to the first, then the
  /// third beats the first on ValueInit, leaving only the third.
  /// </summary>
  public void RemoveTreatyFiltered(ref List<AgentComputed> validTreatyForEmpire)
  {
    // A group of zero or one treaty needs no choice and leaves ValidTreatyList untouched.
    if (validTreatyForEmpire.Count > 1)
    {
      AgentComputed mostIntersting = validTreatyForEmpire[0];
      for (int treatyIndex = 1; treatyIndex < validTreatyForEmpire.Count; treatyIndex++)
      {
        if (Mathf.Abs(validTreatyForEmpire[treatyIndex].ValueInit - mostIntersting.ValueInit) < 0.1f)
        {
          if (validTreatyForEmpire[treatyIndex].Value > mostIntersting.Value)
          {
            ValidTreatyList.Remove(mostIntersting);
            mostIntersting = validTreatyForEmpire[treatyIndex];
          }
          else
          {
            ValidTreatyList.Remove(validTreatyForEmpire[treatyIndex]);
          }
        }
        else if (validTreatyForEmpire[treatyIndex].ValueInit > mostIntersting.ValueInit)
        {
          ValidTreatyList.Remove(mostIntersting);
          mostIntersting = validTreatyForEmpire[treatyIndex];
        }
        else
        {
          ValidTreatyList.Remove(validTreatyForEmpire[treatyIndex]);
        }
      }
    }
  }

  /// <summary>
  /// Rebuilds the candidate treaty set by appending each treaty-type computed agent whose
  /// AllowOutputEffect passes. It relies on BeginProcess having cleared ValidTreatyList; otherwise
  /// agents from earlier cycles would remain and repeat.
  /// </summary>
  public void SelectTreaty()
  {
    for (int i = 0; i < agentList.Count; i++)
    {
      Agent agent = agentList[i];
      if (DEBUG_IsTreatyAgent(agent))
      {
        AgentComputed tmpAgent = agent as AgentComputed;
        // Treaty-type agents that are not AgentComputed are skipped, because ValidTreatyList holds
        // only computed agents.
        if (tmpAgent != null && tmpAgent.AllowOutputEffect())
        {
          ValidTreatyList.Add(tmpAgent);
        }
      }
    }
  }

  #region DEBUG
  private void DEBUG_RecordAvtValue(Agent agent, int loopNb)
  {
    if (agent is AgentComputed)
    {
      return;
    }

    DEBUG_avtValue findAvt = DEBUG_avtValueList.Find(o => o.name.ToString().Equals(agent.DebugName.ToString()));

    if (findAvt == null)
    {
      if (loopNb == 0)
      {
        findAvt = new DEBUG_avtValue(loopMaxNb);
        findAvt.name = agent.DebugName;

        findAvt.valueList[loopNb] = agent.Value;
        DEBUG_avtValueList.Add(findAvt);
      }
      else
      {
        Diagnostics.Log("DEBUG : " + agent.DebugName.ToString() + " not found in AvtValueList");
      }
    }
    else
    {
      findAvt.valueList[loopNb] = agent.Value;
    }
  }

  private void DEBUG_LogAvtValue()
  {
    foreach (DEBUG_avtValue avt in DEBUG_avtValueList)
    {
      Diagnostics.Log(avt.name.ToString());
      StaticString str = string.Empty;
      for (int i = 0; i < avt.valueList.Length; i++)
      {
        str += avt.valueList[i].ToString();
        str += " ";
      }
      Diagnostics.Log("Value list " + str.ToString());
    }
    DEBUG_avtValueList.Clear();
  }

  /// <summary>
  /// Lists the nine treaty type names. SelectTreaty and RefreshAIContext use this test to route
  /// agents through treaty filtering instead of publishing them directly.
  /// </summary>
  private bool DEBUG_IsTreatyAgent(Agent agent)
  {
    return agent.Type.ToString().Equals("PeaceTerm") ||
           agent.Type.ToString().Equals("DeclareWarTerm") ||
           agent.Type.ToString().Equals("CeaseFireTerm") ||
           agent.Type.ToString().Equals("OpenBordersTerm") ||
           agent.Type.ToString().Equals("CooperationAgreementTerm") ||
           agent.Type.ToString().Equals("LeaveAllianceTerm") ||
           agent.Type.ToString().Equals("CreateAllianceTerm") ||
           agent.Type.ToString().Equals("ColdWarTerm") ||
           agent.Type.ToString().Equals("InviteToAllianceTerm");
  }

  private void DEBUG_SelectMilitaryPower()
  {
    StaticString key = "OUTPUTIncrease Military Power";
    if (AIContext.ContainsKey(key))
    {
      AIContext.Remove(key);
    }
    if (DEBUG_GetCriticityMaxValue("MilitaryBalance") > 0.5f)
    {
      float value = DEBUG_ComputeMeanValue("MilitaryBalance");
      AIContext.Add(key, value);
    }
  }

  private void DEBUG_SelectConnectionSpaceTense()
  {
    foreach (var agent in agentList)
    {
      if (agent is Agent && agent.Type.ToString().Equals("ConnectionSpaceTense"))
      {
        var tmpAgent = agent;
        StaticString key = "OUTPUTIncrease Space Connection with ";
        key += tmpAgent.ValueTarget.Player.Faction.Name.ToString();
        if (AIContext.ContainsKey(key))
        {
          AIContext.Remove(key);
        }
        if (tmpAgent.AllowOutputEffect())
        {
          AIContext.Add(key, tmpAgent.Value);
        }
      }
    }
  }

  private void DEBUG_SelectTreaty()
  {
  }

  private void DEBUG_SelectSearch()
  {
    foreach (var agent in agentList)
    {
      if (agent is Agent && agent.Type.ToString().Contains("Tech"))
      {
        AgentTechnology tmpAgent = agent as AgentTechnology;
        StaticString key = "OUTPUTSearch for ";
        key += agent.Type.ToString();
        if (AIContext.ContainsKey(key))
        {
          AIContext.Remove(key);
        }

        if (!tmpAgent.Hide && tmpAgent.CriticityMax != null && tmpAgent.CriticityMax.Influence.InfluenceValue > 0.5)
        {
          AIContext.Add(key, tmpAgent.Value);
        }
      }
    }
  }

  private float DEBUG_ComputeMeanValue(StaticString type)
  {
    float meanValue = 0f;
    int agentNumber = 0;
    foreach (var agent in agentList)
    {
      if (agent.Type.ToString().Equals(type))
      {
        meanValue += agent.Value;
        agentNumber += 1;
      }
    }
    return agentNumber != 0 ? meanValue / agentNumber : 0;
  }

  private float DEBUG_GetCriticityMaxValue(StaticString type)
  {
    float criticityMaxValue = 0f;
    foreach (Agent item in agentList)
    {
      Agent tmpAgent = item;
      if (tmpAgent.Type.ToString().Equals(type) && tmpAgent.CriticityMax != null && !tmpAgent.Hide)
      {
        criticityMaxValue = tmpAgent.CriticityMax.Influence.InfluenceValue;
      }
    }
    return criticityMaxValue;
  }

  public bool DEBUG_IsWarRatherPeace(Empire target, out float score)
  {
    // we have to search in the agentList because the peaceOffer is not yet in diplomacmyMinister at this moment.
    List<Agent> warPeaceAgentList = new List<Agent>();
    // Gathers the DeclareWarTerm and PeaceTerm agents aimed at the given target; agents of any
    // other type are ignored.
    foreach (Agent item in agentList)
    {
      Agent tmpAgent = item;
      if (tmpAgent.Type.ToString().Equals("DeclareWarTerm"))
      {
        if (tmpAgent.ValueTarget.Index == target.Index)
        {
          warPeaceAgentList.Add(tmpAgent);
        }
      }
      else if (tmpAgent.Type.ToString().Equals("PeaceTerm"))
      {
        if (tmpAgent.ValueTarget.Index == target.Index)
        {
          warPeaceAgentList.Add(tmpAgent);
        }
      }
    }

    Agent bestValueAgent = warPeaceAgentList[0];
    float valueDelta = 0f;
    foreach (var item in warPeaceAgentList)
    {
      float localValueDelta = item.Value - bestValueAgent.Value;
      if (bestValueAgent.Value < item.Value && localValueDelta < 0.1f)
      {
        bestValueAgent = item;
        valueDelta = localValueDelta;
      }
    }

    // A score is set and true returned only when the chosen agent is the war agent; any other
    // outcome returns false with a score of 0.
    if (bestValueAgent != null && bestValueAgent.Type.ToString().Equals("DeclareWarTerm"))
    {
      score = valueDelta*10f;
      return true;
    }
    score = 0f;
    return false;
  }

  private void testAVT()
  {
    int i = 0;
    IAdaptativeValueTracker avt = new AdaptativeValueTrackerBuilder().lowerBound(0).upperBound(10).deltaMin(0.001).startValue(1).build();
    while (Mathf.Abs((float)(avt.Value - 9.208)) > 0.001)
    {
      Diagnostics.Log("============================");
      Diagnostics.Log("Cycle number " + ++i);
      Diagnostics.Log("DeltaValue = " + avt.AdvancedAdaptativeValueTracker.DeltaManager.Delta);
      Diagnostics.Log("CurrentValue = " + avt.Value);
      if (avt.Value < 9.208)
      {
        avt.AdjustValue(Feedback.GREATER);
        Diagnostics.Log("-> Increasing value");
      }
      else if (avt.Value > 9.208)
      {
        avt.AdjustValue(Feedback.LOWER);
        Diagnostics.Log("-> Decreasing value");
      }
      else
      {
        avt.AdjustValue(Feedback.GOOD);
        Diagnostics.Log("-> Good value");
      }
      Diagnostics.Log("DeltaValue = " + avt.AdvancedAdaptativeValueTracker.DeltaManager.Delta);
      Diagnostics.Log("CurrentValue = " + avt.Value);
    }
  }
  #endregion DEBUG

  /// <summary>
  /// Builds the whole agent graph once. Global agents are created first, then one group per rival,
  /// then the influence links. The links are wired only after every agent exists, so any pair can
  /// be linked regardless of creation order.
  /// </summary>
  public void Create(StaticString affinityName)
  {
    // Load curve recipe
    curveDatabase = _Datatables.GetDatatable<IDatatable<AmasCurve>>();

    IGameService gameService = _Services.GetService<IGameService>();
    AI_Master aiMaster = this.Empire.AI as AI_Master;
    Diagnostics.Assert(gameService != null);
    Diagnostics.Assert(affinityName != null);
    Diagnostics.Assert(aiMaster != null);
    Diagnostics.Assert(curveDatabase != null);

    // Each curve is looked up under the affinity name prefixed to its base key, with the entry
    // under the bare base key passed as the second argument for when no affinity-specific curve
    // exists. For an affinity "X", the peace curve key is "XPeace".
    AnimationCurve connexionSpaceTenseCurve = curveDatabase.GetValue(affinityName + "ConnectionSpaceTense", curveDatabase.GetValue("ConnectionSpaceTense")).curve;
    AnimationCurve militaryBalanceCurve = curveDatabase.GetValue(affinityName + "MilitaryBalance", curveDatabase.GetValue("MilitaryBalance")).curve;
    AnimationCurve peaceCurve = curveDatabase.GetValue(affinityName + "Peace", curveDatabase.GetValue("Peace")).curve;
    AnimationCurve warCurve = curveDatabase.GetValue(affinityName + "War", curveDatabase.GetValue("War")).curve;
    AnimationCurve openBordersCurve = curveDatabase.GetValue(affinityName + "OpenBorders", curveDatabase.GetValue("OpenBorders")).curve;
    AnimationCurve cooperationAgreementCurve = curveDatabase.GetValue(affinityName + "CooperationAgreement", curveDatabase.GetValue("CooperationAgreement")).curve;
    AnimationCurve allianceCurve = curveDatabase.GetValue(affinityName + "Alliance", curveDatabase.GetValue("Alliance")).curve;
    AnimationCurve ceaseFireCurve = curveDatabase.GetValue(affinityName + "CeaseFire", curveDatabase.GetValue("CeaseFire")).curve;
    AnimationCurve needAllianceCurve = curveDatabase.GetValue(affinityName + "NeedAlliance", curveDatabase.GetValue("NeedAlliance")).curve;
    AnimationCurve leaveAllianceCurve = curveDatabase.GetValue(affinityName + "LeaveAlliance", curveDatabase.GetValue("LeaveAlliance")).curve;
    AnimationCurve diplomaticAttitudeCurve = curveDatabase.GetValue(affinityName + "DiplomaticAttitude", curveDatabase.GetValue("DiplomaticAttitude")).curve;
    AnimationCurve militaryProductionCurve = curveDatabase.GetValue(affinityName + "MilitaryProduction", curveDatabase.GetValue("MilitaryProduction")).curve;
    AnimationCurve allowWarCurve = curveDatabase.GetValue(affinityName + "AllowWar", curveDatabase.GetValue("AllowWar")).curve;
    AnimationCurve technoCostCurve = curveDatabase.GetValue(affinityName + "TechnoCost", curveDatabase.GetValue("TechnoCost")).curve;
    AnimationCurve negociationBalanceCurve = curveDatabase.GetValue(affinityName + "NegociationBalance", curveDatabase.GetValue("NegociationBalance")).curve;
    AnimationCurve sourceIncomeCurve = curveDatabase.GetValue(affinityName + "SourceIncome", curveDatabase.GetValue("SourceIncome")).curve;
    AnimationCurve coldWarCurve = curveDatabase.GetValue(affinityName + "ColdWar", curveDatabase.GetValue("ColdWar")).curve;

    // Create techno agent;
    AgentTechnology agentT04 = new AgentTechnology();
    // Each technology agent gets the science department's cost for its tech as an argument, with
    // 3000 passed to that cost query. Its type name is what the influence wiring below matches on.
    agentT04.Create("TechT04Cost", technoCostCurve, Empire, 0, aiMaster.Empire.DepartmentOfScience.GetTechnoCost("TechT04", 3000), false);
    agentList.Add(agentT04);

    AgentTechnology agentT07 = new AgentTechnology();
    agentT07.Create("TechT07Cost", technoCostCurve, Empire, 0, aiMaster.Empire.DepartmentOfScience.GetTechnoCost("TechT07", 3000), false);
    agentList.Add(agentT07);

    AgentTechnology agentT13 = new AgentTechnology();
    agentT13.Create("TechT13Cost", technoCostCurve, Empire, 0, aiMaster.Empire.DepartmentOfScience.GetTechnoCost("TechT13", 3000), false);
    agentList.Add(agentT13);

    // Create allaince agent
    NeedAlliance needAlliay = new NeedAlliance();
    // NeedAlliance, LeaveAllianceTerm, MilitaryProduction, AllowWar and SourceIncome are created
    // without a rival passed in. The wiring below therefore links them without comparing target
    // indices.
    needAlliay.Create("NeedAlliance", needAllianceCurve, Empire, 0, 1, false);
    agentList.Add(needAlliay);

    // Treaty thresholds come from the personality registry, with 0.5 passed as the default for
    // each key.
    float threshold = Empire.PersonalityController.GetRegistryValue("/Game/AI/Ministers/DiplomacyMinister/AmasLeaveAllianceTreatyThreshold", 0.5f);
    LeaveAllianceTreaty leaveTreaty = new LeaveAllianceTreaty();
    leaveTreaty.Create("LeaveAllianceTerm", leaveAllianceCurve, Empire, 0, 1, threshold, false);
    agentList.Add(leaveTreaty);

    // Create Military Production
    AgentMilitaryProduction militaryProduction = new AgentMilitaryProduction();
    militaryProduction.Create("MilitaryProduction", militaryProductionCurve, Empire, 0, 1, false);
    agentList.Add(militaryProduction);

    // Create AllowWar
    AllowWar allowWarAgent = new AllowWar();
    allowWarAgent.Create("AllowWar", allowWarCurve, Empire, 0, 1, false);
    agentList.Add(allowWarAgent);

    // Create source income agent;
    AgentSourceIncome agentSourceIncome = new AgentSourceIncome();
    agentSourceIncome.Create("SourceIncome", sourceIncomeCurve, Empire, 0, 1, false);
    agentList.Add(agentSourceIncome);

    // Rivals are every other empire except pirates. Each gets its own DiplomaticAttitude,
    // NegociationBalance and ColdWarTerm agents, one agent per matching term in the term table,
    // and one per matching attitude-modifier entry.
    foreach (var empireItem in gameService.Game.Galaxy.Empires)
    {
      if (empireItem != Empire && empireItem.EmpirePlayerType != Empire.PlayerType.Pirates)
      {
        AgentDiplomaticAttitude agentDA = new AgentDiplomaticAttitude();
        agentDA.Create("DiplomaticAttitude", diplomaticAttitudeCurve, Empire, empireItem, -200, 200, false);
        agentList.Add(agentDA);

        AgentNegociationBalance agentNB = new AgentNegociationBalance();
        agentNB.Create("NegociationBalance", negociationBalanceCurve, Empire, empireItem, -1, 1, false);
        agentList.Add(agentNB);

        // threshold is shared by every agent kind, so each branch reloads it from its own registry
        // key just before use.
        threshold = Empire.PersonalityController.GetRegistryValue("/Game/AI/Ministers/DiplomacyMinister/AmasColdWarThreshold", 0.5f);
        ColdWarTreaty coldWarTreat = new ColdWarTreaty();
        coldWarTreat.Create("ColdWarTerm", coldWarCurve, Empire, empireItem, 0, 1, threshold, false);
        agentList.Add(coldWarTreat);

        IDatatable<Term> termDatatable = _Datatables.GetDatatable<IDatatable<Term>>();
        Diagnostics.Assert(termDatatable != null, "[AMAS] Create : term's datatable is null.");
        // Term entries are matched by name. A term absent from the table gets no agent for this
        // rival, and a name listed twice gets two.
        foreach (var term in termDatatable.GetValues())
        {
          if (term.ToString().Equals("PeaceTerm"))
          {
            threshold = Empire.PersonalityController.GetRegistryValue("/Game/AI/Ministers/DiplomacyMinister/AmasPeaceTreatyThreshold", 0.5f);
            PeaceTreaty agent = new PeaceTreaty();
            agent.Create(term.ToString(), peaceCurve, Empire, empireItem, 0, 1, threshold, false);
            agentList.Add(agent);
          }
          if (term.ToString().Equals("DeclareWarTerm"))
          {
            threshold = Empire.PersonalityController.GetRegistryValue("/Game/AI/Ministers/DiplomacyMinister/AmasWarTreatyThreshold", 0.5f);
            WarTreaty agent = new WarTreaty();
            agent.Create(term.ToString(), warCurve, Empire, empireItem, 0, 1, threshold, false);
            agentList.Add(agent);
          }
          if (term.ToString().Equals("CeaseFireTerm"))
          {
            threshold = Empire.PersonalityController.GetRegistryValue("/Game/AI/Ministers/DiplomacyMinister/AmasCeaseFireTreatyThreshold", 0.5f);
            CeaseFireTreaty agent = new CeaseFireTreaty();
            agent.Create(term.ToString(), ceaseFireCurve, Empire, empireItem, 0, 1, threshold, false);
            agentList.Add(agent);
          }
          if (term.ToString().Equals("OpenBordersTerm"))
          {
            threshold = Empire.PersonalityController.GetRegistryValue("/Game/AI/Ministers/DiplomacyMinister/AmasOpenBorderTreatyThreshold", 0.5f);
            OpenBorderTreaty agent = new OpenBorderTreaty();
            agent.Create(term.ToString(), openBordersCurve, Empire, empireItem, 0, 1, threshold, false);
            agentList.Add(agent);
          }
          if (term.ToString().Equals("CooperationAgreementTerm"))
          {
            threshold = Empire.PersonalityController.GetRegistryValue("/Game/AI/Ministers/DiplomacyMinister/AmasCooperationAgreementTreatyThreshold", 0.5f);
            CooperationAgreementTreaty agent = new CooperationAgreementTreaty();
            agent.Create(term.ToString(), cooperationAgreementCurve, Empire, empireItem, 0, 1, threshold, false);
            agentList.Add(agent);
          }
          if (term.ToString().Equals("CreateAllianceTerm"))
          {
            threshold = Empire.PersonalityController.GetRegistryValue("/Game/AI/Ministers/DiplomacyMinister/AmasAllianceTreatyThreshold", 0.5f);
            AllianceTreaty agent = new AllianceTreaty();
            agent.Create(term.ToString(), allianceCurve, Empire, empireItem, 0, 1, threshold, false);
            agentList.Add(agent);
          }
          if (term.ToString().Equals("InviteToAllianceTerm"))
          {
            // Invitations share the alliance curve and the alliance threshold key with
            // CreateAllianceTerm.
            threshold = Empire.PersonalityController.GetRegistryValue("/Game/AI/Ministers/DiplomacyMinister/AmasAllianceTreatyThreshold", 0.5f);
            InviteAllianceTreaty agent = new InviteAllianceTreaty();
            agent.Create(term.ToString(), allianceCurve, Empire, empireItem, 0, 1, threshold, false);
            agentList.Add(agent);
          }
        }

        // Create Diplomatic Attitude Modifier Agent
        IDatatable<AttitudeModifierDatatableElement> attitudeModifierDatatable = _Datatables.GetDatatable<IDatatable<AttitudeModifierDatatableElement>>();
        Diagnostics.Assert(null != attitudeModifierDatatable, "[AMAS] Create : attitudeModifier's datatable is null.");
        // The ConnectionSpaceTense and MilitaryBalance agents take their bounds from the modifier
        // entry's LimitMin and LimitMax instead of fixed numbers.
        foreach (var attitudeModifierDatatableElement in attitudeModifierDatatable.GetValues())
        {
          if (attitudeModifierDatatableElement.Name.ToString().Equals("DiplomaticAttitudeModifierConnectionSpaceTense"))
          {
            AgentConnexionSpaceTense agentCST = new AgentConnexionSpaceTense();
            agentCST.Create("ConnectionSpaceTense", connexionSpaceTenseCurve, Empire, empireItem, attitudeModifierDatatableElement.LimitMin, attitudeModifierDatatableElement.LimitMax, false);
            agentList.Add(agentCST);
          }
          if (attitudeModifierDatatableElement.Name.ToString().Equals("DiplomaticAttitudeModifierMilitaryBalance"))
          {
            AgentMilitaryPowerBalance agentMPB = new AgentMilitaryPowerBalance();
            agentMPB.Create("MilitaryBalance", militaryBalanceCurve, Empire, empireItem, attitudeModifierDatatableElement.LimitMin, attitudeModifierDatatableElement.LimitMax, true);
            agentList.Add(agentMPB);
          }
        }
      }
    }

    // Add influence
    foreach (var agent in agentList)
    {
      // Each block calls AddInfluence on the agent of one type, passing another agent, a trend and
      // a weight. Per-rival agents are linked only to agents aimed at the same rival, unless the
      // index check is inverted, and global agents are linked unconditionally. Example: with
      // rivals A, B and C, the PeaceTerm for A gets UP 50 links to the DeclareWarTerm agents for B
      // and C (two links) and a DOWN 100 link to the single TechT04Cost agent.
      if (agent.Type.ToString().Equals("PeaceTerm"))
      {
        for (int i = 0; i < agentList.Count; i++)
        {
          Agent tmpAgent = agentList[i];
          if (tmpAgent.Type.ToString().Equals("TechT04Cost"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.DOWN, 100);
          }
          else if (tmpAgent.Type.ToString().Equals("MilitaryBalance"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.DOWN, 50);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("DeclareWarTerm"))
          {
            // The inverted check links peace with one rival to war against each of the other
            // rivals.
            if (agent.ValueTarget.Index != tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 50);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("ConnectionSpaceTense"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 50);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("DiplomaticAttitude"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 30);
            }
          }
        }
      }

      if (agent.Type.ToString().Equals("DeclareWarTerm"))
      {
        for (int i = 0; i < agentList.Count; i++)
        {
          Agent tmpAgent = agentList[i];
          if (tmpAgent.Type.ToString().Equals("PeaceTerm"))
          {
            if (agent.ValueTarget.Index != tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 50);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("DeclareWarTerm"))
          {
            // The inequality here also keeps a war agent from linking to itself, since it shares
            // its own target index.
            if (agent.ValueTarget.Index != tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.DOWN, 50);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("MilitaryBalance"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 100);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("DiplomaticAttitude"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.DOWN, 30);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("AllowWar"))
          {
            // AllowWar is global, so every rival's war agent gets this UP 100 link.
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 100);
          }
        }
      }

      if (agent.Type.ToString().Equals("CeaseFireTerm"))
      {
        for (int i = 0; i < agentList.Count; i++)
        {
          Agent tmpAgent = agentList[i];
          if (tmpAgent.Type.ToString().Equals("DeclareWarTerm"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              // A ceasefire with a rival is linked DOWN 80 to war with that same rival and UP 30
              // to the attitude toward it.
              agent.AddInfluence(tmpAgent, AmasTrendType.DOWN, 80);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("DiplomaticAttitude"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 30);
            }
          }
        }
      }

      if (agent.Type.ToString().Equals("OpenBordersTerm"))
      {
        for (int i = 0; i < agentList.Count; i++)
        {
          Agent tmpAgent = agentList[i];
          if (tmpAgent.Type.ToString().Equals("TechT07Cost"))
          {
            // Open borders are linked DOWN 100 to TechT07Cost, plus same-rival UP links to peace
            // (50), military balance (30) and attitude (40).
            agent.AddInfluence(tmpAgent, AmasTrendType.DOWN, 100);
          }
          else if (tmpAgent.Type.ToString().Equals("PeaceTerm"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 50);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("MilitaryBalance"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 30);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("DiplomaticAttitude"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 40);
            }
          }
        }
      }

      if (agent.Type.ToString().Equals("CreateAllianceTerm"))
      {
        for (int i = 0; i < agentList.Count; i++)
        {
          Agent tmpAgent = agentList[i];
          if (tmpAgent.Type.ToString().Equals("MilitaryBalance"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.DOWN, 30);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("ConnectionSpaceTense"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.DOWN, 20);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("OpenBordersTerm"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 50);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("DeclareWarTerm"))
          {
            // The two checks are complementary. War against the same rival is linked DOWN 100 and
            // war against any other rival UP 30, so each DeclareWarTerm contributes exactly one
            // link.
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.DOWN, 100);
            }
            if (agent.ValueTarget.Index != tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 30);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("DiplomaticAttitude"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 50);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("NeedAlliance"))
          {
            // NeedAlliance and TechT13Cost are global, so each rival's alliance agent is linked to
            // them unconditionally.
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 100);
          }
          else if (tmpAgent.Type.ToString().Equals("TechT13Cost"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.DOWN, 100);
          }
        }
      }

      if (agent.Type.ToString().Equals("InviteToAllianceTerm"))
      {
        for (int i = 0; i < agentList.Count; i++)
        {
          Agent tmpAgent = agentList[i];
          // This is a separate if rather than else-if, but the type names differ, so one agent
          // still matches at most one branch.
          if (tmpAgent.Type.ToString().Equals("TechT13Cost"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.DOWN, 100);
          }
          if (tmpAgent.Type.ToString().Equals("OpenBordersTerm"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 50);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("DeclareWarTerm"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.DOWN, 100);
            }
            if (agent.ValueTarget.Index != tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 30);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("DiplomaticAttitude"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 50);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("NeedAlliance"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 100);
          }
        }
      }

      if (agent.Type.ToString().Equals("LeaveAllianceTerm"))
      {
        for (int i = 0; i < agentList.Count; i++)
        {
          Agent tmpAgent = agentList[i];
          // LeaveAllianceTerm has no rival of its own, so it links to the peace and ceasefire
          // agents of every rival. With three rivals that makes six UP 20 links.
          if (tmpAgent.Type.ToString().Equals("PeaceTerm"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 20);
          }
          else if (tmpAgent.Type.ToString().Equals("CeaseFireTerm"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 20);
          }
        }
      }

      if (agent.Type.ToString().Equals("NeedAlliance"))
      {
        for (int i = 0; i < agentList.Count; i++)
        {
          Agent tmpAgent = agentList[i];
          if (tmpAgent.Type.ToString().Equals("DeclareWarTerm"))
          {
            // NeedAlliance gets one UP 20 link per rival's war agent, so it grows with the number
            // of rivals.
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 20);
          }
          else if (tmpAgent.Type.ToString().Equals("TechT13Cost"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.DOWN, 100);
          }
        }
      }

      if (agent.Type.ToString().Equals("AllowWar"))
      {
        for (int i = 0; i < agentList.Count; i++)
        {
          Agent tmpAgent = agentList[i];
          if (tmpAgent.Type.ToString().Equals("CreateAllianceTerm"))
          {
            // AllowWar is linked UP 20 to every rival's CreateAllianceTerm and UP 80 to
            // MilitaryProduction.
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 20);
          }
          else if (tmpAgent.Type.ToString().Equals("MilitaryProduction"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 80);
          }
        }
      }

      if (agent.Type.ToString().Equals("ColdWarTerm"))
      {
        for (int i = 0; i < agentList.Count; i++)
        {
          Agent tmpAgent = agentList[i];
          if (tmpAgent.Type.ToString().Equals("PeaceTerm"))
          {
            // A cold war with a rival is linked DOWN 80 to both peace and war with that same
            // rival.
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.DOWN, 80);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("DeclareWarTerm"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.DOWN, 80);
            }
          }
        }
      }

      if (agent.Type.ToString().Equals("MilitaryBalance"))
      {
        for (int i = 0; i < agentList.Count; i++)
        {
          Agent tmpAgent = agentList[i];
          if (tmpAgent.Type.ToString().Equals("CreateAllianceTerm"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              // Each rival's military balance is linked UP to all three tech agents with weights
              // 10, 40 and 80, UP 100 to MilitaryProduction, and DOWN 20 to the same rival's
              // alliance agent.
              agent.AddInfluence(tmpAgent, AmasTrendType.DOWN, 20);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("TechT04Cost"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 10);
          }
          else if (tmpAgent.Type.ToString().Equals("TechT07Cost"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 40);
          }
          else if (tmpAgent.Type.ToString().Equals("TechT13Cost"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 80);
          }
          else if (tmpAgent.Type.ToString().Equals("MilitaryProduction"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 100);
          }
        }
      }
      if (agent.Type.ToString().Equals("TechT13Cost"))
      {
        for (int i = 0; i < agentList.Count; i++)
        {
          Agent tmpAgent = agentList[i];
          if (tmpAgent.Type.ToString().Equals("TechT07Cost"))
          {
            // Together with the TechT07Cost block below, this forms a chain: TechT07Cost links to
            // TechT04Cost, and TechT13Cost links to TechT07Cost, each UP 100.
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 100);
          }
        }
      }

      if (agent.Type.ToString().Equals("TechT07Cost"))
      {
        for (int i = 0; i < agentList.Count; i++)
        {
          Agent tmpAgent = agentList[i];
          if (tmpAgent.Type.ToString().Equals("TechT04Cost"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 100);
          }
        }
      }

      if (agent.Type.ToString().Equals("CooperationAgreementTerm"))
      {
        for (int i = 0; i < agentList.Count; i++)
        {
          Agent tmpAgent = agentList[i];
          if (tmpAgent.Type.ToString().Equals("DiplomaticAttitude"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              // Cooperation is linked UP 50 to same-rival attitude and UP 100 to same-rival peace,
              // and DOWN 100 to the global TechT13Cost agent.
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 50);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("PeaceTerm"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 100);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("TechT13Cost"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.DOWN, 100);
          }
        }
      }

      if (agent.Type.ToString().Equals("DiplomaticAttitude"))
      {
        for (int i = 0; i < agentList.Count; i++)
        {
          Agent tmpAgent = agentList[i];
          if (tmpAgent.Type.ToString().Equals("NegociationBalance"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              // DiplomaticAttitude and NegociationBalance for the same rival link to each other,
              // UP 30 one way and UP 50 the other, forming a two-way link.
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 30);
            }
          }
        }
      }

      if (agent.Type.ToString().Equals("NegociationBalance"))
      {
        for (int i = 0; i < agentList.Count; i++)
        {
          Agent tmpAgent = agentList[i];
          if (tmpAgent.Type.ToString().Equals("DiplomaticAttitude"))
          {
            if (agent.ValueTarget.Index == tmpAgent.ValueTarget.Index)
            {
              agent.AddInfluence(tmpAgent, AmasTrendType.UP, 50);
            }
          }
          else if (tmpAgent.Type.ToString().Equals("SourceIncome"))
          {
            // NegociationBalance for every rival is linked UP 80 to the single global SourceIncome
            // agent.
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 80);
          }
        }
      }

      if (agent.Type.ToString().Equals("SourceIncome"))
      {
        for (int i = 0; i < agentList.Count; i++)
        {
          Agent tmpAgent = agentList[i];
          if (tmpAgent.Type.ToString().Equals("PeaceTerm"))
          {
            // SourceIncome is global, so it gets one link per rival for each listed type. With
            // three rivals there are three UP 80 links to PeaceTerm agents and three DOWN 30 links
            // to NegociationBalance agents.
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 80);
          }
          else if (tmpAgent.Type.ToString().Equals("CooperationAgreementTerm"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 80);
          }
          else if (tmpAgent.Type.ToString().Equals("OpenBordersTerm"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 50);
          }
          else if (tmpAgent.Type.ToString().Equals("CreateAllianceTerm"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 20);
          }
          else if (tmpAgent.Type.ToString().Equals("InviteToAllianceTerm"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 20);
          }
          else if (tmpAgent.Type.ToString().Equals("NegociationBalance"))
          {
            agent.AddInfluence(tmpAgent, AmasTrendType.DOWN, 30);
          }
        }
      }

      if (agent.Type.ToString().Equals("MilitaryProduction"))
      {
        for (int i = 0; i < agentList.Count; i++)
        {
          Agent tmpAgent = agentList[i];
          if (tmpAgent.Type.ToString().Equals("SourceIncome"))
          {
            // MilitaryProduction is linked UP 80 to SourceIncome, while MilitaryBalance and
            // AllowWar are linked to MilitaryProduction.
            agent.AddInfluence(tmpAgent, AmasTrendType.UP, 80);
          }
        }
      }
    }
  }
  #region DEBUG Class
  /// <summary>
  /// Holds one agent's name and a value array sized by the constructor argument, with one slot per
  /// round; the name starts empty until set.
  /// </summary>
  public class DEBUG_avtValue
  {
    public float[] valueList;
    public StaticString name;

    public DEBUG_avtValue(int size)
    {
      this.name = string.Empty;
      this.valueList = new float[size];
    }
  }
  #endregion DEBUG Class
}
