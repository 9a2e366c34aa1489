/*
 * Unclamped linear blend of two boxed Vector3 values: v1 + (v2 - v1) * t.
 */
using UnityEngine;

public class VectorLerp : ObjectLerp {
	

	public VectorLerp() {}
	
	
	public override object GetValue (object src, object dest, float t)
	{
		Vector3 vector1 = (Vector3) src;
		Vector3 vector2 = (Vector3) dest;
		return vector1 + ((vector2 - vector1) * t);
	}
}
