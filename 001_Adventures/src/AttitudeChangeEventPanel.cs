/*
 * Displays an attitude-change event. Load registers the single attitude-change subject, and
 * Refresh resolves the message's From and To indices to source and destination empires (null when
 * out of range) before filling the description. When the expansion pack is active, the body is
 * decoded by the AMAS deserializer and the text is built from %AMAS keys. Otherwise the classic
 * deserializer gives the old and new attitude names, and the direction of the change picks an
 * increase or decrease message. ConfigureEventIcon sets the tooltip and toggle image for the same
 * subject.
 */
using System;

using UnityEngine;

public class AttitudeChangeEventPanel : EventPanel
{
	#region Locals

	public AGEformAnchor DescriptionBackdropAnchor;
	public AGEcontrol GameEventDescription;

	#endregion

    #region Texture
    public Texture2D AttitudeChangeEventTexture;
    #endregion

    private string tooltipText;
	private float leftMargin;
	private float maxHeight;
	private float minHeight;

	public override void Load()
	{
		base.Load();

		EventTypes = new string[] { MessageDatatableElement.MessageTypeEventAttitudeChange };
	}

	public override void Refresh()
	{
		Diagnostics.Assert(null != CurrentEvent);
		Diagnostics.Assert(null != CurrentEvent.Message);

		PanelTitle.Text = "%AttitudeChangeEventTitle";

		IGameService gameServices = _Services.GetService<IGameService>();
		// Without a game service, the method logs a warning and returns, leaving the description
		// as it was.
		if (gameServices == null)
		{
			Diagnostics.LogWarning("[AttitudeChangeEventPanel] Refresh : gameservice is null");
			return;
		}

		Empire[] empires = gameServices.Game.Galaxy.Empires;

		Empire sourceEmpire = null;
		if (CurrentEvent.Message.From >= 0 && CurrentEvent.Message.From < empires.Length)
		{
			sourceEmpire = gameServices.Game.Galaxy.Empires[CurrentEvent.Message.From];
		}

		Empire destinationEmpire = null;
		if (CurrentEvent.Message.To >= 0 && CurrentEvent.Message.To < empires.Length)
		{
			destinationEmpire = gameServices.Game.Galaxy.Empires[CurrentEvent.Message.To];
		}

        if (DLC.ExpansionPack.Activated)
        {
            FillGuiAmas(sourceEmpire, destinationEmpire);
        }
        else
        {
            FillGuiClassic(sourceEmpire, destinationEmpire);
        }
	}

    /// <summary>
    /// The agreement field may hold several names joined by '-'. Each one is localized as
    /// %AMAS&lt;name&gt;Title and assigned to the text, so after the loop the text holds the last
    /// name's title; for example, "A-B" ends with %AMASBTitle.
    /// </summary>
    private void FillGuiAmas(Empire sourceEmpire, Empire destinationEmpire) 
    {
        string destinationStatus = StaticString.Empty;
        string param = StaticString.Empty;
        StaticString diploEventType = StaticString.Empty;
        StaticString diploAgreementToChangeAttitude = StaticString.Empty;

        Attitude.AmasAttitudeChangeMessageDeserializer(CurrentEvent.Message.Body, out destinationStatus, out diploEventType, out diploAgreementToChangeAttitude, out param);

        string civColorText = string.Empty;
        if (sourceEmpire != null)
        {
            AGEutils.ColorToHexaKey(sourceEmpire.Color, out civColorText);
        }

        string description = diploAgreementToChangeAttitude;
        string[] diploAgreements = description.Split(new char[] { '-' });

        for (int i = 0; i < diploAgreements.Length; i++)
        {
            GameEventDescription.Text = AGEcontrol.Localiser.LocalizeString("%AMAS" + diploAgreements[i] + "Title");
            if (sourceEmpire != null)
            {
                GameEventDescription.Text = GameEventDescription.Text.Replace("$Empire", civColorText + GuiHelpers.GetEmpireName(sourceEmpire.Player, sourceEmpire.Player.Faction) + "#REVERT#");
            }
        }

        // A blank line separates the title from the %AMAS<status>Format text. $Empire is replaced
        // again because the appended text may contain it.
        GameEventDescription.Text += "\n \n" + AGEcontrol.Localiser.LocalizeString("%AMAS" + destinationStatus + "Format");
        if (sourceEmpire != null)
        {
            GameEventDescription.Text = GameEventDescription.Text.Replace("$Empire", civColorText + GuiHelpers.GetEmpireName(sourceEmpire.Player, sourceEmpire.Player.Faction) + "#REVERT#");
        }
    }

