using System;
using System.Xml.Serialization;
using UnityEngine;

[System.Serializable]
public class ShotInterpolatorCurve : IDatatableElement
{
		public string CurveName;
		public AnimationCurve AnimationCurve;
	
	public ShotInterpolatorCurve ()
	{
		AnimationCurve = AnimationCurve.Linear(0, 0, 1, 1);
	}
	
	
	[XmlIgnore]
	public StaticString Name {
		get {
			return this.CurveName;
		}
		set {
			this.CurveName = value;
		}
	}
	
	
	public AnimationCurve Curve {
		get { return this.AnimationCurve; }
		set { this.AnimationCurve = value; }
	}
	
	
	[XmlAttribute("Name")]
	public string XmlSerializableName {
		get { return this.CurveName; }
		set { this.CurveName = value; }
	}

	
	/**
	  * Returns the function value based in the given time.
	  */
	public float GetYValue (float time)
	{
		return this.AnimationCurve.Evaluate(time);
	}

	
	/// <summary>
	/// The input t in [0,1] is mapped into [minTime,maxTime], and the curve there is rescaled so
	/// both ends give 0 and 1. For example, on the default linear curve, a window of 0 to 2 with
	/// t=0.25 evaluates at 0.5 and returns 0.5. A curve with equal values at both ends, as past its
	/// last key for a window of 2 to 4, returns t unchanged.
	/// </summary>
	public float GetYValue (float time, float minTime, float maxTime)
	{
		float ratio = time;
		time = minTime + (time * (maxTime - minTime));
		float p = this.AnimationCurve.Evaluate(time);
		float startEval = this.AnimationCurve.Evaluate(minTime);
		float endEval = this.AnimationCurve.Evaluate(maxTime);
		if (endEval == startEval)
			return ratio;
		return (p - startEval)/(endEval - startEval);
	}
	
	
}
