using System.Collections;

/// <summary>
/// Serves the application's configuration values, which the registry holds under
/// "/Configuration/" + key.
/// </summary>
public class ApplicationService : _Manager, IService, IApplicationService
{
	#region Constructors
	public ApplicationService()
	{
		this.Name = new StaticString("ApplicationService");
	}
	#endregion

	#region Properties
	bool IService.Ready
	{
		get { return base.Ready; }
	}
	#endregion

	#region Methods
	public static T GetMappedConfigurationValue<T>(string key, T defaultValue)
	{
		// A key "Volume" is read from "/Configuration/Volume"; defaultValue is handed to the
		// registry for the missing case.
		return Application.Registry.GetValue<T>(new StaticString("/Configuration/" + key), defaultValue);
	}

	/// <summary>
	/// Forwards to the static member, so both give the same result for a key.
	/// </summary>
	T IApplicationService.GetMappedConfigurationValue<T>(string key, T defaultValue)
	{
		return ApplicationService.GetMappedConfigurationValue<T>(key, defaultValue);
	}

	protected override IEnumerator BindServices()
	{
		// Registered before base.BindServices runs.
		_Services.AddService<IApplicationService>(this);
		return base.BindServices();
	}
	#endregion
}
