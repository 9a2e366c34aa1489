// Stands in for the Steam user interface: the local user's SteamID and its authentication tickets.
using System;
using System.Collections.Generic;

namespace Steamworks
{
	public class SteamUser
	{
		private static readonly Dictionary<uint, ulong> tickets = new Dictionary<uint, ulong>();
		private static uint lastTicket;

		internal SteamUser(SteamID steamID)
		{
			this.SteamID = steamID;
		}

		public SteamID SteamID { get; private set; }

		/// <summary>Writes a ticket naming this user (its 64-bit id) and returns the ticket's handle.</summary>
		public uint GetAuthSessionTicket(ref byte[] ticket, uint maxLength, ref uint length)
		{
			byte[] bytes = BitConverter.GetBytes((ulong)this.SteamID);
			if (maxLength < bytes.Length)
			{
				length = 0;
				return 0;
			}

			Array.Copy(bytes, ticket, bytes.Length);
			length = (uint)bytes.Length;
			tickets.Add(++lastTicket, (ulong)this.SteamID);
			return lastTicket;
		}

		public void CancelAuthTicket(uint ticket)
		{
			tickets.Remove(ticket);
		}

		public void TerminateGameConnection(uint ip, ushort port)
		{
		}

		/// <summary>
		/// A ticket is valid when it names the user presenting it; the local user's must also be held (not
		/// cancelled), another process's user's tickets are held there.
		/// </summary>
		internal static bool IsTicketValid(byte[] ticket, uint length, ulong steamID)
		{
			return length >= 8 && BitConverter.ToUInt64(ticket, 0) == steamID && (tickets.ContainsValue(steamID) || steamID != (ulong)SteamAPI.SteamUser.SteamID);
		}
	}
}
