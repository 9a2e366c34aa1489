/// <summary>
/// Switches the window cursor by the name of its file.
/// </summary>
public interface ICursorService : IService
{
	void ChangeCursor(StaticString cursorKey);
}
