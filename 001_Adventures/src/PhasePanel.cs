/*
 * Shows one phase as a colored ring sector with its number placed in the middle of the arc. Init
 * finds the two child controls and sets up the color animation, SetContent sets the arc from start
 * and end fractions, Update keeps the label centered on the arc, and BeginPhase and EndPhase play
 * the color animation forward or back.
 */
using System;
using UnityEngine;

public class PhasePanel : _Panel {
    #region Controller-linking members
    private AGEcontrolSector phaseSector;
    private AGEcontrolLabel phaseNumber;
    #endregion

    #region designer-linking members
    public Color ActivePhaseColor;
    public Color IdlePhaseColor;
    #endregion

    #region Private methods
    public void Init()
    {
        // Find controls.
        foreach (Transform element in this.transform)
        {
            // Children are matched by name suffix; if several match, the last one found is used.
            if (element.name.EndsWith("PhaseSector"))
            {
                this.phaseSector = element.GetComponent<AGEcontrolSector>();
            }
            else if (element.name.EndsWith("PhaseNumber"))
            {
                this.phaseNumber = element.GetComponent<AGEcontrolLabel>();
            }
        }
        this.phaseNumber.Image = null;
        this.phaseNumber.Tooltip = string.Empty;
        this.phaseSector.LocalColor = this.IdlePhaseColor;

        // The color animation goes from the idle color to the active color, so BeginPhase lights
        // the sector and EndPhase dims it again.
        AGEmodifierColor modifier = this.phaseSector.GetComponent<AGEmodifierColor>();
        modifier.StartColor = this.IdlePhaseColor;
        modifier.EndColor = this.ActivePhaseColor;
    }

    #endregion

    #region Public methods

    public void SetContent(int phaseNumber, float startTime, float endTime)
    {
        this.phaseNumber.Text = phaseNumber.ToString();
        // Fractions of a full turn become degrees, with one degree trimmed at each end. For
        // example, 0.25 to 0.5 gives 91 to 179 degrees.
        this.phaseSector.StartAngleDegrees = (360.0f * startTime) + 1.0f;
        this.phaseSector.EndAngleDegrees = (360.0f * endTime) - 1.0f;
    }

    public void Update()
    {
        if (this.AGEcontrol.Visible)
        {
            Vector2 center = Vector2.zero;
            center.x = 0.5f * this.phaseSector.GetPrivatePosition().width;
            center.y = 0.5f * this.phaseSector.GetPrivatePosition().height;
            float angle = 0.5f * (this.phaseSector.StartAngleDegrees + this.phaseSector.EndAngleDegrees);
            // With y growing downward in the placement below, 0 degrees puts the label above the
            // center and 90 degrees to its right.
            angle = Mathf.Deg2Rad * (90.0f - angle);
            // The mean of the inner and outer radius factors places the label halfway across the
            // ring's thickness.
            float distanceToCenter = 0.5f * (this.phaseSector.InnerRadiusFactor + this.phaseSector.OuterRadiusFactor);
            this.phaseNumber.Position.x = center.x + (0.5f * distanceToCenter * this.phaseSector.GetPrivatePosition().width * Mathf.Cos(angle)) - (0.5f * this.phaseNumber.Position.width);
            this.phaseNumber.Position.y = center.y - (0.5f * distanceToCenter * this.phaseSector.GetPrivatePosition().height * Mathf.Sin(angle)) - (0.5f * this.phaseNumber.Position.height);
        }
    }

    public void BeginPhase()
    {
        this.phaseSector.GetComponent<AGEmodifierColor>().StartAnimation();
    }

    public void EndPhase()
    {
        this.phaseSector.GetComponent<AGEmodifierColor>().StartAnimationReverse();
    }
    #endregion
}
