using System;

using UnityEngine;


/// <summary>
/// Represents the fleet layer of the galaxy
/// </summary>
public class FleetLayer : Layer
{
    #region Fields
    public Range OpacityRange = new Range(0, 1);

    /// <summary>
    /// The flags that define what is drawn by a fleet layer pass
    /// </summary>
    [Flags]
    public enum DrawMask
    {
        Fleet = 0x1
    }


    public int Mask = 0xFF;
    #endregion


    #region Methods
    public override void Load(GalaxyView galaxyView)
    {
        base.Load(galaxyView);
    }

    public override void LoadGame()
    {
        base.LoadGame();

    }

    protected override void Fade()
    {
        float opacity = Progress * OpacityRange.Length + OpacityRange.Min;
        Shader.SetGlobalFloat("OpacityFleet", opacity);

        // The cutoff is capped at 0.01 but falls to the opacity when that is lower, so at zero
        // opacity the cutoff is also zero.
        float epsilon = Mathf.Min(.01f, opacity);
        Shader.SetGlobalFloat("_GalaxyFleetCutoff", epsilon);

        // Fleet stacks fade together with the fleets.
        Shader.SetGlobalFloat("OpacityStacking", opacity);
    }
    #endregion
}
