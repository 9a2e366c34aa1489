/*
 * Builds and drives the visual weapon objects of one battle ship. Load runs as a coroutine: it
 * waits for the BattleShip component, then pairs each simulated weapon module with a free weapon
 * dummy on the ship's model and spawns a BattleShipWeapon under that dummy. Start fetches the
 * battle timer, and Update advances the spawned weapons on it. Acquire is called once per salvo.
 * It picks a not-yet-used weapon of the salvo's class and builds the Thread that holds the shot's
 * target, its miss offset and its travel duration. Awake disables the component, and Start and
 * Load each enable it again when they finish.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

public class BattleShipWeapons : _Behaviour
{
	private List<BattleShipWeapon> battleShipWeapons;
	/// <summary>
	/// Weapons still free under the current hash. Acquire rebuilds it from the full list whenever
	/// it is given a hash different from the last one.
	/// </summary>
	private List<BattleShipWeapon> cache;
	private int hash = -1;

	public BattleShip BattleShip { get; private set; }

	public Timer Timer { get; private set; }

	/// <summary>
	/// Read-only view over the live list, so it reflects what later Load or Unload calls do to it.
	/// </summary>
	public ReadOnlyCollection<BattleShipWeapon> Weapons { get { return battleShipWeapons.AsReadOnly(); } }

	/// <summary>
	/// Returns a shot for the first remaining weapon whose class matches the salvo, or null once
	/// none is left. Calls that share a hash draw from the same cache, and each call removes the
	/// weapon it used, so within one hash a weapon fires at most once. For example, two weapons of
	/// a class and three salvos of that class give two threads and then null.
	/// </summary>
	public Thread Acquire(int hash,
						  BattleSimulation_Salvo salvo,
						  BattleShip target)
	{
		Diagnostics.Assert(null != salvo);
		Diagnostics.Assert(null != target);
		Diagnostics.Assert(BattleShip.BattleFleet != target.BattleFleet);

		if (hash != this.hash) {
			this.hash = hash;
			cache = new List<BattleShipWeapon>(battleShipWeapons);
		}

		for (int i = 0; i < cache.Count; i++) {
			if (cache[i].Weapon.WeaponClass == salvo.BattleSimulationWeapon.WeaponClass) {
				Thread thread;
				thread = new Thread();
				thread.BattleShipWeapon = cache[i];
				thread.Target = target;
				thread.Salvo = salvo;
				// Aims at a random impact point on the target, and falls back to the target's own
				// transform when none comes back.
				thread.TargetTransform = target.BattleShipDefenses.ResolveRandomImpactLocation();
				if (null == thread.TargetTransform) {
					thread.TargetTransform = target.transform;
				}
				thread.Offset = Vector3.zero;
				// A missed salvo gets an offset sized from the firing ship's renderer bounds: x is
				// up to twice the width either way, and y is twice the height on the side given by
				// the sign of d, the weapon-to-impact distance along the impact point's up axis.
				// For example, bounds 10 by 4 with a negative d give y = -8 and x in [-20, 20].
				if (!salvo.WillTouch) {
					Bounds bounds;
					float d;
					bounds = BattleShip.Renderer.bounds;
					d = Vector3.Dot(thread.TargetTransform.position - thread.BattleShipWeapon.transform.position, thread.TargetTransform.up);
					thread.Offset = new Vector3 {
						x = 2 * UnityEngine.Random.Range(-bounds.size.x, bounds.size.x),
						y = 2 * bounds.size.y * Math.Sign(d),
					};
				}
				WeaponModule.WeaponReflection reflection;
				reflection = salvo.WeaponModule.Reflection;
				float distance;
				// Travel time uses the distance to the target ship's origin, not to the impact
				// point: 300 units at speed 150 give a duration of 2.
				distance = (target.transform.position - thread.BattleShipWeapon.transform.position).magnitude;
				float duration;
				duration = distance / reflection.Speed;
				thread.Duration = duration;

				// Removing the chosen weapon keeps later calls with the same hash off it.
				cache.RemoveAt(i);

				return thread;
			}
		}

		return null;
	}

	public IEnumerator GetEnumerator()
	{
		foreach (BattleShipWeapon weapon in battleShipWeapons)
		{
			yield return weapon;
		}
	}

	/// <summary>
	/// Coroutine that yields one frame at a time until the BattleShip component exists; the weapon
	/// list is created only after that.
	/// </summary>
	public IEnumerator Load(params object[] parameters)
	{
		BattleShip = GetComponent<BattleShip>();
		while (null == BattleShip)
		{
			yield return null;
			BattleShip = GetComponent<BattleShip>();
		}

		battleShipWeapons = new List<BattleShipWeapon>();
		BattleShipDummies battleShipDummies;
		battleShipDummies = BattleShip.BattleShipDummies;
		if (null == battleShipDummies)
		{
			Diagnostics.LogWarning("[BattleShipWeapons] Load: no component of class 'BattleShipDummies' was found.");
		}
		else if (null == battleShipDummies.Weapons || 0 == battleShipDummies.Weapons.Length)
		{
			Diagnostics.LogWarning("[BattleShipWeapons] Load: object has no weapons dummies.");
		}
		else
		{
			Diagnostics.Assert(null != BattleShip.BattleFleet);
			Diagnostics.Assert(null != BattleShip.BattleFleet.BattleSpline);

			// Keeps only the dummies that have a transform for the fleet's side, using
			// AltTransform when the spline is right-sided.
			var dummies = new List<BattleShipDummy>();
			foreach (BattleShipDummy dummy in battleShipDummies.Weapons)
			{
				Transform transform = dummy.Transform;
				if (BattleShip.BattleFleet.BattleSpline.IsRightSided) 
				{
					transform = dummy.AltTransform;
				}
				if (null == transform) 
				{
					Diagnostics.LogWarning("[BattleShipWeapons] Load: dummy has no transform.");
					continue;
				}
				dummies.Add(dummy);
			}

			Diagnostics.Assert(null != BattleShip.BattleSimulationShip);
			if (0 != BattleShip.BattleSimulationShip.WeaponsByWeaponClasses.Count) {
				List<BattleSimulation_Weapon> weapons;
				weapons = new List<BattleSimulation_Weapon>();
				foreach (var entry in BattleShip.BattleSimulationShip.WeaponsByWeaponClasses) {
					for (int i = 0; i < entry.Value.Count; i++) {
						BattleSimulation_Weapon weapon;
						weapon = entry.Value[i];
						if (string.IsNullOrEmpty(weapon.WeaponClass)) {
							Diagnostics.LogError("[BattleShipWeapons] Load: found a weapon that has a null or empty class name.");
							continue;
						}
						// Index is the weapon's position in its class list, and that position
						// counts entries skipped for an empty class.
						weapon.Index = i;
						weapons.Add(weapon);
					}
				}
				// Weapons are sorted by module priority before placement, so weapons earlier in
				// that order claim dummies first.
				weapons.Sort(new BattleSimulation_Weapon.CompareByWeaponModulePriority());
				foreach (BattleSimulation_Weapon weapon in weapons) {
					// Places one object per module count. Dummies whose Tag contains the class
					// name, ignoring case, are keyed by where the name starts, only the first
					// dummy per position is kept, and the lowest position wins. For example, tags
					// "Laser_A" and "FX_Laser" for class "Laser" give keys 0 and 3, so "Laser_A"
					// is used.
					for (int i = 0; i < weapon.ModuleCount.Value; i++) {
						var matching = new SortedList<int, BattleShipDummy>();
						if (0 != dummies.Count) {
							foreach (BattleShipDummy dummy in dummies)
							{
								int dummyIndex = dummy.Tag.IndexOf(weapon.WeaponClass, StringComparison.InvariantCultureIgnoreCase);
								if (-1 == dummyIndex || matching.ContainsKey(dummyIndex))
								{
									continue;
								}
								matching.Add(dummyIndex, dummy);
							}
						}

						// With no free matching dummy, the rest of this weapon's modules get no
						// visual object.
						if (0 == matching.Count) {
							break;
						}

						BattleShipDummy target = matching.Values[0];
						Transform targetTransform = target.Transform;
						if (BattleShip.BattleFleet.BattleSpline.IsRightSided) {
							targetTransform = target.AltTransform;
						}
						// Taking the dummy out of the pool means each dummy hosts at most one
						// weapon.
						dummies.Remove(target);
						var gameObject = new GameObject("Weapon:" + weapon.WeaponModule.Name) {
							transform = {
								parent = targetTransform,
								localPosition = Vector3.zero,
								localRotation = Quaternion.identity,
							},
						};
		
						var battleShipWeapon = gameObject.AddComponent<BattleShipWeapon>();
						battleShipWeapon.Weapon = weapon;
						battleShipWeapon.BattleShip = BattleShip;
						battleShipWeapon.Count += 1;
						// Index is the weapon's position in battleShipWeapons.
						battleShipWeapon.Index = battleShipWeapons.Count;
						battleShipWeapons.Add(battleShipWeapon);
					}
				}
			}

			if (0 != battleShipWeapons.Count) {
				BattleShip.AlterationController.AddAlteration("Alteration_Weapons");
			}
		}

		// Enabled even when no weapon was built, which undoes the disable from Awake.
		enabled = true;
	}

	/// <summary>
	/// Lets each weapon unload and then empties the list; the list object itself is kept.
	/// </summary>
	public void Unload() {
		BattleShip = null;
		for (int i = 0; i < battleShipWeapons.Count; i++) {
			battleShipWeapons[i].Unload();
		}
		battleShipWeapons.Clear();
	}

	protected override void Awake() {
		base.Awake();
		enabled = false;
	}

	/// <summary>
	/// OnDisabled and OnEnabled push this component's state onto every spawned weapon.
	/// </summary>
	protected virtual void OnDisabled() {
		for (int i = 0; i < battleShipWeapons.Count; i++) {
			battleShipWeapons[i].enabled = false;
		}
	}

	protected virtual void OnEnabled() {
		for (int i = 0; i < battleShipWeapons.Count; i++) {
			battleShipWeapons[i].enabled = true;
		}
	}

	protected override IEnumerator Start() {
		// Kept disabled until the battle timer is fetched, since Update reads Timer.
		base.enabled = false;

		yield return StartCoroutine(base.Start());

		ITimeService timeService;
		timeService = _Services.GetService<ITimeService>();

		Timer = timeService.Timers[(int)Timers.Battle];

		base.enabled = true;
	}

	protected virtual void Update() {
		// Weapons advance only on the battle timer, and not while it is paused or has zero
		// delta.
		if(!Timer.Paused && Timer.Delta > 0f)
		{
			for(int index = 0; index < battleShipWeapons.Count; index++)
			{
				battleShipWeapons[index].InternalUpdate(Timer.Delta);
			}
		}
	}
}
