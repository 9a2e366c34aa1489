/*
 * Defines a trait element marked for XmlSerializer, whose prerequisite and sub-trait arrays are
 * written as flat comma lists through string-valued properties, and whose CheckPrerequisites tests
 * it against a chosen affinity and set of traits. Failures are appended to a caller-supplied
 * comma-separated string. Nested Command pairs a name with an argument list, and OccasionalEffect
 * is a datatable entry whose name, tags and semicolon-separated descriptors use the same
 * string-property pattern.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.Collections.Generic;

[XmlRoot("Trait")]
[XmlType("Trait")]
[XmlInclude(typeof(Affinity))]
public class Trait : BaseElement
{
    #region XmlSerializableArrays
    /// <summary>
    /// Holds the last flat value produced or received. For sub-traits, the setter keeps only this
    /// raw string and leaves the SubTraits array untouched, so a deserialized list ends up only
    /// here.
    /// </summary>
    internal string xmlSerializableSubTraits = string.Empty;
    private string xmlSerializablePrerequisites = string.Empty;
    #endregion

    /// <summary>
    /// Marker attribute with no members, allowed on any target.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class GuiAttribute : Attribute
    {
    }

    #region XmlFields
    [XmlElement(ElementName = "Command", Type = typeof(Command))]
    public Command[] Commands { get; set; }
    [XmlAttribute("Family")]
    [GuiAttribute]
    public string Family { get; set; }
    [XmlAttribute("Hidden")]
    public bool Hidden { get; set; }
    [XmlAttribute("HiddenOnFailPrerequisites")]
    [GuiAttribute]
    public bool HiddenOnFailPrerequisites { get; set; }
    [XmlAttribute("ValidWithAtLeastOnePrerequisite")]
    public bool ValidWithAtLeastOnePrerequisite { get; set; }
    [XmlAttribute]
    public float Level { get; set; }
    [XmlIgnore]
    [GuiAttribute]
    public string[] Prerequisites { get; set; }
    [GuiAttribute]
    [XmlAttribute]
    public string Root { get; set; }
    [XmlIgnore]
    [GuiAttribute]
    public Trait[] SubTraits { get; set; }
    #endregion

    #region XmlSerializableFields
    [XmlElement("Prerequisites")]
    public string XmlSerializablePrerequisites
    {
        // Rebuilt from Prerequisites on every read: null or empty gives "", and ["A", "!B"] gives
        // "A,!B". The setter splits on String.Separators and drops empty entries.
        get
        {
            xmlSerializablePrerequisites = string.Empty;
            if (Prerequisites == null)
                return string.Empty;
            if (Prerequisites.Length == 0)
                return string.Empty;
            xmlSerializablePrerequisites = string.Join(",", Prerequisites);
            return xmlSerializablePrerequisites;
        }
        set
        {
            xmlSerializablePrerequisites = value;
            Prerequisites = xmlSerializablePrerequisites.Split(String.Separators, StringSplitOptions.RemoveEmptyEntries);
        }
    }
    [XmlElement("SubTraits")]
    public string XmlSerializableSubTraits
    {
        get
        {
            xmlSerializableSubTraits = string.Empty;
            if (SubTraits == null)
                return string.Empty;
            if (SubTraits.Length == 0)
                return string.Empty;
            // Joins sub-trait names with commas, so sub-traits X and Y give "X,Y".
            for (int i = 0; i < SubTraits.Length; i++)
            {
                if (0 < i)
                    xmlSerializableSubTraits += ",";
                xmlSerializableSubTraits += SubTraits[i].Name;
            }
            return xmlSerializableSubTraits;
        }
        set
        {
            xmlSerializableSubTraits = value;
        }
    }
    #endregion

    public Trait()
    {
        // An empty array rather than null, so code reading SubTraits can loop without a null
        // check.
        SubTraits = new Trait[0];
    }

    /// <summary>
    /// Returns false when a unique trait shares its Family with the affinity or any given trait,
    /// adding the family name once per match, then checks prerequisites against the names of the
    /// affinity and traits. A leading "!" requires a name to be absent; each unmet prerequisite is
    /// appended with its "!" kept, after a comma when failures is already non-empty, including text
    /// the caller passed in.
    /// </summary>
    [Gui]
    public bool CheckPrerequisites(Affinity affinity, Trait[] traits, ref string failures)
    {
        bool result = true;
        if (this.IsUnique)
        {
            if (affinity != null && Family == affinity.Family)
            {
                if (!string.IsNullOrEmpty(failures))
                    failures += ",";
                failures += Family;
                result = false;
            }
            if (traits != null)
            {
                for (int i = 0; i < traits.Length; i++)
                {
                    if (Family == traits[i].Family)
                    {
                        if (!string.IsNullOrEmpty(failures))
                            failures += ",";
                        failures += Family;
                        result = false;
                    }
                }
            }
        }

        // Names are collected only when there are prerequisites; with none, the uniqueness check
        // alone decides.
        if ((Prerequisites != null) && (0 < Prerequisites.Length))
        {
            List<string> traitNames = new List<string>();
            if (affinity != null)
            {
                traitNames.Add(affinity.Name);
            }

            if (traits != null)
            {
                for (int i = 0; i < traits.Length; i++)
                {
                    traitNames.Add(traits[i].Name);
                }
            }

            bool foundAtLeastOnePrequisite = false;
            bool satisfiedAllPrerequisites = true;

            for (int i = 0; i < Prerequisites.Length; i++)
            {
                string prerequisite = Prerequisites[i];
                bool expectedPresence = true;
                if (prerequisite.StartsWith("!"))
                {
                    expectedPresence = false;
                    prerequisite = prerequisite.Substring(1);
                }
                if (expectedPresence != traitNames.Contains(prerequisite))
                {
                    if (!string.IsNullOrEmpty(failures))
                        failures += ",";
                    if (!expectedPresence)
                        failures += "!";
                    failures += prerequisite;
                    satisfiedAllPrerequisites = false;
                }
                else
                {
                    foundAtLeastOnePrequisite = true;
                }
            }

            // With ValidWithAtLeastOnePrerequisite, one met prerequisite is enough, and a passing
            // result clears failures entirely, including what the caller put there. For example,
            // prerequisites ["A", "!B"] checked against names {A, B} record "!B": this mode
            // returns true with failures "", while the other returns false with "!B".
            if (ValidWithAtLeastOnePrerequisite)
            {
                if (result && foundAtLeastOnePrequisite)
                    failures = string.Empty;
                result &= foundAtLeastOnePrequisite;
            }
            else
            {
                result &= satisfiedAllPrerequisites;
            }
        }

        return result;
    }

    [Serializable]
    [XmlRoot("Command")]
    [XmlType("Command")]
    public class Command
    {
        #region XmlFields
        [XmlIgnore]
        public string[] Arguments { get; set; }
        [XmlAttribute("Name")]
        public string Name { get; set; }
        #endregion

        #region XmlSerializableFields
        /// <summary>
        /// Arguments are joined by the first of String.Separators and split back on all of them,
        /// dropping empty entries; a null array writes "".
        /// </summary>
        [XmlAttribute("Arguments")]
        public string XmlSerializableArguments
        {
            get
            {
                if (Arguments != null)
                {
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < Arguments.Length; ++i)
                    {
                        sb.Append(Arguments[i]);
                        if (i < Arguments.Length - 1)
                            sb.Append(String.Separators[0]);
                    }
                    return sb.ToString();
                }
                return string.Empty;
            }
            set
            {
                Arguments = value.Split(String.Separators, StringSplitOptions.RemoveEmptyEntries);
            }
        }
        #endregion
    }

    /// <summary>
    /// Each entry holds a name, descriptors, a turn duration, a maximum occurrence count and tags;
    /// Tags parses its string with ';' as separator.
    /// </summary>
    [XmlRoot("TraitOccasionalEffect")]
    [XmlType("TraitOccasionalEffect")]
    public class OccasionalEffect : IDatatableElement
    {
        #region XmlFields
        [XmlIgnore]
        public StaticString Name
        {
            get;
            set;
        }
        [XmlIgnore]
        public string[] Descriptors
        {
            get;
            private set;
        }
        [XmlAttribute]
        public int TurnDuration
        {
            get;
            private set;
        }
        [XmlAttribute]
        public int OccurrenceMaxCount
        {
            get;
            private set;
        }
        [XmlIgnore]
        public Tags Tags
        {
            get;
            private set;
        }
        #endregion

        public static StaticString TagResetTurns = "ResetTurns";
        public static StaticString TagAccumulate = "Accumulate";

        public OccasionalEffect() { }

        #region XmlSerializableFields
        [XmlAttribute("Name")]
        public string XmlSerializableName
        {
            get
            {
                return Name;
            }
            set
            {
                Name = value;
            }
        }
        [XmlElement("Tags")]
        public string XmlSerializableTags
        {
            get
            {
                return this.Tags.ToString();
            }
            set
            {
                this.Tags = new Tags(value, ';');
            }
        }
        [XmlElement("Descriptors")]
        public string XmlSerializableDescriptors
        {
            get
            {
                if (Descriptors != null)
                {
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < Descriptors.Length; ++i)
                    {
                        sb.Append(Descriptors[i]);
                        if (i < Descriptors.Length - 1)
                            sb.Append(";");
                    }
                    return sb.ToString();
                }
                return string.Empty;
            }
            set
            {
                // Descriptors are joined and split on ';' without dropping empty entries, so an
                // empty element yields one empty descriptor rather than none.
                Descriptors = value.Split(';');
            }
        }
        #endregion
    }
}
