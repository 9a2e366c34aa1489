using System;
using System.Xml.Serialization;

/// <summary>
/// Gives the card's simulation descriptor to every fleet of the target side for the rest of the
/// phase: its modifiers change the values the simulation fights with (armor, damage...).
/// </summary>
[Serializable]
[XmlType("Descriptor")]
public class BattleAction_Descriptor : BattleAction
{
	public BattleAction_Descriptor()
	{
		// The simulation runs ahead of the view, so the values apply as soon as the card is played.
		this.ImmediateMode = true;
	}

	#region Properties

	[XmlAttribute("Name")]
	public string Name { get; set; }

	#endregion

	#region Methods

	public override void Start(BattleFleet[] battleFleets, BattleCard battleCard, BattlePhase battlePhase)
	{
		base.Start(battleFleets, battleCard, battlePhase);

		SimulationObjectDescriptor descriptor;
		IDatatable<SimulationObjectDescriptor> datatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
		if (!datatable.TryGetValue(this.Name, out descriptor))
		{
			Diagnostics.LogWarning("[BattleAction_Descriptor] Start: unknown descriptor '" + this.Name + "' in battle card '" + (string)battleCard.Name + "'.");
			return;
		}

		BattleSimulation_Fleet simulationFleet;
		this.TryResolveTarget(out simulationFleet);
		simulationFleet.AddDescriptor(descriptor);
		simulationFleet.RefreshProperties();
	}

	public override void Stop(BattlePhase battlePhase)
	{
		BattleSimulation_Fleet simulationFleet;
		this.TryResolveTarget(out simulationFleet);
		simulationFleet.RemoveDescriptorByName(this.Name);
		simulationFleet.RefreshProperties();
	}

	#endregion
}
