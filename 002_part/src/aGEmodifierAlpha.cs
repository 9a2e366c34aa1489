/*
 * Once started, each update advances timing and pushes the alpha that EvaluateValue gives between
 * StartAlpha and EndAlpha to the attached control, if any.
 */
using UnityEngine;

using Debug = UnityEngine.Debug;

public class AGEmodifierAlpha : AGEmodifierBase
{
    public float StartAlpha = 0.0f;
    public float EndAlpha = 1.0f;

	protected override void SpecificUpdate()
	{
        if (this.started == true)
        {
            this.UpdateTiming();
            
            if (this.control != null)
            {
                this.control.SetPrivateAlpha(this.EvaluateValue(this.StartAlpha, this.EndAlpha));
            }
        }
    }
}
