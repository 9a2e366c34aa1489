/*
 * Regular empire AI: its constructor builds the ministers and the battle layer and registers them
 * in the base layers list in a fixed order with descending priorities. With the expansion pack it
 * also adds an Amas layer and uses the expansion-pack diplomacy and military ministers.
 * RefreshAISettings is a coroutine that refreshes this empire's settings for every star system. It
 * also rebuilds a shared list of systems that border this empire's systems but are not owned by
 * it, which is published to other layers through AIContext.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

public class AI_Master : AI
{
	public new class Message
	{
		// Expand
		public static StaticString ExpandShipNeedAlert = new StaticString("ExpandShipNeed_Alert");

		// Exploration
		public static StaticString ExplorationShipNeedAlert = new StaticString("ExplorationShipNeed_Alert");

		// Military
		public static StaticString MilitaryShipNeedAlert = new StaticString("MilitaryShipNeed_Alert");
		public static StaticString MilitaryCPNeedAlert = new StaticString("MilitaryCPNeed_Alert");

		public static StaticString CommandoNeedAlert = new StaticString("CommandoNeed_Alert");

		// Science - Technology needed
		public static StaticString ExplorationTechnoNeedAlert = new StaticString("ExplorationTechnoNeed_Alert");
		public static StaticString DiplomacyTechnoNeedAlert = new StaticString("DiplomacyTechnoNeed_Alert");
		public static StaticString MilitaryTechnoNeedAlert = new StaticString("MilitaryTechnoNeed_Alert");
		public static StaticString ExpandTechnoNeedAlert = new StaticString("ExpandTechnoNeed_Alert");
		public static StaticString EconomyTechnoNeedAlert = new StaticString("EconomyTechnoNeed_Alert");

		// War
		public static StaticString WarNeedAlert = new StaticString("WarNeedAlert_Alert");
		public static StaticString PrepareWarAlert = new StaticString("PrepareWar_Alert");
		public static StaticString WarAcceptedAlert = new StaticString("WarAccepted_Alert");

		// Lord
		public static StaticString EducationHeroEngage = new StaticString("HeroEngage_Alert");
		public static StaticString EconomyHeroEngage = new StaticString("ValidateHeroEngage_Alert");
		public static StaticString EducationHeroClone = new StaticString("HeroClone_Alert");
		public static StaticString EconomyHeroClone = new StaticString("ValidateHeroClone_Alert");
		public static StaticString EducationHeroHeal = new StaticString("HeroHeal_Alert");
		public static StaticString EconomyHeroHeal = new StaticString("HeroHeal_Alert");
	}

	private List<StarSystem> empireNeighbours = new List<StarSystem>();

	public AI_Master(Empire empire) : base(empire)
	{
		// The same list instance is stored in the context, so clearing and refilling it in
		// RefreshAISettings is what context readers see.
		this.AIContext.Add("EmpireNeighbours", this.empireNeighbours);

		// Initialize trees
		this.EconomyMinister = new EconomyMinister(this);
		this.ExpansionMinister = new ExpansionMinister(this);
		this.ExplorationMinister = new ExplorationMinister(this);
		this.ScienceMinister = new ScienceMinister(this);
		this.EducationMinister = new EducationMinister(this);
		this.AILayer_Battle = new AILayer_Battle(this);

		// Amas exists only with the expansion pack; other code tests it for null before use.
		if (DLC.ExpansionPack.Activated)
		{
			this.Amas = new Amas(this);
			this.DiplomacyMinister = new DiplomacyMinisterWithAmas(this);
			this.MilitaryMinister = new MilitaryMinister_Xp1(this);
		}
		else
		{
			this.DiplomacyMinister = new DiplomacyMinister(this);
			this.MilitaryMinister = new MilitaryMinister(this);
		}

		// Planing execution order
		this.ExpansionMinister.Index = layers.Count;
		this.ExpansionMinister.Priority = 0.9f;

		layers.Add(this.ExpansionMinister);

		this.ExplorationMinister.Index = layers.Count;
		this.ExplorationMinister.Priority = 0.8f;

		layers.Add(this.ExplorationMinister);

		this.MilitaryMinister.Index = layers.Count;
		this.MilitaryMinister.Priority = 0.7f;

		layers.Add(this.MilitaryMinister);

		if (this.Amas != null)
		{
			this.Amas.Index = layers.Count;
			this.Amas.Priority = 0.5f;
			layers.Add(this.Amas);
		}

		this.DiplomacyMinister.Index = layers.Count;
		this.DiplomacyMinister.Priority = 0.4f;

		layers.Add(this.DiplomacyMinister);

		this.EducationMinister.Index = layers.Count;
		this.EducationMinister.Priority = 0.3f;

		layers.Add(this.EducationMinister);

		this.ScienceMinister.Index = layers.Count;
		this.ScienceMinister.Priority = 0.2f;

		layers.Add(this.ScienceMinister);

		this.EconomyMinister.Index = layers.Count;
		this.EconomyMinister.Priority = 0.1f;

		layers.Add(this.EconomyMinister);

		// The battle layer goes last and gets no Index or Priority here.
		layers.Add(this.AILayer_Battle);
	}

	public List<Minister> Ministers
	{
		get
		{
			// Same length and order as layers; any layer that is not a Minister becomes a null
			// entry.
			return this.layers.ConvertAll<Minister>(delegate(AILayer target)	{
				if (target is Minister)
				{
					return target as Minister;
				}
				else
				{
					return null;
				}
			});
		}
	}

	public DiplomacyMinister DiplomacyMinister
	{
		get;
		private set;
	}

	public EconomyMinister EconomyMinister
	{
		get;
		private set;
	}

	public ExpansionMinister ExpansionMinister
	{
		get;
		private set;
	}

	public ExplorationMinister ExplorationMinister
	{
		get;
		private set;
	}

	public MilitaryMinister MilitaryMinister
	{
		get;
		private set;
	}

	public ScienceMinister ScienceMinister
	{
		get;
		private set;
	}

	public EducationMinister EducationMinister
	{
		get;
		private set;
	}

	public Amas Amas
	{
		get;
		private set;
	}

	public AILayer_Battle AILayer_Battle
	{
		get;
		private set;
	}

	public Empire Owner
	{
		get
		{
			return this.Empire;
		}
	}

	public IEnumerator RefreshAISettings()
	{
		// Cleared at the start, so anything reading the list while the coroutine runs sees only
		// the systems handled so far.
		empireNeighbours.Clear();
		StarSystem[] starSystems = this.Empire.Galaxy.StarSystems;
		for (int index = 0; index < starSystems.Length; index++)
		{
			AIStarSystemSettings settings = starSystems[index].GetAISettings(this.Empire);
			// Refresh also updates the Amas connection counters, so each run of this loop changes
			// them.
			settings.Refresh();
			if (starSystems[index].Empire == this.Empire)
			{
				for (int j = 0; j < settings.Neighbours.Count; j++)
				{
					// Includes unowned neighbour systems, whose Empire is null; the Contains check
					// keeps each system once.
					if (settings.Neighbours[j].Empire != this.Empire)
					{
						if (!empireNeighbours.Contains(settings.Neighbours[j]))
						{
							empireNeighbours.Add(settings.Neighbours[j]);
						}
					}
				}
			}

			// Yields after each system, spreading the work over one step per star system.
			yield return null;
		}
	}

	protected override void FillContext()
	{
	}

	protected override void ProcessOrders()
	{
	}

	// This routine is the entry point of the AI
	protected override IEnumerator BeginAIProcess()
	{
		yield return base.BeginAIProcess();
	}
}
