/*
 * Abstract base class that sets the PlanetColonization category on every colonization order when
 * it is constructed.
 */
using System.Xml.Serialization;

/// <summary>
/// 
/// </summary>
public abstract class ConstructibleElement_PlanetColonization : ConstructibleElement
{
    #region Constructors

    public ConstructibleElement_PlanetColonization()
    {
        this.Category = "PlanetColonization";
    }

    #endregion
}
