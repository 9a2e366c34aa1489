/*
 * Saves and restores the defense agency's state as XML and connects it to the player's order
 * pipeline and to events from other departments. ReadXml walks the children of an Agency element
 * by name and rebuilds the UID counters, the fleets (indexed by orbit star system), the per-system
 * hangars of ships, and the registered and available ship designs. It then checks the registered
 * designs against the ship design datatable and recomputes military power. WriteXml emits NextUID,
 * Designs, Fleets and Hangars in that order. BeginTurn clears per-turn state on pass 0. Bind
 * registers the order processors and event handlers, and Unbind removes them.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using System.Xml;

/// <summary>
/// 
/// DepartmentOfDefense store and manage fleet, ship, encounters.
///		each turn refreshing data.
/// 
/// </summary>

public partial class DepartmentOfDefense : Agency, IXmlSerializable
{
    #region Properties
    /// <summary>
    /// Constant agency name, independent of any instance state.
    /// </summary>
    public override string Name
    {
        get
        {
            return "DepartmentOfDefense";
        }
    }
    /// <summary>
    /// Designs the empire can currently build, restored from the serials in the Available element
    /// of a save. Every entry is also written under Registered by WriteXml.
    /// </summary>
    public List<ShipDesign> AvailableShipDesigns
    {
        get;
        private set;
    }
    /// <summary>
    /// Read-only wrapper over the live fleets list, so later additions and removals show through
    /// it, but callers cannot change the list through it.
    /// </summary>
    public ReadOnlyCollection<Fleet> Fleets
    {
        get
        {
            return this.fleets.AsReadOnly();
        }
    }
    /// <summary>
    /// Returns the live dictionary rather than a copy, so callers that change it change the
    /// agency's own index of fleets by orbit star system.
    /// </summary>
    public Dictionary<int, List<Fleet>> FleetsByStarSystemIndex
    {
        get
        {
            return this.fleetsByStarSystemIndex;
        }
    }
    public int MaximumNumberOfAvailableShipDesigns
    {
        get;
        private set;
    }
    /// <summary>
    /// Every design known to the empire, including older revisions. Available designs are resolved
    /// against this list by serial when loading.
    /// </summary>
    public List<ShipDesign> RegisteredShipDesigns
    {
        get;
        private set;
    }
    /// <summary>
    /// Model number for the next new design. ReadXml and Bind both keep it strictly greater than
    /// the Model of every registered design.
    /// </summary>
    uint ShipDesignModel
    {
        get;
        set;
    }
    /// <summary>
    /// Direct access to the ship UID counter that ReadXml resets and advances whenever a saved ship
    /// has no usable UID.
    /// </summary>
    public int ShipNextUID
    {
        get
        {
            return this.shipNextUID;
        }
        set
        {
            this.shipNextUID = value;
        }
    }
    #endregion

    /// <summary>
    /// implement the reading of this class from xml format: the persistance
    /// </summary>
    public override void ReadXml(XmlReader reader)
    {
        // Only used to assert that the serialization service reports itself ready.
        bool serializationReady = true;

        ISerializationService serializationService = _Services.GetService<ISerializationService>();

        Diagnostics.Assert(null != serializationService);
        Diagnostics.Assert(serializationReady == serializationService.Ready);

        Diagnostics.Assert(null != reader);

        // Skips the XML declaration, comments and whitespace so that ReadStartElement sees the
        // Agency element itself.
        reader.MoveToContent();

        //
        // Verify root node name
        //

        // start reading the agency
        reader.ReadStartElement("Agency");

        // we always begin at zero
        this.fleetNextUID = 0;
        // Both counters start at zero, so a save without a NextUID element hands out UIDs from 0.
        this.shipNextUID = 0;

        //
        // Read the empiricial model of the agency
        //

        reader.MoveToContent();

        // Each pass handles one child element of Agency by name. Children may come in any order.
        while (reader.NodeType == XmlNodeType.Element)
        {
            // Self-closing children such as the NextUID element that WriteXml produces are handled
            // here. An empty Fleets, Hangars or Designs element is also skipped here, which leaves
            // the existing fleets, hangars or designs uncleared.
            if (reader.IsEmptyElement)
            {
                switch (reader.Name)
                {
                    case "NextUID":
                        string fleetNextUIDAttributeValue = reader.GetAttribute("FleetNextUID");
                        if (false == string.IsNullOrEmpty(fleetNextUIDAttributeValue))
                        {
                            // int.TryParse writes 0 to the field when parsing fails, so
                            // FleetNextUID="abc" resets the fleet counter to 0 instead of keeping
                            // the previous value.
                            int.TryParse(fleetNextUIDAttributeValue, out this.fleetNextUID);
                        }
                        string shipNextUIDAttributeValue = reader.GetAttribute("ShipNextUID");
                        if (false == string.IsNullOrEmpty(shipNextUIDAttributeValue))
                        {
                            int.TryParse(shipNextUIDAttributeValue, out this.shipNextUID);
                        }
                        break;
                }

                // Consumes the empty element, whatever its name, before the next sibling is
                // examined.
                reader.Skip();
                reader.MoveToContent();
                continue;
            }

            switch (reader.Name)
            {
                // read fleets
                case "Fleets":
                    {
                        // Only the fleets list is emptied here. fleetsByStarSystemIndex is only
                        // appended to below.
                        this.fleets.Clear();

                        reader.ReadStartElement();

                        reader.MoveToContent();
                        // If the current element is not a Fleet, ReadToNextSibling jumps to the
                        // next Fleet sibling. The loop ends when none remain, leaving the reader
                        // on the Fleets end tag.
                        while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Fleet" || reader.ReadToNextSibling("Fleet")))
                        {
                            // retreive the name of the fleet
                            string fleetName = reader.GetAttribute("Name");

                            // retreive the orbit
                            int orbitIndex = System.Convert.ToInt32(reader.GetAttribute("Index"));

                            // retreive the uid of the fleet
                            string uidAttributeValue = reader.GetAttribute("UID");
                            // -1 marks "no UID". A missing, empty or negative value draws a fresh
                            // UID from the counter, for example counter 5 gives uid 5 and leaves
                            // the counter at 6. Unparsable text leaves uid at 0, because TryParse
                            // writes 0 on failure.
                            int uid = -1;
                            if (false == string.IsNullOrEmpty(uidAttributeValue))
                            {
                                int.TryParse(uidAttributeValue, out uid);
                            }
                            if (uid < 0)
                            {
                                uid = this.fleetNextUID++;
                            }

                            // create the fleet with an empty ships enumeration
                            Fleet fleet = this.CreateFleetAt(orbitIndex, fleetName, string.Empty, uid);

                            // read from xml
                            fleet.ReadXml(reader);
                            // Only fleets that read back at least one ship get their properties
                            // refreshed and are indexed under their orbit's star system. Fleets
                            // without ships are left out of fleetsByStarSystemIndex.
                            if (0 < fleet.Ships.Length)
                            {
                                fleet.RefreshProperties(false);

                                if (null != fleet.Orbit)
                                {
                                    List<Fleet> orbitingFleets = null;
                                    // The list for a star system index is created on the first
                                    // fleet found orbiting it.
                                    if (false == this.fleetsByStarSystemIndex.TryGetValue(fleet.Orbit.Index, out orbitingFleets))
                                    {
                                        orbitingFleets = new List<Fleet>();
                                        this.fleetsByStarSystemIndex.Add(fleet.Orbit.Index, orbitingFleets);
                                    }
                                    orbitingFleets.Add(fleet);
                                }
                            }

                            // Moves past whitespace so the loop condition tests the next real node
                            // after the fleet has consumed its own element.
                            reader.MoveToContent();
                        }

                        // Closes the Fleets element.
                        reader.ReadEndElement();
                    }
                    break;

                // read hangars
                case "Hangars":
                    {
                        // Restored hangars replace all current ones.
                        this.hangarByStarSystemIndex.Clear();

                        reader.ReadStartElement();

                        reader.MoveToContent();
                        while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Hangar" || reader.ReadToNextSibling("Hangar")))
                        {
                            // A missing SystemIndex converts to 0. The asserts below require the
                            // index to address an existing star system, because ships are attached
                            // to that system.
                            int systemIndex = System.Convert.ToInt32(reader.GetAttribute("SystemIndex"));
                            Diagnostics.Assert(null != this.Empire);
                            Diagnostics.Assert(0 <= systemIndex && systemIndex < this.Empire.Galaxy.StarSystems.Length, "[DepartmentOfDefense] ReadXml: star system index (" + systemIndex + ") is out of range (" + this.Empire.Galaxy.StarSystems.Length + ").");
                            Diagnostics.Assert(null != this.Empire.Galaxy.StarSystems[systemIndex]);

                            //
                            // Create a list of ships attached to the star system index if it doesn't exist
                            //

                            List<Ship> ships = null;
                            // The list is created even for an empty Hangar element, so a system
                            // written with no ships still gets a key holding an empty list.
                            if (false == this.hangarByStarSystemIndex.TryGetValue(systemIndex, out ships))
                            {
                                ships = new List<Ship>();
                                this.hangarByStarSystemIndex.Add(systemIndex, ships);
                            }

                            if (reader.IsEmptyElement)
                            {
                                reader.Skip();
                            }
                            else
                            {
                                reader.ReadStartElement("Hangar");

                                reader.MoveToContent();
                                while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Ship" || reader.ReadToNextSibling("Ship")))
                                {
                                    // retreive the design of the ship
                                    string designAttributeValue = reader.GetAttribute("Design");

                                    // retreive associated ship design
                                    ShipDesign design = GetShipDesignBySerial(designAttributeValue);
                                    Ship ship;

                                    if (null != design)
                                    {
                                        // retreive the uid of the ship
                                        string uidAttributeValue = reader.GetAttribute("UID");
                                        // Same UID rule as fleets, but drawing from the ship
                                        // counter.
                                        int uid = -1;
                                        if (false == string.IsNullOrEmpty(uidAttributeValue))
                                        {
                                            int.TryParse(uidAttributeValue, out uid);
                                        }
                                        if (uid < 0)
                                        {
                                            uid = this.shipNextUID++;
                                        }

                                        // create instance of ship
                                        ship = design.CreateShip(uid);

                                        // register ship as referenced
                                        design.ReferenceCount++;
                                    }
                                    else
                                    {
                                        // If the design cannot be found, a bare ship is still
                                        // created, read and kept in the hangar, but no design
                                        // reference is counted for it.
                                        Diagnostics.LogError("[DepartmentOfDefense] ReadXml: unable to retrieve the ship design (" + designAttributeValue + ").");
                                        ship = Ship.CreatInstance();
                                    }

                                    // The star system is assigned before the ship reads its own
                                    // XML, so ship.ReadXml can already see it.
                                    ship.StarSystem = this.Empire.Galaxy.StarSystems[systemIndex];
                                    ship.ReadXml(reader);

                                    // Index is the ship's position in its hangar list in read
                                    // order. The third ship read into a system gets Index 2.
                                    ship.Index = ships.Count;
                                    ships.Add(ship);

                                    // notify creation
                                    this.Empire.SimulationObject.AddObject(ship.SimulationObject);

                                    reader.MoveToContent();
                                }
                                reader.ReadEndElement();
                            }

                            reader.MoveToContent();
                        }

                        reader.ReadEndElement();
                    }
                    break;

                // read ship designs
                case "Designs":
                    {
                        // Both design lists are rebuilt from the save, and the model counter
                        // restarts at 1 unless LastModel overrides it.
                        this.AvailableShipDesigns.Clear();
                        this.RegisteredShipDesigns.Clear();

                        // initialize with the lowest value
                        ShipDesignModel = 1u;
                        string shipDesignModelAttributeValue = reader.GetAttribute("LastModel");
                        if (false == string.IsNullOrEmpty(shipDesignModelAttributeValue))
                        {
                            // Convert.ToUInt32 throws on negative or non-numeric text.
                            ShipDesignModel = System.Convert.ToUInt32(shipDesignModelAttributeValue);
                        }

                        reader.ReadStartElement();

                        reader.MoveToContent();
                        // Self-closing children are skipped. A non-empty child is tested first as
                        // Registered and then, in the same pass, as Available, so both can be
                        // consumed in one iteration.
                        while (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.IsEmptyElement)
                            {
                                reader.Skip();
                            }
                            else
                            {
                                if (reader.Name == "Registered")
                                {
                                    reader.ReadStartElement("Registered");

                                    //
                                    // Register the ship designs
                                    //

                                    reader.MoveToContent();
                                    while (reader.NodeType == XmlNodeType.Element && (reader.Name == "ShipDesign" || reader.ReadToNextSibling("ShipDesign")))
                                    {
                                        // The service supplies the XmlSerializer for ShipDesign,
                                        // the same kind WriteXml uses to write the designs.
                                        XmlSerializer xmlSerializer = serializationService.GetXmlSerializerForType(typeof(ShipDesign));


                                        // Deserialize consumes the whole ShipDesign element. The
                                        // 'as' cast yields null for any other result, and such an
                                        // element is dropped.
                                        ShipDesign shipDesign = xmlSerializer.Deserialize(reader) as ShipDesign;

                                        if (null != shipDesign)
                                        {
                                            // The design is loaded before it is registered.
                                            shipDesign.Load();


                                            this.RegisteredShipDesigns.Add(shipDesign);

                                            // Keeps the counter above every loaded model. With
                                            // LastModel 3, a design of Model 7 raises it to 8,
                                            // while a design of Model 2 leaves it at 3.
                                            if (ShipDesignModel <= shipDesign.Model)
                                            {
                                                ShipDesignModel = shipDesign.Model + 1u;
                                            }
                                            
                                        }

                                        reader.MoveToContent();
                                    }

                                    reader.ReadEndElement();
                                }

                                if (reader.Name == "Available")
                                {
                                    //
                                    // Retrieve the number of available ship design
                                    //

                                    int shipDesignCount = 0;
                                    // A missing or invalid Count parses as 0, so the whole
                                    // Available element is skipped. Count only gates the reading:
                                    // the number of designs added is the number of Design elements
                                    // present.
                                    int.TryParse(reader.GetAttribute("Count"), out shipDesignCount);

                                    if (shipDesignCount > 0)
                                    {
                                        reader.ReadStartElement("Available");

                                        //
                                        // Read the serials of the available ship designs
                                        //

                                        // Read the serials
                                        reader.MoveToContent();
                                        while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Design" || reader.ReadToNextSibling("Design")))
                                        {
                                            // Reads the element's text and moves past its end tag.
                                            string shipDesignSerial = reader.ReadElementString("Design");

                                            if (false == string.IsNullOrEmpty(shipDesignSerial))
                                            {
                                                // retreive design with serial
                                                ShipDesign shipDesign = null;
                                                // Linear scan of the registered designs. When
                                                // several share the serial, the one with the highest
                                                // ModelRevision wins, so revisions 2 and 4 under one
                                                // serial resolve to revision 4.
                                                for (int i = 0; i < this.RegisteredShipDesigns.Count; i++)
                                                {
                                                    if (this.RegisteredShipDesigns[i].Serial == shipDesignSerial)
                                                    {
                                                        //
                                                        // The same available ship design has been loaded 
                                                        // but a inconsistency has occured during this loading:
                                                        // that happen when two revisions of a same model have the same serial.
                                                        //

                                                        if (null == shipDesign)
                                                        {
                                                            shipDesign = this.RegisteredShipDesigns[i];
                                                        }
                                                        else
                                                        {
                                                            Diagnostics.Assert(shipDesign.Model == this.RegisteredShipDesigns[i].Model);
                                                            // keep the most recent revised version of the ship design
                                                            if (shipDesign.ModelRevision < this.RegisteredShipDesigns[i].ModelRevision)
                                                            {
                                                                shipDesign = this.RegisteredShipDesigns[i];
                                                            }
                                                        }
                                                    }
                                                }

                                                Diagnostics.Assert(null != shipDesign);
                                                this.AvailableShipDesigns.Add(shipDesign);
                                            }
                                        }
                                        reader.ReadEndElement();
                                    }
                                    else
                                    {
                                        // Discards the Available element and its children when
                                        // Count is not positive.
                                        reader.Skip();
                                    }
                                }
                                // Steps over whitespace before the loop checks for the next design
                                // child.
                                reader.MoveToContent();
                            }
                        }
                        // Closes the Designs element.
                        reader.ReadEndElement();
                    }
                    break;

                // Unknown non-empty children of Agency are skipped whole.
                default:
                    reader.Skip();
                    break;
            }

            reader.MoveToContent();
        }

        //
        // Update registered & available ship designs if model has changed ...
        //

        IDatatable<ShipDesign> shipDesignsDatatable = _Datatables.GetDatatable<IDatatable<ShipDesign>>();
        // Brings the registered designs up to date with the datatable after loading, by checking
        // each datatable design that applies to this empire.
        foreach (ShipDesign model in shipDesignsDatatable.GetValues())
        {
            ShipDesign shipDesign = model;

            bool evaluate = true;
            // A design with an affinity applies only when it equals the short name of the empire's
            // Affinity descriptor. A design with no affinity always applies.
            if (false == string.IsNullOrEmpty(shipDesign.Affinity))
            {
                string affinity = this.Empire.SimulationObject.GetDescriptorShortNameFromType((StaticString)"Affinity");
                evaluate = affinity == shipDesign.Affinity;
            }

            if (true == evaluate)
            {
                // get ship designs with saved serial
                if (this.RegisteredShipDesigns.FindAll(delegate(ShipDesign d)
                {
                    // The two filters together keep only registered designs whose Name and Serial
                    // both match ordinally.
                    return string.CompareOrdinal(d.Name, shipDesign.Name) == 0;
                }).FindAll(delegate(ShipDesign d)
                {
                    return string.CompareOrdinal(d.Serial, shipDesign.Serial) == 0;
                }).Count == 0)
                {
                    // When no registered design matches, a copy of the datatable design is
                    // registered with ModelRevision one lower, so revision 3 in the datatable
                    // yields a registered copy at revision 2. ShipDesignModel is not raised here;
                    // Bind's loop covers these copies.
                    ShipDesign previousShipDesign = new ShipDesign(shipDesign);
                    previousShipDesign.ModelRevision--;
                    this.RegisteredShipDesigns.Add(previousShipDesign);
                }
            }
        }

        // compute military power
        this.ComputeMilitaryPower();

        // The reader must be on the Agency end tag at this point; ReadEndElement then consumes it.
        Diagnostics.TAssert(reader.Name == "Agency", "[DepartmentOfDefense] ReadXml: corruption.");
        reader.ReadEndElement();
    }
    
    /// <summary>
    /// implement the writing of this class to the xml format: the persistance
    /// </summary>
    public override void WriteXml(XmlWriter writer)
    {
        // Only used to assert that the serialization service is ready.
        bool serializationReady = true;

        ISerializationService serializationService = _Services.GetService<ISerializationService>();

        Diagnostics.Assert(null != serializationService);
        Diagnostics.Assert(serializationReady == serializationService.Ready);

        Diagnostics.Assert(null != writer);

        //
        // Write standard attributes
        //

        writer.WriteStartElement("NextUID");
        // Only children are written here; ReadXml expects them inside an Agency element. This
        // element is self-closing, which is why ReadXml reads NextUID in its empty-element branch.
        writer.WriteAttributeString("FleetNextUID", this.fleetNextUID.ToString());
        writer.WriteAttributeString("ShipNextUID", this.shipNextUID.ToString());
        writer.WriteEndElement();

        //
        // Write ship designs
        //

        writer.WriteStartElement("Designs");
        // LastModel lets ReadXml restore the model counter even if no written design carries a
        // higher model.
        writer.WriteAttributeString("LastModel", this.ShipDesignModel.ToString());
        writer.WriteStartElement("Registered");
        //
        // enumerate ship design from fleets and hangars to be saved
        //

        Dictionary<ShipDesign, int> designs = new Dictionary<ShipDesign, int>();
        // Collects the designs to save from ships in fleets, ships in hangars and items in
        // construction queues. The int value counts uses, but only the keys are written, so
        // registered designs that nothing references and that are not available are left out of
        // the save.
        for (int i = 0; i < this.fleets.Count; i++)
        {
            Fleet fleet = this.fleets[i];
            if (null == fleet)
            {
                continue;
            }

            for (int j = 0; j < fleet.Ships.Length; j++)
            {
                Ship ship = fleet.Ships[j];
                if (null == ship)
                {
                    continue;
                }

                // Every ship in a fleet must have a design, since the design is used as the
                // dictionary key.
                Diagnostics.Assert(null != ship.ShipDesign);

                if (false == designs.ContainsKey(ship.ShipDesign))
                {
                    designs.Add(ship.ShipDesign, 1);
                }
                else
                {
                    designs[ship.ShipDesign]++;
                }
            }
        }

        foreach (KeyValuePair<int, List<Ship>> pair in this.hangarByStarSystemIndex)
        {
            foreach (Ship ship in pair.Value)
            {
                if (null == ship)
                {
                    continue;
                }

                Diagnostics.Assert(null != ship.ShipDesign);

                if (false == designs.ContainsKey(ship.ShipDesign))
                {
                    designs.Add(ship.ShipDesign, 1);
                }
                else
                {
                    designs[ship.ShipDesign]++;
                }
            }
        }

        // Designs still queued for construction are saved too, even if no ship of theirs exists
        // yet.
        for (int i = 0; i < this.Empire.DepartmentOfIndustry.Queues.Count; i++)
        {
            ConstructionQueue constructionQueue = this.Empire.DepartmentOfIndustry.Queues.ElementAt(i);
            for (int j = 0; j < constructionQueue.Length; j++)
            {
                Construction construction = constructionQueue.PeekAt(j);
                // Only construction items whose element is a ShipDesign are counted; other
                // constructible elements are ignored.
                if (construction.ConstructibleElement is ShipDesign)
                {
                    ShipDesign shipDesign = construction.ConstructibleElement as ShipDesign;

                    if (false == designs.ContainsKey(shipDesign))
                    {
                        designs.Add(shipDesign, 1);
                    }
                    else
                    {
                        designs[shipDesign]++;
                    }
                }
            }
        }

        // make sure all available designs are saved
        foreach (ShipDesign shipDesign in this.AvailableShipDesigns)
        {
            if (false == designs.ContainsKey(shipDesign))
            {
                // Available designs are added with a count of 0 so that every serial written under
                // Available resolves against Registered on load.
                designs.Add(shipDesign, 0);
            }
        }

        //
        // Write all registered ship designs
        //

        writer.WriteAttributeString("Count", designs.Count.ToString());
        XmlSerializer xmlSerializer = serializationService.GetXmlSerializerForType(typeof(ShipDesign));
        foreach (ShipDesign shipDesign in designs.Keys)
        {
            // Each design is written as its own element through the shared serializer, matching
            // the ShipDesign elements ReadXml deserializes.
            xmlSerializer.Serialize(writer, shipDesign);
        }

        writer.WriteEndElement();

        writer.WriteStartElement("Available");
        // ReadXml reads the Design children only when this Count is greater than 0.
        writer.WriteAttributeString("Count", this.AvailableShipDesigns.Count.ToString());
        foreach (ShipDesign shipDesign in this.AvailableShipDesigns)
        {
            // Only the serial is stored. On load it is matched against the registered designs.
            writer.WriteElementString("Design", shipDesign.Serial);
        }
        writer.WriteEndElement();

        // Closes Designs, which was opened before Registered.
        writer.WriteEndElement();

        //
        // Write fleets ...
        //
        writer.WriteStartElement("Fleets");
        // Counts every entry in the list, including null ones that the loop below skips.
        writer.WriteAttributeString("Count", this.fleets.Count.ToString());

        foreach (Fleet fleet in this.fleets)
        {
            if (null == fleet)
            {
                continue;
            }

            // Each fleet writes its own element, which ReadXml reads back through Fleet.ReadXml.
            fleet.WriteOuterXml(writer);
        }
        writer.WriteEndElement();

        //
        // Write fleets in hangars ...
        //

        writer.WriteStartElement("Hangars");
        // One Hangar element per system key, including systems with an empty ship list.
        writer.WriteAttributeString("Count", this.hangarByStarSystemIndex.Count.ToString());
        foreach (KeyValuePair<int, List<Ship>> pair in this.hangarByStarSystemIndex)
        {
            writer.WriteStartElement("Hangar");
            writer.WriteAttributeString("SystemIndex", pair.Key.ToString());
            writer.WriteAttributeString("Count", pair.Value.Count.ToString());
            foreach (Ship ship in pair.Value)
            {
                if (null == ship)
                {
                    continue;
                }

                // Each ship writes its own element. ReadXml reads Ship elements back through
                // Ship.ReadXml.
                ship.WriteOuterXml(writer);
            }

            writer.WriteEndElement();
        }
        writer.WriteEndElement();
    }

    /// <summary>
    /// Per-turn work happens only on pass 0. Every pass still returns the base implementation's
    /// result.
    /// </summary>
    public override bool BeginTurn(int pass)
    {
        // An eliminated empire loses its fleets, hangar ships and sentries; any other empire only
        // refreshes each fleet's idle state.
        if (pass == 0)
        {
            // clear fleets
            if (this.Empire.IsEliminated == true)
            {
                for (int i = 0; i < this.Fleets.Count; i++)
                {
                    if (null == this.Fleets[i])
                    {
                        continue;
                    }

                    Fleet fleet = this.Fleets[i];

                    // we need to destroy the fleet else simulation couldn't evolve ...
                    this.DeleteFleet(fleet);

                    this.NotifyFleetsCollectionChanged(fleet, CollectionChangeAction.Remove);
                }

                //
                // Clear hangars
                //

                foreach (KeyValuePair<int, List<Ship>> pair in this.hangarByStarSystemIndex)
                {
                    for (int i = 0; i < pair.Value.Count; i++)
                    {
                        if (null == pair.Value[i])
                        {
                            continue;
                        }

                        // Each non-null hangar ship is destroyed before the dictionary is cleared.
                        this.DestroyShip(pair.Value[i]);
                    }
                }
                this.hangarByStarSystemIndex.Clear();

                //
                // Clear sentries
                //

                this.sentries.Clear();
            }
            else
            {
                // refresh ready state of fleet
                for (int i = 0; i < this.Fleets.Count; i++)
                {
                    if (null == this.Fleets[i])
                    {
                        continue;
                    }

                    // Recomputes whether the fleet is idle at the start of the turn.
                    this.Fleets[i].RefreshIdle();
                }
            }

            // Recorded encounters last one turn and are cleared on pass 0 whether or not the
            // empire is eliminated.
            this.recordedEncounters.Clear();
        }

        return base.BeginTurn(pass);
    }

    #region Fleets handling
    /// <summary>
    /// remove all ships at starSystemIndex and remove the index from hangarByStarSystemIndex
    /// </summary>
    /// <param name="starSystemIndex"></param>
    public void RemoveHangar(int starSystemIndex)
    {
        // A system without a hangar is ignored.
        if (!this.hangarByStarSystemIndex.ContainsKey(starSystemIndex))
            return;

        List<Ship> ships = this.hangarByStarSystemIndex[starSystemIndex];
        for (int i = 0; i < ships.Count; i++)
        {
            if (null == ships[i])
                continue;

            // Null entries are skipped; every other ship is destroyed before the key is removed.
            this.DestroyShip(ships[i]);
        }

        this.hangarByStarSystemIndex.Remove(starSystemIndex);
    }
    #endregion

    #region Agency implementation
    /// <summary>
    /// The setup runs only when base.Bind succeeds, yet the method returns true either way.
    /// </summary>
    public override bool Bind()
    {
        if (base.Bind())
        {
            Diagnostics.Assert(null != this.PlayerController);

            // Raises ShipDesignModel above every registered model again, which includes the
            // lower-revision copies added at the end of ReadXml.
            foreach (ShipDesign shipDesign in this.RegisteredShipDesigns)
            {
                if (ShipDesignModel <= shipDesign.Model)
                {
                    ShipDesignModel = shipDesign.Model + 1u;
                }

                // Each registered design gets the GUI element for its hull and the player's
                // faction.
                shipDesign.SpecificGuiDatatableElement = this.GetHullSpecificGuiElement(shipDesign.Hull, this.Empire.Player.Faction);
            }

            // grab new construction queue element available event to compute design serial if necessary
            this.Empire.DepartmentOfIndustry.AddConstructionEventHandler(typeof(ShipDesign), DepartmentOfIndustry_ShipDesignConstructionEvent);

            // Each order type is registered under its formatted name. Unbind removes the handlers
            // by the same formatted name and delegate.
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.CreateFleet), CreateFleetProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.CreateFleetFromFleet), CreateFleetFromFleetProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.CreateFleetFromHangar), CreateFleetFromHangarProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.CreateFleetFromShipDesigns), CreateFleetFromShipDesignsProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.RenameFleet), RenameFleetProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.DisbandFleet), DisbandFleetProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.TransferFromFleetToFleet), TransferFromFleetToFleetProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.TransferFromFleetToHangar), TransferFromFleetToHangarProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.TransferFromHangarToFleet), TransferFromHangarToFleetProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.MergeFleet), MergeFleetProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.DestroyShipFromFleet), DestroyShipFromFleetProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.DestroyShipFromHangar), DestroyShipFromHangarProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.RetrofitFleet), RetrofitFleetProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.StartSystemInvasion), StartSystemInvasionProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.StopSystemInvasion), StopSystemInvasionProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.StartGuard), StartGuardProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.StopGuard), StopGuardProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.StartAutoExplore), StartAutoExploreProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.StopAutoExplore), StopAutoExploreProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.StartSentry), StartSentryProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.StopSentry), StopSentryProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.ResolveEncounter), ResolveEncounterProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.ResolvedEncounter), ResolvedEncounterProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.CreateShipDesign), CreateShipDesignProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.DestroyShipDesign), DestroyShipDesignProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.ModifyPirateEmpireSimulation), ModifyPirateEmpireSimulationProcessor);

            //Planet
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.BombStarSystem), StartSysteBombProcessor);
            this.PlayerController.AddOrderProcessor(this.Format(DepartmentOfDefense.Orders.LandInvasion), StarSystemLandInvasionProcessor);

            this.Empire.DepartmentOfForeignAffairs.DiplomaticStatusChanged += new DepartmentOfForeignAffairs.DiplomaticStatusChangedEventHandler(this.DepartmentOfForeignAffairs_DiplomaticStatusChanged);

            // bind client

            bool networkReady = true;

            // The connection-state handler is attached only for a local player.
            if (this.PlayerController.Player.IsLocal)
            {
                INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
                Diagnostics.Assert(null != networkManagementService);
                Diagnostics.Assert(networkReady == networkManagementService.Ready);
                networkManagementService.ClientConnectionStateChanged += new NetworkManager.ClientConnectionStateChangedEventHandler(NetworkManagementService_ClientConnectionStateChanged);
            }

            // compute military power
            this.ComputeMilitaryPower();
        }

        return true;
    }
    public override void Unbind()
    {
        bool networkReady = true;

        INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
        Diagnostics.Assert(null != networkManagementService);
        Diagnostics.Assert(networkReady == networkManagementService.Ready);
        // The connection-state handler is detached here regardless of whether the player is local.
        networkManagementService.ClientConnectionStateChanged -= new NetworkManager.ClientConnectionStateChangedEventHandler(NetworkManagementService_ClientConnectionStateChanged);

        this.Empire.DepartmentOfForeignAffairs.DiplomaticStatusChanged -= new DepartmentOfForeignAffairs.DiplomaticStatusChangedEventHandler(this.DepartmentOfForeignAffairs_DiplomaticStatusChanged);

        // Without a player controller, no construction handler or order processors are removed.
        if (null != this.PlayerController)
        {
            this.Empire.DepartmentOfIndustry.RemoveConstructionEventHandler(typeof(ShipDesign), DepartmentOfIndustry_ShipDesignConstructionEvent);

            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.CreateFleet), CreateFleetProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.CreateFleetFromFleet), CreateFleetFromFleetProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.CreateFleetFromHangar), CreateFleetFromHangarProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.CreateFleetFromShipDesigns), CreateFleetFromShipDesignsProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.RenameFleet), RenameFleetProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.DisbandFleet), DisbandFleetProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.TransferFromFleetToFleet), TransferFromFleetToFleetProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.TransferFromFleetToHangar), TransferFromFleetToHangarProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.TransferFromHangarToFleet), TransferFromHangarToFleetProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.MergeFleet), MergeFleetProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.DestroyShipFromFleet), DestroyShipFromFleetProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.DestroyShipFromHangar), DestroyShipFromHangarProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.RetrofitFleet), RetrofitFleetProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.StartSystemInvasion), StartSystemInvasionProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.StopSystemInvasion), StopSystemInvasionProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.StartGuard), StartGuardProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.StopGuard), StopGuardProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.StartAutoExplore), StartAutoExploreProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.StopAutoExplore), StopAutoExploreProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.StartSentry), StartSentryProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.StopSentry), StopSentryProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.ResolveEncounter), ResolveEncounterProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.ResolvedEncounter), ResolvedEncounterProcessor);

            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.CreateShipDesign), CreateShipDesignProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.DestroyShipDesign), DestroyShipDesignProcessor);
            this.PlayerController.RemoveOrderProcessor(this.Format(DepartmentOfDefense.Orders.ModifyPirateEmpireSimulation), ModifyPirateEmpireSimulationProcessor);
        }

        // The base agency is unbound last, after this agency's handlers are detached.
        base.Unbind();
    }

    #endregion
}
