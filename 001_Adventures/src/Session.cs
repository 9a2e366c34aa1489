/*
 * Keeps a lobby of numbered player slots and moves session, game-info, chat, order, mail, save and
 * presence messages between a host and its clients through the network management service. Open
 * either hosts, creating a null or real server, or joins a remote one; both subscribe network
 * handlers, and a first open turns Opened only when the ServerConnected handler runs and
 * PlayerSlotOpening lets the application fill each slot. On the host, ReceiveMessage applies
 * client messages and relays them through ForwardMessage; on a client it hands host messages to
 * the ProcessMessage overloads. The Invalidate methods pack local state into GameInfo messages and
 * broadcast them, while Close and Dispose unsubscribe, remove every player and empty the slot
 * array.
 */
using Steamworks;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using UnityEngine;

public class Session : IDisposable, IXmlSerializable
{
    /// <summary>
    /// Set by the authentication response handler when the authenticated player is local, and
    /// cleared by RemovePlayer, Close, Dispose or a server disconnect.
    /// </summary>
    private Player          localPlayer;
    private Player          hostPlayer;
    /// <summary>
    /// Indexed by each player's Index, with a length equal to Capacity; a null entry is an empty
    /// slot. The players list below holds the same players in the order they were added, and the
    /// two must be changed together through AddPlayerAt and RemovePlayer.
    /// </summary>
    private Player[]        playerSlots;
    private List<Player>    players;

    /// <summary>
    /// Makes Dispose run its reset only once, whether it is reached from Dispose() or from the
    /// finalizer.
    /// </summary>
    private bool    disposed;
    private bool    opened;

    public int Capacity
    {
        get
        {
            // Reads 0 while closed, because the constructor, Close and Dispose all leave an empty
            // slot array.
            return playerSlots.Length;
        }
    }
    public bool Closed
    {
        get
        {
            // True only when the session is neither opened nor in the middle of opening or
            // reopening.
            return !opened && !Opening;
        }
    }
    public bool Hosting
    {
        get;
        private set;
    }
    public Player HostPlayer
    {
        get
        {
            // Throws the assertion whenever Opened is false, which includes the whole time a
            // reopen is in progress, since OnSessionReopening clears Opened.
            Diagnostics.Assert(Opened, "Attempt to access the host player while the session is closed.");
            return hostPlayer;
        }
        private set
        {
            hostPlayer = value;
        }
    }
    public Player LocalPlayer
    {
        get
        {
            Diagnostics.Assert(Opened, "Attempt to access the local player while the session is closed.");
            return localPlayer;
        }
        private set
        {
            localPlayer = value;
        }
    }
    public SessionMode SessionMode
    {
        get;
        private set;
    }
    /// <summary>
    /// The players that hold a slot, each leading an empire.
    /// </summary>
    public Player[] Empires
    {
        // Builds a fresh array on every call, in slot order, skipping empty slots; for example
        // slots {A, null, B} give {A, B}.
        get
        {
            List<Player> players = new List<Player>();
            foreach (Player player in this.PlayerSlots)
            {
                if (null != player)
                    players.Add(player);
            }
            return players.ToArray();
        }
    }
    public Player ThisPlayer
    {
        get
        {
            return this.LocalPlayer;
        }
    }
    public int ThisPlayerSlot
    {
        get
        {
            // Searches a copy of the slot array, so the result is the local player's slot
            // position, or -1 when the local player holds no slot; going through LocalPlayer also
            // asserts that the session is opened.
            return this.PlayerSlots.IndexOf(this.LocalPlayer);
        }
    }
    public bool Opened
    {
        get
        {
            return opened;
        }
        private set
        {
            opened = value;
        }
    }
    public bool Opening
    {
        // Raised by OnSessionOpening and OnSessionReopening and lowered by OnSessionOpened,
        // OnSessionReopened and OnSessionClosed.
        get;
        private set;
    }
    public bool Reopening
    {
        // Stays true from OnSessionReopening until OnSessionReopened or OnSessionClosed, and is
        // what tells the ServerConnected handler to refill only the empty slots.
        get;
        private set;
    }
    public ReadOnlyCollection<Player> Players
    {
        get
        {
            // Wraps the current list without copying it; Close and Dispose replace the list, so a
            // wrapper taken before then keeps showing the old list.
            return players.AsReadOnly();
        }
    }
    public ReadOnlyCollection<Player> PlayerSlots
    {
        get
        {
            // Copies the slot array on every call, so writes to the result never reach the session
            // and loops that index it allocate a copy each time.
            return new List<Player>(playerSlots).AsReadOnly();
        }
    }
    public Tags Tags
    {
        get;
        private set;
    }

    /// <summary>
    /// Starts with zero slots and no players, which is what both Open overloads assert before they
    /// allocate slots.
    /// </summary>
    public Session()
    {
        this.playerSlots = new Player[] { };
        this.players = new List<Player>();
        this.Tags = new Tags();
    }

    /// <summary>
    /// The slot change and slot picking events pass the player or slot by reference, so a handler
    /// answers by writing to it: PlayerSlotOpening supplies the player for a free slot,
    /// PlayerSlotClosing may swap the player being culled, and PlayerSlotPicking chooses the slot
    /// to request.
    /// </summary>
    public event PlayerChatEventHandler PlayerChat;
    public event CollectionChangeEventHandler PlayerCollectionChange;
    public event PlayerRichPresenceEventHandler PlayerRichPresence;
    public event PlayerSlotChangeEventHandler PlayerSlotOpening;
    public event PlayerSlotChangeEventHandler PlayerSlotClosing;
    public event PlayerSlotPickingEventHandler PlayerSlotPicking;
    public event EventHandler SessionClosed;
    public event EventHandler SessionOpened;
    public event EventHandler SessionOpening;
    public event EventHandler SessionOpeningFailed;
    public event EventHandler SessionReopened;
    public event EventHandler SessionReopening;

    public void ProcessMessage(ref NetworkMessage.ChatMessage message)
    {
        // DebugMode is always true, so the assertion below requires the network service to report
        // Ready.
        const bool DebugMode = true;

        Diagnostics.Assert(null != message);
        // Nothing is resolved when no one listens to PlayerChat.
        if (null == PlayerChat)
        {
            return ;
        }
        INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
        if (null != networkManagementService)
        {
            Diagnostics.Assert(DebugMode == networkManagementService.Ready);
            Player player = null;
            // A PID outside the slot range, or an empty slot, reaches the handler as a null player
            // alongside the text.
            if ((0 <= message.PID) && (message.PID < this.playerSlots.Length))
            {
                player = this.playerSlots[message.PID];
            }
            PlayerChat(this, player, message.Text);
        }
    }

