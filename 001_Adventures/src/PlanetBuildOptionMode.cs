/// <summary>
/// Build option states. HIDDEN shares STATIC's value of 0, so the two compare equal.
/// </summary>
public enum PlanetBuildOptionMode
{
	STATIC,
	HIDDEN = STATIC,
	DISABLED,
	AVAILABLE,
	IN_PROGRESS
}
