/*
 * Describes an affinity loaded from XML. It routes the Category attribute to the inherited
 * Category, and reads repeated Personality elements and an optional DefaultAffinityMapping
 * attribute.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

[XmlRoot("Affinity")]
[XmlType("Affinity")]
public class Affinity : Trait
{
    [XmlAttribute("Category")]
    public string XmlSerializableCategory
    {
        get
        {
            return this.Category;
        }

        set
        {
            this.Category = value;
        }
    }

    [XmlElement("Personality")]
    public List<string> Personalities { get; set; }

    [XmlAttribute("DefaultAffinityMapping")]
    public string DefaultAffinityMapping { get; set; }
}
