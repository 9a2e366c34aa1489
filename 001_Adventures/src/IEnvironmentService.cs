/// <summary>
/// The environment camera, which follows the main camera.
/// </summary>
public interface IEnvironmentService : IService
{
	UnityEngine.Camera Camera
	{
		get;
	}
}
