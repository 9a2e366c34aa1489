/// <summary>
/// Carries the star system that an exploration event concerns.
/// </summary>
public class SystemExploredEventArgs
{
	public SystemExploredEventArgs(StarSystem starSystem)
	{
		this.StarSystem = starSystem;
	}

	public StarSystem				StarSystem				{ get; private set; }
}
