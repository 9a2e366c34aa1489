using System;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// Interface for ministers that manage ships.
/// </summary>
public abstract class MinisterFleets : Minister
{
	protected float actualFleetCp;
	protected float actualFleetPower;
	List<FleetAgent> fleetAgents = new List<FleetAgent>();

	/// <summary>
	/// Initializes a new instance of the <see cref="MinisterFleets"/> class.
	/// </summary>
	/// <param name="parent">The parent.</param>
	public MinisterFleets(AI_Master parent) : base(parent)
	{
		actualFleetCp = 0;
		actualFleetPower = 0;
	}

	/// <summary>
	/// Gets the fleet agents.
	/// </summary>
	/// <value>
	/// The fleet agents.
	/// </value>
	public List<FleetAgent> FleetAgents
	{
		get
		{
			return fleetAgents;
		}
	}

	/// <summary>
	/// Gets the command points urgency.
	/// </summary>
	/// <value>
	/// The command points urgency.
	/// </value>
	public float ShipNeeds
	{
		get;
		protected set;
	}

	/// <summary>
	/// Begins the process.
	/// </summary>
	public override System.Collections.IEnumerator BeginProcess()
	{
		yield return base.BeginProcess();
		ComputeActualFleetCP();
	}

	/// <summary>
	/// Runs the process.
	/// </summary>
	public override System.Collections.IEnumerator Process()
	{
		yield return base.Process();
		int i = 0;
		// i-- then i++ leaves i unchanged after a removal, so the shifted entry is still visited.
		while (i < fleetAgents.Count) {
			if (fleetAgents[i].Fleet == null) {
				fleetAgents.RemoveAt(i);
				i--;
			}
			else
			{
				fleetAgents[i].Process();
			}
			i++;
		}
	}

	/// <summary>
	/// Ticks this instance.
	/// </summary>
	public override System.Collections.IEnumerator Tick()
	{
		yield return base.Tick();
		int i = 0;
		while (i < fleetAgents.Count) {
			if (fleetAgents[i].Fleet == null) {
				fleetAgents.RemoveAt(i);
				i--;
			}
			else
			{
				fleetAgents[i].Tick();
			}
			i++;
		}	
	}

	/// <summary>
	/// Reads from an xml reader.
	/// </summary>
	/// <param name="reader">The reader.</param>
	public override void ReadXml(XmlReader reader)
	{
		base.ReadXml(reader);
		switch (reader.Name)
		{
			case "FleetAgents":
				reader.MoveToContent();
				if (!reader.IsEmptyElement)
				{
					reader.ReadStartElement("FleetAgents");
					reader.MoveToContent();
					// Non-FleetAgent siblings are skipped; an agent that reads back as null is
					// dropped, not added.
					while (reader.NodeType == XmlNodeType.Element && (reader.Name == "FleetAgent" || reader.ReadToNextSibling("FleetAgent")))
					{
						FleetAgent fleetAgent = FleetAgent.ReadFleetAgentXml(reader, this.Empire);
						if (fleetAgent != null)
						{
							fleetAgents.Add(fleetAgent);
						}
						reader.MoveToContent();
					}
					reader.ReadEndElement();
				}
				else
				{
					reader.Skip();
				}
				break;
		}
	}

	/// <summary>
	/// Writes into an xml writer.
	/// </summary>
	/// <param name="writer">The writer.</param>
	public override void WriteXml(XmlWriter writer)
	{
		base.WriteXml(writer);
		writer.WriteStartElement("FleetAgents");
		for (int i = 0; i < fleetAgents.Count; i++)
		{
			// Agents whose fleet is gone are left out of the save.
			if (fleetAgents[i] != null && fleetAgents[i].Fleet != null)
			{
				FleetAgent.WriteFleetAgentXml(writer, fleetAgents[i]);
			}
		}
		writer.WriteEndElement();
	}

	/// <summary>
	/// Computes the actual fleet CP.
	/// </summary>
	protected void ComputeActualFleetCP()
	{
		actualFleetCp = 0;
		actualFleetPower = 0;
		// Backwards iteration lets entries be removed without skipping any; null agents are
		// skipped but kept.
		for (int i = FleetAgents.Count - 1; i >= 0; i--)
		{
			if (FleetAgents[i] == null)
			{
				continue;
			}
			if (FleetAgents[i].Fleet == null)
			{
				FleetAgents.RemoveAt(i);
				continue;
			}
			actualFleetCp += FleetAgents[i].Fleet.GetPropertyValue(SimulationObjectProperties.CommandPoint);
			actualFleetPower += FleetAgents[i].Fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
		}
	}

}
