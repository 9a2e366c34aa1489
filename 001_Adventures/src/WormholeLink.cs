/// <summary>
/// A Link whose constructors mark both endpoint star systems as wormhole gates after the base
/// constructor has stored them.
/// </summary>
public class WormholeLink : Link
{

    #region Constructor, destructor

    public WormholeLink(StarSystem[] starSystems) : base(starSystems)
    {
        starSystems[0].IsWormholeGate = true;
        starSystems[1].IsWormholeGate = true;
    }

    public WormholeLink(int index, StarSystem[] starSystems) : base(index, starSystems)
    {
        starSystems[0].IsWormholeGate = true;
        starSystems[1].IsWormholeGate = true;
    }

    #endregion
}
