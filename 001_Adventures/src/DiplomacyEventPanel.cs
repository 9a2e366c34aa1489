/*
 * Shows diplomatic events, such as contract proposals, answers, breaks, expiries, cancellations,
 * alliance changes and war declarations, in an event panel and on their event icons. A message
 * body holds two sides separated by a newline. Each side is a ';'-separated list of terms written
 * as "TypeName,payload". Refresh first makes sure a treaty found on one side also appears on the
 * other, then fills the opponent and local-player term tables from the sides chosen for each
 * subject. For proposals it builds a localisation key from the AI contact's treaty, affinity and
 * attitude trend, and wires Accept and Refuse buttons. Those callbacks rewrite the same message as
 * an answer, send it back and remove the event.
 */
using Cyrotor;
using System;
using System.Collections.Generic;
using UnityEngine;

public class DiplomacyEventPanel : EventPanel
{
    public AGEcontrol EventDescription;
    public AGEcontrol PlayerTitle;
    public AGEcontrol PlayerTermTable;
    public AGEcontrolScrollView PlayerTermScrollView;
    public AGEcontrol OpponentTitle;
    public AGEcontrolScrollView OpponentTermScrollView;
    public AGEcontrol OpponentTermTable;
    public AGEcontrol AllianceMembersTable;
    public AGEcontrol AllianceChangesTable;
    public AGEcontrolButton RefuseButton;
    public AGEcontrolButton NewOfferButton;
    public AGEcontrolButton CounterButton;
    public AGEcontrolButton AcceptButton;
    public AGEcontrolButton LeaveAllianceButton;
    public Texture2D CaptionProposalTexture;
    public Texture2D CaptionAcceptTexture;
    public Texture2D CaptionRefuseTexture;
    public Transform TermSelectedPrefab;
    public Transform EventAllianceMemberLinePrefab;
    public Transform EventAllianceChangeLinePrefab;
    /// <summary>
    /// Scratch text for the icon tooltip; it is rebuilt on every ConfigureEventIcon call.
    /// </summary>
    private string line;
    /// <summary>
    /// The local player's empire, taken in Refresh and cleared on UnloadGame so no empire from a
    /// finished game is kept.
    /// </summary>
    private Empire currentEmpire;
    /// <summary>
    /// Built in Refresh as the opponent's colour key, then the faction name, then "#REVERT#". It is
    /// used in the panel title and the opponent table title.
    /// </summary>
    private string empireTitle = string.Empty;
    /// <summary>
    /// Substituted for $Player in the description. AI opponents get empireTitle, and human
    /// opponents get their coloured player name.
    /// </summary>
    private string leaderTitle = string.Empty;
    /// <summary>
    /// Hex colour keys produced by AGEutils.ColorToHexaKey and used as prefixes on displayed names.
    /// </summary>
    private string playerColor = string.Empty;
    private string empireColor = string.Empty;

    public override void Load()
    {
        base.Load();
        // Every subject here has a case in ConfigureEventIcon, and every subject except
        // Event.Alliance has a case in Refresh.
        this.EventTypes = new string[14]
        {
      "Event.ContractProposal",
      "Event.ContractAccepted",
      "Event.ContractRefused",
      "Event.ContractBroken",
      "Event.ContractBrokenReverse",
      "Event.ContractFinished",
      "Event.ContractFinishedReverse",
      "Event.ContractDisabled",
      "Event.ContractDisabledByContact",
      "Event.ContractDisabledReverse",
      "Event.ContractDisabledByContactReverse",
      "Event.Alliance",
      "Event.LeaveAlliance",
      "Event.DeclareWar"
        };
    }

    public override void UnloadGame()
    {
        base.UnloadGame();
        this.currentEmpire = (Empire)null;
    }

