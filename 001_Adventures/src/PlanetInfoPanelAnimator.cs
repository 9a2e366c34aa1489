using UnityEngine;

/// <summary>
/// Grows the info board of a planet to FocusScale while its planet has the focus in the star
/// system view, in AnimationDuration seconds, and shrinks it back after.
/// </summary>
public class PlanetInfoPanelAnimator : MonoBehaviour
{
	#region Fields

	public float FocusScale = 1.1f;

	public float AnimationDuration = 0.2f;

	private float focus;

	#endregion

	#region Properties

	public PlanetController MyPlanetController
	{
		get;
		set;
	}

	#endregion

	#region MonoBehaviour

	protected virtual void Update()
	{
		float wantedFocus = (null != this.MyPlanetController && this.MyPlanetController == PlanetController.FocusedPlanet) ? 1f : 0f;
		if (wantedFocus == this.focus)
		{
			return;
		}

		float step = (this.AnimationDuration > 0f) ? (Time.deltaTime / this.AnimationDuration) : 1f;
		this.focus = Mathf.Clamp(this.focus + ((wantedFocus > this.focus) ? step : -step), 0f, 1f);
		float scale = Mathf.Lerp(1f, this.FocusScale, this.focus);
		base.transform.localScale = new Vector3(scale, scale, scale);
	}

	#endregion
}
