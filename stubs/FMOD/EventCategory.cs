// Stands in for an FMOD event category (a mixer group): it keeps its mute flag and volume.
namespace FMOD
{
	public class EventCategory
	{
		private bool mute;
		private float volume = 1f;

		public RESULT getMute(ref bool mute)
		{
			mute = this.mute;
			return RESULT.OK;
		}

		public RESULT setMute(bool mute)
		{
			this.mute = mute;
			return RESULT.OK;
		}

		public RESULT getVolume(ref float volume)
		{
			volume = this.volume;
			return RESULT.OK;
		}

		public RESULT setVolume(float volume)
		{
			this.volume = volume;
			return RESULT.OK;
		}
	}
}
