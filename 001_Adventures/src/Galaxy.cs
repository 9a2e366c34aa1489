using System;
using System.ComponentModel;
using UnityEngine;

/// <summary>
/// The map of a game: its star systems, their links, regions and constellations, and the empires
/// that share it. It relays the galaxy-wide events (invasions, blockades, encounters, battle
/// reports, diplomacy and ownership changes) to whoever listens.
/// </summary>
public class Galaxy : IDisposable
{
	#region Fields

	/// <summary>
	/// A field, not a property, so that Bounds.SetMinMax changes the galaxy's own value.
	/// </summary>
	public Bounds Bounds;

	#endregion

	#region Delegates

	public delegate void EncounterResolvedEventHandler(object sender, BattleReport report);

	public delegate void EncounterRegisteredEventHandler(Empire attacker, Empire defender, StarSystem orbit);

	public delegate void StarSystemEventHandler(StarSystem starSystem, Empire invader);

	public delegate void InvasionStartedEventHandler(Empire currentOwner, Empire invader, StarSystem starSystem);

	public delegate void InvasionEndedEventHandler(Empire oldOwner, Empire newOwner, StarSystem starSystem);

	public delegate void InvasionAbortedEventHandler(Empire currentOwner, StarSystem starSystem);

	public delegate void DiplomaticStatusChangeEventHandler(object sender, Empire empire, Empire otherEmpire, DiplomaticStatusDatatableElement oldStatus, DiplomaticStatusDatatableElement newStatus);

	public delegate void StarSystemOwnerChangeEventHandler(object sender, CollectionChangeAction action, StarSystem system);

	#endregion

	#region Events

	public event EncounterResolvedEventHandler BattleReportReceived;

	public event EncounterRegisteredEventHandler EncounterRegistered;

	public event StarSystemEventHandler BlocusStarted;

	public event StarSystemEventHandler BlocusEnded;

	public event StarSystemEventHandler GuardRefreshed;

	public event InvasionStartedEventHandler InvasionStarted;

	public event InvasionEndedEventHandler InvasionEnded;

	public event InvasionAbortedEventHandler InvasionAborted;

	public event DiplomaticStatusChangeEventHandler DiplomaticStatusChanged;

	public event StarSystemOwnerChangeEventHandler StarSystemOwnerChanged;

	#endregion

	#region Properties

	public uint Seed { get; set; }

	public Vector3 Size { get; set; }

	public Vector3 Scale { get; set; }

	public Empire[] Empires { get; set; }

	public StarSystem[] StarSystems { get; set; }

	public int[] HomeSystems { get; set; }

	public Constellation[] Constellations { get; set; }

	public Region[] Regions { get; set; }

	public WarpLink[] Warps { get; set; }

	public WormholeLink[] Wormholes { get; set; }

	/// <summary>
	/// The prefab of the galaxy view, loaded once by the view.
	/// </summary>
	public GameObject Layout { get; set; }

	/// <summary>
	/// Share of the star systems that no empire owns, as computed by ComputeOverallNeutralPercent.
	/// </summary>
	public float OverallNeutralPercent { get; private set; }

	/// <summary>
	/// Share of the star systems that some empire owns, as computed by ComputeOverallNeutralPercent.
	/// </summary>
	public float ColonizationPercent { get; private set; }

	#endregion

	#region Methods

	public void ComputeOverallNeutralPercent()
	{
		// With no star systems the galaxy counts as fully neutral, 1 and 0, so there is no
		// division by zero.
		if (this.StarSystems == null || this.StarSystems.Length == 0)
		{
			this.OverallNeutralPercent = 1f;
			this.ColonizationPercent = 0f;
			return;
		}

		int neutralCount = 0;
		for (int index = 0; index < this.StarSystems.Length; index++)
		{
			if (this.StarSystems[index].Empire == null)
			{
				neutralCount++;
			}
		}

		// For example, 12 neutral systems out of 40 give 0.3 neutral and 0.7 colonized. The two
		// shares always add up to 1.
		this.OverallNeutralPercent = (float)neutralCount / (float)this.StarSystems.Length;
		this.ColonizationPercent = 1f - this.OverallNeutralPercent;
	}

