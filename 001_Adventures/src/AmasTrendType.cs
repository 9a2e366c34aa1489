/// <summary>
/// Which way an Amas agent wants a value to go.
/// </summary>
public enum AmasTrendType
{
	NEUTRAL,
	UP,
	DOWN
}
