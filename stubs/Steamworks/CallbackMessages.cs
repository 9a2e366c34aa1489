// Stands in for the Steam callback and call result messages, and the P2P session state.
namespace Steamworks
{
	public struct GameOverlayActivated
	{
		public byte m_bActive;
	}

	public struct GameLobbyJoinRequested
	{
		public ulong m_steamIDLobby;
	}

	public struct GameRichPresenceJoinRequested
	{
		public string m_rgchConnect;
	}

	public struct LobbyDataUpdate
	{
		public ulong m_ulSteamIDLobby;
		public byte m_bSuccess;
	}

	public struct LobbyCreated
	{
		public EResult m_eResult;
		public ulong m_ulSteamIDLobby;
	}

	public struct RequestLobbyList
	{
		public uint m_nLobbiesMatching;
	}

	public struct P2PSessionConnectFail
	{
		public ulong m_steamIDRemote;
		public byte m_eP2PSessionError;
	}

	public struct P2PSessionRequest
	{
		public ulong m_steamIDRemote;
	}

	/// <summary>
	/// Steam's struct also has connection, error and queue fields; only the address is kept.
	/// </summary>
	public struct P2PSessionState
	{
		public uint m_nRemoteIP;
		public ushort m_nRemotePort;
	}

	public struct SteamServersConnected
	{
	}

	public struct SteamServerConnectFailure
	{
		public EResult m_eResult;
	}

	public struct SteamServersDisconnected
	{
		public EResult m_eResult;
	}

	public struct IPCFailure
	{
		public byte m_eFailureType;
	}

	public struct SteamShutdown
	{
	}

	public struct GSPolicyResponse
	{
		public byte m_bSecure;
	}

	public struct ValidateAuthTicketResponse
	{
		public ulong m_SteamID;
		public EAuthSessionResponse m_eAuthSessionResponse;
	}

	public struct UserStatsReceived
	{
		public ulong m_nGameID;
		public EResult m_eResult;
	}

	public struct UserStatsStored
	{
		public ulong m_nGameID;
		public EResult m_eResult;
	}

	public struct UserAchievementStored
	{
		public ulong m_nGameID;
		public string m_rgchAchievementName;
	}
}
