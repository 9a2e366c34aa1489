using System;
using System.Xml.Serialization;

/// <summary>
/// The target side leaves the battle after fighting the given number of rounds of the phase; no
/// later phase is fought and it loses the battle, with the ships it still has.
/// </summary>
[Serializable]
[XmlType("Retreat")]
public class BattleAction_Retreat : BattleAction
{
	public BattleAction_Retreat()
	{
		this.ImmediateMode = true;
	}

	#region Properties

	[XmlAttribute("NumberOfRounds")]
	public int NumberOfRounds { get; set; }

	#endregion

	#region Methods

	public override void Start(BattleFleet[] battleFleets, BattleCard battleCard, BattlePhase battlePhase)
	{
		base.Start(battleFleets, battleCard, battlePhase);

		BattleSimulation_Fleet simulationFleet;
		this.TryResolveTarget(out simulationFleet);
		simulationFleet.Retreat = true;
		simulationFleet.TurnsLeftBeforeRetreat = this.NumberOfRounds;
	}

	#endregion
}
