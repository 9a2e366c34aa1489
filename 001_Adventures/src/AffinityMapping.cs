/*
 * Describes an affinity mapping loaded from XML; its only member routes the Category attribute to
 * the inherited Category.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

[XmlRoot("AffinityMapping")]
[XmlType("AffinityMapping")]
public class AffinityMapping : Trait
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
}
