// Stands in for the FMOD network profiler link; there is nothing to profile.
namespace FMOD
{
	public static class NetEventSystem
	{
		public static RESULT update()
		{
			return RESULT.OK;
		}

		public static RESULT shutDown()
		{
			return RESULT.OK;
		}
	}
}
