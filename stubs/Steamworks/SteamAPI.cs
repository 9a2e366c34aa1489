// Stands in for the Steam client API entry point: once initialised it hands out the client's
// interfaces for the one local user (whose account id is the process id, so that each process of the
// game is another user), and delivers the client side callbacks.
namespace Steamworks
{
	public static class SteamAPI
	{
		private static readonly SteamUser user = new SteamUser(new SteamID((uint)System.Environment.ProcessId, SteamID.TypeIndividual));
		private static readonly SteamFriends friends = new SteamFriends(user.SteamID);
		private static readonly SteamApps apps = new SteamApps();
		private static readonly SteamMatchMaking matchMaking = new SteamMatchMaking();
		private static readonly SteamNetworking networking = new SteamNetworking(user.SteamID, false);
		private static readonly SteamUserStats userStats = new SteamUserStats();
		private static bool initialized;

		/// <summary>The application id the game runs as, as given to RestartAppIfNecessary.</summary>
		internal static uint AppID { get; private set; }

		public static SteamUser SteamUser
		{
			get { return initialized ? user : null; }
		}

		public static SteamFriends SteamFriends
		{
			get { return initialized ? friends : null; }
		}

		public static SteamApps SteamApps
		{
			get { return initialized ? apps : null; }
		}

		public static SteamMatchMaking SteamMatchMaking
		{
			get { return initialized ? matchMaking : null; }
		}

		public static SteamNetworking SteamNetworking
		{
			get { return initialized ? networking : null; }
		}

		public static SteamUserStats SteamUserStats
		{
			get { return initialized ? userStats : null; }
		}

		public static SteamGameServer SteamGameServer { get; internal set; }

		public static SteamNetworking SteamGameServerNetworking
		{
			get { return SteamGameServer != null ? SteamGameServer.Networking : null; }
		}

		/// <summary>The game is always taken as started through the client, so no restart is needed.</summary>
		public static bool RestartAppIfNecessary(uint appID)
		{
			AppID = appID;
			return false;
		}

		public static bool Init()
		{
			initialized = true;
			return true;
		}

		public static void Shutdown()
		{
			initialized = false;
		}

		public static void RunCallbacks()
		{
			Loopback.Pump();
			SteamAPI_CallbackDelegate.Run(false);
		}
	}
}
