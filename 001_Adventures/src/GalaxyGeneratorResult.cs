/*
 * Carries the parsed galaxy and its source XML node out of GalaxyGenerator's background work.
 */
using System.Xml;

public class GalaxyGeneratorResult
{

    #region Constructor, destructor

    public GalaxyGeneratorResult()
    { }

    #endregion


    #region Properties

    public Galaxy Galaxy { get; set; }
    public XmlNode GalaxyNode { get; set; }

    #endregion
}
