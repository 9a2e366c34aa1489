using UnityEngine;

/// <summary>
/// Keeps a lens flare at the brightness it was authored with, until StopEmission hands it over
/// to a script that fades it (a destruction).
/// </summary>
public class LensFlareBrightnessControl : MonoBehaviour
{
	#region Fields

	private float brightness;

	#endregion

	#region Properties

	public LensFlare LensFlare
	{
		get;
		private set;
	}

	public bool StopEmission
	{
		get;
		set;
	}

	#endregion

	#region MonoBehaviour

	protected virtual void Awake()
	{
		this.LensFlare = base.GetComponent<LensFlare>();
		if (null != this.LensFlare)
		{
			this.brightness = this.LensFlare.brightness;
		}
	}

	protected virtual void Update()
	{
		if (!this.StopEmission && null != this.LensFlare)
		{
			this.LensFlare.brightness = this.brightness;
		}
	}

	#endregion
}
