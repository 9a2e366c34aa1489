/*
 * Stages a ship's entrance into battle through a warp vortex. On the Start event, a positive fleet
 * spawn delay makes BeginArrival hide the ship and its squadrons. It then works out a per-ship
 * delay and the flight distance and world point where the ship appears, and runs UpdateArrival;
 * with no positive delay the engines start at once and the alteration removes itself.
 * UpdateArrival waits on the battle timer, spawns the vortex, swaps the ship's shaders and fades
 * _lerpFactor to zero, then starts the engines, removes the alteration and restores the shaders.
 * Meanwhile each ShipMove event places the ship through MoveShip, which holds it back until it
 * reaches the spawn distance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Alteration_Arrival : Alteration
{
	/// <summary>
	/// Searched by the ship's size string in UpdateArrival; the first entry whose ShipSize matches
	/// exactly supplies the vortex prefab.
	/// </summary>
	public Alteration_Arrival.TypeVortex[] VortexType;
	public Shader ArrivalShader;
	public Shader ArrivalAlphaShader;
	/// <summary>
	/// Starting blend value; UpdateArrival lowers this same field to zero, so a second run on this
	/// component would start at zero.
	/// </summary>
	public float LerpFactor = 1f;
	public float LengthEffect = 1.5f;
	/// <summary>
	/// On Start this is overwritten by the spline's FleetSpawnDelay before BeginArrival reads it.
	/// </summary>
	public float SpawnAfter = 2f;
	public float DelayPositionVariation = 0.5f;
	/// <summary>
	/// Extra delay spread across the formation's depth: the rearmost ship gets none, the foremost
	/// gets the whole amount.
	/// </summary>
	public float DelayMultiplier = 0.2f;
	public Color ArrivalColor = new Color(0.43f, 0.97f, 1f);
	private float delay;
	private Vector3 vortexPosition;
	/// <summary>
	/// FlightDistance at which the ship is meant to emerge; MoveShip measures how far short of it
	/// the ship still is.
	/// </summary>
	private float flightDistanceAtSpawn;
	private Timer battleTimer;
	/// <summary>
	/// Shaders that were on the renderer's materials before the swap, stored by material index so
	/// each can go back into the same slot.
	/// </summary>
	private List<Shader> recordShaders;
	private readonly StaticString name = new StaticString(typeof(Alteration_Arrival).Name);

	public override StaticString Name
	{
		get
		{
			return this.name;
		}
	}

	public override Alteration.Response HandleEvent(StaticString eventToHandle, params object[] parameters)
	{
		if (eventToHandle == Alteration_Arrival.Events.Start)
		{
			ITimeService service = _Services.GetService<ITimeService>();
			this.battleTimer = service.Timers[1];
			// Only a positive spawn delay runs the vortex arrival; zero or negative skips the
			// effect and hands straight over to the engines.
			if (0f < this.BattleShip.BattleFleet.BattleSpline.FleetSpawnDelay)
			{
				this.SpawnAfter = this.BattleShip.BattleFleet.BattleSpline.FleetSpawnDelay;
				this.BeginArrival();
			}
			else
			{
				this.BattleShip.AlterationController.NotifyEvent(Alteration_Engines.Events.Start, new object[0]);
				this.BattleShip.AlterationController.RemoveAlteration(typeof(Alteration_Arrival).Name);
			}
			return Alteration.Response.Stop;
		}
		if (eventToHandle == Alteration.Events.ShipMove)
		{
			this.MoveShip();
			return Alteration.Response.Stop;
		}
		return Alteration.Response.Pass;
	}

	private void MoveShip()
	{
		// Formation slot scaled by the formation's axis ratio; x and y become sideways and
		// vertical offsets in the spline's frame, and z is not used here.
		Vector3 a = Vector3.Scale(this.BattleShip.FormationPosition.GetPosition(), this.BattleShip.BattleFleet.BattleFormation.Formation.AxisRatio);
		Vector3 point;
		Quaternion rhs;
		this.BattleShip.BattleFleet.BattleSpline.ArcSplinePosition(this.BattleShip.FlightDistance, out point, out rhs);
		point += rhs * Vector3.up * a.y;
		point += rhs * Vector3.right * a.x;
		// Negative while the ship is still short of its spawn distance.
		float distancePastSpawn = this.BattleShip.FlightDistance - this.flightDistanceAtSpawn;
		if (distancePastSpawn < 0f)
		{
			// The fourth power is positive, so the ship is pushed backward along the spline: 2
			// units short of spawn puts it 16 units back, 0.5 short only 0.0625, so the gap closes
			// smoothly near the spawn point.
			point -= rhs * Vector3.forward * distancePastSpawn * distancePastSpawn * distancePastSpawn * distancePastSpawn;
		}
		this.BattleShip.MoveTo(point, rhs);
	}

	private void BeginArrival()
	{
		Diagnostics.Assert(this.BattleShip.Renderer != null);
		// Base delay with jitter: SpawnAfter 2 and DelayPositionVariation 0.5 give a value between
		// 1.5 and 2.5 seconds.
		this.delay = this.SpawnAfter + UnityEngine.Random.Range(-this.DelayPositionVariation, this.DelayPositionVariation);
		BattleFormation battleFormation = this.BattleShip.BattleFleet.BattleFormation;
		// The guard avoids dividing by zero when every ship sits at the same depth.
		if (battleFormation.MostForwardPosition - battleFormation.MostBackwardPosition != 0f)
		{
			// Normalised depth times DelayMultiplier: with back at -10, front at 10 and this ship
			// at 5, it adds 0.2 × 15/20 = 0.15 seconds, so ships further forward appear later.
			this.delay += this.DelayMultiplier * (this.BattleShip.FormationPosition.GetPosition().z - battleFormation.MostBackwardPosition) / (battleFormation.MostForwardPosition - battleFormation.MostBackwardPosition);
		}
		this.flightDistanceAtSpawn = this.BattleShip.FlightDistance;
		// Spawn distance is where the fleet will have flown, at its flight speed, when the delay
		// ends.
		this.flightDistanceAtSpawn += this.BattleShip.BattleFleet.FlightSpeed * this.delay;
		Vector3 a = Vector3.Scale(this.BattleShip.FormationPosition.GetPosition(), this.BattleShip.BattleFleet.BattleFormation.Formation.AxisRatio);
		Quaternion q;
		// The vortex sits half the renderer's world-space depth short of the spawn distance, with
		// the same formation offsets that MoveShip applies.
		this.BattleShip.BattleFleet.BattleSpline.ArcSplinePosition(this.flightDistanceAtSpawn - this.BattleShip.Renderer.bounds.extents.z, out this.vortexPosition, out q);
		this.vortexPosition += q * Vector3.up * a.y;
		this.vortexPosition += q * Vector3.right * a.x;
		// The ship and its squadrons stay hidden until UpdateArrival shows them at vortex time.
		this.BattleShip.Renderer.enabled = false;
		for (int i = 0; i < this.BattleShip.BattleSquadrons.Count; i++)
		{
			this.BattleShip.BattleSquadrons[i].DisplaySquadron(false);
		}
		base.StartCoroutine(this.UpdateArrival());
	}

	private IEnumerator UpdateArrival()
	{
		// Vortex time is counted on the battle timer from when the coroutine starts; the wait ends
		// half a second before it.
		float vortexTime = this.battleTimer.Value + this.delay;
		while (vortexTime - 0.5f > this.battleTimer.Value)
		{
			yield return null;
		}
		Diagnostics.Assert(this.VortexType != null);
		UnityEngine.Object vortexPrefab = null;
		string shipSize = this.BattleShip.BattleSimulationShip.ShipSize;
		for (int i = 0; i < this.VortexType.Length; i++)
		{
			if (this.VortexType[i].ShipSize == shipSize)
			{
				vortexPrefab = this.VortexType[i].VortexEffectPrefab;
				break;
			}
		}
		Diagnostics.Assert(vortexPrefab != null);
		GameObject vortexEffect = UnityEngine.Object.Instantiate(vortexPrefab) as GameObject;
		vortexEffect.transform.position = this.vortexPosition;
		// The vortex's right axis points opposite the ship's forward direction, the same direction
		// passed to the shader as _wsInitialSpaceShipDir.
		vortexEffect.transform.right = -base.transform.forward;
		vortexEffect.transform.parent = Effects.GameObject.transform;
		if (this.BattleShip.Renderer.materials != null)
		{
			Diagnostics.Assert(null != this.ArrivalShader, "Arrival shader is not assigned in the Arrival's prefab");
			Diagnostics.Assert(null != this.ArrivalAlphaShader, "ArrivalAlpha shader is not assigned in the Arrival's prefab");
			Material[] materials = this.BattleShip.Renderer.materials;
			// One recorded shader per material index; the restore at the end depends on the
			// renderer listing its materials in this same order.
			this.recordShaders = new List<Shader>(materials.Length);
			for (int i = 0; i < materials.Length; i++)
			{
				this.recordShaders.Add(materials[i].shader);
				// Materials below render queue 3000, where Unity's transparent range starts, get
				// ArrivalShader; transparent ones get ArrivalAlphaShader.
				materials[i].shader = (materials[i].renderQueue < 3000) ? this.ArrivalShader : this.ArrivalAlphaShader;
				materials[i].SetColor("_ApColor", this.ArrivalColor);
				materials[i].SetFloat("_lerpFactor", this.LerpFactor);
				materials[i].SetVector("_wsBoundsVortex", this.vortexPosition);
				materials[i].SetVector("_wsInitialSpaceShipDir", -base.transform.forward);
			}
			this.BattleShip.Renderer.enabled = true;
		}
		for (int i = 0; i < this.BattleShip.BattleSquadrons.Count; i++)
		{
			this.BattleShip.BattleSquadrons[i].DisplaySquadron(true);
		}
		ISoundService soundService = _Services.GetService<ISoundService>();
		soundService.PlaySound("BattleScenes/Environment/Warp/Environment_Warp_Init", this.vortexPosition);
		while (0f < this.LerpFactor)
		{
			// Each frame lowers the factor by the frame's battle-time delta over LengthEffect,
			// clamped at zero, so with the defaults the blend runs from 1 to 0 over 1.5 seconds of
			// battle time.
			this.LerpFactor = Math.Max(0f, this.LerpFactor - this.battleTimer.Delta / this.LengthEffect);
			if (this.LerpFactor >= 0f && null != this.BattleShip.Renderer)
			{
				Material[] materials = this.BattleShip.Renderer.materials;
				for (int i = 0; i < materials.Length; i++)
				{
					materials[i].SetFloat("_lerpFactor", this.LerpFactor);
				}
			}
			yield return null;
		}
		// Engines start only after the fade has reached zero, matching the no-delay path in
		// HandleEvent.
		this.BattleShip.AlterationController.NotifyEvent(Alteration_Engines.Events.Start, new object[0]);
		this.BattleShip.AlterationController.RemoveAlteration(typeof(Alteration_Arrival).Name);
		Material[] finalMaterials = this.BattleShip.Renderer.materials;
		// Puts back each material's original shader by index from the list filled when the vortex
		// appeared.
		for (int i = 0; i < finalMaterials.Length; i++)
		{
			finalMaterials[i].shader = this.recordShaders[i];
		}
	}

	public class Events
	{
		public static StaticString Start = "Arrival.Start";

		public static StaticString Stop = "Arrival.Stop";
	}

	[Serializable]
	public class TypeVortex
	{
		public string ShipSize;

		public UnityEngine.Object VortexEffectPrefab;
	}
}
