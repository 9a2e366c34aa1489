using UnityEngine;

/// <summary>
/// Part of a 3D view that shows GUI built by a screen; the view hands it the screen's controls
/// once both exist.
/// </summary>
public abstract class Panel : MonoBehaviour
{
	#region Methods

	public abstract void BindGui(params object[] parameters);

	#endregion
}
