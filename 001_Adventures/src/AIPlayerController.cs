/*
 * Drives a computer-controlled empire by feeding the game's events and mail into its AI objects
 * and sending their decisions back as orders and reply mail. Binding gives a regular empire an
 * AI_Master plus an AI_Empire, and gives a pirate empire an AI_Pirate with no empire AI; the
 * inherited `ai` field and `Empire.EmpireAI` are then used by every other method. The base
 * controller runs a turn coroutine and a repeating tick; here each one is extended so that star
 * systems run first, then the empire AI, then the general AI. Incoming mail is sorted by subject
 * into diplomacy, event, combat and trade answers, each sent back through the mailbox.
 */
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// AIPlayerController is the player controller for the AI "players" of the game. It manage all the AI stuff and the
/// decisions of an AI player.
/// </summary>
public class AIPlayerController : LocalPlayerController
{
    #region Fields
    private ITimeService timeService;
    private Coroutine updateCoroutine;
    #endregion

    #region Constructors
    /// <summary>
    /// The base constructor runs before the assertion, so an AI controller built for a non-local
    /// player is still created; only a diagnostics assertion reports it.
    /// </summary>
    public AIPlayerController(Player player)
        : base(player)
    {
        Diagnostics.Assert(player.IsLocal, "[AIPlayerController] AIPlayerController: ai player controllers should be assigned to local players.");
    }
    #endregion

    #region Properties
    /// <summary>
    /// The faction the AI plays, set by the lobby when the game starts.
    /// </summary>
    public StaticString Race { get; set; }
    #endregion

    #region Methods
    /// <summary>
    /// Waits for the base turn start to finish before checking elimination; an eliminated empire
    /// leaves the coroutine at once.
    /// </summary>
    public override IEnumerator BeginTurnAsync()
    {
        yield return base.BeginTurnAsync();
        if (this.Player.Empire.IsEliminated)
        {
            yield break;
        }
    }

    /// <summary>
    /// Runs the base post-begin step first, which is where the local controller starts the turn's
    /// AI coroutine for a living empire.
    /// </summary>
    public override IEnumerator PostBeginTurnAsync()
    {
        yield return base.PostBeginTurnAsync();
        if (this.Player.Empire.IsEliminated)
        {
            yield break;
        }
    }
    #endregion

    #region LocalPlayerController Members
    /// <summary>
    /// Binds the player controller to the player.
    /// </summary>
    internal override void Bind(Empire empire)
    {
        // The base bind runs first and builds the star-system AIs through the CreateAISystem
        // override below, so system AIs exist before the empire's master or pirate AI is created
        // or enabled.
        base.Bind(empire);

        ///old/basic way ==> we binds an AI_Master only for non-pirate players (empires)
        if (empire.EmpirePlayerType != Empire.PlayerType.Pirates)
        {
            // First init the AI part (AI_Master) for the main AI system (AI_Master, AI_Empire)
            if (empire.AI == null)
            {
                // The new AI is stored both in the inherited field used by turn, tick and mail
                // processing and on the empire, so a later bind finds and reuses it instead of
                // making another.
                ai = new AI_Master(empire);
                empire.AI = ai;
            }
            else
            {
                ai = empire.AI;
            }
            // Every minister is switched on again on each bind, so a reused AI_Master comes back
            // fully active; Amas is only switched on when one exists.
            AI_Master AIM = ai as AI_Master;
            AIM.Enable = true;
            // Set all ministers to enable
            AIM.ExplorationMinister.Enable = true;
            AIM.ExpansionMinister.Enable = true;
            AIM.EconomyMinister.Enable = true;
            AIM.MilitaryMinister.Enable = true;
            AIM.DiplomacyMinister.Enable = true;
            AIM.ScienceMinister.Enable = true;
            AIM.EducationMinister.Enable = true;
            if (AIM.Amas != null)
                AIM.Amas.Enable = true;

            // The empire AI is kept across binds and only created when missing, so its layers and
            // their state survive a rebind.
            if (empire.EmpireAI == null)
                empire.EmpireAI = CreateAIEmpire(empire);
        }
        else
        {
            Diagnostics.Log("[AIPlayerController] Bind: binding a 'pirates' ai for empire #" + empire.Index + " owned by player '" + empire.Player.Name + "'.");

            // An existing AI is replaced unless it is already an AI_Pirate, so an empire whose
            // type changed to pirates gets a fresh pirate AI.
            if (empire.AI == null || !(empire.AI is AI_Pirate))
            {
                ai = new AI_Pirate(empire);
                empire.AI = ai;
            }
            else
            {
                ai = empire.AI;
            }

            // Only the pirate AI and its script are enabled here; pirates have no ministers to
            // switch on.
            AI_Pirate AIP = ai as AI_Pirate;
            AIP.Enable = true;
            AIP.PirateScript.Enable = true;

            // Pirates get no empire AI, so the later bind step and the empire-AI parts of turn and
            // tick processing are skipped for them.
            empire.EmpireAI = null;
        }
        
        // Binds general AI
        if (ai != null)
            ai.Bind();
        // Binds empire AI
        if (empire.EmpireAI != null)
        {
            // The empire AI is bound before it is enabled, and only after the general AI has been
            // bound.
            empire.EmpireAI.Bind();
            empire.EmpireAI.Enable = true;
        }
    }    

