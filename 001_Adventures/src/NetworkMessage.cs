using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

/// <summary>
/// The messages the peers of a game exchange: the connection and authentication handshake with
/// the server (NetworkManager), then the lobby, turn, order, mail and save traffic of the session.
/// Each message packs its class ID, then writes and reads back its own fields.
/// </summary>
public abstract class NetworkMessage : Steamworks.SteamNetworking.Message
{
	#region Constructors

	/// <summary>
	/// The ID is stored as a short. Each concrete message passes a fixed ID from its parameterless
	/// constructor, and Create depends on that.
	/// </summary>
	protected NetworkMessage(NetworkMessage.ClassID id)
		: base((short)id)
	{
	}

	#endregion

	#region Enums

	/// <summary>
	/// These values are the wire IDs. Renumbering one makes peers with different builds misread
	/// each other's messages. The connection messages use 1 to 12 and the session messages start at
	/// 1000.
	/// </summary>
	public enum ClassID : short
	{
		ClientInitiateConnection = 1,
		ServerSendInfo = 2,
		ClientBeginAuthentication = 3,
		ServerPassAuthentication = 4,
		ServerFailAuthentication = 5,
		ClientConnectionStateChange = 6,
		ClientLeavingServer = 7,
		ServerExiting = 8,
		ClientPing = 9,
		ServerPingResponse = 10,
		ClientSync = 11,
		ServerSyncResponse = 12,

		GameInfoRequest = 1000,
		GameInfo = 1001,
		Chat = 1002,
		Countdown = 1003,
		SetStatus = 1004,
		Command = 1005,
		PlayerState = 1006,
		Mail = 1007,
		GameState = 1008,
		PostOrder = 1009,
		GameSaveRequest = 1010,
		GameSave = 1011,
		GameSaveSessionRequest = 1012,
		RemoteGameSaveRequest = 1013,
		RemoteGameSave = 1014,
		GameSaveSession = 1015,
		HostDLCAndMod = 1016,
		RichPresence = 1017,
	}

	#endregion

	#region Methods

	protected static void WriteString(BinaryWriter writer, string value)
	{
		// BinaryWriter.Write(string) throws on null, so null is sent as an empty string and is
		// read back as "" rather than null.
		writer.Write(value ?? string.Empty);
	}

	/// <summary>
	/// Writes a byte array with its length first; -1 stands for null.
	/// </summary>
	protected static void WriteBytes(BinaryWriter writer, byte[] bytes)
	{
		// The -1 keeps null apart from an empty array. For example, {1, 2, 3} is written as the
		// int 3 followed by 3 bytes, 7 bytes in all.
		writer.Write((bytes != null) ? bytes.Length : -1);
		if (bytes != null)
		{
			writer.Write(bytes);
		}
	}

	protected static byte[] ReadBytes(BinaryReader reader)
	{
		int length = reader.ReadInt32();
		// Any negative length reads as null. BinaryReader.ReadBytes returns fewer bytes than asked
		// if the stream ends early.
		return (length < 0) ? null : reader.ReadBytes(length);
	}

