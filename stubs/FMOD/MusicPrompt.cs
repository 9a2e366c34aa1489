// Stands in for an FMOD music prompt (a prepared music cue); it plays nothing.
namespace FMOD
{
	public class MusicPrompt
	{
		public RESULT begin()
		{
			return RESULT.OK;
		}

		public RESULT end()
		{
			return RESULT.OK;
		}
	}
}
