/// <summary>
/// An influence one agent applies to another: the direction it pushes in and how strongly, with
/// the direction and strength it started from.
/// </summary>
public class InfluenceTrend<TTrend, TValue> : IInfluence<TValue>
{
	#region Constructors

	public InfluenceTrend(TTrend trend, TValue influenceValue)
		: this(trend, influenceValue, influenceValue)
	{
	}

	public InfluenceTrend(TTrend trendInit, TValue influenceValue, TValue influenceValueInit)
	{
		this.TrendInit = trendInit;
		this.Trend = trendInit;
		this.InfluenceValue = influenceValue;
		this.InfluenceValueInit = influenceValueInit;
	}

	#endregion

	#region Properties

	public TTrend Trend { get; set; }

	public TTrend TrendInit { get; private set; }

	public TValue InfluenceValue { get; set; }

	public TValue InfluenceValueInit { get; private set; }

	#endregion
}
