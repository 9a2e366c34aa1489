using UnityEngine;

/// <summary>
/// A planet of a star system. It is colonized by population, may hold a resource deposit and moons,
/// and remembers, one bit per empire, which empires have the technology to settle it.
/// </summary>
public class Planet : SimulationObjectWrapper
{
	#region Fields

	/// <summary>
	/// One bit per empire that may settle the planet. A field, so that its bits can be set in place.
	/// </summary>
	public BitField PlanetColonizable;

	#endregion

	#region Constructors

	public Planet(int index, StarSystem starSystem)
	{
		this.Index = index;
		this.StarSystem = starSystem;
	}

	#endregion

	#region Properties

	public int Index { get; private set; }

	public StarSystem StarSystem { get; private set; }

	public string Name { get; set; }

	public int Orbit { get; set; }

	public Moon[] Moons { get; set; }

	public Resource Resource { get; set; }

	public bool IsColonized { get; set; }

	/// <summary>
	/// The exploitation of the planet's infrastructure, empty when there is none.
	/// </summary>
	public string ExploitationType { get; set; }

	#endregion

	#region Methods

	/// <summary>
	/// Settles the planet and puts the population on it.
	/// </summary>
	/// <returns>The population that did not fit on the planet.</returns>
	public int Colonize(int population)
	{
		if (!this.IsColonized)
		{
			this.IsColonized = true;
			IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
			SimulationObjectDescriptor colonizedDescriptor;
			if (descriptorDatatable != null && descriptorDatatable.TryGetValue("PlanetStatusColonized", out colonizedDescriptor))
			{
				this.SimulationObject.AddDescriptor(colonizedDescriptor);
			}

			this.SimulationObject.SetPropertyBaseValue(SimulationObjectProperties.Population, 0f);
			this.RefreshProperties(false);
		}

		return this.AddPopulation(population);
	}

	/// <returns>The population that did not fit under the planet's maximum population.</returns>
	public int AddPopulation(int population)
	{
		if (population <= 0)
		{
			return 0;
		}

		int current = Mathf.RoundToInt(this.GetPropertyValue(SimulationObjectProperties.Population));
		int maximum = Mathf.RoundToInt(this.GetPropertyValue(SimulationObjectProperties.MaxPopulation));
		int added = Mathf.Clamp(maximum - current, 0, population);
		this.SetPropertyBaseValue(SimulationObjectProperties.Population, (float)(current + added));
		this.RefreshProperties(false);
		return population - added;
	}

	/// <summary>
	/// A colonized planet keeps at least one population.
	/// </summary>
	/// <returns>The population that is still to be removed elsewhere.</returns>
	public int RemovePopulation(int population)
	{
		if (population <= 0)
		{
			return 0;
		}

		int current = Mathf.RoundToInt(this.GetPropertyValue(SimulationObjectProperties.Population));
		int removed = Mathf.Clamp(current - 1, 0, population);
		this.SetPropertyBaseValue(SimulationObjectProperties.Population, (float)(current - removed));
		this.RefreshProperties(false);
		return population - removed;
	}

	/// <summary>
	/// Failure reasons are ';'-terminated tags: "colonized;", "!otherEmpireOwner;",
	/// "!technoRequirement;" and, when the influence is checked, "!otherEmpireInfluence;".
	/// </summary>
	public bool IsPlanetColonizable(Empire empire, out string failureReasons, bool checkInfluence = true)
	{
		Diagnostics.Assert(empire != null);
		failureReasons = string.Empty;
		if (this.IsColonized)
		{
			failureReasons += "colonized;";
		}

		if (this.StarSystem.Empire != null && this.StarSystem.Empire != empire)
		{
			failureReasons += "!otherEmpireOwner;";
		}

		if (!this.PlanetColonizable.AnyOn((BitField.Flag)empire.Bit))
		{
			failureReasons += "!technoRequirement;";
		}

		if (checkInfluence && this.StarSystem.Empire == null && this.StarSystem.HighestInfluentEmpire != null && this.StarSystem.HighestInfluentEmpire != empire)
		{
			failureReasons += "!otherEmpireInfluence;";
		}

		return failureReasons.Length == 0;
	}

	/// <summary>
	/// What the star label shows: whether the empire could settle this planet, its colonization
	/// status aside.
	/// </summary>
	public bool IsPlanetColonizableStarLabel(Empire empire)
	{
		string failureReasons;
		if (this.IsPlanetColonizable(empire, out failureReasons, true))
		{
			return true;
		}

		return failureReasons == "colonized;";
	}

	/// <summary>
	/// The value of the property, computed again first when refresh is set (while the population
	/// is being moved, for instance).
	/// </summary>
	public float GetPropertyValue(StaticString propertyName, bool refresh)
	{
		if (refresh)
		{
			this.RefreshProperties(true);
		}

		return this.GetPropertyValue(propertyName);
	}

	public void SetPlanetColonizable(Empire empire)
	{
		this.PlanetColonizable.SetOn((BitField.Flag)empire.Bit);
	}

	public override string ToString()
	{
		return this.Name + " (" + this.StarSystem.Index + "," + this.Index + ")";
	}

	#endregion
}
