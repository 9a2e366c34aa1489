/*
 * Drives one fighter of a battle squadron: each frame, Update steers it with seeking, separation
 * and avoidance forces, rotates it toward the squadron's spline or its own heading, runs its boost
 * trails and ticks its weapons. Load must run first to fetch the battle timer, and Reset then
 * places the ship and builds its weapons, boost effects, fade materials and renderer list; Update
 * stays idle until both have set their flags. Firing goes through PrepareFire, which turns a salvo
 * into one thread per weapon. Destroy starts a coroutine chain that moves the ship through
 * IsGoingToBeDestroyed, IsBeingDestroyed and IsDestroyed while it drifts away, explodes and fades.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class BattleSquadronSubShip : _Behaviour
{
	/// <summary>
	/// Effect materials with a _TintColor property whose alpha fades with the hull; refilled by
	/// BuildMaterialsToFade.
	/// </summary>
	private List<Material> materialsToFade = new List<Material>();
	
	#region confings
	
	public BattleSubShipWeapon[] Weapons;
	public Transform[] ImpactDummies = null;

	public Transform DamagedDummy;
	public Transform ExplosionDummy;

	public Transform[] BoostDummies = null;
	

	public Object ExplosionPrefab;

	public Object DamagedPrefab;
	
	public Object BoostPrefab;
	
	public float DamagedDurationMin = 1.5f;
	public float DamagedDurationMax = 3.0f;
	
	public float FadingDuration = 1.0f;
	
	public TrailRenderer[] TrailRenderers = null;
	
	/// <summary>
	/// Filled by LoadPrefabs with one entry per non-null trail renderer; stays null when
	/// TrailRenderers is null.
	/// </summary>
	private List<TrailRendererBoostData> trailBoostData = null;
	public List<TrailRendererBoostData> TrailBoostData { get { return trailBoostData; } private set { trailBoostData = value; } }
	
	public float BoostTrailStartWidthFactorMax = 3.0f;
	public float BoostTrailEndWidthFactorMax = 3.0f;

	/// <summary>
	/// Multipliers applied to each trail's default widths: 1 means normal width, and the boost
	/// maxima apply while a boost is active.
	/// </summary>
	private float trailStartWidthFactorWanted = 1.0f;
	private float trailEndWidthFactorWanted = 1.0f;
	private float trailEndWidthWanted;

	public float TrailStartWidthDampingFactor = 0.15f;
	public float TrailEndWidthDampingFactor = 0.15f;
	
	public float SpeedRatioForBoostEnd = 0.95f;

	private bool boostActivated = false;
	/// <summary>
	/// Set by RequestBoost and cleared by ActivateBoost once boostActivationDelay has run out.
	/// </summary>
	private bool boostRequested = false;

	public float BoostActivationDelayMax = 0.3f;
	private float boostActivationDelay = 0.0f;

	#endregion config

	#region internal cache
	
	Timer battleTimer = null;

	public BattleSquadronSubShip SubShipTarget { get; set; }

	public int IncomingSalvosCount { get; set; }

	Transform subShipTransform = null;

	BezierCurve.BezierCurveArcData currentArcData = null;
	
	string affinityMapping;
	
	#endregion internal cache

	#region BattleSquadronSubShip getter / setter

	public Collider Collider { get; private set; }

	public Vector3 PositionCurrent
	{
		get
		{
			if (subShipTransform != null) return subShipTransform.position;
			return this.gameObject.transform.position;
		}
	}

	public Quaternion RotationCurrent
	{
		get
		{
			if (subShipTransform != null) return subShipTransform.rotation;
			return this.gameObject.transform.rotation;
		}
	}

	public bool IsDestroyed { get; set; }

	public bool IsBeingDestroyed { get; set; }

	public bool IsGoingToBeDestroyed { get; set; }

	public float CriticalRadiusAroundTarget { get; set; }
	
	public Vector3 SteeringTargetCurrent { get; set; }

	public List<GameObject> BoostObjects { get; private set; }
	public List<ParticleSystem> BoostEmitters { get; private set; }

	public Renderer[] Renderers { get; set; }
	
	public Vector3 SteeringTargetWanted { get; set; }

	public Vector3 SteeringPerturbationCurrent { get; set; }
	public Vector3 SteeringPerturbationWanted { get; set; }
	public float SteeringPerturbationDampingFactor { get; set; }
	/// <summary>
	/// SmoothDamp velocity for the steering perturbation, zeroed whenever a new wanted value is
	/// chosen.
	/// </summary>
	Vector3 steeringPerturbationDampingVelocity = Vector3.zero;
	float steeringPerturbationNextUpdateTime = 0f;

	public float YawPerturbationCurrent { get; set; }
	public float YawPerturbationWanted { get; set; }
	public float YawPerturbationDampingFactor { get; set; }
	float yawPerturbationDampingVelocity = 0f;
	float yawPerturbationNextUpdateTime = 0f;

	/// <summary>
	/// Speed and direction targets rebuilt by BuildVelocityWanted each frame, except during
	/// destruction, when the formation-break coroutine sets them.
	/// </summary>
	float speedDampingFactor = 0.2f;
	float speedWanted = 0.2f;
	float directionDampingFactor = 0.05f;
	Vector3 directionWanted;

	Vector3 shipSeparationDampingVelocity = Vector3.zero;

	public Vector3 SeparationVelocity { get; set; }
	public Vector3 InternalSeparationVelocity { get; set; }
	public Vector3 FriendlySeparationVelocity { get; set; }
	public Vector3 EnnemySeparationVelocity { get; set; }
	public Vector3 ShipSeparationVelocity { get; set; }

	public Vector3 VelocityCurrent { get; set; }

	public float SpeedCurrent
	{
		get
		{
			return VelocityCurrent.magnitude;
		}
	}

	public Vector3 PositionOnCurve { get; set; }

	public Vector3 FormationOffset = new Vector3(15.0f, 12.0f, 20.0f);

	public BattleSquadron Squadron { get; set; }

	public bool Loaded { get; set; }

	public bool Reseted { get; set; }

	public _AudioSource AudioSource { get; set; }

	private float audioSpeedDampingVelocity = 0.0f;

	private float audioSpeedValue = 0.0f;

	#endregion

	#region Public Methods

	/// <summary>
	/// Remembers a trail's widths at creation so UpdateBoost can scale them; a factor of 1 damps
	/// the trail back to its default width.
	/// </summary>
	public class TrailRendererBoostData
	{
		public TrailRendererBoostData(TrailRenderer trail)
		{
			Trail = trail;
			if (trail != null)
			{
				DefaultStartWidth = trail.startWidth;
				DefaultEndWidth = trail.endWidth;
			}
		}

		public TrailRenderer Trail { get; set; }
		public float DefaultStartWidth { get; set; }
		public float DefaultEndWidth { get; set; }

		float startWidthDampingVelocity = 0.0f;
		float endWidthDampingVelocity = 0.0f;

		public void ResetDamping()
		{
			startWidthDampingVelocity = 0.0f;
			endWidthDampingVelocity = 0.0f;
		}

		/// <summary>
		/// Mathf.SmoothDamp uses the engine frame time, not the battle timer. For example, with a
		/// default start width of 2 and a factor of 3, the start width eases toward 6.
		/// </summary>
		public void UpdateBoost(float startWidthFactor, float endWidthFactor, float startDampingFactor, float endDampingFactor)
		{
			if (Trail != null)
			{
				Trail.startWidth = Mathf.SmoothDamp(Trail.startWidth, DefaultStartWidth * startWidthFactor,
				                                    ref startWidthDampingVelocity, startDampingFactor);
				Trail.endWidth = Mathf.SmoothDamp(Trail.endWidth, DefaultEndWidth * endWidthFactor,
				                                  ref endWidthDampingVelocity, endDampingFactor);
			}
		}
	}

	/// <summary>
	/// Only raises the first flag. The rest of the sequence runs frame by frame in
	/// ProcessDestruction.
	/// </summary>
	public void Destroy()
	{
		IsGoingToBeDestroyed = true;
		StartCoroutine(ProcessDestruction());
	}
	
	/// <summary>
	/// Picks the dummy whose direction from the shot is closest to the shot direction, by the
	/// highest dot product. Because the starting bar is -1 and the test is strict, a dummy lying
	/// exactly opposite the shot is never picked. With no dummies the result is null.
	/// </summary>
	public Transform GetBestImpactPosition(Vector3 shotPosition, Vector3 shotDirection)
	{
		float angle = -1.0f;
		Transform best = null;

		for (int i = 0; i < ImpactDummies.Length; i++)
		{
			Vector3 dir = Vector3.Normalize(ImpactDummies[i].position - shotPosition);
			float currentAngle = Vector3.Dot(shotDirection, dir);

			if (currentAngle > angle)
			{
				best = ImpactDummies[i];
				angle = currentAngle;
			}
		}
		return best;
	}

	/// <summary>
	/// Prefers the live target sub-ship with the fewest incoming salvos, and breaks ties by the
	/// best alignment with this ship's forward axis. Ships still flagged only IsGoingToBeDestroyed
	/// remain eligible.
	/// </summary>
	public BattleSquadronSubShip GetBestSubShipToTarget(BattleSquadron target)
	{
		Vector3 currentPosition = PositionCurrent;
		Vector3 currentDirection = RotationCurrent * Vector3.forward;
		
		BattleSquadronSubShip best = null;
		float angle = -1.0f;
		int currentlyTargetingMin = int.MaxValue;
		
		for (int i = 0; i < target.SubShips.Length; i++)
		{
			if (target.SubShips[i].IsDestroyed || target.SubShips[i].IsBeingDestroyed) continue;
			
			// A ship with more salvos than the lowest count seen so far is skipped. An equal count
			// replaces the best ship only when its dot product is higher, while a strictly lower
			// count always replaces it and resets the angle bar. Example: counts 2, 1, 1 with dots
			// 0.9, 0.5, 0.7 pick the third ship.
			if (target.SubShips[i].IncomingSalvosCount <= currentlyTargetingMin)
			{
				Vector3 nextDestination = target.SubShips[i].PositionCurrent;
				
				Vector3 dir = Vector3.Normalize(nextDestination - currentPosition);
				float currentAngle = Vector3.Dot(currentDirection, dir);
								
				if (target.SubShips[i].IncomingSalvosCount < currentlyTargetingMin || currentAngle > angle)
				{
					best = target.SubShips[i];
					angle = currentAngle;
				}
				currentlyTargetingMin = target.SubShips[i].IncomingSalvosCount;
			}
		}
		return best;
	}

	/// <summary>
	/// Returns null when the target supplies no impact map. Otherwise it builds one thread per
	/// weapon, indexed like Weapons, and links each thread back onto its weapon. The map must hold
	/// a key for every weapon, or the dictionary lookup throws.
	/// </summary>
	public BattleSubShipThread[] BuildThreadFromSalvo(BattleSimulation_SubShipSalvo salvo, BattleEntity target)
	{
		BattleSubShipThread[] threads = null;
		
		Dictionary<BattleSubShipWeapon, Transform> impacts = target.GetBestImpactsForSubShip(this);
		
		if (impacts != null)
		{
			threads = new BattleSubShipThread[Weapons.Length];
			
			for (int i = 0; i < Weapons.Length; i++)
			{
				BattleSubShipThread thread = new BattleSubShipThread();

				thread.BattleSubShipWeapon = Weapons[i];
				
				thread.Target = target;
				
				thread.ImpactTransform = impacts[Weapons[i]];
				// Only BattleShip targets get a 15-unit scatter radius around the impact point.
				if (target is BattleShip) thread.ImpactOffsetRadius = 15.0f;

				thread.StartingTransform = Weapons[i].Dummy;
				thread.StartingDirection = Weapons[i].Dummy.forward;
				
				thread.Salvo = salvo;
				
				threads[i] = thread;

				Weapons[i].Thread = thread;
			}
		}

		return threads;
	}
	
	public void PrepareFire(BattleSimulation_SubShipSalvo salvo, BattleEntity target, float firingDurationMax)
	{
		BattleSubShipThread[] threads = BuildThreadFromSalvo(salvo, target);
		
		// Splits the module's rate of fire evenly across the weapons: a rate of 12 with 4 weapons
		// gives each weapon 3.
		float weaponsRoF = this.Squadron.BattleSimulationSubShip.SubShipModule.Reflection.RateOfFire / (float)Weapons.Length;

		for (int i = 0; i < Weapons.Length; i++)
		{
			Weapons[i].RateOfFire = weaponsRoF;
			Weapons[i].PrepareFire(firingDurationMax);
		}
	}
	
	/// <summary>
	/// True once the ship is dying or dead, or when every weapon reports it has finished; with no
	/// weapons it is true.
	/// </summary>
	public bool IsFiringFinished()
	{
		if (IsBeingDestroyed || IsDestroyed) return true;
		
		bool anyFired = true;
		
		for (int i = 0; i < Weapons.Length; i++)
		{
			anyFired &= Weapons[i].IsFiringFinished();
		}
		
		return anyFired;
	}
	
	/// <summary>
	/// fadingRatio runs from 0 (fully shown) to 1 (hidden). Materials with _Cutoff take the ratio
	/// directly, and materials without it but with _Alpha take its complement. Tinted effect
	/// materials get half of the complement as alpha, so a ratio of 0.25 gives a tint alpha of
	/// 0.375.
	/// </summary>
	public void SetRendererFadingValue(float fadingRatio)
	{
		if (Renderers != null)
		{
			for (int i = 0; i < Renderers.Length; ++i)
			{
				Renderer renderer = Renderers[i];
				
				for (int j = 0; j < renderer.materials.Length; ++j)
				{
					if (renderer.materials[j].HasProperty("_Cutoff"))
					{
						renderer.materials[j].SetFloat("_Cutoff", fadingRatio);
					}
					else if (renderer.materials[j].HasProperty("_Alpha"))
					{
						renderer.materials[j].SetFloat("_Alpha", 1.0f - fadingRatio);
					}
				}
			}
		}
		
		for (int i = 0; i < materialsToFade.Count; ++i)
		{
			if (materialsToFade[i] != null)
			{
				Color tmp = materialsToFade[i].GetColor("_TintColor");
				tmp.a = 0.5f * (1.0f - fadingRatio);
				materialsToFade[i].SetColor("_TintColor", tmp);
			}
		}
	}

	public void DisplaySubShip(bool display)
	{
		if (Renderers != null)
		{
			for (int i = 0; i < Renderers.Length; ++i)
			{
				Renderer renderer = Renderers[i];
				renderer.enabled = display;
			}
		}
	
		// Showing the ship resets the fade to 0; hiding it pushes the fade to 1 on top of
		// disabling the renderers.
		float a = display ? 0 : 1;
		
		SetRendererFadingValue(a);
	
	}
	/// <summary>
	/// The boost fires after a random delay between 0 and BoostActivationDelayMax, so ships of one
	/// squadron do not boost in the same frame.
	/// </summary>
	public void RequestBoost()
	{
		boostRequested = true;
		boostActivationDelay = Random.Range(0, BoostActivationDelayMax);
	}
	
	#endregion

	#region Internal Methods

	/// <summary>
	/// When BoostPrefab is null this returns at once, so the fade materials, trail data and
	/// Renderers are not set up by this call either. Each call instantiates a fresh boost object
	/// under every boost dummy.
	/// </summary>
	void LoadPrefabs()
	{
		if (BoostPrefab == null)
		{
			return;
		}
		
		if (BoostDummies != null)
		{
			BoostObjects = new List<GameObject>();
			BoostEmitters = new List<ParticleSystem>();
			for (int i = 0; i < BoostDummies.Length; ++i)
			{
				GameObject go = _GameObject.Instantiate(BoostPrefab) as GameObject;
				
				if (null != go)
				{
					go.transform.parent = BoostDummies[i].transform;
					go.transform.localPosition = Vector3.zero;
					go.transform.localRotation = Quaternion.identity;
					
					BoostEmitters.AddRange(go.GetComponentsInChildren<ParticleSystem>());
					BoostObjects.Add(go);
				}
			}
			
			// Boost particles start silent and are switched on only by ActivateBoost.
			if (BoostEmitters != null)
			{
				foreach(ParticleSystem particleSystem in BoostEmitters)
				{
					particleSystem.enableEmission = false;
					particleSystem.Stop();
				}
			}
		}

		BuildMaterialsToFade();
		
		if (TrailRenderers != null)
		{
			TrailBoostData = new List<TrailRendererBoostData>();
			for (int i = 0; i < TrailRenderers.Length; ++i)
			{
				if (TrailRenderers[i] != null)
				{
					TrailBoostData.Add(new TrailRendererBoostData(TrailRenderers[i]));
				}
			}
		}

		// Taken after the boost objects are parented, so their renderers are included in fading
		// and hiding.
		Renderers = GetComponentsInChildren<Renderer>();
	}

	/// <summary>
	/// Destroys the boost objects made by LoadPrefabs and empties every cache. Renderers becomes an
	/// empty array, so later fade or display calls touch no renderer.
	/// </summary>
	void UnloadPrefabs()
	{
		if (BoostObjects != null)
		{
			for (int i = 0; i < BoostObjects.Count; ++i)
			{
				Destroy(BoostObjects[i]);
			}
			BoostObjects.Clear();
		}

		if (BoostEmitters != null)
		{
			BoostEmitters.Clear();
		}
		
		if (materialsToFade != null)
		{
			materialsToFade.Clear();
		}

		if (TrailBoostData != null)
		{
			TrailBoostData.Clear();
		}

		Renderers = new Renderer[0];
	}

	/// <summary>
	/// Needs Squadron and its simulation module to be set already, because each weapon copies the
	/// module.
	/// </summary>
	void LoadWeapons()
	{
		for (int i = 0; i < Weapons.Length; ++i)
		{
			Weapons[i].SubShip = this;
			Weapons[i].SubShipModule = this.Squadron.BattleSimulationSubShip.SubShipModule;
			Weapons[i].LoadPrefabs();
		}
	}
	
	void UpdateWeapons()
	{
		for (int i = 0; i < Weapons.Length; ++i)
		{
			Weapons[i].UpdateFiring(battleTimer.Delta);
		}
	}

	/// <summary>
	/// Collects only the materials that expose _TintColor, from every particle system and trail
	/// under this object.
	/// </summary>
	void BuildMaterialsToFade()
	{
		materialsToFade.Clear();
		
		ParticleSystem[] particleSystem = this.gameObject.GetComponentsInChildren<ParticleSystem>();

		if (particleSystem != null)
		{
			for (int i = 0; i < particleSystem.Length; ++i)
			{
				if (particleSystem[i].renderer.material.HasProperty("_TintColor"))
					materialsToFade.Add(particleSystem[i].renderer.material);
			}
		}
		
		TrailRenderer[] trails = this.gameObject.GetComponentsInChildren<TrailRenderer>();

		if (trails != null)
		{
			for (int i = 0; i < trails.Length; ++i)
			{
				if (trails[i].material.HasProperty("_TintColor"))
					materialsToFade.Add(trails[i].material);
			}
		}
	}
	
	/// <summary>
	/// The fade list is rebuilt here so that effects attached after loading are faded along with
	/// the hull, such as the damaged effect when its parent sits under this object.
	/// </summary>
	void StopSubShipEffects()
	{
		//audio impact stop
		BuildMaterialsToFade();

		if (null != AudioSource)
		{
			string event_name = "BattleScenes/Fighters/Destruction/Fighters_Damaged_01";
			AudioSource.StopPersistentEvent(event_name, false);
		}
	}

	/// <summary>
	/// The smoke effect attaches to DamagedDummy, or to the ship itself when that dummy is null.
	/// The looping damage sound plays only when a DamagedPrefab exists, and StopSubShipEffects
	/// stops it before the explosion.
	/// </summary>
	void StartDamagedEffect()
	{
		if (null != DamagedPrefab)
		{
			GameObject go = _GameObject.Instantiate(DamagedPrefab) as GameObject;
			
			if (null != go)
			{
				Transform dummyTransform = subShipTransform;
				
				if (DamagedDummy != null)
				{
					dummyTransform = DamagedDummy;
				}

				go.transform.parent = dummyTransform;
				go.transform.localPosition = Vector3.zero;
				go.transform.localRotation = Quaternion.identity;
			}

			if (null != AudioSource)
			{
				string event_name = "BattleScenes/Fighters/Destruction/Fighters_Damaged_01";
				AudioSource.Play(event_name, _AudioSource.PlayingMode.Persistent);
			}
		}
	}

	/// <summary>
	/// The states run in a fixed order: a random wait with the damage effect, notifying the
	/// squadron, a slowed and veering drift, a full stop target, then the explosion and fade.
	/// Renderers are hidden and IsDestroyed is set only after the explosion particles have died.
	/// </summary>
	IEnumerator ProcessDestruction()
	{
		yield return StartCoroutine(PrepareDestruction());
		IsGoingToBeDestroyed = false;
		IsBeingDestroyed = true;
		
		Squadron.PerformSubShipDestruction(this);
		
		yield return StartCoroutine(ProcessFormationBreak());

		// From here on BuildVelocityWanted keeps steering toward a speed of 0, so the wreck slows
		// to a halt during the explosion.
		speedWanted = 0.0f;	
		
		yield return StartCoroutine(ProcessExplosion());

		Renderer[] renderers = GetComponentsInChildren<Renderer>();
		
		foreach(Renderer r in renderers)
		{
			r.enabled = false;
		}

		IsDestroyed = true;
		IsBeingDestroyed = false;
	}
	
	/// <summary>
	/// The random wait of 0 to 2 seconds is skipped when the squadron's alive count minus its dying
	/// count is not positive.
	/// </summary>
	IEnumerator PrepareDestruction()
	{
		StartDamagedEffect();
		
		float preparationDuration = 0.0f;
		
		if ((this.Squadron.SubShipsAliveCount - this.Squadron.SubShipsBeingDestroyedCount) > 0)
		{
			preparationDuration = Random.Range(0, 2.0f);
		}
		
		while (preparationDuration > 0.0f)
		{
			preparationDuration -= this.battleTimer.Delta;
			yield return null;
		}
	}

	/// <summary>
	/// Picks a drift time in [DamagedDurationMin, DamagedDurationMax) and maps it onto a speed
	/// damping between 0.1 and 0.3. For example, 2.25 with the defaults gives a ratio of 0.5 and a
	/// damping of 0.2. The ship aims for half its current speed and a heading turned 15 to 45
	/// degrees.
	/// </summary>
	IEnumerator ProcessFormationBreak()
	{
		float damagedRemainingDuration = Random.Range(DamagedDurationMin, DamagedDurationMax);
		float durationRatio = (damagedRemainingDuration - DamagedDurationMin) / (DamagedDurationMax - DamagedDurationMin);
		speedDampingFactor = 0.1f + 0.2f * durationRatio;

		speedWanted = this.SpeedCurrent / 2.0f;
		
		Vector3 directionCurrent = Vector3.Normalize(this.VelocityCurrent);
		Vector3 rotationVector = Random.insideUnitSphere;
		// The double cross product keeps only the part of the random vector that is perpendicular
		// to the travel direction, so the turn axis lies at right angles to the current heading.
		rotationVector = Vector3.Cross(directionCurrent, Vector3.Cross(rotationVector, directionCurrent));
		float angle = Random.Range(15.0f, 45.0f);
		Quaternion rotation = Quaternion.AngleAxis(angle, rotationVector);

		directionWanted = rotation * directionCurrent;
		
		directionDampingFactor = 0.15f;
		
		while (damagedRemainingDuration > 0.0f)
		{
			damagedRemainingDuration -= this.battleTimer.Delta;
			yield return null;
		}
	}

	IEnumerator ProcessExplosion()
	{
		//audio
		StopSubShipEffects();

		ParticleSystem[] explosionsParticles = null;

		if (null != ExplosionPrefab)
		{
			GameObject go = _GameObject.Instantiate(ExplosionPrefab) as GameObject;
			
			if (null != go)
			{
				Transform dummyTransform = subShipTransform;

				if (ExplosionDummy != null)
				{
					dummyTransform = ExplosionDummy;
				}

				explosionsParticles = go.GetComponentsInChildren<ParticleSystem>();

				go.transform.parent = dummyTransform;
				go.transform.localPosition = Vector3.zero;
				go.transform.localRotation = Quaternion.identity;
			}

			if (null != AudioSource)
			{
				string event_name = "BattleScenes/Fighters/Destruction/Fighters_Explosion_01";
				AudioSource.Play(event_name, _AudioSource.PlayingMode.Normal);
			}
		}

		// The hull fades while the explosion plays; the coroutine then waits until no explosion
		// particle system is alive.
		yield return StartCoroutine(UpdateFading());

		if (explosionsParticles != null)
		{
			bool isAlive = true;
			
			while (isAlive)
			{
				isAlive = false;
				for (int i = 0; i < explosionsParticles.Length; i++)
				{
					if (explosionsParticles[i] != null && explosionsParticles[i].IsAlive())
					{
						isAlive = true;
						break;
					}
				}
				yield return null;
			}
		}
	}

	/// <summary>
	/// The ratio grows linearly with elapsed battle time: with FadingDuration 1 and 0.25 seconds
	/// elapsed, it is 0.25. The final call makes sure the ship ends fully faded even if the loop
	/// exits early or never runs.
	/// </summary>
	IEnumerator UpdateFading()
	{
		float fadingRemainingDuration = FadingDuration;

		//material _Cutoff 0 visible
		//material _Cutoff 1 invisible

		while (fadingRemainingDuration > 0.0f)
		{
			float fadingRatio = Mathf.Clamp01(1.0f *(1.0f - fadingRemainingDuration / FadingDuration));

			SetRendererFadingValue(fadingRatio);
			fadingRemainingDuration -= this.battleTimer.Delta;

			yield return null;
		}

		SetRendererFadingValue(1.0f);

	}

	/// <summary>
	/// The delay is checked before it is decremented, so activation lands on the first frame after
	/// it reaches 0. The trail widths are damped toward the wanted factors on every call, even when
	/// no boost state changes.
	/// </summary>
	void UpdateBoost()
	{
		if (boostRequested)
		{
			if (boostActivationDelay <= 0.0f)
			{
				ActivateBoost();
			}
			else
			{
				boostActivationDelay -= battleTimer.Delta;
			}
		}
		else if (boostActivated)
		{
			// With speedWanted at 10 and the default end ratio of 0.95, the boost stops once the
			// current speed passes 9.5. A zero speedWanted with some current speed gives an
			// infinite ratio, so the boost stops.
			float speedRatio = SpeedCurrent / speedWanted;
			
			if (speedRatio > SpeedRatioForBoostEnd)
			{
				StopBoost();
			}
		}

		if (TrailBoostData != null)
		{
			for (int i = 0; i < TrailBoostData.Count; ++i)
			{
				TrailBoostData[i].UpdateBoost(trailStartWidthFactorWanted, trailEndWidthFactorWanted, TrailStartWidthDampingFactor, TrailEndWidthDampingFactor);
			}
		}
	}

	/// <summary>
	/// Damping velocities are zeroed so each trail starts its widening from rest. The width factors
	/// change only when trail data exists.
	/// </summary>
	void ActivateBoost()
	{
		if (TrailBoostData != null)
		{
			for (int i = 0; i < TrailBoostData.Count; ++i)
			{
				TrailBoostData[i].ResetDamping();
			}

			trailStartWidthFactorWanted = BoostTrailStartWidthFactorMax;
			trailEndWidthFactorWanted = BoostTrailEndWidthFactorMax;
		}
		
		if (BoostEmitters != null)
		{
			for (int i = 0; i < BoostEmitters.Count; ++i)
			{
				BoostEmitters[i].enableEmission = true;
				BoostEmitters[i].Play();
			}
		}
		
		boostRequested = false;
		boostActivated = true;
	}

	/// <summary>
	/// Returns the trails to their default widths and tells the squadron that this ship's boost has
	/// ended.
	/// </summary>
	void StopBoost()
	{
		boostActivated = false;
		
		if (TrailBoostData != null)
		{
			// Checks and iterates TrailBoostData.
			for (int i = 0; i < TrailBoostData.Count; ++i)
			{
				TrailBoostData[i].ResetDamping();
			}
			
			trailStartWidthFactorWanted = 1.0f;
			trailEndWidthFactorWanted = 1.0f;
		}
		
		Squadron.OnSubShipBoostEnding(this);
	}
		

	/// <summary>
	/// Caches the transform and collider, and adds a fresh audio component that plays the damage
	/// and explosion events.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		
		subShipTransform = transform;
		Collider = transform.collider;
		AudioSource = transform.gameObject.AddComponent<_AudioSource>();
		
	}
		
	// Use this for initialization	
	public IEnumerator Load(params object[] parameters)
	{
		ITimeService timeService = _Services.GetService<ITimeService>();
		battleTimer = timeService.Timers[(int)Timers.Battle];
		Loaded = true;
		yield break;
	}
	
	/// <summary>
	/// Requires Awake to have run, because it writes through subShipTransform. The affinity name
	/// comes from the owning empire when the fleet chain exists, and falls back to a fixed name
	/// otherwise.
	/// </summary>
	public void Reset(Vector3 initialPosition, Quaternion initialRotation)
	{
		subShipTransform.rotation = initialRotation;
		subShipTransform.position = initialPosition;
		VelocityCurrent = Vector3.zero;
		SteeringTargetCurrent = initialPosition;

		LoadWeapons();
				
		LoadPrefabs();
						
		if (Squadron.BattleFleet != null && Squadron.BattleFleet.BattleSimulationFleet != null && Squadron.BattleFleet.BattleSimulationFleet.Fleet != null)
		{
			affinityMapping = Squadron.BattleFleet.BattleSimulationFleet.Fleet.Empire.SimulationObject.GetDescriptorNameFromType("AffinityMapping");
		}
		else
		{
			affinityMapping = "AffinityMappingTerran";
		}
		
		Reseted = true;
	}

	public void LinkToSquadron(Transform squadron)
	{
		subShipTransform.parent = squadron;
	}

	public void ResetCurveParameters()
	{
		currentArcData = null;
	}
	
	/// <summary>
	/// Blends the current velocity toward the wanted one. Because refSpeed and refDirection are
	/// reset to zero on every call, SmoothDamp starts from rest each frame and acts as a per-frame
	/// blend. Live ships accelerate with damping 0.13 and brake with 0.025, while dying ships keep
	/// the damping set by ProcessFormationBreak.
	/// </summary>
	public void UpdateMove()
	{
		if (IsDestroyed)
		{
			return;
		}

		float speed = VelocityCurrent.magnitude;
		
		BuildVelocityWanted();
		
		if (IsBeingDestroyed == false)
		{
			if (speedWanted > speed)
			{
				speedDampingFactor = 0.13f;
			}
			else
			{
				speedDampingFactor = 0.025f;
			}
			
			directionDampingFactor = 0.05f;
		}
		
		float refSpeed = 0.0f;
		speed = Mathf.SmoothDamp(speed, speedWanted, ref refSpeed, speedDampingFactor);
		
		Vector3 refDirection = Vector3.zero;
		Vector3 direction = Vector3.Normalize(VelocityCurrent);
		direction = Vector3.SmoothDamp(direction, directionWanted, ref refDirection, directionDampingFactor);
		direction = Vector3.Normalize(direction);
		
		VelocityCurrent = direction * speed;
		
		bool isMoving = true;
		
		if (speed < 0.0001f)
		{
			isMoving = false;
		}
		
		if (isMoving)
		{
			// Position advances by battle-timer time, while the damping above uses engine frame
			// time.
			subShipTransform.position = subShipTransform.position + VelocityCurrent * battleTimer.Delta;
		}
		
		Quaternion rotationWanted = BuildRotationWanted(isMoving);

		// The ship turns only part of the way toward the wanted rotation each frame, by the
		// squadron's facing factor.
		rotationWanted = Quaternion.Slerp(RotationCurrent, rotationWanted, this.Squadron.SubShipFacingDampingFactor);
		
		subShipTransform.rotation = rotationWanted;

		UpdateBoost();
	}
	
	/// <summary>
	/// Nothing moves or fires until the squadron is active and both Load and Reset have completed.
	/// </summary>
	protected virtual void Update()
	{
		if (Squadron.IsActive == false) return;
		
		if (Loaded && Reseted)
		{
			UpdateMove();
			UpdateWeapons();
		}
	}
	
	/// <summary>
	/// For live ships, the wanted velocity is the current velocity plus a steering change. The
	/// change sums seeking toward the perturbed target, separation and avoidance. For example, a
	/// current velocity of (4,0,0) and a seeking change of (3,0,0) give a wanted speed of 7. For
	/// dying ships, it comes straight from the formation-break targets.
	/// </summary>
	Vector3 BuildVelocityWanted()
	{
		Vector3 velocityWanted = Vector3.zero;
		
		if (IsDestroyed)
		{
			return velocityWanted;
		}
		
		if (IsBeingDestroyed)
		{
			velocityWanted = directionWanted * speedWanted;
		}
		else
		{
			UpdateSteeringPerturbation();
			
			Vector3 seeking = ComputeSeeking(SteeringTargetCurrent);
			
			Vector3 separationWanted = ComputeSeparation();

			Vector3 avoidance = ComputeTargetAvoidance(SteeringTargetCurrent);
			
			SeparationVelocity = separationWanted;
			
			velocityWanted = seeking + SeparationVelocity + avoidance;
			
			velocityWanted = VelocityCurrent + velocityWanted;
			
			speedWanted = velocityWanted.magnitude;
			
			directionWanted = Vector3.Normalize(velocityWanted);
		}
		
		return velocityWanted;
	}
		
	/// <summary>
	/// A dying ship simply faces its velocity. A live ship starts from the squadron's theoretical
	/// or spline rotation, rolls by a banking angle, and then blends toward facing its velocity.
	/// </summary>
	public Quaternion BuildRotationWanted(bool isMoving)
	{
		Quaternion rotationWanted = RotationCurrent;
		
		if (IsDestroyed)
		{
			return rotationWanted;
		}
		
		Vector3 directionWS = Vector3.Normalize(VelocityCurrent);

		if (IsBeingDestroyed)
		{
			if (SpeedCurrent > 0.0001f)
			{
				rotationWanted = Quaternion.LookRotation(directionWS, rotationWanted * Vector3.up);
			}
		}
		else
		{
			rotationWanted = Squadron.TheoricalRotationCurrent;
			
			if (Squadron.MotionSpline != null)
			{
				Vector3 positionOnCurve;
				Quaternion rotationOnCurve;
				currentArcData = Squadron.GetPositionAndRotationOnMoveSpline(PositionCurrent, null, out positionOnCurve, out rotationOnCurve);
				PositionOnCurve = positionOnCurve;
				rotationWanted = rotationOnCurve;
			}

			Vector3 overTheTopDirection = directionWS;
			Vector3 steeringDirectionWS = Vector3.Normalize(SteeringTargetCurrent - PositionCurrent);
			
			float slerpFactor = this.Squadron.SubShipFacingBlendingFactor;
			
			// A steering target behind the ship (dot below 0) makes it follow the curve's forward
			// axis with no blending. Otherwise a dot of 0.8, for example, scales the blend to 80%
			// and moves the banking direction 20% toward the curve's forward axis.
			float steeringComparison = Vector3.Dot(steeringDirectionWS, subShipTransform.forward);
			
			if (steeringComparison < 0.0f)
			{
				overTheTopDirection = rotationWanted * Vector3.forward;
				slerpFactor = 0.0f;
			}
			else
			{
				float steeringComparisonFactor = steeringComparison / 1.0f;
				slerpFactor *= steeringComparisonFactor;
				overTheTopDirection = Vector3.Normalize(Vector3.Lerp (overTheTopDirection, rotationWanted * Vector3.forward, 1.0f - steeringComparisonFactor));
			}

			Vector3 up = rotationWanted * Vector3.up;
			// Projects the banking direction onto the plane perpendicular to the curve's up axis,
			// so only sideways deviation affects the roll.
			Vector3 rejectionFactor = Vector3.Cross (up, Vector3.Cross (overTheTopDirection, up));
			rejectionFactor = Vector3.Normalize(rejectionFactor);
			
			float yaw = Squadron.TheoricalYawRotationCurrent.eulerAngles.z;
			// Converts the 0–360 Euler angle to a signed one, so 350 becomes -10.
			if (yaw > 180.0f) yaw -= 360.0f;
			// Banks up to 60 degrees: a banking direction fully along the curve's right axis adds
			// -60.
			yaw += -60.0f * Vector3.Dot(rotationWanted * Vector3.right, rejectionFactor);
			
			UpdateYawPerturbation();
			yaw += YawPerturbationCurrent;
			
			Quaternion localAimingRotation = Quaternion.Euler(new Vector3(0, 0, yaw));
			rotationWanted *= localAimingRotation;

			if (isMoving)
			{
				Quaternion aimingDirection = Quaternion.LookRotation(directionWS, rotationWanted * Vector3.up);
				aimingDirection *= localAimingRotation;
				
				if (Squadron.IsMoving)
				{
					rotationWanted = Quaternion.Slerp(rotationWanted, aimingDirection, slerpFactor);
				}
				else
				{
					// A blend factor of 0 leaves rotationWanted unchanged, so a squadron that is
					// not moving keeps the curve orientation.
					rotationWanted = Quaternion.Slerp(rotationWanted, aimingDirection, 0.0f);
				}
			}
		}
		
		return rotationWanted;
	}
	
	/// <summary>
	/// Editor-only debug drawing: white links the ship to its spline point, red links it to its
	/// steering target, and cyan shows the separation velocity.
	/// </summary>
	protected virtual void OnDrawGizmos()
	{
		if (IsDestroyed || IsBeingDestroyed) return;
		
		Gizmos.color = Color.white;
		
		if (currentArcData != null)
		{
			Gizmos.DrawLine(PositionCurrent, PositionOnCurve);
			Gizmos.DrawWireSphere(PositionOnCurve, 3.0f);
		}
		
		Gizmos.color = Color.red;
		
		Gizmos.DrawLine(PositionCurrent, SteeringTargetWanted);
		Gizmos.DrawWireSphere(SteeringTargetWanted, 3.0f);
		
		Gizmos.color = Color.cyan;
		
		Gizmos.DrawLine(PositionCurrent, PositionCurrent + SeparationVelocity);
	}

	/// <summary>
	/// Releases the boost objects and caches built by LoadPrefabs.
	/// </summary>
	public void Shutdown()
	{
		if (null != AudioSource)
		{
		}

		UnloadPrefabs();
	}

	#endregion

	/// <summary>
	/// Every 0.5 to 1 battle seconds, this picks a random offset inside the unit sphere, flattens
	/// it into the plane perpendicular to the ship's up axis, and scales it by the squadron
	/// maximum. When the offset is reached early, it relaxes back to zero at the slowest damping.
	/// The sum with SteeringTargetWanted becomes the target that seeking uses.
	/// </summary>
	private void UpdateSteeringPerturbation()
	{
		if (steeringPerturbationNextUpdateTime < battleTimer.Value)
		{
			Vector3 perturbationToSet = Random.insideUnitSphere;
			
			if (perturbationToSet.sqrMagnitude > 0.0001f)
			{
				Vector3 localUp = RotationCurrent * Vector3.up;
				perturbationToSet = Vector3.Cross(localUp, Vector3.Cross(perturbationToSet, localUp));
			}
			perturbationToSet *= Squadron.SubShipSteeringPerturbationMax;
			
			SteeringPerturbationWanted = perturbationToSet;
			steeringPerturbationNextUpdateTime = battleTimer.Value + Random.Range(0.5f, 1.0f);
			
			SteeringPerturbationDampingFactor = Random.Range(Squadron.SubShipSteeringPerturbationDampingFactorMin, Squadron.SubShipSteeringPerturbationDampingFactorMax);
			
			steeringPerturbationDampingVelocity = Vector3.zero;
		}
		else if (Vector3.Distance(SteeringPerturbationWanted, SteeringPerturbationCurrent) < 0.01f)
		{
			SteeringPerturbationWanted = Vector3.zero;
			SteeringPerturbationDampingFactor = Squadron.SubShipSteeringPerturbationDampingFactorMax;
			
			steeringPerturbationDampingVelocity = Vector3.zero;
		}
		
		SteeringPerturbationCurrent = Vector3.SmoothDamp(SteeringPerturbationCurrent, SteeringPerturbationWanted, ref steeringPerturbationDampingVelocity, SteeringPerturbationDampingFactor);

		SteeringTargetCurrent = SteeringTargetWanted + SteeringPerturbationCurrent;
	}
	
	/// <summary>
	/// Works the same way for roll: a random angle within plus or minus the squadron maximum every
	/// 1 to 3 seconds, and a return to 0 once it is reached.
	/// </summary>
	private void UpdateYawPerturbation()
	{
		if (yawPerturbationNextUpdateTime < battleTimer.Value)
		{
			float yawPerturbationToSet = Random.Range(-Squadron.SubShipYawPerturbationMax, Squadron.SubShipYawPerturbationMax);
			
			YawPerturbationWanted = yawPerturbationToSet;
			yawPerturbationNextUpdateTime = battleTimer.Value + Random.Range(1.0f, 3.0f);
			
			YawPerturbationDampingFactor = Random.Range(Squadron.SubShipYawPerturbationDampingFactorMin, Squadron.SubShipYawPerturbationDampingFactorMax);
			
			yawPerturbationDampingVelocity = 0;
		}
		else if (Mathf.Abs(YawPerturbationWanted - YawPerturbationCurrent) < 0.01f)
		{
			YawPerturbationWanted = 0;
			YawPerturbationDampingFactor = Squadron.SubShipYawPerturbationDampingFactorMax;
			
			yawPerturbationDampingVelocity = 0;
		}
		
		YawPerturbationCurrent = Mathf.SmoothDamp(YawPerturbationCurrent, YawPerturbationWanted, ref yawPerturbationDampingVelocity, YawPerturbationDampingFactor);
	}
	
	/// <summary>
	/// Turns a desired velocity into a change from the current velocity, capped at steeringLimit.
	/// For example, desired (10,0,0), current (4,0,0) and a limit of 3 give (3,0,0).
	/// </summary>
	private Vector3 GetScaledSteeringVelocity(Vector3 baseVelocity, float steeringLimit)
	{
		baseVelocity -= VelocityCurrent;
		float magnitude = baseVelocity.magnitude;
		
		magnitude = Mathf.Clamp(magnitude, 0.0f, steeringLimit);
		
		baseVelocity = Vector3.Normalize(baseVelocity);
		
		return baseVelocity * magnitude;
	}
	
	/// <summary>
	/// Inside the critical radius, pushes directly away from the target, with strength falling
	/// linearly to 0 at the edge. A radius of 10 and a distance of 4 give 0.6 times the maximum
	/// speed. A radius at or below 0.0001 turns avoidance off.
	/// </summary>
	private Vector3 ComputeTargetAvoidance(Vector3 target)
	{
		Vector3 resultVelocity = Vector3.zero;
		
		if (CriticalRadiusAroundTarget > 0.0001f)
		{
			float distanceTarget = Vector3.Distance(target, PositionCurrent);
			
			if (distanceTarget < CriticalRadiusAroundTarget)
			{
				resultVelocity = PositionCurrent - target;
				resultVelocity = Vector3.Normalize(resultVelocity);
				resultVelocity *= 1.0f - (distanceTarget / CriticalRadiusAroundTarget);
				resultVelocity *= Squadron.SubShipsSpeedMax;
			}
		}
		
		return resultVelocity;
	}
	
	/// <summary>
	/// Arrives smoothly: within the braking distance plus the critical radius, the desired speed
	/// scales with the distance. A braking distance of 20, a radius of 10 and a distance of 15 give
	/// half the maximum speed.
	/// </summary>
	private Vector3 ComputeSeeking(Vector3 target)
	{
		Vector3 seekingDirection = target - PositionCurrent;
		float distance = seekingDirection.magnitude;
		seekingDirection = Vector3.Normalize(seekingDirection);

		float consideredBrakingDistance = Squadron.SubShipBrakingDistance + CriticalRadiusAroundTarget;

		if (consideredBrakingDistance > 0.0f && distance < consideredBrakingDistance)
		{
			seekingDirection *= distance / consideredBrakingDistance * Squadron.SubShipsSpeedMax;
		}
		else
		{
			seekingDirection *= Squadron.SubShipsSpeedMax;
		}

		seekingDirection = GetScaledSteeringVelocity(seekingDirection, Squadron.SubShipSteeringLimit);
		
		return seekingDirection;
	}

	/// <summary>
	/// Adds separation from this squadron, from nearby friendly squadrons, from nearby enemy
	/// squadrons (ignoring ships behind), and from nearby ships, then scales the whole sum by the
	/// squadron's separation coefficient.
	/// </summary>
	private Vector3 ComputeSeparation()
	{
		Vector3 separationVelocity = Vector3.zero;
		Vector3 currentPosition = PositionCurrent;
		
		Vector3 separationInternal = GetFinalSeparationVectorForSquadron(Squadron, Squadron.SubShipSeparationDistance, Squadron.SubShipInternalSeparationCoef);

		InternalSeparationVelocity = separationInternal;
		separationVelocity += InternalSeparationVelocity;

		
		Vector3 separationFriendly = Vector3.zero;

		for (int i = 0; i < Squadron.CloseFriendlySquadrons.Count; ++i)
		{
			separationFriendly += GetFinalSeparationVectorForSquadron(Squadron.CloseFriendlySquadrons[i], Squadron.SubShipFriendlySquadronSeparationDistance, Squadron.SubShipFriendlySquadronSeparationCoef);
		}
		
		FriendlySeparationVelocity = separationFriendly;
		separationVelocity += FriendlySeparationVelocity;
		
		
		Vector3 separationEnemy = Vector3.zero;

		for (int i = 0; i < Squadron.CloseEnnemySquadrons.Count; ++i)
		{
			separationEnemy += GetFinalSeparationVectorForSquadron(Squadron.CloseEnnemySquadrons[i], Squadron.SubShipEnnemySquadronSeparationDistance, Squadron.SubShipEnnemySquadronSeparationCoef, true);
		}

		EnnemySeparationVelocity = separationEnemy;
		separationVelocity += EnnemySeparationVelocity;

		// Ship separation
		Vector3 separationShip = Vector3.zero;

		// Ships are not filtered by distance. Only those the squadron declines to manage are
		// removed from the averaging count.
		int considerableShipsCount = Squadron.CloseShips.Count;

		for (int i = 0; i < Squadron.CloseShips.Count; ++i)
		{
			// apply separation per ship, if not ignored
			
			if (!Squadron.CanManageSeparationWithShip(Squadron.CloseShips[i]))
			{
				considerableShipsCount--;
				continue;
			}
			
			float distance = Vector3.Distance(currentPosition, Squadron.CloseShips[i].transform.position);
			
			Vector3 separationToAdd = GetSeparationVector(currentPosition, Squadron.CloseShips[i].transform.position, distance, 1.0f);
			
			separationShip += separationToAdd;
		}
		
		// changes the order of the averaging function to avoid approx.
		if (considerableShipsCount > 0)
		{
			separationShip /= (float)considerableShipsCount;
			separationShip *= Squadron.SubShipsSpeedMax;
			
			// The cap is taken from the ship term itself.
			float magnitude = Mathf.Clamp(separationShip.magnitude, 0.0f, Squadron.SubShipSteeringShipSeparationLimit);
			
			separationShip = Vector3.Normalize(separationShip) * magnitude;
			
			separationShip *= Squadron.SubShipShipSeparationCoef;
			
			// A damping time of 0 makes the smoothed value take the new separation at once.
			ShipSeparationVelocity = Vector3.SmoothDamp(ShipSeparationVelocity, separationShip, ref shipSeparationDampingVelocity, 0.0f);
			
			separationVelocity += ShipSeparationVelocity;
			
			Debug.DrawLine(currentPosition, currentPosition + separationShip, Color.magenta);
		}
		
		return separationVelocity * Squadron.SubShipSeparationCoef;
	}
	
	/// <summary>
	/// Averages the inverse-distance push from every live sub-ship within separationDistance,
	/// scales it by the maximum speed, and clamps it to the steering separation limit. The speed
	/// and limit come from this ship's own squadron, not from the one passed in. For example, two
	/// neighbours straight ahead at distances 2 and 4 give 0.375, which at a speed of 20 becomes
	/// 7.5 and is clamped to a limit of 5.
	/// </summary>
	private Vector3 GetFinalSeparationVectorForSquadron(BattleSquadron squadron, float separationDistance, float separationCoef, bool ignoreShipsBehind = false)
	{
		int considerableSubShipsCount = 0;
		Vector3 finalSeparationVector = Vector3.zero;
		
		for (int i = 0; i < squadron.SubShips.Length; ++i)
		{
			BattleSquadronSubShip testedSubShip = squadron.SubShips[i];
			
			if (testedSubShip == null || testedSubShip == this || testedSubShip.IsDestroyed)
			{
				continue;
			}
			
			Vector3 otherSubShipPosition = testedSubShip.PositionCurrent;
			float distance = Vector3.Distance(PositionCurrent, otherSubShipPosition);
			
			if (distance < separationDistance)
			{
				if (ignoreShipsBehind)
				{
					Vector3 directionToOtherShip = otherSubShipPosition - PositionCurrent;
					
					// With ignoreShipsBehind, neighbours on the far side of the plane
					// perpendicular to this ship's velocity are skipped.
					if (Vector3.Dot(directionToOtherShip, Vector3.Normalize(VelocityCurrent)) < 0.0f)
					{
						continue;
					}
				}
				
				considerableSubShipsCount++;
				
				Vector3 separationToAdd = GetSeparationVector(PositionCurrent, otherSubShipPosition, distance, 1.0f);
				
				finalSeparationVector += separationToAdd;
			}
		}
		
		// changes the order of the averaging function to avoid approx.
		if (considerableSubShipsCount > 0)
		{
			finalSeparationVector /= (float)considerableSubShipsCount;
			finalSeparationVector *= Squadron.SubShipsSpeedMax;
			float magnitude = Mathf.Clamp(finalSeparationVector.magnitude, 0.0f, Squadron.SubShipSteeringSeparationLimit);
			
			finalSeparationVector = Vector3.Normalize(finalSeparationVector) * magnitude;
		}
		
		return finalSeparationVector * separationCoef;
	}
	
	/// <summary>
	/// Returns a unit vector pointing away from the neighbour, divided by the distance, so a
	/// neighbour at 5 units pushes with 0.2. At 0.01 units or closer, the unit length is kept, and
	/// identical positions give zero.
	/// </summary>
	private Vector3 GetSeparationVector(Vector3 currentPosition, Vector3 neighbourPosition, float distance, float separationCoef = 1)
	{
		Vector3 separationVector = Vector3.zero;
		
		separationVector = currentPosition - neighbourPosition;
		separationVector = Vector3.Normalize(separationVector);
		
		if (distance > 0.01f)
		{
			separationVector /= distance;
		}
		
		separationVector *= separationCoef;

		return separationVector;
	}
}
