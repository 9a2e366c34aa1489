//**********************************************************
// Role: Usine de soft bounds memory avt
//**********************************************************
public class SoftBoundsMemoryAVTFactory : IAdaptativeValueTrackerFactory {
	
	/// <summary>
	/// This is the history length passed to every tracker the factory creates; a value of 0 or 1
	/// makes the bounds follow each new value at once.
	/// </summary>
	private readonly int softBoundsMemory;
	
    //----------------------------------------------------------------
	//Role: constructeur
	public SoftBoundsMemoryAVTFactory(int softBoundsMemory)
    {
        this.softBoundsMemory = softBoundsMemory;
    }

    //----------------------------------------------------------------
	//Role: création d'une instance de avt
	//Sortie: instance de avt
	//----------------------------------------------------------------
	public IAdaptativeValueTracker CreateInstance(double lowerBound, double upperBound, double startValue, DeltaManager deltaManager)
    {
        // All trackers made by one factory share the same memory size, but each gets its own delta
        // manager and history.
        return new SoftBoundsMemoryAVT(lowerBound, upperBound, startValue, deltaManager, softBoundsMemory);
    }

    
}
