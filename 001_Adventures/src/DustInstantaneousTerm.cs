/*
 * Implements a one-time dust payment. On its single execution, the first contractor's treasury
 * loses Value and the second's gains it. The price is Value measured against what the reference
 * empire could pay now, amplified by low approval, and then passed through the inherited
 * ComputePrice.
 */
using System.Linq;
using UnityEngine;
public class DustInstantaneousTerm : DustPerTurnTerm
{
    public DustInstantaneousTerm()
    {
        Duration = 1;
    }

    public DustInstantaneousTerm(Empire local, Empire remote) :
        base(local, remote)
    {
        Duration = 1;
    }
    public override float ComputeAutomaticAmount(Empire instigator, Empire other, float instigatorTermsPoints, float otherTermsPoints)
    {
        return ComputeResult(instigator, other, instigatorTermsPoints, otherTermsPoints, 1.0f);
    }

    public override float GetPriceFor(Empire referenceEmpire)
    {
        float dustTermPrice = GetDustTermPrice();
        // Ratio
        float transferAllPossibleAmount = referenceEmpire.DepartmentOfTheTreasury.BankAccount + referenceEmpire.GetPropertyValue(SimulationObjectProperties.MoneyNet);

        // The payable amount never drops below EconomyPowerMinValue.
        transferAllPossibleAmount = Mathf.Max(transferAllPossibleAmount, EconomyPowerMinValue);
        float diplomacyRates = 0.0f;
        // Approval of 100 gives a ratio of 1, and approval of 50 gives 1.5, which shrinks the
        // rate.
        float fearRatio = 2 - (referenceEmpire.GetPropertyValue(SimulationObjectProperties.Approval) / 100);
        // A non-positive payable amount makes the rate infinite.
        if (0.0f >= transferAllPossibleAmount)
        { diplomacyRates = Mathf.Infinity; }
        else
        { diplomacyRates = dustTermPrice / (transferAllPossibleAmount * fearRatio); }

        return ComputePrice(diplomacyRates, referenceEmpire);

    }

    protected override float GetDustTermPrice()
    {
        return Value;
    }

    protected override void OnBegin(DepartmentOfForeignAffairs.Contract contract)
    {
        base.OnBegin(contract);
    }

    protected override void OnExecute(DepartmentOfForeignAffairs.Contract contract)
    {
        Diagnostics.Assert(null != contract);

        // Get Contractors
        Empire empire1 = Contractors[0];
        Diagnostics.Assert(null != empire1);
        // The first contractor pays and the second receives the same Value.
        empire1.DepartmentOfTheTreasury.TransferMoney(-Value);

        Empire empire2 = Contractors[1];
        Diagnostics.Assert(null != empire2);
        empire2.DepartmentOfTheTreasury.TransferMoney(Value);
    }
}
