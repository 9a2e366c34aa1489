using System;
using System.Collections;
using System.Linq;

/// <summary>
/// Base of the application's managers, which live under the [Application] object. Ignition runs
/// BindServices as a coroutine, in which a manager waits for the services it needs and publishes
/// its own; the manager is Ready once it has finished.
/// </summary>
public abstract class _Manager : _Behaviour
{
	#region Properties
	public bool IsGameLoaded { get; private set; }
	public StaticString Name { get; protected set; }
	public bool Ready { get; private set; }
	#endregion

	#region Methods
	public IEnumerator Ignite()
	{
		Diagnostics.Log("[" + this.Name + "] Ignite: binding services...");
		yield return this.StartCoroutine(this.BindServices());
		this.Ready = true;
		Diagnostics.Log("[" + this.Name + "] Ignite: ready.");
	}

	public virtual void LoadGame()
	{
		Diagnostics.Assert(!this.IsGameLoaded, "[" + this.Name + "] LoadGame: game was already loaded.");
		this.IsGameLoaded = true;
	}

	public virtual void UnloadGame()
	{
		this.IsGameLoaded = false;
	}

	/// <summary>
	/// Waits until a ready service of type T is published, then hands it to the callback if any.
	/// </summary>
	protected IEnumerator BindService<T>(Action<T> callback = null) where T : class, IService
	{
		T service = _Services.GetService<T>();
		while (null == service || !service.Ready)
		{
			yield return null;
			service = _Services.GetService<T>();
		}

		if (null != callback)
			callback(service);
	}

	/// <summary>
	/// The overrides publish their services and end by calling the base, which has nothing left to
	/// wait for.
	/// </summary>
	protected virtual IEnumerator BindServices()
	{
		return Enumerable.Empty<object>().GetEnumerator();
	}
	#endregion
}
