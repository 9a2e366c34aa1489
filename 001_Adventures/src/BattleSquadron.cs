using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The craft of a squadron in the battle view. The squadron moves a theoretical point along its
/// current motion state (going to a target, a fighting zone, an assault run...) and its craft
/// steer to their slot of the formation around that point.
/// </summary>
public class BattleSquadron : BattleEntity
{
	#region Settings

	public float DetectionRadius = 600f;
	public float FollowDistance = 200f;
	public float RoamingRadius = 300f;
	public float RotationDampingFactor = 2f;
	public float SubShipBrakingDistance = 150f;
	public float SubShipEnnemySquadronSeparationCoef = 0.5f;
	public float SubShipEnnemySquadronSeparationDistance = 50f;
	public float SubShipFacingBlendingFactor = 0.5f;
	public float SubShipFacingDampingFactor = 0.1f;
	public float SubShipFriendlySquadronSeparationCoef = 0.5f;
	public float SubShipFriendlySquadronSeparationDistance = 50f;
	public float SubShipInternalSeparationCoef = 1f;
	public float SubShipSeparationCoef = 1f;
	public float SubShipSeparationDistance = 30f;
	public float SubShipShipSeparationCoef = 1f;
	public float SubShipsSpeedMax = 200f;
	public float SubShipSteeringLimit = 30f;
	public float SubShipSteeringPerturbationDampingFactorMax = 1.5f;
	public float SubShipSteeringPerturbationDampingFactorMin = 0.5f;
	public float SubShipSteeringPerturbationMax = 10f;
	public float SubShipSteeringSeparationLimit = 30f;
	public float SubShipSteeringShipSeparationLimit = 60f;
	public float SubShipYawPerturbationDampingFactorMax = 1.5f;
	public float SubShipYawPerturbationDampingFactorMin = 0.5f;
	public float SubShipYawPerturbationMax = 20f;

	#endregion

	#region Fields

	private Timer battleTimer;
	private int boostingSubShipsCount;
	private Vector3 destination;
	private BattleSquadronFightingZone fightingZone;
	private Transform linkedTransform;
	private float loopStartTime;
	private BattleSquadronMotionSequence.MotionState motionState;
	private float motionStateRemainingTime;
	private float splineDistance;
	private float yaw;

	#endregion

	#region Properties

	public BattleSimulation_SubShip BattleSimulationSubShip { get; set; }

	public List<BattleSquadron> CloseEnnemySquadrons { get; private set; }

	public List<BattleSquadron> CloseFriendlySquadrons { get; private set; }

	public List<BattleShip> CloseShips { get; private set; }

	public BoxCollider Collider { get; private set; }

	public BattleAssaultSequenceController.AssaultSequence CurrentAssaultSequence { get; private set; }

	public BattleSquadronFightingGroup CurrentFightingGroup { get; set; }

	public bool IsActive { get; private set; }

	public bool IsDestroyed { get; private set; }

	public bool IsMoving { get; private set; }

	public BattleShip MotherShip { get; set; }

	public BezierCurve MotionSpline { get; private set; }

	public Vector3 PositionCurrent
	{
		get { return this.TheoricalPositionCurrent; }
	}

	public MotionStateData PreviousRoundLastTheoricalMotionState { get; set; }

	public Quaternion RotationCurrent
	{
		get { return this.TheoricalRotationCurrent; }
	}

	public BattleSquadronSubShip[] SubShips { get; private set; }

	public int SubShipsAliveCount
	{
		get
		{
			int count = 0;
			for (int index = 0; index < this.SubShips.Length; index++)
			{
				if (!this.SubShips[index].IsDestroyed)
				{
					count++;
				}
			}
			return count;
		}
	}

	public int SubShipsBeingDestroyedCount
	{
		get
		{
			int count = 0;
			for (int index = 0; index < this.SubShips.Length; index++)
			{
				if (this.SubShips[index].IsBeingDestroyed || this.SubShips[index].IsGoingToBeDestroyed)
				{
					count++;
				}
			}
			return count;
		}
	}

