/*
 * Base for effects that act on some of an empire's heroes, picked by a selection mode read from
 * XML. ComputeHeroesToUpdate returns an ordered list, and subclasses apply their change to its
 * first min(HeroesAffected, count) entries. For All, and for Context when activation contexts
 * exist, it also overwrites HeroesAffected with the number of heroes it found. Weakest and
 * Strongest rank by current XP; Random draws from a generator seeded with
 * AchievementManager.Instance.RandomEventSeed.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

[XmlType("ModifyHero")]
public class AchievementEffect_ModifyHero : AchievementEffect
{
    public enum HeroSelection
    {
        All,        // All heroes will be targetted by the effect
        Strongest,  // Only the strongest hero will  be targetted by the effect
        Weakest,    // Only the weakest hero will  be targetted by the effect
        Random,     // Only a random hero will  be targetted by the effect
        Context     // The effect is applied on the hero that triggered this achievement
    }

    #region Serialized Properties
    
    [XmlAttribute("HeroesAffected")]
    public int HeroesAffected { get; set; }

    [XmlIgnore]
    public HeroSelection HeroSelectionMode { get; private set; }
    /// <summary>
    /// Parses the mode name against HeroSelection with the case-sensitive Enum.Parse. An unknown or
    /// null value falls back to All and logs an error.
    /// </summary>
    [XmlAttribute("HeroSelectionMode")]
    public string XmlSerializableHeroSelectionMode
    {
        get
        {
            return HeroSelectionMode.ToString();
        }
        set
        {
            try
            {
                HeroSelectionMode = (HeroSelection) (int) Enum.Parse(typeof (HeroSelection), value);
            }
            catch
            {
                HeroSelectionMode = HeroSelection.All;
                Diagnostics.LogError("[AchievementEffect_ModifyHero] Incorrect hero selection mode");
            }
        }
    }
    #endregion

    #region Constructors
    public AchievementEffect_ModifyHero() : base()
    {
        HeroSelectionMode = HeroSelection.All;
    }
    #endregion

    #region Overrides
    /// <summary>
    /// Duration text is returned only for a multi-turn effect that repeats at a positive interval;
    /// otherwise the result is empty.
    /// </summary>
    public override string BuildEffectDurationDescription()
    {
        if (Duration > 1 && TurnsBetweenExecutions > 0)
        {
            return base.BuildEffectDurationDescription();
        }

        return string.Empty;
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Weakest and Strongest sort a copy by current XP, ascending or descending, and break ties by
    /// ascending ID. For example, XP 10, 40 and 25 order as 10, 25, 40 for Weakest and 40, 25, 10
    /// for Strongest.
    /// </summary>
    protected List<Hero> ComputeHeroesToUpdate(Empire target)
    {
        List<Hero> heroes = target.DepartmentOfEducation.Heroes;

        switch (HeroSelectionMode)
        {
            case HeroSelection.Weakest:
                heroes = new List<Hero>(target.DepartmentOfEducation.Heroes);
                heroes.Sort(delegate (Hero left, Hero right)
                {
                    int result = left.GetPropertyValue(SimulationObjectProperties.CurrentXP).CompareTo(right.GetPropertyValue(SimulationObjectProperties.CurrentXP));
                    if (result == 0)
                    {
                        result = left.ID.CompareTo(right.ID);
                    }

                    return result;
                });
                break;
            case HeroSelection.Strongest:
                heroes = new List<Hero>(target.DepartmentOfEducation.Heroes);
                heroes.Sort(delegate (Hero left, Hero right)
                {
                    int result = - left.GetPropertyValue(SimulationObjectProperties.CurrentXP).CompareTo(right.GetPropertyValue(SimulationObjectProperties.CurrentXP));
                    if (result == 0)
                    {
                        result = left.ID.CompareTo(right.ID);
                    }

                    return result;
                });
                break;
            // Draws min(HeroesAffected, hero count) distinct heroes, removing each pick from the
            // copy. With the same seed and heroes, the same picks come out on every call.
            case HeroSelection.Random:
                List<Hero> copy = new List<Hero>(target.DepartmentOfEducation.Heroes);
                heroes = new List<Hero>();

                System.Random random = new System.Random(AchievementManager.Instance.RandomEventSeed);
                for (int i = Mathf.Min(HeroesAffected, copy.Count); i > 0; --i)
                {
                    int index = random.Next(0, copy.Count);
                    heroes.Add(copy[index]);
                    copy.RemoveAt(index);
                }
                break;
            // Returns the empire's own list without copying it, and sets HeroesAffected to its
            // size so callers affect every hero.
            case HeroSelection.All:
                HeroesAffected = heroes.Count;
                break;
            // Only the first Hero among the contexts is taken, so HeroesAffected becomes 0 or 1.
            // With no contexts, the empire's full list is returned and HeroesAffected is left as
            // configured.
            case HeroSelection.Context:
                if (ActivationContexts != null)
                {
                    heroes = new List<Hero>();
                    for (int ci = 0; ci < ActivationContexts.Count; ci++)
                    {
                        if (ActivationContexts[ci] is Hero)
                        {
                            heroes.Add(ActivationContexts[ci] as Hero);
                            break;
                        }
                    }
                    HeroesAffected = heroes.Count;
                }
                break;
            default:
                break;
        }

        return heroes;
    }
    #endregion
}
