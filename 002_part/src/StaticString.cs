using System;

/// <summary>
/// An immutable name used as a key (datatable names, tags, property names). It converts freely to
/// and from string, and two instances are equal when their text is equal. A null string converts
/// to a null StaticString.
/// </summary>
[Serializable]
public sealed class StaticString : IComparable<StaticString>
{
	#region Fields

	public static readonly StaticString Empty = new StaticString(string.Empty);

	private readonly string value;

	#endregion

	#region Constructors

	public StaticString() : this(string.Empty)
	{
	}

	public StaticString(string value)
	{
		this.value = (value != null) ? string.Intern(value) : string.Empty;
	}

	#endregion

	#region Operators

	public static implicit operator string(StaticString staticString)
	{
		return ((object)staticString != null) ? staticString.value : null;
	}

	public static implicit operator StaticString(string value)
	{
		return (value != null) ? new StaticString(value) : null;
	}

	public static bool operator ==(StaticString left, StaticString right)
	{
		if ((object)left == (object)right)
		{
			return true;
		}

		if ((object)left == null || (object)right == null)
		{
			return false;
		}

		return string.Equals(left.value, right.value, StringComparison.Ordinal);
	}

	public static bool operator !=(StaticString left, StaticString right)
	{
		return !(left == right);
	}

	#endregion

	#region Methods

	/// <summary>
	/// Ordinal order of the texts, the same on every machine; null comes first.
	/// </summary>
	public int CompareTo(StaticString other)
	{
		if ((object)other == null)
		{
			return 1;
		}

		return string.CompareOrdinal(this.value, other.value);
	}

	public override bool Equals(object obj)
	{
		StaticString other = obj as StaticString;
		if ((object)other == null && obj is string)
		{
			return string.Equals(this.value, (string)obj, StringComparison.Ordinal);
		}

		return this == other;
	}

	public override int GetHashCode()
	{
		return this.value.GetHashCode();
	}

	public override string ToString()
	{
		return this.value;
	}

	#endregion
}
