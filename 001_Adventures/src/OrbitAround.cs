using UnityEngine;

/// <summary>
/// Keeps its object circling the Orbit transform around Axis, RotationSpeed degrees a second.
/// </summary>
public class OrbitAround : MonoBehaviour
{
	#region Fields

	public Transform Orbit;

	public float RotationSpeed = 1f;

	public Vector3 Axis = Vector3.up;

	#endregion

	#region MonoBehaviour

	protected virtual void Update()
	{
		if (null != this.Orbit)
		{
			base.transform.RotateAround(this.Orbit.position, this.Axis, this.RotationSpeed * Time.deltaTime);
		}
	}

	#endregion
}
