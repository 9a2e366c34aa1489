/*
 * Wraps a ship's simulation object and tracks its design, fleet, modules, tags, carried
 * improvements and lock state. CanRetrofit decides whether the current design has a newer revision
 * of the same model that the fleet's empire can build at an owned star system, and prices it.
 * Retrofit then swaps the modules in while keeping the health ratio. ReadXml and WriteXml share
 * one layout: attributes first, then optional StarSystemImprovements, then the base Simulation
 * element, then DamagedModules. Both must keep that child order.
 */
using static DLC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using UnityEngine;

public class Ship : SimulationObjectWrapper, IDisposable {
    // Events
    public event LockChangedEventHandler LockChanged;

    /// <summary>
    /// Tag names checked on the ship's tags; when NomadCityTag is present on load, the
    /// NomadCityDescriptor descriptor is added as well.
    /// </summary>
    public const string StuckTag="Stuck";
    public const string NomadCityTag = "NomadCity";
    public const string NomadCityDescriptor = "ShipClassificationEvacuation";
    public delegate void LockChangedEventHandler(object sender, bool locked);
    /// <summary>
    /// Index and LastLevelWithDescriptors start at -1 until set or read from XML. WriteXml always
    /// writes LastLevelWithDescriptors, so -1 survives a save and load.
    /// </summary>
    public Ship()
    {
        
        this.Index = -1;
        this.LastLevelWithDescriptors = -1;
    }

    // Methods
    public static Ship CreatInstance()
    {
        // Returns the Ship_Xp1 subtype when the expansion pack is active, otherwise a plain Ship.
        if(ExpansionPack.Activated)
        return new Ship_Xp1();
        return new Ship();
    }

    /// <summary>
    /// Sorts ascending by the design's MilitaryPower with null ships placed last. A null left
    /// returns 1 before right is checked, so two nulls also give 1.
    /// </summary>
    public static int CompareByMilitaryPower(Ship left, Ship right)
    {
        if (left == null)
        {
            return 1;
        }
        if (right == null)
        {
            return -1;
        }
        return left.ShipDesign.MilitaryPower.CompareTo(right.ShipDesign.MilitaryPower);
    }

    /// <summary>
    /// Appends the UID only when it is zero or more. For example, design "Scout" with UID 12 gives
    /// "Scout-12", and UID -1 gives just "Scout".
    /// </summary>
    public string ComputeSimulationObjectName()
    {
        string name = string.Empty;
        if (this.UID >= 0)
        {
            name = this.ShipDesign.Name + "-" + this.UID;
        }
        else
        {
            name = this.ShipDesign.Name;
        }
        return name;
    }

    /// <summary>
    /// Convenience overload that discards the chosen revision.
    /// </summary>
    public bool CanRetrofit(out float cost, out string failures)
    {
        ShipDesign shipDesign;
        return this.CanRetrofit(out shipDesign, out cost, out failures);
    }

