using UnityEngine;

/// <summary>
/// Marks a lens flare whose brightness is driven by script (destruction fades it out).
/// </summary>
public class LensFlareBrightnessControl : MonoBehaviour
{
	#region Properties

	public LensFlare LensFlare
	{
		get;
		private set;
	}

	#endregion

	#region MonoBehaviour

	protected virtual void Awake()
	{
		this.LensFlare = base.GetComponent<LensFlare>();
	}

	#endregion
}
