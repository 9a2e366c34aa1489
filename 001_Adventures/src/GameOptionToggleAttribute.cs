/// <summary>
/// A game option shown as a checkbox, on a bool property.
/// </summary>
public class GameOptionToggleAttribute : GameOptionAttribute
{
	public GameOptionToggleAttribute(string title)
		: base(title)
	{
	}
}
