using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The flight path of a fleet in a battle layout: a bezier curve through its control points,
/// walked by distance. IsRightSided tells on which side of the battle the fleet flies.
/// </summary>
public class Spline : MonoBehaviour
{
	public Transform[] ControlPoints = new Transform[0];

	public bool IsRightSided;

	/// <summary>
	/// Seconds the fleet's ships take to arrive through their vortex; zero starts them at once.
	/// </summary>
	public float FleetSpawnDelay;

	public float Precision = 10f;

	private BezierCurve curve;

	#region Properties

	public float Distance
	{
		get { return this.Curve.CurveLength; }
	}

	private BezierCurve Curve
	{
		get
		{
			if (null == this.curve)
			{
				Transform[] controlPoints = this.ControlPoints;
				if (0 == controlPoints.Length)
				{
					List<Transform> children = new List<Transform>();
					foreach (Transform child in this.transform)
					{
						children.Add(child);
					}
					controlPoints = children.ToArray();
				}

				Vector3[] points = new Vector3[controlPoints.Length];
				for (int index = 0; index < points.Length; index++)
				{
					points[index] = controlPoints[index].position;
				}
				this.curve = new BezierCurve(points, this.Precision, 180f, 1f);
				this.curve.BuildCurve();
			}
			return this.curve;
		}
	}

	#endregion

	#region Methods

	public void ArcSplinePosition(float distance, out Vector3 position, out Quaternion rotation)
	{
		this.Curve.GetCurvePositionAndRotation(Mathf.Max(0f, distance), out position, out rotation);
	}

	#endregion
}
