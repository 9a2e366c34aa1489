using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

/// <summary>
/// A set of tag names kept in the order they were added. A tag is present at most once; adding it
/// again does nothing. The text form joins the tags with a separator (',' unless one is given),
/// and parsing drops empty entries.
/// </summary>
[Serializable]
public class Tags
{
	#region Fields

	public const char DefaultSeparator = ',';

	private List<string> tags = new List<string>();

	#endregion

	#region Constructors

	public Tags()
	{
	}

	public Tags(string tags) : this(tags, Tags.DefaultSeparator)
	{
	}

	public Tags(string tags, char separator)
	{
		this.Parse(tags, separator);
	}

	#endregion

	#region Properties

	public bool IsNullOrEmpty
	{
		get
		{
			return this.tags.Count == 0;
		}
	}

	#endregion

	#region Methods

	public void AddTag(string tag)
	{
		if (string.IsNullOrEmpty(tag) || this.tags.Contains(tag))
		{
			return;
		}

		this.tags.Add(tag);
	}

	public void AddTag(Tags other)
	{
		if (other == null)
		{
			return;
		}

		for (int index = 0; index < other.tags.Count; index++)
		{
			this.AddTag(other.tags[index]);
		}
	}

	public void Clear()
	{
		this.tags.Clear();
	}

	public bool Contains(string tag)
	{
		return tag != null && this.tags.Contains(tag);
	}

	/// <summary>
	/// Whether every tag of the other set is here.
	/// </summary>
	public bool Contains(Tags other)
	{
		return other != null && other.tags.TrueForAll(this.tags.Contains);
	}

	public void RemoveTag(string tag)
	{
		if (tag != null)
		{
			this.tags.Remove(tag);
		}
	}

	/// <summary>
	/// Two tag sets are equal when they hold the same tags, in any order.
	/// </summary>
	public override bool Equals(object obj)
	{
		Tags other = obj as Tags;
		if (other == null || other.tags.Count != this.tags.Count)
		{
			return false;
		}

		for (int index = 0; index < this.tags.Count; index++)
		{
			if (!other.tags.Contains(this.tags[index]))
			{
				return false;
			}
		}

		return true;
	}

	public override int GetHashCode()
	{
		int hash = 0;
		for (int index = 0; index < this.tags.Count; index++)
		{
			hash ^= this.tags[index].GetHashCode();
		}

		return hash;
	}

	public override string ToString()
	{
		return this.ToString(Tags.DefaultSeparator.ToString());
	}

	public string ToString(string separator)
	{
		return string.Join(separator, this.tags);
	}

	/// <summary>
	/// Reads the text of the current element (as written by WriteXml) and moves past its end tag.
	/// </summary>
	public void ReadXml(XmlReader reader)
	{
		this.Clear();
		this.Parse(reader.ReadElementContentAsString(), Tags.DefaultSeparator);
	}

	/// <summary>
	/// Writes the tags as the text of the element the caller has opened.
	/// </summary>
	public void WriteXml(XmlWriter writer)
	{
		writer.WriteString(this.ToString());
	}

	private void Parse(string text, char separator)
	{
		if (string.IsNullOrEmpty(text))
		{
			return;
		}

		string[] tokens = text.Split(separator);
		for (int index = 0; index < tokens.Length; index++)
		{
			this.AddTag(tokens[index].Trim());
		}
	}

	#endregion
}
