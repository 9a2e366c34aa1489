/*
 * Base class for UI panels that drive the AGEcontrol on the same GameObject, fetched in Awake.
 * Show enables before making the panel visible, and Hide disables before hiding. Each call acts
 * only when the state actually changes.
 */
using UnityEngine;

public abstract class _Panel : MonoBehaviour
{
	#region Fields and Properties

	public AGEcontrol AGEcontrol { get; private set; }
	public bool IsGameLoaded { get; private set; }
	public string Name { get { return base.name; } }

	#endregion

	#region Methods

	//Called when the panel is visible again
	public virtual void Show(params object[] parameters)
	{
		if ((null != this.AGEcontrol) && (!this.AGEcontrol.Visible))
		{
			this.Enable();
			this.AGEcontrol.Visible = true;
		}
	}

	//Called when the panel is hidden
	public virtual void Hide()
	{
		if ((null != this.AGEcontrol) && (this.AGEcontrol.Visible))
		{
			this.Disable();
			this.AGEcontrol.Visible = false;
		}
	}

	//Called when the panel is enabled
	public virtual void Enable()
	{
		if ((null != this.AGEcontrol) && (!this.AGEcontrol.Enable))
			this.AGEcontrol.Enable = true;
	}

	//Called when the panel is disabled
	public virtual void Disable()
	{
		if ((null != this.AGEcontrol) && (this.AGEcontrol.Enable))
			this.AGEcontrol.Enable = false;
	}

	public virtual void Load()
	{}

	public virtual void Unload() {}

	public virtual void LoadGame()
	{
		// Calling LoadGame twice without an UnloadGame in between fails this assertion.
		Diagnostics.Assert(!this.IsGameLoaded, "[_Panel] LoadGame: game was already loaded, did you consider calling 'UnloadGame' already?", "(name = '" + this.Name + "')");
		this.IsGameLoaded = true;
	}

	public virtual void UnloadGame()
	{
		// The panel is hidden first, even when no game was loaded.
		this.Hide();
		
		if (this.IsGameLoaded)
		{
			this.IsGameLoaded = false;
		}
	}

	#endregion

	#region MonoBehaviour

	protected virtual void Awake()
	{
		// Until Awake runs, AGEcontrol is null and Show, Hide, Enable and Disable do nothing.
		this.AGEcontrol = this.GetComponent<AGEcontrol>();
	}

	#endregion
}
