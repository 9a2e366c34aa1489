using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using SteamID = Steamworks.SteamID;

public class NetworkManager : _Manager, IDisposable, IService, INetworkManagementService
{
    #region Sync

    public event ClientAuthenticationCompleteEventHandler ClientAuthenticationComplete;

    public event ClientBeginAuthenticationEventHandler ClientBeginAuthentication;

    public event ClientAuthenticationResponseEventHandler ClientAuthenticationResponse;

    public event ClientInitiateConnectionEventHandler ClientInitiateConnection;
    
    public event LobbyDataUpdateEventHandler LobbyDataUpdate;

    public event ClientConnectionStateChangedEventHandler ClientConnectionStateChanged;

    public event ReceiveMessageEventHandler ReceiveMessage;

    public event ServerConnectedEventHandler ServerConnected;

    public event ServerConnectionFailedEventHandler ServerConnectionFailed;

    public event ServerDisconnectedEventHandler ServerDisconnected;

    public delegate void ClientAuthenticationCompleteEventHandler(Player player, bool authenticationSuccess, bool host, bool local);

    public delegate void ClientAuthenticationResponseEventHandler(Player player, bool authenticationSuccess, bool host, bool local);

    public delegate void ClientBeginAuthenticationEventHandler(SteamID steamIDClient, ref Player player, ref NetworkError networkError, int playerSlot = -1);

    public delegate void ClientInitiateConnectionEventHandler(ref int playerSlot);
    
    public delegate void LobbyDataUpdateEventHandler(ref Steamworks.LobbyDataUpdate message);

    public delegate void ClientConnectionStateChangedEventHandler(Player player, NetworkConnection.ClientConnectionState clientConnectionState, string playerName);

    public delegate void ReceiveMessageEventHandler(Proxy proxy, SteamID steamIDRemote, short id, ref byte[] bytes);

    public delegate void ServerConnectedEventHandler();

    public delegate void ServerConnectionFailedEventHandler();

    public delegate void ServerDisconnectedEventHandler();

    public const double ClientSyncInterval = 0.2f;
    public const double ClientSyncPrecision = 1000.0;


    private double lastServerSyncResponseTime;

    private double lastClientSyncTime;

    private struct ServerSyncSample
    {
        public double Latency;
        public double Offset;

        public ServerSyncSample(double latency, double offset)
        {
            this.Latency = latency;
            this.Offset = offset;
        }
    }

    private List<ServerSyncSample> serverSyncSamples = new List<ServerSyncSample>();

    private double clientSyncInterval = ClientSyncInterval;

    private Proxy SteamGameServerNetworkingProxy
    {
        get;
        set;
    }

    private Proxy SteamNetworkingProxy
    {
        get;
        set;
    }

    /// <summary>
    /// Gets a value indicating whether this <see cref="NetworkManager"/> is synchronized.
    /// </summary>
    /// <value><c>true</c> if synchronized; otherwise, <c>false</c>.</value>
    public bool Synchronized
    {
        get;
        private set;
    }

    /// <summary>
    /// Gets the sync offset.
    /// </summary>
    /// <value>The synchronize offset.</value>
    public double SyncOffset
    {
        get;
        private set;
    }

    /// <summary>
    /// Gets the system time in seconds.
    /// </summary>
    /// <value>The system time.</value>
    public double SystemTime
    {
        get
        {
            return DateTime.Now.Ticks / 10000000.0;
        }
    }

    /// <summary>
    /// Gets the current corrected time.
    /// </summary>
    /// <value>The current time.</value>
    public double Time
    {
        get
        {
            return SystemTime - SyncOffset;
        }
    }
    #region ITimeService
    protected void OnBindService(ITimeService timeService)
    {
        SyncOffset = SystemTime;
    }
    #endregion
    #region ClientSync
    protected void OnReceiveClientSyncMessage(SteamID steamIDRemote, ref NetworkMessage.ClientSyncMessage clientSyncMessage)
    {
        SendP2PMessage(Steamworks.SteamAPI.SteamGameServerNetworking, steamIDRemote, new NetworkMessage.ServerSyncResponseMessage
        {
            SendTime = clientSyncMessage.SendTime,
            ReplyTime = Time
        }, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendUnreliableNoDelay);
    }

    protected void OnReceiveServerSyncResponseMessage(ref NetworkMessage.ServerSyncResponseMessage serverSyncResponseMessage)
    {
        this.lastServerSyncResponseTime = SystemTime;

        double latency = (SystemTime - serverSyncResponseMessage.SendTime) * 0.5d;

        double offset = SystemTime - serverSyncResponseMessage.ReplyTime - latency;

        this.serverSyncSamples.Add(new ServerSyncSample(latency, offset * ClientSyncPrecision));

        if (1 == serverSyncSamples.Count)
        {
            SyncOffset = offset;
        }
        else if (5 <= serverSyncSamples.Count)
        {
            int currentSampleCount = serverSyncSamples.Count;

            double average = 0;

            for (int i = 0; i < serverSyncSamples.Count; i++)
            {
                average += serverSyncSamples[i].Offset;
            }

            average /= (float)serverSyncSamples.Count;

            double variance = 0.0d;

            for (int i = 0; i < serverSyncSamples.Count; i++)
            {
                double s = average - serverSyncSamples[i].Offset;
                variance += s * s;
            }

            variance /= (float)(serverSyncSamples.Count - 1);

            offset = 0.0d;

            int ii = 0;
            while (ii < serverSyncSamples.Count)
            {
                double differance = Math.Abs(average - serverSyncSamples[ii].Offset);

                if (differance <= Math.Sqrt(variance))
                {
                    offset += serverSyncSamples[ii].Offset;
                    ++ii;
                }
                else
                {
                    serverSyncSamples.RemoveAt(ii);
                }
            }

            offset /= serverSyncSamples.Count;

            SyncOffset = offset / ClientSyncPrecision;

            if (currentSampleCount == serverSyncSamples.Count)
            {                
                this.clientSyncInterval += 1;

                if (!Synchronized)
                {
                    Synchronized = true;

                    Diagnostics.Log("---- TIME SYNCHRONIZED ----");
                }
            }
        }
    }

    private void Sync(bool reset = false)
    {
        if (reset)
        {
            this.serverSyncSamples = new List<ServerSyncSample>();
            this.clientSyncInterval = ClientSyncInterval;
            SyncOffset = SystemTime;
            Synchronized = false;

            // Sync is always done on hosts
            if (null != SteamGameServer)
            {
                 Synchronized = true;
            }

            return;
        }

        if (null != SteamGameServer)
        {
            return;
        }

        switch (ClientConnectionState)
        {
            case NetworkConnection.ClientConnectionState.ClientConnectedPendingAuthentication:
            case NetworkConnection.ClientConnectionState.ClientConnectedAndAuthenticated:
                if ((serverSyncSamples.Count < 9) &&
                    (SystemTime - this.lastClientSyncTime >= this.clientSyncInterval))
                {
                    this.lastClientSyncTime = SystemTime;

                    SendP2PMessageToServer(new NetworkMessage.ClientSyncMessage
                    {
                        SendTime = SystemTime
                    }, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendUnreliableNoDelay);
                }
                break;
        }
    }
    #endregion
    #endregion
    #region Generic

    public NetworkManager()
    {
        Name = "NetworkManager";
        
        LastNetworkError = NetworkError.None;
        
        SteamCallbacks = new Steamworks.Callbacks();
        
        SteamGameCallbacks = new Steamworks.Callbacks();

        ClientConnectionState = NetworkConnection.ClientConnectionState.ClientNotConnected;
        ServerConnectionState = NetworkConnection.ServerConnectionState.ServerNotConnected;

        receiveMessagesBuffer = new byte[ReceiveMessagesDefaultBufferSize];
        receiveMessagesBufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(receiveMessagesBuffer, System.Runtime.InteropServices.GCHandleType.Pinned);
    }

    internal static bool IsDebugBuild
    {
        get
        {
            return false;
        }
    }

    internal const uint SteamAppId = 208140;

    internal const Steamworks.SteamMatchMaking.ELobbyType LobbyTypePublic = Steamworks.SteamMatchMaking.ELobbyType.k_ELobbyTypePublic;
    internal const Steamworks.SteamMatchMaking.ELobbyType LobbyTypePrivate = Steamworks.SteamMatchMaking.ELobbyType.k_ELobbyTypeFriendsOnly;
    internal const uint ReceiveMessagesDefaultBufferSize = 1024;

    internal const float ConnectionTimeoutInSeconds = 20;
    internal const float KeepAliveIntervalInSeconds = 1;
    internal const float KeepAliveThresholdInSeconds = 5;
    internal const int UpdateSteamGameServerDetailsRefreshInterval = 10;

    public const ushort GamePort = 27015;
    public const ushort QueryPort = 27016;

    private byte[] receiveMessagesBuffer;
    private System.Runtime.InteropServices.GCHandle receiveMessagesBufferHandle;
    private bool disposed;
    private uint serverIPAddress;
    private ushort serverPortNumber;
    private uint authenticationTicket;
    private ISessionManagementService sessionManagementService;
    private Steamworks.CallResult lobbyCreatedCallResult;
    private bool publicServer = true;
    private int updateSteamGameServerDetailsInterval = UpdateSteamGameServerDetailsRefreshInterval;
    private bool postDisconnect = true;

    /// <summary>
    /// Gets the Steam ipaddress.
    /// </summary>
    /// <value>The Steam ipaddress.</value>
    public uint ServerIPAddress
    {
        get
        {
            return serverIPAddress;
        }
    }
    /// <summary>
    /// Gets the Steam port.
    /// </summary>
    /// <value>The Steam port.</value>
    public ushort ServerPortNumber
    {
        get
        {
            return serverPortNumber;
        }
    }

    ~NetworkManager()
    {
        Dispose(false);
    }
	#endregion
	#region NetworkConnection

	/// <summary>
	/// Gets the state of the client connection.
	/// </summary>
	/// <value>The state of the connection.</value>
	public NetworkConnection.ClientConnectionState ClientConnectionState
	{
		get;
		private set;
	}
	/// <summary>
	/// Gets the last connection attempt retry time.
	/// </summary>
	/// <value>The last connection attempt retry time.</value>
	public double LastConnectionAttemptRetryTime
	{
		get;
		private set;
	}
	/// <summary>
	/// Gets the last network data received time.
	/// </summary>
	/// <value>The last network data received time.</value>
	public double LastNetworkDataReceivedTime
	{
		get;
		private set;
	}
	/// <summary>
	/// Gets the last error.
	/// </summary>
	/// <value>The last error.</value>
	public NetworkError LastNetworkError
	{
		get;
		private set;
	}

