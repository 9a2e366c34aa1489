using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A panel that shows the tooltips of some classes (the part before ':' of a tooltip string). The
/// AGEtooltipController initialises it, asks it for its classes, fills it with SetTooltipContent,
/// shows, places and hides it. Subclasses lay out their own controls.
/// </summary>
public class AGEtooltipPanel : MonoBehaviour
{
	#region Fields

	/// <summary>
	/// Offset of the panel from the cursor or from the side of its anchor.
	/// </summary>
	public Vector2 AnchorOffset = new Vector2(16f, 16f);

	public List<string> SupportedClasses = new List<string>();

	private AGEmodifierAlpha[] fadeModifiers = new AGEmodifierAlpha[0];

	#endregion

	#region Properties

	public AGEcontrol AGEcontrol
	{
		get { return this.GetComponent<AGEcontrol>(); }
	}

	#endregion

	#region Methods

	/// <summary>
	/// The alpha modifiers of the panel, if any, fade it in over fadeDuration when it shows. The
	/// panel starts hidden.
	/// </summary>
	public virtual void InitTooltip(float fadeDuration)
	{
		Diagnostics.Assert(null != this.AGEcontrol, "[AGEtooltipPanel] InitTooltip: the panel " + this.name + " has no AGEcontrol.");
		this.fadeModifiers = this.GetComponents<AGEmodifierAlpha>();
		for (int index = 0; index < this.fadeModifiers.Length; index++)
		{
			this.fadeModifiers[index].Duration = fadeDuration;
		}

		this.AGEcontrol.Visible = false;
	}

	public virtual void RegisterClasses()
	{
	}

	public virtual void SetTooltipContent(string tooltipClass, string content, object clientData)
	{
	}

	public virtual void Show()
	{
		this.AGEcontrol.Visible = true;
		for (int index = 0; index < this.fadeModifiers.Length; index++)
		{
			this.fadeModifiers[index].StartAnimation();
		}
	}

	public virtual void Hide()
	{
		this.AGEcontrol.Visible = false;
	}

	/// <summary>
	/// Places the panel (cursor and positions in screen pixels, top-left origin) as the mode says,
	/// then moves it back inside the screen.
	/// </summary>
	public void PlacePanel(Vector2 cursor, AGEcontrol anchor, AGEtooltipAnchorMode mode)
	{
		Rect anchorRect = new Rect(cursor.x, cursor.y, 0f, 0f);
		if (null != anchor)
		{
			anchor.ComputeGlobalPosition(out anchorRect);
		}

		float width = this.AGEcontrol.Position.width;
		float height = this.AGEcontrol.Position.height;
		Vector2 position;
		switch (mode)
		{
		case AGEtooltipAnchorMode.RIGHT:
			position = new Vector2(anchorRect.xMax + this.AnchorOffset.x, anchorRect.yMin);
			break;
		case AGEtooltipAnchorMode.LEFT:
			position = new Vector2(anchorRect.xMin - this.AnchorOffset.x - width, anchorRect.yMin);
			break;
		case AGEtooltipAnchorMode.MIDDLE_LEFT:
			position = new Vector2(anchorRect.xMin - this.AnchorOffset.x - width, anchorRect.center.y - 0.5f * height);
			break;
		case AGEtooltipAnchorMode.BOTTOM_LEFT:
			position = new Vector2(anchorRect.xMin, anchorRect.yMax + this.AnchorOffset.y);
			break;
		case AGEtooltipAnchorMode.BOTTOM_RIGHT:
			position = new Vector2(anchorRect.xMax - width, anchorRect.yMax + this.AnchorOffset.y);
			break;
		case AGEtooltipAnchorMode.INSIDE_TOP_RIGHT:
			position = new Vector2(anchorRect.xMax - width, anchorRect.yMin);
			break;
		case AGEtooltipAnchorMode.BORDER:
			position = new Vector2(anchorRect.xMax + this.AnchorOffset.x, anchorRect.yMin);
			if (position.x + width > Screen.width)
			{
				position.x = anchorRect.xMin - this.AnchorOffset.x - width;
			}
			break;
		default:
			position = new Vector2(cursor.x + this.AnchorOffset.x, cursor.y + this.AnchorOffset.y);
			break;
		}

		position.x = Mathf.Max(0f, Mathf.Min(position.x, Screen.width - width));
		position.y = Mathf.Max(0f, Mathf.Min(position.y, Screen.height - height));

		// Position is relative to the parent control.
		AGEcontrol parent = this.AGEcontrol.GetParentControl();
		if (null != parent)
		{
			Rect parentRect;
			parent.ComputeGlobalPosition(out parentRect);
			position.x -= parentRect.x;
			position.y -= parentRect.y;
		}

		this.AGEcontrol.Position.x = position.x;
		this.AGEcontrol.Position.y = position.y;
	}

	#endregion
}
