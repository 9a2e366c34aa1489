using UnityEngine;
///
///	Purpose: Anchoring a UI element.
///	Details: You can use this script to anchor UI elements on UI forms. To do so,
///	attach this script to the AGE form element that you want to anchor (right now
///	only forms are supported). Please do so as a last step after having set up your
///	form / button / animation / whatever you want to anchor with default proportions
///	and sizes, since this script will tweak the element you attach it to.
///	You have way too many parameters that this script uses. You can use all of them
///	simultaneously without too many headaches, but this will result in crappy anchoring
///	with overlaps and inconsistent size and positions on screen. The best way to use
///	it is by applying anchoring at most on two axis (that is, four parameters).
///
///
public class AGEformAnchor : MonoBehaviour
{
	// Determine if we should attach this form to the left border.
	public bool AttachLeft = false;
	// When we attach to the left border, how far away from the left border should we be.
	public float PercentLeft = 0.0f;
	// When we attach to the left border, how far away from the left border should we be.
	public float PixelOffsetLeft = 0.0f;
	// When we attach to the left border, what margina should we leave. This margin is not
	// multiplied by any percentage or anything, it's just a fixed decision, meaning you can
	// craft a form which has a different spacing on the left and on the right side, and then
	// it will be able to pretty much cover any screen size.
	public float PixelMarginLeft = 0.0f;

	// Determine of we should attach this form to the right border.
	public bool AttachRight = false;
	// When we attach to the right border, how far away from the right border should we be.
	public float PercentRight = 100.0f;
	// When we attach to the right border, how far away from the right border should we be.
	public float PixelOffsetRight = 0.0f;
	// When we attach to the right border, what margin should we leave. This margin is not
	// multiplied by any percentage or anything, it's just a fixed decision, meaning you can
	// craft a form which has a different spacing on the left and on the right side, and then
	// it will be able to pretty much cover any screen size.
	public float PixelMarginRight = 0.0f;
	
	// Determine if we should attach this form to top border.
	public bool AttachTop = false;
	// When we attach to the top border, how far away from the top border should we be.
	public float PercentTop = 0.0f;
	// When we attach to the top border, how far away from the top border should we be.
	public float PixelOffsetTop = 0.0f;
	// When we attach to the top border, what margin should we leave. This margin is not
	// multiplied by any percentage or anything, it's just a fixed decision, meaning you can
	// craft a form which has a different spacing on the top and on the bottom side, and then
	// it will be able to pretty much cover any screen size.
	public float PixelMarginTop = 0.0f;

	// Determine if we should attach this form to bottom border.
	public bool AttachBottom = false;
	// When we attach to the bottom border, how far away from the bottom border should we be.
	public float PercentBottom = 100.0f;
	// When we attach to the bottom border, how far away from the bottom border should we be.
	public float PixelOffsetBottom = 0.0f;
	// When we attach to the bottom border, what margin should we leave. This margin is not
	// multiplied by any percentage or anything, it's just a fixed decision, meaning you can
	// craft a form which has a different spacing on the top and on the bottom side, and then
	// it will be able to pretty much cover any screen size.
	public float PixelMarginBottom = 0.0f;
		
	private AGEcontrol control;
	
