using System;
using System.Xml;
using UnityEngine;

public class StarSystemSnapShot
{
    private IGameService gameService;
    private StarSystem starSystem;

    /// <summary>
    /// Creates a snapshot of a star system that has not been refreshed yet
    /// </summary>
    public StarSystemSnapShot(int index, StarSystem starSystem)
    {
        this.starSystem = starSystem;
        // Int32.MinValue marks a snapshot that has never been refreshed, so any real turn number
        // compares as newer.
        this.Date = Int32.MinValue;
        // The owner is read at construction, so it can already be current while Date still says
        // the snapshot was never refreshed.
        this.StarSystemOwner = starSystem.Empire;
        this.Index = index;
        
        // Store the game service for being able to extract the current date
        gameService = _Services.GetService<IGameService>();
    }

    /// <summary>
    /// Turn at which the snapshot was taken
    /// </summary>
    public int Date { get; private set; }


    /// <summary>
    /// Index of the star system
    /// </summary>
    public int Index { get; private set; }

    /// <summary>
    /// Owner of the star system
    /// </summary>
    public Empire StarSystemOwner { get; private set; }

    /// <summary>
    /// Refresh the current snapshot to create a normal snapshot with the current date and the empire which owns the system
    /// </summary>
    public void Refresh()
    {
        // Update date
        Date = gameService.GameInfo.Turn;

        // Update owner
        StarSystemOwner = starSystem.Empire;
    }

    /// <summary>
    /// A null or empty elementName falls back to "Snapshot".
    /// </summary>
    public void WriteOuterXml(XmlWriter writer, string elementName = null)
    {
        Diagnostics.Assert(writer != null);

        // Write snap shot element itself
        writer.WriteStartElement(string.IsNullOrEmpty(elementName) == false ? elementName : "Snapshot");
        WriteXml(writer);
        writer.WriteEndElement();
    }

    /// <summary>
    /// Only Date and Index are written. The owner is not saved, so after ReadXml it keeps the value
    /// set in the constructor.
    /// </summary>
    public void WriteXml(XmlWriter writer)
    {
        Diagnostics.Assert(writer != null);

        // Store current date
        writer.WriteAttributeString("Date", Date.ToString());

        // Store star system index
        writer.WriteAttributeString("Index", Index.ToString());

    }

    /// <summary>
    /// The reader must be positioned on the snapshot element. Int32.Parse throws if an attribute is
    /// missing or is not an integer. Skip then moves past the whole element.
    /// </summary>
    public void ReadXml(XmlReader reader)
    {
        Diagnostics.Assert(reader != null);

        // Read date
        this.Date = Int32.Parse(reader.GetAttribute("Date"));

        // Read index
        this.Index = Int32.Parse(reader.GetAttribute("Index"));
        
        // Skip the element
        reader.Skip();
    }

    public class FleetSnapShot
    {
        public FleetSnapShot()
        {
        }

        /// <summary>
        /// Owner of the fleet
        /// </summary>
        public Empire Owner { get; set; }

        /// <summary>
        /// Estimated military power of the fleet
        /// </summary>
        public float MilitaryPowerEstimated { get; set; }

        public int[] ShipCounts { get; set; }
    }
}
