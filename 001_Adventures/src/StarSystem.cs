using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using UnityEngine;

/// <summary>
/// A star system of the galaxy: its planets, the fleets in its orbit, its owner and the empires
/// that explored, visited or see it. An owned system grows its owner's ownership each turn; an
/// invader whose fleets hold the orbit wears down its control, and takes it when none is left.
/// </summary>
public class StarSystem : SimulationObjectWrapper
{
	#region Fields

	public BitField ExplorationBits;
	public BitField VisitBits;
	public BitField VisibilityBits;
	public BitField EncounterBits;
	public BitField GuardBits;

	/// <summary>
	/// Ownership gained by the owner each turn (and lost by the others).
	/// </summary>
	protected static float ownershipGain = 0.1f;
	protected static float invasionControlLossCoef = 1f;
	private static float controlMax = 100f;

	protected readonly List<Fleet> orbitingFleets = new List<Fleet>();
	protected Empire lastGrind;
	/// <summary>
	/// A system starts fully controlled.
	/// </summary>
	protected float systemControl = 1f;
	protected float[] ownership;
	protected StarSystemSnapShot[] snapshots;

	private readonly List<SimulationObject> improvements = new List<SimulationObject>();
	private readonly Dictionary<Empire, AIStarSystemSettings> aiSettings = new Dictionary<Empire, AIStarSystemSettings>();
	private string localizedName;
	private Empire empire;

	#endregion

	#region Constructors

	public StarSystem()
	{
		this.Encounters = new List<Encounter>();
		// -1 stands for no golden age, no constellation and no region.
		this.GoldenAgeRemainingTurns = -1;
		this.Constellation = -1;
		this.Region = -1;
		this.CurrentInvasionState = StarSystem.InvasionState.NoInvasion;
		this.SystemState = StarSystem.State.Neutral;
	}

	public StarSystem(int index)
		: this()
	{
		this.Index = index;
	}

	#endregion

	#region Events

	public event CollectionChangeEventHandler OrbitingFleetsCollectionChanged;

	#endregion

	#region Properties

	public int Index { get; private set; }

	public string Name { get; set; }

	/// <summary>
	/// The name shown to the players: the generated name until an owner renames the system.
	/// </summary>
	public string LocalizedName
	{
		get
		{
			// An empty name counts as not renamed.
			return string.IsNullOrEmpty(this.localizedName) ? this.Name : this.localizedName;
		}

		set
		{
			this.localizedName = value;
		}
	}

	public int Constellation { get; set; }

	public int Region { get; set; }

	public Vector3 Position { get; set; }

	public Planet[] Planets { get; set; }

	public Planet MainPlanet { get; set; }

	/// <summary>
	/// The owner; while it owns the system, the system follows the owner's diplomatic changes.
	/// </summary>
	public Empire Empire
	{
		get
		{
			return this.empire;
		}

		set
		{
			// Unsubscribes from the old owner's galaxy before switching, so the old owner's
			// diplomatic changes stop reaching this system. Setting null only unsubscribes.
			if (this.empire != null && this.empire.Galaxy != null)
			{
				this.empire.Galaxy.DiplomaticStatusChanged -= this.Galaxy_DiplomaticStatusChanged;
			}

			this.empire = value;
			if (this.empire != null && this.empire.Galaxy != null)
			{
				this.empire.Galaxy.DiplomaticStatusChanged += this.Galaxy_DiplomaticStatusChanged;
			}
		}
	}

	public Empire Invader { get; protected set; }

	/// <summary>
	/// The empire whose fleets blockade the system.
	/// </summary>
	public Empire Grind { get; protected set; }

	/// <summary>
	/// The empire that owned the system before an invasion took it, until it takes it back.
	/// </summary>
	public Empire RightfulOwner { get; protected set; }

	public Empire HighestInfluentEmpire { get; set; }

	public StarSystem HighestInfluentStarSystem { get; set; }

	public Hero Hero { get; set; }

	public AI_System SystemAI { get; set; }

	public StaticString CurrentStarSystemAssignation { get; set; }

	public ReadOnlyCollection<Fleet> OrbitingFleets
	{
		get
		{
			// Read-only, so changes go through AddOrbitingFleet and RemoveOrbitingFleet, which
			// raise the event.
			return this.orbitingFleets.AsReadOnly();
		}
	}

	public List<Encounter> Encounters { get; private set; }

	public List<SimulationObject> Improvements
	{
		get
		{
			return this.improvements;
		}
	}

	public float CurrentGrowth { get; set; }

	public float NeededGrowthForPopulation { get; set; }

