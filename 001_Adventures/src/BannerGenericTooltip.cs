/*
 * Base class for the banner tooltips: it zeroes the anchor offset, records the panel's initial
 * height in minHeight for subclasses, and leaves RegisterClasses and SetTooltipContent empty for
 * subclasses to fill.
 */
using UnityEngine;

public class BannerGenericTooltip : AGEtooltipPanel
{
    public AGEcontrol ButtonTitle;
    public AGEcontrol ButtonCaption;

    public float Margin = 4;

    protected float minHeight;

    #region AGEtooltipPanel Members

    public override void InitTooltip(float fadeDuration)
    {
        base.InitTooltip(fadeDuration);
        AnchorOffset.x = 0;
        AnchorOffset.y = 0;

        this.minHeight = this.AGEcontrol.Position.height;
    }

    public override void RegisterClasses()
    {
    }

    public override void SetTooltipContent(string tooltipClass, string content, object clientData)
    {
    }

    #endregion
}
