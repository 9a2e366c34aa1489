using System;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;
using System.Linq;


/// <summary>
/// A FleetAgent for pirates.
/// Pirates agents are always idle. (it will tend to return to base when in danger)
/// </summary>
public class PirateAgent : FleetAgent
{
	#region Fields
	TreeNode fleetTree;

	int currentCooldownMove;
	System.Random pirateRandom;
	#endregion

	#region Constructors
	/// <summary>
	/// Initializes a new instance of the <see cref="PirateAgent"/> class.
	/// </summary>
	/// <param name="fleet">The fleet.</param>
	/// <param name="pirateRandom">Pirate random.</param>
	public PirateAgent(Fleet fleet, System.Random pirateRandom)
		: base(fleet, null, FleetAgent.FleetBehaviors.Idle)
	{
		// After moving, a pirate waits 5 Process calls in orbit of its target before choosing
		// again.
		CoolDownMove = 5;
		this.currentCooldownMove = 0;
		this.pirateRandom = pirateRandom;
		EnnemyThreatFactor = 0;
	}
	#endregion

	#region Properties

	/// <summary>
	/// Gets or sets a value indicating whether this instance can move on empire systems.
	/// </summary>
	/// <value>
	/// <c>true</c> if this instance can move on empire systems; otherwise, <c>false</c>.
	/// </value>
	public bool CanMoveOnEmpire
	{
		get;
		set;
	}

	/// <summary>
	/// Gets or sets a value indicating whether this instance can invade.
	/// </summary>
	/// <value>
	/// <c>true</c> if this instance can invade; otherwise, <c>false</c>.
	/// </value>
	public bool CanInvade
	{
		get;
		set;
	}

	/// <summary>
	/// Gets or sets the cooldown move.
	/// </summary>
	/// <value>
	/// The cooldown move.
	/// </value>
	public int CoolDownMove
	{
		get;
		set;
	}

	#endregion

	#region Methods

	/// <summary>
	/// Processes this instance.
	/// </summary>
	public override void Process()
	{
		if (this.Context == this.Fleet.Orbit)
			this.currentCooldownMove = Mathf.Clamp(this.currentCooldownMove - 1, 0, this.CoolDownMove);
	}

	/// <summary>
	/// Resets the behavior.
	/// </summary>
	public void ResetBehavior()
	{
		if (this.CanInvade == true)
		{
			FleetBehavior = FleetAgent.FleetBehaviors.Invasion;
		}
		else
		{
			FleetBehavior = FleetAgent.FleetBehaviors.Attack;
		}
	}

	/// <summary>
	/// Ticks this instance.
	/// </summary>
	public override void Tick()
	{
		// The behavior is chosen before the base tick so that tick acts on the new context.
		FindBehavior();
		base.Tick();
	}


	/// <summary>
	/// Reads from an xml reader.
	/// </summary>
	/// <param name="reader">The reader.</param>
	public void ReadXml(XmlReader reader)
	{
		// Both attributes are required; a missing one makes int.Parse throw.
		this.FleetBehavior = (FleetAgent.FleetBehaviors)int.Parse(reader.GetAttribute("AgentBehavior"));
		this.currentCooldownMove = int.Parse(reader.GetAttribute("AgentMoveCoolDown"));
		string attribute = reader.GetAttribute("AgentContext");
		if (!string.IsNullOrEmpty(attribute))
		{
			int contextIndex = int.Parse(attribute);
			// The context index is looked up in the galaxy's star system list, matching what
			// WriteXml stores.
			this.Context = this.Fleet.Empire.Galaxy.StarSystems[contextIndex];
		}
		reader.Skip();
	}

	/// <summary>
	/// Writes into an xml writer.
	/// </summary>
	/// <param name="writer">The writer.</param>
	public void WriteXml(XmlWriter writer)
	{
		writer.WriteAttributeString("AgentBehavior", ((int)this.FleetBehavior).ToString());
		if (this.Context != null)
			writer.WriteAttributeString("AgentContext", this.Context.Index.ToString());
		writer.WriteAttributeString("AgentMoveCoolDown", this.currentCooldownMove.ToString());
	}

	void FindBehavior()
	{
		// No new destination is picked while the fleet is still travelling or the cooldown is
		// running.
		if (this.Context != this.Fleet.Orbit)
			return;
		if (this.currentCooldownMove > 0)
			return;

		if (this.CanMoveOnEmpire == false && this.CanInvade == false)
		{
			StarSystem newContext = this.FindNewContext();
			Diagnostics.Assert(newContext != null);
			SetFleetAgent(newContext, FleetBehaviors.Attack);
			this.currentCooldownMove = this.CoolDownMove;
		}
		else if (this.CanMoveOnEmpire == true && this.CanInvade == false)
		{
			StarSystem newContext = this.FindNewContext();
			Diagnostics.Assert(newContext != null);
			SetFleetAgent(newContext, FleetBehaviors.Attack);
			this.currentCooldownMove = this.CoolDownMove;
		}
		else if (this.CanMoveOnEmpire == true && this.CanInvade == false)
		{
			Diagnostics.LogError("[PirateAgent] Impossible state (this.CanMoveOnEmpire && !this.CanInvade)");
		}
		else if (this.CanMoveOnEmpire == true && this.CanInvade == true)
		{
			// Invading pirates keep their target until it belongs to another empire; unowned or
			// pirate-owned systems trigger a new pick.
			if (this.Context == null || this.Context.Empire == this.Fleet.Empire || this.Context.Empire == null)
			{
				StarSystem newContext = this.FindNewContext();
				Diagnostics.Assert(newContext != null);
				SetFleetAgent(newContext, FleetBehaviors.Invasion);
				this.currentCooldownMove = this.CoolDownMove;
			}
		}
	}

	/// <summary>
	/// Finds the new agent context.
	/// </summary>
	/// <returns></returns>
	StarSystem FindNewContext()
	{
		Diagnostics.Assert(this.Fleet.Empire != null);
		Diagnostics.Assert(this.Fleet.Empire.EmpirePlayerType == Empire.PlayerType.Pirates);
		if (Fleet.Orbit == null)
		{
			return null;
		}
		StarSystem nextStarSystem = Fleet.Orbit;

		StarSystem destinationStarSystem = nextStarSystem;

		// A copy, so filtering does not change the neighbour list held by the AI settings.
		List<StarSystem> neigbours = new List<StarSystem>(nextStarSystem.GetAISettings(Fleet.Empire).Neighbours);

		// On ne retient pas les systemes empires controlés si on ne peut pas y aller

		if (this.CanMoveOnEmpire == false && Fleet.Orbit.Empire == null)
		{
			for (int i = neigbours.Count - 1; i >= 0; i--)
			{
				if (neigbours[i].Empire != null)
					neigbours.RemoveAt(i);
			}
		}

		// With no eligible neighbour the fleet keeps its current system as destination.
		if (neigbours.Count > 0)
		{
			int rand = pirateRandom.Next(neigbours.Count);
			destinationStarSystem = neigbours[rand];
		}
		
		return destinationStarSystem;
	}
	#endregion

}
