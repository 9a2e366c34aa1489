/*
 * Base panel for one or more event types. Load finds the dismiss, dismiss-backdrop and keep
 * controls by name suffix and routes their clicks back to this object. Show records the icon and
 * the callback client, then refreshes and centres the panel. Hide only starts a reverse alpha
 * fade, and Update finishes the hide once the fade completes. Subclasses override Refresh,
 * ConfigureEventIcon and IsDismissable.
 */
using System;
using UnityEngine;

public class EventPanel : _Panel
{
	public AGEcontrol PanelTitle;

	public Texture2D EventImage;

	public AGEmodifierAlpha AlphaModifier;

	protected AGEcontrol dismissButtonBackdrop;

	protected AGEcontrolButton dismissButton;

	protected AGEcontrolButton keepButton;

	protected GameObject callbackClient;

	/// <summary>
	/// Set by Hide and cleared by Show; Update does the real hide only while it is true.
	/// </summary>
	protected bool deferredClose;

	public float ControlBannerHeight = 60f;

	public float EventAreaWidth = 70f;

	/// <summary>
	/// The service registry, reached as base._Services by the event panels.
	/// </summary>
	protected _Services _Services
	{
		get { return _Services.Instance; }
	}

	public bool AutoShow
	{
		get;
		protected set;
	}

	public EventIcon CurrentEvent
	{
		get;
		protected set;
	}

	public string[] EventTypes
	{
		get;
		protected set;
	}

	public virtual bool IsDismissable(EventIcon icon)
	{
		// Panels without a dismiss button can always be closed from the icon.
		if (this.dismissButton == null)
		{
			return true;
		}
		return this.dismissButton.Visible;
	}

	public override void Load()
	{
		base.Load();
		this.AutoShow = false;
		AGEcontrol[] componentsInChildren = base.GetComponentsInChildren<AGEcontrol>();
		for (int i = 0; i < componentsInChildren.Length; i++)
		{
			// "DismissButtonBg" does not end with "DismissButton", so the backdrop falls to the
			// next test.
			if (componentsInChildren[i].name.EndsWith("DismissButton"))
			{
				this.dismissButton = componentsInChildren[i].GetComponent<AGEcontrolButton>();
				this.dismissButton.OnActivateMethod = "OnDismissCB";
				this.dismissButton.OnActivateObject = base.gameObject;
			}
			else if (componentsInChildren[i].name.EndsWith("DismissButtonBg"))
			{
				this.dismissButtonBackdrop = componentsInChildren[i].GetComponent<AGEcontrol>();
			}
			else if (componentsInChildren[i].name.EndsWith("KeepButton"))
			{
				this.keepButton = componentsInChildren[i].GetComponent<AGEcontrolButton>();
				this.keepButton.OnActivateMethod = "OnKeepCB";
				this.keepButton.OnActivateObject = base.gameObject;
			}
		}
	}

	public override void Show(params object[] parameters)
	{
		base.Show(parameters);
		this.deferredClose = false;
		this.AlphaModifier.StartAnimation();
		// CurrentEvent and callbackClient are set before Refresh so subclasses can read them
		// there.
		this.CurrentEvent = (parameters[0] as EventIcon);
		this.callbackClient = (parameters[1] as GameObject);
		this.Refresh();
		// Example: screen 1920, width 800, area 70 gives x = 525; screen 1080, height 600, banner
		// 60 gives y = 270.
		this.AGEcontrol.Position.x = 0.5f * ((float)Screen.width - this.AGEcontrol.Position.width - this.EventAreaWidth);
		this.AGEcontrol.Position.y = 0.5f * ((float)Screen.height - this.AGEcontrol.Position.height + this.ControlBannerHeight);
	}

	public override void Hide()
	{
		this.AGEcontrol.Enable = false;
		this.AlphaModifier.StartAnimationReverse();
		this.deferredClose = true;
	}

	public virtual void Refresh()
	{
	}

	public virtual bool ConfigureEventIcon(EventIcon eventIcon, Mail eventMessage)
	{
		// Linking the panel here is what lets EventManagementPanel open it on a click; returning
		// false stops the icon from being shown.
		eventIcon.EventPanel = this;
		eventIcon.Message = eventMessage;
		if (this.EventImage != null)
		{
			eventIcon.ActivateToggle.Image = AGEmanager.Instance.FindDynamicTexture(this.EventImage.name, false);
		}
		eventIcon.LeftPowerGauge.Visible = false;
		eventIcon.RightPowerGauge.Visible = false;
		eventIcon.CaptionGroup.Visible = false;
		eventIcon.CaptionGauge.Visible = false;
		eventIcon.CaptionIcon.Visible = false;
		eventIcon.CaptionLabel.Visible = false;
		return true;
	}

	public void OnKeepCB(GameObject obj)
	{
		// Clicking the already selected icon deselects it and hides this panel.
		EventManagementPanel.Instance.OnEventIconClick(this.CurrentEvent.gameObject);
	}

	public void OnDismissCB(GameObject obj)
	{
		EventManagementPanel.Instance.OnEventIconClick(this.CurrentEvent.gameObject);
		// RequireReceiver logs an error if the client has no OnEventRemoved method.
		this.callbackClient.SendMessage("OnEventRemoved", this.CurrentEvent, SendMessageOptions.RequireReceiver);
	}

	public void Update()
	{
		if (this.AGEcontrol.Visible && this.deferredClose && this.AlphaModifier.IsComplete())
		{
			// Runs once per frame; the panel stays visible until the reverse fade reports
			// complete.
			base.Hide();
			this.deferredClose = false;
			this.AlphaModifier.Reset();
		}
	}
}
