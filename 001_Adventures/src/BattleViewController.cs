using UnityEngine;

/// <summary>
/// The free camera of the battle view: it orbits the player's fleet while the right mouse button
/// drags and zooms with the wheel, within its distance range.
/// </summary>
public class BattleViewController : _Behaviour, ICameraController
{
	#region Fields

	public float nearPlane = 10f;
	public float farPlane = 100000f;
	public float fieldOfView = 60f;

	public float DistanceMin = 500f;
	public float DistanceMax = 20000f;
	public float InitialDistance = 3000f;
	public float InitialPitch = 20f;
	public float RotationSpeed = 120f;
	public float ZoomSpeed = 0.2f;

	private new Camera camera;
	private float distance;
	private float pitch;
	private float yaw;

	#endregion

	#region Properties

	public Camera Camera
	{
		get { return this.camera; }
	}

	public float FarClipPlane
	{
		get { return this.farPlane; }
	}

	public float FieldOfView
	{
		get { return this.fieldOfView; }
	}

	public float NearClipPlane
	{
		get { return this.nearPlane; }
	}

	public BattleFleet PlayerBattleFleet { get; set; }

	public Transform Transform { get; private set; }

	#endregion

	#region Methods

	/// <summary>
	/// Puts the free camera behind the player's fleet, looking down at it.
	/// </summary>
	public void InitializeFreeCamPosition()
	{
		this.distance = this.InitialDistance;
		this.pitch = this.InitialPitch;
		// The yaw follows the fleet pivot, so the camera starts behind the fleet.
		this.yaw = (null != this.PlayerBattleFleet && null != this.PlayerBattleFleet.Pivot) ? this.PlayerBattleFleet.Pivot.eulerAngles.y : 0f;
		this.OnUpdateCamera();
	}

	public void OnBindCamera(Camera camera)
	{
		this.camera = camera;
		this.Transform = camera.transform;
	}

	public void OnUnbindCamera()
	{
		this.camera = null;
		this.Transform = null;
	}

	public void OnUpdateCamera()
	{
		// Without a bound camera or a fleet center nothing moves. InitializeFreeCamPosition still
		// stores its values for the next update.
		if (null == this.camera || null == this.PlayerBattleFleet || null == this.PlayerBattleFleet.Center)
		{
			return;
		}

		if (Input.GetMouseButton(1))
		{
			this.yaw += Input.GetAxis("Mouse X") * this.RotationSpeed * Time.deltaTime;
			// Pitch is kept within ±80 degrees so the view never turns over the top or bottom.
			this.pitch = Mathf.Clamp(this.pitch - Input.GetAxis("Mouse Y") * this.RotationSpeed * Time.deltaTime, -80f, 80f);
		}
		// Zoom scales the distance rather than stepping it: one wheel unit at a speed of 0.2
		// multiplies it by 0.8. The clamp also brings InitialDistance into range.
		this.distance = Mathf.Clamp(this.distance * (1f - Input.GetAxis("Mouse ScrollWheel") * this.ZoomSpeed), this.DistanceMin, this.DistanceMax);

		Vector3 center = this.PlayerBattleFleet.Center.position;
		Quaternion rotation = Quaternion.Euler(this.pitch, this.yaw, 0f);
		// The camera stands distance units back along its own forward axis, so it always faces the
		// center.
		this.Transform.position = center - rotation * Vector3.forward * this.distance;
		this.Transform.rotation = rotation;
	}

	public void Shake(Vector3 position, float power)
	{
	}

	#endregion
}
