using System;

//**********************************************************
// Role: représente un adaptative value tracker standard.
// Il sert à maintenir une valeur entre une borne en adaptant le pas courrant de recherche
//**********************************************************
public class StandardAdaptativeValueTracker : IAdaptativeValueTracker, IAdvancedAdaptativeValueTracker {
	
	protected internal readonly DeltaManager deltaManager;
	protected internal double lowerBound;
	protected internal double upperBound;
	protected internal double value;

	//----------------------------------------------------------------
	//Role: Constructeur paramétré
	//Entrée: 
	// lowerBound: représente la borne inférieure.
	// upperBound: représente la borne supérieure.
	// startValue: représente la valeur initiale à obtenir.
	// deltaManager: représente le manager de delta utilisé.
	//----------------------------------------------------------------
    public StandardAdaptativeValueTracker(double lowerBound, double upperBound, double startValue, DeltaManager deltaManager)
    {
        // NaN is rejected because comparisons with it are always false, which would break every
        // bounds check.
        if (double.IsNaN(lowerBound)) throw new ArgumentException("lowerBound isNaN");
        if (double.IsNaN(upperBound)) throw new ArgumentException("upperBound isNaN");
        if (double.IsNaN(startValue)) throw new ArgumentException("startValue isNaN");
        if (deltaManager == null) throw new ArgumentException("deltaManager == null");
        this.lowerBound = lowerBound;
        this.upperBound = upperBound;
        this.value = startValue;
        this.deltaManager = deltaManager;
    }
	
	//----------------------------------------------------------------
	//Role: obtenir la valeur adaptée
	//sortie: valeur la valeur adaptée
	//----------------------------------------------------------------
	public virtual double Value
    {
        get {return value;}
        set{
            if(double.IsNaN(value)) throw new ArgumentException("value isNaN");
            // This check looks at the incoming value.
            if(value < this.lowerBound || value > this.upperBound) throw new ArgumentException("the value to set \"" + value + "\" is outside [" + this.lowerBound + ";" + this.upperBound + "]");
            this.value = value;
            deltaManager.AdvancedDM.resetState();
        }
    }

	//----------------------------------------------------------------
	//Role: obtenir la borne inférieure
	//sortie: valeur la borne inférieure
	//----------------------------------------------------------------
	public double LowerBound
    {
        get { return lowerBound; }
        set
        {
            if(double.IsNaN(value)) throw new ArgumentException("lowerBound isNaN");
            // A lower bound equal to the upper bound is allowed, which gives a range of width
            // zero.
            if(value > this.upperBound) throw new ArgumentException("trying to set lowerBound greater than upperBound : " + value + " > " + upperBound);
            this.lowerBound = value;
            ensureValueBoundsConsistency();
            updateDMFromBounds();
        }
    }

	//----------------------------------------------------------------
	//Role: obtenir la borne supérieure
	//sortie: valeur la borne supérieure
	//----------------------------------------------------------------
	public double UpperBound
    {
        get { return upperBound; }
        set
        {
            if(double.IsNaN(value)) throw new ArgumentException("upperBound isNaN");
            if(value < this.lowerBound) throw new ArgumentException("trying to set upperBound lower than lowerBound : " + value + " < " + lowerBound);
            this.upperBound = value;
            ensureValueBoundsConsistency();
            updateDMFromBounds();
        }
    }

    /// <summary>
    /// Going through the Value setter also resets the step state whenever the value has to be
    /// pulled in.
    /// </summary>
    private void ensureValueBoundsConsistency(){
        if (value > upperBound) {
            Value = upperBound;
        }
        else if (value < lowerBound) {
            Value = lowerBound;
        }
    }

    //----------------------------------------------------------------
	//Role: obtenir le DeltaManager
	//sortie: le DeltaManager utilisé
	//----------------------------------------------------------------
	public virtual DeltaManager DeltaManager{
		get{ return deltaManager; } }

	//----------------------------------------------------------------
	//Role: obtenir l'avt avancé
	//sortie: cet avt en mode avancé
	//----------------------------------------------------------------
	public IAdvancedAdaptativeValueTracker AdvancedAdaptativeValueTracker{
		get{ return this; } }

