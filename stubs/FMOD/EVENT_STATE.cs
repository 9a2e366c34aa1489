// Stands in for the FMOD event states; the stand-in's events are always stopped (READY).
namespace FMOD
{
	public enum EVENT_STATE
	{
		READY,
		ERROR,
	}
}
