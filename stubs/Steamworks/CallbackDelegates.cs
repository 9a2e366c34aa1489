// Stands in for the Steam callback handler delegates and their registrations (bound through
// Callbacks.Bind, or through a CallResult for the result of one asynchronous call).
namespace Steamworks
{
	public delegate void GameOverlayActivatedCallback(ref GameOverlayActivated message);
	public delegate void GameLobbyJoinRequestedCallback(ref GameLobbyJoinRequested message);
	public delegate void GameRichPresenceJoinRequestedCallback(ref GameRichPresenceJoinRequested message);
	public delegate void LobbyDataUpdateCallback(ref LobbyDataUpdate message);
	public delegate void P2PSessionConnectFailCallback(ref P2PSessionConnectFail message);
	public delegate void P2PSessionRequestCallback(ref P2PSessionRequest message);
	public delegate void SteamServersConnectedCallback(ref SteamServersConnected message);
	public delegate void SteamServerConnectFailureCallback(ref SteamServerConnectFailure message);
	public delegate void SteamServersDisconnectedCallback(ref SteamServersDisconnected message);
	public delegate void IPCFailureCallback(ref IPCFailure message);
	public delegate void SteamShutdownCallback(ref SteamShutdown message);
	public delegate void GSPolicyResponseCallback(ref GSPolicyResponse message);
	public delegate void ValidateAuthTicketResponseCallback(ref ValidateAuthTicketResponse message);
	public delegate void LobbyCreatedCallback(ref LobbyCreated message, bool ioFailure);
	public delegate void RequestLobbyListCallback(ref RequestLobbyList message, bool ioFailure);
	public delegate void OnAchievementStoredCallback(ref UserAchievementStored message);
	public delegate void OnUserStatsReceivedCallback(ref UserStatsReceived message);
	public delegate void OnUserStatsStoredCallback(ref UserStatsStored message);

	public sealed class SteamAPI_RegisterGameOverlayActivatedDelegate : SteamAPI_CallbackDelegate<GameOverlayActivated>
	{
		public SteamAPI_RegisterGameOverlayActivatedDelegate(GameOverlayActivatedCallback callback, bool server = false)
			: base(server, 0, (ref GameOverlayActivated message, bool ioFailure) => callback(ref message)) { }
	}

	public sealed class SteamAPI_RegisterGameLobbyJoinRequestedDelegate : SteamAPI_CallbackDelegate<GameLobbyJoinRequested>
	{
		public SteamAPI_RegisterGameLobbyJoinRequestedDelegate(GameLobbyJoinRequestedCallback callback, bool server = false)
			: base(server, 0, (ref GameLobbyJoinRequested message, bool ioFailure) => callback(ref message)) { }
	}

	public sealed class SteamAPI_RegisterGameRichPresenceJoinRequestedDelegate : SteamAPI_CallbackDelegate<GameRichPresenceJoinRequested>
	{
		public SteamAPI_RegisterGameRichPresenceJoinRequestedDelegate(GameRichPresenceJoinRequestedCallback callback, bool server = false)
			: base(server, 0, (ref GameRichPresenceJoinRequested message, bool ioFailure) => callback(ref message)) { }
	}

	public sealed class SteamAPI_RegisterLobbyDataUpdateDelegate : SteamAPI_CallbackDelegate<LobbyDataUpdate>
	{
		public SteamAPI_RegisterLobbyDataUpdateDelegate(LobbyDataUpdateCallback callback, bool server = false)
			: base(server, 0, (ref LobbyDataUpdate message, bool ioFailure) => callback(ref message)) { }
	}

	public sealed class SteamAPI_RegisterP2PSessionConnectFailDelegate : SteamAPI_CallbackDelegate<P2PSessionConnectFail>
	{
		public SteamAPI_RegisterP2PSessionConnectFailDelegate(P2PSessionConnectFailCallback callback, bool server = false)
			: base(server, 0, (ref P2PSessionConnectFail message, bool ioFailure) => callback(ref message)) { }
	}

	public sealed class SteamAPI_RegisterP2PSessionRequestDelegate : SteamAPI_CallbackDelegate<P2PSessionRequest>
	{
		public SteamAPI_RegisterP2PSessionRequestDelegate(P2PSessionRequestCallback callback, bool server = false)
			: base(server, 0, (ref P2PSessionRequest message, bool ioFailure) => callback(ref message)) { }
	}

