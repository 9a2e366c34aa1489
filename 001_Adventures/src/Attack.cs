using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/// <summary>
/// A task force of a war front aimed at one enemy star system (its ralliement point). It asks its
/// defense zone for the military and invasion power the target calls for, holds its fleets at the
/// zone's center while it is short of that power or while the war is still being prepared, and
/// then sends them at the target.
/// </summary>
public class Attack : Garnison
{
	#region Fields

	public const string AttackTag = "Attack";

	private const string AttackRegistry = "/Game/AI/Ministers/MilitaryMinister/Attack/";

	private float ennemyPowerFactor = 1.2f;
	private float requisitionMaxFactor = 1.2f;
	private float defenseRatioAfterRequisition = 1f;

	#endregion

	#region Constructors

	public Attack(Empire owner, DefenseZone defenseZone, StarSystem target, bool isPreparingWar)
		: base(owner, AttackTag, target, false)
	{
		this.DefenseZone = defenseZone;
		this.IsPreparingWar = isPreparingWar;
		this.AtRalliementPointBehavior = FleetAgent.FleetBehaviors.Attack;
		this.CurrentState = FleetAgent.FleetBehaviors.AtRalliementPoint;
		this.ennemyPowerFactor = owner.PersonalityController.GetRegistryValue<float>(AttackRegistry + "EnnemyPowerFactor", 1.2f);
		this.requisitionMaxFactor = owner.PersonalityController.GetRegistryValue<float>(AttackRegistry + "RequisitionMaxFactor", 1.2f);
		this.defenseRatioAfterRequisition = owner.PersonalityController.GetRegistryValue<float>(AttackRegistry + "DefenseRatioAfterRequisition", 1f);
		this.Priority = owner.PersonalityController.GetRegistryValue<float>(AttackRegistry + "RequisitionPriority", 0.5f);
	}

	#endregion

	#region Properties

	public override string Name
	{
		get { return AttackTag; }
	}

	public float Priority { get; set; }

	/// <summary>
	/// The zone that lends the power and whose center is the staging point.
	/// </summary>
	public DefenseZone DefenseZone { get; private set; }

	public bool IsPreparingWar { get; set; }

	/// <summary>
	/// True when the force has all the military and invasion power it wants.
	/// </summary>
	public bool Ready { get; private set; }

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
	/// Moves the attack to another zone's list and staging point; the old zone's list is left to
	/// its caller.
	/// </summary>
	public void ChangeDefenseZone(DefenseZone defenseZone)
	{
		this.DefenseZone = defenseZone;
		if (defenseZone != null && !defenseZone.Attacks.Contains(this))
		{
			defenseZone.Attacks.Add(this);
		}

		this.RefreshFleetAgents();
	}

	public override void Dispose()
	{
		base.Dispose();
		if (this.DefenseZone != null)
		{
			this.DefenseZone.Attacks.Remove(this);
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
	/// The target wants its threat (as the owner's AI rates it) times the enemy power factor, and
	/// its invasion defense times the same factor; each at least one command point's worth.
	/// </summary>
	public override void Update()
	{
		base.Update();
		StarSystem target = this.GarnisonRalliementPoint;
		if (target == null)
		{
			return;
		}

		AIStarSystemSettings settings = target.GetAISettings(this.Owner);
		float threat = (settings != null) ? settings.ThreatsByEmpire[this.Owner.Index] : 0f;
		this.WantedMilitaryPower = Mathf.Max(threat * this.ennemyPowerFactor, this.MPPerCP);
		this.WantedInvasionPower = Mathf.Max(target.GetPropertyValue(SimulationObjectProperties.SystemInvasionDefense) * this.ennemyPowerFactor, this.IPPerCP);
		this.Ready = this.OverallMilitaryPower >= this.WantedMilitaryPower && this.OverallInvasionMilitaryPower >= this.WantedInvasionPower;
		this.CurrentState = (this.Ready && !this.IsPreparingWar) ? FleetAgent.FleetBehaviors.Attack : FleetAgent.FleetBehaviors.AtRalliementPoint;
		this.RefreshFleetAgents();
		for (int index = 0; index < this.invasionAtDestination.Count; index++)
		{
			if (this.invasionAtDestination[index].FleetAgent != null)
			{
				this.invasionAtDestination[index].FleetAgent.FleetBehavior = FleetAgent.FleetBehaviors.Invasion;
			}
		}

		this.RequestPower(this.WantedMilitaryPower - this.OverallMilitaryPower, false);
		this.RequestPower(this.WantedInvasionPower - this.OverallInvasionMilitaryPower, true);
	}

	protected override void WriteXml(XmlWriter writer)
	{
		writer.WriteAttributeString("CurrentState", this.CurrentState.ToString());
		base.WriteXml(writer);
	}

	/// <summary>
	/// Fleets on their way go to the staging point while the force waits, else to the target.
	/// </summary>
	private void RefreshFleetAgents()
	{
		StarSystem context = this.GarnisonRalliementPoint;
		if (this.CurrentState == FleetAgent.FleetBehaviors.AtRalliementPoint && this.DefenseZone != null && this.DefenseZone.GarnisonRalliementPoint != null)
		{
			context = this.DefenseZone.GarnisonRalliementPoint;
		}

		Attack.SendFleets(this.gathering, context);
		Attack.SendFleets(this.invasionGathering, context);
	}

	private static void SendFleets(List<Fleet> fleets, StarSystem context)
	{
		for (int index = 0; index < fleets.Count; index++)
		{
			if (fleets[index] != null && fleets[index].FleetAgent != null)
			{
				fleets[index].FleetAgent.Context = context;
				fleets[index].FleetAgent.FleetBehavior = FleetAgent.FleetBehaviors.Reach;
			}
		}
	}

	private void RequestPower(float missingPower, bool invasion)
	{
		if (this.DefenseZone == null || missingPower <= 0f)
		{
			return;
		}

		DefenseZone.RequisitionRequest request = new DefenseZone.RequisitionRequest();
		request.Priority = this.Priority;
		request.DefensePercentAfterRequisition = this.defenseRatioAfterRequisition;
		request.RequisitionMin = 0f;
		request.RequisitionMax = missingPower * this.requisitionMaxFactor;
		request.RequisitionGarnision = this;
		request.Invasion = invasion;
		this.DefenseZone.AddRequisitionRequest(request);
	}

	#endregion
}
