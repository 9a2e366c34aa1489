/*
 * Read-only view of the session: its host and local players, its open state and its player list.
 */
using Steamworks;
using System.Collections.ObjectModel;

public interface ISessionService : IService
{
	Player HostPlayer
	{
		get;
	}

	Player LocalPlayer
	{
		get;
	}

	bool Opened
	{
		get;
	}

	ReadOnlyCollection<Player> Players
	{
		get;
	}
}