	public sealed class SteamAPI_RegisterSteamServersConnectedDelegate : SteamAPI_CallbackDelegate<SteamServersConnected>
	{
		public SteamAPI_RegisterSteamServersConnectedDelegate(SteamServersConnectedCallback callback, bool server = false)
			: base(server, 0, (ref SteamServersConnected message, bool ioFailure) => callback(ref message)) { }
	}

	public sealed class SteamAPI_RegisterSteamServerConnectFailureDelegate : SteamAPI_CallbackDelegate<SteamServerConnectFailure>
	{
		public SteamAPI_RegisterSteamServerConnectFailureDelegate(SteamServerConnectFailureCallback callback, bool server = false)
			: base(server, 0, (ref SteamServerConnectFailure message, bool ioFailure) => callback(ref message)) { }
	}

	public sealed class SteamAPI_RegisterSteamServersDisconnectedDelegate : SteamAPI_CallbackDelegate<SteamServersDisconnected>
	{
		public SteamAPI_RegisterSteamServersDisconnectedDelegate(SteamServersDisconnectedCallback callback, bool server = false)
			: base(server, 0, (ref SteamServersDisconnected message, bool ioFailure) => callback(ref message)) { }
	}

	public sealed class SteamAPI_RegisterIPCFailureDelegate : SteamAPI_CallbackDelegate<IPCFailure>
	{
		public SteamAPI_RegisterIPCFailureDelegate(IPCFailureCallback callback, bool server = false)
			: base(server, 0, (ref IPCFailure message, bool ioFailure) => callback(ref message)) { }
	}

	public sealed class SteamAPI_RegisterSteamShutdownDelegate : SteamAPI_CallbackDelegate<SteamShutdown>
	{
		public SteamAPI_RegisterSteamShutdownDelegate(SteamShutdownCallback callback, bool server = false)
			: base(server, 0, (ref SteamShutdown message, bool ioFailure) => callback(ref message)) { }
	}

	public sealed class SteamAPI_RegisterGSPolicyResponseDelegate : SteamAPI_CallbackDelegate<GSPolicyResponse>
	{
		public SteamAPI_RegisterGSPolicyResponseDelegate(GSPolicyResponseCallback callback, bool server = false)
			: base(server, 0, (ref GSPolicyResponse message, bool ioFailure) => callback(ref message)) { }
	}

	public sealed class SteamAPI_RegisterValidateAuthTicketResponseDelegate : SteamAPI_CallbackDelegate<ValidateAuthTicketResponse>
	{
		public SteamAPI_RegisterValidateAuthTicketResponseDelegate(ValidateAuthTicketResponseCallback callback, bool server = false)
			: base(server, 0, (ref ValidateAuthTicketResponse message, bool ioFailure) => callback(ref message)) { }
	}

	public sealed class SteamAPI_RegisterLobbyCreatedDelegate : SteamAPI_CallbackDelegate<LobbyCreated>
	{
		public SteamAPI_RegisterLobbyCreatedDelegate(ulong call, LobbyCreatedCallback callback)
			: base(false, call, (ref LobbyCreated message, bool ioFailure) => callback(ref message, ioFailure)) { }
	}

	public sealed class SteamAPI_RegisterRequestLobbyListDelegate : SteamAPI_CallbackDelegate<RequestLobbyList>
	{
		public SteamAPI_RegisterRequestLobbyListDelegate(ulong call, RequestLobbyListCallback callback)
			: base(false, call, (ref RequestLobbyList message, bool ioFailure) => callback(ref message, ioFailure)) { }
	}

	public sealed class SteamAPI_OnAchievementStoredDelegate : SteamAPI_CallbackDelegate<UserAchievementStored>
	{
		public SteamAPI_OnAchievementStoredDelegate(OnAchievementStoredCallback callback)
			: base(false, 0, (ref UserAchievementStored message, bool ioFailure) => callback(ref message)) { }
	}

	public sealed class SteamAPI_OnUserStatsReceivedDelegate : SteamAPI_CallbackDelegate<UserStatsReceived>
	{
		public SteamAPI_OnUserStatsReceivedDelegate(OnUserStatsReceivedCallback callback)
			: base(false, 0, (ref UserStatsReceived message, bool ioFailure) => callback(ref message)) { }
	}

	public sealed class SteamAPI_OnUserStatsStoredDelegate : SteamAPI_CallbackDelegate<UserStatsStored>
	{
		public SteamAPI_OnUserStatsStoredDelegate(OnUserStatsStoredCallback callback)
			: base(false, 0, (ref UserStatsStored message, bool ioFailure) => callback(ref message)) { }
	}
}
