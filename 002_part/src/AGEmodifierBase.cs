using UnityEngine;

/// <summary>
/// Base for time-driven effects on the AGEcontrol of the same object; subclasses call UpdateTiming
/// first in SpecificUpdate, then read values through EvaluateValue.
/// </summary>
public class AGEmodifierBase : MonoBehaviour {
	public float StartDelay;
	public float ReverseStartDelay;
	public bool SystemTime;
	public float Duration = 1.0f;
	public bool Repeating;
	public AGEinterpolationMode AnimationMode;
	public AnimationCurve AnimationCurve;
	public AGEtriggerMode TriggerMode;

	protected bool started;
	protected bool completed;
	protected AGEcontrol control;

	protected bool initialized;
	private float currentTime;
	private bool reverse;

	public void Init() {
		if(!initialized) {
			initialized = true;
			control = GetComponent<AGEcontrol>();
			if(control == null) {
				Diagnostics.LogError("Modifier <"+name+"> is attached to an object which has no AGEcontrol");
			}
			Reset();
		}
	}
		
	//! Reset modifier with currentTime as the animation start point
	public void Reset() {
		// Starting at minus StartDelay holds the value at its start until the delay passes,
		// because EvaluateValue clamps negative time to zero.
		currentTime = -StartDelay;
		completed = false;
		started = false;
		reverse = false;
		if(TriggerMode == AGEtriggerMode.IMMEDIATE) {
			started = true;
		}
	}
	
	//! Reset modifier with currentTime as the animation end point
	public void ResetToEnd() {
		// Time begins past Duration by ReverseStartDelay; reverse evaluation clamps to Duration,
		// so the end value holds through that delay.
		currentTime = Duration + ReverseStartDelay;
		completed = false;
		started = false;
		reverse = false;
	}

	//! Start the animation manually
	public virtual void StartAnimation() {
		if(!initialized) {
			Init();
		}
		Reset();
		started = true;
		UpdateModifier();
	}

	//! Start the animation manually in reverse way
	public virtual void StartAnimationReverse() {
		if(!initialized) {
			Init();
		}
		ResetToEnd();
		reverse = true;
		started = true;
		UpdateModifier();
	}

	//! Is animation complete?
	public bool IsComplete() { return completed; }

	//! Is animation started?
	public bool IsStarted() { return started; }
	
	//! Is animation reversed?
	public bool IsReverse() { return reverse; }

	public void UpdateModifier() {
		if(Application.isPlaying) {
			SpecificUpdate();
		}
	}
		
	//! Each modifier must override this method
	//! to define how it updates the attached AGEcontrol.
	protected virtual void SpecificUpdate() {
	}
	
	//! call this at the begining of the SpecificUpdate method
	//! of all your animations.
	//! it takes care of animation timing and repeating
	protected void UpdateTiming() {
		// Nothing advances until started; a completed animation stays frozen at its last value.
		if(started && !completed) {
			if(!reverse) {
				currentTime += Time.deltaTime;
				if(currentTime >= Duration) {
					currentTime = Duration;
					completed = true;
				}
				if(Repeating && completed) {
					// StartAnimation resets time to minus StartDelay and then updates once; adding
					// StartDelay back makes later cycles restart at once, with no delay.
					StartAnimation();
					currentTime+=StartDelay;
				}
			} else {
				currentTime -= Time.deltaTime;
				if(currentTime <= 0) {
					currentTime = 0;
					completed = true;
				}
				if(Repeating && completed){
					StartAnimationReverse();
					currentTime-=ReverseStartDelay;
				}
			}
		}
	}
	
	//! Evaluate a property value at the current time 
	//! by interpolating between min and max values.
	protected float EvaluateValue(float min, float max) {
		float ret = min;
		if(Duration > 0) {
			// Only the side the animation begins from is clamped; in forward mode time never
			// passes Duration, and in reverse it never falls below zero.
			float normalizedTime = currentTime;
			if(!reverse) {
				if(currentTime < 0) {
					normalizedTime = 0;
				}
			}
			else {
				if(currentTime > Duration) {
					normalizedTime = Duration;
				}
			}
			if(AnimationMode == AGEinterpolationMode.LINEAR) {
				// Example: Duration 2, time 0.5, min 10, max 30 gives 0.25 * 20 + 10 = 15.
				ret = (normalizedTime/Duration)* (max-min) + min;
			}
			else if(AnimationMode == AGEinterpolationMode.SQUARE) {
				ret = (normalizedTime/Duration)* (normalizedTime/Duration)*(max-min) + min;
			}
			else if(AnimationMode == AGEinterpolationMode.SQUARE_ROOT) {
				ret = Mathf.Sqrt(normalizedTime/Duration)*(max-min) + min;
			}
			else if(AnimationMode == AGEinterpolationMode.CURVE) {
				ret = AnimationCurve.Evaluate(normalizedTime/Duration)*(max-min) + min;
			}
			
		}
		else if(Duration <= 0) {
			Diagnostics.LogWarning("Non positive duration for modifier of object "+name);
		}
		return ret;
	}

	private void Start() {
		Init();
	}
}
