// Stands in for the FMOD music system: cues are prepared as silent prompts, parameters keep their values.
using System.Collections.Generic;

namespace FMOD
{
	public class MusicSystem
	{
		private readonly Dictionary<uint, float> parameterValues = new Dictionary<uint, float>();

		public RESULT prepareCue(uint cueId, ref MusicPrompt prompt)
		{
			prompt = new MusicPrompt();
			return RESULT.OK;
		}

		public RESULT getParameterValue(uint parameterId, ref float value)
		{
			this.parameterValues.TryGetValue(parameterId, out value);
			return RESULT.OK;
		}

		public RESULT setParameterValue(uint parameterId, float value)
		{
			this.parameterValues[parameterId] = value;
			return RESULT.OK;
		}
	}
}
