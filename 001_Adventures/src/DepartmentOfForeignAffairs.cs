using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;



/// <summary>
/// One instance belongs to one empire (this.Empire), but many methods reach into the other empire's
/// DepartmentOfForeignAffairs so both sides of a relationship stay in step; a status or contract
/// change made here is usually paired with a matching call on the other department.
/// </summary>
public class DepartmentOfForeignAffairs: Agency, IXmlSerializable
{

    /// <summary>
    /// Registry folder prefix; Bind appends the PeacePoint*Coef names declared below to it to build
    /// the keys the peace point coefficients are read from.
    /// </summary>
    public static StaticString RegistryPath = new StaticString("/Game/Empire/Agencies/DepartmentOfForeignAffairs/");
    public static StaticString DustTreatyDescriptor = new StaticString("TreatyTermDust");

    /// <summary>
    /// The three values GetOverrallDiplomaticState can return when summarising all statuses into
    /// one.
    /// </summary>
    public static StaticString DiplomaticStatePeace = new StaticString("DiplomaticStatePeace");
    public static StaticString DiplomaticStateNeutral = new StaticString("DiplomaticStateNeutral");
    public static StaticString DiplomaticStateWar = new StaticString("DiplomaticStateWar");
    public static StaticString PeacePointColdWarCoef = new StaticString("PeacePointColdWarCoef");
    public static StaticString PeacePointPeaceCoef = new StaticString("PeacePointPeaceCoef");
    public static StaticString PeacePointAllianceCoef = new StaticString("PeacePointAllianceCoef");

    /// <summary>
    /// Number of unresolved alliance requests met at each end-turn pass, counting disabled ones
    /// too; BeginTurnUpdateAllianceStatus mails a summary when it is above zero and then resets it
    /// to 0.
    /// </summary>
    private int bypassedAllianceRequests;

    /// <summary>
    /// Set at the end of EndTurnUpdateRequestedTreaties and consumed by
    /// BeginTurnUpdateAllianceStatus, so the recomputation against every ally runs once at the next
    /// turn start; ReadXml clears it after loading requests.
    /// </summary>
    private bool updateAllianceStatus;
    /// <summary>
    /// Set by ReadXml after loading alliance requests so that BeginTurn pass 0 sends the
    /// notification mail again for each unresolved loaded request; cleared right after that.
    /// </summary>
    private bool resetAllianceRequests;

    /// <summary>
    /// Terms of loaded contracts that must run again once every department has finished loading;
    /// filled by ReadXml and emptied by PostSerialization.
    /// </summary>
    private Dictionary<Contract, List<Term>> termsToUpdateAfterSerialization = new Dictionary<Contract, List<Term>>();

    /// <summary>
    /// Status descriptors looked up by name; fetched here at construction and fetched again by
    /// ReadXml if it is still null.
    /// </summary>
    private IDatatable<DiplomaticStatusDatatableElement> diplomaticStatusDatatable = null;

    private IAchievementElementDatatable achievementDatatable = null;

    // Constructor

    public DepartmentOfForeignAffairs()
    {
        // A key in StatusBetweenEmpires means contact exists (see HasContactWith), whatever the
        // status value is.
        this.StatusBetweenEmpires = new Dictionary<Empire, DiplomaticStatusDatatableElement>();
        this.StatusWaitingPeriods = new Dictionary<Empire, int>();
        this.ContractsBetweenEmpires = new Dictionary<Empire, List<Contract>>();
        this.ContractsToOffertAtBeginTurn = new List<ContractToOffertAtBeginTurn>();

        diplomaticStatusDatatable = _Datatables.GetDatatable<IDatatable<DiplomaticStatusDatatableElement>>();

        achievementDatatable = _Datatables.GetDatatable<IAchievementElementDatatable>();

        this.contractToBreakAtBeginTurn = new List<Contract>();

        this.AllianceRequestedTreaties = new List<AllianceRequestedTreaty>();

        // With the expansion active, cancelling a contract also counts a broken deal through
        // ContractCancelled_Xp1; otherwise OnContractCancelled does nothing.
        if (DLC.ExpansionPack.Activated)
        {
            this.contractCancelledImpl = ContractCancelled_Xp1;
        }
    }

    // Event

    public delegate void DiplomaticStatusChangedEventHandler(object sender, DiplomaticStatusChangedEventArgs e);

    /// <summary>
    /// Raised by ChangeDiplomaticStatusFor, with this department's Empire as sender, only when the
    /// stored status really changes; OldStatus is null on first contact.
    /// </summary>
    public event DiplomaticStatusChangedEventHandler DiplomaticStatusChanged;

    /// <summary>
    /// Raised by SignContract on both departments of a newly signed contract, with action Add and
    /// the contract as element.
    /// </summary>
    public event System.ComponentModel.CollectionChangeEventHandler ContractCollectionChanged;

    // Properties

    public List<AllianceRequestedTreaty> AllianceRequestedTreaties
    {
        // A request's position in this list equals its Index, set from Count when it is added;
        // mails, orders and saved prerequisites all use that index to find it, and the list is
        // cleared at each end turn so indices restart at 0.
        get; private set;
    }

    /// <summary>
    /// Queues a request asking this empire to follow an ally's status change toward an external
    /// empire, then mails this player the request's index. Nothing is queued if the current status
    /// already equals the requested one or, for a cease-fire, if an in-progress contract with the
    /// external empire already holds a cease-fire term.
    /// </summary>
    public void AddAllianceRequestedTreaty(Empire allianceMember, Empire externalEmpire, StaticString requestedStatus, StaticString associatedTermName, Empire treatyInstigator)
    {
        Diagnostics.Assert(AllianceRequestedTreaties != null, "[DepartmentOfForeignAffairs][DiplomaticStatus] AddAllianceRequestedTreaty: Can't add a new alliance requested treaty without initializing the corresponding list");

        if (associatedTermName == Term.CeaseFireTerm)
        {
            // FindContract only looks at in-progress contracts with an active term, so an ended
            // cease-fire does not block a new request.
            Contract contractContainingCeaseFire = this.FindContract(externalEmpire, associatedTermName);

            if (contractContainingCeaseFire != null)
            {
                return;
            }
        }


        DiplomaticStatusDatatableElement currentStatusWithExternalEmpire = GetDiplomaticStatusFor(externalEmpire);

        if (currentStatusWithExternalEmpire != null // Because not mandatoty...
            && currentStatusWithExternalEmpire.Name == requestedStatus)
        {
            return;
        }

        // The Index is Count before Add, so it matches the list position; e.g. with two requests
        // already queued the new one gets Index 2, and the mail parameter below becomes "2".
        AllianceRequestedTreaty newRequest = new AllianceRequestedTreaty(AllianceRequestedTreaties.Count, allianceMember, externalEmpire, requestedStatus, associatedTermName, treatyInstigator);

        // Prerequisites are computed before the Add so the scan over earlier requests cannot
        // include the new request itself.
        InitAllianceRequestedTreatyPrerequisites(newRequest);

        AllianceRequestedTreaties.Add(newRequest);

        string param = (AllianceRequestedTreaties.Count - 1).ToString();

        // Sender and receiver are both this empire, so the notification lands in this player's own
        // mailbox.
        Mail mail = new Mail(this.Empire.Index, this.Empire.Index, "Event.NewAllianceTreatyRequested", param);
        this.PlayerController.Mailbox.Send(mail);
    }

    /// <summary>
    /// Decides whether a new request starts disabled. IsTreatyAvailableWithStatus returns true for
    /// any status, so when a status with the external empire exists the method returns at once;
    /// otherwise the request is tagged BadStatus and every earlier unresolved request toward the
    /// same external empire becomes a prerequisite.
    /// </summary>
    public void InitAllianceRequestedTreatyPrerequisites(AllianceRequestedTreaty requestedTreaty)
    {
        DiplomaticStatusDatatableElement currentStatus = GetDiplomaticStatusFor(requestedTreaty.ExternalEmpire);

        if (currentStatus != null
            && requestedTreaty.IsTreatyAvailableWithStatus(currentStatus.Name))
        {
            return;
        }
        else
        {
            requestedTreaty.AddDisabledTag(AllianceRequestedTreaty.DisabledBadCurrentStatus);
        }

        // Each matching earlier request is added as a prerequisite, which also adds the
        // Prerequisites disabled tag; resolving that earlier request later removes both the link
        // and, if it was the last, the tag.
        for (int i = 0; i < AllianceRequestedTreaties.Count; i++)
        {
            AllianceRequestedTreaty requestedTreatyBefore = AllianceRequestedTreaties[i];

            if (requestedTreatyBefore.HasBeenResolved)
            {
                continue;
            }

            if (requestedTreaty.ExternalEmpire != requestedTreatyBefore.ExternalEmpire)
            {
                continue;
            }

            if (requestedTreaty.IsTreatyAvailableWithStatus(requestedTreatyBefore.RequestedDiplomaticStatusName))
            {
                requestedTreaty.AddRequestedTreatyPrerequisite(requestedTreatyBefore);
            }
        }
    }

    /// <summary>
    /// Returns null for an index outside the list instead of throwing;
    /// OrderResolveAllianceRequestedTreaty relies on this to refuse stale indices.
    /// </summary>
    public AllianceRequestedTreaty GetAllianceRequestedTreatyByIndex(int requestedTreatyIndex)
    {
        if (0 <= requestedTreatyIndex && requestedTreatyIndex < AllianceRequestedTreaties.Count)
        {
            return AllianceRequestedTreaties[requestedTreatyIndex];
        }

        return null;
    }

    /// <summary>
    /// Carries out one request. On accept, this empire takes the requested status with the external
    /// empire in both directions, copying the ally's cease-fire contract when the term is a
    /// cease-fire. On refusal, it leaves every alliance it holds. Either way the request is marked
    /// resolved, optionally answered by mail, and removed from the prerequisites of other pending
    /// requests, which can enable them.
    /// </summary>
    public void ResolveAllianceRequestedTreatyByIndex(int requestedTreatyIndex, bool accept, bool sendResponse = true)
    {
        // An index outside the list is ignored silently, e.g. one that outlived the end-turn
        // clear.
        if (0 <= requestedTreatyIndex && requestedTreatyIndex < AllianceRequestedTreaties.Count)
        {
            AllianceRequestedTreaty treaty = AllianceRequestedTreaties[requestedTreatyIndex];

            // Marked resolved before any status change, because ChangeDiplomaticStatusFor calls
            // RefreshAllianceRequestedTreatiesValidity, which skips resolved requests.
            treaty.HasBeenResolved = true;

            IDatatable<Term> termDatatable = _Datatables.GetDatatable<IDatatable<Term>>();
            Diagnostics.Assert(termDatatable != null);

            if (accept)
            {
                if (treaty.AssociatedTermName == Term.CeaseFireTerm)
                {
                    Contract instigatorContract;
                    // The cease-fire term is looked up in the alliance member's contracts with the
                    // external empire, so the copy below can take over its timing.
                    Term instigatorTerm = treaty.ConcernedAllianceMember.DepartmentOfForeignAffairs.FindTermWithEmpire(treaty.ExternalEmpire, treaty.AssociatedTermName, out instigatorContract);

                    if (instigatorTerm == null)
                    {
                        Diagnostics.LogWarning("[DepartmentOfForeignAffairs][Alliance] ResolveAllianceRequestedTreatyByIndex : Try to spread a cease fire without contract containing this kind of term");
                    }
                    else
                    {
                        // The new contract holds only the cloned term on the instigator side, with
                        // this empire as instigator and the external empire as the other party.
                        Term newCeaseFireTerm = instigatorTerm.Clone();

                        List<Term> newContractBodie = new List<Term>();

                        newContractBodie.Add(newCeaseFireTerm);

                        Contract newContract = new Contract(Contract.ContractId++, this.Empire, treaty.ExternalEmpire, newContractBodie);
                        this.SignContract(newContract);

                        // ElapsedTime, OnGoingSince and Penalty are copied after SignContract,
                        // which runs Reset and Execute on the new contract, so the values left
                        // afterwards are the ally's.
                        if (instigatorContract != null)
                        {
                            newCeaseFireTerm.ElapsedTime = instigatorTerm.ElapsedTime;
                            newContract.OnGoingSince = instigatorContract.OnGoingSince;
                            newContract.Penalty = instigatorContract.Penalty;
                        }
                    }

                    // The status is set on both departments so the two sides of the relationship
                    // agree.
                    ChangeDiplomaticStatusFor(treaty.ExternalEmpire, treaty.RequestedDiplomaticStatusName);
                    treaty.ExternalEmpire.DepartmentOfForeignAffairs.ChangeDiplomaticStatusFor(this.Empire, treaty.RequestedDiplomaticStatusName);
                }
                else
                {
                    ChangeDiplomaticStatusFor(treaty.ExternalEmpire, treaty.RequestedDiplomaticStatusName);
                    treaty.ExternalEmpire.DepartmentOfForeignAffairs.ChangeDiplomaticStatusFor(this.Empire, treaty.RequestedDiplomaticStatusName);

                    // The external empire's allies must line up as well: passing them as
                    // empiresToCheck limits the recomputation to them, and with mutual computation
                    // off only this empire's status toward each is changed, to the worse of its
                    // own and the alliance member's.
                    List<Empire> allies = treaty.ExternalEmpire.DepartmentOfForeignAffairs.GetAllied();

                    if (allies.Count > 0)
                    {
                        ComputeWorstDiplomaticStatusWithAlly(treaty.ConcernedAllianceMember, false, false, allies.ToArray());
                    }
                }
            }
            else
            {
                // Refusing means leaving the alliance; the status to take is read from the
                // LeaveAlliance term descriptor's NewStatus, and if that descriptor is missing or
                // not a DiplomaticStatusTerm nothing changes.
                Term switchAllianceStatusTerm = null;

                if (termDatatable.TryGetValue(Term.LeaveAllianceTerm, out switchAllianceStatusTerm))
                {
                    DiplomaticStatusTerm diplomaticStatusTerm = switchAllianceStatusTerm as DiplomaticStatusTerm;
                    if (diplomaticStatusTerm != null)
                    {
                        StaticString status = diplomaticStatusTerm.NewStatus;

                        List<Empire> allied = GetAllied();

                        for (int i = 0; i < allied.Count; i++)
                        {
                            // Alliance bits are cleared on both sides by hand, since
                            // ChangeDiplomaticStatusFor sets them when entering Alliance but does
                            // not clear them when leaving.
                            this.Empire.AllianceBits.SetOff(allied[i].Bit);
                            allied[i].AllianceBits.SetOff(this.Empire.Bit);

                            this.Empire.DepartmentOfForeignAffairs.ChangeDiplomaticStatusFor(allied[i], status);
                            allied[i].DepartmentOfForeignAffairs.ChangeDiplomaticStatusFor(this.Empire, status);
                        }
                    }
                }
            }

            if (sendResponse)
            {
                // Fields follow AllianceRequestedTreaty.SerializationParameter: this empire's
                // index, the external empire's index, the requested status name and the accepted
                // flag; e.g. empires 1 and 3 accepting give "1,3," then the status name and
                // ",True".
                string mailParam = string.Format("{0},{1},{2},{3}", this.Empire.Index, treaty.ExternalEmpire.Index, treaty.RequestedDiplomaticStatusName, accept);

                // Addressed to the alliance member whose status change created the request.
                Mail mail = new Mail(this.Empire.Index, treaty.ConcernedAllianceMember.Index, "Event.AllianceRequestedTreatyResponse", mailParam);
                this.PlayerController.Mailbox.Send(mail);
            }

            // Removing the resolved request from later requests' prerequisites can enable them:
            // once a request's last prerequisite goes, its Prerequisites tag is removed, and if no
            // other tag remains IsEnabled becomes true.
            for (int j = 0; j < AllianceRequestedTreaties.Count; j++)
            {
                if (AllianceRequestedTreaties[j].HasBeenResolved)
                {
                    continue;
                }

                if (AllianceRequestedTreaties[j].RequestedTreatyPrerequisites.Contains(treaty))
                {
                    AllianceRequestedTreaties[j].RemoveRequestedTreatyPrerequisite(treaty);
                }
            }
        }
    }

    /// <summary>
    /// Settles requests at end turn: each unresolved one adds to bypassedAllianceRequests, enabled
    /// ones are accepted automatically, then the list is emptied and a recomputation is flagged for
    /// the next turn start.
    /// </summary>
    public void EndTurnUpdateRequestedTreaties()
    {
        for (int i = 0; i < AllianceRequestedTreaties.Count; i++)
        {
            if (AllianceRequestedTreaties[i].HasBeenResolved)
            {
                continue;
            }

            bypassedAllianceRequests++;

            // Accepting earlier requests in this same loop can remove the last prerequisite of a
            // later one; e.g. request 1 waiting only on request 0 becomes enabled when 0 is
            // accepted, and is accepted itself when the loop reaches index 1.
            if (!AllianceRequestedTreaties[i].IsEnabled)
            {
                continue;
            }

            // The response mail goes out only when this empire's player is local.
            this.ResolveAllianceRequestedTreatyByIndex(i, true, this.Empire.Player.IsLocal);
        }

        // Cleared only after the loop so every index stays valid while requests are being
        // resolved.
        AllianceRequestedTreaties.Clear();

        updateAllianceStatus = true;
    }

    /// <summary>
    /// Runs once after end-turn resolution: recomputes the worst status against every ally with
    /// mutual computation, then mails a summary when at least one ally exists and either a request
    /// went unanswered or a status changed.
    /// </summary>
    public void BeginTurnUpdateAllianceStatus()
    {
        if (updateAllianceStatus)
        {
            bool changedStatus = false;

            List<Empire> allied = GetAllied();

            for (int i = 0; i < allied.Count; i++)
            {
                // The or-assignment keeps the flag true once any ally's recomputation has reported
                // a change.
                changedStatus |= ComputeWorstDiplomaticStatusWithAlly(allied[i]);
            }

            if (allied.Count > 0)
            {
                if (bypassedAllianceRequests > 0 || changedStatus)
                {
                    Mail mail = new Mail(this.Empire.Index, this.Empire.Index, "Event.AllianceStatusSummary", string.Empty);
                    this.PlayerController.Mailbox.Send(mail);
                }
            }

            bypassedAllianceRequests = 0;
            updateAllianceStatus = false;
        }
    }

