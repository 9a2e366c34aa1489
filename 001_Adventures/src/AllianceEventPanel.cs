/*
 * Shows alliance-related events in one panel: a treaty request raised through an alliance, the
 * response to such a request, and a summary of the player's diplomatic statuses with other
 * empires. Load registers the three message subjects the panel handles. Refresh reads the current
 * message, fills a localized description by replacing $-placeholders with colored empire names and
 * status titles, chooses which buttons and tables appear, and then resizes the panel from the
 * visible sections. Refresh also stores the requested treaty index, which the Accept and Refuse
 * callbacks later send as an order before dismissing. Table rows are child controls reused by
 * position, created from prefabs only when more are needed and hidden when left unused.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using UnityEngine;

public class AllianceEventPanel : EventPanel
{
	#region Components
	public AGEcontrol EventPanelControl = null;

	public AGEcontrol ButtonContainer = null;
	#endregion

	#region Diplomatic status
	public AGEcontrol AllianceEventDescriptionBackdrop = null;
	public AGEcontrol AllianceEventDescription = null;

	public AGEcontrol DiplomaticStatusComparisonContainer = null;
	public AGEcontrol ComparisonContactedLabel = null;
	public AGEcontrol ComparisonPlayerLabel = null;
	public AGEcontrol DiplomaticStatusComparisonTable = null;

	public AGEcontrol DiplomaticStatusSummaryContainer = null;
	public AGEcontrol SummaryPlayerLabel = null;
	public AGEcontrol DiplomaticStatusSummaryTable = null;
	#endregion

	#region Gui bindings
	public AGEcontrolButton AcceptButton;
	public AGEcontrolButton RefuseButton;
	public AGEcontrolButton DismissButton;
    #endregion

    #region Color Texture
    public Texture2D CaptionRequestTexture = null;
    public Texture2D CaptionAcceptTexture = null;
    public Texture2D CaptionRefuseTexture = null; 
    public Texture2D CaptionSummaryTexture = null;
    #endregion

    #region Gui Prefabs
    public Transform DiplomaticStatusComparisonPrefab = null;
    public Transform DiplomaticStatusSummaryPrefab = null;
    #endregion

    #region Gui Layout controller
    public int Margin = 4;
    public int ExternalMargin = 8;
    #endregion

    /// <summary>
    /// Index of the treaty request shown by the last Refresh, or -1. It is set from the message
    /// body only for a new request, and the Accept and Refuse callbacks send an order only when it
    /// is not -1.
    /// </summary>
    private int requestedTreatyIndex = -1;

    public override void Load()
	{
		base.Load();

		// The summary subject is a literal string rather than a MessageDatatableElement constant,
		// so Refresh and ConfigureEventIcon must match it with exactly the same literal.
		EventTypes = new string[] { MessageDatatableElement.MessageTypeEventNewAllianceTreatyRequested,
                                    MessageDatatableElement.MessageTypeEventAllianceRequestedTreatyResponse, 
                                    "Event.AllianceStatusSummary"};
	}

	public override void Refresh()
	{
		Diagnostics.Assert(null != CurrentEvent);
		Diagnostics.Assert(null != CurrentEvent.Message);

		IGameService gameServices = _Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameServices);

        Empire playerEmpire = null;
        // Message.To is used as an index into the galaxy's empire array; a value outside
        // 0..Length-1 leaves playerEmpire null.
        if (-1 < CurrentEvent.Message.To && CurrentEvent.Message.To < gameServices.Game.Galaxy.Empires.Length)
        {
            playerEmpire = gameServices.Game.Galaxy.Empires[CurrentEvent.Message.To];
        }

        // Reset on every refresh so that a response or summary event shown after a request cannot
        // make Accept or Refuse resolve the earlier treaty.
        requestedTreatyIndex = -1;

        // Both tables start hidden and each case turns on only the one it uses; the height
        // calculation at the end reads these flags.
        DiplomaticStatusComparisonContainer.Visible = false;
        DiplomaticStatusSummaryContainer.Visible = false;

        // Re-enabled on every refresh because the prerequisite branch below disables them, and
        // that state would otherwise carry over to the next event.
        AcceptButton.Enable = true;
        RefuseButton.Enable = true;
        
        switch (CurrentEvent.Message.Subject)
        {
            case MessageDatatableElement.MessageTypeEventNewAllianceTreatyRequested:
                {
                    // For a new request the body holds only the treaty index. For example, a body
                    // of "3" looks up the player's requested treaty at index 3.
                    requestedTreatyIndex = int.Parse(CurrentEvent.Message.Body);
                    DepartmentOfForeignAffairs.AllianceRequestedTreaty requestedTreaty = playerEmpire.DepartmentOfForeignAffairs.GetAllianceRequestedTreatyByIndex(requestedTreatyIndex);
                    // If no treaty exists at that index, the title and description keep their
                    // previous text and only the reset visibility above applies.
                    if (null != requestedTreaty)
                    {
                        PanelTitle.Text = AGEcontrol.Localiser.LocalizeString("%AllianceEventNewRequestTitle");

                        string playerColorText;
                        AGEutils.ColorToHexaKey(requestedTreaty.GetTreatyInstigatorEmpire().Color, out playerColorText);
                        // Empire names are upper-cased and wrapped in the empire's color key,
                        // closed by #REVERT#, so they can be dropped into the localized text as
                        // colored spans.
                        string instigatorEmpireName = playerColorText + GuiHelpers.GetEmpireName(requestedTreaty.GetTreatyInstigatorEmpire().Player, requestedTreaty.GetTreatyInstigatorEmpire().Player.Faction).ToUpper() + "#REVERT#";
                        AGEutils.ColorToHexaKey(requestedTreaty.GetTreatyContactedEmpire().Color, out playerColorText);
                        string contactedEmpireName = playerColorText + GuiHelpers.GetEmpireName(requestedTreaty.GetTreatyContactedEmpire().Player, requestedTreaty.GetTreatyContactedEmpire().Player.Faction).ToUpper() + "#REVERT#";

                        // The localization key is built in parts: %AllianceEventRequest, then
                        // FromAlly or FromOther, then a suffix chosen by the treaty's state. For
                        // example, an enabled request whose instigator is the concerned alliance
                        // member uses %AllianceEventRequestFromAllyDescription.
                        string description = "%AllianceEventRequest";
                        if (requestedTreaty.ConcernedAllianceMember == requestedTreaty.TreatyInstigator)
                        {
                            description += "FromAlly";
                        }
                        else
                        {
                            description += "FromOther";
                        }

                        // An enabled request lets the player accept or refuse, and the comparison
                        // table shows what would change.
                        if (requestedTreaty.IsEnabled)
                        {
                            AllianceEventDescription.Text = AGEcontrol.Localiser.LocalizeString(description + "Description");

                            DiplomaticStatusComparisonContainer.Visible = true;

                            AcceptButton.Visible = true;
                            RefuseButton.Visible = true;
                            DismissButton.Visible = false;
                        }
                        else if (requestedTreaty.DisabledTags.Contains(DepartmentOfForeignAffairs.AllianceRequestedTreaty.DisabledNotInAlliance))
                        {
                            // A request disabled because the alliance no longer holds can only be
                            // dismissed; $Ally names that former ally.
                            AllianceEventDescription.Text = AGEcontrol.Localiser.LocalizeString(description + "NotInAllianceDescription");

                            AcceptButton.Visible = false;
                            RefuseButton.Visible = false;
                            DismissButton.Visible = true;

                            // $Ally is whichever side of the treaty is the concerned alliance
                            // member.
                            string ally = (requestedTreaty.GetTreatyInstigatorEmpire() == requestedTreaty.ConcernedAllianceMember) ? instigatorEmpireName : contactedEmpireName;
                            AllianceEventDescription.Text = AllianceEventDescription.Text.Replace("$Ally", ally);
                        }
                        else
                        {
                            // The bad-status and prerequisite tags are tested one after the other.
                            // If both are set, the prerequisite branch runs last, so its text and
                            // button layout are what the player sees.
                            if (requestedTreaty.DisabledTags.Contains(DepartmentOfForeignAffairs.AllianceRequestedTreaty.DisabledBadCurrentStatus))
                            {
                                AllianceEventDescription.Text = AGEcontrol.Localiser.LocalizeString(description + "BadStatusDescription");

                                AcceptButton.Visible = false;
                                RefuseButton.Visible = false;
                                DismissButton.Visible = true;

                                // $ExternalEmpire is the side of the treaty that is not the
                                // concerned alliance member.
                                string contactedEmpire = (requestedTreaty.GetTreatyInstigatorEmpire() == requestedTreaty.ConcernedAllianceMember) ? contactedEmpireName : instigatorEmpireName;
                                AllianceEventDescription.Text = AllianceEventDescription.Text.Replace("$ExternalEmpire", contactedEmpire);
                            }

                            if (requestedTreaty.DisabledTags.Contains(DepartmentOfForeignAffairs.AllianceRequestedTreaty.DisabledHasPrerequisites))
                            {
                                // While prerequisite requests are pending, Accept and Refuse stay
                                // visible but disabled, and the comparison is still shown.
                                AllianceEventDescription.Text = AGEcontrol.Localiser.LocalizeString(description + "OtherRequestNeededDescription");

                                DiplomaticStatusComparisonContainer.Visible = true;

                                AcceptButton.Visible = true;
                                RefuseButton.Visible = true;

                                AcceptButton.Enable = false;
                                RefuseButton.Enable = false;

                                DismissButton.Visible = false;
                            }
                        }

                        // These replacements run after the branches so that every description
                        // variant gets $Instigator, $Status and $Contact filled; Replace leaves
                        // the text unchanged when a placeholder is absent.
                        AllianceEventDescription.Text = AllianceEventDescription.Text.Replace("$Instigator", instigatorEmpireName);

                        IDatatable<DiplomaticStatusDatatableElement> datatable = _Datatables.GetDatatable<IDatatable<DiplomaticStatusDatatableElement>>();
                        Diagnostics.Assert(datatable != null);
                        DiplomaticStatusDatatableElement dtElem = null;
                        // The status title comes localized from the diplomatic status datatable.
                        // If the name is not found there, the raw status name is shown, wrapped in
                        // the same #33CCFF# color tag.
                        if (datatable.TryGetValue((string)requestedTreaty.RequestedDiplomaticStatusName, out dtElem))
                        {
                            AllianceEventDescription.Text = AllianceEventDescription.Text.Replace("$Status", "#33CCFF#" + AGEcontrol.Localiser.LocalizeString(dtElem._GuiDatatableElement.Title) + "#REVERT#");
                        }
                        else
                        {
                            AllianceEventDescription.Text = AllianceEventDescription.Text.Replace("$Status", "#33CCFF#" + (string)requestedTreaty.RequestedDiplomaticStatusName + "#REVERT#");
                        }

                        AllianceEventDescription.Text = AllianceEventDescription.Text.Replace("$Contact", contactedEmpireName);
                        
                        // Only the enabled and prerequisite branches set this flag, so the
                        // comparison rows are built only when they will be displayed.
                        if (DiplomaticStatusComparisonContainer.Visible)
                        {
                            string playerColorTextOnly;
                            AGEutils.ColorToHexaKey(playerEmpire.Color, out playerColorTextOnly);
                            string playerText = playerColorTextOnly + AGEcontrol.Localiser.LocalizeString("%DiplomacyPlayerEmpire") + "#REVERT#";

                            string currentContactedEmpireName;
                            // The label names the treaty's external empire, reusing whichever
                            // colored name (instigator or contacted) that empire matches.
                            if (requestedTreaty.ExternalEmpire == requestedTreaty.TreatyInstigator)
                            {
                                currentContactedEmpireName = instigatorEmpireName;
                            }
                            else
                            {
                                currentContactedEmpireName = contactedEmpireName;
                            }

                            // TruncateString writes the fitted name straight into the label's Text
                            // through the ref argument, passing '.' as its character argument.
                            AGEutils.TruncateString(currentContactedEmpireName, ComparisonContactedLabel, ref ComparisonContactedLabel.Text, '.');
                            ComparisonPlayerLabel.Text = playerText;
                            ComparisonPlayerLabel.Visible = true;

                            // Builds the comparison rows for the player against the external
                            // empire, using the requested status.
                            RefreshDiplomaticStatusComparisons(playerEmpire, requestedTreaty.ExternalEmpire, requestedTreaty.RequestedDiplomaticStatusName);
                        }
                    }
                }
                break;

            case MessageDatatableElement.MessageTypeEventAllianceRequestedTreatyResponse:
                {
                    PanelTitle.Text = AGEcontrol.Localiser.LocalizeString("%AllianceEventRequestResponseTitle");

                    // A response body is a comma-separated list whose field positions are given by
                    // SerializationParameter, and its field count must equal
                    // SerializationParameter.Count.
                    string[] arguments = CurrentEvent.Message.Body.Split(new char[] { ',' });
                    Diagnostics.Assert(arguments.Length == (int) DepartmentOfForeignAffairs.AllianceRequestedTreaty.SerializationParameter.Count);

                    int instigatorEmpireIndex = int.Parse(arguments[(int)DepartmentOfForeignAffairs.AllianceRequestedTreaty.SerializationParameter.IndexInstigatorEmpire]);
                    Empire instigatorEmpire = gameServices.Game.Galaxy.Empires[instigatorEmpireIndex];
                    string playerColorText;
                    AGEutils.ColorToHexaKey(instigatorEmpire.Color, out playerColorText);
                    string instigatorEmpireName = playerColorText + GuiHelpers.GetEmpireName(instigatorEmpire.Player, instigatorEmpire.Player.Faction).ToUpper() + "#REVERT#";

		            int concernedEmpireIndex = int.Parse(arguments[(int)DepartmentOfForeignAffairs.AllianceRequestedTreaty.SerializationParameter.IndexContactedEmpire]);
		            Empire concernedEmpire = gameServices.Game.Galaxy.Empires[concernedEmpireIndex];
		            AGEutils.ColorToHexaKey(concernedEmpire.Color, out playerColorText);
		            string concernedEmpireName = playerColorText + GuiHelpers.GetEmpireName(concernedEmpire.Player, concernedEmpire.Player.Faction).ToUpper() + "#REVERT#";

                    string status = arguments[(int)DepartmentOfForeignAffairs.AllianceRequestedTreaty.SerializationParameter.AcceptedStatusName];
                    // bool.Parse accepts "True" or "False" in any letter case and throws on
                    // anything else.
                    bool accepted = bool.Parse(arguments[(int)DepartmentOfForeignAffairs.AllianceRequestedTreaty.SerializationParameter.IsAccepted]);

                    if (accepted)
                    {
                        AllianceEventDescription.Text = AGEcontrol.Localiser.LocalizeString("%AllianceRequestAcceptedDescription");
                    }
                    else
                    {
                        AllianceEventDescription.Text = AGEcontrol.Localiser.LocalizeString("%AllianceRequestRefusedDescription");
                    }

                    // In a response, $Ally is the instigator and $Contact is the contacted empire.
                    AllianceEventDescription.Text = AllianceEventDescription.Text.Replace("$Ally", instigatorEmpireName);

                    IDatatable<DiplomaticStatusDatatableElement> datatable = _Datatables.GetDatatable<IDatatable<DiplomaticStatusDatatableElement>>();
                    Diagnostics.Assert(datatable != null);
                    DiplomaticStatusDatatableElement dtElem = null;
                    if (datatable.TryGetValue(status, out dtElem))
                    {
                        AllianceEventDescription.Text = AllianceEventDescription.Text.Replace("$Status", "#33CCFF#" + AGEcontrol.Localiser.LocalizeString(dtElem._GuiDatatableElement.Title) + "#REVERT#");
                    }
                    else
                    {
                        AllianceEventDescription.Text = AllianceEventDescription.Text.Replace("$Status", "#33CCFF#" + status + "#REVERT#");
                    }

                    AllianceEventDescription.Text = AllianceEventDescription.Text.Replace("$Contact", concernedEmpireName);

                    // A response offers only Dismiss, so Accept and Refuse are hidden.
                    AcceptButton.Visible = false;
                    RefuseButton.Visible = false;
                    DismissButton.Visible = true;
                }
                break;

            case "Event.AllianceStatusSummary":
                {
                    PanelTitle.Text = AGEcontrol.Localiser.LocalizeString("%AllianceEventStatusSummaryTitle");

                    string playerColorText;
                    AGEutils.ColorToHexaKey(playerEmpire.Color, out playerColorText);
                    string playerText = playerColorText + AGEcontrol.Localiser.LocalizeString("%DiplomacyPlayerEmpire") + "#REVERT#";

                    AllianceEventDescription.Text = AGEcontrol.Localiser.LocalizeString("%AllianceStatusSummaryDescription");

                    SummaryPlayerLabel.Text = playerText;

                    // Rows are filled before the container is shown; the height calculation below
                    // counts this container only because it is now visible.
                    RefreshDiplomaticStatusSummary(playerEmpire);
                    DiplomaticStatusSummaryContainer.Visible = true;

                    AcceptButton.Visible = false;
                    RefuseButton.Visible = false;
                    DismissButton.Visible = true;
                }
                break;
            default:
                break;
        }

        // The panel height is the sum of the title, the description backdrop plus Margin, each
        // table container plus Margin (multiplied by 1 if visible, 0 if not), ExternalMargin and
        // the button row. For example, title 30, backdrop 80, Margin 4, comparison 120 visible,
        // summary hidden, ExternalMargin 8 and buttons 40 give 30 + 84 + 124 + 0 + 8 + 40 = 286.
        EventPanelControl.Position.height = PanelTitle.Position.height +
                                            (AllianceEventDescriptionBackdrop.Position.height + Margin) +
                                            ((DiplomaticStatusComparisonContainer.Position.height + Margin) * (DiplomaticStatusComparisonContainer.Visible ? 1 : 0)) +
                                            ((DiplomaticStatusSummaryContainer.Position.height + Margin) * (DiplomaticStatusSummaryContainer.Visible ? 1 : 0)) +
                                            ExternalMargin +
                                            ButtonContainer.Position.height;
	}

    /// <summary>
    /// Customizes the icon only when the base class accepts it, and returns the base result. The
    /// caption group and caption icon are shown, then the tooltip and caption texture are chosen by
    /// subject; for a response, the IsAccepted field in the body picks the accept or refuse
    /// texture.
    /// </summary>
    public override bool ConfigureEventIcon(EventIcon eventIcon, Mail eventMessage)
    {
        if(base.ConfigureEventIcon(eventIcon, eventMessage)) {
            eventIcon.CaptionGroup.Visible = true;
            eventIcon.CaptionIcon.Visible = true;

            switch (eventMessage.Subject)
            {
                case MessageDatatableElement.MessageTypeEventNewAllianceTreatyRequested:
                    eventIcon.ConfigureTooltip("%NewAllianceTreatyRequestedTitle");
                    // Caption textures are looked up in the dynamic texture manager by the name of
                    // the assigned Texture2D.
                    eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(CaptionRequestTexture.name);
                    break;

		        case MessageDatatableElement.MessageTypeEventAllianceRequestedTreatyResponse:
                    eventIcon.ConfigureTooltip("%AllianceRequestedTreatyResponseTitle");

                    string[] arguments = eventMessage.Body.Split(new char[] { ',' });
                    Diagnostics.Assert(arguments.Length == (int)DepartmentOfForeignAffairs.AllianceRequestedTreaty.SerializationParameter.Count);
                    bool accepted = bool.Parse(arguments[(int)DepartmentOfForeignAffairs.AllianceRequestedTreaty.SerializationParameter.IsAccepted]);

                    if (accepted)
                    {
                        eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(CaptionAcceptTexture.name);
                    }
                    else
                    {
                        eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(CaptionRefuseTexture.name);
                    }
                    break;

                case "Event.AllianceStatusSummary":
                    eventIcon.ConfigureTooltip("%AllianceStatusSummaryTitle");
                    eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(CaptionSummaryTexture.name);
                    break;

                default:
                    break;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Orders the stored treaty resolved as accepted through the local player's foreign affairs
    /// department, then dismisses. When the index is -1 it only dismisses.
    /// </summary>
    public void OnAcceptCB(GameObject obj)
    {
        ISessionService session = _Services.GetService<ISessionService>();
        if (requestedTreatyIndex != -1)
        {
            session.LocalPlayer.Empire.DepartmentOfForeignAffairs.OrderResolveAllianceRequestedTreaty(requestedTreatyIndex, true);
        }

        OnDismissCB(obj);
    }

    /// <summary>
    /// Orders the stored treaty resolved as refused, then dismisses. When the index is -1 it only
    /// dismisses.
    /// </summary>
    public void OnRefuseCB(GameObject obj)
    {
        ISessionService session = _Services.GetService<ISessionService>();
        if (requestedTreatyIndex != -1)
        {
            session.LocalPlayer.Empire.DepartmentOfForeignAffairs.OrderResolveAllianceRequestedTreaty(requestedTreatyIndex, false);
        }

        OnDismissCB(obj);
    }

    /// <summary>
    /// Fills the summary table with one row per entry in the player's StatusBetweenEmpires,
    /// skipping Pirate and Eliminated statuses. Rows are reused by position. A new row is
    /// instantiated from the prefab and parented to the table only when index reaches the current
    /// child count, so the pool grows but never shrinks.
    /// </summary>
    private void RefreshDiplomaticStatusSummary(Empire playerEmpire)
    {
        int index = 0;
        foreach (KeyValuePair<Empire, DiplomaticStatusDatatableElement> entry in playerEmpire.DepartmentOfForeignAffairs.StatusBetweenEmpires)
        {
            if (entry.Value.Name == DiplomaticStatusDatatableElement.Pirate ||
                entry.Value.Name == DiplomaticStatusDatatableElement.Eliminated)
            {
                continue;
            }

            DiplomaticStatusDatatableElement newEmpireStatus = entry.Value;

            // The lines after this block index the row at index straight away, so they rely on a
            // newly parented instance appearing in GetChildrenControls.
            if (index >= DiplomaticStatusSummaryTable.GetChildrenControls().Count)
            {
                Transform instance = (Transform)Instantiate(DiplomaticStatusSummaryPrefab);
                if (instance != null)
                {
                    instance.parent = DiplomaticStatusSummaryTable.transform;
                    instance.name = "DiplomaticStatusSummary" + DiplomaticStatusSummaryTable.GetChildrenControls().Count;
                    instance.GetComponent<AGEcontrol>().Init();
                }
            }
            DiplomaticStatusSummaryTable.GetChildrenControls()[index].GetComponent<AGEcontrol>().Visible = true;
            DiplomaticStatusSummaryTable.GetChildrenControls()[index].GetComponent<DiplomaticStatusSummaryLine>().SetContent(entry.Key, newEmpireStatus);
            index++;
        }

        // Continues from the first unused position and hides rows left over from an earlier,
        // longer refresh.
        for (; index < DiplomaticStatusSummaryTable.GetChildrenControls().Count; ++index)
        {
            DiplomaticStatusSummaryTable.GetChildrenControls()[index].GetComponent<AGEcontrol>().Visible = false;
        }
    }

    /// <summary>
    /// Builds rows of current versus resulting status, always starting with the contacted empire,
    /// whose row goes from the player's current status to the requested one. If the status name is
    /// not in the datatable, it returns before changing any row.
    /// </summary>
    private void RefreshDiplomaticStatusComparisons(Empire currentEmpire, Empire contactedEmpire, StaticString statusName)
    {
        int index = 0;

        IDatatable<DiplomaticStatusDatatableElement> datatable = _Datatables.GetDatatable<IDatatable<DiplomaticStatusDatatableElement>>();
        Diagnostics.Assert(datatable != null);

        DiplomaticStatusDatatableElement requestedStatus = null;
        if (!datatable.TryGetValue(statusName, out requestedStatus))
        {
            return;
        }

        DiplomaticStatusDatatableElement oldStatus = currentEmpire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(contactedEmpire);
        // index is passed by ref, so each call fills the next row and advances the shared
        // position.
        DisplayDiplomaticStatusComparison(contactedEmpire, oldStatus, requestedStatus, ref index);

        // Accepting an Alliance affects relations with third empires. Each other empire that is
        // not already at Pirate, Eliminated or Alliance status gets a row.
        if (statusName == DiplomaticStatusDatatableElement.Alliance)
        {
            for (int i = 0; i < currentEmpire.Galaxy.Empires.Length; i++)
            {
                // Skip self and targeted empires
                if (currentEmpire.Galaxy.Empires[i] == currentEmpire || currentEmpire.Galaxy.Empires[i] == contactedEmpire)
                {
                    continue;
                }

                DiplomaticStatusDatatableElement currentStatus = currentEmpire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(currentEmpire.Galaxy.Empires[i]);

                if (currentStatus.Name == DiplomaticStatusDatatableElement.Pirate ||
                    currentStatus.Name == DiplomaticStatusDatatableElement.Eliminated ||
                    currentStatus.Name == DiplomaticStatusDatatableElement.Alliance)
                {
                    continue;
                }

                // The new status is what CompareWorstStatus returns for the player's current
                // status and the contacted empire's status toward the same empire.
                DiplomaticStatusDatatableElement inheritedStatus = contactedEmpire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(currentEmpire.Galaxy.Empires[i]);
                DiplomaticStatusDatatableElement newStatus = currentStatus;
                if (currentStatus != null)
                {
                    newStatus = DiplomaticStatusDatatableElement.CompareWorstStatus(currentStatus.Name, inheritedStatus.Name);
                }

                DisplayDiplomaticStatusComparison(currentEmpire.Galaxy.Empires[i], currentStatus, newStatus, ref index);
            }
        }
        else
        {
            // For any other requested status, each ally of the contacted empire gets a row showing
            // a change to the requested status.
            List<Empire> allies = contactedEmpire.DepartmentOfForeignAffairs.GetAllied();

            for (int i = 0; i < allies.Count; i++)
            {
                DiplomaticStatusDatatableElement currentStatus = currentEmpire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(allies[i]);
                DisplayDiplomaticStatusComparison(allies[i], currentStatus, requestedStatus, ref index);
            }
        }

        // Hides rows beyond the ones filled by this refresh.
        for (; index < DiplomaticStatusComparisonTable.GetChildrenControls().Count; ++index)
        {
            DiplomaticStatusComparisonTable.GetChildrenControls()[index].GetComponent<AGEcontrol>().Visible = false;
        }
    }

    /// <summary>
    /// Fills the comparison row at the given position, instantiating one from the prefab when the
    /// table has too few, then advances the caller's index.
    /// </summary>
    private void DisplayDiplomaticStatusComparison(Empire empire, DiplomaticStatusDatatableElement oldStatus, DiplomaticStatusDatatableElement newStatus, ref int diplomaticStatusComparisonIndex)
    {
        if (diplomaticStatusComparisonIndex >= DiplomaticStatusComparisonTable.GetChildrenControls().Count)
        {
            Transform instance = (Transform)Instantiate(DiplomaticStatusComparisonPrefab);
            if (instance != null)
            {
                instance.parent = DiplomaticStatusComparisonTable.transform;
                instance.name = "DiplomaticStatusComparison" + DiplomaticStatusComparisonTable.GetChildrenControls().Count;
                instance.GetComponent<AGEcontrol>().Init();
            }
        }

        DiplomaticStatusComparisonTable.GetChildrenControls()[diplomaticStatusComparisonIndex].GetComponent<AGEcontrol>().Visible = true;
        DiplomaticStatusComparisonTable.GetChildrenControls()[diplomaticStatusComparisonIndex].GetComponent<DiplomaticStatusComparisonLine>().SetContent(empire, oldStatus, newStatus);
        diplomaticStatusComparisonIndex++;
    }
}