	//----------------------------------------------------------------
	//Role: permet de savoir la criticité
	//sortie: permet de savoir le nombre de pas géométrique par rapport
	//     au pas géométrique nécessaire pour parcourir la plage de valeur
    //     entière
	//----------------------------------------------------------------
	public double Criticity{
		// Maps the geometric step to [0;1]. Example: with 5 steps, step 3 gives (3-1)/(5-1) = 0.5.
		// With one step or none, the result is 0.
		get{
			double result = 0;
			if(deltaManager.AdvancedDM.NbGeometricSteps > 1) result = (deltaManager.AdvancedDM.GeometricStepNumber - 1.0) / (deltaManager.AdvancedDM.NbGeometricSteps - 1.0);
			return result;
		}
        set{
            if(double.IsNaN(value)) throw new ArgumentException("criticity isNaN");
            if(value < 0) throw new ArgumentException("criticity < 0");
            if(value > 1) throw new ArgumentException("criticity > 1");
            
            // This is the inverse of the getter: the value is multiplied by NbGeometricSteps - 1
            // with an offset of 1. Example: 0.5 with 5 steps gives round(2) + 1 = 3.
            int toSet = (int)Math.Round((float)(value * (deltaManager.AdvancedDM.NbGeometricSteps - 1))) + 1;
            deltaManager.AdvancedDM.GeometricStepNumber = toSet;
        }
	}

	//----------------------------------------------------------------
	//Role: adapte la valeur en prenant en compte un feedback
	//----------------------------------------------------------------
	public void AdjustValue(Feedback? feedback)
    {
		if(feedback == null) throw new ArgumentException("feedback is null");		
        this.updateDelta(feedback);
        // Adjusted values are always clamped into the bounds, in float precision; GOOD still
        // updates the delta but leaves the value as it is.
        if(feedback != Feedback.GOOD) value = Math.Min((float)upperBound, Math.Max((float)lowerBound, (float)(value + this.deltaManager.Delta * (feedback == Feedback.GREATER ? 1 : -1))));
    }

    public double GetValueIf(Feedback? feedback)
    {
        if(feedback == null) throw new ArgumentException("feedback is null");
        double result = value;
        double deltaIf = deltaManager.AdvancedDM.getDeltaIf(getDirectionFromFreedback(feedback));
        if (feedback != Feedback.GOOD) result = Math.Min((float)upperBound, Math.Max((float)lowerBound, (float)(result + deltaIf * (feedback == Feedback.GREATER ? 1 : -1))));
        return result;
    }

	//----------------------------------------------------------------
	//Role: met à jour le delta en prenant en compte le feedback
	//----------------------------------------------------------------
	protected internal virtual void updateDelta(Feedback? feedback)
    {
		if(feedback == null) throw new ArgumentException("feedback is null");
		deltaManager.adjustDelta(getDirectionFromFreedback(feedback));
    }

	//----------------------------------------------------------------
	//Role: convertir un feedback en direction
	//sortie: la direction associée au feedback
	//----------------------------------------------------------------
	protected internal virtual Direction getDirectionFromFreedback(Feedback? feedback)
    {	
		if(feedback == Feedback.GREATER) return Direction.DIRECT;
		if(feedback == Feedback.LOWER) return Direction.INDIRECT;
        // GOOD and any other feedback map to NONE.
        return Direction.NONE;
    }

	//----------------------------------------------------------------
	//Role: met à jour les paramètre du delta manager suite à une 
	//modification interne des bornes
	//----------------------------------------------------------------
    protected internal virtual void updateDMFromBounds(){
        // The width is computed in decimal for exactness; it overflows for ranges beyond decimal's
        // limits.
        deltaManager.AdvancedDM.reconfigure(deltaManager.AdvancedDM.DeltaMin, (decimal)upperBound - (decimal)lowerBound);
    }

    //----------------------------------------------------------------
    //Role: une description ascii de l'avt
    //----------------------------------------------------------------
    public override string ToString()
    {
        return "AVT [v=" + value+" delta="+deltaManager.Delta+ "]";
    }
}
