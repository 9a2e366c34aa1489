/*
 * Interpolates the ScaleFactor of the AGErenderer on the same object on each update, and writes
 * nothing when no renderer is found.
 */
using UnityEngine;

public class AGEmodifierRendererScale : AGEmodifierBase
{
	public float StartScale = 1.0f;
	public float EndScale = 2.0f;
	
	protected override void SpecificUpdate() {
		if(started) {
			UpdateTiming();
			AGErenderer renderer = GetComponent<AGErenderer>();
			if(renderer) {
				renderer.ScaleFactor = EvaluateValue(StartScale,EndScale);
			}
		}
	}
}
