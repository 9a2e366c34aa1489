/*
 * Shows a column of event icons for the local player's mail and opens the matching event panel
 * when an icon is clicked. Load maps each mail subject to the child EventPanel that lists it in
 * EventTypes. OnTurnBegun replays the inbox through OnMessage and subscribes to new mail, and
 * OnTurnEnding unsubscribes and clears the icons, so the two must be called in pairs. OnMessage
 * gets an icon from GetIcon and lets the panel configure it. Icon children are reused once hidden
 * and are only destroyed in UnloadGame. currentEventIcon and currentEventPanel track the single
 * open selection.
 */
using Cyrotor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using UnityEngine;

public class EventManagementPanel : _Panel
{
	public static EventManagementPanel Instance;

	public AGEcontrol EventListPanel;

	public AGEcontrolScrollView EventListScrollView;

	public AGEcontrol EventIconsTable;

	public AGEcontrol EventPanelsContainer;

	public Transform EventIconPrefab;

	/// <summary>
	/// Keyed by mail subject; several subjects can map to the same panel.
	/// </summary>
	private Dictionary<string, EventPanel> eventPanels;

	private EventPanel currentEventPanel;

	private EventIcon currentEventIcon;

	public float IconFadeDuration = 0.05f;

	/// <summary>
	/// Must run before any mail arrives, since OnMessage looks up eventPanels.
	/// </summary>
	public override void Load()
	{
		base.Load();
		EventManagementPanel.Instance = this;
		this.eventPanels = new Dictionary<string, EventPanel>();
		EventPanel[] componentsInChildren = this.EventPanelsContainer.GetComponentsInChildren<EventPanel>();
		int i = 0;
		int panelCount = componentsInChildren.Length;
		while (i < panelCount)
		{
			// EventPanel.Hide starts a reverse fade and defers the real hide to its Update, rather
			// than hiding at once.
			componentsInChildren[i].Load();
			componentsInChildren[i].Hide();
			foreach (string key in componentsInChildren[i].EventTypes)
			{
				// Dictionary.Add throws if two panels list the same event type.
				this.eventPanels.Add(key, componentsInChildren[i]);
			}
			i++;
		}
	}

	public override void LoadGame()
	{
		base.LoadGame();
		EventPanel[] componentsInChildren = this.EventPanelsContainer.GetComponentsInChildren<EventPanel>();
		int i = 0;
		int panelCount = componentsInChildren.Length;
		while (i < panelCount)
		{
			componentsInChildren[i].LoadGame();
			i++;
		}
	}

	public override void UnloadGame()
	{
		// Icons are faded and flagged first, then destroyed, and only then are the panels unloaded
		// and the base called.
		this.ClearEvents();
		this.EventIconsTable.DestroyAllChildren();
		EventPanel[] componentsInChildren = this.EventPanelsContainer.GetComponentsInChildren<EventPanel>();
		int i = 0;
		int panelCount = componentsInChildren.Length;
		while (i < panelCount)
		{
			componentsInChildren[i].UnloadGame();
			i++;
		}
		base.UnloadGame();
	}

	public override void Show(params object[] parameters)
	{
		base.Show(parameters);
		this.currentEventPanel = null;
		this.currentEventIcon = null;
		// parameters[0] must be the AGEcontrol the list hangs from, or the cast gives null and the
		// next line throws.
		AGEcontrol anchorControl = parameters[0] as AGEcontrol;
		this.EventListPanel.Position.y = anchorControl.Position.height + anchorControl.GetComponent<AGEformAnchor>().PixelOffsetBottom;
		// Example: screen 1920, anchor width 100, right offset 10 gives 1920 - 100 + 18 - 10 =
		// 1828.
		this.EventListPanel.Position.x = (float)Screen.width - anchorControl.Position.width + 0.5f * (anchorControl.Position.width - 64f) - anchorControl.GetComponent<AGEformAnchor>().PixelOffsetRight;
		// Leaves a margin equal to the anchor's height plus its bottom offset at both top and
		// bottom.
		this.EventListPanel.Position.height = (float)Screen.height - 2f * (anchorControl.Position.height + anchorControl.GetComponent<AGEformAnchor>().PixelOffsetBottom);
		this.UpdateTableHeight();
	}

