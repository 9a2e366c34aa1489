/// <summary>
/// The state a control is drawn in; each picks the matching state of the control's style. The ON_
/// states are those of a toggle that is checked.
/// </summary>
public enum AGEinteractionMode
{
	NORMAL,
	HOVER,
	ACTIVE,
	FOCUSED,
	ON_NORMAL,
	ON_HOVER,
	ON_ACTIVE,
	ON_FOCUSED
}
