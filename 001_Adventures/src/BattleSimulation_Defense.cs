/*
 * Holds one defensive ship module's weapon class and the simulation properties that battle
 * resolution reads each turn: absorption, deflection per turn, interception accuracy, defense and
 * effective count. Load fetches them from the module's simulation object, and Unload clears them.
 */
using System;
using System.Collections.Generic;

public class BattleSimulation_Defense {
	private ShipModule shipModule;

	public DefenseModule DefenseModule { get; set; }

	public SimulationObjectProperty AbsorptionProperty { get; private set; }

	public SimulationObjectProperty DeflectionPerTurnProperty { get; private set; }

	public SimulationObjectProperty InterceptionAccuracyProperty { get; private set; }

	public SimulationObjectProperty DefenseProperty { get; private set; }

	/// <summary>
	/// Read from EffectiveCount; the battle code multiplies by it and loops over it as the module
	/// count.
	/// </summary>
	public SimulationObjectProperty ModuleCountProperty { get; private set; }

	public StaticString WeaponClass { get; private set; }

	public BattleSimulation_Defense(Random battleSimulationRandom) {
	} 

	/// <summary>
	/// The module must be a DefenseModule, since its weapon class is read straight after the cast.
	/// </summary>
	public void Load(ShipModule shipModule) {
		this.shipModule = shipModule;
		DefenseModule = this.shipModule.Module as DefenseModule;
		WeaponClass = DefenseModule.Simulation.WeaponClass;
		AbsorptionProperty = this.shipModule.SimulationObject.GetProperty(SimulationObjectProperties.Absorption);
		InterceptionAccuracyProperty = this.shipModule.SimulationObject.GetProperty(SimulationObjectProperties.InterceptionAccuracy);
		DeflectionPerTurnProperty = this.shipModule.SimulationObject.GetProperty(SimulationObjectProperties.DeflectionPerTurn);
		ModuleCountProperty = this.shipModule.SimulationObject.GetProperty(SimulationObjectProperties.EffectiveCount);
		DefenseProperty = this.shipModule.SimulationObject.GetProperty(SimulationObjectProperties.Defense);
		Diagnostics.Assert(null != AbsorptionProperty, "[BattleSimulation_Defense] Load: Invalid null AbsorptionProperty.");
		Diagnostics.Assert(null != InterceptionAccuracyProperty, "[BattleSimulation_Defense] Load: Invalid null InterceptionAccuracyProperty.");
		Diagnostics.Assert(null != DeflectionPerTurnProperty, "[BattleSimulation_Defense] Load: Invalid null DeflectedPerTurnProperty.");
		Diagnostics.Assert(null != ModuleCountProperty, "[BattleSimulation_Defense] Load: Invalid null CountProperty.");
	}

	public void Unload() {
		AbsorptionProperty = null;
		DefenseModule = null;
		DeflectionPerTurnProperty = null;
		InterceptionAccuracyProperty = null;
		ModuleCountProperty = null;
		DefenseProperty = null;
	}

	/// <summary>
	/// Orders by descending Reflection.Priority: right minus left is positive when left is lower,
	/// so priorities 2 and 5 put 5 first.
	/// </summary>
	internal class CompareByDefenseModulePriority : IComparer<BattleSimulation_Defense> {
		public int Compare(BattleSimulation_Defense left, BattleSimulation_Defense right) {
			return right.DefenseModule.Reflection.Priority - left.DefenseModule.Reflection.Priority;
		}
	}
}
