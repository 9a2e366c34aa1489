/*
 * Shows hover tooltips on panels chosen by a class prefix, in strings of the form class:content.
 * Init uses the dictionary Awake creates to map each class that a child panel of TooltipPanelsRoot
 * supports to that panel. UpdateTooltip, called with the cursor each frame, takes its string from
 * a forced tooltip, an open drop list item or the hovered control. It hides the panel when the
 * string changes, and opens one once the cursor has stayed still longer than SteadyCursorDelay.
 */
using UnityEngine;
using System.Collections.Generic;

public class AGEtooltipController : MonoBehaviour {
	public AGEcontrol TooltipPanelsRoot;
	public float SteadyCursorDelay = 0.2f;
	public float TooltipFadeDuration = 0.2f;
	public string CurrentTooltip = string.Empty;

	private Dictionary<string,AGEtooltipPanel> tooltipPanels;
	private AGEtooltipPanel lastTooltipPanel;

	private float steadyCursorTimer;

	private string tooltipClass = string.Empty;
	private string tooltipContent = string.Empty;

	private Vector2 lastCursor = Vector2.zero;

	private string forcedTooltip = string.Empty;
	private string lastTooltip = string.Empty;

	private object forcedClientData;

	private float forcedDepth;

	public AGEtooltipPanel GetPanelFromClass(string tooltipClass) {
		if(tooltipPanels.ContainsKey(tooltipClass)) {
			return tooltipPanels[tooltipClass];
		}
		return null;
	}
	
	public void Init() {
		for(int i=0 ; i<TooltipPanelsRoot.GetChildrenControls().Count ; i++) {
			AGEtooltipPanel panel = TooltipPanelsRoot.GetChildrenControls()[i].GetComponent<AGEtooltipPanel>();
			if(panel != null) {
				panel.InitTooltip(TooltipFadeDuration);
				panel.RegisterClasses();
				for(int j=0 ; j<panel.SupportedClasses.Count ; j++) {
					// Dictionary.Add throws on a duplicate key, so each class may be declared by
					// only one panel.
					tooltipPanels.Add(panel.SupportedClasses[j],panel);
				}
			}
		}

		AGEcontrol[] controls = TooltipPanelsRoot.GetComponentsInChildren<AGEcontrol>();
		for(int i=0 ; i<controls.Length ; i++) {
			controls[i].Z = 0.99f;
		}

		// Input.mousePosition counts y from the bottom, and the flip gives top-down coordinates: y
		// 100 on a 1080-high screen becomes 980.
		lastCursor = Input.mousePosition;
		lastCursor.y = Screen.height-lastCursor.y;
		Reset();
	}

	/// <summary>
	/// Sets a tooltip that replaces hover tooltips until Reset clears it. depth is the Z that a
	/// hovered control must reach for a mouse-covered update to cancel it. showRightAway hides the
	/// previous panel and opens the matching one at once, instead of after the steady-cursor wait.
	/// </summary>
	public void Force(string tooltipString, object clientData, bool showRightAway, float depth) {
		forcedTooltip = tooltipString;
		forcedClientData = clientData;
		forcedDepth = depth;
		if(showRightAway) {
			if(lastTooltipPanel != null) {
				lastTooltipPanel.Hide();
				if(TooltipPanelsRoot.AGErenderer != null) {
					TooltipPanelsRoot.AGErenderer.GetComponent<AGEmeshBuilder>().ReleaseAllDynamicTextures();
				}
			}
			CurrentTooltip = forcedTooltip;
			lastTooltip = CurrentTooltip;
			// Example: 'item:sword' splits at index 4 into class 'item' and content 'sword'; a
			// string with no colon, or with an unknown class, opens no panel.
			int splitIndex = CurrentTooltip.IndexOf(':');
			if(splitIndex>-1) {
				tooltipClass = CurrentTooltip.Substring(0,splitIndex);
				if(tooltipPanels.ContainsKey(tooltipClass)) {
					lastTooltipPanel = tooltipPanels[tooltipClass];
					lastTooltipPanel.Show();
					tooltipContent = CurrentTooltip.Substring(splitIndex+1);
					lastTooltipPanel.SetTooltipContent(tooltipClass,tooltipContent,forcedClientData);
				}	
			}
		}
	}

	/// <summary>
	/// The open panel is left alone, and later UpdateTooltip calls hide or keep it by comparing
	/// against the cleared last tooltip.
	/// </summary>
	public void Reset() {
		forcedTooltip = string.Empty;
		steadyCursorTimer = 0;
		lastTooltip = string.Empty;
		forcedClientData = null;
	}

	public string GetCurrentForcedTooltip() {
		return forcedTooltip;
	}

