using UnityEngine;

/// <summary>
/// The object that holds the battle effects spawned outside of any ship.
/// </summary>
public static class Effects
{
	private static GameObject gameObject;

	public static GameObject GameObject
	{
		get
		{
			if (null == Effects.gameObject)
			{
				Effects.gameObject = new GameObject("Effects");
			}
			return Effects.gameObject;
		}
	}
}
