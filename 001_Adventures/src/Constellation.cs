/*
 * Holds a constellation's name, region and home count as public settable properties, plus an index
 * that only the index-taking constructor sets, after asserting it is not negative.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

public class Constellation
{
    public int Index { get; private set; }

    #region Xml Serializable Fields
    public string Name
    {
        get;
        set;
    }

    public int Region
    {
        get;
        set;
    }

    public int HomeCount
    {
        get;
        set;
    }
    #endregion

    public Constellation() { }
    public Constellation(int index)
        : this()
    {
        Diagnostics.Assert(0 <= index, "[Constellation] invalid index; must be greater that or equal to zero.");
        Index = index;
    }
}
