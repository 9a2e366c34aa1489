/*
 * Defines the XML-serializable base for battle card actions. Start stores the fleets and the card
 * and plays a GUI sound. Subclasses then resolve their target fleet from SourceIndex and Target
 * through the TryResolveTarget overloads.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;

[XmlRoot("BattleAction")]
[XmlType("BattleAction")]
[Serializable]
public abstract class BattleAction : ICloneable
{
	/// <summary>
	/// Me and Self are aliases of Source, and Them is an alias of Other, so XML may use any of
	/// these names.
	/// </summary>
	public enum TargetMode
	{
		Source,
		Me = Source,
		Self = Source,
		Other,
		Them = Other,
	}

	[XmlAttribute] public TargetMode Target { get; set; }
	[XmlIgnore] public int SourceIndex { get; set; }
	[XmlIgnore] public BattleCard BattleCard { get; private set; }
	[XmlIgnore] public BattleFleet[] BattleFleets { get; private set; }
	[XmlIgnore] public BattleSimulation_Fleet[] SimulationFleets { get; set; }
	[XmlIgnore] public bool ImmediateMode { get; protected set; }

	protected BattleAction()
	{
	}

	public virtual void Execute()
	{
	}

	public virtual void Start(BattleFleet[] battleFleets, BattleCard battleCard, BattlePhase battlePhase)
	{
		Diagnostics.Assert(null != battleCard);

		ISoundService sound = _Services.GetService<ISoundService>();
		sound.Play2DSound("BattleScenes/Environment/GUI/GUI_UserAction_01");

		BattleFleets = battleFleets;
		BattleCard = battleCard;
	}

	public virtual void Stop(BattlePhase battlePhase)
	{
	}

	public object Clone()
	{
		// MemberwiseClone is shallow, so clones share every reference-type member with the
		// template.
		return MemberwiseClone();
	}

	protected bool TryResolveTarget(out BattleFleet battleFleet)
	{
		battleFleet = null;
		if (null == BattleFleets)
		{
			return false;
		}
		int index = SourceIndex;
		if (TargetMode.Source != Target)
		{
			// XOR with 1 swaps the two sides, so Other from source 0 targets fleet 1 and from
			// source 1 targets fleet 0.
			index = index ^ (0x1);
		}
		Diagnostics.Assert(null != BattleFleets[index]);
		battleFleet = BattleFleets[index];
		return true;
	}

	protected bool TryResolveTarget(out BattleSimulation_Fleet simulationFleet)
	{
		Diagnostics.Assert(null != BattleFleets || null != SimulationFleets);
		int index = SourceIndex;
		if (TargetMode.Source != Target)
		{
			index = index ^ (0x1);
		}
		// This overload prefers BattleFleets, while the Fleet[] overload below prefers
		// SimulationFleets when both are set.
		if (null != BattleFleets)
		{
			Diagnostics.Assert(null != BattleFleets[index]);
			Diagnostics.Assert(null != BattleFleets[index].BattleSimulationFleet);
			simulationFleet = BattleFleets[index].BattleSimulationFleet;
		}
		else
		{
			Diagnostics.Assert(null != SimulationFleets[index]);
			simulationFleet = SimulationFleets[index];
		}
		return true;
	}

	protected bool TryResolveTarget(out Fleet[] fleets)
	{
		Diagnostics.Assert(null != BattleFleets || null != SimulationFleets);
		int index = SourceIndex;
		if (TargetMode.Source != Target)
		{
			index = index ^ (0x1);
		}
		if (null != SimulationFleets)
		{
			Diagnostics.Assert(null != SimulationFleets[index]);
			fleets = SimulationFleets[index].Fleets;
		}
		else
		{
			Diagnostics.Assert(null != BattleFleets[index]);
			Diagnostics.Assert(null != BattleFleets[index].BattleSimulationFleet);
			fleets = BattleFleets[index].BattleSimulationFleet.Fleets;
		}
		return true;
	}
}
