/*
 * Describes a galaxy shape as an XML-deserializable datatable element: a name plus weighted view
 * layouts, each read from a repeated GalaxyViewLayout element.
 */
using System.Xml.Serialization;

public class GalaxyShape : IDatatableElement
{

    # region Constructor, destructor

    public GalaxyShape()
    {}

    #endregion


    #region Properties

    /// <summary>
    /// The serializer skips this StaticString and reads or writes the Name attribute through
    /// XmlSerializableName instead.
    /// </summary>
    [XmlIgnore]
    public StaticString Name { get; set; }

    [XmlAttribute("Name")]
    public string XmlSerializableName
    {
        get { return Name; }
        set { Name = value; }
    }

    [XmlElement(Type = typeof(GalaxyShape.GalaxyViewLayout), ElementName = "GalaxyViewLayout")]
    public GalaxyShape.GalaxyViewLayout[] GalaxyViewLayouts { get; set; }

    public class GalaxyViewLayout
    {

        #region Constructor, destructor

        public GalaxyViewLayout()
        {
            // Set before deserialization, so a layout with no Weight attribute keeps a weight of
            // 1.
            Weight = 1;
        }

        #endregion


        #region Properties

        [XmlAttribute("Path")]
        public string Path { get; set; }

        [XmlAttribute("PPath")]
        public string PPath { get; set; }

        [XmlAttribute("Weight")]
        public int Weight { get; set; }

        #endregion
    }
    #endregion

}
