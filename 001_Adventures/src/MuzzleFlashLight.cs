using UnityEngine;

/// <summary>
/// The light of a muzzle flash: lit on each shot, it fades out over its duration.
/// </summary>
public class MuzzleFlashLight : MonoBehaviour
{
	public float Duration = 0.1f;

	public float Intensity = 1f;

	private Light flashLight;
	private float remaining;

	public void Flash()
	{
		this.remaining = this.Duration;
		if (null != this.flashLight)
		{
			this.flashLight.intensity = this.Intensity;
			this.flashLight.enabled = true;
		}
	}

	private void Awake()
	{
		this.flashLight = this.GetComponent<Light>();
		if (null != this.flashLight)
		{
			this.flashLight.enabled = false;
		}
	}

	private void Update()
	{
		if (null == this.flashLight || !this.flashLight.enabled)
		{
			return;
		}
		this.remaining -= Time.deltaTime;
		if (0f >= this.remaining)
		{
			this.flashLight.enabled = false;
			return;
		}
		this.flashLight.intensity = this.Intensity * this.remaining / this.Duration;
	}
}
