using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml;

/// <summary>
/// The settings the galaxy generator makes a galaxy from (number of empires, size, shape...), one
/// value per name, as they are set up before a game and read from or written to XML.
/// </summary>
public class GalaxyConfiguration : Dictionary<string, string>
{
	#region Constants

	public const string XmlRootName = "GenerationSettings";

	#endregion

	#region Events

	/// <summary>
	/// Raised when the configuration changed as a whole (NotifyChange).
	/// </summary>
	public event CollectionChangeEventHandler Change;

	/// <summary>
	/// Raised when one value is set.
	/// </summary>
	public event PropertyChangedEventHandler PropertyChanged;

	#endregion

	#region Methods

	public T GetValue<T>(string name, T defaultValue)
	{
		string value;
		if (!this.TryGetValue(name, out value) || string.IsNullOrEmpty(value))
		{
			return defaultValue;
		}

		try
		{
			return (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}
		catch (System.FormatException)
		{
			Diagnostics.LogWarning("[GalaxyConfiguration] GetValue: the value '" + value + "' of '" + name + "' is not a " + typeof(T).Name + ".");
			return defaultValue;
		}
	}

	public void SetValue<T>(string name, T value)
	{
		this[name] = System.Convert.ToString(value, CultureInfo.InvariantCulture);
		if (this.PropertyChanged != null)
		{
			this.PropertyChanged(this, new PropertyChangedEventArgs(name));
		}
	}

	public void NotifyChange()
	{
		if (this.Change != null)
		{
			this.Change(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, this));
		}
	}

	/// <summary>
	/// Reads the child elements of the settings element, each a name and its value, in place of
	/// the current ones.
	/// </summary>
	public void ReadXml(XmlReader reader)
	{
		this.Clear();
		reader.MoveToContent();
		if (reader.IsEmptyElement)
		{
			reader.Skip();
			return;
		}

		reader.ReadStartElement();
		reader.MoveToContent();
		while (reader.NodeType == XmlNodeType.Element)
		{
			string name = reader.Name;
			this[name] = reader.ReadElementString();
			reader.MoveToContent();
		}

		reader.ReadEndElement();
	}

	public void WriteOuterXml(XmlWriter writer)
	{
		writer.WriteStartElement(GalaxyConfiguration.XmlRootName);
		foreach (KeyValuePair<string, string> pair in this)
		{
			writer.WriteElementString(pair.Key, pair.Value);
		}

		writer.WriteEndElement();
	}

	#endregion
}
