/// <summary>
/// Base of the databases, which live under the [Application] object. Ignition calls Load, which
/// reads the datatables and adds them to _Datatables; the database is Ready afterwards.
/// </summary>
public abstract class _Database : _Behaviour
{
	#region Properties
	public bool Ready { get; private set; }

	protected _Datatables _Datatables
	{
		get { return _Datatables.Instance; }
	}
	#endregion

	#region Methods
	public void Load()
	{
		Diagnostics.Log("[" + this.GetType().Name + "] Load: loading datatables...");
		this.LoadDatatables();
		this.Ready = true;
	}

	protected abstract void LoadDatatables();
	#endregion
}