    /// <summary>
    /// Sends the request notification again for each unresolved request, keeping each index as its
    /// parameter; BeginTurn calls it once after a load so restored requests reach the player.
    /// </summary>
    public void ResetAllianceRequestedTreaties()
    {
        for (int i = 0; i < AllianceRequestedTreaties.Count; i++)
        {
            if (AllianceRequestedTreaties[i].HasBeenResolved)
            {
                continue;
            }

            string param = i.ToString();

            Mail mail = new Mail(this.Empire.Index, this.Empire.Index, "Event.NewAllianceTreatyRequested", param);
            this.PlayerController.Mailbox.Send(mail);
        }
    }

    /// <summary>
    /// Realigns this empire with each ally without touching the ally's own statuses (mutual off)
    /// and with the contract step forced for every third empire, whether or not a status changed.
    /// </summary>
    public void FixAllianceStatus()
    {
        List<Empire> allied = GetAllied();

        for (int i = 0; i < allied.Count; i++)
        {
            ComputeWorstDiplomaticStatusWithAlly(allied[i], false, true);
        }
    }

    /// <summary>
    /// Called from ChangeDiplomaticStatusFor, so every status change re-checks whether pending
    /// requests can still be accepted.
    /// </summary>
    private void RefreshAllianceRequestedTreatiesValidity()
    {
        for (int i = 0; i < AllianceRequestedTreaties.Count; i++)
        {
            if (AllianceRequestedTreaties[i].HasBeenResolved)
            {
                continue;
            }

            CheckAllianceRequestedTreatyValidity(AllianceRequestedTreaties[i]);
        }
    }

    /// <summary>
    /// Disables the request with NotInAlliance when the requesting member is no longer an ally,
    /// returning with other tags left as they are; otherwise sets or clears BadStatus from the
    /// current status with the external empire and clears NotInAlliance.
    /// </summary>
    private void CheckAllianceRequestedTreatyValidity(AllianceRequestedTreaty requestedtreaty)
    {
        DiplomaticStatusDatatableElement aWithB = GetDiplomaticStatusFor(requestedtreaty.ConcernedAllianceMember);

        if (aWithB.Name != DiplomaticStatusDatatableElement.Alliance)
        {
            requestedtreaty.AddDisabledTag(AllianceRequestedTreaty.DisabledNotInAlliance);
            return;
        }

        DiplomaticStatusDatatableElement aWithC = GetDiplomaticStatusFor(requestedtreaty.ExternalEmpire);

        if (aWithC != null && requestedtreaty.IsTreatyAvailableWithStatus(aWithC.Name))
        {
            requestedtreaty.RemoveDisabledTag(AllianceRequestedTreaty.DisabledBadCurrentStatus);
        }
        else
        {
            requestedtreaty.AddDisabledTag(AllianceRequestedTreaty.DisabledBadCurrentStatus);
        }

        requestedtreaty.RemoveDisabledTag(AllianceRequestedTreaty.DisabledNotInAlliance);
    }

    /// <summary>
    /// Counts a broken deal for this empire, the one passed as breaker, when the contract's penalty
    /// is below float.Epsilon, that is zero or negative. BaseValue is rebuilt from the current
    /// Value plus one, e.g. a Value of 2 gives a base of 3; properties are refreshed even when the
    /// property is missing.
    /// </summary>
    private void ContractCancelled_Xp1(Contract contract)
    {
        if (this.Empire != null && contract != null && contract.Penalty < float.Epsilon)
        {
            SimulationObjectProperty dealBrokenCountProperty = this.Empire.SimulationObject.GetProperty(SimulationObjectProperties.DealsBrokenCount);
            if (dealBrokenCountProperty != null)
            {
                dealBrokenCountProperty.BaseValue = dealBrokenCountProperty.Value + 1.0f;
            }
            this.Empire.RefreshLocalProperties(false);
        }
    }

