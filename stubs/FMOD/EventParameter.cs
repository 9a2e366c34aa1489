// Stands in for an FMOD event parameter: it keeps its value.
namespace FMOD
{
	public class EventParameter
	{
		private float value;

		public RESULT setValue(float value)
		{
			this.value = value;
			return RESULT.OK;
		}

		public RESULT getValue(ref float value)
		{
			value = this.value;
			return RESULT.OK;
		}
	}
}
