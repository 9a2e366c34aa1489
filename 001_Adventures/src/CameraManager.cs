/*
 * Owns the scene's main camera and lets one ICameraController at a time drive it, registering
 * itself as the ICameraService. Assigning CameraController saves the camera's clip planes and
 * field of view, applies the controller's overrides, and restores the saved values when the
 * controller is replaced. Update forwards each frame to the bound controller.
 */
using System.Collections;

public class CameraManager : _Manager, IService, ICameraService
{
	public UnityEngine.Camera camera;
	
	private ICameraController cameraController;
	
	private float nearPlane;
	private float farPlane;
	private float fieldOfView;
	
	public CameraManager()
	: base()
	{
		Name = new StaticString("CameraManager");
	}
	
	public UnityEngine.Camera Camera
	{
		get;
		private set;
	}
	
	public ICameraController CameraController 
	{ 
		get {
			return cameraController; 
		} 
		
		// A controller value of 0 or less means the camera keeps its own setting, so only positive
		// values are applied and later restored. Example: with a camera field of view of 60 and
		// controller A at 40, 60 is saved and 40 applied; switching to B with 0 restores 60 and
		// keeps it.
		set {
			if (cameraController != value) {
				if (null != cameraController) {
					if (0.0f < cameraController.NearClipPlane) {
						Camera.nearClipPlane = nearPlane;
					}

					if (0.0f < cameraController.FarClipPlane) {
						Camera.farClipPlane = farPlane;
					}

					if (0.0f < cameraController.FieldOfView) {
						Camera.fieldOfView = fieldOfView;
					}
					
					cameraController.OnUnbindCamera();
				}

				cameraController = value;
				if (null != cameraController) {
					nearPlane = Camera.nearClipPlane;
					farPlane = Camera.farClipPlane;
					fieldOfView = Camera.fieldOfView;

					if (0.0f < cameraController.NearClipPlane) {
						Camera.nearClipPlane = cameraController.NearClipPlane;
					}
					
					if (0.0f < cameraController.FarClipPlane) {
						Camera.farClipPlane = cameraController.FarClipPlane;
					}
					
					if (0.0f < cameraController.FieldOfView) {
						Camera.fieldOfView = cameraController.FieldOfView;
					}
					
					cameraController.OnBindCamera(Camera);
				}
			}
		}
	}

	/// <summary>
	/// Camera is copied from the serialized field here, so CameraController must not be assigned
	/// before Awake.
	/// </summary>
	protected override void Awake() 
	{
		base.Awake();
		
		Diagnostics.Assert(null != camera, "[CameraManager] camera is not set.");
		Camera = camera;
	}

	protected override IEnumerator BindServices()
	{
		_Services.AddService<ICameraService>(this);
	
		return base.BindServices();
	}
	
	protected virtual void Update()
	{
		if (null != CameraController) {
			CameraController.OnUpdateCamera();
		}
	}
	
	bool IService.Ready { get { return base.Ready; } }
}
