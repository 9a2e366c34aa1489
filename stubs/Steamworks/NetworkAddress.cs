// Stands in for the Steam matchmaking network address (IPv4 and connection port).
namespace Steamworks
{
	public struct NetworkAddress
	{
		public uint m_unIP;
		public ushort m_usConnectionPort;

		public bool IsValid
		{
			get { return this.m_unIP != 0 && this.m_usConnectionPort != 0; }
		}

		public override string ToString()
		{
			return string.Format("{0}.{1}.{2}.{3}:{4}", this.m_unIP >> 24, (this.m_unIP >> 16) & 0xFF, (this.m_unIP >> 8) & 0xFF, this.m_unIP & 0xFF, this.m_usConnectionPort);
		}
	}
}
