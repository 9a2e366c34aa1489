/*
 * Works out the trade gain of a route from a home star system to a destination system and applies
 * it to the home system as dust (or food) and science modifiers, grouped in one simulation
 * descriptor. The constructor picks the apply variant once, depending on whether the expansion is
 * active. ComputeTradeGain must run before ApplyEffect, because both modifier amounts are derived
 * from TradeGain. RemoveEffect takes back the descriptor from the latest apply. CompareTo sorts
 * routes by gain, highest first, and the nested class holds timed bonus state.
 */
using System;

public class TradeRoute : IComparable<TradeRoute>
{
    /// <summary>
    /// Used in ComputeTradeGain to turn the route length into a fraction of the galaxy's size.
    /// </summary>
    private float galaxyDiameter;

    /// <summary>
    /// Stays null until ApplyEffect runs. Each apply replaces it, so RemoveEffect only knows the
    /// most recently added descriptor.
    /// </summary>
    private SimulationObjectDescriptor descriptor;

    /// <summary>
    /// Fixed in the constructor, so a later change to the expansion flag does not switch the
    /// variant for this route.
    /// </summary>
    private ApplyEffectHandler applyEffectImpl;

    public StarSystem HomeSystem { get; private set; }

    public StarSystem DestinationSystem { get; private set; }

    public float SqrDistance { get; private set; }

    public float TradeGain { get; private set; }

    public TradeRoute(StarSystem homeSystem, StarSystem destinationSystem, float distance, float galaxyDiameter)
    {
        if (DLC.ExpansionPack.Activated)
        {
            this.applyEffectImpl = new ApplyEffectHandler(this.ApplyEffect_Xp1);
        }
        else
        {
            this.applyEffectImpl = new ApplyEffectHandler(this.ApplyEffect_Vanilla);
        }
        this.HomeSystem = homeSystem;
        this.DestinationSystem = destinationSystem;
        // The distance argument is stored as a squared distance, and ComputeTradeGain takes its
        // square root.
        this.SqrDistance = distance;
        this.galaxyDiameter = galaxyDiameter;
    }

    private void ApplyEffect_Xp1()
    {
        SimulationObjectPropertyModifierDescriptor dustModifier;
        // An empire with the harmony affinity tag and this technology gets the dust gain added to
        // Food instead of Money. Science is handled the same in both branches.
        if (HomeSystem.Empire.SimulationObject.Tags.Contains("AffinityHarmony") && HomeSystem.Empire.DepartmentOfScience.IsTechnologyUnlocked("TechT13Harmony"))
        {
            dustModifier = new SimulationObjectPropertyModifierDescriptor((StaticString)"ClassStarSystem", SimulationObjectProperties.Food, GetDustGain().ToString(), SimulationObjectPropertyModifierDescriptor.OperationTypes.AdditiveValue);
        }
        else
        {
            dustModifier = new SimulationObjectPropertyModifierDescriptor((StaticString)"ClassStarSystem", SimulationObjectProperties.Money, GetDustGain().ToString(), SimulationObjectPropertyModifierDescriptor.OperationTypes.AdditiveValue);
        }
        dustModifier.Priority = 2f;
        SimulationObjectPropertyModifierDescriptor scienceModifier = new SimulationObjectPropertyModifierDescriptor((StaticString)"ClassStarSystem", SimulationObjectProperties.Science, GetScienceGain().ToString(), SimulationObjectPropertyModifierDescriptor.OperationTypes.AdditiveValue);
        scienceModifier.Priority = 2f;
        descriptor = new SimulationObjectDescriptor("TradeRoutesGain", "TradeRoutesGain");
        descriptor.PropertyModifierDescriptors.Add(dustModifier);
        descriptor.PropertyModifierDescriptors.Add(scienceModifier);
        this.HomeSystem.AddDescriptor(descriptor);
        this.HomeSystem.RefreshProperties(false);
    }

    public void ComputeTradeGain()
    {
        float tradeRoutesBonuses = HomeSystem.GetPropertyValue(SimulationObjectProperties.TradeRoutesBonuses);
        float population = HomeSystem.GetPropertyValue(SimulationObjectProperties.Population);
        population *= HomeSystem.Empire.DepartmentOfCommerce.TradeRoutePopulationMultiplier;
        float tradeRouteDistanceBonusMultiplier = HomeSystem.Empire.DepartmentOfCommerce.TradeRouteDistanceBonusMultiplier;
        float tradeRouteDistanceBonusAdditiveValue = HomeSystem.Empire.DepartmentOfCommerce.TradeRouteDistanceBonusAdditiveValue;
        // Example: a multiplier of 2, a root distance of 50 and a diameter of 100 give 2 * 0.5 =
        // 1. Adding 0.2 gives 1.2. Any result below 1 is raised to 1, so short routes are never
        // penalised.
        float distanceFactor = tradeRouteDistanceBonusMultiplier * ((float)Math.Sqrt(SqrDistance) / galaxyDiameter) + tradeRouteDistanceBonusAdditiveValue;
        if (distanceFactor < 1)
        {
            distanceFactor = 1;
        }
        // The clamped factor is then scaled by the home system's own distance bonus factor
        // property, which can take it back below 1.
        distanceFactor *= HomeSystem.GetPropertyValue(SimulationObjectProperties.TradeRoutesDistanceBonusFactor);
        float tradeBonusValueForEmpire = HomeSystem.Empire.DepartmentOfCommerce.GetTradeBonusValueForEmpire(DestinationSystem.Empire);
        TradeGain = distanceFactor * population * tradeRoutesBonuses;
        // The empire bonus is a fraction added on top. For example, distance factor 1.2,
        // population 10 and bonuses 0.5 give 6, and an empire bonus of 0.25 raises that to 7.5.
        TradeGain = TradeGain + TradeGain * tradeBonusValueForEmpire;
    }

