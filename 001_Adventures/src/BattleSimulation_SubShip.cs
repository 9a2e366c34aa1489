using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One squadron of small craft launched by a ship module. It runs through the states of its
/// sub-ship battle sequence, each naming what it targets, and fires once per round on a hostile
/// target. Its health is shared by the craft: each MaxHealthPerSubShip lost downs one.
/// </summary>
public class BattleSimulation_SubShip
{
	#region Fields

	private readonly System.Random battleSimulationRandom;
	/// <summary>
	/// Starts below any round number, so the first CanAttack call can never match it.
	/// </summary>
	private int lastFireRound = int.MinValue;
	/// <summary>
	/// Names of the descriptors this squadron added to its module for the current state;
	/// RemoveStateDescriptors takes off exactly these.
	/// </summary>
	private StaticString[] stateDescriptorNames = new StaticString[0];

	#endregion

	public BattleSimulation_SubShip(System.Random battleSimulationRandom)
	{
		this.battleSimulationRandom = battleSimulationRandom;
		this.IncomingPointDefenseSalvos = new List<BattleSimulation_PointDefenseSalvo>();
		this.IncomingSalvosBySubShipClasses = new Dictionary<StaticString, List<BattleSimulation_SubShipSalvo>>();
		this.SubShipChasers = new List<BattleSimulation_SubShip>();
	}

	#region Properties

	public BattleSequenceSubShips BattleSequence { get; private set; }

	public BattleSimulation_Ship BattleSimulationShip { get; private set; }

	public BattleState CurrentBattleState { get; private set; }

	public bool CurrentStateNeedsToBeRefreshed { get; set; }

	public SimulationObjectProperty DamageCoefOnBomberProperty { get; private set; }

	public SimulationObjectProperty DamageCoefOnFighterProperty { get; private set; }

	public SimulationObjectProperty DamageCoefOnShipProperty { get; private set; }

	public float Health { get; private set; }

	public float HealthAtRoundBeginning { get; set; }

	public List<BattleSimulation_PointDefenseSalvo> IncomingPointDefenseSalvos { get; private set; }

	public Dictionary<StaticString, List<BattleSimulation_SubShipSalvo>> IncomingSalvosBySubShipClasses { get; private set; }

	public SimulationObjectProperty MaxHealthPerSubShipProperty { get; private set; }

	public string Name { get; private set; }

	public BattleSimulation_Ship Owner
	{
		get { return this.BattleSimulationShip; }
	}

	public int RemainingQuantity { get; private set; }

	public int RemainingQuantityAtRoundBeginning { get; set; }

	public BattleSimulation_Ship ShipTarget { get; private set; }

	public ShipModule ShipModule { get; private set; }

	public bool StateChangedThisRound { get; set; }

	public bool StateResetedThisRound { get; set; }

	public List<BattleSimulation_SubShip> SubShipChasers { get; private set; }

	public StaticString SubShipClass
	{
		get { return this.SubShipModule.SubShipClass; }
	}

	public SubShipModule SubShipModule { get; private set; }

	public BattleSimulation_SubShip SubShipTarget { get; private set; }

	public bool TargetChangedThisRound { get; set; }

	#endregion

	#region Methods