	/// <summary>
	/// Gets the last network compatibility error message.
	/// </summary>
	/// <value>The last network compatibility error message.</value>
	public string LastNetworkCompatibilityErrorMessage
	{
		get;
		private set;
	}
	/// <summary>
	/// Gets the type of the last network compatibility error.
	/// </summary>
	/// <value>The type of the last network compatibility error.</value>
	public NetworkCompatibilityError LastNetworkCompatibilityErrorType
	{
		get;
		private set;
	}
	/// <summary>
	/// Gets the last joined lobby SteamID.
	/// </summary>
	/// <value>The last joined lobby SteamID.</value>
	public SteamID LastLobbySteamID
	{
		get;
		private set;
	}
	/// <summary>
	/// Gets the last steam error.
	/// </summary>
	/// <value>The last steam error.</value>
	public int LastSteamError
	{
		get;
		private set;
	}
	/// <summary>
	/// Gets the last ping time.
	/// </summary>
	/// <value>The last ping time.</value>
	public double LastPingTime
	{
		get;
		private set;
	}
	/// <summary>
	/// Gets or sets a value indicating whether this instace of the game should heartbeat with the Steam matchmaking master server.
	/// </summary>
	/// <value><c>true</c> if server available; otherwise, <c>false</c>.</value>
	public bool PublicServer
	{
		set
		{
			this.publicServer = value;

			if (null != SteamGameServer)
			{
				SteamGameServer.EnableHeartbeats(this.publicServer);
			}

			if (null != SteamIDLobby)
			{
                Steamworks.SteamAPI.SteamMatchMaking.SetLobbyType(SteamIDLobby, this.publicServer ? LobbyTypePublic : LobbyTypePrivate);
            }
		}
	}

    /// <summary>
    /// Gets the state of the server connection.
    /// </summary>
    /// <value>The state of the connection.</value>
    public NetworkConnection.ServerConnectionState ServerConnectionState
	{
		get;
		private set;
	}
	/// <summary>
	/// Gets the name of the server.
	/// </summary>
	/// <value>The name of the server.</value>
	public string ServerName
	{
		get;
		private set;
	}
	/// <summary>
	/// Gets the steam id lobby.
	/// </summary>
	/// <value>The steam id lobby.</value>
	public SteamID SteamIDLobby
	{
		get;
		private set;
	}
	/// <summary>
	/// Gets the steam id server.
	/// </summary>
	/// <value>The steam id server.</value>
	public SteamID SteamIDServer
	{
		get;
		private set;
	}
	/// <summary>
	/// Gets the steam id client.
	/// </summary>
	/// <value>The steam id client.</value>
	public SteamID SteamIDUser
	{
		get;
		private set;
	}
    private Steamworks.Callbacks SteamCallbacks
	{
		get;
		set;
	}
	private Steamworks.Callbacks SteamGameCallbacks
	{
		get;
		set;
	}
	private Steamworks.SteamGameServer SteamGameServer
	{
		get;
		set;
	}
	/// <summary>
	/// Sends the p2 p message now.
	/// </summary>
	/// <param name="args">Arguments: (Steamworks.SteamNetworking)steamNetworking, (SteamID)steamIDRemote, (Steamworks.SteamNetworking.Message)message, (Steamworks.SteamNetworking.EP2PSend)(sendMode).</param>
	private void SendP2PMessageNow(object[] args)
	{
		Diagnostics.Assert(4 == args.Length);

		SendP2PMessage((Steamworks.SteamNetworking)args[0], (SteamID)args[1], (Steamworks.SteamNetworking.Message)args[2], (Steamworks.SteamNetworking.EP2PSend)((int)args[3]), false);
	}
	/// <summary>
	/// Sends the p2 p message.
	/// </summary>
	/// <returns><c>true</c>, if p2 p message was sent, <c>false</c> otherwise.</returns>
	/// <param name="steamNetworking">Steam networking.</param>
	/// <param name="steamIDRemote">Steam identifier remote.</param>
	/// <param name="message">Message.</param>
	/// <param name="sendMode">Send mode.</param>
	/// <param name="emulateNetwork">If set to <c>true</c> emulate network.</param>
    public bool SendP2PMessage(Steamworks.SteamNetworking steamNetworking, SteamID steamIDRemote, Steamworks.SteamNetworking.Message message, Steamworks.SteamNetworking.EP2PSend sendMode = Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliable, bool emulateNetwork = true)
	{
		if ((emulateNetwork) &&
			(IsDebugBuild))
		{
			NetworkEmulation.NetworkEmulator.Instance.SendMessageWithSim(new NetworkEmulation.NetworkEmulator.SendMessageHandler(SendP2PMessageNow), new object[] { steamNetworking, steamIDRemote, message, sendMode });

			return true;
		}

		if (null == steamNetworking)
		{
			return false;
		}

        bool result = false;

        System.Runtime.InteropServices.GCHandle sendMessageGCHandle = new System.Runtime.InteropServices.GCHandle();
        
		try {
            byte[] bytes = message.Pack();

            sendMessageGCHandle = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);

            result = steamNetworking.SendP2PPacket((ulong)steamIDRemote, sendMessageGCHandle.AddrOfPinnedObject(), (uint)bytes.Length, sendMode, 0);
		}
		catch (Exception exception) {
			throw exception;
		}
        finally {
            // release resources
            sendMessageGCHandle.Free();
        }

