/*
 * Turns a battle ship into an illusion that fades in and out through a custom shader. Awake flags
 * the ship as an illusion. Illusion.Start swaps every renderer material to the illusion shader,
 * plays a sound and starts a per-frame loop in the Apparition state. Illusion.Stop or
 * ShipDestruction switches to Extinction, which also asks the controller to simulate destruction.
 * The loop then fades the opacity back down and finally notifies ShipDestroy. Started and Stopped
 * ensure each phase runs once.
 */
using System.Collections;
using UnityEngine;

public class Alteration_Illusion : Alteration
{
	public class Events
	{
		public static StaticString Start = "Illusion.Start";
		public static StaticString Stop = "Illusion.Stop";
	}

	enum IllusionState
	{
		Apparition,
		Extinction
	}

	public Color IllusionColor;
	public Color IllusionRimColor;
	public float RimPower = 0.8f;
	public float ColorFactor = 0.1f;
	public float VariationOpacityLength = 1.0f;
	public AnimationCurve OpacityCurve;
	public float WaveIllusionSpeed = 0.8f;
	public float WaveIllusionCyrotor = 2.0f;
	public Shader IllusionShader;
	readonly StaticString name = "Alteration_Illusion";

	FMOD.Event illusionEvent;
	/// <summary>
	/// This holds the seconds elapsed in the current fade and is reset to zero when
	/// FSM_UpdateEffect begins.
	/// </summary>
	float counter;
	IllusionState illusionState;
	UnityEngine.Coroutine updateEffectCoroutine;

	#region Public

	public override StaticString Name
	{
		get
		{
			return name;
		}
	}

	public bool Started
	{
		get;
		private set;
	}

	public bool Stopped
	{
		get;
		private set;
	}

	public override Alteration.Response HandleEvent(StaticString eventToHandle, params object[] parameters)
	{
		if (eventToHandle == Events.Start)
		{
			// Further Start events are ignored once Started is set.
			if (false == Started)
			{
				StartEffect();
			}
			return Alteration.Response.Stop;
		}
		else if (eventToHandle == Events.Stop || eventToHandle == Alteration.Events.ShipDestruction)
		{
			// Only an illusion that has started and not yet stopped fades out.
			if (Started && false == Stopped)
			{
				StopEffect();
				BattleShip.AlterationController.NotifyEvent(Alteration.Events.ShipDestroySimulation);
			}
			return Alteration.Response.Stop;
		}

		return Alteration.Response.Pass;
	}

	#endregion

	#region MonoBehaviour Functions

	protected override void Awake()
	{
		base.Awake();

		Priority = 100;
		BattleShip.IsIllusion = true;
	}

	#endregion

	#region Private

	void StartEffect()
	{
		// Started is set before the shader check, so when no shader is assigned the illusion stays
		// marked as started and later Start events do not retry.
		Started = true;

		if (null == IllusionShader)
		{
			Diagnostics.LogWarning("Illusion shader not found. Alteration illusion can't be started.");
			return;
		}

		if (null != BattleShip && null != BattleShip.Renderer)
		{
			Material[] materials = BattleShip.Renderer.materials;
			for (int index = 0; index < materials.Length; index++)
			{
				materials[index].shader = IllusionShader;
				materials[index].SetFloat("_RimPower", RimPower);
				materials[index].SetFloat("_ColorFactor", ColorFactor);
				materials[index].SetFloat("_Speed", WaveIllusionSpeed);
				materials[index].SetFloat("_Cyrotor", WaveIllusionCyrotor);
				materials[index].SetColor("_BlendColor", IllusionColor);
				materials[index].SetColor("_RimColor", IllusionRimColor);
			}
			BattleShip.Renderer.materials = materials;
		}

		if (null != BattleShip.AudioSource)
		{
			illusionEvent = BattleShip.AudioSource.Play("BattleScenes/Battle_Actions/BattleHeroAction7", _AudioSource.PlayingMode.Normal);
		}

		illusionState = IllusionState.Apparition;
		updateEffectCoroutine = StartCoroutine(FiniteStateMachine("UpdateEffect"));
	}

	void StopEffect()
	{
		Stopped = true;

		if (null != illusionEvent)
		{
			illusionEvent.stop(false);
			illusionEvent = null;
		}

		illusionState = IllusionState.Extinction;
		// The running loop is stopped before a new one starts, so only one loop writes opacity at
		// a time.
		if (null != updateEffectCoroutine)
		{
			StopCoroutine(updateEffectCoroutine);
		}
		updateEffectCoroutine = StartCoroutine(FiniteStateMachine("UpdateEffect"));
	}

	IEnumerator FSM_UpdateEffect()
	{
		counter = 0.0f;
		while (true)
		{
			Vector4 SpaceShipPosition = transform.localPosition;
			// The ship's local position is pushed to every material each frame in both states.
			for (int index = 0; index < BattleShip.Renderer.materials.Length; index++)
			{
				BattleShip.Renderer.materials[index].SetVector("_osSpaceShipPosition", SpaceShipPosition);
			}

			if (IllusionState.Apparition == illusionState)
			{
				// With VariationOpacityLength 2 and 0.5 s elapsed, the factor is 0.25. Once
				// counter passes the length, Apparition keeps looping but only updates the
				// position.
				counter += Time.deltaTime;
				if (counter < VariationOpacityLength)
				{
					float factor = counter / VariationOpacityLength;
					VariationOpacity(factor);
				}
			}
			else
			{
				counter += Time.deltaTime;
				if (counter < VariationOpacityLength)
				{
					// This runs from 1 down to 0 whatever VariationOpacityLength is.
					float factor = 1.0f - (counter / VariationOpacityLength);
					VariationOpacity(factor);
				}
				else
				{
					// When the fade-out is complete, the ship is sent ShipDestroy and the loop
					// ends.
					BattleShip.AlterationController.NotifyEvent(Alteration.Events.ShipDestroy);
					break;
				}
			}
			yield return null;
		}
	}

	void VariationOpacity(float t)
	{
		for (int index = 0; index < BattleShip.Renderer.materials.Length; index++)
		{
			// The curve maps the 0..1 factor to the _Opacity value written to each material.
			BattleShip.Renderer.materials[index].SetFloat("_Opacity", OpacityCurve.Evaluate(t));
		}
	}
	#endregion
}