    /// <summary>
    /// Applies one unpacked GameInfo message. Apart from "Player" and "PlayerFaction", which start
    /// with a slot index, every heading carries its parameters as comma-separated name,value pairs;
    /// an empty parameter string is ignored by each heading, and an unknown heading does nothing.
    /// </summary>
    public void ProcessMessage(ref NetworkMessage.GameInfoMessage message, string heading, string parameters)
    {
        switch (heading)
        {
            case "Sync":
                {
                    if (false == string.IsNullOrEmpty(parameters))
                    {
                        bool gameInfoSynced = false;
                        Diagnostics.Assert(bool.TryParse(parameters, out gameInfoSynced));
                        // Stores the parsed flag in GameState_Transition.GameInfoSynced.
                        GameState_Transition.GameInfoSynced = gameInfoSynced;
                    }
                    break;
                }
            case "GalaxyConfiguration":
                {
                    if (false == string.IsNullOrEmpty(parameters))
                    {
                        IGameService gameService = _Services.GetService<IGameService>();
                        Diagnostics.Assert(null != gameService);
                        Diagnostics.Assert(null != gameService.GameInfo);
                        // Tokens are read two at a time, so "Size,Big,Seed,7" sets Size to Big and
                        // Seed to 7.
                        string[] tokens = parameters.Split(',');
                        for (int i = 0; i < tokens.Length; i += 2)
                        {
                            string name = tokens[i];
                            string value = tokens[i + 1];
                            // A value that starts with "#" is prefixed with its own name: the pair
                            // "Size,#Big" stores "SizeBig".
                            if (value.StartsWith("#"))
                            {
                                value = name + value.Substring(1);
                            }
                            Diagnostics.Log("galaxy configuration, reading " + name + " = " + value + ".");
                            gameService.GameInfo.GalaxyConfiguration.SetValue<string>(name, value);
                        }
                        // Change notification is raised once, after all pairs have been stored.
                        gameService.GameInfo.GalaxyConfiguration.NotifyChange();
                    }
                    break;
                }
            case "GameOptions":
                {
                    if (false == string.IsNullOrEmpty(parameters))
                    {
                        IGameService gameService = _Services.GetService<IGameService>();
                        Diagnostics.Assert(null != gameService);
                        Diagnostics.Assert(null != gameService.GameInfo);
                        string[] tokens = parameters.Split(',');
                        for (int i = 0; i < tokens.Length; i += 2)
                        {
                            string name = tokens[i];
                            string value = tokens[i + 1];
                            switch (name)
                            {
                                default:
                                    {
                                        // Looks the name up as a GameInfo property by reflection;
                                        // names that match no property are skipped without error.
                                        PropertyInfo propertyInfo = typeof(GameInfo).GetProperty(name);
                                        if (null != propertyInfo)
                                        {
                                            object newValue = value;
                                            object oldValue = propertyInfo.GetValue(gameService.GameInfo, null);
                                            // Enum values are parsed by member name, StaticString
                                            // and bool get their own conversion, and every other
                                            // property type goes through Convert.ChangeType from
                                            // the string.
                                            if (propertyInfo.PropertyType.IsEnum)
                                            {
                                                newValue = (int)Enum.Parse(propertyInfo.PropertyType, value);
                                            }
                                            else if (propertyInfo.PropertyType == typeof(StaticString))
                                            {
                                                newValue = (StaticString)value;
                                            }
                                            else if (propertyInfo.PropertyType == typeof(bool))
                                            {
                                                newValue = bool.Parse(value);
                                            }
                                            else
                                            {
                                                newValue = Convert.ChangeType(value, propertyInfo.PropertyType);
                                            }
                                            // The property is written and a change notified only
                                            // when the converted value differs from the current
                                            // one, so resending an unchanged value raises no
                                            // notification.
                                            if (false == newValue.Equals(oldValue))
                                            {
                                                propertyInfo.SetValue(gameService.GameInfo, newValue, null);
                                                gameService.GameInfo.NotifyChange(gameService.GameInfo, propertyInfo);
                                            }
                                        }
                                        break;
                                    }
                            }
                        }
                    }
                    break;
                }
            case "GameSettings":
                {
                    if (false == string.IsNullOrEmpty(parameters))
                    {
                        IGameService gameService = _Services.GetService<IGameService>();
                        Diagnostics.Assert(null != gameService);
                        Diagnostics.Assert(null != gameService.GameInfo);
                        Diagnostics.Assert(null != gameService.GameInfo.GameSettings);
                        string[] tokens = parameters.Split(',');
                        for (int i = 0; i < tokens.Length; i += 2)
                        {
                            string name = tokens[i];
                            string value = tokens[i + 1];
                            switch (name)
                            {
                                default:
                                    {
                                        // Only public instance properties of the settings object's
                                        // runtime type are matched by name.
                                        const BindingFlags bindingAttr = BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty;
                                        PropertyInfo propertyInfo = gameService.GameInfo.GameSettings.GetType().GetProperty(name, bindingAttr);
                                        if (null != propertyInfo)
                                        {
                                            object newValue = Convert.ChangeType(value, propertyInfo.PropertyType);
                                            object oldValue = propertyInfo.GetValue(gameService.GameInfo.GameSettings, null);
                                            // As with game options, a setting is written and
                                            // notified only when the new value differs from the
                                            // current one.
                                            if (null != newValue)
                                            {
                                                if (false == oldValue.Equals(newValue))
                                                {
                                                    propertyInfo.SetValue(gameService.GameInfo.GameSettings, newValue, null);
                                                    gameService.GameInfo.NotifyChange(gameService.GameInfo.GameSettings, propertyInfo);
                                                }
                                            }
                                        }
                                        break;
                                    }
                            }
                        }
                    }
                    break;
                }
            case "PlayerFaction":
                {
                    if (false == string.IsNullOrEmpty(parameters))
                    {
                        // The first token is the slot index and everything after the first comma
                        // is the encoded faction, which may itself contain commas; "2,abc,def"
                        // decodes "abc,def" for slot 2.
                        string[] tokens = parameters.Split(',');
                        try
                        {
                            int pid;
                            if (int.TryParse(tokens[0], out pid))
                            {
                                Player player = this.playerSlots[pid];
                                // The local player's own faction is left untouched unless the
                                // session tags contain "SV" or "LV"; in that case the break leaves
                                // the heading.
                                if (player.IsLocal)
                                {
                                    bool invalidate = false;
                                    invalidate |= this.Tags.Contains("SV");
                                    invalidate |= this.Tags.Contains("LV");
                                    if (false == invalidate)
                                    {
                                        break;
                                    }

                                }
                                string data = parameters.Substring(tokens[0].Length + 1);
                                player.Faction = Faction.Decode(data);
                                // On the host, the new faction is broadcast again so every client
                                // receives it.
                                if (true == this.Hosting)
                                {
                                    this.InvalidatePlayerFaction(player);
                                }
                                if (null != this.PlayerCollectionChange)
                                {
                                    this.PlayerCollectionChange.Invoke(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, player));
                                }
                            }
                        }
                        catch { }
                    }
                    break;
                }
            case "Player":
                {
                    if (false == string.IsNullOrEmpty(parameters))
                    {
                        // Tokens are slot index, empire index, color index, a fourth value not
                        // read here, name, Steam ID and then any number of player tags, for
                        // example "1,0,4,x,Name,id,tagA,tagB".
                        string[] tokens = parameters.Split(',');
                        try
                        {
                            int id;
                            if (int.TryParse(tokens[0], out id))
                            {
                                Player player = this.playerSlots[id];
                                int colorIndex = player.ColorIndex;
                                int empireIndex = player.EmpireIndex;

                                // read empire and color from the message

                                if (true == int.TryParse(tokens[1], out empireIndex))
                                {
                                    // Only clients take the empire index from the message; the
                                    // host keeps its own assignment.
                                    if (false == this.Hosting)
                                    {
                                        player.EmpireIndex = empireIndex;
                                    }
                                }
                                if (true == int.TryParse(tokens[2], out colorIndex))
                                {
                                    // The host does not set the color directly but passes it
                                    // through ChangeColor so conflicts with other players are
                                    // resolved; a true result marks the player for validation.
                                    if (true == this.Hosting)
                                    {
                                        player.ValidationRequired |= this.ChangeColor(player, colorIndex);
                                    }
                                    else
                                    {
                                        player.ColorIndex = colorIndex;
                                        if (null != this.PlayerCollectionChange)
                                        {
                                            this.PlayerCollectionChange.Invoke(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, player));
                                        }
                                    }
                                }
                                // For the local player, processing stops here after the empire and
                                // color values unless the session tags contain "SV" or "LV", so
                                // its name, Steam ID and tags are not overwritten.
                                if (player.IsLocal)
                                {
                                    bool invalidate = false;
                                    invalidate |= this.Tags.Contains("SV");
                                    invalidate |= this.Tags.Contains("LV");
                                    if (false == invalidate)
                                    {
                                        break;
                                    }
                                }
                                if (3 < tokens.Length && 4 < tokens.Length)
                                {
                                    player.Name = tokens[4];

                                    if (5 < tokens.Length)
                                    {
                                        player.AssociatedSteamID = tokens[5];
                                        if (6 < tokens.Length)
                                        {
                                            // Player tags are replaced as a whole, and the empire,
                                            // if any, is told to refresh its player type because
                                            // those tags changed.
                                            player.Tags.Clear();
                                            for (int i = 6; i < tokens.Length; i++)
                                            {
                                                player.Tags.AddTag(tokens[i]);
                                            }
                                            if (null != player.Empire)
                                            {
                                                player.Empire.RefreshEmpirePlayerType();
                                            }
                                        }
                                    }
                                }
                                if (null != this.PlayerCollectionChange)
                                {
                                    this.PlayerCollectionChange.Invoke(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, player));
                                }
                            }
                        }
                        catch { }
                    }
                    break;
                }
            case "Session":
                {
                    if (false == string.IsNullOrEmpty(parameters))
                    {
                        string[] tokens = parameters.Split(',');
                        for (int i = 0; i < tokens.Length; i += 2)
                        {
                            string name = tokens[i];
                            string value = tokens[i + 1];
                            Diagnostics.Log("session, reading " + name + " = " + value + ".");
                            switch (name)
                            {
                                case "Capacity":
                                    {
                                        // A capacity pair resizes the slot array through Reopen,
                                        // which does nothing when the capacity is unchanged.
                                        int newCapacity = int.Parse(value);
                                        this.Reopen(newCapacity);
                                        break;
                                    }
                                case "Mode":
                                    {
                                        // The mode pair is accepted and ignored on this side.
                                        break;
                                    }
                                case "Tags":
                                    {
                                        // Session tags are replaced as a whole by the
                                        // "|"-separated list, with empty items skipped: "A||B"
                                        // yields tags A and B, and an empty value clears them all.
                                        this.Tags.Clear();
                                        if (false == string.IsNullOrEmpty(value))
                                        {
                                            string[] tokens2 = value.Split('|');
                                            foreach (string token in tokens2)
                                            {
                                                if (false == string.IsNullOrEmpty(token))
                                                {
                                                    this.Tags.AddTag(token);
                                                }
                                            }
                                        }
                                        break;
                                    }
                            }
                        }
                    }
                    break;
                }
        }
    }

    public void ProcessMessage(ref NetworkMessage.MailMessage message)
    {
        Diagnostics.Log("[Session] ProcessMessage: receiving some mail...");
        Diagnostics.Assert(null != this.LocalPlayer);
        Diagnostics.Assert(null != this.LocalPlayer.PlayerController);
        Diagnostics.Assert(null != this.LocalPlayer.PlayerController.Mailbox);
        Diagnostics.Assert(null != this.LocalPlayer.Empire);
        // Mail meant for a different empire is dropped, so only the local empire's mailbox
        // receives mail here.
        Diagnostics.Assert(this.LocalPlayer.Empire.Index == message.To);
        if (message.To != this.LocalPlayer.Empire.Index)
        {
            return ;
        }
        Empire[] empires = this.LocalPlayer.Empire.Galaxy.Empires;
        Diagnostics.Assert(null != empires);
        Mail mail = message.ToMail();
        try
        {
            // The sender controller is looked up through the galaxy's empire list; if that lookup
            // throws, the catch swallows it and the finally block still delivers the mail without
            // a sender.
            mail.Sender = empires[mail.From].Player.PlayerController;
        }
        catch
        { }
        finally
        {
            this.LocalPlayer.PlayerController.Mailbox.Receive(mail);
        }
    }

    public void ProcessMessage(ref NetworkMessage.PostOrderMessage message)
    {
        Diagnostics.Log("[Session] ProcessMessage: posting an order...", message.Order);
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        // HotFix SEQC-1828: message received while Game is not set 
        if (!gameService.IsGameSet)
        {
            Diagnostics.LogWarning("[SEQC-1828] Hotfix : Message received while Game is not set. Dropping message " + message.Order.ToString());
            return;
        }
        Diagnostics.Assert(null != gameService.Game);
        Diagnostics.Assert(null != gameService.Game.Galaxy);
        Diagnostics.Assert(null != gameService.Game.Galaxy.Empires);
        // The order is routed by its empire index to that empire's player, and it is posted only
        // when the empire has a player.
        PlayerController.Order order = PlayerController.Order.Decode(message.Order);
        Diagnostics.Assert((0 <= order.EmpireIndex) && (order.EmpireIndex < gameService.Game.Galaxy.Empires.Length));
        Player player = gameService.Game.Galaxy.Empires[order.EmpireIndex].Player;
        if (null != player)
        {
            Diagnostics.Assert(null != player.PlayerController);
            player.PlayerController.PostOrder(order);
        }
    }

    public void ProcessMessage(ref NetworkMessage.GameSaveMessage message)
    {
        // DebugMode is always true, so the assertion below requires the game service to be Ready.
        const bool DebugMode = true;

        Diagnostics.Log("[Session] ProcessMessage: receiving a game save...");
        // A message without a descriptor is logged as corrupted and ignored.
        if (null == message.GameSaveDescriptor)
        {
            Diagnostics.LogError("[Session] ProcessMessage: game save descriptor is null, message must be corrupted.");
            return;
        }
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        Diagnostics.Assert(DebugMode == gameService.Ready);
        gameService.GameInfo.LoadGameSaveDescriptor(message.GameSaveDescriptor);
    }

    public void ProcessMessage(ref NetworkMessage.RemoteGameSaveMessage message)
    {
        const bool DebugMode = true;

        Diagnostics.Log("[Session] ProcessMessage: receiving a remote game save...");
        if (null == message.GameSaveDescriptor)
        {
            Diagnostics.LogError("[Session] ProcessMessage: remote game save descriptor is null, message must be corrupted.");
            return;
        }
        IGameManagementService gameManagementService = _Services.GetService<IGameManagementService>();
        Diagnostics.Assert(null != gameManagementService);
        Diagnostics.Assert(DebugMode == gameManagementService.Ready);
        GameSaveOptions options = message.GameSaveOptions;
        // The Remote and AutoSave flags are cleared before saving locally, and every other flag
        // the host sent is kept.
        options &= ~GameSaveOptions.Remote;
        options &= ~GameSaveOptions.AutoSave;
        string file = gameManagementService.AutoSaveGameDirectory;
        // The save is written under the auto-save directory with the descriptor's title as its
        // file name.
        file = file + "/" + message.GameSaveDescriptor.Title;
        Coroutine coroutine = Coroutine.StartCoroutine(gameManagementService.SaveGameAsync(file, options, message.GameSaveDescriptor));
        // Finish is called right after the coroutine starts, before this method returns.
        coroutine.Finish();
    }

    public void ProcessMessage(ref NetworkMessage.RemoteGameSaveRequestMessage message, SteamID steamIDRemote)
    {
        const bool DebugMode = true;

        Diagnostics.Log("[Session] ProcessMessage: receiving a remote game save request...");
        if (string.IsNullOrEmpty(message.GameSaveFileName))
        {
            Diagnostics.LogError("[Session] ProcessMessage: remote game save request file name is null or empty, message must be corrupted.");
            return;
        }
        GameSaveOptions options = message.GameSaveOptions;
        // The requested options are extended with both memory flags before the save runs.
        options |= GameSaveOptions.MemoryOnly;
        options |= GameSaveOptions.Memory;
        IGameManagementService gameManagementService = _Services.GetService<IGameManagementService>();
        Diagnostics.Assert(null != gameManagementService);
        Diagnostics.Assert(DebugMode == gameManagementService.Ready);
        Coroutine coroutine = Coroutine.StartCoroutine(gameManagementService.SaveGameAsync(message.GameSaveFileName, options, null));
        coroutine.Finish();
        // The reply carries the game info's save descriptor and the options the requester
        // originally asked for, and is sent back only to the requesting Steam ID.
        NetworkMessage.RemoteGameSaveMessage message2 = new NetworkMessage.RemoteGameSaveMessage
        {
            GameSaveDescriptor = gameManagementService.GameInfo.GameSaveDescriptor,
            GameSaveOptions = message.GameSaveOptions,
        };
        INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
        Diagnostics.Assert(null != networkManagementService);
        Diagnostics.Assert(DebugMode == networkManagementService.Ready);
        networkManagementService.SendP2PMessage(steamIDRemote, message2, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
    }

    public System.Xml.Schema.XmlSchema GetSchema()
    {
        // No schema is supplied, as IXmlSerializable allows.
        return null;
    }

    /// <summary>
    /// Rebuilds the session from the element written by WriteXml. Only SessionMode and the players
    /// list are restored: the slot array, each player's Index, IsHost and IsLocal, and the host and
    /// local references are not set here. An element without content is skipped whole.
    /// </summary>
    public void ReadXml(XmlReader reader)
    {
        string mode = reader.GetAttribute("Mode");
        if (false == string.IsNullOrEmpty(mode))
        {
            this.SessionMode = (SessionMode)Enum.Parse(typeof(SessionMode), mode);
        }
        if (false == reader.IsEmptyElement)
        {
            reader.ReadStartElement();
            reader.MoveToContent();
            while (reader.NodeType == XmlNodeType.Element)
            {
                switch (reader.Name)
                {
                    case "Players":
                        {
                            // Previously listed players are discarded before the saved ones are
                            // read.
                            this.players.Clear();
                            reader.ReadStartElement("Players");
                            reader.MoveToContent();
                            while (reader.NodeType == XmlNodeType.Element)
                            {
                                // A non-Player element is skipped by jumping to the next Player
                                // sibling; when there is none the loop ends.
                                if (reader.Name != "Player" && false == reader.ReadToNextSibling("Player"))
                                {
                                    break;
                                }
                                Player player = new Player();
                                string locked = reader.GetAttribute("Locked");
                                // A missing or unparsable Locked attribute leaves the new player's
                                // default lock state.
                                if (false == string.IsNullOrEmpty(locked))
                                {
                                    bool locked2 = false;
                                    if (true == bool.TryParse(locked, out locked2))
                                    {
                                        player.Locked = locked2;
                                    }
                                }
                                reader.ReadStartElement("Player");
                                reader.MoveToContent();
                                while (reader.NodeType == XmlNodeType.Element)
                                {
                                    switch (reader.Name)
                                    {
                                        case "Color":
                                            {
                                                string colorIndex = reader.GetAttribute("Index");
                                                if (false == string.IsNullOrEmpty(colorIndex))
                                                {
                                                    int index = 0;
                                                    if (true == int.TryParse(colorIndex, out index))
                                                    {
                                                        player.ColorIndex = index;
                                                    }
                                                }
                                                // The color name written as text by WriteXml is not
                                                // read back; only the Index attribute matters.
                                                reader.Skip();
                                                break;
                                            }
                                        case "Faction":
                                            {
                                                reader.ReadStartElement();
                                                string encodedString = reader.ReadString();
                                                // The encoded faction string is first tried as a key
                                                // in the faction datatable, and only when that finds
                                                // nothing is it decoded as a full faction.
                                                IDatatable<Faction> factionDatatable = _Datatables.GetDatatable<IDatatable<Faction>>();
                                                player.Faction = factionDatatable.GetValue(encodedString);
                                                if (null == player.Faction)
                                                {
                                                    player.Faction = Faction.Decode(encodedString);
                                                }
                                                reader.ReadEndElement();
                                                break;
                                            }
                                        case "Name":
                                            {
                                                // An empty Name or SteamID element is skipped so the
                                                // player keeps its default value.
                                                if (false == reader.IsEmptyElement)
                                                {
                                                    reader.ReadStartElement();
                                                    player.Name = reader.ReadString();
                                                    reader.ReadEndElement();
                                                }
                                                else
                                                {
                                                    reader.Skip();
                                                }
                                                break;
                                            }
                                        case "Empire":
                                            {
                                                string empireIndex = reader.GetAttribute("Index");
                                                if (false == string.IsNullOrEmpty(empireIndex))
                                                {
                                                    int index = 0;
                                                    if (true == int.TryParse(empireIndex, out index))
                                                    {
                                                        player.EmpireIndex = index;
                                                    }
                                                }
                                                // Score and elimination are read from attributes,
                                                // since WriteXml writes them on the Empire element;
                                                // an attribute that fails to parse leaves the
                                                // default.
                                                string empireScore = reader.GetAttribute("Score");
                                                if (false == string.IsNullOrEmpty(empireScore))
                                                {
                                                    float score = 0.0f;
                                                    if (true == float.TryParse(empireScore, out score))
                                                    {
                                                        player.EmpireScore = score;
                                                    }
                                                }
                                                string empireEliminated = reader.GetAttribute("Eliminated");
                                                if (false == string.IsNullOrEmpty(empireEliminated))
                                                {
                                                    bool eliminated = false;
                                                    if (true == bool.TryParse(empireEliminated, out eliminated))
                                                    {
                                                        player.EmpireIsEliminated = eliminated;
                                                    }
                                                }
                                                reader.Skip();
                                                break;
                                            }
                                        case "SteamID":
                                            {
                                                if (false == reader.IsEmptyElement)
                                                {
                                                    reader.ReadStartElement();
                                                    player.AssociatedSteamID = reader.ReadString();
                                                    reader.ReadEndElement();
                                                }
                                                else
                                                {
                                                    reader.Skip();
                                                }
                                                break;
                                            }
                                        default:
                                            {
                                                // Unknown child elements, such as Controller, are
                                                // skipped.
                                                reader.Skip();
                                                break;
                                            }
                                    }
                                }
                                this.players.Add(player);
                                reader.ReadEndElement();
                                reader.MoveToContent();
                            }
                            reader.ReadEndElement();
                            break;
                        }
                    default:
                        {
                            reader.Skip();
                            break;
                        }
                }
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }
        else
        {
            reader.Skip();
        }
    }

    /// <summary>
    /// Wraps WriteXml in an element named "Session" unless another name is given.
    /// </summary>
    public void WriteOuterXml(XmlWriter writer, string elementName = null)
    {
        Diagnostics.Assert(null != writer);
        writer.WriteStartElement(false == string.IsNullOrEmpty(elementName) ? elementName : "Session");
        this.WriteXml(writer);
        writer.WriteEndElement();
    }

    public void WriteXml(XmlWriter writer)
    {
        Diagnostics.Assert(null != writer);
        // Capacity is written under the attribute name MaximumNumberOfPlayers.
        writer.WriteAttributeString("Closed", this.Closed.ToString());
        writer.WriteAttributeString("MaximumNumberOfPlayers", this.Capacity.ToString());
        writer.WriteAttributeString("Mode", this.SessionMode.ToString());
        writer.WriteStartElement("Players");
        // Count is the number of slots, not the number of players, because empty slots are left
        // out of the output.
        writer.WriteAttributeString("Count", this.playerSlots.Length.ToString());
        for (int playerIndex = 0; playerIndex < this.playerSlots.Length; playerIndex++)
        {
            if (null == this.playerSlots[playerIndex])
            {
                continue;
            }
            Player player = this.playerSlots[playerIndex];
            writer.WriteStartElement("Player");
            // Each player keeps its slot position in the Index attribute, so gaps left by empty
            // slots stay visible.
            writer.WriteAttributeString("Index", playerIndex.ToString());
            writer.WriteAttributeString("IsHost", player.IsHost.ToString());
            writer.WriteAttributeString("IsLocal", player.IsLocal.ToString());
            writer.WriteAttributeString("Locked", player.Locked.ToString());
            writer.WriteStartElement("Color");
            writer.WriteAttributeString("Index", player.ColorIndex.ToString());
            writer.WriteString(player.Color.ToString());
            writer.WriteEndElement();
            writer.WriteElementString("Faction", Faction.Encode(player.Faction));
            writer.WriteElementString("Name", player.Name);
            writer.WriteStartElement("Controller");
            writer.WriteAttributeString("Class", player.PlayerController.ToString());
            writer.WriteEndElement();
            // The Steam ID written is, in Single mode, the local user's ID for slot 0 only; in
            // other modes it is the live connection's ID when one exists; otherwise it is the
            // stored associated ID. The element is omitted when the result is null or empty.
            string steamID = player.AssociatedSteamID;
            if (SessionMode.Single == this.SessionMode)
            {
                INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
                if ((0 == playerIndex) && (null != networkManagementService))
                {
                    steamID = networkManagementService.SteamIDUser.ToString();
                }
            }
            else if (null != player.NetworkConnection)
            {
                steamID = player.NetworkConnection.SteamID.ToString();
            }
            if (false == string.IsNullOrEmpty(steamID))
            {
                writer.WriteElementString("SteamID", steamID);
            }
            writer.WriteStartElement("Empire");
            writer.WriteAttributeString("Index", player.EmpireIndex.ToString());
            // A live empire supplies the elimination flag and the total score; without one, the
            // values stored on the player (for instance from ReadXml) are written back. The "R"
            // format lets float.TryParse in ReadXml recover the exact score.
            if (null != player.Empire)
            {
                if (true == player.Empire.IsEliminated)
                {
                    writer.WriteAttributeString("Eliminated", true.ToString());
                }
                float score = player.Empire.Scoring.GetScore(Scoring.ScoreNames.TotalScore);
                writer.WriteAttributeString("Score", score.ToString("R"));
            }
            else
            {
                if (true == player.EmpireIsEliminated)
                {
                    writer.WriteAttributeString("Eliminated", true.ToString());
                }
                writer.WriteAttributeString("Score", player.EmpireScore.ToString("R"));
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
    }

    ~Session()
    {
        // The finalizer passes false so that Close, which touches the network service and other
        // players, is not called from finalization.
        this.Dispose(false);
    }

    /// <summary>
    /// Assigns a color to a player and broadcasts the result. It returns false only when the player
    /// already has that color, and true otherwise. A client sets the color directly. The host looks
    /// for the first player already using the color: if none, the color is taken; if a local AI
    /// player holds it, the two trade, so a player on color 2 asking for color 5 held by an AI
    /// leaves the AI on 2 and the player on 5.
    /// </summary>
    public bool ChangeColor(Player player, int colorIndex)
    {
        Diagnostics.Assert(null != player);
        // colorIndex must be a valid index into Faction.Colors.
        Diagnostics.Assert((0 <= colorIndex) && (colorIndex < Faction.Colors.Length));
        if (colorIndex == player.ColorIndex)
        {
            return false;
        }
        // check if any player is already using this color
        Player target = null;
        if (false == this.Hosting)
        {
            player.ColorIndex = colorIndex;
        }
        else
        {
            foreach (Player _player in this.Players)
            {
                if (_player.ColorIndex == colorIndex)
                {
                    target = _player;
                    break;
                }
            }
            if (null != target)
            {
                if (target == player)
                {
                }
                else
                {
                    if (target.IsLocal == true && target.PlayerController.GetType() == typeof(AIPlayerController))
                    {
                        target.ColorIndex = player.ColorIndex;
                        player.ColorIndex = colorIndex;
                        // The AI player that gave up the color is broadcast in full light mode and
                        // refreshed in the UI before the requesting player is.
                        this.InvalidatePlayer(target, true);
                        if (null != this.PlayerCollectionChange)
                        {
                            this.PlayerCollectionChange.Invoke(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, target));
                        }
                    }
                }
            }
            else
            {
                player.ColorIndex = colorIndex;
            }
        }
        // The player is always broadcast in light mode and refreshed here, whichever branch ran
        // above.
        this.InvalidatePlayer(player, true);
        if (null != this.PlayerCollectionChange)
        {
            this.PlayerCollectionChange.Invoke(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, player));
        }
        return true;
    }
    public void Close()
    {
        // Does nothing when the session is already closed, so calling it twice is harmless.
        if (true == this.Opened || true == this.Opening)
        {
            Diagnostics.Assert(null != this.players);
            Diagnostics.Assert(null != this.playerSlots);
            INetworkManagementService network = _Services.GetService<INetworkManagementService>();
            if (null != network)
            {
                // Handlers are removed before Disconnect, so any disconnect event raised while
                // disconnecting no longer reaches this session.
                network.ReceiveMessage -= this.NetworkManagementService_ReceiveMessage;
                network.ServerConnected -= this.NetworkManagementService_ServerConnected;
                network.ServerConnectionFailed -= this.NetworkManagementService_ServerConnectionFailed;
                network.ServerDisconnected -= this.NetworkManagementService_ServerDisconnected;
                network.ClientAuthenticationComplete -= this.NetworkManagementService_ClientAuthenticationComplete;
                network.ClientAuthenticationResponse -= this.NetworkManagementService_ClientAuthenticationResponse;
                network.ClientBeginAuthentication -= this.NetworkManagementService_ClientBeginAuthentication;
                network.ClientInitiateConnection -= this.NetworkManagementService_ClientInitiateConnection;
                network.Disconnect(false);
            }
            // Players are removed one at a time from the front through RemovePlayer, so each
            // removal raises its collection event and clears its slot before the player is
            // disposed.
            while (this.players.Count != 0)
            {
                Player player = this.players[0];
                this.RemovePlayer(player);
                player.Dispose();
            }
            // Fresh empty collections bring Capacity back to 0 and satisfy the assertions of a
            // later Open.
            this.players = new List<Player>();
            this.playerSlots = new Player[] { };
            this.localPlayer = null;
            this.hostPlayer = null;
            this.OnSessionClosed(new EventArgs());
        }
    }

    /// <summary>
    /// Builds a player with a new controller but does not place it in any slot; the caller must add
    /// it, typically from a PlayerSlotOpening handler. The controller class needs a constructor
    /// taking the Player. Returns null when the session is not opened or the created object is not
    /// a PlayerController.
    /// </summary>
    public Player CreatePlayer(bool hostPlayer, bool localPlayer, Type playerControllerClass)
    {
        if (false == this.opened)
        {
            Diagnostics.LogWarning("[Session] CreatePlayer: the session must be opened to create players.");
            return null;
        }
        Player player = new Player
        {
            IsHost = hostPlayer,
            IsLocal = localPlayer,
        };
        Diagnostics.Assert(null != playerControllerClass);
        player.PlayerController = Activator.CreateInstance(playerControllerClass, new object[] { player }) as PlayerController;
        if (null != player.PlayerController)
        {
            return player;
        }
        return null;
    }

    public void Dispose()
    {
        // Disposes with managed cleanup, which closes the session first.
        this.Dispose(true);
    }

    /// <summary>
    /// Sends a message to the other peers. A client sends everything to the server. The host sends
    /// to every player with a network connection, except that the host player only gets message IDs
    /// 1006 and 1007, and a local player only gets GameInfo and Mail, plus PlayerState once its
    /// Transition is not "PendingConnection".
    /// </summary>
    public void ForwardMessage(SteamID steamIDRemote, Steamworks.SteamNetworking.Message message)
    {
        INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
        if (true == this.Hosting)
        {
            foreach (Player player in this.Players)
            {
                if (null == player.NetworkConnection)
                {
                    continue;
                }
                if ((true == player.IsHost) && ((1007 != message.ID) && (1006 != message.ID)))
                {
                    continue;
                }
                if (true == player.IsLocal)
                {
                    bool dispatch = false;
                    switch (message.ID)
                    {
                        case (short)NetworkMessage.ClassID.GameInfo:
                        case (short)NetworkMessage.ClassID.Mail:
                            {
                                dispatch = true;
                                break;
                            }
                        case (short)NetworkMessage.ClassID.PlayerState:
                            {
                                if (0 != string.Compare(player.Transition, "PendingConnection", StringComparison.Ordinal))
                                {
                                    dispatch = true;
                                }
                                break;
                            }
                    }
                    if (false == dispatch)
                    {
                        continue;
                    }
                }
                networkManagementService.SendP2PMessageFromServer(player.NetworkConnection.SteamID, message, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
            }
        }
        else
        {
            networkManagementService.SendP2PMessageToServer(message, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
        }
    }

    public void InvalidateGalaxyConfiguration()
    {
        // Only an opened session broadcasts, so changes made while closed or reopening are not
        // sent.
        if (true == this.opened)
        {
            IGameService gameService = _Services.GetService<IGameService>();
            // The galaxy configuration can need several messages, all forwarded in order.
            NetworkMessage.GameInfoMessage[] messages = NetworkMessage.GameInfoMessage.Pack(gameService.GameInfo.GalaxyConfiguration);
            foreach (NetworkMessage.GameInfoMessage message in messages)
            {
                this.ForwardMessage(null, message);
            }
            INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
            // Galaxy configuration and game options, unlike game settings, also refresh the Steam
            // game server details.
            networkManagementService.SendUpdatedSteamGameServerFullDetails(false);
        }
    }

    public void InvalidateGameSettings()
    {
        if (true == this.opened)
        {
            IGameService gameService = _Services.GetService<IGameService>();
            NetworkMessage.GameInfoMessage message = NetworkMessage.GameInfoMessage.Pack(gameService.GameInfo.GameSettings);
            this.ForwardMessage(null, message);
        }
    }

    public void InvalidateGameOptions()
    {
        if (true == this.opened)
        {
            IGameService gameService = _Services.GetService<IGameService>();
            NetworkMessage.GameInfoMessage message = NetworkMessage.GameInfoMessage.Pack(gameService.GameInfo);
            this.ForwardMessage(null, message);
            INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
            networkManagementService.SendUpdatedSteamGameServerFullDetails(false);
        }
    }

    /// <summary>
    /// Broadcasts one player's state when the session is opened and clears its ValidationRequired
    /// mark. A light update sends only the player message; a full one also sends the faction
    /// message.
    /// </summary>
    public void InvalidatePlayer(Player player, bool light = false)
    {
        if (true == this.Opened)
        {
            player.ValidationRequired = false;
            NetworkMessage.GameInfoMessage message = NetworkMessage.GameInfoMessage.Pack(player, light);
            this.ForwardMessage(null, message);
            if (false == light)
            {
                message = NetworkMessage.GameInfoMessage.PackPlayerFaction(player);
                this.ForwardMessage(null, message);
            }
        }
    }

    /// <summary>
    /// Broadcasts only the faction part of a player when the session is opened.
    /// </summary>
    public void InvalidatePlayerFaction(Player player)
    {
        if (true == this.Opened)
        {
            NetworkMessage.GameInfoMessage message = NetworkMessage.GameInfoMessage.PackPlayerFaction(player);
            this.ForwardMessage(null, message);
        }
    }

    public void InvalidatePlayers()
    {
        // Each player gets a full update, faction included, in the order of the players list.
        foreach (Player player in this.Players)
        {
            this.InvalidatePlayer(player);
        }
    }

    public void InvalidateSession()
    {
        if (true == this.Opened)
        {
            // Broadcasts the session message, which clients read for capacity and tags, and
            // refreshes the Steam game server details.
            NetworkMessage.GameInfoMessage message = NetworkMessage.GameInfoMessage.Pack(this);
            this.ForwardMessage(null, message);

            INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
            networkManagementService.SendUpdatedSteamGameServerFullDetails(false);
        }
    }

    /// <summary>
    /// Only the host may kick, and never the host player itself; a null player is ignored. After
    /// the network manager kicks, every player is broadcast again.
    /// </summary>
    public void KickPlayerOffServer(Player player)
    {
        if (null == player)
        {
            return;
        }
        if (false == this.Hosting)
        {
            Diagnostics.LogWarning("[Session] KickPlayerOffServer: cannot kick a player because we are not hosting the session.");
            return;
        }
        if (true == player.IsHost)
        {
            Diagnostics.LogWarning("[Session] KickPlayerOffServer: cannot kick the player because it is the host player.");
            return;
        }
        // The service is cast to the concrete NetworkManager type to reach its kick method.
        NetworkManager networkManagementService = _Services.GetService<INetworkManagementService>() as NetworkManager;
        networkManagementService.KickPlayerOffServer(player);
        this.InvalidatePlayers();
    }

    /// <summary>
    /// Opens the session as host. Fails when already opened or when capacity is not positive. Slots
    /// are allocated and Opening raised before any handler is subscribed, Hosting is set before the
    /// server is created, and ReceiveMessage is subscribed last. Opened turns true later, when the
    /// ServerConnected handler runs.
    /// </summary>
    public bool Open(int capacity, SessionMode mode)
    {
        if (true == this.opened)
        {
            Diagnostics.LogWarning("[Session] Open: the session is already opened.", "Please consider closing it first or calling 'Reopen' instead.");
            return false;
        }
        this.SessionMode = mode;
        Diagnostics.Assert(null != this.players);
        Diagnostics.Assert(null != this.playerSlots);
        // A fresh open expects a closed session, with no players and no slots.
        Diagnostics.Assert(0 == this.players.Count);
        Diagnostics.Assert(0 == this.playerSlots.Length);
        if (0 >= capacity)
        {
            Diagnostics.LogError("[Session] Open: the number of players should be greater than zero.");
            return false;
        }
        this.playerSlots = new Player[capacity];
        this.OnSessionOpening(new EventArgs());
        INetworkManagementService network = _Services.GetService<INetworkManagementService>();
        Diagnostics.Assert(null != network);
        network.ClientAuthenticationComplete += this.NetworkManagementService_ClientAuthenticationComplete;
        network.ClientAuthenticationResponse += this.NetworkManagementService_ClientAuthenticationResponse;
        network.ClientBeginAuthentication += this.NetworkManagementService_ClientBeginAuthentication;
        network.ClientInitiateConnection += this.NetworkManagementService_ClientInitiateConnection;
        network.ServerConnected += this.NetworkManagementService_ServerConnected;
        network.ServerConnectionFailed += this.NetworkManagementService_ServerConnectionFailed;
        network.ServerDisconnected += this.NetworkManagementService_ServerDisconnected;
        this.Hosting = true;
        switch (this.SessionMode)
        {
            case SessionMode.Single:
                // Single mode uses a null server; Private and Public create a real one.
                network.CreateNullServer(capacity);
                break;
            case SessionMode.Private:
            case SessionMode.Public:
                network.CreateServer(capacity);
                break;
        }
        network.ReceiveMessage += this.NetworkManagementService_ReceiveMessage;
        return true;
    }

    /// <summary>
    /// Joins the server with the given Steam ID as a client. It subscribes fewer handlers than
    /// hosting: the authentication complete and begin handlers are not subscribed. Single mode
    /// makes no sense here, so it raises SessionOpeningFailed, closes and returns false.
    /// </summary>
    public bool Open(SteamID steamIDServer, int capacity, SessionMode mode)
    {
        if (true == this.opened)
        {
            Diagnostics.LogWarning("[Session] Open: the session is already opened.", "Please consider closing it first or calling 'Reopen' instead.");
            return false;
        }
        this.SessionMode = mode;
        Diagnostics.Assert(null != this.players);
        Diagnostics.Assert(null != this.playerSlots);
        Diagnostics.Assert(0 == this.players.Count);
        Diagnostics.Assert(0 == this.playerSlots.Length);
        if (0 >= capacity)
        {
            Diagnostics.LogError("[Session] Open: the number of players should be greater than zero.");
            return false;
        }
        this.playerSlots = new Player[capacity];
        this.OnSessionOpening(new EventArgs());
        INetworkManagementService network = _Services.GetService<INetworkManagementService>();
        Diagnostics.Assert(null != network);
        network.ClientAuthenticationResponse += this.NetworkManagementService_ClientAuthenticationResponse;
        network.ServerConnected += this.NetworkManagementService_ServerConnected;
        network.ServerConnectionFailed += this.NetworkManagementService_ServerConnectionFailed;
        network.ServerDisconnected += this.NetworkManagementService_ServerDisconnected;
        network.ClientInitiateConnection += this.NetworkManagementService_ClientInitiateConnection;
        switch (this.SessionMode)
        {
            case SessionMode.Single:
                Diagnostics.Assert("[Session] Should not attempt to connect to a remote game server when playing in 'Single' mode.");
                this.OnSessionOpeningFailed(new EventArgs());
                this.Close();
                return false;
            case SessionMode.Private:
            case SessionMode.Public:
                network.ConnectToServer(steamIDServer);
                break;
        }
        network.ReceiveMessage += this.NetworkManagementService_ReceiveMessage;
        // Hosting is cleared only after the connection attempt has started and ReceiveMessage is
        // subscribed.
        this.Hosting = false;
        return true;
    }

    /// <summary>
    /// Changes the number of slots of an opened session. A capacity equal to the current one does
    /// nothing but still returns true. On the host, the session and all players are broadcast again
    /// afterwards.
    /// </summary>
    public bool Reopen(int capacity)
    {
        if (false == this.Opened)
        {
            Diagnostics.LogWarning("[Session] Open: the session is not opened, therefore it cannot be reopened.", "Please consider calling 'Open' instead.");
            return false;
        }
        if (capacity != this.Capacity)
        {
            this.OnSessionReopening(new EventArgs());
            INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
            Diagnostics.Assert(null != networkManagementService);
            // Growing from 4 to 6 copies slots 0 to 3 into the new array, reuses capacity to hold
            // the old count 4, and then offers the new slots 4 and 5 to PlayerSlotOpening.
            if (this.Capacity < capacity)
            {
                // allocate a new array of player slots
                Player[] playerSlots = new Player[capacity];
                Array.Copy(this.playerSlots, playerSlots, this.Capacity);
                capacity = this.Capacity;
                this.playerSlots = playerSlots;
                // The reopen completes before the new slots are offered, so AddPlayerAt sees the
                // larger Capacity.
                this.OnSessionReopened(new EventArgs());
                for (int playerSlot = capacity; playerSlot < this.Capacity; playerSlot++)
                {
                    Player player = null;
                    if (null != this.PlayerSlotOpening)
                    {
                        this.PlayerSlotOpening(this, playerSlot, ref player);
                    }
                    if (null != player)
                    {
                        this.AddPlayerAt(player, playerSlot);
                    }
                }
            }
            else if (this.Capacity > capacity)
            {
                // cull witin the number of player slots
                for (int playerSlot = capacity; playerSlot < this.Capacity; playerSlot++)
                {
                    Player player = this.playerSlots[playerSlot];
                    if (null != this.PlayerSlotClosing)
                    {
                        this.PlayerSlotClosing(this, playerSlot, ref player);
                        // When the closing handler hands back the local player, the local player
                        // would lose its slot, so opening fails and the session is closed.
                        if (player == this.localPlayer)
                        {
                            this.OnSessionOpeningFailed(new EventArgs());
                            this.Close();
                            return false;
                        }
                    }
                    if (null != player)
                    {
                        this.RemovePlayer(player);
                    }
                }
                // allocate a new array of player slots
                Player[] playerSlots = new Player[capacity];
                Array.Copy(this.playerSlots, playerSlots, capacity);
                this.playerSlots = playerSlots;
                this.OnSessionReopened(new EventArgs());
            }
            if (true == this.Hosting)
            {
                this.InvalidateSession();
                this.InvalidatePlayers();
            }
        }
        return true;
    }

    /// <summary>
    /// Changes the session mode of an opened, hosted session. A mode equal to the current one does
    /// nothing but still returns true.
    /// </summary>
    public bool Reopen(SessionMode mode)
    {
        if (false == this.Opened)
        {
            Diagnostics.LogWarning("[Session] Open: the session is not opened, therefore it cannot be reopened.", "Please consider calling 'Open' instead.");
            return false;
        }
        if (false == this.Hosting)
        {
            Diagnostics.LogWarning("[Session] Open: only the host is supposed to reopen its own session.");
            return false;
        }
        Diagnostics.Log("[Session] Reopen: changing session mode to '" + mode.ToString() + "'...");
        if (this.SessionMode != mode)
        {
            this.OnSessionReopening(new EventArgs());
            INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
            Diagnostics.Assert(null != networkManagementService);
            SessionMode oldSessionMode = this.SessionMode;
            this.SessionMode = mode;
            switch (this.SessionMode)
            {
                case SessionMode.Single:
                    // Going to Single keeps slots 0 and 1 and removes remote-controlled players
                    // from slot 2 upward, after giving PlayerSlotClosing the chance to replace
                    // them.
                    for (int playerSlot = 2; playerSlot < this.Capacity; playerSlot++)
                    {
                        Player player = this.playerSlots[playerSlot];
                        if (null != player && player.PlayerController is RemotePlayerController)
                        {
                            if (null != this.PlayerSlotClosing)
                            {
                                this.PlayerSlotClosing(this, playerSlot, ref player);
                            }
                            if (null != player)
                            {
                                this.RemovePlayer(player);
                            }
                        }
                    }
                    // For Single, and when leaving Single for a real server, the reopen is
                    // finished by the ServerConnected handler, which calls OnSessionReopened while
                    // Reopening is set.
                    networkManagementService.CreateNullServer(this.Capacity);
                    break;
                case SessionMode.Private:
                case SessionMode.Public:
                    // The public flag follows the new mode; switching between Private and Public
                    // needs no new server, so the reopen completes at once.
                    networkManagementService.PublicServer = (SessionMode.Public == this.SessionMode);
                    if (SessionMode.Single == oldSessionMode)
                    {
                        networkManagementService.CreateServer(this.Capacity);
                    }
                    else
                    {
                        this.OnSessionReopened(new EventArgs());
                    }
                    break;
            }
            if (true == this.Hosting)
            {
                this.InvalidateSession();
            }
        }
        return true;
    }

    /// <summary>
    /// Sets the ready flag on every local player whose flag differs. Outside Single mode each
    /// change is sent as a PlayerState message carrying the player's slot index, and each change
    /// raises a refresh.
    /// </summary>
    public void SetReadyMode(bool value)
    {
        for (int i = 0; i < this.Players.Count; i++)
        {
            if (true == this.Players[i].IsLocal)
            {
                if (this.Players[i].Ready != value)
                {
                    this.Players[i].Ready = value;
                    if (SessionMode.Single != this.SessionMode)
                    {
                        NetworkMessage.PlayerStateMessage message = new NetworkMessage.PlayerStateMessage();
                        message.PID = this.Players[i].Index;
                        message.State = value;
                        this.ForwardMessage(null, message);
                    }
                    if (null != this.PlayerCollectionChange)
                    {
                        this.PlayerCollectionChange.Invoke(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, this.Players[i]));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Swaps only positions in the players list; the slot array and each player's Index are left as
    /// they were.
    /// </summary>
    public void SwapPlayers(int playerIndex1, int playerIndex2)
    {
        Diagnostics.Assert((0 <= playerIndex1) && (playerIndex1 < this.players.Count));
        Diagnostics.Assert((0 <= playerIndex2) && (playerIndex2 < this.players.Count));
        if (playerIndex1 != playerIndex2)
        {
            Player player = this.players[playerIndex1];
            this.players[playerIndex1] = this.players[playerIndex2];
            this.players[playerIndex2] = player;
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        // The disposed flag makes repeated calls do nothing.
        if (false == this.disposed)
        {
            Diagnostics.Log(string.Format("[Session] Disposing({0})...", disposing.ToString()));
            if (true == disposing)
            {
                this.Close();
            }
            // The collections and references are reset even on the finalizer path, where Close is
            // skipped.
            this.players = new List<Player>();
            this.playerSlots = new Player[] { };
            this.localPlayer = null;
            this.hostPlayer = null;
            this.disposed = true;
        }
    }

    /// <summary>
    /// Clears all three lifecycle flags before SessionClosed handlers run, so they see a closed
    /// session.
    /// </summary>
    protected virtual void OnSessionClosed(EventArgs e)
    {
        this.Opened = false;
        this.Opening = false;
        this.Reopening = false;
        if (null != this.SessionClosed)
        {
            this.SessionClosed(this, e);
        }
    }

    /// <summary>
    /// Flags are updated before SessionOpened handlers run, so HostPlayer and LocalPlayer no longer
    /// assert inside them.
    /// </summary>
    protected virtual void OnSessionOpened(EventArgs e)
    {
        this.Opening = false;
        this.Opened = true;
        if (null != this.SessionOpened)
        {
            this.SessionOpened(this, e);
        }
    }

    protected virtual void OnSessionOpening(EventArgs e)
    {
        this.Opened = false;
        this.Opening = true;
        if (null != this.SessionOpening)
        {
            this.SessionOpening(this, e);
        }
    }

    /// <summary>
    /// Changes no flags; callers close the session afterwards.
    /// </summary>
    protected virtual void OnSessionOpeningFailed(EventArgs e)
    {
        if (null != this.SessionOpeningFailed)
        {
            this.SessionOpeningFailed(this, e);
        }
    }

    protected virtual void OnSessionReopened(EventArgs e)
    {
        this.Opening = false;
        this.Reopening = false;
        this.Opened = true;
        if (null != this.SessionReopened)
        {
            this.SessionReopened(this, e);
        }
    }

    /// <summary>
    /// Reopening clears Opened, so broadcasts and the HostPlayer and LocalPlayer getters behave as
    /// closed until the reopen completes.
    /// </summary>
    protected virtual void OnSessionReopening(EventArgs e)
    {
        this.Opened = false;
        this.Opening = true;
        this.Reopening = true;
        if (null != this.SessionReopening)
        {
            this.SessionReopening(this, e);
        }
    }

    /// <summary>
    /// Places a player in an empty slot and in the players list, then raises an Add event. Fails
    /// when the player is already listed, the index is outside 0 to Capacity - 1, or the slot is
    /// taken.
    /// </summary>
    private bool AddPlayerAt(Player player, int index)
    {
        Diagnostics.Assert(null != player);
        if (false == this.players.Contains(player))
        {
            if ((index >= this.Capacity) || (0 > index))
            {
                Diagnostics.LogError("[Session] AddPlayerAt(" + index + "): index is out of bounds.");
                return false;
            }
            if (null == this.playerSlots[index])
            {
                player.Index = index;
                // An empire index of -1 defaults to the slot index, so a player added at slot 3
                // leads empire 3.
                if (-1 == player.EmpireIndex)
                {
                    player.EmpireIndex = index;
                }
                this.playerSlots[player.Index] = player;
                this.players.Add(player);
                if (null != this.PlayerCollectionChange)
                {
                    this.PlayerCollectionChange(this, new CollectionChangeEventArgs(CollectionChangeAction.Add, player));
                }
                return true;
            }
            else
            {
                Diagnostics.LogError("[Session] AddPlayerAt(" + index + "): failed to add player '" + player.Name + "' because the slot is not empty yet.");
                return false;
            }
        }
        Diagnostics.LogWarning("[Session] AddPlayerAt(" + index + "): player '" + player.Name + "' was previously added.");
        return false;
    }

    /// <summary>
    /// Handles the end of a client's authentication on the server. Success names the player after
    /// its Steam persona. Failure keeps the slot for a player in "PendingConnection", hands the
    /// player to an AI when the session tags contain "LV", and otherwise removes the player and
    /// offers the slot again. Every path except the two early returns ends by broadcasting all
    /// players.
    /// </summary>
    private void NetworkManagementService_ClientAuthenticationComplete(Player player, bool authenticationSuccess, bool host, bool local)
    {
        if (authenticationSuccess)
        {
            Diagnostics.Assert(null != player.NetworkConnection);
            Diagnostics.Assert(null != player.NetworkConnection.SteamID);
            Diagnostics.Assert(player.NetworkConnection.SteamID.IsValid);
            player.Name = SteamAPI.SteamFriends.GetFriendPersonaName(player.NetworkConnection.SteamID);
            // A remote player that is neither host nor local gets a fresh remote controller,
            // unless the session tags contain "LV", in which case it is only marked
            // "PendingConnection".
            if ((false == host) && (false == local))
            {
                if (false == this.Tags.Contains("LV"))
                {
                    player.Unbind();
                    player.IsHost = host;
                    player.IsLocal = local;
                    player.PlayerController = new RemotePlayerController(player);
                }
                else
                {
                    player.Transition = "PendingConnection";
                }
            }
            if (null != this.PlayerCollectionChange)
            {
                this.PlayerCollectionChange.Invoke(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, player));
            }
        }
        else
        {
            Diagnostics.LogWarning("[Session] NetworkManagementService_ClientAuthenticationComplete(failure).");
            // hack: player is leaving to reconnect to the server, keep the slot open        
            if (false == string.IsNullOrEmpty(player.Transition))
            {
                switch (player.Transition)
                {
                    case "PendingConnection":
                        {
                            // A pending player keeps its AI controller; clearing Transition lets
                            // ForwardMessage send it PlayerState messages again.
                            Diagnostics.Assert(player.PlayerController is AIPlayerController);
                            player.Transition = string.Empty;
                            this.InvalidatePlayer(player);
                            return;
                        }
                }
            }
            // hack: local player doesn't has the right to get kicked out of the server
            if (this.Tags.Contains("LV"))
            {
                player.IsHost = false;
                player.IsLocal = true;
                if (null != player.PlayerController)
                {
                    player.PlayerController.Unbind();
                }
                player.PlayerController = new AIPlayerController(player);
                if (null != player.Empire)
                {
                    player.PlayerController.Bind(player.Empire);
                }
                if (null != this.PlayerCollectionChange)
                {
                    this.PlayerCollectionChange.Invoke(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, player));
                }
                Diagnostics.Log("[Session] NetworkManagementService_ClientAuthenticationComplete: remote player controller has been replaced by an ai's.");
                // The AI's replicated game state and turn are copied from the host player, and in
                // networked modes that state is sent out as a GameState message for this slot.
                if (player.Replicated.GameState != this.HostPlayer.Replicated.GameState)
                {
                    // force replication to squeeze into a GameStateMessage
                    player.Replicated.GameState = this.HostPlayer.Replicated.GameState;
                    player.Replicated.Turn = this.HostPlayer.Replicated.Turn;
                    switch (this.SessionMode)
                    {
                        case SessionMode.Private:
                        case SessionMode.Public:
                            {
                                NetworkMessage.GameStateMessage message = new NetworkMessage.GameStateMessage
                                {
                                    GameState = player.Replicated.GameState,
                                    Turn = player.Replicated.Turn,
                                    PID = player.Index,
                                };
                                this.ForwardMessage(null, message);
                                break;
                            }
                    }
                    Diagnostics.Log("[Session] NetworkManagementService_ClientAuthenticationComplete: remote player's state has been changed to match the host player's.");
                }
                this.InvalidatePlayer(player);
                return;
            }
            // The slot index is saved before RemovePlayer clears the slot, so PlayerSlotOpening
            // can refill the same position.
            int playerSlot = player.Index;
            this.RemovePlayer(player);
            player = null;
            if (true == this.Opened)
            {
                // notify the application that this slot is now open
                if (null != this.PlayerSlotOpening)
                {
                    this.PlayerSlotOpening(this, playerSlot, ref player);
                }
                // add player at the index where we're open
                if (null != player)
                {
                    this.AddPlayerAt(player, playerSlot);
                }
            }
        }
        this.InvalidatePlayers();
    }

    /// <summary>
    /// Handles the server's answer to this peer's authentication. It records the host and local
    /// player references, locks the player and, unless it is already human, gives it a human
    /// controller and the user's name. Without "SV" or "LV" tags it also loads the default or
    /// preferred faction and color and broadcasts the player.
    /// </summary>
    private void NetworkManagementService_ClientAuthenticationResponse(Player player, bool authenticationSuccess, bool host, bool local)
    {
        const bool DebugMode = true;

        if (false == authenticationSuccess)
        {
            return;
        }
        player.IsHost = host;
        if (true == player.IsHost)
        {
            this.hostPlayer = player;
            Diagnostics.Assert(local, "[Session] NetworkManagementService_ClientAuthenticationResponse: adding a host player that is not local.");
        }
        else if (null == hostPlayer)
        {
            // When the answer does not mark this player as host and no host is known yet, slot 0
            // is taken as the host.
            Diagnostics.LogWarning("[Session] NetworkManagementService_ClientAuthenticationResponse: defaulting the host player at slot 0.", "(server should send the host index)");
            this.hostPlayer = this.playerSlots[0];
        }
        player.IsLocal = local;
        if (true == player.IsLocal)
        {
            localPlayer = player;
        }
        player.Locked = true;
        if (player.PlayerController is HumanPlayerController)
        {
            Diagnostics.Log("[Session] NetworkManagementService_ClientAuthenticationResponse.", "(nop)");
            return;
        }
        Diagnostics.Log("[Session] NetworkManagementService_ClientAuthenticationResponse.", "(changing player (" + player.Index + ") controller from '" + player.PlayerController.GetType().ToString() + "' to '" + typeof(HumanPlayerController).ToString() + "')");
        player.Unbind();
        player.PlayerController = new HumanPlayerController(player);
        // The OS user name is used as a fallback when Steam friends are unavailable; otherwise the
        // Steam persona name replaces it.
        player.Name = System.Environment.UserName;
        if (null != SteamAPI.SteamFriends)
        {
            player.Name = SteamAPI.SteamFriends.GetFriendPersonaName(SteamAPI.SteamUser.SteamID);
        }
        bool tags = false;
        tags |= this.Tags.Contains("SV");
        tags |= this.Tags.Contains("LV");
        if (!tags)
        {
            IDatatable<Faction> factionDatatable = _Datatables.GetDatatable<IDatatable<Faction>>();
            Diagnostics.Assert(null != factionDatatable);
            // The first faction in the datatable is the default; a stored preference replaces it
            // only when the named faction exists, is not hidden and is valid, and a clone is used.
            player.Faction = factionDatatable.GetValues()[0];
            // The color defaults to the slot index, so slot 2 starts on color 2, until a stored
            // color preference overrides it.
            player.ColorIndex = player.Index;
            IModificationService modificationService = _Services.GetService<IModificationService>();
            if (null != modificationService)
            {
                Diagnostics.Assert(DebugMode == modificationService.Ready);
                string factionName = modificationService.Registry.GetValue<string>(Player.Preferences.RE_Faction, (string)player.Faction.Name);
                if (((StaticString)factionName) != player.Faction.Name)
                {
                    Faction faction = factionDatatable.GetValue(factionName);
                    if (null != faction && false == faction.Hidden && faction.IsValid)
                    {
                        player.Faction = (Faction)faction.Clone();
                    }
                }
                player.ColorIndex = modificationService.Registry.GetValue<int>(Player.Preferences.RE_Color, player.ColorIndex);
                if (true == Hosting)
                {
                    Diagnostics.Assert(player.IsHost);
                    // On the host, every other slot with the same color is asked to check its
                    // color, and a refresh is raised when CheckColor returns false.
                    for (int i = 0; i < this.playerSlots.Length; i++)
                    {
                        if (null == this.playerSlots[i] || this.playerSlots[i] == player)
                            continue;
                        if (this.playerSlots[i].ColorIndex == player.ColorIndex)
                        {
                            if (!playerSlots[i].CheckColor() && null != this.PlayerCollectionChange)
                                this.PlayerCollectionChange(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, this.playerSlots[i]));
                        }
                    }
                }
            }
        }
        if (null != this.PlayerCollectionChange)
        {
            this.PlayerCollectionChange(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, player));
        }
        if (false == tags)
        {
            this.InvalidatePlayer(player);
        }
    }

    /// <summary>
    /// Chooses the slot for a connecting client through the ref parameters: player receives the
    /// slot's player or null, and networkError receives the reason. Without a host player, only
    /// slot 0 can be bound, and only to the local Steam user when Steam is available. A requested
    /// slot must be above 0, occupied, unbound and unlocked.
    /// </summary>
    private void NetworkManagementService_ClientBeginAuthentication(SteamID steamIDClient, ref Player player, ref NetworkError networkError, int playerSlot = -1)
    {
        // single-player mode: there is no server
        if (null == this.HostPlayer)
        {
            player = null;
            Diagnostics.Assert(0 != this.playerSlots.Length, "[Session] NetworkManagementService_ClientBeginAuthentication: we should have some player slots allocated.");
            if (null == SteamAPI.SteamUser)
            {
                // in absence of steam, steam id is 'NULL' from the client side
            }
            else if (SteamAPI.SteamUser.SteamID != steamIDClient)
            {
                return;
            }
            Diagnostics.Assert(null != this.playerSlots[0], "[Session] NetworkManagementService_ClientBeginAuthentication: player (0) is null.");
            player = this.playerSlots[0];
            player.Locked = true;
            return;
        }
        // server: the player wants a new player slot or a specific one (reconnection attempt)
        if (-1 != playerSlot)
        {
            try
            {
                if (0 < playerSlot && playerSlot < this.playerSlots.Length)
                {
                    player = this.playerSlots[playerSlot];
                    if (null == player)
                    {
                        networkError = NetworkError.AuthenticationFail;
                        throw new Exception("(player is null)");
                    }
                    if (null != player.NetworkConnection)
                    {
                        networkError = NetworkError.AuthenticationFailDenied;
                        throw new Exception("(player's network connection is already bound to " + player.NetworkConnection.SteamID + ")");
                    }
                    if (false != player.Locked)
                    {
                        networkError = NetworkError.AuthenticationFailLocked;
                        throw new Exception("(player slot is locked)");
                    }
                    Diagnostics.Log("[Session] NetworkManagementService_ClientBeginAuthentication: requested player slot (" + playerSlot + ") is acknowledged.");
                }
                else
                {
                    throw new IndexOutOfRangeException("(player slot is out of range)");
                }
            }
            catch (Exception e)
            {
                Diagnostics.Log("[Session] NetworkManagementService_ClientBeginAuthentication: player slot (" + playerSlot + ") could not be acknowledged.", e.Message);
                player = null;
                // Any failed check leaves player null, with networkError already set for the
                // occupied, bound or locked cases.
                return;
            }
        }
        // search for an available player slot: can be null, can be bound, can be not bound, can be locked, can be not locked
        networkError = NetworkError.AuthenticationFailFull;
        foreach (Player _player in this.players)
        {
            if (null == _player)
            {
                continue;
            }
            if (null == _player.NetworkConnection)
            {
                if (null == player)
                {
                    if (true == _player.Locked)
                    {
                        continue;
                    }
                    player = _player;
                    networkError = NetworkError.Ok;
                }
                continue;
            }
            // A client whose Steam ID is already bound to a player gets a null player and
            // NetworkError.None, and the search stops.
            if ((null != _player.NetworkConnection) && (steamIDClient == _player.NetworkConnection.SteamID))
            {
                player = null;
                networkError = NetworkError.None;
                return;
            }
        }
    }

    private void NetworkManagementService_ClientInitiateConnection(ref int playerSlot)
    {
        // Defaults to -1, meaning no specific slot, unless a PlayerSlotPicking handler picks one.
        playerSlot = -1;
        if (null != this.PlayerSlotPicking)
        {
            this.PlayerSlotPicking(this, ref playerSlot);
        }
    }

    /// <summary>
    /// Dispatches a raw network message by class ID. With the Authority role this peer serves: it
    /// answers requests, accepts player data only from the client bound to that slot, and relays
    /// chat, state, order and presence messages to the other peers. Otherwise it applies what the
    /// server sends. Unknown class IDs are ignored in both branches.
    /// </summary>
    private void NetworkManagementService_ReceiveMessage(NetworkManager.Proxy proxy, SteamID steamIDRemote, short id, ref byte[] bytes)
    {
        const bool DebugMode = true;

        if (NetworkRole.Authority == proxy.Role)
        {
            switch ((NetworkMessage.ClassID)id)
            {
                case NetworkMessage.ClassID.GameInfoRequest:
                    {
                        // send the whole galaxy configuration
                        IGameService gameService = _Services.GetService<IGameService>();
                        // A game info request is answered with the galaxy configuration, then game
                        // options, game settings and the session, sent only to the requester.
                        NetworkMessage.GameInfoMessage[] messages = NetworkMessage.GameInfoMessage.Pack(gameService.GameInfo.GalaxyConfiguration);
                        for (int i = 0; i < messages.Length; i++)
                        {
                            proxy.SendP2PMessage(steamIDRemote, messages[i], Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
                        }
                        NetworkMessage.GameInfoMessage message = NetworkMessage.GameInfoMessage.Pack(gameService.GameInfo);
                        proxy.SendP2PMessage(steamIDRemote, message, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
                        message = NetworkMessage.GameInfoMessage.Pack(gameService.GameInfo.GameSettings);
                        proxy.SendP2PMessage(steamIDRemote, message, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
                        message = NetworkMessage.GameInfoMessage.Pack(this);
                        proxy.SendP2PMessage(steamIDRemote, message, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
                        break;
                    }
                case NetworkMessage.ClassID.GameInfo:
                    {
                        NetworkMessage.GameInfoMessage message = proxy.TranslateMessage<NetworkMessage.GameInfoMessage>(ref bytes);
                        string heading, parameters;
                        if (message.Unpack(out heading, out parameters))
                        {
                            switch (heading)
                            {
                                case "Player":
                                case "PlayerFaction":
                                    {
                                        // Player and PlayerFaction updates are applied only when
                                        // their leading slot index is bound to the sender's Steam
                                        // ID, so a client can change only its own slot.
                                        if (true == this.IsPlayerSlotBoundTo(parameters, steamIDRemote))
                                        {
                                            this.ProcessMessage(ref message, heading, parameters);
                                        }
                                        break;
                                    }
                            }
                        }
                        break;
                    }
                case NetworkMessage.ClassID.Chat:
                    {
                        NetworkMessage.ChatMessage message = proxy.TranslateMessage<NetworkMessage.ChatMessage>(ref bytes);
                        // Chat is relayed to the other peers before it is shown locally.
                        this.ForwardMessage(steamIDRemote, message);
                        this.ProcessMessage(ref message);
                        break;
                    }
                case NetworkMessage.ClassID.PlayerState:
                    {
                        NetworkMessage.PlayerStateMessage message = proxy.TranslateMessage<NetworkMessage.PlayerStateMessage>(ref bytes);
                        if (0 <= message.PID && message.PID < this.playerSlots.Length)
                        {
                            // The received state is stored on the slot's player and relayed, and a
                            // refresh is raised for that player.
                            Diagnostics.Assert(message.PID == this.playerSlots[message.PID].Index);
                            this.playerSlots[message.PID].Ready = message.State;
                            this.ForwardMessage(steamIDRemote, message);
                            if (null != this.PlayerCollectionChange)
                            {
                                Player player = this.playerSlots[message.PID];
                                this.PlayerCollectionChange.Invoke(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, player));
                            }
                        }
                        break;
                    }
                case NetworkMessage.ClassID.GameState:
                    {
                        NetworkMessage.GameStateMessage message = proxy.TranslateMessage<NetworkMessage.GameStateMessage>(ref bytes);
                        if (0 <= message.PID && message.PID < this.playerSlots.Length)
                        {
                            Diagnostics.Assert(message.PID == this.playerSlots[message.PID].Index);
                            this.playerSlots[message.PID].Replicated.GameState = message.GameState;
                            this.playerSlots[message.PID].Replicated.Turn = message.Turn;
                            this.ForwardMessage(steamIDRemote, message);
                        }
                        break;
                    }
                case NetworkMessage.ClassID.PostOrder:
                    {
                        NetworkMessage.PostOrderMessage message = proxy.TranslateMessage<NetworkMessage.PostOrderMessage>(ref bytes);
                        // relay message
                        this.ForwardMessage(steamIDRemote, message);
                        break;
                    }
                case NetworkMessage.ClassID.GameSaveRequest:
                    {
                        // The game save request is answered only while the local player's
                        // replicated GameState equals 1, and only when a save descriptor exists.
                        if (1 != LocalPlayer.Replicated.GameState)
                        {
                            return;
                        }
                        IGameService gameService = _Services.GetService<IGameService>();
                        Diagnostics.Assert(null != gameService);
                        Diagnostics.Assert(DebugMode == gameService.Ready);
                        if (null != gameService.GameInfo.GameSaveDescriptor)
                        {
                            NetworkMessage.GameSaveMessage message = new NetworkMessage.GameSaveMessage
                            {
                                GameSaveDescriptor = gameService.GameInfo.GameSaveDescriptor,
                            };
                            proxy.SendP2PMessage(steamIDRemote, message, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
                        }
                        break;
                    }
                case NetworkMessage.ClassID.RemoteGameSaveRequest:
                    {
                        NetworkMessage.RemoteGameSaveRequestMessage message = proxy.TranslateMessage<NetworkMessage.RemoteGameSaveRequestMessage>(ref bytes);
                        this.ProcessMessage(ref message, steamIDRemote);
                        break;
                    }
                case NetworkMessage.ClassID.GameSaveSessionRequest:
                    {
                        IGameService gameService = _Services.GetService<IGameService>();
                        Diagnostics.Assert(null != gameService);
                        Diagnostics.Assert(DebugMode == gameService.Ready);
                        // The session itself is sent as descriptor when a save descriptor exists
                        // or the session tags contain "LV"; otherwise the reply carries a null
                        // descriptor.
                        if (null != gameService.GameInfo.GameSaveDescriptor || this.Tags.Contains("LV"))
                        {
                            NetworkMessage.GameSaveSessionMessage message = new NetworkMessage.GameSaveSessionMessage
                            {
                                GameSaveSessionDescriptor = this,
                            };
                            proxy.SendP2PMessage(steamIDRemote, message, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
                        }
                        else
                        {
                            NetworkMessage.GameSaveSessionMessage message = new NetworkMessage.GameSaveSessionMessage
                            {
                                GameSaveSessionDescriptor = null,
                            };
                            proxy.SendP2PMessage(steamIDRemote, message, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
                        }
                        break;
                    }
                case NetworkMessage.ClassID.HostDLCAndMod:
                    {
                        IGameService gameService = _Services.GetService<IGameService>();
                        Diagnostics.Assert(null != gameService);
                        Diagnostics.Assert(DebugMode == gameService.Ready);

                        NetworkMessage.HostDLCAndModMessage message = new NetworkMessage.HostDLCAndModMessage();
                        string dlcName = Application.CurrentDLCName;
                        string modDir = string.Empty;
                        string hash = string.Empty;
                        // The reply names the current DLC and either the active modification's
                        // directory and hash, or an empty directory with the public modification's
                        // hash.
                        if (Modification.Current != null)
                        {
                            modDir = Modification.Current.ModDir;
                            hash = Modification.Current.Hash;
                        }
                        else
                        {
                            hash = Modification.Public.Hash;
                        }
                        message.DLCName = dlcName;
                        message.ModDir = modDir;
                        message.ModHash = hash;    
                        proxy.SendP2PMessage(steamIDRemote, message, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
                        break;
                    }
                case NetworkMessage.ClassID.Mail:
                    {
                        NetworkMessage.MailMessage message = proxy.TranslateMessage<NetworkMessage.MailMessage>(ref bytes);
                        // Mail for the local empire is delivered here; mail for another empire
                        // goes to that empire's connection, or straight into the recipient's
                        // mailbox when it has no connection.
                        if (message.To == this.LocalPlayer.EmpireIndex)
                        {
                            this.ProcessMessage(ref message);
                        }
                        else
                        {
                            IGameService gameService = _Services.GetService<IGameService>();
                            Diagnostics.Assert(null != gameService);
                            Diagnostics.Assert(null != gameService.Game);
                            Diagnostics.Assert(null != gameService.Game.Galaxy);
                            Diagnostics.Assert(null != gameService.Game.Galaxy.Empires);
                            Diagnostics.Assert((0 <= message.To) && (message.To < gameService.Game.Galaxy.Empires.Length));
                            Player recipient = gameService.Game.Galaxy.Empires[message.To].Player;
                            Player sender = gameService.Game.Galaxy.Empires[message.From].Player;
                            Diagnostics.Assert(null != recipient);
                            Diagnostics.Assert(null != sender);
                            if (null != recipient.NetworkConnection)
                            {
                                proxy.SendP2PMessage(recipient.NetworkConnection.SteamID, message, Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliableWithBuffering);
                            }
                            else
                            {
                                Mail mail = message.ToMail();

                                try
                                {
                                    mail.Sender = sender.PlayerController;
                                }
                                catch
                                { }
                                finally
                                {
                                    Diagnostics.Assert(DebugMode == recipient.IsLocal);
                                    recipient.PlayerController.Mailbox.Receive(mail);
                                }
                            }
                        }
                        break;
                    }
                case NetworkMessage.ClassID.RichPresence:
                    {
                        NetworkMessage.RichPresenceMessage message = proxy.TranslateMessage<NetworkMessage.RichPresenceMessage>(ref bytes);
                        if (0 <= message.PID && message.PID < this.playerSlots.Length)
                        {
                            Diagnostics.Assert(message.PID == this.playerSlots[message.PID].Index);
                            this.playerSlots[message.PID].SetRichPresence(message.Key, message.Value);
                            this.ForwardMessage(steamIDRemote, message);
                            if (null != this.PlayerRichPresence)
                            {
                                Player player = this.playerSlots[message.PID];
                                this.PlayerRichPresence(this, player, message.Key, message.Value);
                            }
                        }
                        break;
                    }
            }
        }
        else
        {
            switch ((NetworkMessage.ClassID)id)
            {
                case NetworkMessage.ClassID.GameInfo:
                    {
                        NetworkMessage.GameInfoMessage message = proxy.TranslateMessage<NetworkMessage.GameInfoMessage>(ref bytes);
                        string heading, parameters;
                        if (message.Unpack(out heading, out parameters))
                        {
                            // Headings that are not listed are logged as errors and ignored.
                            switch (heading)
                            {
                                case "GalaxyConfiguration":
                                case "GameOptions":
                                case "GameSettings":
                                case "Player":
                                case "PlayerFaction":
                                case "Session":
                                case "Sync":
                                    {
                                        this.ProcessMessage(ref message, heading, parameters);
                                        break;
                                    }
                                default:
                                    {
                                        Diagnostics.LogError("[Session] NetworkManagementService_ReceiveMessage: unhandled heading (" + heading + ").");
                                        break;
                                    }
                            }
                        }
                        break;
                    }
                case NetworkMessage.ClassID.PlayerState:
                    {
                        NetworkMessage.PlayerStateMessage message = proxy.TranslateMessage<NetworkMessage.PlayerStateMessage>(ref bytes);
                        if (0 <= message.PID && message.PID < this.playerSlots.Length)
                        {
                            Diagnostics.Assert(message.PID == this.playerSlots[message.PID].Index);
                            this.playerSlots[message.PID].Ready = message.State;
                            if (null != this.PlayerCollectionChange)
                            {
                                Player player = this.playerSlots[message.PID];
                                this.PlayerCollectionChange.Invoke(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, player));
                            }
                        }
                        break;
                    }
                case NetworkMessage.ClassID.GameState:
                    {
                        NetworkMessage.GameStateMessage message = proxy.TranslateMessage<NetworkMessage.GameStateMessage>(ref bytes);
                        if (0 <= message.PID && message.PID < this.playerSlots.Length)
                        {
                            Diagnostics.Assert(message.PID == this.playerSlots[message.PID].Index);
                            this.playerSlots[message.PID].Replicated.GameState = message.GameState;
                            this.playerSlots[message.PID].Replicated.Turn = message.Turn;
                            // Unlike the server branch, a client also sets the player's local game
                            // state from the received serial.
                            this.playerSlots[message.PID].LocalGameState = (GameState.Serials)message.GameState;
                        }
                        break;
                    }
                case NetworkMessage.ClassID.PostOrder:
                    {
                        NetworkMessage.PostOrderMessage message = proxy.TranslateMessage<NetworkMessage.PostOrderMessage>(ref bytes);
                        this.ProcessMessage(ref message);
                        break;
                    }
                case NetworkMessage.ClassID.Mail:
                    {
                        NetworkMessage.MailMessage message = proxy.TranslateMessage<NetworkMessage.MailMessage>(ref bytes);
                        this.ProcessMessage(ref message);
                        break;
                    }
                case NetworkMessage.ClassID.GameSave:
                    {
                        NetworkMessage.GameSaveMessage message = proxy.TranslateMessage<NetworkMessage.GameSaveMessage>(ref bytes);
                        this.ProcessMessage(ref message);
                        break;
                    }
                case NetworkMessage.ClassID.Chat:
                    {
                        NetworkMessage.ChatMessage message = proxy.TranslateMessage<NetworkMessage.ChatMessage>(ref bytes);
                        this.ProcessMessage(ref message);
                        break;
                    }
                case NetworkMessage.ClassID.RemoteGameSave:
                    {
                        NetworkMessage.RemoteGameSaveMessage message = proxy.TranslateMessage<NetworkMessage.RemoteGameSaveMessage>(ref bytes);
                        // Only remote saves carrying the AutoSave flag are written; others are
                        // ignored.
                        if (GameSaveOptions.AutoSave == (message.GameSaveOptions & GameSaveOptions.AutoSave))
                        {
                            this.ProcessMessage(ref message);
                        }
                        break;
                    }
                case NetworkMessage.ClassID.RichPresence:
                    {
                        NetworkMessage.RichPresenceMessage message = proxy.TranslateMessage<NetworkMessage.RichPresenceMessage>(ref bytes);
                        if (0 <= message.PID && message.PID < this.playerSlots.Length)
                        {
                            Diagnostics.Assert(message.PID == this.playerSlots[message.PID].Index);
                            this.playerSlots[message.PID].SetRichPresence(message.Key, message.Value);
                            if (null != this.PlayerRichPresence)
                            {
                                Player player = this.playerSlots[message.PID];
                                this.PlayerRichPresence(this, player, message.Key, message.Value);
                            }
                        }
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// Returns true when the slot index at the start of the parameters names an occupied slot whose
    /// connection has the given Steam ID. For "3,2,5" it checks slot 3. A missing, unparsable or
    /// out-of-range index returns false.
    /// </summary>
    private bool IsPlayerSlotBoundTo(string parameters, SteamID steamIDRemote)
    {
        if (true == string.IsNullOrEmpty(parameters))
        {
            return false;
        }
        int separator = parameters.IndexOf(',');
        string token = (separator < 0) ? parameters : parameters.Substring(0, separator);
        int pid;
        if (false == int.TryParse(token, out pid) || (0 > pid) || (pid >= this.playerSlots.Length))
        {
            return false;
        }
        Player player = this.playerSlots[pid];
        return (null != player) && (null != player.NetworkConnection) && (steamIDRemote == player.NetworkConnection.SteamID);
    }

    private void NetworkManagementService_ServerDisconnected()
    {
        // An opened session is closed on disconnect; otherwise only the host and local references
        // and every player's connection are cleared, so the slots stay filled.
        if (true == this.Opened)
        {
            this.Close();
        }
        else
        {
            this.localPlayer = null;
            this.hostPlayer = null;
            foreach (Player player in this.players)
            {
                player.NetworkConnection = null;
            }
        }
    }

    private void NetworkManagementService_ServerConnectionFailed()
    {
        Diagnostics.LogWarning("[Session] networkManagementService_ServerConnectionFailed: mode = " + this.SessionMode + ", opening = " + this.Opening + ", reopening = " + this.Reopening + ".");
        // Only a failure during opening or reopening raises SessionOpeningFailed, but the session
        // is closed in every case.
        if (true == this.Opening)
        {
            this.OnSessionOpeningFailed(new EventArgs());
        }
        this.Close();
    }

    private void NetworkManagementService_ServerConnected()
    {
        // After a reopen, only empty slots are offered to PlayerSlotOpening, since existing
        // players keep theirs.
        if (true == this.Reopening)
        {
            this.OnSessionReopened(new EventArgs());
            for (int playerSlot = 0; playerSlot < this.playerSlots.Length; playerSlot++)
            {
                Player player = this.PlayerSlots[playerSlot];
                if (null == player)
                {
                    if (null != this.PlayerSlotOpening)
                    {
                        this.PlayerSlotOpening(this, playerSlot, ref player);
                    }
                    if (null != player)
                    {
                        this.AddPlayerAt(player, playerSlot);
                    }
                }
            }
        }
        else if (true == this.Opening)
        {
            // After a first open every slot starts empty, so each is offered to PlayerSlotOpening
            // in order from 0.
            this.OnSessionOpened(new EventArgs());
            for (int playerSlot = 0; playerSlot < this.Capacity; playerSlot++)
            {
                Player player = null;
                if (null != this.PlayerSlotOpening)
                {
                    this.PlayerSlotOpening(this, playerSlot, ref player);
                }
                if (null != player)
                {
                    this.AddPlayerAt(player, playerSlot);
                }
            }
        }
        else if (false == this.Opened)
        {
            // A connection while neither opening nor opened is only logged.
            Diagnostics.LogError("[Session] networkManagementService_ServerConnected: unhandled situation.");
        }
    }

    /// <summary>
    /// Removes a player from the list and its slot, raises a Remove event, clears the local or host
    /// reference when it pointed at this player and finally calls Release. A player not in the list
    /// is ignored.
    /// </summary>
    private void RemovePlayer(Player player)
    {
        if (this.players.Contains(player))
        {
            this.players.Remove(player);
            Diagnostics.Assert((0 <= player.Index) && (player.Index < this.playerSlots.Length));
            Diagnostics.Assert(this.playerSlots[player.Index] == player);
            this.playerSlots[player.Index] = null;
            Diagnostics.Log("[Session] RemovePlayer: player '" + player.Name + "' was removed.");
            if (null != this.PlayerCollectionChange)
            {
                this.PlayerCollectionChange.Invoke(this, new CollectionChangeEventArgs(CollectionChangeAction.Remove, player));
            }
            if (this.localPlayer == player)
            {
                this.localPlayer = null;
            }
            if (this.hostPlayer == player)
            {
                this.hostPlayer = null;
            }
            player.Release();
        }
    }

    public delegate void PlayerChatEventHandler(object sender, Player player, string text);

    public delegate void PlayerRichPresenceEventHandler(object sender, Player player, string key, string value);

    /// <summary>
    /// The player is passed by reference so a handler can supply or replace it.
    /// </summary>
    public delegate void PlayerSlotChangeEventHandler(object sender, int slot, ref Player player);

    public delegate void PlayerSlotPickingEventHandler(object sender, ref int slot);
}