    public override bool ConfigureEventIcon(EventIcon eventIcon, Mail eventMessage)
    {
        if (!base.ConfigureEventIcon(eventIcon, eventMessage))
            return false;
        // Shared state is reset first, so the dismiss button and the caption show only where a
        // case turns them on. Proposal and Alliance leave the dismiss button hidden. Refresh hides
        // the dismiss button again before setting its own visibility.
        this.line = string.Empty;
        this.dismissButton.Visible = false;
        eventIcon.CaptionIcon.Visible = false;
        eventIcon.CaptionGroup.Visible = false;
        PlayerController playerController = eventMessage.Sender as PlayerController;
        // The tooltip below reads the sender's player and empire.
        Diagnostics.Assert(playerController != null);
        // Accepted uses the accept texture and Refused the refuse texture; every other subject
        // uses the proposal texture. A subject without a case leaves line empty, which gives an
        // empty tooltip.
        switch (eventIcon.Message.Subject)
        {
            case "Event.ContractProposal":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealOfferTitle", out this.line);
                eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(this.CaptionProposalTexture.name);
                eventIcon.CaptionIcon.Visible = true;
                eventIcon.CaptionGroup.Visible = true;
                break;
            case "Event.ContractAccepted":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealAcceptedTitle", out this.line);
                this.dismissButton.Visible = true;
                eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(this.CaptionAcceptTexture.name);
                eventIcon.CaptionIcon.Visible = true;
                eventIcon.CaptionGroup.Visible = true;
                break;
            case "Event.ContractRefused":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealRejectedTitle", out this.line);
                this.dismissButton.Visible = true;
                eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(this.CaptionRefuseTexture.name);
                eventIcon.CaptionIcon.Visible = true;
                eventIcon.CaptionGroup.Visible = true;
                break;
            case "Event.ContractBroken":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealBrokenTitle", out this.line);
                this.dismissButton.Visible = true;
                eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(this.CaptionProposalTexture.name);
                eventIcon.CaptionIcon.Visible = true;
                eventIcon.CaptionGroup.Visible = true;
                break;
            case "Event.ContractBrokenReverse":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealBrokenTitle", out this.line);
                this.dismissButton.Visible = true;
                eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(this.CaptionProposalTexture.name);
                eventIcon.CaptionIcon.Visible = true;
                eventIcon.CaptionGroup.Visible = true;
                break;
            case "Event.ContractFinished":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealFinishedTitle", out this.line);
                this.dismissButton.Visible = true;
                eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(this.CaptionProposalTexture.name);
                eventIcon.CaptionIcon.Visible = true;
                eventIcon.CaptionGroup.Visible = true;
                break;
            case "Event.ContractFinishedReverse":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealFinishedTitle", out this.line);
                this.dismissButton.Visible = true;
                eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(this.CaptionProposalTexture.name);
                eventIcon.CaptionIcon.Visible = true;
                eventIcon.CaptionGroup.Visible = true;
                break;
            case "Event.ContractDisabled":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealCanceledTitle", out this.line);
                this.dismissButton.Visible = true;
                eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(this.CaptionProposalTexture.name);
                eventIcon.CaptionIcon.Visible = true;
                eventIcon.CaptionGroup.Visible = true;
                break;
            case "Event.ContractDisabledByContact":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealCanceledByContactTitle", out this.line);
                this.dismissButton.Visible = true;
                eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(this.CaptionProposalTexture.name);
                eventIcon.CaptionIcon.Visible = true;
                eventIcon.CaptionGroup.Visible = true;
                break;
            case "Event.ContractDisabledReverse":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealCanceledTitle", out this.line);
                this.dismissButton.Visible = true;
                eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(this.CaptionProposalTexture.name);
                eventIcon.CaptionIcon.Visible = true;
                eventIcon.CaptionGroup.Visible = true;
                break;
            case "Event.ContractDisabledByContactReverse":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealCanceledByContactTitle", out this.line);
                this.dismissButton.Visible = true;
                eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(this.CaptionProposalTexture.name);
                eventIcon.CaptionIcon.Visible = true;
                eventIcon.CaptionGroup.Visible = true;
                break;
            case "Event.DeclareWar":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealWarDeclaredTitle", out this.line);
                this.dismissButton.Visible = true;
                eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(this.CaptionProposalTexture.name);
                eventIcon.CaptionIcon.Visible = true;
                eventIcon.CaptionGroup.Visible = true;
                break;
            case "Event.LeaveAlliance":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealAllianceLeftTitle", out this.line);
                this.dismissButton.Visible = true;
                eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(this.CaptionProposalTexture.name);
                eventIcon.CaptionIcon.Visible = true;
                eventIcon.CaptionGroup.Visible = true;
                break;
            case "Event.Alliance":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticAllianceTitle", out this.line);
                eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(this.CaptionProposalTexture.name);
                eventIcon.CaptionIcon.Visible = true;
                eventIcon.CaptionGroup.Visible = true;
                break;
        }
        AGEutils.ColorToHexaKey(playerController.Player.Empire.Color, out this.empireColor);
        // Any $Player in the localised title becomes the sender's empire name, as GuiHelpers
        // builds it from the player and faction.
        this.line = this.line.Replace("$Player", GuiHelpers.GetEmpireName(playerController.Player, playerController.Player.Faction));
        eventIcon.ConfigureTooltip(this.line);
        return true;
    }

