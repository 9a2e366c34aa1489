/*
 * Keeps an ordered list of personality names and turns it into one registry per name only when a
 * value is next asked for. Adding, removing or reading names just marks the list modified, and the
 * next TryGetRegistryValue reloads every registry before searching. Every getter goes through
 * TryGetRegistryValue, which falls back to the game's registry. ReadXml and WriteXml store only
 * the names, never the loaded values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

/// <summary>
/// The personalities of an empire (from its affinity and from the game's difficulty and speed)
/// and the AI values they give. Each personality is a registry file named after it; a value is
/// taken from the last personality that has it, else from the game's registry.
/// </summary>
public class PersonalityController
{
	#region Fields
	private const string PersonalitiesDirectory = "AI/Personalities/";

	private readonly List<string> personalities = new List<string>();
	private readonly List<Registry> registries = new List<Registry>();
	/// <summary>
	/// Set by any change to the names and cleared once UpdatePersonality has rebuilt the
	/// registries, so files are reread only after a change.
	/// </summary>
	private bool modified;
	#endregion

	#region Methods
	public void AddPersonality(string personality)
	{
		// A name is listed once; null and empty names are ignored.
		if (string.IsNullOrEmpty(personality) || this.personalities.Contains(personality))
		{
			return;
		}

		this.personalities.Add(personality);
		this.modified = true;
	}

	public void RemovePersonality(string personality)
	{
		// Removing a name that is not listed leaves the loaded registries as they are.
		if (this.personalities.Remove(personality))
		{
			this.modified = true;
		}
	}

	/// <summary>
	/// Reloads the registries of the personalities, in the order they were added.
	/// </summary>
	public void UpdatePersonality()
	{
		this.registries.Clear();
		for (int index = 0; index < this.personalities.Count; index++)
		{
			string path = Application.Path.PublicDirectory + PersonalityController.PersonalitiesDirectory + this.personalities[index] + ".xml";
			string modifiedPath = Application.Path.GetFullModifiedPath(path);
			// A file under the modified path takes precedence over the public one. With neither,
			// the name stays listed but adds no registry, so there can be fewer registries than
			// names.
			if (File.Exists(modifiedPath))
			{
				path = modifiedPath;
			}
			else if (!File.Exists(path))
			{
				Diagnostics.LogWarning("[PersonalityController] UpdatePersonality: no registry for the personality '" + this.personalities[index] + "'.");
				continue;
			}

			Registry registry = new Registry();
			registry.Import(path);
			this.registries.Add(registry);
		}

		this.modified = false;
	}

	public string GetRegistryValue(StaticString path)
	{
		string value;
		this.TryGetRegistryValue<string>(path, out value);
		return value;
	}

	public T GetRegistryValue<T>(StaticString path)
	{
		return this.GetRegistryValue<T>(path, default(T));
	}

	public T GetRegistryValue<T>(StaticString path, T defaultValue)
	{
		T value;
		if (this.TryGetRegistryValue<T>(path, out value))
		{
			return value;
		}

		return defaultValue;
	}

	public bool TryGetRegistryValue<T>(StaticString path, out T value)
	{
		if (this.modified)
		{
			this.UpdatePersonality();
		}

		// Searching backwards lets later registries win: with personalities A then B both setting
		// a path, B's value is returned.
		for (int index = this.registries.Count - 1; index >= 0; index--)
		{
			if (this.registries[index].TryGetValue<T>(path, out value))
			{
				return true;
			}
		}

		IGameService gameService = _Services.GetService<IGameService>();
		if (gameService != null && gameService.GameInfo != null)
		{
			return gameService.GameInfo.Registry.TryGetValue<T>(path, out value);
		}

		value = default(T);
		return false;
	}

	/// <summary>
	/// Values are separated by semicolons, as is the default.
	/// </summary>
	public T[] GetRegistryArrayValue<T>(StaticString path, string defaultValue)
	{
		string value;
		if (!this.TryGetRegistryValue<string>(path, out value))
		{
			value = defaultValue;
		}

		// For T int, "1;2;3" gives {1, 2, 3}; the default string goes through the same split and
		// conversion.
		string[] values = value.Split(';');
		T[] array = new T[values.Length];
		for (int index = 0; index < values.Length; index++)
		{
			array[index] = (T)Convert.ChangeType(values[index], typeof(T));
		}

		return array;
	}

	public void ReadXml(XmlReader reader)
	{
		this.personalities.Clear();
		reader.ReadStartElement("Personalities");
		reader.MoveToContent();
		// Elements other than Personality are skipped whole, and names pass through
		// AddPersonality.
		while (reader.NodeType == XmlNodeType.Element)
		{
			if (reader.Name == "Personality")
			{
				this.AddPersonality(reader.GetAttribute("Name"));
			}

			reader.Skip();
			reader.MoveToContent();
		}

		reader.ReadEndElement();
		// Even when no name was read, this makes the next lookup rebuild, which drops the
		// registries of the names held before.
		this.modified = true;
	}

	public void WriteXml(XmlWriter writer)
	{
		// Writes the same Personalities/Personality Name layout that ReadXml reads.
		writer.WriteStartElement("Personalities");
		for (int index = 0; index < this.personalities.Count; index++)
		{
			writer.WriteStartElement("Personality");
			writer.WriteAttributeString("Name", this.personalities[index]);
			writer.WriteEndElement();
		}

		writer.WriteEndElement();
	}
	#endregion
}
