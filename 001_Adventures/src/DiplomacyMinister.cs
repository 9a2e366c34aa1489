/*
 * Decides how an AI empire answers diplomatic contracts, builds its own proposals each turn, and
 * keeps war statistics for every other empire. Bind allocates one DiplomaticRelation and one
 * valid-behaviour list per empire index and subscribes to battle, invasion and diplomatic-status
 * events, which feed losses, invasions and war fatigue into those relations. At the end of each
 * turn, EndProcess first offers war to empires named in a war-accepted alert. It then filters the
 * behaviour datatable per empire, gathers and sorts scored candidate terms, and builds, balances,
 * nets and prices one contract before offering it. Incoming contracts go through AnswerContract
 * and FinalAnswer, which check each term against the behaviours and then compare the deal price
 * with a threshold. Every price comes from ComputeAIDealPriceForMyEmpire, which offsets given
 * value against received value using a per-category coefficient matrix and squeezes the net into
 * [-1, 1].
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using UnityEngine;

public class DiplomacyMinister : Minister
{
    /// <summary>
    /// Registry path prefix; each tunable read in RefreshRegistryValues and the DiplomaticRelation
    /// constructor appends a key to it, for example prefix + "MinPeriodRequest".
    /// </summary>
    protected const string DiplomacyMinisterRegistry = "/Game/AI/Ministers/DiplomacyMinister/";
    /// <summary>
    /// Answer values handed back by AnswerContract and FinalAnswer; both are assigned in the static
    /// constructor, so they are set before any instance method runs.
    /// </summary>
    public static StaticString EventContractAccepted;
    public static StaticString EventContractRefused;

    /// <summary>
    /// Every diplomatic behaviour; IsTermValid and ComputePossibleTerms scan all of them, while
    /// ComputeBehaviorsConditions copies the ones that pass for a given empire into
    /// validBehaviorsByEmpire.
    /// </summary>
    protected IDatatable<DiplomaticBehaviorDatatableElement> behaviorsDatatable = null;
    /// <summary>
    /// Indexed by Empire.Index and allocated in Bind with one list per empire; each list is cleared
    /// and refilled every time ComputeBehaviorsConditions runs for that empire, and FinalAnswer
    /// refuses contracts while this array is null.
    /// </summary>
    protected List<DiplomaticBehaviorDatatableElement>[] validBehaviorsByEmpire = null;

    #region Terms
    /// <summary>
    /// Candidate term for a proposal, carrying its score, a comma-separated list of rejection
    /// reasons and the largest value the debtor could give.
    /// </summary>
    public class PossibleTerm : IComparable<PossibleTerm>
    {
        public Term Term;
        public float Score;
        public string Reasons;
        /// <summary>
        /// Upper bound set by GetPossibleTermFor: the floored dust share, the floored revenue share
        /// or the sellable resource units. FindWhatIWantToDeal and BalanceDeal clamp values to it.
        /// Behaviour-offered terms and treaties store 0.
        /// </summary>
        public float MaxValue;

        public PossibleTerm( Term term, float score, string reasons, float maxValue = 0f)
        {
            Term = term;
            Score = score;
            Reasons = reasons;
            MaxValue = maxValue;
        }

        /// <summary>
        /// Sorts in descending order of Score, so after List.Sort the best candidate is at index 0,
        /// which is where BalanceDeal and FindWhatIWantToDeal take from. For example, scores 0.2,
        /// 1.5 and -1 sort to 1.5, 0.2, -1.
        /// </summary>
        public int CompareTo(PossibleTerm other)
        {
            if (Score > other.Score)
                return -1;
            else if(Score < other.Score)
                return 1;
            else
                return 0;
        }
    }
    #endregion

    #region Members
    /// <summary>
    /// Rebuilt from scratch every turn in EndProcessBehaviorsUpdate; FindWhatIWantToDeal writes
    /// refreshed scores back into this same list by index.
    /// </summary>
    protected List<PossibleTerm> possibleTerms = new List<PossibleTerm>();
    /// <summary>
    /// Names of the exchangeable-goods prototypes; GetPossibleTermFor and
    /// GetAllowedTermsForExchangeAsHuman expand each one into concrete terms with
    /// BuildPossibleTermsFor.
    /// </summary>
    private static StaticString[] exchangeTerms = new StaticString[] {

        Term.DustInstantaneousTerm,
        Term.DustPerTurnTerm,
        Term.TechnologyTerm,
        Term.StarSystemTerm,
        Term.ResourceTerm
    };

        /// <summary>
        /// Treaty prototypes expanded by GetPossibleTreatiesFor, used only to build the
        /// allowed-terms string for the UI exchange.
        /// </summary>
        private static StaticString[] treatyTerms = new StaticString[] {

        Term.PeaceTerm,
        Term.CeaseFireTerm,
        Term.OpenBordersTerm,
        Term.CooperationAgreementTerm,
        Term.CreateAllianceTerm,
        Term.InviteToAllianceTerm
    };

        /// <summary>
        /// One entry per empire index, with the slot for this empire left null. The array is
        /// allocated in Bind or rebuilt by ReadXml and cleared to null in Unbind, so callers index
        /// it by Other.Index and must skip null slots.
        /// </summary>
        protected DiplomacyMinister.DiplomaticRelation[] diplomaticRelations;
        protected IDatatable<Term> termDatatable = null;
        /// <summary>
        /// Square matrix of size category count by category count, filled from the registry. Row i
        /// is a category this empire gives and column j a category it receives; the value says how
        /// much one unit of received price offsets given price.
        /// </summary>
        private float[,] termsPriceCoefs;

        /// <summary>
        /// Reset into AIContext at the start of every turn by BeginProcess;
        /// DiplomacyScienceOrientation then adds termDiplomacyScienceBonus once for each wanted
        /// term blocked by prerequisites.
        /// </summary>
        private float defaultDiplomacyScienceBonus = 1f;
        private float termDiplomacyScienceBonus = 10f;

        /// <summary>
        /// The three military science bonuses are loaded from the registry in
        /// RefreshRegistryValues.
        /// </summary>
        private float defaultMilitaryScienceBonus = 1f;
        private float maxMilitaryScienceBonus = 10f;
        private float loosingWarMilitaryScienceBonus = 20f;

        /// <summary>
        /// FinalAnswer accepts when the computed deal price is at least this value. Prices lie in
        /// [-1, 1], so -0.25 accepts deals that are slightly unfavourable to this empire.
        /// </summary>
        private float contractAcceptationTreshlod = -0.25f;
        /// <summary>
        /// Bounds on the pseudo-random number of turns ComputePossibleTerms waits between proposals
        /// to one empire; max must exceed min or the modulus there would divide by zero.
        /// </summary>
        private int minPeriodRequest = 5;
        private int maxPeriodRequest = 15;
        /// <summary>
        /// Amounts added to a relation's WarFatigue by the invasion and battle handlers and, once
        /// per turn, by EndProcess for each relation at war.
        /// </summary>
        private int warFatigueInvasionWin = 10;
        private int warFatigueInvasionLost = 20;
        private int warFatigueEcounterWin = 5;
        private int warFatigueEcounterLost = 10;
        private int warFatigueTurn = 1;

        /// <summary>
        /// Window of acceptable deal prices for this empire's own proposals; BalanceDeal adds terms
        /// until the price falls inside it, and BuildContract drops the contract if the final price
        /// lands outside it.
        /// </summary>
        private float minDealPriceProposition = -0.5f;
        private float maxDealPriceProposition = 0.25f;
        /// <summary>
        /// Divisor that maps the raw buy-minus-sell difference to a score before it is clamped to
        /// [-1, 1]; a value of 0 makes every deal price 0.
        /// </summary>
        private float scoreSpreadingCoef = 3f;

        /// <summary>
        /// Fractions of the debtor's bank account and per-turn net income that GetPossibleTermFor
        /// offers as the maximum dust terms; reserveRevenueRatio is the revenue-to-bank limit that
        /// ComputeTermScore uses to reject per-turn dust for rich creditors.
        /// </summary>
        private float tradableBankAccountRatio = 0.5f;
        private float tradableMoneyNetRatio = 0.5f;
        private float reserveRevenueRatio = 0.1f;

        private float neededResourceBonus = 2f;
        private float neededMissingResourceBonus = 5f;

        /// <summary>
        /// Weights used by GetEmpireAssessmentScore and GetEmpireTermAssessmentScore when judging
        /// an empire for an alliance request: one for the sum of past deals and one for each term
        /// kind.
        /// </summary>
        private float allianceRequestDealsCoef = 1f;
        private float allianceRequestTreatyCoef = 10f;
        private float allianceRequestTechCoef = 1f;
        private float allianceRequestStrategicCoef = 2f;
        private float allianceRequestLuxuryCoef = 5f;

        #endregion
        #region Constructors
        /// <summary>
        /// Caches the term and behaviour datatables; the per-empire arrays are allocated later in
        /// Bind, once the galaxy's empire count is known.
        /// </summary>
        public DiplomacyMinister(AI_Master parent) : base(parent)
        {
            this.termDatatable = _Datatables.GetDatatable<IDatatable<Term>>();
            Diagnostics.Assert(null != this.termDatatable);
            this.behaviorsDatatable = _Datatables.GetDatatable<IDatatable<DiplomaticBehaviorDatatableElement>>();
            Diagnostics.Assert(null != this.behaviorsDatatable);
        }
        #endregion

        #region Diplomacy
        /// <summary>
        /// The mail body carries two encoded term lists on separate lines. The first is decoded as
        /// terms this empire receives and the second as terms it gives. A body with fewer than two
        /// lines makes the bodies[1] access throw.
        /// </summary>
        public StaticString AnswerContract(Mail mail, ref string additionalInformationAboutAnswer)
        {
            // Mail with this subject is accepted at once, with no validation or pricing.
            if ("Event.ContractWithoutNeedAcceptation" == mail.Subject)
                return EventContractAccepted;

            string[] bodies = mail.Body.Split('\n');

            IGameService gameService = _Services.GetService<IGameService>();
            Diagnostics.Assert(null != gameService);
            // mail.To and mail.From are used as indices into Galaxy.Empires; the assert expects
            // the mail to be addressed to the empire this minister belongs to.
            Empire me = gameService.Game.Galaxy.Empires[mail.To];
            Empire other = gameService.Game.Galaxy.Empires[mail.From];
            Diagnostics.Assert(me == this.Empire);

            List<Term> termsForMe = this.Empire.DepartmentOfForeignAffairs.DecodeTermsFromParameters(bodies[0]);
            List<Term> termsForOther = this.Empire.DepartmentOfForeignAffairs.DecodeTermsFromParameters(bodies[1]);

            // Contractors[0] is the debtor and Contractors[1] the creditor, as ComputeTermScore
            // reads them, so received terms are paid by the sender and given terms by this empire.
            for (int i = 0; i < termsForMe.Count; ++i)
            {
                termsForMe[i].Contractors = new Empire[] { other, this.Empire };
            }

            for (int i = 0; i < termsForOther.Count; ++i)
            {
                termsForOther[i].Contractors = new Empire[] { this.Empire, other };
            }
            // Both decoded lists, now carrying contractors, go to FinalAnswer, which does the
            // behaviour checks and pricing.
            return this.FinalAnswer(other, termsForMe, termsForOther, ref additionalInformationAboutAnswer);
        }

        /// <summary>
        /// Builds the requested term by reflection, with the external empire as debtor, and scores
        /// it as requestScore + (assessment of ally + AssessmentTrend × assessment of external) /
        /// 100. For example, price -0.3, ally assessment 50, trend -1 and external assessment -20
        /// give -0.3 + (50 + 20) / 100 = 0.4, so the request is accepted.
        /// </summary>
        public virtual bool AnswerAllianceRequest(Empire ally, Empire externalEmpire, StaticString associatedTermName, out float responseScore)
        {
            IDatatable<Term> termDatatable = _Datatables.GetDatatable<IDatatable<Term>>();
            Diagnostics.Assert(termDatatable != null);
            IGameService gameService = _Services.GetService<IGameService>();

            responseScore = 0;

            Diagnostics.Assert(null != gameService);
            // With throwOnError set to true, an unknown type name throws here; nothing in this
            // method catches it, so the exception reaches the caller.
            Type type = Type.GetType(associatedTermName, true);
            Term term = Activator.CreateInstance(type) as Term;
            Diagnostics.Assert(null != term);
            term.InitializeValuesFromTemplate();
            term.Contractors = new Empire[] { externalEmpire, this.Empire };

            float requestScore = term.GetPriceFor(this.Empire);
            float myAssessmentScore = this.GetEmpireAssessmentScore(ally);
            float otherAssessmentScore = this.GetEmpireAssessmentScore(externalEmpire);

            responseScore = requestScore + (myAssessmentScore + term.AssessmentTrend * otherAssessmentScore) / 100;

            return responseScore >= 0;
        }

        /// <summary>
        /// Sums this empire's attitude score towards the other empire and the weighted prices of
        /// every term in every contract between them, counting terms dealt by both sides. The deal
        /// sum is scaled by allianceRequestDealsCoef. With no contract on record, the result is the
        /// attitude score alone.
        /// </summary>
        public float GetEmpireAssessmentScore(Empire other)
        {
            AI_Empire myAI = (this.Empire.EmpireAI as AI_Empire);
            Diagnostics.Assert(null != myAI);

            float empireAttitudeScore = myAI.AttitudeLayer.GetEmpireAttitudeScore(other);
            float dealScore = 0;

            // ContractsBetweenEmpires has no key for an empire with no contracts, so the guard
            // avoids a KeyNotFoundException.
            if (this.Empire.DepartmentOfForeignAffairs.ContractsBetweenEmpires.ContainsKey(other))
            {
                List<DepartmentOfForeignAffairs.Contract> contractsWithOther = this.Empire.DepartmentOfForeignAffairs.ContractsBetweenEmpires[other];

                for (int i = 0; i < contractsWithOther.Count; ++i)
                {
                    List<Term> myClauses = contractsWithOther[i].GetTermsDealedByEmpire(this.Empire);
                    List<Term> otherClauses = contractsWithOther[i].GetTermsDealedByEmpire(other);

                    for (int j = 0; j < myClauses.Count; ++j)
                    {
                        dealScore += this.GetEmpireTermAssessmentScore(myClauses[j]);
                    }

                    for (int j = 0; j < otherClauses.Count; ++j)
                    {
                        dealScore += this.GetEmpireTermAssessmentScore(otherClauses[j]);
                    }
                }

                dealScore *= this.allianceRequestDealsCoef;
            }

            return empireAttitudeScore + dealScore;
        }

        /// <summary>
        /// Multiplies the term's price for this empire by a weight for its kind. With the defaults,
        /// a strategic resource term priced 0.5 scores 0.5 × 2 = 1.0 and a luxury one 0.5 × 5 =
        /// 2.5; kinds not listed keep a weight of 1.
        /// </summary>
        public float GetEmpireTermAssessmentScore(Term term)
        {
            float dealScore = term.GetPriceFor(this.Empire);

            float coef = 1;

            // Checked in order, so a term matching DiplomaticStatusTerm takes the treaty weight
            // even if it also matches a later type test.
            if (term is DiplomaticStatusTerm)
            {
                coef = this.allianceRequestTreatyCoef;
            }
            else if (term is ResourceTerm)
            {
                ResourceTerm resourceterm = term as ResourceTerm;
                if (resourceterm.ResourceLended.Type == Resource.StrategicResource)
                {
                    coef = this.allianceRequestStrategicCoef;
                }
                else
                {
                    coef = this.allianceRequestLuxuryCoef;
                }
            }
            else if (term is TechnologyTerm)
            {
                coef = this.allianceRequestTechCoef;
            }

            return dealScore * coef;
        }
        #endregion

        #region check term

        /// <summary>
        /// Determine if @askedTerm is in the list of possible terms
        /// </summary>
        protected virtual bool IsTermValid(Term askedTerm, DiplomacyMinister.DiplomaticRelation relationWithOtherEmpire, ref int minInvalidConditions, ref string minReasons, Empire contractor = null)
        {
            // Walks every behaviour in the datatable, not only those valid for this empire. An
            // Offer behaviour matches when its term name equals the asked term's name; an Exchange
            // behaviour matches any term in the dust, technology, system or resource categories.
            // Conditions are checked with the flag set to true, unlike the false used by
            // ComputeBehaviorsConditions. Along the way the method records the reasons from the
            // matching behaviour with the fewest failed conditions, and it stops at the first
            // behaviour that passes.
            DiplomaticBehaviorDatatableElement[] behaviors = this.behaviorsDatatable.GetValues();
            bool isValid = false;
            for (int i = 0; i < behaviors.Length; ++i)
            {
                DiplomaticBehaviorDatatableElement behavior = behaviors[i];

                switch(behavior.Action)
                {
                    case DiplomaticBehaviorDatatableElement.DiplomaticAction.Offer:
                        Diagnostics.Assert(null != behavior.Term);
                        // Offer behaviours name a term template, which is looked up here so that
                        // names can be compared; the assert expects the template to exist.
                        Term behaviorTerm = this.termDatatable.GetValue(behavior.Term);
                        Diagnostics.Assert(null != behaviorTerm);
						if(askedTerm.Name == behaviorTerm.Name )
                        {
                            isValid |= behavior.CheckConditions(this.Empire, relationWithOtherEmpire, true);

                            // Keeps the reason string of the matching behaviour that is closest to
                            // passing. Callers start the minimum at int.MaxValue, so the first
                            // match replaces it unless it also reports int.MaxValue; a colon is
                            // appended as the separator for FinalAnswer's message.
                            int localMinInvalidConditions;
                            string localMinReasons = behavior.GetInvalidConditionsString(this.Empire, relationWithOtherEmpire, true, out localMinInvalidConditions) + ":";

                            if (localMinInvalidConditions < minInvalidConditions)
                            {
                                minReasons = localMinReasons;
                                minInvalidConditions = localMinInvalidConditions;
                            }
                        }
                        break;

                    case DiplomaticBehaviorDatatableElement.DiplomaticAction.Exchange:
                        // Exchange behaviours cover all four tradeable categories at once and
                        // ignore behavior.Term.
                        if(askedTerm.Category == Term.CategoryNames.Dust
						   || askedTerm.Category == Term.CategoryNames.Tech
						   || askedTerm.Category == Term.CategoryNames.System
						   || askedTerm.Category == Term.CategoryNames.Resource)
                        {
                            isValid |= behavior.CheckConditions(this.Empire, relationWithOtherEmpire, true);
                            int localMinInvalidConditions;
                            string localMinReasons = behavior.GetInvalidConditionsString(this.Empire, relationWithOtherEmpire, true, out localMinInvalidConditions) + ":";
                            if(localMinInvalidConditions < minInvalidConditions)
                            {
                                minReasons = localMinReasons;
                                minInvalidConditions = localMinInvalidConditions;
                            }
                        }
                        break;
                }

                // Stops at the first passing behaviour, so the reasons reflect only the behaviours
                // checked before it.
                if (isValid)
                    break;
            }
            return isValid;
        }
        #endregion

        #region Assert
        /// <summary>
        /// Creates the two answer strings once for the type; instances compare against these shared
        /// values.
        /// </summary>
        static DiplomacyMinister()
        {
            EventContractAccepted = new StaticString("Event.ContractAccepted");
            EventContractRefused = new StaticString("Event.ContractRefusedByAI");
        }
        #endregion

        #region Methods

        /// <summary>
        /// Final evaluation of terms of a contract when received.
        /// </summary>
        /// <param name="contractor">Empire who proposed the contract.</param>
        /// <param name="contractorTerms">Terms who empire should receive after exchange.</param>
        /// <param name="myTerms">Terms who player's empire should receive.</param>
        /// <param name="additionalInformationAboutAnswer">Reason of the contract refusal</param>
        /// <returns>Answser given to empire who received a contract.</returns>
        protected StaticString FinalAnswer(Empire contractor, List<Term> contractorTerms, List<Term> myTerms, ref string additionalInformationAboutAnswer)
        {
            // Validates the terms this empire would receive plus any symmetric terms from the
            // other list, since those bind both sides. The other, non-symmetric terms are checked
            // only through pricing.
            List<Term> clientTerms = new List<Term>();
            clientTerms.AddRange(myTerms);

            for(int i = 0; i < contractorTerms.Count; ++i)
            {
                if(contractorTerms[i].Symetric)
                    clientTerms.Add(contractorTerms[i]);
            }

            bool isClientTermsValid  = true;
            // Looks up the relation by the proposer's index; a missing relation, a relation
            // without an empire or an unbound minister each refuse the contract with a warning
            // instead of throwing.
            DiplomacyMinister.DiplomaticRelation relationWithOtherEmpire = this.diplomaticRelations[contractor.Index];
			if(null == relationWithOtherEmpire)
			{
				Diagnostics.LogWarning("[DiplomacyMinister.Behaviors] AnswerContract : relationWithOtherEmpire is null.");
				return EventContractRefused;
			}
			if(null == relationWithOtherEmpire.Other)
			{
				Diagnostics.LogWarning("[DiplomacyMinister.Behaviors] AnswerContract : relationWithOtherEmpire.Other is null.");
				return EventContractRefused;
			}
			if(null == this.validBehaviorsByEmpire)
			{
				Diagnostics.LogWarning("[DiplomacyMinister.Behaviors] AnswerContract : validBehaviorsByEmpire is null.");
				return EventContractRefused;
			}

            // Every term is checked even after one fails, because isValid is computed before the
            // &&, so the answer collects the reasons for all failing terms.
            for (int i = 0; i < clientTerms.Count; ++i)
            {
                Term term = clientTerms[i];
                int minInvalidConditions = int.MaxValue;
                string minReasons = string.Empty;
                bool isValid = this.IsTermValid(term, relationWithOtherEmpire, ref minInvalidConditions, ref minReasons, contractor);

                // Reasons are reported only if some behaviour matched the term; each entry reads
                // as term name, colon, the reason string ending in a colon, then a semicolon.
                if (false == isValid && minInvalidConditions < int.MaxValue)
                    additionalInformationAboutAnswer += term.Name + ":" + minReasons + ";";

                isClientTermsValid = isClientTermsValid && isValid;
            }

            if (false == isClientTermsValid)
            {
                return EventContractRefused;
            }
            
            // Runs only when all checked terms passed. The contract is then accepted if its price
            // for this empire reaches contractAcceptationTreshlod, for example a price of -0.1
            // against the default -0.25.
            float dealPriceForMyEmpire = this.ComputeAIDealPriceForMyEmpire(contractor, contractorTerms, myTerms);
            if (dealPriceForMyEmpire >= this.contractAcceptationTreshlod)
            {
                // A favourable deal raises this empire's attitude towards the proposer through
                // RewardDonations, which acts only on prices above zero.
                this.RewardDonations(contractor, dealPriceForMyEmpire);

                // OK
                IGameService gameService = _Services.GetService<IGameService>();
                Diagnostics.Assert(null != gameService);

                Diagnostics.Assert(null != this.diplomaticRelations[contractor.Index]);
                // Recording the turn restarts the proposal throttle in ComputePossibleTerms, so
                // this empire waits before proposing to the same empire again.
                this.diplomaticRelations[contractor.Index].LastTreatyTurn = gameService.GameInfo.Turn;
                return EventContractAccepted;
            }
            else
            {
                // Replaces the answer text with the threshold value; any earlier reasons would
                // already have ended the method through the invalid-terms branch.
                additionalInformationAboutAnswer = "DealPriceToLow:" + this.contractAcceptationTreshlod;
                return EventContractRefused;
            }
        }

        /// <summary>
        /// Per-turn proposal cycle: gather candidate terms for every eligible empire, sort them
        /// best first, build at most one contract and offer it. The order matters because
        /// BuildContract and FindWhatIWantToDeal expect the candidates sorted by descending score.
        /// </summary>
        protected void EndProcessBehaviorsUpdate()
        {
            IGameService gameService = _Services.GetService<IGameService>();
            int currentTurn = gameService.GameInfo.Turn;

            this.possibleTerms.Clear();
            this.ComputePossibleTerms(ref this.possibleTerms);
            this.possibleTerms.Sort();

            List<Term> myTerms = new List<Term>();
            Empire otherEmpire = null;
            List<Term> otherTerms = new List<Term>();
            this.BuildContract(this.possibleTerms, ref myTerms, ref otherTerms, ref otherEmpire);

            // BuildContract empties both lists whenever it finds no term or no partner, so a
            // non-empty list means otherEmpire has been set.
            if (myTerms.Count > 0 || otherTerms.Count > 0)
            {
                this.Empire.DepartmentOfForeignAffairs.OfferContract(myTerms, otherTerms, otherEmpire);
                diplomaticRelations[otherEmpire.Index].LastTreatyTurn = currentTurn;
            }
        }

        /// <summary>
        /// Refreshes each other empire's valid behaviours every turn, but gathers candidate terms
        /// only once enough turns have passed since the last treaty with that empire.
        /// </summary>
        protected void ComputePossibleTerms(ref List<PossibleTerm> possibleTerms)
        {
            IGameService gameService = _Services.GetService<IGameService>();
            int currentTurn = gameService.GameInfo.Turn;

            Diagnostics.Assert(null != this.diplomaticRelations);
            DiplomaticBehaviorDatatableElement[] behaviors = this.behaviorsDatatable.GetValues();
            for (int i = 0; i < this.diplomaticRelations.Length; ++i)
            {
                // Skips this empire's own null slot and, after the status lookup, empires with no
                // diplomatic status or with pirate status.
                if(null == this.diplomaticRelations[i] || this.diplomaticRelations[i].Other.Index == this.Empire.Index)
                    continue;

                DiplomaticStatusDatatableElement statusWithEmpire = this.Empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(this.diplomaticRelations[i].Other);
                if(null == statusWithEmpire || statusWithEmpire.Name == DiplomaticStatusDatatableElement.Pirate)
                    continue;

                // Runs before the throttle check, so validBehaviorsByEmpire stays current for
                // every empire even in turns when no terms are gathered.
                this.ComputeBehaviorsConditions(behaviors, this.diplomaticRelations[i]);

                // The wait is min + ((Seed % diff) × turn × (Index + 1)) % diff. With min 5, max
                // 15, seed 1234, turn 7 and empire index 2: diff = 10, 1234 % 10 = 4, and 4 × 7 ×
                // 3 = 84, whose remainder mod 10 is 4, so the wait is 9 turns.
                float deltaTurn = currentTurn - this.diplomaticRelations[i].LastTreatyTurn;
                Diagnostics.Assert(this.maxPeriodRequest > this.minPeriodRequest);
                uint diffRequest = (uint)(this.maxPeriodRequest - this.minPeriodRequest);
                uint toRequest = gameService.Game.Galaxy.Seed % diffRequest;
                toRequest = (uint)this.minPeriodRequest + (uint)((long)toRequest * currentTurn * (this.Empire.Index + 1)) % diffRequest;
                // A negative LastTreatyTurn skips the wait; otherwise terms are gathered once at
                // least toRequest turns have passed since the last treaty.
                if (this.diplomaticRelations[i].LastTreatyTurn < 0 || deltaTurn >= toRequest)
                {
                    this.ComputePossibleTermsForEmpire(this.diplomaticRelations[i], ref possibleTerms);
                }
            }
        }

        /// <summary>
        /// Replaces the cached list for one empire with the behaviours whose conditions hold with
        /// the flag set to false. ComputePossibleTermsForEmpire and FinalAnswer's null check rely
        /// on this cache.
        /// </summary>
        protected void ComputeBehaviorsConditions(DiplomaticBehaviorDatatableElement[] behaviors, DiplomacyMinister.DiplomaticRelation relationWithOtherEmpire)
        {
            this.validBehaviorsByEmpire[relationWithOtherEmpire.Other.Index].Clear();
            for (int j = 0; j < behaviors.Length; ++j)
            {
                DiplomaticBehaviorDatatableElement behavior = behaviors[j];

                if (behavior.CheckConditions(this.Empire, relationWithOtherEmpire, false))
                {
                    this.validBehaviorsByEmpire[relationWithOtherEmpire.Other.Index].Add(behavior);
                }
            }
        }

        /// <summary>
        /// Build a term list and symetric term list for later exchange between a data representing an empire and a empire object
        /// </summary>
        protected virtual void ComputePossibleTermsForEmpire(DiplomacyMinister.DiplomaticRelation relationWithOtherEmpire, 
										ref List<PossibleTerm> possibleTermsList)
        {
            // Acts on each behaviour cached for the empire. Exchange behaviours collect tradable
            // goods, Break behaviours end contracts, Offer behaviours create scored terms or raise
            // a war alert, and Cancel behaviours break contracts holding a named term. Terms are
            // added to the caller's list, so several empires can contribute to one list.
            List<DiplomaticBehaviorDatatableElement> validBehaviors = this.validBehaviorsByEmpire[relationWithOtherEmpire.Other.Index];
            // Once a treaty-like term is built the flag stays set for the rest of the loop, so any
            // later offered term that passes its prerequisites is added whatever its score.
            bool warPropositionAdded = false;
            for (int i = 0; i < validBehaviors.Count; ++i)
            {
                DiplomaticBehaviorDatatableElement behavior = validBehaviors[i];
                switch (behavior.Action)
                {
                    case DiplomaticBehaviorDatatableElement.DiplomaticAction.Exchange:
                        // The other empire is the debtor and this empire the creditor, so these
                        // are goods the other side could pay; each valid Exchange behaviour adds
                        // the set again.
                        this.GetTradableTerms(ref possibleTermsList, relationWithOtherEmpire.Other, this.Empire, false);
                        break;

                    case DiplomaticBehaviorDatatableElement.DiplomaticAction.BreakFinishedContract:
                        // With false, every contract without a treaty term is broken; with true,
                        // only those in which the other empire no longer pays anything active.
                        this.BreakFinishedContracts(relationWithOtherEmpire.Other, false);
                        break;

                    case DiplomaticBehaviorDatatableElement.DiplomaticAction.BreakOneSidedContract:
                        this.BreakFinishedContracts(relationWithOtherEmpire.Other, true);
                    break;

                    case DiplomaticBehaviorDatatableElement.DiplomaticAction.Offer:
                        Diagnostics.Assert(null != behavior.Term);
                        // A war offer does not create a term. It posts a single PrepareWarAlert to
                        // the blackboard, and only if none is already waiting there.
                        if(behavior.Term == Term.DeclareWarTerm)
                        {
                            if(!this.Parent.AIBlackboard.ContainsKey(AI_Master.Message.PrepareWarAlert)) // Alert war preparation start!!!
                            {
                                AIMessage alert = new AIMessage(this, AI_Master.Message.PrepareWarAlert, AIMessage.AIMessageType.Alert, 5, 5, relationWithOtherEmpire.Other);
                                this.Parent.AIBlackboard.AddMessage(alert);
                            }
                        }
                        else
                        {
                            try
                            {
                                // Any failure inside the try, whether resolving the type, creating
                                // the instance, reading the template or checking prerequisites,
                                // ends in the catch below and is logged as a missing template.
                                Type type = Type.GetType(behavior.Term, true);
                                Term term = Activator.CreateInstance(type) as Term;
                                Diagnostics.Assert(null != term);
                                term.InitializeValuesFromTemplate();

                                if (term.CheckPrerequisites(this.Empire, relationWithOtherEmpire.Other, this.Empire, false))
                                {
                                    // Treaty-like terms list this empire first, because it is the
                                    // side giving them; other terms list the other empire first so
                                    // that it pays this empire.
                                    if (term is DiplomaticStatusTerm || term is CooperationAgreementTerm || term is OpenBordersTerm)
                                    {
                                        term.Contractors = new Empire[] { this.Empire, relationWithOtherEmpire.Other };
                                        warPropositionAdded = true;
                                    }
                                    else
                                        term.Contractors = new Empire[] { relationWithOtherEmpire.Other, this.Empire };
                                    string reasons = string.Empty;
                                    float score = this.ComputeTermScore(term, ref reasons, true);
                                    // Non-treaty terms enter the candidate list only with a
                                    // non-negative score; the stored MaxValue is 0 because these
                                    // terms are not resized later.
                                    if (warPropositionAdded || score >= 0) // War propositions has to be formulated at every turn
                                        possibleTermsList.Add(new PossibleTerm(term, score, reasons, 0));
                                }
                                else
                                {
                                    // A wanted term blocked by prerequisites may raise the
                                    // diplomacy science bonus for this turn.
                                    this.DiplomacyScienceOrientation(term, relationWithOtherEmpire.Other);
                                }
                            }
                            catch
                            {
                                Diagnostics.LogError("[DiplomacyMinister.Behaviors] ComputePossibleTermsForEmpire : Can't find term template " + behavior.Term);
                            }
                        }
                        break;

                    // Breaks every contract with the empire that contains the named term; the true
                    // argument is passed to ContainsTerm with each check.
                    case DiplomaticBehaviorDatatableElement.DiplomaticAction.Cancel:
                        Diagnostics.Assert(null != behavior.Term);
                        Term canceledTerm = this.termDatatable.GetValue(behavior.Term);
                        Diagnostics.Assert(null != canceledTerm);
                        if(false == this.Empire.DepartmentOfForeignAffairs.ContractsBetweenEmpires.ContainsKey(relationWithOtherEmpire.Other))
                            break;
                        List<DepartmentOfForeignAffairs.Contract> contracts = this.Empire.DepartmentOfForeignAffairs.ContractsBetweenEmpires[relationWithOtherEmpire.Other];
                        for(int j = 0 ; j < contracts.Count ; ++j)
                        {
                            DepartmentOfForeignAffairs.Contract contract = contracts[j];
                            if(contract.ContainsTerm(canceledTerm.Name, true))
                            {
                                this.Empire.DepartmentOfForeignAffairs.OrderBreakContract(contract);
                            }
                        }
                       break;
                }
            }
        }

        /// <summary>
        /// Picks one target term, places it on the side that gives it, adds counterweights, nets
        /// out opposing dust and resources, and then rejects the result unless its price lies
        /// within [minDealPriceProposition, maxDealPriceProposition]. With the defaults, a final
        /// price of 0.3 clears both lists.
        /// </summary>
        protected void BuildContract(List<PossibleTerm> possibleTerms, ref List<Term> myTerms, ref List<Term> otherTerms, ref Empire otherEmpire)
        {
            // Choix de la proposition et balance
            Term choicedTerm = null;
            this.FindWhatIWantToDeal(possibleTerms, ref otherEmpire, ref choicedTerm);

            if (null == choicedTerm || null == otherEmpire)
            {
                myTerms.Clear();
                otherTerms.Clear();
                return;
            }

            Diagnostics.Assert(null != choicedTerm);
            // Treaty-like terms are something this empire gives, so they go into myTerms, which
            // ComputeAIDealPriceForMyEmpire prices as sold; other terms are received and go into
            // otherTerms.
            if (choicedTerm is DiplomaticStatusTerm || choicedTerm is CooperationAgreementTerm || choicedTerm is OpenBordersTerm)
                myTerms.Add(choicedTerm);
            else
                otherTerms.Add(choicedTerm);
            this.BalanceDeal(ref myTerms, ref otherTerms, otherEmpire);

            // Netting runs after balancing, so zero-valued terms left behind when BalanceDeal
            // shrinks a quantity are removed before the final price check.
            CleanContract(ref myTerms, ref otherTerms, otherEmpire);
            float dealScore = this.ComputeAIDealPriceForMyEmpire(otherEmpire, otherTerms, myTerms);
            if (dealScore < this.minDealPriceProposition || dealScore > this.maxDealPriceProposition)
            {
                myTerms.Clear();
                otherTerms.Clear();
            }
        }

        /// <summary>
        /// Breaks contracts with the given empire that contain no treaty term. In one-sided mode it
        /// breaks only those where no non-treaty term with the other empire as debtor is still
        /// active. For example, a contract where this empire still pays dust each turn but all of
        /// the other side's terms have ended is broken in both modes.
        /// </summary>
        protected void BreakFinishedContracts(Empire other, bool onlyOneSidedContract = false)
        {
            if (false == this.Empire.DepartmentOfForeignAffairs.ContractsBetweenEmpires.ContainsKey(other))
                return;
            List<DepartmentOfForeignAffairs.Contract> contracts = this.Empire.DepartmentOfForeignAffairs.ContractsBetweenEmpires[other];
            for (int j = 0; j < contracts.Count; ++j)
            {
                // Contracts with a negative penalty are left alone.
                if(contracts[j].Penalty < 0)
					continue;
                bool isTreatyPresent = false;
                bool isSomeoneDealingNotMe = false;
                // A contract holds its terms in two lists, one per side, and both are scanned the
                // same way.
                List<Term> terms = contracts[j].Terms[0];
                for (int k = 0; k < terms.Count; ++k)
                {
                    if (terms[k].Category == Term.CategoryNames.Treaty)
                    {
                        isTreatyPresent = true;
                    }
                    else
                    {
                        // Contractors[0] is the debtor, so this flag records an unfinished
                        // non-treaty term paid by someone other than this empire.
                        isSomeoneDealingNotMe |= (terms[k].Contractors[0] != this.Empire && terms[k].Status != Term.TermStatus.Ended);
                    }
                }
                terms = contracts[j].Terms[1];
                for (int k = 0; k < terms.Count; ++k)
                {
                    if (terms[k].Category == Term.CategoryNames.Treaty)
                    {
                        isTreatyPresent = true;
                    }
                    else
                    {
                        isSomeoneDealingNotMe |= (terms[k].Contractors[0] != this.Empire && terms[k].Status != Term.TermStatus.Ended);
                    }
                }

                if (!isTreatyPresent && (!onlyOneSidedContract || !isSomeoneDealingNotMe))
                {
                    this.Empire.DepartmentOfForeignAffairs.OrderBreakContract(contracts[j]);
                }
            }
        }

        /// <summary>
        /// Adds termDiplomacyScienceBonus to the diplomacy entry in AIContext when the blocked term
        /// looks reachable: peace only during cold war, alliance in every case. With a default of 1
        /// and a bonus of 10, two such terms in a turn give 21, which ScienceOrientation later
        /// publishes.
        /// </summary>
        protected void DiplomacyScienceOrientation(Term term, Empire other)
        {
            bool isDiplomaticBehaviourWithinReach = false;
            if (Term.PeaceTerm == term.Name)
            {
                DiplomaticStatusDatatableElement statusWithOther = this.Empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(other);
                isDiplomaticBehaviourWithinReach = statusWithOther != null && statusWithOther.Name == DiplomaticStatusDatatableElement.ColdWar;
            }
            else if (Term.CreateAllianceTerm == term.Name)
            {
                isDiplomaticBehaviourWithinReach = true;
            }

            if (isDiplomaticBehaviourWithinReach)
            {
                // The cast expects AIContext to already hold a float for this key;
                // RefreshRegistryValues adds it and BeginProcess resets it.
                this.Parent.AIContext[ScienceMinister.TechnoNeedAlerts.Diplomacy] = (float)this.Parent.AIContext[ScienceMinister.TechnoNeedAlerts.Diplomacy] + this.termDiplomacyScienceBonus;
            }
        }

        /// <summary>
        /// Returns this empire's deal price for a proposed contract as text, without answering it.
        /// Terms on the first body line are priced as received and terms on the second as given,
        /// with treaty-category terms dropped from the given side.
        /// </summary>
        public string AnswerToAskComputeDealPriceMessage(Mail mail)
        {
            string[] bodies = mail.Body.Split('\n');

            IGameService gameService = _Services.GetService<IGameService>();
            Diagnostics.Assert(null != gameService);
            Empire me = gameService.Game.Galaxy.Empires[mail.To];
            Empire other = gameService.Game.Galaxy.Empires[mail.From];
            Diagnostics.Assert(me == this.Empire);

            List<Term> myTerms = this.Empire.DepartmentOfForeignAffairs.DecodeTermsFromParameters(bodies[0]);
            List<Term> otherTerms = this.Empire.DepartmentOfForeignAffairs.DecodeTermsFromParameters(bodies[1]);

            for (int i = myTerms.Count - 1; i >= 0; --i)
            {
                myTerms[i].Contractors = new Empire[] { other, this.Empire };
            }

            // Iterates backwards so that RemoveAt does not shift items that have not been visited
            // yet.
            for (int i = otherTerms.Count - 1; i >= 0; --i)
            {
                if (otherTerms[i].Category == Term.CategoryNames.Treaty)
                    otherTerms.RemoveAt(i);
                else
                    otherTerms[i].Contractors = new Empire[] { this.Empire, other };
            }

            return ComputeAIDealPriceForMyEmpire(other, myTerms, otherTerms).ToString();
        }

        /// <summary>
        /// Prices what this empire gives (sold) and what it receives (bought) per category. Each
        /// sold category is then offset by received categories through termsPriceCoefs, and the
        /// leftover difference is turned into a score. A result of 1 is strongly favourable and -1
        /// strongly unfavourable.
        /// </summary>
        private float ComputeAIDealPriceForMyEmpire(Empire other, List<Term> otherTerms, List<Term> myTerms)
        {
            Dictionary<StaticString, float> soldPricesByCategory = this.ComputePricesForMyEmpire(myTerms);
            Dictionary<StaticString, float> boughtPricesByCategory = this.ComputePricesForMyEmpire(otherTerms);

            // Add peace terms to termsCategory
            if (boughtPricesByCategory.ContainsKey(Term.CategoryNames.Treaty))
            {
                if (soldPricesByCategory.ContainsKey(Term.CategoryNames.Treaty))
                    soldPricesByCategory[Term.CategoryNames.Treaty] += boughtPricesByCategory[Term.CategoryNames.Treaty];
                else
                    soldPricesByCategory.Add(Term.CategoryNames.Treaty, boughtPricesByCategory[Term.CategoryNames.Treaty]);
                boughtPricesByCategory[Term.CategoryNames.Treaty] = 0;
            }

            // Spread terms value
            for (int i = 0; i < Term.CategoryNames.Categories.Length; ++i)
            {
                if (false == soldPricesByCategory.ContainsKey(Term.CategoryNames.Categories[i]))
                    continue;
                float soldPrice = soldPricesByCategory[Term.CategoryNames.Categories[i]];
                // While the sold category still has positive value, it takes the received category
                // with a positive price and the largest coefficient. The first qualifying category
                // is taken first and then replaced only by a strictly larger one. A category whose
                // sold total is zero or negative skips the loop and keeps its value.
                while (soldPrice > 0)
                {
                    int maxValueTermCategory = -1;
                    float maxValue = -1;
                    for (int j = 0; j < Term.CategoryNames.Categories.Length; ++j)
                    {
                        if (false == boughtPricesByCategory.ContainsKey(Term.CategoryNames.Categories[j]))
                            continue;
                        float potentialBuyPrice = boughtPricesByCategory[Term.CategoryNames.Categories[j]];
                        if (potentialBuyPrice <= 0)
                            continue;

                        if (maxValueTermCategory == -1 || this.termsPriceCoefs[i, j] > maxValue)
                        {
                            maxValueTermCategory = j;
                            maxValue = this.termsPriceCoefs[i, j];
                        }
                    }

                    // Stops offsetting this sold category when nothing received is left or the
                    // best coefficient is not positive. A row of zeros, which
                    // RefreshRegistryValues leaves when the registry array has the wrong length,
                    // therefore offsets nothing.
                    if (maxValueTermCategory == -1 || maxValue <= 0) // no category fine
                        break;

                    float boughtPrice = boughtPricesByCategory[Term.CategoryNames.Categories[maxValueTermCategory]];
                    // Example with coefficient 0.5: sold 2 and bought 6 give needToConsume 3, sold
                    // becomes 0, needToConsume becomes 3 - 2 = 1, and the bought category keeps 1
                    // / 0.5 = 2. Sold 10 and bought 6 with coefficient 1 leave sold 4 and bought
                    // 0.
                    float needToConsume = maxValue * boughtPrice;
                    float oldValue = soldPrice;
                    soldPrice = Mathf.Clamp(soldPrice - needToConsume, 0, soldPrice);
                    // If the sold value did not change, the received category is set to 0, so
                    // every pass empties either the sold value or one received category and the
                    // while loop ends.
                    if (oldValue == soldPrice)
                        needToConsume = 0;
                    else
                        needToConsume -= (oldValue - soldPrice);

                    boughtPricesByCategory[Term.CategoryNames.Categories[maxValueTermCategory]] = needToConsume / maxValue;
                }

                soldPricesByCategory[Term.CategoryNames.Categories[i]] = soldPrice;
            }

            // Calculate total price

            float sellPrice = 0;
            float buyPrice = 0;
            for (int i = 0; i < Term.CategoryNames.Categories.Length; ++i)
            {
                if (soldPricesByCategory.ContainsKey(Term.CategoryNames.Categories[i]))
                    sellPrice += soldPricesByCategory[Term.CategoryNames.Categories[i]];
                if (boughtPricesByCategory.ContainsKey(Term.CategoryNames.Categories[i]))
                    buyPrice += boughtPricesByCategory[Term.CategoryNames.Categories[i]];
            }


            // Example with the default spreading coefficient of 3: buy 4.5 and sell 1.5 give 3 / 3
            // = 1, while buy 1 and sell 2 give about -0.33. Differences beyond ±3 are clamped to
            // ±1.
            float dealScore = (buyPrice - sellPrice);
            float spreadValue = 0f;
            if (this.scoreSpreadingCoef != 0f)
            {
                spreadValue = Mathf.Clamp(dealScore / this.scoreSpreadingCoef, -1f, 1f);
            }
            return spreadValue;
        }

        /// <summary>
        /// Returns an empty map for a null list. Terms flagged as Copy are left out, and each
        /// remaining term adds its price for this empire to its category's total, so categories
        /// absent from the list have no key.
        /// </summary>
        private Dictionary<StaticString, float> ComputePricesForMyEmpire(List<Term> termsToEvaluated)
        {
            Dictionary<StaticString, float> soldPricesByCategory = new Dictionary<StaticString, float>();
            if (null == termsToEvaluated)
                return soldPricesByCategory;

            foreach (Term term in termsToEvaluated)
            {
                if (term.Copy)
                    continue;

                if (false == soldPricesByCategory.ContainsKey(term.Category))
                {
                    soldPricesByCategory.Add(term.Category, 0);
                }

                float termPrice = term.GetPriceFor(this.Empire);
                soldPricesByCategory[term.Category] += termPrice;
            }
            return soldPricesByCategory;
        }

        /// <summary>
        /// For a favourable deal, pushes a Donations attitude modifier towards the other empire
        /// with strength price², so a price of 0.5 gives 0.25 before weighting. If the modifier
        /// template is missing or of the wrong type, the error is logged and the unweighted value
        /// is still pushed.
        /// </summary>
        private void RewardDonations(Empire otherEmpire, float dealPriceForMyEmpire)
        {
            AI_Empire IA = (this.Empire.EmpireAI as AI_Empire);
            if (null == IA)
                return;
            if (dealPriceForMyEmpire > 0f)
            {
                float donationScore = Mathf.Pow(dealPriceForMyEmpire, 2);
                IDatatable<AttitudeModifierDatatableElement> modificatorsDatatable = _Datatables.GetDatatable<IDatatable<AttitudeModifierDatatableElement>>();
                Diagnostics.Assert(null != modificatorsDatatable);
                AttitudeModifierDatatableElement donations = modificatorsDatatable.GetValue(AttitudeModifierDatatableElement.Donations);
                if (null != donations)
                {
                    SimpleAttitudeModifierDatatableElement simpleModifier = donations as SimpleAttitudeModifierDatatableElement;
                    if (null != simpleModifier)
                    {
                        donationScore *= simpleModifier.ValueWeightingCoef;
                    }
                    else
                    {
                        Diagnostics.LogError("[DiplomacyMinister] RewardDonations : Donations is not a simple attitude modifier (" + AttitudeModifierDatatableElement.Donations + ")");
                    }
                }
                else
                {
                    Diagnostics.LogError("[DiplomacyMinister] RewardDonations : Can't find Donations attitude modifier (" + AttitudeModifierDatatableElement.Donations + ")");
                }

                IA.AttitudeLayer.PushModifier(otherEmpire, AttitudeModifierDatatableElement.Donations, false, -1, donationScore);
            }
        }
        #endregion


        #region AI
        /// <summary>
        /// Lists every exchange term the first empire could give the second, each encoded as name,
        /// "True", encoded data and an empty reason, separated by colons and ended by a semicolon;
        /// no score or behaviour check is applied.
        /// </summary>
        public static string GetAllowedTermsForExchangeAsHuman(Empire empire, Empire other)
        {
            string allowedTerms = string.Empty;
            List<Term> terms = new List<Term>();
            IDatatable<Term> termDatatable = _Datatables.GetDatatable<IDatatable<Term>>();
            Diagnostics.Assert(termDatatable != null);

            for (int i = 0; i < exchangeTerms.Length; ++i)
            {
                Term term = termDatatable.GetValue(exchangeTerms[i]);
                terms.AddRange(term.BuildPossibleTermsFor(empire, other));
            }

            for (int i = 0; i < terms.Count; ++i)
            {
                allowedTerms = allowedTerms + terms[i].Name + ":" + true + ":" + terms[i].Encode() + ":;";
            }

            return allowedTerms;
        }

        /// <summary>
        /// Builds the same colon-and-semicolon list for this empire as debtor towards another
        /// empire, creditor rules ignored. Exchange terms are allowed when their score is at least
        /// 0; treaty terms are allowed only when IsTermValid passed, which GetPossibleTreatiesFor
        /// encodes as score 1.
        /// </summary>
        public string GetAllowedTermsForExchangeWith(Empire other)
        {
            string allowedTerms = string.Empty;

            List<PossibleTerm> terms = GetPossibleTermFor(termDatatable, this.Empire, other, false);

            for (int i = 0; i < terms.Count; ++i)
            {
                bool isValid = terms[i].Score >= 0;
                Term term = terms[i].Term;
                allowedTerms = allowedTerms + term.Name + ":" + isValid + ":" + term.Encode() + ":" + terms[i].Reasons + ";";
            }

            terms = GetPossibleTreatiesFor(termDatatable, this.Empire, other, false);
            for (int i = 0; i < terms.Count; ++i)
            {
                bool isValid = terms[i].Score > 0;
                Term term = terms[i].Term;
                allowedTerms = allowedTerms + term.Name + ":" + isValid + ":" + term.Encode() + ":" + terms[i].Reasons + ";";
            }

            return allowedTerms;
        }

        /// <summary>
        /// Nets a contract before it is sent. Dust and resource terms with zero or negative value
        /// are removed, then opposing instant dust, per-turn dust and same-named resources are
        /// offset. The larger side is reduced by the smaller and the smaller removed, for example
        /// given dust 100 against received dust 40 leaves given dust 60 and drops the received
        /// term; equal values remove both.
        /// </summary>
        private static void CleanContract(ref List<Term> myTerm, ref List<Term> otherTerm, Empire otherEmpire)
        {
            // Check dust exchanges
            DustInstantaneousTerm myInstantaneousDust = null;
            DustInstantaneousTerm otherInstantaneousDust = null;
            DustPerTurnTerm myPerTurnDust = null;
            DustPerTurnTerm otherPerTurnDust = null;
            List<ResourceTerm> selledResources = new List<ResourceTerm>();
            List<ResourceTerm> boughtResources = new List<ResourceTerm>();

            // Scans backwards so RemoveAt is safe. The asserts expect at most one instant-dust and
            // one per-turn-dust term on each side.
            for (int i = myTerm.Count - 1; i >= 0; --i)
            {
                if (myTerm[i] is DustInstantaneousTerm)
                {
                    Diagnostics.Assert(null == myInstantaneousDust);
                    myInstantaneousDust = myTerm[i] as DustInstantaneousTerm;
                    if (myInstantaneousDust.Value <= 0)
                    {
                        myTerm.RemoveAt(i);
                        myInstantaneousDust = null;
                    }
                }
                else if (myTerm[i] is DustPerTurnTerm)
                {
                    Diagnostics.Assert(null == myPerTurnDust);
                    myPerTurnDust = myTerm[i] as DustPerTurnTerm;
                    if (myPerTurnDust.Value <= 0)
                    {
                        myTerm.RemoveAt(i);
                        myPerTurnDust = null;
                    }
                }
                else if (myTerm[i] is ResourceTerm)
                {
                    ResourceTerm resourceTerm = myTerm[i] as ResourceTerm;
                    if (resourceTerm.Value <= 0)
                    {
                        myTerm.RemoveAt(i);
                    }
                    else
                    {
                        selledResources.Add(resourceTerm);
                    }
                }
            }

            for (int i = otherTerm.Count - 1; i >= 0; --i)
            {
                if (otherTerm[i] is DustInstantaneousTerm)
                {
                    Diagnostics.Assert(null == otherInstantaneousDust);
                    otherInstantaneousDust = otherTerm[i] as DustInstantaneousTerm;
                    if (otherInstantaneousDust.Value <= 0)
                    {
                        otherTerm.RemoveAt(i);
                        otherInstantaneousDust = null;
                    }
                }
                else if (otherTerm[i] is DustPerTurnTerm)
                {
                    Diagnostics.Assert(null == otherPerTurnDust);
                    otherPerTurnDust = otherTerm[i] as DustPerTurnTerm;
                    if (otherPerTurnDust.Value <= 0)
                    {
                        otherTerm.RemoveAt(i);
                        otherPerTurnDust = null;
                    }
                }
                else if (otherTerm[i] is ResourceTerm)
                {
                    ResourceTerm resourceTerm = otherTerm[i] as ResourceTerm;
                    if (resourceTerm.Value <= 0)
                    {
                        otherTerm.RemoveAt(i);
                    }
                    else
                    {
                        boughtResources.Add(resourceTerm);
                    }
                }
            }

            if (myInstantaneousDust != null && otherInstantaneousDust != null)
            {
                if (myInstantaneousDust.Value > otherInstantaneousDust.Value)
                {
                    myInstantaneousDust.Value -= otherInstantaneousDust.Value;
                    otherTerm.Remove(otherInstantaneousDust);
                }
                else if (myInstantaneousDust.Value < otherInstantaneousDust.Value)
                {
                    otherInstantaneousDust.Value -= myInstantaneousDust.Value;
                    myTerm.Remove(myInstantaneousDust);
                }
                else if (myInstantaneousDust.Value == otherInstantaneousDust.Value)
                {
                    myTerm.Remove(myInstantaneousDust);
                    otherTerm.Remove(otherInstantaneousDust);
                }
            }

            if (myPerTurnDust != null && otherPerTurnDust != null)
            {
                if (myPerTurnDust.Value > otherPerTurnDust.Value)
                {
                    myPerTurnDust.Value -= otherPerTurnDust.Value;
                    otherTerm.Remove(otherPerTurnDust);
                }
                else if (myPerTurnDust.Value < otherPerTurnDust.Value)
                {
                    otherPerTurnDust.Value -= myPerTurnDust.Value;
                    myTerm.Remove(myPerTurnDust);
                }
                else if (myPerTurnDust.Value == otherPerTurnDust.Value)
                {
                    myTerm.Remove(myPerTurnDust);
                    otherTerm.Remove(otherPerTurnDust);
                }
            }

            if (selledResources.Count > 0 && boughtResources.Count > 0)
            {
                for (int i = 0; i < selledResources.Count; ++i)
                {
                    for (int j = 0; j < boughtResources.Count; ++j)
                    {
                        // Resources pair up by the name of the lent resource, and each given
                        // resource is compared with every received one.
                        if (selledResources[i].ResourceLended.Name == boughtResources[j].ResourceLended.Name)
                        {
                            if (selledResources[i].Value > boughtResources[j].Value)
                            {
                                selledResources[i].Value -= boughtResources[j].Value;
                                otherTerm.Remove(boughtResources[j]);
                            }
                            else if (selledResources[i].Value < boughtResources[j].Value)
                            {
                                boughtResources[j].Value-= selledResources[i].Value;
                                myTerm.Remove(selledResources[i]);
                            }
                            else if (selledResources[i].Value == boughtResources[j].Value)
                            {
                                myTerm.Remove(selledResources[i]);
                                otherTerm.Remove(boughtResources[j]);
                            }
                        }
                    }
                }
            }
        }
        #endregion
        #region Association Methods
        /// <summary>
        /// Expands each exchange prototype into concrete terms from debtor to creditor and sets
        /// each one to the largest amount the debtor could give. Instant dust is floor(bank ×
        /// tradableBankAccountRatio), per-turn dust is floor(net income × tradableMoneyNetRatio),
        /// and resources follow the deposit rules below. Each term is scored through
        /// ComputeTermScore, and the amount becomes its MaxValue.
        /// </summary>
        private List<PossibleTerm> GetPossibleTermFor(IDatatable<Term> termDatatable, Empire debtor, Empire creditor, bool takeCareOfCreditor)
        {
            List<PossibleTerm> possibleTerms = new List<PossibleTerm>();
            for (int i = 0; i < DiplomacyMinister.exchangeTerms.Length; ++i)
            {
                Term prototypeTerm = termDatatable.GetValue(DiplomacyMinister.exchangeTerms[i]);
                if (null == prototypeTerm)
                {
                    Diagnostics.LogWarning("[DiplomacyMinister.Needs] GetPossibleTermFor : Can't find term " + DiplomacyMinister.exchangeTerms[i] + " in database");
                    continue;
                }

                Term[] terms = prototypeTerm.BuildPossibleTermsFor(debtor, creditor);
                

                // Example with the default ratios of 0.5: a bank of 731 allows 365 instant dust
                // and a net income of 41.6 allows 20 dust per turn after flooring.
                float dustBank = debtor.DepartmentOfTheTreasury.BankAccount * this.tradableBankAccountRatio;
                float dustRevenue = debtor.GetPropertyValue(SimulationObjectProperties.MoneyNet) * this.tradableMoneyNetRatio;
                // Starts at 0 for each prototype and is raised only by dust and resource terms;
                // other kinds record 0.
                float maxTermValue = 0f;
                for (int j = 0; j < terms.Length; ++j)
                {
                    Term term = terms[j];
                    term.Contractors = new Empire[] { debtor, creditor };
                    if (term is DustInstantaneousTerm)
                    {
                        DustInstantaneousTerm selledTerm = term as DustInstantaneousTerm;
                        maxTermValue = Mathf.FloorToInt(dustBank);
                        selledTerm.Value = maxTermValue;
                    }
                    else if (term is DustPerTurnTerm)
                    {
                        DustPerTurnTerm selledTerm = term as DustPerTurnTerm;
                        maxTermValue = Mathf.FloorToInt(dustRevenue);
                        selledTerm.Value = maxTermValue;
                    }
                    else if (term is ResourceTerm)
                    {
                        ResourceTerm selledTerm = term as ResourceTerm;
                        Diagnostics.Assert(debtor.DepartmentOfCommerce.CurrentResources.ContainsKey(selledTerm.ResourceLended));
                        int tradable = debtor.DepartmentOfCommerce.CurrentResources[selledTerm.ResourceLended].TradebleResourceSize;
                        int deposit = debtor.DepartmentOfCommerce.CurrentResources[selledTerm.ResourceLended].DepositSize;
                        int selledSize = 0;
                        // Strategic resources keep one deposit unit. A deposit of 3 with 5
                        // tradable allows 2; a deposit of 1 or less allows 0.
                        if (selledTerm.ResourceLended.Type == Resource.StrategicResource)
                        {
                            if (deposit > 1)
                            {
                                selledSize = Mathf.Clamp(deposit - 1, 0, tradable);
                            }
                            else
                            {
                                selledSize = 0;
                            }
                        }
                        else if (selledTerm.ResourceLended.Type == Resource.LuxuryResource)
                        {
                            if (deposit > 4)
                            {
                                selledSize = Mathf.Clamp(deposit - 4, 0, tradable);
                            }
                            else if (deposit >= 3 && deposit <= 4)
                            {
                                selledSize = 0;
                            }
                            else
                            {
                                selledSize = Mathf.Clamp(deposit, 0, tradable);
                            }
                        }
                        maxTermValue = selledSize;
                        selledTerm.Value = maxTermValue;
                        selledTerm.ResourceSize = selledSize;
                    }

                    string reasons = string.Empty;
                    float score = ComputeTermScore(term, ref reasons, takeCareOfCreditor);
                    possibleTerms.Add(new PossibleTerm(term, score, reasons, maxTermValue));
                }
            }
            return possibleTerms;
        }

        /// <summary>
        /// Expands each treaty prototype and marks each resulting term with score 1 if some
        /// behaviour allows it and 0 otherwise. Colons in the reasons become commas so they do not
        /// break the colon-separated fields of the allowed-terms string.
        /// </summary>
        private List<PossibleTerm> GetPossibleTreatiesFor(IDatatable<Term> termDatatable, Empire debtor, Empire creditor, bool takeCareOfCreditor)
        {
            List<PossibleTerm> possibleTerms = new List<PossibleTerm>();
            DiplomacyMinister.DiplomaticRelation relationWithOtherEmpire = this.diplomaticRelations[creditor.Index];

            for (int i = 0; i < DiplomacyMinister.treatyTerms.Length; ++i)
            {
                Term prototypeTerm = termDatatable.GetValue(DiplomacyMinister.treatyTerms[i]);
                if (null == prototypeTerm)
                {
                    Diagnostics.LogWarning("[DiplomacyMinister.Needs] GetPossibleTermFor : Can't find term " + DiplomacyMinister.treatyTerms[i] + " in database");
                    continue;
                }

                Term[] possibbleTerms = prototypeTerm.BuildPossibleTermsFor(debtor, creditor);

                for (int j = 0; j < possibbleTerms.Length; ++j)
                {
                    int minInvalidConditions = int.MaxValue;
                    string minReasons = string.Empty;
                    bool isQualified = this.IsTermValid(possibbleTerms[j], relationWithOtherEmpire, ref minInvalidConditions, ref minReasons, creditor);
                    int qualification = 0;
                    if(isQualified)
                        qualification = 1;
                    minReasons = minReasons.Replace(':', ',');
                    possibleTerms.Add(new PossibleTerm(possibbleTerms[j], qualification, minReasons, 0));
                }
            }
            return possibleTerms;
        }

        /// <summary>
        /// Starts from the term's price for this empire and returns -1, appending a reason, as soon
        /// as a rule for the term's kind fails; otherwise it returns the price unchanged.
        /// diplomacyBonus is half the number of empires, rounded down by integer division, so with
        /// 7 empires a creditor ranked below 3 counts as already leading. Creditor-side rules apply
        /// only when takeCareOfCreditor is true.
        /// </summary>
        protected float ComputeTermScore(Term term, ref string failures, bool takeCareOfCreditor)
        {
            IGameService gameService = _Services.GetService<IGameService>();
            Diagnostics.Assert(null != gameService);
            Ranking ranking = gameService.Game.Rankings;
            int diplomacyBonus = ranking.NumberOfEmpires / 2;

            float absoluteValueForMyEmpire = 0;

            absoluteValueForMyEmpire = term.GetPriceFor(this.Empire);

            // The attitude lookups are made only for empires run by this AI type; for any other
            // empire the attitude stays null and the hatred rules are skipped.
            Empire debtor = term.Contractors[0];
            Diagnostics.Assert(null != debtor);
            Empire creditor = term.Contractors[1];
            Diagnostics.Assert(null != creditor);
            DiplomaticStatusDatatableElement statusForCreditor = creditor.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(debtor);
            DiplomaticStatusDatatableElement statusForDebtor = debtor.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(creditor);
            AttitudeDatatableElement attitudeForCreditor = null;
            AI_Empire creditorIA = creditor.EmpireAI as AI_Empire;
            if (null != creditorIA)
            {
                attitudeForCreditor = creditorIA.AttitudeLayer.GetAttitudeTowards(debtor);
            }
            AttitudeDatatableElement attitudeForDebtor = null;
            AI_Empire debtorAI = debtor.EmpireAI as AI_Empire;
            if (null != debtorAI)
            {
                attitudeForDebtor = debtorAI.AttitudeLayer.GetAttitudeTowards(creditor);
            }

            if (term is DustPerTurnTerm)
            {
                int creditorDustRank = ranking.GetEmpireRank(creditor, Scoring.ScoreNames.BankAccount);

                if (takeCareOfCreditor && creditorDustRank < diplomacyBonus)
                {
                    failures += "CreditorHaveToMuchMoney,";
                    return -1;
                }

                // Rejects per-turn dust for a creditor whose net income exceeds
                // reserveRevenueRatio of its bank. With the default 0.1, a bank of 1000 and an
                // income of 150 exceed 100 and are rejected.
                if (takeCareOfCreditor && creditor.GetPropertyValue(SimulationObjectProperties.MoneyNet) > this.reserveRevenueRatio * creditor.DepartmentOfTheTreasury.BankAccount)
                { 
                    failures += "CreditorHaveToMuchRevenue,";
                    return -1;
                }

                DustPerTurnTerm dustTerm = term as DustPerTurnTerm;
                Diagnostics.Assert(null != dustTerm);
                if (dustTerm.Value <= 0)
                {
                    failures += "DebtorHaveNotEnoughMoney,";
                    return -1;
                }
            }
            else if (term is TechnologyTerm)
            {
                if (takeCareOfCreditor && null != attitudeForCreditor && attitudeForCreditor.Name == AttitudeDatatableElement.AttitudeNames.Hatred)
                {
                    failures += "CreditorHaveToBadAttitudeTowardDebtor,";
                    return -1;
                }

                int creditorScienceRank = ranking.GetEmpireRank(creditor, Scoring.ScoreNames.Research);

                if (takeCareOfCreditor && creditorScienceRank < diplomacyBonus)
                {
                    failures += "CreditorHaveToMuchScience,";
                    return -1;
                }

                if (null != attitudeForDebtor && attitudeForDebtor.Name == AttitudeDatatableElement.AttitudeNames.Hatred)
                {
                    failures += "DebtorHaveToBadAttitudeTowardCreditor,";
                    return -1;
                }
            }
            else if (term is StarSystemTerm)
            {
                // A system changes hands only between empires at war, checked from each side's
                // known status, and this empire refuses to give one while its war ratio with the
                // creditor is above 0.5.
                if (takeCareOfCreditor && null != statusForCreditor && statusForCreditor.Name != DiplomaticStatusDatatableElement.War)
                {
                    failures += "NotOverMyDeadBody,";
                    return -1;
                }

                if (null != statusForDebtor && statusForDebtor.Name != DiplomaticStatusDatatableElement.War)
                {
                    failures += "NotOverMyDeadBody,";
                    return -1;
                }

                if (debtor == this.Empire && this.diplomaticRelations[creditor.Index].GetWarRatio() > 0.5f)
                {
                    failures += "DebtorIsWinningTheWar,";
                    return -1;
                }

                StarSystemTerm systemTerm = term as StarSystemTerm;

                Diagnostics.Assert(null != systemTerm);
                // When this empire has AI settings for the system, the system must border an
                // empire that is the creditor or is most influenced by it.
                AIStarSystemSettings starSystemSettings = this.Empire.Galaxy.StarSystems[systemTerm.StarSystemIndex].GetAISettings(this.Empire);
                if (null != starSystemSettings)
                {
                    bool isCreditorClose = false;
                    for (int i = 0; i < starSystemSettings.Neighbours.Count; ++i)
                    {
                        isCreditorClose |= starSystemSettings.Neighbours[i].Empire == creditor || 
                                           starSystemSettings.Neighbours[i].HighestInfluentEmpire == creditor;
                    }
                    if (!isCreditorClose)
                    {
                        failures += "SystemIsToFarFromTheCreditorEmpire,";
                       return -1;
                    }
                }
            }
            else if (term is ResourceTerm)
            {
                ResourceTerm selledTerm = term as ResourceTerm;
                Diagnostics.Assert(null != selledTerm);
                // A resource term reduced to 0 units by the deposit rules is rejected here.
                if (selledTerm.Value == 0)
                {
                    failures += "DebtorHaveNotEnoughInstanceOfThisResource,";
                    return -1;
                }

                DepartmentOfCommerce.ResourceInfo info = new DepartmentOfCommerce.ResourceInfo();
                if (creditor.DepartmentOfCommerce.CurrentResources.ContainsKey(selledTerm.ResourceLended))
                    info = creditor.DepartmentOfCommerce.CurrentResources[selledTerm.ResourceLended];

                List<Resource> needed = creditor.DepartmentOfScience.GetNeededResourcesForUnlocks();
                if (selledTerm.ResourceLended.Type == Resource.StrategicResource)
                {
                    if (takeCareOfCreditor && null != attitudeForCreditor && attitudeForCreditor.Name == AttitudeDatatableElement.AttitudeNames.Hatred)
                    {
                        failures += "CreditorHaveToBadAttitudeTowardDebtor,";
                        return -1;
                    }

                    if (null != attitudeForDebtor && attitudeForDebtor.Name == AttitudeDatatableElement.AttitudeNames.Hatred)
                    {
                        failures += "DebtorHaveToBadAttitudeTowardCreditor,";
                        return -1;
                    }
                }
            }

            // The returned price can itself be negative; callers such as GetTradableTerms and
            // ComputePossibleTermsForEmpire treat any negative score as not tradable.
            return absoluteValueForMyEmpire;
        }

        /// <summary>
        /// Keeps the exchange candidates, with creditor rules applied, that score at least 0 and
        /// pass their prerequisites, and appends them to the caller's list;
        /// ignoreDiplomaticConditions is passed on to CheckPrerequisites.
        /// </summary>
        protected void GetTradableTerms(ref List<PossibleTerm> tradableTerms, Empire debtor, Empire creditor, bool ignoreDiplomaticConditions)
        {
            List<PossibleTerm> terms = GetPossibleTermFor(this.termDatatable, debtor, creditor, true);
            for (int i = 0; i < terms.Count; ++i)
            {
                if (terms[i].Score >= 0
                    && terms[i].Term.CheckPrerequisites(this.Empire, debtor, creditor, ignoreDiplomaticConditions))
                {
                    tradableTerms.Add(terms[i]);
                }
            }
        }

        /// <summary>
        /// Because the candidates are sorted best first, the first treaty-like term wins outright
        /// and this empire becomes its giver. Otherwise every term gets a starting quantity: 1
        /// resource unit, or 20% of the debtor's bank or net income floored and capped by MaxValue.
        /// The first term whose prerequisites pass, with this empire as creditor, is then chosen.
        /// </summary>
        private void FindWhatIWantToDeal(List<PossibleTerm> possibleTerms, ref Empire otherEmpire, ref Term choicedTerm)
        {
            for (int i = 0; i < possibleTerms.Count; ++i)
            {
                Term term = possibleTerms[i].Term;

                if (term is DiplomaticStatusTerm || term is CooperationAgreementTerm || term is OpenBordersTerm)
                {
                    otherEmpire = term.Contractors[1];
                    Diagnostics.Assert(this.Empire != otherEmpire);
                    Diagnostics.Assert(this.Empire == term.Contractors[0]);
                    choicedTerm = term;
                    return;
                }
            }
            
            string failures = string.Empty;
            for (int i = 0; i < possibleTerms.Count; ++i)
            {
                Term term = possibleTerms[i].Term;
                float maxValue = possibleTerms[i].MaxValue;
                if (term is ResourceTerm)
                    (term as ResourceTerm).Value = 1;
                else if (term is DustInstantaneousTerm)
                {
                    Empire debtor = term.Contractors[0];
                    Diagnostics.Assert(this.Empire != debtor);
                    Diagnostics.Assert(this.Empire == term.Contractors[1]);
                    // Example: a debtor bank of 730 and a MaxValue of 365 give min(floor(146),
                    // 365) = 146 instant dust.
                    float value = Mathf.Min(Mathf.Floor(debtor.DepartmentOfTheTreasury.BankAccount * 0.2f), maxValue);
                    (term as DustInstantaneousTerm).Value = Mathf.Clamp(value, 0, maxValue);
                }
                else if (term is DustPerTurnTerm)
                {
                    Empire debtor = term.Contractors[0];
                    Diagnostics.Assert(this.Empire != debtor);
                    Diagnostics.Assert(this.Empire == term.Contractors[1]);
                    float value = Mathf.Min(Mathf.Floor(debtor.GetPropertyValue(SimulationObjectProperties.MoneyNet) * 0.2f), maxValue);
                    (term as DustPerTurnTerm).Value = Mathf.Clamp(value, 0, maxValue);
                }
                // Writes through the field list, which is the same list EndProcessBehaviorsUpdate
                // passes in, so index i refers to the same candidate. The selection loop below
                // chooses by list order and prerequisites, not by this score.
                this.possibleTerms[i].Score = this.ComputeTermScore(term, ref failures, true);
            }

            for (int i = 0; i < possibleTerms.Count; ++i)
            {
                Term term = possibleTerms[i].Term;
                Empire debtor = term.Contractors[0];
                Diagnostics.Assert(null != debtor);
                Diagnostics.Assert(this.Empire != debtor);
                Diagnostics.Assert(this.Empire == term.Contractors[1]);

                if (term.CheckPrerequisites(this.Empire, debtor, this.Empire, false))
                {
                    otherEmpire = debtor;
                    choicedTerm = term;
                    return;
                }
            }
        }

        /// <summary>
        /// Adds counterweights until this empire's deal price enters the proposal window. If Peace
        /// or CeaseFire is among the given terms, diplomatic conditions are ignored when collecting
        /// candidates. Each pass takes the best remaining candidate from one side, so the loop ends
        /// when either candidate list runs out or the price fits.
        /// </summary>
        private void BalanceDeal(ref List<Term> myTerms, ref List<Term> theirTerms, Empire otherEmpire)
        {
            bool isDiplomaticTerm = false;
            for (int i = 0; i < myTerms.Count; ++i)
            {
                Term term = myTerms[i];
                if (term is PeaceTerm || term is CeaseFireTerm)
                {
                    isDiplomaticTerm = true;
                }
            }


            List<PossibleTerm> possibleTermsForMe = new List<PossibleTerm>();
            List<PossibleTerm> possibleTermsForOther = new List<PossibleTerm>();
            GetTradableTerms(ref possibleTermsForMe, this.Empire, otherEmpire, isDiplomaticTerm);
            GetTradableTerms(ref possibleTermsForOther, otherEmpire, this.Empire, isDiplomaticTerm);
            possibleTermsForMe.Sort();
            possibleTermsForOther.Sort();

            // Equilibrage du deal
            while (possibleTermsForMe.Count > 0 && possibleTermsForOther.Count > 0)
            {
                float dealPriceForMyEmpire = this.ComputeAIDealPriceForMyEmpire(otherEmpire, theirTerms, myTerms);

                if (dealPriceForMyEmpire >= this.minDealPriceProposition && dealPriceForMyEmpire <= this.maxDealPriceProposition)
                    break;

                // The price is too low, meaning this empire gives too much, so the other side's
                // best tradable term is added to what it pays.
                if (dealPriceForMyEmpire < this.minDealPriceProposition)
                {
                    PossibleTerm newTerm = possibleTermsForOther[0];
                    possibleTermsForOther.RemoveAt(0);
                    Term newDealTerm = newTerm.Term;
                    theirTerms.Add(newDealTerm);
                    // Base terms are shrunk until the price is no longer above the window.
                    // Resources drop one unit at a time, possibly to 0, which CleanContract later
                    // removes. Per-turn dust is multiplied by 0.8 and floored while above 2, for
                    // example 20, 16, 12, 9, 7, 5, 4, 3, 2. Other base kinds keep their value.
                    if (newDealTerm is _BaseTerm)
                    {
                        bool tryAgain = true;
                        while (tryAgain)
                        {
                            tryAgain = false;
                            dealPriceForMyEmpire = this.ComputeAIDealPriceForMyEmpire(otherEmpire, theirTerms, myTerms);
                            if (dealPriceForMyEmpire > this.maxDealPriceProposition)
                            {
                                if (newDealTerm is ResourceTerm)
                                {
                                    ResourceTerm selledTerm = newDealTerm as ResourceTerm;
                                    if (selledTerm.Value > 0)
                                    {
                                        selledTerm.Value--;
                                        tryAgain = true;
                                    }
                                }
                                else if (newDealTerm is DustPerTurnTerm)
                                {
                                    DustPerTurnTerm selledTerm = newDealTerm as DustPerTurnTerm;
                                    if (selledTerm.Value > 2)
                                    {
                                        selledTerm.Value = Mathf.Clamp(selledTerm.Value * 0.8f, 1, newTerm.MaxValue);
                                        selledTerm.Value = Mathf.Floor(selledTerm.Value);
                                        tryAgain = true;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A term that cannot be resized is kept only if it does not push the price
                        // above the window.
                        dealPriceForMyEmpire = this.ComputeAIDealPriceForMyEmpire(otherEmpire, theirTerms, myTerms);
                        if (dealPriceForMyEmpire > this.maxDealPriceProposition)
                        {
                            theirTerms.Remove(newDealTerm);
                        }
                    }
                }
                else if (dealPriceForMyEmpire > this.maxDealPriceProposition)
                {
                    PossibleTerm newTerm = possibleTermsForMe[0];
                    possibleTermsForMe.RemoveAt(0);
                    Term newDealTerm = newTerm.Term;
                    myTerms.Add(newDealTerm);
                    if (newDealTerm is _BaseTerm)
                    {
                        // combien donner au minimum ?
                        bool tryAgain = true;
                        while (tryAgain)
                        {
                            tryAgain = false;
                            dealPriceForMyEmpire = this.ComputeAIDealPriceForMyEmpire(otherEmpire, theirTerms, myTerms);
                            if (dealPriceForMyEmpire < this.minDealPriceProposition)
                            {
                                if (newDealTerm is ResourceTerm)
                                {
                                    ResourceTerm selledTerm = newDealTerm as ResourceTerm;
                                    if (selledTerm.Value > 0)
                                    {
                                        selledTerm.Value--;
                                        tryAgain = true;
                                    }
                                }
                                else if (newDealTerm is DustPerTurnTerm)
                                {
                                    DustPerTurnTerm selledTerm = newDealTerm as DustPerTurnTerm;
                                    if (selledTerm.Value > 2)
                                    {
                                        selledTerm.Value = Mathf.Clamp(selledTerm.Value * 0.8f, 1, newTerm.MaxValue);
                                        selledTerm.Value = Mathf.Floor(selledTerm.Value);
                                        tryAgain = true;
                                    }
                                }
                            }
                        }

                    }
                    else
                    {
                        // A term of this empire that cannot be resized is removed again if it
                        // drops the price below the window.
                        dealPriceForMyEmpire = this.ComputeAIDealPriceForMyEmpire(otherEmpire, theirTerms, myTerms);
                        if (dealPriceForMyEmpire < this.minDealPriceProposition)
                        {
                            myTerms.Remove(newDealTerm);
                        }
                    }
                }
            }
        }
        #endregion

        #region IManager overloads

        public override string Name
        {
            get
            {
                return "DiplomacyMinister";
            }
        }

        /// <summary>
        /// Allocates the per-empire arrays only when they are missing, so relations loaded by
        /// ReadXml are kept. The own slot stays null. The three event subscriptions made here are
        /// removed in Unbind.
        /// </summary>
        public override void Bind()
        {
            base.Bind();

            IGameService gameService = _Services.GetService<IGameService>();
            Diagnostics.Assert(null != gameService);

            if (null == this.validBehaviorsByEmpire)
            {
                this.validBehaviorsByEmpire = new List<DiplomaticBehaviorDatatableElement>[gameService.Game.Galaxy.Empires.Length];
                for (int i = 0; i < this.validBehaviorsByEmpire.Length; ++i)
                {
                    this.validBehaviorsByEmpire[i] = new List<DiplomaticBehaviorDatatableElement>();
                }
            }

            if (null == this.diplomaticRelations)
            {
                Empire[] empires = gameService.Game.Galaxy.Empires;
                this.diplomaticRelations = new DiplomacyMinister.DiplomaticRelation[empires.Length];
                for (int i = 0; i < this.diplomaticRelations.Length; ++i)
                {
                    if (empires[i].Index == this.Empire.Index)
                        continue;
                    this.diplomaticRelations[i] = new DiplomacyMinister.DiplomaticRelation(empires[i]);
                }
            }

            gameService.Game.Galaxy.BattleReportReceived += this.Galaxy_BattleReportReceived;
            gameService.Game.Galaxy.InvasionEnded += this.Galaxy_InvasionEnded;

            Diagnostics.Assert(null != this.Empire);
            this.Empire.DepartmentOfForeignAffairs.DiplomaticStatusChanged += this.DepartmentOfForeignAffairs_DiplomaticStatusChanged;
        }

        /// <summary>
        /// These accessors index by the other empire; passing this empire hits its null slot and
        /// throws.
        /// </summary>
        public float GetWarRatio(Empire other)
        {
            return this.diplomaticRelations[other.Index].GetWarRatio();
        }

        /// <summary>
        /// Adds the fatigue ratios of all relations at war, so two wars at 0.3 and 0.5 give 0.8;
        /// the sum can exceed 1 with several wars.
        /// </summary>
        public float SumOfWarFatigue()
        {
            float war = 0f;
            for (int i = 0; i < this.diplomaticRelations.Length; ++i)
            {
                if (null != this.diplomaticRelations[i] && true == this.diplomaticRelations[i].InWar)
                {
                    war += diplomaticRelations[i].GetWarFatigueRatio();
                }
            }
            return war;
        }

        public float GetWarFatigueRatio(Empire other)
        {
            return this.diplomaticRelations[other.Index].GetWarFatigueRatio();
        }

        public float GetBattleRatio(Empire other)
        {
            return this.diplomaticRelations[other.Index].GetBattleRatio();
        }

        public float GetConquestRatio(Empire other)
        {
            return this.diplomaticRelations[other.Index].GetConquestRatio();
        }

        /// <summary>
        /// Drops the relations, which Bind recreates fresh unless ReadXml restores them; the
        /// behaviour lists are kept.
        /// </summary>
        public override void Unbind()
        {
            base.Unbind();

            Diagnostics.Assert(null != this.Empire);
            this.Empire.Galaxy.BattleReportReceived -= this.Galaxy_BattleReportReceived;
            this.Empire.Galaxy.InvasionEnded -= this.Galaxy_InvasionEnded;
            this.Empire.DepartmentOfForeignAffairs.DiplomaticStatusChanged -= this.DepartmentOfForeignAffairs_DiplomaticStatusChanged;

            this.diplomaticRelations = null;
        }

        /// <summary>
        /// Per-empire war record: whether the two empires are at war, who started it, the last
        /// treaty turn, losses and conquests on each side, and a capped fatigue counter.
        /// </summary>
        public class DiplomaticRelation
        {
            private int warFatigue = 0;
            private int warFatigueMaxValue = 1000;
            public DiplomaticRelation(Empire other)
            {
                this.Other = other;
                // The fatigue cap is read from the other empire's personality registry, falling
                // back to 1000.
                this.warFatigueMaxValue = this.Other.PersonalityController.GetRegistryValue<int>(DiplomacyMinister.DiplomacyMinisterRegistry + "WarFatigueMaxValue", this.warFatigueMaxValue);
            }

            public Empire Other { get; private set; }
            public bool InWar { get; set; }
            public Empire Attacker { get; set; }
            public int LastTreatyTurn { get; set; }
            public float MyMilitaryPowerLost { get; set; }
            public float OtherMilitaryPowerLost { get; set; }
            public float MyInvasion { get; set; }
            public float OtherInvasion { get; set; }
            public int WarFatigue
            {
                get
                {
                    return this.warFatigue;
                }
                set
                {
                    // Clamped into [0, cap], so with a cap of 1000 a fatigue of 995 plus 10 stores
                    // 1000 and a negative value stores 0.
                    this.warFatigue = Mathf.Clamp(value, 0, this.warFatigueMaxValue);
                }
            }

            /// <summary>
            /// Ratio in [0, 1] of accumulated fatigue to its cap.
            /// </summary>
            public float GetWarFatigueRatio()
            {
                Diagnostics.Assert(0 != this.warFatigueMaxValue);
                return (float)this.warFatigue / (float)this.warFatigueMaxValue;
            }

            /// <summary>
            /// Share of total losses borne by the other empire, and 1 when neither side has lost
            /// anything. For example, losses of 30 here and 90 there give 0.75.
            /// </summary>
            public float GetBattleRatio()
            {
                if (this.MyMilitaryPowerLost + this.OtherMilitaryPowerLost == 0)
                    return 1;
                return this.OtherMilitaryPowerLost / (this.MyMilitaryPowerLost + this.OtherMilitaryPowerLost);
            }

            /// <summary>
            /// Share of total invaded value taken by this empire, and 1 when nothing has been
            /// invaded.
            /// </summary>
            public float GetConquestRatio()
            {
                if (this.MyInvasion + this.OtherInvasion == 0)
                    return 1;
                return this.MyInvasion / (this.MyInvasion + this.OtherInvasion);
            }

            /// <summary>
            /// Average of the conquest and battle ratios; above 0.5 this empire is ahead, which
            /// ComputeTermScore uses to refuse giving up systems.
            /// </summary>
            public float GetWarRatio()
            {
                return (this.GetConquestRatio() + this.GetBattleRatio()) / 2f;
            }

            #region Serialization
            /// <summary>
            /// Floats are written with the "R" round-trip format. InWar and Attacker are not
            /// written; the minister's ReadXml derives InWar from the current diplomatic status.
            /// </summary>
            public void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("DiplomaticRelation");
                writer.WriteAttributeString("Index", this.Other.Index.ToString());
                writer.WriteAttributeString("LastTreatyTurn", this.LastTreatyTurn.ToString());
                writer.WriteAttributeString("MyMilitaryPowerLost", this.MyMilitaryPowerLost.ToString("R"));
                writer.WriteAttributeString("OtherMilitaryPowerLost", this.OtherMilitaryPowerLost.ToString("R"));
                writer.WriteAttributeString("MyInvasion", this.MyInvasion.ToString("R"));
                writer.WriteAttributeString("OtherInvasion", this.OtherInvasion.ToString("R"));
                writer.WriteAttributeString("WarFatigue", this.WarFatigue.ToString());
                writer.WriteEndElement();
            }

            /// <summary>
            /// The Index attribute is read by the caller before construction. A missing attribute
            /// makes its Parse call throw, and Skip moves the reader past this element.
            /// </summary>
            public void ReadXml(XmlReader reader)
            {
                this.LastTreatyTurn = int.Parse(reader.GetAttribute("LastTreatyTurn"));
                this.MyMilitaryPowerLost = float.Parse(reader.GetAttribute("MyMilitaryPowerLost"));
                this.OtherMilitaryPowerLost = float.Parse(reader.GetAttribute("OtherMilitaryPowerLost"));
                this.MyInvasion = float.Parse(reader.GetAttribute("MyInvasion"));
                this.OtherInvasion = float.Parse(reader.GetAttribute("OtherInvasion"));
                this.WarFatigue = int.Parse(reader.GetAttribute("WarFatigue"));
                reader.Skip();
            }
            #endregion
        }
        #endregion

        #region IEnumerable overloads

        /// <summary>
        /// Resets the diplomacy science bonus at the start of each turn, so the bonuses added by
        /// DiplomacyScienceOrientation count for one turn only.
        /// </summary>
        public override System.Collections.IEnumerator BeginProcess()
        {
            yield return base.BeginProcess();

            this.Parent.AIContext[ScienceMinister.TechnoNeedAlerts.Diplomacy] = this.defaultDiplomacyScienceBonus;
        }

        /// <summary>
        /// Order within the turn: offer war to empires named in a pending war-accepted alert, build
        /// this turn's proposal, publish the science bonus, then add one turn of fatigue to each
        /// relation at war.
        /// </summary>
        public override System.Collections.IEnumerator EndProcess()
        {
            yield return base.EndProcess();

            // PopMessage takes the alert off the blackboard, so each alert is acted on once;
            // parameters that are not empires are skipped.
            if (Parent.AIBlackboard.ContainsKey(AI_Master.Message.WarAcceptedAlert))
            {
                AIMessage message = Parent.AIBlackboard.PopMessage(AI_Master.Message.WarAcceptedAlert);
                for (uint i = 0; i < message.GetParametersCount(); ++i)
                {
                    Empire other = message.GetParameter(i) as Empire;
                    if (other != null)
                        this.AskForWarTreaty(other);
                }
            }

            this.EndProcessBehaviorsUpdate();

            this.ScienceOrientation();

            for (int i = 0; i < this.diplomaticRelations.Length; ++i)
            {
                if (null != this.diplomaticRelations[i] && this.diplomaticRelations[i].InWar)
                {
                    this.diplomaticRelations[i].WarFatigue += this.warFatigueTurn;
                }
            }
        }

        public override System.Collections.IEnumerator Process()
        {
            yield return base.Process();
        }

        #endregion

        #region XML Serialization

        /// <summary>
        /// Reads every tunable from the personality registry, using the current field values as
        /// fallbacks. It also rebuilds the price-coefficient matrix row by row from each category's
        /// array, whose default is five 1s. A row whose length differs from the category count is
        /// logged and left at zeros, so that category's given value is never offset in pricing.
        /// </summary>
        public override void RefreshRegistryValues()
        {
            base.RefreshRegistryValues();

            this.defaultDiplomacyScienceBonus = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "DefaultDiplomacyScienceBonus", this.defaultDiplomacyScienceBonus);
            this.termDiplomacyScienceBonus = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "PerWantedTermScienceBonus", this.termDiplomacyScienceBonus);

            this.defaultMilitaryScienceBonus = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "DefaultMilitaryScienceBonus", this.defaultMilitaryScienceBonus);
            this.maxMilitaryScienceBonus = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "MaxMilitaryScienceBonus", this.maxMilitaryScienceBonus);
            this.loosingWarMilitaryScienceBonus = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "LoosingWarScienceBonus", this.loosingWarMilitaryScienceBonus);

            this.Parent.AIContext.Add(ScienceMinister.TechnoNeedAlerts.Diplomacy, this.defaultDiplomacyScienceBonus);

            this.minPeriodRequest = this.Empire.PersonalityController.GetRegistryValue<int>(DiplomacyMinister.DiplomacyMinisterRegistry + "MinPeriodRequest", this.minPeriodRequest);
            this.maxPeriodRequest = this.Empire.PersonalityController.GetRegistryValue<int>(DiplomacyMinister.DiplomacyMinisterRegistry + "MaxPeriodRequest", this.maxPeriodRequest);

            this.warFatigueInvasionWin = this.Empire.PersonalityController.GetRegistryValue<int>(DiplomacyMinister.DiplomacyMinisterRegistry + "WarFatigueInvasionWin", this.warFatigueInvasionWin);
            this.warFatigueInvasionLost = this.Empire.PersonalityController.GetRegistryValue<int>(DiplomacyMinister.DiplomacyMinisterRegistry + "WarFatigueInvasionLost", this.warFatigueInvasionLost);
            this.warFatigueEcounterWin = this.Empire.PersonalityController.GetRegistryValue<int>(DiplomacyMinister.DiplomacyMinisterRegistry + "WarFatigueEcounterWin", this.warFatigueEcounterWin);
            this.warFatigueEcounterLost = this.Empire.PersonalityController.GetRegistryValue<int>(DiplomacyMinister.DiplomacyMinisterRegistry + "WarFatigueEcounterLost", this.warFatigueEcounterLost);
            this.warFatigueTurn = this.Empire.PersonalityController.GetRegistryValue<int>(DiplomacyMinister.DiplomacyMinisterRegistry + "WarFatigueTurn", this.warFatigueTurn);
            this.minDealPriceProposition = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "MinDealPriceProposition", this.minDealPriceProposition);
            this.maxDealPriceProposition = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "MaxDealPriceProposition", this.maxDealPriceProposition);
            this.contractAcceptationTreshlod = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "ContractAcceptationTreshlod", this.contractAcceptationTreshlod);
            this.scoreSpreadingCoef = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "ScoreSpreadingCoef", this.scoreSpreadingCoef);
            this.tradableBankAccountRatio = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "TradableBankAccountRatio", this.tradableBankAccountRatio);
            this.tradableMoneyNetRatio = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "TradableMoneyNetRatio", this.tradableMoneyNetRatio);
            this.reserveRevenueRatio = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "ReserveRevenueRatio", this.reserveRevenueRatio);
            this.neededResourceBonus = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "NeededResourceBonus", this.neededResourceBonus);
            this.neededMissingResourceBonus = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "NeededMissingResourceBonus", this.neededMissingResourceBonus);

            this.allianceRequestDealsCoef = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "AllianceRequestDealsCoef", this.allianceRequestDealsCoef);
            this.allianceRequestTreatyCoef = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "AllianceRequestTreatyCoef", this.allianceRequestTreatyCoef);
            this.allianceRequestTechCoef = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "AllianceRequestTechCoef", this.allianceRequestTechCoef);
            this.allianceRequestStrategicCoef = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "AllianceRequestStrategicCoef", this.allianceRequestStrategicCoef);
            this.allianceRequestLuxuryCoef = this.Empire.PersonalityController.GetRegistryValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + "AllianceRequestLuxuryCoef", this.allianceRequestLuxuryCoef);

            this.termsPriceCoefs = new float[Term.CategoryNames.Categories.Length, Term.CategoryNames.Categories.Length];
            for (int i = 0; i < Term.CategoryNames.Categories.Length; ++i)
            {
                float[] array = this.Empire.PersonalityController.GetRegistryArrayValue<float>(DiplomacyMinister.DiplomacyMinisterRegistry + Term.CategoryNames.Categories[i] + "TermsPriceCoefs", "1;1;1;1;1");
                if (array.Length != Term.CategoryNames.Categories.Length)
                {
                    Diagnostics.LogWarning("[DiplomacyMinister] RefreshRegistryValues : number of element incorrect in category " + Term.CategoryNames.Categories[i]);
                    continue;
                }

                for (int j = 0; j < array.Length; ++j)
                {
                    this.termsPriceCoefs[i, j] = array[j];
                }
            }
        }

 


        /// <summary>
        /// Handles only the DiplomaticRelations element. The array is rebuilt at full galaxy size,
        /// each relation is restored into its empire's slot, and InWar is set from the current
        /// diplomatic status because it is not saved; an empty element leaves the array as it was.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            base.ReadXml(reader);

            Diagnostics.Assert(null != this.Parent.Empire, "[DiplomacyMinister] ReadInnerXml : this.Parent.Empire must be set to serialized diplomacy minister");

            switch (reader.Name)
            {
                case "DiplomaticRelations":
                    reader.MoveToContent();
                    if (false == reader.IsEmptyElement)
                    {
                        reader.ReadStartElement("DiplomaticRelations");

                        this.diplomaticRelations = new DiplomacyMinister.DiplomaticRelation[this.Parent.Empire.Galaxy.Empires.Length];

                        reader.MoveToContent();
                        // Continues while the reader sits on a DiplomaticRelation element or can
                        // advance to a sibling of that name, which lets other sibling elements be
                        // skipped.
                        while (reader.NodeType == XmlNodeType.Element && (reader.Name == "DiplomaticRelation" || reader.ReadToNextSibling("DiplomaticRelation")))
                        {
                            int otherIndex = int.Parse(reader.GetAttribute("Index"));
                            Empire other = this.Parent.Empire.Galaxy.Empires[otherIndex];
                            DiplomacyMinister.DiplomaticRelation relation = new DiplomacyMinister.DiplomaticRelation(other);
                            relation.ReadXml(reader);
                            DiplomaticStatusDatatableElement status = this.Empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(other);
                            relation.InWar = (null != status && DiplomaticStatusDatatableElement.War == status.Name);
                            this.diplomaticRelations[otherIndex] = relation;

                            reader.MoveToContent();
                        }

                        reader.ReadEndElement();
                    }
                    else
                    {
                        reader.Skip();
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes one child per non-null slot; the own empire's slot is null and is left out, and
        /// nothing is written when the array itself is null.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);

            if (null != this.diplomaticRelations)
            {
                writer.WriteStartElement("DiplomaticRelations");
                for (int i = 0; i < this.diplomaticRelations.Length; ++i)
                {
                    if (null != this.diplomaticRelations[i])
                    {
                        this.diplomaticRelations[i].WriteXml(writer);
                    }
                }
                writer.WriteEndElement();
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Only battles involving this empire count. The report entries are reordered so myInfo is
        /// this empire, both losses are added to the relation, and fatigue grows by the lost value
        /// when this empire lost more, otherwise by the won value, so a tie counts as a win.
        /// </summary>
        private void Galaxy_BattleReportReceived(object sender, BattleReport report)
        {
            if (this.Empire != report.EmpireInfos[0].Empire && this.Empire != report.EmpireInfos[1].Empire)
                return;

            if (null == this.diplomaticRelations)
                return;

            BattleReport.EmpireInfo myInfo = report.EmpireInfos[0];
            BattleReport.EmpireInfo otherInfo = report.EmpireInfos[1];

            if (myInfo.Empire != this.Empire)
            {
                myInfo = report.EmpireInfos[1];
                otherInfo = report.EmpireInfos[0];
            }

            DiplomaticRelation relation = this.diplomaticRelations[otherInfo.Empire.Index];
            if (null == relation)
                return;

            relation.MyMilitaryPowerLost += myInfo.MilitaryPointLost;
            relation.OtherMilitaryPowerLost += otherInfo.MilitaryPointLost;

            if (myInfo.MilitaryPointLost > otherInfo.MilitaryPointLost)
            {
                relation.WarFatigue += this.warFatigueEcounterLost;
            }
            else
            {
                relation.WarFatigue += this.warFatigueEcounterWin;
            }
        }

        /// <summary>
        /// Only invasions involving this empire count. The system's overall value from this
        /// empire's AI settings is added to whichever side gained it, and fatigue grows by the lost
        /// or won amount.
        /// </summary>
        private void Galaxy_InvasionEnded(Empire oldOwner, Empire newOwner, StarSystem starSystem)
        {
            if (this.Empire != oldOwner && this.Empire != newOwner)
                return;

            AIStarSystemSettings settings = starSystem.GetAISettings(this.Empire);
            float influenceOnSystem = settings.OverallFims;

            if (this.Empire == oldOwner)
            {
                DiplomaticRelation relation = this.diplomaticRelations[newOwner.Index];
                relation.OtherInvasion += influenceOnSystem;
                relation.WarFatigue += warFatigueInvasionLost;
            }
            else
            {
                DiplomaticRelation relation = this.diplomaticRelations[oldOwner.Index];
                relation.MyInvasion += influenceOnSystem;
                relation.WarFatigue += warFatigueInvasionWin;
            }
        }

        /// <summary>
        /// Leaving war clears InWar and Attacker. Entering war from any other status, or from no
        /// status, sets InWar and records the other empire as attacker unless an attacker is
        /// already set, such as the one AskForWarTreaty records for this empire.
        /// </summary>
        private void DepartmentOfForeignAffairs_DiplomaticStatusChanged(object sender, DepartmentOfForeignAffairs.DiplomaticStatusChangedEventArgs e)
        {
            if (e.OldStatus != null && e.OldStatus.Name == DiplomaticStatusDatatableElement.War && e.NewStatus.Name != DiplomaticStatusDatatableElement.War)
            {// We go out of a war
                this.diplomaticRelations[e.OtherEmpire.Index].Attacker = null;
                this.diplomaticRelations[e.OtherEmpire.Index].InWar = false;
            }
            else if (e.OldStatus == null || e.OldStatus.Name != DiplomaticStatusDatatableElement.War)
            {// We just declared war
                if (e.NewStatus.Name == DiplomaticStatusDatatableElement.War)
                {
                    if (null == this.diplomaticRelations[e.OtherEmpire.Index].Attacker)
                    {
                        this.diplomaticRelations[e.OtherEmpire.Index].Attacker = e.OtherEmpire;
                    }
                    this.diplomaticRelations[e.OtherEmpire.Index].InWar = true;
                }
            }
        }
        #endregion

        #region Scientific orientation
        /// <summary>
        /// Publishes the accumulated diplomacy science bonus as a single technology orientation in
        /// an alert for the science side of the AI to read.
        /// </summary>
        protected virtual void ScienceOrientation()
        {
            List<ScienceMinister.TechnoOrientation> bonus = new List<ScienceMinister.TechnoOrientation>();
            ScienceMinister.TechnoOrientation orientation = new ScienceMinister.TechnoOrientation();
            orientation.AIParameterName = ScienceMinister.TechnoNeedAlerts.Diplomacy;
            orientation.Bonus = (float)this.Parent.AIContext[ScienceMinister.TechnoNeedAlerts.Diplomacy];
            bonus.Add(orientation);

            this.Parent.AIBlackboard.AddMessage(new AIMessage(this, AI_Master.Message.DiplomacyTechnoNeedAlert, AIMessage.AIMessageType.Alert, 1, 1, bonus.ToArray()));
        }

        [Obsolete("Never called")]
        private float ComputeMilitaryScienceBonus()
        {
            float maxValue = 400f;
            float militaryBonus = this.defaultMilitaryScienceBonus;
            for (int i = 0; i < this.diplomaticRelations.Length; ++i)
            {
                if (null == this.diplomaticRelations[i] || this.diplomaticRelations[i].Other.Index == this.Empire.Index)
                    continue;
                if (this.Empire.DepartmentOfDefense.EmpireMilitaryPower > this.diplomaticRelations[i].Other.DepartmentOfDefense.EmpireMilitaryPower)
                    continue;

                float localResearchCoef = 0;

                // Can be at war with other empires at diffent moment, bugfix for sum of research coef for each war

                if (this.diplomaticRelations[i].InWar)
                {
                    float warRatio = this.diplomaticRelations[i].GetWarRatio();
                    if (warRatio < 0.5)
                    {
                        localResearchCoef = this.loosingWarMilitaryScienceBonus;
                    }
                    else
                    {
                        localResearchCoef = this.maxMilitaryScienceBonus;
                    }
                }
                else
                {
                    AI_Empire myAI = (this.Empire.EmpireAI as AI_Empire);
                    Diagnostics.Assert(null != myAI);
                    float attitudeTrend = myAI.AttitudeLayer.GetEmpireAttitudeTrend(this.diplomaticRelations[i].Other);
                    // AI want peace or non agression pact to this empire
                    if (attitudeTrend < 0)
                    {
                        // attitude is grave under neutral
                        float attitudeScore = myAI.AttitudeLayer.GetEmpireAttitudeScore(this.diplomaticRelations[i].Other);
                        float grave = attitudeScore - (-200f);
                        localResearchCoef = maxMilitaryScienceBonus * (1 - (grave / maxValue));
                    }
                }
                if (localResearchCoef > militaryBonus)
                    militaryBonus = localResearchCoef;
            }
            return militaryBonus;
        }
        #endregion

        #region Alliances
        /// <summary>
        /// Ask for war refusing diplomatic relation to be signed with @other
        /// </summary>
        /// <param name="other">Empire with who war is formily asked</param>
        private void AskForWarTreaty(Empire other)
        {
            // Offers a declare-war term to the other empire if its prerequisites pass. The war
            // term goes into the first list passed to OfferContract.
            List<Term> my = new List<Term>();
            List<Term> his = new List<Term>();
            Term war = this.termDatatable.GetValue(Term.DeclareWarTerm);
            if (false == war.CheckPrerequisites(this.Empire, this.Empire, other, false))
            {
                return;
            }
            if (null != war)
            {
                his.Add(war.Clone());
            }

            IGameService gameService = _Services.GetService<IGameService>();
            // Before offering, the relation's war statistics and fatigue are reset and this empire
            // is recorded as attacker. The status-change handler keeps an attacker that is already
            // set, so this empire stays recorded as the one that started the war.
            this.diplomaticRelations[other.Index].LastTreatyTurn = gameService.GameInfo.Turn;

            this.diplomaticRelations[other.Index].WarFatigue = 0;
            this.diplomaticRelations[other.Index].MyInvasion = 0;
            this.diplomaticRelations[other.Index].MyMilitaryPowerLost = 0;
            this.diplomaticRelations[other.Index].OtherInvasion = 0;
            this.diplomaticRelations[other.Index].OtherMilitaryPowerLost = 0;
            this.diplomaticRelations[other.Index].Attacker = this.Empire;

            this.Empire.DepartmentOfForeignAffairs.OfferContract(his, my, other);
        }
        #endregion
    }
