/*
 * Removes heroes from an empire, picking them through the inherited selection mode. The
 * description picks a localized format by mode and, for Weakest, Strongest and Random, by whether
 * one or several heroes are concerned. In Context mode it names the context hero. DoApplyEffect
 * fires the first selected heroes through the empire's education department.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;


/// <summary>
/// Achievement Effect class in charge of Heroes removal
/// </summary>
[XmlType("ModifyHeroExpel")]
public class AchievementEffect_ModifyHeroExpel : AchievementEffect_ModifyHero
{
    #region Constructors
    public AchievementEffect_ModifyHeroExpel()
        : base()
    {
    }
    #endregion

    #region Overrides
    /// <summary>
    /// For Weakest, Strongest and Random, a HeroesAffected of 1 gives the singular text and any
    /// other value the plural text with $HeroesCount. All has a single text, and a mode with no
    /// case yields an empty string.
    /// </summary>
    public override string BuildEffectDescription()
    {
        string description = string.Empty;
        switch (this.HeroSelectionMode)
        {
            case AchievementEffect_ModifyHero.HeroSelection.Weakest:
                if (this.HeroesAffected == 1)
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectExpelHeroWeakestSingleFormat");
                }
                else
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectExpelHeroWeakestPluralFormat");
                    description = description.Replace("$HeroesCount", this.HeroesAffected.ToString());
                }
                break;
            case AchievementEffect_ModifyHero.HeroSelection.Strongest:
                if (this.HeroesAffected == 1)
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectExpelHeroStrongestSingleFormat");
                }
                else
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectExpelHeroStrongestPluralFormat");
                    description = description.Replace("$HeroesCount", this.HeroesAffected.ToString());
                }
                break;
            case AchievementEffect_ModifyHero.HeroSelection.Random:
                if (this.HeroesAffected == 1)
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectExpelHeroRandomSingleFormat");
                }
                else
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectExpelHeroRandomPluralFormat");
                    description = description.Replace("$HeroesCount", this.HeroesAffected.ToString());
                }
                break;
            case AchievementEffect_ModifyHero.HeroSelection.All:
                description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectExpelHeroFormat");
                break;
            // Looks through the activation contexts for the first Hero and puts its localized
            // first and last name plus suffix into $HeroName. With no contexts, or no hero among
            // them, the invalid-context text is used.
            case AchievementEffect_ModifyHero.HeroSelection.Context:
                bool heroFound = false;
                if (ActivationContexts != null)
                {
                    for (int ci = 0; ci < ActivationContexts.Count; ci++)
                    {
                        if (ActivationContexts[ci] is Hero)
                        {
                            Hero hero = ActivationContexts[ci] as Hero;
                            description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectExpelHeroContextFormat");
                            description = description.Replace("$HeroName", AGEcontrol.Localiser.LocalizeString(hero.FirstName) + " " + AGEcontrol.Localiser.LocalizeString(hero.LastName) + hero.GetNameSuffix());
                            heroFound = true;
                            break;
                        }
                    }
                }

                if (heroFound == false)
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectExpelHeroContextInvalidFormat");
                }
                break;
            default:
                break;
        }

        return description;
    }

    protected override void DoApplyEffect(Empire target)
    {
        base.DoApplyEffect(target);
        if (target.IsEliminated)
        {
            return;
        }

        // Returns early when the empire has no heroes, so no selection or random draw happens.
        if (target.DepartmentOfEducation.Heroes.Count == 0)
        {
            return;
        }

        List<Hero> heroes = new List<Hero>(ComputeHeroesToUpdate(target));

        // Example: Strongest with HeroesAffected 2 and heroes at XP 40, 25 and 10 fires the heroes
        // at 40 and 25.
        int affectedThreshold = Mathf.Min(this.HeroesAffected, heroes.Count);
        for (int iHero = 0; iHero < affectedThreshold; iHero++)
        {
            // With All the list returned is the empire's own, so a copy of it is iterated here
            // and firing does not change it while the loop runs over it.
            target.DepartmentOfEducation.FireHero(heroes[iHero], true);
        }
    }
    #endregion
}
