// Stands in for the FMOD event (a sound instance of the audio device): it keeps its parameters, plays
// nothing and reports stopped.
using System.Collections.Generic;

namespace FMOD
{
	public class Event
	{
		private readonly Dictionary<string, EventParameter> parameters = new Dictionary<string, EventParameter>();

		public RESULT start()
		{
			return RESULT.OK;
		}

		public RESULT stop(bool immediate)
		{
			return RESULT.OK;
		}

		public RESULT getState(ref EVENT_STATE state)
		{
			state = EVENT_STATE.READY;
			return RESULT.OK;
		}

		public RESULT set3DAttributes(ref VECTOR position, ref VECTOR velocity)
		{
			return RESULT.OK;
		}

		public RESULT set3DAttributes(ref VECTOR position, ref VECTOR velocity, ref VECTOR orientation)
		{
			return RESULT.OK;
		}

		public RESULT getParameter(string name, out EventParameter parameter)
		{
			if (!this.parameters.TryGetValue(name, out parameter))
			{
				parameter = new EventParameter();
				this.parameters.Add(name, parameter);
			}

			return RESULT.OK;
		}
	}
}
