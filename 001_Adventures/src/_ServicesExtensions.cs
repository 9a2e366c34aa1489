/// <summary>
/// Lets a holder of the '_Services' member call the registry through it, as in
/// this._Services.GetService&lt;T&gt;().
/// </summary>
public static class _ServicesExtensions
{
	public static T GetService<T>(this _Services services) where T : class
	{
		return _Services.GetService<T>();
	}
}
