/*
 * Serializable record that pairs a prefab object with a VisibilityZooms string.
 */
using UnityEngine;

using System;

[Serializable]
public class LayerInfo
{
	public UnityEngine.Object Prefab;
	public string VisibilityZooms;
}