    public override void Refresh()
    {
        base.Refresh();
        // Everything starts hidden, so each subject shows only its own parts. If the sender is not
        // a PlayerController, the method returns below and the panel stays blank.
        this.PlayerTitle.Visible = false;
        this.PlayerTermTable.Visible = false;
        this.OpponentTitle.Visible = false;
        this.OpponentTermTable.Visible = false;
        this.AllianceMembersTable.Visible = false;
        this.AllianceChangesTable.Visible = false;
        this.dismissButton.Visible = false;
        this.RefuseButton.Visible = false;
        this.NewOfferButton.Visible = false;
        this.CounterButton.Visible = false;
        this.AcceptButton.Visible = false;
        this.LeaveAllianceButton.Visible = false;
        Diagnostics.Assert((UnityEngine.Object)null != (UnityEngine.Object)this.CurrentEvent);
        Diagnostics.Assert(null != this.CurrentEvent.Message);
        PlayerController playerController = this.CurrentEvent.Message.Sender as PlayerController;
        if (playerController == null)
            return;
        // This is the "player" side of the panel. The sender's empire is the opponent side.
        this.currentEmpire = _Services.GetService<ISessionService>().LocalPlayer.Empire;
        Empire empire = playerController.Player.Empire;
        AGEcontrol.Localiser.LocalizeString("%EventDiplomacyTitle", out this.PanelTitle.Text);
        AGEutils.ColorToHexaKey(empire.Color, out this.empireColor);
        AGEutils.ColorToHexaKey(this.currentEmpire.Color, out this.playerColor);
        // Editable factions show their localised name directly. Other factions take the title from
        // the faction datatable, looked up by faction name, and fall back to LocalizedName when
        // the lookup fails.
        if (empire.Player.Faction.Editable)
            this.empireTitle = this.empireColor + empire.Player.Faction.LocalizedName;
        else
        {
            Faction faction = null;
            if (_Datatables.GetDatatable<IFactionDatatable>().TryGetValue((string)empire.Player.Faction.Name, out faction))
                this.empireTitle = this.empireColor + AGEcontrol.Localiser.LocalizeString(faction._GuiDatatableElement.Title);
            else
                this.empireTitle = this.empireColor + empire.Player.Faction.LocalizedName;
        }
        this.empireTitle += "#REVERT#";
        // For an AI the title already ends in "#REVERT#". For a human the coloured name gets
        // "#REVERT#" when $Player is replaced below.
        this.leaderTitle = playerController.Player.Empire.EmpirePlayerType == Empire.PlayerType.AI ? this.empireTitle : this.empireColor + playerController.Player.Name;
        this.PanelTitle.Text = this.PanelTitle.Text.Replace("$Empire", this.empireTitle);
        this.PlayerTitle.Visible = true;
        this.PlayerTitle.Text = this.playerColor + AGEcontrol.Localiser.LocalizeString("%DiplomacyPlayerEmpire");
        this.OpponentTitle.Text = this.empireTitle;
        this.OpponentTitle.Visible = true;
        // DuplicateDiplomaticTerm asserts that this split yields exactly two sides. Which side
        // feeds which table depends on the subject.
        string[] sideBodies = this.CurrentEvent.Message.Body.Split('\n');
        // This runs before the switch, so both GetInvolvedTreaty and the term tables see a treaty
        // mirrored onto both sides.
        this.DuplicateDiplomaticTerm(sideBodies);
        // On a proposal, side 0 goes to the opponent and side 1 to the player. Answers arrive with
        // From and To swapped over the same body, so Accepted and Refused swap the sides. Each
        // "Reverse" subject uses the opposite mapping to its base subject.
        switch (this.CurrentEvent.Message.Subject)
        {
            case "Event.ContractProposal":
                // Side 0 is searched first. The first treaty found there wins, and side 1 is
                // searched only when side 0 has none.
                Term involvedTreaty = this.GetInvolvedTreaty(sideBodies[0]) ?? this.GetInvolvedTreaty(sideBodies[1]);
                this.EventDescription.Text = AGEcontrol.Localiser.LocalizeString(this.BuildContractProposalDescription(this.currentEmpire, empire, involvedTreaty));
                this.AddTermsAsNeeded(this.OpponentTermTable, sideBodies[0], empire);
                this.AddTermsAsNeeded(this.PlayerTermTable, sideBodies[1], this.currentEmpire);
                this.RefuseButton.Visible = true;
                // The buttons call back by method name, with this panel's game object as receiver.
                this.RefuseButton.OnActivateMethod = "OnRefuseCB";
                this.RefuseButton.OnActivateObject = this.gameObject;
                this.AcceptButton.Visible = true;
                this.AcceptButton.OnActivateMethod = "OnAcceptCB";
                this.AcceptButton.OnActivateObject = this.gameObject;
                break;
            case "Event.ContractAccepted":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealAcceptedTitle", out this.EventDescription.Text);
                this.AddTermsAsNeeded(this.OpponentTermTable, sideBodies[1], empire);
                this.AddTermsAsNeeded(this.PlayerTermTable, sideBodies[0], this.currentEmpire);
                this.dismissButton.Visible = true;
                break;
            case "Event.ContractRefused":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealRejectedTitle", out this.EventDescription.Text);
                this.AddTermsAsNeeded(this.OpponentTermTable, sideBodies[1], empire);
                this.AddTermsAsNeeded(this.PlayerTermTable, sideBodies[0], this.currentEmpire);
                this.dismissButton.Visible = true;
                break;
            case "Event.ContractBroken":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealBrokenTitle", out this.EventDescription.Text);
                this.AddTermsAsNeeded(this.OpponentTermTable, sideBodies[0], empire);
                this.AddTermsAsNeeded(this.PlayerTermTable, sideBodies[1], this.currentEmpire);
                this.dismissButton.Visible = true;
                break;
            case "Event.ContractBrokenReverse":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealBrokenTitle", out this.EventDescription.Text);
                this.AddTermsAsNeeded(this.OpponentTermTable, sideBodies[1], empire);
                this.AddTermsAsNeeded(this.PlayerTermTable, sideBodies[0], this.currentEmpire);
                this.dismissButton.Visible = true;
                break;
            case "Event.ContractFinished":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealFinishedDescription", out this.EventDescription.Text);
                this.AddTermsAsNeeded(this.OpponentTermTable, sideBodies[1], empire);
                this.AddTermsAsNeeded(this.PlayerTermTable, sideBodies[0], this.currentEmpire);
                this.dismissButton.Visible = true;
                break;
            case "Event.ContractFinishedReverse":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealFinishedDescription", out this.EventDescription.Text);
                this.AddTermsAsNeeded(this.OpponentTermTable, sideBodies[0], empire);
                this.AddTermsAsNeeded(this.PlayerTermTable, sideBodies[1], this.currentEmpire);
                this.dismissButton.Visible = true;
                break;
            case "Event.ContractDisabled":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealCanceledDescription", out this.EventDescription.Text);
                this.AddTermsAsNeeded(this.OpponentTermTable, sideBodies[1], empire);
                this.AddTermsAsNeeded(this.PlayerTermTable, sideBodies[0], this.currentEmpire);
                this.dismissButton.Visible = true;
                break;
            case "Event.ContractDisabledByContact":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealCanceledByContactDescription", out this.EventDescription.Text);
                this.AddTermsAsNeeded(this.OpponentTermTable, sideBodies[0], empire);
                this.AddTermsAsNeeded(this.PlayerTermTable, sideBodies[1], this.currentEmpire);
                this.dismissButton.Visible = true;
                break;
            case "Event.ContractDisabledReverse":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealCanceledDescription", out this.EventDescription.Text);
                this.AddTermsAsNeeded(this.OpponentTermTable, sideBodies[0], empire);
                this.AddTermsAsNeeded(this.PlayerTermTable, sideBodies[1], this.currentEmpire);
                this.dismissButton.Visible = true;
                break;
            case "Event.ContractDisabledByContactReverse":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealCanceledByContactDescription", out this.EventDescription.Text);
                this.AddTermsAsNeeded(this.OpponentTermTable, sideBodies[1], empire);
                this.AddTermsAsNeeded(this.PlayerTermTable, sideBodies[0], this.currentEmpire);
                this.dismissButton.Visible = true;
                break;
            case "Event.DeclareWar":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealWarDeclaredTitle", out this.EventDescription.Text);
                this.AddTermsAsNeeded(this.OpponentTermTable, sideBodies[1], empire);
                this.AddTermsAsNeeded(this.PlayerTermTable, sideBodies[0], this.currentEmpire);
                this.dismissButton.Visible = true;
                break;
            case "Event.LeaveAlliance":
                AGEcontrol.Localiser.LocalizeString("%DiplomaticDealAllianceLeftTitle", out this.EventDescription.Text);
                this.AddTermsAsNeeded(this.OpponentTermTable, sideBodies[1], empire);
                this.AddTermsAsNeeded(this.PlayerTermTable, sideBodies[0], this.currentEmpire);
                this.dismissButton.Visible = true;
                break;
        }
        AGEutils.ColorToHexaKey(empire.Color, out this.empireColor);
        // The "#REVERT#" added here follows the leader title inside the description.
        this.EventDescription.Text = this.EventDescription.Text.Replace("$Player", this.leaderTitle + "#REVERT#");
        this.OpponentTermTable.Visible = true;
        this.PlayerTermTable.Visible = true;
        // Both term lists are scrolled back to the top after their contents change.
        this.OpponentTermScrollView.ResetUp();
        this.PlayerTermScrollView.ResetUp();
    }

