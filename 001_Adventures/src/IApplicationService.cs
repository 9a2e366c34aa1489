/// <summary>
/// The application's configuration values, by key.
/// </summary>
public interface IApplicationService : IService
{
	/// <summary>
	/// Returns the default value when the key is not configured.
	/// </summary>
	T GetMappedConfigurationValue<T>(string key, T defaultValue);
}
