using System;
using System.Globalization;
using System.Reflection;
using System.Xml;

/// <summary>
/// The settings of a game chosen before it starts (battles, events, pirates, galaxy seed). Each is a
/// game option: the setup screen lists them, the player's last choices are kept in the registry,
/// and the game saves them with itself.
/// </summary>
public class GameSettings
{
	#region Constants

	/// <summary>
	/// Each option's key is this path plus the property name, e.g.
	/// "/Options/GameSettings/ManualBattles". Renaming a property loses its saved choice and its
	/// attribute in saved games.
	/// </summary>
	public const string RegistryPath = "/Options/GameSettings/";

	#endregion

	#region Constructors

	/// <summary>
	/// Starts from the defaults, then from the choices the player saved last.
	/// </summary>
	public GameSettings()
	{
		// Reset comes first so that an option with no saved value falls back to its attribute
		// default.
		this.Reset();
		this.Load();
	}

	#endregion

	#region Properties

	[GameOptionToggle("GameSettingsManualBattles", Default = true, Priority = 0)]
	public bool ManualBattles { get; set; }

	[GameOptionToggle("GameSettingsBattleTimerInSinglePlayer", Default = false, Priority = 1)]
	public bool BattleTimerInSinglePlayer { get; set; }

	[GameOptionToggle("GameSettingsBattleTimerInMulti", Default = true, Priority = 2)]
	public bool BattleTimerInMulti { get; set; }

	[GameOptionToggle("GameSettingsRandomEvents", Default = true, Priority = 3)]
	public bool RandomEvents { get; set; }

	[GameOptionToggle("GameSettingsGalaxyFXEvents", Default = true, Priority = 4)]
	public bool GalaxyFXEvents { get; set; }

	[GameOptionToggle("GameSettingsDisplayExplorationEvents", Default = true, Priority = 5)]
	public bool DisplayExplorationEvents { get; set; }

	[GameOptionDroplist("GameSettingsExplorationGalaxyPercent", "ExplorationGalaxyPercentNoRewards,ExplorationGalaxyPercentFew,ExplorationGalaxyPercentAverage,ExplorationGalaxyPercentMany,ExplorationGalaxyPercentFull", Default = "ExplorationGalaxyPercentAverage", Priority = 6)]
	public string ExplorationGalaxyPercent { get; set; }

	[GameOptionDroplist("GameSettingsPiratesDifficulty", "PiratesDifficultyNoPirates,PiratesDifficultyNormal", Default = "PiratesDifficultyNormal", Priority = 7)]
	public string PiratesDifficulty { get; set; }

	[GameOptionToggle("GameSettingsUseGalaxySeedForEvents", Default = false, Priority = 8)]
	public bool UseGalaxySeedForEvents { get; set; }

	[GameOptionToggle("GameSettingsRandomGalaxyGenerationSeed", Default = true, Priority = 9)]
	public bool RandomGalaxyGenerationSeed { get; set; }

	[GameOptionTextfield("GameSettingsGalaxyGenerationSeed", Default = 0u, MaxLength = 10, ValidChars = "0123456789", Priority = 10)]
	public uint GalaxyGenerationSeed { get; set; }

	#endregion

	#region Methods

	public void Copy(GameSettings other)
	{
		Diagnostics.Assert(other != null);
		foreach (PropertyInfo property in this.GetOptionProperties())
		{
			// Each property is looked up by name on the other object's own type; one it lacks is
			// skipped and keeps its value here.
			PropertyInfo otherProperty = other.GetType().GetProperty(property.Name);
			if (otherProperty != null)
			{
				property.SetValue(this, otherProperty.GetValue(other, null), null);
			}
		}
	}

