using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// The shots the director may cut to, by priority. An entry films a kind of battle event (or the
/// battle as a whole when it names none) with the least used of its shots; once used, the entry
/// waits until its delay (the battle, the phase or the round) has passed.
/// </summary>
[Serializable]
[XmlType("RealizationStack")]
public class RealizationStack : IDatatableElement
{
	#region Fields

	private Datatable<RealizationActor> actors;
	private System.Random random;

	#endregion

	public RealizationStack()
	{
		this.Entries = new List<RealizationStack.Entry>();
	}

	#region Properties

	[XmlElement("Event")]
	public List<RealizationStack.Entry> Entries { get; set; }

	[XmlIgnore]
	public StaticString Name { get; set; }

	[XmlAttribute("Name")]
	public string XmlSerializableName
	{
		get { return this.Name; }
		set { this.Name = value; }
	}

	#endregion

	#region Methods

	public void Load()
	{
		ShotDatatable shotDatatable = _Datatables.GetDatatable<ShotDatatable>();
		Diagnostics.Assert(null != shotDatatable);
		for (int index = 0; index < this.Entries.Count; index++)
		{
			Entry entry = this.Entries[index];
			entry.Shots.Clear();
			foreach (string shotName in entry.ShotNames)
			{
				Shot shot;
				if (shotDatatable.TryGetValue(shotName, out shot))
				{
					entry.Shots.Add(shot);
				}
				else
				{
					Diagnostics.LogWarning("[RealizationStack] Load: unknown shot '" + shotName + "' in stack " + (string)this.Name + ".");
				}
			}
		}
	}

	public void BattleStart(Datatable<RealizationActor> actors, int mainIndex, System.Random random)
	{
		this.actors = actors;
		this.random = random;
		this.UpdatePriority(RealizationDelay.Battle);
	}

	/// <summary>
	/// The entries waiting for that delay may be used again.
	/// </summary>
	public void UpdatePriority(RealizationDelay delay)
	{
		for (int index = 0; index < this.Entries.Count; index++)
		{
			if (this.Entries[index].Delay <= delay)
			{
				this.Entries[index].CurrentPriority = this.Entries[index].Priority;
			}
		}
	}

	public void Sort()
	{
		this.Entries.Sort((left, right) => right.CurrentPriority.CompareTo(left.CurrentPriority));
	}

	/// <summary>
	/// Finds, from the highest priority entry down, a shot to cut to at the given phase time:
	/// for an event entry, on an event of its kind still to come in the phase.
	/// </summary>
	public bool TryGetShot(float currentTime, float phaseStartTime, float phaseEndTime, List<BattleEvent> battleEvents, out RealizationShot realizationShot)
	{
		realizationShot = null;
		for (int index = 0; index < this.Entries.Count; index++)
		{
			Entry entry = this.Entries[index];
			if (0f >= entry.CurrentPriority || 0 == entry.Shots.Count)
			{
				continue;
			}

			BattleEvent battleEvent = null;
			if (!string.IsNullOrEmpty(entry.EventType))
			{
				battleEvent = this.FindEvent(entry.EventType, phaseStartTime + currentTime, phaseEndTime, battleEvents);
				if (null == battleEvent)
				{
					continue;
				}
			}

			realizationShot = new RealizationShot(this.ChooseShot(entry), battleEvent, currentTime);
			if (null != this.actors)
			{
				realizationShot.Actors.AddRange(this.actors.Values);
			}
			if (null != battleEvent)
			{
				BattleEntity battleEntity = battleEvent.BattleEntity;
				bool isRightSided = null != battleEntity.BattleFleet && battleEntity.BattleFleet.BattleSpline.IsRightSided;
				realizationShot.Actors.Add(new RealizationActor("Entity", battleEntity.transform, isRightSided));
				Director.SelectBattleEvent(battleEntity is BattleSquadron);
			}

			entry.CurrentPriority = 0f;
			return true;
		}
		return false;
	}

	/// <summary>
	/// The first event of that kind (inside compounds too) starting in the time window, on an
	/// entity; events on squadrons are left aside once they got their share of the cuts.
	/// </summary>
	private BattleEvent FindEvent(string eventType, float fromTime, float toTime, List<BattleEvent> battleEvents)
	{
		bool squadronsServed = 0 < Director.SelectedEventsCount && (float)Director.SelectedSquadronEventsCount / Director.SelectedEventsCount >= Director.SquadronEventsRatio;
		for (int index = 0; index < battleEvents.Count; index++)
		{
			BattleEvent battleEvent = battleEvents[index];
			BattleEvent_Compound compound = battleEvent as BattleEvent_Compound;
			if (null != compound)
			{
				battleEvent = this.FindEvent(eventType, fromTime, toTime, compound.BattleEvents);
				if (null != battleEvent)
				{
					return battleEvent;
				}
				continue;
			}

			if (battleEvent.GetType().Name != eventType || null == battleEvent.BattleEntity || battleEvent.StartTime < fromTime || battleEvent.StartTime >= toTime)
			{
				continue;
			}
			if (squadronsServed && battleEvent.BattleEntity is BattleSquadron)
			{
				continue;
			}
			return battleEvent;
		}
		return null;
	}

	/// <summary>
	/// One of the least used shots of the entry.
	/// </summary>
	private Shot ChooseShot(Entry entry)
	{
		entry.Shots.Sort();
		int count = 1;
		while (count < entry.Shots.Count && 0 == entry.Shots[count].CompareTo(entry.Shots[0]))
		{
			count++;
		}
		return entry.Shots[(null != this.random) ? this.random.Next(count) : 0];
	}

	#endregion

	#region Nested types

	public enum RealizationDelay
	{
		Round,
		Phase,
		Battle,
	}

	[Serializable]
	public class Entry
	{
		public Entry()
		{
			this.ShotNames = new string[0];
			this.Shots = new List<Shot>();
			this.Delay = RealizationDelay.Round;
		}

		[XmlIgnore]
		public float CurrentPriority { get; set; }

		[XmlAttribute("Delay")]
		public RealizationDelay Delay { get; set; }

		/// <summary>
		/// The class name of the battle events the entry films, or empty for shots of the battle.
		/// </summary>
		[XmlAttribute("EventType")]
		public string EventType { get; set; }

		[XmlAttribute("Priority")]
		public float Priority { get; set; }

		[XmlIgnore]
		public string[] ShotNames { get; set; }

		[XmlIgnore]
		public List<Shot> Shots { get; private set; }

		[XmlAttribute("Shots")]
		public string XmlSerializableShotNames
		{
			get { return string.Join(";", this.ShotNames); }
			set { this.ShotNames = value.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries); }
		}
	}

	#endregion
}
