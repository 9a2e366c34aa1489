/*
 * Implements a cease-fire between two empires as a diplomatic status term. On its first execution
 * it sets the status to NewStatus. Once the contract has run for TemporaryPeaceStatusDuring turns,
 * it ends itself and, if the peace term's prerequisites pass, queues a peace offer from the first
 * contractor to the second. The waiting length is taken from the template and scaled by a registry
 * coefficient. AI pricing adds the diplomacy minister's war ratio to an invasion score summed over
 * star systems. Beginning and ending push attitude modifiers onto any AI empire among the
 * contractors.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

public class CeaseFireTerm : DiplomaticStatusTerm
{
    /// <summary>
    /// Number of elapsed turns after which OnExecute ends the cease-fire and tries to move on to
    /// peace.
    /// </summary>
    [XmlAttribute("TemporaryPeaceStatusDuring")]
    public int TemporaryPeaceStatusDuring
    { get; set; }

    /// <summary>
    /// InvasionScoreCoef and InvasionScoreOffset map a system's turns-to-conquer linearly to a
    /// per-system score, which GetInvasionDelta then clamps to [0, 1].
    /// </summary>
    [XmlAttribute("InvasionScoreCoef")]
    public float InvasionScoreCoef
    { get; set; }

    [XmlAttribute("InvasionScoreOffset")]
    public float InvasionScoreOffset
    { get; set; }

    public CeaseFireTerm()
    {
        // A cease-fire is not cancelable, whichever constructor makes it.
        Duration = 0;
        IsCancelable = false;
    }

    public CeaseFireTerm(Empire local, Empire remote) :
		base(local, remote)
	{
        Duration = 0;
        IsCancelable = false;
	}

    /// <summary>
    /// Rescales the temporary peace duration by the status waiting period coefficient.
    /// </summary>
    public void ResetTemporaryPeaceStatusDuring()
    {
        // Retrieves game service
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(gameService != null);

        // Retrieves multiplicator
        float multiplicator = gameService.GameInfo.Registry.GetValue<float>(new StaticString("/Game/Empire/Agencies/DepartmentOfForeignAffairs/StatusWaitingPeriodCoef"), 1.0f);
        // This scales the current value, not the template value, so each call compounds the
        // coefficient. For example, 10 turns with a coefficient of 1.5 gives 15, and a second call
        // gives ceil(22.5) = 23.
        TemporaryPeaceStatusDuring = Mathf.CeilToInt(TemporaryPeaceStatusDuring * multiplicator);
    }

    public override bool CheckPrerequisites(Empire instigator, Empire debtor, Empire creditor, bool ignoreDiplomaticConditions = false, Term[] selection = null)
    {
        // Only one cease-fire may exist between debtor and creditor, and the base checks run only
        // when none is active yet.
        bool alreadyActive = debtor.DepartmentOfForeignAffairs.ContainsTerm(creditor, Term.CeaseFireTerm);

        return !alreadyActive && base.CheckPrerequisites(instigator, debtor, creditor, ignoreDiplomaticConditions);
    }

	#region IEncodable implementation

	public override void Decode(string parameters)
	{
		// Call base operator
		base.Decode(parameters);

		// Parse parameters
		if (!string.IsNullOrEmpty(parameters))
		{
			string[] param = parameters.Split(new[] { ',' });
			// The encoded form is only NewStatus, written by Encode without commas, so exactly one
			// field is expected.
			Diagnostics.Assert(param.Length == 1, "[CeaseFireTerm] Decode: invalid number of parameters (" + parameters + ")." );

			// Decode terms
			NewStatus		               = param[0];
		}
	}

	public override string Encode()
	{
		return string.Format("{0}", NewStatus);
	}

	#endregion

	public override float GetPriceFor(Empire referenceEmpire)
	{
		AI_Master masterAI = referenceEmpire.AI as AI_Master;
		if (masterAI == null)
        { return 0; }

		// The other party is whichever of the two contractors is not the reference empire.
		Empire otherEmpire = referenceEmpire == Contractors[0] ? Contractors[1] : Contractors[0];

        float score = masterAI.DiplomacyMinister.GetWarRatio(otherEmpire) + GetInvasionDelta(referenceEmpire, otherEmpire);
		// With A-MAS present, DiplomaticStatusTerm.ComputePrice returns -score plus a value
		// interpolated between PriceMin and PriceMax. Negating that gives score minus the
		// interpolated value, so a reference empire that is winning the war values the cease-fire
		// less.
		return -ComputePrice(-score, referenceEmpire);
	}

    public float GetInvasionDelta(Empire reference, Empire other)
    {
        IGameService gameService = _Services.GetService<IGameService>();
        StarSystem[] starSystems = gameService.Game.Galaxy.StarSystems;

        float referenceInvadedDelta = 0.0f;
        float otherInvadedDelta = 0.0f;

        //Proportion of the other empire systems that reference has currently invaded
        for (int i = 0; i < starSystems.Length; ++i)
        {
            StarSystem system = starSystems[i];
            // Fraction of ControlMax lost next turn. For example, a loss of 20 against a maximum
            // of 100 gives 0.2.
            float numberOfRoundNeededToConquerSystem = system.GetControlLossForNextTurn() / system.ControlMax;
            // 999 stands in when there is no control loss, which pushes the linear score towards
            // its clamped end.
            int turnNeededToConquerSystem = 999;
            if (numberOfRoundNeededToConquerSystem > 0)
            { turnNeededToConquerSystem = Mathf.CeilToInt(system.SystemControl / numberOfRoundNeededToConquerSystem); }
            
            // A system counts only when it is owned by one contractor and invaded by the other.
            // The difference is positive when the reference empire holds more invasion progress.
            if (system.Invader == reference && system.Empire == other)
            { referenceInvadedDelta += Mathf.Clamp01((turnNeededToConquerSystem * InvasionScoreCoef + InvasionScoreOffset)); }
            if (system.Invader == other && system.Empire == reference)
            { otherInvadedDelta += Mathf.Clamp01((turnNeededToConquerSystem * InvasionScoreCoef + InvasionScoreOffset)); }
        }

        return referenceInvadedDelta - otherInvadedDelta;
    }

    protected override void OnExecute(DepartmentOfForeignAffairs.Contract contract)
    {
        // ElapsedTime 0 is the first execution, which applies the status. Turns between that and
        // the waiting length do nothing.
        if (ElapsedTime == 0)
        { ChangeStatus(NewStatus); }
        else if (ElapsedTime >= TemporaryPeaceStatusDuring)
        {
            Empire instigator = contract.InstigatorEmpire;
            Diagnostics.Assert(instigator != null, "[CeaseFireTerm] OnExecute : Instigator empire is null !");

            Empire debtor = Contractors[0];
            Diagnostics.Assert(debtor != null);

            Empire creditor = Contractors[1];
            Diagnostics.Assert(creditor != null);

            var gameDatabase = _Datatables.GetDatatable<IDatatable<Term>>();
            Term termm = gameDatabase.GetValue(Term.PeaceTerm);
            Diagnostics.Assert(termm != null);
            
            // The cease-fire is marked ended before the peace check, so it ends whether or not a
            // peace offer can be queued.
            Status = Term.TermStatus.Ended;
            if (termm.CheckPrerequisites(instigator, debtor, creditor))
            {
                // A clone of the datatable peace term is queued, not the datatable entry itself.
                PeaceTerm copy = termm.Clone() as PeaceTerm;
                List<Term> peaceTerm = new List<Term>();
                peaceTerm.Add(copy);
                Diagnostics.Assert(debtor.DepartmentOfForeignAffairs.ContractsToOffertAtBeginTurn != null);
                // The offer is made at the start of the debtor's next turn, to the creditor, with
                // an empty second term list.
                debtor.DepartmentOfForeignAffairs.ContractsToOffertAtBeginTurn.Add(new DepartmentOfForeignAffairs.ContractToOffertAtBeginTurn(peaceTerm, new List<Term>(), creditor));
            }

            // Breaking the contract next turn is requested only when the debtor's player is local.
            if (debtor.Player != null && debtor.Player.IsLocal)
            { debtor.DepartmentOfForeignAffairs.AddContractToBreakNextTurn(contract); }
        }
    }

	protected override void InitializeValuesFromTemplate(Term template)
	{
		// Call base method
		base.InitializeValuesFromTemplate(template);

        // Retrieves game service
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(gameService != null);

        // Retrieves multiplicator
        float multiplicator = gameService.GameInfo.Registry.GetValue<float>(new StaticString("/Game/Empire/Agencies/DepartmentOfForeignAffairs/StatusWaitingPeriodCoef"), 1.0f);
        // The cast throws if the template is not a CeaseFireTerm. When the registry key is absent,
        // the coefficient defaults to 1.0, so a template value of 10 stays 10.
        var termAsCeaseFire = (CeaseFireTerm)template;
        TemporaryPeaceStatusDuring = Mathf.CeilToInt(termAsCeaseFire.TemporaryPeaceStatusDuring * multiplicator);
	}
    /// <summary>
    /// The CeaseFire modifier is pushed in both directions, each only for a contractor whose
    /// EmpireAI is an AI_Empire.
    /// </summary>
    protected override void OnBegin(DepartmentOfForeignAffairs.Contract contract)
    {
        var empire = Contractors[0];
        var otherEmpire = Contractors[1];

        AI_Empire ai1 = empire.EmpireAI as AI_Empire;
        if (ai1 != null)
            ai1.AttitudeLayer.PushModifier(otherEmpire, AttitudeModifierDatatableElement.CeaseFire);
        ai1 = otherEmpire.EmpireAI as AI_Empire;
        if (ai1 != null)
            ai1.AttitudeLayer.PushModifier(empire, AttitudeModifierDatatableElement.CeaseFire);
    }
    /// <summary>
    /// On ending, a PastWar modifier replaces the cease-fire attitude, again in both directions.
    /// </summary>
    protected override void OnEnd(DepartmentOfForeignAffairs.Contract contract)
    {
        var empire = Contractors[0];
        var otherEmpire = Contractors[1];

        AI_Empire ai1 = empire.EmpireAI as AI_Empire;
        if (ai1 != null)
            ai1.AttitudeLayer.PushModifier(otherEmpire, AttitudeModifierDatatableElement.PastWar);
        ai1 = otherEmpire.EmpireAI as AI_Empire;
        if (ai1 != null)
            ai1.AttitudeLayer.PushModifier(empire, AttitudeModifierDatatableElement.PastWar);
    }
}
