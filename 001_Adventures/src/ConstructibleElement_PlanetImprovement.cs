/*
 * Abstract base class that sets the PlanetImprovement category on every planet improvement when it
 * is constructed.
 */
using System.Xml.Serialization;

/// <summary>
/// 
/// </summary>
public abstract class ConstructibleElement_PlanetImprovement : ConstructibleElement
{
    #region Constructors

    public ConstructibleElement_PlanetImprovement()
    {
        this.Category = "PlanetImprovement";
    }

    #endregion
}
