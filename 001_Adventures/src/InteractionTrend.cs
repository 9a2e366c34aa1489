/// <summary>
/// TODO
/// </summary>
public class InteractionTrend<TType, TValue>
{
}