	public void Load(ShipModule shipModule, BattleSimulation_Ship owner, int index)
	{
		this.ShipModule = shipModule;
		this.SubShipModule = shipModule.Module as SubShipModule;
		this.BattleSimulationShip = owner;
		this.Name = string.Format("{0}#{1}#{2}", owner.Index, (string)this.SubShipModule.Name, index);

		// The squadron runs the sequence named after its class (Fighter, Bomber...).
		IDatatable<BattleSequenceSubShips> sequences = _Datatables.GetDatatable<IDatatable<BattleSequenceSubShips>>();
		Diagnostics.Assert(null != sequences);
		this.BattleSequence = sequences.GetValue(this.SubShipClass);
		Diagnostics.Assert(null != this.BattleSequence, "[BattleSimulation_SubShip] Load: no sub-ship battle sequence for the class '" + (string)this.SubShipClass + "'.");

		SimulationObject simulationObject = shipModule.SimulationObject;
		this.MaxHealthPerSubShipProperty = simulationObject.GetProperty("MaxHealthPerSubShip");
		this.DamageCoefOnShipProperty = simulationObject.GetProperty("DamageCoefOnShip");
		this.DamageCoefOnBomberProperty = simulationObject.GetProperty("DamageCoefOnBomber");
		this.DamageCoefOnFighterProperty = simulationObject.GetProperty("DamageCoefOnFighter");
		Diagnostics.Assert(null != this.MaxHealthPerSubShipProperty, "[BattleSimulation_SubShip] Load: Invalid null MaxHealthPerSubShipProperty.");
		Diagnostics.Assert(null != this.DamageCoefOnShipProperty, "[BattleSimulation_SubShip] Load: Invalid null DamageCoefOnShipProperty.");
		Diagnostics.Assert(null != this.DamageCoefOnBomberProperty, "[BattleSimulation_SubShip] Load: Invalid null DamageCoefOnBomberProperty.");
		Diagnostics.Assert(null != this.DamageCoefOnFighterProperty, "[BattleSimulation_SubShip] Load: Invalid null DamageCoefOnFighterProperty.");

		// The quantity is truncated toward zero, and is one craft when the property is absent.
		// Health is the shared pool: 5 craft at 10 each give 50.
		this.RemainingQuantity = (int)simulationObject.GetPropertyValue("SubShipsQuantity", 1f);
		this.Health = this.RemainingQuantity * this.MaxHealthPerSubShipProperty.Value;
		this.HealthAtRoundBeginning = this.Health;
		this.RemainingQuantityAtRoundBeginning = this.RemainingQuantity;
	}

	public bool IsAlive()
	{
		return 0 < this.RemainingQuantity;
	}

	public bool IsInState(StaticString stateName)
	{
		if (null == this.CurrentBattleState)
		{
			// With no state, only a null or empty name matches.
			return string.IsNullOrEmpty(stateName);
		}
		return this.CurrentBattleState.AssociatedState.Name == stateName;
	}

	/// <summary>
	/// A state whose target is lost or whose time is over must be left; a craft with no state has
	/// nothing left to do.
	/// </summary>
	public bool IsCurrentStateValid()
	{
		if (null == this.CurrentBattleState)
		{
			return true;
		}
		return !this.CurrentStateNeedsToBeRefreshed && this.HasValidTarget();
	}

	public bool HasTarget()
	{
		return null != this.ShipTarget || null != this.SubShipTarget;
	}

	public bool HasValidTarget()
	{
		if (null == this.CurrentBattleState)
		{
			return true;
		}

		switch (this.CurrentBattleState.AssociatedState.PreferredTargetType)
		{
			case BattleStateSubShips.TargetType.NoTarget:
				return true;
			case BattleStateSubShips.TargetType.MyShip:
			case BattleStateSubShips.TargetType.EnnemyShip:
				// A ship target stays valid while its health is above zero.
				return null != this.ShipTarget && 0 < this.ShipTarget.Health;
			case BattleStateSubShips.TargetType.Bomber:
				// A craft target must be of the class the state asks for, and still alive and in a
				// state.
				return null != this.SubShipTarget && this.SubShipTarget.SubShipClass == SubShipModule.SubShipClass_Bomber && this.SubShipTarget.CanBeTargetedBySubShip();
			case BattleStateSubShips.TargetType.Fighter:
				return null != this.SubShipTarget && this.SubShipTarget.SubShipClass == SubShipModule.SubShipClass_Fighter && this.SubShipTarget.CanBeTargetedBySubShip();
		}
		// Any other target type is never valid.
		return false;
	}

	public bool CanBeTargetedBySubShip()
	{
		return this.IsAlive() && null != this.CurrentBattleState;
	}

