/// <summary>
/// Where a tooltip panel is placed: at the cursor (FREE), or beside the control that anchors it
/// (or the cursor, when there is no anchor). The second group holds the names the game's panels
/// use for the same placements.
/// </summary>
public enum AGEtooltipAnchorMode
{
	FREE,
	/// <summary>On the right of the anchor, tops aligned.</summary>
	RIGHT,
	/// <summary>On the left of the anchor, tops aligned.</summary>
	LEFT,
	/// <summary>On the left of the anchor, centred on it vertically.</summary>
	MIDDLE_LEFT,
	/// <summary>Below the anchor, left edges aligned.</summary>
	BOTTOM_LEFT,
	/// <summary>Below the anchor, right edges aligned.</summary>
	BOTTOM_RIGHT,
	/// <summary>Inside the anchor, in its top-right corner.</summary>
	INSIDE_TOP_RIGHT,
	/// <summary>On the right of the anchor when the screen has room for it, else on its left.</summary>
	BORDER,

	PopupOnRight = RIGHT,
	FromRight = RIGHT,
	eam_Tooltip_Right = RIGHT,
	TopLeft = LEFT,
	MiddleLeft = MIDDLE_LEFT,
	BL2BL = BOTTOM_LEFT,
	FollowControl = BOTTOM_LEFT,
	FormTopRightInside = INSIDE_TOP_RIGHT,
	Border = BORDER,
	Tag = BORDER
}
