// Stands in for the FMOD modes in which an event is fetched.
namespace FMOD
{
	public enum EVENT_MODE
	{
		DEFAULT,
		NONBLOCKING,
		INFOONLY,
	}
}
