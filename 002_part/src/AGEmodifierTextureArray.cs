/*
 * Shows frames in sequence: an index interpolated from 0 to the last one, then truncated, picks
 * the control's texture.
 */
using UnityEngine;

public class AGEmodifierTextureArray : AGEmodifierBase {
	public int CurrentFrame = 0;
	public Texture2D[] TextureArray;
	
	protected override void SpecificUpdate() {
		if(started) {
			UpdateTiming();
			control.SetPrivateImage(TextureArray[(int) EvaluateValue(0,TextureArray.Length-1)]);
		}
	}
}
