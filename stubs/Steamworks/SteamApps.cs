// Stands in for the Steam apps interface: the game's language, and app (DLC) ownership, which is
// never granted: no app is owned unless a test marks it with SetSubscribedAppForTests.
using System.Collections.Generic;

namespace Steamworks
{
	public class SteamApps
	{
		private static readonly HashSet<uint> subscribedApps = new HashSet<uint>();

		internal SteamApps()
		{
		}

		/// <summary>For tests only: marks an app as owned (or not) by the local user. The game never calls it.</summary>
		public static void SetSubscribedAppForTests(uint appID, bool subscribed)
		{
			if (subscribed)
			{
				subscribedApps.Add(appID);
			}
			else
			{
				subscribedApps.Remove(appID);
			}
		}

		public bool BIsSubscribedApp(uint appID)
		{
			return subscribedApps.Contains(appID);
		}

		public string GetCurrentGameLanguage()
		{
			return "english";
		}
	}
}
