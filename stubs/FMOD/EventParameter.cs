// Stands in for an FMOD event parameter: setting its value does nothing.
namespace FMOD
{
	public class EventParameter
	{
		public RESULT setValue(float value)
		{
			return RESULT.OK;
		}
	}
}
