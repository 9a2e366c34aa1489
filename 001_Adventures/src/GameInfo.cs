/*
 * Holds a game's setup and progress, namely difficulty, speed, in-game time, turn, galaxy
 * configuration and generation, and settings, and saves or restores them as XML. The constructor
 * fills defaults, taking difficulty and speed names from the first datatable factor marked Default
 * and choosing the settings type from the expansion flag. ReadXml accepts child elements in any
 * order through a name switch, while WriteXml emits them in a fixed order. GalaxyGeneration is
 * kept as raw XML text and copied into and out of the Galaxy element unchanged. NotifyChange
 * forwards changes to PropertyChange subscribers.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using UnityEngine;


/// <summary>
/// Holds informations on a game.
/// </summary>
[Serializable]
public class GameInfo : IXmlSerializable
{
    public static StaticString XmlRootName           = "GameInfo";
    public static StaticString XPath                 = "//" + XmlRootName;


    public event PropertyChangeEventHandler PropertyChange;


    public GameInfo()
    {
        GalaxyConfiguration = new GalaxyConfiguration();
        Registry = new Registry();

        // ReadXml and WriteXml later go through whichever settings instance is created here.
        if (DLC.ExpansionPack.Activated)
        {
            GameSettings = new GameSettingsXp1();
        }
        else
        {
            GameSettings = new GameSettings();
        }
        // These empty names remain when a datatable is missing or has no Default entry; otherwise,
        // if the second factor is the first with Default set, its Name is used and the loop stops.
        GameDifficulty = string.Empty;
        GameSpeed = string.Empty;
        GameTime = new DateTime(3000, 1, 1);

        IDatatable<GameDifficultyFactor> datatable = _Datatables.GetDatatable<IDatatable<GameDifficultyFactor>>();
        if (datatable != null)
        {
            foreach (GameDifficultyFactor gameFactor in datatable.GetValues())
            {
                if (gameFactor.Default)
                {
                    GameDifficulty = gameFactor.Name;
                    break;
                }
            }
        }

        IDatatable<GameSpeedFactor> speedDatatable = _Datatables.GetDatatable<IDatatable<GameSpeedFactor>>();
        if (speedDatatable != null)
        {
            foreach (GameSpeedFactor gameFactor in speedDatatable.GetValues())
            {
                if (gameFactor.Default)
                {
                    GameSpeed = gameFactor.Name;
                    break;
                }
            }
        }

        Turn = 0;
    }

    /// <summary>
    /// Chains to the default constructor, so all defaults are set before the descriptor is
    /// attached.
    /// </summary>
    public GameInfo(GameSaveDescriptor gameSaveDescriptor)
        : this()
    {
        GameSaveDescriptor = gameSaveDescriptor;
    }


    public bool Started { get; set; }

    public GalaxyConfiguration GalaxyConfiguration { get; private set; }
    public string GalaxyGeneration { get; set; }

    public StaticString GameDifficulty { get; set; }

    public GameSaveDescriptor GameSaveDescriptor { get; private set; }

    public StaticString GameSpeed { get; set; }

    public GameSettings GameSettings { get; set; }

    public DateTime GameTime { get; set; }

    public Registry Registry { get; private set; }

    public int Turn { get; set; }


    #region IXmlSerializable
    public XmlSchema GetSchema()
    {
        return (null);
    }
    #endregion


	/// <summary>
	/// A null, empty or nonexistent path leaves GalaxyConfiguration unchanged, and a file with no
	/// GenerationSettings element is read to its end and ignored.
	/// </summary>
	public void LoadGalaxyConfiguration(string fileName)
	{
		if (string.IsNullOrEmpty(fileName))
			return;

		if (!File.Exists(fileName))
			return;

		// CloseInput makes closing the reader also close the FileStream, which is not held in any
		// variable.
		using (var reader = XmlReader.Create(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read), new XmlReaderSettings { CloseInput = true }))
		{
			if (   reader.ReadToFollowing("GenerationSettings")
				)
			{
				GalaxyConfiguration.ReadXml(reader);
			}

			reader.Close();
		}
	}


    public void LoadGameSaveDescriptor(GameSaveDescriptor gameSaveDescriptor)
    {
        GameSaveDescriptor = gameSaveDescriptor;
    }


    public void NotifyChange(object provider, PropertyInfo propertyInfo)
    {
        // Without both arguments and at least one subscriber the call does nothing.
        if (provider != null && propertyInfo != null && PropertyChange != null)
        {
            PropertyChange(this, provider, propertyInfo);
        }
    }


    #region IXmlSerializable
    /// <summary>
    /// Dispatches on each child element's name until the reader reaches a non-element node,
    /// normally the GameInfo end tag, which is left unconsumed; unknown elements are skipped.
    /// </summary>
    public void ReadXml(XmlReader reader)
    {
        reader.ReadStartElement(XmlRootName);
        reader.MoveToContent();

        while (reader.NodeType == XmlNodeType.Element)
        {

            switch (reader.Name)
            {
                case "Difficulty":
                    GameDifficulty = reader.ReadElementString("Difficulty");
                    break;

                case "Galaxy":
                    reader.ReadStartElement("Galaxy");
                    // The configuration is searched for first and the generator after it; if the
                    // generator comes first, the configuration search skips past it and it is not
                    // captured.
                    if (reader.Name == GalaxyConfiguration.XmlRootName || reader.ReadToNextSibling(GalaxyConfiguration.XmlRootName))
                    {
                        GalaxyConfiguration.ReadXml(reader);
                    }
                    if (reader.Name == GalaxyGenerator.XmlRootName || reader.ReadToNextSibling(GalaxyGenerator.XmlRootName))
                    {
                        // ReadOuterXml keeps the whole generator element, tags included, as a
                        // string and moves past it; WriteXml replays it unchanged.
                        GalaxyGeneration = reader.ReadOuterXml();
                    }
                    reader.ReadEndElement();
                    break;

                case "GameSettings":
                    // The reader is on the GameSettings start element here and must end up past
                    // that element for the loop to continue.
                    GameSettings.ReadXml(reader);
                    break;

                case "Speed":
                    GameSpeed = reader.ReadElementString("Speed");
                    break;

                case "Time":
                    reader.ReadStartElement("Time");
                    // Time is parsed with the invariant culture, matching WriteXml, so a save
                    // reloads under any culture.
                    GameTime = DateTime.Parse(reader.ReadString(), System.Globalization.CultureInfo.InvariantCulture);
                    reader.ReadEndElement();
                    break;

                case "Turn":
                    Turn = XmlConvert.ToInt32(reader.ReadElementString("Turn"));
                    break;

                default:
                    reader.Skip();
                    break;
            }
            // Skips whitespace and comments so the while test sees the next element or the end
            // tag.
            reader.MoveToContent();
        }
    }


    /// <summary>
    /// Any non-empty elementName replaces XmlRootName, but ReadXml accepts only XmlRootName, so
    /// only the default name reads back directly.
    /// </summary>
    public void WriteOuterXml(XmlWriter writer, string elementName = null)
    {
        Diagnostics.Assert(null != writer);

        writer.WriteStartElement(!string.IsNullOrEmpty(elementName) ? elementName : XmlRootName);
        WriteXml(writer);
        writer.WriteEndElement();
    }

    public void WriteXml(XmlWriter writer)
    {
        Diagnostics.Assert(null != writer);

        // The order Difficulty, Speed, Time, Turn, Galaxy, GameSettings is fixed here, though
        // ReadXml does not depend on it.
        writer.WriteElementString("Difficulty", GameDifficulty.ToString());
        writer.WriteElementString("Speed", GameSpeed.ToString());
        writer.WriteElementString("Time", GameTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
        writer.WriteElementString("Turn", Turn.ToString());

        writer.WriteStartElement("Galaxy");
        GalaxyConfiguration.WriteOuterXml(writer);
        // WriteNode copies the stored generator element from a reader over the string, after the
        // configuration, which is the order ReadXml looks for them in.
        XmlReader reader = XmlReader.Create(new StringReader(GalaxyGeneration));
        writer.WriteNode(reader, false);
        writer.WriteEndElement();

        GameSettings.WriteOuterXml(writer);
    }
    #endregion


    /// <summary>
    /// Sender is the GameInfo raising the event; provider and propertyInfo pass through from
    /// NotifyChange unchanged.
    /// </summary>
    public delegate void PropertyChangeEventHandler(object sender, object provider, PropertyInfo propertyInfo);
}