	public BattleEntity Target { get; set; }

	public Vector3 TheoricalPositionCurrent { get; private set; }

	public Quaternion TheoricalRotationCurrent { get; private set; }

	public Quaternion TheoricalYawRotationCurrent { get; private set; }

	#endregion

	#region Methods

	public IEnumerator Load(params object[] parameters)
	{
		this.battleTimer = _Services.GetService<ITimeService>().Timers[1];
		this.CloseShips = new List<BattleShip>();
		this.CloseFriendlySquadrons = new List<BattleSquadron>();
		this.CloseEnnemySquadrons = new List<BattleSquadron>();
		this.TheoricalRotationCurrent = Quaternion.identity;
		this.TheoricalYawRotationCurrent = Quaternion.identity;
		this.Collider = this.gameObject.AddComponent<BoxCollider>();

		// One craft per craft of the squadron, mapped from the module like the ships are.
		IViewMappingService mappingService = _Services.GetService<IViewMappingService>();
		Diagnostics.Assert(null != mappingService);
		ShipModule shipModule = this.BattleSimulationSubShip.ShipModule;
		InterpreterContext interpreterContext = new InterpreterContext(shipModule.SimulationObject);
		List<BattleSquadronSubShip> subShips = new List<BattleSquadronSubShip>();
		// There is one craft per remaining craft at load time. A craft that fails to map is logged
		// and skipped, so SubShips can be shorter than RemainingQuantity.
		for (int index = 0; index < this.BattleSimulationSubShip.RemainingQuantity; index++)
		{
			GameObject instance = mappingService.Instantiate(shipModule.SimulationObject, _GameObject.InstantiateOption.None, interpreterContext);
			BattleSquadronSubShip subShip = (null != instance) ? instance.GetComponentInChildren<BattleSquadronSubShip>() : null;
			if (null == subShip)
			{
				Diagnostics.LogError("[BattleSquadron] Load: failed to map a craft for the squadron '" + this.BattleSimulationSubShip.Name + "'.");
				continue;
			}

			// Craft are not children of the squadron: they steer in world space.
			instance.transform.parent = this.transform.parent;
			subShip.Squadron = this;
			subShips.Add(subShip);
			// Craft load one after another, and the squadron is active only once all of them are
			// loaded.
			yield return this.StartCoroutine(subShip.Load());
		}
		this.SubShips = subShips.ToArray();

		float extent = 0f;
		for (int index = 0; index < this.SubShips.Length; index++)
		{
			extent = Mathf.Max(extent, this.GetFormationOffset(index).magnitude);
		}
		// The extents are at least 1 on each axis, so a lone craft, whose offset is zero, still
		// gets a collider.
		this.Collider.extents = Vector3.one * Mathf.Max(extent, 1f);
		this.IsActive = true;
	}

	public void Reset(Vector3 position, Quaternion rotation)
	{
		this.TheoricalPositionCurrent = position;
		this.TheoricalRotationCurrent = rotation;
		// The destination is reset to this spot, so a roaming squadron picks its next point from
		// here.
		this.destination = position;
		this.transform.position = position;
		this.transform.rotation = rotation;
		for (int index = 0; index < this.SubShips.Length; index++)
		{
			this.SubShips[index].Reset(position + rotation * this.GetFormationOffset(index), rotation);
		}
	}

	public void Shutdown()
	{
		// The zone is left before the craft go. SubShips is emptied so that later loops over it do
		// nothing.
		this.LeaveFightingZone();
		for (int index = 0; index < this.SubShips.Length; index++)
		{
			this.SubShips[index].Shutdown();
			_GameObject.Destroy(this.SubShips[index].gameObject);
		}
		this.SubShips = new BattleSquadronSubShip[0];
		this.IsActive = false;
	}

