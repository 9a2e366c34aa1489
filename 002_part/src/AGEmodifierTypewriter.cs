/*
 * Reveals the control's text progressively. The interpolated fraction times the character count
 * taken at StartAnimation gives how many characters should show. The increase moves a per-line
 * counter, which passes to later lines when it exceeds the line length. Both values go to the
 * control, and both become -1 once the animation is complete.
 */
using UnityEngine;

public class AGEmodifierTypewriter : AGEmodifierBase
{
	private int totalChars = 0;
	private int currentGlobalChar = 0;
	private int currentCharInLine = 0;
	private int currentLine = 0;
	
	public override void StartAnimation() {
		if(!initialized) {
			Init();
		}
		totalChars = control.Text.Length;
		currentGlobalChar = 0;
		currentCharInLine = 0;
		currentLine = 0;
		control.CurrentCharInLine = 0;
		control.CurrentLine = 0;
		base.StartAnimation();
	}
	
	protected override void SpecificUpdate() {
		if(started) {
			if(!(completed)) {
				UpdateTiming();
				
				// Example: at fraction 0.5 of 40 characters, with 15 already shown, this adds 5.
				int charToAdd = (int)(EvaluateValue(0,1)*totalChars) - currentGlobalChar;
				
				currentGlobalChar+=charToAdd;
				currentCharInLine+=charToAdd;
				
				int numChars = control.GetTextLines()[currentLine].Length;
				
				while(currentLine < control.GetTextLines().Count && currentCharInLine>numChars) {
						currentLine++;
						currentCharInLine=0;
				}
				
				control.CurrentLine = currentLine;
				control.CurrentCharInLine = currentCharInLine;
			}
		}
		if(started && completed) {
			control.CurrentLine = -1;
			control.CurrentCharInLine = -1;
		}
	}
}
