/// <summary>
/// How much of a hero a card shows, and whether it can be acted on.
/// </summary>
public enum HeroCardMode
{
	OVERVIEW,
	HALF,
	FULL_INTERACTIVE,
}