	/// <summary>
	/// Enters the motion state for the given time; the place it goes to is fixed now for the
	/// states that need one (fighting zone slot, assault run, roaming point).
	/// </summary>
	public void SetMotionState(BattleSquadronMotionSequence.MotionState motionState, float duration)
	{
		this.motionState = motionState;
		this.motionStateRemainingTime = duration;
		this.MotionSpline = null;
		this.linkedTransform = null;

		BattleSquadronMotionSequence.MotionState.MotionManagementType motionType = motionState.MotionType;
		// Any state other than the two zone states gives up the zone slot.
		if (BattleSquadronMotionSequence.MotionState.MotionManagementType.GoToFightingZone != motionType && BattleSquadronMotionSequence.MotionState.MotionManagementType.GoToFightingZoneCenter != motionType)
		{
			this.LeaveFightingZone();
		}

		switch (motionType)
		{
			case BattleSquadronMotionSequence.MotionState.MotionManagementType.Roaming:
				// The point is drawn from UnityEngine.Random, not from the simulation's
				// System.Random.
				this.destination = this.TheoricalPositionCurrent + Random.insideUnitSphere * this.RoamingRadius;
				break;
			case BattleSquadronMotionSequence.MotionState.MotionManagementType.GoToFightingZone:
			case BattleSquadronMotionSequence.MotionState.MotionManagementType.GoToFightingZoneCenter:
				this.EnterFightingZone();
				if (null != this.fightingZone)
				{
					Quaternion rotation;
					this.destination = (BattleSquadronMotionSequence.MotionState.MotionManagementType.GoToFightingZone == motionType) ? this.fightingZone.GetAttackStartingPositionForSquadron(this, out rotation) : this.fightingZone.Position;
					// Counted each time a squadron asks for a place in the zone, even a squadron
					// already in it.
					this.fightingZone.SquadronsThatRequestedPositionCount++;
				}
				this.RequestBoost();
				break;
			case BattleSquadronMotionSequence.MotionState.MotionManagementType.GoToShipAssaultPosition:
				BattleShip battleShip = this.Target as BattleShip;
				// Null when the target is not a ship or has no controller. ProcessShipAssault then
				// builds no path.
				this.CurrentAssaultSequence = (null != battleShip && null != battleShip.AssaultSequenceController) ? battleShip.AssaultSequenceController.GetRandomAssaultSequence() : null;
				this.RequestBoost();
				break;
			case BattleSquadronMotionSequence.MotionState.MotionManagementType.ProcessShipAssault:
				if (null != this.CurrentAssaultSequence && 0 < this.CurrentAssaultSequence.PathDummies.Length)
				{
					// The path starts at the squadron's current point, then runs through the
					// sequence's dummies in order.
					Vector3[] points = new Vector3[this.CurrentAssaultSequence.PathDummies.Length + 1];
					points[0] = this.TheoricalPositionCurrent;
					for (int index = 0; index < this.CurrentAssaultSequence.PathDummies.Length; index++)
					{
						points[index + 1] = this.CurrentAssaultSequence.PathDummies[index].position;
					}
					this.MotionSpline = new BezierCurve(points, 10f, 180f, 1f);
					this.MotionSpline.BuildCurve();
					this.splineDistance = 0f;
				}
				break;
		}
	}

