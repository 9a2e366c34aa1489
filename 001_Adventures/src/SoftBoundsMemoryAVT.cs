using System;

//**********************************************************
// Role: représente un adaptative value tracker avec des soft bounds: dans ce type d'avt, les bornes
// ne sont pas constantes, elles se déplacent comme les autres avt. Par contre les bornes sont relaché pour
// suivre dans un premier temps la valeur la plus haute. Ensuite les valeurs vont petit à petit redescendre 
// Cela donne aux bornes l'occasion tout de même de se réduire. De plus, les bornes ne vont pas suivre la 
// valeur mais l'historique de la valeur observé, ce qui implique que le retraitissement de la borne ne 
// s'effectue pas à chaque itération mais uniquement lorsque l'historique est plein. 
//**********************************************************
public class SoftBoundsMemoryAVT : StandardAdaptativeValueTracker{
	
	/// <summary>
	/// Shrinking starts only once the history holds this many values; after that, each new value
	/// drops the oldest one.
	/// </summary>
	private readonly int memorySize;
	private readonly doubleContainer valuesHistory;
	
    //----------------------------------------------------------------
	//Role: constructeur avec paramètrage fourt
	// lowerBound: la borne inférieure
	// upperBound: la borne supérieure
	// startValue: la valeur de départ
	// deltaManager: delta manager utilisé
	// memory size: la taille de l'historique
	//----------------------------------------------------------------
	public SoftBoundsMemoryAVT(
		double lowerBound, double upperBound, double startValue, 
		DeltaManager deltaManager, int memorySize)
		:base (lowerBound, upperBound, startValue, deltaManager)
    {
		this.memorySize = memorySize;
		// Holds recent values in order, oldest first, and may contain null entries.
		this.valuesHistory = new doubleContainer();
    }

	//----------------------------------------------------------------
	//Role: LowerBound lorsqu'elle est écrite
	//----------------------------------------------------------------
	public double LowerBound
    {
        // As in the soft tracker, this setter hides the base one; the history is clamped first so
        // later shrinking never reaches outside the new range.
        set{
            base.LowerBound = value;
            updateHistoryFromBounds();
            updateValueFromBounds();
            this.updateDMFromBounds();
        }
    }

	//----------------------------------------------------------------
	//Role: UpperBound lorsqu'elle est écrite
	//----------------------------------------------------------------
	public double UpperBound
    {
        set{
            base.UpperBound = value;
            updateHistoryFromBounds();
            updateValueFromBounds();
            this.updateDMFromBounds();
        }
    }

	//----------------------------------------------------------------
	//Role: Met à jour l'historique relativement aux bornes
	//----------------------------------------------------------------
    void updateHistoryFromBounds()
    {
        // The history is copied, cleared and refilled so that every stored value is clamped into
        // the current bounds; the order is kept.
        double?[] array = this.valuesHistory.ToArray(new double?[0]);
        valuesHistory.Clear();
        foreach(double? update in array)
        {
            // A null entry fails both comparisons and is replaced by lowerBound.
            valuesHistory.AddLast(update >= lowerBound ? update <= upperBound ? update : upperBound : lowerBound);
        }
    }

    public override double Value
    {
        set
        {
            // Out-of-range values are accepted; they enter the history and widen the bounds.
            if(double.IsNaN(value)) throw new ArgumentException("value isNaN");
            this.value = value;
            registerNewValueAndUpdateBounds(value);
            this.deltaManager.AdvancedDM.resetState();
        }
    }

	//----------------------------------------------------------------
	//Role: adapte la valeur en prenant en compte un feedback
	//----------------------------------------------------------------
	public void AdjustValue(Feedback? feedback)
    {
		if(feedback == null) throw new ArgumentException("feedback is null");
        this.updateDelta(feedback);
		// As in the soft tracker, the result is clamped only to the float range; the bounds then
		// follow it.
		if(feedback != Feedback.GOOD) value = Math.Min(float.MaxValue, Math.Max(float.MinValue, (float)(value + this.deltaManager.Delta * (feedback == Feedback.GREATER ? 1 : -1))));
        registerNewValueAndUpdateBounds(value);
    }

