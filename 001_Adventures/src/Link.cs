/// <summary>
/// Joins exactly two star systems, which is asserted at construction. The indexed constructor also
/// asserts that the index is not negative; the other leaves Index at 0.
/// </summary>
public class Link
{ 

    #region Constructor, destructor

    public Link(StarSystem[] starSystems)
    {
        Diagnostics.Assert(null != starSystems, "[Link] invalid null star systems array.");
        Diagnostics.Assert(2 == starSystems.Length, "[Link] invalid link between " + starSystems.Length + " starSystems");

        StarSystems = starSystems;
    }

    public Link(int index, StarSystem[] starSystems) : this(starSystems)
    {
        Diagnostics.Assert(0 <= index, "[Link] invalid index; must be greater that or equal to zero.");

        Index = index;
    }

    #endregion


    #region Properties

    public int Index { get; private set; }

    public StarSystem[] StarSystems { get; private set; }

    #endregion
}