	/// <summary>
	/// The motion states of the sequence played this round: the state carried over from the last
	/// round ends first, then the sequence goes on until the round is filled or a state never ends.
	/// </summary>
	public List<MotionStateData> GetMotionStatesToPlayThisRound(BattleSquadronMotionSequence motionSequence, float roundStartTime, float roundDuration)
	{
		List<MotionStateData> motionStates = new List<MotionStateData>();
		float delay = 0f;
		StaticString previousStateName = null;
		// After a state reset, the carried-over state is dropped and the sequence starts again
		// from a null previous name.
		if (!this.BattleSimulationSubShip.StateResetedThisRound && null != this.PreviousRoundLastTheoricalMotionState)
		{
			delay = this.PreviousRoundLastTheoricalMotionState.GetRemainingTime(roundStartTime);
			// The last state never ends (remaining time -1), so nothing new is played this round.
			if (0f > delay)
			{
				return motionStates;
			}
			previousStateName = this.PreviousRoundLastTheoricalMotionState.MotionState.Name;
		}

		// Times count from the round start. With 10 s rounds, a carried state ending 3 s in and a
		// next state drawn at 1.5 rounds, that state runs from 3 to 18 and the loop stops.
		for (float accumulatedTime = delay; accumulatedTime < roundDuration; )
		{
			BattleSquadronMotionSequence.MotionState motionState = motionSequence.GetNextMotionState(previousStateName);
			if (null == motionState)
			{
				break;
			}
			if ((string)motionState.Name == motionSequence.LoopBeginningStateName)
			{
				// Remembered so that FillSequenceRemainingDuration can size the loop's last state.
				this.loopStartTime = roundStartTime + accumulatedTime;
			}

			float duration = -1f;
			if (BattleSquadronMotionSequence.MotionState.DurationManagementType.FillSequenceRemainingDuration == motionState.DurationType)
			{
				if (0 < motionSequence.LoopNumberOfRoundsRequested)
				{
					// This fills the loop to its requested length: a 3-round loop of 10 s rounds,
					// started at 20 s and now at 35 s, leaves 30 - 15 = 15 s.
					duration = motionSequence.LoopNumberOfRoundsRequested * roundDuration - (roundStartTime + accumulatedTime - this.loopStartTime);
				}
			}
			else if (0f <= motionState.NumberOfRoundsDurationMax)
			{
				// Random.Range on floats can return either bound.
				duration = Random.Range(motionState.NumberOfRoundsDurationMin, motionState.NumberOfRoundsDurationMax) * roundDuration;
			}

			motionStates.Add(new MotionStateData(motionState, accumulatedTime, duration));
			// A state with no end closes the list, and nothing is queued after it.
			if (0f > duration)
			{
				break;
			}
			previousStateName = motionState.Name;
			accumulatedTime += duration;
		}
		return motionStates;
	}

	/// <summary>
	/// The fighting group of the squadron's target when it has one, else a new group.
	/// </summary>
	public BattleSquadronFightingGroup GetValidFightingGroup(BattleSquadron targetSquadron)
	{
		// The target's group comes first, then this squadron's own group, and only then a new one.
		if (null != targetSquadron && null != targetSquadron.CurrentFightingGroup)
		{
			return targetSquadron.CurrentFightingGroup;
		}
		if (null != this.CurrentFightingGroup)
		{
			return this.CurrentFightingGroup;
		}
		return new BattleSquadronFightingGroup();
	}

	public BezierCurve.BezierCurveArcData GetPositionAndRotationOnMoveSpline(Vector3 position, BezierCurve.BezierCurveArcData referenceArc, out Vector3 positionOnCurve, out Quaternion rotationOnCurve)
	{
		if (null == referenceArc)
		{
			// With no reference arc, the search starts on the first arc.
			referenceArc = this.MotionSpline.GetArcByIndex(0);
		}
		return this.MotionSpline.GetPositionProjectionOnCurve(position, referenceArc, out positionOnCurve, out rotationOnCurve);
	}

	/// <summary>
	/// The living craft fire on the target for the duration.
	/// </summary>
	public void PrepareFire(BattleSimulation_SubShipSalvo salvo, BattleEntity target, float firingDurationMax)
	{
		for (int index = 0; index < this.SubShips.Length; index++)
		{
			BattleSquadronSubShip subShip = this.SubShips[index];
			// Craft already down or going down do not fire.
			if (subShip.IsDestroyed || subShip.IsBeingDestroyed || subShip.IsGoingToBeDestroyed)
			{
				continue;
			}
			for (int weapon = 0; weapon < subShip.Weapons.Length; weapon++)
			{
				// Weapon threads are cleared before each new salvo is prepared.
				subShip.Weapons[weapon].Thread = null;
			}
			subShip.PrepareFire(salvo, target, firingDurationMax);
		}
	}

