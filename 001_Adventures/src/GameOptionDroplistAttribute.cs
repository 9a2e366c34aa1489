/// <summary>
/// A game option shown as a droplist; the items are given as one comma separated string.
/// </summary>
public class GameOptionDroplistAttribute : GameOptionAttribute
{
	#region Constructors
	public GameOptionDroplistAttribute(string title, string items)
		: base(title)
	{
		this.Items = string.IsNullOrEmpty(items) ? new string[0] : items.Split(',');
	}
	#endregion

	#region Properties
	public virtual string[] Items { get; set; }
	#endregion
}
