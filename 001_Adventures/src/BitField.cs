using System;

/// <summary>
/// A set of up to 32 flags in one unsigned value, one bit per empire or per reason. A flag
/// argument may hold several bits: AnyOn asks for one of them, AllOn for all of them.
/// </summary>
public struct BitField
{
	#region Fields
	public uint Bits;
	#endregion

	#region Methods
	public bool AllOn(Flag flag)
	{
		return ((uint) flag & this.Bits) == (uint) flag;
	}

	public bool AllOn(int flag)
	{
		return this.AllOn((Flag) flag);
	}

	public bool AnyOn(Flag flag)
	{
		return 0 != ((uint) flag & this.Bits);
	}

	public bool AnyOn(int flag)
	{
		return this.AnyOn((Flag) flag);
	}

	public bool AnyOn(uint flag)
	{
		return this.AnyOn((Flag) flag);
	}

	public void ClearField()
	{
		this.Bits = 0u;
	}

	public void FillField()
	{
		this.Bits = uint.MaxValue;
	}

	public bool IsEqual(Flag flag)
	{
		return this.Bits == (uint) flag;
	}

	public void SetOff(Flag flag)
	{
		this.Bits &= ~(uint) flag;
	}

	public void SetOff(int flag)
	{
		this.SetOff((Flag) flag);
	}

	public void SetOn(Flag flag)
	{
		this.Bits |= (uint) flag;
	}

	public void SetOn(int flag)
	{
		this.SetOn((Flag) flag);
	}

	public string ToStringBinary()
	{
		return Convert.ToString(this.Bits, 2).PadLeft(32, '0');
	}

	public string ToStringHexadecimal()
	{
		return this.Bits.ToString("X8");
	}
	#endregion

	#region Nested types
	[Flags]
	public enum Flag : uint
	{
		Population = 8
	}
	#endregion
}
