using UnityEngine;

/// <summary>
/// Shows a planet wonder's effects only while the orbit carrying the planet is shown: the star
/// system view scales orbits down to zero when it hides them.
/// </summary>
public class FadeWonderFXController : MonoBehaviour
{
	#region Fields

	public Transform AttachToOrbit;

	private Renderer[] renderers;

	private bool visible = true;

	#endregion

	#region MonoBehaviour

	protected virtual void Start()
	{
		this.renderers = base.GetComponentsInChildren<Renderer>();
	}

	protected virtual void LateUpdate()
	{
		bool orbitVisible = null == this.AttachToOrbit || this.AttachToOrbit.localScale.x > 0.01f;
		if (orbitVisible == this.visible || null == this.renderers)
		{
			return;
		}

		this.visible = orbitVisible;
		for (int i = 0; i < this.renderers.Length; i++)
		{
			if (null != this.renderers[i])
			{
				this.renderers[i].enabled = orbitVisible;
			}
		}
	}

	#endregion
}
