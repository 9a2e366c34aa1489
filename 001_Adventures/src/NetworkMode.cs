/// <summary>
/// The game runs standalone, as a listen server, or as a client.
/// </summary>
public enum NetworkMode
{
	Standalone,
	ListenServer,
	Client
}
