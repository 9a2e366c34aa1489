//**********************************************************
// Role: Usine de standard avt
//**********************************************************
public class StandardAdaptativeValueTrackerFactory : IAdaptativeValueTrackerFactory {
	
	//----------------------------------------------------------------
	//Role: constructeur
	//----------------------------------------------------------------
	public StandardAdaptativeValueTrackerFactory()
    {
    }

    //----------------------------------------------------------------
	//Role: création d'une instance de avt
	//Sortie: instance de avt
	//----------------------------------------------------------------
	public IAdaptativeValueTracker CreateInstance(double lowerBound, double upperBound, double startValue, DeltaManager deltaManager)
    {
        // Creates a tracker with hard bounds: adjusted values are clamped to the range.
        return new StandardAdaptativeValueTracker(lowerBound, upperBound, startValue, deltaManager);
    }
}
