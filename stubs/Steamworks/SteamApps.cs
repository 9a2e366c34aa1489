// Stands in for the Steam apps interface: the game's language, and app (DLC) ownership, which is
// never granted.
namespace Steamworks
{
	public class SteamApps
	{
		internal SteamApps()
		{
		}

		public bool BIsSubscribedApp(uint appID)
		{
			return false;
		}

		public string GetCurrentGameLanguage()
		{
			return "english";
		}
	}
}
