/// <summary>
/// Holds one read-write influence value of any type T.
/// </summary>
internal interface IInfluence<T>
{
    T InfluenceValue { get; set; }
}
