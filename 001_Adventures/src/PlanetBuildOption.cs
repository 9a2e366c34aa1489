
/*
 * Shows one planet build choice as an icon button whose click sends the element's name to a
 * caller-given method, while SetMode switches between hidden, available, in-progress and disabled
 * looks.
 */
using UnityEngine;

public class PlanetBuildOption : MonoBehaviour
{
    public AGEcontrol AGEcontrol;

    public AGEcontrolButton OptionButton;

    public AGEcontrol Available;

    public AGEcontrol InProgress;

    float delayMultiplier = 0.2f;

    /// <summary>
    /// A non-negative rank removes the form anchor and staggers the Available fade-in by 0.2 per
    /// rank, e.g. rank 3 starts after 0.6; a negative rank leaves the anchor and delay untouched.
    /// </summary>
    public void SetContent(string elementName, _GuiDatatableElement element, int tableRank, string selectMethod, GameObject selectObject)
    {
        if(tableRank >= 0) {
            var anchor = GetComponent<AGEformAnchor>();
            if(anchor != null) {
                Destroy(anchor);
            }
            Available.GetComponent<AGEmodifierAlpha>().StartDelay = delayMultiplier * tableRank;
            Available.GetComponent<AGEmodifierAlpha>().Reset();
        } 
        this.OptionButton.Image = AGEmanager.Instance.FindDynamicTexture(element.Icon.Small, false);
        this.OptionButton.OnActivateMethod = selectMethod;
        this.OptionButton.OnActivateObject = selectObject;
        this.OptionButton.OnActivateData = elementName;
    }

    public void SetMode(PlanetBuildOptionMode mode)
    {

        // Every mode starts from a disabled baseline: row visible, no clipping, button disabled
        // with fading, both markers hidden; DISABLED and unknown modes keep it.
        this.AGEcontrol.Visible = true;
        this.AGEcontrol.ClipContent = false;

        this.OptionButton.FadeOnDisable = true;
        this.OptionButton.Enable = false;
        this.InProgress.Visible = false;
        this.Available.Visible = false;

        switch (mode)
        {
            case PlanetBuildOptionMode.HIDDEN:
                // HIDDEN differs from DISABLED only in turning off FadeOnDisable; the row itself
                // stays visible.
                this.OptionButton.FadeOnDisable = false;
                this.OptionButton.Enable = false;
                break;
            case PlanetBuildOptionMode.AVAILABLE:
                this.Available.Visible = true;
                this.OptionButton.Enable = true;
                break;
            case PlanetBuildOptionMode.IN_PROGRESS:
                this.InProgress.Visible = true;
                this.AGEcontrol.ClipContent = true;
                break;
            case PlanetBuildOptionMode.DISABLED:
            default:
                break;
        }

    }
}
