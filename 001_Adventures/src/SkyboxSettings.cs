using UnityEngine;

/// <summary>
/// Skybox carried by a galaxy layout or a star prefab: the material the environment's skybox
/// camera shows while its view is up, and an optional 3D backdrop the star system view spawns.
/// </summary>
public class SkyboxSettings : MonoBehaviour
{
	#region Nested types

	public enum SkyboxType
	{
		/// <summary>The main (menus and screens) skybox of the environment manager.</summary>
		Gui,
		/// <summary>This object's own skybox.</summary>
		Normal,
	}

	#endregion

	#region Fields

	public Material SkyboxMaterial;

	public UnityEngine.Object Skybox3DPrefab;

	#endregion

	#region Methods

	/// <summary>
	/// Puts the environment's skybox camera back on the given skybox; without an environment
	/// manager, or without a material of its own for Normal, nothing changes.
	/// </summary>
	public void Reset(SkyboxType skyboxType)
	{
		EnvironmentManager environmentManager = _Services.GetService<IEnvironmentService>() as EnvironmentManager;
		if (null == environmentManager)
		{
			return;
		}

		switch (skyboxType)
		{
		case SkyboxType.Gui:
			environmentManager.SkyboxCameraMaterial = environmentManager.MainSkyboxMaterial;
			break;

		case SkyboxType.Normal:
			if (null != this.SkyboxMaterial)
			{
				environmentManager.SkyboxCameraMaterial = this.SkyboxMaterial;
			}
			break;
		}
	}

	#endregion
}