        return result;
	}
	/// <summary>
	/// Sends the p2 p message.
	/// </summary>
	/// <returns><c>true</c>, if p2 p message was sent, <c>false</c> otherwise.</returns>
	/// <param name="steamIDRemote">Steam identifier remote.</param>
	/// <param name="message">Message.</param>
	/// <param name="sendMode">Send mode.</param>
    public bool SendP2PMessage(SteamID steamIDRemote, Steamworks.SteamNetworking.Message message, Steamworks.SteamNetworking.EP2PSend sendMode = Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliable)
    {
        return SendP2PMessage(Steamworks.SteamAPI.SteamNetworking, steamIDRemote, message, sendMode);
    }
	/// <summary>
	/// Sends the p2 p message from server (game server).
	/// </summary>
	/// <returns><c>true</c>, if p2 p message from server was sent, <c>false</c> otherwise.</returns>
	/// <param name="steamIDRemote">Steam identifier remote.</param>
	/// <param name="message">Message.</param>
	/// <param name="sendMode">Send mode.</param>
	public bool SendP2PMessageFromServer(SteamID steamIDRemote, Steamworks.SteamNetworking.Message message, Steamworks.SteamNetworking.EP2PSend sendMode = Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliable)
	{
		Diagnostics.Assert(null != SteamGameServerNetworkingProxy);
		Diagnostics.Assert(null != SteamGameServerNetworkingProxy.SteamNetworking);

        return SendP2PMessage(SteamGameServerNetworkingProxy.SteamNetworking, steamIDRemote, message, sendMode);
	}
	/// <summary>
	/// Sends the message from the server to every player of the session that is connected to it.
	/// </summary>
	/// <returns><c>true</c> when every send succeeded.</returns>
	public bool SendP2PMessage(Steamworks.SteamNetworking.Message message, Steamworks.SteamNetworking.EP2PSend sendMode)
	{
		bool sent = true;
		foreach (Player player in sessionManagementService.Session.Players)
		{
			if (null != player && null != player.NetworkConnection)
			{
				sent &= SendP2PMessageFromServer(player.NetworkConnection.SteamID, message, sendMode);
			}
		}
		return sent;
	}
	/// <summary>
	/// Sends the p2 p message to the server from the client to server.
	/// </summary>
	/// <returns><c>true</c>, if p2 p message to server was sent, <c>false</c> otherwise.</returns>
	/// <param name="message">Message.</param>
	/// <param name="sendMode">Send mode.</param>
	public bool SendP2PMessageToServer(Steamworks.SteamNetworking.Message message, Steamworks.SteamNetworking.EP2PSend sendMode = Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliable)
	{
        return SendP2PMessage(Steamworks.SteamAPI.SteamNetworking, SteamIDServer, message, sendMode);
	}

	/// <summary>
	/// Disconnect this instance.
	/// </summary>
	public void Disconnect(bool panic = false)
	{
        Diagnostics.Log("[NetworkManager] Disconnect: disconnecting...", "(panic(" + panic + ")), (post(" + postDisconnect +  "))");

		postDisconnect = false;

        if (NetworkConnection.ClientConnectionState.ClientNotConnected != ClientConnectionState)
		{
			switch (ClientConnectionState)
			{
                case NetworkConnection.ClientConnectionState.ClientConnecting:
                case NetworkConnection.ClientConnectionState.ClientConnectedPendingAuthentication:
                    OnServerConnectionFailed();
                    break;

                case NetworkConnection.ClientConnectionState.ClientConnectedAndAuthenticated:
                    break;
            }

            if (0 != authenticationTicket)
            {
                Steamworks.SteamAPI.SteamUser.CancelAuthTicket(authenticationTicket);

                authenticationTicket = 0;
				
				SendP2PMessageToServer(new NetworkMessage.ClientLeavingServerMessage(), Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliable);
            }

			ClientConnectionState = NetworkConnection.ClientConnectionState.ClientNotConnected;
		}

        if (NetworkConnection.ServerConnectionState.ServerNotConnected != ServerConnectionState)
        {
            OnServerDisconnected();

            if (null != SteamIDServer)
            {
                if (SteamIDServer.IsValid)
                {
                    Diagnostics.Log("[NetworkManager] Disconnect: closing p2p session with user...");

                    Steamworks.SteamAPI.SteamNetworking.CloseP2PSessionWithUser((ulong)SteamIDServer);
                }
            }
        }

		Diagnostics.Log("[NetworkManager] Disconnect: unbinding game callbacks...");

		SteamGameCallbacks.UnbindAll();

		Diagnostics.Log("[NetworkManager] Disconnect: releasing client callbacks...");
		
		SteamClientCallbacks.CallbackIPCFailure = null;
		SteamClientCallbacks.CallbackP2PSessionConnectFail = null;
		SteamClientCallbacks.CallbackP2PSessionRequest = null;
		SteamClientCallbacks.CallbackSteamServerConnectFailure = null;
		SteamClientCallbacks.CallbackSteamServersConnected = null;
		SteamClientCallbacks.CallbackSteamServersDisconnected = null;
		SteamClientCallbacks.CallbackSteamShutdown = null;

        Diagnostics.Log("[NetworkManager] Disconnect: releasing server callbacks...");

        SteamServerCallbacks.CallbackSteamServersConnected = null;
        SteamServerCallbacks.CallbackSteamServerConnectFailure = null;
        SteamServerCallbacks.CallbackSteamServersDisconnected = null;
        SteamServerCallbacks.CallbackGSPolicyResponse = null;
        SteamServerCallbacks.CallbackValidateAuthTicketResponse = null;
        SteamServerCallbacks.CallbackP2PSessionRequest = null;
        SteamServerCallbacks.CallbackP2PSessionConnectFail = null;

        if (null != lobbyCreatedCallResult) {
            lobbyCreatedCallResult.Dispose();

            lobbyCreatedCallResult = null;
        }
        SteamServerCallbacks.CallbackLobbyCreated = null;

        if (null != SteamGameServer)
		{
            Diagnostics.Log("[NetworkManager] Disconnect: setting heartbeats off...");

            SteamGameServer.EnableHeartbeats(false);

			foreach (Player player in sessionManagementService.Session.Players)
			{
                if (null == player.NetworkConnection)
                {
                    continue;
                }

				SendP2PMessage(Steamworks.SteamAPI.SteamGameServerNetworking, player.NetworkConnection.SteamID, new NetworkMessage.ServerExitingMessage(), Steamworks.SteamNetworking.EP2PSend.k_EP2PSendUnreliable);
			}

			this.SteamGameServerNetworkingProxy = null;

            Diagnostics.Log("[NetworkManager] Disconnect: logging off...");

            SteamGameServer.LogOff();

			Diagnostics.Log("[NetworkManager] Disconnect: shutting down the game server...");

            Steamworks.SteamGameServer.Shutdown();

			SteamGameServer = null;
		}

		if (null != SteamIDLobby)
		{
            Diagnostics.Log("[NetworkManager] Disconnect: leaving lobby...");

            Steamworks.SteamAPI.SteamMatchMaking.LeaveLobby(SteamIDLobby);

			SteamIDLobby = null;
		}

		SteamIDServer = null;
	}
	public void Dispose()
	{
		Dispose(true);
	}

	/// <summary>
	/// Connects to server.
	/// </summary>
	/// <param name="steamIDServer">Steam identifier server.</param>
	public void ConnectToServer(SteamID steamIDServer)
	{
		Disconnect(false);

		SteamClientCallbacks.CallbackIPCFailure = new Steamworks.IPCFailureCallback(SteamClientCallbacks_IPCFailure);
		SteamClientCallbacks.CallbackP2PSessionConnectFail = new Steamworks.P2PSessionConnectFailCallback(SteamClientCallbacks_P2PSessionConnectFail);
		SteamClientCallbacks.CallbackP2PSessionRequest = new Steamworks.P2PSessionRequestCallback(SteamClientCallbacks_P2PSessionRequest);
		SteamClientCallbacks.CallbackSteamServerConnectFailure = new Steamworks.SteamServerConnectFailureCallback(SteamClientCallbacks_SteamServerConnectFailure);
		SteamClientCallbacks.CallbackSteamServersConnected = new Steamworks.SteamServersConnectedCallback(SteamClientCallbacks_SteamServersConnected);
		SteamClientCallbacks.CallbackSteamServersDisconnected = new Steamworks.SteamServersDisconnectedCallback(SteamClientCallbacks_SteamServersDisconnected);
		SteamClientCallbacks.CallbackSteamShutdown = new Steamworks.SteamShutdownCallback(SteamClientCallbacks_SteamShutdown);
		
		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterIPCFailureDelegate(SteamClientCallbacks.CallbackIPCFailure));
		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterP2PSessionConnectFailDelegate(SteamClientCallbacks.CallbackP2PSessionConnectFail));
		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterP2PSessionRequestDelegate(SteamClientCallbacks.CallbackP2PSessionRequest));
		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterSteamServerConnectFailureDelegate(SteamClientCallbacks.CallbackSteamServerConnectFailure));
		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterSteamServersConnectedDelegate(SteamClientCallbacks.CallbackSteamServersConnected));
		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterSteamServersDisconnectedDelegate(SteamClientCallbacks.CallbackSteamServersDisconnected));
		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterSteamShutdownDelegate(SteamClientCallbacks.CallbackSteamShutdown));

		OnServerConnected();

        InitiateServerConnection(steamIDServer);
	}
	/// <summary>
	/// Creates the server.
	/// </summary>
	/// <param name="capacity">Capacity.</param>
	public void CreateServer(int capacity)
	{
		Disconnect(false);

		SteamServerCallbacks.CallbackGSPolicyResponse = new Steamworks.GSPolicyResponseCallback(SteamServerCallbacks_GSPolicyResponse);
		SteamServerCallbacks.CallbackP2PSessionConnectFail = new Steamworks.P2PSessionConnectFailCallback(SteamServerCallbacks_P2PSessionConnectFail);
		SteamServerCallbacks.CallbackP2PSessionRequest = new Steamworks.P2PSessionRequestCallback(SteamServerCallbacks_P2PSessionRequest);
		SteamServerCallbacks.CallbackSteamServerConnectFailure = new Steamworks.SteamServerConnectFailureCallback(SteamServerCallbacks_SteamServerConnectFailure);
		SteamServerCallbacks.CallbackSteamServersConnected = new Steamworks.SteamServersConnectedCallback(SteamServerCallbacks_SteamServersConnected);
		SteamServerCallbacks.CallbackSteamServersDisconnected = new Steamworks.SteamServersDisconnectedCallback(SteamServerCallbacks_SteamServersDisconnected);
		SteamServerCallbacks.CallbackValidateAuthTicketResponse = new Steamworks.ValidateAuthTicketResponseCallback(SteamServerCallbacks_ValidateAuthTicketResponse);
        SteamServerCallbacks.CallbackLobbyCreated = new Steamworks.LobbyCreatedCallback(SteamServerCallbacks_LobbyCreated);

        SteamClientCallbacks.CallbackIPCFailure = new Steamworks.IPCFailureCallback(SteamClientCallbacks_IPCFailure);
        SteamClientCallbacks.CallbackP2PSessionConnectFail = new Steamworks.P2PSessionConnectFailCallback(SteamClientCallbacks_P2PSessionConnectFail);
        SteamClientCallbacks.CallbackP2PSessionRequest = new Steamworks.P2PSessionRequestCallback(SteamClientCallbacks_P2PSessionRequest);
        SteamClientCallbacks.CallbackSteamServerConnectFailure = new Steamworks.SteamServerConnectFailureCallback(SteamClientCallbacks_SteamServerConnectFailure);
        SteamClientCallbacks.CallbackSteamServersConnected = new Steamworks.SteamServersConnectedCallback(SteamClientCallbacks_SteamServersConnected);
        SteamClientCallbacks.CallbackSteamServersDisconnected = new Steamworks.SteamServersDisconnectedCallback(SteamClientCallbacks_SteamServersDisconnected);
        SteamClientCallbacks.CallbackSteamShutdown = new Steamworks.SteamShutdownCallback(SteamClientCallbacks_SteamShutdown);

        SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterGSPolicyResponseDelegate(SteamServerCallbacks.CallbackGSPolicyResponse, true));
		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterP2PSessionConnectFailDelegate(SteamServerCallbacks.CallbackP2PSessionConnectFail, true));
        SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterP2PSessionRequestDelegate(SteamServerCallbacks.CallbackP2PSessionRequest, true));
		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterSteamServerConnectFailureDelegate(SteamServerCallbacks.CallbackSteamServerConnectFailure, true));
		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterSteamServersConnectedDelegate(SteamServerCallbacks.CallbackSteamServersConnected, true));
		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterSteamServersDisconnectedDelegate(SteamServerCallbacks.CallbackSteamServersDisconnected, true));
		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterValidateAuthTicketResponseDelegate(SteamServerCallbacks.CallbackValidateAuthTicketResponse, true));

		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterIPCFailureDelegate(SteamClientCallbacks.CallbackIPCFailure));
		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterP2PSessionConnectFailDelegate(SteamClientCallbacks.CallbackP2PSessionConnectFail));
		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterP2PSessionRequestDelegate(SteamClientCallbacks.CallbackP2PSessionRequest));
		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterSteamServerConnectFailureDelegate(SteamClientCallbacks.CallbackSteamServerConnectFailure));
		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterSteamServersConnectedDelegate(SteamClientCallbacks.CallbackSteamServersConnected));
		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterSteamServersDisconnectedDelegate(SteamClientCallbacks.CallbackSteamServersDisconnected));
		SteamGameCallbacks.Bind(new Steamworks.SteamAPI_RegisterSteamShutdownDelegate(SteamClientCallbacks.CallbackSteamShutdown));

		Steamworks.EServerMode serverMode = Steamworks.EServerMode.eServerModeAuthenticationAndSecure;

		if (Steamworks.SteamGameServer.Init(0, 8766, GamePort, QueryPort, serverMode, "1.0.0.0"))
		{
			Diagnostics.Log("[NetworkManager] CreateServer: Steamworks.SteamGameServer.Init... Passed.");

			SteamGameServer = Steamworks.SteamAPI.SteamGameServer;

			if (null != SteamGameServer)
			{
				SteamGameServerNetworkingProxy = new Proxy(this, Steamworks.SteamAPI.SteamGameServerNetworking, NetworkRole.Authority);
				
				Diagnostics.Log("[NetworkManager] CreateServer: Steamworks.SteamAPI.SteamGameServer.LogOnAnonymous...");

				SteamGameServer.SetModDir("endlessspace");
				SteamGameServer.SetProduct(Application.Name);
				SteamGameServer.SetGameDescription(Game.Description);
				SteamGameServer.LogOnAnonymous();
				SteamGameServer.EnableHeartbeats(publicServer);

                Diagnostics.Assert(NetworkConnection.ServerConnectionState.ServerNotConnected == ServerConnectionState);

                ServerConnectionState = NetworkConnection.ServerConnectionState.ServerConnecting;

                return;
			}

			Diagnostics.LogError("[NetworkManager] CreateServer: no steam game server.");
		}
		else
		{
			Diagnostics.LogError("[NetworkManager] CreateServer: Steamworks.SteamGameServer.Init... Failed.");
		}

		// if we've made it this far we've failed!!
        OnServerConnectionFailed();

		Disconnect(false);
	}
    public void CreateNullServer(int capacity)
    {
        Disconnect(false);

        OnServerConnected();

        InitiateNullServerConnection();
    }

    /// <summary>
    /// Requests the lobby data.
    /// </summary>
    /// <returns><c>true</c>, if lobby data was requested, <c>false</c> otherwise.</returns>
    /// <param name="steamIDLobby">Steam identifier lobby.</param>
    public bool RequestLobbyData(SteamID steamIDLobby)
	{
        if (null == steamIDLobby)
        {
            return false;
        }

        if (false == steamIDLobby.IsValid)
        {
            return false;
        }

		Steamworks.SteamMatchMaking steamMatchMaking = Steamworks.SteamAPI.SteamMatchMaking;

        if (null != steamMatchMaking)
        {
            return steamMatchMaking.RequestLobbyData(steamIDLobby);
        }

        return false;
	}
    /// <summary>
    /// Resolve the specified steamIDRemote.
    /// </summary>
    /// <param name="steamIDRemote">Steam identifier remote.</param>
    public Player Resolve(ulong steamIDRemote)
    {
        return Resolve(new SteamID(steamIDRemote));
    }
	/// <summary>
	/// Resolve the specified steamIDRemote.
	/// </summary>
	/// <param name="steamIDRemote">Steam identifier remote.</param>
	public Player Resolve(SteamID steamIDRemote)
	{
		if ((null == sessionManagementService.Session) ||
			(false == sessionManagementService.Session.Opened))
		{
			return null;
		}
		
		for (int i = 0; i < sessionManagementService.Session.Players.Count; i++)
		{
            if (null == sessionManagementService.Session.Players[i].NetworkConnection)
            {
                continue;
            }

			if (sessionManagementService.Session.Players[i].NetworkConnection.SteamID == steamIDRemote)
			{
				return sessionManagementService.Session.Players[i];
			}
		}

		if (steamIDRemote == SteamIDServer)
		{
			return sessionManagementService.Session.Players[0];
		}

		return null;
	}

	/// <summary>
	/// Sends the updated steam game server details to Steam ((hopefully) cached server browser entries).
	/// </summary>
	public void SendUpdatedSteamGameServerDetails()
	{
		if ((null != SteamGameServer) && 
            (null != SteamIDLobby))
		{
            Steamworks.SteamMatchMaking steamMatchMaking = Steamworks.SteamAPI.SteamMatchMaking;

			int players = 0;

			foreach (Player player in sessionManagementService.Session.Players)
			{
				if (null != player.NetworkConnection)
				{
					players++;
				}
				else if ((player.Locked) &&
                    (false == player.Tags.Contains("Pirates")))
                {
                    players++;
                }
                else if (false == string.IsNullOrEmpty(player.AssociatedSteamID))
				{
					players++;
				}
			}

            steamMatchMaking.SetLobbyData(SteamIDLobby, "players", players.ToString());
		}
	}

	/// <summary>
	/// Sends the updated steam game server full details to Steam ((hopefully) cached server browser entries).
    /// </summary>
	public void SendUpdatedSteamGameServerFullDetails(bool quiet = false)
	{
        bool verify = true;

        if (null != SteamGameServer)
		{
            ServerName = Steamworks.SteamAPI.SteamFriends.GetFriendPersonaName(this.SteamIDUser) + "'s";

            Diagnostics.Assert(ServerName.Length < 64);

            SteamGameServer.SetServerName(ServerName);

            int maxPlayerCount = sessionManagementService.Session.Capacity;

            maxPlayerCount -= 1;

            SteamGameServer.SetMaxPlayerCount(maxPlayerCount);
            SteamGameServer.SetPasswordProtected(false);

            IGameService gameService = _Services.GetService<IGameService>();

            Diagnostics.Assert(null != gameService);
            Diagnostics.Assert(verify == gameService.Ready);


            string mapname = gameService.GameInfo.GalaxyConfiguration.GetValue<string>("GalaxyShape", "GalaxyShape") +
                "," +
                gameService.GameInfo.GalaxyConfiguration.GetValue<string>("GalaxySize", "GalaxySize");

            if (mapname.Length >= 32)
            {
                // galaxyshape,galaxysize
                mapname = gameService.GameInfo.GalaxyConfiguration.GetValue<string>("GalaxyShape", "GalaxyShape");

                // galaxyshape
                if (mapname.Length >= 32)
                {
                    mapname = string.Empty;
                }
            }

            SteamGameServer.SetMapName(mapname);

            string tags = gameService.GameInfo.Turn + "," +
                            gameService.GameInfo.GameDifficulty + "," +
                            gameService.GameInfo.GameSpeed;
            
            if (null != gameService.GameInfo.GameSaveDescriptor)
            {
                if (false == quiet)
                {
                    Diagnostics.Log("[NetworkManager] SendUpdatedSteamGameServerFullDetails: game save detected!");
                }

                tags += ",SV";
            }

            SteamGameServer.SetGameTags(tags);

            if (false == quiet)
            {
                Diagnostics.Log("[NetworkManager] SendUpdatedSteamGameServerFullDetails: server name = " + ServerName + ", max player count = " + sessionManagementService.Session.Capacity + ", mapname = " + mapname + ", tags = " + tags + ".");
            }

			if (null != SteamIDLobby)
			{
                Steamworks.SteamMatchMaking steamMatchMaking = Steamworks.SteamAPI.SteamMatchMaking;

				steamMatchMaking.SetLobbyData(SteamIDLobby, "name", ServerName);
				steamMatchMaking.SetLobbyData(SteamIDLobby, "mapname", mapname);

				int players = 0;

				foreach (Player player in sessionManagementService.Session.Players)
				{
					if (null != player.NetworkConnection)
					{
						players++;
					}
					else if ((player.Locked) &&
                            (false == player.Tags.Contains("Pirates")))
                    { 
                        players++;
                    }
                }

                steamMatchMaking.SetLobbyData(SteamIDLobby, "players", players.ToString());
				steamMatchMaking.SetLobbyData(SteamIDLobby, "maxplayers", maxPlayerCount.ToString());

				steamMatchMaking.SetLobbyData(SteamIDLobby, "sessionmode", sessionManagementService.Session.SessionMode.ToString());

				steamMatchMaking.SetLobbyData(SteamIDLobby, "turn", gameService.GameInfo.Turn.ToString());
				steamMatchMaking.SetLobbyData(SteamIDLobby, "gamedifficulty", gameService.GameInfo.GameDifficulty.ToString());
                steamMatchMaking.SetLobbyData(SteamIDLobby, "gamespeed", gameService.GameInfo.GameSpeed.ToString());

                steamMatchMaking.SetLobbyData(SteamIDLobby, "host", this.SteamIDUser.ToString());

				steamMatchMaking.SetLobbyData(SteamIDLobby, "appversion", Application.Version.ToLong().ToString("X16"));
                steamMatchMaking.SetLobbyData(SteamIDLobby, "dlcname", Application.CurrentDLCName);

                if (null != Modification.Current)
				{
					steamMatchMaking.SetLobbyData(SteamIDLobby, "moddir", Modification.Current.ModDir);
					steamMatchMaking.SetLobbyData(SteamIDLobby, "modversion", Modification.Current.Version.ToLong().ToString("X16"));
					steamMatchMaking.SetLobbyData(SteamIDLobby, "modhash", Modification.Current.Hash);
				}
				else
				{
					steamMatchMaking.SetLobbyData(SteamIDLobby, "modhash", Modification.Public.Hash);
				}
			}
		}

        SendUpdatedSteamGameServerDetails();
	}

	/// <summary>
	/// Sets the last error.
	/// </summary>
	/// <param name="networkError">Network error.</param>
	public void SetLastError(NetworkError networkError)
	{
		LastNetworkError = networkError;
		LastSteamError = 0;
    }

	/// <summary>
	/// Sets the last network compatibility error message.
	/// </summary>
	/// <param name="errorType">Error type.</param>
	/// <param name="errorMessage">Error message.</param>
	public void SetLastNetworkCompatibilityErrorMessage(NetworkCompatibilityError errorType, string errorMessage)
	{
		LastNetworkCompatibilityErrorType = errorType;
        LastNetworkCompatibilityErrorMessage = errorMessage;
	}
	/// <summary>
	/// Sets the last lobby Steam ID.
	/// </summary>
	/// <param name="lobbySteamID">Lobby Steam ID.</param>
	public void SetLastLobbySteamID(SteamID lobbySteamID)
	{
		LastLobbySteamID = lobbySteamID;
    }

	/// <summary>
	/// Translates the message.
	/// </summary>
	/// <returns>The message.</returns>
	/// <param name="buffer">Buffer.</param>
    public T TranslateMessage<T>(ref byte[] buffer) where T : Steamworks.SteamNetworking.Message, new()
	{
        T message = new T();

		message.Unpack(buffer);

        return message;
	}
	/// <summary>
	/// Kicks the player off server.
	/// </summary>
	/// <param name="player">Player.</param>
	internal void KickPlayerOffServer(Player player)
	{
		if (null == SteamGameServer)
		{
			return;
		}

        if (null != player)
        {
            if (null != player.NetworkConnection)
            {
                if (player.NetworkConnection.SteamID.IsValid)
                {
                    Diagnostics.LogWarning("[NetworkManager] KickPlayerOfServer: kicking player '" + player.Name + "' of server.");

                    AuthenticationComplete(player, false, NetworkError.AuthenticationFailKicked);

                    player.AssociatedSteamID = string.Empty;
                }
            }
        }
	}
    #endregion
    #region _Service
    bool IService.Ready
    {
        get
        {
            return base.Ready;
        }
    }

    protected override IEnumerator BindServices()
    {
        yield return StartCoroutine(RestartAppIfNecessary());
        
        yield return StartCoroutine(BindService<ITimeService>(delegate(ITimeService service)
        {
            OnBindService(service);
        }));
        yield return StartCoroutine(BindService<ISessionManagementService>(delegate(ISessionManagementService service)
        {
            sessionManagementService = service;
        }));
        
        if (false == Steamworks.SteamAPI.Init())
        {
            UnityEngine.Application.Quit();

            while (true)
            {
                yield return new WaitForSeconds(0.2f);
            }
        }
        
        if (null != Steamworks.SteamAPI.SteamUser)
        {
            SteamIDUser = Steamworks.SteamAPI.SteamUser.SteamID;

            Diagnostics.Log("[NetworkManager] BindServices: steam user account id = " + SteamIDUser.AccountID.ToString("x8") + ", instance = " + SteamIDUser.AccountInstance + ", type = " + SteamIDUser.AccountType + ", universe = " + SteamIDUser.Universe + ".");

            string userName = Steamworks.SteamAPI.SteamFriends.GetFriendPersonaName(SteamIDUser);

            Diagnostics.Log("[NetworkManager] BindServices: user name = " + userName + ".");

            Application.UserName = userName;
        }

        // register shared server/client callbacks
        SteamClientCallbacks.CallbackGameOverlayActivated = new Steamworks.GameOverlayActivatedCallback(SteamClientCallbacks_GameOverlayActivated);
		SteamClientCallbacks.CallbackGameLobbyJoinRequested = new Steamworks.GameLobbyJoinRequestedCallback(SteamClientCallbacks_GameLobbyJoinRequested);
		SteamClientCallbacks.CallbackGameRichPresenceJoinRequested = new Steamworks.GameRichPresenceJoinRequestedCallback(SteamClientCallbacks_GameRichPresenceJoinRequested);
		SteamClientCallbacks.CallbackLobbyDataUpdate = new Steamworks.LobbyDataUpdateCallback(SteamClientCallbacks_LobbyDataUpdate);

        SteamCallbacks.Bind(new Steamworks.SteamAPI_RegisterGameOverlayActivatedDelegate(SteamClientCallbacks.CallbackGameOverlayActivated));
		SteamCallbacks.Bind(new Steamworks.SteamAPI_RegisterGameLobbyJoinRequestedDelegate(SteamClientCallbacks.CallbackGameLobbyJoinRequested));
		SteamCallbacks.Bind(new Steamworks.SteamAPI_RegisterGameRichPresenceJoinRequestedDelegate(SteamClientCallbacks.CallbackGameRichPresenceJoinRequested));
		SteamCallbacks.Bind(new Steamworks.SteamAPI_RegisterLobbyDataUpdateDelegate(SteamClientCallbacks.CallbackLobbyDataUpdate));

		_Services.AddService<INetworkManagementService>(this);

		this.SteamNetworkingProxy = new Proxy(this, Steamworks.SteamAPI.SteamNetworking, NetworkRole.None);

        base.BindServices();
    }
    #endregion
    #region IDisposable
    protected virtual void Dispose(bool disposing)
    {
        if (false == disposed)
        {
            Diagnostics.Log(string.Format("[NetworkManager] Disposing({0})...", disposing.ToString()));

            if (disposing)
            {
                Disconnect();
            }
            else
            {
                Disconnect(true);
            }

            Diagnostics.Log("[NetworkManager] Dispose: unbinding callbacks...");

            SteamCallbacks.UnbindAll();

            Diagnostics.Log("[NetworkManager] Dispose: releasing shared callbacks...");

            SteamClientCallbacks.CallbackLobbyDataUpdate = null;
            SteamClientCallbacks.CallbackGameRichPresenceJoinRequested = null;
            SteamClientCallbacks.CallbackGameLobbyJoinRequested = null;
            // must be done here, the app will shutdown if we disconnect with callbacks registred
            SteamClientCallbacks.CallbackGameOverlayActivated = null;

            receiveMessagesBufferHandle.Free();

            disposed = true;
        }
    }
    #endregion
    #region Hooks
    protected virtual void FixedUpdate()
    {
		switch (ClientConnectionState)
		{
			case NetworkConnection.ClientConnectionState.ClientConnecting:
			case NetworkConnection.ClientConnectionState.ClientConnectedPendingAuthentication:
				if (SystemTime - LastConnectionAttemptRetryTime > ConnectionTimeoutInSeconds)
				{
					if (NetworkConnection.ClientConnectionState.ClientConnectedAndAuthenticated == ClientConnectionState)
					{
						Steamworks.SteamAPI.SteamUser.TerminateGameConnection(serverIPAddress, serverPortNumber);
					}

					Diagnostics.LogError("[NetworkManager] FixedUpdate: connection timeout.");

                    OnServerConnectionFailed();

                    Disconnect();

                    return;
                }
                break;
            case NetworkConnection.ClientConnectionState.ClientConnectedAndAuthenticated:
                if (null == SteamGameServer)
                {
                }
                break;
		}

		ReceiveMessages();

        Sync();

        Steamworks.SteamAPI.RunCallbacks();

        if (postDisconnect)
		{
            Disconnect();

            return;
        }

		if (null != SteamGameServer)
		{
			Steamworks.SteamGameServer.RunCallbacks();

            if (postDisconnect)
            {
                Disconnect();

                return;
            }

            if (0 >= updateSteamGameServerDetailsInterval--)
            {
                updateSteamGameServerDetailsInterval = UpdateSteamGameServerDetailsRefreshInterval;

                if (true == sessionManagementService.Session.Tags.Contains("LV"))
                {
                    SendUpdatedSteamGameServerDetails();
                }
                else
                {
                    SendUpdatedSteamGameServerFullDetails(true);
                }
            }

			foreach (Player player in sessionManagementService.Session.Players)
			{
                if (null == player.NetworkConnection)
                {
                    continue;
                }

                if (player.NetworkConnection.SteamID == this.SteamIDUser)
                {
                    continue;
                }
			}
		}
    }
    #endregion
    #region Virtual

	/// <summary>
	/// Initiates the null server connection.
	/// </summary>
    protected void InitiateNullServerConnection()
    {
        if (null != ClientBeginAuthentication)
        {
            Player clientPlayer = null;

            NetworkError networkError = NetworkError.None;

            ClientBeginAuthentication(this.SteamIDUser, ref clientPlayer, ref networkError);

            if (null != clientPlayer)
            {
                if (null != ClientAuthenticationResponse)
                {
                    ClientAuthenticationResponse(clientPlayer, true, true, true);
                }
            }
        }

        Sync(true);

        Synchronized = true;
    }

	/// <summary>
	/// Initiates the server connection.
	/// </summary>
	/// <param name="steamID">Steam I.</param>
    protected void InitiateServerConnection(SteamID steamID)
    {
		if (NetworkConnection.ClientConnectionState.ClientNotConnected == ClientConnectionState)
		{
            ClientConnectionState = NetworkConnection.ClientConnectionState.ClientConnecting;
			SteamIDServer = steamID;
			LastConnectionAttemptRetryTime = SystemTime;
			LastNetworkDataReceivedTime = SystemTime;

            SendP2PMessageToServer(new NetworkMessage.ClientInitiateConnectionMessage(), Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliable);
            
            Sync(true);
        }
    }

    /// <summary>
    /// Raises the destroy event.
    /// </summary>
    protected virtual void OnDestroy()
    {
        Diagnostics.Log(string.Format("[NetworkManager] OnDestroy: was destroyed, forcing disposal..."));

        Dispose(false);

        Diagnostics.Log(string.Format("[NetworkManager] OnDestroy: steam shutdown..."));

        Steamworks.SteamAPI.Shutdown();
	}

    /// <summary>
    /// Raises the client connection state change event.
    /// </summary>
    protected virtual void OnClientConnectionStateChange(Player clientPlayer, NetworkConnection.ClientConnectionState clientConnectionState, string clientName = null)
    {
        Diagnostics.Assert(null != clientPlayer);

        if (null != SteamGameServer)
		{
			NetworkMessage.ClientConnectionStateChangeMessage clientConnectionStateChangeMessage = new NetworkMessage.ClientConnectionStateChangeMessage();

            clientConnectionStateChangeMessage.PlayerSlot = clientPlayer.Index;
			clientConnectionStateChangeMessage.ClientConnectionState = clientConnectionState;

			if (null != clientPlayer.NetworkConnection)
			{
                clientConnectionStateChangeMessage.SteamID = (ulong)clientPlayer.NetworkConnection.SteamID;
				
                clientConnectionStateChangeMessage.PlayerName = clientPlayer.NetworkConnection.LocalName;
			}

			foreach (Player player in sessionManagementService.Session.Players)
			{
                if (player.IsLocal)
                {
                    continue;
                }

                if (null == player.NetworkConnection)
                {
                    continue;
                }

                SendP2PMessageFromServer(player.NetworkConnection.SteamID, clientConnectionStateChangeMessage, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
			}
		}

		if (null != ClientConnectionStateChanged)
		{
			if ((string.IsNullOrEmpty(clientName)) &&
                (null != clientPlayer.NetworkConnection))
			{
				clientName = clientPlayer.NetworkConnection.LocalName;

				if (string.IsNullOrEmpty(clientName))
				{
                    clientName = Steamworks.SteamAPI.SteamFriends.GetFriendPersonaName(clientPlayer.NetworkConnection.SteamID);
				}
			}

			ClientConnectionStateChanged(clientPlayer, clientConnectionState, clientName);
		}
	}
	/// <summary>
	/// Raises the server connected event.
	/// </summary>
	protected virtual void OnServerConnected()
	{
		ServerConnectionState = NetworkConnection.ServerConnectionState.ServerConnected;

		if (null != ServerConnected)
		{
			ServerConnected();
		}
	}

	/// <summary>
	/// Raises the server connection failed event.
	/// </summary>
	protected virtual void OnServerConnectionFailed()
	{
		if (null != ServerConnectionFailed)
		{
			ServerConnectionFailed();
		}

		ServerConnectionState = NetworkConnection.ServerConnectionState.ServerNotConnected;
	}

    /// <summary>
    /// Raises the server disconnected event.
    /// </summary>
    protected virtual void OnServerDisconnected()
    {
        ServerConnectionState = NetworkConnection.ServerConnectionState.ServerNotConnected;

        if (null != ServerDisconnected)
        {
            ServerDisconnected();
        }
    }
    #endregion

	private static void SteamClient_WarningMessageHook(int severity, System.String message)
	{
		if (severity == 0)
		{
			Diagnostics.Log("## steam ## " + message);
		}
		else
		{
			Diagnostics.LogWarning("## steam ## " + message);
		}
	}

	private void AuthenticationComplete(Player player, bool authenticationSuccess, NetworkError networkError = NetworkError.None)
	{
		Diagnostics.Assert(null != player);
		Diagnostics.Assert(null != player.NetworkConnection);

        bool local = player.NetworkConnection.SteamID == this.SteamIDUser;
        bool host = local && (null != SteamGameServer);

        switch (player.NetworkConnection.ConnectionState)
		{
			case NetworkConnection.ClientConnectionState.ClientConnectedPendingAuthentication:
				if (authenticationSuccess == false)
				{
                    SteamGameServer.EndAuthSession((ulong)player.NetworkConnection.SteamID);

                    SendP2PMessage(Steamworks.SteamAPI.SteamGameServerNetworking, player.NetworkConnection.SteamID, new NetworkMessage.ServerFailAuthenticationMessage
				    {
					    NetworkError = networkError
				    }, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliable);

                    OnClientConnectionStateChange(player, NetworkConnection.ClientConnectionState.ClientNotConnected);

					player.NetworkConnection = null;

					if (null != ClientAuthenticationComplete)
					{
						ClientAuthenticationComplete(player, authenticationSuccess, host, local);
					}
				}
				else
				{
                    SendP2PMessage(Steamworks.SteamAPI.SteamGameServerNetworking, player.NetworkConnection.SteamID, new NetworkMessage.ServerPassAuthenticationMessage
                    {
                        Index = player.Index
                    }, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliable);

					player.NetworkConnection.ConnectionState = NetworkConnection.ClientConnectionState.ClientConnectedAndAuthenticated;

					if (null != ClientAuthenticationComplete)
					{
						ClientAuthenticationComplete(player, authenticationSuccess, host, local);
					}

                    OnClientConnectionStateChange(player, player.NetworkConnection.ConnectionState);
                }
				
				break;
			case NetworkConnection.ClientConnectionState.ClientConnectedAndAuthenticated:
				if (authenticationSuccess == false)
				{
                    SteamGameServer.EndAuthSession((ulong)player.NetworkConnection.SteamID);

                    SendP2PMessage(Steamworks.SteamAPI.SteamGameServerNetworking, player.NetworkConnection.SteamID, new NetworkMessage.ServerFailAuthenticationMessage
                    {
                        NetworkError = networkError
                    }, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliable);

                    OnClientConnectionStateChange(player, NetworkConnection.ClientConnectionState.ClientNotConnected);

					player.NetworkConnection = null;

					if (null != ClientAuthenticationComplete)
					{
						ClientAuthenticationComplete(player, authenticationSuccess, host, local);
					}
				}
				else
				{
                    if (NetworkConnection.ClientConnectionState.ClientConnectedAndAuthenticated == player.NetworkConnection.ConnectionState)
                    {
                    }
                    else
                    {
						Diagnostics.LogError("[NetworkManager] AuthenticationCompleted: got authentication completion status for a player who was not pending.");
					}
				}
				break;
			default:
				if (authenticationSuccess == false)
				{
                    SteamGameServer.EndAuthSession((ulong)player.NetworkConnection.SteamID);

                    SendP2PMessage(Steamworks.SteamAPI.SteamGameServerNetworking, player.NetworkConnection.SteamID, new NetworkMessage.ServerFailAuthenticationMessage
                    {
                        NetworkError = networkError
                    }, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliable);

                    OnClientConnectionStateChange(player, NetworkConnection.ClientConnectionState.ClientNotConnected);

					player.NetworkConnection = null;

					if (null != ClientAuthenticationComplete)
					{
						ClientAuthenticationComplete(player, authenticationSuccess, host, local);
					}
				}
				else
				{
					Diagnostics.LogError("[NetworkManager] AuthenticationCompleted: got authentication completion status for a player who was not pending.");
				}
				break;
        }
    }

	private void AuthenticationResponse(bool authenticationSucceeded, NetworkMessage.ServerPassAuthenticationMessage serverPassAuthenticationMessage = null)
	{
		if (false == authenticationSucceeded)
		{
			Disconnect();
		}
		else if (null == serverPassAuthenticationMessage)
		{
			Diagnostics.LogError("[NetworkManager] AuthenticationResponse: operation succeeded but response message is null.", "Disconnecting...");

			Disconnect();
		}
		else
		{
            foreach (Player player in sessionManagementService.Session.Players)
			{
                if (player.Index != serverPassAuthenticationMessage.Index)
                {
                    continue;
                }
                if (null == player.NetworkConnection)
                {
                    player.NetworkConnection = new NetworkConnection();
                    player.NetworkConnection.SteamID = SteamIDUser;
                    player.AssociatedSteamID = SteamIDUser.ToString();
                    player.NetworkConnection.ConnectionState = NetworkConnection.ClientConnectionState.ClientConnectedPendingAuthentication;
                }

                Diagnostics.Assert(false == (null == player.NetworkConnection));
                Diagnostics.Assert(player.NetworkConnection.SteamID == this.SteamIDUser);

                if (SteamIDUser == player.NetworkConnection.SteamID)
                {
                    bool local = player.NetworkConnection.SteamID == this.SteamIDUser;
                    bool host = local && (null != SteamGameServer);

                    switch (player.NetworkConnection.ConnectionState)
					{
						case NetworkConnection.ClientConnectionState.ClientConnectedPendingAuthentication:
						case NetworkConnection.ClientConnectionState.ClientConnectedAndAuthenticated:
                            if (null != sessionManagementService.Session.LocalPlayer)
							{
							    Diagnostics.Assert(player == sessionManagementService.Session.LocalPlayer);
							    Diagnostics.Assert(player.IsLocal);
                                Diagnostics.Assert(player.IsHost);
                                Diagnostics.Assert(player.PlayerController is HumanPlayerController);

                                return;
                            }

    						player.NetworkConnection.ConnectionState = NetworkConnection.ClientConnectionState.ClientConnectedAndAuthenticated;

                            if (null != ClientAuthenticationResponse)
							{
                                ClientAuthenticationResponse(player, true, host, local);
							}

							ClientConnectionState = NetworkConnection.ClientConnectionState.ClientConnectedAndAuthenticated;

                            UpdateRichPresenceConnectionInfo();

                            break;
                        
                        case NetworkConnection.ClientConnectionState.ClientNotConnected:
						case NetworkConnection.ClientConnectionState.ClientConnecting:
                            Diagnostics.LogError("[NetworkManager] AuthenticationResponse: corruption.");
                            break;
                    }

                    return;
				}
            }
		}
	}

	private void PingServer()
	{
		LastPingTime = SystemTime;

		if (null != SteamIDServer)
		{
			Diagnostics.Assert(SteamIDServer.IsValid);

			if (null == SteamGameServer)
			{
				Diagnostics.Log("ping", DateTime.Now.ToString());
                SendP2PMessageToServer(new NetworkMessage.ClientPingMessage(), Steamworks.SteamNetworking.EP2PSend.k_EP2PSendUnreliable);
			}
		}
	}

    private void PostDisconnect()
    {
        postDisconnect = true;
    }

    private void ProcessMessage(Proxy proxy, ref byte[] bytes, uint length, SteamID steamIDRemote)
    {
        bool fromServer = steamIDRemote == SteamIDServer;

        if (fromServer)
        {
            LastNetworkDataReceivedTime = SystemTime;

            switch (ClientConnectionState)
            {
                case NetworkConnection.ClientConnectionState.ClientNotConnected:
                    return;

                case NetworkConnection.ClientConnectionState.ClientConnecting:
                case NetworkConnection.ClientConnectionState.ClientConnectedPendingAuthentication:
                case NetworkConnection.ClientConnectionState.ClientConnectedAndAuthenticated:
                    break;
            }
        }
        else
        {
            if (null != SteamGameServer)
            {
                for (int i = 0; i < sessionManagementService.Session.Players.Count; i++)
                {
                    if (null == sessionManagementService.Session.Players[i].NetworkConnection)
                    {
                        continue;
                    }

                    if (sessionManagementService.Session.Players[i].NetworkConnection.SteamID == steamIDRemote)
                    {
                        sessionManagementService.Session.Players[i].NetworkConnection.LastNetworkDataReceivedTime = SystemTime;

                        break;
                    }
                }
            }
        }

        if (length < 2)
        {
            return;
        }

        Int16 id = System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt16(bytes, 0));

        switch ((NetworkMessage.ClassID)id)
        {
            #region NetworkMessage.ClassID

            case NetworkMessage.ClassID.ServerSendInfo:
                if (false == fromServer)
                {
                    break;
                }

                try
                {
                    NetworkMessage.ServerSendInfoMessage serverSendInfoMessage = TranslateMessage<NetworkMessage.ServerSendInfoMessage>(ref bytes);

                    ClientConnectionState = NetworkConnection.ClientConnectionState.ClientConnectedPendingAuthentication;

                    if (null == SteamIDServer)
			        {
                        SteamIDServer = new SteamID(serverSendInfoMessage.SteamID);
						ServerName = serverSendInfoMessage.ServerName;
					}

					Steamworks.P2PSessionState p2pSessionState = new Steamworks.P2PSessionState();

                    Steamworks.SteamAPI.SteamNetworking.GetP2PSessionState((ulong)SteamIDServer, ref p2pSessionState);

					serverIPAddress = p2pSessionState.m_nRemoteIP;
					serverPortNumber = p2pSessionState.m_nRemotePort;

					UpdateRichPresenceConnectionInfo();

					NetworkMessage.ClientBeginAuthenticationMessage clientBeginAuthenticationMessage = new NetworkMessage.ClientBeginAuthenticationMessage();
                    
                    if (null != ClientInitiateConnection)
                    {
                        int playerSlot = -1;

                        ClientInitiateConnection(ref playerSlot);

                        clientBeginAuthenticationMessage.PlayerSlot = playerSlot;
                    }

                    // send username
                    clientBeginAuthenticationMessage.PlayerName = Steamworks.SteamAPI.SteamFriends.GetFriendPersonaName(SteamIDUser);

                    byte[] bytes2 = new byte[1024];
					uint ticketLength = 0;

                    authenticationTicket = Steamworks.SteamAPI.SteamUser.GetAuthSessionTicket(ref bytes2, (uint)bytes2.Length, ref ticketLength);

                    clientBeginAuthenticationMessage.SetTicket(ref bytes2, ticketLength);

                    Diagnostics.Log("Retrieved authentication ticket: " + authenticationTicket + ", length (" + ticketLength + ").");

                    LastConnectionAttemptRetryTime = SystemTime;

				    SendP2PMessageToServer(clientBeginAuthenticationMessage, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliable);
                }
                catch (Exception exception)
                {
			        throw exception;
		        }
                break;

            case NetworkMessage.ClassID.ServerFailAuthentication:
                if (false == fromServer)
                {
                    break;
                }

                NetworkMessage.ServerFailAuthenticationMessage serverFailAuthenticationMessage = TranslateMessage<NetworkMessage.ServerFailAuthenticationMessage>(ref bytes);
		    
                LastNetworkError = serverFailAuthenticationMessage.NetworkError;
				LastSteamError = 0;

                AuthenticationResponse(false);
                break;

            case NetworkMessage.ClassID.ServerPassAuthentication:
                if (false == fromServer)
                {
                    break;
                }

                try
                {
                    NetworkMessage.ServerPassAuthenticationMessage serverPassAuthenticationMessage = TranslateMessage<NetworkMessage.ServerPassAuthenticationMessage>(ref bytes);

				    AuthenticationResponse(true, serverPassAuthenticationMessage);
                }
			    catch (Exception exception)
			    {
				    throw exception;
				}
                break;

			case NetworkMessage.ClassID.ServerExiting:
				if (false == fromServer)
				{
					break;
				}

				Diagnostics.Log("[NetworkManager] ProcessMessage: server exiting, disconnecting...");

				Disconnect();
				break;

			case NetworkMessage.ClassID.ServerSyncResponse:
				if (false == fromServer)
				{
					break;
				}

				NetworkMessage.ServerSyncResponseMessage serverSyncResponseMessage = TranslateMessage<NetworkMessage.ServerSyncResponseMessage>(ref bytes);

                OnReceiveServerSyncResponseMessage(ref serverSyncResponseMessage);
                break;

			#region Server
			case NetworkMessage.ClassID.ClientConnectionStateChange:
				if ((fromServer) &&
					(NetworkConnection.ClientConnectionState.ClientConnectedAndAuthenticated == ClientConnectionState))
				{
                    NetworkMessage.ClientConnectionStateChangeMessage clientConnectionStateChangeMessage = TranslateMessage<NetworkMessage.ClientConnectionStateChangeMessage>(ref bytes);

                    Player clientPlayer = Resolve(clientConnectionStateChangeMessage.SteamID);

					if (null == clientPlayer)
					{
                        if ((0 <= clientConnectionStateChangeMessage.PlayerSlot) &&
                        (clientConnectionStateChangeMessage.PlayerSlot < sessionManagementService.Session.PlayerSlots.Count))
						{
                            clientPlayer = sessionManagementService.Session.PlayerSlots[clientConnectionStateChangeMessage.PlayerSlot];
						}
					}

					if (null != clientPlayer)
					{
                        OnClientConnectionStateChange(clientPlayer, clientConnectionStateChangeMessage.ClientConnectionState, clientConnectionStateChangeMessage.PlayerName);
					}
                }
                break;

			#endregion

			#region Server
			case NetworkMessage.ClassID.ClientInitiateConnection:
				if (null == SteamGameServer)
				{
					break;
				}

				NetworkMessage.ServerSendInfoMessage serverInfoMessage = new NetworkMessage.ServerSendInfoMessage();
            
				serverInfoMessage.ServerName = this.ServerName;
				serverInfoMessage.SteamID = (ulong)SteamIDServer;
                serverInfoMessage.Secure = SteamGameServer.BSecure();

                SendP2PMessage(Steamworks.SteamAPI.SteamGameServerNetworking, steamIDRemote, serverInfoMessage, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliable);
				break;

			case NetworkMessage.ClassID.ClientBeginAuthentication:
                Diagnostics.Log("client requesting authentication...", "steamID = " + steamIDRemote + (steamIDRemote == SteamIDUser ? " (user)" : string.Empty) + (steamIDRemote == SteamIDServer ? " (server)" : string.Empty));

				NetworkMessage.ClientBeginAuthenticationMessage beginAuthenticationMessage = TranslateMessage<NetworkMessage.ClientBeginAuthenticationMessage>(ref bytes);

				if (null != ClientBeginAuthentication)
				{
					Player clientPlayer = null;

					NetworkError networkError = NetworkError.None;

					ClientBeginAuthentication(steamIDRemote, ref clientPlayer, ref networkError, beginAuthenticationMessage.PlayerSlot);

					if (null != clientPlayer)
					{
						byte[] ticket = beginAuthenticationMessage.Ticket;
						uint ticketlength = beginAuthenticationMessage.TicketLength;

                        Steamworks.EBeginAuthSessionResult eBeginAuthSessionResult = SteamGameServer.BeginAuthSession(ref ticket, ticketlength, (ulong)steamIDRemote);

                        if (Steamworks.EBeginAuthSessionResult.k_EBeginAuthSessionResultOK == eBeginAuthSessionResult)
						{
							clientPlayer.AssociatedSteamID = steamIDRemote.ToString();
							clientPlayer.NetworkConnection = new NetworkConnection();
							clientPlayer.NetworkConnection.SteamID = steamIDRemote;
							clientPlayer.NetworkConnection.ConnectionState = NetworkConnection.ClientConnectionState.ClientConnectedPendingAuthentication;
							clientPlayer.NetworkConnection.LastNetworkDataReceivedTime = SystemTime;

                            // add username
                            clientPlayer.NetworkConnection.LocalName = beginAuthenticationMessage.PlayerName;

                            OnClientConnectionStateChange(clientPlayer, NetworkConnection.ClientConnectionState.ClientConnectedPendingAuthentication);

                            // proceeding to authenticate!
                            break;
                        }

                        Diagnostics.LogError("BeginAuthSession() has failed with error: " + eBeginAuthSessionResult + ".");
                    }

                    NetworkMessage.ServerFailAuthenticationMessage serverFailAuthenticationMessage2 = new NetworkMessage.ServerFailAuthenticationMessage
				    {
					    NetworkError = networkError
				    };

                    SendP2PMessage(Steamworks.SteamAPI.SteamGameServerNetworking, steamIDRemote, serverFailAuthenticationMessage2, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliable);
				}
				break;

			case NetworkMessage.ClassID.ClientLeavingServer:
				Player player = Resolve(steamIDRemote);

				if (null != player)
				{
					RemovePlayerFromServer(player);
				}
                break;
            #endregion

            case NetworkMessage.ClassID.ClientPing:
                SendP2PMessage(Steamworks.SteamAPI.SteamGameServerNetworking, steamIDRemote, new NetworkMessage.ServerPingResponseMessage(), Steamworks.SteamNetworking.EP2PSend.k_EP2PSendUnreliable);
				break;

			case NetworkMessage.ClassID.ClientSync:
                NetworkMessage.ClientSyncMessage clientSyncMessage = TranslateMessage<NetworkMessage.ClientSyncMessage>(ref bytes);
                
                OnReceiveClientSyncMessage(steamIDRemote, ref clientSyncMessage);
                break;
            #endregion

            default:
                if (null != ReceiveMessage)
                {
                    ReceiveMessage(proxy, steamIDRemote, id, ref bytes);
                }
                break;
        }
    }

    private void ReceiveMessages()
    {
        switch (ClientConnectionState)
        {
            case NetworkConnection.ClientConnectionState.ClientNotConnected:
            case NetworkConnection.ClientConnectionState.ClientConnecting:
            case NetworkConnection.ClientConnectionState.ClientConnectedPendingAuthentication:
            case NetworkConnection.ClientConnectionState.ClientConnectedAndAuthenticated:
                ReceiveMessages(SteamNetworkingProxy);
                break;
        }

        if (null != SteamGameServer)
        {
            ReceiveMessages(SteamGameServerNetworkingProxy);
        }
    }

    private void ReceiveMessages(Proxy proxy)
    {
        if (null == proxy.SteamNetworking)
        {
            return;
        }

        uint availableSize = (uint)receiveMessagesBuffer.Length;

        SteamID steamIDRemote = new SteamID();

        while (proxy.SteamNetworking.IsP2PPacketAvailable(ref availableSize, 0))
        {
            if (receiveMessagesBuffer.Length < availableSize)
            {
                receiveMessagesBufferHandle.Free();
                
                receiveMessagesBuffer = new byte[availableSize];

                receiveMessagesBufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(receiveMessagesBuffer, System.Runtime.InteropServices.GCHandleType.Pinned);
            }

            if (false == proxy.SteamNetworking.ReadP2PPacket(ref receiveMessagesBufferHandle, (uint)receiveMessagesBuffer.Length, ref availableSize, ref steamIDRemote, 0))
            {
                break;
            }

            ProcessMessage(proxy, ref receiveMessagesBuffer, availableSize, steamIDRemote);
        }
    }

    private void RemovePlayerFromServer(Player player)
	{
		if (null != SteamGameServer)
		{
            Diagnostics.LogWarning("[NetworkManager] RemovePlayerFromServer: player '" + player.Name + "' was removed.", "(not implemented)");

			if (null != player.NetworkConnection)
			{
                SteamGameServer.EndAuthSession((ulong)player.NetworkConnection.SteamID);
            }

            AuthenticationComplete(player, false);
		}
	}

    private IEnumerator RestartAppIfNecessary()
    {
        if (Steamworks.SteamAPI.RestartAppIfNecessary(SteamAppId))
        {
#if UNITY_STANDALONE_WIN
            if (System.IO.File.Exists("steam_appid.txt"))
            {
                string message = "Steam is not running or the game wasn't started through Steam.\n\nWarning: the Steam client might not be launched automatically unless you delete the 'steam_appid.txt' text file from the game directory.";

                ILocalizationDatatable localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();

                if (null != localizationDatatable)
                {
                    message = (string)localizationDatatable.GetValue("%SteamRestartAppIfNecessary", message);
                }

                uint flags = (uint)User32.MessageBoxGenericType.MB_OK | (uint)User32.MessageBoxIconType.MB_ICONWARNING | (uint)User32.MessageBoxFlags.MB_SYSTEMMODAL;

                User32.MessageBox(new IntPtr(0), message, Application.Name, flags);
            }
#endif

            UnityEngine.Application.Quit();

            while (true)
            {
                yield return new WaitForSeconds(0.2f);
            }
        }

        yield return null;
    }

    void SteamClientCallbacks_GameLobbyJoinRequested(ref Steamworks.GameLobbyJoinRequested message)
	{
        Diagnostics.Log("[NetworkManager] SteamClientCallbacks_GameLobbyJoinRequested.");

        if (null != SteamIDServer)
		{
            Diagnostics.LogWarning("[NetworkManager] SteamClientCallbacks_GameLobbyJoinRequested: cannot join friend until current game is left.");

            return;
        }

        SteamID steamIDLobby = new SteamID(message.m_steamIDLobby);

        if (steamIDLobby.IsValid)
        {
			Steamworks.SteamMatchMaking steamMatchMaking = Steamworks.SteamAPI.SteamMatchMaking;

            if (null != steamMatchMaking)
            {
				uint ip;
				ushort port;
				SteamID steamIDServer;

				steamMatchMaking.GetLobbyGameServer(steamIDLobby, out ip, out port, out steamIDServer);

                if (steamIDServer.IsValid)
                {
                    Steamworks.SteamMatchMaking.ServerInfo serverInfo = new Steamworks.SteamMatchMaking.ServerInfo();

                    serverInfo.m_steamID = (ulong)steamIDServer;

					Diagnostics.Log("[NetworkManager] SteamClientCallbacks_GameLobbyJoinRequested: found valid (steamIDServer)" + serverInfo.m_steamID.ToString() + ", proceeding to lobby...");

                    Application.Instance.FSM.PostStateChange(ApplicationState_Lobby.Name, new object[] { serverInfo, "+connect" });
                }
                else if (RequestLobbyData(steamIDLobby))
                {
					Diagnostics.LogWarning("[NetworkManager] SteamClientCallbacks_GameLobbyJoinRequested: invalid steam game server identifier (" + steamIDServer + "), requesting lobby data...");

                    // register for lobby data update
                    this.LobbyDataUpdate += Application.Instance.OnLobbyDataUpdate;
                }
                else
                {
					Diagnostics.LogError("[NetworkManager] SteamClientCallbacks_GameLobbyJoinRequested: invalid steam game server identifier (" + steamIDServer + "), and failed to request lobby data.");
                }
            }
        }
		else
		{
			Diagnostics.LogWarning("[NetworkManager] SteamClientCallbacks_GameLobbyJoinRequested: invalid steam lobby identifier (" + message.m_steamIDLobby + ").");
        }
	}

    void SteamClientCallbacks_GameRichPresenceJoinRequested(ref Steamworks.GameRichPresenceJoinRequested message)
	{
        Diagnostics.Log("[NetworkManager] SteamClientCallbacks_GameRichPresenceJoinRequested.");

        if (null != SteamIDServer)
		{
            Diagnostics.LogWarning("[NetworkManager] SteamClientCallbacks_GameRichPresenceJoinRequested: cannot join friend until current game is left.");

            return;
        }

        if (message.m_rgchConnect.StartsWith("+connect", StringComparison.InvariantCultureIgnoreCase))
        {
            string connect = message.m_rgchConnect.Substring("+connect".Length).Trim().ToLower();

			if (string.IsNullOrEmpty(connect))
			{
				return;
			}

            Steamworks.NetworkAddress networkAddress = Application.ParseCommandLineForNetworkAddress(connect);

            if (networkAddress.IsValid)
			{
                Steamworks.SteamMatchMaking.ServerInfo serverInfo = new Steamworks.SteamMatchMaking.ServerInfo();

                serverInfo.m_NetAdr = networkAddress;

				Diagnostics.Log("[NetworkManager] SteamClientCallbacks_GameRichPresenceJoinRequested: +connect " + serverInfo.m_NetAdr.ToString() + ", proceeding to lobby...");

                Application.Instance.FSM.PostStateChange(ApplicationState_Lobby.Name, new object[] { serverInfo, "+connect" });
			}
		}
	}

    void SteamClientCallbacks_GameOverlayActivated(ref Steamworks.GameOverlayActivated message)
	{
        Diagnostics.Log("[NetworkManager] SteamClientCallbacks_GameOverlayActivated, active = " + message.m_bActive + ".");

        if ((byte)(0) == message.m_bActive)
        {
#if UNITY_STANDALONE_WIN
            Diagnostics.Log(string.Format("left-shift = (unity){0}, (windows){1}", Input.GetKey(KeyCode.LeftShift), User32.GetKeyState((int)User32.VirtualKeyStates.VK_LSHIFT)), string.Format("right-shift = (unity){0}, (windows){1}", Input.GetKey(KeyCode.RightShift), User32.GetKeyState((int)User32.VirtualKeyStates.VK_RSHIFT)));

            User32.keybd_event((byte)User32.VirtualKeyStates.VK_LSHIFT, 0x2A, (uint)(User32.KeyboardEventFlags.KEYEVENTF_EXTENDEDKEY | User32.KeyboardEventFlags.KEYEVENTF_KEYUP), 0);
            User32.keybd_event((byte)User32.VirtualKeyStates.VK_RSHIFT, 0x36, (uint)(User32.KeyboardEventFlags.KEYEVENTF_EXTENDEDKEY | User32.KeyboardEventFlags.KEYEVENTF_KEYUP), 0);

            Input.ResetInputAxes();
#endif
        }
    }

	void SteamClientCallbacks_IPCFailure(ref Steamworks.IPCFailure message)
	{
        Diagnostics.LogError("[NetworkManager] SteamClientCallbacks_IPCFailure.", "(error: " + message.m_eFailureType + ")");

		Disconnect();
	}

	void SteamClientCallbacks_LobbyDataUpdate(ref Steamworks.LobbyDataUpdate message)
	{
		Diagnostics.Log("[NetworkManager] SteamClientCallbacks_LobbyDataUpdate.");

        if (null != LobbyDataUpdate)
        {
            LobbyDataUpdate(ref message);
        }
    }

	void SteamClientCallbacks_P2PSessionConnectFail(ref Steamworks.P2PSessionConnectFail message)
	{
        Diagnostics.Log("[NetworkManager] SteamClientCallbacks_P2PSessionConnectFail.", "(error: " + message.m_eP2PSessionError + ", steam id: " + message.m_steamIDRemote + ")");

		if (null == SteamIDServer)
		{
            Diagnostics.LogWarning("[NetworkManager] SteamIDServer is null, exiting P2PSessionConnectFail.");

			return;
        }

		if (message.m_steamIDRemote == (ulong)SteamIDServer)
		{
			LastNetworkError = NetworkError.P2PSessionConnectFailServer;
			LastSteamError = (int)message.m_eP2PSessionError;

			PostDisconnect();
        }
    }

	void SteamClientCallbacks_P2PSessionRequest(ref Steamworks.P2PSessionRequest message)
	{
        Diagnostics.Log("[NetworkManager] SteamClientCallbacks_P2PSessionRequest.");

        Steamworks.SteamAPI.SteamNetworking.AcceptP2PSessionWithUser(message.m_steamIDRemote);
	}

	void SteamClientCallbacks_SteamServerConnectFailure(ref Steamworks.SteamServerConnectFailure message)
	{
        Diagnostics.LogError("[NetworkManager] SteamClientCallbacks_SteamServerConnectFailure.", "(error: " + message.m_eResult + ")");

        LastNetworkError = NetworkError.SteamServerConnectFailure;
		LastSteamError = (int)message.m_eResult;
		
		PostDisconnect();
	}

	void SteamClientCallbacks_SteamServersConnected(ref Steamworks.SteamServersConnected message)
	{
        Diagnostics.Log("[NetworkManager] SteamClientCallbacks_SteamServersConnected.");

        ServerConnectionState = NetworkConnection.ServerConnectionState.ServerConnectedToSteam;
	}

	void SteamClientCallbacks_SteamServersDisconnected(ref Steamworks.SteamServersDisconnected message)
	{
        Diagnostics.LogWarning("[NetworkManager] SteamClientCallbacks_SteamServersDisconnected.", "(error: " + message.m_eResult + ")");

        LastNetworkError = NetworkError.SteamServersDisconnected;
		LastSteamError = (int)message.m_eResult;
	}

	void SteamClientCallbacks_SteamShutdown(ref Steamworks.SteamShutdown message)
	{
        Diagnostics.LogError("[NetworkManager] SteamClientCallbacks_SteamShutdown.");
    }

	void SteamServerCallbacks_GSPolicyResponse(ref Steamworks.GSPolicyResponse message)
	{
        Steamworks.SteamGameServer steamGameServer = Steamworks.SteamAPI.SteamGameServer;

        Diagnostics.Assert(null != steamGameServer);

        Diagnostics.Log("[NetworkManager] SteamServerCallbacks_GSPolicyResponse: " + (0 != message.m_bSecure ? "secure" : "non secure") + ".");
	}

	void SteamServerCallbacks_P2PSessionConnectFail(ref Steamworks.P2PSessionConnectFail message)
	{
		Diagnostics.Log("[NetworkManager] SteamServerCallbacks_P2PSessionConnectFail: error = " + message.m_eP2PSessionError + ", steam id: " + message.m_steamIDRemote + ")");

        Player player = Resolve(new SteamID(message.m_steamIDRemote));

		if (null != player)
		{
			RemovePlayerFromServer(player);
		}
	}

	void SteamServerCallbacks_P2PSessionRequest(ref Steamworks.P2PSessionRequest message)
	{
        Diagnostics.Log("[NetworkManager] SteamServerCallbacks_P2PSessionRequest.");

        Steamworks.SteamAPI.SteamGameServerNetworking.AcceptP2PSessionWithUser(message.m_steamIDRemote);
    }

	void SteamServerCallbacks_SteamServersConnected(ref Steamworks.SteamServersConnected message)
	{
		switch (ServerConnectionState)
		{
            case NetworkConnection.ServerConnectionState.ServerNotConnected:
            case NetworkConnection.ServerConnectionState.ServerConnected:
            case NetworkConnection.ServerConnectionState.ServerConnectedToSteam:
                break;

            default:
				ServerConnectionState = NetworkConnection.ServerConnectionState.ServerConnectedToSteam;
                
                Diagnostics.Log("[NetworkManager] SteamServerCallbacks_SteamServersConnected.");

                OnServerConnected();

                Diagnostics.Log("[NetworkManager] SteamServerCallbacks_SteamServersConnected: creating lobby...");

                int capacity = sessionManagementService.Session.Capacity;

                capacity -= 1;

                Steamworks.SteamMatchMaking.ELobbyType eLobbyType = publicServer ? LobbyTypePublic : LobbyTypePrivate;
                Steamworks.SteamMatchMaking steamMatchMaking = Steamworks.SteamAPI.SteamMatchMaking;

                UInt64 nSteamAPICall = steamMatchMaking.CreateLobby(eLobbyType, capacity);

                SteamServerCallbacks.CallbackLobbyCreated = new Steamworks.LobbyCreatedCallback(SteamServerCallbacks_LobbyCreated);
			    lobbyCreatedCallResult = new Steamworks.CallResult(new Steamworks.SteamAPI_RegisterLobbyCreatedDelegate(nSteamAPICall, SteamServerCallbacks.CallbackLobbyCreated));
				break;
        }
	}

	void SteamServerCallbacks_SteamServerConnectFailure(ref Steamworks.SteamServerConnectFailure message)
	{
		Diagnostics.LogError("[NetworkManager] SteamServerCallbacks_SteamServerConnectFailure: result = " + message.m_eResult + ".");
		
		LastNetworkError = NetworkError.SteamServerConnectFailure;
		LastSteamError = (int)message.m_eResult;

        PostDisconnect();
    }

	void SteamServerCallbacks_SteamServersDisconnected(ref Steamworks.SteamServersDisconnected message)
	{
		Diagnostics.LogError("[NetworkManager] SteamServerCallbacks_SteamServersDisconnected: result = " + message.m_eResult + ".");
		
		LastNetworkError = NetworkError.SteamServersDisconnected;

        LastSteamError = (int)message.m_eResult;

        PostDisconnect();
	}

	void SteamServerCallbacks_ValidateAuthTicketResponse(ref Steamworks.ValidateAuthTicketResponse message)
	{
        Diagnostics.Log("[NetworkManager] SteamServerCallbacks_ValidateAuthTicketResponse: response = " + message.m_eAuthSessionResponse + ".");
		
		foreach (Player player in sessionManagementService.Session.Players)
		{
            if (null == player.NetworkConnection)
            {
                continue;
            }

			if (message.m_SteamID == (ulong)player.NetworkConnection.SteamID)
            {
                if (message.m_eAuthSessionResponse == Steamworks.EAuthSessionResponse.k_EAuthSessionResponseOK)
				{
                    AuthenticationComplete(player, true);
                }
				else
				{
                    AuthenticationComplete(player, false);
				}

                SendUpdatedSteamGameServerDetails();
                
                return;
            }
		}

        Diagnostics.LogWarning("[NetworkManager] SteamServerCallbacks_ValidateAuthTicketResponse: unable to retrieve player for steam id " + message.m_SteamID);
    }

	void SteamServerCallbacks_LobbyCreated(ref Steamworks.LobbyCreated message, bool ioFailure)
	{
        Diagnostics.Log("[NetworkManager] SteamServerCallbacks_LobbyCreated: result = " + message.m_eResult + ".", "(lobby identifier = (ulong)" + message.m_ulSteamIDLobby + ", associated server identifier = (ulong)" + (ulong)SteamGameServer.SteamID + ")");

        if (message.m_eResult == Steamworks.EResult.k_EResultOK)
		{
            SteamIDLobby = new SteamID(message.m_ulSteamIDLobby);

            Steamworks.SteamAPI.SteamMatchMaking.SetLobbyType(SteamIDLobby, publicServer ? LobbyTypePublic : LobbyTypePrivate);
            Steamworks.SteamAPI.SteamMatchMaking.SetLobbyGameServer(SteamIDLobby, 0, 0, SteamGameServer.SteamID);
            SendUpdatedSteamGameServerFullDetails();

            InitiateServerConnection(SteamGameServer.SteamID);

            SendUpdatedSteamGameServerFullDetails();
        }
		else
		{
			LastNetworkError = NetworkError.LobbyCreateFail;
			LastSteamError = (int)message.m_eResult;

            PostDisconnect();
        }
    }

	private void UpdateRichPresenceConnectionInfo()
	{
        string connect = string.Empty;

		if ((NetworkConnection.ClientConnectionState.ClientConnectedAndAuthenticated == ClientConnectionState) &&
             (0 != serverIPAddress) &&
             (0 != serverPortNumber))
		{
			connect = string.Format("+connect {0}:{1}", serverIPAddress, serverPortNumber);
		}

        if ((null != SteamIDLobby) &&
            (true == SteamIDLobby.IsValid))
		{
            connect = string.Format("+connect_lobby {0}", (ulong)SteamIDLobby);
        }

		Steamworks.SteamAPI.SteamFriends.SetRichPresence("connect", connect);
    }

	public class Proxy
	{
        private NetworkManager networkManager;

		internal Proxy(NetworkManager networkManager, Steamworks.SteamNetworking steamNetworking, NetworkRole role)
		{
            this.Role = role;

            this.networkManager = networkManager;
            this.SteamNetworking = steamNetworking;
		}

		public NetworkRole Role
		{
			get;
			private set;
		}

		internal Steamworks.SteamNetworking SteamNetworking
        {
            get;
            private set;
        }

        public bool SendP2PMessage(SteamID steamIDRemote, Steamworks.SteamNetworking.Message message, Steamworks.SteamNetworking.EP2PSend sendMode = Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliable)
        {
            return this.networkManager.SendP2PMessage(SteamNetworking, steamIDRemote, message, sendMode);
        }

        public T TranslateMessage<T>(ref byte[] buffer) where T : Steamworks.SteamNetworking.Message, new()
        {
            return this.networkManager.TranslateMessage<T>(ref buffer);
        }
	}

    private static class SteamClientCallbacks
	{
        public static Steamworks.GameOverlayActivatedCallback CallbackGameOverlayActivated;
		public static Steamworks.GameLobbyJoinRequestedCallback CallbackGameLobbyJoinRequested;
		public static Steamworks.GameRichPresenceJoinRequestedCallback CallbackGameRichPresenceJoinRequested;
		public static Steamworks.LobbyDataUpdateCallback CallbackLobbyDataUpdate;
		public static Steamworks.P2PSessionConnectFailCallback CallbackP2PSessionConnectFail;
		public static Steamworks.P2PSessionRequestCallback CallbackP2PSessionRequest;
		public static Steamworks.SteamServersConnectedCallback CallbackSteamServersConnected;
		public static Steamworks.SteamServerConnectFailureCallback CallbackSteamServerConnectFailure;
		public static Steamworks.SteamServersDisconnectedCallback CallbackSteamServersDisconnected;
		public static Steamworks.IPCFailureCallback CallbackIPCFailure;
		public static Steamworks.SteamShutdownCallback CallbackSteamShutdown;
	}

    private static class SteamServerCallbacks
	{
		public static Steamworks.P2PSessionConnectFailCallback CallbackP2PSessionConnectFail;
		public static Steamworks.P2PSessionRequestCallback CallbackP2PSessionRequest;
		public static Steamworks.GSPolicyResponseCallback CallbackGSPolicyResponse;
		public static Steamworks.SteamServersConnectedCallback CallbackSteamServersConnected;
		public static Steamworks.SteamServerConnectFailureCallback CallbackSteamServerConnectFailure;
		public static Steamworks.SteamServersDisconnectedCallback CallbackSteamServersDisconnected;
		public static Steamworks.ValidateAuthTicketResponseCallback CallbackValidateAuthTicketResponse;
		public static Steamworks.LobbyCreatedCallback CallbackLobbyCreated;
	}
}
