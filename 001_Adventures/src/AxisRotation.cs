using UnityEngine;

/// <summary>
/// Spins its object around an axis, Speed degrees a second.
/// </summary>
public class AxisRotation : MonoBehaviour
{
	#region Fields

	public float Speed = 10f;

	public Vector3 Axis = Vector3.up;

	#endregion

	#region Methods

	/// <summary>
	/// Picks a new random direction for the axis.
	/// </summary>
	public void InitializeRandomAxis()
	{
		Vector3 axis = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f));
		this.Axis = (axis.sqrMagnitude > 0f) ? Vector3.Normalize(axis) : Vector3.up;
	}

	#endregion

	#region MonoBehaviour

	protected virtual void Update()
	{
		base.transform.Rotate(this.Axis, this.Speed * Time.deltaTime);
	}

	#endregion
}