    /// <summary>
    /// Checks run in a fixed order and failures holds the key of the first one that fails: Harmony
    /// affinity, then an orbit owned by the fleet's empire, then a registered design, then a
    /// same-model available design. Cost is the revision's cost times RetroshipCostPercent; a cost
    /// of 200 at 0.5 gives 100.
    /// </summary>
    public bool CanRetrofit(out ShipDesign shipDesign, out float cost, out string failures)
    {
        shipDesign = null;
        cost = 0f;
        failures = string.Empty;
        bool canRetrofit = false;
        Empire empire = this.Fleet.Empire;
        StarSystem orbit = this.Fleet.Orbit;

        if (!empire.SimulationObject.Tags.Contains("AffinityHarmony"))
        {
            if (orbit != null && orbit.Empire == empire)
            {
                if (empire.DepartmentOfDefense.RegisteredShipDesigns.Contains(this.ShipDesign))
                {
                    for (int i = 0; i < empire.DepartmentOfDefense.AvailableShipDesigns.Count; i++)
                    {
                        ShipDesign availableDesign = empire.DepartmentOfDefense.AvailableShipDesigns[i];
                        // The first available design with the same Model ends the search. If its
                        // revision is not newer, the method returns false with failures still
                        // empty.
                        if (availableDesign.Model == this.ShipDesign.Model)
                        {
                            if (availableDesign.ModelRevision > this.ShipDesign.ModelRevision)
                            {
                                float currentModuleCount = this.ShipDesign.GetColonizationModuleCount();
                                float revisionModuleCount = availableDesign.GetColonizationModuleCount();
                                // Refuses a revision that needs more colonization modules than the
                                // ship has now. For example, a current count of 1 against a
                                // revision count of 2 fails.
                                if (currentModuleCount < revisionModuleCount)
                                {
                                    failures = "InvalidColonizationModuleCount";
                                    return canRetrofit;
                                }
                                // shipDesign is set before the prerequisite check, so a caller can
                                // receive a design together with a false result and failures
                                // filled in by CheckPrerequisites.
                                shipDesign = availableDesign;
                                if (shipDesign.CheckPrerequisites(empire, orbit.SimulationObject, ref failures, this.ShipDesign))
                                {
                                    canRetrofit = true;
                                    cost = shipDesign.GetCost(empire, null) * empire.GetPropertyValue(SimulationObjectProperties.RetroshipCostPercent);
                                }
                            }
                            return canRetrofit;
                        }
                    }
                    // Reached only when no available design shares the ship's model.
                    failures = "DeprecatedDesign";
                }
                else
                {
                    failures = "MissingDesignReference";
                }
            }
            else
            {
                failures = "InvalidStarSystem";
            }
        }
        else
        {
            failures = "AffinityHarmony"; // no retrofit with Harmony affinity
        }
        return canRetrofit;
    }
    /// <summary>
    /// Does nothing here; overriding types supply the behaviour.
    /// </summary>
    public virtual void RepairModules(bool allied)
    {

    }
    /// <summary>
    /// Reads the Ship element's attributes before entering it, then consumes the optional children
    /// in the order WriteXml writes them, then closes the element.
    /// </summary>
    public override void ReadXml(XmlReader reader)
    {
        reader.MoveToContent();
        // Convert.ToInt32 of a missing attribute (null) yields 0, not the constructor's -1.
        this.Index = Convert.ToInt32(reader.GetAttribute("Index"));
        IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
        string tagsAttribute = reader.GetAttribute("Tags");
        if (tagsAttribute != null)
        {
            this.tags = new Tags(tagsAttribute);
            if (this.tags.Contains(NomadCityTag) )
            {
                SimulationObjectDescriptor evacuationDescriptor = null;
                if (descriptorDatatable.TryGetValue(NomadCityDescriptor, out evacuationDescriptor))
                {
                    AddDescriptor(evacuationDescriptor);
                }

            }
        }
        // Written only when greater than zero, so a missing attribute leaves the current value.
        string extraPopulationOnBoard = reader.GetAttribute("ExtraPopulationOnBoard");
        if (!string.IsNullOrEmpty(extraPopulationOnBoard))
        {
            this.ExtraPopulationOnBoard = Convert.ToSingle(extraPopulationOnBoard);
        }
        string lastLevelWithDescriptors = reader.GetAttribute("LastLevelWithDescriptors");
        if (!string.IsNullOrEmpty(lastLevelWithDescriptors))
        {
            this.LastLevelWithDescriptors = Convert.ToInt32(lastLevelWithDescriptors);
        }
        reader.ReadStartElement("Ship");
        reader.MoveToContent();
        // The list is rebuilt only when this element is present, and a self-closing element still
        // produces an empty list.
        if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "StarSystemImprovements"))
        {
            IConstructibleElementDatatable improvementDatatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();
            this.StarSystemImprovements = new List<SimulationObject>();
            if (reader.IsEmptyElement)
            {
                reader.Skip();
            }
            else
            {
                reader.MoveToContent();
                reader.ReadStartElement();
                // Stays on the current StarSystemImprovement element or skips forward to the next
                // sibling with that name. ReadElementContentAsString consumes each element as it
                // reads it.
                while ((reader.NodeType == XmlNodeType.Element) && ((reader.Name == "StarSystemImprovement") || reader.ReadToNextSibling("StarSystemImprovement")))
                {
                    string improvementName = reader.ReadElementContentAsString();
                    // Names not found in the datatable are skipped. Each kept improvement gets the
                    // ClassStarSystemImprovement descriptor plus every one of its own descriptors
                    // the datatable resolves.
                    ConstructibleElement improvement = ((IDatatable<ConstructibleElement>)improvementDatatable).GetValue(improvementName);
                    if (improvement != null)
                    {
                        SimulationObjectDescriptor descriptor = descriptorDatatable.GetValue("ClassStarSystemImprovement");
                        SimulationObject improvementObject = new SimulationObject(improvementName, descriptor);
                        if (improvementObject != null)
                        {
                            for (int i = 0; i < improvement.Descriptors.Length; i++)
                            {
                                SimulationObjectDescriptor improvementDescriptor = descriptorDatatable.GetValue(improvement.Descriptors[i]);
                                if (improvementDescriptor != null)
                                {
                                    improvementObject.AddDescriptor(improvementDescriptor);
                                }
                            }
                            this.StarSystemImprovements.Add(improvementObject);
                        }
                    }
                    reader.MoveToContent();
                }
                reader.ReadEndElement();
            }
        }
        if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "Simulation"))
        {
            base.ReadXml(reader);
        }
        if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "DamagedModules"))
        {
            if (!reader.IsEmptyElement && reader.IsStartElement("DamagedModules"))
            {
                reader.ReadStartElement("DamagedModules");
                reader.MoveToContent();
                // For each entry, the EffectiveCount base value is set on every module whose
                // Module.Name matches the Name attribute.
                while ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "DamagedModule"))
                {
                    string moduleName = reader.GetAttribute("Name");
                    for (int j = 0; j < this.ShipModules.Length; j++)
                    {
                        if (this.ShipModules[j].Module.Name == moduleName)
                        {
                            float effectiveCount = float.Parse(reader.GetAttribute("EffectiveCount"));
                            this.ShipModules[j].SimulationObject.SetPropertyBaseValue(SimulationObjectProperties.EffectiveCount, effectiveCount);
                        }
                    }
                    reader.ReadToNextSibling("DamagedModule");
                }
                // Properties are refreshed after the counts change. Health is then capped back to
                // MaxHealth because fewer effective modules can lower the maximum.
                base.RefreshProperties(true);
                if (this.GetPropertyValue(SimulationObjectProperties.Health) > this.GetPropertyValue(SimulationObjectProperties.MaxHealth))
                {
                    this.ResetHealth();
                }
                reader.ReadEndElement();
            }
            else
            {
                reader.Skip();
            }
        }
        reader.ReadEndElement();
    }

    /// <summary>
    /// Keeps the health fraction across the swap. For example, 50 of 100 is 0.5, and a new
    /// MaxHealth of 160 gives Health 80. The old module objects are detached, and the modules of a
    /// ship built from the revision are attached in their place.
    /// </summary>
    public void Retrofit(ShipDesign revision)
    {
        float health = this.GetPropertyValue(SimulationObjectProperties.Health);
        float maxHealth = this.GetPropertyValue(SimulationObjectProperties.MaxHealth);
        float healthRatio = health / maxHealth;
        foreach (ShipModule module in this.ShipModules)
        {
            base.SimulationObject.RemoveObject(module.SimulationObject);
        }
        Ship ship = revision.CreateShip(-1);
        this.ShipModules = ship.ShipModules;
        foreach (ShipModule module in this.ShipModules)
        {
            base.SimulationObject.AddObject(module.SimulationObject);
        }
        base.SimulationObject.SetPropertyBaseValue(SimulationObjectProperties.Movement, 1f);
        base.SimulationObject.RefreshLocalProperties();
        // MaxHealth is read again only after RefreshLocalProperties, so it reflects the new
        // modules.
        maxHealth = this.GetPropertyValue(SimulationObjectProperties.MaxHealth);
        health = healthRatio * maxHealth;
        this.SetPropertyBaseValue(SimulationObjectProperties.Health, health);
        // Reference counts move from the old design to the revision before ShipDesign is replaced.
        // The name is rebuilt afterwards from the new design.
        this.ShipDesign.ReferenceCount--;
        revision.ReferenceCount++;
        this.ShipDesign = revision;
        base.SimulationObject.Name = this.ComputeSimulationObjectName();
    }

    /// <summary>
    /// Uses "Ship" as the element name when none is given.
    /// </summary>
    public override void WriteOuterXml(XmlWriter writer, string elementName = null)
    {
        Diagnostics.Assert(!object.ReferenceEquals(null, writer));
        writer.WriteStartElement(!string.IsNullOrEmpty(elementName) ? elementName : "Ship");
        this.WriteXml(writer);
        writer.WriteEndElement();
    }

    /// <summary>
    /// Writes attributes first and then the children in the order ReadXml expects. Tags is always
    /// written, as an empty string when there are none.
    /// </summary>
    public override void WriteXml(XmlWriter writer)
    {
        Diagnostics.Assert(!object.ReferenceEquals(null, writer));
        writer.WriteAttributeString("Design", this.ShipDesign.Serial);
        writer.WriteAttributeString("Index", this.Index.ToString());
        if ((this.Tags != null) && !this.Tags.IsNullOrEmpty)
        {
            writer.WriteAttributeString("Tags", this.Tags.ToString());
        }
        else
        {
            writer.WriteAttributeString("Tags", string.Empty);
        }
        if (this.UID >= 0)
        {
            writer.WriteAttributeString("UID", this.UID.ToString());
        }
        writer.WriteAttributeString("LastLevelWithDescriptors", this.LastLevelWithDescriptors.ToString());
        if (this.ExtraPopulationOnBoard > 0f)
        {
            // "R" round-trip formatting keeps the float value exact across save and load.
            writer.WriteAttributeString("ExtraPopulationOnBoard", this.ExtraPopulationOnBoard.ToString("R"));
        }
        // A non-null but empty list still writes an empty element, which ReadXml turns back into
        // an empty list.
        if (this.StarSystemImprovements != null)
        {
            writer.WriteStartElement("StarSystemImprovements");
            for (int i = 0; i < this.StarSystemImprovements.Count; i++)
            {
                writer.WriteElementString("StarSystemImprovement", this.StarSystemImprovements[i].Name);
            }
            writer.WriteEndElement();
        }
        base.WriteXml(writer);
        // The DamagedModules element is always written. It lists only modules whose rounded
        // effective count is below the rounded count: count 3 with an effective count of 1.6
        // rounds to 2, so EffectiveCount 2 is saved.
        writer.WriteStartElement("DamagedModules");
        for (int j = 0; j < this.ShipModules.Length; j++)
        {
            SimulationObjectProperty countProperty = this.ShipModules[j].SimulationObject.GetProperty(SimulationObjectProperties.Count);
            SimulationObjectProperty effectiveCountProperty = this.ShipModules[j].SimulationObject.GetProperty(SimulationObjectProperties.EffectiveCount);
            if ((countProperty != null) && (effectiveCountProperty != null))
            {
                int effectiveCount = Mathf.RoundToInt(effectiveCountProperty.Value);
                int count = Mathf.RoundToInt(countProperty.Value);
                if (effectiveCount < count)
                {
                    writer.WriteStartElement("DamagedModule");
                    writer.WriteAttributeString("Name", this.ShipModules[j].SimulationObject.Name);
                    writer.WriteAttributeString("EffectiveCount", effectiveCount.ToString());
                    writer.WriteEndElement();
                }
            }
        }
        writer.WriteEndElement();
    }

    /// <summary>
    /// Sets the Health base value to the current MaxHealth, then refreshes local properties so the
    /// new value takes effect.
    /// </summary>
    public void ResetHealth()
    {
        base.SimulationObject.SetPropertyBaseValue("Health", base.GetPropertyValue("MaxHealth"));
        base.SimulationObject.RefreshLocalProperties();
    }
    /// <summary>
    /// Module disposal and reference clearing happen only while disposed is false, and modules are
    /// disposed only when disposing is true. ShipModules becomes an empty array and tags a new
    /// empty Tags, so later loops find nothing. The base Dispose runs on every call.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!this.disposed)
        {
            if (disposing && this.ShipModules != null)
            {
                for (int i = 0; i < this.ShipModules.Length; i++)
                {
                    this.ShipModules[i].Dispose();
                }
            }
            this.Fleet = null;
            this.ShipDesign = null;
            this.ShipModules = new ShipModule[0];
            this.StarSystem = null;
            this.StarSystemImprovements = null;
            this.tags = new Tags();
            
        }
        base.Dispose(disposing);
    }

    public ShipDesign ShipDesign { get; set; }

    public Fleet Fleet { get; set; }

    public int UID { get; set; }

    public int Index { get; set; }

    public Tags Tags
    {
        get
        {
            return this.tags;
        }
    }

    public ShipModule[] ShipModules { get; set; }

    public StarSystem StarSystem { get; set; }

    public float ExtraPopulationOnBoard { get; set; }

    public int LastLevelWithDescriptors { get; set; }

    /// <summary>
    /// Every assignment raises LockChanged, even when the value does not change.
    /// </summary>
    public bool Locked
    {
        get
        {
            return this.locked;
        }
        set
        {
            this.locked = value;
            if (this.LockChanged != null)
            {
                this.LockChanged(this, value);
            }
        }
    }

    public List<SimulationObject> StarSystemImprovements { get; set; }

    private bool locked;
    private Tags tags = new Tags();
}
