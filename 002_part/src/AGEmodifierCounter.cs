using UnityEngine;

public class AGEmodifierCounter : AGEmodifierBase
{
	public int StartValue = 1;
	public int EndValue = 10;
	
	protected override void SpecificUpdate() {
		if(started) {
			UpdateTiming();
			string newText = string.Empty;
			// The float result is appended without rounding, so intermediate values show decimals,
			// for example 5.5.
			newText += EvaluateValue(StartValue,EndValue);
			control.SetPrivateText(newText);
		}
	}
}
