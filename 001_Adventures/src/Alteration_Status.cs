/*
 * Tracks a battle ship's health and shows damage effects that grow with missing health.
 * OnAlterationAdded reads health from the simulation ship and sets Weight to the number of damage
 * dummies plus BaseWeight; it must run before any event. Heal and TakeDamage change Health and
 * re-notify ShipHealthChanged. That handler maps the fraction of missing health to a stage. Moving
 * up a stage spawns a damage prefab on a dummy and pushes it on Effects; moving down pops the
 * newest effect and sends ShipRepairDamage, which this class answers by destroying it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Alteration_Status : Alteration
{
	public UnityEngine.Object[] Prefabs;
	public int BaseWeight = 2;
	readonly StaticString name = "Alteration_Status";

	#region Public

	public BattleShipDummy[] BattleShipDummies
	{
		private set;
		get;
	}

	public Stack<GameObject> Effects
	{
		private set;
		get;
	}

	public float Health
	{
		private set;
		get;
	}

	public float MaxHealth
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

	public int Stage
	{
		private set;
		get;
	}

	public float Weight
	{
		private set;
		get;
	}

	public override Alteration.Response HandleEvent(StaticString eventName, params object[] parameters)
	{
		#region Heal

		if (Alteration.Events.ShipHeal == eventName)
		{
			if (1 <= parameters.Length)
			{
				// parameters[0] must be a boxed float, because unboxing any other numeric type
				// throws InvalidCastException.
				float heal = (float)parameters[0];
				if (0.0f < heal)
				{
					if (Health < MaxHealth)
					{
						Health += heal;
						if (MaxHealth < Health)
						{
							Health = MaxHealth;
						}
						// The notification carries the requested heal, not the clamped gain,
						// followed by the new health.
						BattleShip.AlterationController.NotifyEvent(Alteration.Events.ShipHealthChanged, heal, Health);
					}
				}
			}
			return Alteration.Response.Pass;
		}

		#endregion

		#region HealthChanged

		else if (Alteration.Events.ShipHealthChanged == eventName)
		{
			// With MaxHealth 100, Health 40 and Weight 6 (four dummies plus BaseWeight 2), 60 /
			// 100 × 6 = 3.6 truncates to target stage 3.
			float health = Math.Min(MaxHealth, MaxHealth - Health);
			float weight = health / MaxHealth;
			int targetStage = (int)(Weight * weight);
			if (targetStage != Stage)
			{
				// Spawn new damages.
				while (targetStage > Stage)
				{
					Stage++;
					// Stages below BaseWeight add no effect. From BaseWeight on, each stage uses
					// dummy Stage - BaseWeight, so Stage 3 uses dummy 1.
					if (BaseWeight <= Stage && null != Prefabs && 0 != Prefabs.Length)
					{
						int index = UnityEngine.Random.Range(0, Prefabs.Length);
						if (null != Prefabs[index])
						{
							int dummyIndex = Stage - BaseWeight;
							if (null != BattleShipDummies && dummyIndex < BattleShipDummies.Length)
							{
								GameObject damage = _GameObject.Instantiate(Prefabs[index]) as GameObject;
								if (null != damage)
								{
									Effects.Push(damage);

									BattleShipDummy	battleShipDummy = BattleShipDummies[dummyIndex];
									damage.transform.parent = battleShipDummy.Transform;
									if (null != battleShipDummy.AltTransform)
									{
										// When the dummy has an alternate transform, there is an
										// even chance of using it.
										if (0 == UnityEngine.Random.Range(0, 2))
										{
											damage.transform.parent = battleShipDummy.AltTransform;
										}
									}

									damage.transform.localPosition = Vector3.zero;
									damage.transform.localRotation = Quaternion.identity;
								}
							}
						}
					}
				}

				// Repair damages.
				while (targetStage < Stage)
				{
					Stage--;
					if (0 < Effects.Count)
					{
						GameObject damage = Effects.Pop();
						if (null != damage)
						{
							BattleShip.AlterationController.NotifyEvent(Alteration.Events.ShipRepairDamage, damage);
						}
					}
				}
			}
		}

		#endregion

		#region TakeDamage

		else if (Alteration.Events.ShipTakeDamage == eventName)
		{
			if (1 <= parameters.Length)
			{
				float damage = (float)parameters[0];
				if (0f < damage && 0f < Health)
				{
					Health -= damage;
					// Destruction is notified before the health change, which carries the negative
					// damage.
					if (0 >= Health)
					{
						Health = 0;
						BattleShip.AlterationController.NotifyEvent(Alteration.Events.ShipDestruction);
					}
					BattleShip.AlterationController.NotifyEvent(Alteration.Events.ShipHealthChanged, -damage, Health);
				}
			}
			return Alteration.Response.Pass;
		}
		else if (Alteration.Events.ShipRepairDamage == eventName)
		{
			if (null != parameters && parameters.Length > 0)
			{
				var damage = parameters[0] as GameObject;
				if (null != damage)
				{
					_GameObject.Destroy(damage);
				}
			}
			return Alteration.Response.Pass;
		}

		#endregion

		return Alteration.Response.Pass;
	}

	public override void OnAlterationAdded()
	{
		base.OnAlterationAdded();

		Effects = new Stack<GameObject>();

		Weight = BaseWeight;
		// Stage starts at -1, so the first health change always moves to at least stage 0.
		Stage = -1;

		BattleShipDummies dummies = BattleShip.BattleShipDummies;
		if (null != dummies)
		{
			BattleShipDummies = dummies.Damages;
			Weight = BattleShipDummies.Length + BaseWeight;
		}

		Health = BattleShip.BattleSimulationShip.HealthProperty.Value;
		MaxHealth = BattleShip.BattleSimulationShip.MaxHealthProperty.Value;
	}

	#endregion
}
