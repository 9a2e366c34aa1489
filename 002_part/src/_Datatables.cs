using System;
using System.Collections.Generic;

/// <summary>
/// The registry of loaded datatables, one per interface type. Databases add their tables through
/// their '_Datatables' member while they load, and every caller looks them up by the interface it
/// needs.
/// </summary>
public sealed class _Datatables
{
	#region Fields
	public static readonly _Datatables Instance = new _Datatables();
	private static readonly Dictionary<Type, object> datatables = new Dictionary<Type, object>();
	#endregion

	#region Constructors
	private _Datatables()
	{
	}
	#endregion

	#region Methods
	/// <summary>
	/// Returns null when no datatable was added for T.
	/// </summary>
	public static T GetDatatable<T>() where T : class
	{
		object datatable;
		if (_Datatables.datatables.TryGetValue(typeof(T), out datatable))
			return datatable as T;
		return null;
	}

	/// <summary>
	/// A later datatable for the same interface replaces the earlier one.
	/// </summary>
	public void AddDatatable<T>(T datatable) where T : class
	{
		Diagnostics.Assert(null != datatable, "[_Datatables] AddDatatable: the datatable of type '" + typeof(T) + "' is null.");
		_Datatables.datatables[typeof(T)] = datatable;
	}
	#endregion
}