	/// <summary>
	/// cursor must use the same top-down coordinates that Init stores, and mouseCovered matters
	/// only for cancelling a forced tooltip.
	/// </summary>
	public void UpdateTooltip(Vector2 cursor, bool mouseCovered) {
		object clientData = null;
		bool earlyTooltip = false;
		// With depth 0.5, a covered mouse over a control at Z 0.99 cancels the forced tooltip,
		// while one over a control at Z 0.2 leaves it in place.
		if(!string.IsNullOrEmpty(forcedTooltip) && AGEcontrol.OverrolledControl != null) {
			if(AGEcontrol.OverrolledControl.Z >= forcedDepth) {
				earlyTooltip = true;
			}
			else {
				earlyTooltip = false;
			}
		}
		if(!string.IsNullOrEmpty(forcedTooltip) && earlyTooltip) {
			if(mouseCovered) {
				Reset();
			}
		}
		
		if(string.IsNullOrEmpty(forcedTooltip)) {
			//tooltips can only appear with a steady cursor
			if(AGEcontrol.OverrolledControl != null) {
				// An open drop list replaces this with the hovered item's entry when the index
				// falls inside TooltipsList. Its client data is used only when the parallel list
				// is long enough.
				CurrentTooltip = AGEcontrol.OverrolledControl.GetTooltip(cursor);
				clientData = AGEcontrol.OverrolledControl.TooltipClientData;
				if(AGEcontrolDropList.ActiveDropList != null) {
					int overrolledItemIndex = AGEcontrolDropList.ActiveDropList.CheckItemOverroll(cursor);
					if(overrolledItemIndex != -1 && overrolledItemIndex < AGEcontrolDropList.ActiveDropList.TooltipsList.Length) {
						CurrentTooltip = AGEcontrolDropList.ActiveDropList.TooltipsList[overrolledItemIndex];
						if(AGEcontrolDropList.ActiveDropList.TooltipsClientDataList != null && overrolledItemIndex < AGEcontrolDropList.ActiveDropList.TooltipsClientDataList.Length) {
							clientData = AGEcontrolDropList.ActiveDropList.TooltipsClientDataList[overrolledItemIndex];
						}
					}
				}
			}
			else {
				CurrentTooltip = string.Empty;
			}
		}
		else {
			CurrentTooltip = forcedTooltip;
			clientData = forcedClientData;
		}
		// if the cursor has moved, remove tooltip
		if(cursor != lastCursor) {
			// Movement restarts the steady-cursor wait. If the string changed, a shown panel is
			// hidden and its dynamic textures are released. If it is the same non-empty string,
			// the panel is moved to the cursor, anchored to the hovered control unless the tooltip
			// is forced.
			steadyCursorTimer = 0.0f;
			if(lastTooltipPanel != null && lastTooltip != CurrentTooltip) {
				lastTooltipPanel.Hide();
				lastTooltipPanel = null;
				if(TooltipPanelsRoot.AGErenderer != null) {
					TooltipPanelsRoot.AGErenderer.GetComponent<AGEmeshBuilder>().ReleaseAllDynamicTextures();
				}
			}
			else if(lastTooltipPanel != null && lastTooltip == CurrentTooltip && !string.IsNullOrEmpty(CurrentTooltip)) {
				// tooltip stays the same
				if(string.IsNullOrEmpty(forcedTooltip)) {
					lastTooltipPanel.PlacePanel(cursor,AGEcontrol.OverrolledControl.TooltipAnchor,AGEcontrol.OverrolledControl.TooltipAnchorMode); // Stick with the current overrolled control
				}
				else {
					lastTooltipPanel.PlacePanel(cursor,null,AGEtooltipAnchorMode.FREE);
				}
			}

			// but we still move the tooltip if needed, to follow the cursor.
		}
		else { // no cursor movement, so we test timer
			// While the cursor is still and no panel is open, frame times add up until they pass
			// SteadyCursorDelay, which is about 13 frames at 60 per second for the default 0.2.
			if(lastTooltipPanel == null) {
				steadyCursorTimer += Time.deltaTime;
				if(steadyCursorTimer > SteadyCursorDelay && !string.IsNullOrEmpty(CurrentTooltip)) {
					int splitIndex = CurrentTooltip.IndexOf(':');
					if(splitIndex>-1) {
						tooltipClass = CurrentTooltip.Substring(0,splitIndex);
						if(tooltipPanels.ContainsKey(tooltipClass)) {
							tooltipContent = CurrentTooltip.Substring(splitIndex+1);
							lastTooltipPanel = tooltipPanels[tooltipClass];
							lastTooltipPanel.Show();
							if(string.IsNullOrEmpty(forcedTooltip)) {
								lastTooltipPanel.SetTooltipContent(tooltipClass,tooltipContent,clientData);

								lastTooltipPanel.PlacePanel(cursor,AGEcontrol.OverrolledControl.TooltipAnchor,AGEcontrol.OverrolledControl.TooltipAnchorMode);
							}
							else {
								lastTooltipPanel.SetTooltipContent(tooltipClass,tooltipContent,forcedClientData);
								lastTooltipPanel.PlacePanel(cursor,null,AGEtooltipAnchorMode.FREE);
							}
						}
					}
				}
			}
			else {
				// With a panel open and the cursor still, a changed or empty string closes the
				// panel; otherwise the panel is re-placed each frame.
				if(lastTooltip != CurrentTooltip || string.IsNullOrEmpty(CurrentTooltip)) {
					lastTooltipPanel.Hide();
					lastTooltipPanel = null;
					if(TooltipPanelsRoot.AGErenderer != null) {
						TooltipPanelsRoot.AGErenderer.GetComponent<AGEmeshBuilder>().ReleaseAllDynamicTextures();
					}
				}
				else {
					if(string.IsNullOrEmpty(forcedTooltip)) {
						lastTooltipPanel.PlacePanel(cursor,AGEcontrol.OverrolledControl.TooltipAnchor,AGEcontrol.OverrolledControl.TooltipAnchorMode);
					}
					else {
						lastTooltipPanel.PlacePanel(cursor,null,AGEtooltipAnchorMode.FREE);
					}
				}
			}
		}

		lastTooltip = CurrentTooltip;
		// remember last mouse position
		lastCursor = cursor;
	}

	protected void Awake() {
		tooltipPanels = new Dictionary<string,AGEtooltipPanel>();
	}
}
