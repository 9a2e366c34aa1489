// Stands in for the Steam matchmaking interface: lobbies live in memory in the process that created
// them, with their data and game server; another process asks that one over the Loopback link for a
// lobby's data (and keeps a copy) and pings its game server. Lobby creation, lobby lists and lobby data
// requests answer through callbacks.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Steamworks
{
	public class SteamMatchMaking
	{
		private readonly Dictionary<ulong, Lobby> lobbies = new Dictionary<ulong, Lobby>();
		private readonly List<SteamID> lobbyList = new List<SteamID>();
		private uint lastLobbyAccount;

		internal SteamMatchMaking()
		{
		}

		public enum ELobbyType
		{
			k_ELobbyTypeFriendsOnly,
			k_ELobbyTypePublic,
		}

		public enum ELobbyDistanceFilter
		{
			Worldwide,
		}

		public enum EMatchMakingServerResponse
		{
		}

		public ulong CreateLobby(ELobbyType lobbyType, int maxMembers)
		{
			SteamID steamIDLobby = new SteamID(++this.lastLobbyAccount, SteamID.TypeChat);
			this.lobbies.Add((ulong)steamIDLobby, new Lobby { Type = lobbyType, GameServer = new SteamID(0UL) });
			ulong call = SteamAPI_CallbackDelegate.NextCall();
			SteamAPI_CallbackDelegate.Post(new LobbyCreated { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = (ulong)steamIDLobby }, false, call);
			return call;
		}

		/// <summary>The local user is a lobby's only member, so leaving it closes it.</summary>
		public void LeaveLobby(SteamID steamIDLobby)
		{
			this.lobbies.Remove((ulong)steamIDLobby);
		}

		public bool SetLobbyType(SteamID steamIDLobby, ELobbyType lobbyType)
		{
			Lobby lobby;
			if (!this.lobbies.TryGetValue((ulong)steamIDLobby, out lobby))
			{
				return false;
			}

			lobby.Type = lobbyType;
			return true;
		}

		public bool SetLobbyData(SteamID steamIDLobby, string key, string value)
		{
			Lobby lobby;
			if (!this.lobbies.TryGetValue((ulong)steamIDLobby, out lobby))
			{
				return false;
			}

			lobby.Data[key] = value;
			return true;
		}

		public string GetLobbyData(SteamID steamIDLobby, string key)
		{
			Lobby lobby;
			string value;
			if (this.lobbies.TryGetValue((ulong)steamIDLobby, out lobby) && lobby.Data.TryGetValue(key, out value))
			{
				return value;
			}

			return string.Empty;
		}

		public void SetLobbyGameServer(SteamID steamIDLobby, uint ip, ushort port, SteamID steamIDGameServer)
		{
			Lobby lobby;
			if (this.lobbies.TryGetValue((ulong)steamIDLobby, out lobby))
			{
				lobby.IP = ip;
				lobby.Port = port;
				lobby.GameServer = steamIDGameServer;
			}
		}

		public bool GetLobbyGameServer(SteamID steamIDLobby, out uint ip, out ushort port, out SteamID steamIDGameServer)
		{
			Lobby lobby;
			if (!this.lobbies.TryGetValue((ulong)steamIDLobby, out lobby))
			{
				ip = 0;
				port = 0;
				steamIDGameServer = new SteamID(0UL);
				return false;
			}

			ip = lobby.IP;
			port = lobby.Port;
			steamIDGameServer = lobby.GameServer;
			return lobby.GameServer.IsValid;
		}

		/// <summary>
		/// Raises LobbyDataUpdate for the lobby, successful when the lobby exists here or in the process
		/// asked (which answers later).
		/// </summary>
		public bool RequestLobbyData(SteamID steamIDLobby)
		{
			Lobby lobby;
			if ((this.lobbies.TryGetValue((ulong)steamIDLobby, out lobby) && !lobby.Remote) || !Loopback.Send(Loopback.LobbyRequest, (ulong)SteamAPI.SteamUser.SteamID, (ulong)steamIDLobby, new byte[0]))
			{
				SteamAPI_CallbackDelegate.Post(new LobbyDataUpdate { m_ulSteamIDLobby = (ulong)steamIDLobby, m_bSuccess = (byte)(lobby != null && !lobby.Remote ? 1 : 0) }, false);
			}

			return true;
		}

		/// <summary>A lobby's game server and data, as another process asks for them; empty if there is no such lobby.</summary>
		internal byte[] Describe(ulong steamIDLobby)
		{
			Lobby lobby;
			if (!this.lobbies.TryGetValue(steamIDLobby, out lobby))
			{
				return new byte[0];
			}

			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write((int)lobby.Type);
			writer.Write(lobby.IP);
			writer.Write(lobby.Port);
			writer.Write((ulong)lobby.GameServer);
			writer.Write(lobby.Data.Count);
			foreach (KeyValuePair<string, string> data in lobby.Data)
			{
				writer.Write(data.Key);
				writer.Write(data.Value);
			}

			return stream.ToArray();
		}

		/// <summary>Keeps the copy of another process's lobby that Describe gave, and raises LobbyDataUpdate.</summary>
		internal void Remember(ulong steamIDLobby, byte[] description)
		{
			if (description.Length != 0)
			{
				BinaryReader reader = new BinaryReader(new MemoryStream(description));
				Lobby lobby = new Lobby { Remote = true, Type = (ELobbyType)reader.ReadInt32(), IP = reader.ReadUInt32(), Port = reader.ReadUInt16(), GameServer = new SteamID(reader.ReadUInt64()) };
				for (int count = reader.ReadInt32(); count > 0; count--)
				{
					lobby.Data[reader.ReadString()] = reader.ReadString();
				}

				this.lobbies[steamIDLobby] = lobby;
			}

			SteamAPI_CallbackDelegate.Post(new LobbyDataUpdate { m_ulSteamIDLobby = steamIDLobby, m_bSuccess = (byte)(description.Length != 0 ? 1 : 0) }, false);
		}

		public void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter filter)
		{
		}

		/// <summary>Lists the public lobbies; GetLobbyByIndex reads the list once the result is delivered.</summary>
		public ulong RequestLobbyList()
		{
			this.lobbyList.Clear();
			foreach (KeyValuePair<ulong, Lobby> lobby in this.lobbies)
			{
				if (lobby.Value.Type == ELobbyType.k_ELobbyTypePublic)
				{
					this.lobbyList.Add(new SteamID(lobby.Key));
				}
			}

			ulong call = SteamAPI_CallbackDelegate.NextCall();
			SteamAPI_CallbackDelegate.Post(new RequestLobbyList { m_nLobbiesMatching = (uint)this.lobbyList.Count }, false, call);
			return call;
		}

		public SteamID GetLobbyByIndex(int index)
		{
			return (index >= 0 && index < this.lobbyList.Count) ? this.lobbyList[index] : new SteamID(0UL);
		}

		public class ServerInfo
		{
			public ulong m_steamID;
			public NetworkAddress m_NetAdr;
			public string m_szServerName;
		}

		/// <summary>
		/// Pings a game server by address and query port: the one hosted in this process, else (at 127.0.0.1
		/// only) the one the Loopback link reaches, which answers within a few seconds or not at all.
		/// </summary>
		public class PingResponse
		{
			public PingResponse()
			{
				this.SteamIDRemote = new SteamID(0UL);
			}

			public SteamID SteamIDRemote { get; private set; }

			public IEnumerator Ping(uint ip, ushort port)
			{
				SteamGameServer gameServer = SteamAPI.SteamGameServer;
				if (gameServer != null && gameServer.QueryPort == port)
				{
					this.SteamIDRemote = gameServer.SteamID;
					yield break;
				}

				Loopback.PingAnswer = null;
				if (ip != SteamNetworking.LocalIP || !Loopback.Send(Loopback.PingRequest, (ulong)SteamAPI.SteamUser.SteamID, 0, System.BitConverter.GetBytes(port)))
				{
					yield break;
				}

				Stopwatch clock = Stopwatch.StartNew();
				while (Loopback.PingAnswer == null && clock.Elapsed.TotalSeconds < 5)
				{
					yield return null;
					Loopback.Pump();
				}

				this.SteamIDRemote = new SteamID(Loopback.PingAnswer ?? 0UL);
			}
		}

		public class ServerBrowser : System.IDisposable
		{
			public void Dispose()
			{
			}
		}

		private class Lobby
		{
			public bool Remote;
			public ELobbyType Type;
			public uint IP;
			public ushort Port;
			public SteamID GameServer;
			public Dictionary<string, string> Data = new Dictionary<string, string>();
		}
	}
}
