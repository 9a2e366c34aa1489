/// <summary>
/// TODO
/// </summary>
public class InfluenceTrend<TType, TValue>
{
}