	public void DestroySubShips(int count)
	{
		// Downs the first count craft still flying, in array order. A larger count just downs all
		// of them.
		for (int index = 0; index < this.SubShips.Length && 0 < count; index++)
		{
			BattleSquadronSubShip subShip = this.SubShips[index];
			if (!subShip.IsDestroyed && !subShip.IsBeingDestroyed && !subShip.IsGoingToBeDestroyed)
			{
				subShip.Destroy();
				count--;
			}
		}
	}

	/// <summary>
	/// Once its last craft is going down, the squadron is destroyed and leaves its fighting zone.
	/// </summary>
	public void PerformSubShipDestruction(BattleSquadronSubShip subShip)
	{
		// The squadron is destroyed once every craft not yet destroyed is being destroyed or is
		// going to be.
		if (0 >= this.SubShipsAliveCount - this.SubShipsBeingDestroyedCount)
		{
			this.IsDestroyed = true;
			this.LeaveFightingZone();
		}
	}

	public void OnSubShipBoostEnding(BattleSquadronSubShip subShip)
	{
		// Clamped, so extra boost-end calls cannot push the count below zero.
		this.boostingSubShipsCount = Mathf.Max(0, this.boostingSubShipsCount - 1);
	}

	/// <summary>
	/// The craft join the ship and follow it (a retreat takes them along).
	/// </summary>
	public void LinkToShip(Transform ship)
	{
		this.linkedTransform = ship;
		for (int index = 0; index < this.SubShips.Length; index++)
		{
			this.SubShips[index].LinkToSquadron(ship);
		}
	}

	public void DisplaySquadron(bool display)
	{
		for (int index = 0; index < this.SubShips.Length; index++)
		{
			this.SubShips[index].DisplaySubShip(display);
		}
	}

	public void ResetCloseShipList()
	{
		this.CloseShips.Clear();
	}

	public void ResetCloseSquadronsLists()
	{
		this.CloseFriendlySquadrons.Clear();
		this.CloseEnnemySquadrons.Clear();
	}

	public void AddCloseShip(BattleShip battleShip)
	{
		this.CloseShips.Add(battleShip);
	}

	public void AddCloseSquadron(BattleSquadron battleSquadron)
	{
		// The same fleet means friendly; any other fleet means enemy.
		if (battleSquadron.BattleFleet == this.BattleFleet)
		{
			this.CloseFriendlySquadrons.Add(battleSquadron);
		}
		else
		{
			this.CloseEnnemySquadrons.Add(battleSquadron);
		}
	}

	public bool ShipIsInDetectionRadius(BattleShip battleShip)
	{
		// The reach of the ship's bounds is added. With DetectionRadius 600 and extents (100, 50,
		// 200), about 229, a ship is seen from its center at up to about 829.
		float radius = (null != battleShip.Collider) ? battleShip.Collider.bounds.extents.magnitude : 0f;
		return Vector3.Distance(this.TheoricalPositionCurrent, battleShip.transform.position) <= this.DetectionRadius + radius;
	}

	public bool SquadronIsInDetectionRadius(BattleSquadron battleSquadron)
	{
		// Squadrons are measured from their theoretical points, with no size added.
		return Vector3.Distance(this.TheoricalPositionCurrent, battleSquadron.TheoricalPositionCurrent) <= this.DetectionRadius;
	}

	/// <summary>
	/// The craft keep their distance from ships, but for the one they attack or follow.
	/// </summary>
	public bool CanManageSeparationWithShip(BattleShip battleShip)
	{
		return !object.ReferenceEquals(battleShip, this.Target) && (null == this.linkedTransform || battleShip.transform != this.linkedTransform);
	}

