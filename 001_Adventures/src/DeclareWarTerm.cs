/*
 * Implements a one-turn, exclusive war declaration that does not need the peer's acceptance, and
 * refuses it while a cease-fire is active between the two empires. After the base class changes
 * the status, contracts are cancelled in both directions between each pair formed from the
 * declarer plus its allies and the target plus its allies.
 */
using System.Collections.Generic;

public class DeclareWarTerm : DiplomaticStatusTerm
{
    public DeclareWarTerm()
    {
        Duration = 1;
        ShallBeAcceptedByPeer = false;
        ExclusiveTerm = true;
    }

    public DeclareWarTerm(Empire local, Empire remote) :
        base(local, remote)
    {
        Duration = 1;
        ShallBeAcceptedByPeer = false;
        ExclusiveTerm = true;
    }

    public override bool CheckPrerequisites(Empire instigator, Empire debtor, Empire creditor, bool ignoreDiplomaticConditions = false, Term[] selection = null)
    {
        // A running cease-fire blocks declaring war, so war can resume only after CeaseFireTerm
        // has ended.
        bool cancelled = debtor.DepartmentOfForeignAffairs.ContainsTerm(creditor, Term.CeaseFireTerm);

		return !cancelled && base.CheckPrerequisites(instigator, debtor, creditor, ignoreDiplomaticConditions);
    }

	#region DiplomaticStatusTerm implementation

	protected override void OnExecute(DepartmentOfForeignAffairs.Contract contract)
	{
		// Call base method
		base.OnExecute(contract);

        // Get contractors
        Empire locutor = Contractors[0];
        Diagnostics.Assert(null != locutor);
        Empire listener = Contractors[1];
        Diagnostics.Assert(null != listener);

        // Gets locutor's allies
        List<Empire> locutorAllies = locutor.DepartmentOfForeignAffairs.GetAllied();
        // Index 0 holds the contractor itself, so the loops also pair the two contractors
        // directly. One ally on each side gives 2 × 2 = 4 pairs.
        locutorAllies.Insert(0, locutor);

        // Gets listener's allies
        List<Empire> listenerAllies = listener.DepartmentOfForeignAffairs.GetAllied();
        listenerAllies.Insert(0, listener);

        // Cancels contracts
        if (locutorAllies != null && listenerAllies != null)
        {
            for (int i = 0; i < locutorAllies.Count; ++i)
            {
                for (int j = 0; j < listenerAllies.Count; ++j)
                {
                    locutorAllies[i].DepartmentOfForeignAffairs.CancelContractsWith(listenerAllies[j], true);
                    // The true flag is passed only on the declarer's side.
                    listenerAllies[j].DepartmentOfForeignAffairs.CancelContractsWith(locutorAllies[i], false);
                }
            }
        }
	}


	#endregion
}
