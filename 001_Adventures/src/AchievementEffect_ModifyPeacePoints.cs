/*
 * Moves an empire's peace points by a fraction of the diplomatic victory target, and describes the
 * change as a signed percentage.
 */
using System;
using System.Xml.Serialization;

[XmlType("ModifyPeacePoints")]
public class AchievementEffect_ModifyPeacePoints : AchievementEffect
{
    #region Constructors
    public AchievementEffect_ModifyPeacePoints() : base()
    {
    }
    #endregion

    #region Serialized Properties

    /// <summary>
    /// A fraction rather than a percentage: the description shows 0.25 as "+25" and -0.5 as "-50".
    /// </summary>
    [XmlAttribute("DiplomaticVictoryPercent")]
    public float DiplomaticVictoryPercent { get; set; }

    #endregion

    #region Overrides
    public override string BuildEffectDescription()
    {

        string description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectModifyPeacePointsFormat");
        
        if (DiplomaticVictoryPercent > 0)
        {
            description = description.Replace("$Value", "+" + (DiplomaticVictoryPercent * 100f).ToString());
        }
        else
        {
            description = description.Replace("$Value", (DiplomaticVictoryPercent * 100f).ToString());
        }

        return description;
    }

    public override string BuildEffectDurationDescription()
    {
        if (Duration > 1 && TurnsBetweenExecutions > 0)
        {
            return base.BuildEffectDurationDescription();
        }

        return string.Empty;
    }

    protected override void DoApplyEffect(Empire target)
    {
        base.DoApplyEffect(target);
        if (target.IsEliminated)
        {
            return;
        }

        // Zero adds nothing. Example: with a diplomatic target of 1000 and a value of 0.5,
        // ModifyPeacePoint receives 500.
        if (DiplomaticVictoryPercent != 0)
        {
            IGameService gameService = _Services.GetService<IGameService>();
            Diagnostics.Assert(null != gameService);
            VictoryController victoryController = gameService.Game.VictoryController;

            float peaceToAdd = victoryController.DiplomaticTarget * DiplomaticVictoryPercent;

            target.DepartmentOfForeignAffairs.ModifyPeacePoint(peaceToAdd);
        }
    }
    #endregion
}
