using UnityEngine;

public class AGEmodifierCounter : AGEmodifierBase
{
	public int StartValue = 1;
	public int EndValue = 10;
	
	protected override void SpecificUpdate() {
		if(started) {
			UpdateTiming();
			string newText = string.Empty;
			// The float result is rounded to the nearest whole number before it is appended,
			// so intermediate values show whole counts.
			newText += Mathf.RoundToInt(EvaluateValue(StartValue,EndValue));
			control.SetPrivateText(newText);
		}
	}
}
