// Stands in for the FMOD event system: groups, categories and events exist by name, listeners are
// counted, nothing is heard.
using System.Collections.Generic;

namespace FMOD
{
	public class EventSystem
	{
		private readonly Dictionary<string, EventGroup> groups = new Dictionary<string, EventGroup>();
		private readonly Dictionary<string, EventCategory> categories = new Dictionary<string, EventCategory>();
		private int numListeners = 1;

		public RESULT getGroup(string name, bool cacheEvents, ref EventGroup group)
		{
			if (!this.groups.TryGetValue(name, out group))
			{
				group = new EventGroup();
				this.groups.Add(name, group);
			}

			return RESULT.OK;
		}

		public RESULT getCategory(string name, ref EventCategory category)
		{
			if (!this.categories.TryGetValue(name, out category))
			{
				category = new EventCategory();
				this.categories.Add(name, category);
			}

			return RESULT.OK;
		}

		public RESULT getEvent(string name, EVENT_MODE mode, ref Event fmodEvent)
		{
			// Any name gives a new event here; FMOD reports an error for unknown events.
			fmodEvent = new Event();
			return RESULT.OK;
		}

		public RESULT get3DNumListeners(ref int numListeners)
		{
			numListeners = this.numListeners;
			return RESULT.OK;
		}

		public RESULT set3DNumListeners(int numListeners)
		{
			this.numListeners = numListeners;
			return RESULT.OK;
		}

		public RESULT set3DListenerAttributes(int listener, ref VECTOR position, ref VECTOR velocity, ref VECTOR forward, ref VECTOR up)
		{
			return RESULT.OK;
		}

		public RESULT update()
		{
			return RESULT.OK;
		}

		public RESULT release()
		{
			return RESULT.OK;
		}
	}
}
