/*
 * Gives zombie-tagged ships an emergency shelter effect when they are destroyed. Running at
 * priority 100, it answers every ShipDestruction event with Stop. For a simulation ship tagged
 * Zombie, it first sets the BattleShip's Zombie flag and spawns two effect objects through the
 * view mapping service; Alteration_Destruction reads that flag to skip sinking. Other events go to
 * the base handler.
 */
using System;
using UnityEngine;

public class Alteration_EmergencyShelter : Alteration
{
	private readonly StaticString name = new StaticString(typeof(Alteration_EmergencyShelter).Name);

	public override StaticString Name
	{
		get
		{
			return this.name;
		}
	}

	public override Alteration.Response HandleEvent(StaticString eventName, params object[] parameters)
	{
		if (eventName == Alteration.Events.ShipDestruction)
		{
			if (this.BattleShip.BattleSimulationShip != null && this.BattleShip.BattleSimulationShip.Ship.Tags.Contains("Zombie"))
			{
				this.BattleShip.Zombie = true;
				this.TriggerEmergencyShelterEffect();
			}
			return Alteration.Response.Stop;
		}
		return base.HandleEvent(eventName, parameters);
	}

	public override void OnAlterationAdded()
	{
		base.OnAlterationAdded();
	}

	protected override void Awake()
	{
		base.Awake();
		// Priority is set after base.Awake, so it overrides anything the base assigns there.
		this.Priority = 100;
	}

	private void TriggerEmergencyShelterEffect()
	{
		bool ready = true;
		IViewMappingService service = _Services.GetService<IViewMappingService>();
		Diagnostics.Assert(null != service);
		// Asserts the view mapping service reports Ready before any effect is instantiated.
		Diagnostics.Assert(ready == service.Ready);
		if (this.BattleShip != null && this.BattleShip.BattleSimulationShip != null && this.BattleShip.BattleSimulationShip.Ship != null && this.BattleShip.BattleSimulationShip.Ship.SimulationObject != null)
		{
			InterpreterContext interpreterContext = new InterpreterContext(this.BattleShip.BattleSimulationShip.Ship.SimulationObject);
			// The effect name is a template filled from the ship's simulation object; Variation is
			// registered from the hull design.
			interpreterContext.Register("$(EffectName)", "Engineering/Fx_Emergency_Shelter_$(AffinityMapping)_$(ShipSize)_$(Variation)");
			interpreterContext.Register("$(Variation)", this.BattleShip.BattleSimulationShip.Ship.ShipDesign.Hull.Variation);
			GameObject gameObject = service.Instantiate(this.BattleShip.BattleSimulationShip.Ship.SimulationObject, _GameObject.InstantiateOption.None, interpreterContext, ViewMapper.Type.BattleAction.ToString());
			if (null != gameObject)
			{
				// Each effect is parented at the ship's origin with no rotation, so it follows the
				// ship.
				gameObject.transform.parent = this.BattleShip.transform;
				gameObject.transform.localPosition = Vector3.zero;
				gameObject.transform.localRotation = Quaternion.identity;
			}
			// Re-registering EffectName with the _Loop suffix makes the second instantiation spawn
			// the looping part of the effect.
			interpreterContext.Register("$(EffectName)", "Engineering/Fx_Emergency_Shelter_$(AffinityMapping)_$(ShipSize)_$(Variation)_Loop");
			GameObject gameObject2 = service.Instantiate(this.BattleShip.BattleSimulationShip.Ship.SimulationObject, _GameObject.InstantiateOption.None, interpreterContext, ViewMapper.Type.BattleAction.ToString());
			if (null != gameObject2)
			{
				gameObject2.transform.parent = this.BattleShip.transform;
				gameObject2.transform.localPosition = Vector3.zero;
				gameObject2.transform.localRotation = Quaternion.identity;
			}
		}
	}
}