	/// <summary>
	/// Sets the option of that name; a name that no option has is logged and left.
	/// </summary>
	public void SetValue<T>(string name, T value)
	{
		// Any public property can be set, not only options. The value is not converted, so T must
		// fit the property's type.
		PropertyInfo property = this.GetType().GetProperty(name);
		if (property == null || !property.CanWrite)
		{
			Diagnostics.LogWarning("[GameSettings] SetValue: no setting named '" + name + "'.");
			return;
		}

		property.SetValue(this, value, null);
	}

	public void Reset()
	{
		foreach (PropertyInfo property in this.GetOptionProperties())
		{
			GameOptionAttribute attribute = GameSettings.GetAttribute(property);
			// An option with no Default keeps its current value.
			if (attribute.Default != null)
			{
				// The default is converted to the property's type with the invariant culture, e.g.
				// 0u stays a uint.
				property.SetValue(this, Convert.ChangeType(attribute.Default, property.PropertyType, CultureInfo.InvariantCulture), null);
			}
		}
	}

	/// <summary>
	/// Keeps the player's choices for the next game.
	/// </summary>
	public void Save()
	{
		Registry registry = GameSettings.GetRegistry();
		if (registry == null)
		{
			return;
		}

		foreach (PropertyInfo property in this.GetOptionProperties())
		{
			// The invariant culture keeps the text the same in any locale, so SetFromString reads
			// it back.
			registry.SetValue(GameSettings.RegistryPath + property.Name, Convert.ToString(property.GetValue(this, null), CultureInfo.InvariantCulture));
		}
	}

	public void WriteOuterXml(XmlWriter writer)
	{
		writer.WriteStartElement("GameSettings");
		foreach (PropertyInfo property in this.GetOptionProperties())
		{
			// Every option becomes one attribute of a single GameSettings element.
			writer.WriteAttributeString(property.Name, Convert.ToString(property.GetValue(this, null), CultureInfo.InvariantCulture));
		}

		writer.WriteEndElement();
	}

	/// <summary>
	/// A setting the file does not have keeps its current value.
	/// </summary>
	public void ReadXml(XmlReader reader)
	{
		foreach (PropertyInfo property in this.GetOptionProperties())
		{
			// Reads the attributes of the element the reader is on.
			string value = reader.GetAttribute(property.Name);
			if (value != null)
			{
				this.SetFromString(property, value);
			}
		}

		// Skip moves past the whole element, so the caller's reader carries on after it.
		reader.Skip();
	}

	private static Registry GetRegistry()
	{
		IModificationService modificationService = _Services.GetService<IModificationService>();
		// Without the modification service, Save and Load do nothing.
		return (modificationService != null) ? modificationService.Registry : null;
	}

	private static GameOptionAttribute GetAttribute(PropertyInfo property)
	{
		// The lookup also matches subclasses of GameOptionAttribute, on this property or an
		// inherited one.
		return Attribute.GetCustomAttribute(property, typeof(GameOptionAttribute), true) as GameOptionAttribute;
	}

	private void Load()
	{
		Registry registry = GameSettings.GetRegistry();
		if (registry == null)
		{
			return;
		}

		foreach (PropertyInfo property in this.GetOptionProperties())
		{
			string value = registry.GetValue<string>(GameSettings.RegistryPath + property.Name, null);
			// An empty saved value counts as absent.
			if (!string.IsNullOrEmpty(value))
			{
				this.SetFromString(property, value);
			}
		}
	}

	private void SetFromString(PropertyInfo property, string value)
	{
		// Only a FormatException is caught and logged. Any other conversion failure, such as a
		// number above uint.MaxValue, reaches the caller.
		try
		{
			property.SetValue(this, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture), null);
		}
		catch (FormatException)
		{
			Diagnostics.LogWarning("[GameSettings] the value '" + value + "' does not fit the setting '" + property.Name + "'.");
		}
	}

	private PropertyInfo[] GetOptionProperties()
	{
		// Only public instance properties carrying an option attribute count as options.
		return Array.FindAll(this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public), property => GameSettings.GetAttribute(property) != null);
	}

	#endregion
}
