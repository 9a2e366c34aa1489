// Stands in for an FMOD event group, whose event data the stand-in never loads.
namespace FMOD
{
	public class EventGroup
	{
		public RESULT freeEventData()
		{
			return RESULT.OK;
		}
	}
}
