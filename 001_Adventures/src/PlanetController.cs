using UnityEngine;

/// <summary>
/// Put by the star system view on each planet it builds. The view sets FocusedPlanet to the
/// planet under the mouse; while a planet has the focus in system view its orbit eases from
/// Vector[0] (rest) to Vector[1] (focus) in FocusAnimationDuration seconds, and its population
/// blocks grow to PopulationBlockMaxScale; both go back when it loses the focus.
/// </summary>
public class PlanetController : MonoBehaviour
{
	#region Fields

	public GameObject PlanetGameObject;

	public Planet Planet;

	public float FocusAnimationDuration = 0.2f;

	public float PopulationBlockMaxScale = 1.2f;

	public Vector3[] Vector;

	private float focus;

	#endregion

	#region Properties

	public static PlanetController FocusedPlanet
	{
		get;
		set;
	}

	public static PlanetController PreviousFocusedPlanet
	{
		get;
		set;
	}

	#endregion

	#region MonoBehaviour

	protected virtual void Update()
	{
		// In planet view the view moves the orbits itself.
		if (StarSystemView.PlanetView || null == this.PlanetGameObject || null == this.Vector || this.Vector.Length < 2)
		{
			return;
		}

		float wantedFocus = (this == PlanetController.FocusedPlanet) ? 1f : 0f;
		if (wantedFocus == this.focus)
		{
			return;
		}

		float step = (this.FocusAnimationDuration > 0f) ? (Time.deltaTime / this.FocusAnimationDuration) : 1f;
		this.focus = Mathf.Clamp(this.focus + ((wantedFocus > this.focus) ? step : -step), 0f, 1f);

		Transform orbit = this.PlanetGameObject.transform.parent;
		if (null != orbit)
		{
			orbit.position = Vector3.Lerp(this.Vector[0], this.Vector[1], this.focus);
			Transform populationBlocks = orbit.Find("PopulationBlocks");
			if (null != populationBlocks)
			{
				float scale = Mathf.Lerp(1f, this.PopulationBlockMaxScale, this.focus);
				populationBlocks.localScale = new Vector3(scale, scale, scale);
			}
		}
	}

	protected virtual void OnDestroy()
	{
		if (this == PlanetController.FocusedPlanet)
		{
			PlanetController.FocusedPlanet = null;
		}

		if (this == PlanetController.PreviousFocusedPlanet)
		{
			PlanetController.PreviousFocusedPlanet = null;
		}
	}

	#endregion
}
