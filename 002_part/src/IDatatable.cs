/// <summary>
/// Read access to a set of elements keyed by name. Datatable&lt;T&gt; implements it, and so do the
/// databases that wrap one.
/// </summary>
public interface IDatatable<T>
{
	#region Methods

	bool Contains(string name);

	T GetValue(string name);

	T GetValue(string name, T defaultValue);

	T[] GetValues();

	bool TryGetValue(string name, out T value);

	#endregion
}
