/*
 * Animates an AGEcontrolSector's angles and radii: after each timing step, every enabled property
 * is interpolated and passed to the sector's setter, and disabled ones are left untouched.
 */
using UnityEngine;

public class AGEmodifierSector : AGEmodifierBase
{
	public bool AnimateStartAngle;
	public float StartStartAngle;
	public float EndStartAngle;
	public bool AnimateEndAngle;
	public float StartEndAngle;
	public float EndEndAngle;
	public bool AnimateInnerRadius;
	public float StartInnerRadius;
	public float EndInnerRadius;
	public bool AnimateOuterRadius;
	public float StartOuterRadius;
	public float EndOuterRadius;
	
	protected override void SpecificUpdate() {
		if(started) {
			UpdateTiming();
			// The sector component is looked up on the control's object on every update.
			AGEcontrolSector sector = control.GetComponent<AGEcontrolSector>();
			if(AnimateStartAngle) {
				// The cast truncates angles to whole numbers, while the radii keep their
				// fractions.
				sector.SetPrivateStartAngle((int)EvaluateValue(StartStartAngle,EndStartAngle));
			}
			if(AnimateEndAngle) {
				sector.SetPrivateEndAngle((int)EvaluateValue(StartEndAngle,EndEndAngle));
			}
			if(AnimateInnerRadius) {
				sector.SetPrivateInnerRadius(EvaluateValue(StartInnerRadius,EndInnerRadius));
			}
			if(AnimateOuterRadius) {
				sector.SetPrivateOuterRadius(EvaluateValue(StartOuterRadius,EndOuterRadius));
			}
		}
	}
}
