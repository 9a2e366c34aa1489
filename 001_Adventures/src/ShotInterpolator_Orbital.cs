/*
 * For two actor-position keys, swings around the actor instead of moving in a straight line; any
 * other pair of operations falls back to the base blend.
 */
using UnityEngine;

public class ShotInterpolator_Orbital : ShotInterpolator {
	
	public ShotInterpolator_Orbital() {}
	
	
	public override ShotInterpolator Clone ()
	{
		return new ShotInterpolator_Orbital();
	}
	
	
	public override object GetValue (float time)
	{
		if (! (this.From.Operation is SetActorPosition) || ! (this.To.Operation is SetActorPosition)) {			
			return base.GetValue (time);
		}
		
		SetActorPosition src = this.From.Operation as SetActorPosition;
		SetActorPosition dest = this.To.Operation as SetActorPosition;
		
		Vector3 actorPosition = (Vector3) src.GetActorPosition();
		// When the actors or dummies differ, the pivot is the midpoint of both actor positions.
		if (src.ActorName != dest.ActorName || src.Dummy != dest.Dummy) {
			Vector3 actorPosition2 = (Vector3) dest.GetActorPosition();
			actorPosition = (actorPosition + actorPosition2)/2;
		}
		
		Vector3 srcPoint = (Vector3) src.GetCurrentValue() - actorPosition;
		Vector3 destPoint = (Vector3)dest.GetCurrentValue() - actorPosition; 
		// Slerp turns the offset by angle and blends its length: with the pivot at the origin,
		// (2,0,0) to (0,0,2) at 0.5 gives about (1.41,0,1.41), not (1,0,1).
		return actorPosition + Vector3.Slerp(srcPoint, destPoint, base.GetLerpTime(time));
	}
}