    /// <summary>
    /// Returns the first term named termName that this empire gives in any contract with
    /// otherEmpire, and outputs its contract. For a term marked Symetric in the term datatable, the
    /// other empire's side of the same contract is searched too before moving on. Only terms with
    /// status InProgress or Reset match; no entry or a null list gives null with a null contract.
    /// </summary>
    public Term FindTermWithEmpire(Empire otherEmpire, StaticString termName, out Contract contractContainingTerm)
    {
        contractContainingTerm = null;

        if (!ContractsBetweenEmpires.ContainsKey(otherEmpire))
        {
            return null;
        }

        List<Contract> contracts = ContractsBetweenEmpires[otherEmpire];

        if (contracts == null)
        {
            return null;
        }

        for (int j = 0; j < contracts.Count; j++)
        {
            Contract contract = contracts[j];

            Term term = contract.FindFirstTermForEmpire(this.Empire, termName);

            if (term != null)
            {
                contractContainingTerm = contract;
                return term;
            }

            IDatatable<Term> termDatatable = _Datatables.GetDatatable<IDatatable<Term>>();
            Diagnostics.Assert(termDatatable != null);

            Term termDescriptor = termDatatable.GetValue(termName);
            if (termDescriptor != null && termDescriptor.Symetric)
            {
                term = contract.FindFirstTermForEmpire(otherEmpire, termName);

                if (term != null)
                {
                    contractContainingTerm = contract;
                    return term;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first in-progress contract with otherEmpire holding an active term of that name
    /// on either side, or null.
    /// </summary>
    public Contract FindContract(Empire otherEmpire, StaticString termName)
    {
        if (!ContractsBetweenEmpires.ContainsKey(otherEmpire))
        {
            return null;
        }

        List<Contract> contracts = ContractsBetweenEmpires[otherEmpire];

        if (contracts == null)
        {
            return null;
        }

        for (int j = 0; j < contracts.Count; j++)
        {
            Contract contract = contracts[j];

            if (!contract.InProgress)
            {
                continue;
            }

            if (contract.ContainsTerm(termName))
            {
                return contract;
            }
        }

        return null;

    }

    /// <summary>
    /// Called on the breaking empire's department by Contract.Cancel; forwards to the expansion
    /// hook when one was set in the constructor.
    /// </summary>
    public void OnContractCancelled(Contract contract)
    {
        if (this.contractCancelledImpl != null)
        {
            this.contractCancelledImpl(contract);
        }
    }

    private delegate void ContractCancelledHandler(Contract contract);
    private ContractCancelledHandler contractCancelledImpl = null;

    /// <summary>
    /// Returns null when no contact exists, so callers must check; the overload below substitutes a
    /// default instead.
    /// </summary>
    public DiplomaticStatusDatatableElement GetDiplomaticStatusFor(Empire other)
    {

        Diagnostics.Assert(null != other);
        DiplomaticStatusDatatableElement diplomaticStatusDatatableElement = null;
        StatusBetweenEmpires.TryGetValue(other, out diplomaticStatusDatatableElement);
        return diplomaticStatusDatatableElement;
    }
    /// <summary>
    /// The default is looked up and asserted to exist even when a stored status is found and
    /// returned.
    /// </summary>
    public DiplomaticStatusDatatableElement GetDiplomaticStatusFor(Empire other, StaticString defaultDiplomaticStatusName)
    {
        Diagnostics.Assert(null != other);
        DiplomaticStatusDatatableElement defaultDiplomaticStatusDatatableElement = diplomaticStatusDatatable.GetValue(defaultDiplomaticStatusName);
        Diagnostics.Assert(null != defaultDiplomaticStatusDatatableElement);
        DiplomaticStatusDatatableElement diplomaticStatusDatatableElement;
        StatusBetweenEmpires.TryGetValue(other, out diplomaticStatusDatatableElement);
        if (diplomaticStatusDatatableElement == null)
        {
            diplomaticStatusDatatableElement = defaultDiplomaticStatusDatatableElement;
        }
        return diplomaticStatusDatatableElement;
    }

    /// <summary>
    /// Turns left before the status with other may change again; 0 for an empire with no entry,
    /// since TryGetValue leaves the default.
    /// </summary>
    public int GetDiplomaticStatusWaitingPeriodFor(Empire other)
    {
        Diagnostics.Assert(null != other);
        int waitingPeriod = 0;
        StatusWaitingPeriods.TryGetValue(other, out waitingPeriod);
        return waitingPeriod;
    }


    /// <summary>
    /// Adds or overwrites the remaining waiting turns without touching the status itself.
    /// </summary>
    public void ChangeDiplomaticStatusWaitingPersiodFor(Empire other, int newWaitingPeriod)
    {
        if (!StatusWaitingPeriods.ContainsKey(other))
        {
            StatusWaitingPeriods.Add(other, newWaitingPeriod);
        }
        else
        {
            StatusWaitingPeriods[other] = newWaitingPeriod;
        }
    }

    /// <summary>
    /// The longer period counts as the worse one; e.g. 3 and 5 give 5.
    /// </summary>
    public int GetWorstDiplomaticStatusWaitingPeriod(int waitingPeriod1, int waitingPeriod2)
    {
        int worstWaitingPeriod = waitingPeriod1 > waitingPeriod2 ? waitingPeriod1 : waitingPeriod2;
        return worstWaitingPeriod;
    }

    /// <summary>
    ///  Return the list of empires that are allied with this empire
    /// </summary>
    /// <returns>list of empires allied with this empire</returns>
    public List<Empire> GetAllied()
    {
        // A new list on each call, so callers such as ResolveAllianceRequestedTreatyByIndex can
        // change statuses while walking it without disturbing an enumeration of the dictionary.
        List<Empire> empiresWithAllianceStatus = new List<Empire>();
        foreach (KeyValuePair<Empire, DiplomaticStatusDatatableElement> empireStatusPair in this.StatusBetweenEmpires)
        {
            if (empireStatusPair.Value.Name == DiplomaticStatusDatatableElement.Alliance)
            {
                empiresWithAllianceStatus.Add(empireStatusPair.Key);
            }
        }

        return empiresWithAllianceStatus;
    }

    /// <summary>
    /// Return the list of empires that have the peace status with this empire
    /// </summary>
    /// <returns>list of empires having the peace status with this empire</returns>
    public List<Empire> GetEmpiresAtPeace()
    {
        List<Empire> empiresWithPeaceStatus = new List<Empire>();
        foreach (KeyValuePair<Empire, DiplomaticStatusDatatableElement> empireStatusPair in this.StatusBetweenEmpires)
        {
            if (empireStatusPair.Value.Name == DiplomaticStatusDatatableElement.Peace)
            {
                empiresWithPeaceStatus.Add(empireStatusPair.Key);
            }
        }

        return empiresWithPeaceStatus;
    }

    /// <summary>
    /// Return the list of empires that have the war status with this empire
    /// </summary>
    /// <returns>list of empires having the war status with this empire</returns>
    public List<Empire> GetWars()
    {
        List<Empire> empiresWithWarStatus = new List<Empire>();
        foreach (KeyValuePair<Empire, DiplomaticStatusDatatableElement> empireStatusPair in this.StatusBetweenEmpires)
        {
            if (empireStatusPair.Value.Name == DiplomaticStatusDatatableElement.War)
            {
                empiresWithWarStatus.Add(empireStatusPair.Key);
            }
        }

        return empiresWithWarStatus;
    }

    /// <summary>
    /// The same filter as the three methods above, for any status name.
    /// </summary>
    public List<Empire> GetEmpiresByDiplomaticStatus(StaticString status)
    {
        List<Empire> matchingEmpires = new List<Empire>();

        foreach (KeyValuePair<Empire, DiplomaticStatusDatatableElement> empireStatusPair in this.StatusBetweenEmpires)
        {
            if (empireStatusPair.Value.Name == status)
            {
                matchingEmpires.Add(empireStatusPair.Key);
            }
        }

        return matchingEmpires;
    }

    /// <summary>
    /// Sets this empire's status toward other in one direction only; callers make the matching call
    /// on the other department. Empty or unknown names are logged and ignored, and setting the
    /// status already held returns early, leaving waiting periods alone and raising no event.
    /// </summary>
    public void ChangeDiplomaticStatusFor(Empire other, StaticString diplomaticStatusName, int forcedWaitingPeriod = -1)
    {
        if (string.IsNullOrEmpty(diplomaticStatusName))
        {
            Diagnostics.LogError("[DepartmentOfForeignAffairs][DimplomaticStatus] ChangeDiplomaticStatusFor: invalid null or empty diplomatic status.");
            return;
        }

        DiplomaticStatusDatatableElement diplomaticStatusDatatableElement = diplomaticStatusDatatable.GetValue(diplomaticStatusName);
        if (diplomaticStatusDatatableElement == null)
        {
            Diagnostics.LogError("[DepartmentOfForeignAffairs][DimplomaticStatus] ChangeDiplomaticStatusFor: cannot find the target diplomatic status (" + diplomaticStatusName + ") in the database.");
            return;
        }

        DiplomaticStatusDatatableElement oldDiplomaticStatusDatatableElement = null;

        if (!StatusBetweenEmpires.ContainsKey(other))
        {
            // A first entry is a first contact; the contact mail and achievement are skipped when
            // that first status is Pirate or Eliminated.
            StatusBetweenEmpires.Add(other, diplomaticStatusDatatableElement);

            if (diplomaticStatusName != DiplomaticStatusDatatableElement.Pirate &&
            diplomaticStatusName != DiplomaticStatusDatatableElement.Eliminated)
            {
                NotifyFirstContactWithNewFaction(other);
                this.AchievementFirstEncounter(other);
            }
        }
        else
        {
            oldDiplomaticStatusDatatableElement = StatusBetweenEmpires[other];

            // Compared by reference; stored and new values both come from the status datatable.
            if (oldDiplomaticStatusDatatableElement == diplomaticStatusDatatableElement)
            {
                return;
            }

            StatusBetweenEmpires[other] = diplomaticStatusDatatableElement;
        }

        if (!StatusWaitingPeriods.ContainsKey(other))
        {
            StatusWaitingPeriods.Add(other, 0);
        }

        // A non-negative forced period, as used when aligning with an ally, replaces the computed
        // one.
        if (forcedWaitingPeriod >= 0)
        {
            StatusWaitingPeriods[other] = forcedWaitingPeriod;
        }
        else
        {
            IGameService game = _Services.GetService<IGameService>();
            Diagnostics.Assert(game != null);
            // The period is the status's WaitingPeriod times a registry coefficient (default 1),
            // rounded up; e.g. 5 turns with coefficient 1.5 gives 7.5, stored as 8.
            float multiplier = game.GameInfo.Registry.GetValue<float>("/Game/Empire/Agencies/DepartmentOfForeignAffairs/StatusWaitingPeriodCoef", 1.0f);
            StatusWaitingPeriods[other] = Mathf.CeilToInt(diplomaticStatusDatatableElement.WaitingPeriod * multiplier);
        }

        if (DiplomaticStatusChanged != null)
        {
            DiplomaticStatusChanged(Empire, new DiplomaticStatusChangedEventArgs(other, oldDiplomaticStatusDatatableElement, diplomaticStatusDatatableElement));
        }

        // Alliance bits are only ever set here; leaving an alliance clears them in
        // ResolveAllianceRequestedTreatyByIndex.
        if (diplomaticStatusName == DiplomaticStatusDatatableElement.Alliance)
        {
            this.Empire.AllianceBits.SetOn(other.Bit);
            other.AllianceBits.SetOn(this.Empire.Bit);
        }

        if (diplomaticStatusName == DiplomaticStatusDatatableElement.War)
        {
            // Posted through this empire's own mailbox with the other empire's index as first
            // argument.
            Mail warningEventMail = new Mail(other.Index, this.Empire.Index, "Event.WarningDeclareWar", string.Empty);
            this.Empire.Player.PlayerController.Mailbox.Send(warningEventMail);
        }

        // Simulation counters are recomputed for whichever of Alliance, Peace and War the old or
        // the new status is.
        UpdateEmpireDiplomaticSimulation(oldDiplomaticStatusDatatableElement, diplomaticStatusDatatableElement);


        for (int i = 0; i < this.Empire.DepartmentOfTheInterior.StarSystems.Count; ++i)
        {
            this.Empire.DepartmentOfTheInterior.StarSystems[i].UpdateOrbitingShipsCount();
            this.Empire.DepartmentOfTheInterior.StarSystems[i].UpdateStarSystemMilitaryStatus();
        }

        // Run after the new status is stored, so the BadStatus and NotInAlliance tags of pending
        // requests are judged against it.
        this.RefreshAllianceRequestedTreatiesValidity();

        this.Empire.Galaxy.OnDiplomaticStatusChanged(this.Empire, other, oldDiplomaticStatusDatatableElement, diplomaticStatusDatatableElement);
    }


    /// <summary>
    /// Spreads a status change between this empire and otherEmpire through alliances by queuing
    /// requests. For an alliance, each existing ally except otherEmpire gets a request and this
    /// empire aligns with its new ally at once; for any other status, this empire's allies and
    /// otherEmpire's allies (excluding this empire) all get requests naming this empire as
    /// instigator.
    /// </summary>
    public void UpdateStatusManager(Empire otherEmpire, StaticString newStatusName, StaticString associatedTermName)
    {
        if (string.IsNullOrEmpty(newStatusName))
        {
            Diagnostics.LogError("[DepartmentOfForeignAffairs][DimplomaticStatus] UpdateStatusManager: invalid null or empty diplomatic status.");
            return;
        }

        DiplomaticStatusDatatableElement newDecidedStatus = diplomaticStatusDatatable.GetValue(newStatusName);

        if (newDecidedStatus == null)
        {
            Diagnostics.LogError("[DepartmentOfForeignAffairs][DimplomaticStatus] UpdateStatusManager: cannot find the target diplomatic status (" + newStatusName + ") in the database.");
            return;
        }

        List<Empire> alliedEmpires = this.GetAllied();

        if (newDecidedStatus.Name == DiplomaticStatusDatatableElement.Alliance)
        {
            for (int i = 0; i < alliedEmpires.Count; i++)
            {
                if (alliedEmpires[i] == otherEmpire)
                {
                    continue;
                }

                alliedEmpires[i].DepartmentOfForeignAffairs.AddAllianceRequestedTreaty(this.Empire, otherEmpire, newStatusName, associatedTermName, this.Empire);
            }

            // Mutual by default, so both this empire and its new ally take the worst status toward
            // each third empire.
            ComputeWorstDiplomaticStatusWithAlly(otherEmpire);
        }
        else
        {
            List<Empire> alliesOfEmpire = otherEmpire.DepartmentOfForeignAffairs.GetAllied();

            for (int i = 0; i < alliedEmpires.Count; i++)
            {
                if (alliedEmpires[i] == otherEmpire)
                {
                    continue;
                }

                alliedEmpires[i].DepartmentOfForeignAffairs.AddAllianceRequestedTreaty(this.Empire, otherEmpire, newStatusName, associatedTermName, this.Empire);
            }

            if (alliesOfEmpire != null && alliesOfEmpire.Count > 0)
            {
                for (int i = 0; i < alliesOfEmpire.Count; i++)
                {
                    if (alliesOfEmpire[i] == this.Empire)
                    {
                        continue;
                    }

                    // The empire arguments are swapped so the request is seen from otherEmpire's
                    // side: its ally should follow otherEmpire toward this empire.
                    alliesOfEmpire[i].DepartmentOfForeignAffairs.AddAllianceRequestedTreaty(otherEmpire, this.Empire, newStatusName, associatedTermName, this.Empire);
                }
            }
        }
    }

    /// <summary>
    /// For each third empire, gives this empire (and the ally when mutualComputation) the worse of
    /// their two statuses toward it, aligns waiting periods, cancels contracts on war or drops
    /// invalid ones otherwise, and under ColdWar shares cease-fire contracts so both keep the
    /// smaller elapsed time. empiresToCheck limits the scan; forceUpdateOnContracts makes the
    /// contract step run even without a status change. Returns statusChanged as the loop leaves it.
    /// </summary>
    private bool ComputeWorstDiplomaticStatusWithAlly(Empire ally, bool mutualComputation = true, bool forceUpdateOnContracts = false, Empire[] empiresToCheck = null)
    {
        bool statusChanged = false;
        bool statusChangedForAlly = false;

        Empire[] otherEmpires;

        if (empiresToCheck != null)
        {
            otherEmpires = empiresToCheck;
        }
        else
        {
            otherEmpires = this.Empire.Galaxy.Empires;
        }

        for (int j = 0; j < otherEmpires.Length; j++)
        {
            // Flags restart for each empire; when forced they start true so the contract step
            // below runs regardless.
            if (!forceUpdateOnContracts)
            {
                statusChanged = false;
                statusChangedForAlly = false;
            }
            else
            {
                statusChanged = true;
                statusChangedForAlly = true;
            }

            Empire otherEmpire = otherEmpires[j];

            // This empire and the ally are never compared against themselves or each other.
            if (otherEmpire == Empire || otherEmpire == ally)
            {
                continue;
            }

            DiplomaticStatusDatatableElement myDiplomaticStatusAgainstOtherEmpire = GetDiplomaticStatusFor(otherEmpire);
            DiplomaticStatusDatatableElement allyDiplomaticStatusAgainstOtherEmpire = ally.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(otherEmpire);

            StaticString worstDiploNameForEmpire = null;
            StaticString worstDiploNameForOtherEmpire = null;

            int myCurrentWaitingPeriod = this.GetDiplomaticStatusWaitingPeriodFor(otherEmpire);
            int allyCurrentWaitingPeriod = ally.DepartmentOfForeignAffairs.GetDiplomaticStatusWaitingPeriodFor(otherEmpire);

            // Neither side knows the third empire, so there is nothing to spread.
            if (myDiplomaticStatusAgainstOtherEmpire == null && allyDiplomaticStatusAgainstOtherEmpire == null)
            {
                continue;
            }

            // If this empire is allied with the third empire the whole step is skipped, so its
            // alliance is never overwritten by the ally's status.
            if (myDiplomaticStatusAgainstOtherEmpire == null || myDiplomaticStatusAgainstOtherEmpire.Name != DiplomaticStatusDatatableElement.Alliance)
            {
                // A side with no status takes the other side's, so an empire known only to one of
                // the two is treated as having that status on both sides.
                if (myDiplomaticStatusAgainstOtherEmpire == null)
                {
                    if (allyDiplomaticStatusAgainstOtherEmpire != null)
                    {
                        worstDiploNameForEmpire = allyDiplomaticStatusAgainstOtherEmpire.Name;
                    }
                }
                else
                {
                    worstDiploNameForEmpire = myDiplomaticStatusAgainstOtherEmpire.Name;
                }

                if (allyDiplomaticStatusAgainstOtherEmpire == null)
                {
                    if (myDiplomaticStatusAgainstOtherEmpire != null)
                    {
                        worstDiploNameForOtherEmpire = myDiplomaticStatusAgainstOtherEmpire.Name;
                    }
                }
                else
                {
                    worstDiploNameForOtherEmpire = allyDiplomaticStatusAgainstOtherEmpire.Name;
                }

                // Pirates and eliminated empires are never aligned.
                if (worstDiploNameForOtherEmpire == DiplomaticStatusDatatableElement.Pirate || worstDiploNameForOtherEmpire == DiplomaticStatusDatatableElement.Eliminated)
                {
                    continue;
                }

                // When both names match, waiting periods are merged below; when they differ, the
                // status change brings its own period instead.
                bool areWaitingPeriodDifferent = worstDiploNameForEmpire != worstDiploNameForOtherEmpire;

                DiplomaticStatusDatatableElement worstDiplomaticStatus = DiplomaticStatusDatatableElement.CompareWorstStatus(worstDiploNameForEmpire, worstDiploNameForOtherEmpire);

                // Example: both at the same status with waits 2 and 4 gives 4, written for this
                // empire and the third empire in both directions and, when mutual, for the ally
                // too.
                int worstWaitingPeriod = this.GetWorstDiplomaticStatusWaitingPeriod(myCurrentWaitingPeriod, allyCurrentWaitingPeriod);

                if (myDiplomaticStatusAgainstOtherEmpire == null || worstDiplomaticStatus.Name != myDiplomaticStatusAgainstOtherEmpire.Name)
                {
                    // The ally's current waiting period is forced onto both directions of the new
                    // status.
                    this.ChangeDiplomaticStatusFor(otherEmpire, worstDiplomaticStatus.Name, allyCurrentWaitingPeriod);
                    otherEmpire.DepartmentOfForeignAffairs.ChangeDiplomaticStatusFor(this.Empire, worstDiplomaticStatus.Name, allyCurrentWaitingPeriod);
                    statusChanged = true;
                }
                else if (!areWaitingPeriodDifferent)
                {
                    this.ChangeDiplomaticStatusWaitingPersiodFor(otherEmpire, worstWaitingPeriod);
                    otherEmpire.DepartmentOfForeignAffairs.ChangeDiplomaticStatusWaitingPersiodFor(this.Empire, worstWaitingPeriod);
                }

                if (mutualComputation)
                {
                    // Mirror step for the ally, forcing this empire's waiting period instead.
                    if (allyDiplomaticStatusAgainstOtherEmpire == null || allyDiplomaticStatusAgainstOtherEmpire.Name != worstDiplomaticStatus.Name)
                    {
                        ally.DepartmentOfForeignAffairs.ChangeDiplomaticStatusFor(otherEmpire, worstDiplomaticStatus.Name, myCurrentWaitingPeriod);
                        otherEmpire.DepartmentOfForeignAffairs.ChangeDiplomaticStatusFor(ally, worstDiplomaticStatus.Name, myCurrentWaitingPeriod);
                        statusChangedForAlly = true;
                    }

                    if (statusChangedForAlly)
                    {
                        // On war the ally's contracts with the third empire are cancelled and both
                        // lists cleared, then a war declaration mail is sent from the ally;
                        // otherwise contracts no longer valid are cancelled, walking from the end,
                        // which stays correct if cancelling removes the entry.
                        if (worstDiplomaticStatus.Name == DiplomaticStatusDatatableElement.War)
                        {
                            ally.DepartmentOfForeignAffairs.CancelContractsWith(otherEmpire, true);
                            otherEmpire.DepartmentOfForeignAffairs.CancelContractsWith(ally);
                            this.SendEventWarDeclaration(ally, otherEmpire);
                        }
                        else if (ally.DepartmentOfForeignAffairs.ContractsBetweenEmpires.ContainsKey(otherEmpire))
                        {
                            for (int k = ally.DepartmentOfForeignAffairs.ContractsBetweenEmpires[otherEmpire].Count - 1; k >= 0; k--)
                            {
                                if (!ally.DepartmentOfForeignAffairs.ContractsBetweenEmpires[otherEmpire][k].IsStillValid())
                                {
                                    ally.DepartmentOfForeignAffairs.ContractsBetweenEmpires[otherEmpire][k].Cancel(ally);
                                }
                            }
                        }
                    }
                    else if (!areWaitingPeriodDifferent)
                    {
                        ally.DepartmentOfForeignAffairs.ChangeDiplomaticStatusWaitingPersiodFor(otherEmpire, worstWaitingPeriod);
                        otherEmpire.DepartmentOfForeignAffairs.ChangeDiplomaticStatusWaitingPersiodFor(ally, worstWaitingPeriod);
                    }
                }

                if (statusChanged)
                {
                    // Same contract step for this empire's own relationship with the third empire.
                    if (worstDiplomaticStatus.Name == DiplomaticStatusDatatableElement.War)
                    {
                        this.CancelContractsWith(otherEmpire, true);
                        otherEmpire.DepartmentOfForeignAffairs.CancelContractsWith(this.Empire);
                        this.SendEventWarDeclaration(this.Empire, otherEmpire);
                    }
                    else if (statusChanged && ContractsBetweenEmpires.ContainsKey(otherEmpire))
                    {
                        for (int l = ContractsBetweenEmpires[otherEmpire].Count - 1; l >= 0; l--)
                        {
                            if (!ContractsBetweenEmpires[otherEmpire][l].IsStillValid())
                            {
                                ContractsBetweenEmpires[otherEmpire][l].Cancel(this.Empire);
                            }
                        }
                    }
                }

                // Under ColdWar cease-fires are shared: a side lacking one gets a copy of the
                // other's, and when both have one both end with the smaller ElapsedTime. Example:
                // this side at 5 and the ally at 2 sets this side, and the third empire's term
                // with this empire, to 2, together with that contract's OnGoingSince and Penalty.
                if (worstDiplomaticStatus.Name == DiplomaticStatusDatatableElement.ColdWar)
                {
                    Contract myContractContainingCeaseFire;
                    Contract allyContractContainingCeaseFire;
                    Term myCeaseFireTerm = this.FindTermWithEmpire(otherEmpire, Term.CeaseFireTerm, out myContractContainingCeaseFire);
                    Term allyCeaseFireTerm = ally.DepartmentOfForeignAffairs.FindTermWithEmpire(otherEmpire, Term.CeaseFireTerm, out allyContractContainingCeaseFire);

                    if (myCeaseFireTerm == null)
                    {
                        if (allyCeaseFireTerm != null)
                        {
                            // The copy is signed with this empire as instigator, then given the
                            // ally's elapsed time, start turn and penalty.
                            Term newCeaseFireTerm = allyCeaseFireTerm.Clone();

                            List<Term> newContractBodie = new List<Term>();

                            newContractBodie.Add(newCeaseFireTerm);

                            Contract newContract = new Contract(Contract.ContractId++, this.Empire, otherEmpire, newContractBodie, null);
                            this.SignContract(newContract);
                            newCeaseFireTerm.ElapsedTime = allyCeaseFireTerm.ElapsedTime;
                            newContract.OnGoingSince = allyContractContainingCeaseFire.OnGoingSince;
                            newContract.Penalty = allyContractContainingCeaseFire.Penalty;
                        }
                    }
                    else if (allyCeaseFireTerm != null)
                    {
                        if (myCeaseFireTerm.ElapsedTime > allyCeaseFireTerm.ElapsedTime)
                        {
                            Contract elapsedTimeOtherEmpireContractsBetweenEmpiresContainingCeaseFire;
                            Term elapsedTimeOtherEmpireContractsBetweenEmpiresCeaseFireTerm = otherEmpire.DepartmentOfForeignAffairs.FindTermWithEmpire(this.Empire, Term.CeaseFireTerm, out elapsedTimeOtherEmpireContractsBetweenEmpiresContainingCeaseFire);

                            myCeaseFireTerm.ElapsedTime = allyCeaseFireTerm.ElapsedTime;

                            if (elapsedTimeOtherEmpireContractsBetweenEmpiresCeaseFireTerm != null)
                            {
                                elapsedTimeOtherEmpireContractsBetweenEmpiresCeaseFireTerm.ElapsedTime = allyCeaseFireTerm.ElapsedTime;
                                elapsedTimeOtherEmpireContractsBetweenEmpiresContainingCeaseFire.OnGoingSince = allyContractContainingCeaseFire.OnGoingSince;
                                elapsedTimeOtherEmpireContractsBetweenEmpiresContainingCeaseFire.Penalty = allyContractContainingCeaseFire.Penalty;
                            }
                        }
                        else if (mutualComputation)
                        {
                            Contract elapsedTimeOtherEmpireContractsBetweenEmpiresContainingCeaseFire;
                            Term elapsedTimeOtherEmpireContractsBetweenEmpiresCeaseFireTerm = otherEmpire.DepartmentOfForeignAffairs.FindTermWithEmpire(ally, Term.CeaseFireTerm, out elapsedTimeOtherEmpireContractsBetweenEmpiresContainingCeaseFire);

                            allyCeaseFireTerm.ElapsedTime = myCeaseFireTerm.ElapsedTime;

                            if (elapsedTimeOtherEmpireContractsBetweenEmpiresCeaseFireTerm != null)
                            {
                                elapsedTimeOtherEmpireContractsBetweenEmpiresCeaseFireTerm.ElapsedTime = myCeaseFireTerm.ElapsedTime;
                                elapsedTimeOtherEmpireContractsBetweenEmpiresContainingCeaseFire.OnGoingSince = myContractContainingCeaseFire.OnGoingSince;
                                elapsedTimeOtherEmpireContractsBetweenEmpiresContainingCeaseFire.Penalty = myContractContainingCeaseFire.Penalty;
                            }
                        }
                    }
                    else if (mutualComputation)
                    {
                        // This side has a cease-fire and the ally has none: with mutual
                        // computation the ally gets a copy, signed on its own department.
                        Term newCeaseFireTerm = myCeaseFireTerm.Clone();

                        List<Term> newContractBodie = new List<Term>();

                        newContractBodie.Add(newCeaseFireTerm);

                        Contract newContract = new Contract(Contract.ContractId++, ally, otherEmpire, newContractBodie, null);
                        ally.DepartmentOfForeignAffairs.SignContract(newContract);
                        newCeaseFireTerm.ElapsedTime = myCeaseFireTerm.ElapsedTime;
                        newContract.OnGoingSince = myContractContainingCeaseFire.OnGoingSince;
                        newContract.Penalty = myContractContainingCeaseFire.Penalty;
                    }
                }
            }
        }

        return statusChanged;
    }

    /// <summary>
    /// Does nothing for an instigator without a player or controller. The parameter is one line
    /// naming the declare-war term in the comma form terms use, followed by a newline.
    /// </summary>
    private void SendEventWarDeclaration(Empire instigator, Empire other)
    {
        if (instigator.Player == null || instigator.Player.PlayerController == null)
        {
            return;
        }

        string mailParam = string.Empty;
        mailParam += string.Format("{0},{1}", Term.DeclareWarTerm, "War");
        mailParam += "\n";

        Mail declarationMail = new Mail(instigator.Index, other.Index, "Event.DeclareWar", mailParam);

        instigator.Player.PlayerController.Mailbox.Send(declarationMail);
    }

    /// <summary>
    /// Recomputes only the counters touched: Alliance updates NumberOfAllies and InAlliance (1 with
    /// at least one ally), Peace updates NumberOfEmpiresAtPeace, War updates NumberOfWars. Counts
    /// are read from the status dictionary, which already holds the new value.
    /// </summary>
    private void UpdateEmpireDiplomaticSimulation(DiplomaticStatusDatatableElement lastDiplomaticStatus, DiplomaticStatusDatatableElement newDiplomaticStatus)
    {
        if ((lastDiplomaticStatus != null && lastDiplomaticStatus.Name == DiplomaticStatusDatatableElement.Alliance)
            || (newDiplomaticStatus != null && newDiplomaticStatus.Name == DiplomaticStatusDatatableElement.Alliance))
        {
            int allies = this.GetAllied().Count;

            this.Empire.SetPropertyBaseValue(SimulationObjectProperties.NumberOfAllies, allies);
            this.Empire.SetPropertyBaseValue(SimulationObjectProperties.InAlliance, allies > 0 ? 1 : 0);
            this.Empire.RefreshLocalProperties();
        }

        if ((lastDiplomaticStatus != null && lastDiplomaticStatus.Name == DiplomaticStatusDatatableElement.Peace)
            || (newDiplomaticStatus != null && newDiplomaticStatus.Name == DiplomaticStatusDatatableElement.Peace))
        {
            int atPeace = this.GetEmpiresAtPeace().Count;

            this.Empire.SetPropertyBaseValue(SimulationObjectProperties.NumberOfEmpiresAtPeace, atPeace);
            this.Empire.RefreshLocalProperties();
        }

        if ((lastDiplomaticStatus != null && lastDiplomaticStatus.Name == DiplomaticStatusDatatableElement.War)
            || (newDiplomaticStatus != null && newDiplomaticStatus.Name == DiplomaticStatusDatatableElement.War))
        {
            this.Empire.SetPropertyBaseValue(SimulationObjectProperties.NumberOfWars, this.GetWars().Count);
            this.Empire.RefreshLocalProperties();
        }
    }

    /// <summary>
    /// Ages each waiting period by one turn, stopping at zero. The loop walks a copy because
    /// assigning through the dictionary indexer while enumerating that same dictionary can make the
    /// enumerator throw.
    /// </summary>
    private void UpdateDiplomaticStatusWaitingPeriods()
    {
        // clone of the data
        Dictionary<Empire, int> dataDictionaryCopy = new Dictionary<Empire, int>(this.StatusWaitingPeriods);

        foreach (KeyValuePair<Empire, int> empireStatusPair in dataDictionaryCopy)
        {
            if (this.StatusWaitingPeriods[empireStatusPair.Key] > 0)
            {
                this.StatusWaitingPeriods[empireStatusPair.Key]--;
            }
        }
    }

    public override string Name
    {
        get { return "DepartmentOfForeignAffairs"; }
    }


    /// <summary>
    /// Validates and posts a sign order from an encoded string of two lines, this empire's terms
    /// then the other's. Terms are decoded and checked with CheckPrerequisites; the order parameter
    /// is "thisIndex,otherIndex", a newline and the terms unchanged, the three-line form
    /// SignContractProcessor expects.
    /// </summary>
    public bool OrderSignContract(int other, string terms)
    {
        if (this.PlayerController == null)
        {
            return false;
        }

        string[] splitedTerms = terms.Split('\n');
        List<Term> mine = DecodeTermsFromParameters(splitedTerms[0]);
        List<Term> others = DecodeTermsFromParameters(splitedTerms[1]);

        IGameService game = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != game);

        Empire o = game.Game.Galaxy.Empires[other];

        bool mutualInvolvement = false;

        // Only this empire's own terms are scanned for a cease-fire or peace term when setting
        // mutual involvement.
        for (int j = 0; j < mine.Count; j++)
        {
            if (mine[j].Name == Term.CeaseFireTerm || mine[j].Name == Term.PeaceTerm)
            {
                mutualInvolvement = true;
                break;
            }
        }

        for (int i = 0; i < mine.Count; i++)
        {
            if (!mine[i].CheckPrerequisites(this.Empire, this.Empire, o, mutualInvolvement))
            {
                return false;
            }
        }

        for (int i = 0; i < others.Count; i++)
        {
            if (!others[i].CheckPrerequisites(this.Empire, o, this.Empire, mutualInvolvement))
            {
                return false;
            }
        }

        string parameters = string.Format("{0},{1}", this.Empire.Index, other);
        parameters += "\n";
        parameters += terms;
        this.PlayerController.PostNewOrder(Format(Orders.SignContract), parameters);
        return true;
    }




    /// <summary>
    /// Builds the same order from term lists. Refuses an empire with no contact, a contract at War
    /// with no cease-fire term, and a contract at ColdWar with neither a declare-war nor a peace
    /// term, looking at both sides; each term is written as its type name, a comma and its Encode
    /// output, joined by semicolons.
    /// </summary>
    public bool OrderSignContract(List<Term> mine, List<Term> others, Empire other)
    {
        if (this.PlayerController != null)
        {
            Diagnostics.Assert(null != mine, "[DepartmentOfForeignAffairs] OrderSignContract: invalid null terms parameter.");
            Diagnostics.Assert(null != others, "[DepartmentOfForeignAffairs] OrderSignContract: invalid null terms parameter.");
            Diagnostics.Assert(null != other, "[DepartmentOfForeignAffairs] OrderSignContract: invalid null empire parameter.");

            DiplomaticStatusDatatableElement diplo = this.GetDiplomaticStatusFor(other);

            if (diplo == null)
            {
                Diagnostics.LogError("[DepartmentOfForeignAffair] OrderSignContract : Can't sign contract with an unknown empire");
                return false;
            }

            bool containsWarORCeaseFireORPeace = false;
            bool containsCeaseFire = false;
            bool containsPeace = false;

            for (int i = 0; i < mine.Count; i++)
            {
                containsWarORCeaseFireORPeace |= mine[i] is DeclareWarTerm;
                containsCeaseFire |= mine[i] is CeaseFireTerm;
                containsPeace |= mine[i] is PeaceTerm;
            }

            for (int i = 0; i < others.Count; i++)
            {
                containsWarORCeaseFireORPeace |= others[i] is DeclareWarTerm;
                containsCeaseFire |= others[i] is CeaseFireTerm;
                containsPeace |= others[i] is PeaceTerm;
            }

            if (diplo.Name == new StaticString("War") && !containsCeaseFire)
            {
                Diagnostics.LogError("[DepartmentOfForeignAffair] OrderSignContract : Can't sign contract without CeaseFireTerm with a War diplomaticStatus");
                return false;
            }

            if (diplo.Name == new StaticString("ColdWar") && !containsWarORCeaseFireORPeace && !containsPeace)
            {
                Diagnostics.LogError("[DepartmentOfForeignAffair] OrderSignContract : Can't sign contract without WarTerm or PeaceTerm with a ColdWar diplomaticStatus");
                return false;
            }


            string parameters = string.Format("{0},{1}", this.Empire.Index, other.Index);
            parameters += "\n";

            for (int i = 0; i < mine.Count; i++)
            {
                if (i != 0)
                {
                    parameters += ";";
                }
                parameters += string.Format("{0},{1}", mine[i].GetType().ToString(), mine[i].Encode());
            }

            parameters += "\n";

            for (int i = 0; i < others.Count; i++)
            {
                if (i != 0)
                {
                    parameters += ";";
                }
                parameters += string.Format("{0},{1}", others[i].GetType().ToString(), others[i].Encode());
            }

            this.PlayerController.PostNewOrder(Format(Orders.SignContract), parameters);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Posts a break order naming the contract index and the other party, taken as whichever
    /// contractor is not this empire.
    /// </summary>
    public bool OrderBreakContract(Contract contract)
    {
        if (this.PlayerController != null)
        {
            Diagnostics.Assert(null != contract, "[DepartmentOfForeignAffairs] OrderSignContract: invalid null empire parameter.");
            Empire other = (this.Empire == contract.InstigatorEmpire) ? contract.OtherEmpire : contract.InstigatorEmpire;
            string parameters = string.Format("{0},{1}", contract.Index, other.Index);

            this.PlayerController.PostNewOrder(Format(Orders.BreakContract), parameters);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Refuses targeting this empire itself or pirates; the order parameter is
    /// "empireIndex,statusName".
    /// </summary>
    public bool OrderChangeStatus(Empire empire, StaticString newStatus)
    {
        if (this.PlayerController != null)
        {
            if (empire == this.Empire)
            {
                Diagnostics.LogError("[DepartmentOfForeignAffairs] OrderChangeStatus: how come the target empire is ourselves!");
                return false;
            }

            if (empire.EmpirePlayerType == Empire.PlayerType.Pirates)
            {
                Diagnostics.LogWarning("[DepartmentOfForeignAffairs] OrderChangeStatus: You cannot have the " + newStatus + " with Pirates !");
                return false;
            }

            this.PlayerController.PostNewOrder(Format(Orders.ChangeDiplomaticStatus), string.Format("{0},{1}", empire.Index, newStatus));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Posts only for an index currently in the request list; the parameter is the index and the
    /// accepted flag as bool.ToString writes it, which bool.Parse reads back.
    /// </summary>
    public bool OrderResolveAllianceRequestedTreaty(int allianceRequestedTreatyIndex, bool isAccepted)
    {
        if (this.PlayerController != null && this.GetAllianceRequestedTreatyByIndex(allianceRequestedTreatyIndex) != null)
        {
            this.PlayerController.PostNewOrder(Format(Orders.ResolveAllianceRequestedTreaty), string.Format("{0},{1}", allianceRequestedTreatyIndex, isAccepted));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Decodes "Type,data;Type,data" into new term instances; an entry with no comma creates its
    /// type with template values only. Empty input gives an empty list, and any exception stops
    /// decoding and returns the terms built so far.
    /// </summary>
    public List<Term> DecodeTermsFromParameters(string parameters)
    {
        List<Term> terms = new List<Term>();

        if (string.IsNullOrEmpty(parameters))
        {
            return terms;
        }

        try
        {
            string[] terednates = parameters.Split(';');

            foreach (string terednate in terednates)
            {
                int index = terednate.IndexOf(',');

                if (index == -1)
                {
                    Type termType = ResolveTermType(terednate);
                    Term term = Activator.CreateInstance(termType) as Term;

                    term.InitializeValuesFromTemplate();

                    if (term != null)
                    {
                        terms.Add(term);
                    }
                }
                else
                {
                    // Only the first comma separates type from data, so the data part may itself
                    // contain commas.
                    string type = terednate.Substring(0, index);

                    Type termType = ResolveTermType(type);
                    Term term = Activator.CreateInstance(termType) as Term;

                    term.InitializeValuesFromTemplate();

                    if (term != null)
                    {
                        terms.Add(term);
                        term.Decode(terednate.Substring(index + 1));
                    }
                }
            }
        }
        catch
        { }

        return terms;
    }

    /// <summary>
    /// Throws when the name is unknown or the type does not derive from Term, so order and save
    /// data can only create Term types.
    /// </summary>
    private static Type ResolveTermType(string typeName)
    {
        Type termType = Type.GetType(typeName, true);
        if (!typeof(Term).IsAssignableFrom(termType))
        {
            throw new ArgumentException("Type '" + typeName + "' is not a term type.");
        }

        return termType;
    }

    /// <summary>
    /// Carries out a break order "contractIndex,otherEmpireIndex" on this empire's contracts with
    /// that empire. A contract holding a cease-fire term of any status ends with no breaker,
    /// pushing no attitude penalty and counting as not broken; any other contract is cancelled with
    /// this department's own empire as breaker. An unknown index is logged.
    /// </summary>
    void BreakContractProcessor(string name, string parameters)
    {
        IGameService game = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != game);
        string[] parms = parameters.Split(',');
        Diagnostics.Assert(2 == parms.Length, "[DepartmentOfForeignAffairs] BreakContractProcessor: invalid number of parameters (" + parameters + ") for header.");
        int contractIndex = int.Parse(parms[0]);
        Empire other = game.Game.Galaxy.Empires[int.Parse(parms[1])];
        Empire otherEmpire = this.Empire;
        Diagnostics.Assert(this.Empire != other);
        List<Contract> contracts = this.Empire.DepartmentOfForeignAffairs.ContractsBetweenEmpires[other];
        for (int i = 0; i < contracts.Count; i++)
        {
            Contract contract = contracts[i];
            if (contractIndex == contract.Index)
            {
                bool contractBroken = false;
                if (contract.ContainsTerm(Term.CeaseFireTerm, false))
                {
                    contract.Cancel(null);
                }
                else
                {
                    contract.Cancel(otherEmpire);
                    contractBroken = true;
                }
                NotifyContractBroken(contract, other, contractBroken);
                return;
            }
        }
        Diagnostics.LogWarning("[DepartmentOfForeignAffairs] BreakContractProcessor: cannot break contract (" + contractIndex + ") because it was not found in records.");
    }

    /// <summary>
    /// Mails the local player only when its empire is a party. The event depends on why the
    /// contract ended: disabled by the instigator's or by the other side's term, finished, or
    /// broken; a broken contract is reported only when the local empire is not the breaker.
    /// </summary>
    private void NotifyContractBroken(Contract contract, Empire otherEmpire, bool contractBroken)
    {
        ISessionService session = _Services.GetService<ISessionService>();
        Diagnostics.Assert(session != null);
        Empire localEmpire = session.LocalPlayer.Empire;

        if (contract.InstigatorEmpire == localEmpire || contract.OtherEmpire == localEmpire)
        {
            // These mails go through the mailbox of the party that is not local, addressed to the
            // local empire.
            if (contract.DisabledBecauseOfInstigatorTerm)
            {
                if (localEmpire == contract.InstigatorEmpire)
                {
                    string mailParam = DepartmentOfForeignAffairs.EncodeContract(contract);

                    Mail disabledContractInstigator = new Mail(contract.OtherEmpire.Index, localEmpire.Index, "Event.ContractDisabled", mailParam);
                    contract.OtherEmpire.Player.PlayerController.Mailbox.Send(disabledContractInstigator);
                }
                else
                {
                    string mailParam = DepartmentOfForeignAffairs.EncodeContract(contract);

                    Mail disabledContract = new Mail(contract.InstigatorEmpire.Index, localEmpire.Index, "Event.ContractDisabledByContact", mailParam);
                    contract.InstigatorEmpire.Player.PlayerController.Mailbox.Send(disabledContract);
                }
            }
            else if (contract.DisabledBecauseOfOtherTerm)
            {
                if (localEmpire == contract.InstigatorEmpire)
                {
                    string mailParam = DepartmentOfForeignAffairs.EncodeContract(contract);

                    Mail disabledContractOther = new Mail(contract.OtherEmpire.Index, localEmpire.Index, "Event.ContractDisabledByContactReverse", mailParam);
                    contract.OtherEmpire.Player.PlayerController.Mailbox.Send(disabledContractOther);
                }
                else
                {
                    string mailParam = DepartmentOfForeignAffairs.EncodeContract(contract);

                    Mail disabledContractOtherReverse = new Mail(contract.InstigatorEmpire.Index, localEmpire.Index, "Event.ContractDisabledReverse", mailParam);
                    contract.InstigatorEmpire.Player.PlayerController.Mailbox.Send(disabledContractOtherReverse);
                }
            }
            else if (!contractBroken)
            {
                if (localEmpire == contract.InstigatorEmpire)
                {
                    string mailParam = DepartmentOfForeignAffairs.EncodeContract(contract);

                    Mail contractFinishedInstigator = new Mail(contract.OtherEmpire.Index, localEmpire.Index, "Event.ContractFinished", mailParam);
                    contract.OtherEmpire.Player.PlayerController.Mailbox.Send(contractFinishedInstigator);
                }
                else
                {
                    string mailParam = DepartmentOfForeignAffairs.EncodeContract(contract);

                    Mail contractFinishedOther = new Mail(contract.InstigatorEmpire.Index, localEmpire.Index, "Event.ContractFinishedReverse", mailParam);
                    contract.InstigatorEmpire.Player.PlayerController.Mailbox.Send(contractFinishedOther);
                }
            }
            else if (localEmpire != this.Empire)
            {
                if (this.Empire == contract.InstigatorEmpire)
                {
                    string mailParam = DepartmentOfForeignAffairs.EncodeContract(contract);

                    Mail ContractBrokenInstigator = new Mail(this.Empire.Index, localEmpire.Index, "Event.ContractBroken", mailParam);
                    this.Empire.Player.PlayerController.Mailbox.Send(ContractBrokenInstigator);
                }
                else
                {
                    string mailParam = DepartmentOfForeignAffairs.EncodeContract(contract);

                    Mail ContractBrokenOther = new Mail(this.Empire.Index, localEmpire.Index, "Event.ContractBrokenReverse", mailParam);
                    this.Empire.Player.PlayerController.Mailbox.Send(ContractBrokenOther);
                }
            }
        }
    }

    /// <summary>
    /// Applies a status order "empireIndex,statusName" on both departments.
    /// </summary>
    void ChangeStatusProcessor(string name, string parameters)
    {
        string[] parms = parameters.Split(',');
        Diagnostics.Assert(parms.Length == 2, "[DepartmentOfForeignAffairs] ChangeStatusProcessor: invalid number of parameters (" + parameters + ").");
        int empireIndex = int.Parse(parms[0]);
        Diagnostics.Assert(0 <= empireIndex && empireIndex < this.Empire.Galaxy.Empires.Length);
        Empire other = this.Empire.Galaxy.Empires[empireIndex];
        this.ChangeDiplomaticStatusFor(other, parms[1]);
        other.DepartmentOfForeignAffairs.ChangeDiplomaticStatusFor(this.Empire, parms[1]);
    }

    /// <summary>
    /// Registers the contract with both departments, creating per-empire lists as needed, then
    /// resets and runs it once and raises ContractCollectionChanged on both. Must be called on the
    /// instigator's department, as the asserts require.
    /// </summary>
    private void SignContract(Contract contract)
    {
        Diagnostics.Assert(this.Empire == contract.InstigatorEmpire);
        Diagnostics.Assert(this.Empire != contract.OtherEmpire);

        DepartmentOfForeignAffairs instigatorDepartment = contract.InstigatorEmpire.DepartmentOfForeignAffairs;
        DepartmentOfForeignAffairs otherDepartment = contract.OtherEmpire.DepartmentOfForeignAffairs;

        if (!instigatorDepartment.ContractsBetweenEmpires.ContainsKey(contract.OtherEmpire))
        {
            instigatorDepartment.ContractsBetweenEmpires.Add(contract.OtherEmpire, new List<Contract>());
        }
        instigatorDepartment.ContractsBetweenEmpires[contract.OtherEmpire].Add(contract);

        if (!otherDepartment.ContractsBetweenEmpires.ContainsKey(contract.InstigatorEmpire))
        {
            otherDepartment.ContractsBetweenEmpires.Add(contract.InstigatorEmpire, new List<Contract>());
        }
        otherDepartment.ContractsBetweenEmpires[contract.InstigatorEmpire].Add(contract);

        contract.Reset();
        contract.Execute();

        instigatorDepartment.OnContractCollectionChanged(contract, CollectionChangeAction.Add);
        otherDepartment.OnContractCollectionChanged(contract, CollectionChangeAction.Add);
    }

    /// <summary>
    /// Carries out a sign order of three lines: header "instigator,other", instigator terms, other
    /// terms. Prerequisites are checked again when the order runs; a failure is logged and nothing
    /// is signed. Any exception, such as a bad empire index, also leaves the contract unsigned.
    /// </summary>
    void SignContractProcessor(string name, string parameters)
    {
        try
        {
            string[] parms = parameters.Split('\n');
            Diagnostics.Assert(3 == parms.Length, "[DepartmentOfForeignAffairs] SignContractProcessor: invalid number of parameters (" + parameters + ").");

            IGameService game = _Services.GetService<IGameService>();
            Diagnostics.Assert(null != game);
            Empire[] empires = game.Game.Galaxy.Empires;

            string[] header = parms[0].Split(',');
            Diagnostics.Assert(2 == header.Length, "[DepartmentOfForeignAffairs] SignContractProcessor: invalid number of parameters (" + parameters + ") for header.");
            Empire instigator = empires[int.Parse(header[0])];
            Empire other = empires[int.Parse(header[1])];
            Diagnostics.Assert(instigator != other);

            List<Term> instigatorTerms = DecodeTermsFromParameters(parms[1]);
            List<Term> otherTerms = DecodeTermsFromParameters(parms[2]);

            bool mutualInvolvement = false;

            for (int j = 0; j < instigatorTerms.Count; j++)
            {
                if (instigatorTerms[j].Name == Term.CeaseFireTerm || instigatorTerms[j].Name == Term.PeaceTerm)
                {
                    mutualInvolvement = true;
                    break;
                }
            }

            for (int i = 0; i < instigatorTerms.Count; i++)
            {
                if (!instigatorTerms[i].CheckPrerequisites(this.Empire, this.Empire, other, mutualInvolvement))
                {
                    Diagnostics.LogError("[DepartmentOfForeignAffairs] SignContractProcessor: instigator term prerequisites invalid (" + instigatorTerms[i].Name + ")");
                    return;
                }
            }

            for (int i = 0; i < otherTerms.Count; i++)
            {
                if (!otherTerms[i].CheckPrerequisites(this.Empire, other, this.Empire, mutualInvolvement))
                {
                    Diagnostics.LogError("[DepartmentOfForeignAffairs] SignContractProcessor: other empire term prerequisites invalid (" + otherTerms[i].Name + ")");
                    return;
                }
            }

            Contract contract = new Contract(Contract.ContractId++, instigator, other, instigatorTerms, otherTerms);
            this.SignContract(contract);
        }
        catch
        { }
    }

    /// <summary>
    /// Carries out a resolve order "index,accepted"; the response mail is sent only when this
    /// empire's player is local.
    /// </summary>
    void ResolveAllianceRequestedTreatyProcessor(string name, string parameters)
    {
        IGameService game = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != game);
        string[] parms = parameters.Split(',');
        Diagnostics.Assert(2 == parms.Length, "[DepartmentOfForeignAffairs] ResolveAllianceRequestedTreatyProcessor: invalid number of parameters (" + parameters + ") for header.");
        int requestedTreatyIndex = int.Parse(parms[0]);
        bool accept = bool.Parse(parms[1]);
        this.ResolveAllianceRequestedTreatyByIndex(requestedTreatyIndex, accept, this.Empire.Player.IsLocal);
    }


    #region xml serialization
    /// <summary>
    /// Reads the Agency element, handling children by name: PeacePoint, the shared ContractId
    /// counter, Deals, DiplomaticStatus and AllianceRequestedTreaties; empty and unknown children
    /// are skipped.
    /// </summary>
    public override void ReadXml(System.Xml.XmlReader reader)
    {
        Diagnostics.Assert(null != reader);

        IDatatable<Term> termDatatable = _Datatables.GetDatatable<IDatatable<Term>>();
        Diagnostics.Assert(termDatatable != null, "[NegotiationScreen] OnOfferCB : term's datatable is null.");

        if (diplomaticStatusDatatable == null)
        {
            diplomaticStatusDatatable = _Datatables.GetDatatable<IDatatable<DiplomaticStatusDatatableElement>>();
            Diagnostics.Assert(null != diplomaticStatusDatatable);
        }

        reader.MoveToContent();
        reader.ReadStartElement("Agency");

        while (reader.NodeType == XmlNodeType.Element)
        {
            if (reader.IsEmptyElement)
            {
                reader.Skip();
                reader.MoveToContent();
                continue;
            }
            switch (reader.Name)
            {

                case "PeacePoint":
                    this.PeacePoint = float.Parse(reader.ReadElementString());
                    break;

                case "ContractId":
                    // The static counter shared by all contracts is restored, so new contracts are
                    // numbered after the loaded ones.
                    Contract.ContractId = int.Parse(reader.ReadElementString("ContractId"));
                    break;

                // Each Deal becomes a contract with this empire as instigator and is added to both
                // departments, which also rebuilds the other side's list since only instigators
                // save contracts.
                case "Deals":
                    {
                        if (reader.IsEmptyElement)
                        {
                            reader.Skip();
                        }
                        else
                        {
                            reader.ReadStartElement("Deals");
                            reader.MoveToContent();
                            while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Deal" || reader.ReadToNextSibling("Deal")))
                            {
                                int contractIndex = Convert.ToInt32(reader.GetAttribute("ContractIndex"));
                                int empireIndex = Convert.ToInt32(reader.GetAttribute("EmpireIndex"));
                                float penalty = Convert.ToSingle(reader.GetAttribute("Penalty"));
                                int onGoingSince = Convert.ToInt32(reader.GetAttribute("OnGoingSince"));
                                List<Term> maintainedInstigatorTerms = new List<Term>();
                                Diagnostics.Assert(0 <= empireIndex && empireIndex < this.Empire.Galaxy.Empires.Length);
                                Empire other = this.Empire.Galaxy.Empires[empireIndex];
                                Contract newContract = new Contract(contractIndex, this.Empire, other, null, null)
                                {
                                    Penalty = penalty,
                                    OnGoingSince = onGoingSince
                                };
                                if (!reader.IsEmptyElement)
                                {
                                    reader.ReadStartElement("Deal");
                                    reader.MoveToContent();
                                    while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Term" || reader.ReadToNextSibling("Term")))
                                    {
                                        try
                                        {
                                            string termType = reader.GetAttribute("Type");
                                            Type resolvedTermType = ResolveTermType(termType);
                                            Term term = Activator.CreateInstance(resolvedTermType, true) as Term;
                                            Diagnostics.TAssert(null != term, "[DepartmentOfForeignAffairs] ReadXml: unable to create instance of term type '" + termType + "'.");
                                            // The Collection attribute is the Terms slot: 0 for
                                            // the instigator's side, 1 for the other's.
                                            int collection = Convert.ToInt32(reader.GetAttribute("Collection"));
                                            term.ReadXml(reader, resolvedTermType);
                                            newContract.Terms[collection].Add(term);

                                            // Resource, cooperation-agreement and cease-fire terms
                                            // are kept aside so PostSerialization can run them
                                            // again once all departments have loaded.
                                            if (term.Category == "Resource" || term.Name == Term.CooperationAgreementTerm || term.Name == Term.CeaseFireTerm)
                                            {
                                                // need contract to be registered
                                                maintainedInstigatorTerms.Add(term);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            throw ex;
                                        }
                                        reader.Skip();
                                    }
                                }
                                reader.Skip();

                                if (!this.ContractsBetweenEmpires.ContainsKey(other))
                                {
                                    this.ContractsBetweenEmpires.Add(other, new List<Contract>());
                                }
                                this.ContractsBetweenEmpires[other].Add(newContract);
                                if (!other.DepartmentOfForeignAffairs.ContractsBetweenEmpires.ContainsKey(Empire))
                                {
                                    other.DepartmentOfForeignAffairs.ContractsBetweenEmpires.Add(Empire, new List<Contract>());
                                }

                                other.DepartmentOfForeignAffairs.ContractsBetweenEmpires[Empire].Add(newContract);
                                // InProgress is rebuilt from the loaded term statuses, then
                                // Reset(false) hands terms their contractors without restarting
                                // the contract.
                                newContract.CheckProgress();
                                newContract.Reset(false);
                                if (maintainedInstigatorTerms.Count > 0)
                                {
                                    termsToUpdateAfterSerialization.Add(newContract, maintainedInstigatorTerms);
                                }
                            }
                            reader.ReadEndElement();
                            break;
                        }
                        break;
                    }



                case "DiplomaticStatus":
                    // Both dictionaries are replaced outright; a missing or unparsable
                    // WaitingPeriod loads as 0.
                    this.StatusBetweenEmpires = new Dictionary<Empire, DiplomaticStatusDatatableElement>();
                    this.StatusWaitingPeriods = new Dictionary<Empire, int>();
                    reader.ReadStartElement("DiplomaticStatus");
                    reader.MoveToContent();
                    while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Empire" || reader.ReadToNextSibling("Empire")))
                    {

                        int empireIndex = Convert.ToInt32(reader.GetAttribute("Index"));
                        Diagnostics.Assert(0 <= empireIndex && empireIndex < this.Empire.Galaxy.Empires.Length);
                        Empire otherEmpire = this.Empire.Galaxy.Empires[empireIndex];

                        Diagnostics.Assert((otherEmpire != null), "[DepartmentOfForeignAffairs] ReadXml : empire is null");

                        DiplomaticStatusDatatableElement diplomaticStatusDatatableElement = diplomaticStatusDatatable.GetValue(reader.GetAttribute("Status"));
                        Diagnostics.Assert(null != diplomaticStatusDatatableElement);

                        this.StatusBetweenEmpires.Add(otherEmpire, diplomaticStatusDatatableElement);

                        string sWaitingPeriod = reader.GetAttribute("WaitingPeriod");

                        int waitingPeriod = 0;

                        if (!string.IsNullOrEmpty(sWaitingPeriod))
                        {
                            int.TryParse(sWaitingPeriod, out waitingPeriod);
                        }

                        this.ChangeDiplomaticStatusWaitingPersiodFor(otherEmpire, waitingPeriod);

                        reader.Skip();
                    }
                    reader.ReadEndElement();
                    break;

                case "DiplomaticAttitude":
                    // Consumed without reading any data.
                    reader.ReadStartElement("DiplomaticAttitude");
                    reader.ReadEndElement();
                    break;

                case "AllianceRequestedTreaties":
                    reader.ReadStartElement("AllianceRequestedTreaties");
                    reader.MoveToContent();

                    while (reader.NodeType == XmlNodeType.Element && (reader.Name == "AllianceRequestedTreaty" || reader.ReadToNextSibling("AllianceRequestedTreaty")))
                    {
                        int index = int.Parse(reader.GetAttribute("Index"));

                        int allianceMemberIndex = int.Parse(reader.GetAttribute("AllianceMemberIndex"));
                        Empire allianceMember = null;
                        if (0 <= allianceMemberIndex && allianceMemberIndex < this.Empire.Galaxy.Empires.Length)
                        {
                            allianceMember = this.Empire.Galaxy.Empires[allianceMemberIndex];
                        }
                        int externalEmpireIndex = int.Parse(reader.GetAttribute("ExternalEmpireIndex"));
                        Empire externalEmpire = null;
                        if (0 <= externalEmpireIndex && externalEmpireIndex < this.Empire.Galaxy.Empires.Length)
                        {
                            externalEmpire = this.Empire.Galaxy.Empires[externalEmpireIndex];
                        }
                        Diagnostics.Assert(allianceMember != null, "[DepartmentOfForeignAffairs] ReadXml : try to load a requested treaty without valid alliance empire");
                        Diagnostics.Assert(externalEmpire != null, "[DepartmentOfForeignAffairs] ReadXml : try to load a requested treaty without valid external empire");
                        int treatyInstigatorIndex = int.Parse(reader.GetAttribute("InstigatorEmpireIndex"));
                        // The instigator is saved as an index and mapped back to the alliance
                        // member when equal to its index, otherwise to the external empire.
                        Empire treatyInstigator = treatyInstigatorIndex == allianceMemberIndex ? allianceMember : externalEmpire;
                        string requestedStatusName = reader.GetAttribute("RequestedStatusName");
                        string associatedTermName = reader.GetAttribute("AssociatedTermName");

                        AllianceRequestedTreaty loadedTreaty = new AllianceRequestedTreaty(index, allianceMember, externalEmpire, requestedStatusName, associatedTermName, treatyInstigator);

                        string disabledTags = reader.GetAttribute("DisabledTags");
                        loadedTreaty.SetDisabledTags(disabledTags);

                        bool resolved = bool.Parse(reader.GetAttribute("Resolved"));
                        loadedTreaty.HasBeenResolved = resolved;
                        // Prerequisites are looked up by index among requests already loaded; this
                        // works because requests are written in list order and a prerequisite
                        // always comes earlier in that list.
                        reader.ReadToDescendant("RequestedTreatyPrerequisites");
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "RequestedTreatyPrerequisites")
                        {
                            reader.ReadStartElement("RequestedTreatyPrerequisites");
                            reader.MoveToContent();

                            while (reader.NodeType == XmlNodeType.Element && (reader.Name == "RequestedTreatyIndex" || reader.ReadToNextSibling("RequestedTreatyIndex")))
                            {
                                int prerequisiteTreatyIndex = int.Parse(reader.ReadElementString("RequestedTreatyIndex"));
                                AllianceRequestedTreaty prerequisiteTreaty = this.GetAllianceRequestedTreatyByIndex(prerequisiteTreatyIndex);

                                if (prerequisiteTreaty != null)
                                {
                                    loadedTreaty.AddRequestedTreatyPrerequisite(prerequisiteTreaty);
                                }
                                reader.Skip();
                                reader.MoveToContent();
                            }
                        }


                        this.AllianceRequestedTreaties.Add(loadedTreaty);
                        reader.Skip();
                    }

                    // No recomputation is pending after a load, but the loaded requests are
                    // announced again at the next BeginTurn.
                    updateAllianceStatus = false;
                    resetAllianceRequests = true;

                    reader.ReadEndElement();
                    break;
                default:
                    reader.Skip();
                    break;

            }
            reader.MoveToContent();
        }
        Diagnostics.TAssert(reader.Name == "Agency", "[DepartmentOfForeignAffairs] ReadXml: corruption.");
        reader.ReadEndElement();

    }

    /// <summary>
    /// Writes PeacePoint, statuses with waiting periods, the ContractId counter, in-progress
    /// contracts this empire instigated, and every request. Floats use the round-trip "R" format so
    /// they read back exactly.
    /// </summary>
    public override void WriteXml(System.Xml.XmlWriter writer)
    {
        Diagnostics.Assert(null != writer);
        writer.WriteElementString("PeacePoint", this.PeacePoint.ToString("R"));

        writer.WriteStartElement("DiplomaticStatus");
        if (StatusBetweenEmpires != null)
        {
            foreach (KeyValuePair<Empire, DiplomaticStatusDatatableElement> pair in StatusBetweenEmpires)
            {
                writer.WriteStartElement("Empire");
                writer.WriteAttributeString("Index", pair.Key.Index.ToString());
                writer.WriteAttributeString("Status", pair.Value.Name);

                int waitingPeriod = 0;

                if (StatusWaitingPeriods.ContainsKey(pair.Key))
                {
                    waitingPeriod = StatusWaitingPeriods[pair.Key];
                }

                writer.WriteAttributeString("WaitingPeriod", waitingPeriod.ToString());

                writer.WriteEndElement();
            }
        }
        writer.WriteEndElement();

        Diagnostics.Assert(null != this.Empire);
        Diagnostics.Assert(null != this.Empire.Galaxy);
        Diagnostics.Assert(null != this.Empire.Galaxy.Empires);

        // Only the first non-null empire in the galaxy writes the static ContractId, so it appears
        // once across all departments; the loop always stops at that first empire.
        foreach (Empire other in this.Empire.Galaxy.Empires)
        {
            if (other != null)
            {
                if (other == this.Empire)
                {
                    writer.WriteElementString("ContractId", Contract.ContractId.ToString());
                }

                break;
            }
        }

        writer.WriteStartElement("Deals");

        if (ContractsBetweenEmpires != null && ContractsBetweenEmpires.Count > 0)
        {
            foreach (KeyValuePair<Empire, List<Contract>> empireContractPair in ContractsBetweenEmpires)
            {
                for (int i = 0; i < empireContractPair.Value.Count; ++i)
                {
                    Contract contract = empireContractPair.Value[i];
                    // Each contract is shared by two departments; saving it only from the
                    // instigator writes it once, and ended contracts are not saved.
                    if (contract.InstigatorEmpire != this.Empire || !contract.InProgress)
                    {
                        continue;
                    }
                    writer.WriteStartElement("Deal");
                    writer.WriteAttributeString("ContractIndex", contract.Index.ToString());
                    writer.WriteAttributeString("EmpireIndex", empireContractPair.Key.Index.ToString());
                    writer.WriteAttributeString("Penalty", empireContractPair.Value[i].Penalty.ToString("R"));
                    writer.WriteAttributeString("OnGoingSince", empireContractPair.Value[i].OnGoingSince.ToString());
                    for (int j = 0; j < contract.Terms.Length; j++)
                    {
                        if (contract.Terms[j] == null || contract.Terms[j].Count == 0)
                        {
                            continue;
                        }

                        foreach (Term term in contract.Terms[j])
                        {
                            writer.WriteStartElement("Term");
                            writer.WriteAttributeString("Collection", j.ToString());
                            term.WriteXml(writer);
                            writer.WriteEndElement();
                        }

                    }

                    writer.WriteEndElement();
                }
            }
        }

        writer.WriteEndElement();

        writer.WriteStartElement("AllianceRequestedTreaties");

        for (int i = 0; i < this.AllianceRequestedTreaties.Count; i++)
        {
            AllianceRequestedTreaty treaty = this.AllianceRequestedTreaties[i];
            writer.WriteStartElement("AllianceRequestedTreaty");

            writer.WriteAttributeString("Index", treaty.Index.ToString());
            writer.WriteAttributeString("AllianceMemberIndex", treaty.ConcernedAllianceMember.Index.ToString());
            writer.WriteAttributeString("ExternalEmpireIndex", treaty.ExternalEmpire.Index.ToString());
            writer.WriteAttributeString("InstigatorEmpireIndex", treaty.TreatyInstigator.Index.ToString());
            writer.WriteAttributeString("RequestedStatusName", treaty.RequestedDiplomaticStatusName);
            writer.WriteAttributeString("AssociatedTermName", treaty.AssociatedTermName);
            // Disabled tags are written comma-separated for SetDisabledTags to parse on load.
            writer.WriteAttributeString("DisabledTags", treaty.DisabledTags.ToString(","));
            writer.WriteAttributeString("Resolved", treaty.HasBeenResolved.ToString());
            writer.WriteStartElement("RequestedTreatyPrerequisites");

            for (int j = 0; j < treaty.RequestedTreatyPrerequisites.Count; j++)
            {
                writer.WriteElementString("RequestedTreatyIndex", treaty.RequestedTreatyPrerequisites[j].Index.ToString());
            }

            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        writer.WriteEndElement();
    }
    #endregion



    /// <summary>
    /// Key presence means contact; values come from the status datatable.
    /// </summary>
    public Dictionary<Empire, DiplomaticStatusDatatableElement> StatusBetweenEmpires { get; private set; }

    public Dictionary<Empire, int> StatusWaitingPeriods { get; private set; }

    public Dictionary<Empire, List<Contract>> ContractsBetweenEmpires { get; private set; }

    /// <summary>
    /// Contracts queued to be offered and cleared at the next BeginTurn pass 0.
    /// </summary>
    public List<ContractToOffertAtBeginTurn> ContractsToOffertAtBeginTurn { get; set; }

    /// <summary>
    /// Kept at zero or above by ModifyPeacePoint and grown each end turn by
    /// EndTurnPeacePointUpdate.
    /// </summary>
    public float PeacePoint { get; private set; }

    public static bool CheckIfContractIsInProgress(Contract contract)
    {
        Diagnostics.Assert(contract != null);

        return contract.InProgress;
    }

    /// <summary>
    /// Same two-line, semicolon-joined format as SerializeTerms; used as the parameter of contract
    /// notification mails.
    /// </summary>
    public static string EncodeContract(Contract contract)
    {
        Diagnostics.Assert(null != contract.Terms[0]);
        Diagnostics.Assert(null != contract.Terms[1]);

        string param = string.Empty;

        for (int i = 0; i < contract.Terms[0].Count; i++)
        {
            if (i != 0)
            {
                param += ";";
            }
            param += string.Format("{0},{1}", contract.Terms[0][i].GetType().ToString(), contract.Terms[0][i].Encode());
        }

        param += "\n";

        for (int i = 0; i < contract.Terms[1].Count; i++)
        {
            if (i != 0)
            {
                param += ";";
            }
            param += string.Format("{0},{1}", contract.Terms[1][i].GetType().ToString(), contract.Terms[1][i].Encode());
        }

        return param;
    }

    /// <summary>
    /// A null contract counts as cancelable; otherwise every term on both sides must be cancelable.
    /// </summary>
    static public bool ContractIsCancelable(Contract contract)
    {
        if (contract == null)
        {
            return true;
        }

        List<Term> instigatorTerms = contract.Terms[Contract.Instigator];
        List<Term> otherTerms = contract.Terms[Contract.Other];

        if (instigatorTerms != null)
        {
            foreach (Term term in instigatorTerms)
            {
                if (!term.IsCancelable)
                {
                    return false;
                }
            }
        }
        if (otherTerms != null)
        {
            foreach (Term term in otherTerms)
            {
                if (!term.IsCancelable)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Clamps at zero; e.g. 2 plus -5 gives 0, not -3.
    /// </summary>
    public void ModifyPeacePoint(float valueToAdd)
    {
        if (this.PeacePoint + valueToAdd < 0.0f)
        {
            this.PeacePoint = 0.0f;
            return;
        }

        this.PeacePoint += valueToAdd;
    }

    /// <summary>
    /// Adds the star system count times the weighted number of AI or human empires in cold war,
    /// peace and alliance. With the defaults 0.2, 0.33 and 0.5, three star systems, one cold war
    /// and two at peace add 3 × (0.2 + 0.66) = 2.58.
    /// </summary>
    public void EndTurnPeacePointUpdate()
    {
        int numberOfEmpiresInColdWar = 0;
        int numberOfEmpiresAtPeace = 0;
        int numberOfEmpiresInAlliance = 0;

        foreach (KeyValuePair<Empire, DiplomaticStatusDatatableElement> empireStatusPair in StatusBetweenEmpires)
        {
            if (empireStatusPair.Key.EmpirePlayerType == Empire.PlayerType.AI || empireStatusPair.Key.EmpirePlayerType == Empire.PlayerType.Human)
            {
                if (DiplomaticStatusDatatableElement.ColdWar == empireStatusPair.Value.Name)
                {
                    ++numberOfEmpiresInColdWar;
                }
                else if (DiplomaticStatusDatatableElement.Peace == empireStatusPair.Value.Name)
                {
                    ++numberOfEmpiresAtPeace;
                }
                else if (DiplomaticStatusDatatableElement.Alliance == empireStatusPair.Value.Name)
                {
                    ++numberOfEmpiresInAlliance;
                }
            }
        }
        
        int starCount = this.Empire.DepartmentOfTheInterior.StarSystems.Count;
        this.PeacePoint += starCount * (numberOfEmpiresInColdWar * peacePointColdWarCoef + numberOfEmpiresAtPeace * peacePointPeaceCoef + numberOfEmpiresInAlliance * peacePointAllianceCoef);
    }

    /// <summary>
    /// Order names, passed through Format both when posting orders and when registering processors
    /// in Bind, so the two always match.
    /// </summary>
    public static class Orders
    {
        public static StaticString BreakContract = new StaticString("Contract.Break");
        public static StaticString SignContract = new StaticString("Contract.Sign");
        public static StaticString ChangeDiplomaticStatus = new StaticString("Status.Changed");
        public static StaticString ResolveAllianceRequestedTreaty = new StaticString("Alliance.ResolveRequestedTreaty");
    }

    /// <summary>
    /// Reads the peace point coefficients from the registry (defaults 0.2, 0.33 and 0.5), allocates
    /// lastWarTurn once with a zero per empire, registers the four order processors and listens for
    /// fleets entering star systems. Returns true even when base.Bind fails.
    /// </summary>
    public override bool Bind()
    {
        if (base.Bind())
        {
            Diagnostics.Assert(null != this.PlayerController);
            IGameService game = _Services.GetService<IGameService>();
            Diagnostics.Assert(null != game, "[DepartmentOfForeignAffairs] ExecuteContracts: unable to access the game service.");
            Diagnostics.Assert(null != game.GameInfo);
            Diagnostics.Assert(null != game.GameInfo.Registry);

            this.peacePointColdWarCoef = game.GameInfo.Registry.GetValue<float>(RegistryPath + PeacePointColdWarCoef, 0.2f);
            this.peacePointPeaceCoef = game.GameInfo.Registry.GetValue<float>(RegistryPath + PeacePointPeaceCoef, 0.33f);
            this.peacePointAllianceCoef = game.GameInfo.Registry.GetValue<float>(RegistryPath + PeacePointAllianceCoef, 0.5f);

            // An existing array is kept, so binding again does not lose recorded turns.
            if (this.lastWarTurn == null)
            {
                this.lastWarTurn = new int[game.Game.Galaxy.Empires.Length];

                for (int i = 0; i < this.lastWarTurn.Length; ++i)
                {
                    this.lastWarTurn[i] = 0;
                }
            }

            this.PlayerController.AddOrderProcessor(Format(Orders.ChangeDiplomaticStatus), ChangeStatusProcessor);
            this.PlayerController.AddOrderProcessor(Format(Orders.SignContract), SignContractProcessor);
            this.PlayerController.AddOrderProcessor(Format(Orders.BreakContract), BreakContractProcessor);
            this.PlayerController.AddOrderProcessor(Format(Orders.ResolveAllianceRequestedTreaty), ResolveAllianceRequestedTreatyProcessor);

            this.Empire.DepartmentOfDefense.FleetsByStarSystemCollectionChanged += DepartmentOfDefense_FleetByStarSystem;
        }


        return true;
    }

    /// <summary>
    /// Mirrors Bind; the fleet handler is removed whether or not a controller exists.
    /// </summary>
    public override void Unbind()
    {
        if (this.PlayerController != null)
        {
            this.PlayerController.RemoveOrderProcessor(Format(Orders.ChangeDiplomaticStatus), ChangeStatusProcessor);
            this.PlayerController.RemoveOrderProcessor(Format(Orders.SignContract), SignContractProcessor);
            this.PlayerController.RemoveOrderProcessor(Format(Orders.BreakContract), BreakContractProcessor);
            this.PlayerController.RemoveOrderProcessor(Format(Orders.ResolveAllianceRequestedTreaty), ResolveAllianceRequestedTreatyProcessor);
        }

        this.Empire.DepartmentOfDefense.FleetsByStarSystemCollectionChanged -= DepartmentOfDefense_FleetByStarSystem;

        base.Unbind();
    }

    /// <summary>
    /// Empties the list of contracts with other. Only with isBreaker are they cancelled first, each
    /// flagged CancelAll and cancelled with other passed as breaker; without it the list is just
    /// cleared.
    /// </summary>
    public void CancelContractsWith(Empire other, bool isBreaker = false)
    {
        if (!this.ContractsBetweenEmpires.ContainsKey(other))
        {
            return;
        }

        // We have to deep copy the list to avoid changing the collection by the way
        List<Contract> contractofList = new List<Contract>(this.ContractsBetweenEmpires[other]);

        if (isBreaker)
        {
            foreach (Contract contract in contractofList)
            {
                contract.CancelAll = true;
                contract.Cancel(other);
            }
        }

        this.ContractsBetweenEmpires[other].Clear();
    }

    /// <summary>
    /// Queued contracts are broken by order in PostBeginTurn; a contract already queued is not
    /// added twice.
    /// </summary>
    public void AddContractToBreakNextTurn(Contract contract)
    {
        if (!this.contractToBreakAtBeginTurn.Contains(contract))
            this.contractToBreakAtBeginTurn.Add(contract);
    }

    /// <summary>
    /// True only when every term on both sides needs the peer's acceptance; two empty lists give
    /// true.
    /// </summary>
    public bool CheckIfContractShallBeAcceptedByPeer(List<Term> yourTerms, List<Term> otherTerms)
    {
        bool result = true;

        for (int i = 0; i < yourTerms.Count; ++i)
        {
            result &= yourTerms[i].ShallBeAcceptedByPeer;
        }

        for (int i = 0; i < otherTerms.Count; ++i)
        {
            result &= otherTerms[i].ShallBeAcceptedByPeer;
        }

        return result;
    }

    /// <summary>
    /// Turn recorded at the last end turn where the status with that empire was War or absent; 0 if
    /// never recorded. Indexed by empire index.
    /// </summary>
    public int GetLastWarTurnForEmpire(Empire empire)
    {
        Diagnostics.Assert(this.Empire != empire);
        Diagnostics.Assert(null != empire);
        Diagnostics.Assert(null != this.lastWarTurn);
        return this.lastWarTurn[empire.Index];
    }

    public bool HasContactWith(Empire empire)
    {
        return this.StatusBetweenEmpires.ContainsKey(empire);
    }

    /// <summary>
    /// Counts only contracts still in progress.
    /// </summary>
    public int GetDealsNumberWithEmpire(Empire empire)
    {
        int numberOfDeals = 0;

        if (this.Empire.DepartmentOfForeignAffairs.ContractsBetweenEmpires.ContainsKey(empire))
        {
            foreach (Contract contract in this.Empire.DepartmentOfForeignAffairs.ContractsBetweenEmpires[empire])
            {
                if (CheckIfContractIsInProgress(contract))
                {
                    ++numberOfDeals;
                }
            }
        }

        return numberOfDeals;
    }

    public int GetTotalDealsNumber()
    {
        int totalNumberOfDeals = 0;

        foreach(KeyValuePair<Empire, List<Contract>> empireContractsPair in this.Empire.DepartmentOfForeignAffairs.ContractsBetweenEmpires)
        {
            foreach(Contract contract in empireContractsPair.Value)
            {
                if(CheckIfContractIsInProgress(contract))
                {
                    ++totalNumberOfDeals;
                }
            }
        }

        return totalNumberOfDeals;
    }

    public List<Empire> GetEmpireByDiplomaticStatus (StaticString diplomaticStatus)
    {
        List<Empire> empiresList = new List<Empire>();

        foreach(KeyValuePair<Empire, DiplomaticStatusDatatableElement> empireDiplomaticStatusPair in this.StatusBetweenEmpires)
        {
            if(empireDiplomaticStatusPair.Value.Name == diplomaticStatus)
            {
                empiresList.Add(empireDiplomaticStatusPair.Key);
            }
        }

        return empiresList;
    }

    /// <summary>
    /// Retrieves the most worst diplomatic state of the empire
    /// </summary>
    /// <returns>The StaticString of the diplomatic state</returns>
	public StaticString GetOverrallDiplomaticState()
	{
		// Eliminated empires are ignored. Peace when no cold war or war remains, War when any war
		// exists, otherwise Neutral; e.g. one cold war and no war gives Neutral.
		bool overrallPeace = true;
		bool overrallWar = false;
		
		foreach(KeyValuePair<Empire, DiplomaticStatusDatatableElement> empireStatusPair in this.StatusBetweenEmpires)
		{
            if (!empireStatusPair.Key.IsEliminated)
            {
                if (empireStatusPair.Value.Name == DiplomaticStatusDatatableElement.ColdWar || empireStatusPair.Value.Name == DiplomaticStatusDatatableElement.War)
                {
                    overrallPeace = false;
                }

                if (empireStatusPair.Value.Name == DiplomaticStatusDatatableElement.War)
                {
                    overrallWar = true;
                }
            }
		}

		//By default, the diplo state is peace
		if (overrallPeace)
		{
			return DiplomaticStatePeace;
		}
		
		if(overrallWar)
		{
			return DiplomaticStateWar;
		}
		
		return DiplomaticStateNeutral;
	}
	
    /// <summary>
    /// Pass 0 only: re-announces loaded requests, settles alliance status left by last turn's
    /// requests, then offers queued contracts. Always returns false.
    /// </summary>
    public override bool BeginTurn(int pass)
    {
        if (0 == pass)
        {
            if (resetAllianceRequests)
            {
                this.ResetAllianceRequestedTreaties();
                resetAllianceRequests = false;
            }

            this.BeginTurnUpdateAllianceStatus();

            // Contracts queued last turn are offered now, then the queue is emptied so each is
            // offered once.
            if (ContractsToOffertAtBeginTurn != null && ContractsToOffertAtBeginTurn.Count > 0)
            {
                for (int i = 0; i < ContractsToOffertAtBeginTurn.Count; ++i)
                {
                    this.OfferContract(ContractsToOffertAtBeginTurn[i].YourTerms, ContractsToOffertAtBeginTurn[i].OtherTerms, ContractsToOffertAtBeginTurn[i].OtherEmpire);
                }
                ContractsToOffertAtBeginTurn.Clear();
            }
        }
        return false;
    }

    public override void PostBeginTurn()
    {
        // Each queued contract gets a break order and the list is cleared so none is ordered
        // twice.
        if (contractToBreakAtBeginTurn != null && contractToBreakAtBeginTurn.Count > 0)
        {
            for (int i = 0; i < contractToBreakAtBeginTurn.Count; ++i)
            {
                this.OrderBreakContract(contractToBreakAtBeginTurn[i]);
            }
            contractToBreakAtBeginTurn.Clear();
        }
    }

    /// <summary>
    /// Keeps the elimination work in EndTurn from running more than once.
    /// </summary>
    bool eliminationHasBeenPerformed = false;
    /// <summary>
    /// Last turn each empire was at war with this one or unknown to it, indexed by empire index;
    /// allocated in Bind.
    /// </summary>
    int[] lastWarTurn = null;

    float peacePointColdWarCoef;
    float peacePointPeaceCoef;
    float peacePointAllianceCoef;

    /// <summary>
    /// Contracts to break at the next PostBeginTurn, filled by AddContractToBreakNextTurn.
    /// </summary>
    List<Contract> contractToBreakAtBeginTurn;

    /// <summary>
    /// All work happens in pass 4, in this order: elimination once, request resolution, contract
    /// execution, last-war-turn records, peace points, leech gathering, waiting period ageing.
    /// Returns true for passes below 4 and false from pass 4 on.
    /// </summary>
    public override bool EndTurn(int pass)
    {
        if (4 == pass)
        {
            // An eliminated empire cancels its contracts and takes status Eliminated toward every
            // empire except pirates, in both directions.
            if (this.Empire.IsEliminated && !this.eliminationHasBeenPerformed)
            {
                this.DeleteAllContracts();

                for (int j = 0; j < this.Empire.Galaxy.Empires.Length; j++)
                {
                    if (this.Empire.Galaxy.Empires[j] == this.Empire)
                        continue;

                    DiplomaticStatusDatatableElement currentStatus = this.GetDiplomaticStatusFor(this.Empire.Galaxy.Empires[j]);

                    if (null != currentStatus && currentStatus.Name == DiplomaticStatusDatatableElement.Pirate)
                        continue;

                    if (null == currentStatus || currentStatus.Name != DiplomaticStatusDatatableElement.Eliminated)
                    {
                        this.ChangeDiplomaticStatusFor(this.Empire.Galaxy.Empires[j], DiplomaticStatusDatatableElement.Eliminated);
                        this.Empire.Galaxy.Empires[j].DepartmentOfForeignAffairs.ChangeDiplomaticStatusFor(this.Empire, DiplomaticStatusDatatableElement.Eliminated);
                    }
                }

                eliminationHasBeenPerformed = true;
            }

            this.EndTurnUpdateRequestedTreaties();

            this.ExecuteContracts();

            IGameService game = _Services.GetService<IGameService>();

            Diagnostics.Assert(game.Game.Galaxy.Empires.Length == this.lastWarTurn.Length);

            for (int i = 0; i < game.Game.Galaxy.Empires.Length; ++i)
            {
                if (this.Empire.Index == i)
                {
                    // Skip ourselves
                    continue;
                }

                DiplomaticStatusDatatableElement diplomaticStatus = this.GetDiplomaticStatusFor(game.Game.Galaxy.Empires[i]);

                // An unknown empire counts like war here, so its recorded turn keeps moving
                // forward.
                if (diplomaticStatus == null || diplomaticStatus.Name == "War")
                {
                    this.lastWarTurn[i] = game.GameInfo.Turn;
                }
            }

            this.EndTurnPeacePointUpdate();

            this.UpdateLeech();

            // Ageing comes last, after every status change made earlier in this pass has set its
            // own period.
            this.UpdateDiplomaticStatusWaitingPeriods();
        }
        return pass < 4;
    }

    /// <summary>
    /// Runs the terms kept by ReadXml again without resetting them, cease-fires first clearing
    /// their temporary peace state; every list is emptied afterwards.
    /// </summary>
    public override void PostSerialization()
    {
        if (termsToUpdateAfterSerialization.Count > 0)
        {
            foreach (KeyValuePair<Contract, List<Term>> contractsTerms in termsToUpdateAfterSerialization)
            {
                List<Term> terms = contractsTerms.Value;

                for (int i = 0; i < terms.Count; ++i)
                {
                    if (terms[i] is CeaseFireTerm)
                    {
                        (terms[i] as CeaseFireTerm).ResetTemporaryPeaceStatusDuring();
                    }

                    terms[i].Execute(contractsTerms.Key, false);
                }

                terms.Clear();
            }

            termsToUpdateAfterSerialization.Clear();
        }
    }

    /// <summary>
    /// True when an in-progress contract with otherEmpire holds an active term of that name.
    /// </summary>
    public bool ContainsTerm(Empire otherEmpire, StaticString term)
    {
        return FindContract(otherEmpire, term) == null ? false : true;
    }

    public bool IsInAlliance()
    {
        foreach (KeyValuePair<Empire, DiplomaticStatusDatatableElement> empireStatusPair in StatusBetweenEmpires)
        {
            if (empireStatusPair.Value.Name == DiplomaticStatusDatatableElement.Alliance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sends the encoded terms to the other empire as an AskComputeDealPrice mail; always returns
    /// true.
    /// </summary>
    public bool AskComputeDealPrice(List<Term> yourTerms, List<Term> otherTerms, Empire other)
    {
        string param = SerializeTerms(yourTerms, otherTerms);

        Diagnostics.Assert(this.Empire.Player != null);
        Diagnostics.Assert(this.Empire.Player.PlayerController != null);
        Mail mail = new Mail(this.Empire.Index, other.Index, "AskComputeDealPrice", param);
        this.Empire.Player.PlayerController.Mailbox.Send(mail);
        return true;
    }

    /// <summary>
    /// Proposes the contract by mail when every term needs acceptance, with different events for AI
    /// and human receivers and no mail for other player types. Otherwise a LeaveAlliance or
    /// DeclareWar term is announced by mail and signed at once through an order. Returns whether
    /// the proposal path was taken.
    /// </summary>
    public bool OfferContract(List<Term> yourTerms, List<Term> otherTerms, Empire other)
    {
        bool contractOfferToSend = CheckIfContractShallBeAcceptedByPeer(yourTerms, otherTerms);

        string param = SerializeTerms(yourTerms, otherTerms);

        Diagnostics.Assert(this.Empire.Player != null);
        Diagnostics.Assert(this.Empire.Player.PlayerController != null);
        if (contractOfferToSend)
        {
            switch (other.EmpirePlayerType)
            {
                case Empire.PlayerType.AI:
                    {
                        Mail mailForAI = new Mail(this.Empire.Index, other.Index, "Event.ContractProposalForAI", param);
                        this.Empire.Player.PlayerController.Mailbox.Send(mailForAI);
                    }
                    break;
                case Empire.PlayerType.Human:
                    {
                        Mail mailForHuman = new Mail(this.Empire.Index, other.Index, "Event.ContractProposal", param);
                        this.Empire.Player.PlayerController.Mailbox.Send(mailForHuman);
                    }
                    break;
            }
        }
        else if (IsEventOfType(typeof(LeaveAllianceTerm), yourTerms, otherTerms))
        {
            Mail mailOfNotification = new Mail(this.Empire.Index, other.Index, "Event.LeaveAlliance", param);
            this.Empire.Player.PlayerController.Mailbox.Send(mailOfNotification);

            OrderSignContract(yourTerms, otherTerms, other);
        }
        else if (IsEventOfType(typeof(DeclareWarTerm), yourTerms, otherTerms))
        {
            Mail mailOfNotification = new Mail(this.Empire.Index, other.Index, "Event.DeclareWar", param);
            this.Empire.Player.PlayerController.Mailbox.Send(mailOfNotification);

            OrderSignContract(yourTerms, otherTerms, other);
        }
        else
        {
            Diagnostics.Assert("[DepartmentOfForeignAffairs] : OfferContract, your contract doesn't need acceptation by your contacted empire, but there is neither DeclareWarTerm nor LeaveAllianceTerm.");
        }

        return contractOfferToSend;
    }

    public void OnContractCollectionChanged(Contract contract, CollectionChangeAction action)
    {
        if (this.ContractCollectionChanged != null)
        {
            this.ContractCollectionChanged(this, new CollectionChangeEventArgs(action, contract));
        }
    }

    /// <summary>
    /// Removes the contract only from this department's list for who; the other department's list
    /// is left as it is.
    /// </summary>
    public void RemoveContract(Contract contractToRemove, Empire who)
    {
        Diagnostics.Assert(contractToRemove != null);

        if (this.ContractsBetweenEmpires.ContainsKey(who) && this.ContractsBetweenEmpires[who].Contains(contractToRemove))
        {
            this.ContractsBetweenEmpires[who].Remove(contractToRemove);
        }
    }

    /// <summary>
    /// Cancels every contract with this empire as breaker, walking each list from the end, then
    /// forgets them all.
    /// </summary>
    public void DeleteAllContracts()
    {
        foreach (KeyValuePair<Empire, List<Contract>> empireContractPair in this.ContractsBetweenEmpires)
        {
            for (int i = empireContractPair.Value.Count - 1; i >= 0; --i)
            {
                empireContractPair.Value[i].Cancel(this.Empire);
            }
        }

        this.ContractsBetweenEmpires.Clear();
    }

    /// <summary>
    /// Leech gathering starts from zero each turn: both leech properties are zeroed and refreshed,
    /// then every hero with a fleet gathers at its fleet's orbit.
    /// </summary>
    public void UpdateLeech()
    {
        this.Empire.SetPropertyBaseValue(SimulationObjectProperties.MoneyGatheredByLeech, 0);
        this.Empire.SetPropertyBaseValue(SimulationObjectProperties.ScienceGatheredByLeech, 0);
        this.Empire.RefreshLocalProperties();

        for (int i = 0; i < this.Empire.DepartmentOfEducation.Heroes.Count; i++)
        {
            if (this.Empire.DepartmentOfEducation.Heroes[i].Fleet != null)
            {
                this.Empire.DepartmentOfEducation.Heroes[i].GatheringLeech(this.Empire.DepartmentOfEducation.Heroes[i].Fleet.Orbit);
            }
        }

        this.Empire.RefreshLocalProperties(false);
    }

    /// <summary>
    /// When resource contracts lend more of a resource than its deposit holds, disables and queues
    /// for breaking the contracts lending most until the total fits. Only the first matching
    /// resource term on each contract's instigator side is counted.
    /// </summary>
    public void UpdateResourceSize(Resource resource, DepartmentOfCommerce.ResourceInfo resourceInfo)
    {
        if (this.ContractsBetweenEmpires == null)
        {
            return;
        }

        Dictionary<Contract, ResourceTerm> relatedTerms = new Dictionary<Contract, ResourceTerm>();
        List<Contract> contracts = new List<Contract>();
        float totalExchange = 0;

        foreach (KeyValuePair<Empire, List<Contract>> pair in this.ContractsBetweenEmpires)
        {
            List<Contract> contractList = pair.Value;
            for (int i = 0; i < contractList.Count; ++i)
            {
                Contract contract = contractList[i];
                List<Term> instigatorTerms = contract.Terms[Contract.Instigator];

                for (int j = 0; j < instigatorTerms.Count; ++j)
                {
                    if (instigatorTerms[j] is ResourceTerm)
                    {
                        ResourceTerm resourceTerm = instigatorTerms[j] as ResourceTerm;
                        if (resourceTerm.ResourceLended == resource)
                        {
                            contracts.Add(contract);
                            relatedTerms.Add(contract, resourceTerm);
                            totalExchange += resourceTerm.Value;
                            break;
                        }
                    }
                }
            }
        }

        if (totalExchange > resourceInfo.DepositSize)
        {
            float exchangeSurplus = totalExchange - resourceInfo.DepositSize;

            // Order: lent amount capped at the surplus, descending, then penalty descending;
            // capping makes every contract that alone covers the surplus equal, so penalty decides
            // among them. Example: deposit 10, terms 6, 5 and 4 give a total of 15 and a surplus
            // of 5; capped values are 5, 5 and 4, so the 6 and the 5 tie and are ordered by
            // penalty.
            contracts.Sort(delegate(Contract left, Contract right)
            {
                // in order to get the same behaviour in all cases we use float.CompareTo() rather than (a - b)
                // the behaviour will be to put the high value at the top of the list

                float leftValue = relatedTerms[left].Value;
                if (leftValue > exchangeSurplus)
                    leftValue = exchangeSurplus;

                float rightValue = relatedTerms[right].Value;
                if (rightValue > exchangeSurplus)
                    rightValue = exchangeSurplus;

                int result = -1 * leftValue.CompareTo(rightValue);

                if (result == 0)
                {
                    // tie break
                    result = -1 * left.Penalty.CompareTo(right.Penalty);
                }

                return result;
            });


            // Continuing the example: if the 6 comes first, the total drops to 9, which fits in
            // 10, so only that contract is disabled.
            for (int i = 0; i < contracts.Count; ++i)
            {
                Contract contract = contracts[i];
                ResourceTerm resourceTerm = relatedTerms[contract];

                totalExchange -= resourceTerm.Value;

                // An already-disabled contract keeps its flags but still counts toward the
                // reduction and is still queued.
                if (!contract.DisabledBecauseOfInstigatorTerm && !contract.DisabledBecauseOfOtherTerm)
                {
                    resourceTerm.IsValid = false;
                    if (Empire == contract.InstigatorEmpire)
                    {
                        contract.DisabledBecauseOfInstigatorTerm = true;
                    }
                    else
                    {
                        contract.DisabledBecauseOfOtherTerm = true;
                    }
                }

                // Breaking is queued only for a local player, whose PostBeginTurn posts the order.
                if (this.Empire.Player.IsLocal)
                    this.AddContractToBreakNextTurn(contract);

                if (totalExchange <= resourceInfo.DepositSize)
                {
                    break;
                }
            }
        }
    }




    #region Xml data generation

    /// <summary>
    /// Encodes each side as type-name,data entries joined by semicolons, the two sides separated by
    /// a newline; DecodeTermsFromParameters reads one side back.
    /// </summary>
    private string SerializeTerms(List<Term> yourTerms, List<Term> otherTerms)
    {
        string result = string.Empty;

        for (int i = 0; i < yourTerms.Count; i++)
        {
            if (i != 0)
            {
                result += ";";
            }
            result += string.Format("{0},{1}", yourTerms[i].GetType().ToString(), yourTerms[i].Encode());
        }

        result += "\n";

        for (int i = 0; i < otherTerms.Count; i++)
        {
            if (i != 0)
            {
                result += ";";
            }
            result += string.Format("{0},{1}", otherTerms[i].GetType().ToString(), otherTerms[i].Encode());
        }

        return result;
    }

    #endregion

    #region tools methods
    /// <summary>
    /// Runs each in-progress contract once per turn, only from the instigator's department so a
    /// shared contract runs once; when Execute reports it still running, the penalty is updated.
    /// </summary>
    private void ExecuteContracts()
    {
        if (this.ContractsBetweenEmpires == null)
        {
            return;
        }

        IGameService game = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != game, "[DepartmentOfForeignAffairs] ExecuteContracts: unable to access the game service.");
        Diagnostics.Assert(null != game.GameInfo);
        Diagnostics.Assert(null != game.GameInfo.Registry);

        foreach (KeyValuePair<Empire, List<Contract>> empireContractPair in this.ContractsBetweenEmpires)
        {
            List<Contract> contractList = empireContractPair.Value;

            for (int contractIndex = 0; contractIndex < contractList.Count; contractIndex++)
            {
                Contract contract = contractList[contractIndex];

                if (contract.InProgress)
                {
                    if (contract.InstigatorEmpire == Empire)
                    {
                        if (contract.Execute())
                        {
                            contract.ApplyPenalty();
                        }
                    }
                }

            }

        }
    }

    /// <summary>
    /// Exact type match only; subclasses of the type do not count.
    /// </summary>
    private bool IsEventOfType(System.Type type, List<Term> yourTerms, List<Term> otherTerms)
    {
        foreach (Term term in yourTerms)
        {
            if (term.GetType() == type)
            {
                return true;
            }
        }

        foreach (Term term in otherTerms)
        {
            if (term.GetType() == type)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// When a fleet is added to a star system, this empire makes contact at ColdWar with every
    /// orbiting empire it does not know, and with the system's owner if the owner does not know
    /// this empire. Orders are posted only for a local player.
    /// </summary>
    private void DepartmentOfDefense_FleetByStarSystem(object sender, CollectionChangeEventArgs e)
    {
        if (e.Action == CollectionChangeAction.Add && e.Element is KeyValuePair<StarSystem, Fleet>)
        {
            KeyValuePair<StarSystem, Fleet> pair = (KeyValuePair<StarSystem, Fleet>)e.Element;

            for (int i = 0; i < pair.Key.OrbitingFleets.Count; ++i)
            {
                Empire empire = pair.Key.OrbitingFleets[i].Empire;
                if (empire != null && empire != this.Empire && !this.HasContactWith(empire) && this.PlayerController.Player.IsLocal)
                {
                    this.OrderChangeStatus(empire, DiplomaticStatusDatatableElement.ColdWar);
                }
            }

            if (pair.Key.Empire != null && this.Empire != pair.Key.Empire && !pair.Key.Empire.DepartmentOfForeignAffairs.HasContactWith(this.Empire) && this.PlayerController.Player.IsLocal)
            {
                this.OrderChangeStatus(pair.Key.Empire, DiplomaticStatusDatatableElement.ColdWar);
            }
        }
    }

    /// <summary>
    /// Both achievement entries are asserted to exist; pirates refresh one achievement and any
    /// other empire refreshes the other, naming that empire.
    /// </summary>
    private void AchievementFirstEncounter(Empire with)
    {
        Diagnostics.Assert(AchievementManager.Instance != null);

        AchievementDatatableElement_NarrativeEvent achievementEventPirates = achievementDatatable.GetValue(AchievementDatatableElement_NarrativeEvent.FirstEncounterPirates) as AchievementDatatableElement_NarrativeEvent;
        Diagnostics.Assert(achievementEventPirates != null, "The event FirstEncounterPirates was not found in the achievement datatable.");
        AchievementDatatableElement_NarrativeEvent achievementEventOtherFaction = achievementDatatable.GetValue(AchievementDatatableElement_NarrativeEvent.FirstEncounterWithOtherFaction) as AchievementDatatableElement_NarrativeEvent;
        Diagnostics.Assert(achievementEventOtherFaction != null, "The event FirstEncounterWithOtherFaction was not found in the achievement datatable.");

        if (with.EmpirePlayerType == Empire.PlayerType.Pirates)
        {
            AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_NarrativeEvent.FirstEncounterPirates, this.Empire);
        }
        else
        {
            AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_NarrativeEvent.FirstEncounterWithOtherFaction, this.Empire, with);
        }
    }

    /// <summary>
    /// Mailed from this empire to itself with the other empire's index as parameter.
    /// </summary>
    private void NotifyFirstContactWithNewFaction(Empire with)
    {
        string param = with.Index.ToString();

        Mail navigationInformation = new Mail(this.Empire.Index, this.Empire.Index, "Event.FirstContact", param);
        this.Empire.Player.PlayerController.Mailbox.Send(navigationInformation);
    }
    #endregion

    #region Treaty request mechanisms
    /// <summary>
    /// A request that this empire follow an alliance member's status change toward an external
    /// empire. It stays disabled while any tag is present: NotInAlliance, Prerequisites (earlier
    /// unresolved requests toward the same empire) or BadStatus.
    /// </summary>
    public class AllianceRequestedTreaty
    {
        public static string DisabledNotInAlliance = "NotInAlliance";
        public static string DisabledHasPrerequisites = "Prerequisites";
        public static string DisabledBadCurrentStatus = "BadStatus";

        /// <summary>
        /// The positions of the parameters in the body of a treaty response mail.
        /// </summary>
        public enum SerializationParameter
        {
            /// <summary>
            /// Order of the comma-separated fields in the response mail built by
            /// ResolveAllianceRequestedTreatyByIndex; Count gives the number of fields, 4.
            /// </summary>
            IndexInstigatorEmpire,
            IndexContactedEmpire,
            AcceptedStatusName,
            IsAccepted,
            Count,
        }

        public AllianceRequestedTreaty(int index, Empire allianceMember, Empire externalEmpire, StaticString requestedStatus, StaticString associatedTermName, Empire treatyInstigator)
        {
            Index = index;
            ConcernedAllianceMember = allianceMember;
            ExternalEmpire = externalEmpire;
            RequestedDiplomaticStatusName = requestedStatus;
            AssociatedTermName = associatedTermName;
            HasBeenResolved = false;
            DisabledTags = new Tags();
            RequestedTreatyPrerequisites = new List<AllianceRequestedTreaty>();
            TreatyInstigator = treatyInstigator;
        }

        public int Index
        {
            get; private set;
        }

        public bool HasBeenResolved
        {
            get; set;
        }

        public bool IsEnabled
        {
            get { return this.DisabledTags.IsNullOrEmpty; }
        }

        public Tags DisabledTags
        {
            get; private set;
        }

        public Empire TreatyInstigator
        {
            get; private set;
        }

        public Empire ConcernedAllianceMember
        {
            get; private set;
        }

        public Empire ExternalEmpire
        {
            get; private set;
        }

        public StaticString RequestedDiplomaticStatusName
        {
            get; private set;
        }

        public StaticString AssociatedTermName
        {
            get; private set;
        }

        public List<AllianceRequestedTreaty> RequestedTreatyPrerequisites
        {
            get; private set;
        }

        public void AddRequestedTreatyPrerequisite(AllianceRequestedTreaty treaty)
        {
            this.RequestedTreatyPrerequisites.Add(treaty);
            this.AddDisabledTag(DisabledHasPrerequisites);
        }

        /// <summary>
        /// The Prerequisites tag is cleared only once no prerequisite remains; other tags are left
        /// untouched.
        /// </summary>
        public void RemoveRequestedTreatyPrerequisite(AllianceRequestedTreaty treaty)
        {
            this.RequestedTreatyPrerequisites.Remove(treaty);
            if (this.RequestedTreatyPrerequisites.Count == 0)
            {
                this.RemoveDisabledTag(DisabledHasPrerequisites);
            }
        }

        /// <summary>
        /// Returns true for any status.
        /// </summary>
        public bool IsTreatyAvailableWithStatus(StaticString status)
        {
            return true;
        }

        public void AddDisabledTag(string tag)
        {
            if (!this.DisabledTags.Contains(tag))
            {
                this.DisabledTags.AddTag(tag);
            }
        }

        public void RemoveDisabledTag(string tag)
        {
            if (this.DisabledTags.Contains(tag))
            {
                this.DisabledTags.RemoveTag(tag);
            }
        }

        public void SetDisabledTags(string tags)
        {
            this.DisabledTags = new Tags(tags);
        }

        public Empire GetTreatyInstigatorEmpire()
        {
            return this.TreatyInstigator;
        }

        /// <summary>
        /// The empire on the opposite side from the instigator.
        /// </summary>
        public Empire GetTreatyContactedEmpire()
        {
            if (this.TreatyInstigator == this.ConcernedAllianceMember)
            {
                return this.ExternalEmpire;
            }

            return this.ConcernedAllianceMember;
        }
    }
    #endregion

    #region Contract class

    /// <summary>
    /// A deal between an instigator (slot 0) and another empire (slot 1), each with the list of
    /// terms it gives, held by both departments. It runs while InProgress; Stop ends it, and Cancel
    /// ends it on behalf of a breaker whose non-breaking partner's AI attitude is penalised.
    /// </summary>
    public class Contract
    {
        public const int Instigator = 0;
        public const int Other = 1;

        /// <summary>
        /// Slot 0 is the instigator and slot 1 the other party; the term lists use the same slots.
        /// </summary>
        Empire[] contractors = new Empire[2];
        List<Term>[] terms = new List<Term>[2];

        public bool Canceled { get; private set; }

        public bool DisabledBecauseOfInstigatorTerm { get; set; }

        public bool DisabledBecauseOfOtherTerm { get; set; }

        public Empire[] Contractors
        {
            get { return contractors; }
        }

        public bool CancelAll { get; set; }

        public bool PendingAnnulation { get; private set; }

        public bool Ended { get; private set; }

        public Empire InstigatorEmpire
        {
            get { return contractors[0]; }
        }

        public int Index { get; private set; }

        public bool InProgress { get; set; }

        public Empire OtherEmpire
        {
            get { return contractors[1]; }
        }

        public List<Term>[] Terms
        {
            get { return terms; }
        }

        /// <summary>
        /// Turns the contract has run; Execute adds one for each turn it stays in progress.
        /// </summary>
        public int OnGoingSince { get; set; }

        public float PenaltyModifier { get; set; }

        /// <summary>
        /// Starts at the BrokenExchange attitude modifier value; ApplyPenalty adds PenaltyModifier
        /// and caps the result at zero.
        /// </summary>
        public float Penalty { get; set; }

        /// <summary>
        /// Return the list of terms that the empire does to the other
        /// </summary>
        /// <param name="empire">Empire querying</param>
        /// <returns>List of dealed terms</returns>
        public List<Term> GetTermsDealedByEmpire(Empire empire)
        {
            // Includes every Treaty-category term, whoever gives it, plus terms whose first
            // contractor is the empire; Reset makes that first contractor the side giving the
            // term.
            List<Term> dealedByEmpire = new List<Term>();
            List<Term> instigatorTerms = this.Terms[Contract.Instigator];

            for (int i = 0; i < instigatorTerms.Count; i++)
            {
                if (instigatorTerms[i].Category == "Treaty" || instigatorTerms[i].Contractors[Contract.Instigator] == empire)
                {
                    dealedByEmpire.Add(instigatorTerms[i]);
                }
            }

            List<Term> otherTerms = this.Terms[Contract.Other];

            for (int i = 0; i < otherTerms.Count; i++)
            {
                if (otherTerms[i].Category == "Treaty" || otherTerms[i].Contractors[Contract.Instigator] == empire)
                {
                    dealedByEmpire.Add(otherTerms[i]);
                }
            }

            return dealedByEmpire;
        }

        /// <summary>
        /// Null term lists become empty lists. Penalty and PenaltyModifier come from the
        /// BrokenExchange modifier when it is a simple modifier, and otherwise stay 0. The game
        /// service is asserted ready.
        /// </summary>
        public Contract(int index, Empire instigator, Empire other, List<Term> instigatorTerms = null, List<Term> otherTerms = null)
        {
            bool debugMode = true;
            contractors[Instigator] = instigator;
            contractors[Other] = other;
            terms[Instigator] = instigatorTerms != null ? instigatorTerms : new List<Term>();
            terms[Other] = otherTerms != null ? otherTerms : new List<Term>();
            IGameService gameService = _Services.GetService<IGameService>();
            Diagnostics.Assert(null != gameService);
            Diagnostics.Assert(debugMode == gameService.Ready);
            Diagnostics.Assert(null != gameService.GameInfo);
            Diagnostics.Assert(null != gameService.GameInfo.Registry);

            IDatatable<AttitudeModifierDatatableElement> datatable = _Datatables.GetDatatable<IDatatable<AttitudeModifierDatatableElement>>();
            AttitudeModifierDatatableElement element = datatable.GetValue(AttitudeModifierDatatableElement.BrokenExchange);

            if (element != null)
            {
                SimpleAttitudeModifierDatatableElement simpleElement = element as SimpleAttitudeModifierDatatableElement;
                if (simpleElement != null)
                {
                    this.Penalty = simpleElement.Value;
                    this.PenaltyModifier = simpleElement.ValueWeightingCoef;
                }
                else
                {
                    Diagnostics.LogError("[DepartmentOfForeignAffairs.Contract] Constructor : BrokenExchange is not a simple attitude modifier");
                }
            }

            Index = index;
            CancelAll = false;
            PendingAnnulation = false;
        }



        /// <summary>
        /// Ends the contract because breaker gave it up, or for no one when breaker is null. A
        /// breaker is reported to its own department, and the other party's AI, if any, gets a
        /// BrokenExchange modifier worth Penalty. A breaker that is not a party is logged and the
        /// contract is not stopped.
        /// </summary>
        public void Cancel(Empire breaker)
        {
            PendingAnnulation = true;

            if (breaker != null)
            {
                breaker.DepartmentOfForeignAffairs.OnContractCancelled(this);
            }

            if (breaker == InstigatorEmpire)
            {
                AI_Empire notBreakerAI = OtherEmpire.EmpireAI as AI_Empire;

                if (notBreakerAI != null)
                {
                    notBreakerAI.AttitudeLayer.PushModifier(breaker, AttitudeModifierDatatableElement.BrokenExchange, false, Index, this.Penalty);
                }

                Stop(true);
            }

            else if (breaker == OtherEmpire)
            {
                AI_Empire notBreakerAI = InstigatorEmpire.EmpireAI as AI_Empire;

                if (notBreakerAI != null)
                {
                    notBreakerAI.AttitudeLayer.PushModifier(breaker, AttitudeModifierDatatableElement.BrokenExchange, false, Index, this.Penalty);
                }

                Stop(true);
            }

            else if (breaker == null)
            {
                Stop(true);
            }

            else
            {
                Diagnostics.LogError("Breaker are not one of the investigator of contract");
            }
         
        }

        /// <summary>
        /// In progress while any term on either side has status InProgress or Reset.
        /// </summary>
        public bool CheckProgress()
        {
            this.InProgress = false;
            for (int i = 0; i < terms.Length; ++i)
            {
                this.InProgress |= CheckProgress(terms[i]);
            }
            return this.InProgress;
        }

        /// <summary>
        /// Runs every term once; the contract stays in progress if any term's Execute returned
        /// true, otherwise it stops as ended rather than cancelled. Returns the new InProgress.
        /// </summary>
        public bool Execute()
        {
            if (this.InProgress)
            {
                this.InProgress = false;
                for (int i = 0; i < terms.Length; ++i)
                {
                    this.InProgress |= Execute(terms[i]);
                }

                if (!this.InProgress)
                {
                    this.Stop(false);
                }
                else
                {
                    ++OnGoingSince;
                }
            }

            return this.InProgress;
        }

        /// <summary>
        /// False as soon as a term is no longer valid, with one exception: a DiplomaticStatusTerm
        /// whose NewStatus is already the current status is passed over, and if it is the
        /// cease-fire term the contract counts as valid at once. Example: an invalid status term
        /// whose target status already holds is skipped and checking moves on.
        /// </summary>
        public bool IsStillValid()
        {
            DiplomaticStatusDatatableElement diploWithOtherEmpire = this.InstigatorEmpire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(this.OtherEmpire);

            for (int i = 0; i < terms[Instigator].Count; ++i)
            {
                Term term = terms[Instigator][i];

                if (!term.IsStillValid(this.InstigatorEmpire, this.InstigatorEmpire, this.OtherEmpire))
                {
                    DiplomaticStatusTerm diploTerms = term as DiplomaticStatusTerm;
                    if (diploTerms != null
                    && diploWithOtherEmpire != null
                    && diploWithOtherEmpire.Name == diploTerms.NewStatus)
                    {
                        if (diploTerms.Name == Term.CeaseFireTerm)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

            }

            for (int i = 0; i < terms[Other].Count; ++i)
            {
                Term term = terms[Other][i];

                if (!term.IsStillValid(this.InstigatorEmpire, this.OtherEmpire, this.InstigatorEmpire))
                {
                    DiplomaticStatusTerm diploTerms = term as DiplomaticStatusTerm;
                    if (diploTerms != null
                    && diploWithOtherEmpire != null
                    && diploWithOtherEmpire.Name == diploTerms.NewStatus)
                    {
                        if (diploTerms.Name == Term.CeaseFireTerm)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public void Reset()
        {
            Reset(true);
        }

        /// <summary>
        /// With reset, the contract restarts (it must not be in progress) and both AIs get a
        /// CurrentExchanges modifier. Terms then get contractors with their own side first:
        /// instigator terms see instigator then other, other terms see other then instigator.
        /// </summary>
        public void Reset(bool reset)
        {
            Diagnostics.Assert(null != terms);
            if (reset)
            {
                Diagnostics.Assert(!InProgress);
                this.InProgress = true;
                this.Canceled = false;
                this.Ended = false;

                AI_Empire instigatorAI = this.InstigatorEmpire.EmpireAI as AI_Empire;

                if (instigatorAI != null)
                {
                    instigatorAI.AttitudeLayer.PushModifier(this.OtherEmpire, AttitudeModifierDatatableElement.CurrentExchanges, false, -1, 0);
                }

                AI_Empire otherAI = this.OtherEmpire.EmpireAI as AI_Empire;

                if (otherAI != null)
                {
                    otherAI.AttitudeLayer.PushModifier(this.InstigatorEmpire, AttitudeModifierDatatableElement.CurrentExchanges, false, -1, 0);
                }

            }
            Empire[] instigatorContext = { contractors[0], contractors[1] };
            Reset(terms[0], instigatorContext, reset);
            Empire[] otherContext = { contractors[1], contractors[0] };
            Reset(terms[1], otherContext, reset);
        }

        /// <summary>
        /// Adds PenaltyModifier and caps at zero; e.g. -2 with modifier -0.5 gives -2.5, while 1
        /// with 0.5 gives 0.
        /// </summary>
        public void ApplyPenalty()
        {
            this.Penalty += this.PenaltyModifier;
            this.Penalty = Mathf.Min(Penalty, 0);
        }

        // Return for a given empire the list of terms that concern it
        public List<Term> GetTermsForEmpire(Empire empire)
        {
            if (this.InstigatorEmpire == empire)
            {
                return this.Terms[Contract.Instigator];
            }
            else if (this.OtherEmpire == empire)
            {
                return this.Terms[Contract.Other];
            }
            return null;
        }

        /// <summary>
        /// Searches only the list the empire gives, and only terms with status InProgress or Reset;
        /// null for an empire that is not a party.
        /// </summary>
        public Term FindFirstTermForEmpire(Empire empire, StaticString type)
        {
            List<Term> terms = null;

            if (this.InstigatorEmpire == empire)
            {
                terms = this.Terms[Contract.Instigator];
            }
            else if (this.OtherEmpire == empire)
            {
                terms = this.Terms[Contract.Other];
            }

            if (terms != null)
            {
                for (int i = 0; i < terms.Count; i++)
                {
                    Term term = terms[i];

                    switch (term.Status)
                    {
                        case Term.TermStatus.InProgress:
                        case Term.TermStatus.Reset:
                            if (term.Name == type)
                            {
                                return term;
                            }
                            break;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Return whether or not the term of the specified type is conatined in this contract.
        /// </summary>
        /// <param name="type">Name of the term.</param>
        public bool ContainsTerm(StaticString type, bool takeCareOfTermStatus = true)
        {
            // With takeCareOfTermStatus false, terms of any status match, as
            // BreakContractProcessor uses to find cease-fires whatever their state.
            for (int i = 0; i < this.Terms[Contract.Instigator].Count; i++)
            {
                Term term = this.Terms[Contract.Instigator][i];
                if (takeCareOfTermStatus == true)
                {
                    switch (term.Status)
                    {
                        case Term.TermStatus.InProgress:
                        case Term.TermStatus.Reset:
                            if (term.Name == type)
                            {
                                return true;
                            }
                            break;
                    }
                }
                else
                {
                    if (term.Name == type)
                    {
                        return true;
                    }
                }
            }

            for (int i = 0; i < this.Terms[Contract.Other].Count; i++)
            {
                Term term = this.Terms[Contract.Other][i];
                if (takeCareOfTermStatus == true)
                {
                    switch (term.Status)
                    {
                        case Term.TermStatus.InProgress:
                        case Term.TermStatus.Reset:
                            if (term.Name == type)
                            {
                                return true;
                            }
                            break;
                    }
                }
                else
                {
                    if (term.Name == type)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Counter for new contract indices shared by all empires; written once by WriteXml and
        /// restored by ReadXml.
        /// </summary>
        static public int ContractId = 0;

        /// <summary>
        /// Terms are stopped only on the first call while in progress, but the attitude update runs
        /// on every call.
        /// </summary>
        void Stop(bool canceled)
        {
            if (this.InProgress)
            {
                this.InProgress = false;
                this.Canceled = canceled;
                this.Ended = true;

                for (int i = 0; i < terms.Length; ++i)
                {
                    Stop(terms[i], canceled);
                }

            }

            this.UpdateAttitudeOnContractEnd(canceled);
        }

        /// <summary>
        /// Removes this contract's CurrentExchanges modifier from each AI side by contract index,
        /// and adds PastExchanges unless the contract was cancelled with a positive penalty.
        /// </summary>
        void UpdateAttitudeOnContractEnd(bool canceled)
        {
            AI_Empire instigatorAI = this.InstigatorEmpire.EmpireAI as AI_Empire;

            if (instigatorAI != null)
            {
                instigatorAI.AttitudeLayer.RemoveModifier(this.OtherEmpire, AttitudeModifierDatatableElement.CurrentExchanges, this.Index);

                if (canceled == false || this.Penalty <= 0)
                {
                    instigatorAI.AttitudeLayer.PushModifier(this.OtherEmpire, AttitudeModifierDatatableElement.PastExchanges, false, -1, 0);
                }
            }

            AI_Empire otherAI = this.OtherEmpire.EmpireAI as AI_Empire;

            if (otherAI != null)
            {
                otherAI.AttitudeLayer.RemoveModifier(this.InstigatorEmpire, AttitudeModifierDatatableElement.CurrentExchanges, this.Index);

                if (canceled == false || this.Penalty <= 0)
                {
                    otherAI.AttitudeLayer.PushModifier(this.InstigatorEmpire, AttitudeModifierDatatableElement.PastExchanges, false, -1, 0);
                }
            }
        }

        bool CheckProgress(List<Term> terms)
        {
            if (terms == null)
            {
                return false;
            }

            for (int i = 0; i < terms.Count; ++i)
            {
                Term term = terms[i];
                switch (term.Status)
                {
                    case Term.TermStatus.InProgress:
                    case Term.TermStatus.Reset:
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// applyPenalty is always true, so the result is whether any term's Execute returned true;
        /// every term runs even after one has returned true.
        /// </summary>
        bool Execute(List<Term> terms)
        {

            bool applyPenalty = true;

            if (terms == null)
            {
                return false;
            }
            bool result = false;

            for (int i = 0; i < terms.Count; ++i)
            {
                Term term = terms[i];


                if (term.Execute(this, true))
                {
                    result |= applyPenalty;
                }

            }
            return result;
        }




        void Reset(List<Term> terms, Empire[] contractors, bool reset)
        {
            if (terms == null)
            {
                return;
            }

            for (int i = 0; i < terms.Count; ++i)
            {
                Term term = terms[i];

                // Without reset, as on load, terms that cannot be reset only get their
                // contractors; all other terms are reset.
                if (!reset && !term.CanBeReseted)
                {
                    term.Contractors = contractors;
                }
                else
                {
                    term.Reset(contractors);
                }
            }
        }

        void Stop(List<Term> terms, bool canceled)
        {
            if (terms == null)
            {
                return;
            }

            for (int i = 0; i < terms.Count; ++i)
            {
                Term term = terms[i];

                term.Stop(this, canceled);
            }
        }
    }
    #endregion

    /// <summary>
    /// OldStatus is null on first contact, when no status existed before.
    /// </summary>
    public class DiplomaticStatusChangedEventArgs
    {
        public DiplomaticStatusChangedEventArgs(Empire otherEmpire, DiplomaticStatusDatatableElement oldStatus, DiplomaticStatusDatatableElement newStatus)
        {
            this.OtherEmpire = otherEmpire;
            this.OldStatus = oldStatus;
            this.NewStatus = newStatus;
        }

        public Empire OtherEmpire { get; private set; }
        public DiplomaticStatusDatatableElement OldStatus { get; private set; }
        public DiplomaticStatusDatatableElement NewStatus { get; private set; }
    }

    /// <summary>
    /// Holds the two lists of terms of a contract to be offered at the beginning of a turn
    /// and the empire that shall receive the contract
    /// </summary>
    public class ContractToOffertAtBeginTurn
    {
        /// <summary>
        /// Queued in ContractsToOffertAtBeginTurn and passed to OfferContract at the next BeginTurn
        /// pass 0.
        /// </summary>
        public ContractToOffertAtBeginTurn(List<Term> yourTerms, List<Term> otherTerms, Empire other)
        {
            this.YourTerms = yourTerms;
            this.OtherTerms = otherTerms;
            this.OtherEmpire = other;
        }

        public List<Term> YourTerms
        {
            get; set;
        }

        public List<Term> OtherTerms
        {
            get; set;
        }

        public Empire OtherEmpire
        {
            get; set;
        }
    }
}
