using System;

/// <summary>
/// A span of values from Min to Max; Value is a current value kept inside the owner's own rules.
/// </summary>
[Serializable]
public class Range
{
	#region Fields

	public float Min;

	public float Max;

	public float Value;

	#endregion

	#region Constructor

	public Range()
	{
	}

	public Range(float min, float max)
	{
		this.Min = min;
		this.Max = max;
	}

	#endregion

	#region Properties

	public float Length
	{
		get { return this.Max - this.Min; }
	}

	#endregion
}