    private void FillGuiClassic(Empire sourceEmpire, Empire destinationEmpire)
    {
        StaticString fromStatusName = StaticString.Empty;
        StaticString toStatusName = StaticString.Empty;
        StaticString diploEventType = StaticString.Empty;
        StaticString diploEffect = StaticString.Empty;
        // The body decodes into the old and new attitude names, the diplomatic event type and the
        // diplomatic effect.
        Attitude.AttitudeChangeMessageDeserializer(CurrentEvent.Message.Body, out fromStatusName, out toStatusName, out diploEventType, out diploEffect);
        IDatatable<AttitudeDatatableElement> attitudes = _Datatables.GetDatatable<IDatatable<AttitudeDatatableElement>>();
        Diagnostics.Assert(null != attitudes);
        AttitudeDatatableElement fromStatus = attitudes.GetValue(fromStatusName);
        AttitudeDatatableElement toStatus = attitudes.GetValue(toStatusName);

        // Set the description, depending on whether the attitude change was positive or negative
        if (fromStatus.LimitMax > toStatus.LimitMax)
        {
            // The change counts as a decrease only when LimitMax drops, and the key then uses the
            // event type. For example, fromStatus LimitMax 50 and toStatus LimitMax 20 give
            // %AttitudeDecreasedDueTo followed by the event type.
            GameEventDescription.Text = "%AttitudeDecreasedDueTo" + diploEventType;
        }
        else
        {
            // Equal LimitMax values also take this branch, and the key uses the diplomatic effect
            // instead of the event type.
            GameEventDescription.Text = "%AttitudeIncreasedDueTo" + diploEffect;
        }
        // The key built above is stored in Text first, then replaced by its localized string.
        GameEventDescription.Text = AGEcontrol.Localiser.LocalizeString(GameEventDescription.Text);

        // Placeholders are filled only when both empires were resolved; otherwise the localized
        // text keeps its $ markers.
        if (sourceEmpire != null && destinationEmpire != null)
        {

            string playerColorText;
            AGEutils.ColorToHexaKey(sourceEmpire.Color, out playerColorText);
            GameEventDescription.Text = GameEventDescription.Text.Replace("$SourceEmpire", playerColorText + GuiHelpers.GetEmpireName(sourceEmpire.Player, sourceEmpire.Player.Faction) + "#REVERT#");

            AGEutils.ColorToHexaKey(destinationEmpire.Color, out playerColorText);
            GameEventDescription.Text = GameEventDescription.Text.Replace("$DestinationEmpire", playerColorText + GuiHelpers.GetEmpireName(destinationEmpire.Player, destinationEmpire.Player.Faction) + "#REVERT#");
            if (fromStatus != null)
            {
                GameEventDescription.Text = GameEventDescription.Text.Replace("$LastAttitude", AGEcontrol.Localiser.LocalizeString(fromStatus._GuiDatatableElement.Title));
            }

            if (toStatus != null)
            {
                GameEventDescription.Text = GameEventDescription.Text.Replace("$NewAttitude", AGEcontrol.Localiser.LocalizeString(toStatus._GuiDatatableElement.Title));
            }
        }
    }


    /// <summary>
    /// When the base class accepts the icon, this sets the tooltip and the toggle's image for
    /// attitude-change messages, and returns the base result.
    /// </summary>
    public override bool ConfigureEventIcon(EventIcon eventIcon, Mail eventMessage)
    {
        if (base.ConfigureEventIcon(eventIcon, eventMessage)) {
            switch (eventMessage.Subject)
            {
                case MessageDatatableElement.MessageTypeEventAttitudeChange:
                    eventIcon.ConfigureTooltip("%AttitudeChangeTooltipTitle");
                    eventIcon.ActivateToggle.Image = AGEmanager.Instance.FindDynamicTexture(AttitudeChangeEventTexture.name);
                    break;
                default:
                    break;
            }

            return true;
        }

        return false;
    }

}
