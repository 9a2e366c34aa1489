using UnityEngine;

/// <summary>
/// Camera controller of the star system view. The view places the camera; while enabled, the
/// controller keeps it looking at the system's target dummy and tilts the look up or down, at
/// most MaxInclination degrees, as the mouse leaves the screen band the system occupies.
/// </summary>
public class StarSystemViewController : _Behaviour, ICameraController
{
	#region Fields

	public float nearPlane;
	public float farPlane;
	public float fieldOfView;

	/// <summary>How fast (per second) the look eases toward the wanted tilt.</summary>
	public float Smoothness = 2f;

	private new Camera camera;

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

	public Transform Transform { get; private set; }

	public float MaxInclination { get; set; }

	public StarSystemView StarSystemView { get; set; }

	/// <summary>
	/// Screen-space y of the bottom (x) and top (y) of the system band.
	/// </summary>
	public Vector2 SystemBoundingBox { get; set; }

	public Transform TargetCameraTransform { get; set; }

	/// <summary>
	/// Offset of the looked-at point from the target dummy; zero looks straight at the system.
	/// </summary>
	public Vector3 TargetPosition { get; set; }

	#endregion

	#region ICameraController

	public void OnBindCamera(Camera mainCamera)
	{
		this.camera = mainCamera;
		this.Transform = mainCamera.transform;
		this.TargetPosition = Vector3.zero;
	}

	public void OnUnbindCamera()
	{
		this.camera = null;
	}

	public void OnUpdateCamera()
	{
		// Disabled while the view moves the camera itself (planet view and its transitions).
		if (!base.enabled || null == this.camera || null == this.TargetCameraTransform)
		{
			return;
		}

		// Inside the band no tilt; beyond it the tilt grows to MaxInclination at the screen edge.
		float mouseY = Input.mousePosition.y;
		float inclination = 0f;
		if (mouseY > this.SystemBoundingBox.y && Screen.height > this.SystemBoundingBox.y)
		{
			inclination = this.MaxInclination * Mathf.Clamp01((mouseY - this.SystemBoundingBox.y) / (Screen.height - this.SystemBoundingBox.y));
		}
		else if (mouseY < this.SystemBoundingBox.x && 0f < this.SystemBoundingBox.x)
		{
			inclination = -this.MaxInclination * Mathf.Clamp01((this.SystemBoundingBox.x - mouseY) / this.SystemBoundingBox.x);
		}

		Vector3 target = this.TargetCameraTransform.position;
		float distance = Vector3.Distance(this.Transform.position, target);
		Vector3 wantedPosition = new Vector3(0f, distance * Mathf.Tan(inclination * Mathf.Deg2Rad), 0f);
		this.TargetPosition = Vector3.Lerp(this.TargetPosition, wantedPosition, Mathf.Clamp01(Time.deltaTime * this.Smoothness));
		this.Transform.LookAt(target + this.TargetPosition);
	}

	public void Shake(Vector3 position, float power)
	{
	}

	#endregion
}
