/*
 * Animates the attached control's color: after each timing step, red, green and blue are
 * interpolated from StartColor to EndColor, and alpha is always written as 1.
 */
using UnityEngine;

public class AGEmodifierColor : AGEmodifierBase {
	public Color StartColor = Color.black;
	public Color EndColor = Color.white;
	
	protected override void SpecificUpdate() {
		if(started) {
			UpdateTiming();
			Color activeColor;
			activeColor.r = EvaluateValue(StartColor.r,EndColor.r);
			activeColor.g = EvaluateValue(StartColor.g,EndColor.g);
			activeColor.b = EvaluateValue(StartColor.b,EndColor.b);
			activeColor.a = 1.0f;
			control.SetPrivateColor(activeColor);
		}
	}
}
