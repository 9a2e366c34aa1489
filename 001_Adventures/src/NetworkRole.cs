/// <summary>
/// A network role is either authority or none.
/// </summary>
public enum NetworkRole
{
	Authority,
	None
}
