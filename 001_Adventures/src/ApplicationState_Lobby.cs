/*
 * Runs the multiplayer lobby state. Begin reads the session block of an optional save, creates a
 * session and starts RunAsync as a coroutine, and Run advances that coroutine once per call.
 * RunAsync joins a server given among the parameters or stored for a multi-mode save, or else
 * hosts a new game or a single-mode save. It then loops a small state machine around the
 * host-driven countdown until every slot holds a ready player, and finally posts the create-game
 * state for the host or the download-game state for a guest. Before joining, the code checks the
 * host's DLC and modification against the local ones, fetches the host's saved session to choose a
 * slot, and requests game info until four keys arrive. Only one network message handler is
 * subscribed at a time, through ReceiveMessageEventHandler, and each failure posts a return to the
 * out-of-game state.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using static AGEcontrol;

using Steamworks;

using UnityEngine;

public class ApplicationState_Lobby : ApplicationState {
    /// <summary>
    /// Number of send attempts in each request loop. The post-decrement test sees 3, 2 and 1 and
    /// lets those sends through, then sees 0 and stops, so there are exactly three attempts.
    /// </summary>
    internal const int ConnectionRetryCount = 3;
    /// <summary>
    /// Seconds one sent request waits for its reply before the loop sends again. A server that
    /// never answers is therefore given up on after about 3 × 6 = 18 seconds.
    /// </summary>
    internal const float ConnectionRetryIntervalInSeconds = 6.0f;

    /// <summary>
    /// Lobby progress, held in a local variable of RunAsync. Connecting moves to Connected only for
    /// the host. ClientReady follows a multi-mode save sending its ready status. ServerCountdown
    /// and FinalCountdown alternate while the host runs the countdown.
    /// </summary>
    private enum State : int {
        Disconnected     = -1,

        Connecting       =  0,
        Connected        =  1,
        ClientReady      =  2,

        ServerCountdown  =  3,
        FinalCountdown   =  4
    }

    /// <summary>
    /// Result kind of CheckDLCAndModification. Compatible also covers the case where a DLC or
    /// modification switch and a restart are needed. Each other value selects its own localized
    /// failure message.
    /// </summary>
    public enum LobbyConnectionFailure : int {
        Compatible,
        WrongModHash,
        WrongVanillaHash,
        RequestedModNotInstalled,
        RequestedDLCNotInstalled,
        RequestedDLCNotSupported
    }

    /// <summary>
    /// Set by the HostDLCAndMod handler from the result of CheckDLCAndModification. If it is false
    /// when the request loop ends, CheckDLCAndModificationRequest posts the out-of-game state.
    /// </summary>
    private bool lobbyConnectionValid = false;
    /// <summary>
    /// Becomes true once any HostDLCAndMod reply has come from the server, even one that failed to
    /// translate, and that ends the request loop.
    /// </summary>
    private bool lobbyConnectionChecked = false;

    /// <summary>
    /// Filled by CheckDLCAndModification when the host uses a DLC or modification that differs from
    /// the local one. An empty value means nothing was requested. Both names feed the restart
    /// message and the Application.Requested* values.
    /// </summary>
    private string requestedDLCName = string.Empty;
    private string requestedModificationName = string.Empty;
    /// <summary>
    /// Server Steam ID recorded by CheckDLCAndModificationRequest and handed to the network service
    /// with the compatibility result.
    /// </summary>
    private SteamID steamIDLobby;
    /// <summary>
    /// Set when the host's DLC or modification differs but can be loaded locally. Either flag means
    /// a restart is needed instead of a direct join.
    /// </summary>
    private bool dlcSwitchingIsNeeded = false;
    private bool modificationSwitchingIsNeeded = false;
    /// <summary>
    /// Failure kind from the last check; it selects which failure message is stored.
    /// </summary>
    private LobbyConnectionFailure connectionFailure;
    /// <summary>
    /// Handler currently subscribed to the network service. Change it only through
    /// ReceiveMessageEventHandler so the subscription stays in step with this field.
    /// </summary>
    private NetworkManager.ReceiveMessageEventHandler receiveMessageEventHandler;
    /// <summary>
    /// Coroutine running RunAsync. Begin creates it, Run advances it and End drops it.
    /// </summary>
    private Coroutine coroutine;
    /// <summary>
    /// Sound service fetched in Begin and used for the countdown sounds.
    /// </summary>
    private ISoundService soundService;

    /// <summary>
    /// Registers the state under Name. The static constructor has already set Name before any
    /// instance is built.
    /// </summary>
    public
    ApplicationState_Lobby() :
    base(Name) {}

    public static StaticString Name {
        get;
        private set;
    }

    /// <summary>
    /// The save passed to Begin, or null for a new game or a plain join. RunAsync uses it to choose
    /// between hosting and joining, and Session_PlayerSlotOpening uses it to decide whether slot
    /// settings are restored.
    /// </summary>
    public GameSaveDescriptor GameSaveDescriptor {
        get;
        private set;
    }

    /// <summary>
    /// Index of the saved session's player slot that the local player takes. It is -1 while no slot
    /// is known.
    /// </summary>
    public int PreferredSlotIndex {
        get;
        set;
    }

    /// <summary>
    /// Keeps at most one handler subscribed to the network service's ReceiveMessage event. A new
    /// value first unsubscribes the old handler, the same value does nothing, and null only
    /// unsubscribes. Each request loop installs its own handler here and clears it with null
    /// afterwards, so any handler that was installed earlier has to be set again.
    /// </summary>
    public NetworkManager.ReceiveMessageEventHandler ReceiveMessageEventHandler {
        get {
            return this.receiveMessageEventHandler;
        }
        set {
            if (value != this.receiveMessageEventHandler) {
                INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
                if (this.receiveMessageEventHandler != null) {
                    networkManagementService.ReceiveMessage -= this.receiveMessageEventHandler;
                    this.receiveMessageEventHandler = null;
                }
                if (value != null) {
                    this.receiveMessageEventHandler = value;
                    networkManagementService.ReceiveMessage += this.receiveMessageEventHandler;
                }
            }
        }
    }

    /// <summary>
    /// Arguments given to Begin. RunAsync looks among them for a server to join.
    /// </summary>
    public object[] Parameters {
        get;
        private set;
    }

    /// <summary>
    /// Session service fetched in Begin; all session access in this state goes through it.
    /// </summary>
    public ISessionManagementService SessionManagementService {
        get;
        private set;
    }

    protected override string RichPresenceStatus {
        get {
            return "%RichPresenceInLobbyGame";
        }
    }

    /// <summary>
    /// Session block read from the loaded save in Begin, or received from the host in
    /// GameSaveSessionDescriptorRequest. It is null when there is no save. It is used to find the
    /// user's slot and to restore slot settings.
    /// </summary>
    private Session GameSaveSessionDescriptor {
        get;
        set;
    }

    /// <summary>
    /// Runs before the first instance is created, so base(Name) in the instance constructor already
    /// sees this string.
    /// </summary>
    static
    ApplicationState_Lobby() {
        Name = "ApplicationState_Lobby";
    }

    /// <summary>
    /// Reopens a hosted session with one slot more than asked; for example, a capacity of 4 reopens
    /// it with 5. Nothing happens when the service or the session is missing, or when this side is
    /// not hosting.
    /// </summary>
    public static void
    Reopen(int capacity) {
        ISessionManagementService sessionManagementService = _Services.GetService<ISessionManagementService>();
        if (sessionManagementService != null && sessionManagementService.Session != null && sessionManagementService.Session.Hosting) {
            capacity++;
            sessionManagementService.Session.Reopen(capacity);
        }
    }

    /// <summary>
    /// Coroutine that asks the server for its DLC and modification settings until a reply arrives
    /// or the attempts run out. CheckDLCAndModification judges the reply. A mismatch or a missing
    /// reply posts the out-of-game state.
    /// </summary>
    private IEnumerator
    CheckDLCAndModificationRequest(SteamID steamIDServer) {
        // Reset so that a previous join cannot leave the loop already finished or the result
        // already valid.
        this.lobbyConnectionValid = false;
        this.lobbyConnectionChecked = false;
        this.steamIDLobby = steamIDServer;
        Diagnostics.LogWarning("---------- 1: Check DLC and modification request");

        INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
        Diagnostics.Assert(null != networkManagementService);
        Diagnostics.Assert(true == networkManagementService.Ready);

        NetworkManager.ReceiveMessageEventHandler receiveMessageEventHandler = delegate(NetworkManager.Proxy __proxy,
                                                                                        SteamID __steamIDRemote,
                                                                                        short __id,
                                                                                        ref byte[] __bytes) {
            Diagnostics.Log("[ApplicationState_Lobby][Modification] receiveMessageEventHandler(id: " + __id + ") from " + __steamIDRemote.ToString() + ".",
                            "(role = " + __proxy.Role.ToString().ToLower() + ")");

            // Messages from any other peer are ignored, so only the server's reply ends the loop.
            if (__steamIDRemote != steamIDServer)
                return;

            NetworkMessage.ClassID id = (NetworkMessage.ClassID)__id;
            switch (id) {
                case NetworkMessage.ClassID.HostDLCAndMod:
                    // Marked before translation, so a reply that fails to translate still stops
                    // the retries while lobbyConnectionValid stays false.
                    this.lobbyConnectionChecked = true;
	                try {
                        NetworkMessage.HostDLCAndModMessage message =
                            networkManagementService.TranslateMessage<NetworkMessage.HostDLCAndModMessage>(ref __bytes);
                        this.lobbyConnectionValid = this.CheckDLCAndModification(message.DLCName,
                                                                                 message.ModDir,
                                                                                 message.ModHash);
                } catch {
                }
                break;
            }
        };
        // Replaces whatever handler was installed before, including the one from RunAsync.
        // RunAsync sets its own again after the join finishes.
        this.ReceiveMessageEventHandler = receiveMessageEventHandler;

        int retryCount = ApplicationState_Lobby.ConnectionRetryCount;
        while (!this.lobbyConnectionChecked) {
            if (retryCount-- <= 0) {
                break;
            }

            // Start time of this attempt, compared against Time.time on each frame below to detect
            // the timeout.
            float requestTime = Time.time;
            NetworkMessage.HostDLCAndModMessage message = new NetworkMessage.HostDLCAndModMessage();
            // An empty HostDLCAndModMessage serves as the request. The handler above expects a
            // message of the same class ID back, carrying the host's values.
            bool success = networkManagementService.SendP2PMessage(steamIDServer,
                                                                   message,
                                                                   SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
            if (success) {
                // Waits one frame at a time. The handler runs during those frames and sets
                // lobbyConnectionChecked.
                while (!this.lobbyConnectionChecked) {
                    // After more than six seconds without a reply, leaves the wait so the outer
                    // loop sends again.
                    if (ApplicationState_Lobby.ConnectionRetryIntervalInSeconds < Time.time - requestTime) {
                        Diagnostics.LogWarning("[ApplicationState_Lobby][Modification] CheckDLCAndModificationRequest: NetworkMessage.HostDLCAndModMessage request has timed out.",
                                               "Retrying (" + retryCount + " remaining)...");
                        break;
                    }
                    yield return null;
                }
            } else {
                // A failed send does not wait for a frame, so the outer loop tries again at once,
                // within the same frame.
                Diagnostics.LogError("[ApplicationState_Lobby][Modification] CheckDLCAndModificationRequest: failed to send a NetworkMessage.HostDLCAndModMessage request to the server.",
                                     "Retrying (" + retryCount + " remaining)...");
            }
        }

        // Unsubscribes the handler whatever the outcome was.
        this.ReceiveMessageEventHandler = null;

        // Covers both a mismatch and no reply at all, because lobbyConnectionValid starts out
        // false.
        if (!this.lobbyConnectionValid) {
            Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name);
        }
    }

    /// <summary>
    /// Compares the host's DLC name, modification directory and hash with the local setup, and
    /// records the needed switches and requested names in the fields. It returns true only when
    /// nothing differs. Otherwise it stores an error kind and a localized message, plus the
    /// server's Steam ID, in the network service and returns false.
    /// </summary>
    private bool
    CheckDLCAndModification(string dlcName, string modDir, string modHash) {
        Diagnostics.LogWarning("---------- 4: Check DLC and modification");
        // Cleared on every call so that results for a previous server do not leak into this check.
        this.dlcSwitchingIsNeeded = false;
        this.modificationSwitchingIsNeeded = false;
        this.requestedDLCName = string.Empty;
        this.requestedModificationName = string.Empty;
        this.connectionFailure = LobbyConnectionFailure.Compatible;

        // The DLC part only runs when the host's DLC name differs from the current one.
        if (!dlcName.Equals(Application.CurrentDLCName)) {
            // The host uses the expansion pack. It can be switched to if it is installed;
            // otherwise the failure names it.
            if (dlcName.Equals(DLC.ExpansionPack.Name)) {
                this.requestedDLCName = DLC.ExpansionPack.Name;
                if (DLC.ExpansionPack.Installed) {
                    this.dlcSwitchingIsNeeded = true;
                } else {
                    this.connectionFailure = LobbyConnectionFailure.RequestedDLCNotInstalled;
                }
            }
            else if (string.IsNullOrEmpty(dlcName) || dlcName.Equals(Application.DefaultDLCName)) {
                this.dlcSwitchingIsNeeded = true;
            }
            else {
                this.connectionFailure = LobbyConnectionFailure.RequestedDLCNotSupported;
            }
        }

        // The modification part only runs when the DLC part raised no failure.
        if (this.connectionFailure == LobbyConnectionFailure.Compatible) {
            Diagnostics.LogWarning("---------- 5: DLC supported, check modification");

            string modificationDirectory = string.Empty;
            // Modifications are looked up under the requested DLC's folder when a DLC was
            // requested, as GameDirectory + requestedDLCName + "/Modding/". Otherwise they are
            // looked up under GameDirectory + "Modding/".
            if (this.requestedDLCName != string.Empty) {
                modificationDirectory = Application.GameDirectory + this.requestedDLCName + "/Modding/";
            }
            else {
                modificationDirectory = Application.GameDirectory + "Modding/";
            }

            if (null != Modification.Current) {
                // The host runs without a modification, so the local one must be dropped;
                // requestedModificationName stays empty.
                if (string.IsNullOrEmpty(modDir)) {
                    this.modificationSwitchingIsNeeded = true;
                }
                else if (modDir != Modification.Current.ModDir) {
                    this.requestedModificationName = modDir;
                    if (Modification.IsModificationInstalled(modificationDirectory + modDir)) {
                        this.modificationSwitchingIsNeeded = true;
                    } else {
                        this.connectionFailure = LobbyConnectionFailure.RequestedModNotInstalled;
                    }
                }
                else if (this.dlcSwitchingIsNeeded == false && modHash != Modification.Current.Hash) {
                    this.connectionFailure = LobbyConnectionFailure.WrongModHash;
                }
            }
            else if (string.IsNullOrEmpty(modDir) == false) {
                this.requestedModificationName = modDir;
                if (Modification.IsModificationInstalled(modificationDirectory + modDir)) {
                    this.modificationSwitchingIsNeeded = true;
                }
                else {
                    this.connectionFailure = LobbyConnectionFailure.RequestedModNotInstalled;
                }
            }
            else if (this.dlcSwitchingIsNeeded == false && modHash != Modification.Public.Hash) {
                this.connectionFailure = LobbyConnectionFailure.WrongVanillaHash;
            }
        }

        string networkCompatibilityErrorMessage = string.Empty;
        NetworkCompatibilityError networkCompatibilityError = NetworkCompatibilityError.None;

        // A compatible result that needs switches is flagged NeedRestart. Every failure is flagged
        // NotSupported below.
        if (this.connectionFailure == LobbyConnectionFailure.Compatible) {
            networkCompatibilityError = NetworkCompatibilityError.NeedRestart;

            Diagnostics.LogWarning("---------- 6: DLC and modification supported");
            // Nothing needs switching, so the join goes ahead and no error is stored.
            if (this.dlcSwitchingIsNeeded == false && this.modificationSwitchingIsNeeded == false) {
                Diagnostics.LogWarning("---------- 7: No restart needed... Connecting");
                return true;
            }

            // Example: the host runs the expansion pack with no modification while the local game
            // runs a modification. Both flags are set, requestedModificationName is empty and
            // requestedDLCName is set. The message is therefore %LobbyConnectionNeedDLCAndNoMod,
            // with $DLCName replaced.
            if (dlcSwitchingIsNeeded == true) {
                if (modificationSwitchingIsNeeded == true) {
                    if (string.IsNullOrEmpty(this.requestedModificationName)) {
                        if (string.IsNullOrEmpty(this.requestedDLCName)) {
                            networkCompatibilityErrorMessage = Localiser.LocalizeString("%LobbyConnectionNeedNoDLCAndNoMod");
                        }
                        else {
                            networkCompatibilityErrorMessage = Localiser.LocalizeString("%LobbyConnectionNeedDLCAndNoMod");
                            networkCompatibilityErrorMessage = networkCompatibilityErrorMessage.Replace("$DLCName", this.requestedDLCName);
                        }
                    }
                    else {
                        if (string.IsNullOrEmpty(requestedDLCName)) {
                            networkCompatibilityErrorMessage = Localiser.LocalizeString("%LobbyConnectionNeedNoDLCAndMod");
                            networkCompatibilityErrorMessage = networkCompatibilityErrorMessage.Replace("$ModName", this.requestedModificationName);
                        }
                        else {
                            networkCompatibilityErrorMessage = Localiser.LocalizeString("%LobbyConnectionNeedDLCAndMod");
                            networkCompatibilityErrorMessage = networkCompatibilityErrorMessage.Replace("$ModName", this.requestedModificationName);
                            networkCompatibilityErrorMessage = networkCompatibilityErrorMessage.Replace("$DLCName", this.requestedDLCName);
                        }
                    }
                }
                else {
                    if (string.IsNullOrEmpty(this.requestedDLCName)) {
                        networkCompatibilityErrorMessage = Localiser.LocalizeString("%LobbyConnectionNeedNoDLC");
                    }
                    else {
                        networkCompatibilityErrorMessage = Localiser.LocalizeString("%LobbyConnectionNeedDLC");
                        networkCompatibilityErrorMessage = networkCompatibilityErrorMessage.Replace("$DLCName", requestedDLCName);
                    }
                }

                // Tells the application what to load after the restart. An empty request maps to
                // the default DLC name.
                if (string.IsNullOrEmpty(requestedDLCName)) {
                    Application.RequestedDLCName = Application.DefaultDLCName;
                } else {
                    Application.RequestedDLCName = this.requestedDLCName;
                }

                // Only set in the DLC branch. A switch of the modification alone stores just the
                // message.
                Application.RequestedModificationName = this.requestedModificationName;
            }
            else if (modificationSwitchingIsNeeded == true) {
                if (string.IsNullOrEmpty(this.requestedModificationName)) {
                    networkCompatibilityErrorMessage = Localiser.LocalizeString("%LobbyConnectionNeedNoMod");
                }
                else {
                    networkCompatibilityErrorMessage = Localiser.LocalizeString("%LobbyConnectionNeedMod");
                    networkCompatibilityErrorMessage = networkCompatibilityErrorMessage.Replace("$ModName", this.requestedModificationName);
                }
            }
        }
        else {
            // Each failure kind picks its own message. Only the cases of a DLC or modification
            // that is not installed fill in the missing name.
            networkCompatibilityError = NetworkCompatibilityError.NotSupported;

            switch (this.connectionFailure) {
                case LobbyConnectionFailure.RequestedDLCNotInstalled:
                    networkCompatibilityErrorMessage = Localiser.LocalizeString("%LobbyConnectionFailedDLCNotInstalled");
                    networkCompatibilityErrorMessage = networkCompatibilityErrorMessage.Replace("$DLCName", this.requestedDLCName);
                    break;

                case LobbyConnectionFailure.RequestedDLCNotSupported:
                    networkCompatibilityErrorMessage = Localiser.LocalizeString("%LobbyConnectionFailedDLCNotSupported");
                    break;

                case LobbyConnectionFailure.RequestedModNotInstalled:
                    networkCompatibilityErrorMessage = Localiser.LocalizeString("%LobbyConnectionFailedModNotInstalled");
                    networkCompatibilityErrorMessage = networkCompatibilityErrorMessage.Replace("$ModName", this.requestedModificationName);
                    break;

                case LobbyConnectionFailure.WrongModHash:
                    networkCompatibilityErrorMessage = Localiser.LocalizeString("%LobbyConnectionFailedWrongModHash");
                    break;

                case LobbyConnectionFailure.WrongVanillaHash:
                    networkCompatibilityErrorMessage = Localiser.LocalizeString("%LobbyConnectionFailedWrongPublicHash");
                    break;

                default:
                    networkCompatibilityErrorMessage = Localiser.LocalizeString("%LobbyConnectionFailedDefault");
                    break;
            }
        }

        INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
        Diagnostics.Assert(null != networkManagementService);

        // Stores the result for the screen shown after a restart or failure. The server's Steam ID
        // is stored with it so the lobby can be found again after a restart.
        networkManagementService.SetLastNetworkCompatibilityErrorMessage(networkCompatibilityError, networkCompatibilityErrorMessage);
        networkManagementService.SetLastLobbySteamID(this.steamIDLobby);
        Diagnostics.LogWarning("---------- 8 : Save the server steam ID (" + this.steamIDLobby + ") for restarting");

        return false;
    }

    /// <summary>
    /// Coroutine that asks the server for its saved session block, with the same three-attempt,
    /// six-second loop. On a reply it runs RejoinGame to choose the user's slot.
    /// </summary>
    private IEnumerator
    GameSaveSessionDescriptorRequest(SteamMatchMaking.ServerInfo serverInfo) {
        // -1 means no slot has been chosen; Session_PlayerSlotPicking hands this value to the
        // session.
        this.PreferredSlotIndex = -1;

        INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
        Diagnostics.Assert(null != networkManagementService);
        Diagnostics.Assert(true == networkManagementService.Ready);

        // Built from serverInfo.m_steamID. JoinGame fills that field from the ping reply when the
        // server's listed ID was invalid.
        SteamID steamIDServer = new SteamID(serverInfo.m_steamID);
        bool gameSaveSessionDescriptorValid = false;
        NetworkManager.ReceiveMessageEventHandler receiveMessageEventHandler = delegate(NetworkManager.Proxy __proxy,
                                                                                        SteamID __steamIDRemote,
                                                                                        short __id,
                                                                                        ref byte[] __bytes) {
            Diagnostics.Log("[ApplicationState_Lobby][PlayerSlot] receiveMessageEventHandler(id: " + __id + ") from " + __steamIDRemote.ToString() + ".",
                            "(role = " + __proxy.Role.ToString().ToLower() + ")");

            if (__steamIDRemote != steamIDServer)
                return;

            NetworkMessage.ClassID id = (NetworkMessage.ClassID)__id;
            switch (id) {
                case NetworkMessage.ClassID.GameSaveSession:
                    // Set before translation, so a bad reply still ends the loop.
                    // GameSaveSessionDescriptor is only replaced when the reply carries a
                    // descriptor, so a save loaded in Begin survives an empty reply.
                    gameSaveSessionDescriptorValid = true;
                    try {
                        NetworkMessage.GameSaveSessionMessage message =
                            networkManagementService.TranslateMessage<NetworkMessage.GameSaveSessionMessage>(ref __bytes);

                        if (message.GameSaveSessionDescriptor != null) {
                            GameSaveSessionDescriptor = message.GameSaveSessionDescriptor;
                        }
                    } catch {
                    }
                    break;
            }
        };
        this.ReceiveMessageEventHandler = receiveMessageEventHandler;

        int retryCount = ApplicationState_Lobby.ConnectionRetryCount;
        while (!gameSaveSessionDescriptorValid) {
            if (retryCount-- <= 0) {
                break;
            }

            float requestTime = Time.time;
            NetworkMessage.GameSaveSessionRequestMessage message = new NetworkMessage.GameSaveSessionRequestMessage();
            bool success = networkManagementService.SendP2PMessage(steamIDServer,
                                                                   message,
                                                                   SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
            if (success) {
                while (!gameSaveSessionDescriptorValid) {
                    if (ApplicationState_Lobby.ConnectionRetryIntervalInSeconds < Time.time - requestTime) {
                        Diagnostics.LogWarning("[ApplicationState_Lobby][PlayerSlot] GameSaveSessionDescriptorRequest: NetworkMessage.GameSaveSessionRequestMessage request has timed out.",
                                               "Retrying (" + retryCount + " remaining)...");
                        break;
                    }
                    yield return null;
                }
            } else {
                    Diagnostics.LogError("[ApplicationState_Lobby][PlayerSlot] GameSaveSessionDescriptorRequest: failed to send a NetworkMessage.GameSaveSessionRequestMessage request to the server.",
                                         "Retrying (" + retryCount + " remaining)...");
            }
        }

        this.ReceiveMessageEventHandler = null;

        // Any reply leads to RejoinGame. With no reply, the slot stays -1.
        if (gameSaveSessionDescriptorValid) {
            yield return RejoinGame();
        }
    }

    /// <summary>
    /// Returns the index of the first player in the saved session whose associated Steam ID string
    /// equals the given user's and whose empire is not eliminated. It returns -1 when there is no
    /// saved session or no such player. Example: for players [A, user (eliminated), user], the
    /// result is 2.
    /// </summary>
    private int
    GetPreferredSlotIndex(SteamID userSteamID) {
        if (GameSaveSessionDescriptor != null) {
            ReadOnlyCollection<Player> players = GameSaveSessionDescriptor.Players;
            for (int i = 0; i < players.Count; i++) {
                if (string.IsNullOrEmpty(players[i].AssociatedSteamID) == false &&
                    players[i].EmpireIsEliminated == false &&
                    players[i].AssociatedSteamID.Equals(userSteamID.ToString())) {
                    return i;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Coroutine that finds the user's slot in the saved session. When no slot matches, it shows
    /// the rejoin screen and waits until the user picks one.
    /// </summary>
    private IEnumerator
    RejoinGame() {
        INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
        Diagnostics.Assert(null != networkManagementService);

        // An automatic match skips the screen entirely.
        PreferredSlotIndex = GetPreferredSlotIndex(networkManagementService.SteamIDUser);

        IGuiService guiService = _Services.GetService<IGuiService>();
        Diagnostics.Assert(null != guiService);

        // The user is only asked when a saved session exists and no slot was found for them.
        // Without a saved session nothing happens and the slot stays -1.
        if (PreferredSlotIndex == -1 && GameSaveSessionDescriptor != null) {
            RejoinGameScreen rejoinScreen;
            // The selection callback is hooked before the screen is shown, so the pick cannot be
            // missed.
            if (guiService.TryGetVallue<RejoinGameScreen>("07_RejoinGameScreen", out rejoinScreen)) {
                rejoinScreen.SessionDescriptor = GameSaveSessionDescriptor;
                rejoinScreen.SlotPickingValidation += RejoinGameScreen_SlotPickingValidation;
                rejoinScreen.SetScaleDown();
            }

            guiService.Show("07_RejoinGameScreen",
                            GameSaveDescriptor);

            // Hides the loading screen and any open requester so that the rejoin screen can be
            // seen.
            LoadingScreen loadingScreen;
            if (guiService.TryGetVallue<LoadingScreen>(LoadingScreen.Name, out loadingScreen)) {
                loadingScreen.Hide(false);
            }
            if (null != RequesterPanel.Instance) {
                RequesterPanel.Instance.Hide(false);
            }

            // Holds the coroutine, one frame at a time, until PreferredSlotIndex is set, normally
            // by the rejoin screen's callback.
            while (-1 == PreferredSlotIndex) {
                yield return null;
            }

            // Once a slot is known, detaches the descriptor and the callback from the screen.
            if (rejoinScreen != null) {
                rejoinScreen.SessionDescriptor = null;
                rejoinScreen.SlotPickingValidation -= RejoinGameScreen_SlotPickingValidation;
            }
        }
    }

    /// <summary>
    /// Callback from the rejoin screen. Storing the chosen slot ends RejoinGame's wait.
    /// </summary>
    private void
    RejoinGameScreen_SlotPickingValidation(int playerSlot) {
        this.PreferredSlotIndex = playerSlot;
    }

    /// <summary>
    /// Session event handler that answers which slot the local player takes, using
    /// PreferredSlotIndex, which is -1 when none was chosen.
    /// </summary>
    private void
    Session_PlayerSlotPicking(object sender, ref int playerSlot) {
        playerSlot = this.PreferredSlotIndex;
    }

    /// <summary>
    /// Entry point of the state. It stores the parameters, loads the session block of a save passed
    /// among them, creates a new session and starts RunAsync. Only the first GameSaveDescriptor
    /// among the parameters is used.
    /// </summary>
    public override void
    Begin(params object[] parameters) {
        base.Begin(parameters);

        this.Parameters = parameters;
        // Cleared so that a save from a previous visit does not carry over when no save is passed.
        this.GameSaveDescriptor = null;
        this.GameSaveSessionDescriptor = null;

        IViewService viewService = _Services.GetService<IViewService>();
        Diagnostics.Assert(null != viewService);
        Diagnostics.Assert(true == viewService.Ready);

        // Switches to the out-game view only when it is not already the current one.
        if (null == viewService.CurrentView) {
            viewService.PostViewChange("OutGameView", this.Parameters);
        } else if (viewService.CurrentView.Name != "OutGameView") {
            viewService.PostViewChange("OutGameView", this.Parameters);
        }

        if (parameters != null) {
            foreach (object parameter in parameters) {
                if (parameter is GameSaveDescriptor) {
                    GameSaveDescriptor = parameter as GameSaveDescriptor;
                    // Releases the game of this descriptor before its file is opened for reading.
                    _Services.GetService<IGameManagementService>().ReleaseGame(GameSaveDescriptor);
                    // A missing file leaves GameSaveSessionDescriptor null, so no slot settings
                    // are restored.
                    if (File.Exists(GameSaveDescriptor.FileName)) {
                        Stream stream = new FileStream(GameSaveDescriptor.FileName, FileMode.Open, FileAccess.Read, FileShare.Read);

                        // A .bin save is decompressed whole into memory and rewound before
                        // parsing. Other files are parsed as XML directly.
                        if (GameSaveDescriptor.FileName.EndsWith(".bin")) {
                            stream = new MemoryStream(stream.Uncompress());
                            stream.Seek(0, SeekOrigin.Begin);
                        }

                        XmlDocument document = new XmlDocument();
                        // With no resolver, loading the document does not fetch external
                        // resources.
                        document.XmlResolver = null;
                        document.Load(stream);

                        // Only the Session child of the root element is read here. Without that
                        // node, GameSaveSessionDescriptor stays null.
                        XmlNode sessionDescriptorNode = document.DocumentElement.SelectSingleNode("Session");
                        if (null != sessionDescriptorNode) {
                            GameSaveSessionDescriptor = new Session();

                            using (XmlReader sessionDescriptorReader = new XmlNodeReader(sessionDescriptorNode)) {
                                GameSaveSessionDescriptor.ReadXml(sessionDescriptorReader);
                            }
                        }
                    }

                    break;
                }
            }
        }

        this.SessionManagementService = _Services.GetService<ISessionManagementService>();
        Diagnostics.Assert(null != this.SessionManagementService);
        Diagnostics.Assert(true == this.SessionManagementService.Ready);
        // A new session is created on every Begin. HostGame or JoinGame opens it later.
        this.SessionManagementService.CreateSession();

        this.soundService = _Services.GetService<ISoundService>();
        Diagnostics.Assert(null != this.soundService);
        Diagnostics.Assert(true == this.soundService.Ready);

        // RunAsync does not advance here; Run steps it on each call.
        this.coroutine = Coroutine.StartCoroutine(this.RunAsync());
    }

    /// <summary>
    /// Unsubscribes the network handler and the session events this state attached, then drops the
    /// coroutine and the saved session block. When the session is already gone, nothing is
    /// unsubscribed.
    /// </summary>
    public override void
    End(bool abort) {
        base.End(abort);

        if (null != this.SessionManagementService.Session) {
            this.ReceiveMessageEventHandler = null;
            this.SessionManagementService.Session.SessionOpeningFailed -= Session_SessionOpeningFailed;
            this.SessionManagementService.Session.SessionClosed -= Session_SessionClosed;
            this.SessionManagementService.Session.PlayerSlotOpening -= Session_PlayerSlotOpening;
            this.SessionManagementService.Session.PlayerSlotClosing -= Session_PlayerSlotClosing;
            this.SessionManagementService.Session.PlayerSlotPicking -= Session_PlayerSlotPicking;
        }

        this.coroutine = null;
        this.GameSaveSessionDescriptor = null;
    }

    /// <summary>
    /// Advances RunAsync by one step. Begin must have run first to create the coroutine.
    /// </summary>
    public override void
    Run() {
        this.coroutine.Run();
    }

    /// <summary>
    /// On the host only, a closing slot whose player has a network connection gets that player
    /// kicked from the server. AI players and empty slots are left alone.
    /// </summary>
    private void
    Session_PlayerSlotClosing(object sender, int slot, ref Player player) {
        //NOTE the player may be null here!
        if (this.SessionManagementService.Session.Hosting && null != player && null != player.NetworkConnection) {
            this.SessionManagementService.Session.KickPlayerOffServer(player);
        }
    }

    /// <summary>
    /// Fills a newly opened slot. A guest creates a remote placeholder. The host creates an AI
    /// player and gives it a name, a colour and a faction, then overrides these from the saved
    /// session's slot when a save is loaded.
    /// </summary>
    private void
    Session_PlayerSlotOpening(object sender, int slot, ref Player player) {
        // On a guest the slot becomes a remote player with a localized placeholder name and no
        // faction.
        if (!this.SessionManagementService.Session.Hosting) {
            player = this.SessionManagementService.Session.CreatePlayer(false,
                                                                        false,
                                                                        typeof(RemotePlayerController));
            ILocalizationDatatable localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
            player.Name = localizationDatatable.GetValue("%Updating...");
            player.Faction = null;
            return;
        }

        IDatatable<Faction> factionDatatable = _Datatables.GetDatatable<IDatatable<Faction>>();
        Diagnostics.Assert(null != factionDatatable);

        player = this.SessionManagementService.Session.CreatePlayer(false,
                                                                    true,
                                                                    typeof(AIPlayerController));
        if (slot == 1) { // Slot 1 is ALWAYS the pirate.
            // The pirate slot gets the last colour in Faction.Colors and a clone of the Pirates
            // faction, and is locked and tagged. It returns early and so skips the save
            // restoration below.
            player.Name = Localiser.LocalizeStringDefaults("%AICompetitorPirates", "[AI] Space Raiders");
            player.ColorIndex = Faction.Colors.Length - 1;
            player.Faction = (Faction)factionDatatable.GetValue("Pirates").Clone();
            player.Locked = true;
            player.Tags.AddTag("Pirates");
            return;
        }

        // Name numbering starts at 0 for slot 0 and at 1 otherwise, and goes up until no existing
        // player's name starts with the candidate. Example with the default format: if '[AI] #1'
        // exists, slot 2 tries '[AI] #1' and then takes '[AI] #2'. Because the test is a prefix
        // match, a name such as '[AI] #12' also blocks '[AI] #1'.
        int index = 1;
        if (slot == 0) {
            index = 0;
        }
        bool alreadyExists = false;
        do {
            alreadyExists = false;
            player.Name = Localiser.LocalizeStringDefaults("%AICompetitorFormat", "[AI] #$Index");
            player.Name = player.Name.Replace("$Index", index++.ToString());
            foreach (Player other in this.SessionManagementService.Session.Players) {
                if (other.Name.StartsWith(player.Name)) {
                    alreadyExists = true;
                }
            }
        } while (alreadyExists);

        // The colour follows the player count, and slots above 1 subtract one. For example, slot 3
        // opening while 3 players exist gets colour 2.
        player.ColorIndex = this.SessionManagementService.Session.Players.Count;
        if (1 < slot) {
            player.ColorIndex--; // Player #0 is also excluded, but its color index is allready set to 0.
        }

        // Pick a faction at random.
        player.Faction = (Faction)CompetitorSlot.StandardFactions[UnityEngine.Random.Range(0, CompetitorSlot.StandardFactions.Count)].Clone();

        // If it's an AI, we use a random faction.
        if (player.Tags.Contains("AI")) {
            // For a player carrying the AI tag, the Random faction from the faction table replaces
            // the random standard faction when it exists.
            IFactionDatatable tempFactionDatatable = _Datatables.GetDatatable<IFactionDatatable>();
            if (tempFactionDatatable != null) {
                Faction faction = tempFactionDatatable.GetValue("Random");
                if (faction != null) {
                    player.Faction = (Faction)faction.Clone();
                }
            }
        }

        // When a save is loaded, the saved player at the same slot index restores the colour, the
        // faction, the name when it is not empty, the empire index and the Steam ID. Slots beyond
        // the saved count keep the generated values.
        if (this.GameSaveDescriptor != null) {
            if (GameSaveSessionDescriptor != null && 0 <= slot && slot < GameSaveSessionDescriptor.Players.Count) {
                Player gameSaveSessionPlayer = GameSaveSessionDescriptor.Players[slot];

                player.ColorIndex = gameSaveSessionPlayer.ColorIndex;

                if (gameSaveSessionPlayer.Faction != null) {
                    player.Faction = (Faction)gameSaveSessionPlayer.Faction.Clone();
                }
                if (!string.IsNullOrEmpty(gameSaveSessionPlayer.Name)) {
                    player.Name = gameSaveSessionPlayer.Name;
                }
                player.EmpireIndex = gameSaveSessionPlayer.EmpireIndex;
                player.AssociatedSteamID = gameSaveSessionPlayer.AssociatedSteamID;
            }
        }

        // Runs last, after every path that sets ColorIndex.
        player.CheckColor();
    }

    /// <summary>
    /// Coroutine for the host. It tags the session as a save when one was loaded, lets the user
    /// pick a slot, and shows or hides the new-game screen. It then hooks the slot events, opens
    /// the session and waits until the session reports it is open.
    /// </summary>
    private IEnumerator
    HostGame() {
        if (this.GameSaveDescriptor != null) {
            this.SessionManagementService.Session.Tags.AddTag("SV");
        }

        yield return RejoinGame();

        // Moves the chosen saved player into slot 0 so the host plays it, and sets the index to 0
        // to match.
        if (-1 != PreferredSlotIndex) {
            GameSaveSessionDescriptor.SwapPlayers(0, PreferredSlotIndex);
            PreferredSlotIndex = 0;
        }

        IGuiService guiService = _Services.GetService<IGuiService>();
        Diagnostics.Assert(null != guiService);
        NewGameScreen newGameScreen;
        if (guiService.TryGetVallue<NewGameScreen>("02_NewGameScreen", out newGameScreen)) {
            newGameScreen.SetHostMode(true);
        }
        // A new game or a single-mode save shows the new-game screen in host mode. A multi-mode
        // save hides the GUI instead.
        if (this.GameSaveDescriptor == null) {
            guiService.Show("02_NewGameScreen", "SetHostMode");
        } else {
            switch (this.GameSaveDescriptor.SessionMode) {
                case SessionMode.Multi:
                    guiService.Hide(false);
                    break;
                default:
                    guiService.Show("02_NewGameScreen", "SetHostMode");
                    break;
            }
        }

        // The slot events are hooked before Open so that every slot created while opening goes
        // through Session_PlayerSlotOpening.
        this.SessionManagementService.Session.PlayerSlotOpening += Session_PlayerSlotOpening;
        this.SessionManagementService.Session.PlayerSlotClosing += Session_PlayerSlotClosing;
        this.SessionManagementService.Session.PlayerSlotPicking += Session_PlayerSlotPicking;

        IGameManagementService gameManagementService = _Services.GetService<IGameManagementService>();
        Diagnostics.Assert(null != gameManagementService);

        // One slot is added to the configured empire count for the pirate; the default of 4 opens
        // 5 slots.
        int numberOfEmpires = gameManagementService.GameInfo.GalaxyConfiguration.GetValue<int>("EmpiresNumber", 4);
        numberOfEmpires++; // Include pirates.

        this.SessionManagementService.Session.Open(numberOfEmpires,
                                                   SessionMode.Single);

        // Waits frame by frame, so RunAsync only continues once the session is open.
        while (!this.SessionManagementService.Session.Opened) {
            yield return null;
        }
    }

    /// <summary>
    /// Coroutine for a guest. It shows the new-game screen in guest mode and resolves the server's
    /// Steam ID. It then checks the DLC and modification and fetches the saved session. Next it
    /// requests game info until four keys arrive, and finally opens the session with the capacity
    /// and mode the host sent.
    /// </summary>
    private IEnumerator
    JoinGame(SteamMatchMaking.ServerInfo serverInfo) {
        IGuiService guiService = _Services.GetService<IGuiService>();
        Diagnostics.Assert(null != guiService);
        NewGameScreen newGameScreen;
        if (guiService.TryGetVallue<NewGameScreen>("02_NewGameScreen", out newGameScreen)) {
            newGameScreen.SetHostMode(false);
            newGameScreen.SetScaleUp();
        }
        if (null != RequesterPanel.Instance) {
            RequesterPanel.Instance.Request("%LobbyConnectionPending");
        }

        SteamID steamIDServer = new SteamID(serverInfo.m_steamID);
        Diagnostics.Log("[ApplicationState_Lobby] JoinGame: connecting to server '" +
                        serverInfo.m_szServerName +
                        "' with steam id 0x" +
                        steamIDServer.ToString() +
                        " that is " + (steamIDServer.IsValid ? "valid." : "not valid."));
        // A listed server without a valid Steam ID is pinged at its address on a fixed port to
        // learn its ID.
        if (!steamIDServer.IsValid) {
            INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
            Diagnostics.Assert(null != networkManagementService);
            Diagnostics.Assert(true == networkManagementService.Ready);
            uint serverIp = serverInfo.m_NetAdr.m_unIP;
            ushort serverPort = 27016;
            Diagnostics.Log("[ApplicationState_Lobby] JoinGame: pinging server...",
                            new System.Net.IPAddress(serverIp).ToString() + ":" + serverPort);
            SteamMatchMaking.PingResponse pingResponse = new SteamMatchMaking.PingResponse();
            yield return pingResponse.Ping(serverIp, serverPort);

            steamIDServer = pingResponse.SteamIDRemote;
            // Written back into serverInfo because GameSaveSessionDescriptorRequest builds the
            // server ID from that field.
            serverInfo.m_steamID = (ulong)pingResponse.SteamIDRemote;
            if (!pingResponse.SteamIDRemote.IsValid) {
                Diagnostics.LogWarning("[ApplicationState_Lobby] JoinGame: failed to ping the server.",
                                       "Aborting...");
            }
        }

        // If the ping did not yield a valid ID either, the join stops and the out-of-game state is
        // posted.
        if (steamIDServer.IsValid) {
            INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
            Diagnostics.Assert(null != networkManagementService);
            Diagnostics.Assert(true == networkManagementService.Ready);

            yield return CheckDLCAndModificationRequest(steamIDServer);

            yield return GameSaveSessionDescriptorRequest(serverInfo);

            // Becomes true once each of the four keys below has arrived at least once. A repeated
            // key is only removed the first time it comes.
            bool receivedMessageKeysValid = false;

            List<string> receivedMessageKeys = new List<string> {
                "GalaxyConfiguration",
                "GameOptions",
                "GameSettings",
                "Session"
            };

            // Values used when the host's Session entry gives no Capacity or Mode.
            int capacity = 1;
            SessionMode sessionMode = SessionMode.Public;

            NetworkManager.ReceiveMessageEventHandler receiveMessageEventHandler = delegate(NetworkManager.Proxy __proxy,
                                                                                            SteamID __steamIDRemote,
                                                                                            short __id,
                                                                                            ref byte[] __bytes) {
                Diagnostics.Log("[ApplicationState_Lobby] receiveMessageEventHandler(id: " + __id + ") from " + __steamIDRemote.ToString() + ".",
                                "(role = " + __proxy.Role.ToString().ToLower() + ")");
                if (__steamIDRemote != steamIDServer)
                    return;

                NetworkMessage.ClassID id = (NetworkMessage.ClassID)__id;
                switch (id) {
                    case NetworkMessage.ClassID.GameInfo:
                        try {
                            NetworkMessage.GameInfoMessage message =
                                networkManagementService.TranslateMessage<NetworkMessage.GameInfoMessage>(ref __bytes);

                            string key;
                            string value;
                            if (message.Unpack(out key, out value)) {
                                switch (key) {
                                    case "Session":
                                        if (!string.IsNullOrEmpty(value)) {
                                            // The Session value is a comma list read as key,value
                                            // pairs. For example, 'Capacity,4,Mode,Multi' gives a
                                            // capacity of 4 and the Multi mode. Unknown keys are
                                            // skipped.
                                            string[] values = value.Split(',');
                                            for (int i = 0; i < values.Length; i += 2) {
                                                string k = values[i];
                                                string v = values[i + 1];
                                                switch (k) {
                                                    case "Capacity":
                                                        capacity = int.Parse(v);
                                                        break;
                                                    case "Mode":
                                                        sessionMode = (SessionMode)Enum.Parse(typeof(SessionMode), v);
                                                        break;
                                                }
                                            }
                                        }
                                        break;
                                }
                                // Removes each awaited key as it arrives; the loop below ends once
                                // the list is empty.
                                if (receivedMessageKeys.Contains(key)) {
                                    receivedMessageKeys.Remove(key);
                                    if (receivedMessageKeys.Count == 0) {
                                        receivedMessageKeysValid = true;
                                    }
                                }

                                // Every unpacked entry is passed to the session, whether or not it
                                // was awaited.
                                this.SessionManagementService.Session.ProcessMessage(ref message, key, value);
                            }
                        } catch {
                        }
                        break;
                }
            };
            this.ReceiveMessageEventHandler = receiveMessageEventHandler;

            // The same three-attempt, six-second loop as the other requests, this time asking for
            // game info.
            int retryCount = ApplicationState_Lobby.ConnectionRetryCount;
            while (!receivedMessageKeysValid) {
                if (retryCount-- <= 0) {
                    break;
                }

                float requestTime = Time.time;
                NetworkMessage.GameInfoRequestMessage message = new NetworkMessage.GameInfoRequestMessage();
                bool success = networkManagementService.SendP2PMessage(steamIDServer,
                                                                       message,
                                                                       SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
                if (success) {
                    while (!receivedMessageKeysValid) {
                        if (ApplicationState_Lobby.ConnectionRetryIntervalInSeconds < Time.time - requestTime) {
                            Diagnostics.LogWarning("[ApplicationState_Lobby] JoinGame: NetworkMessage.GameInfoMessage request has timed out.",
                                                "Retrying (" + retryCount + " remaining)...");
                            break;
                        }
                        yield return null;
                    }
                } else {
                    Diagnostics.LogError("[ApplicationState_Lobby] JoinGame: failed to send a NetworkMessage.GameInfoMessage request to the server.",
                                        "Retrying (" + retryCount + " remaining)...");
                }
            }

            if (receivedMessageKeysValid) {
                guiService.Show("02_NewGameScreen");

                LoadingScreen loadingScreen;
                if (guiService.TryGetVallue<LoadingScreen>(LoadingScreen.Name, out loadingScreen)) {
                    loadingScreen.Hide(false);
                }

                // The events are attached before Open so that failures and slot changes during
                // opening are caught. A failed opening or a closed session sends the user back out
                // of the lobby.
                this.SessionManagementService.Session.SessionOpeningFailed += Session_SessionOpeningFailed;
                this.SessionManagementService.Session.SessionClosed += Session_SessionClosed;
                this.SessionManagementService.Session.PlayerSlotOpening += Session_PlayerSlotOpening;
                this.SessionManagementService.Session.PlayerSlotClosing += Session_PlayerSlotClosing;
                this.SessionManagementService.Session.PlayerSlotPicking += Session_PlayerSlotPicking;
                this.SessionManagementService.Session.Open(steamIDServer,
                                                           capacity,
                                                           sessionMode);

                while (!this.SessionManagementService.Session.Opened) {
                    yield return null;
                }
            }
            else {
                Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name);
            }

            // Clears this handler. RunAsync installs its own again after JoinGame returns.
            this.ReceiveMessageEventHandler = null;
        }
        else {
            Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name);
        }
    }

    /// <summary>
    /// Main coroutine of the state. It installs the countdown and chat handler, joins or hosts, and
    /// then installs the handler again. After that it loops once per frame through the state step,
    /// the countdown and the final start check.
    /// </summary>
    private IEnumerator
    RunAsync() {
        IGameManagementService gameManagementService = _Services.GetService<IGameManagementService>();
        Diagnostics.Assert(null != gameManagementService);

        INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
        Diagnostics.Assert(null != networkManagementService);

        // These locals are shared with the handler below through its closure, so network messages
        // change the loop's countdown and state directly.
        bool countdownInProgress = false;
        double countdownTime = 0.0;
        State state = State.Connecting;
        // oldState starts as Disconnected and oldStateTime as -1, so the state step runs on the
        // first pass.
        ApplicationState_Lobby.State oldState = ApplicationState_Lobby.State.Disconnected;
        double oldStateTime = -1.0;

        NetworkManager.ReceiveMessageEventHandler receiveMessageEventHandler = delegate(NetworkManager.Proxy __proxy,
                                                                                        SteamID __steamIDRemote,
                                                                                        short __id,
                                                                                        ref byte[] __bytes) {
            Diagnostics.Log("[ApplicationState_Lobby] receiveMessageEventHandler(id: " + __id + ") from " + __steamIDRemote.ToString() + ".",
                            "(role = " + __proxy.Role.ToString().ToLower() + ")");

            NetworkMessage.ClassID id = (NetworkMessage.ClassID)__id;
            switch (id) {
                case NetworkMessage.ClassID.Countdown:
                    // Countdown messages only count when they come from the current server; chat
                    // below is accepted from any peer.
                    if (__steamIDRemote != networkManagementService.SteamIDServer)
                        return;

                    NetworkMessage.CountdownMessage countdownMessage =
                        networkManagementService.TranslateMessage<NetworkMessage.CountdownMessage>(ref __bytes);

                    switch (countdownMessage.Operation) {
                        case (int)NetworkMessage.CountdownMessage.Operations.Abort:
                            this.Trace("%CountdownAborted");
                            countdownInProgress = false;
                            this.soundService.Play2DSound("GUI/Main_GUI/GUI_CountdownFail_01");
                            break;

                        case (int)NetworkMessage.CountdownMessage.Operations.Complete:
                            this.Trace("%CountdownComplete");
                            countdownInProgress = false;
                            this.soundService.Play2DSound("GUI/Main_GUI/GUI_TheFinalCountdown_01");
                            break;

                        case (int)NetworkMessage.CountdownMessage.Operations.ClientReady:
                            // The start trace is written once per countdown. Later ClientReady
                            // messages only update the time.
                            if (!countdownInProgress) {
                                this.Trace("%CountdownStarted");
                            }
                            countdownInProgress = true;

                            countdownTime = countdownMessage.Time;
                            this.soundService.Play2DSound("GUI/Main_GUI/GUI_CountdownStart_01");
                            break;

                        case (int)NetworkMessage.CountdownMessage.Operations.ClientReadyFinal:
                            // Moves the lobby to FinalCountdown with the time sent.
                            // BeginNetworkCountdown sets that time one link-destruction time
                            // beyond the first countdown.
                            this.Trace("%CountdownGetReady");
                            countdownInProgress = true;

                            state = State.FinalCountdown;
                            countdownTime = countdownMessage.Time;
                            this.soundService.Play2DSound("GUI/Main_GUI/GUI_Countdown_01");
                            break;
                    }
                    break;

                case NetworkMessage.ClassID.Chat:
                    NetworkMessage.ChatMessage chatMessage =
                        networkManagementService.TranslateMessage<NetworkMessage.ChatMessage>(ref __bytes);

                    IGuiService guiService = _Services.GetService<IGuiService>();
                    Diagnostics.Assert(null != guiService);
                    NewGameScreen newGameScreen;
                    if (guiService.TryGetVallue<NewGameScreen>("02_NewGameScreen", out newGameScreen)) {
                        Player player = null;
                        // A PID outside the slot range posts the line with no player.
                        if (0 <= chatMessage.PID && chatMessage.PID < this.SessionManagementService.Session.PlayerSlots.Count) {
                            player = this.SessionManagementService.Session.PlayerSlots[chatMessage.PID];
                        }

                        newGameScreen.AddChatLine(player,
                                                  chatMessage.Text);
                    }
                    break;
            }
        };
        this.ReceiveMessageEventHandler = receiveMessageEventHandler;

        // A server to join (+connect, a lobby or the join screen) comes among the parameters.
        SteamMatchMaking.ServerInfo joinServerInfo = this.Parameters.OfType<SteamMatchMaking.ServerInfo>().FirstOrDefault();
        // A server among the parameters comes first. Otherwise, no save means hosting a new game,
        // and a save decides by its session mode.
        if (joinServerInfo != null) {
            yield return JoinGame(joinServerInfo);
        }
        else if (this.GameSaveDescriptor == null) {
            yield return HostGame();
        }
        else {
            switch (this.GameSaveDescriptor.SessionMode) {
                case SessionMode.Multi:
                    SteamMatchMaking.ServerInfo serverInfo;
                    // A multi-mode save rejoins the server stored in the game info.
                    if (!gameManagementService.TryGetValue<SteamMatchMaking.ServerInfo>(LobbyService.GameInfoServerInfoKey,
                                                                                   out serverInfo)) {
                        Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name);
                    }
                    yield return JoinGame(serverInfo);
                    break;

                case SessionMode.Single:
                    yield return HostGame();
                    break;
            }
        }

        // Set again because JoinGame and the request coroutines replaced the handler and left none
        // subscribed.
        this.ReceiveMessageEventHandler = receiveMessageEventHandler;

        while (true) {
            // The state step runs only when the state or the countdown time has changed since the
            // last pass. A guest sitting in Connecting or Connected therefore waits for a message
            // to change one of them.
            if (oldState != state || oldStateTime != countdownTime) {
                oldState = state;
                oldStateTime = countdownTime;

                switch (state) {
                    case State.Connecting:
                        // Only the host moves straight to Connected.
                        if (this.SessionManagementService.Session.Hosting) {
                            state = State.Connected;
                        } else {
                           // Wait until the server disables guests joining.
                        }
                        break;

                    case State.Connected:
                        // The new-game screen is refreshed each time the lobby enters Connected or
                        // the countdown time changes while it is there.
                        IGuiService guiService = _Services.GetService<IGuiService>();
                        Diagnostics.Assert(null != guiService);
                        NewGameScreen newGameScreen;
                        if (guiService.TryGetVallue<NewGameScreen>("02_NewGameScreen", out newGameScreen)) {
                            newGameScreen.Refresh();
                        }

                        // A multi-mode save sends ClientReady for this player's slot to the server
                        // inside a command message, then moves to ClientReady. A new game stays in
                        // Connected.
                        if (this.GameSaveDescriptor != null) {
                            switch (this.GameSaveDescriptor.SessionMode) {
                                case SessionMode.Multi:
                                    NetworkMessage.SetStatusMessage setStatusMessage = new NetworkMessage.SetStatusMessage(NetworkMessage.SetStatusMessage.Statuses.ClientReady);
                                    setStatusMessage.ClientSlot = this.SessionManagementService.Session.ThisPlayerSlot;
                                    NetworkMessage.CommandMessage commandMessage = new NetworkMessage.CommandMessage();
                                    commandMessage.Messages = new NetworkMessage[] { setStatusMessage };
                                    networkManagementService.SendP2PMessage(networkManagementService.SteamIDServer,
                                                                            commandMessage,
                                                                            SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
                                    state = State.ClientReady;
                                    break;

                                case SessionMode.Single:
                                    break;
                            }
                        }
                        else {
                           // Wait until the server sets it.
                        }
                        break;

                    case State.ServerCountdown:
		                // We don't have the user ready status yet. We can't know.
                        if (countdownInProgress) {
                            state = State.FinalCountdown;
                        } else if (this.SessionManagementService.Session.Hosting) {
                            try {
                                NetworkMessage.CountdownMessage countdownMessage = new NetworkMessage.CountdownMessage();
                                countdownMessage.Operation = (int)NetworkMessage.CountdownMessage.Operations.Complete;
                                networkManagementService.SendP2PMessage(countdownMessage,
                                                                        SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
                            } catch {
                            }

                            state = State.FinalCountdown;
                        } else {
                           // Wait until the server complete the countdown.
                        }
                        break;

                    case State.FinalCountdown:
                        if (this.SessionManagementService.Session.Hosting) {
                            // When the expansion pack is installed and there are fewer empires
                            // than its minimum, the host is asked to choose. One choice adds a
                            // player; the other sets the DLC to None. Either choice moves state,
                            // the captured local, to ServerCountdown inside the callback, and a
                            // later pass of the loop sees the change.
                            if (DLC.ExpansionPack.Installed &&
                                this.SessionManagementService.Session.Empires.Length < ExpansionPackSessionSettings.EmpiresMinimum) {
                                guiService = _Services.GetService<IGuiService>();
                                Diagnostics.Assert(null != guiService);
                                RequesterPanel requesterPanel = RequesterPanel.Instance;
                                if (null != requesterPanel) {
                                    string title = Localiser.LocalizeString("%RulesInsufficientPlayerTitle");
                                    string message1 = Localiser.LocalizeString("%RulesInsufficientPlayerMessage1");
                                    message1 = message1.Replace("$DLCNumber", Convert.ToString(ExpansionPackSessionSettings.EmpiresMinimum));
                                    string message2 = Localiser.LocalizeString("%RulesInsufficientPlayerMessage2");
                                    string button1 = Localiser.LocalizeString("%RulesUseExpansionButton");
                                    string button2 = Localiser.LocalizeString("%RulesAddAINameplatesButton");
                                    requesterPanel.Request(title, message1 + message2, button1, button2, delegate(bool result) {
                                        if (result) {
                                            guiService = _Services.GetService<IGuiService>();
                                            Diagnostics.Assert(null != guiService);
                                            NewGameScreen newGameScreen1;
                                            if (guiService.TryGetVallue<NewGameScreen>("02_NewGameScreen",
                                                                                       out newGameScreen1)) {
                                                newGameScreen1.AddPlayer();
                                                state = State.ServerCountdown;
                                            }
                                        } else {
                                            gameManagementService.GameSettings.SetValue<DLC>("DLC",
                                                                                             DLC.None);
                                            state = State.ServerCountdown;
                                        }
                                    });
                                }
                            } else {
                                state = State.ServerCountdown;
                            }
                        } else {
                           // Wait until the server validate slots number.
                        }
                        break;
                }
            }

            // Counting runs only on passes where the state step did not just change the state.
            if (countdownInProgress && oldState == state) {
                // At 0.1 seconds or less the countdown ends. Screens are unloaded and input on
                // hidden layers is released. This player's controller is begun, run and ended in
                // one go, then removed. Finally the out-of-game state is posted.
                if (countdownTime <= 0.1) {
                    countdownInProgress = false;

                    IGuiService guiService = _Services.GetService<IGuiService>();
                    Diagnostics.Assert(null != guiService);
                    guiService.UnloadScreens();

                    HideNonRetainedLayers hideNonRetainedLayers = _Services.GetService<HideNonRetainedLayers>();
                    if (null != hideNonRetainedLayers) {
                        hideNonRetainedLayers.NotRetainedLayersHideInput = false;
                    }

                    PlayerController playerController =
                        this.SessionManagementService.Session.ThisPlayer.Controller;
                    Diagnostics.Assert(null != playerController);
                    playerController.Begin();

                    playerController.Run();

                    playerController.End();
                    this.SessionManagementService.Session.ThisPlayer.Controller = null;

                    Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name);
                }

                // Only the host advances the countdown time; guests take theirs from Countdown
                // messages.
                if (this.SessionManagementService.Session.Hosting) {
                    float dt = Time.deltaTime;

                    switch (state) {
                        case State.ClientReady:
                            break;
                        case State.FinalCountdown:
                           // Increases the level of detail if we are close to line of fire.
                            float cooldownTime = ApplicationService.GetMappedConfigurationValue<int>("GameManagementCooldownTime", 3);
                            float countdown = 1.0f + cooldownTime - (float)countdownTime;
                            float levelOfDetail = Mathf.Clamp(countdown / cooldownTime, 0.5f, 1.0f);
                            if (Application.LevelOfDetail < levelOfDetail) {
                                Application.LevelOfDetail = levelOfDetail;
                            }

                           // Increases the sim speed while cooling down.
                            if (Config.den_war_cooldown) {
                                if (0 < countdownTime) {
                                    dt *= (ApplicationService.GetMappedConfigurationValue<int>("GameManagementCooldownTimeMultiplier", 10) - 1) * (dt / cooldownTime);
                                    if (0 < countdownTime - dt) {
                                        this.soundService.SoundEnabled = false;
                                    } else {
                                        this.soundService.SoundEnabled = true;
                                        this.soundService.Play2DSound("Music/Music_Combat_Stinger_01");
                                    }
                                }
                            }

                            // Without den_war_cooldown, a step larger than the time left is
                            // skipped, so the time does not drop below zero.
                            if (Config.den_war_cooldown || dt <= countdownTime) {
                                countdownTime -= dt;
                            }

                            // If a slot has no player during the final countdown, the lobby
                            // returns to Connected and the new-game screen restarts.
                            if (this.SessionManagementService.Session.PlayerSlots.Count != this.SessionManagementService.Session.Players.Count) {
                                state = State.Connected;
                                countdownInProgress = false;

                                IGuiService guiService = _Services.GetService<IGuiService>();
                                Diagnostics.Assert(null != guiService);
                                NewGameScreen newGameScreen = null;
                                if (guiService.TryGetVallue<NewGameScreen>(NewGameScreen.Name, out newGameScreen)) {
                                    newGameScreen.Restart();
                                }
                            }
                            break;
                        case State.ServerCountdown: // This is the server preparing the final countdown.
                            // Here the host counts the server-side countdown down by the plain
                            // frame time.
                            countdownTime -= dt;

                            if (countdownTime <= 0.0) {
                                // When it runs out, each AI player's controller gets its race set
                                // to the name of its faction.
                                for (int i = 0; i < this.SessionManagementService.Session.Players.Count; ++i) {
                                    Player player = this.SessionManagementService.Session.Players[i];

                                    if (player.Tags.Contains("AI")) {
                                        player.GetFirstController<AIPlayerController>().Race = this.SessionManagementService.Session.Players[i].Faction.Name;
                                    }
                                }

                                // If the slot and player counts are equal, the lobby returns to
                                // Connected and broadcasts an abort. Otherwise it enters
                                // FinalCountdown with the configured cooldown time (default 3) and
                                // broadcasts that time through BeginNetworkCountdown.
                                if (this.SessionManagementService.Session.PlayerSlots.Count == this.SessionManagementService.Session.Players.Count) {
                                    state = State.Connected;
                                    countdownInProgress = false;

                                    AbortNetworkCountdown();
                                } else {
                                    state = State.FinalCountdown;
                                    countdownInProgress = false;

                                    IApplicationService applicationService = _Services.GetService<IApplicationService>();
                                    Diagnostics.Assert(null != applicationService);

                                    countdownTime = applicationService.GetMappedConfigurationValue<int>("GameManagementCooldownTime", 3);

                                    BeginNetworkCountdown((float)countdownTime);
                                }
                            }
                            break;
                    }
                }
            }

            // The host creates the game once every slot holds a player and every player is ready; a guest downloads it.
            if ((this.SessionManagementService.Session.Hosting ? state == State.Connected : this.SessionManagementService.Session.Opened)
                && this.SessionManagementService.Session.Players.Count == this.SessionManagementService.Session.PlayerSlots.Count
                && this.SessionManagementService.Session.Players.All(player => player.Ready)) {
                // The host goes to game creation and a guest to the download. yield break ends
                // RunAsync, so the state change is posted only once.
                Application.Instance.FSM.PostStateChange(this.SessionManagementService.Session.Hosting ? ApplicationState_CreateGame.Name : ApplicationState_DownloadGame.Name);
                yield break;
            }

            yield return null;
        }
    }

    /// <summary>
    /// Broadcasts a countdown Abort. Receivers stop their countdown and play the failure sound.
    /// </summary>
    private void AbortNetworkCountdown() {
        INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
        Diagnostics.Assert(null != networkManagementService);

        NetworkMessage.CountdownMessage countdownMessage = new NetworkMessage.CountdownMessage();
        countdownMessage.Operation = (int)NetworkMessage.CountdownMessage.Operations.Abort;

        networkManagementService.SendP2PMessage(countdownMessage,
                                                SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
    }

    /// <summary>
    /// A failure to open the joined session returns to the out-of-game state.
    /// </summary>
    private void Session_SessionOpeningFailed(object sender, EventArgs e) {
        Diagnostics.Log("[ApplicationState_Lobby] Session_SessionOpeningFailed.");
        Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name);
    }

    /// <summary>
    /// Closing of the session while in the lobby also returns to the out-of-game state.
    /// </summary>
    private void Session_SessionClosed(object sender, EventArgs e) {
        Diagnostics.Log("[ApplicationState_Lobby] Session_SessionClosed.");
        Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name);
    }

    /// <summary>
    /// Broadcasts two countdown messages: ClientReady with the given time, then ClientReadyFinal
    /// with that time plus GameManagementLinkDestructionTime (default 1.0). For example, 3 seconds
    /// sends 3 and then 4. Receivers start counting on the first message and switch to
    /// FinalCountdown on the second.
    /// </summary>
    private void
    BeginNetworkCountdown(float countdownTime) {
        INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
        Diagnostics.Assert(null != networkManagementService);

        NetworkMessage.CountdownMessage countdownMessage = new NetworkMessage.CountdownMessage();
        countdownMessage.Operation = (int)NetworkMessage.CountdownMessage.Operations.ClientReady;
        countdownMessage.Time = countdownTime;

        networkManagementService.SendP2PMessage(countdownMessage,
                                                SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);

        // Race condition, meaning: we need to be acknowledged before to change state

        IApplicationService applicationService = _Services.GetService<IApplicationService>();
        Diagnostics.Assert(null != applicationService);

        countdownMessage = new NetworkMessage.CountdownMessage();
        countdownMessage.Operation = (int)NetworkMessage.CountdownMessage.Operations.ClientReadyFinal;
        countdownMessage.Time = countdownTime + applicationService.GetMappedConfigurationValue<float>("GameManagementLinkDestructionTime", 1.0f);

        networkManagementService.SendP2PMessage(countdownMessage,
                                                SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
    }

    /// <summary>
    /// Writes the given text as a chat line with no player on the new-game screen, if that screen
    /// is loaded.
    /// </summary>
    private void
    Trace(string text) {
        IGuiService guiService = _Services.GetService<IGuiService>();
        Diagnostics.Assert(null != guiService);
        NewGameScreen newGameScreen;
        if (guiService.TryGetVallue<NewGameScreen>("02_NewGameScreen", out newGameScreen)) {
            newGameScreen.AddChatLine(null, text);
        }
    }
}
