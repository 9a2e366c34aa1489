/// <summary>
/// A Link that adds nothing to its base; its type alone tells warp connections apart from
/// wormholes.
/// </summary>
public class WarpLink : Link
{

    #region Constructor, destructor

    public WarpLink(StarSystem[] starSystems) : base(starSystems)
    {}

    public WarpLink(int index, StarSystem[] starSystems) : base(index, starSystems)
    {}

    #endregion
}
