/// <summary>
/// Queue drag states: none, armed or moved.
/// </summary>
public enum QueueDragStatus
{
	NONE,
	ARMED,
	MOVED
}