	public override void Hide()
	{
		base.Hide();
		if (this.currentEventPanel != null)
		{
			// Hides the panel outright, skipping its fade-out.
			this.currentEventPanel.AGEcontrol.Visible = false;
			this.currentEventPanel = null;
		}
		if (this.currentEventIcon != null)
		{
			this.currentEventIcon.Select(false);
			this.currentEventIcon = null;
		}
	}

	public void OnTurnBegun()
	{
		for (int i = 0; i < this.EventIconsTable.GetChildrenControls().Count; i++)
		{
			// Icons are hidden here so the inbox replay below shows only the current turn's mail.
			this.EventIconsTable.GetChildrenControls()[i].Visible = false;
		}
		if (_Services.GetService<ISessionManagementService>() is ISessionManagementService sessionManagementService && sessionManagementService.Session != null && sessionManagementService.Session.LocalPlayer != null)
		{
			Diagnostics.Assert(null != sessionManagementService.Session.LocalPlayer.PlayerController);
			Mailbox mailbox = sessionManagementService.Session.LocalPlayer.PlayerController.Mailbox;
			foreach (Mail message in mailbox.Inbox)
			{
				this.OnMessage(message);
			}
			// Each call without a matching OnTurnEnding adds one more subscription, and each new
			// mail is then handled once per subscription.
			mailbox.InboxCollectionChange += this.Mailbox_InboxCollectionChange;
		}
		this.UpdateTableHeight();
	}

	public void OnTurnEnding()
	{
		if (_Services.GetService<ISessionManagementService>() is ISessionManagementService sessionManagementService && sessionManagementService.Session != null && sessionManagementService.Session.LocalPlayer != null)
		{
			Diagnostics.Assert(null != sessionManagementService.Session.LocalPlayer.PlayerController);
			Mailbox mailbox = sessionManagementService.Session.LocalPlayer.PlayerController.Mailbox;
			mailbox.InboxCollectionChange -= this.Mailbox_InboxCollectionChange;
		}
		this.ClearEvents();
	}

	/// <summary>
	/// Removes one icon and shifts every visible icon after it down by the number of slots freed so
	/// far. visibleCount counts visible icons seen, slotCount counts slots; slotCount gets an extra step at the
	/// removed icon, so the gap grows by one per removal.
	/// </summary>
	public void OnEventRemoved(object obj)
	{
		EventIcon eventIcon = obj as EventIcon;
		int visibleCount = 0;
		int slotCount = 0;
		for (int i = 0; i < this.EventIconsTable.GetChildrenControls().Count; i++)
		{
			EventIcon component = this.EventIconsTable.GetChildrenControls()[i].GetComponent<EventIcon>();
			if (this.EventIconsTable.GetChildrenControls()[i].Visible && !component.Removed)
			{
				if (component == eventIcon)
				{
					component.Removed = true;
					component.Data = null;
					component.AGEcontrol.Enable = false;
					component.FadeOut(0f);
					slotCount++;
				}
				else if (slotCount > visibleCount)
				{
					// Example: visible A, B, C, D and B removed; at C slotCount is 3 and
					// visibleCount 2, so C and D each shift down once.
					component.InitShift();
					for (int j = 0; j < slotCount - visibleCount; j++)
					{
						component.ShiftDown();
					}
				}
				visibleCount++;
				slotCount++;
			}
		}
		this.UpdateTableHeight();
	}