	/// <summary>
	/// A save descriptor travels as its XML serialization, as it is written in the save file.
	/// </summary>
	protected static void WriteGameSaveDescriptor(BinaryWriter writer, GameSaveDescriptor gameSaveDescriptor)
	{
		// A null descriptor is sent as length -1 and is read back as null.
		byte[] bytes = null;
		if (gameSaveDescriptor != null)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				new XmlSerializer(typeof(GameSaveDescriptor)).Serialize(stream, gameSaveDescriptor);
				bytes = stream.ToArray();
			}
		}

		NetworkMessage.WriteBytes(writer, bytes);
	}

	protected static GameSaveDescriptor ReadGameSaveDescriptor(BinaryReader reader)
	{
		byte[] bytes = NetworkMessage.ReadBytes(reader);
		if (bytes == null)
		{
			return null;
		}

		using (MemoryStream stream = new MemoryStream(bytes))
		{
			return new XmlSerializer(typeof(GameSaveDescriptor)).Deserialize(stream) as GameSaveDescriptor;
		}
	}

	/// <summary>
	/// The message of that class ID, blank; null for an unknown ID.
	/// </summary>
	protected static NetworkMessage Create(short id)
	{
		// Only public nested types are searched, and one instance of each candidate is constructed
		// until one has the ID. Types with no parameterless constructor, or declared outside this
		// class, are never created. If two classes shared an ID, which one wins would depend on
		// the order reflection returns them in.
		foreach (Type type in typeof(NetworkMessage).GetNestedTypes())
		{
			if (type.IsSubclassOf(typeof(NetworkMessage)) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
			{
				NetworkMessage message = Activator.CreateInstance(type) as NetworkMessage;
				if (message.ID == id)
				{
					return message;
				}
			}
		}

		return null;
	}

	#endregion

	#region Nested types

	/// <summary>
	/// The serials of the host's game states in which a game is under way.
	/// </summary>
	public static class GameState
	{
		/// <summary>
		/// The values must be compile-time constants that fit a short.
		/// </summary>
		public const short LaunchGame = GameServerStates.Initializing;
		public const short FirstTurn = GameServerStates.BeginTurn;
		public const short PreNextTurn = GameServerStates.EndTurn;
		public const short NextTurnTurbo = GameServerStates.EndTurn_Pending;
		public const short NextTurn = GameServerStates.Main;
		public const short EndGameWin = global::GameState.GameOver;
		public const short EndGameLoss = 9;
		public const short LoadGame = GameServerStates.BeginTurn_Pending;
	}

	#region Connection

	public class ClientInitiateConnectionMessage : NetworkMessage
	{
		public ClientInitiateConnectionMessage()
			: base(ClassID.ClientInitiateConnection)
		{
		}
	}

	public class ServerSendInfoMessage : NetworkMessage
	{
		public ServerSendInfoMessage()
			: base(ClassID.ServerSendInfo)
		{
		}

		public ulong SteamID { get; set; }

		public string ServerName { get; set; }

		public bool Secure { get; set; }

		/// <summary>
		/// Read must take the fields in the same order and with the same widths as Write, because
		/// the stream carries no field tags. The same rule holds for every message below.
		/// </summary>
		protected override void Write(BinaryWriter writer)
		{
			writer.Write(this.SteamID);
			NetworkMessage.WriteString(writer, this.ServerName);
			writer.Write(this.Secure);
		}

		protected override void Read(BinaryReader reader)
		{
			this.SteamID = reader.ReadUInt64();
			// A ServerName sent as null arrives as an empty string.
			this.ServerName = reader.ReadString();
			this.Secure = reader.ReadBoolean();
		}
	}

	public class ClientBeginAuthenticationMessage : NetworkMessage
	{
		public ClientBeginAuthenticationMessage()
			: base(ClassID.ClientBeginAuthentication)
		{
			// The slot is sent as -1 unless it is set.
			this.PlayerSlot = -1;
		}

		public int PlayerSlot { get; set; }

		public string PlayerName { get; set; }

		public byte[] Ticket { get; private set; }

		public uint TicketLength { get; private set; }

		/// <summary>
		/// Keeps the first length bytes of the buffer as the authentication ticket.
		/// </summary>
		public void SetTicket(ref byte[] bytes, uint length)
		{
			// The length is clamped to the buffer, so a length larger than the buffer copies the
			// whole buffer instead of throwing. For example, a 1024 byte buffer with length 240
			// keeps 240 bytes. A null buffer throws.
			this.TicketLength = Math.Min(length, (uint)bytes.Length);
			this.Ticket = new byte[this.TicketLength];
			Array.Copy(bytes, this.Ticket, (int)this.TicketLength);
		}

		protected override void Write(BinaryWriter writer)
		{
			writer.Write(this.PlayerSlot);
			NetworkMessage.WriteString(writer, this.PlayerName);
			NetworkMessage.WriteBytes(writer, this.Ticket);
		}

		protected override void Read(BinaryReader reader)
		{
			this.PlayerSlot = reader.ReadInt32();
			this.PlayerName = reader.ReadString();
			// A ticket sent as null (SetTicket never called) is read back as an empty array with
			// TicketLength 0.
			this.Ticket = NetworkMessage.ReadBytes(reader) ?? new byte[0];
			this.TicketLength = (uint)this.Ticket.Length;
		}
	}

	public class ServerPassAuthenticationMessage : NetworkMessage
	{
		public ServerPassAuthenticationMessage()
			: base(ClassID.ServerPassAuthentication)
		{
		}

		/// <summary>
		/// The player slot granted to the client.
		/// </summary>
		public int Index { get; set; }

		protected override void Write(BinaryWriter writer)
		{
			writer.Write(this.Index);
		}

		protected override void Read(BinaryReader reader)
		{
			this.Index = reader.ReadInt32();
		}
	}

	public class ServerFailAuthenticationMessage : NetworkMessage
	{
		public ServerFailAuthenticationMessage()
			: base(ClassID.ServerFailAuthentication)
		{
		}

		public NetworkError NetworkError { get; set; }

		protected override void Write(BinaryWriter writer)
		{
			// The error is sent as an int. On reading, the cast keeps values that no member names.
			writer.Write((int)this.NetworkError);
		}

		protected override void Read(BinaryReader reader)
		{
			this.NetworkError = (NetworkError)reader.ReadInt32();
		}
	}

	public class ClientConnectionStateChangeMessage : NetworkMessage
	{
		public ClientConnectionStateChangeMessage()
			: base(ClassID.ClientConnectionStateChange)
		{
		}

		public int PlayerSlot { get; set; }

		public NetworkConnection.ClientConnectionState ClientConnectionState { get; set; }

		public ulong SteamID { get; set; }

		public string PlayerName { get; set; }

		protected override void Write(BinaryWriter writer)
		{
			writer.Write(this.PlayerSlot);
			writer.Write((int)this.ClientConnectionState);
			writer.Write(this.SteamID);
			NetworkMessage.WriteString(writer, this.PlayerName);
		}

		protected override void Read(BinaryReader reader)
		{
			this.PlayerSlot = reader.ReadInt32();
			// The state is sent as an int and cast back unchecked.
			this.ClientConnectionState = (NetworkConnection.ClientConnectionState)reader.ReadInt32();
			this.SteamID = reader.ReadUInt64();
			this.PlayerName = reader.ReadString();
		}
	}

	public class ClientLeavingServerMessage : NetworkMessage
	{
		public ClientLeavingServerMessage()
			: base(ClassID.ClientLeavingServer)
		{
		}
	}

	public class ServerExitingMessage : NetworkMessage
	{
		public ServerExitingMessage()
			: base(ClassID.ServerExiting)
		{
		}
	}

	public class ClientPingMessage : NetworkMessage
	{
		public ClientPingMessage()
			: base(ClassID.ClientPing)
		{
		}
	}

	public class ServerPingResponseMessage : NetworkMessage
	{
		public ServerPingResponseMessage()
			: base(ClassID.ServerPingResponse)
		{
		}
	}

	/// <summary>
	/// A client's clock at sending, for the server to echo with its own.
	/// </summary>
	public class ClientSyncMessage : NetworkMessage
	{
		public ClientSyncMessage()
			: base(ClassID.ClientSync)
		{
		}

		public double SendTime { get; set; }

		protected override void Write(BinaryWriter writer)
		{
			writer.Write(this.SendTime);
		}

		protected override void Read(BinaryReader reader)
		{
			this.SendTime = reader.ReadDouble();
		}
	}

	public class ServerSyncResponseMessage : NetworkMessage
	{
		public ServerSyncResponseMessage()
			: base(ClassID.ServerSyncResponse)
		{
		}

		public double SendTime { get; set; }

		public double ReplyTime { get; set; }

		protected override void Write(BinaryWriter writer)
		{
			writer.Write(this.SendTime);
			writer.Write(this.ReplyTime);
		}

		protected override void Read(BinaryReader reader)
		{
			this.SendTime = reader.ReadDouble();
			this.ReplyTime = reader.ReadDouble();
		}
	}

	#endregion

	#region Session

	public class GameInfoRequestMessage : NetworkMessage
	{
		public GameInfoRequestMessage()
			: base(ClassID.GameInfoRequest)
		{
		}
	}

	/// <summary>
	/// A heading (what the parameters describe) and comma separated parameters, mostly name and
	/// value pairs.
	/// </summary>
	public class GameInfoMessage : NetworkMessage
	{
		/// <summary>
		/// The galaxy configuration is cut into messages of about this many characters.
		/// </summary>
		private const int MaximumParametersLength = 1024;

		public GameInfoMessage()
			: base(ClassID.GameInfo)
		{
		}

		private GameInfoMessage(string heading, string parameters)
			: this()
		{
			this.Heading = heading;
			this.Parameters = parameters;
		}

		public string Heading { get; private set; }

		public string Parameters { get; private set; }

		/// <summary>
		/// Whether the host has brought every player up to date.
		/// </summary>
		public static GameInfoMessage Pack(bool synced)
		{
			// The parameters are bool.ToString, so "True" or "False".
			return new GameInfoMessage("Sync", synced.ToString());
		}

		/// <summary>
		/// A value that starts with its own name is sent as '#' and the rest of it.
		/// </summary>
		public static GameInfoMessage[] Pack(GalaxyConfiguration galaxyConfiguration)
		{
			List<GameInfoMessage> messages = new List<GameInfoMessage>();
			StringBuilder parameters = new StringBuilder();
			foreach (KeyValuePair<string, string> pair in galaxyConfiguration)
			{
				string value = pair.Value ?? string.Empty;
				// An empty key is skipped, since every value starts with "". For example, key
				// "Seed" with value "Seed42" is sent as "#42".
				if (pair.Key.Length > 0 && value.StartsWith(pair.Key, StringComparison.Ordinal))
				{
					value = "#" + value.Substring(pair.Key.Length);
				}

				// The 2 counts the two commas, before the key and before the value. For example,
				// 1000 characters so far plus a 10 character key and a 20 character value gives
				// 1032, which is over 1024, so the message is cut. The limit counts characters,
				// not bytes. Because the check requires parameters already in the builder, a pair
				// longer than the limit goes alone in a message and no message is ever empty.
				if (parameters.Length > 0 && parameters.Length + pair.Key.Length + value.Length + 2 > MaximumParametersLength)
				{
					messages.Add(new GameInfoMessage("GalaxyConfiguration", parameters.ToString()));
					// Clears the builder for the next message.
					parameters.Length = 0;
				}

				if (parameters.Length > 0)
				{
					parameters.Append(',');
				}

				parameters.Append(pair.Key).Append(',').Append(value);
			}

			// An empty configuration gives an empty array, with no message at all.
			if (parameters.Length > 0)
			{
				messages.Add(new GameInfoMessage("GalaxyConfiguration", parameters.ToString()));
			}

			return messages.ToArray();
		}

		/// <summary>
		/// The options the host picks for the game: difficulty, speed and galaxy generation.
		/// </summary>
		public static GameInfoMessage Pack(GameInfo gameInfo)
		{
			// The parameters are name then value pairs; string.Join writes a null option as empty.
			string parameters = string.Join(",", new string[]
			{
				"GameDifficulty", gameInfo.GameDifficulty,
				"GameSpeed", gameInfo.GameSpeed,
				"GalaxyGeneration", gameInfo.GalaxyGeneration
			});
			return new GameInfoMessage("GameOptions", parameters);
		}

		/// <summary>
		/// Every public property of the settings that can be read and written.
		/// </summary>
		public static GameInfoMessage Pack(GameSettings gameSettings)
		{
			List<string> parameters = new List<string>();
			// Reflection does not promise an order for properties, so each value travels with its
			// name. Indexers are left out because GetValue with no index arguments would throw on
			// them.
			foreach (PropertyInfo propertyInfo in gameSettings.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
			{
				if (propertyInfo.CanRead && propertyInfo.CanWrite && propertyInfo.GetIndexParameters().Length == 0)
				{
					object value = propertyInfo.GetValue(gameSettings, null);
					parameters.Add(propertyInfo.Name);
					parameters.Add((value != null) ? value.ToString() : string.Empty);
				}
			}

			return new GameInfoMessage("GameSettings", string.Join(",", parameters.ToArray()));
		}

		/// <summary>
		/// Slot, empire, color and lock; unless light, then the name, the Steam ID and the tags.
		/// </summary>
		public static GameInfoMessage Pack(Player player, bool light)
		{
			// These parameters are positional. The tags come last because their count varies.
			List<string> parameters = new List<string>
			{
				player.Index.ToString(),
				player.EmpireIndex.ToString(),
				player.ColorIndex.ToString(),
				player.Locked.ToString()
			};
			if (!light)
			{
				parameters.Add(player.Name ?? string.Empty);
				parameters.Add(player.AssociatedSteamID ?? string.Empty);
				// Each tag becomes a parameter of its own; empty tags are dropped.
				parameters.AddRange(player.Tags.ToString(",").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
			}

			return new GameInfoMessage("Player", string.Join(",", parameters.ToArray()));
		}

		public static GameInfoMessage PackPlayerFaction(Player player)
		{
			return new GameInfoMessage("PlayerFaction", player.Index + "," + Faction.Encode(player.Faction));
		}

		public static GameInfoMessage Pack(Session session)
		{
			string parameters = string.Join(",", new string[]
			{
				"Capacity", session.Capacity.ToString(),
				"Mode", session.SessionMode.ToString(),
				"Tags", session.Tags.ToString("|")
			});
			return new GameInfoMessage("Session", parameters);
		}

		/// <summary>
		/// False for a message without heading.
		/// </summary>
		public bool Unpack(out string heading, out string parameters)
		{
			heading = this.Heading;
			parameters = this.Parameters;
			// The out values are set even when the result is false.
			return !string.IsNullOrEmpty(heading);
		}

		protected override void Write(BinaryWriter writer)
		{
			NetworkMessage.WriteString(writer, this.Heading);
			NetworkMessage.WriteString(writer, this.Parameters);
		}

		protected override void Read(BinaryReader reader)
		{
			this.Heading = reader.ReadString();
			this.Parameters = reader.ReadString();
		}
	}

	public class ChatMessage : NetworkMessage
	{
		public ChatMessage()
			: base(ClassID.Chat)
		{
		}

		/// <summary>
		/// The slot of the player who speaks.
		/// </summary>
		public int PID { get; set; }

		public double SendTime { get; set; }

		public string Text { get; set; }

		protected override void Write(BinaryWriter writer)
		{
			writer.Write(this.PID);
			writer.Write(this.SendTime);
			NetworkMessage.WriteString(writer, this.Text);
		}

		protected override void Read(BinaryReader reader)
		{
			this.PID = reader.ReadInt32();
			this.SendTime = reader.ReadDouble();
			this.Text = reader.ReadString();
		}
	}

	public class CountdownMessage : NetworkMessage
	{
		public CountdownMessage()
			: base(ClassID.Countdown)
		{
		}

		public enum Operations
		{
			Abort,
			Complete,
			ClientReady,
			ClientReadyFinal,
		}

		/// <summary>
		/// Sent as an int; it holds an Operations value.
		/// </summary>
		public int Operation { get; set; }

		/// <summary>
		/// The length of the countdown, in seconds.
		/// </summary>
		public double Time { get; set; }

		protected override void Write(BinaryWriter writer)
		{
			writer.Write(this.Operation);
			writer.Write(this.Time);
		}

		protected override void Read(BinaryReader reader)
		{
			this.Operation = reader.ReadInt32();
			this.Time = reader.ReadDouble();
		}
	}

	public class SetStatusMessage : NetworkMessage
	{
		public SetStatusMessage()
			: base(ClassID.SetStatus)
		{
		}

		public SetStatusMessage(SetStatusMessage.Statuses status)
			: this()
		{
			this.Status = status;
		}

		public enum Statuses
		{
			ClientReady,
		}

		public SetStatusMessage.Statuses Status { get; set; }

		public int ClientSlot { get; set; }

		protected override void Write(BinaryWriter writer)
		{
			writer.Write((int)this.Status);
			writer.Write(this.ClientSlot);
		}

		protected override void Read(BinaryReader reader)
		{
			this.Status = (SetStatusMessage.Statuses)reader.ReadInt32();
			this.ClientSlot = reader.ReadInt32();
		}
	}

	/// <summary>
	/// Several messages sent as one, each packed whole.
	/// </summary>
	public class CommandMessage : NetworkMessage
	{
		public CommandMessage()
			: base(ClassID.Command)
		{
		}

		public NetworkMessage[] Messages { get; set; }

		protected override void Write(BinaryWriter writer)
		{
			// Null Messages are sent as a count of 0.
			NetworkMessage[] messages = this.Messages ?? new NetworkMessage[0];
			writer.Write(messages.Length);
			for (int index = 0; index < messages.Length; index++)
			{
				// Each inner message is packed whole, with its class ID first, so Read can rebuild
				// it with Create.
				NetworkMessage.WriteBytes(writer, messages[index].Pack());
			}
		}

		protected override void Read(BinaryReader reader)
		{
			List<NetworkMessage> messages = new List<NetworkMessage>();
			int count = reader.ReadInt32();
			for (int index = 0; index < count; index++)
			{
				byte[] bytes = NetworkMessage.ReadBytes(reader);
				// The first two bytes of a packed message are its class ID in network byte order.
				// BitConverter reads host order, so the value is converted back. A null entry, one
				// shorter than 2 bytes, or one with an unknown ID is skipped, so Messages can hold
				// fewer entries than the count written.
				NetworkMessage message = (bytes != null && bytes.Length >= 2) ? NetworkMessage.Create(System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt16(bytes, 0))) : null;
				if (message == null)
				{
					Diagnostics.LogWarning("[NetworkMessage] CommandMessage: unknown message skipped.");
					continue;
				}

				message.Unpack(bytes);
				messages.Add(message);
			}

			this.Messages = messages.ToArray();
		}
	}

	public class PlayerStateMessage : NetworkMessage
	{
		public PlayerStateMessage()
			: base(ClassID.PlayerState)
		{
		}

		public int PID { get; set; }

		/// <summary>
		/// Whether the player is ready.
		/// </summary>
		public bool State { get; set; }

		protected override void Write(BinaryWriter writer)
		{
			writer.Write(this.PID);
			writer.Write(this.State);
		}

		protected override void Read(BinaryReader reader)
		{
			this.PID = reader.ReadInt32();
			this.State = reader.ReadBoolean();
		}
	}

	public class MailMessage : NetworkMessage
	{
		public MailMessage()
			: base(ClassID.Mail)
		{
		}

		public MailMessage(Mail mail)
			: this()
		{
			this.From = mail.From;
			this.To = mail.To;
			this.Subject = mail.Subject;
			this.Body = mail.Body;
			this.Flags = mail.MailFlags;
			this.Time = mail.Time;
		}

		public int From { get; set; }

		public int To { get; set; }

		public string Subject { get; set; }

		public string Body { get; set; }

		public Mail.Flags Flags { get; set; }

		public double Time { get; set; }

		public Mail ToMail()
		{
			// Time is copied after construction, so the received mail keeps the sender's time.
			Mail mail = new Mail(this.From, this.To, this.Subject, this.Body, this.Flags);
			mail.Time = this.Time;
			return mail;
		}

		protected override void Write(BinaryWriter writer)
		{
			writer.Write(this.From);
			writer.Write(this.To);
			NetworkMessage.WriteString(writer, this.Subject);
			NetworkMessage.WriteString(writer, this.Body);
			writer.Write((int)this.Flags);
			writer.Write(this.Time);
		}

		protected override void Read(BinaryReader reader)
		{
			this.From = reader.ReadInt32();
			this.To = reader.ReadInt32();
			this.Subject = reader.ReadString();
			this.Body = reader.ReadString();
			this.Flags = (Mail.Flags)reader.ReadInt32();
			this.Time = reader.ReadDouble();
		}
	}

	public class GameStateMessage : NetworkMessage
	{
		public GameStateMessage()
			: base(ClassID.GameState)
		{
		}

		public short GameState { get; set; }

		public int Turn { get; set; }

		public int PID { get; set; }

		protected override void Write(BinaryWriter writer)
		{
			// The state is a short, 2 bytes, and Read must use ReadInt16 to match.
			writer.Write(this.GameState);
			writer.Write(this.Turn);
			writer.Write(this.PID);
		}

		protected override void Read(BinaryReader reader)
		{
			this.GameState = reader.ReadInt16();
			this.Turn = reader.ReadInt32();
			this.PID = reader.ReadInt32();
		}
	}

	public class PostOrderMessage : NetworkMessage
	{
		public PostOrderMessage()
			: base(ClassID.PostOrder)
		{
		}

		/// <summary>
		/// The order, encoded.
		/// </summary>
		public string Order { get; set; }

		protected override void Write(BinaryWriter writer)
		{
			NetworkMessage.WriteString(writer, this.Order);
		}

		protected override void Read(BinaryReader reader)
		{
			this.Order = reader.ReadString();
		}
	}

	public class RichPresenceMessage : NetworkMessage
	{
		public RichPresenceMessage()
			: base(ClassID.RichPresence)
		{
		}

		public int PID { get; set; }

		public string Key { get; set; }

		public string Value { get; set; }

		protected override void Write(BinaryWriter writer)
		{
			writer.Write(this.PID);
			NetworkMessage.WriteString(writer, this.Key);
			NetworkMessage.WriteString(writer, this.Value);
		}

		protected override void Read(BinaryReader reader)
		{
			this.PID = reader.ReadInt32();
			this.Key = reader.ReadString();
			this.Value = reader.ReadString();
		}
	}

	/// <summary>
	/// Asks the host for the DLC and modification it runs; the answer fills the fields.
	/// </summary>
	public class HostDLCAndModMessage : NetworkMessage
	{
		public HostDLCAndModMessage()
			: base(ClassID.HostDLCAndMod)
		{
		}

		public string DLCName { get; set; }

		public string ModDir { get; set; }

		public string ModHash { get; set; }

		protected override void Write(BinaryWriter writer)
		{
			NetworkMessage.WriteString(writer, this.DLCName);
			NetworkMessage.WriteString(writer, this.ModDir);
			NetworkMessage.WriteString(writer, this.ModHash);
		}

		protected override void Read(BinaryReader reader)
		{
			this.DLCName = reader.ReadString();
			this.ModDir = reader.ReadString();
			this.ModHash = reader.ReadString();
		}
	}

	#endregion

	#region Saves

	public class GameSaveRequestMessage : NetworkMessage
	{
		public GameSaveRequestMessage()
			: base(ClassID.GameSaveRequest)
		{
		}
	}

	/// <summary>
	/// The host's game save, for a player who joins a game under way.
	/// </summary>
	public class GameSaveMessage : NetworkMessage
	{
		public GameSaveMessage()
			: base(ClassID.GameSave)
		{
		}

		public GameSaveDescriptor GameSaveDescriptor { get; set; }

		protected override void Write(BinaryWriter writer)
		{
			NetworkMessage.WriteGameSaveDescriptor(writer, this.GameSaveDescriptor);
		}

		protected override void Read(BinaryReader reader)
		{
			this.GameSaveDescriptor = NetworkMessage.ReadGameSaveDescriptor(reader);
		}
	}

	/// <summary>
	/// Asks the host to save the game under that file name.
	/// </summary>
	public class RemoteGameSaveRequestMessage : NetworkMessage
	{
		public RemoteGameSaveRequestMessage()
			: base(ClassID.RemoteGameSaveRequest)
		{
		}

		public string GameSaveFileName { get; set; }

		public GameSaveOptions GameSaveOptions { get; set; }

		protected override void Write(BinaryWriter writer)
		{
			NetworkMessage.WriteString(writer, this.GameSaveFileName);
			// The options are sent as an int and cast back unchecked.
			writer.Write((int)this.GameSaveOptions);
		}

		protected override void Read(BinaryReader reader)
		{
			this.GameSaveFileName = reader.ReadString();
			this.GameSaveOptions = (GameSaveOptions)reader.ReadInt32();
		}
	}

	/// <summary>
	/// A save made by the host, for the other players to keep.
	/// </summary>
	public class RemoteGameSaveMessage : NetworkMessage
	{
		public RemoteGameSaveMessage()
			: base(ClassID.RemoteGameSave)
		{
		}

		public GameSaveDescriptor GameSaveDescriptor { get; set; }

		public GameSaveOptions GameSaveOptions { get; set; }

		protected override void Write(BinaryWriter writer)
		{
			NetworkMessage.WriteGameSaveDescriptor(writer, this.GameSaveDescriptor);
			writer.Write((int)this.GameSaveOptions);
		}

		protected override void Read(BinaryReader reader)
		{
			this.GameSaveDescriptor = NetworkMessage.ReadGameSaveDescriptor(reader);
			this.GameSaveOptions = (GameSaveOptions)reader.ReadInt32();
		}
	}

	public class GameSaveSessionRequestMessage : NetworkMessage
	{
		public GameSaveSessionRequestMessage()
			: base(ClassID.GameSaveSessionRequest)
		{
		}
	}

	/// <summary>
	/// The session of a saved game (its player slots), for a player who rejoins it; it travels as
	/// the session's XML.
	/// </summary>
	public class GameSaveSessionMessage : NetworkMessage
	{
		public GameSaveSessionMessage()
			: base(ClassID.GameSaveSession)
		{
		}

		public Session GameSaveSessionDescriptor { get; set; }

		protected override void Write(BinaryWriter writer)
		{
			// A bool flag marks whether a session follows; with false, nothing else is written.
			string xml = null;
			if (this.GameSaveSessionDescriptor != null)
			{
				StringBuilder builder = new StringBuilder();
				// The XML declaration is left out; only the session element is sent.
				using (XmlWriter xmlWriter = XmlWriter.Create(builder, new XmlWriterSettings { OmitXmlDeclaration = true }))
				{
					this.GameSaveSessionDescriptor.WriteOuterXml(xmlWriter);
				}

				// ToString comes after the using block, because disposing the writer flushes the
				// last of the XML into the builder.
				xml = builder.ToString();
			}

			writer.Write(xml != null);
			if (xml != null)
			{
				writer.Write(xml);
			}
		}

		protected override void Read(BinaryReader reader)
		{
			// Reset first, so a reused message never keeps an earlier session when the flag is
			// false.
			this.GameSaveSessionDescriptor = null;
			if (!reader.ReadBoolean())
			{
				return;
			}

			using (XmlReader xmlReader = XmlReader.Create(new StringReader(reader.ReadString())))
			{
				// Positions the reader on the session element before ReadXml.
				xmlReader.MoveToContent();
				Session session = new Session();
				session.ReadXml(xmlReader);
				this.GameSaveSessionDescriptor = session;
			}
		}
	}

	#endregion

	#endregion
}
