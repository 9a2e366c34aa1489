/// <summary>
/// What a hero is assigned to.
/// </summary>
public enum HeroAssignmentType
{
	FLEET,
	STAR_SYSTEM,
}