	public int GetChasersCount()
	{
		int count = 0;
		for (int index = 0; index < this.SubShipChasers.Count; index++)
		{
			if (this.SubShipChasers[index].IsAlive())
			{
				count++;
			}
		}
		return count;
	}

	public void SetTargetAsShip(BattleSimulation_Ship ship)
	{
		this.ChangeTarget(ship, null);
	}

	public void SetTargetAsSubShip(BattleSimulation_SubShip subShip)
	{
		this.ChangeTarget(null, subShip);
	}

	/// <summary>
	/// Enters the named state (a null name leaves the craft with no state), swapping the state
	/// descriptors of the module. Returns whether a state was entered.
	/// </summary>
	public bool SwitchState(StaticString stateName, int numberOfRound)
	{
		BattleStateSubShips state = null;
		if (!string.IsNullOrEmpty(stateName))
		{
			state = this.BattleSequence.GetBattleStateByName(stateName);
			// An unknown name returns false before anything is touched, so the current state,
			// target and descriptors stay as they were.
			if (null == state)
			{
				return false;
			}
		}

		BattleStateSubShips.TargetType previousTargetType = BattleStateSubShips.TargetType.NoTarget;
		if (null != this.CurrentBattleState)
		{
			previousTargetType = this.CurrentBattleState.AssociatedState.PreferredTargetType;
		}

		// The old state's descriptors come off before the new ones go on, so two states'
		// descriptors are never on the module at once.
		this.RemoveStateDescriptors();
		this.CurrentBattleState = (null == state) ? null : new BattleState(state, numberOfRound);
		this.CurrentStateNeedsToBeRefreshed = false;
		this.StateChangedThisRound = true;
		// The target is kept across a state change only when the new state wants the same kind of
		// target.
		if (null == state || state.PreferredTargetType != previousTargetType)
		{
			this.ChangeTarget(null, null);
		}
		// Leaving all states also returns false, but only after the old state, its descriptors and
		// its target are gone.
		if (null == state)
		{
			return false;
		}

		this.AddStateDescriptors(state.Name);
		return true;
	}

	public void BeginTurn(int numberOfRound)
	{
		// Snapshot of health and quantity, so the round's losses can be measured against them.
		this.HealthAtRoundBeginning = this.Health;
		this.RemainingQuantityAtRoundBeginning = this.RemainingQuantity;
		this.TargetChangedThisRound = false;
		this.StateResetedThisRound = false;
		// The lists are emptied but their keys are kept, so Fire reuses each class's list.
		this.IncomingPointDefenseSalvos.Clear();
		foreach (List<BattleSimulation_SubShipSalvo> salvos in this.IncomingSalvosBySubShipClasses.Values)
		{
			salvos.Clear();
		}
	}

	public bool CanAttack(int numberOfRound)
	{
		// Because lastFireRound is recorded, this returns true at most once per round.
		if (!this.IsAlive() || !this.HasTarget() || this.lastFireRound == numberOfRound)
		{
			return false;
		}

		// Only states aimed at an enemy ship or a craft fire. MyShip and NoTarget states never do,
		// and they leave lastFireRound untouched.
		switch (this.CurrentBattleState.AssociatedState.PreferredTargetType)
		{
			case BattleStateSubShips.TargetType.EnnemyShip:
			case BattleStateSubShips.TargetType.Bomber:
			case BattleStateSubShips.TargetType.Fighter:
				this.lastFireRound = numberOfRound;
				return true;
		}
		return false;
	}

