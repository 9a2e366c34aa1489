/*
 * Models a fleet of ships moving across a galaxy map. It tracks which fleets the player has
 * selected, the star system the fleet orbits, its current path and the activity flags that decide
 * whether it counts as idle. Setting Path, Orbit, IsAutoExplore or IsSentry calls RefreshIdle, so
 * the idle state and the empire's DepartmentOfDefense stay in step with those changes. Each fleet
 * owns a FleetScheduler, which turns the first leg of a path into timed wait, move and path
 * instructions, one batch per turn. Fleet and scheduler both write themselves to XML and read
 * themselves back, and the fleet's Empire must be set before Fleet.ReadXml runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;

public class Fleet : SimulationObjectWrapper, IDisposable
{
	/// <summary>
	/// The Orbit setter removes this tag whenever the fleet enters a star system.
	/// </summary>
	public const string RetreatTag = "Retreat";

	#region Class EventHandler

	/// <summary>
	/// Carries the previous path and the new path; the Path setter raises it on every assignment.
	/// </summary>
	public delegate void EventHandler(object sender, GalaxyPath lastPath, GalaxyPath newPath);

	#endregion

	#region Class LockChangedEventHandler

	public delegate void LockChangedEventHandler(object sender, bool locked);

	#endregion

	#region Methods

	public Fleet()
	{
		Scheduler = new FleetScheduler();
		isIdle = false;
		StopAutoExploreLocked = false;
	}

	/// <summary>
	/// Hooks the selection sound once for the whole type, so every Add notification plays a click
	/// whichever method raised it.
	/// </summary>
	static Fleet()
	{
		SelectedFleetsCollectionChanged += new CollectionChangeEventHandler(Fleet_SelectedFleetsCollectionChanged);
	}

	#endregion

	#region Events

	/// <summary>
	/// Raised with a null sender. The event's element is a single Fleet, the enumerable passed to
	/// SelectFleetRange, or null for Refresh and UnselectAll.
	/// </summary>
	public static event CollectionChangeEventHandler SelectedFleetsCollectionChanged;

	public event EventHandler PathChanged;

	public event LockChangedEventHandler LockChanged;

	#endregion

	#region Properties

	private static ISoundService soundService = null;
	/// <summary>
	/// One selection list is shared by every fleet. The select methods check Contains before
	/// adding, so no fleet appears twice.
	/// </summary>
	private static List<Fleet> selectedFleets = new List<Fleet>();

	private GalaxyPath path;
	private Empire empire;
	private Ship[] ships;

	/// <summary>
	/// Returns a copy, so callers can change the array without changing the selection.
	/// </summary>
	public static Fleet[] SelectedFleets
	{
		get
		{
			return selectedFleets.ToArray();
		}
	}

	public Empire Empire
	{
		get
		{
			return this.empire;
		}
		set
		{
			this.empire = value;
		}
	}

	public Hero Hero
	{
		get;
		set;
	}

	public int UID
	{
		get;
		set;
	}

	public int Index
	{
		get;
		set;
	}

	public StaticString Name
	{
		get;
		set;
	}

	public GalaxyPath Path
	{
		get
		{
			return this.path;
		}
		set
		{
			// The old path is captured before the field is overwritten, so listeners receive both
			// values. The event fires even when the same path is set again.
			GalaxyPath oldPath = this.path;
			this.path = value;
			if (this.PathChanged != null)
			{
				this.PathChanged(this, oldPath, this.path);
			}
			this.RefreshIdle();
		}
	}

	public FleetScheduler Scheduler
	{
		get;
		private set;
	}

	public Ship[] Ships
	{
		get
		{
			return this.ships;
		}
		set
		{
			this.ships = value;
			// The old orbit is not notified here; only the system the fleet is in now recounts its
			// ships.
			if (this.Orbit != null)
			{
				this.Orbit.UpdateOrbitingShipsCount();
			}
		}
	}

	private StarSystem orbit = null;

	public StarSystem Orbit
	{
		get
		{
			return this.orbit;
		}
		set
		{
			// The old system is left before the field changes. Clearing IsGuarding therefore calls
			// RefreshGuarding on the system being left, and the hero stops leeching from it.
			// Setting the same system again removes the fleet, clears guard and sentry, and adds
			// it back.
			if (this.orbit != null)
			{
				this.orbit.RemoveOrbitingFleet(this);
				this.IsGuarding = false;
				this.IsSentry = false;
				if (this.Hero != null)
				{
					this.Hero.StopLeech(this.orbit);
				}
			}
			this.orbit = value;
			if (this.orbit != null)
			{
				this.orbit.AddOrbitingFleet(this);
				if (this.Hero != null)
				{
					this.Hero.StartLeech(this.orbit);
				}
				if (this.Tags.Contains(RetreatTag))
				{
					this.Tags.RemoveTag(RetreatTag);
				}
				// Idle is recomputed only when the fleet arrives somewhere. Setting null leaves
				// IsIdle as it was.
				this.RefreshIdle();
			}
		}
	}

	public Tags Tags
	{
		get;
		set;
	}

	public FleetAgent FleetAgent
	{
		get;
		set;
	}

	private bool isGuarding = false;

	public bool IsGuarding
	{
		get
		{
			return this.isGuarding;
		}
		set
		{
			// An unchanged value returns early, so the orbit is not asked to refresh. Unlike
			// IsSentry, this setter does not recompute idle.
			if (value == this.isGuarding)
			{
				return;
			}
			this.isGuarding = value;
			if (this.orbit != null)
			{
				this.orbit.RefreshGuarding();
			}
		}
	}

	private bool isAutoExplore = false;

	public bool IsAutoExplore
	{
		get
		{
			return this.isAutoExplore;
		}
		// Private; it changes only through StartAutoExplore, StopAutoExplore and ReadXml.
		private set
		{
			this.isAutoExplore = value;
			this.RefreshIdle();
		}
	}

	private bool isSentry = false;

	public bool IsSentry
	{
		get
		{
			return this.isSentry;
		}
		set
		{
			// No equality check: the DepartmentOfDefense is told on every assignment, including
			// repeats.
			this.isSentry = value;
			if (this.Empire != null)
			{
				this.Empire.DepartmentOfDefense.RefreshSentryModeForFleet(this, value);
			}
			this.RefreshIdle();
		}
	}

	private bool isIdle = false;

	public bool IsIdle
	{
		get
		{
			return this.isIdle;
		}
		private set
		{
			// The department hears about every assignment, not just changes. RefreshIdle assigns
			// on each call, so listeners can receive the same value again and again.
			bool oldValue = this.isIdle;
			this.isIdle = value;
			if (this.Empire != null)
			{
				this.Empire.DepartmentOfDefense.OnFleetIdleChanged(this, value);
			}
		}
	}

	private bool locked = false;

	public bool Locked
	{
		get
		{
			return this.locked;
		}
		set
		{
			// The flag is pushed to each non-null ship before LockChanged fires, so listeners see
			// ships that are already updated.
			this.locked = value;
			if (this.ships != null)
			{
				for (int i = 0; i < this.ships.Length; ++i)
				{
					if (this.ships[i] != null)
					{
						this.ships[i].Locked = value;
					}
				}
			}
			if (this.LockChanged != null)
			{
				this.LockChanged(this, value);
			}
		}
	}

	public bool StopAutoExploreLocked
	{
		get;
		set;
	}

	#endregion

	#region Methods

	public static void RefreshSelection()
	{
		// Sends Refresh without touching the list. The sound handler reacts only to Add, so this
		// makes no sound.
		if (SelectedFleetsCollectionChanged != null)
		{
			SelectedFleetsCollectionChanged(null, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, null));
		}
	}

	public static void SelectFleetRange(IEnumerable<Fleet> fleets)
	{
		// Only fleets that are not yet selected are added, but the event still carries the whole
		// enumerable with Add. Selecting [A, B] while A is already selected adds only B, yet the
		// notification lists both and the sound plays.
		foreach (Fleet fleet in fleets)
		{
			if (!selectedFleets.Contains(fleet))
			{
				selectedFleets.Add(fleet);
			}
		}
		if (SelectedFleetsCollectionChanged != null)
		{
			SelectedFleetsCollectionChanged(null, new CollectionChangeEventArgs(CollectionChangeAction.Add, fleets));
		}
	}

	public static void SelectFleet(Fleet fleet)
	{
		// Selecting a fleet that is already selected raises no event and plays no sound.
		if (!selectedFleets.Contains(fleet))
		{
			selectedFleets.Add(fleet);
			if (SelectedFleetsCollectionChanged != null)
			{
				SelectedFleetsCollectionChanged(null,
					new CollectionChangeEventArgs(CollectionChangeAction.Add, fleet));
			}
		}
	}

	public static void UnselectFleet(Fleet fleet)
	{
		if (selectedFleets.Contains(fleet))
		{
			selectedFleets.Remove(fleet);
			if (SelectedFleetsCollectionChanged != null)
			{
				SelectedFleetsCollectionChanged(null,
					new CollectionChangeEventArgs(CollectionChangeAction.Remove, fleet));
			}
		}
	}

	public static void UnselectAll()
	{
		// Raises Remove with a null element even when the list was already empty.
		selectedFleets.Clear();
		if (SelectedFleetsCollectionChanged != null)
		{
			SelectedFleetsCollectionChanged(null,
				new CollectionChangeEventArgs(CollectionChangeAction.Remove, null));
		}
	}

	public static bool IsFleetSelected(Fleet fleet)
	{
		return selectedFleets.Contains(fleet);
	}

	#region Path

	/// <summary>
	/// With takeCareOfNextDestinations, it chains paths: it pushes the current path, then finds a
	/// path from the end of what has been built so far to each queued destination. A path to B with
	/// queue [C, D] becomes A→B, B→C, C→D. Without that flag, only the current movement is added,
	/// and only while the fleet is not in orbit. An orbiting fleet gets an empty path, and a fleet
	/// with no Path gets null.
	/// </summary>
	public GalaxyPath GetFleetCompletePath(bool takeCareOfNextDestinations = true)
	{
		IPathFindingService pathFindingService = _Services.GetService<IPathFindingService>();
		Diagnostics.Assert(null != pathFindingService);
		GalaxyPath temp = new GalaxyPath(this);
		if (Path == null)
		{
			return null;
		}
		if (takeCareOfNextDestinations)
		{
			temp.PushPath(Path);
			for (int i = 0; i < Scheduler.NextDestinations.Count; i++)
			{
				// ToArray copies the queue on each pass, so the queue itself is never dequeued
				// here.
				FleetScheduler.MovementDestination dest = Scheduler.NextDestinations.ToArray()[i];
				temp.PushPath(pathFindingService.FindPath(this, temp.End, dest.DestinationSystem, dest.PathMethod));
			}

		}
		else if (orbit == null)
		{
			temp.PushNode(Path.CurrentMovement);
		}
		return temp;
	}
	#endregion

	/// <summary>
	/// The Ships array can contain null slots because ReadXml places each ship at its own Index.
	/// Only filled slots are counted.
	/// </summary>
	public int GetShipsCount()
	{
		int count = 0;
		if (this.Ships != null)
		{
			for (int i = 0; i < this.Ships.Length; ++i)
			{
				if (this.Ships[i] != null)
				{
					++count;
				}
			}
		}
		return count;
	}

	/// <summary>
	/// The first rule that matches decides. Any of auto-explore, guarding or sentry makes the fleet
	/// busy. So does being in orbit where its empire is the invader, where guard bits are set but
	/// do not cover the empire's bit, or where encounter bits include the empire. Otherwise the
	/// fleet is idle only with no path and Movement below MaxMovement. For example, Movement 3
	/// against MaxMovement 5 is idle, while 5 against 5 is not. The orbit checks read Empire.Bit,
	/// so Empire must be set whenever Orbit is.
	/// </summary>
	public void RefreshIdle()
	{
		if (this.IsAutoExplore)
		{
			this.IsIdle = false;
			return;
		}
		if (this.IsGuarding)
		{
			this.IsIdle = false;
			return;
		}
		if (this.IsSentry)
		{
			this.IsIdle = false;
			return;
		}
		if (this.Orbit != null)
		{
			if (this.Orbit.Invader == this.Empire)
			{
				this.IsIdle = false;
				return;
			}
			else if (this.Orbit.GuardBits.Bits != 0 && !this.Orbit.GuardBits.AllOn(this.Empire.Bit))
			{
				this.IsIdle = false;
				return;
			}
			else if (this.Orbit.EncounterBits.Bits != 0 && this.Orbit.EncounterBits.AnyOn(this.Empire.Bit))
			{
				this.IsIdle = false;
				return;
			}
		}

		if (this.Path != null ||
			this.GetPropertyValue(SimulationObjectProperties.Movement) >= this.GetPropertyValue(SimulationObjectProperties.MaxMovement))
		{
			this.IsIdle = false;
		}
		else
		{
			this.IsIdle = true;
		}
	}

	public bool CanRetrofit(out float cost, out string failures)
	{
		bool retrofit = false;
		cost = 0f;
		failures = string.Empty;
		// Retrofitting is possible only in a system owned by the fleet's own empire. There the
		// cost adds up over every ship that can retrofit, and the result is true if at least one
		// can. failures keeps whatever the last non-null ship reported.
		if (this.Orbit != null && this.Orbit.Empire == this.Empire)
		{
			float shipCost;
			for (int i = 0; i < this.Ships.Length; ++i)
			{
				if (this.Ships[i] != null && this.Ships[i].CanRetrofit(out shipCost, out failures))
				{
					cost += shipCost;
					retrofit = true;
				}
			}
		}
		else
		{
			// Outside an owned system, the reason depends on whether the empire has the
			// AffinityHarmony tag.
			failures = this.Empire.SimulationObject.Tags.Contains("AffinityHarmony") ? "AffinityHarmony" : "InvalidStarSystem";
		}
		return retrofit;
	}

	public bool CanDetectFleet(Empire empire)
	{
		// The owner always sees its fleets. The owner of the orbited system sees them only when
		// the system's FleetSpying is strictly greater than the fleet's Cloaking, so 3 against 3
		// is not detected. Every other empire never detects the fleet.
		if (empire == this.empire)
		{
			return true;
		}
		if (this.orbit != null && empire == this.orbit.Empire)
		{
			float spying = this.orbit.GetPropertyValue(SimulationObjectProperties.FleetSpying);
			float cloacking = this.GetPropertyValue(SimulationObjectProperties.Cloaking);
			return spying > cloacking;
		}
		return false;
	}

	private static void Fleet_SelectedFleetsCollectionChanged( object sender, CollectionChangeEventArgs e )
	{
		// The sound service is looked up on the first selection event and cached in the static
		// field after that.
		if (soundService == null)
		{
			soundService = _Services.GetService<ISoundService>();
		}
		if (e.Action == CollectionChangeAction.Add)
		{
			Diagnostics.Assert(null != soundService);
			soundService.Play2DSound("GUI/Main_GUI/GUI_SelectFleet_01");
		}
	}

	public void StartAutoExplore()
	{
		this.IsAutoExplore = true;

		// An order is issued at once only when the fleet is orbiting and has no path; otherwise
		// only the flag is set here.
		if (this.orbit != null && this.Path == null)
		{
			this.Empire.DepartmentOfTransportation.AutoExploreFleetInstruction(this);
		}
	}

	public void StopAutoExplore()
	{
		this.IsAutoExplore = false;
		// Stopping also releases the lock, so the next StartAutoExplore is not blocked by it.
		this.StopAutoExploreLocked = false;
	}

	#endregion

	#region IDisposable

	protected override void Dispose(bool disposing)
	{
		if (!this.disposed)
		{
			// Ships are disposed only on explicit disposal. The references below are cleared
			// either way.
			if (disposing && this.Ships != null)
			{
				for (int i = 0; i < this.Ships.Length; ++i)
				{
					Ship ship = Ships[i];
					if (ship != null)
					{
						ship.Dispose();
						ship = null;
					}
				}
			}
			// Empire and orbit are cleared before Path, so the Path setter's RefreshIdle skips the
			// orbit bit checks and the department notification. The orbit field is set directly,
			// so the system's RemoveOrbitingFleet is not called.
			this.Empire = null;
			this.FleetAgent = null;
			this.Hero = null;
			this.orbit = null;
			this.Path = null;
			this.Scheduler = null;
			// Tags and Ships are replaced with empty values rather than null, so later reads need
			// no null checks.
			this.Tags = new Tags();
			this.Ships = new Ship[0];
		}
		base.Dispose(disposing);
	}

	#endregion

	#region IXmlSerializable

	public override void ReadXml(XmlReader reader)
	{
		reader.MoveToContent();
		// Attributes are read before ReadStartElement moves past them. Convert turns a missing
		// Index into 0 and a missing boolean into false.
		this.Index = Convert.ToInt32(reader.GetAttribute("Index"));
		string orbit = reader.GetAttribute("Orbit");
		if (!string.IsNullOrEmpty(orbit))
		{
			int starSystemIndex = Convert.ToInt32(orbit);
			Diagnostics.Assert(null != this.Empire);
			Diagnostics.Assert(0 <= starSystemIndex && starSystemIndex < this.Empire.Galaxy.StarSystems.Length,	"[Fleet] ReadXml: star system index (" + starSystemIndex + ") is out of range (" + this.Empire.Galaxy.StarSystems.Length + ").");
			Diagnostics.Assert(null != this.Empire.Galaxy.StarSystems[starSystemIndex]);
			// Assigned through the property, so the system registers the fleet and a hero starts
			// leeching.
			this.Orbit = this.Empire.Galaxy.StarSystems[starSystemIndex];
		}
		this.IsGuarding = Convert.ToBoolean(reader.GetAttribute("IsGuarding"));
		this.IsAutoExplore = Convert.ToBoolean(reader.GetAttribute("IsAutoExplore"));
		// IsSentry is applied only when present, so older data without it leaves the current
		// value.
		if (!string.IsNullOrEmpty(reader.GetAttribute("IsSentry")))
		{
			this.IsSentry = bool.Parse(reader.GetAttribute("IsSentry"));
		}
		reader.ReadStartElement();
		base.ReadXml(reader);
		reader.MoveToContent();
		while (reader.NodeType == XmlNodeType.Element)
		{
			switch (reader.Name)
			{
				case ("Movement"):
					{
						Movement movement = new Movement();
						movement.ReadXml(reader);
						// A saved movement becomes a one-node path only when both endpoints
						// resolved; otherwise Path is left unchanged.
						if (movement.Start != null && movement.End != null)
						{
							this.Path = new GalaxyPath(this);
							this.path.PushNode(movement);
						}
						break;
					}
				case "Scheduler":
					{
						this.Scheduler.ReadXml(reader);
						break;
					}
				case "Ships":
					{
						int count = Convert.ToInt32(reader.GetAttribute("Count"));
						// The array is sized from Count, and ships are placed by their own Index,
						// so slots with no ship stay null.
						this.Ships = new Ship[count];
						if (reader.IsEmptyElement)
						{
							reader.Skip();
						}
						else
						{
							reader.ReadStartElement("Ships");
							reader.MoveToContent();
							while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Ship" || reader.ReadToNextSibling("Ship")))
							{
								Ship ship;
								string designSerial = reader.GetAttribute("Design");
								ShipDesign shipDesign = this.Empire.DepartmentOfDefense.GetShipDesignBySerial(designSerial);
								if (shipDesign != null)
								{

									string UIDStr = reader.GetAttribute("UID");
									int UID = -1;
									if (!string.IsNullOrEmpty(UIDStr))
									{
										// A failed parse sets UID to 0, so only a missing or
										// negative value draws a fresh id from the department's
										// counter.
										int.TryParse(UIDStr, out UID);
									}
									if (UID < 0)
									{
										UID = this.Empire.DepartmentOfDefense.ShipNextUID++;
									}

									ship = shipDesign.CreateShip(UID);
									shipDesign.ReferenceCount++;
								}
								else
								{
									Diagnostics.LogError("[Fleet] ReadXml: unable to retrieve the ship design (" + designSerial + ").");
									// An unknown design is logged and its element is skipped,
									// which leaves that slot null.
									reader.Skip();
									continue;
								}
								// The ship is linked to the fleet before it reads its own data.
								ship.Fleet = this;
								ship.StarSystem = null;
								ship.ReadXml(reader);
								reader.MoveToContent();
								// The ship's saved Index must fall inside the Count read above.
								this.Ships[ship.Index] = ship;
								this.SimulationObject.AddObject(ship.SimulationObject);
							}
							reader.ReadEndElement();
						}
						break;
					}
				case "Tags":
					{
						// Tags are reset even for an empty element, so old tags never survive a
						// load.
						this.Tags = new Tags();
						if (reader.IsEmptyElement)
						{
							reader.Skip();
						}
						else
						{
							this.Tags.ReadXml(reader);
						}
						break;
					}
				default:
					{
						reader.Skip();
						break;
					}
			}
			reader.MoveToContent();
		}
		reader.ReadEndElement();
	}

	public override void WriteOuterXml(XmlWriter writer, string elementName = null)
	{
		Diagnostics.Assert(null != writer);
		// Uses "Fleet" as the element name unless a non-empty name is given.
		writer.WriteStartElement(!string.IsNullOrEmpty(elementName) ? elementName : "Fleet");
		this.WriteXml(writer);
		writer.WriteEndElement();
	}

	public override void WriteXml(XmlWriter writer)
	{
		Diagnostics.Assert(null != writer);
		// Attributes must be written before any child element, which is why base.WriteXml and the
		// child elements come after them.
		writer.WriteAttributeString("Index", this.Index.ToString());
		writer.WriteAttributeString("IsGuarding", this.IsGuarding.ToString());
		writer.WriteAttributeString("IsAutoExplore", this.IsAutoExplore.ToString());
		writer.WriteAttributeString("IsSentry", this.IsSentry.ToString());
		writer.WriteAttributeString("Name", this.Name);
		writer.WriteAttributeString("UID", this.UID.ToString());
		if (this.orbit != null)
		{
			writer.WriteAttributeString("Orbit", this.Orbit.Index.ToString());
		}
		base.WriteXml(writer);
		writer.WriteStartElement("Ships");
		// Count is the full array length, null slots included, so reading back recreates the same
		// slot layout. Only non-null ships are written.
		writer.WriteAttributeString("Count", this.ships.Length.ToString());
		for (int i = 0; i < this.Ships.Length; ++i)
		{
			Ship currentShip = this.Ships[i];
			if (currentShip != null)
			{
				currentShip.WriteOuterXml(writer);
			}
		}
		writer.WriteEndElement();
		writer.WriteStartElement("Tags");
		this.Tags.WriteXml(writer);
		writer.WriteEndElement();
		Scheduler.WriteOuterXml(writer);
		// Only the current movement is stored, not the rest of the path. The element is always
		// written, and it is empty when there is no movement.
		writer.WriteStartElement("Movement");
		if (this.path != null && this.path.CurrentMovement != null)
		{
			this.path.CurrentMovement.WriteXml(writer);
		}
		writer.WriteEndElement();
	}

	#endregion
}

/// <summary>
/// Holds the queued destinations and the timed instructions for one fleet. Schedule fills the
/// queues for the current turn and later turns, Interupt and ReadXml empty them, and WriteXml saves
/// them.
/// </summary>
public class FleetScheduler : System.Xml.Serialization.IXmlSerializable
{
	public class CommandToken
	{
		/// <summary>
		/// These tokens match the first field of the comma-separated commands that Schedule builds.
		/// </summary>
		public static StaticString Move = "move";
		public static StaticString Wait = "wait";
		public static StaticString Path = "path";
	}

	#region Class Instruction

	[Serializable]
	public class Instruction
	{
		#region Properties

		public float Duration
		{
			get;
			set;
		}

		public ulong StartTime
		{
			get;
			set;
		}

		/// <summary>
		/// Duration is in seconds and the times are in milliseconds. StartTime 1000 with Duration
		/// 2.5 gives EndTime 3500, and setting EndTime 3500 gives back Duration 2.5.
		/// </summary>
		public ulong EndTime
		{
			get
			{
				return this.StartTime + (ulong) (this.Duration * 1000);
			}
			set
			{
				this.Duration = (value - this.StartTime) * 0.001f;
			}
		}

		public string Command
		{
			get;
			set;
		}

		/// <summary>
		/// -1 marks a turn that was never set; the getter asserts against reading it.
		/// </summary>
		private int turn = -1;
		public int Turn
		{
			get
			{
				Diagnostics.Assert(-1 != this.turn);
				return this.turn;
			}
			set
			{
				this.turn = value;

			}
		}
		#endregion 
	}

	#endregion

	#region Class MovementDestination

	public class MovementDestination
	{
		public MovementDestination()
		{
			DestinationSystem = null;
			PathMethod = PathMethod.NoRules;
		}

		public MovementDestination(StarSystem destination, PathMethod method)
		{
			DestinationSystem = destination;
			PathMethod = method;
		}

		public PathMethod PathMethod
		{
			get;
			set;
		}

		public StarSystem DestinationSystem
		{
			get;
			set;
		}

		public virtual void ReadXml(System.Xml.XmlReader reader)
		{
			// The destination stays null when the game service is missing or the index is out of
			// range, and the scheduler's ReadXml drops such entries. Only attributes are read, so
			// the caller must move past the element.
			PathMethod = (PathMethod)System.Enum.Parse(typeof(PathMethod), reader.GetAttribute("PathMethod"));
			DestinationSystem = null;

			int destinationIndex = int.Parse(reader.GetAttribute("DestinationSystemIndex"));

			IGameService gameService = _Services.GetService<IGameService>();
			if (gameService == null)
			{
				Diagnostics.LogWarning("[MovementDestination] ReadXml : gameService is null");
				return;
			}
			Diagnostics.Assert(null != gameService.Game);
			Diagnostics.Assert(null != gameService.Game.Galaxy);
			Diagnostics.Assert(null != gameService.Game.Galaxy.StarSystems);
			StarSystem[] systems = gameService.Game.Galaxy.StarSystems;
			if (destinationIndex < 0 || destinationIndex >= systems.Length)
			{
				Diagnostics.LogWarning("[MovementDestination] ReadXml : invalid destinationIndex (" + destinationIndex + ")");
				return;
			}

			DestinationSystem = gameService.Game.Galaxy.StarSystems[destinationIndex];
		}

		public virtual void WriteXml(System.Xml.XmlWriter writer)
		{
			// A destination with no system writes nothing, so the Count attribute written by the
			// scheduler can exceed the number of elements.
			if (DestinationSystem == null)
			{
				Diagnostics.LogWarning("[MovementDestination] WriteXml : invalid starsystem");
				return;
			}
			writer.WriteStartElement("MovementDestination");
			writer.WriteAttributeString("PathMethod", PathMethod.ToString());
			writer.WriteAttributeString("DestinationSystemIndex", DestinationSystem.Index.ToString());
			writer.WriteEndElement();
		}
	}

	#endregion

	#region Properties

	public Instruction Current
	{
		get;
		set;
	}

	public Queue<MovementDestination> NextDestinations
	{
		get;
		private set;
	}


	/// <summary>
	/// Holds instructions for the turn being scheduled now; PendingInstructions holds those pushed
	/// to a later turn.
	/// </summary>
	public Queue<Instruction> Instructions
	{
		get;
		private set;
	}

	public Queue<Instruction> PendingInstructions
	{
		get;
		private set;
	}

	public bool WaitingForOrder
	{
		get;
		set;
	}

	/// <summary>
	/// Both values come from the game registry in the constructor. Move durations are divided by
	/// parsecPerSecond.
	/// </summary>
	private float waitDuration;
	private float parsecPerSecond;

	#endregion

	#region Methods

	public FleetScheduler()
	{
		NextDestinations = new Queue<MovementDestination>();
		Instructions = new Queue<Instruction>();
		PendingInstructions = new Queue<Instruction>();
		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameService);
		Diagnostics.Assert(null != gameService.GameInfo);
		gameService.GameInfo.Registry.TryGetValue("/Game/Empire/Agencies/DepartmentOfDefense/FleetWaitDuration", out waitDuration);
		gameService.GameInfo.Registry.TryGetValue("/Game/Empire/Agencies/DepartmentOfDefense/FleetParsecPerSecond", out parsecPerSecond);
	}

	#region Schedule
	public void Schedule(Fleet fleet, GalaxyPath path, bool deferredScheduling = false)
	{
		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameService);
		Diagnostics.Assert(null != gameService.GameInfo);
		Diagnostics.Assert(null != fleet);
		Diagnostics.Assert(null != path);
		Diagnostics.Assert(null != path.Path);
		// An empty path schedules nothing and leaves the fleet's properties unrefreshed.
		if (path.Path.Count == 0)
		{
			return;
		}

		Movement movement = path.CurrentMovement;
		Diagnostics.Assert(null != movement);


		int cost = movement.Cost;
		int fleetSpeed = movement.FleetSpeed;
		int offset = movement.Offset;
		int time = gameService.GameInfo.Turn;

		fleet.SimulationObject.RefreshProperties();
		float maxMovePts = fleet.SimulationObject.GetPropertyValue(SimulationObjectProperties.MaxMovement);
		float movePts = fleet.SimulationObject.GetPropertyValue(SimulationObjectProperties.Movement);
		// deltaMove is the share of the movement bar that is missing; multiplying by fleetSpeed
		// gives the distance that can still be covered this turn.
		float deltaMove = (maxMovePts - movePts);

		//get part of movement bar missing
		int moveRemaining;
		if ((movement.Method == MovementMethod.Wormhole || movement.Method == MovementMethod.Wormhole2) && deltaMove > 0)
		{
			//can start wormhole jump even if there are not enough movement pts
			moveRemaining = 1;
		}
		else
		{
			moveRemaining = (int)System.Math.Round(deltaMove * fleetSpeed);

		}
		// The queues must be empty and no instruction may be running. Schedule only appends.
		Diagnostics.Assert(null == Current, "[FleetScheduler] Schedule (Fleet, GalaxyPath): should not schedule anything while an instruction is being processed.");
		Diagnostics.Assert(0 == Instructions.Count, "[FleetScheduler] Schedule (Fleet, GalaxyPath): should not schedule anything while there are instructions queued.");
		Diagnostics.Assert(0 == PendingInstructions.Count, "[FleetScheduler] Schedule (Fleet, GalaxyPath): list of pending instructions should have been cleared.");
		Queue<Instruction> destination = Instructions;
		if (deferredScheduling)
		{
			destination = PendingInstructions;
		}
		// With no movement left, everything moves to the next turn with a full fleetSpeed budget
		// and goes into PendingInstructions.
		if (moveRemaining <= 0)
		{
			//force turn change
			time += 1;
			moveRemaining = fleetSpeed;
			destination = PendingInstructions;
		}

		if (0 < moveRemaining)
		{
			if (fleet.Orbit != null)
			{
				destination.Enqueue(new Instruction
										{
											Command = System.String.Format("wait,{0},{1}", movement.Start.Index, movement.End.Index),
											Turn = time,
											Duration = this.waitDuration
										});
			}

			// enqueue move instructions, keeping remaining move points in mind
			while (0 < moveRemaining && offset < cost)
			{
				// The leg is cut into chunks of at most the remaining budget. With cost 10, offset
				// 0, fleetSpeed 4 and deltaMove 1.5, the budget is 6: the first chunk moves 6 this
				// turn, then the budget resets to 4 on the next turn, and the second chunk moves 4
				// into PendingInstructions.
				int cpu = System.Math.Min(moveRemaining, cost - offset);
				float time2 = (float)cpu / this.parsecPerSecond;
				destination.Enqueue(new Instruction
										{
											Command = System.String.Format("move,{0},{1},{2},{3},{4},{5}",
												path.Path[0].Start.Index,
												path.Path[0].End.Index,
												cost,
												offset,
												cpu,
												(int)movement.Method),
											Turn = time,
											Duration = time2
										});
				offset += cpu;
				moveRemaining -= cpu;

				// The turn rolls over only when the budget runs out with distance still left, so a
				// leg that ends exactly on the budget stays in this turn.
				if (moveRemaining == 0 && offset < cost)
				{
					time += 1;
					moveRemaining = fleetSpeed;
					destination = this.PendingInstructions;
				}
			}

		}

		// When more legs follow, a path instruction records the next start, the final system and
		// the budget left over.
		if (1 < path.Path.Count)
		{
			destination.Enqueue(new Instruction
										{
											Command = String.Format("path,{0},{1},{2}", movement.End.Index, path.Path[path.Path.Count - 1].End.Index, moveRemaining),
											Turn = time
										});
		}

		fleet.RefreshProperties(false);
	}
	#endregion

	public void Interupt(Fleet fleet)
	{
		Diagnostics.Assert(null != fleet);
		// Asserts the fleet is in orbit, then drops all queued and current work.
		Diagnostics.Assert(null != fleet.Orbit);
		this.NextDestinations.Clear();
		this.Instructions.Clear();
		this.PendingInstructions.Clear();
		this.Current = null;
	}

	#endregion

	#region IXmlSerializable

	public virtual System.Xml.Schema.XmlSchema GetSchema()
	{
		return null;
	}

	public virtual void ReadXml(System.Xml.XmlReader reader)
	{

		reader.MoveToContent();
		// Every queue is reset before reading, so nothing from before the load remains.
		this.Current = null;
		this.NextDestinations.Clear();
		this.Instructions.Clear();
		this.PendingInstructions.Clear();
		if (reader.IsEmptyElement)
		{
			reader.Skip();
			return;
		}
		reader.ReadStartElement();
		System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Instruction));
		while (reader.NodeType == System.Xml.XmlNodeType.Element)
		{
			if (reader.IsEmptyElement)
			{
				reader.Skip();
			}
			else
			{
				switch (reader.Name)
				{
					case "Instruction":
						{
							// A bare Instruction is the one being run. It is rebased to StartTime
							// 0 with the same length: 5000 to 7500 becomes 0 to 2500, so Duration
							// is 2.5. StartTime must be zeroed before EndTime is set, because the
							// EndTime setter measures from StartTime.
							this.Current = serializer.Deserialize(reader) as Instruction;
							ulong duration = this.Current.EndTime - this.Current.StartTime;
							this.Current.StartTime = 0;
							this.Current.EndTime = duration;

							break;
						}
					case "NextDestinations":
						{
							reader.ReadStartElement();
							while (reader.NodeType == System.Xml.XmlNodeType.Element && (reader.Name == "MovementDestination" || reader.ReadToNextSibling("MovementDestination")))
							{
								MovementDestination movementDestination = new MovementDestination();
								movementDestination.ReadXml(reader);
								if (movementDestination.DestinationSystem != null)
								{
									this.NextDestinations.Enqueue(movementDestination);
								}
								// MovementDestination.ReadXml reads only attributes, so the
								// element is skipped here.
								reader.Skip();
							}
							reader.ReadEndElement();
							break;
						}
					case "Instructions":
						{
							reader.ReadStartElement();
							// XmlSerializer consumes each whole Instruction element, so the loop
							// advances without a Skip.
							while (reader.NodeType == System.Xml.XmlNodeType.Element && (reader.Name == "Instruction" || reader.ReadToNextSibling("Instruction")))
							{
								Instruction item = serializer.Deserialize(reader) as Instruction;
								if (item != null)
								{
									this.Instructions.Enqueue(item);
								}
							}
							reader.ReadEndElement();
							break;
						}
					case "PendingInstructions":
						{
							reader.ReadStartElement();
							while (reader.NodeType == System.Xml.XmlNodeType.Element && (reader.Name == "Instruction" || reader.ReadToNextSibling("Instruction")))
							{
								Instruction item = serializer.Deserialize(reader) as Instruction;
								if (item != null)
								{
									this.PendingInstructions.Enqueue(item);
								}
							}
							reader.ReadEndElement();
							break;
						}
					default:
						{
							reader.Skip();
							break;
						}
				}
				reader.MoveToContent();
			}
		}
		reader.ReadEndElement();
	}

	public virtual void WriteOuterXml(System.Xml.XmlWriter writer, string elementName = null)
	{
		Diagnostics.Assert(null != writer);
		writer.WriteStartElement(!string.IsNullOrEmpty(elementName) ? elementName : "Scheduler");
		this.WriteXml(writer);
		writer.WriteEndElement();
	}
	#region WriteXml
	/// <summary>
	/// The serialization service must be ready. The section order does not matter to ReadXml, which
	/// matches sections by name and ignores the Count attributes.
	/// </summary>
	public virtual void WriteXml(System.Xml.XmlWriter writer)
	{
		bool warnFlag = true;
		ISerializationService serializationService = _Services.GetService<ISerializationService>();
		Diagnostics.Assert(null != serializationService);
		Diagnostics.Assert(warnFlag == serializationService.Ready);
		Diagnostics.Assert(null != writer);
		writer.WriteStartElement("NextDestinations");
		writer.WriteAttributeString("Count", this.NextDestinations.Count.ToString());
		foreach (MovementDestination movementDestination in this.NextDestinations)
		{
			movementDestination.WriteXml(writer);
		}
		writer.WriteEndElement();

		System.Xml.Serialization.XmlSerializer serializer = serializationService.GetXmlSerializerForType(typeof(Instruction));

		if (this.Current != null)
		{
			serializer.Serialize(writer, this.Current);
		}

		writer.WriteStartElement("Instructions");
		writer.WriteAttributeString("Count", this.Instructions.Count.ToString());
		foreach (FleetScheduler.Instruction item in this.Instructions)
		{
			serializer.Serialize(writer, item);

		}
		writer.WriteEndElement();

		writer.WriteStartElement("PendingInstructions");
		writer.WriteAttributeString("Count", this.PendingInstructions.Count.ToString());
		foreach (FleetScheduler.Instruction item in this.PendingInstructions)
		{
			serializer.Serialize(writer, item);
		}
		writer.WriteEndElement();

	}
	#endregion     
	#endregion
}
