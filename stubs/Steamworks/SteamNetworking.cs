// Stands in for the Steam P2P networking interface. Each endpoint belongs to one SteamID (the local
// user, or the game server this process hosts); a packet sent to a SteamID reaches that endpoint's
// queue in this process, or goes over the Loopback link to the process that holds it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace Steamworks
{
	public class SteamNetworking
	{
		internal const uint LocalIP = 0x7F000001;

		private static readonly Dictionary<ulong, SteamNetworking> endpoints = new Dictionary<ulong, SteamNetworking>();

		private readonly Queue<KeyValuePair<ulong, byte[]>> packets = new Queue<KeyValuePair<ulong, byte[]>>();
		private readonly HashSet<ulong> sessions = new HashSet<ulong>();
		private readonly SteamID owner;
		private readonly bool server;

		internal SteamNetworking(SteamID owner, bool server)
		{
			this.owner = owner;
			this.server = server;
			endpoints[(ulong)owner] = this;
		}

		public enum EP2PSend
		{
			k_EP2PSendUnreliable,
			k_EP2PSendUnreliableNoDelay,
			k_EP2PSendReliable,
			k_EP2PSendReliableWithBuffering,
		}

		/// <summary>The port a game server endpoint listens on, zero for a user.</summary>
		internal ushort GamePort { get; set; }

		public bool SendP2PPacket(ulong steamIDRemote, IntPtr data, uint length, EP2PSend sendType, int channel)
		{
			byte[] bytes = new byte[length];
			Marshal.Copy(data, bytes, 0, (int)length);
			SteamNetworking remote;
			if (!endpoints.TryGetValue(steamIDRemote, out remote))
			{
				if (!Loopback.Send(Loopback.Packet, (ulong)this.owner, steamIDRemote, bytes))
				{
					return false;
				}
			}
			else
			{
				remote.Receive((ulong)this.owner, bytes);
			}

			this.sessions.Add(steamIDRemote);
			return true;
		}

		public bool IsP2PPacketAvailable(ref uint length, int channel)
		{
			Loopback.Pump();
			if (this.packets.Count == 0)
			{
				return false;
			}

			length = (uint)this.packets.Peek().Value.Length;
			return true;
		}

		public bool ReadP2PPacket(ref GCHandle buffer, uint bufferLength, ref uint length, ref SteamID steamIDRemote, int channel)
		{
			if (this.packets.Count == 0 || this.packets.Peek().Value.Length > bufferLength)
			{
				return false;
			}

			KeyValuePair<ulong, byte[]> packet = this.packets.Dequeue();
			Marshal.Copy(packet.Value, 0, buffer.AddrOfPinnedObject(), packet.Value.Length);
			length = (uint)packet.Value.Length;
			steamIDRemote = new SteamID(packet.Key);
			return true;
		}

		public bool AcceptP2PSessionWithUser(ulong steamIDRemote)
		{
			this.sessions.Add(steamIDRemote);
			return true;
		}

		public bool CloseP2PSessionWithUser(ulong steamIDRemote)
		{
			return this.sessions.Remove(steamIDRemote);
		}

		public bool GetP2PSessionState(ulong steamIDRemote, ref P2PSessionState state)
		{
			SteamNetworking remote;
			if (!endpoints.TryGetValue(steamIDRemote, out remote) && !this.sessions.Contains(steamIDRemote))
			{
				return false;
			}

			state.m_nRemoteIP = LocalIP;
			state.m_nRemotePort = remote != null ? remote.GamePort : Loopback.Port;
			return true;
		}

		/// <summary>A packet from another process reaches the endpoint it is addressed to, if this process holds it.</summary>
		internal static void Deliver(ulong steamIDRemote, ulong steamIDTarget, byte[] bytes)
		{
			SteamNetworking target;
			if (endpoints.TryGetValue(steamIDTarget, out target))
			{
				target.Receive(steamIDRemote, bytes);
			}
		}

		/// <summary>The link to another process is lost: every endpoint in session with that SteamID is told.</summary>
		internal static void Lost(ulong steamIDRemote)
		{
			foreach (SteamNetworking endpoint in endpoints.Values)
			{
				if (endpoint.sessions.Remove(steamIDRemote))
				{
					SteamAPI_CallbackDelegate.Post(new P2PSessionConnectFail { m_steamIDRemote = steamIDRemote, m_eP2PSessionError = 1 }, endpoint.server);
				}
			}
		}

		internal void Close()
		{
			endpoints.Remove((ulong)this.owner);
			this.packets.Clear();
		}

		private void Receive(ulong steamIDRemote, byte[] bytes)
		{
			if (this.sessions.Add(steamIDRemote))
			{
				SteamAPI_CallbackDelegate.Post(new P2PSessionRequest { m_steamIDRemote = steamIDRemote }, this.server);
			}

			this.packets.Enqueue(new KeyValuePair<ulong, byte[]>(steamIDRemote, bytes));
		}

		/// <summary>
		/// A message sent over P2P: its packet starts with the 16-bit ID in network byte order, followed
		/// by what Write puts (and Read takes back).
		/// </summary>
		public abstract class Message
		{
			protected Message(short id)
			{
				this.ID = id;
			}

			public short ID { get; private set; }

			public virtual byte[] Pack()
			{
				using (MemoryStream stream = new MemoryStream())
				using (BinaryWriter writer = new BinaryWriter(stream))
				{
					writer.Write(IPAddress.HostToNetworkOrder(this.ID));
					this.Write(writer);
					writer.Flush();
					return stream.ToArray();
				}
			}

			public virtual void Unpack(byte[] bytes)
			{
				using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes)))
				{
					reader.ReadInt16();
					this.Read(reader);
				}
			}

			protected virtual void Write(BinaryWriter writer)
			{
			}

			protected virtual void Read(BinaryReader reader)
			{
			}
		}
	}
}
