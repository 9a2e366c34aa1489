// Stands in for the Steam game server that this process hosts: it logs on at once, authenticates
// the tickets its users hand it, and has its own P2P endpoint; it listens for the other processes'
// Loopback links. Its listing details go nowhere.
using System.Collections.Generic;

namespace Steamworks
{
	public class SteamGameServer
	{
		private static uint lastAccount;

		private readonly HashSet<ulong> authSessions = new HashSet<ulong>();
		private readonly bool secure;

		private SteamGameServer(ushort gamePort, ushort queryPort, EServerMode serverMode)
		{
			this.SteamID = new SteamID(++lastAccount, SteamID.TypeAnonGameServer);
			this.QueryPort = queryPort;
			this.secure = serverMode == EServerMode.eServerModeAuthenticationAndSecure;
			this.Networking = new SteamNetworking(this.SteamID, true);
			this.Networking.GamePort = gamePort;
		}

		public SteamID SteamID { get; private set; }

		internal ushort QueryPort { get; private set; }

		internal SteamNetworking Networking { get; private set; }

		public static bool Init(uint ip, ushort steamPort, ushort gamePort, ushort queryPort, EServerMode serverMode, string version)
		{
			Shutdown();
			if (!Loopback.Listen())
			{
				return false;
			}

			SteamAPI.SteamGameServer = new SteamGameServer(gamePort, queryPort, serverMode);
			return true;
		}

		public static void Shutdown()
		{
			if (SteamAPI.SteamGameServer != null)
			{
				SteamAPI.SteamGameServer.Networking.Close();
				SteamAPI.SteamGameServer = null;
				Loopback.Stop();
			}
		}

		public static void RunCallbacks()
		{
			Loopback.Pump();
			SteamAPI_CallbackDelegate.Run(true);
		}

		public void LogOnAnonymous()
		{
			// Logon always succeeds here; a Steam game server can report SteamServerConnectFailure
			// instead.
			SteamAPI_CallbackDelegate.Post(new SteamServersConnected(), true);
			SteamAPI_CallbackDelegate.Post(new GSPolicyResponse { m_bSecure = (byte)(this.secure ? 1 : 0) }, true);
		}

		/// <summary>
		/// Posts nothing here, while Steam's LogOff ends with SteamServersDisconnected.
		/// </summary>
		public void LogOff()
		{
		}

		public bool BSecure()
		{
			return this.secure;
		}

		/// <summary>Accepts a ticket that the user it names holds, and answers with ValidateAuthTicketResponse.</summary>
		public EBeginAuthSessionResult BeginAuthSession(ref byte[] ticket, uint length, ulong steamID)
		{
			if (!SteamUser.IsTicketValid(ticket, length, steamID))
			{
				return EBeginAuthSessionResult.k_EBeginAuthSessionResultInvalidTicket;
			}

			this.authSessions.Add(steamID);
			SteamAPI_CallbackDelegate.Post(new ValidateAuthTicketResponse { m_SteamID = steamID, m_eAuthSessionResponse = EAuthSessionResponse.k_EAuthSessionResponseOK }, true);
			return EBeginAuthSessionResult.k_EBeginAuthSessionResultOK;
		}

		public void EndAuthSession(ulong steamID)
		{
			this.authSessions.Remove(steamID);
		}

		public void EnableHeartbeats(bool active)
		{
		}

		public void SetModDir(string modDir)
		{
		}

		public void SetProduct(string product)
		{
		}

		public void SetGameDescription(string description)
		{
		}

		public void SetServerName(string serverName)
		{
		}

		public void SetMaxPlayerCount(int count)
		{
		}

		public void SetPasswordProtected(bool passwordProtected)
		{
		}

		public void SetMapName(string mapName)
		{
		}

		public void SetGameTags(string tags)
		{
		}
	}
}
