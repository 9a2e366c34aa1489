using System;
using UnityEngine;

/// <summary>
/// Makes and removes the game's objects. The options say how the view mapper builds an object
/// for a simulation object; here an object is always a plain copy of its prefab.
/// </summary>
public static class _GameObject
{
	#region Methods
	public static void Destroy(UnityEngine.Object obj)
	{
		UnityEngine.Object.Destroy(obj);
	}

	public static void DestroyImmediate(UnityEngine.Object obj)
	{
		UnityEngine.Object.DestroyImmediate(obj);
	}

	public static UnityEngine.Object Instantiate(UnityEngine.Object original, InstantiateOption options = InstantiateOption.None)
	{
		if (null == original)
			return null;
		return UnityEngine.Object.Instantiate(original);
	}

	/// <summary>
	/// Scales the particles of the object and of its children by the factor.
	/// </summary>
	public static void ScaleAllParticleComponents(GameObject gameObject, float scale)
	{
		foreach (ParticleSystem particleSystem in gameObject.GetComponentsInChildren<ParticleSystem>(true))
			particleSystem.startSize *= scale;

		foreach (ParticleEmitter particleEmitter in gameObject.GetComponentsInChildren<ParticleEmitter>(true))
		{
			particleEmitter.minSize *= scale;
			particleEmitter.maxSize *= scale;
		}
	}
	#endregion

	#region Nested types
	[Flags]
	public enum InstantiateOption
	{
		None = 0,
		CloneOnly = 1,
		BuildDummy = 2,
		PreserveLocalTransform = 4,
		ReferenceToSimulation = 8
	}
	#endregion
}
