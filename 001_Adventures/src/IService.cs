/// <summary>
/// A service published through _Services. Callers wait for Ready before they use it.
/// </summary>
public interface IService
{
	bool Ready
	{
		get;
	}
}