	/// <summary>
	/// Each weapon of the attacking craft aims at the craft of this squadron least fired at and
	/// best in its line of fire.
	/// </summary>
	public override Dictionary<BattleSubShipWeapon, Transform> GetBestImpactsForSubShip(BattleSquadronSubShip subShip)
	{
		Dictionary<BattleSubShipWeapon, Transform> impacts = new Dictionary<BattleSubShipWeapon, Transform>();
		for (int index = 0; index < subShip.Weapons.Length; index++)
		{
			BattleSquadronSubShip target = subShip.GetBestSubShipToTarget(this);
			if (null == target)
			{
				// One weapon without a target drops the whole map, including the weapons already
				// given one.
				return null;
			}
			// Each pick raises the target's count, so the next weapon tends to pick another craft.
			target.IncomingSalvosCount++;
			Transform impact = target.GetBestImpactPosition(subShip.Weapons[index].Dummy.position, subShip.Weapons[index].Dummy.forward);
			// With no impact point, the weapon aims at the craft's own transform.
			impacts.Add(subShip.Weapons[index], (null != impact) ? impact : target.transform);
		}
		return impacts;
	}

	public override float GetMaxHealthValue()
	{
		// Uses the number of mapped craft, not the simulation's quantity.
		return this.BattleSimulationSubShip.MaxHealthPerSubShipProperty.Value * this.SubShips.Length;
	}

	private void EnterFightingZone()
	{
		// A squadron already in a zone stays there.
		if (null != this.fightingZone)
		{
			return;
		}

		// Squadrons fighting together share a zone.
		if (null != this.CurrentFightingGroup)
		{
			foreach (BattleSquadron battleSquadron in this.CurrentFightingGroup.InvolvedSquadrons)
			{
				if (null != battleSquadron.fightingZone)
				{
					this.fightingZone = battleSquadron.fightingZone;
					break;
				}
			}
		}
		if (null == this.fightingZone)
		{
			BattleView battleView = _Services.GetService<IViewService>().CurrentView as BattleView;
			if (null != battleView)
			{
				// Otherwise the squadron takes the battle view's first free zone. With none free,
				// it has no zone and the zone states keep their old destination.
				this.fightingZone = battleView.GetFirstFreeSquadronFightingZone();
			}
		}
		if (null != this.fightingZone)
		{
			this.fightingZone.AddSquadron(this);
		}
	}

	private void LeaveFightingZone()
	{
		if (null != this.fightingZone)
		{
			this.fightingZone.RemoveSquadron(this);
			this.fightingZone = null;
		}
	}

	private Vector3 GetFormationOffset(int index)
	{
		// The leader flies on the formation point itself.
		if (0 == index)
		{
			return Vector3.zero;
		}

		// A V: the craft alternate left and right of the leader, a rank further back each pair.
		Vector3 formationOffset = this.SubShips[index].FormationOffset;
		// Pairs share a rank: indices 1 and 2 are rank 1, 3 and 4 rank 2. Odd indices go left and
		// even right, and odd ranks are raised by y. With offset (10, 5, 20), index 1 sits at
		// (-10, 5, -20) and index 3 at (-20, 0, -40).
		int rank = (index + 1) / 2;
		float side = (0 == index % 2) ? 1f : -1f;
		return new Vector3(side * rank * formationOffset.x, (rank % 2) * formationOffset.y, -rank * formationOffset.z);
	}

