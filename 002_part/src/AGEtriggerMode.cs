/// <summary>
/// When a modifier starts: as soon as it is reset (IMMEDIATE), or only when StartAnimation or
/// StartAnimationReverse is called (MANUAL).
/// </summary>
public enum AGEtriggerMode
{
	IMMEDIATE,
	MANUAL
}
