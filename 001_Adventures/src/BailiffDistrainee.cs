/*
 * Sells an empire's star system improvements and scraps its ships, recording each sale in a
 * bailiff resume, until money net plus bank account reaches the treasury's stop limit or nothing
 * is left to sell. Execute first gathers orbiting fleets, hangar ships and star systems into
 * instance lists, then alternates a batch of building sales with a batch of ship scraps. Each
 * batch pulls the next system's improvements or the next fleet's ships on demand, so the lists are
 * shared state consumed across calls. Execute clears all of them before returning.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Xml;


public class BailiffDistrainee : IDatatableElement
{
	/// <summary>
	/// Defaults sell up to three buildings and three ships per batch and sort systems by Industry.
	/// A ship is eligible only while its CurrentXP is below 1.0.
	/// </summary>
	public BailiffDistrainee ()
	{
		BuildingBatchLimit = 3;
		BuildingScoreLimit = 0.0f;
		BuildingSortingAscendant = false;
		BuildingSortingProperty = SimulationObjectProperties.Industry;
		
		ShipBatchLimit = 3;
		ShipXPMaxLimit = 1.0f;
	}
	

	[XmlIgnore]
	public StaticString				Name					{ get; set; }
	public int						Index					{ get; set; }
	

	#region Xml column

	[XmlAttribute]
	public bool						BuildingSortingAscendant { get; set; }

	[XmlAttribute]
	public StaticString				BuildingSortingProperty { get; set; }
	

	[XmlAttribute]
	public float					BuildingScoreLimit		{ get; set; }

	[XmlAttribute]
	public int						BuildingBatchLimit		{ get; set; }

	public AIParametersDatatableElement BuildingParameters	{ get; set; }

	[XmlAttribute]
	public float					ShipXPMaxLimit			{ get; set; }

	[XmlAttribute]
	public int						ShipBatchLimit			{ get; set; }

	/// <summary>
	/// Bridges the XML "Name" attribute to the StaticString Name, which is itself ignored by the
	/// serializer.
	/// </summary>
	[XmlAttribute("Name")]
	public string					XmlSerializableName		{ get { return (string)this.Name; }
															set { this.Name = (StaticString)value;}}
	#endregion

	private IConstructibleElementDatatable constructibleElementDatatable;
	private SimulationObjectProperty moneyNetProperty;
	/// <summary>
	/// Improvements of the system being sold, paired with their upkeep and consumed from index 0.
	/// </summary>
	private List<KeyValuePair<ConstructibleElement, float>> currentSystemImprovements = new List<KeyValuePair<ConstructibleElement, float>>();
	private List<StarSystem> gatheredSystems = new List<StarSystem>();
	private List<Fleet> fleets = new List<Fleet>();
	/// <summary>
	/// Ships paired with their design cost, sorted so the cheapest is scrapped first.
	/// </summary>
	private List<KeyValuePair<Ship, float>> gatheredShips = new List<KeyValuePair<Ship, float>>();
	private DepartmentOfTheTreasury.BailiffResume currentBailiffResume;
	private StarSystem currentSystem;

	
	/// <summary>
	/// Returns false when the money limit was reached and selling stopped early. Returns true when
	/// input is null or every gathered source ran dry.
	/// </summary>
	public bool Execute(Empire empire, DepartmentOfTheTreasury.BailiffResume bailiffResume)
	{
		if (empire == null || bailiffResume == null)
			return true;

		currentBailiffResume = bailiffResume;


		// The datatable is fetched once and reused. The MoneyNet property is re-read on each call
		// because the empire can differ.
		if (this.constructibleElementDatatable == null)
			this.constructibleElementDatatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();
		this.moneyNetProperty = empire.SimulationObject.GetProperty(SimulationObjectProperties.MoneyNet);

		//Gathering
		this.GatheringFleet(empire);
		// Hangar ships are gathered up front. Fleet ships are only pulled in once these are
		// exhausted.
		this.GatheringHangarShips(empire);
		this.GatheringStarSystems(empire);

		bool loopStatus = true;
		// Each pass sells up to BuildingBatchLimit buildings, then up to ShipBatchLimit ships, so
		// buildings and ships are interleaved. The loop ends once both components report no more
		// work and the lists are empty.
		while(loopStatus && (this.gatheredShips.Count > 0 || this.gatheredSystems.Count > 0 || this.fleets.Count > 0 || this.currentSystemImprovements.Count > 0))
		{
			loopStatus = this.BuildingComponent(empire);
			if (loopStatus)
				loopStatus = this.ShipComponent(empire);			
		}

		// Reset so that no system, ship or property reference survives into the next call.
		this.currentSystem = null;
		this.fleets.Clear();
		this.currentSystemImprovements.Clear();
		this.gatheredShips.Clear();
		this.gatheredSystems.Clear();
		this.moneyNetProperty = null;

		currentBailiffResume = null;

		return loopStatus;
	}

	void GatheringStarSystems(Empire empire)
	{
		this.gatheredSystems.AddRange(empire.DepartmentOfTheInterior.StarSystems);

		// Sorts descending by the sorting property, then ascending by Index on ties. For example,
		// Industry values 5, 9 and 9 order as the two 9s first, by Index, then 5.
		this.gatheredSystems.Sort(delegate(StarSystem left, StarSystem right) {

			int result = (left.GetPropertyValue(this.BuildingSortingProperty).CompareTo(right.GetPropertyValue(this.BuildingSortingProperty)));
			if (result == 0)
				return left.Index.CompareTo(right.Index);
			else
				return ((int)(-1.0f * result));
		});
	}

	void GatheringFleet(Empire empire)
	{
		for (int i = 0; i < empire.DepartmentOfDefense.Fleets.Count; i++)
		{
			//Not valid
			if (empire.DepartmentOfDefense.Fleets[i] == null)
				continue;
			if (empire.DepartmentOfDefense.Fleets[i].Orbit == null)
				continue;

			this.fleets.Add(empire.DepartmentOfDefense.Fleets[i]);
		}
		this.fleets.Sort(delegate(Fleet left, Fleet right)  {
			return left.Index.CompareTo(right.Index);
		});

	}

	/// <summary>
	/// Takes fleets one at a time from the front until at least one eligible ship is found, or the
	/// fleets run out.
	/// </summary>
	void GatheringFleetShips(Empire empire)
	{
		while(this.gatheredShips.Count == 0 && this.fleets.Count > 0)
		{
			Fleet usedFleet = this.fleets[0];
			this.fleets.RemoveAt(0);


			this.AddShips(empire, usedFleet.Ships);
		};
		this.gatheredShips.Sort(delegate(KeyValuePair<Ship, float> left, KeyValuePair<Ship, float> right) {
			if (left.Value == right.Value)
				return left.Key.Index.CompareTo(right.Key.Index);
			else
				return ((int)(left.Value.CompareTo(right.Value)));
		});
	}

	void GatheringHangarShips(Empire empire)
	{
		List<StarSystem> starSystems = new List<StarSystem>(empire.DepartmentOfTheInterior.StarSystems);
		starSystems.Sort(delegate(StarSystem left, StarSystem right) {
			return left.Index.CompareTo(right.Index);
		});

		for (int i = 0; i < starSystems.Count; i++)
			this.AddShips(empire, empire.DepartmentOfDefense.GetHangarByStarSystem(starSystems[i]));

		this.gatheredShips.Sort(delegate(KeyValuePair<Ship, float> left, KeyValuePair<Ship, float> right) {
			if (left.Value == right.Value)
				return left.Key.Index.CompareTo(right.Key.Index);
			else
				return ((int)(left.Value.CompareTo(right.Value)));
		});
	}

	void AddShips(Empire empire, Ship[] ships)
	{
		if (ships == null)
			return;

		for (int i = 0; i < ships.Length; i++)
		{
			if (ships[i] == null)
				continue;

			float currentShipXP = ships[i].GetPropertyValue(SimulationObjectProperties.CurrentXP);
			// A negative ShipXPMaxLimit disables the XP filter.
			if (this.ShipXPMaxLimit < 0.0f || currentShipXP < this.ShipXPMaxLimit)
			{
				float shipCost = ships[i].ShipDesign.GetCost(empire);

				this.gatheredShips.Add(new KeyValuePair<Ship, float>(ships[i], shipCost));
			}
		}
	}

	void GatheringStarSystemImprovements(Empire empire)
	{
		if (this.gatheredSystems.Count == 0)
			return;

		// Pops the highest-ranked remaining system and makes it the current one.
		this.currentSystem = this.gatheredSystems[0];
		this.gatheredSystems.RemoveAt(0);

		for (int i = 0; i < this.currentSystem.Improvements.Count; i++)
		{
			ConstructibleElement constructibleElement = this.constructibleElementDatatable.GetValue(this.currentSystem.Improvements[i].Name);
			if (constructibleElement == null)
				continue;

			float score = 0.0f;
			// The score is a weighted sum of the element's AI parameters. For example, weights 2
			// and 0.5 on values 1 and 4 give 2 + 2 = 4.
			for (int j = 0; j < constructibleElement.AIParameters.AIParameters.Count; j++)
				score += (this.BuildingParameters.GetAIParameter(constructibleElement.AIParameters.AIParameters[j].Name) * constructibleElement.AIParameters.AIParameters[j].Value);
				
			if (score > this.BuildingScoreLimit)
			{
				float upkeep = this.currentSystem.Improvements[i].GetPropertyValue(SimulationObjectProperties.Upkeep, 0.0f);
				// Only improvements that cost money, meaning negative upkeep, are candidates for
				// sale.
				if (upkeep < 0.0f)
					this.currentSystemImprovements.Add(new KeyValuePair<ConstructibleElement, float>(constructibleElement, upkeep));
			}
		}

		// Sorts descending by upkeep, so -2 comes before -5. Ties are broken by element name.
		this.currentSystemImprovements.Sort(delegate(KeyValuePair<ConstructibleElement, float> left, KeyValuePair<ConstructibleElement, float> right) {
			if (left.Value == right.Value)
				return left.Key.Name.CompareTo(right.Key.Name);
			else
				return ((int)((-1.0f) * left.Value.CompareTo(right.Value)));
		});
	}

	bool BuildingComponent(Empire empire)
	{
		if (this.gatheredSystems.Count == 0 && this.currentSystemImprovements.Count == 0)
			return true;

		for (int i = 0; i < this.BuildingBatchLimit; i++)
		{
			// Systems without a qualifying improvement are skipped until one yields candidates. If
			// none do, the building work is finished.
			while (this.currentSystemImprovements.Count == 0)
			{
				if (this.gatheredSystems.Count == 0)
					return true;
				else
					this.GatheringStarSystemImprovements(empire);
			}

			this.currentBailiffResume.AddSoldBuilding(this.currentSystem, this.currentSystemImprovements[0].Key._GuiDatatableElement.Title);
			this.currentSystem.RemoveImprovement(this.currentSystemImprovements[0].Key.Name);
			this.currentSystemImprovements.RemoveAt(0);

			// Properties are refreshed again after the simulation check, and then the empire's, so
			// the MoneyNet value tested below includes this sale.
			this.currentSystem.RefreshProperties();
			empire.DepartmentOfTheInterior.CheckStarSystemSimulation(this.currentSystem);
			this.currentSystem.RefreshProperties();
			this.currentSystem.UpdateStarSystemMilitaryStatus();
			empire.RefreshLocalProperties();


			// Stops the whole run as soon as net money plus bank balance reaches the limit, even
			// mid-batch.
			if (this.moneyNetProperty.Value + empire.DepartmentOfTheTreasury.BankAccount >= DepartmentOfTheTreasury.MoneyNetLimitToStop)
				return false;
		}

		return true;
	}

	bool ShipComponent(Empire empire)
	{
		if (this.fleets.Count == 0 && this.gatheredShips.Count == 0)
			return true;

		for (int i = 0; i < this.ShipBatchLimit; i++)
		{
			while(this.gatheredShips.Count == 0)
			{
				if (this.fleets.Count == 0)
					return true;
				else
					this.GatheringFleetShips(empire);
			}


			// The fleet is read before scrapping, so it can still be checked for emptiness
			// afterwards.
			Fleet fleet = this.gatheredShips[0].Key.Fleet;

			this.currentBailiffResume.AddSoldShip(this.gatheredShips[0].Key);
			empire.DepartmentOfDefense.ScrapShip(this.gatheredShips[0].Key);
			this.gatheredShips.RemoveAt(0);


			// A fleet left with only null slots is scrapped too.
			if (fleet != null)
			{
				bool emptyFleet = true;
				for (int j = 0; j < fleet.Ships.Length; j++)
				{
					if (fleet.Ships[j] != null)
					{
						emptyFleet = false;
						break;
					}
				}
				if (emptyFleet)
					empire.DepartmentOfDefense.ScrapFleet(fleet);
			}

			empire.RefreshLocalProperties();


			if (this.moneyNetProperty.Value + empire.DepartmentOfTheTreasury.BankAccount >= DepartmentOfTheTreasury.MoneyNetLimitToStop)
				return false;
		}

		return true;
	}
}
