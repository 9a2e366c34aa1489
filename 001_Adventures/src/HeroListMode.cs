/// <summary>
/// Which heroes a hero list shows, and for what.
/// </summary>
public enum HeroListMode
{
	ACTIVE,
	ACTIVE_LIST,
	ASSIGNED,
	RECRUITEMENT,
	FLEET_ASSIGNMENT,
	SYSTEM_ASSIGNMENT,
}