	public void OnEventIconClick(GameObject obj)
	{
		EventIcon component = obj.GetComponent<EventIcon>();
		// Clicking the selected icon again deselects it; clicking another swaps the selection.
		// Either way the open panel is hidden first.
		if (null != component && null != component.EventPanel)
		{
			if (this.currentEventPanel != null)
			{
				this.currentEventPanel.Hide();
			}
			if (this.currentEventIcon == component)
			{
				this.currentEventIcon.Select(false);
				this.currentEventIcon = null;
			}
			else
			{
				if (this.currentEventIcon != null)
				{
					this.currentEventIcon.Select(false);
					this.currentEventIcon = null;
				}
				this.currentEventIcon = component;
				this.currentEventIcon.Select(true);
				this.currentEventPanel = component.EventPanel;
				this.currentEventPanel.AGEcontrol.Visible = false;
				// This GameObject is passed as the panel's callback client, which later receives
				// OnEventRemoved.
				this.currentEventPanel.Show(component, base.gameObject);
			}
		}
	}

	public void OnEventIconClose(GameObject obj)
	{
		EventIcon component = obj.GetComponent<EventIcon>();
		// Nothing happens unless the icon's panel allows dismissal.
		if (null != component && null != component.EventPanel && component.EventPanel.IsDismissable(component))
		{
			this.OnEventRemoved(component);
			// Only closes the panel if it is showing this very icon.
			if (component.EventPanel.AGEcontrol.Visible && component.EventPanel.CurrentEvent == component)
			{
				component.EventPanel.Hide();
			}
		}
	}

	public void ClearEvents()
	{
		for (int i = 0; i < this.EventIconsTable.GetChildrenControls().Count; i++)
		{
			EventIcon component = this.EventIconsTable.GetChildrenControls()[i].GetComponent<EventIcon>();
			if (!component.Removed && component.AGEcontrol.Visible)
			{
				// The delay argument grows with the index, so icons fade in sequence, e.g. index 3
				// gives 3 × 0.05 = 0.15.
				component.FadeOut(this.IconFadeDuration * (float)i);
				component.Select(false);
				component.Removed = true;
				component.Data = null;
				// The icon stays a child; GetIcon can reuse it once it is no longer visible.
				this.EventIconsTable.GetChildrenControls()[i].Enable = false;
			}
		}
		if (this.currentEventPanel != null)
		{
			this.currentEventPanel.Hide();
			this.currentEventPanel = null;
		}
	}

