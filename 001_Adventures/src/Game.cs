/*
 * Holds a running game's turn state machine and its galaxy, rankings, victory, achievement and
 * statistics objects, and saves or restores that state as XML. The instance constructor only
 * builds and fills the state machine, so Galaxy and AchievementManager must be assigned before
 * WriteXml or ReadXml runs. WriteXml emits Empires, Galaxy and Achievements in that order, and
 * ReadXml consumes them in the same order, matching star systems by index into an already
 * populated Galaxy.StarSystems. Dispose and the finalizer both go through Dispose(bool), which
 * runs once.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using UnityEngine;


/// <summary>
/// This class represents a snapshot of the game state used for save and load operations.
/// </summary>
public class Game : IXmlSerializable, IDisposable
{
    /// <summary>
    /// Default element name for WriteOuterXml, and the name ReadXml's ReadStartElement requires;
    /// XPath prefixes it with // to match a Game element at any depth.
    /// </summary>
    public static StaticString XmlRootName   = "Game";
    public static StaticString XPath         = "//" + XmlRootName;

    /// <summary>
    /// Creates the state machine and registers all eleven states; Galaxy and the other properties
    /// stay null until the caller assigns them.
    /// </summary>
    public Game()
    {
        FSM = new FiniteStateMachine();
        FSM.RegisterState(new GameState_Begin());
        FSM.RegisterState(new GameState_BeginTurn_Pending());
        FSM.RegisterState(new GameState_BeginTurn());
        FSM.RegisterState(new GameState_BeginTurn_Sync());
        FSM.RegisterState(new GameState_Main());
        FSM.RegisterState(new GameState_FinishTurn_Open());
        FSM.RegisterState(new GameState_FinishTurn_Closed());
        FSM.RegisterState(new GameState_EndTurn_Pending());
        FSM.RegisterState(new GameState_EndTurn());
        FSM.RegisterState(new GameState_Transition());
        FSM.RegisterState(new GameState_Victory());
    }

    /// <summary>
    /// Both properties are static, so these starting values and any later assignment are shared by
    /// every Game.
    /// </summary>
    static Game()
    {
        Name = "Some Star Empire Game Name";
        Description = "Some Star Empire Game Description";
    }


    /// <summary>
    /// Passes false, so Dispose(bool) skips the managed branch and only clears FSM and sets
    /// disposed.
    /// </summary>
    ~Game()
    {
        Dispose(false);
    }


    public static string Description { get; set; }

    public static string Name { get; set; }


    /// <summary>
    /// Only the constructor sets it, and Dispose(bool) clears it.
    /// </summary>
    public FiniteStateMachine FSM { get; private set; }
    public Galaxy Galaxy { get; set; }
    public Ranking Rankings { get; set; }
    public VictoryController VictoryController { get; set; }
    public AchievementManager AchievementManager { get; set; }
    public SteamStatisticsTracker SteamStatisticsTracker { get; set; }


    /// <summary>
    /// The finalizer still runs later, but it finds disposed already set and does nothing.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
    }


    /// <summary>
    /// Visits every slot of Galaxy.Empires and calls FixAllianceStatus on its foreign-affairs
    /// department, so Galaxy and each slot are dereferenced.
    /// </summary>
    public void FixGameSaveFromSerial2ToSerial3()
    {
        for (int i = 0; i < Galaxy.Empires.Length; i++)
        {
            Galaxy.Empires[i].DepartmentOfForeignAffairs.FixAllianceStatus();
        }
    }


    /// <summary>
    /// IXmlSerializable expects null here when no schema is supplied.
    /// </summary>
    public System.Xml.Schema.XmlSchema GetSchema()
    {
        return (null);
    }


    /// <summary>
    /// Reads the children in the fixed order Empires, Galaxy, Achievements; a missing section is
    /// tolerated because ReadToNextSibling searches forward, but a section placed before an earlier
    /// one is passed over and not read.
    /// </summary>
    public void ReadXml(XmlReader reader)
    {
        // Captured before ReadStartElement consumes the element; for an empty Game element nothing
        // further is read.
        bool isEmptyElement = reader.IsEmptyElement;

        reader.ReadStartElement(XmlRootName);
        reader.MoveToContent();

        if (!isEmptyElement)
        {
            // Current Node Type: Element
            // Read Empires if they haven't been read already (by custom savegame output)
            if (reader.NodeType == XmlNodeType.Element)
            {
                // When no Empires sibling exists, ReadToNextSibling returns false and leaves the
                // reader on the parent's end tag, so the later element checks fail too.
                if (reader.Name == "Empires" || reader.ReadToNextSibling("Empires"))
                {
                    Diagnostics.Log("[Game] ReadXml: reading 'Empires'...");
                    if (!reader.IsEmptyElement)
                    {
                        reader.MoveToContent();
                        // Count sizes the array before any Empire child is read, e.g. Count="4"
                        // gives slots 0 to 3.
                        int count = XmlConvert.ToInt32(reader.GetAttribute("Count"));

                        Diagnostics.Assert(0 < count, "[Game] ReadXml: invalid 'Empires' count (" + count + ").");
                        Galaxy.Empires = new Empire[count];

                        // Each slot gets a fresh Empire bound to this Galaxy first, so a slot with
                        // no matching Empire element still holds an empty Empire when
                        // PostSerialization runs.
                        for (int empireIndex = 0; empireIndex < Galaxy.Empires.Length; empireIndex++)
                            Galaxy.Empires[empireIndex] = new Empire() { Galaxy = Galaxy };

                        reader.ReadStartElement();
                        while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Empire" || reader.ReadToNextSibling("Empire")))
                        {
                            // Index selects the slot, so an element with Index="2" fills
                            // Galaxy.Empires[2] whatever order the elements come in.
                            var index = int.Parse(reader.GetAttribute("Index"));
                            var empire = Galaxy.Empires[index];
                            empire.Index = index;

                            Diagnostics.Log("[Empire] ReadXml: reading 'Empire' [" + empire.Index + "]...");
                            // Empire.ReadXml has to move the reader past its element; otherwise
                            // the loop condition sees the same Empire again.
                            empire.ReadXml(reader);
                            Diagnostics.Assert(0 <= empire.Index && empire.Index < Galaxy.Empires.Length, "[Game] ReadXml: invalid 'Empire' index (" + empire.Index  + ").");
                        }
                        // Runs once all Empire elements are consumed, over every slot, including
                        // slots no element filled.
                        for (int i = 0; i < Galaxy.Empires.Length; i++)
                            Galaxy.Empires[i].PostSerialization();

                        // Consumes the Empires end tag, leaving the reader on the next sibling,
                        // normally Galaxy.
                        reader.ReadEndElement();
                    } // if !reader.IsEmptyElement
                }
            }

            // Current Node Type: Element
            // Read the Galaxy node (or move to it)
            if (reader.NodeType == XmlNodeType.Element)
            {
                if (reader.Name == "Galaxy" || reader.ReadToNextSibling("Galaxy"))
                {
                    Diagnostics.Log("[Game] ReadXml: reading 'Galaxy'...");
                    if (!reader.IsEmptyElement)
                    {
                        reader.MoveToContent();
                        reader.ReadStartElement();

                        // This section creates no systems; each System element's Index selects an
                        // existing Galaxy.StarSystems entry, which ReadGameInfoXml then updates.
                        while (reader.NodeType == XmlNodeType.Element && (reader.Name == "System" || reader.ReadToNextSibling("System")))
                        {
                            int index = XmlConvert.ToInt32(reader.GetAttribute("Index"));
                            Diagnostics.Assert(0 <= index && index < Galaxy.StarSystems.Length, "[Game] ReadXml: star system index (" + index + ") is out of range (" + Galaxy.StarSystems.Length + ").");

                            Galaxy.StarSystems[index].ReadGameInfoXml(reader);
                        }
                        reader.ReadEndElement();
                    }
                }
            }

            // Node Type: Element
            // Read the Achievements node (or move to it)
            if (reader.NodeType == XmlNodeType.Element)
            {
                // The reader is still on the Achievements element when handed to
                // AchievementManager.ReadXml; an empty Achievements element is not passed on.
                if (reader.Name == "Achievements" || reader.ReadToNextSibling("Achievements"))
                {
                    Diagnostics.Log("[Game] ReadXml: reading 'Achievements'...");
                    if (!reader.IsEmptyElement)
                    {
                        AchievementManager.ReadXml(reader);
                    }
                }
            }

            // Advances past the current node, normally the Game end tag, since no ReadEndElement
            // is issued for Game.
            reader.Skip();

        } // if !isEmptyElement
    }


	/// <summary>
	/// Any non-empty elementName replaces XmlRootName, but ReadXml accepts only XmlRootName, so
	/// only the default name reads back directly.
	/// </summary>
	public void WriteOuterXml(XmlWriter writer, string elementName = null)
	{
		 Diagnostics.Assert(null != writer);

		 writer.WriteStartElement(!String.IsNullOrEmpty(elementName) ? elementName : XmlRootName);
		 WriteXml(writer);
		 writer.WriteEndElement();
	}


    /// <summary>
    /// Null empire slots are skipped while Count records the full array length, e.g. three slots
    /// with slot 1 null write Count="3" and two Empire elements, and a reload recreates slot 1 as a
    /// fresh Empire.
    /// </summary>
    public void WriteXml(XmlWriter writer)
    {
        // Make sure there is a galaxy...
        Diagnostics.Assert(null != Galaxy);
        Diagnostics.Assert(null != Galaxy.Empires);

        // Write Empires
        writer.WriteStartElement("Empires");
        {
            writer.WriteAttributeString("Count", Galaxy.Empires.Length.ToString());

            foreach (var empire in Galaxy.Empires)
            {
                if (empire == null)
                    continue;

                empire.WriteOuterXml(writer);
            }
        }
        writer.WriteEndElement();


        // Write galaxy
        writer.WriteStartElement("Galaxy");
        {
            foreach (var starsystem in Galaxy.StarSystems)
            {
                // ReadXml expects these as System elements carrying an Index attribute within
                // Galaxy.StarSystems' range.
                starsystem.WriteGameInfoXml(writer);
            }
        }
        writer.WriteEndElement();


        // Write Achievements
        writer.WriteStartElement("Achievements");
        {
            AchievementManager.WriteXml(writer);
        }
        writer.WriteEndElement();
    }


    #region IDisposable implemenation
    /// <summary>
    /// The body runs only while disposed is false; with disposing true it disposes the galaxy and
    /// drops the galaxy, achievement, rankings and victory references, and both paths clear FSM.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            Diagnostics.Log(string.Format("[Game] Disposing({0})...",disposing.ToString()));
            if (disposing)
            {
                // Specific disposing stuff goes here
                Galaxy.Dispose();
                Galaxy = null;
                AchievementManager = null;
                // global:: is needed because the AchievementManager property shadows the type name
                // inside this class.
                global::AchievementManager.Instance = null;

                FSM = null;
                Rankings = null;

                VictoryController = null;
            }
            FSM = null;
            disposed = true;
        }
    }
    /// <summary>
    /// Set at the end of Dispose(bool), so repeated Dispose calls and the later finalizer do
    /// nothing.
    /// </summary>
    private bool disposed = false;
    #endregion



}
