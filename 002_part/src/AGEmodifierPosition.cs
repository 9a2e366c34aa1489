/*
 * Animates the control's position rectangle: after each timing step, every enabled field (x, y,
 * width, height) is interpolated and written back, while disabled fields keep the control's
 * current value.
 */
using UnityEngine;

public class AGEmodifierPosition : AGEmodifierBase {
	public bool AnimateX;
	public float StartX;
	public float EndX;
	public bool AnimateY;
	public float StartY;
	public float EndY;
	public bool AnimateWidth;
	public float StartWidth;
	public float EndWidth;
	public bool AnimateHeight;
	public float StartHeight;
	public float EndHeight;
	
	protected override void SpecificUpdate() {
		if(started) {
			UpdateTiming();
			Rect pos = control.GetPrivatePosition();
			if(AnimateX) {
				// The cast truncates toward zero, so 12.7 becomes 12 and -3.4 becomes -3.
				pos.x = (int)EvaluateValue(StartX,EndX);
			}
			if(AnimateY) {
				pos.y = (int)EvaluateValue(StartY,EndY);
			}
			if(AnimateWidth) {
				pos.width = (int)EvaluateValue(StartWidth,EndWidth);
			}
			if(AnimateHeight) {
				pos.height = (int)EvaluateValue(StartHeight,EndHeight);
			}
			control.SetPrivatePosition(pos);
		}
	}
}