    /// <summary>
    /// Unbinds the player controller to the player.
    /// </summary>
    internal override void Unbind()
    {
        // The base unbind runs first and unbinds and clears every star-system AI; the general AI
        // is then unbound but stays in the field for reuse on the next bind.
        base.Unbind();
        // Unbinds general AI
        if (ai != null)
            ai.Unbind();
        // Unbinds empire AI
        if (this.Player.Empire.EmpireAI != null)
        {
            // The empire AI is unbound and cleared, so the next bind builds a new AI_Empire
            // through CreateAIEmpire.
            this.Player.Empire.EmpireAI.Unbind();
            this.Player.Empire.EmpireAI = null;
        }
    }

    /// <summary>
    /// Creates an AI_System
    /// </summary>
    /// <param name="starSystem">The faction of this AI</param>
    /// <returns>Returns the new AI</returns>
    protected override AI_System CreateAISystem(StarSystem starSystem)
    {
        // The base version builds the system AI and enables it; this override can then switch the
        // system AI and its two layers off.
        AI_System starAI = base.CreateAISystem(starSystem);

        // A player tagged "Pirate" gets a system AI whose production and population layers are all
        // disabled; every other AI player gets them all enabled.
        bool enable = !Player.Tags.Contains("Pirate");

        starAI.Enable = enable;
        starAI.ProductionLayer.Enable = enable;
        starAI.PopulationLayer    .Enable = enable;

        return starAI;
    }

    /// <summary>
    /// Creates an AI_Empire
    /// </summary>
    /// <param name="empire">The faction of this AI</param>
    /// <returns>Returns the new AI</returns>
    protected AI_Empire CreateAIEmpire(Empire empire)
    {
        // Called from Bind only when the empire has no empire AI yet; the caller binds the result.
        AI_Empire empireAI = new AI_Empire(empire);

        // As for system AIs, the "Pirate" tag turns off the empire AI and all four of its layers,
        // and its absence turns them all on.
        bool enable = !Player.Tags.Contains("Pirate");

        empireAI.Enable = enable;
        empireAI.ScienceLayer.Enable = enable;
        empireAI.IncomeLayer.Enable = enable;
        empireAI.ShipDesignLayer.Enable = enable;
        empireAI.AttitudeLayer.Enable = enable;
        
        return empireAI;
    }

