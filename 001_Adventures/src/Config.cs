/// <summary>
/// Switches of the application's configuration, read from the registry under "/Configuration/".
/// </summary>
public static class Config
{
	/// <summary>
	/// Whether the final countdown of a lobby speeds up the simulation while it cools down.
	/// </summary>
	public static bool den_war_cooldown
	{
		get { return ApplicationService.GetMappedConfigurationValue<bool>("den_war_cooldown", false); }
	}
}
