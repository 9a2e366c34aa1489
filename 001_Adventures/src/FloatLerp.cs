/*
 * Linearly interpolates two boxed floats as f1 + (f2 - f1) * t, without clamping t.
 */
using UnityEngine;

public class FloatLerp : ObjectLerp {
	
	public FloatLerp() {}
	
	
	public override object GetValue (object src, object dest, float t)
	{
		float f1 = (float) src;
		float f2 = (float) dest;
		return f1 + ((f2 - f1) * t);
	}
}
