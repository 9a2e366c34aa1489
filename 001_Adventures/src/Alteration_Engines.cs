/*
 * Gives a battle ship engine exhaust and engine sound. When the alteration is added, it places one
 * exhaust instance under each engine dummy, collects the particle and trail components, switches
 * them off and hides the instance. It also subscribes to the ship's OnDestroyed. HandleEvent
 * starts the engines on Engines.Start and stops them on Stop, destroy, disable or
 * simulated-destroy events. On ShipMove it repositions the ship along the fleet's spline.
 * StopEngines does two things: a normal stop fades the visuals and the sound, while the
 * OnDestroyed path stops only the sound.
 */
using UnityEngine;
using System.Collections.Generic;

public class Alteration_Engines : Alteration
{
	public class Events
	{
		public static StaticString Start = "Engines.Start";
		public static StaticString Stop = "Engines.Stop";
	}
	public UnityEngine.Object EnginesExhaustPrefab;
	public string EngineSoundCategoryName;
	readonly StaticString name = "Alteration_Engines";
	/// <summary>
	/// These lists are filled in OnAlterationAdded from every exhaust instance. StartEngines and
	/// StopEngines walk them to switch emission and trails.
	/// </summary>
	List<ParticleEmitter> particleEmitters = new List<ParticleEmitter>();
	List<ParticleSystem> particleSystems = new List<ParticleSystem>();
	List<TrailRenderer> trailRenderers = new List<TrailRenderer>();
	public Alteration_Engines()
	{
	}
	public override StaticString Name
	{
		get
		{
			return name;
		}
	}
	public override void OnAlterationAdded()
	{
		base.OnAlterationAdded();
		// Without a prefab or dummies, the method returns before subscribing to OnDestroyed, so
		// the destroyed handler is never attached in that case.
		if (null == EnginesExhaustPrefab)
		{
			return;
		}
		BattleShipDummies dummies = BattleShip.BattleShipDummies;
		if (null == dummies)
		{
			return;
		}
		BattleShipDummy[] engines = dummies.Engines;
		if (null != engines)
		{
			foreach (BattleShipDummy engineDummy in engines)
			{
				// An engine dummy with no transform gets no exhaust.
				if (null == engineDummy.Transform)
				{
					continue;
				}
				GameObject enginesExhaust = _GameObject.Instantiate(EnginesExhaustPrefab) as GameObject;
				if (null != enginesExhaust)
				{
					enginesExhaust.transform.parent = engineDummy.Transform;
					enginesExhaust.transform.localPosition = Vector3.zero;
					enginesExhaust.transform.localRotation = Quaternion.identity;
					// Components are collected while the instance is still active, because
					// GetComponentsInChildren without includeInactive skips inactive objects.
					particleEmitters.AddRange(enginesExhaust.GetComponentsInChildren<ParticleEmitter>());
					particleSystems.AddRange(enginesExhaust.GetComponentsInChildren<ParticleSystem>());
					trailRenderers.AddRange(enginesExhaust.GetComponentsInChildren<TrailRenderer>());
					enginesExhaust.SetActive(false);
				}
			}
			// Emission starts switched off, so nothing shows until an Engines.Start event arrives.
			foreach (ParticleEmitter particleEmitter in particleEmitters)
			{
				particleEmitter.emit = false;
			}
			foreach (ParticleSystem particleSystem in particleSystems)
			{
				particleSystem.enableEmission = false;
			}
			foreach (TrailRenderer trailRenderer in trailRenderers)
			{
				trailRenderer.enabled = false;
			}
		}
		BattleShip.OnDestroyed += BattleShip_OnDestroyed;
	}
	public override void OnAlterationRemoved()
	{
		base.OnAlterationRemoved();
		BattleShip.OnDestroyed -= BattleShip_OnDestroyed;
	}
	public override Alteration.Response HandleEvent(StaticString eventName, params object[] parameters)
	{
		if (Events.Start == eventName)
		{
			StartEngines();
			return Alteration.Response.Pass;
		}
		// Stop, destroy, disable and simulated-destroy events all end the visuals and the sound in
		// the same way.
		if (Events.Stop == eventName ||
			Alteration.Events.ShipDestroy == eventName ||
			Alteration.Events.ShipDisable == eventName ||
			Alteration.Events.ShipDestroySimulation == eventName)
		{
			StopEngines(false);
			return Alteration.Response.Pass;
		}
		else if (Alteration.Events.ShipMove == eventName && false == BattleShip.IsSinking)
		{
			// Get formation position within fleet.
			Vector3 formationPosition = Vector3.Scale(
				BattleShip.FormationPosition.GetPosition(),
				BattleShip.BattleFleet.BattleFormation.Formation.AxisRatio);

			// Determine position/orientation on flight path.
			Vector3 shipPosition;
			Quaternion shipForeward;
			BattleShip.BattleFleet.BattleSpline.ArcSplinePosition(
				BattleShip.FlightDistance, out shipPosition, out shipForeward);

			// Convert formation position into battle pivot space.
			shipPosition += shipForeward * Vector3.up * formationPosition.y;
			// Only x and y of the scaled formation offset are applied, along the spline's rotated
			// up and right axes; z is not used.
			shipPosition += shipForeward * Vector3.right * formationPosition.x;

			// Move to new position.
			BattleShip.MoveTo(shipPosition, shipForeward);
			return Alteration.Response.Pass;
		}
		return base.HandleEvent(eventName, new object[0]);
	}
	private void StartEngines()
	{
		gameObject.SetActiveRecursively(true);
		foreach (ParticleEmitter particleEmitter in particleEmitters)
		{
			particleEmitter.emit = true;
		}
		foreach (ParticleSystem particleSystem in particleSystems)
		{
			particleSystem.enableEmission = true;
		}
		foreach (TrailRenderer trailRenderer in trailRenderers)
		{
			trailRenderer.enabled = true;
		}
		if (null != BattleShip.AudioSource
			&& string.Empty != EngineSoundCategoryName)
		{
			// For a category name of "Small", the event path is
			// "BattleScenes/Environment/Engines/Small_Engines/Engine/Small_Engine".
			StaticString enginesEvent =
				"BattleScenes/Environment/Engines/" +
				EngineSoundCategoryName +
				"_Engines/Engine/" +
				EngineSoundCategoryName +
				"_Engine";
			BattleShip.AudioSource.Play(enginesEvent, _AudioSource.PlayingMode.Persistent);
		}
	}
	private void StopEngines(bool destroyed)
	{
		// destroyed is true only from BattleShip_OnDestroyed, which skips the visuals and stops
		// just the sound.
		if (false == destroyed)
		{
			foreach (ParticleEmitter particleEmitter in particleEmitters)
			{
				particleEmitter.emit = false;
			}
			foreach (ParticleSystem particleSystem in particleSystems)
			{
				particleSystem.enableEmission = false;
			}
			// Trails are not disabled here. Instead they shrink to zero width over one second and
			// then remove themselves through autodestruct, so the exhaust fades instead of
			// vanishing.
			foreach (TrailRenderer trailRenderer in trailRenderers)
			{
				trailRenderer.time = 1.0f;
				trailRenderer.endWidth = 0.0f;
				trailRenderer.autodestruct = true;
			}
		}
		if (null != BattleShip.AudioSource
			&& string.Empty != EngineSoundCategoryName)
		{
			StaticString enginesEvent =
				"BattleScenes/Environment/Engines/" +
				EngineSoundCategoryName +
				"_Engines/Engine/" +
				EngineSoundCategoryName +
				"_Engine";
			BattleShip.AudioSource.StopPersistentEvent(enginesEvent, true);
		}
	}
	private void BattleShip_OnDestroyed(object sender)
	{
		StopEngines(true);
	}
}