	/// <summary>
	/// Each living craft fires its shots; those that pass the accuracy roll touch the target.
	/// </summary>
	public void Fire()
	{
		SimulationObject simulationObject = this.ShipModule.SimulationObject;
		float accuracy = simulationObject.GetPropertyValue(SimulationObjectProperties.Accuracy, 1f);
		float damageMin = simulationObject.GetPropertyValue(SimulationObjectProperties.DamageMin, 0f);
		float damageMax = simulationObject.GetPropertyValue(SimulationObjectProperties.DamageMax, 0f);

		BattleSimulation_SubShipSalvo salvo = new BattleSimulation_SubShipSalvo();
		salvo.BattleSimulationSubShip = this;
		// One accuracy roll per shot: 4 craft with NumberPerSalve 3 fire 12 shots. A value below 1
		// still gives one shot per craft.
		salvo.ShotsCount = this.RemainingQuantity * Mathf.Max(1, (int)simulationObject.GetPropertyValue(SimulationObjectProperties.NumberPerSalve, 1f));
		for (int index = 0; index < salvo.ShotsCount; index++)
		{
			// NextDouble lies in [0, 1), so an accuracy of 1 or more always touches and an
			// accuracy of 0 or less never does.
			if ((float)this.battleSimulationRandom.NextDouble() < accuracy)
			{
				salvo.ShotsThatTouchCount++;
			}
		}

		float coefficient;
		Dictionary<StaticString, List<BattleSimulation_SubShipSalvo>> incomingSalvos;
		// A ship target takes precedence. Otherwise the class of the target craft picks the
		// coefficient, and every class but Bomber uses the fighter one.
		if (null != this.ShipTarget)
		{
			coefficient = this.DamageCoefOnShipProperty.Value;
			incomingSalvos = this.ShipTarget.IncomingSalvosBySubShipClasses;
		}
		else
		{
			coefficient = (this.SubShipTarget.SubShipClass == SubShipModule.SubShipClass_Bomber) ? this.DamageCoefOnBomberProperty.Value : this.DamageCoefOnFighterProperty.Value;
			incomingSalvos = this.SubShipTarget.IncomingSalvosBySubShipClasses;
		}
		// One damage roll covers the whole salvo: min 10, max 20, roll 0.5 and coefficient 2 give
		// 30 per shot.
		salvo.DamagePerShot = coefficient * (damageMin + (float)this.battleSimulationRandom.NextDouble() * (damageMax - damageMin));

		List<BattleSimulation_SubShipSalvo> salvos;
		// Salvos are filed on the target under the attacker's class. The list is created on first
		// use and kept across rounds.
		if (!incomingSalvos.TryGetValue(this.SubShipClass, out salvos))
		{
			salvos = new List<BattleSimulation_SubShipSalvo>();
			incomingSalvos.Add(this.SubShipClass, salvos);
		}
		salvos.Add(salvo);

		BattleSimulation_Ship.Statistics statistics = this.Owner.GetSubShipStatistics(this.SubShipClass);
		statistics.NumberOfSalvosFired++;
		// Counts every shot fired, whether it touched or not.
		statistics.DamageFired += salvo.ShotsCount * salvo.DamagePerShot;
	}

	/// <summary>
	/// Craft are downed one by one as the shared health falls: a squadron keeps as many craft as
	/// its health still covers, rounded up.
	/// </summary>
	public void ApplyDamage(float damage)
	{
		// Zero or negative damage, or an already dead squadron, changes nothing.
		if (0f >= damage || !this.IsAlive())
		{
			return;
		}
		this.Health = Mathf.Max(0f, this.Health - damage);
		// With 10 health per craft, 50 health and 12 damage, 38 is left and CeilToInt(3.8) keeps 4
		// craft. Health at 0 leaves 0 craft.
		this.RemainingQuantity = Mathf.CeilToInt(this.Health / this.MaxHealthPerSubShipProperty.Value);
	}

	/// <summary>
	/// Ends a timed state once its rounds are over, so that the next turn picks the next state.
	/// </summary>
	public void EndTurn(int numberOfRound)
	{
		// A state with NumberOfRounds 0 or less never times out. A state entered at round 3 with 2
		// rounds is flagged at the end of round 4 (4 + 1 - 3 = 2).
		if (null != this.CurrentBattleState && 0 < this.CurrentBattleState.AssociatedState.NumberOfRounds && numberOfRound + 1 - this.CurrentBattleState.StartRound >= this.CurrentBattleState.AssociatedState.NumberOfRounds)
		{
			this.CurrentStateNeedsToBeRefreshed = true;
		}
	}

