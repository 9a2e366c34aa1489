using System;

//**********************************************************
// Role: représente un adaptative value tracker avec des soft bounds: dans ce type d'avt, les bornes
// ne sont pas constantes. La borne superieure peut augmenter par rapport à la valeur observée d'où 
// le soft du nom. Inversement, la borne inférieur peut diminuer par rapport à la valeur observée.
// La précision du suivie est calculé par un adv delta manager. celui ci
// sera reconfiguré automatiquement par cet avt.
//**********************************************************
public class SoftBoundsAdaptativeValueTracker : StandardAdaptativeValueTracker {

	/// <summary>
	/// The bounds here are soft: a value that leaves the range drags the matching bound along with
	/// it instead of being clamped or rejected.
	/// </summary>
	public SoftBoundsAdaptativeValueTracker(double lowerBound, double upperBound, double startValue, DeltaManager deltaManager)
        : base(lowerBound, upperBound, startValue, deltaManager)
    {
    }

    /// <summary>
    /// This setter hides the base property with no override, so it runs only when called through
    /// this type; it clamps the value into the new range and then resizes the delta manager.
    /// </summary>
    public double LowerBound{
        set{
            base.LowerBound = value;
            updateValueFromBounds();
            updateDMFromBounds();
        }
    }

    public double UpperBound{
        set{
            base.UpperBound = value;
            updateValueFromBounds();
            updateDMFromBounds();
        }
    }

    /// <summary>
    /// Unlike the base setter, any value is accepted: the range stretches to reach it and the step
    /// state is reset.
    /// </summary>
    public override double Value{
        set{
            if(double.IsNaN(value)) throw new ArgumentException("value isNaN");
            this.value = value;
            if(!isInsideBounds(this.value)) updateBoundsFromValue(this.value);
            deltaManager.AdvancedDM.resetState();
        }
    }

    /// <summary>
    /// The step is clamped only to the float range, never to the bounds, and the bounds then widen
    /// to take in the result.
    /// </summary>
    public void AdjustValue(Feedback? feedback)
    {
        if(feedback == null) throw new ArgumentException("feedback is null");
        this.updateDelta(feedback);
        // The sum is cast to float, so precision is lost past about seven digits, and it saturates
        // at float.MaxValue or float.MinValue.
        if(feedback != Feedback.GOOD) value = Math.Min(float.MaxValue, Math.Max(float.MinValue, (float)(value + this.deltaManager.Delta * (feedback == Feedback.GREATER ? 1 : -1))));
        if(!isInsideBounds(value)) updateBoundsFromValue(value);
    }

    /// <summary>
    /// This is a preview only: it asks the delta manager for the step that would be used, and
    /// neither the value nor the bounds change.
    /// </summary>
    public double GetValueIf(Feedback? feedback)
    {
        if(feedback == null) throw new ArgumentException("feedback is null");
        double result = value;
        double deltaIf = deltaManager.AdvancedDM.getDeltaIf(getDirectionFromFreedback(feedback));
        if (feedback != Feedback.GOOD) result = Math.Min(float.MaxValue, Math.Max(float.MinValue, (float)(result + deltaIf * (feedback == Feedback.GREATER ? 1 : -1))));
        
        return result;
    }

    /// <summary>
    /// Only one bound moves, the one the value crossed, and each move reconfigures the delta
    /// manager.
    /// </summary>
    private void updateBoundsFromValue(double value)
    {
        if(double.IsNaN(value)) throw new ArgumentException("value isNaN");
        if (lowerBound > value) LowerBoundFromValue = value;
        if (upperBound < value) UpperBoundFromValue = value;
    }

    /// <summary>
    /// This writes the base bound directly, so the tracked value is not pulled back and no loop
    /// starts with updateValueFromBounds.
    /// </summary>
    private double LowerBoundFromValue
    {
        set{
            if(double.IsNaN(value)) throw new ArgumentException("lowerBound isNaN");
            base.LowerBound = value;
            updateDMFromBounds();
        }
    }

    private double UpperBoundFromValue{
        set{
            if(double.IsNaN(value)) throw new ArgumentException("upperBound isNaN");
            base.UpperBound = value;
            updateDMFromBounds();
        }
    }

    private double ValueFromBounds{
        set{
            if(double.IsNaN(value)) throw new ArgumentException("value isNaN");
            this.value = value;
            deltaManager.AdvancedDM.resetState();
        }
    }

    /// <summary>
    /// The value is pulled to whichever bound it breaks; a value already inside the range is left
    /// alone and the step state is kept.
    /// </summary>
    private void updateValueFromBounds()
    {
        if (lowerBound > this.value) ValueFromBounds = lowerBound;
        else if (upperBound < value) ValueFromBounds = upperBound;
    }

    private bool isInsideBounds(double value)
    {
        return value >= lowerBound && value <= upperBound;
    }
    
}
