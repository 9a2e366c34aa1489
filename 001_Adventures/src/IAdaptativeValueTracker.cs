//**********************************************************
// Role: représente un adaptative value tracker en mode normal et avancé
// il écrit les méthodes standard et avancé
// Il sert à maintenir une valeur entre une borne en adaptant le pas courrant de recherche
//**********************************************************
public interface IAdaptativeValueTracker {
	
	//----------------------------------------------------------------
	//Role: s'occupe d'adapter la valeur en cours en fonction du
	//feedback effectué.
	//Entrée: feedback, une énumération représentant le feedback 
	//des agents critiques envers la valeur à tracker.
	//----------------------------------------------------------------
    void AdjustValue(Feedback? feedback);

    /// <summary>
    /// Returns the value that AdjustValue would produce for this feedback, without changing any
    /// state.
    /// </summary>
    double GetValueIf(Feedback? feedback);

	//----------------------------------------------------------------
	//Role: obtenir la valeur adaptée
	//sortie: valeur la valeur adaptée
	//----------------------------------------------------------------	
	double Value{get;set;}
	
	/// <summary>
	/// Gives access to the step size and its advanced settings, which trackers reconfigure when
	/// their bounds change.
	/// </summary>
	DeltaManager DeltaManager { get; }
	
	/// <summary>
	/// Gives the extended view of the same tracker.
	/// </summary>
	IAdvancedAdaptativeValueTracker AdvancedAdaptativeValueTracker { get; }
}
