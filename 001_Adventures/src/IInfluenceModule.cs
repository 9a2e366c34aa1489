/// <summary>
/// Adds influence values per owner with Add and reads one back with GetInfluence.
/// </summary>
internal interface IInfluenceModule<TInfluenceOwner, TInfluenceValue>
{
    void Add(TInfluenceOwner influenceOrigin, TInfluenceValue influenceValue);
    TInfluenceValue GetInfluence(TInfluenceOwner influenceOrigin);
}
