using System.Collections;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// Drives the pirate fleets: each fleet gets a pirate agent, and the steps of the game
/// difficulty's pirate table say, turn after turn, what the agents may do.
/// </summary>
public class PirateScript : AILayer
{
	#region Fields
	private readonly List<PirateAgent> pirateAgents = new List<PirateAgent>();
	private System.Random pirateRandom;
	private PirateStep currentStep;
	#endregion

	#region Constructors
	public PirateScript(AI_Pirate parent) : base(parent)
	{
	}
	#endregion

	#region Properties
	/// <summary>
	/// Seeded from the galaxy and the empire, so that a game replays the same pirate moves.
	/// </summary>
	private System.Random PirateRandom
	{
		get
		{
			if (this.pirateRandom == null)
			{
				this.pirateRandom = new System.Random((int)this.Empire.Galaxy.Seed + this.Empire.Index);
			}

			return this.pirateRandom;
		}
	}
	#endregion

	#region Methods
	public override IEnumerator Process()
	{
		this.RefreshAgents();
		this.RefreshStep();
		for (int index = 0; index < this.pirateAgents.Count; index++)
		{
			this.pirateAgents[index].Process();
		}

		yield return null;
	}

	public override IEnumerator Tick()
	{
		for (int index = 0; index < this.pirateAgents.Count; index++)
		{
			if (this.pirateAgents[index].Fleet.Orbit != null)
			{
				this.pirateAgents[index].Tick();
			}
		}

		yield return null;
	}

	/// <summary>
	/// Reads the whole PirateScript element.
	/// </summary>
	public override void ReadXml(XmlReader reader)
	{
		this.ReadXmlAttributes(reader);
		if (reader.IsEmptyElement)
		{
			reader.Skip();
			return;
		}

		reader.ReadStartElement();
		reader.MoveToContent();
		while (reader.NodeType == XmlNodeType.Element)
		{
			Fleet fleet = (reader.Name == "PirateAgent") ? this.FindFleet(reader.GetAttribute("Fleet")) : null;
			if (fleet != null)
			{
				PirateAgent pirateAgent = new PirateAgent(fleet, this.PirateRandom);
				pirateAgent.ReadXml(reader);
				this.pirateAgents.Add(pirateAgent);
			}
			else
			{
				reader.Skip();
			}

			reader.MoveToContent();
		}

		reader.ReadEndElement();
	}

	public override void WriteXml(XmlWriter writer)
	{
		writer.WriteAttributeString("Enable", this.Enable.ToString());
		for (int index = 0; index < this.pirateAgents.Count; index++)
		{
			writer.WriteStartElement("PirateAgent");
			writer.WriteAttributeString("Fleet", this.pirateAgents[index].Fleet.Index.ToString());
			this.pirateAgents[index].WriteXml(writer);
			writer.WriteEndElement();
		}
	}

	private Fleet FindFleet(string fleetIndex)
	{
		int index;
		if (!int.TryParse(fleetIndex, out index))
		{
			return null;
		}

		foreach (Fleet fleet in this.Empire.DepartmentOfDefense.Fleets)
		{
			if (fleet.Index == index)
			{
				return fleet;
			}
		}

		return null;
	}

	/// <summary>
	/// Drops the agents of fleets that are gone and gives an agent to each new fleet.
	/// </summary>
	private void RefreshAgents()
	{
		ICollection<Fleet> fleets = this.Empire.DepartmentOfDefense.Fleets;
		this.pirateAgents.RemoveAll(pirateAgent => !fleets.Contains(pirateAgent.Fleet));
		foreach (Fleet fleet in fleets)
		{
			if (this.pirateAgents.Exists(pirateAgent => pirateAgent.Fleet == fleet))
			{
				continue;
			}

			PirateAgent newAgent = new PirateAgent(fleet, this.PirateRandom);
			newAgent.Context = fleet.Orbit;
			this.ApplyStep(newAgent);
			this.pirateAgents.Add(newAgent);
		}
	}

	/// <summary>
	/// The current step is the last one whose turn has come; when it changes, every agent takes
	/// it and picks its behaviour again.
	/// </summary>
	private void RefreshStep()
	{
		IDatatable<PirateDifficulty> datatable = _Datatables.GetDatatable<IDatatable<PirateDifficulty>>();
		IGameService gameService = _Services.GetService<IGameService>();
		if (datatable == null || gameService == null)
		{
			return;
		}

		PirateDifficulty pirateDifficulty = datatable.GetValue(gameService.GameInfo.GameSettings.PiratesDifficulty);
		if (pirateDifficulty == null)
		{
			Diagnostics.LogWarning("[PirateScript] RefreshStep: no pirate difficulty named '" + gameService.GameInfo.GameSettings.PiratesDifficulty + "'.");
			return;
		}

		PirateStep step = null;
		for (int index = 0; index < pirateDifficulty.PirateSteps.Count; index++)
		{
			PirateStep pirateStep = pirateDifficulty.PirateSteps[index];
			if (pirateStep.Turn <= gameService.GameInfo.Turn && (step == null || pirateStep.Turn >= step.Turn))
			{
				step = pirateStep;
			}
		}

		if (step == null || step == this.currentStep)
		{
			return;
		}

		this.currentStep = step;
		for (int index = 0; index < this.pirateAgents.Count; index++)
		{
			this.ApplyStep(this.pirateAgents[index]);
		}
	}

	private void ApplyStep(PirateAgent pirateAgent)
	{
		if (this.currentStep == null)
		{
			return;
		}

		pirateAgent.CanMoveOnEmpire = this.currentStep.CanMoveOnEmpire;
		pirateAgent.CanInvade = this.currentStep.CanInvade;
		pirateAgent.CoolDownMove = this.currentStep.CoolDownMove;
		pirateAgent.ResetBehavior();
	}
	#endregion
}
