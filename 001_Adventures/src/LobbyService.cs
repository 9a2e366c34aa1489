/// <summary>
/// Keys of what the lobby keeps in the game management service.
/// </summary>
public static class LobbyService
{
	/// <summary>
	/// The server a saved multiplayer game was hosted on.
	/// </summary>
	public static readonly StaticString GameInfoServerInfoKey = new StaticString("GameInfoServerInfo");
}
