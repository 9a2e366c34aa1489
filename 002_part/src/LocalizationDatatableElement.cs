/*
 * Pairs a name with a localized value for XML, using the Name attribute for the name and the
 * element text of a LocalizationPair node for the value, each wrapped in a StaticString.
 */
using System.Xml.Serialization;

/*!
 * A datatable element for the datatable object used in localization.
 */
[XmlRoot("LocalizationPair")]
[XmlType("LocalizationPair")]
public class LocalizationDatatableElement : IDatatableElement
{
    /// <summary>
    /// Parameterless constructor used by XmlSerializer.
    /// </summary>
    public LocalizationDatatableElement()
    {
    }

    public LocalizationDatatableElement(StaticString name, StaticString value)
    {
        Name = name;
        Value = value;
    }

    [XmlIgnore]
    public StaticString Name { get; set; }

    [XmlIgnore]
    public StaticString Value { get; set; }

    [XmlAttribute("Name")]
    public string XmlSerializableName
    {
        get
        {
            // A null name or value is written as an empty string.
            if (null != Name)
            {
                return Name.ToString();
            }

            return string.Empty;
        }

        set { Name = new StaticString(value); }
    }

    [XmlText]
    public string XmlSerializableValue
    {
        get
        {
            if (null != Value)
            {
                return Value.ToString();
            }

            return string.Empty;
        }

        set { Value = new StaticString(value); }
    }
}
