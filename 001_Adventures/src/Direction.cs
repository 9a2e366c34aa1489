/// <summary>
/// The way a feedback pushes a tracked value: up (DIRECT), down (INDIRECT) or not at all.
/// </summary>
public enum Direction
{
	NONE,
	DIRECT,
	INDIRECT,
}
