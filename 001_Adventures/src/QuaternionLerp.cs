/*
 * Blends two boxed quaternions with Quaternion.Lerp, which clamps t to [0,1], unlike the float and
 * vector lerps.
 */
using UnityEngine;

public class QuaternionLerp : ObjectLerp {
	
	public QuaternionLerp() {}
	
	
	public override object GetValue (object src, object dest, float t)
	{
		Quaternion q1 = (Quaternion) src;
		Quaternion q2 = (Quaternion) dest;
		return Quaternion.Lerp(q1, q2, t);
	}
	
	
}
