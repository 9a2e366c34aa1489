/*
 * Interpolates a channel between two keys. Load picks a lerp from the channel's type, and
 * GetLerpTime turns a time into a ratio between the two key times, which a curve can reshape over
 * the FromTime–EndTime window. GetValue then blends both operations' current values by that ratio.
 */
using UnityEngine;
using System;

public class ShotInterpolator : IComparable {
	private ObjectLerp lerp;
	
	public ShotInterpolator() {}
	
	
	public float EndTime {
		get;
		set;
	}
	
	
	public Key From {
		get;
		set;
	}
	
	
	public float FromTime {
		get;
		set;
	}
	
	
	/**
	 * Returns the duration of the interpolator
	 */	
	public float Duration {
		get { return this.EndTime - this.FromTime; }
	}
	
	
	public ShotInterpolatorCurve InterpolationCurve{
		get;
		set;
	}
	
	
	public Key To {
		get;
		set;
	}
	
	
	/// <summary>
	/// An unknown ChannelType is only logged, leaving lerp null, so a later GetValue throws
	/// NullReferenceException.
	/// </summary>
	public void Load (Channel parentChannel)
	{
		switch (parentChannel.ChannelType) {
			case "Vector":
				this.lerp = new VectorLerp();
			break;
			case "Quaternion":
				this.lerp = new QuaternionLerp();
			break;
			case "Float":
				this.lerp = new FloatLerp();
			break;
			default:
				Diagnostics.LogError("Cannot find a lerp method for channel type = "+ parentChannel.ChannelType);
			break;
		}
	}

	
	public int CompareTo (object obj)
	{
		if (obj is ShotInterpolator) {
			return this.From.Time.CompareTo((obj as ShotInterpolator).From.Time);
		}
        return 0;		
	}
	
	
	/**
	 * Returns the value of the interpolator for the given time
	 */
	public virtual object GetValue(float time) {		
		return this.lerp.GetValue(this.From.Operation.GetCurrentValue(), this.To.Operation.GetCurrentValue(), this.GetLerpTime(time));
	}
	

	/// <summary>
	/// Returns a fresh instance and copies no fields, so callers must set the keys and times.
	/// </summary>
	public virtual ShotInterpolator Clone() {
		return new ShotInterpolator();
	}
	
	/**
	 * Returns the interpolation time which range between [0;1] relative to the
	 * given time.
	 */
	protected virtual float GetLerpTime (float time)
	{
		// Not clamped: keys at 2 and 6 give 0.25 for time 3 and 1.5 for time 8; equal key times
		// divide by zero.
		float ret = (time - this.From.Time)/(this.To.Time - this.From.Time);
		if (this.InterpolationCurve != null) {
			ret = this.InterpolationCurve.GetYValue(ret, this.FromTime, this.EndTime);
		}
		return ret;
	}
}
