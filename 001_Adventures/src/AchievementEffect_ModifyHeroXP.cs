/*
 * Gives experience to heroes picked through the inherited selection mode. The description picks a
 * localized format by mode and by one versus several heroes, and names the context hero where
 * needed. It ends by filling $Value with GainXP. DoApplyEffect hands each selected hero and the
 * amount to the empire's education department.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;


/// <summary>
/// Achievement Effect class in charge adding a given amount of xp to hero(es).
/// </summary>
[XmlType("ModifyHeroXP")]
public class AchievementEffect_ModifyHeroXP : AchievementEffect_ModifyHero
{
    #region Serialized Properties
    #region GainXP

    /// <summary>
    /// Fractional amounts are allowed; $Value shows them as float.ToString formats them under the
    /// current culture.
    /// </summary>
    [XmlAttribute("GainXP")]
    public float GainXP { get; set; }

    #endregion
    #endregion

    #region Constructors
    public AchievementEffect_ModifyHeroXP()
        : base()
    {
    }
    #endregion

    #region Overrides
    public override string BuildEffectDescription()
    {
        string description = string.Empty;
        // For Weakest, Strongest and Random, a HeroesAffected of 1 selects the singular text; any
        // other value selects the plural text and fills $HeroesCount.
        switch (this.HeroSelectionMode)
        {
            case AchievementEffect_ModifyHero.HeroSelection.Weakest:
                if (this.HeroesAffected == 1)
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectXpBonusHeroWeakestSingleFormat");
                }
                else
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectXpBonusHeroWeakestPluralFormat");
                    description = description.Replace("$HeroesCount", this.HeroesAffected.ToString());
                }
                break;
            case AchievementEffect_ModifyHero.HeroSelection.Strongest:
                if (this.HeroesAffected == 1)
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectXpBonusHeroStrongestSingleFormat");
                }
                else
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectXpBonusHeroStrongestPluralFormat");
                    description = description.Replace("$HeroesCount", this.HeroesAffected.ToString());
                }
                break;
            case AchievementEffect_ModifyHero.HeroSelection.Random:
                if (this.HeroesAffected == 1)
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectXpBonusHeroRandomSingleFormat");
                }
                else
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectXpBonusHeroRandomPluralFormat");
                    description = description.Replace("$HeroesCount", this.HeroesAffected.ToString());
                }
                break;
            case AchievementEffect_ModifyHero.HeroSelection.All:
                description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectXpBonusHeroFormat");
                break;
            // Uses the first Hero in the activation contexts for $HeroName, built from the
            // localized first and last names and the suffix. With no contexts or no hero, the
            // invalid-context text is used.
            case AchievementEffect_ModifyHero.HeroSelection.Context:
                bool heroFound = false;
                if (ActivationContexts != null)
                {
                    for (int ci = 0; ci < ActivationContexts.Count; ci++)
                    {
                        if (ActivationContexts[ci] is Hero)
                        {
                            Hero hero = ActivationContexts[ci] as Hero;
                            description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectXpBonusHeroContextFormat");
                            description = description.Replace("$HeroName", AGEcontrol.Localiser.LocalizeString(hero.FirstName) + " " + AGEcontrol.Localiser.LocalizeString(hero.LastName) + hero.GetNameSuffix());
                            heroFound = true;
                            break;
                        }
                    }
                }

                if (heroFound == false)
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectXpBonusHeroContextInvalidFormat");
                }
                break;
            default:
                break;
        }

        description = description.Replace("$Value", GainXP.ToString());

        return description;
    }

    protected override void DoApplyEffect(Empire target)
    {
        base.DoApplyEffect(target);
        if (target.IsEliminated)
        {
            return;
        }

        // An empire without heroes is skipped before any selection or random draw.
        if (target.DepartmentOfEducation.Heroes.Count == 0)
        {
            return;
        }

        List<Hero> heroes = ComputeHeroesToUpdate(target);

        // Example: Weakest with HeroesAffected 2 and heroes at XP 40, 25 and 10 gives GainXP to
        // the heroes at 10 and 25. For All, ComputeHeroesToUpdate has already set HeroesAffected
        // to the full hero count.
        int affectedThreshold = Mathf.Min(this.HeroesAffected, heroes.Count);
        for (int iHero = 0; iHero < affectedThreshold; iHero++)
        {
            target.DepartmentOfEducation.HeroGainExperience(heroes[iHero], GainXP);
        }
    }
    #endregion
}
