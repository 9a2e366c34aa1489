using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ApplicationState_LaunchGame : ApplicationState
{
	#region Fields

	private Coroutine coroutine;
	#endregion

	#region Properties

	public static StaticString Name
	{
		get;
		private set;
	}

	protected IGameManagementService GameManagementService
	{
		get;
		private set;
	}

	protected override string RichPresenceStatus
	{
		get
		{
			return "%RichPresenceLaunchingGame";
		}
	}

	protected ISessionManagementService SessionManagementService
	{
		get;
		private set;
	}

	#endregion

	#region Methods

	public ApplicationState_LaunchGame()
		: base(ApplicationState_LaunchGame.Name)
	{ }

	static ApplicationState_LaunchGame()
	{
		ApplicationState_LaunchGame.Name = new StaticString("ApplicationState_LaunchGame");
	}

	public override void Begin(params object[] parameters)
	{
		base.Begin(parameters);

		// NOTE: previously check that things are present, and assumed they have just been serialized...
		this.GameManagementService = _Services.GetService<IGameManagementService>();
		Diagnostics.Assert(null != this.GameManagementService);
		this.SessionManagementService = _Services.GetService<ISessionManagementService>();
		Diagnostics.Assert(null != this.SessionManagementService);
		Diagnostics.Assert(null != this.SessionManagementService.Session);
		Diagnostics.Assert(null != this.SessionManagementService.Session.Players);
		Diagnostics.Assert(null != this.GameManagementService.Game);
		Diagnostics.Assert(null != this.GameManagementService.Game.Galaxy);
		Diagnostics.Assert(null != this.GameManagementService.Game.Galaxy.Empires);

		// Prepare the load routine itself.
		this.coroutine = Coroutine.StartCoroutine(this.RunAsync());
	}

	public override void End(bool abort)
	{
		base.End(abort);

		this.coroutine = null;
	}

	public override void Run()
	{
		// NOTE: coroutine should always be != null
		this.coroutine.Run();

		// If the coroutine has reached its end...
		if (this.coroutine.Finished)
		{
			// Move on to loading the game datas.
			Application.Instance.FSM.PostStateChange(ApplicationState_InGame.Name);
			return;
		}
	}

	private IEnumerator RunAsync()
	{
		#if !BYPASS_SESSION_PRECONDITIONS
		bool ensures = true;
		#endif

		IGuiService guiService = _Services.GetService<IGuiService>();
		Diagnostics.Assert(null != guiService);
		Diagnostics.Assert(ensures == guiService.Ready);
		guiService.Hide(false);

		// Create the empires that are not allocated yet.
		IDatatable<SimulationObjectDescriptor> simulationObjectDescriptorDatatable =
			_Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
		Diagnostics.Assert(null != simulationObjectDescriptorDatatable);
		bool[] alreadyInitialized = new bool[this.SessionManagementService.Session.Players.Count];
		for (int playerIndex = 0; playerIndex < this.SessionManagementService.Session.Players.Count; playerIndex++)
		{
			Player player = this.SessionManagementService.Session.Players[playerIndex];

			// Snapshot-less clients may already have the empire allocated.
			Empire empire = this.GameManagementService.Game.Galaxy.Empires[player.EmpireIndex];
			if (null != empire)
			{
				// Snapshot-less clients are not re-initialized.
				alreadyInitialized[playerIndex] = true;
				continue;
			}

			// Then proceed with the initialization.
			empire = new Empire();
			this.GameManagementService.Game.Galaxy.Empires[player.EmpireIndex] = empire;

			empire.SimulationObject = new SimulationObject("Empire");
			SimulationObjectDescriptor classEmpireDescriptor;
			if (simulationObjectDescriptorDatatable.TryGetValue("ClassEmpire", out classEmpireDescriptor))
			{
				empire.SimulationObject.AddDescriptor(classEmpireDescriptor);
			}
			else
			{
				Diagnostics.LogError("[ApplicationState_LaunchGame] Run: cannot find the empire class descriptor.");
			}

			if (null != player.Faction)
			{
				IDatatable<Trait> traitDatatable = _Datatables.GetDatatable<IDatatable<Trait>>();
				Diagnostics.Assert(null != traitDatatable);
				List<Trait> traits = new List<Trait>();
				
				Trait trait;
				if (null != player.Faction.Affinity && traitDatatable.TryGetValue(player.Faction.Affinity, out trait))
				{
					foreach (string descriptorName in trait.Descriptors)
					{
						SimulationObjectDescriptor traitDescriptor;
						if (simulationObjectDescriptorDatatable.TryGetValue(descriptorName, out traitDescriptor))
						{
							empire.SimulationObject.AddDescriptor(traitDescriptor);
						}
					}
					Affinity affinity = trait as Affinity;
					for (int personalityIndex = 0; personalityIndex < affinity.Personalities.Count; personalityIndex++)
					{
						empire.PersonalityController.AddPersonality(affinity.Personalities[personalityIndex]);
					}
					traits.Add(trait);
					if (null != trait.SubTraits)
					{
						foreach (Trait subTrait in trait.SubTraits)
						{
							traits.Add(subTrait);
						}
					}
				}

				if (null != player.Faction.AffinityMapping && traitDatatable.TryGetValue(player.Faction.AffinityMapping, out trait))
				{
					foreach (string descriptorName in trait.Descriptors)
					{
						SimulationObjectDescriptor traitDescriptor;
						if (simulationObjectDescriptorDatatable.TryGetValue(descriptorName, out traitDescriptor))
						{
							empire.SimulationObject.AddDescriptor(traitDescriptor);
						}
					}
					traits.Add(trait);
					if (null != trait.SubTraits)
					{
						foreach (Trait subTrait in trait.SubTraits)
						{
							traits.Add(subTrait);
						}
					}
				}

				if (null != player.Faction.Traits)
				{
					foreach (string traitName in player.Faction.Traits)
					{
						if (traitDatatable.TryGetValue(traitName, out trait))
						{
							foreach (string descriptorName in trait.Descriptors)
							{
								SimulationObjectDescriptor traitDescriptor;
								if (simulationObjectDescriptorDatatable.TryGetValue(descriptorName, out traitDescriptor))
								{
									empire.SimulationObject.AddDescriptor(traitDescriptor);
								}
							}
							traits.Add(trait);
							if (null != trait.SubTraits)
							{
								foreach (Trait subTrait in trait.SubTraits)
								{
									traits.Add(subTrait);
								}
							}
						}
					}
				}

				player.Traits = traits.ToArray();
			}

			IDatatable<ShipDesign> shipDesigns = _Datatables.GetDatatable<IDatatable<ShipDesign>>();

			// Then every ship design but for the pirates, they don't need ship design for now.
			if (!player.Tags.Contains("Pirate"))
			{
				foreach (ShipDesign shipDesign in shipDesigns.GetValues())
				{
					#region Affinity filtering
					bool compatible = true;
					if (false == string.IsNullOrEmpty(shipDesign.Affinity))
					{
						string affinityShortName = empire.SimulationObject.GetDescriptorShortNameFromType("Affinity");
						compatible = (affinityShortName == shipDesign.Affinity);
					}
					#endregion

					if (compatible)
					{
						// NOTE: the copies get a lower model revision than the original designs.
						ShipDesign copy = new ShipDesign(shipDesign);
						copy.ModelRevision--;

						// First add to the available only if shared (i.e. non-empire specific)...
						if (shipDesign.Shared)
						{
							empire.DepartmentOfDefense.AvailableShipDesigns.Add(copy);
						}
						// Then always to the registry.
						empire.DepartmentOfDefense.RegisteredShipDesigns.Add(copy);
					}
				}
			}

			empire.Galaxy = this.GameManagementService.Game.Galaxy;
			empire.Index = player.EmpireIndex;

			// Set the empire's own bit in its alliance bits.
			empire.AllianceBits.SetOn(empire.Bit);
		}

		// Wait for the next batch of network events.
		yield return null;

		// Then process the trait commands of every newly initialized empire.
		List<Empire> empiresThatCanDiscoverGalaxy = new List<Empire>();
		foreach (Player player in this.SessionManagementService.Session.Players)
		{
			Diagnostics.Assert(0 <= player.EmpireIndex);
			Diagnostics.Assert(this.GameManagementService.Game.Galaxy.Empires.Length > player.EmpireIndex);
			Empire empire = this.GameManagementService.Game.Galaxy.Empires[player.EmpireIndex];

			// Snapshot-less clients are not re-initialized.
			if (false == alreadyInitialized[player.Index])
			{
				// First process common commands.
				foreach (Trait trait in player.Traits)
				{
					if (null == trait.Commands)
					{
						continue;
					}
					foreach (Trait.Command command in trait.Commands)
					{
						Diagnostics.Log("[ApplicationState_LaunchGame] Run: executing trait command '" + command.Name
							+ "' for empire #" + empire.Index + "...", "Command arguments: '"
							+ command.XmlSerializableArguments + "'.");
						
						// Create a fleet with predefined design names.
						if (command.Name.Equals("CreateFleet"))
						{
							if (0 != command.Arguments.Length)
							{
								List<Ship> ships = new List<Ship>();

								// Create the ships.
								foreach (string shipDesignName in command.Arguments)
								{
									ShipDesign shipDesign = empire.DepartmentOfDefense.GetShipDesignByName(shipDesignName);
									if (null != shipDesign)
									{
										Ship ship = empire.DepartmentOfDefense.CreateShip(shipDesign);
										if (null != ship)
										{
											ship.Index = ships.Count;
											ships.Add(ship);
										}
									}
								}

								// Make sure there is a home system, create the fleet.
								StarSystem homeSystem = empire.HomeSystem;
								if (null == homeSystem)
								{
									int lookupIndex = -1;
									if (0 == empire.Index)
									{
										lookupIndex = empire.Index;
									}
									else if (1 < empire.Index)
									{
										lookupIndex = empire.Index - 1;
									}
									if (0 <= lookupIndex)
									{
										int homeSystemIndex = this.GameManagementService.Game.Galaxy.HomeSystems[lookupIndex];
										homeSystem = this.GameManagementService.Game.Galaxy.StarSystems[homeSystemIndex];
									}
								}
								if (0 != ships.Count && null != homeSystem)
								{
									Fleet fleet = empire.DepartmentOfDefense.CreateFleet(
										empire.DepartmentOfDefense.GenerateFleetName(),
										homeSystem.Index, string.Empty);
									fleet.SimulationObject.RefreshLocalProperties();
									if (null != fleet)
									{
										// Attach ships to fleet and vice-versa.
										fleet.Ships = ships.ToArray();
										for (int fleetShipIndex = 0; fleetShipIndex < fleet.Ships.Length;
											fleetShipIndex++)
										{
											fleet.Ships[fleetShipIndex].Fleet = fleet;
											fleet.SimulationObject.AddObject(fleet.Ships[fleetShipIndex].SimulationObject);
											fleet.Ships[fleetShipIndex].SimulationObject.RefreshLocalProperties();
											fleet.Ships[fleetShipIndex].ResetHealth();
										}
									}
								}
							}
						}

						// Unlocks technologies.
						else if (command.Name.Equals("UnlockTechnologies"))
						{
							if (0 != command.Arguments.Length)
							{
								foreach (string technologyName in command.Arguments)
								{
									empire.DepartmentOfScience.DirectUnlockTechnology(technologyName);
								}
							}
						}

						// Colonize the home system.
						else if (command.Name.Equals("ColonizeHomeSystem"))
						{
							int lookupIndex = -1;
							if (0 == empire.Index)
							{
								lookupIndex = empire.Index;
							}
							else if (1 < empire.Index)
							{
								lookupIndex = empire.Index - 1;
							}
							else if (!player.Tags.Contains("Pirate"))
							{
								Diagnostics.LogWarning("[ApplicationState_LaunchGame] Run: invalid null home system for empire " + empire.Index + ".",
									"(pirates shall not have a home system)");
							}
							if (0 != command.Arguments.Length && 0 <= lookupIndex)
							{
								int homeSystemIndex = this.GameManagementService.Game.Galaxy.HomeSystems[lookupIndex];
								StarSystem homeSystem = this.GameManagementService.Game.Galaxy.StarSystems[homeSystemIndex];
								Diagnostics.Assert(null != homeSystem, "[ApplicationState_LaunchGame] Run: invalid null home system for empire " + empire.Index + ".");
								Diagnostics.Assert(null == homeSystem.Empire, "[ApplicationState_LaunchGame] Run: invalid home system #"
									+ homeSystem.Index + " for empire #" + empire.Index + "; already owned by another empire.");
								
								int planetIndex = 0;
								// The population argument is optional and defaults to 3.
								int initialPopulation = (2 > command.Arguments.Length)
									? 3
									: int.Parse(command.Arguments[1]);
								string planetType = command.Arguments[0];
								Planet homePlanet = homeSystem.Planets[planetIndex];
								homePlanet.SetPlanetColonizable(empire);
								empire.DepartmentOfTheInterior.HomeColonization(homePlanet, initialPopulation, planetType);
								empire.HomeSystem = homeSystem;
								SimulationObjectDescriptor starSystemBonusHomeDescriptor;
								if (simulationObjectDescriptorDatatable.TryGetValue("StarSystemBonusHome", out starSystemBonusHomeDescriptor))
								{
									empire.HomeSystem.SimulationObject.AddDescriptor(starSystemBonusHomeDescriptor);
								}
								else
								{
									Diagnostics.LogError("[ApplicationState_LaunchGame] Run: cannot find the StarSystemBonusHome descriptor.");
								}
							}
						}

						// Colonize neighbour systems.
						else if (command.Name.Equals("ColonizeNeighbours"))
						{
							int initialPopulation = 0;
							
							// Colonize the other planets of the home system.
							for (int planetIndex = 1; planetIndex < empire.HomeSystem.Planets.Length; planetIndex++)
							{
								initialPopulation = Random.Range(1, (int)empire.HomeSystem.Planets[planetIndex].GetPropertyValue("MaxPopulation"));
								empire.DepartmentOfTheInterior.OrderPlanetColonization(empire.HomeSystem,
									empire.HomeSystem.Planets[planetIndex], initialPopulation, null);
							}

							initialPopulation = 1;
							
							// Colonize the first planet of the free neighbour systems.
							WarpLink[] warps = this.GameManagementService.Game.Galaxy.Warps;
							foreach (WarpLink warp in warps)
							{
								if (warp.StarSystems[0] != empire.HomeSystem && warp.StarSystems[1] != empire.HomeSystem)
								{
									continue;
								}
								StarSystem neighbour = (warp.StarSystems[0] == empire.HomeSystem) ? warp.StarSystems[1] : warp.StarSystems[0];
								if (null == neighbour.Empire)
								{
									empire.DepartmentOfTheInterior.OrderPlanetColonization(neighbour,
										neighbour.Planets[0], initialPopulation, null);
								}
							}
						}

						// Apply a random anomaly on the starting planet.
						else if (command.Name.Equals("ApplyAnomalyOnStartingPlanet"))
						{
							StarSystem homeSystem = empire.HomeSystem;
							Diagnostics.Assert(null != homeSystem, "[ApplicationState_LaunchGame] Run: null home system for empire " + empire.Index + ". Anomaly can't be applied on home planet");

							// The home planet is assumed to be the main planet.
							Planet homePlanet = empire.HomeSystem.MainPlanet;

							int argumentCount = command.Arguments.Length;
							if (argumentCount > 0)
							{
								// Select anomaly to apply among the list of anomaly planet characteristic
								int anomalyToApplyIndex = Random.Range(0, argumentCount);

								string descriptorName = command.Arguments[anomalyToApplyIndex];
								SimulationObjectDescriptor anomalyDescriptor;
								if (simulationObjectDescriptorDatatable.TryGetValue(descriptorName, out anomalyDescriptor))
								{
									// Enable serialization to inform the client about the patch.
									anomalyDescriptor.Serializable = true;

									// Make sure potential planet size and type descriptor properties, still at their computed value,
									// are replaced by the dedicated anomaly standard value.
									homePlanet.SwapDescriptor(anomalyDescriptor, false);
									homePlanet.RefreshProperties(false);
								}
							}
						}

						// Discover the galaxy at startup.
						else if (command.Name.Equals("DiscoverGalaxy"))
						{
							empiresThatCanDiscoverGalaxy.Add(empire);
						}
						// Set the initial money.
						else if (command.Name.Equals("SetInitialMoney") && command.Arguments.Length > 0)
						{
							empire.DepartmentOfTheTreasury.TransferMoney(float.Parse(command.Arguments[0]));
						}
					}

					// Wait for the next batch of network events.
					yield return null;
				} // foreach (Trait trait in player.Traits)

				// Wait for the next batch of network events.
				yield return null;
			}

			// Notify the empire and player that we are finished.
			player.Bind(empire);

			Player localPlayer = _Services.GetService<ISessionService>().LocalPlayer;
			if (localPlayer.Empire == empire)
			{
				empire.HomeSystemStartingPlanetType = empire.HomeSystem.Planets[0].SimulationObject.GetDescriptorFromType("PlanetType").Name;
			}
		} // foreach (Player player in this.SessionManagementService.Session.Players)


		// Generate the available heroes once every empire is set up.
		foreach (Player player in SessionManagementService.Session.Players)
		{
			player.Empire.DepartmentOfEducation.GenerateAvailableHeroes(1);
		}
		foreach (Player player in SessionManagementService.Session.Players)
		{
			player.Empire.DepartmentOfEducation.GenerateAvailableHeroes(2);
		}
		
		// Initialize pirates diplomacy at start of game
		this.InitializePiratesEmpire();

		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(gameService != null);
		if (null == gameService.GameInfo.GameSaveDescriptor)
		{
			// A new game, not a loaded one, draws its events.
			gameService.Game.AchievementManager.GenerateAchievements();
		}

		gameService.Game.AchievementManager.PostPass();

		// Explore every star system for the empires allowed to discover the galaxy.
		for (int empireIndex = 0; empireIndex < empiresThatCanDiscoverGalaxy.Count; empireIndex++)
		{
			Galaxy galaxy = this.GameManagementService.Game.Galaxy;
			foreach (StarSystem starSystem in galaxy.StarSystems)
			{
				empiresThatCanDiscoverGalaxy[empireIndex].DepartmentOfTheInterior.OnSystemExplored(starSystem);
			}
		}
		// Everything is now ready to go, load the game.
		Application.LoadGame();
	}

	// This function will make the Empire with PlayerType of "Pirates" friendly with eachother, and at war with all other human/AI empire
	private void InitializePiratesEmpire()
	{
		// First iterate over all Empires to get a list of all the Pirates
		List<Empire> piratesEmpires = new List<Empire>();
		for (int index = 0; index < this.GameManagementService.Game.Galaxy.Empires.Length; index++)
		{
			Empire empire = this.GameManagementService.Game.Galaxy.Empires[index];
			if (Empire.PlayerType.Pirates == empire.EmpirePlayerType)
			{
				piratesEmpires.Add(empire);
			}
		}

		// Second iterate to set the Pirates diplomatic status with every human/AI empire.
		for (int index = 0; index < this.GameManagementService.Game.Galaxy.Empires.Length; index++)
		{
			Empire empire = this.GameManagementService.Game.Galaxy.Empires[index];
			if (Empire.PlayerType.AI == empire.EmpirePlayerType
					|| Empire.PlayerType.Human == empire.EmpirePlayerType)
			{
				for (int pirateEmpireIndex = 0; pirateEmpireIndex < piratesEmpires.Count; pirateEmpireIndex++)
				{
					empire.DepartmentOfForeignAffairs.ChangeDiplomaticStatusFor(
						piratesEmpires[pirateEmpireIndex], DiplomaticStatusDatatableElement.Pirate, -1);
					piratesEmpires[pirateEmpireIndex].DepartmentOfForeignAffairs.ChangeDiplomaticStatusFor(
						empire, DiplomaticStatusDatatableElement.Pirate, -1);
				}
			}
		}

		// Finally initialize the pirates visibility and exploration on every star system of the galaxy
		StarSystem[] starSystems = this.GameManagementService.Game.Galaxy.StarSystems;
		for (int starSystemIndex = 0; starSystemIndex < starSystems.Length; starSystemIndex++)
		{
			for (int pirateEmpireIndex = 0; pirateEmpireIndex < piratesEmpires.Count; pirateEmpireIndex++)
			{
				starSystems[starSystemIndex].VisibilityBits.SetOn(piratesEmpires[pirateEmpireIndex].Bit);
				starSystems[starSystemIndex].ExplorationBits.SetOn(piratesEmpires[pirateEmpireIndex].Bit);
			}
		}
	}
	#endregion
}
