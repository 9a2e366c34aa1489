using System;
using System.IO;
using System.Xml.Serialization;
using UnityEngine;

/// <summary>
/// A faction that a player may lead: its affinity, its traits and how it is shown. Standard
/// factions come with the game; custom ones are made by the players, saved to a file, and travel
/// to the other peers encoded as text.
/// </summary>
[Serializable, XmlRoot(ElementName = "Faction"), XmlType(TypeName = "Faction")]
public class Faction : IDatatableElement, ICloneable
{
	#region Fields

	/// <summary>
	/// The colours the players choose from; the last one is the pirates'.
	/// </summary>
	public static readonly Color[] Colors = new Color[]
	{
		new Color(0.85f, 0.15f, 0.15f),
		new Color(0.15f, 0.45f, 0.9f),
		new Color(0.2f, 0.75f, 0.25f),
		new Color(0.95f, 0.8f, 0.15f),
		new Color(0.6f, 0.25f, 0.8f),
		new Color(0.95f, 0.5f, 0.1f),
		new Color(0.2f, 0.8f, 0.85f),
		new Color(0.9f, 0.4f, 0.7f),
		new Color(0.45f, 0.45f, 0.45f),
	};

	private static XmlSerializer serializer;

	#endregion

	#region Properties

	[XmlIgnore]
	public StaticString Name { get; set; }

	[XmlAttribute("Name")]
	public string XmlSerializableName
	{
		get
		{
			return (this.Name != null) ? this.Name.ToString() : string.Empty;
		}

		set
		{
			this.Name = new StaticString(value);
		}
	}

	[XmlElement("LocalizedName")]
	public string LocalizedName { get; set; }

	[XmlElement("LocalizedDescription")]
	public string LocalizedDescription { get; set; }

	[XmlElement("Author")]
	public string Author { get; set; }

	[XmlIgnore]
	public StaticString Affinity { get; set; }

	[XmlAttribute("Affinity")]
	public string XmlSerializableAffinity
	{
		get
		{
			return (this.Affinity != null) ? this.Affinity.ToString() : string.Empty;
		}

		set
		{
			this.Affinity = new StaticString(value);
		}
	}

	[XmlIgnore]
	public StaticString AffinityMapping { get; set; }

	[XmlAttribute("AffinityMapping")]
	public string XmlSerializableAffinityMapping
	{
		get
		{
			return (this.AffinityMapping != null) ? this.AffinityMapping.ToString() : string.Empty;
		}

		set
		{
			this.AffinityMapping = new StaticString(value);
		}
	}

	[XmlIgnore]
	public string[] Traits { get; set; } = new string[0];

	/// <summary>
	/// The trait names, comma-separated.
	/// </summary>
	[XmlElement("Traits")]
	public string XmlSerializableTraits
	{
		get
		{
			return (this.Traits != null) ? string.Join(",", this.Traits) : string.Empty;
		}

		set
		{
			this.Traits = string.IsNullOrEmpty(value) ? new string[0] : value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
		}
	}

	[XmlAttribute("Standard")]
	public bool Standard { get; set; }

	[XmlAttribute("Editable")]
	public bool Editable { get; set; }

	[XmlAttribute("Hidden")]
	public bool Hidden { get; set; }

	/// <summary>
	/// The faction that stands for a random choice among the standard ones.
	/// </summary>
	[XmlAttribute("Random")]
	public bool Random { get; set; }

	[XmlIgnore]
	public bool IsValid { get; set; }

	/// <summary>
	/// The file a custom faction is saved to; empty for a faction that is not saved.
	/// </summary>
	[XmlIgnore]
	public string FileName { get; set; }

	[XmlElement("Gui")]
	public _GuiDatatableElement _GuiDatatableElement { get; set; }

	private static XmlSerializer Serializer
	{
		get
		{
			if (Faction.serializer == null)
			{
				Faction.serializer = new XmlSerializer(typeof(Faction));
			}

			return Faction.serializer;
		}
	}

	#endregion

	#region Methods

	public static string Encode(Faction faction)
	{
		if (faction == null)
		{
			return string.Empty;
		}

		using (StringWriter writer = new StringWriter())
		{
			Faction.Serializer.Serialize(writer, faction);
			return writer.ToString();
		}
	}

	/// <returns>Null when the text is not an encoded faction.</returns>
	public static Faction Decode(string encodedFaction)
	{
		if (string.IsNullOrEmpty(encodedFaction))
		{
			return null;
		}

		try
		{
			using (StringReader reader = new StringReader(encodedFaction))
			{
				Faction faction = Faction.Serializer.Deserialize(reader) as Faction;
				if (faction != null)
				{
					faction.IsValid = true;
				}

				return faction;
			}
		}
		catch (InvalidOperationException exception)
		{
			Diagnostics.LogError("[Faction] Decode: cannot decode the faction (" + exception.Message + ").");
			return null;
		}
	}

	/// <summary>
	/// The traits are copied, so that editing the clone leaves the original alone.
	/// </summary>
	public object Clone()
	{
		Faction clone = (Faction)this.MemberwiseClone();
		if (this.Traits != null)
		{
			clone.Traits = (string[])this.Traits.Clone();
		}

		return clone;
	}

	public override string ToString()
	{
		return this.XmlSerializableName;
	}

	#endregion
}
