/// <summary>
/// Pairs an influence owner with its influence; both can be read and set.
/// </summary>
internal interface IInteraction<TInfluenceOwner, TInfluence>
{
    TInfluenceOwner InfluenceOwner { get; set; }
    TInfluence Influence { get; set; }
}
