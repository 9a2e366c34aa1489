// Stands in for the Steam network between processes of the game on this machine, over 127.0.0.1 only.
// The process that hosts a game server listens on the port named by the environment variable
// STEAMWORKS_PORT (default 27015, the game port that "+connect 127.0.0.1:<port>" names); another
// process connects there when it first sends to a SteamID it does not hold, or asks for a lobby's data
// or pings the game server. A frame is a 32-bit length, then its kind, the sender's and addressee's
// SteamIDs and the bytes. Each side sends to the connection an addressee was last heard from (a client,
// to the host). Frames are read on background threads and handled on the game's thread by Pump, which
// the callbacks and packet polls call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Steamworks
{
	internal static class Loopback
	{
		internal const byte Packet = 0, LobbyRequest = 1, LobbyReply = 2, PingRequest = 3, PingReply = 4, Closed = 5;

		private static readonly ConcurrentQueue<Frame> received = new ConcurrentQueue<Frame>();
		private static readonly Dictionary<ulong, Link> routes = new Dictionary<ulong, Link>();
		private static readonly List<Link> accepted = new List<Link>();
		private static TcpListener listener;
		private static Link host;

		internal static ushort Port
		{
			get
			{
				string port = Environment.GetEnvironmentVariable("STEAMWORKS_PORT");
				return string.IsNullOrEmpty(port) ? (ushort)27015 : ushort.Parse(port);
			}
		}

		/// <summary>The game server id the last ping was answered with, null while unanswered.</summary>
		internal static ulong? PingAnswer { get; set; }

		internal static bool Listen()
		{
			try
			{
				listener = new TcpListener(IPAddress.Loopback, Port);
				listener.Start();
			}
			catch (SocketException)
			{
				listener = null;
				return false;
			}

			TcpListener current = listener;
			Thread thread = new Thread(delegate()
			{
				try
				{
					while (true)
					{
						Link link = new Link(current.AcceptTcpClient());
						lock (accepted)
						{
							accepted.Add(link);
						}
					}
				}
				catch (Exception)
				{
				}
			});
			thread.IsBackground = true;
			thread.Start();
			return true;
		}

		internal static void Stop()
		{
			if (listener != null)
			{
				listener.Stop();
				listener = null;
				lock (accepted)
				{
					accepted.ForEach(link => link.Close());
					accepted.Clear();
				}
			}
		}

		/// <summary>Sends a frame where the addressee was last heard from, else to the host; false when there is no way.</summary>
		internal static bool Send(byte kind, ulong from, ulong to, byte[] bytes)
		{
			Link link;
			if (!routes.TryGetValue(to, out link))
			{
				if (host == null && listener == null)
				{
					try
					{
						TcpClient client = new TcpClient();
						client.Connect(IPAddress.Loopback, Port);
						host = new Link(client);
					}
					catch (SocketException)
					{
					}
				}

				link = host;
			}

			return link != null && link.Write(kind, from, to, bytes);
		}

		internal static void Pump()
		{
			Frame frame;
			while (received.TryDequeue(out frame))
			{
				if (frame.From != 0)
				{
					routes[frame.From] = frame.Link;
				}

				switch (frame.Kind)
				{
					case Packet:
						SteamNetworking.Deliver(frame.From, frame.To, frame.Bytes);
						break;
					case LobbyRequest:
						frame.Link.Write(LobbyReply, 0, frame.To, SteamAPI.SteamMatchMaking.Describe(frame.To));
						break;
					case LobbyReply:
						SteamAPI.SteamMatchMaking.Remember(frame.To, frame.Bytes);
						break;
					case PingRequest:
						SteamGameServer gameServer = SteamAPI.SteamGameServer;
						bool answers = gameServer != null && gameServer.QueryPort == BitConverter.ToUInt16(frame.Bytes, 0);
						frame.Link.Write(PingReply, answers ? (ulong)gameServer.SteamID : 0, frame.From, new byte[0]);
						break;
					case PingReply:
						PingAnswer = frame.From;
						break;
					case Closed:
						if (frame.Link == host)
						{
							host = null;
						}

						foreach (KeyValuePair<ulong, Link> route in new List<KeyValuePair<ulong, Link>>(routes))
						{
							if (route.Value == frame.Link)
							{
								routes.Remove(route.Key);
								SteamNetworking.Lost(route.Key);
							}
						}

						break;
				}
			}
		}

		private struct Frame
		{
			public Link Link;
			public byte Kind;
			public ulong From;
			public ulong To;
			public byte[] Bytes;
		}

		private class Link
		{
			private readonly TcpClient client;
			private readonly Stream stream;

			public Link(TcpClient client)
			{
				this.client = client;
				this.client.NoDelay = true;
				this.stream = client.GetStream();
				Thread thread = new Thread(this.Read);
				thread.IsBackground = true;
				thread.Start();
			}

			public bool Write(byte kind, ulong from, ulong to, byte[] bytes)
			{
				MemoryStream frame = new MemoryStream();
				BinaryWriter writer = new BinaryWriter(frame);
				writer.Write(17 + bytes.Length);
				writer.Write(kind);
				writer.Write(from);
				writer.Write(to);
				writer.Write(bytes);
				try
				{
					this.stream.Write(frame.GetBuffer(), 0, (int)frame.Length);
					return true;
				}
				catch (Exception)
				{
					return false;
				}
			}

			public void Close()
			{
				this.client.Close();
			}

			private void Read()
			{
				BinaryReader reader = new BinaryReader(this.stream);
				try
				{
					while (true)
					{
						int length = reader.ReadInt32();
						received.Enqueue(new Frame { Link = this, Kind = reader.ReadByte(), From = reader.ReadUInt64(), To = reader.ReadUInt64(), Bytes = reader.ReadBytes(length - 17) });
					}
				}
				catch (Exception)
				{
					received.Enqueue(new Frame { Link = this, Kind = Closed });
				}
			}
		}
	}
}