	/// <summary>
	/// Sets the control's position from the anchor settings, relative to the parent control's size
	/// or the screen when there is no parent. Percentages run 0 to 100.
	/// </summary>
	public void ComputeExtents()
	{
		if (control == null)
		{
			control = GetComponent<AGEcontrol>();
			
			if (control == null)
			{
				Diagnostics.LogError("Form " + name + " has no valid control");
				return;
			}
		}
		Rect controlPos = control.Position;
		
		AGEcontrol parentControl = null;
		// At run time the AGE hierarchy gives the parent; in the editor only the transform parent
		// is available.
		if (Application.isPlaying)
		{
			parentControl = control.GetParentControl();
		}
		else if (transform.parent != null)
		{
			parentControl = transform.parent.GetComponent<AGEcontrol>();
		}
		
		float referenceWidth = Screen.width;
		float referenceHeight = Screen.height;
		if (parentControl != null)
		{
			referenceWidth = parentControl.GetPrivatePosition().width;
			referenceHeight = parentControl.GetPrivatePosition().height;
		}
		else if (transform.parent != null)
		{
			parentControl = transform.parent.GetComponent<AGEcontrol>();
			
			if (parentControl != null)
			{
				referenceWidth = parentControl.GetPrivatePosition().width;
				referenceHeight = parentControl.GetPrivatePosition().height;
			}
		}
		
		// The following shuffling is needed since screen coordinates are evaluated from bottom left.
		float epsilon = 0.5f;
		if (AttachLeft && (!AttachRight))
		{
			// Margin taken out before applying the percentage, then added back. Example: width
			// 800, margin 20, 50 percent, offset 5 gives 20 + (int)(0.5 + 390) + 5 = 415.
			controlPos.x = PixelMarginLeft + (int) (epsilon + (referenceWidth - PixelMarginLeft) * 0.01f * PercentLeft) + PixelOffsetLeft;
		}
		else if ((!AttachLeft) && AttachRight)
		{
			// The right edge sits at the percentage, so the control's own width is subtracted to
			// get x.
			controlPos.x = (int) (epsilon + (referenceWidth - PixelMarginRight) * 0.01f * PercentRight) - controlPos.width - PixelOffsetRight;
		}
		else if (AttachLeft && AttachRight)
		{
			//
			// What could we possibily mean by non-sensical states like these? We want something that overlaps? The reason
			// why such a formulation is wrong is that we want to anchor between left and right (or top and bottom), and
			// if there's an overlap, such a concept would be observed.
			//
			if (PercentLeft <= PercentRight)
			{
				controlPos.x = PixelMarginLeft + (int) (epsilon + (referenceWidth - PixelMarginLeft - PixelMarginRight) * 0.01f * PercentLeft) + PixelOffsetLeft;
				// Example: width 800, no margins, 10 to 90 percent, no offsets gives width
				// (int)(0.5 + 640) = 640.
				controlPos.width = (int) (epsilon + (referenceWidth - PixelMarginLeft - PixelMarginRight) * 0.01f * (PercentRight - PercentLeft)) - PixelOffsetRight - PixelOffsetLeft;
			}
		}
		
		if (AttachTop && (!AttachBottom))
		{
			controlPos.y = PixelMarginTop + (int) (epsilon + (referenceHeight - PixelMarginTop) * 0.01f * PercentTop) + PixelOffsetTop;
		}
		else if ((!AttachTop) && AttachBottom)
		{
			controlPos.y = (int) (epsilon + (referenceHeight - PixelMarginBottom) * 0.01f * PercentBottom) - controlPos.height - PixelOffsetBottom;
		}
		else if (AttachTop && AttachBottom)
		{
			//
			// What could we possibily mean by non-sensical states like these? We want something that overlaps? The reason
			// why such a formulation is wrong is that we want to anchor between left and right (or top and bottom), and
			// if there's an overlap, such a concept would be observed.
			//
			if (PercentTop <= PercentBottom)
			{
				controlPos.y = PixelMarginTop + (int) (epsilon + (referenceHeight - PixelMarginTop - PixelMarginBottom) * 0.01f * PercentTop) + PixelOffsetTop;
				controlPos.height = (int) (epsilon + (referenceHeight - PixelMarginTop - PixelMarginBottom) * 0.01f * (PercentBottom - PercentTop)) - PixelOffsetTop - PixelOffsetBottom;
			}
		}
		
		control.SetPrivatePosition(controlPos);
		
		// If we're at run-time then we have to update the label's position if applicable
		if (Application.isPlaying && !string.IsNullOrEmpty(control.Text))
		{
			AGEcontrolLabel label = GetComponent<AGEcontrolLabel>();
			
			if (label != null)
			{
				// The label keeps its own Position and is moved to the anchored rectangle along
				// with the control.
				label.Position = controlPos;
			}
		}
	}
}
