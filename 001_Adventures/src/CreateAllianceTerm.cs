/// <summary>
/// Implements an alliance as a diplomatic status term. Its prerequisites also reject a debtor that
/// is already in any alliance. Pricing uses DiplomaticStatusTerm.ComputePrice with a base price of
/// zero. Execution asserts that both contractors exist and then lets the base class apply NewStatus
/// to both empires.
/// </summary>
public class CreateAllianceTerm : DiplomaticStatusTerm
{
    public CreateAllianceTerm()
    {}

    public override bool CheckPrerequisites(Empire instigator, Empire debtor, Empire creditor, bool ignoreDiplomaticConditions = false, Term[] selection = null)
    {
        // Debtor cannnot already in an alliance
        bool isInAlliance = debtor.DepartmentOfForeignAffairs.IsInAlliance();
        return !isInAlliance && base.CheckPrerequisites(instigator, debtor, creditor, ignoreDiplomaticConditions);
    }


    public override float GetPriceFor(Empire referenceEmpire)
    { return ComputePrice(0, referenceEmpire); }

    protected override void InitializeValuesFromTemplate(Term template)
	{
		// Call base method
		base.InitializeValuesFromTemplate(template);

        var alliance = template as CreateAllianceTerm;
        Diagnostics.Assert(null != alliance);
	}

    protected override void OnExecute(DepartmentOfForeignAffairs.Contract contract)
	{
        // Get contractors
        Empire debtor = Contractors[0];
        Diagnostics.Assert(null != debtor);
        Empire creditor = Contractors[1];
        Diagnostics.Assert(null != creditor);

        // Change diplomatic status

		base.OnExecute(contract);
	}
}
