/*
 * Keeps a secondary environment camera, and an optional skybox camera, following the main camera
 * that ICameraService supplies. BindServices waits for that service before registering
 * IEnvironmentService. LateUpdate then copies aspect, field of view or orthographic size, rotation
 * and a Drag-scaled position from the main camera each frame. Awake must already have assigned the
 * camera fields, and the Skybox component is looked up under the environment camera's hierarchy.
 */
using System;
using System.Collections;

using UnityEngine;

public class EnvironmentManager : _Manager, IService, IEnvironmentService
{
	public UnityEngine.Camera camera;
	public UnityEngine.Camera skyboxCamera;
	
	public Material MainSkyboxMaterial = null;
	public AnimationCurve ScaleSkyboxCameraFocal = null;
	
	public bool bindFov = true;
	public bool bindSkyboxFov = true;
	public Range SkyboxCameraThresholds = new Range(30.0f, 80.0f);
	
	private ICameraService cameraService;
	
	public EnvironmentManager()
	: base() 
	{ 
		// Drag defaults to 0, so the environment camera stays at the origin and only turns with
		// the main camera unless Drag is raised; at 1 it matches the main camera's position.
		Drag = 0.0f;
		Name = new StaticString("EnvironmentManager");
	}
	
	public UnityEngine.Camera Camera
	{
		get;
		private set;
	}
	
	public UnityEngine.Transform CameraTransform
	{
		get;
		private set;
	}
	
	public float Drag
	{
		get;
		set;
	}

	public UnityEngine.Skybox Skybox
	{
		get;
		private set;
	}
	
	public UnityEngine.Camera SkyboxCamera
	{
		get;
		private set;
	}
	
	public UnityEngine.Transform SkyboxCameraTransform
	{
		get;
		private set;
	}

	/// <summary>
	/// Returns null, and ignores writes, when no Skybox was found in Awake.
	/// </summary>
	public Material SkyboxCameraMaterial
	{
		get {
			if (null != Skybox) {
				return Skybox.material;
			}
			
			return null;
		}
	
		set {
			if (null != Skybox) {
				Skybox.material = value;
			}
		}
	}
	
	protected override void Awake() 
	{
		base.Awake();
		
		Diagnostics.Assert(null != camera, "[EnvironmentManager] camera is not set.");
		Camera = camera;
		
		CameraTransform = camera.transform;
		
		SkyboxCamera = skyboxCamera;
		if (null != SkyboxCamera) {
			SkyboxCamera.clearFlags = CameraClearFlags.SolidColor;
			SkyboxCameraTransform = SkyboxCamera.transform;
			
			// Only searched when a skybox camera is assigned; the first Skybox found is used,
			// including inactive ones.
			Skybox[] skyboxes = Camera.gameObject.GetComponentsInChildren<Skybox>(true);
			if (0 < skyboxes.Length) {
				Skybox = skyboxes[0];
			}
		}
		
		Diagnostics.Assert(null != MainSkyboxMaterial, "[EnvironmentManager] main skybox material is not set");
	}
	
	protected override IEnumerator BindServices()
	{
		yield return StartCoroutine(BindService<ICameraService>( (service) => 
		{ 
			cameraService = service;
		} ));
		
		_Services.AddService<IEnvironmentService>(this);
		
		base.BindServices();
	}

	/// <summary>
	/// Runs after the frame's Update calls, so the main camera's transform it copies is already
	/// current for this frame.
	/// </summary>
	protected virtual void LateUpdate() 
	{
		Diagnostics.Assert(Ready);
		
		UnityEngine.Camera m_camera = cameraService.Camera;
		
		Camera.aspect = m_camera.aspect;
		
		if (bindFov) {
			if (!m_camera.orthographic) {
				camera.fieldOfView = m_camera.fieldOfView;
				
				if (bindSkyboxFov && null != skyboxCamera) {
					// Example: a main field of view of 60 and a curve returning 1.5 at 60 give 90,
					// which is clamped to the default 30–80 range as 80; the environment camera
					// then takes 80 too.
					skyboxCamera.fieldOfView = m_camera.fieldOfView * ScaleSkyboxCameraFocal.Evaluate(m_camera.fieldOfView);
					skyboxCamera.fieldOfView = Mathf.Clamp(skyboxCamera.fieldOfView, SkyboxCameraThresholds.Min, SkyboxCameraThresholds.Max);
					camera.fieldOfView = skyboxCamera.fieldOfView;
				}
			} else {
				camera.orthographicSize = m_camera.orthographicSize;
				
				// In orthographic mode the skybox camera takes the orthographic size, and the
				// environment camera copies the skybox camera's current field of view.
				if (bindSkyboxFov && null != skyboxCamera) {
					skyboxCamera.orthographicSize = m_camera.orthographicSize;
					camera.fieldOfView = skyboxCamera.fieldOfView;
				}
			}
		}
		
		// Example: a main camera at (10, 0, 20) with Drag 0.1 puts this camera at (1, 0, 2).
		CameraTransform.position = m_camera.transform.position * Drag;
		camera.transform.rotation = m_camera.transform.rotation;

		if (null != SkyboxCamera) {
			SkyboxCameraTransform.rotation = m_camera.transform.rotation;
		}
	}
	
	bool IService.Ready { get { return base.Ready; } }
}
