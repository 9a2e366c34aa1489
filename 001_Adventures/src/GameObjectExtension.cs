using UnityEngine;

/// <summary>
/// Helpers on game objects used by the views.
/// </summary>
public static class GameObjectExtension
{
	#region Methods

	/// <summary>
	/// Puts the object and everything under it on the layer, so that a camera culling on that
	/// layer sees the whole hierarchy.
	/// </summary>
	public static void SetLayerRecursively(this GameObject gameObject, int layer)
	{
		gameObject.layer = layer;
		foreach (Transform child in gameObject.transform)
		{
			GameObjectExtension.SetLayerRecursively(child.gameObject, layer);
		}
	}

	#endregion
}
