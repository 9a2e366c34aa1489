/*
 * Base interpolator over boxed values; subclasses unbox and blend them, and this default returns
 * null.
 */
using UnityEngine;

public class ObjectLerp  {
	
	public ObjectLerp() {}
		
	
	public virtual object GetValue(object src, object dest, float t) {
		return null;
	}
}
