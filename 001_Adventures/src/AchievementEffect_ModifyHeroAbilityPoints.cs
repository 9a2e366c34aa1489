/*
 * Grants a configured number of ability points to heroes picked through the inherited selection
 * mode. The description picks a localized format by mode and, for Weakest, Strongest and Random,
 * by whether one or several heroes are affected, then fills $Value with the points. DoApplyEffect
 * adds the points to the base value of each selected hero's "AbilityPoint" property.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;


/// <summary>
/// Achievement Effect class in charge adding a given amount of ability point to hero(es).
/// </summary>
[XmlType("ModifyHeroAbilityPoints")]
public class AchievementEffect_ModifyHeroAbilityPoints : AchievementEffect_ModifyHero
{
    #region Serialized Properties
    
    [XmlAttribute("AbilityPoints")]
    public int AbilityPoints { get; set; }

    #endregion

    #region Constructors
    public AchievementEffect_ModifyHeroAbilityPoints() : base()
    {
    }
    #endregion

    #region Overrides
    public override string BuildEffectDescription()
    {
        string description = string.Empty;
        switch (this.HeroSelectionMode)
        {
            case AchievementEffect_ModifyHero.HeroSelection.Weakest:
                // The singular format is used only when HeroesAffected is exactly 1; any other
                // value takes the plural format, whose $HeroesCount gets the number, e.g. 3.
                if (this.HeroesAffected == 1)
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectAbilityPointsBonusHeroWeakestSingleFormat");
                }
                else
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectAbilityPointsBonusHeroWeakestPluralFormat");
                    description = description.Replace("$HeroesCount", this.HeroesAffected.ToString());
                }
                break;
            case AchievementEffect_ModifyHero.HeroSelection.Strongest:
                if (this.HeroesAffected == 1)
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectAbilityPointsBonusHeroStrongestSingleFormat");
                }
                else
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectAbilityPointsBonusHeroStrongestPluralFormat");
                    description = description.Replace("$HeroesCount", this.HeroesAffected.ToString());
                }
                break;
            case AchievementEffect_ModifyHero.HeroSelection.Random:
                if (this.HeroesAffected == 1)
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectAbilityPointsBonusHeroRandomSingleFormat");
                }
                else
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectAbilityPointsBonusHeroRandomPluralFormat");
                    description = description.Replace("$HeroesCount", this.HeroesAffected.ToString());
                }
                break;
            case AchievementEffect_ModifyHero.HeroSelection.All:
                description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectAbilityPointsBonusHeroFormat");
                break;
            // Names the first Hero found in the activation contexts as its localized first name, a
            // space, its localized last name and its suffix. Without such a hero, the
            // invalid-context format is used.
            case AchievementEffect_ModifyHero.HeroSelection.Context:
                bool heroFound = false;
                if (ActivationContexts != null)
                {
                    for (int ci = 0; ci < ActivationContexts.Count; ci++)
                    {
                        if (ActivationContexts[ci] is Hero)
                        {
                            Hero hero = ActivationContexts[ci] as Hero;
                            description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectAbilityPointsBonusHeroContextFormat");
                            description = description.Replace("$HeroName", AGEcontrol.Localiser.LocalizeString(hero.FirstName) + " " + AGEcontrol.Localiser.LocalizeString(hero.LastName) + hero.GetNameSuffix());
                            heroFound = true;
                            break;
                        }
                    }
                }

                if (heroFound == false)
                {
                    description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectAbilityPointsBonusHeroContextInvalidFormat");
                }
                break;
            default:
                break;
        }

        // Runs for every mode; for a mode with no case, description is still empty and stays
        // empty.
        description = description.Replace("$Value", AbilityPoints.ToString());

        return description;
    }

    protected override void DoApplyEffect(Empire target)
    {
        base.DoApplyEffect(target);
        if (target.IsEliminated)
        {
            return;
        }

        // An empire without heroes is left alone before any selection or random draw is made.
        if (target.DepartmentOfEducation.Heroes.Count == 0)
        {
            return;
        }

        List<Hero> heroes = ComputeHeroesToUpdate(target);
        // Clamped again because Random and Context can return fewer heroes than HeroesAffected.
        int affectedThreshold = Mathf.Min(this.HeroesAffected, heroes.Count);
        for (int iHero = 0; iHero < affectedThreshold; iHero++)
        {
            // The base value is rounded to an int before the points are added: a base of 2 with
            // AbilityPoints 3 is written back as 5.
            int currentAbilityPoint = Mathf.RoundToInt(heroes[iHero].SimulationObject.GetPropertyBaseValue("AbilityPoint", 0f));
            currentAbilityPoint += AbilityPoints;
            heroes[iHero].SetPropertyBaseValue("AbilityPoint", currentAbilityPoint);
        }
    }
    #endregion
}
