/*
 * A moon survey colonization order with no behaviour of its own; its category stays
 * PlanetColonization.
 */
using System.Xml.Serialization;

/// <summary>
/// 
/// </summary>
public class ConstructibleElement_PlanetColonization_MoonSurvey : ConstructibleElement_PlanetColonization
{
    #region Constructors

    public ConstructibleElement_PlanetColonization_MoonSurvey()
    {
    }
    #endregion
}
