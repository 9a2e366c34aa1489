/*
 * An agent holds one value and tunes it each step from feedback on how critical that value is.
 * Process runs four steps in order. The agent's own criticity comes from the Constraint curve and
 * joins the entries other agents pushed in through events. The largest entry is picked, drives the
 * adaptative value tracker up, down or not at all, and is then scaled and sent back to every agent
 * registered with AddInfluence. Create must run before Process, since the constructor leaves
 * CriticityList null.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

public class Agent : IEquatable<Agent> {

    //----------------------------------------------------------------
    // Events
    //----------------------------------------------------------------
    public class InfluenceEventArgs : EventArgs
    {
        /// <summary>
        /// The trend and value an agent receives; Owner says which listener should keep it.
        /// </summary>
        public InfluenceTrend<AmasTrendType, float> Influence;
        public Agent Owner;

        public InfluenceEventArgs(Agent owner, InfluenceTrend<AmasTrendType, float> influence)
        {
            Influence = influence;
            Owner = owner;
        }
    }

    public delegate void InfluenceRefreshedEventHandler(object sender, InfluenceEventArgs e);
    /// <summary>
    /// Subscribers are added by AddInfluence, so each agent that registered here receives every
    /// refresh and filters on Owner.
    /// </summary>
    public event InfluenceRefreshedEventHandler InfluenceRefreshed;

    //----------------------------------------------------------------
    // Local variable
    //----------------------------------------------------------------
	protected IAdaptativeValueTracker adaptativeValueTracker;
    /// <summary>
    /// Holds one influence per owner agent, filled by AddInfluence and updated by RefreshInfluence.
    /// </summary>
    private readonly InfluenceModule<Agent, InfluenceTrend<AmasTrendType, float>> influenceModule = new InfluenceModule<Agent, InfluenceTrend<AmasTrendType, float>>();

    //----------------------------------------------------------------
    // Public API
    //----------------------------------------------------------------
    public Agent()
    {
        ValueTarget = null;
        ValueOwner = null;
        CriticityList = null;
        CriticityListDiagnostic = null;
        Enable = true;
        CriticityMax = null;
        Mirror = false;
        WasHidden = false;
        Hide = false;
        Constraint = null;
    }

    public AnimationCurve Constraint { get; set; }
    public List<InteractionTrend<Agent, InfluenceTrend<AmasTrendType, float>>> CriticityList { get; set; }
    public List<InteractionTrend<Agent, InfluenceTrend<AmasTrendType, float>>> CriticityListDiagnostic { get; set; }
    public InteractionTrend<Agent, InfluenceTrend<AmasTrendType, float>> CriticityMax { get; set; }
    public StaticString DebugName { get; set; }
    public bool Enable { get; set; }
    public bool Hide { get; set; }
    public bool WasHidden { get; set; }
    public bool IsTargeted { get; set; }
    public bool Mirror { get; set; }
    public StaticString Type { get; set; }
    public float Value { get; set; }
    public float ValueFinal { get; set; }
    public float ValueLastFinal { get; set; }
    public float ValueInit { get; set; }
    public float ValueLastInit { get; set; }
    public float ValueMax { get; set; }
    public float ValueMin { get; set; }
    public Empire ValueOwner { get; protected set; }
    public Empire ValueTarget { get; protected set; }

    public void AddInfluence(Agent agentOwner, AmasTrendType influenceTrendInit, float influenceValueInit)
    {
        // The influence starts with value 0; the initial trend and value are kept so
        // ComputeInfluenceFeedback can scale later feedback from them.
        var influenceTrend = new InfluenceTrend<AmasTrendType, float>(influenceTrendInit, 0, influenceValueInit);
        influenceModule.Add(agentOwner, influenceTrend);
        // Calling this twice for the same owner subscribes its handler twice, so it would record
        // each refresh twice.
        InfluenceRefreshed += agentOwner.OnInfluenceRefreshed;
    }

    public void OnInfluenceRefreshed(object sender, InfluenceEventArgs eventArgs)
    {
        var agentOwner = sender as Agent;

        // Every subscribed agent gets the event, so only the agent named as Owner records it; the
        // sender, the agent that refreshed, becomes the source of the entry.
        if (eventArgs.Owner != null && eventArgs.Owner == this)
        {
            if (eventArgs.Influence != null)
            {
                // The entry waits in CriticityList until the next SelectCriticity compares it with
                // this agent's own criticity.
                CriticityList.Add(new InteractionTrend<Agent, InfluenceTrend<AmasTrendType, float>>(agentOwner, eventArgs.Influence));
            }
        }
    }

    public virtual bool AllowOutputEffect()
    {
        return false;
    }

    public virtual void ComputeInfluenceFeedback(){
        // Nothing is sent back until SelectCriticity has found a maximum at least once.
        if (CriticityMax == null)
            return;

        var influenceList = new List<Agent>();
        influenceModule.GetInfluenceOwnerList(ref influenceList);

        foreach (Agent i in influenceList)
        {
            var influence = influenceModule.GetInfluence(i);

            var trend = AmasTrendType.NEUTRAL;
            // When the winning criticity asks to lower this value, each owner's initial trend is
            // reversed; for any other winning trend the initial trend is sent unchanged.
            if (CriticityMax.Influence.Trend == AmasTrendType.DOWN)
            {
                if (influence.TrendInit == AmasTrendType.DOWN) trend = AmasTrendType.UP;
                if (influence.TrendInit == AmasTrendType.UP) trend = AmasTrendType.DOWN;
            }
            else trend = influence.TrendInit;

            // Scales the winning criticity by the initial weight as a percentage, then clamps to
            // [0,1]; for example 0.8 * |-50| / 100 = 0.4, while 0.8 * 200 / 100 = 1.6 becomes 1.
            var value = CriticityMax.Influence.InfluenceValue * Math.Abs(influence.InfluenceValueInit)/100f;
            value = Math.Max(0, Math.Min(1, value));

            RefreshInfluence(i, trend, value);
        }

    }

    public virtual void ComputeMyCriticity()
    {
        var value = Value;
        Mathf.Clamp(value, ValueMin, ValueMax);

        // The value is normalised against ValueMax, or twice ValueMax when Mirror is set; for
        // example 30 with ValueMax 100 gives 0.3, or 0.15 with Mirror.
        var valueOwner = ValueMax;
        if (Mirror) valueOwner *= 2;
        value /= valueOwner;

        var constraint = Constraint.Evaluate(value);

        var constraintBis = Constraint.Evaluate(value - 0.001f);
        var constraintTer = Constraint.Evaluate(value + 0.001f);

        // These are finite differences 0.001 to the left and to the right of the point on the
        // curve.
        float slopeInit = (constraintBis - constraint );
        float slopeFinal = (constraintTer - constraint);

        float denominator = -0.001f;
        float numerator = slopeInit;
        float gradientInit = numerator /denominator;

        denominator = 0.001f;
        numerator = slopeFinal;
        float gradientFinal = numerator / denominator;

        var type = AmasTrendType.NEUTRAL;
        // Slopes of opposite sign mean a turning point, so the value stays; a curve rising on both
        // sides asks for DOWN to lower criticity and a falling one asks for UP; a zero slope
        // leaves NEUTRAL.
        if (gradientInit * gradientFinal < 0) type = AmasTrendType.NEUTRAL;
        else if (gradientInit > 0 && gradientFinal > 0) type = AmasTrendType.DOWN;
        else if (gradientInit < 0 && gradientFinal < 0) type = AmasTrendType.UP;

        constraint = Math.Max(0, Math.Min(1, constraint));
        var influence = new InfluenceTrend<AmasTrendType, float>(type, constraint);
        
        // This agent's own criticity is listed alongside those received from others, with itself
        // as the source.
        CriticityList.Add(new InteractionTrend<Agent, InfluenceTrend<AmasTrendType, float>>(this, influence));
    }

    public void Create(StaticString type, AnimationCurve constraint, Empire valueOwner, float valueMin, float valueMax, bool mirror = false)
    {
        // float.MinValue marks these values as not yet set.
        ValueLastFinal = float.MinValue;
        ValueLastInit = float.MinValue;
        ValueInit = float.MinValue;
        CriticityList = new List<InteractionTrend<Agent, InfluenceTrend<AmasTrendType, float>>>();
        IsTargeted = false;
        Constraint = constraint;
        ValueOwner = valueOwner;
        Type = type;
        // ValueOwner must be non-null here because its player and faction are read at once.
        DebugName = ValueOwner.Player.Faction.Name + ValueOwner.Index.ToString() + (string)Type;
        ValueMin = valueMin;
        Diagnostics.Assert(valueMax > 0, "[AMAS] ValueMax = 0 in " + DebugName);
        ValueMax = valueMax;
        Mirror = mirror;
        CreateAvt(ValueMin, ValueMax);
    }

    public void Create(StaticString type, AnimationCurve constraint, Empire valueOwner, Empire valueTarget, float valueMin, float valueMax, bool mirror = false)
    {
        Create(type, constraint, valueOwner, valueMin, valueMax, mirror);
        IsTargeted = true;
        ValueTarget = valueTarget;
        // The debug name is rebuilt from the target, which replaces the owner-based name set by
        // the first overload.
        DebugName = ValueTarget.Player.Faction.Name + ValueTarget.Index.ToString()+ (string)Type;
        Diagnostics.Assert(ValueTarget != ValueOwner);
    }

    public virtual void CreateAvt(float valueMin, float valueMax)
    {
        // With valueMin 0 and valueMax 100, the smallest step is 1 and the start value is half the
        // range width, 50.
        double deltaMin = valueMax / 100d;
        double start = (valueMax - valueMin) / 2d;

        adaptativeValueTracker = new AdaptativeValueTrackerBuilder().lowerBound(valueMin).upperBound(valueMax).deltaMin(deltaMin).startValue(start).build();
    }

    public bool Equals(Agent other)
    {
        // Agent does not overload ==, so this compares references.
        return this == other;
    }

    public void FilterFeedbackByMirror(ref InfluenceTrend<AmasTrendType, float> feedback)
    {
        // The trend is swapped only when Mirror is set and the value is negative, since a mirrored
        // curve reads negative values the other way round.
        if (!(Value < 0))
            return;
        if (!Mirror)
            return;
        if (feedback.Trend == AmasTrendType.DOWN) feedback.Trend = AmasTrendType.UP;
        else if (feedback.Trend == AmasTrendType.UP) feedback.Trend = AmasTrendType.DOWN;
    }

    public InfluenceTrend<AmasTrendType, float> GetInfluenceByOwner(Agent agentOwner)
    {
        return influenceModule.GetInfluence(agentOwner);
    }

    public virtual void BeginProcess()
    {
    }

    public virtual void Process()
    {
        ComputeMyCriticity();
        SelectCriticity();
        UpdateTracker();
        ComputeInfluenceFeedback();
    }

    public virtual void EndProcess()
    {
    }

    public void RefreshContext(Amas parent)
    {
        Dictionary<StaticString, System.Object> data = new Dictionary<StaticString, System.Object>();
        data.Add("ValueLastInit", ValueLastInit.ToString());
        data.Add("ValueInit", ValueInit.ToString());
        data.Add("Value",Value.ToString());
        data.Add("ValueFinal",ValueFinal.ToString());
        data.Add("ValueMin",ValueMin.ToString());
        data.Add("ValueMax",ValueMax.ToString());

        AgentComputed agent = (this as AgentComputed);
        if (agent != null && agent.InputList != null && agent.InputList.Count > 0)
        {
            data.Add("Threshold", agent.ThresholdValue);
            foreach (AgentComputed.ComputeInput currentInput in agent.InputList)
            {
                data.Add("param : " + currentInput.InputName + " : " + currentInput.value + " * " + currentInput.coefficient , currentInput.weightedValue);
            }
        }

        var max = 0f;
        if (CriticityMax != null)
            max = CriticityMax.Influence.InfluenceValue;
        data.Add("CriticityMax", max.ToString());
        // CriticityListDiagnostic must already be set by SelectCriticity, because copying a null
        // list throws.
        data.Add("CriticityList", new List<InteractionTrend<Agent, InfluenceTrend<AmasTrendType, float>>>(CriticityListDiagnostic));
        

        // Any earlier snapshot is removed first so Add does not meet an existing key under the
        // same debug name.
        if(parent.AIContext.ContainsKey(DebugName.ToString())){
            parent.AIContext.Remove(DebugName.ToString());
        }
        parent.AIContext.Add(DebugName.ToString(), data);
    }

    public void RefreshInfluence(Agent agentOwner, AmasTrendType influenceTrend, float influenceValue)
    {
        var influence = influenceModule.GetInfluence(agentOwner);

        // RefreshInfluence expects an influence to exist for this owner; if none exists the event
        // is still raised with a null influence, which OnInfluenceRefreshed ignores.
        Diagnostics.Assert(influence != null, "[AMAS] Influence Owner " + agentOwner.DebugName + "doens't exist ");

        if (influence != null)
        {
            influence.Trend = influenceTrend;
            influence.InfluenceValue = influenceValue;
        }

        NotifyInfluenceRefreshed(agentOwner, influence);
    }

    public virtual void RefreshValue()
    {
        Value = ValueInit;
        // The tracker is reset too, so the next UpdateTracker step starts from ValueInit.
        adaptativeValueTracker.AdvancedAdaptativeValueTracker.Value = ValueInit;
    }
    
    public virtual void SelectCriticity()
    {
        if (CriticityList.Count == 0)
            return;
        CriticityMax = CriticityList[0];
        // Where is lazy and reads CriticityMax again for each element, so this keeps a running
        // maximum; for values 0.2, 0.5 and 0.4 it ends on 0.5, and ties keep the earlier entry.
        foreach (var criticity in CriticityList.Where(interaction => interaction.Influence.InfluenceValue > CriticityMax.Influence.InfluenceValue))
        {
            CriticityMax = criticity;
        }

        // The list is copied before Clear so RefreshContext can still show this step's candidates.
        CriticityListDiagnostic = new List<InteractionTrend<Agent, InfluenceTrend<AmasTrendType, float>>>(CriticityList);

        CriticityList.Clear();
    }

    public void UpdateTracker()
    {
        if (CriticityMax == null)
            return;

        // Maps the winning trend to tracker feedback: DOWN gives LOWER, UP gives GREATER and
        // NEUTRAL gives GOOD.
        if (CriticityMax.Influence.Trend == AmasTrendType.DOWN)
            adaptativeValueTracker.AdjustValue(Feedback.LOWER);

        if (CriticityMax.Influence.Trend == AmasTrendType.UP)
            adaptativeValueTracker.AdjustValue(Feedback.GREATER);

        if (CriticityMax.Influence.Trend == AmasTrendType.NEUTRAL)
            adaptativeValueTracker.AdjustValue(Feedback.GOOD);

        // Value always follows the tracker after each adjustment.
        Value = (float)adaptativeValueTracker.Value;
    }

    //----------------------------------------------------------------
    // Local function
    //----------------------------------------------------------------
    protected virtual void NotifyInfluenceRefreshed(Agent owner, InfluenceTrend<AmasTrendType, float> influence)
    {
        // The delegate is copied first so an unsubscribe between the check and the call cannot
        // leave it null.
        var handler = InfluenceRefreshed;
        if (handler != null)
            handler(this, new InfluenceEventArgs(owner, influence));
    }
}