	/// <summary>
	/// An owned system is under its owner's influence; a neutral one is under the influence of the
	/// warp-linked owned system with the most influence, if any.
	/// </summary>
	public void UpdateStarSystemInfluence()
	{
		// StarSystems and Warps must be set. Dispose nulls them, so this must not run after
		// Dispose.
		for (int index = 0; index < this.StarSystems.Length; index++)
		{
			StarSystem starSystem = this.StarSystems[index];
			if (starSystem.Empire != null)
			{
				starSystem.HighestInfluentEmpire = starSystem.Empire;
				starSystem.HighestInfluentStarSystem = starSystem;
				continue;
			}

			StarSystem highest = null;
			float highestInfluence = 0f;
			// Every warp is scanned for every neutral system, so the cost grows with systems times
			// warps.
			for (int warpIndex = 0; warpIndex < this.Warps.Length; warpIndex++)
			{
				WarpLink warp = this.Warps[warpIndex];
				if (warp == null)
				{
					continue;
				}

				StarSystem neighbour = null;
				// A warp that does not touch this system leaves neighbour null and is skipped.
				if (warp.StarSystems[0] == starSystem)
				{
					neighbour = warp.StarSystems[1];
				}
				else if (warp.StarSystems[1] == starSystem)
				{
					neighbour = warp.StarSystems[0];
				}

				// A neutral neighbour never passes on influence. A neutral system with no owned
				// neighbour ends with both fields null.
				if (neighbour == null || neighbour.Empire == null)
				{
					continue;
				}

				float influence = neighbour.GetPropertyValue(SimulationObjectProperties.Influence);
				// The first owned neighbour is taken whatever its influence, even zero or below.
				// Later ones replace it only when strictly higher, so on a tie the earlier warp
				// wins.
				if (highest == null || influence > highestInfluence)
				{
					highest = neighbour;
					highestInfluence = influence;
				}
			}

			starSystem.HighestInfluentStarSystem = highest;
			starSystem.HighestInfluentEmpire = (highest != null) ? highest.Empire : null;
		}
	}

	public void Dispose()
	{
		// Null entries are skipped when disposing.
		if (this.StarSystems != null)
		{
			for (int index = 0; index < this.StarSystems.Length; index++)
			{
				if (this.StarSystems[index] != null)
				{
					this.StarSystems[index].Dispose();
				}
			}
		}

		this.StarSystems = null;
		this.Empires = null;
		this.Warps = null;
		this.Wormholes = null;
		this.Regions = null;
		this.Constellations = null;
		this.Layout = null;
		// Clearing the events drops the references to every subscriber, so none is raised after
		// Dispose.
		this.BattleReportReceived = null;
		this.EncounterRegistered = null;
		this.BlocusStarted = null;
		this.BlocusEnded = null;
		this.GuardRefreshed = null;
		this.InvasionStarted = null;
		this.InvasionEnded = null;
		this.InvasionAborted = null;
		this.DiplomaticStatusChanged = null;
		this.StarSystemOwnerChanged = null;
	}

	/// <summary>
	/// Each On method raises its event only when it has subscribers; with none it does nothing.
	/// </summary>
	public void OnBattleReportReceived(object sender, BattleReport report)
	{
		if (this.BattleReportReceived != null)
		{
			this.BattleReportReceived(sender, report);
		}
	}

	public void OnEncounterRegistered(Empire attacker, Empire defender, StarSystem orbit)
	{
		if (this.EncounterRegistered != null)
		{
			this.EncounterRegistered(attacker, defender, orbit);
		}
	}

	public void OnBlocusStarted(StarSystem starSystem, Empire invader)
	{
		if (this.BlocusStarted != null)
		{
			this.BlocusStarted(starSystem, invader);
		}
	}

	public void OnBlocusEnded(StarSystem starSystem, Empire invader)
	{
		if (this.BlocusEnded != null)
		{
			this.BlocusEnded(starSystem, invader);
		}
	}

	public void OnGuardRefreshed(StarSystem starSystem, Empire invader)
	{
		if (this.GuardRefreshed != null)
		{
			this.GuardRefreshed(starSystem, invader);
		}
	}

	public void OnInvasionStarted(Empire currentOwner, Empire invader, StarSystem starSystem)
	{
		if (this.InvasionStarted != null)
		{
			this.InvasionStarted(currentOwner, invader, starSystem);
		}
	}

	public void OnInvasionEnded(Empire oldOwner, Empire newOwner, StarSystem starSystem)
	{
		if (this.InvasionEnded != null)
		{
			this.InvasionEnded(oldOwner, newOwner, starSystem);
		}
	}

	public void OnInvasionAborted(Empire currentOwner, StarSystem starSystem)
	{
		if (this.InvasionAborted != null)
		{
			this.InvasionAborted(currentOwner, starSystem);
		}
	}

	public void OnDiplomaticStatusChanged(Empire empire, Empire otherEmpire, DiplomaticStatusDatatableElement oldStatus, DiplomaticStatusDatatableElement newStatus)
	{
		if (this.DiplomaticStatusChanged != null)
		{
			// Here the sender is the galaxy itself.
			this.DiplomaticStatusChanged(this, empire, otherEmpire, oldStatus, newStatus);
		}
	}

	public void OnStarSystemsOwnerChanged(Empire empire, StarSystem starSystem, CollectionChangeAction action)
	{
		if (this.StarSystemOwnerChanged != null)
		{
			// Unlike DiplomaticStatusChanged, the sender here is the empire. The action comes
			// before the star system, in the opposite order to this method's parameters.
			this.StarSystemOwnerChanged(empire, action, starSystem);
		}
	}

	#endregion
}