    /// <summary>
    /// Modifier amounts are turned into strings when built, so a new TradeGain takes effect only
    /// after RemoveEffect and another ApplyEffect.
    /// </summary>
    public void ApplyEffect()
    {
        this.applyEffectImpl();
    }

    private void ApplyEffect_Vanilla()
    {
        SimulationObjectPropertyModifierDescriptor dustModifier = new SimulationObjectPropertyModifierDescriptor((StaticString)"ClassStarSystem", SimulationObjectProperties.Money, GetDustGain().ToString(), SimulationObjectPropertyModifierDescriptor.OperationTypes.AdditiveValue);
        dustModifier.Priority = 2f;
        SimulationObjectPropertyModifierDescriptor scienceModifier = new SimulationObjectPropertyModifierDescriptor((StaticString)"ClassStarSystem", SimulationObjectProperties.Science, GetScienceGain().ToString(), SimulationObjectPropertyModifierDescriptor.OperationTypes.AdditiveValue);
        scienceModifier.Priority = 2f;
        descriptor = new SimulationObjectDescriptor("TradeRoutesGain", "TradeRoutesGain");
        descriptor.PropertyModifierDescriptors.Add(dustModifier);
        descriptor.PropertyModifierDescriptors.Add(scienceModifier);
        this.HomeSystem.AddDescriptor(descriptor);
        this.HomeSystem.RefreshProperties(false);
    }

    public void RemoveEffect()
    {
        if (descriptor != null)
        {
            this.HomeSystem.RemoveDescriptor(descriptor);
            this.HomeSystem.RefreshProperties(false);
        }
    }

    public float GetDustGain()
    {
        float dustBonus = HomeSystem.GetPropertyValue(SimulationObjectProperties.TradeRoutesDustBonus);
        return TradeGain * dustBonus;
    }

    public float GetScienceGain()
    {
        float scienceBonus = HomeSystem.GetPropertyValue(SimulationObjectProperties.TradeRoutesScienceBonus);
        // Science is the trade gain converted by the empire's dust-to-science ratio, then scaled
        // by the system's science bonus property.
        return HomeSystem.Empire.DepartmentOfCommerce.TradeRouteDustToScienceRatio * TradeGain * scienceBonus;
    }

    /// <summary>
    /// A higher gain sorts first, so a sorted list has the richest route at index 0. The other
    /// route must not be null.
    /// </summary>
    public int CompareTo(TradeRoute other)
    {
        if (TradeGain > other.TradeGain)
        {
            return -1;
        }
        if (TradeGain < other.TradeGain)
        {
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Starts inactive with duration -1. EndTurnUpdate counts turns even while inactive, and the
    /// class never deactivates itself when ElapsedTurns reaches DurationInTurns.
    /// </summary>
    public class TradeRouteBonus
    {
        public bool IsActive { get; private set; }

        public float BonusValue { get; set; }

        public int DurationInTurns { get; private set; }

        public int ElapsedTurns { get; private set; }

        public TradeRouteBonus()
        {
            IsActive = false;
            BonusValue = 0f;
            DurationInTurns = -1;
            ElapsedTurns = 0;
        }

        public void EndTurnUpdate()
        {
            ElapsedTurns++;
        }

        public void SetBonus(float bonusValue, int duration, int elapsedTurns = 0)
        {
            IsActive = true;
            BonusValue = bonusValue;
            DurationInTurns = duration;
            ElapsedTurns = elapsedTurns;
        }

        /// <summary>
        /// Restarts the countdown with a new duration but keeps BonusValue. It does nothing while
        /// the bonus is inactive.
        /// </summary>
        public void ResetBonus(int duration)
        {
            if (IsActive)
            {
                DurationInTurns = duration;
                ElapsedTurns = 0;
            }
        }

        /// <summary>
        /// Restores exactly the constructor's defaults.
        /// </summary>
        public void CancelBonus()
        {
            IsActive = false;
            BonusValue = 0f;
            DurationInTurns = -1;
            ElapsedTurns = 0;
        }
    }

    /// <summary>
    /// Signature shared by ApplyEffect_Xp1 and ApplyEffect_Vanilla.
    /// </summary>
    private delegate void ApplyEffectHandler();
}
