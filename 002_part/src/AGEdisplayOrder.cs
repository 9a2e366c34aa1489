/// <summary>
/// The direction in which an AGEformTable lays out its children, along its first and second axis.
/// </summary>
public enum AGEdisplayOrder
{
	LEFT_TO_RIGHT,
	RIGHT_TO_LEFT,
	TOP_TO_BOTTOM,
	BOTTOM_TO_TOP
}