	private Vector3 GetDestination(out float criticalRadius)
	{
		criticalRadius = 0f;
		Vector3 position = this.TheoricalPositionCurrent;
		// A linked ship overrides any motion state.
		if (null != this.linkedTransform)
		{
			return this.linkedTransform.position;
		}
		if (null == this.motionState)
		{
			return position;
		}

		Transform target = (null != this.Target) ? this.Target.transform : null;
		BattleShip targetShip = this.Target as BattleShip;
		if (null != targetShip && null != targetShip.Collider)
		{
			// The squadron stops this far from a target ship's center, the reach of the ship's
			// bounds.
			criticalRadius = targetShip.Collider.bounds.extents.magnitude;
		}

		switch (this.motionState.MotionType)
		{
			case BattleSquadronMotionSequence.MotionState.MotionManagementType.Roaming:
				// Within 1 unit of the roaming point, a new one is drawn around the current
				// position.
				if (Vector3.Distance(position, this.destination) < 1f)
				{
					this.destination = position + Random.insideUnitSphere * this.RoamingRadius;
				}
				return this.destination;
			case BattleSquadronMotionSequence.MotionState.MotionManagementType.KeepCurrentDirection:
				// A point always one SubShipsSpeedMax ahead, so the squadron keeps flying straight
				// and never reaches it.
				return position + this.TheoricalRotationCurrent * Vector3.forward * this.SubShipsSpeedMax;
			case BattleSquadronMotionSequence.MotionState.MotionManagementType.GoToPosition:
				// The state's position is local to the fleet pivot when there is one, and a world
				// position otherwise.
				return (null != this.BattleFleet && null != this.BattleFleet.Pivot) ? this.BattleFleet.Pivot.TransformPoint(this.motionState.Position) : this.motionState.Position;
			case BattleSquadronMotionSequence.MotionState.MotionManagementType.GoToTarget:
				return (null != target) ? target.position : position;
			case BattleSquadronMotionSequence.MotionState.MotionManagementType.FollowTarget:
				// A point behind the target, FollowDistance beyond its bounds.
				return (null != target) ? target.position - target.forward * (this.FollowDistance + criticalRadius) : position;
			case BattleSquadronMotionSequence.MotionState.MotionManagementType.GoToFightingZone:
			case BattleSquadronMotionSequence.MotionState.MotionManagementType.GoToFightingZoneCenter:
				// Zone and assault points are reached exactly, without the target's radius.
				criticalRadius = 0f;
				return this.destination;
			case BattleSquadronMotionSequence.MotionState.MotionManagementType.GoToShipAssaultPosition:
				if (null != this.CurrentAssaultSequence && 0 < this.CurrentAssaultSequence.PathDummies.Length)
				{
					criticalRadius = 0f;
					return this.CurrentAssaultSequence.PathDummies[0].position;
				}
				return (null != target) ? target.position : position;
		}
		return position;
	}

	private void RequestBoost()
	{
		// No new boost is requested while any craft from the last request is still boosting.
		if (0 < this.boostingSubShipsCount)
		{
			return;
		}
		for (int index = 0; index < this.SubShips.Length; index++)
		{
			if (!this.SubShips[index].IsDestroyed && !this.SubShips[index].IsBeingDestroyed)
			{
				this.SubShips[index].RequestBoost();
				// Counts the craft asked, so OnSubShipBoostEnding can tell when all of them have
				// finished.
				this.boostingSubShipsCount++;
			}
		}
	}

