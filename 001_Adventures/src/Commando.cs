using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/// <summary>
/// A task force sent to clear the hostile fleets that block a star system the empire wants to
/// expand to. It asks its defense zone for power, holds its fleets at the zone's center until it
/// has what it wants, then sends them at the system. With no hostile fleet left there it wants a
/// negative power, which tells its zone to disband it.
/// </summary>
public class Commando : Garnison
{
	#region Fields

	public const string CommandoTag = "Commando";

	private const string CommandoRegistry = "/Game/AI/Ministers/MilitaryMinister/Commando/";

	private DefenseZone defenseZone;
	private float ennemyPowerFactor = 1.2f;
	private float requisitionMaxFactor = 1.2f;
	private float defenseRatioAfterRequisition = 1f;
	private float priority = 0.8f;

	#endregion

	#region Constructors

	public Commando(Empire owner, DefenseZone defenseZone, StarSystem destination)
		: base(owner, CommandoTag, destination, false)
	{
		this.defenseZone = defenseZone;
		this.AtRalliementPointBehavior = FleetAgent.FleetBehaviors.Attack;
		this.CurrentState = FleetAgent.FleetBehaviors.AtRalliementPoint;
		this.ennemyPowerFactor = owner.PersonalityController.GetRegistryValue<float>(CommandoRegistry + "EnnemyPowerFactor", 1.2f);
		this.requisitionMaxFactor = owner.PersonalityController.GetRegistryValue<float>(CommandoRegistry + "RequisitionMaxFactor", 1.2f);
		this.defenseRatioAfterRequisition = owner.PersonalityController.GetRegistryValue<float>(CommandoRegistry + "DefenseRatioAfterRequisition", 1f);
		this.priority = owner.PersonalityController.GetRegistryValue<float>(CommandoRegistry + "RequisitionPriority", 0.8f);
	}

	#endregion

	#region Properties

	public override string Name
	{
		get { return CommandoTag; }
	}

	/// <summary>
	/// The zone that lends the power and whose center is the staging point. A new zone lists the
	/// commando among its own.
	/// </summary>
	public DefenseZone DefenseZone
	{
		get
		{
			return this.defenseZone;
		}

		set
		{
			if (this.defenseZone == value)
			{
				return;
			}

			if (this.defenseZone != null)
			{
				this.defenseZone.Commandos.Remove(this);
			}

			this.defenseZone = value;
			if (this.defenseZone != null && !this.defenseZone.Commandos.Contains(this))
			{
				this.defenseZone.Commandos.Add(this);
			}

			this.RefreshFleetAgents();
		}
	}

	/// <summary>
	/// AtRalliementPoint while the fleets wait at the staging point, Attack once they are sent.
	/// </summary>
	public FleetAgent.FleetBehaviors CurrentState { get; private set; }

	public float MPPerCP { get; set; }

	public float IPPerCP { get; set; }

	#endregion

	#region Methods

	public override bool AssignFleet(Fleet fleet)
	{
		bool assigned = base.AssignFleet(fleet);
		if (assigned)
		{
			fleet.FleetAgent.EnnemyThreatFactor = this.ennemyPowerFactor;
			this.RefreshFleetAgents();
		}

		return assigned;
	}

	/// <summary>
	/// Releases the fleets and leaves the zone's list.
	/// </summary>
	public override void Dispose()
	{
		base.Dispose();
		if (this.defenseZone != null)
		{
			this.defenseZone.Commandos.Remove(this);
		}
	}

	public override void ReadXml(XmlReader reader)
	{
		string state = reader.GetAttribute("CurrentState");
		if (!string.IsNullOrEmpty(state))
		{
			this.CurrentState = (FleetAgent.FleetBehaviors)Enum.Parse(typeof(FleetAgent.FleetBehaviors), state);
		}

		base.ReadXml(reader);
	}

	/// <summary>
	/// Wants the power of the hostile fleets at the destination times the enemy power factor, at
	/// least one command point's worth, and no invasion power.
	/// </summary>
	public override void Update()
	{
		base.Update();
		this.WantedInvasionPower = 0f;
		StarSystem destination = this.GarnisonRalliementPoint;
		float ennemyPower = 0f;
		if (destination != null)
		{
			for (int index = 0; index < destination.OrbitingFleets.Count; index++)
			{
				Fleet fleet = destination.OrbitingFleets[index];
				if (fleet.Empire != this.Owner && DiplomaticStatusDatatableElement.CanAttackFleet(this.Owner, fleet.Empire, destination))
				{
					ennemyPower += fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
				}
			}
		}

		if (ennemyPower <= 0f)
		{
			this.WantedMilitaryPower = -1f;
			return;
		}

		this.WantedMilitaryPower = Mathf.Max(ennemyPower * this.ennemyPowerFactor, this.MPPerCP);
		this.CurrentState = (this.OverallMilitaryPower >= this.WantedMilitaryPower) ? FleetAgent.FleetBehaviors.Attack : FleetAgent.FleetBehaviors.AtRalliementPoint;
		this.RefreshFleetAgents();
		float missingPower = this.WantedMilitaryPower - this.OverallMilitaryPower;
		if (this.defenseZone != null && missingPower > 0f)
		{
			DefenseZone.RequisitionRequest request = new DefenseZone.RequisitionRequest();
			request.Priority = this.priority;
			request.DefensePercentAfterRequisition = this.defenseRatioAfterRequisition;
			request.RequisitionMin = 0f;
			request.RequisitionMax = missingPower * this.requisitionMaxFactor;
			request.RequisitionGarnision = this;
			this.defenseZone.AddRequisitionRequest(request);
		}
	}

	protected override void WriteXml(XmlWriter writer)
	{
		writer.WriteAttributeString("CurrentState", this.CurrentState.ToString());
		base.WriteXml(writer);
	}

	/// <summary>
	/// Fleets on their way go to the staging point while the commando waits, else to the destination.
	/// </summary>
	private void RefreshFleetAgents()
	{
		StarSystem context = this.GarnisonRalliementPoint;
		if (this.CurrentState == FleetAgent.FleetBehaviors.AtRalliementPoint && this.defenseZone != null && this.defenseZone.GarnisonRalliementPoint != null)
		{
			context = this.defenseZone.GarnisonRalliementPoint;
		}

		List<Fleet>[] lists = new List<Fleet>[] { this.gathering, this.invasionGathering };
		for (int list = 0; list < lists.Length; list++)
		{
			for (int index = 0; index < lists[list].Count; index++)
			{
				if (lists[list][index] != null && lists[list][index].FleetAgent != null)
				{
					lists[list][index].FleetAgent.Context = context;
					lists[list][index].FleetAgent.FleetBehavior = FleetAgent.FleetBehaviors.Reach;
				}
			}
		}
	}

	#endregion
}
