/*
 * An anomaly reduction planet improvement with no behaviour of its own; it keeps the
 * PlanetImprovement category and every inherited check.
 */
using System.Xml.Serialization;
using Cyrotor;

/// <summary>
/// 
/// </summary>
public class ConstructibleElement_PlanetImprovement_AnomalyReduction : ConstructibleElement_PlanetImprovement
{
    #region Constructors

    public ConstructibleElement_PlanetImprovement_AnomalyReduction()
    {
    }
    #endregion
}