    /// <summary>
    /// Splits a side's stream on ';' and makes sure termsTable has at least one TermSelected child
    /// per entry. It then shows a freshly built term in each child that has a valid entry and hides
    /// every other child. The empire passed in is the owner of that side and is handed to each row.
    /// </summary>
    public void AddTermsAsNeeded(AGEcontrol termsTable, string termsStream, Empire empire)
    {
        string[] termEntries = termsStream.Split(';');
        // The table only grows, starting from its current child count, so rows from earlier
        // refreshes are reused.
        for (int index = termsTable.GetChildrenControls().Count; index < termEntries.Length; ++index)
        {
            Transform transform = UnityEngine.Object.Instantiate(this.TermSelectedPrefab) as Transform;
            transform.parent = termsTable.transform;
            transform.name = "TermSelected" + index;
            TermSelected component = transform.GetComponent<TermSelected>();
            component.Control.Init();
        }
        // Every child is visited, not only the new ones, so surplus rows from a longer earlier
        // stream are hidden.
        for (int index = 0; index < termsTable.GetChildrenControls().Count; ++index)
        {
            if (index < termEntries.Length)
            {
                string[] termFields = termEntries[index].Split(',');
                IDatatable<Term> datatable = _Datatables.GetDatatable<IDatatable<Term>>();
                // Field 0 is the datatable key. An unknown key hides the row.
                Term term = datatable.GetValue(termFields[0]);
                if (term != null && index < termEntries.Length && termFields.Length >= 1)
                {
                    TermSelected component = termsTable.GetChildrenControls()[index].GetComponent<TermSelected>();
                    component.Control.Visible = true;
                    component.Control.Position.width = termsTable.Position.width;
                    component.IncrementsVisible = false;
                    // Field 0 is also resolved as a type name and a new instance is created.
                    // Type.GetType with throwOnError set throws if the name does not resolve. The
                    // new instance borrows the datatable entry's GUI data so it displays like the
                    // table term.
                    Term newInstance = Activator.CreateInstance(Type.GetType(termFields[0], true)) as Term;
                    newInstance._GuiDatatableElement = term._GuiDatatableElement;
                    // These two term kinds get every field after the first, re-joined with commas,
                    // so "T,a,b" decodes "a,b". Every other term decodes field 1 only.
                    if (newInstance is ResourceTerm || newInstance is DustPerTurnTerm)
                    {
                        Diagnostics.Assert(termFields.Length >= 2);
                        string payload = string.Empty;
                        for (int fieldIndex = 1; fieldIndex < termFields.Length; ++fieldIndex)
                        {
                            payload += termFields[fieldIndex];
                            if (fieldIndex < termFields.Length - 1)
                                payload += ',';
                        }
                        newInstance.Decode(payload);
                    }
                    else
                        newInstance.Decode(termFields[1]);
                    component.SetContent(newInstance, null, string.Empty, empire);
                }
                else
                    termsTable.GetChildrenControls()[index].Visible = false;
            }
            else
                termsTable.GetChildrenControls()[index].Visible = false;
        }
    }

