/// <summary>
/// Kinds of network compatibility error: none, restart needed, or not supported.
/// </summary>
public enum NetworkCompatibilityError
{
	None,
	NeedRestart,
	NotSupported
}
