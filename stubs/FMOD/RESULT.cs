// Stands in for the FMOD result codes returned by every audio device call.
namespace FMOD
{
	public enum RESULT
	{
		OK,
		ERR_EVENT_ALREADY_LOADED,
	}
}
