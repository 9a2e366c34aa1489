// Stands in for the Steam identifier of a user, game server or lobby: a 64-bit value holding the
// account id (low 32 bits), instance (20 bits), account type (4 bits) and universe (8 bits).
namespace Steamworks
{
	public class SteamID
	{
		internal const int TypeIndividual = 1;
		internal const int TypeAnonGameServer = 4;
		internal const int TypeChat = 7;

		private readonly ulong steamID;

		public SteamID()
			: this(0UL)
		{
		}

		public SteamID(ulong steamID)
		{
			this.steamID = steamID;
		}

		internal SteamID(uint accountID, int accountType)
			: this((1UL << 56) | ((ulong)accountType << 52) | ((accountType == TypeIndividual ? 1UL : 0UL) << 32) | accountID)
		{
		}

		public uint AccountID
		{
			get { return (uint)(this.steamID & 0xFFFFFFFFUL); }
		}

		public uint AccountInstance
		{
			get { return (uint)((this.steamID >> 32) & 0xFFFFFUL); }
		}

		public int AccountType
		{
			get { return (int)((this.steamID >> 52) & 0xFUL); }
		}

		public int Universe
		{
			get { return (int)(this.steamID >> 56); }
		}

		public bool IsValid
		{
			get { return this.AccountType != 0 && this.Universe != 0 && (this.AccountType != TypeIndividual || this.AccountID != 0); }
		}

		public static explicit operator ulong(SteamID steamID)
		{
			return steamID.steamID;
		}

		public static bool operator ==(SteamID left, SteamID right)
		{
			if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
			{
				return ReferenceEquals(left, right);
			}

			return left.steamID == right.steamID;
		}

		public static bool operator !=(SteamID left, SteamID right)
		{
			return !(left == right);
		}

		public override bool Equals(object obj)
		{
			return this == (obj as SteamID);
		}

		public override int GetHashCode()
		{
			return this.steamID.GetHashCode();
		}

		public override string ToString()
		{
			return this.steamID.ToString("X16");
		}
	}
}
