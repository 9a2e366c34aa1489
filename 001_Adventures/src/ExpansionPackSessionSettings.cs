/// <summary>
/// The session rules of the expansion pack.
/// </summary>
public static class ExpansionPackSessionSettings
{
	/// <summary>
	/// The fewest empires a session played with the expansion pack holds.
	/// </summary>
	public const int EmpiresMinimum = 2;
}
