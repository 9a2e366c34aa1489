/// <summary>
/// Animates the AGEformAnchor on the same GameObject. Once started, each update advances timing.
/// Then, for every property whose Animate flag is set, it writes the value EvaluateValue gives
/// between the matching Start and End fields. Percentages are written as floats, and pixel margins
/// are truncated to int. ComputeExtents is called after all writes, so the anchor recomputes once
/// per update with every animated value already in place.
/// </summary>
public class AGEmodifierAnchor : AGEmodifierBase
{
    public bool AnimateLeft = false;
    public float StartLeft = 0.0f;
    public float EndLeft = 0.0f;

    public bool AnimateRight = false;
    public float StartRight = 0.0f;
    public float EndRight = 0.0f;

    public bool AnimateTop = false;
    public float StartTop = 0.0f;
    public float EndTop = 0.0f;

    public bool AnimateBottom = false;
    public float StartBottom = 0.0f;
    public float EndBottom = 0.0f;

    public bool AnimateLeftMargin = false;
    public float StartLeftMargin = 0.0f;
    public float EndLeftMargin = 0.0f;

    public bool AnimateRightMargin = false;
    public float StartRightMargin = 0.0f;
    public float EndRightMargin = 0.0f;

    public bool AnimateTopMargin = false;
    public float StartTopMargin = 0.0f;
    public float EndTopMargin = 0.0f;

    public bool AnimateBottomMargin = false;
    public float StartBottomMargin = 0.0f;
    public float EndBottomMargin = 0.0f;

	protected override void SpecificUpdate()
	{
        if (this.started == true)
        {
            this.UpdateTiming();

            // The anchor is looked up on every update. Without one, nothing is written, but the
            // timing has still advanced.
            AGEformAnchor anchor = this.GetComponent<AGEformAnchor>();
            if (anchor)
            {
                if (AnimateLeft)
                {
                    anchor.PercentLeft = this.EvaluateValue(this.StartLeft, this.EndLeft);
                }

                if (AnimateRight)
                {
                    anchor.PercentRight = this.EvaluateValue(this.StartRight, this.EndRight);
                }

                if (AnimateTop)
                {
                    anchor.PercentTop = this.EvaluateValue(this.StartTop, this.EndTop);
                }

                if (AnimateBottom)
                {
                    anchor.PercentBottom = this.EvaluateValue(this.StartBottom, this.EndBottom);
                }

                if (AnimateLeftMargin)
                {
                    // The int cast truncates toward zero, so 2.7 becomes 2 and -2.7 becomes -2,
                    // and margins step in whole pixels.
                    anchor.PixelMarginLeft = (int)this.EvaluateValue(this.StartLeftMargin, this.EndLeftMargin);
                }

                if (AnimateRightMargin)
                {
                    anchor.PixelMarginRight = (int)this.EvaluateValue(this.StartRightMargin, this.EndRightMargin);
                }

                if (AnimateTopMargin)
                {
                    anchor.PixelMarginTop = (int)this.EvaluateValue(this.StartTopMargin, this.EndTopMargin);
                }

                if (AnimateBottomMargin)
                {
                    anchor.PixelMarginBottom = (int)this.EvaluateValue(this.StartBottomMargin, this.EndBottomMargin);
                }

                // Runs even when no Animate flag is set.
                anchor.ComputeExtents();
            }
        }
    }
}
