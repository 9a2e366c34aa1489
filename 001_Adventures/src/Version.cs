using System.Xml.Serialization;

/// <summary>
/// A version number major.minor.revision.serial with a display label. Two versions are equal when
/// their four numbers are; ToLong packs the numbers into one value, 16 bits each.
/// </summary>
public class Version
{
	#region Constructors
	public Version()
	{
		this.Label = string.Empty;
	}

	public Version(long value)
		: this()
	{
		// Example: 0x0001000200030004 reads as 1.2.3.4.
		this.Major = (int) ((value >> 48) & 0xFFFF);
		this.Minor = (int) ((value >> 32) & 0xFFFF);
		this.Revision = (int) ((value >> 16) & 0xFFFF);
		this.Serial = (int) (value & 0xFFFF);
	}
	#endregion

	#region Properties
	[XmlAttribute]
	public string Label { get; set; }

	[XmlAttribute]
	public int Major { get; set; }

	[XmlAttribute]
	public int Minor { get; set; }

	[XmlAttribute]
	public bool Public { get; set; }

	[XmlAttribute]
	public int Revision { get; set; }

	[XmlAttribute]
	public int Serial { get; set; }
	#endregion

	#region Operators
	public static bool operator ==(Version left, Version right)
	{
		// Two null versions are equal; a null and a non-null one are not.
		if (ReferenceEquals(left, right))
			return true;
		if (ReferenceEquals(null, left) || ReferenceEquals(null, right))
			return false;
		return left.ToLong() == right.ToLong();
	}

	public static bool operator !=(Version left, Version right)
	{
		return !(left == right);
	}
	#endregion

	#region Methods
	public override bool Equals(object obj)
	{
		return this == (obj as Version);
	}

	public override int GetHashCode()
	{
		return this.ToLong().GetHashCode();
	}

	public long ToLong()
	{
		// Each number is masked to 16 bits, so a number above 65535 wraps: 65536 packs like 0, and
		// the two versions compare equal. Label and Public take no part in equality or the hash.
		return ((long) (this.Major & 0xFFFF) << 48) | ((long) (this.Minor & 0xFFFF) << 32) | ((long) (this.Revision & 0xFFFF) << 16) | (long) (this.Serial & 0xFFFF);
	}

	public override string ToString()
	{
		return string.Format("{0}.{1}.{2}.{3}", this.Major, this.Minor, this.Revision, this.Serial);
	}
	#endregion
}
