/// <summary>
/// Zoom level positions first, intermediate and last, with the values 0 to 2.
/// </summary>
public enum ZoomLevelType
{
	FIRST,
	INTERMEDIATE,
	LAST
}