	private void Update()
	{
		// Nothing moves while the battle timer is paused.
		if (!this.IsActive || null == this.battleTimer || this.battleTimer.Paused)
		{
			return;
		}

		float deltaTime = this.battleTimer.Delta;
		Vector3 position = this.TheoricalPositionCurrent;
		Quaternion rotation = this.TheoricalRotationCurrent;
		this.motionStateRemainingTime -= deltaTime;

		float criticalRadius = 0f;
		bool stop = null == this.motionState || BattleSquadronMotionSequence.MotionState.MotionManagementType.Stop == this.motionState.MotionType;
		// A linked squadron ignores its assault path and follows the ship.
		if (null != this.MotionSpline && null == this.linkedTransform)
		{
			// The assault run follows its path at full speed.
			this.splineDistance += this.SubShipsSpeedMax * deltaTime;
			Vector3 splinePosition;
			Quaternion splineRotation;
			this.MotionSpline.GetCurvePositionAndRotation(this.splineDistance, out splinePosition, out splineRotation);
			position = splinePosition;
			// An identity rotation from the curve keeps the previous heading.
			if (Quaternion.identity != splineRotation)
			{
				rotation = splineRotation;
			}
		}
		else if (!stop)
		{
			Vector3 destination = this.GetDestination(out criticalRadius);
			Vector3 direction = destination - position;
			// The distance left to the edge of the critical radius, never negative.
			float distance = Mathf.Max(0f, direction.magnitude - criticalRadius);
			float speed = this.SubShipsSpeedMax;
			if (BattleSquadronMotionSequence.MotionState.SpeedManagementType.ClampOnDuration == this.motionState.SpeedType)
			{
				// Speed is sized to arrive as the state ends: 300 units with 2 s left gives 150
				// per second, capped at SubShipsSpeedMax. Once the time is up, the squadron flies
				// at full speed.
				speed = (0f < this.motionStateRemainingTime) ? Mathf.Min(distance / this.motionStateRemainingTime, this.SubShipsSpeedMax) : this.SubShipsSpeedMax;
			}
			else if (0f < this.motionState.SpeedValue)
			{
				speed = Mathf.Min(this.motionState.SpeedValue, this.SubShipsSpeedMax);
			}

			// Below this distance the squadron holds still, which also keeps LookRotation off a
			// zero direction.
			if (0.01f < distance)
			{
				// The step never overshoots the remaining distance.
				position += direction.normalized * Mathf.Min(speed * deltaTime, distance);
				rotation = Quaternion.Slerp(rotation, Quaternion.LookRotation(direction.normalized, rotation * Vector3.up), Mathf.Clamp01(this.RotationDampingFactor * deltaTime));
			}
		}

		// Banking: the craft roll into the turn, up to 45 degrees.
		float previousYaw = this.yaw;
		this.yaw = rotation.eulerAngles.y;
		// DeltaAngle takes the short way round: 350 to 10 degrees is +20, not -340. A zero delta
		// gives no turn.
		float yawRate = (0f < deltaTime) ? Mathf.DeltaAngle(previousYaw, this.yaw) / deltaTime : 0f;
		this.TheoricalYawRotationCurrent = Quaternion.Slerp(this.TheoricalYawRotationCurrent, Quaternion.Euler(0f, 0f, Mathf.Clamp(-yawRate, -45f, 45f)), Mathf.Clamp01(deltaTime));

		// Moving means travelling more than 0.1 units this frame (0.01 squared).
		this.IsMoving = 0.01f < (position - this.TheoricalPositionCurrent).sqrMagnitude;
		this.TheoricalPositionCurrent = position;
		this.TheoricalRotationCurrent = rotation;
		this.transform.position = position;
		this.transform.rotation = rotation;

		for (int index = 0; index < this.SubShips.Length; index++)
		{
			BattleSquadronSubShip subShip = this.SubShips[index];
			// Each frame, each craft is given its formation slot around the theoretical point and
			// the target's critical radius.
			subShip.SteeringTargetWanted = position + rotation * this.GetFormationOffset(index);
			subShip.CriticalRadiusAroundTarget = criticalRadius;
		}
	}

	#endregion

	#region Nested types

	/// <summary>
	/// A motion state played from a start time for a duration (negative: it never ends).
	/// </summary>
	public class MotionStateData
	{
		public MotionStateData(BattleSquadronMotionSequence.MotionState motionState, float startTime, float duration)
		{
			this.MotionState = motionState;
			this.StartTime = startTime;
			this.Duration = duration;
		}

		public float Duration { get; private set; }

		public BattleSquadronMotionSequence.MotionState MotionState { get; private set; }

		public float StartTime { get; private set; }

		/// <summary>
		/// The time left at the given time, or -1 for a state that never ends.
		/// </summary>
		public float GetRemainingTime(float time)
		{
			// A negative duration means the state never ends.
			if (0f > this.Duration)
			{
				return -1f;
			}
			// Zero once the state is over, never negative.
			return Mathf.Max(0f, this.StartTime + this.Duration - time);
		}
	}

	#endregion
}
