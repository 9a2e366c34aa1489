/*
 * Drives a fleet's retreat. Retreat.Initialize subscribes RetreatEvent to the current BattleView.
 * When the view raises it, every ship in the fleet receives Retreat.Start, living squadrons are
 * relinked, and the last battle phase's duration is stored as the retreat length and handed to the
 * fleet. RetreatEvent then unsubscribes. Each ship's Retreat.Start records a timer value. On later
 * ShipMove events during the retreat, elapsed progress is compared with PercentTimeWhenSpawnEffect
 * to spawn a size-specific effect once and animate the ship's shader.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Alteration_Retreat : Alteration
{
	public class Events
	{
		public static StaticString Start = "Retreat.Start";
		public static StaticString Stop = "Retreat.Stop";
		public static StaticString InitializeRetreat = "Retreat.Initialize";
	}
	public TypeEffect[] EffectsType;
	public AnimationCurve FleetAccelerationCurve;
	public float PercentTimeWhenSpawnEffect = 0.5f;
	public float DurationTransitionShipRenderer = 0.5f;
	public float DurationCrumblingShipRenderer = 2.5f;
	public Color RetreatColor = Color.cyan;

	[System.Serializable]
	public class TypeEffect
	{
		public string ShipSize;
		public UnityEngine.Object EffectPrefab;
	}

	readonly StaticString name = "Alteration_Retreat";

	Timer timer;
	/// <summary>
	/// This is the timer value captured at Retreat.Start and serves as the origin for retreat
	/// progress.
	/// </summary>
	float startTime;
	/// <summary>
	/// It is set at the start of SpawnEffect, so the effect is attempted at most once, even when no
	/// prefab matches.
	/// </summary>
	bool spawnEffect;

	#region Public

	/// <summary>
	/// Because it is static, every instance shares the duration set by the most recent
	/// RetreatEvent.
	/// </summary>
	public static float ReportDurationPhase
	{
		private set;
		get;
	}

	public override StaticString Name
	{
		get
		{
			return name;
		}
	}

	public override Alteration.Response HandleEvent(StaticString eventToHandle, params object[] parameters)
	{
		if (eventToHandle == Events.InitializeRetreat)
		{
			Diagnostics.Assert(null != parameters);
			// Exactly one parameter is required, though it is not read.
			Diagnostics.Assert(1 == parameters.Length);
			BattleView battleView = _Services.GetService<IViewService>().CurrentView as BattleView;
			Diagnostics.Assert(null != battleView);
			battleView.RetreatEvent += RetreatEvent;
			return Alteration.Response.Stop;
		}
		else if (eventToHandle == Events.Start)
		{
			ITimeService time = _Services.GetService<ITimeService>();
			// Timer index 1 of the time service drives both spawn timing and the shader animation.
			// Start falls through and returns Pass.
			timer = time.Timers[1];
			startTime = timer.Value;
		}
		else if (eventToHandle == Alteration.Events.ShipMove && BattleShip.BattleFleet.Retreat)
		{
			if (false == spawnEffect)
			{
				// With ReportDurationPhase 10 and 6 s elapsed, time is (10 - 6) / 10 = 0.4 and
				// factor is 0.6. With the default threshold of 0.5, that spawns the effect.
				float time = ((ReportDurationPhase - (timer.Value - startTime)) / ReportDurationPhase);
				float factor = 1.0f - time;
				if (factor >= PercentTimeWhenSpawnEffect)
				{
					SpawnEffect();
				}
			}
			return Alteration.Response.Stop;
		}

		return Alteration.Response.Pass;
	}

	#endregion

	#region Private

	void RetreatEvent(object sender)
	{
		BattleShip[] battleShips = BattleShip.BattleFleet.BattleShips;

		for (int shipIndex = 0; shipIndex < battleShips.Length; shipIndex++)
		{
			BattleShip ship = battleShips[shipIndex];
			if (null != ship)
			{
				// Every ship in the fleet, not just this one, receives Retreat.Start, so each
				// captures its own start time.
				ship.AlterationController.NotifyEvent(Events.Start);
			}
		}

		for (int squadronIndex = 0; squadronIndex < BattleShip.BattleFleet.BattleSquadrons.Count; squadronIndex++)
		{
			// Squadrons still alive are linked to their mothership, or to this ship when the
			// mothership is destroyed.
			if (BattleShip.BattleFleet.BattleSquadrons[squadronIndex].IsDestroyed == false)
			{
				if (BattleShip.BattleFleet.BattleSquadrons[squadronIndex].MotherShip.Destroyed == false)
				{
					BattleShip.BattleFleet.BattleSquadrons[squadronIndex].LinkToShip(BattleShip.BattleFleet.BattleSquadrons[squadronIndex].MotherShip.transform);
				}
				else
				{
					BattleShip.BattleFleet.BattleSquadrons[squadronIndex].LinkToShip(BattleShip.transform);
				}
			}
		}

		IViewService viewService = _Services.GetService<IViewService>();
		BattleView battleView = viewService.CurrentView as BattleView;

		// The last battle phase's duration becomes the retreat length.
		int lastIndex = battleView.BattleManager.BattleSequence.BattlePhases.Length - 1;
		ReportDurationPhase = battleView.BattleManager.BattleSequence.BattlePhases[lastIndex].Duration;
		

		BattleShip.BattleFleet.ApplyRetreatSettings(ReportDurationPhase, FleetAccelerationCurve);


		// Unsubscribing here limits the handler to one run per subscription.
		battleView.RetreatEvent -= RetreatEvent;
	}

	void SpawnEffect()
	{
		spawnEffect = true;
		Diagnostics.Assert(null != EffectsType);
		UnityEngine.Object prefab = null;
		// Effects spawn only for a ship that is not destroyed and has a non-empty size. The first
		// EffectsType entry whose ShipSize matches is used.
		if (null != BattleShip && null != BattleShip.BattleSimulationShip && false == string.IsNullOrEmpty(BattleShip.BattleSimulationShip.ShipSize) && false == BattleShip.Destroyed)
		{
			string shipSizeType = BattleShip.BattleSimulationShip.ShipSize;
			for (int index = 0; index < EffectsType.Length; index++)
			{
				if (EffectsType[index].ShipSize == shipSizeType)
				{
					prefab = EffectsType[index].EffectPrefab;
					break;
				}
			}
			if (null == prefab)
			{
				Diagnostics.LogWarning("EffectPrefab is null.");
				return;
			}
			GameObject effectObject = Instantiate(prefab) as GameObject;
			// The effect is placed 500 units ahead of the ship, faces the fleet pivot's forward
			// and is parented under the shared effects object.
			effectObject.transform.position = BattleShip.transform.position + BattleShip.transform.forward * 500f;
			effectObject.transform.forward = BattleShip.BattleFleet.Pivot.transform.forward;
			effectObject.transform.parent = Effects.GameObject.transform;
			StartCoroutine(UpdateShader());
		}
	}

	IEnumerator UpdateShader()
	{
		if (BattleShip.Renderer.materials != null)
		{
			for (int index = 0; index < BattleShip.Renderer.materials.Length; index++)
			{
				BattleShip.Renderer.materials[index].SetColor("_ApColor", RetreatColor);
			}
		}

		float startTime = timer.Value;
		while ((timer.Value - startTime) < DurationCrumblingShipRenderer)
		{
			// With the defaults 0.5 and 2.5, at 1 s elapsed _lerpFactor is already clamped to 1
			// and _Cutoff is 0.4. The loop ends once 2.5 s have passed on the timer.
			float lerpFactor = Mathf.Clamp01((timer.Value - startTime) / DurationTransitionShipRenderer);
			float crumbling = Mathf.Clamp01((timer.Value - startTime) / DurationCrumblingShipRenderer);	
			if (BattleShip.Renderer.materials != null)
			{
				for (int index = 0; index < BattleShip.Renderer.materials.Length; index++)
				{
					BattleShip.Renderer.materials[index].SetFloat("_lerpFactor", lerpFactor);
					BattleShip.Renderer.materials[index].SetFloat("_Cutoff", crumbling);
				}
			}
			yield return null;
		}
		yield return null;
	}
	#endregion
}