    /// <summary>
    /// Turns the received proposal into an acceptance. The subject changes, To becomes the original
    /// sender and From becomes the local empire's index, and the same Mail object is sent with its
    /// body unchanged. The fields must be rewritten before Send. The event's game object is then
    /// passed to EventManagementPanel's icon-click handler, and callbackClient is told the event
    /// was removed.
    /// </summary>
    public void OnAcceptCB(GameObject obj)
    {
        ISessionService service = _Services.GetService<ISessionService>();
        this.CurrentEvent.Message.Subject = "Event.ContractAccepted";
        this.CurrentEvent.Message.To = this.CurrentEvent.Message.From;
        this.CurrentEvent.Message.From = service.LocalPlayer.Empire.Index;
        service.LocalPlayer.PlayerController.Mailbox.Send(this.CurrentEvent.Message);
        EventManagementPanel.Instance.OnEventIconClick(this.CurrentEvent.gameObject);
        this.callbackClient.SendMessage("OnEventRemoved", this.CurrentEvent);
    }

    /// <summary>
    /// Same flow as OnAcceptCB, except the subject becomes Event.ContractRefused.
    /// </summary>
    public void OnRefuseCB(GameObject obj)
    {
        ISessionService service = _Services.GetService<ISessionService>();
        this.CurrentEvent.Message.Subject = "Event.ContractRefused";
        this.CurrentEvent.Message.To = this.CurrentEvent.Message.From;
        this.CurrentEvent.Message.From = service.LocalPlayer.Empire.Index;
        service.LocalPlayer.PlayerController.Mailbox.Send(this.CurrentEvent.Message);
        EventManagementPanel.Instance.OnEventIconClick(this.CurrentEvent.gameObject);
        this.callbackClient.SendMessage("OnEventRemoved", this.CurrentEvent);
    }

