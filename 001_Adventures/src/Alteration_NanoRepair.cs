/*
 * Handles nano-repair for a battle ship at priority 100. NanoRepair.Start runs the ship's
 * battle-effects coroutine with the event parameters. ShipRepairDamage makes a damage object's
 * particle systems stop looping and attaches AutoDestructParticule to it.
 */
using UnityEngine;

public class Alteration_NanoRepair : Alteration
{
	public class Events
	{
		public static StaticString Start = "NanoRepair.Start";
		public static StaticString Stop = "NanoRepair.Stop";
	}
	
	readonly StaticString name = "Alteration_NanoRepair";

	#region Public

	public override StaticString Name
	{
		get
		{
			return name;
		}
	}

	public override Alteration.Response HandleEvent(StaticString eventName, params object[] parameters)
	{
		if (Events.Start == eventName)
		{
			StartEffect(parameters);
			return Alteration.Response.Stop;
		}
		else if (Alteration.Events.ShipRepairDamage == eventName)
		{
			if (null != parameters && parameters.Length > 0)
			{
				GameObject damage = parameters[0] as GameObject;
				if (null != damage)
				{
					ParticleSystem[] particles = damage.GetComponentsInChildren<ParticleSystem>();
					// Damage objects without particle systems are left untouched here.
					if (null != particles && 0 != particles.Length)
					{
						for (int index = 0; index < particles.Length; index++)
						{
							particles[index].loop = false;
						}
						damage.AddComponent<AutoDestructParticule>();
					}
				}
			}
			return Alteration.Response.Stop;
		}

		return base.HandleEvent(eventName, parameters);
	}

	#endregion

	#region MonoBehaviour Functions

	protected override void Awake()
	{
		base.Awake();

		Priority = 100;
	}

	#endregion

	#region Private

	void StartEffect(params object[] parameters)
	{
		if (null != parameters)
		{
			// The coroutine runs on the ship itself, not on this component.
			BattleShip.StartCoroutine(BattleShip.CoroutineBattleEffects(parameters));
		}
	}

	#endregion
}