	public float NeededGrowthForPopulationPlusOne { get; set; }

	public StarSystem.InvasionState CurrentInvasionState { get; protected set; }

	public bool IsUnderBlocus { get; protected set; }

	public bool IsEvacuating { get; private set; }

	public bool IsWormholeGate { get; set; }

	/// <summary>
	/// -1 when no golden age runs.
	/// </summary>
	public int GoldenAgeRemainingTurns { get; set; }

	public AchievementDatatableElement_ExplorationEvent ExplorationEvent { get; set; }

	public bool HasExplorationEvent
	{
		get
		{
			return this.ExplorationEvent != null;
		}
	}

	public StarSystem.State SystemState { get; private set; }

	/// <summary>
	/// Turns before an outpost becomes a colony; 0 or less once it is one.
	/// </summary>
	public int TurnBeforeColony { get; private set; }

	/// <summary>
	/// The control of the owner over the system, from 0 to 1. An invasion takes it down.
	/// </summary>
	public float SystemControl
	{
		get
		{
			return this.systemControl;
		}
	}

	/// <summary>
	/// The scale of a turn's control loss: a loss of ControlMax takes the whole control.
	/// </summary>
	public float ControlMax
	{
		get
		{
			return StarSystem.controlMax;
		}
	}

	public float CurrentOwnership
	{
		get
		{
			return (this.Empire != null) ? this.GetOwnershipByEmpire(this.Empire) : 0f;
		}
	}

	#endregion

	#region Methods

