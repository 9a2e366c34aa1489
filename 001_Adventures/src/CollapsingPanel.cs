/*
 * Base for panels whose sub-pane slides open and shut under a toggle button with an animated
 * toggle icon; subclasses supply Refresh.
 */
using UnityEngine;

public class CollapsingPanel : _Panel
{
    #region Controls
    public AGEcontrol SubPane = null;
    public AGEcontrol CollapseButton = null;
    public AGEcontrol BarBackdrop = null;
    public AGEmodifierTextureArray ToggleAnim = null;
    #endregion
    #region PrivateVariables

    AGEmodifierPosition paneModifier;
    bool open;
    bool collapsing;
    #endregion
    /// <summary>
    /// In collapsing mode the button and toggle icon are shown and the bar backdrop is hidden;
    /// otherwise it is the reverse.
    /// </summary>
    public void SetCollapsing(bool collapse)
    {
        collapsing = collapse;
        CollapseButton.Visible = collapsing;
        ToggleAnim.GetComponent<AGEcontrol>().Visible = collapsing;
        BarBackdrop.Visible = !collapsing;
    }

    public virtual void Refresh()
    {
        // implemented in child class
    }

    #region UIEvents
    public void OnOpenCB()
    {
        // Opening makes the sub-pane visible before its position animation starts; closing only
        // reverses the animations and leaves it visible.
        open = !open;

        if (open)
        {
            SubPane.Visible = true;
            paneModifier.StartAnimation();
            ToggleAnim.StartAnimation();
        }
        else
        {
            paneModifier.StartAnimationReverse();
            ToggleAnim.StartAnimationReverse();
        }
    }
    #endregion

    #region UnityBehaviour

    protected override void Awake()
    {
        base.Awake();

        // The sub-pane must carry an AGEmodifierPosition, and its height starts at that modifier's
        // end height.
        paneModifier = SubPane.GetComponent<AGEmodifierPosition>();
        Diagnostics.Assert(paneModifier != null, "Panel " + name + "has no pane modifier");
        SubPane.Position.height = paneModifier.EndHeight;
    }

    void Update()
    {
        
    }
    #endregion
}