    /// <summary>
    /// Is executed each time the player receives a new mail
    /// </summary>
    protected override void Mailbox_InboxCollectionChange(object sender, System.ComponentModel.CollectionChangeEventArgs e)
    {
        // An eliminated empire handles no mail at all: it returns before the base handler is
        // called, so the base processing is skipped as well.
        if (this.Player.Empire.IsEliminated) return;

        // Only additions to the inbox are handled; other collection changes go straight to the
        // base handler.
        switch (e.Action)
        {
            case System.ComponentModel.CollectionChangeAction.Add:
                {
                    // Each handled subject either sends a reply mail back to the sender, gives an
                    // order through a department, or changes AI state; unknown subjects fall
                    // through to the base handler.
                    if (e.Element is Mail)
                    {
                        Mail mail = e.Element as Mail;

                        Diagnostics.Assert(null != this.Player);
                        Diagnostics.Assert(null != this.Player.Empire);
                        Diagnostics.Assert(mail.To == this.Player.Empire.Index);

                        //Process the mail
                        switch (mail.Subject)
                        {
                            // Both proposal subjects share one reply path; the minister's answer
                            // becomes the subject of the reply and the reason text comes back
                            // through the ref argument.
                            case "Event.ContractProposalForAI":
                            case "Event.ContractProposal":
                                if (ai is AI_Master)
                                {
                                    AI_Master aIM = ai as AI_Master;
                                    // Starts empty so that no reason is appended unless the
                                    // minister fills one in.
                                    string whyNot = string.Empty;
                                    StaticString answer = aIM.DiplomacyMinister.AnswerContract(mail, ref whyNot);
                                    string body = mail.Body;

                                    // A refusal with a reason keeps the original body and appends
                                    // it: a body "X" with reason "Y" is sent back as "X##Y". An
                                    // acceptance always returns the body unchanged.
                                    if (answer != DiplomacyMinister.EventContractAccepted && !string.IsNullOrEmpty(whyNot))
                                    {
                                        body += string.Format("##{0}", whyNot);
                                    }

                                    // The reply swaps the addresses, going from this empire back
                                    // to the proposing empire.
                                    Mail answerMail = new Mail(mail.To, mail.From, answer, body);
                                    this.Mailbox.Send(answerMail);
                                }
                                break;
                            // The body carries only the index of a pending alliance treaty; the
                            // decision is given as an order, not as reply mail.
                            case "Event.NewAllianceTreatyRequested":
                                if (this.Player.Empire != null)
                                {
                                    if (ai is AI_Master)
                                    {
                                        AI_Master aIM = ai as AI_Master;
                                        // int.Parse throws on a non-numeric body, and nothing here
                                        // catches it.
                                        int allianceRequestedTreatyIndex  = int.Parse(mail.Body);

                                        DepartmentOfForeignAffairs.AllianceRequestedTreaty allianceRequestedTreaty = 
                                            this.Player.Empire.DepartmentOfForeignAffairs.GetAllianceRequestedTreatyByIndex(allianceRequestedTreatyIndex);
                                        // A treaty that cannot be found or is no longer enabled is
                                        // left without an answer.
                                        if (allianceRequestedTreaty != null 
                                            && allianceRequestedTreaty.IsEnabled)
                                        {
                                            // The minister's yes or no resolves the treaty as
                                            // accepted or refused; the amount it reports is not
                                            // used here.
                                            if (aIM.DiplomacyMinister.AnswerAllianceRequest(allianceRequestedTreaty.ConcernedAllianceMember, allianceRequestedTreaty.ExternalEmpire, allianceRequestedTreaty.AssociatedTermName, out float howMuch))
                                                this.Player.Empire.DepartmentOfForeignAffairs.OrderResolveAllianceRequestedTreaty(allianceRequestedTreatyIndex, true);
                                            else
                                                this.Player.Empire.DepartmentOfForeignAffairs.OrderResolveAllianceRequestedTreaty(allianceRequestedTreatyIndex, false);
                                        }
                                    }
                                }
                                break;

                            // Unlike the treaty request above, this asks only for an opinion: the
                            // body is "member,external,term" and the answer is mailed back instead
                            // of being ordered.
                            case "AskAllianceTreatyResponse":
                                if (this.Player.Empire != null)
                                {
                                    if (ai is AI_Master)
                                    {
                                        AI_Master aIM = ai as AI_Master;
                                        // Three comma-separated fields are expected, the first two
                                        // being empire indices in the galaxy's empire list; the
                                        // term name is the third field, so it cannot itself
                                        // contain a comma.
                                        string[] splitResult = mail.Body.Split(',');
                                        Diagnostics.Assert(splitResult.Length == 3);
                                        int concernedAllianceMemberIndex = int.Parse(splitResult[0]);
                                        int externalEmpireIndex          = int.Parse(splitResult[1]);
                                        string associatedTermName        = splitResult[2];
                                        // Both indices look up empires directly in the galaxy
                                        // list, so an index outside the list throws.
                                        Empire concernedAllianceMember   = this.Player.Empire.Galaxy.Empires[concernedAllianceMemberIndex];
                                        Empire externalEmpire            = this.Player.Empire.Galaxy.Empires[externalEmpireIndex];
                                        

                                        // The minister returns whether it agrees and, through the
                                        // out argument, an amount that is sent back alongside the
                                        // answer.
                                        bool bCanAnswerAllianceRequest = aIM.DiplomacyMinister.AnswerAllianceRequest(concernedAllianceMember, externalEmpire, associatedTermName, out float howMuch);
                                        // The reply body is "answer,amount"; for example agreeing
                                        // with an amount of 0.75 gives "True,0.75". The "R"
                                        // round-trip format lets the receiver parse back exactly
                                        // the same float.
                                        Mail answerMail = new Mail(mail.To, mail.From, "AllianceTreatyResponse", 
                                            string.Format("{0},{1}", bCanAnswerAllianceRequest.ToString(), howMuch.ToString("R")));
                                        this.Mailbox.Send(answerMail);
                                    }
                                }
                                break;

                            // Picks an answer to an interactive random event for this empire; the
                            // first ';' field of the body is the event UID.
                            case "Event.RandomEvent":
                                if (this.Player.Empire != null)
                                {
                                    if (AchievementManager.Instance != null)
                                    {
                                        // Nothing is done unless the UID leads to an interactive
                                        // event with at least one option.
                                        string[] datas             = mail.Body.Split(';');
                                        Diagnostics.Assert(datas.Length > 0);
                                        int uid = int.Parse(datas[0]);

                                        AchievementDatatableElement achievement = AchievementManager.Instance.GetCurrentAchievementByUID(uid);
                                        if (achievement is AchievementDatatableElement_InteractiveEvent)
                                        {
                                            AchievementDatatableElement_InteractiveEvent randomEvent = achievement as AchievementDatatableElement_InteractiveEvent;
                                            if (randomEvent.AvailableOptions.Count > 0)
                                            {
                                                // The option is chosen from the empire's alignment
                                                // trait descriptor, and the choice is sent as an
                                                // order through the interior department.
                                                StaticString alignment = this.Player.Empire.SimulationObject.GetDescriptorNameFromType("TraitAlignment");
                                                int option = randomEvent.GetInteractiveEventOptionIndexByAlignment(alignment);
                                                this.Player.Empire.DepartmentOfTheInterior.OrderSelectInteractiveEventOption(randomEvent.UID, option);
                                            }
                                        }
                                    }
                                }
                                break;

                            // Works like the random event above, but the event is looked up by
                            // star system instead of by UID.
                            case "Event.ExplorationEvent":
                                if (this.Player.Empire != null)
                                {
                                    if (AchievementManager.Instance != null)
                                    {
                                        string[] datas = mail.Body.Split(';');
                                        Diagnostics.Assert(datas.Length > 0);
                                        // The star system ID is read from the second ';' field of
                                        // the body.
                                        int starID = int.Parse(datas[1]);

                                        AchievementDatatableElement_InteractiveEvent randomEvent = AchievementManager.Instance.GetCurrentExplorationAchievementByStarSystem(starID)
                                            as AchievementDatatableElement_InteractiveEvent;

                                        // The cast leaves null when no interactive exploration
                                        // event is found for that star, so both a missing event
                                        // and an event with no options are ignored.
                                        if (randomEvent != null && randomEvent.AvailableOptions.Count > 0)
                                        {
                                            StaticString alignment = this.Player.Empire.SimulationObject.GetDescriptorNameFromType("TraitAlignment");
                                            int option = randomEvent.GetInteractiveEventOptionIndexByAlignment(alignment);
                                            this.Player.Empire.DepartmentOfTheInterior.OrderSelectExplorationEventOption((string)randomEvent.Name, option, starID);
                                        }
                                    }
                                }
                                break;

                            // A refused contract makes this AI hold a grudge: the attitude layer
                            // receives a proposition-refusal modifier aimed at the refusing
                            // empire.
                            case "Event.ContractRefused":
                                IGameService gameServices = _Services.GetService<IGameService>();
                                Diagnostics.Assert(null != gameServices);
                                AI_Empire aie = this.Player.Empire.EmpireAI as AI_Empire;
                                Diagnostics.Assert(null != aie);

                                // mail.From is the sender's empire index, used here to find the
                                // refusing empire in the galaxy list.
                                Empire refusingEmpire = gameServices.Game.Galaxy.Empires[mail.From];

                                // create modifier that prevent proposition rejection with this player
                                aie.AttitudeLayer.PushModifier(refusingEmpire, AttitudeModifierDatatableElement.PropositionRefusal, false);
                                break;

                            // Both encounter subjects are answered the same way: first by choosing
                            // the simulated encounter mode, then by choosing a fleet sorting card.
                            case "Encounter.Start":
                            case "Encounter.Ignition":
                                // The reply repeats the incoming body and adds the mode as a last
                                // ';' field, so the receiver gets back whatever identifiers it
                                // sent.
                                string dataToSend = mail.Body + string.Format(";{0}", Encounter.Mode.Simulated.ToString());
                                Mail answerEncounter = new Mail(mail.To, mail.From, "Encounter.Mode", dataToSend);
                                this.Mailbox.Send(answerEncounter);

                                // The battle layer comes from the master or pirate AI; with any
                                // other AI type, or none, only the mode reply is sent.
                                if (null != Player.Empire)
                                {
                                    AILayer_Battle battle = null;
                                    // Get top level layer AILayer_Battle
                                    if (ai is AI_Master)
                                    {
                                        AI_Master aIM = ai as AI_Master;
                                        battle = aIM.AILayer_Battle;
                                    }
                                    else if (ai is AI_Pirate)
                                    {
                                        AI_Pirate aIP = ai as AI_Pirate;
                                        battle = aIP.AILayer_Battle;
                                    }

                                    if (battle != null)
                                    {
                                        // The first ';' field of the body is the encounter's UID
                                        // string.
                                        string[] interactiondatas = mail.Body.Split(';');
                                        Diagnostics.Assert(interactiondatas.Length > 0);
                                        int senderEmpireIndex = mail.From;
                                        Empire senderEmpire = Player.Empire.Galaxy.Empires[senderEmpireIndex];
                                        Diagnostics.Assert(null != senderEmpire);
                                        string encounterUIDstring = interactiondatas[0];
                                        // The UID is read as decimal first and as hexadecimal when
                                        // that fails: "42" gives 42 and "1A" gives 26. A string
                                        // that is neither leaves 0, because the failed TryParse
                                        // sets it to 0 and the exception from the hex conversion
                                        // is swallowed. The encounter itself is found by the raw
                                        // string, not by this number.
                                        int encounterUID = 0;
                                        try
                                        {
                                            if (!int.TryParse(encounterUIDstring, out encounterUID))
                                                encounterUID = Convert.ToInt32(encounterUIDstring, 16);
                                        }
                                        catch { }
                                        // The assertions only report problems; if no encounter
                                        // matches, the following lines throw when they use it.
                                        Encounter encounterEmpire = Player.Empire.DepartmentOfDefense.FindEncounterByID(encounterUIDstring);
                                        Diagnostics.Assert(null != encounterEmpire);
                                        Diagnostics.Assert(null != encounterEmpire.BattleManager);
                                        // Works out which side this empire is on: 0 when it is the
                                        // first actor, else 1. XOR with 1 then gives the other
                                        // side, so 0 maps to 1 and 1 to 0.
                                        int iWhoAmI = 0;
                                        if (encounterEmpire.Actors[0].Empire.Index != Player.Empire.Index)
                                            iWhoAmI = 1;

                                        // Fleets are indexed by the same side numbers as the
                                        // encounter's actors.
                                        Fleet fleet = encounterEmpire.BattleManager.BattleSimulation.BattleSimulationFleets[iWhoAmI].Fleet;
                                        Fleet otherFleet = encounterEmpire.BattleManager.BattleSimulation.BattleSimulationFleets[iWhoAmI ^ 1].Fleet;

                                        // The battle context is built before any card is chosen;
                                        // there is no battle phase yet at this point, so the phase
                                        // argument is null.
                                        battle.ConstructBattleContext(fleet, otherFleet, null, iWhoAmI);

                                        // The parsed numeric UID goes to the card choice; a null
                                        // result means no sorting card is chosen and nothing more
                                        // is sent.
                                        FleetSorting choosenFleetSorting = battle.ChooseFleetSortingCard(fleet, encounterUID);
                                        if (null != choosenFleetSorting)
                                        {
                                            // The choice is stored in the local battle simulation
                                            // under the encounter's own WhoAmI slot, and the other
                                            // side is then told about it.
                                            encounterEmpire.BattleManager.BattleSimulation.SelectedFleetSorting[encounterEmpire.WhoAmI] = choosenFleetSorting;

                                            int otherActorWhoAmI = encounterEmpire.WhoAmI ^ 1;

                                            int myIndex = encounterEmpire.Actors[encounterEmpire.WhoAmI].Empire.Index;
                                            int otherIndex = encounterEmpire.Actors[otherActorWhoAmI].Empire.Index;

                                            Diagnostics.Assert(null != encounterEmpire.Actors[otherActorWhoAmI].Empire.Player.PlayerController);
                                            Diagnostics.Assert(myIndex != otherIndex);

                                            // The body is "encounterID;side;sortingName".
                                            dataToSend = string.Format("{0};{1};{2}", encounterEmpire.ID, encounterEmpire.WhoAmI, choosenFleetSorting.Name);

                                            // The choice goes from this side's empire index to the
                                            // opposing empire's index, sent through the mailbox of
                                            // the controller that owns this side.
                                            encounterEmpire.Actors[encounterEmpire.WhoAmI].Empire.Player.PlayerController.Mailbox.Send(new Mail(myIndex, otherIndex, "Encounter.FleetSortingChoice", dataToSend));
                                        }
                                    }
                                }
                                break;

                            // Encounter updates change no orders; they only feed battle statistics
                            // to the ship design layer.
                            case "Encounter.Update":
                                // handle data to help us in our decision
                                ProcessEncounterUpdateMessage(mail);
                                break;

                            // Chooses the battle card and targeting card for one phase of an
                            // encounter, using the same battle-layer lookup as the encounter
                            // start.
                            case "Encounter.AskBattleAction":
                                if (null != Player.Empire)
                                {
                                    AILayer_Battle battle = null;
                                    // Get top level layer AILayer_Battle
                                    if (ai is AI_Master)
                                    {
                                        AI_Master aIM = ai as AI_Master;
                                        battle = aIM.AILayer_Battle;
                                    }
                                    else if (ai is AI_Pirate)
                                    {
                                        AI_Pirate aIP = ai as AI_Pirate;
                                        battle = aIP.AILayer_Battle;
                                    }

                                    if (battle != null)
                                    {
                                        // The body is "encounterUID;phaseIndex;side", and here the
                                        // side comes from the mail instead of being worked out
                                        // from the encounter's actors.
                                        string[] interactionValues = mail.Body.Split(';');
                                        Diagnostics.Assert(interactionValues.Length == 3);
                                        int senderEmpireIndex = mail.From;
                                        Empire senderEmpire = Player.Empire.Galaxy.Empires[senderEmpireIndex];
                                        Diagnostics.Assert(null != senderEmpire);
                                        string encounterUIDstring = interactionValues[0];
                                        // The phase index selects an entry of the battle sequence
                                        // directly, so a value outside the list throws.
                                        int battlePhaseIndex = int.Parse(interactionValues[1]);
                                        int whoAmI = int.Parse(interactionValues[2]);
                                        // The same decimal-then-hexadecimal parse as for the
                                        // encounter start; the encounter is again found by the raw
                                        // string.
                                        int encounterUID = 0;
                                        try
                                        {
                                            if (!int.TryParse(encounterUIDstring, out encounterUID))
                                                encounterUID = Convert.ToInt32(encounterUIDstring, 16);
                                        }
                                        catch {}
                                        Encounter encounterEmpire = Player.Empire.DepartmentOfDefense.FindEncounterByID(encounterUIDstring);
                                        Diagnostics.Assert(null != encounterEmpire);
                                        Diagnostics.Assert(null != encounterEmpire.BattleManager);

                                        Fleet fleet = encounterEmpire.BattleManager.BattleSimulation.BattleSimulationFleets[whoAmI].Fleet;
                                        Fleet otherFleet = encounterEmpire.BattleManager.BattleSimulation.BattleSimulationFleets[whoAmI ^ 1].Fleet;
                                        // The context is rebuilt for each phase, with the current
                                        // phase included, before both card choices.
                                        BattlePhase currentBattlePhase = encounterEmpire.BattleManager.BattleSequence.BattlePhases[battlePhaseIndex];

                                        battle.ConstructBattleContext(fleet, otherFleet, currentBattlePhase, whoAmI);

                                        // The chosen card, even when null, is written into this
                                        // side's slot for the phase and marked as acknowledged.
                                        BattleCard battleCard = battle.ChooseBattleCard(fleet, currentBattlePhase, whoAmI, encounterUID);
                                        encounterEmpire.BattleManager.BattleSequence.BattlePhases[battlePhaseIndex].Interactions[whoAmI].BattleCard = battleCard;
                                        encounterEmpire.BattleManager.BattleSequence.BattlePhases[battlePhaseIndex].Interactions[whoAmI].BattleCardAcknowledged = true;

                                        // The reply is "uid;phaseIndex;cardName;side"; for example
                                        // phase 2, card "X" and side 1 give "uid;2;X;1". With no
                                        // card the name field is left empty, but the reply is
                                        // still sent.
                                        string dataString = string.Empty;
                                        if (null != battleCard)
                                        {
                                            dataString = string.Format("{0};{1};{2};{3}",
                                                encounterUIDstring,
                                                currentBattlePhase.Index,
                                                battleCard.Name,
                                                whoAmI);
                                        }
                                        else
                                        {
                                            dataString = string.Format("{0};{1};{2};{3}",
                                                encounterUIDstring,
                                                currentBattlePhase.Index,
                                                string.Empty,
                                                whoAmI);
                                        }
                                        // The action choice is answered to the sender before the
                                        // targeting card is chosen.
                                        Mail answerEncounterPhase = new Mail(mail.To, mail.From, "Encounter.ActionChoice", dataString);
                                        this.Mailbox.Send(answerEncounterPhase);

                                        // Targeting is chosen for the same fleet, phase and side;
                                        // when it is null, only the action reply has been sent.
                                        FleetTargeting choosenFleetTargeting = battle.ChooseBattleTargetingCard(fleet, currentBattlePhase, whoAmI, encounterUID);

                                        if (null != choosenFleetTargeting)
                                        {
                                            // Targeting is stored and announced the same way as
                                            // fleet sorting, but per phase and under the
                                            // encounter's WhoAmI slot.
                                            encounterEmpire.BattleManager.BattleSequence.BattlePhases[battlePhaseIndex].FleetTargetings[encounterEmpire.WhoAmI] = choosenFleetTargeting;

                                            int otherActorWhoAmI = encounterEmpire.WhoAmI ^ 1;

                                            int myIndex = encounterEmpire.Actors[encounterEmpire.WhoAmI].Empire.Index;
                                            int otherIndex = encounterEmpire.Actors[otherActorWhoAmI].Empire.Index;

                                            Diagnostics.Assert(null != encounterEmpire.Actors[otherActorWhoAmI].Empire.Player.PlayerController);
                                            Diagnostics.Assert(myIndex != otherIndex);

                                            // The body is
                                            // "encounterID;phaseIndex;side;targetingName".
                                            dataString = string.Format("{0};{1};{2};{3}",
                                                encounterEmpire.ID,
                                                battlePhaseIndex,
                                                encounterEmpire.WhoAmI,
                                                choosenFleetTargeting.Name);

                                            encounterEmpire.Actors[encounterEmpire.WhoAmI].Empire.Player.PlayerController.Mailbox.Send(new Mail(myIndex, otherIndex, "Encounter.FleetTargetingChoice", dataString));
                                        }
                                    }
                                }
                                break;
                            // Replies to the asking empire with the list of terms the diplomacy
                            // minister allows for exchanges with it.
                            case "AskAllowedTerms":
                                {
                                    AI_Master aIM = ai as AI_Master;
                                    Diagnostics.Assert(null != aIM);
                                    IGameService gameService = _Services.GetService<IGameService>();
                                    Diagnostics.Assert(null != gameService);
                                    Empire emp = gameService.Game.Galaxy.Empires[mail.From];
                                    string msgContent = aIM.DiplomacyMinister.GetAllowedTermsForExchangeWith(emp);
                                    Mail response = new Mail(mail.To, mail.From, "AllowedTermsList", msgContent);
                                    this.Mailbox.Send(response);
                                }
                                break;
                            // The minister reads the whole request mail and returns the priced
                            // result, which is mailed back as "DealPriceResult".
                            case "AskComputeDealPrice":
                                {
                                    AI_Master aIM = ai as AI_Master;
                                    Diagnostics.Assert(null != aIM);
                                    IGameService gameService = _Services.GetService<IGameService>();
                                    Diagnostics.Assert(null != gameService);
                                    string computedPrices = aIM.DiplomacyMinister.AnswerToAskComputeDealPriceMessage(mail);
                                    Mail response = new Mail(mail.To, mail.From, "DealPriceResult", computedPrices);
                                    this.Mailbox.Send(response);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    break;
                }
            default:
                break;
        }
        // Calls its base event
        base.Mailbox_InboxCollectionChange(sender, e);
    }


    /// <summary>
    /// Processes AI of Empire and all its StarSystems
    /// </summary>
    protected override IEnumerator AiAsync()
    {
        // AI settings are refreshed first, so that every AI processed later in this turn reads the
        // current settings.
        if (ai != null && ai is AI_Master)
        {
            AI_Master master = ai as AI_Master;
            yield return master.RefreshAISettings();
        }

        // The base pass runs every star-system AI, so the systems act before the empire AI and the
        // general AI.
        yield return base.AiAsync();

        // Processes empire AI
        if (this.Player.Empire.EmpireAI != null)
        {
            // The empire AI gets its per-turn update before its processing coroutine runs to
            // completion.
            this.Player.Empire.EmpireAI.TurnUpdate();

            yield return this.Player.Empire.EmpireAI.ProcessAsync();
        }

        // Processes AI
        if (ai != null)
            yield return ai.ProcessAsync();
    }

    /// <summary>
    /// Processes AI of Empire and all its StarSystems
    /// </summary>
    protected override IEnumerator TickAsync()
    {
        // The base tick does nothing; the general AI ticks first, then the empire AI. The whole
        // coroutine is started by the base Update every tick interval.
        yield return base.TickAsync();
        // Process tick AI
        if (ai != null)
            yield return ai.Tick();

        // Processes empire AI
        if (this.Player.Empire.EmpireAI != null)
            yield return this.Player.Empire.EmpireAI.Tick();


        yield break;
    }
    #endregion


    #region Private Methods

    /// <summary>
    /// Only an AI_Empire can use these statistics, so pirates, which have no empire AI, ignore
    /// updates.
    /// </summary>
    void ProcessEncounterUpdateMessage(Mail mail)
    {
        if ( !(this.Player.Empire.EmpireAI is AI_Empire) )
            return;

        // The statistics are decoded for every update, but only the report phase is passed to the
        // ship design layer.
        BattleStatistics stat = BattleStatistics.Decode(this.Player.Empire, mail);

        //Analyse results
        if (stat.BattlePhaseName == "BattlePhase.Report")
        {
            AI_Empire aIEmpire = this.Player.Empire.EmpireAI as AI_Empire;
            if (aIEmpire != null)
            {
                aIEmpire.ShipDesignLayer.AnalyseEncounter(stat);
            }
        }
    }
    #endregion
}