	public static void RefreshParameterFromRegistry()
	{
		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameService);
		Registry registry = gameService.GameInfo.Registry;
		registry.TryGetValue("/Game/Galaxy/StarSystemControl/OwnershipGain", out StarSystem.ownershipGain);
		registry.TryGetValue("/Game/Galaxy/StarSystemControl/InvasionControlLossCoef", out StarSystem.invasionControlLossCoef);
		registry.TryGetValue("/Game/Galaxy/StarSystemControl/ControlMax", out StarSystem.controlMax);
		// A zero or negative ControlMax would divide by zero or reverse the sign of loss and
		// regeneration, so 100 is used instead.
		if (StarSystem.controlMax <= 0f)
		{
			StarSystem.controlMax = 100f;
		}
	}

	#region Orbit

	public void AddOrbitingFleet(Fleet fleet)
	{
		// A fleet already in orbit is ignored and raises no event.
		if (this.orbitingFleets.Contains(fleet))
		{
			return;
		}

		this.orbitingFleets.Add(fleet);
		this.UpdateOrbitingShipsCount();
		if (this.OrbitingFleetsCollectionChanged != null)
		{
			this.OrbitingFleetsCollectionChanged(this, new CollectionChangeEventArgs(CollectionChangeAction.Add, fleet));
		}
	}

	public void RemoveOrbitingFleet(Fleet fleet)
	{
		// Removing a fleet that is not in orbit does nothing and raises no event.
		if (!this.orbitingFleets.Remove(fleet))
		{
			return;
		}

		this.UpdateOrbitingShipsCount();
		this.RefreshGuarding();
		if (this.OrbitingFleetsCollectionChanged != null)
		{
			this.OrbitingFleetsCollectionChanged(this, new CollectionChangeEventArgs(CollectionChangeAction.Remove, fleet));
		}
	}

	/// <summary>
	/// Counts the ships that the owner keeps in orbit, fleets and hangar.
	/// </summary>
	public void UpdateOrbitingShipsCount()
	{
		int count = 0;
		for (int index = 0; index < this.orbitingFleets.Count; index++)
		{
			// With no owner, only fleets without an empire count, and no hangar is added.
			if (this.orbitingFleets[index].Empire == this.Empire && this.orbitingFleets[index].Ships != null)
			{
				count += this.orbitingFleets[index].Ships.Length;
			}
		}

		if (this.Empire != null)
		{
			count += this.Empire.DepartmentOfDefense.GetHangarSizeByStarSystem(this.Index);
		}

		this.SetPropertyBaseValue("OrbitingShipsCount", (float)count);
	}

	/// <summary>
	/// One guard bit per empire that has a guarding fleet in orbit.
	/// </summary>
	public void RefreshGuarding()
	{
		// The galaxy is told only when the set of guarding empires changes. The guard passed is
		// the empire of the last guarding fleet in orbit order, or null.
		uint previousBits = this.GuardBits.Bits;
		this.GuardBits.Bits = 0;
		Empire guard = null;
		for (int index = 0; index < this.orbitingFleets.Count; index++)
		{
			if (this.orbitingFleets[index].IsGuarding)
			{
				this.GuardBits.SetOn((BitField.Flag)this.orbitingFleets[index].Empire.Bit);
				guard = this.orbitingFleets[index].Empire;
			}
		}

		if (previousBits != this.GuardBits.Bits)
		{
			IGameService gameService = _Services.GetService<IGameService>();
			gameService.Game.Galaxy.OnGuardRefreshed(this, guard);
		}
	}

	/// <summary>
	/// The military power of the owner's fleets in orbit.
	/// </summary>
	public float GetDefenseMP()
	{
		float militaryPower = 0f;
		for (int index = 0; index < this.orbitingFleets.Count; index++)
		{
			if (this.Empire != null && this.orbitingFleets[index].Empire == this.Empire)
			{
				militaryPower += this.orbitingFleets[index].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
			}
		}

		return militaryPower;
	}

	/// <summary>
	/// The invasion power of the invader's fleets in orbit.
	/// </summary>
	public float GetInvaderMP()
	{
		float militaryPower = 0f;
		for (int index = 0; index < this.orbitingFleets.Count; index++)
		{
			if (this.Invader != null && this.orbitingFleets[index].Empire == this.Invader)
			{
				militaryPower += this.orbitingFleets[index].GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion);
			}
		}

		return militaryPower;
	}

	public float GetInvasionMP()
	{
		return this.GetInvaderMP();
	}

	public float GetInvaderRequiredMPForInvasion()
	{
		return this.GetPropertyValue(SimulationObjectProperties.SystemInvasionDefense);
	}

	public int GetInvadersFleetsOnOrbit()
	{
		int count = 0;
		for (int index = 0; index < this.orbitingFleets.Count; index++)
		{
			if (this.Invader != null && this.orbitingFleets[index].Empire == this.Invader)
			{
				count++;
			}
		}

		return count;
	}

	#endregion

	#region Improvements

	public void AddImprovement(ConstructibleElement constructibleElement)
	{
		Diagnostics.Assert(constructibleElement != null);
		SimulationObject improvement = new SimulationObject(constructibleElement.Name);
		IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
		if (constructibleElement.Descriptors != null)
		{
			for (int index = 0; index < constructibleElement.Descriptors.Length; index++)
			{
				SimulationObjectDescriptor descriptor;
				if (descriptorDatatable.TryGetValue(constructibleElement.Descriptors[index], out descriptor))
				{
					improvement.AddDescriptor(descriptor);
				}
				else
				{
					Diagnostics.LogError("[StarSystem] AddImprovement: unknown descriptor '" + constructibleElement.Descriptors[index] + "'.");
				}
			}
		}

		this.AddImprovement(improvement);
	}

	/// <summary>
	/// Adds an improvement built elsewhere, such as one an evacuation ship carries.
	/// </summary>
	public void AddImprovement(SimulationObject improvement)
	{
		Diagnostics.Assert(improvement != null);
		this.improvements.Add(improvement);
		this.SimulationObject.AddObject(improvement);
	}

	public void RemoveImprovement(StaticString name)
	{
		SimulationObject improvement = this.GetImprovement(name);
		if (improvement != null)
		{
			this.improvements.Remove(improvement);
			this.SimulationObject.RemoveObject(improvement);
		}
	}

	public SimulationObject GetImprovement(StaticString name)
	{
		for (int index = 0; index < this.improvements.Count; index++)
		{
			if (this.improvements[index].Name == name)
			{
				return this.improvements[index];
			}
		}

		return null;
	}

	public bool ContainsImprovement(StaticString name)
	{
		return this.GetImprovement(name) != null;
	}

	#endregion

	#region Population

	/// <summary>
	/// Makes the system an outpost of its new owner, which becomes a colony after some turns.
	/// </summary>
	public void Colonize()
	{
		Diagnostics.Assert(this.Empire != null);
		this.SystemState = StarSystem.State.Outpost;
		this.TurnBeforeColony = Mathf.RoundToInt(this.GetPropertyValue("TurnBeforeColony", 0f));
		// A TurnBeforeColony of 0 or less, including a missing property, makes a colony at once.
		if (this.TurnBeforeColony <= 0)
		{
			this.SystemState = StarSystem.State.Colony;
		}

		this.systemControl = 1f;
		this.EnsureOwnership();
		// Keeps any higher ownership the empire already had. Otherwise it starts at one turn's
		// gain.
		this.ownership[this.Empire.Index] = Mathf.Max(this.ownership[this.Empire.Index], StarSystem.ownershipGain);
		this.SetPropertyBaseValue(SimulationObjectProperties.CurrentOwnership, this.CurrentOwnership);
	}

	/// <summary>
	/// A home system starts as a colony, wholly owned, with the home bonus.
	/// </summary>
	public void HomeColonization()
	{
		Diagnostics.Assert(this.Empire != null);
		this.SystemState = StarSystem.State.Colony;
		this.TurnBeforeColony = 0;
		this.systemControl = 1f;
		this.EnsureOwnership();
		// A home system is wholly owned at once instead of growing from one turn's gain.
		this.ownership[this.Empire.Index] = 1f;
		this.SetPropertyBaseValue(SimulationObjectProperties.CurrentOwnership, 1f);
		SimulationObjectDescriptor homeDescriptor;
		if (_Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>().TryGetValue("StarSystemBonusHome", out homeDescriptor))
		{
			this.SwapDescriptor(homeDescriptor, false);
		}

		this.RefreshProperties(false);
	}

	public bool CanAddPopulation(int population)
	{
		// True when the result exactly reaches the maximum.
		return this.GetPropertyValue(SimulationObjectProperties.Population) + population <= this.GetPropertyValue(SimulationObjectProperties.MaxSystemPopulation);
	}

	/// <summary>
	/// How full the system is, from 0 (empty) to 1 (at its maximum population).
	/// </summary>
	public float GetPopulationEvaluation()
	{
		float maxPopulation = this.GetPropertyValue(SimulationObjectProperties.MaxSystemPopulation);
		// A zero or negative maximum gives 0 instead of dividing by zero.
		if (maxPopulation <= 0f)
		{
			return 0f;
		}

		return Mathf.Clamp01(this.GetPropertyValue(SimulationObjectProperties.Population) / maxPopulation);
	}

	/// <summary>
	/// How much of the owner's control is gone, from 0 to 1.
	/// </summary>
	public float GetDepletionRatio()
	{
		return Mathf.Clamp01(1f - this.systemControl);
	}

	public void StartEvacuation(ConstructibleElement_SystemImprovement_Evacuation evacuation)
	{
		this.IsEvacuating = true;
	}

	public void StopEvacuation()
	{
		this.IsEvacuating = false;
	}

	/// <summary>
	/// The evacuation ends once its ship is out.
	/// </summary>
	public void PerformEvacuation(Ship ship)
	{
		this.IsEvacuating = false;
		if (ship != null && this.Empire != null)
		{
			this.Empire.DepartmentOfDefense.NotifyHangarCollectionChanged(this, CollectionChangeAction.Add);
		}
	}

	#endregion

	#region Ownership and invasion

	public float GetOwnershipByEmpire(Empire empire)
	{
		// Returns 0 instead of throwing for no empire, no array yet or an index out of range.
		if (empire == null || this.ownership == null || empire.Index < 0 || empire.Index >= this.ownership.Length)
		{
			return 0f;
		}

		return this.ownership[empire.Index];
	}

	/// <summary>
	/// The owner gains ownership, the others lose as much.
	/// </summary>
	public void UpdateOwnership()
	{
		if (this.Empire == null)
		{
			return;
		}

		this.EnsureOwnership();
		for (int index = 0; index < this.ownership.Length; index++)
		{
			if (index == this.Empire.Index)
			{
				// With a gain of 0.1, the owner goes from 0.35 to 0.45 and another empire from 0.2
				// to 0.1. Values stay within 0 to 1.
				this.ownership[index] = Mathf.Clamp01(this.ownership[index] + StarSystem.ownershipGain);
			}
			else
			{
				this.ownership[index] = Mathf.Clamp01(this.ownership[index] - StarSystem.ownershipGain);
			}
		}

		this.SetPropertyBaseValue(SimulationObjectProperties.CurrentOwnership, this.CurrentOwnership);
	}

	public void StartInvasion(Empire invader)
	{
		Diagnostics.Assert(invader != null);
		// The same invader again raises no second start event. A different invader replaces the
		// current one without an abort event.
		if (this.Invader == invader)
		{
			return;
		}

		this.Invader = invader;
		this.CurrentInvasionState = StarSystem.InvasionState.During;
		IGameService gameService = _Services.GetService<IGameService>();
		gameService.Game.Galaxy.OnInvasionStarted(this.Empire, invader, this);
		this.UpdateStarSystemMilitaryStatus();
	}

	public void StopInvasion()
	{
		// The state becomes Stop even without an invader, but the abort event is raised only when
		// there was one.
		this.CurrentInvasionState = StarSystem.InvasionState.Stop;
		if (this.Invader == null)
		{
			return;
		}

		this.Invader = null;
		IGameService gameService = _Services.GetService<IGameService>();
		gameService.Game.Galaxy.OnInvasionAborted(this.Empire, this);
	}

	/// <summary>
	/// The control that the invader would take away next turn, in ControlMax units.
	/// </summary>
	public float GetControlLossForNextTurn()
	{
		if (this.Invader == null || this.Empire == null || this.GetInvadersFleetsOnOrbit() == 0)
		{
			return 0f;
		}

		return this.ComputeSystemLossControl();
	}

	public virtual void UpdateStarSystemMilitaryStatus()
	{
		if (this.Empire == null)
		{
			return;
		}

		bool blocus = false;
		Empire grind = null;
		for (int index = 0; index < this.orbitingFleets.Count; index++)
		{
			Fleet fleet = this.orbitingFleets[index];
			// Only the first fleet that may attack the owner counts, and only if it guards or
			// belongs to the invader.
			if (DiplomaticStatusDatatableElement.CanAttackFleet(fleet.Empire, this.Empire, this) && (fleet.IsGuarding || fleet.Empire == this.Invader))
			{
				blocus = true;
				grind = fleet.Empire;
				break;
			}
		}

		if (blocus != this.IsUnderBlocus)
		{
			this.IsUnderBlocus = blocus;
			if (blocus)
			{
				// Grind is set only when a blockade starts and is kept after it ends, so
				// OnBlocusEnded gets the empire that held it.
				this.Grind = grind;
			}

			IGameService gameService = _Services.GetService<IGameService>();
			if (blocus)
			{
				gameService.Game.Galaxy.OnBlocusStarted(this, this.Grind);
			}
			else
			{
				gameService.Game.Galaxy.OnBlocusEnded(this, this.Grind);
			}
		}

		// The invasion ends when the invader may no longer invade or has no fleet left in orbit.
		if (this.Invader != null && (!DiplomaticStatusDatatableElement.CanInvade(this.Invader, this) || this.GetInvadersFleetsOnOrbit() == 0))
		{
			this.StopInvasion();
		}
	}

	/// <summary>
	/// A new status between the owner and another empire may turn the fleets in orbit into
	/// enemies, or back.
	/// </summary>
	protected void Galaxy_DiplomaticStatusChanged(object sender, Empire empire, Empire otherEmpire, DiplomaticStatusDatatableElement oldStatus, DiplomaticStatusDatatableElement newStatus)
	{
		// Reacts when the owner is on either side of the change.
		if (empire == this.Empire || otherEmpire == this.Empire)
		{
			this.UpdateStarSystemMilitaryStatus();
		}
	}

	/// <summary>
	/// Outposts count down to colonies; ownership grows; an invasion wears the control down and
	/// takes the system when it is gone, while an uninvaded system regains control.
	/// </summary>
	public virtual void EndTurnUpdate()
	{
		if (this.Empire == null)
		{
			return;
		}

		if (this.SystemState == StarSystem.State.Outpost)
		{
			// After Colonize sets 3 turns, the system becomes a colony at the third end of turn.
			this.TurnBeforeColony--;
			if (this.TurnBeforeColony <= 0)
			{
				this.SystemState = StarSystem.State.Colony;
			}
		}

		// Ownership updates before any handover, so this turn's gain still goes to the owner that
		// is losing the system.
		this.UpdateOwnership();
		if (this.Invader != null && this.CurrentInvasionState == StarSystem.InvasionState.During)
		{
			// The loss is scaled by ControlMax. A loss of 25 with ControlMax 100 removes 0.25, so
			// a system at full control falls in 4 turns.
			this.systemControl -= this.GetControlLossForNextTurn() / this.ControlMax;
			if (this.systemControl <= 0f)
			{
				this.systemControl = 0f;
				this.InvadeSystem();
			}
		}
		else
		{
			// Regeneration runs only while no invasion is in progress. Example: 10 with ControlMax
			// 100 adds 0.1, and the total is clamped to 1.
			this.systemControl = Mathf.Clamp01(this.systemControl + this.GetPropertyValue(SimulationObjectProperties.SystemInvasionRegeneration) / this.ControlMax);
		}
	}

	/// <summary>
	/// The control lost in a turn of invasion, in ControlMax units.
	/// </summary>
	protected virtual float ComputeSystemLossControl()
	{
		float invasionMP = this.GetInvasionMP();
		float defense = this.GetInvaderRequiredMPForInvasion();
		if (defense <= 0f)
		{
			// With no defense, one turn takes the whole control.
			return this.ControlMax;
		}

		if (invasionMP < defense)
		{
			// Below the required power the invader takes no control at all. Regeneration does not
			// run during an invasion either.
			return 0f;
		}

		float siegeCoef = Mathf.Max(1f, this.GetPropertyValue(SimulationObjectProperties.SiegeCoef));
		// Example: invasion MP 300, defense 100, SiegeCoef 1.5 and a coefficient of 1 give 300 /
		// 150 = 2, which is 0.02 control per turn when ControlMax is 100. A SiegeCoef below 1
		// counts as 1, and one turn never removes more than ControlMax.
		return Mathf.Clamp(invasionMP / (defense * siegeCoef) * StarSystem.invasionControlLossCoef, 0f, this.ControlMax);
	}

	/// <summary>
	/// Hands the system over to its invader.
	/// </summary>
	protected virtual void InvadeSystem()
	{
		Empire oldOwner = this.Empire;
		Empire newOwner = this.Invader;
		Diagnostics.Assert(newOwner != null);
		// Clears the invasion before ownership changes hands. The old owner unbinds before the new
		// owner binds.
		this.Invader = null;
		this.CurrentInvasionState = StarSystem.InvasionState.Stop;
		if (oldOwner != null)
		{
			oldOwner.DepartmentOfTheInterior.UnbindStarSystem(this);
			oldOwner.DepartmentOfTheInterior.OnStarSystemsCollectionChanged(this, CollectionChangeAction.Remove);
		}

		// The first invasion records the owner it took the system from. If that owner takes the
		// system back, the record is cleared. A third empire's conquest keeps the first rightful
		// owner.
		if (this.RightfulOwner == null)
		{
			this.RightfulOwner = oldOwner;
		}
		else if (this.RightfulOwner == newOwner)
		{
			this.RightfulOwner = null;
		}

		newOwner.DepartmentOfTheInterior.BindStarSystem(this, this.MainPlanet, false);
		newOwner.DepartmentOfTheInterior.OnStarSystemsCollectionChanged(this, CollectionChangeAction.Add);
		// A conquered system starts fully controlled and is a colony at once, even if it was an
		// outpost.
		this.systemControl = 1f;
		this.SystemState = StarSystem.State.Colony;
		this.TurnBeforeColony = 0;
		this.RefreshProperties(false);
		IGameService gameService = _Services.GetService<IGameService>();
		gameService.Game.Galaxy.OnInvasionEnded(oldOwner, newOwner, this);
	}

	private void EnsureOwnership()
	{
		IGameService gameService = _Services.GetService<IGameService>();
		int empireCount = gameService.Game.Galaxy.Empires.Length;
		// Resizes to the current empire count and keeps values at the indices both sizes share.
		// New empires start at 0.
		if (this.ownership == null || this.ownership.Length != empireCount)
		{
			float[] resized = new float[empireCount];
			if (this.ownership != null)
			{
				Array.Copy(this.ownership, resized, Math.Min(this.ownership.Length, empireCount));
			}

			this.ownership = resized;
		}
	}

	#endregion

	#region Snapshots and AI

	public void TakeSnapshot(Empire empire)
	{
		this.GetSnapshot(empire).Refresh();
	}

	/// <summary>
	/// What the empire last saw of the system; never refreshed if it never took a snapshot.
	/// </summary>
	public StarSystemSnapShot GetSnapshot(Empire empire)
	{
		if (this.snapshots == null)
		{
			// Sized from the galaxy's empire count on the first call and never resized afterwards.
			this.snapshots = new StarSystemSnapShot[empire.Galaxy.Empires.Length];
		}

		if (this.snapshots[empire.Index] == null)
		{
			this.snapshots[empire.Index] = new StarSystemSnapShot(empire.Index, this);
		}

		return this.snapshots[empire.Index];
	}

	public AIStarSystemSettings GetAISettings(Empire empire)
	{
		AIStarSystemSettings settings;
		// One settings object per empire, created on the first request and kept.
		if (!this.aiSettings.TryGetValue(empire, out settings))
		{
			settings = new AIStarSystemSettings(this, empire);
			this.aiSettings.Add(empire, settings);
		}

		return settings;
	}

	#endregion

	#region Serialization

	/// <summary>
	/// What the owner's interior saves of the system: its state, simulation, planets and
	/// improvements.
	/// </summary>
	public override void WriteOuterXml(XmlWriter writer, string elementName = null)
	{
		// ReadXml reads only an element named System, whatever name was written.
		writer.WriteStartElement(string.IsNullOrEmpty(elementName) ? "System" : elementName);
		writer.WriteAttributeString("Index", this.Index.ToString());
		writer.WriteAttributeString("State", this.SystemState.ToString());
		writer.WriteAttributeString("TurnBeforeColony", this.TurnBeforeColony.ToString());
		writer.WriteAttributeString("Growth", XmlConvert.ToString(this.CurrentGrowth));
		writer.WriteAttributeString("GoldenAge", this.GoldenAgeRemainingTurns.ToString());
		// -1 stands for no main planet, and ReadXml maps any negative index back to null.
		writer.WriteAttributeString("MainPlanet", (this.MainPlanet != null) ? this.MainPlanet.Index.ToString() : "-1");
		// Written only once renamed, so a load leaves localizedName null and LocalizedName falls
		// back to Name.
		if (!string.IsNullOrEmpty(this.localizedName))
		{
			writer.WriteAttributeString("Name", this.localizedName);
		}

		this.WriteXml(writer);
		foreach (Planet planet in this.Planets)
		{
			writer.WriteStartElement("Planet");
			writer.WriteAttributeString("Index", planet.Index.ToString());
			writer.WriteAttributeString("Colonized", XmlConvert.ToString(planet.IsColonized));
			writer.WriteAttributeString("Exploitation", planet.ExploitationType ?? string.Empty);
			planet.WriteXml(writer);
			writer.WriteEndElement();
		}

		foreach (SimulationObject improvement in this.improvements)
		{
			writer.WriteStartElement("Improvement");
			writer.WriteAttributeString("Name", improvement.Name);
			writer.WriteEndElement();
		}

		writer.WriteEndElement();
	}

	/// <summary>
	/// Reads what WriteOuterXml writes, once the interior has bound the system to its owner.
	/// </summary>
	public override void ReadXml(XmlReader reader)
	{
		reader.MoveToContent();
		this.SystemState = (StarSystem.State)Enum.Parse(typeof(StarSystem.State), reader.GetAttribute("State"));
		this.TurnBeforeColony = XmlConvert.ToInt32(reader.GetAttribute("TurnBeforeColony"));
		this.CurrentGrowth = XmlConvert.ToSingle(reader.GetAttribute("Growth"));
		this.GoldenAgeRemainingTurns = XmlConvert.ToInt32(reader.GetAttribute("GoldenAge"));
		int mainPlanet = XmlConvert.ToInt32(reader.GetAttribute("MainPlanet"));
		// Planets must already be set, because the saved index points into that array.
		this.MainPlanet = (mainPlanet >= 0) ? this.Planets[mainPlanet] : null;
		this.localizedName = reader.GetAttribute("Name");
		// The attributes are read first, because ReadStartElement moves past them.
		reader.ReadStartElement("System");
		reader.MoveToContent();
		while (reader.NodeType == XmlNodeType.Element)
		{
			switch (reader.Name)
			{
				case "Simulation":
					base.ReadXml(reader);
					break;
				case "Planet":
					Planet planet = this.Planets[XmlConvert.ToInt32(reader.GetAttribute("Index"))];
					planet.IsColonized = XmlConvert.ToBoolean(reader.GetAttribute("Colonized"));
					planet.ExploitationType = reader.GetAttribute("Exploitation");
					reader.ReadStartElement("Planet");
					planet.ReadXml(reader);
					reader.ReadEndElement();
					break;
				case "Improvement":
					// Improvements are resolved through the owner, so Empire must be set before
					// reading. Unknown names are skipped.
					ConstructibleElement improvement = this.Empire.DepartmentOfIndustry.ResolveConstructibleElementByName(reader.GetAttribute("Name"));
					if (improvement != null)
					{
						this.AddImprovement(improvement);
					}

					reader.Skip();
					break;
				default:
					reader.Skip();
					break;
			}

			reader.MoveToContent();
		}

		reader.ReadEndElement();
	}

	public virtual void WriteGameInfoXml(XmlWriter writer)
	{
		writer.WriteStartElement("System");
		writer.WriteAttributeString("Index", this.Index.ToString());
		// Saved as a number, which ReadGameInfoXml parses back with int.Parse.
		writer.WriteAttributeString("InvasionState", ((int)this.CurrentInvasionState).ToString());
		writer.WriteAttributeString("SystemControl", XmlConvert.ToString(this.systemControl));
		writer.WriteStartElement("Bits");
		// Written with a 0x prefix, which Convert.ToUInt32 with base 16 accepts on reading.
		writer.WriteAttributeString("Visit", "0x" + this.VisitBits.ToStringHexadecimal());
		writer.WriteAttributeString("Exploration", "0x" + this.ExplorationBits.ToStringHexadecimal());
		writer.WriteAttributeString("Visibility", "0x" + this.VisibilityBits.ToStringHexadecimal());
		writer.WriteEndElement();
		if (this.Invader != null)
		{
			writer.WriteStartElement("Invader");
			writer.WriteAttributeString("Index", this.Invader.Index.ToString());
			writer.WriteEndElement();
		}

		if (this.RightfulOwner != null)
		{
			writer.WriteStartElement("RightfulOwner");
			writer.WriteAttributeString("Index", this.RightfulOwner.Index.ToString());
			writer.WriteEndElement();
		}

		writer.WriteStartElement("Planets");
		foreach (Planet planet in this.Planets)
		{
			writer.WriteStartElement("Planet");
			writer.WriteAttributeString("Index", planet.Index.ToString());
			writer.WriteAttributeString("ColonizationBits", "0x" + planet.PlanetColonizable.ToStringHexadecimal());
			writer.WriteEndElement();
		}

		writer.WriteEndElement();
		if (this.ownership != null)
		{
			writer.WriteStartElement("Ownership");
			for (int index = 0; index < this.ownership.Length; index++)
			{
				writer.WriteStartElement("Empire");
				writer.WriteAttributeString("Index", index.ToString());
				writer.WriteAttributeString("OwnershipValue", XmlConvert.ToString(this.ownership[index]));
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}

		writer.WriteEndElement();
	}

	public virtual void ReadGameInfoXml(XmlReader reader)
	{
		Empire[] empires = _Services.GetService<IGameService>().Game.Galaxy.Empires;
		// The attributes are read before ReadStartElement moves past them.
		this.systemControl = XmlConvert.ToSingle(reader.GetAttribute("SystemControl"));
		string invasionState = reader.GetAttribute("InvasionState");
		reader.ReadStartElement("System");
		while (reader.NodeType == XmlNodeType.Element)
		{
			switch (reader.Name)
			{
				case "Bits":
					this.VisitBits.Bits = Convert.ToUInt32(reader.GetAttribute("Visit"), 16);
					this.ExplorationBits.Bits = Convert.ToUInt32(reader.GetAttribute("Exploration"), 16);
					this.VisibilityBits.Bits = Convert.ToUInt32(reader.GetAttribute("Visibility"), 16);
					reader.Skip();
					break;
				case "Invader":
					this.Invader = empires[int.Parse(reader.GetAttribute("Index"))];
					reader.Skip();
					break;
				case "RightfulOwner":
					this.RightfulOwner = empires[int.Parse(reader.GetAttribute("Index"))];
					reader.Skip();
					break;
				case "Planets":
					reader.ReadStartElement("Planets");
					reader.MoveToContent();
					// ReadToNextSibling skips any other elements between the Planet elements.
					while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Planet" || reader.ReadToNextSibling("Planet")))
					{
						int planetIndex = int.Parse(reader.GetAttribute("Index"));
						this.Planets[planetIndex].PlanetColonizable.Bits = Convert.ToUInt32(reader.GetAttribute("ColonizationBits"), 16);
						reader.Skip();
						reader.MoveToContent();
					}

					reader.ReadEndElement();
					break;
				case "Ownership":
					// Sized to the current empire count. Empires with no saved element stay at 0.
					this.ownership = new float[empires.Length];
					reader.ReadStartElement("Ownership");
					reader.MoveToContent();
					while (reader.NodeType == XmlNodeType.Element && (reader.Name == "Empire" || reader.ReadToNextSibling("Empire")))
					{
						this.ownership[int.Parse(reader.GetAttribute("Index"))] = XmlConvert.ToSingle(reader.GetAttribute("OwnershipValue"));
						reader.Skip();
						reader.MoveToContent();
					}

					reader.ReadEndElement();
					break;
				default:
					reader.Skip();
					break;
			}
		}

		// Left unchanged when the attribute is absent.
		if (invasionState != null)
		{
			this.CurrentInvasionState = (StarSystem.InvasionState)int.Parse(invasionState);
		}

		reader.ReadEndElement();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			// The collections are cleared only when disposing, but the references below are always
			// dropped.
			this.orbitingFleets.Clear();
			this.improvements.Clear();
			this.aiSettings.Clear();
			this.Encounters.Clear();
			this.OrbitingFleetsCollectionChanged = null;
		}

		// Going through the property also removes the diplomatic handler, even when not disposing.
		this.Empire = null;
		this.Invader = null;
		this.Hero = null;
		base.Dispose(disposing);
	}

	#endregion

	#endregion

	#region Nested types

	public enum InvasionState
	{
		NoInvasion = 0,
		During = 1,
		Stop = 2,
	}

	public enum State
	{
		Neutral = 0,
		Outpost = 1,
		Colony = 2,
	}

	#endregion
}
