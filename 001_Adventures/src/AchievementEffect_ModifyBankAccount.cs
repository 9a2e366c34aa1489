/*
 * Adds money to or takes money from an empire's treasury. The description shows the signed amount,
 * and a withdrawal is capped so the balance stops at zero.
 */
using System;
using System.Xml.Serialization;


/// <summary>
/// Achievement Effect class in charge of Modifying the bank account of a faction.
/// </summary>
[XmlType("ModifyBankAccount")]
public class AchievementEffect_ModifyBankAccount : AchievementEffect
{
    #region Serialized Properties

    [XmlAttribute("Amount")]
    public float Amount { get; set; }

    #endregion

    #region Constructors
    public AchievementEffect_ModifyBankAccount() : base()
    {
    }
    #endregion

    #region Overrides
    public override string BuildEffectDescription()
    {

        string description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectModifyBankAccountFormat");
        
        // Only positive amounts get an explicit "+"; zero shows as "0" and -20 as "-20".
        if (Amount > 0)
        {
            description = description.Replace("$Value", "+" + Amount.ToString());
        }
        else
        {
            description = description.Replace("$Value", Amount.ToString());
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

        // A zero amount transfers nothing. Example of the cap: a balance of 50 with Amount -80
        // sums to -30, so -50 is transferred and the balance ends at 0. A balance of 100 would
        // take the full -80.
        if (Amount != 0)
        {
            float effectiveAmout = Amount;

            // Negative balances are not permitted
            if (Amount + target.DepartmentOfTheTreasury.BankAccount < 0)
            {
                effectiveAmout = -target.DepartmentOfTheTreasury.BankAccount;
            }

            target.DepartmentOfTheTreasury.TransferMoney(effectiveAmout);
        }
    }
    #endregion
}
