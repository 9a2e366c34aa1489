/// <summary>
/// TODO
/// </summary>
public class InfluenceModule<TType, TValue>
{
}
