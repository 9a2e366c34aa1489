// Stands in for the Steam friends interface: the local user's persona name and rich presence; the
// user has no friends here and the overlay never opens.
using System;
using System.Collections.Generic;

namespace Steamworks
{
	public class SteamFriends
	{
		private readonly Dictionary<string, string> richPresence = new Dictionary<string, string>();

		private readonly SteamID user;

		internal SteamFriends(SteamID user)
		{
			this.user = user;
			this.PersonaName = string.IsNullOrEmpty(Environment.UserName) ? "Player" : Environment.UserName;
		}

		internal string PersonaName { get; private set; }

		public string GetFriendPersonaName(SteamID steamID)
		{
			return steamID == this.user ? this.PersonaName : "[unknown]";
		}

		public EFriendRelationship GetFriendRelationship(SteamID steamID)
		{
			return EFriendRelationship.k_EFriendRelationshipNone;
		}

		public bool SetRichPresence(string key, string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				this.richPresence.Remove(key);
			}
			else
			{
				this.richPresence[key] = value;
			}

			return true;
		}

		public void ActivateGameOverlay(string dialog)
		{
		}
	}
}
