
/// <summary>
/// Holds the current Session and creates or releases it; both calls return a bool.
/// </summary>
public interface ISessionManagementService : IService
{
	Session Session
	{
		get;
	}

	bool CreateSession();

	bool ReleaseSession();
}
