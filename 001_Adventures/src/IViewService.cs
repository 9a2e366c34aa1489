
/// <summary>
/// Tracks the current, last and pending views, finds a view by name, and posts view changes forward
/// or back.
/// </summary>
public interface IViewService : IService
{
	IView CurrentView
	{
		get;
	}

	IView LastView
	{
		get;
	}

	IView PendingView
	{
		get;
	}

	void BackupView();

	IView FindByName(string name);

	void Flush();

	void PostViewChange(StaticString name, params object[] parameters);

	bool PostViewChangeBack();

	bool PostViewChangeBack(StaticString name, params object[] parameters);
}
