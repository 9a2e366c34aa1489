/// <summary>
/// Research zoom levels HIGH, MEDIUM, LOW and MAX, with the values 0 to 3.
/// </summary>
public enum ResearchZoom
{
	HIGH,
	MEDIUM,
	LOW,
	MAX
}