	protected virtual void OnMessage(Mail message)
	{
		Diagnostics.Assert(null != message);
		// Subjects with no registered panel are ignored, so a subject containing "Cancel" must
		// also be listed in some panel's EventTypes.
		if (this.eventPanels.TryGetValue(message.Subject, out var value))
		{
			EventIcon icon = this.GetIcon(message);
			if (null != icon)
			{
				if (message.Subject.Contains("Cancel"))
				{
					this.OnEventRemoved(icon);
					if (value.AGEcontrol.Visible)
					{
						value.Hide();
					}
				}
				else if (value.ConfigureEventIcon(icon, message))
				{
					icon.AGEcontrol.Enable = true;
					icon.AGEcontrol.Visible = true;
					icon.Removed = false;
					// Staggered by the icon's creation Rank, not its place in the list.
					icon.FadeIn(this.IconFadeDuration * (float)icon.Rank);
					if (value.AGEcontrol.Visible && value.CurrentEvent == icon)
					{
						value.Refresh();
					}
					// Auto-opening needs this list on screen, an open and interactive session, and
					// the target panel not already visible.
					if (value.AutoShow && this.AGEcontrol.Visible)
					{
						ISessionManagementService service = _Services.GetService<ISessionManagementService>();
						Diagnostics.Assert(null != service);
						Diagnostics.Assert(service.Ready);
						if (service.Session.Opened && service.Session.LocalPlayer.PlayerController.Interactive && !value.AGEcontrol.Visible)
						{
							this.OnEventIconClick(icon.gameObject);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns a visible icon whose HandleMessage claims the message. Otherwise it returns the
	/// first hidden icon, with Data cleared, or a new icon made from the prefab. It returns null if
	/// the prefab has no EventIcon.
	/// </summary>
	private EventIcon GetIcon(Mail message)
	{
		EventIcon eventIcon = null;
		for (int i = 0; i < this.EventIconsTable.GetChildrenControls().Count; i++)
		{
			EventIcon component = this.EventIconsTable.GetChildrenControls()[i].GetComponent<EventIcon>();
			// Once a spare is found, later hidden icons fall through and are asked HandleMessage
			// too.
			if (!this.EventIconsTable.GetChildrenControls()[i].Visible && null == eventIcon)
			{
				eventIcon = component;
			}
			else if (component.HandleMessage(message))
			{
				this.UpdateTableHeight();
				return component;
			}
		}
		if (null != eventIcon)
		{
			eventIcon.Data = null;
			this.UpdateTableHeight();
			return eventIcon;
		}
		Transform iconTransform = UnityEngine.Object.Instantiate(this.EventIconPrefab) as Transform;
		if (null != iconTransform)
		{
			iconTransform.parent = this.EventIconsTable.transform;
			iconTransform.name = "Event" + this.EventIconsTable.GetChildrenControls().Count;
			AGEcontrol iconControl = iconTransform.GetComponent<AGEcontrol>();
			Diagnostics.Assert(null != iconControl);
			iconControl.Init();
			iconControl.Visible = false;
			iconControl.Enable = false;
			EventIcon newIcon = iconControl.GetComponent<EventIcon>();
			if (null != newIcon)
			{
				// Clicks and closes are routed back to OnEventIconClick and OnEventIconClose on
				// this object.
				newIcon.Init(base.gameObject, "OnEventIconClick", "OnEventIconClose");
				newIcon.Rank = this.EventIconsTable.GetChildrenControls().Count;
				this.UpdateTableHeight();
				return newIcon;
			}
			// An instance without EventIcon is destroyed so no unusable child is left in the
			// table.
			UnityEngine.Object.DestroyImmediate(iconTransform.gameObject);
		}
		return null;
	}

	private void Mailbox_InboxCollectionChange(object sender, CollectionChangeEventArgs e)
	{
		switch (e.Action)
		{
		case CollectionChangeAction.Add:
			if (e.Element is Mail)
			{
				this.OnMessage(e.Element as Mail);
			}
			break;
		// Removals and refreshes are ignored; icons leave only through a Cancel mail, a close, a
		// dismiss or ClearEvents.
		case CollectionChangeAction.Remove:
		case CollectionChangeAction.Refresh:
			break;
		}
	}

	private void UpdateTableHeight()
	{
		int visibleCount = 0;
		for (int i = 0; i < this.EventIconsTable.GetChildrenControls().Count; i++)
		{
			if (this.EventIconsTable.GetChildrenControls()[i].Visible)
			{
				visibleCount++;
			}
		}
		AGEformTable component = this.EventIconsTable.GetComponent<AGEformTable>();
		// Counts visible children, including ones still fading out. Example: margin 10, child 64,
		// spacing 4 and 3 icons give 10 + 192 + 8 = 210.
		this.EventIconsTable.Position.height = component.VerticalMargin + component.ChildHeight * visibleCount + component.VerticalSpacing * (visibleCount - 1);
		if (this.EventIconsTable.Position.height < this.EventListPanel.Position.height)
		{
			// A short table is stretched to fill the list and scrolled to the top; a longer one is
			// scrolled to the bottom.
			this.EventIconsTable.Position.height = this.EventListPanel.Position.height;
			this.EventListPanel.GetComponent<AGEcontrolScrollView>().ResetUp();
		}
		else
		{
			this.EventListPanel.GetComponent<AGEcontrolScrollView>().ResetDown();
		}
	}
}