	public void OnDestroy()
	{
		this.Unload();
	}

	/// <summary>
	/// Leaves the target and the state, taking the state descriptors off the module.
	/// </summary>
	public void Unload()
	{
		// The old target's chaser or assailant list loses this squadron before the state is
		// dropped.
		this.ChangeTarget(null, null);
		this.RemoveStateDescriptors();
		this.CurrentBattleState = null;
	}

	private void ChangeTarget(BattleSimulation_Ship ship, BattleSimulation_SubShip subShip)
	{
		// For the same target nothing is unregistered, and TargetChangedThisRound is left as it
		// is.
		if (ship == this.ShipTarget && subShip == this.SubShipTarget)
		{
			return;
		}

		// The squadron is taken off its old targets' lists before the new target is set, so it
		// never stays listed on a target it left.
		if (null != this.SubShipTarget)
		{
			this.SubShipTarget.SubShipChasers.Remove(this);
		}
		if (null != this.ShipTarget)
		{
			this.ShipTarget.SubShipAssailants.Remove(this);
		}

		this.ShipTarget = ship;
		this.SubShipTarget = subShip;
		this.TargetChangedThisRound = true;

		if (null != subShip)
		{
			subShip.SubShipChasers.Add(this);
		}
		// Only a state aimed at an enemy ship counts the squadron among that ship's assailants. A
		// ship targeted under MyShip is not counted.
		if (null != ship && null != this.CurrentBattleState && BattleStateSubShips.TargetType.EnnemyShip == this.CurrentBattleState.AssociatedState.PreferredTargetType)
		{
			ship.SubShipAssailants.Add(this);
		}
	}

	private void AddStateDescriptors(StaticString stateName)
	{
		IDatatable<SimulationObjectDescriptor> datatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
		List<StaticString> names = new List<StaticString>();
		var descriptorsByBattleStates = this.SubShipModule.GetDescriptorsToApplyByBattleStates();
		if (null != descriptorsByBattleStates)
		{
			foreach (var descriptorsByBattleState in descriptorsByBattleStates)
			{
				// Keys are compared as strings. Entries for other states, or with no descriptor
				// array, are skipped.
				if ((string)descriptorsByBattleState.Key != (string)stateName || null == descriptorsByBattleState.Value)
				{
					continue;
				}
				for (int index = 0; index < descriptorsByBattleState.Value.Length; index++)
				{
					SimulationObjectDescriptor descriptor;
					// Names not found in the datatable are skipped and not recorded.
					if (datatable.TryGetValue(descriptorsByBattleState.Value[index], out descriptor))
					{
						this.ShipModule.SimulationObject.AddDescriptor(descriptor);
						names.Add(descriptor.Name);
					}
				}
			}
		}
		this.stateDescriptorNames = names.ToArray();
		// The refresh makes values read from the module, such as accuracy and the damage
		// coefficients, include the new descriptors.
		this.ShipModule.RefreshProperties(false);
	}

	private void RemoveStateDescriptors()
	{
		// When nothing was applied, there is neither a removal nor a property refresh.
		if (0 == this.stateDescriptorNames.Length)
		{
			return;
		}
		for (int index = 0; index < this.stateDescriptorNames.Length; index++)
		{
			this.ShipModule.SimulationObject.RemoveDescriptorByName(this.stateDescriptorNames[index]);
		}
		this.stateDescriptorNames = new StaticString[0];
		this.ShipModule.RefreshProperties(false);
	}

	#endregion

	#region Nested types

	/// <summary>
	/// A state of the sequence as entered by the squadron at some round.
	/// </summary>
	public class BattleState
	{
		public BattleState(BattleStateSubShips associatedState, int startRound)
		{
			this.AssociatedState = associatedState;
			this.StartRound = startRound;
		}

		public BattleStateSubShips AssociatedState { get; private set; }

		public int StartRound { get; private set; }
	}

	#endregion
}
