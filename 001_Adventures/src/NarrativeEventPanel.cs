using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// A ModularEventPanel that acts as a mail
/// </summary>
public class NarrativeEventPanel : EventPanel
{
    #region ScreenLess UI declarations
    /// <summary>
    /// GameEventImage holds a texture that Hide releases by name.
    /// </summary>
    public AGEcontrol GameEventImage = null;
    public AGEcontrol GameEventDescription = null;
    public AGEcontrol DisableButton = null;
    #endregion
        
    public Texture2D NarrativeEventTexture = null;

	public NarrativeEventPanel()
	{
	}

	/// <summary>
	/// Register and initialize this panel
	/// </summary>
	public override void Load()
	{
		base.Load();

		EventTypes = new string[]
        {	// event types supported by this panel
            "Event.GameIntroduction"	
        };
	}

    public void OnDisableGameIntroductionCB(GameObject obj)
    {
        RequesterPanel.Instance.RequestOKCancel("%GameIntroductionDisabledInOptionsTitle", this.gameObject, "DoDisableGameIntroduction");
    }

    public override void UnloadGame()
    {
        base.UnloadGame();
    }

    public override void Hide()
    {
        base.Hide();
        // The texture is released by name and the reference cleared so a later Hide does not
        // release it again.
        if (null != GameEventImage.Image)
        {
            AGEmanager.Instance.ReleaseDynamicTexture(GameEventImage.Image.name);
            GameEventImage.Image = null;
        }
    }

	/// <summary>
	/// Fill the panel with current active message data, overriden funtion from PlayerWindow
	/// </summary>
	public override void Refresh()
	{
		Diagnostics.Assert(null != CurrentEvent);
		Diagnostics.Assert(null != CurrentEvent.Message);
        // Only the first semicolon-separated field is used, as the achievement datatable key.
        String[] values = CurrentEvent.Message.Body.Split(';');
        Diagnostics.Assert(null != values && 0 < values.Length);

        IAchievementElementDatatable collection = _Datatables.GetDatatable<IAchievementElementDatatable>();
        Diagnostics.Assert(null != collection);
        AchievementDatatableElement element = collection.GetValue(values[0]);
        PanelTitle.Text = global::AGEcontrol.Localiser.LocalizeString(element._GuiDatatableElement.Title);
        GameEventDescription.Text = global::AGEcontrol.Localiser.LocalizeString(element._GuiDatatableElement.Description);
        // Loaded from Resources by its Large icon path; the image is hidden when nothing loads
        // there.
        Texture2D tex = Resources.Load(element._GuiDatatableElement.Icon.Large) as Texture2D;
        if (null != tex)
        {
            GameEventImage.Visible = true;
            GameEventImage.Image = tex;
        }
        else
        {
            GameEventImage.Visible = false;
        }

        DisableButton.Visible = true;
        
	}

	/// <summary>
	/// Configure a given event icon according to the message subject. Return false if this Event process doesn't care about the event.
	/// </summary>
	/// <param name="eventIcon"></param>
	/// <param name="eventMessage"></param>
	/// <returns>true if this event is processed by this panel</returns>
	public override bool ConfigureEventIcon(EventIcon eventIcon, Mail eventMessage)
	{
		if (base.ConfigureEventIcon(eventIcon, eventMessage))
		{
            String[] values = eventMessage.Body.Split(';');
            Diagnostics.Assert(null != values && 0 < values.Length);
            IAchievementElementDatatable collection = _Datatables.GetDatatable<IAchievementElementDatatable>();
            Diagnostics.Assert(null != collection);
            AchievementDatatableElement element = collection.GetValue(values[0]);
            String tooltipText = string.Empty;

			switch (eventMessage.Subject)
			{
				case "Event.GameIntroduction":
					tooltipText = global::AGEcontrol.Localiser.LocalizeString(element._GuiDatatableElement.Title);
                    eventIcon.ActivateToggle.Image = AGEmanager.Instance.FindDynamicTexture(NarrativeEventTexture.name);
					break;
			}

			eventIcon.ConfigureTooltip(tooltipText);

			return true;
		}

		return false;
	}
    /// <summary>
    /// Invoked by name from the OK/Cancel requester. The intro flag is cleared and, when a
    /// modification service exists, stored in the registry as its string form so the choice
    /// persists.
    /// </summary>
    private void DoDisableGameIntroduction()
    {
        AchievementManager.GameIntroductionEnabled = false;
        IModificationService modService = _Services.GetService<IModificationService>() ;
        if (null != modService)
        {
            Diagnostics.Assert( modService.Ready);
            modService.Registry.SetValue(GameOptionsManager.RE_ActivateGameIntroduction,AchievementManager.GameIntroductionEnabled.ToString());
        }

        // replace current popup and event icon
        OnDismissCB(null);
    }
}
