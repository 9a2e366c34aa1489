/*
 * Describes a technology as data loaded through XmlSerializer: its tree position, visibility
 * flags, lists of prerequisite, dependency and event names, and unlockable items. Each string
 * array is exposed to XML as a single separator-joined string, and the Xml-prefixed properties
 * bridge attributes to the plain properties. GetCost applies empire cost bonuses on top of the
 * base cost. The nested comparers order technologies by their Cost, with the name as tie-breaker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Cyrotor;

public class Technology : BaseElement
{
    [XmlAttribute("X")]
    public float X
    {
        get;
        set;
    }


    [XmlAttribute("Y")]
    public float Y
    {
        get;
        set;
    }


    [XmlAttribute("Hidden")]
    public bool Hidden
    {
        get;
        set;
    }


    [XmlAttribute("FactionRelated")]
    public bool FactionRelated
    {
        get;
        set;
    }


    /// <summary>
    /// Kept as a StaticString; XML reaches it through XmlSerializableVictoryRelated.
    /// </summary>
    [XmlIgnore]
    public StaticString VictoryRelated
    {
        get;
        set;
    }


    /// <summary>
    /// Filled from XML by splitting XmlSerializablePrerequisitesTechnologies; it stays null if that
    /// element is absent.
    /// </summary>
    [XmlIgnore]
    public string[] TechnologiesPrerequisites
    {
        get;
        private set;
    }


    [XmlIgnore]
    public string[] TechnologiesDependencies
    {
        get;
        private set;
    }


    /// <summary>
    /// Same value as Cost, not the result of GetCost, so empire bonuses are not applied.
    /// </summary>
    [XmlIgnore]
    public float PathCost
    {
        get { return Cost; }
    }


    [XmlIgnore]
    public string[] EventsToActivate
    {
        get;
        private set;
    }


    [XmlElement("Unlockable")]
    public Unlockable[] Unlockables
    {
        get;
        set;
    }


    #region Serialization

    [XmlAttribute("Category")]
    public string XmlSerializableCategory
    {
        get { return Category; }
        set { Category = value; }
    }


    /// <summary>
    /// Joins the names with the first separator, so {A, B} becomes A, separator, B with none
    /// trailing; a null array gives an empty string. The setter splits on every separator and drops
    /// empty pieces, so repeated or trailing separators yield no blank names.
    /// </summary>
    [XmlElement("TechnologiesPrerequisites")]
    public string XmlSerializablePrerequisitesTechnologies
    {
        get
        {
            if (TechnologiesPrerequisites != null)
            {
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < TechnologiesPrerequisites.Length; i++)
                {
                    builder.Append(TechnologiesPrerequisites[i]);
                    if (i < TechnologiesPrerequisites.Length - 1)
                        builder.Append(BaseElement.ElementSeparators[0]);
                }
                return builder.ToString();
            }
            return string.Empty;
        }
        set
        {
            TechnologiesPrerequisites = value.Split(BaseElement.ElementSeparators, StringSplitOptions.RemoveEmptyEntries);
        }
    }


    /// <summary>
    /// Same join and split scheme as the prerequisites list.
    /// </summary>
    [XmlElement("TechnologiesDependencies")]
    public string XmlSerializableTechnologiesDependencies
    {
        get
        {
            if (TechnologiesDependencies != null)
            {
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < TechnologiesDependencies.Length; i++)
                {
                    builder.Append(TechnologiesDependencies[i]);
                    if (i < TechnologiesDependencies.Length - 1)
                        builder.Append(BaseElement.ElementSeparators[0]);
                }
                return builder.ToString();
            }
            return string.Empty;
        }
        set
        {
            TechnologiesDependencies = value.Split(BaseElement.ElementSeparators, StringSplitOptions.RemoveEmptyEntries);
        }
    }


    /// <summary>
    /// Same join and split scheme as the prerequisites list.
    /// </summary>
    [XmlElement("EventsToActivate")]
    public string XmlSerializableEventsToActivate
    {
        get
        {
            if (EventsToActivate != null)
            {
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < EventsToActivate.Length; i++)
                {
                    builder.Append(EventsToActivate[i]);
                    if (i < EventsToActivate.Length - 1)
                        builder.Append(BaseElement.ElementSeparators[0]);
                }
                return builder.ToString();
            }
            return string.Empty;
        }
        set
        {
            EventsToActivate = value.Split(BaseElement.ElementSeparators, StringSplitOptions.RemoveEmptyEntries);
        }
    }


    /// <summary>
    /// Relies on StaticString converting to and from string.
    /// </summary>
    [XmlAttribute("VictoryRelated")]
    public string XmlSerializableVictoryRelated
    {
        get { return VictoryRelated; }
        set { VictoryRelated = value; }
    }
    #endregion


    /// <summary>
    /// Not serialized, and the constructor does not set it, so it stays null until assigned.
    /// </summary>
    [XmlIgnore]
    public List<Technology> TechnologiesUnlocks
    {
        get;
        set;
    }


    /// <summary>
    /// These defaults hold until deserialization overwrites them. Category is replaced when the
    /// Category attribute is present, and VictoryRelated starts as StaticString.Empty rather than
    /// null.
    /// </summary>
    public Technology()
    {
        Category = "Technology";
        VictoryRelated = StaticString.Empty;
    }


    /// <summary>
    /// Starts from the base cost and multiplies it by the factor GetBonusCost returns for the
    /// empire. The science-victory technology, matched by name, gets an extra factor first.
    /// Example: a base of 100, a science factor of 0.8 and a general factor of 0.9 give 100 × 0.8 ×
    /// 0.9 = 72.
    /// </summary>
    public override float GetCost(Empire owner, SimulationObjectWrapper contextWrapper)
    {
        float cost = base.GetCost(owner, contextWrapper);

		Technology scienceVictoryTechnology = VictoryController.ScienceVictoryTechnology;
		if (scienceVictoryTechnology != null && Name == scienceVictoryTechnology.Name)
			cost *= GetBonusCost(owner, (StaticString) "ScienceVictoryTechnoCostBonus");

		cost *= GetBonusCost(owner, (StaticString)"TechnoCostBonus");

        return cost;
    }


    /// <summary>
    /// Adds no check of its own over the base class.
    /// </summary>
    public override bool CheckPrerequisites(Empire owner, SimulationObject context)
    {
        return base.CheckPrerequisites(owner, context);
    }


    /// <summary>
    /// One entry of the Unlockables list: a name paired with an Access value.
    /// </summary>
    public class Unlockable
    {
        public enum Access
        {
            Standard,
            Hidden,
            Fake
        }


        [XmlIgnore]
        public StaticString Name
        {
            get;
            set;
        }


        /// <summary>
        /// Bridges the XML string to the StaticString Name; a null Name is written as an empty
        /// string.
        /// </summary>
        [XmlAttribute("Name")]
        public string XmlSerializableName
        {
            get { return Name != null ? Name.ToString() : string.Empty; }
            set { Name = new StaticString(value); }
        }


        [XmlAttribute("Access")]
        public Access AccessAttribute
        {
            get;
            set;
        }


        /// <summary>
        /// Standard is kept when the Access attribute is absent.
        /// </summary>
        public Unlockable()
        {
            this.AccessAttribute = Access.Standard;
        }


        #region Operator Implementations

        /// <summary>
        /// Lets an Unlockable be used wherever a StaticString name is expected.
        /// </summary>
        public static implicit operator StaticString(Unlockable unlockable)
        {
            return unlockable.Name;
        }


        public static implicit operator string(Unlockable unlockable)
        {
            return unlockable.Name.ToString();
        }
        #endregion Operator Implementations
    }


    public class SortTechnologyByLowerCost : IComparer<Technology>
    {
        int IComparer<Technology>.Compare(Technology x, Technology y)
        {
            // Ascending by Cost, with ties broken by Name.CompareTo. For example, costs 80 and 50
            // sort with 50 first, and two at 50 fall back to their names.
            int result = x.Cost.CompareTo(y.Cost);
            if (result == 0)
                result = x.Name.CompareTo(y.Name);
            return result;
        }
    }


    public class SortTechnologyByHigherCost : IComparer<Technology>
    {
        int IComparer<Technology>.Compare(Technology x, Technology y)
        {
            // The arguments are swapped to sort Cost descending, while ties still order names
            // ascending, as in the lower-cost comparer.
            int result = y.Cost.CompareTo(x.Cost);
            if (result == 0)
                result = x.Name.CompareTo(y.Name);
            return result;
        }
    }

    /// <summary>
    /// Idle and Discovered share Available's value, so a comparison against either one is true for
    /// an Available state.
    /// </summary>
    public enum State
    {
        /// <summary>
        /// The state of the technology is unknown.
        /// </summary>
        Unknown,

        /// <summary>
        /// The faction has researched this technology.
        /// </summary>
        Researched,

        /// <summary>
        /// The faction is researching this technology.
        /// </summary>
        InProgress,

        /// <summary>
        /// The faction has queued this technology.
        /// </summary>
        Queued,

        /// <summary>
        /// The faction can research this technology.
        /// </summary>
        Available,

        /// <summary>
        /// The faction cannot research this technology.
        /// </summary>
        Forbidden,

        /// <summary>
        /// Invalid state.
        /// </summary>
        Invalid,

        /// <summary>
        /// Other names of Available, which some screens test.
        /// </summary>
        Idle = Available,
        Discovered = Available,
    };
}