    public double GetValueIf(Feedback? feedback)
    {
        if(feedback == null) throw new ArgumentException("feedback is null");
        double result = value;
        double deltaIf = deltaManager.AdvancedDM.getDeltaIf(getDirectionFromFreedback(feedback));
        if (feedback != Feedback.GOOD) result = Math.Min(float.MaxValue, Math.Max(float.MinValue, (float)(result + deltaIf * (feedback == Feedback.GREATER ? 1 : -1))));
        
        return result;
    }

    //----------------------------------------------------------------
	//Role: enregistre la nouvelle value. Dans un premier temps, les bornes
	// sont étendu à la nouvelle valeur. Puis l'historique est MAJ. Et enfin, 
	// si l'historique est plein, on s'occupe de redistribuer la nouvelle borne
	//----------------------------------------------------------------
    private void registerNewValueAndUpdateBounds(double value)
    {
        // Growing comes first so that the new value always fits inside the bounds.
        this.valuesHistory.AddLast(value);

        bool boundsUpdateFromNewValue = this.updateBoundsFromNewValue(value);

        bool boundsUpdateFromHistory = this.updateBoundsFromHistory();
        // The delta manager is reconfigured at most once per call, and only when a bound actually
        // moved.
        if (boundsUpdateFromNewValue || boundsUpdateFromHistory) this.updateDMFromBounds();
    }
    
    //----------------------------------------------------------------
	//Role: la plus ancienne valeur est le maximum de l'historique
	// dans ce cas, on redistribue la borne
	// la plus ancienne valeur est le minimum de l'historique
	// dans ce cas, on redistribue la borne
	//----------------------------------------------------------------
    bool updateBoundsFromHistory()
    {
        bool boundsWereUpdated = false;
        // Only one value leaves per call, so a full history stays at memorySize minus one after
        // this step.
        if(this.valuesHistory.Count >= memorySize)
        {
            double? first = this.valuesHistory.RemoveFirst();
            // If the oldest value was the extreme, the bound shrinks to it. Example: with bounds
            // [0;10], history {10,6,7} and the 10 removed, isHistoryMax(10) is true, so upperBound
            // becomes 10 and nothing changes; the bound tightens only when the removed value is
            // the extreme yet differs from the bound.
            if (isHistoryMax(first) && first != upperBound)
            {
                base.UpperBound = (double)first;
                boundsWereUpdated = true;
            }
            else if (isHistoryMin(first) && first != lowerBound)
            {
                base.LowerBound = (double)first;
                boundsWereUpdated = true;
            }
        }

        return boundsWereUpdated;
    }

	//----------------------------------------------------------------
	//Role: la valeur est plus petite que tout les éléments de l'historique
	//----------------------------------------------------------------
    bool isHistoryMin(double? value)
    {
        foreach (double? update in this.valuesHistory)
        {
            if (update < value)
                return false;
        }
        return true;
    }

	//----------------------------------------------------------------
	//Role: la valeur est plus grande que tout les éléments de l'historique
	//----------------------------------------------------------------
    bool isHistoryMax(double? value)
    {
        foreach (double? update in this.valuesHistory)
        {
            if (update > value)
                return false;
        }
        return true;
    }

	//----------------------------------------------------------------
	//Role: met à jour les bornes
	//============
	// Exemple
	//============
	// on à ***********|XX|*************
	// on à la valeur | -> **********|--|********
	// is --> 				 <-->
	//----------------------------------------------------------------
    bool updateBoundsFromNewValue(double value)
    {
        bool boundsWereUpdated = false;
        if (lowerBound > value)
        {
            base.LowerBound = value;
            boundsWereUpdated = true;
        }
        else if (upperBound < value) 
        {
            base.UpperBound = value;
            boundsWereUpdated = true;
        }
        return boundsWereUpdated;
    }

	//----------------------------------------------------------------
	//Role: Value lorsqu'elle est écrite
	//----------------------------------------------------------------
    double ValueFromBounds
    {
        // No NaN check is made here; callers pass only the current bounds.
        set
        {
            this.value = value;
            deltaManager.AdvancedDM.resetState();
        }
    }

	//----------------------------------------------------------------
	//Role: Met à jour la valeur relativement aux bornes
	//----------------------------------------------------------------
    void updateValueFromBounds()
    {
        if (lowerBound > this.value) ValueFromBounds = lowerBound;
        else if (upperBound < value) ValueFromBounds = upperBound;
    }
}
