using System;
using System.Collections.Generic;

/// <summary>
/// The registry of services, one per interface type. Managers publish their services here while
/// they bind, and every caller looks them up by the interface it needs.
/// </summary>
public sealed class _Services
{
	#region Fields
	public static readonly _Services Instance = new _Services();
	private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
	#endregion

	#region Constructors
	private _Services()
	{
	}
	#endregion

	#region Methods
	/// <summary>
	/// A later service for the same interface replaces the earlier one.
	/// </summary>
	public static void AddService<T>(T service) where T : class
	{
		Diagnostics.Assert(null != service, "[_Services] AddService: the service of type '" + typeof(T) + "' is null.");
		_Services.services[typeof(T)] = service;
	}

	/// <summary>
	/// Returns null when no service was published for T.
	/// </summary>
	public static T GetService<T>() where T : class
	{
		object service;
		if (_Services.services.TryGetValue(typeof(T), out service))
			return service as T;
		return null;
	}
	#endregion
}
