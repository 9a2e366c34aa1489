/*
 * A planet infrastructure element in the PlanetInfrastructure category. Its exploitation type and
 * level are read from XML attributes with the same names.
 */
using System.Xml;
using System.Xml.Serialization;

/// <summary>
/// 
/// </summary>
public class ConstructibleElement_PlanetInfrastructure : ConstructibleElement
{
    #region Constructors

    public ConstructibleElement_PlanetInfrastructure()
    {
        this.Category = "PlanetInfrastructure";
    }
    #endregion

    #region Properties

    [XmlAttribute(AttributeName = "ExploitationType")]
	public string ExploitationType
	{
		get;
		set;
	}

	[XmlAttribute(AttributeName = "Level")]
	public int Level
	{
		get;
		set;
	}
	#endregion
}
