/// <summary>
/// The main camera, driven by one camera controller at a time.
/// </summary>
public interface ICameraService : IService
{
	UnityEngine.Camera Camera
	{
		get;
	}

	ICameraController CameraController
	{
		get;
		set;
	}
}
