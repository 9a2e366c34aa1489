//**********************************************************
// Role: usine d'adaptative value trackers
//**********************************************************
public interface IAdaptativeValueTrackerFactory
{
	//----------------------------------------------------------------
	//Role: création d'une instance de avt
	//Sortie: instance de avt
	//----------------------------------------------------------------
	IAdaptativeValueTracker CreateInstance(double lowerBound, double upperBound, double startValue, DeltaManager deltaManager);
}
