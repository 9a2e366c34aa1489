//**********************************************************
// Role: construit un adaptative value tracker: ses bornes, son pas minimal et sa valeur
// de départ, puis l'usine qui le crée (standard par défaut).
//**********************************************************
public class AdaptativeValueTrackerBuilder
{
	#region Fields
	private double lowerBoundValue;
	private double upperBoundValue = 1d;
	private double deltaMinValue = 0.01d;
	private double startValueValue;
	private readonly IAdaptativeValueTrackerFactory factory = new StandardAdaptativeValueTrackerFactory();
	#endregion

	#region Methods
	public AdaptativeValueTrackerBuilder lowerBound(double value)
	{
		this.lowerBoundValue = value;
		return this;
	}

	public AdaptativeValueTrackerBuilder upperBound(double value)
	{
		this.upperBoundValue = value;
		return this;
	}

	public AdaptativeValueTrackerBuilder deltaMin(double value)
	{
		this.deltaMinValue = value;
		return this;
	}

	public AdaptativeValueTrackerBuilder startValue(double value)
	{
		this.startValueValue = value;
		return this;
	}

	//----------------------------------------------------------------
	//Role: création de l'avt; le delta manager parcourt la plage entière
	//entre les bornes par pas géométriques à partir du pas minimal.
	//----------------------------------------------------------------
	public IAdaptativeValueTracker build()
	{
		DeltaManager deltaManager = new DeltaManager(this.deltaMinValue, (decimal)this.upperBoundValue - (decimal)this.lowerBoundValue);
		return this.factory.CreateInstance(this.lowerBoundValue, this.upperBoundValue, this.startValueValue, deltaManager);
	}
	#endregion
}
