/*
 * Steam-based networking service that raises events for the client connection and authentication
 * steps, incoming messages, server connection outcomes and lobby data updates. It exposes the last
 * network error, compatibility error, lobby id and Steam error as read-only properties, with
 * setter methods named after several of them. It creates, connects to and disconnects from
 * servers. P2P messages are sent in four forms: to one peer, from the server to all session
 * players, from the server to one peer, and to the server. TranslateMessage turns a received byte
 * buffer into a typed message.
 */
using Steamworks;
using System.Runtime.InteropServices;

public interface INetworkManagementService : IService
{
	event NetworkManager.ClientInitiateConnectionEventHandler ClientInitiateConnection;
    event NetworkManager.ClientAuthenticationCompleteEventHandler ClientAuthenticationComplete;
    event NetworkManager.ClientAuthenticationResponseEventHandler ClientAuthenticationResponse;
    event NetworkManager.ClientBeginAuthenticationEventHandler ClientBeginAuthentication;
    event NetworkManager.ClientConnectionStateChangedEventHandler ClientConnectionStateChanged;
    event NetworkManager.ReceiveMessageEventHandler ReceiveMessage;
    event NetworkManager.ServerConnectedEventHandler ServerConnected;
    event NetworkManager.ServerConnectionFailedEventHandler ServerConnectionFailed;
    event NetworkManager.ServerDisconnectedEventHandler ServerDisconnected;
    event NetworkManager.LobbyDataUpdateEventHandler LobbyDataUpdate;
    
	NetworkError LastNetworkError
	{
		get;
	}

	string LastNetworkCompatibilityErrorMessage
	{
		get;
	}

	NetworkCompatibilityError LastNetworkCompatibilityErrorType
	{
		get;
	}

	SteamID LastLobbySteamID
	{
		get;
	}

	int LastSteamError
	{
		get;
	}

	/// <summary>
	/// This property is write-only, because the interface declares no getter for it.
	/// </summary>
	bool PublicServer
	{
		set;
	}

	SteamID SteamIDServer
	{
		get;
	}

	SteamID SteamIDUser
	{
		get;
	}

	double Time
	{
		get;
	}

	uint ServerIPAddress
	{
		get;
	}

	ushort ServerPortNumber
	{
		get;
	}

	void ConnectToServer(SteamID steamIDServer);

	void CreateServer(int capacity);

	void CreateNullServer(int capacity);

	void Disconnect(bool panic = false);

	bool RequestLobbyData(SteamID steamIDLobby);
    
	Player Resolve(SteamID steamIDRemote);

	/// <summary>
	/// When the send mode is omitted it defaults to k_EP2PSendReliable, and the same default
	/// applies to the from-server and to-server variants.
	/// </summary>
	bool SendP2PMessage(SteamID steamIDRemote, SteamNetworking.Message message, [Optional, DefaultParameterValue(SteamNetworking.EP2PSend.k_EP2PSendReliable)] SteamNetworking.EP2PSend sendMode);

	/// <summary>
	/// Sends from the server to every player of the session connected to it.
	/// </summary>
	bool SendP2PMessage(SteamNetworking.Message message, SteamNetworking.EP2PSend sendMode);

	bool SendP2PMessageFromServer(SteamID steamIDRemote, SteamNetworking.Message message, [Optional, DefaultParameterValue(SteamNetworking.EP2PSend.k_EP2PSendReliable)] SteamNetworking.EP2PSend sendMode);

	bool SendP2PMessageToServer(SteamNetworking.Message message, [Optional, DefaultParameterValue(SteamNetworking.EP2PSend.k_EP2PSendReliable)] SteamNetworking.EP2PSend sendMode);

	void SendUpdatedSteamGameServerDetails();

	void SendUpdatedSteamGameServerFullDetails(bool quiet = false);

	void SetLastError(NetworkError networkError);

	void SetLastNetworkCompatibilityErrorMessage(NetworkCompatibilityError errorType, string errorMessage);

	void SetLastLobbySteamID(SteamID lobbySteamID);

	/// <summary>
	/// Because the buffer is passed by ref, the implementation can replace the caller's array. T
	/// needs a public parameterless constructor.
	/// </summary>
	T TranslateMessage<T>(ref byte[] buffer) where T : SteamNetworking.Message, new();
}
