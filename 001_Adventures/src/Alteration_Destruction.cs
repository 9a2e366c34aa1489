/*
 * Plays a ship's death on the battle timer. The first ShipDestruction event starts a state
 * machine, in Destruction when Duration is positive and otherwise straight in Explosion. It also
 * marks the ship as pending destruction and may make a non-zombie ship sink, which lengthens
 * Duration. Destruction fires a sequence of small explosions across the ship's explosion dummies
 * and then posts Explosion, which spawns the main explosion, burns the materials and optionally
 * cuts the hull away while fading the ship's own effects. Update waits until the main explosion's
 * particle systems have all died, then raises ShipDestroy, which removes the simulation and the
 * ship.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Alteration_Destruction : Alteration
{
	public string EngineSoundCategoryName;
	public float Duration;
	/// <summary>
	/// Seconds over which the burn pass drives _lerpFactor from 0 toward 1 and pulls rim colours
	/// toward BurnRimColor.
	/// </summary>
	public float BurnDuration = 0.5f;
	/// <summary>
	/// Range of random extra seconds added to Duration when a ship is chosen to sink.
	/// </summary>
	public Range SinkDuration = new Range(5f, 10f);
	/// <summary>
	/// Seconds of the cutoff pass; zero or less skips it and leaves _Cutoff at 0.
	/// </summary>
	public float CutoffDuration;
	public UnityEngine.Object ExplosionPrefab;
	public Shader ShaderTransparentExplosion;
	public bool Burn = true;
	public Color BurnRimColor = Color.red;
	public Color BurnSaturationColor = Color.white;
	/// <summary>
	/// Turned off at the start of the Destruction state when there are fewer than two explosion
	/// dummies or no sequence prefabs.
	/// </summary>
	public bool Sequenced;
	public UnityEngine.Object[] SequenceExplosionsPrefabs;
	public bool Parts;
	public UnityEngine.Object[] PartsPrefabs;
	private ICameraController cameraController;
	private float shipSizeCoef;
	private Registry registry;
	private FMOD.Event dislocationEvent;
	private ParticleSystem[] explosionsParticles;
	/// <summary>
	/// Material instances from the ship's particle and trail renderers that expose FadeAttenuation;
	/// faded during the cutoff pass and destroyed in OnDisable.
	/// </summary>
	private List<Material> materialsToFadeDuringExplosion = new List<Material>();
	private List<LensFlareBrightnessControl> lensFlareToFadeDuringExplosion = new List<LensFlareBrightnessControl>();
	private readonly StaticString name = new StaticString(typeof(Alteration_Destruction).Name);

	/// <summary>
	/// Set by the first ShipDestruction event, so later ones do not start a second sequence.
	/// </summary>
	public bool Destroyed { get; private set; }

	/// <summary>
	/// Shake strength is this coefficient times the diagonal of the ship's collider bounds: a 10 ×
	/// 4 × 30 box has a diagonal of about 31.9, giving 0.16 for the main explosion and 0.03 for
	/// each sequenced one.
	/// </summary>
	private static readonly float ShakeExplosionCoef = 0.005f;

	private static readonly float ShakeDestructionCoef = 0.001f;

	public override StaticString Name
	{
		get
		{
			return this.name;
		}
	}

	public override Alteration.Response HandleEvent(StaticString eventName, params object[] parameters)
	{
		if (eventName == Alteration.Events.ShipDestroy)
		{
			// Update raises ShipDestroy once the main explosion's particles are gone; it tears
			// down the simulation ship and the view ship together.
			this.BattleShip.DestroySimulation();
			this.BattleShip.Destroy(0f);
		}
		else if (eventName == Alteration.Events.ShipDestroySimulation)
		{
			this.BattleShip.DestroySimulation();
		}
		else if (eventName == Alteration.Events.ShipDestruction)
		{
			if (!this.Destroyed)
			{
				this.Destroyed = true;
				this.StartDestruction();
			}
		}
		else if (eventName == Alteration.Events.ShipMove && this.BattleShip.IsSinking)
		{
			this.BattleShip.DoSinkMovement();
		}
		// Every event, handled here or not, also goes to the base handler, whose response is
		// returned.
		return base.HandleEvent(eventName, parameters);
	}

	protected override IEnumerator Start()
	{
		IGameService service = _Services.GetService<IGameService>();
		// The registry holds the per-size sinking probabilities read in
		// DetermineIfBattleShipShouldSink and is only set here.
		registry = service.GameInfo.Registry;
		return base.Start();
	}

	protected virtual void OnDisable()
	{
		if (this.materialsToFadeDuringExplosion != null)
		{
			for (int i = 0; i < this.materialsToFadeDuringExplosion.Count; i++)
			{
				// These are material instances taken from renderers, destroyed here so they do not
				// outlive the component; the list is then emptied.
				UnityEngine.Object.Destroy(this.materialsToFadeDuringExplosion[i]);
			}
			this.materialsToFadeDuringExplosion.Clear();
		}
	}

	protected virtual void Update()
	{
		// explosionsParticles is only set once the main explosion exists; until then Update does
		// nothing.
		if (this.explosionsParticles != null)
		{
			for (int i = 0; i < this.explosionsParticles.Length; i++)
			{
				// Any live system keeps the ship waiting another frame; null entries count as
				// finished.
				if (this.explosionsParticles[i] != null && this.explosionsParticles[i].IsAlive())
				{
					return;
				}
			}
			// With an empty array this fires on the first Update after the explosion spawns;
			// clearing the field afterwards makes it fire only once.
			this.BattleShip.AlterationController.NotifyEvent(Alteration.Events.ShipDestroy, new object[0]);
			this.explosionsParticles = null;
		}
	}

	private void DetermineIfBattleShipShouldSink()
	{
		StaticString path = new StaticString("/View/Views/BattleView/BattleShipSinkingProbability/" + this.BattleShip.BattleSimulationShip.ShipSize);
		float sinkProbability;
		// No registry entry means no sinking; Random.value lies in [0, 1], so a stored 0.25 sinks
		// about one ship in four.
		if (this.registry.TryGetValue<float>(path, out sinkProbability) && UnityEngine.Random.value < sinkProbability)
		{
			this.BattleShip.IsSinking = true;
			float d = UnityEngine.Random.Range(this.SinkDuration.Min, this.SinkDuration.Max);
			// The Destruction loop re-reads Duration on every pass, so time added here lengthens a
			// running Destruction state; a ship that started with zero Duration has already gone
			// to Explosion.
			this.Duration += d;
		}
	}

	private void StartDestruction()
	{
		// A ship without a renderer gets no destruction sequence, even though Destroyed is already
		// set.
		if (null != this.BattleShip && null != this.BattleShip.Renderer)
		{
			ICameraService service = _Services.GetService<ICameraService>();
			if (service != null)
			{
				this.cameraController = service.CameraController;
			}
			this.shipSizeCoef = Vector3.Magnitude(this.BattleShip.collider.bounds.size);
			// The state is picked before any sinking time is added to Duration.
			if (0f < this.Duration)
			{
				base.StartCoroutine(this.FiniteStateMachine("Destruction", new object[0]));
			}
			else
			{
				base.StartCoroutine(this.FiniteStateMachine("Explosion", new object[0]));
			}
			this.BattleShip.DestructionPending = true;
			// Zombie ships never roll for sinking.
			if (!this.BattleShip.Zombie)
			{
				this.DetermineIfBattleShipShouldSink();
			}
		}
	}

	private void StopAllEffectsAttachedOnShip()
	{
		// Old-style emitters only stop emitting; particles already out are left to finish.
		ParticleEmitter[] particleEmitters = base.gameObject.GetComponentsInChildren<ParticleEmitter>();
		if (particleEmitters != null)
		{
			for (int i = 0; i < particleEmitters.Length; i++)
			{
				particleEmitters[i].emit = false;
			}
		}
		ParticleSystem[] particleSystems = base.gameObject.GetComponentsInChildren<ParticleSystem>();
		if (particleSystems != null)
		{
			for (int j = 0; j < particleSystems.Length; j++)
			{
				// Only materials exposing FadeAttenuation are kept for fading in the cutoff pass.
				if (particleSystems[j].renderer.material.HasProperty("FadeAttenuation"))
				{
					this.materialsToFadeDuringExplosion.Add(particleSystems[j].renderer.material);
				}
				// Looping is cleared and the system stopped, so particles already emitted play out
				// without new ones.
				if (particleSystems[j].loop)
				{
					particleSystems[j].loop = false;
				}
				particleSystems[j].Stop();
			}
		}
		TrailRenderer[] trailRenderers = base.gameObject.GetComponentsInChildren<TrailRenderer>();
		if (trailRenderers != null)
		{
			for (int k = 0; k < trailRenderers.Length; k++)
			{
				if (trailRenderers[k].material.HasProperty("FadeAttenuation"))
				{
					this.materialsToFadeDuringExplosion.Add(trailRenderers[k].material);
				}
			}
		}
		LensFlareBrightnessControl[] lensFlareControls = base.gameObject.GetComponentsInChildren<LensFlareBrightnessControl>();
		if (lensFlareControls != null)
		{
			for (int l = 0; l < lensFlareControls.Length; l++)
			{
				// Lens flares stop emitting and are kept so the cutoff pass can dim them.
				lensFlareControls[l].StopEmission = true;
				this.lensFlareToFadeDuringExplosion.Add(lensFlareControls[l]);
			}
		}
	}

	private IEnumerator FSM_Destruction()
	{
		ITimeService timeService = _Services.GetService<ITimeService>();
		Timer timer = timeService.Timers[1];
		float startTime = timer.Value;
		BattleShipDummy[] dummies = this.BattleShip.BattleShipDummies.Explosions;
		// A sequence needs at least two dummies and at least one prefab; otherwise this state just
		// waits out Duration.
		if (dummies == null || dummies.Length <= 1)
		{
			this.Sequenced = false;
		}
		if (this.SequenceExplosionsPrefabs == null || this.SequenceExplosionsPrefabs.Length == 0)
		{
			this.Sequenced = false;
		}
		int sequences = 0;
		// sequenceTime starts at the state's start time, so the first sequenced explosion fires on
		// the first frame.
		float sequenceTime = startTime;
		if (null != this.BattleShip.AudioSource)
		{
			this.dislocationEvent = this.BattleShip.AudioSource.Play("BattleScenes/Environment/BattleShip_Dislocation/BattleShip_Dislocation_01", _AudioSource.PlayingMode.Normal, new object[0]);
		}
		while (timer.Value - startTime < this.Duration)
		{
			if (this.Sequenced && sequenceTime <= timer.Value)
			{
				if (sequences < dummies.Length)
				{
					// Spreads the prefabs over the dummies in order by integer division: 3 prefabs
					// over 6 dummies give indices 0, 0, 1, 1, 2, 2, and the clamp keeps the index
					// inside the array.
					int index = Math.Min(sequences * this.SequenceExplosionsPrefabs.Length / dummies.Length, this.SequenceExplosionsPrefabs.Length - 1);
					GameObject explosion = _GameObject.Instantiate(this.SequenceExplosionsPrefabs[index]) as GameObject;
					if (null != explosion)
					{
						Transform anchor = dummies[sequences].Transform;
						// Random.Range(0, 2) with ints returns 0 or 1, so a dummy's alternate
						// anchor is used about half the time.
						if (null != dummies[sequences].AltTransform && UnityEngine.Random.Range(0, 2) == 0)
						{
							anchor = dummies[sequences].AltTransform;
						}
						explosion.transform.parent = anchor;
						explosion.transform.localPosition = Vector3.zero;
						explosion.transform.localRotation = Quaternion.identity;
						if (null != this.BattleShip.AudioSource && null != this.BattleShip && this.BattleShip.BattleSimulationShip != null && !string.IsNullOrEmpty(this.BattleShip.BattleSimulationShip.ShipSize))
						{
							string shipSize = this.BattleShip.BattleSimulationShip.ShipSize;
							string eventName = "BattleScenes/Environment/Explosions/" + this.EngineSoundCategoryName + "/Explosion_" + this.EngineSoundCategoryName + "_" + shipSize + "/Destruction_" + this.EngineSoundCategoryName + "_" + shipSize + "_01";
							this.BattleShip.AudioSource.Play(eventName, _AudioSource.PlayingMode.Normal, new object[0]);
						}
						if (this.cameraController != null && null != anchor)
						{
							this.cameraController.Shake(anchor.position, this.shipSizeCoef * ShakeDestructionCoef);
						}
					}
				}
				// The counter keeps rising after every dummy has been used, which only stops
				// further spawns.
				sequences++;
				// The next explosion comes between half and all of Duration divided by the dummy
				// count: Duration 4 over 4 dummies waits 0.5 to 1 second.
				float interval = this.Duration / dummies.Length;
				sequenceTime = timer.Value + UnityEngine.Random.Range(interval * 0.5f, interval);
			}
			yield return null;
		}
		this.PostStateChange("Explosion", new object[0]);
	}

	private IEnumerator FSM_Explosion()
	{
		if (null != this.ExplosionPrefab)
		{
			GameObject explosion = _GameObject.Instantiate(this.ExplosionPrefab) as GameObject;
			if (null != explosion)
			{
				Transform anchor = base.transform;
				// The main explosion goes on the first explosion dummy, or on the ship's own
				// transform when there is none.
				BattleShipDummy[] dummies = this.BattleShip.BattleShipDummies.Explosions;
				if (dummies != null && dummies.Length != 0)
				{
					anchor = dummies[0].Transform;
				}
				explosion.transform.parent = anchor;
				explosion.transform.localPosition = Vector3.zero;
				explosion.transform.localRotation = Quaternion.identity;
				// Handing these to Update starts the wait that ends in ShipDestroy.
				this.explosionsParticles = explosion.GetComponentsInChildren<ParticleSystem>();
				if (this.BattleShip.BattleSimulationShip != null)
				{
					// The dislocation sound started in Destruction is stopped before the explosion
					// sound plays.
					if (this.dislocationEvent != null)
					{
						this.dislocationEvent.stop(false);
						this.dislocationEvent = null;
					}
					if (null != this.BattleShip.AudioSource)
					{
						string shipSize = this.BattleShip.BattleSimulationShip.ShipSize;
						string eventName = "BattleScenes/Environment/Explosions/" + this.EngineSoundCategoryName + "/Explosion_" + this.EngineSoundCategoryName + "_" + shipSize + "/Explosion_" + this.EngineSoundCategoryName + "_" + shipSize + "_01";
						this.BattleShip.AudioSource.Play(eventName, _AudioSource.PlayingMode.Normal, new object[0]);
					}
				}
				if (this.cameraController != null && null != anchor)
				{
					this.cameraController.Shake(anchor.position, this.shipSizeCoef * ShakeExplosionCoef);
				}
			}
		}
		// The material array is read once here and reused for the whole burn pass.
		Material[] mats = this.BattleShip.Renderer.materials;
		Diagnostics.Assert(mats != null);
		ITimeService timeService = _Services.GetService<ITimeService>();
		Timer timer = timeService.Timers[1];
		float startTime = timer.Value;
		// Cutoff starts fully visible and _ApColor takes the saturation colour before the burn.
		for (int i = 0; i < mats.Length; i++)
		{
			mats[i].SetFloat("_Cutoff", 0f);
			mats[i].SetColor("_ApColor", this.BurnSaturationColor);
		}
		while (timer.Value - startTime < this.BurnDuration)
		{
			// t runs from 0 toward 1 over BurnDuration; the loop exits before it reaches exactly
			// 1.
			float t = Mathf.Clamp01((timer.Value - startTime) / this.BurnDuration);
			for (int i = 0; i < mats.Length; i++)
			{
				mats[i].SetFloat("_lerpFactor", t);
				if (mats[i].HasProperty("_RimColor"))
				{
					Color rimColor = mats[i].GetColor("_RimColor");
					// Each frame lerps from the colour already written, so the rim approaches
					// BurnRimColor faster than linearly in t.
					rimColor.r = Mathf.Lerp(rimColor.r, this.BurnRimColor.r, t);
					rimColor.g = Mathf.Lerp(rimColor.g, this.BurnRimColor.g, t);
					rimColor.b = Mathf.Lerp(rimColor.b, this.BurnRimColor.b, t);
					mats[i].SetColor("_RimColor", rimColor);
				}
			}
			yield return null;
		}
		if (this.ShaderTransparentExplosion != null)
		{
			Material[] materials = this.BattleShip.Renderer.materials;
			for (int i = 0; i < materials.Length; i++)
			{
				// Only materials at render queue 3000 and up, Unity's transparent range, switch to
				// the transparent explosion shader.
				if (materials[i].renderQueue >= 3000)
				{
					materials[i].shader = this.ShaderTransparentExplosion;
				}
			}
		}
		if (0f < this.CutoffDuration)
		{
			startTime = timer.Value;
			// Effects attached to the ship are stopped and collected just before the cutoff
			// starts, so only this pass fades them.
			this.StopAllEffectsAttachedOnShip();
			while (timer.Value - startTime < this.CutoffDuration)
			{
				float t = Mathf.Clamp01((timer.Value - startTime) / this.CutoffDuration);
				Material[] materials = this.BattleShip.Renderer.materials;
				for (int i = 0; i < materials.Length; i++)
				{
					materials[i].SetFloat("_Cutoff", t);
				}
				for (int i = 0; i < this.materialsToFadeDuringExplosion.Count; i++)
				{
					if (this.materialsToFadeDuringExplosion[i] != null)
					{
						this.materialsToFadeDuringExplosion[i].SetFloat("FadeAttenuation", 1f - t);
					}
				}
				for (int i = 0; i < this.lensFlareToFadeDuringExplosion.Count; i++)
				{
					if (this.lensFlareToFadeDuringExplosion[i] != null && this.lensFlareToFadeDuringExplosion[i].LensFlare != null)
					{
						LensFlare lensFlare = this.lensFlareToFadeDuringExplosion[i].LensFlare;
						float brightness = lensFlare.brightness;
						// Brightness only drops: it becomes 1 − t capped at its current value, so
						// a flare already dimmer than that keeps its brightness.
						lensFlare.brightness = Mathf.Clamp(1f - t, 0f, brightness);
					}
				}
				yield return null;
			}
			Material[] finalMaterials = this.BattleShip.Renderer.materials;
			for (int i = 0; i < finalMaterials.Length; i++)
			{
				// _Cutoff is forced to 1 after the loop, since the last frame inside it stays
				// below 1.
				finalMaterials[i].SetFloat("_Cutoff", 1f);
			}
		}
		yield return null;
	}
}
