/*
 * Draws one sector of a circular stats gauge with its rounded value placed at the middle of the
 * sector, then starts the sector modifier's animation over the same angles.
 */
using UnityEngine;

public class StatsGauge : _Behaviour
{
   public AGEcontrolSector Sector;
   public AGEcontrol ValueBackdrop;
   public AGEcontrol Value;
   public AGEmodifierSector Modifier;

   public void SetContent(float start, float end, Color color, float value)
   {
      this.Sector.LocalColor = color;
      this.Sector.StartAngleDegrees = start;
      this.Sector.EndAngleDegrees = end;
      this.Value.Text = Mathf.Round(value).ToString();
      
      // Set position of the value regarding to the center of the sector.
      float angleRadian = 0.017453292f * (90f -0.5f * (start + end)); // Angle in radian.
      // Half the mean of the inner and outer radius factors, scaled by the sector width, sets how
      // far the label sits from the centre.
      float basePosValueX = 0.5f * this.Sector.Position.width * 0.5f*(this.Sector.InnerRadiusFactor + this.Sector.OuterRadiusFactor);
      this.Value.Position.x = this.Sector.Position.width * 0.5f - this.Value.Position.width * 0.5f  + basePosValueX * Mathf.Cos(angleRadian);
      // The sine term is subtracted, so a positive sine lowers y.
      this.Value.Position.y = this.Sector.Position.height * 0.5f - this.Value.Position.height * 0.5f - basePosValueX * Mathf.Sin(angleRadian);
      this.ValueBackdrop.Position.x = this.Value.Position.x + 1;
      this.ValueBackdrop.Position.y = this.Value.Position.y;
      this.ValueBackdrop.Z = 0.99f;
      this.Value.Z = 0.99f;
      
      this.Modifier.StartEndAngle = this.Sector.StartAngleDegrees;
      this.Modifier.EndEndAngle = this.Sector.EndAngleDegrees;
      this.Modifier.StartAnimation();
   }
}