    /// <summary>
    /// Returns the datatable Term for the first non-empty entry whose field 0 has category
    /// "Treaty". It returns null for a null or empty stream, when the Term datatable is missing, or
    /// when no entry is a treaty. The entry itself is returned, not a decoded instance.
    /// </summary>
    private Term GetInvolvedTreaty(string termsStream)
    {
        if (string.IsNullOrEmpty(termsStream))
            return null;
        string[] termEntries = termsStream.Split(';');
        IDatatable<Term> datatable = _Datatables.GetDatatable<IDatatable<Term>>();
        if (datatable == null)
            return null;
        for (int index = 0; index < termEntries.Length; ++index)
        {
            if (!string.IsNullOrEmpty(termEntries[index]))
            {
                string[] termFields = termEntries[index].Split(',');
                if (termFields.Length > 0)
                {
                    Term term = datatable.GetValue(termFields[0]);
                    if (term.Category == (StaticString)"Treaty")
                        return term;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Builds a localisation key from "%DiplomaticAnswersAIOffering", then the treaty name or
    /// "OtherTerm", then the contact's AffinityMapping descriptor name with "AffinityMapping"
    /// stripped, then the attitude trend. A treaty "T" with descriptor "AffinityMappingX" gives
    /// "%DiplomaticAnswersAIOfferingTX" followed by the trend. A missing empire, or a contact
    /// without EmpireAI, falls back to the plain offer title.
    /// </summary>
    private string BuildContractProposalDescription(Empire currentEmpire, Empire contact, Term treaty)
    {
        string key = "%DiplomaticAnswersAIOffering";
        if (currentEmpire == null)
            return "%DiplomaticDealOfferTitle";
        if (contact == null || contact.EmpireAI == null)
            return "%DiplomaticDealOfferTitle";
        if (treaty != null)
            key += treaty.Name;
        else
            key += "OtherTerm";
        string descriptorNameFromType = contact.SimulationObject.GetDescriptorNameFromType("AffinityMapping");
        string affinitySuffix = descriptorNameFromType.Replace("AffinityMapping", string.Empty);
        string keyWithAffinity = key + affinitySuffix;
        // The trend stays AttitudeTrendStable when the AI is not an AI_Empire or holds no attitude
        // toward the local empire.
        StaticString attitudeTrend = Attitude.AttitudeTrendStable;
        AI_Empire empireAi = contact.EmpireAI as AI_Empire;
        if (empireAi != null)
        {
            Attitude empireAttitude = empireAi.AttitudeLayer.GetEmpireAttitude(currentEmpire);
            if (empireAttitude != null)
                attitudeTrend = empireAttitude.GetEmpireAttitudeRealTrendState();
        }
        return keyWithAffinity + (string)attitudeTrend;
    }

    /// <summary>
    /// Mirrors treaties in both directions: side 0's treaty goes into side 1, then side 1's into
    /// side 0. The array elements are passed by ref, so the caller's sideBodies sees the rewritten
    /// strings.
    /// </summary>
    private void DuplicateDiplomaticTerm(string[] sideBodies)
    {
        Diagnostics.Assert(sideBodies != null);
        Diagnostics.Assert(sideBodies.Length == 2);
        this.Duplicate(ref sideBodies[0], ref sideBodies[1]);
        this.Duplicate(ref sideBodies[1], ref sideBodies[0]);
    }

    /// <summary>
    /// Scans firstBody for an entry in which any field names a Treaty term. If secondBody does not
    /// already contain that entry's text, the entry is prepended to secondBody and firstBody is
    /// rebuilt with the treaty first. It then returns, so at most one treaty moves per call. For
    /// example, first "A,1;T,2" and second "B,3" become "T,2;A,1" and "T,2;B,3".
    /// </summary>
    private void Duplicate(ref string firstBody, ref string secondBody)
    {
        IDatatable<Term> datatable = _Datatables.GetDatatable<IDatatable<Term>>();
        Diagnostics.Assert(datatable != null);
        string treatyToken = string.Empty;
        string[] termEntries = firstBody.Split(';');
        if (termEntries == null)
            return;
        for (int entryIndex = 0; entryIndex < termEntries.Length; ++entryIndex)
        {
            string[] termFields = termEntries[entryIndex].Split(',');
            if (termFields != null)
            {
                for (int fieldIndex = 0; fieldIndex < termFields.Length; ++fieldIndex)
                {
                    Term term = datatable.GetValue(termFields[fieldIndex]);
                    if (term != null && term.Category == (StaticString)"Treaty")
                    {
                        treatyToken = termEntries[entryIndex];
                        // This is a substring test, so an entry found anywhere in secondBody
                        // counts as already present, and the scan continues to later entries.
                        if (!secondBody.Contains(treatyToken))
                        {
                            secondBody = secondBody.Insert(0, treatyToken + ';');
                            string rebuiltBody = treatyToken + ';';
                            for (int otherIndex = 0; otherIndex < termEntries.Length; ++otherIndex)
                            {
                                // Entries whose text equals the treaty token are skipped, so an
                                // exact duplicate of it is dropped while rebuilding.
                                if (treatyToken != termEntries[otherIndex])
                                    rebuiltBody = rebuiltBody + termEntries[otherIndex] + ';';
                            }
                            // Removes the trailing ';' left after the last appended entry.
                            rebuiltBody = rebuiltBody.Remove(rebuiltBody.Length - 1);
                            firstBody = rebuiltBody;
                            return;
                        }
                    }
                }
            }
        }
    }
}
