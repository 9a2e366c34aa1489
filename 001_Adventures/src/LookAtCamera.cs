using UnityEngine;

/// <summary>
/// Turns a galaxy map element (planet billboard, halo) to face the environment camera.
/// </summary>
public class LookAtCamera : MonoBehaviour
{
	#region Methods

	public void LookAtEnvironmentCamera()
	{
		IEnvironmentService environmentService = _Services.GetService<IEnvironmentService>();
		if (null != environmentService && null != environmentService.Camera)
		{
			base.transform.LookAt(environmentService.Camera.transform);
		}
	}

	#endregion
}
