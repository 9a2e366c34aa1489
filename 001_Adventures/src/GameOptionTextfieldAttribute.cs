/// <summary>
/// A game option shown as a text field of at most MaxLength characters among ValidChars, which is
/// a localization key.
/// </summary>
public class GameOptionTextfieldAttribute : GameOptionAttribute
{
	#region Constructors
	public GameOptionTextfieldAttribute(string title)
		: base(title)
	{
	}
	#endregion

	#region Properties
	public int MaxLength { get; set; }

	public string ValidChars { get; set; }
	#endregion
}
