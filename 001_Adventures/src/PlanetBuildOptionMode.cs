/// <summary>
/// Build state shown for a planet option.
/// </summary>
public enum PlanetBuildOptionMode
{
	STATIC,
	DISABLED,
	AVAILABLE,
	IN_PROGRESS
}
