/*
 * Centres a numbered marker on a point and restarts its fade; a number of 0 leaves the marker
 * untouched.
 */
using UnityEngine;
public class TutorialLocation : MonoBehaviour
{
    public AGEcontrol AGEcontrol;
    public AGEcontrol ItemNumber;
    public AGEmodifierAlpha ModifierAlpha;
    public void SetContent(float x, float y, int number)
    {
        if (number != 0)
        {
            this.ModifierAlpha.Reset();
            // With x 100 and width 32, the marker's left edge goes to 100 − 16 = 84.
            this.AGEcontrol.Position.x = x - Mathf.Round(this.AGEcontrol.Position.width * 0.5f);
            this.AGEcontrol.Position.y = y - Mathf.Round(this.AGEcontrol.Position.height * 0.5f);
            this.AGEcontrol.SetPrivatePosition(this.AGEcontrol.Position);
            this.ItemNumber.Text = number.ToString();
        }
    }
}
