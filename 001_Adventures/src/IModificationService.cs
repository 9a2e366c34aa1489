
/// <summary>
/// Service that exposes a Registry through a single read-only property.
/// </summary>
public interface IModificationService : IService
{
	Registry Registry
	{
		get;
	}
}
