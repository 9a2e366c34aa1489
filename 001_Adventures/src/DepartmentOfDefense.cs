/*
 * Manages an empire's fleets, ship levels and, above all, combat encounters between two empires at
 * one star system. RequestEncounter picks the encounter's parties and mails an "Encounter.Request"
 * to both empires. RegisterEncounter stores and locks the encounter, and ProcessEncounterAsync
 * runs the decision countdown while each side picks a mode through SetEncounterModeFor.
 * OrderResolveEncounter posts an order, and ResolveEncounterProcessor consumes that order to start
 * the interactive or simulated resolution coroutine. Pending encounters live in `encounters` until
 * UnregisterEncounter removes them, while `recordedEncounters` keeps every registered encounter
 * for lookup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using ThreadState = System.Threading.ThreadState;
using SessionManagementType = SessionMode;

public partial class DepartmentOfDefense : Agency, System.Xml.Serialization.IXmlSerializable
{
	public static StaticString RE_FinalCountdown = new StaticString("/Game/Empire/Agencies/DepartmentOfDefense/Encounters/FinalCountdown");
	public static StaticString RE_Countdown = new StaticString("/Game/Empire/Agencies/DepartmentOfDefense/Encounters/Countdown");
	public static StaticString RE_MaximumNumberOfShipDesigns = new StaticString("/Game/Empire/Agencies/DepartmentOfDefense/MaximumNumberOfAvailableShipDesigns");

	/// <summary>
	/// Pending encounters keyed by ID; entries leave on UnregisterEncounter, and this map's size is
	/// NumberOfPendingEncounters.
	/// </summary>
	private Dictionary<string, Encounter> encounters;
	/// <summary>
	/// Every encounter ever registered, keyed by ID; nothing shown removes entries, so lookups
	/// still succeed after UnregisterEncounter.
	/// </summary>
	private Dictionary<string, Encounter> recordedEncounters;
	private int numberOfFloatDestroyedThisTurn;
	private Dictionary<int, List<Ship>> hangarByStarSystemIndex;
	private Dictionary<int, List<Fleet>> fleetsByStarSystemIndex;
	private List<Fleet> fleets;
	private List<Fleet> sentries;
	private IDatatable<SimulationObjectDescriptor> simulationObjectDescriptorDatatable;
	private IDatatable<ShipLevel> shipLevelDatatable;
	/// <summary>
	/// Maps cumulative XP to the level reached at that total, sorted ascending by key.
	/// </summary>
	private SortedList<float, ShipLevel> shipLevels;
	private int fleetNextUID;
	private int shipNextUID;

	public DepartmentOfDefense()
	{
		this.hangarByStarSystemIndex = new Dictionary<int, List<Ship>>();
		this.fleetsByStarSystemIndex = new Dictionary<int, List<Fleet>>();
		this.fleets = new List<Fleet>();
		this.shipLevels = new SortedList<float, ShipLevel>();
		this.encounters = new Dictionary<string, Encounter>();
		this.recordedEncounters = new Dictionary<string, Encounter>();
		this.ShipCountPerModel = new Dictionary<uint, int>();
		this.AvailableShipDesigns = new List<ShipDesign>();
		this.RegisteredShipDesigns = new List<ShipDesign>();
		this.ShipDesignModel = 0x1;
		this.sentries = new List<Fleet>();
		// Both datatables are fetched here, so the datatable service must be loaded before this
		// agency is built.
		this.simulationObjectDescriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
		this.shipLevelDatatable = _Datatables.GetDatatable<IDatatable<ShipLevel>>();
		// Levels are sorted by Level so the running XP sum below grows in level order.
		var shipLevelValues = new List<ShipLevel>(this.shipLevelDatatable.GetValues());
		shipLevelValues.Sort(
			delegate(ShipLevel left, ShipLevel right)
			{
				return left.Level.CompareTo(right.Level);
			});
		// Each key is the running total of XPGain: gains 100, 150 and 250 give keys 100, 250 and
		// 500. A zero XPGain repeats the previous sum, and SortedList.Add throws on that duplicate
		// key.
		float xpSum = 0.0f;
		for (int shipLevelIndex = 0; (shipLevelIndex < shipLevelValues.Count); shipLevelIndex += 1)
		{
			xpSum += shipLevelValues[shipLevelIndex].XPGain;
			this.shipLevels.Add(xpSum, shipLevelValues[shipLevelIndex]);
		}
		// The game service must already be ready, because the design cap is read from the game
		// registry during construction.
		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameService);
		Diagnostics.Assert(true == gameService.Ready);
		// When the registry has no entry, the cap is set to -1.
		this.MaximumNumberOfAvailableShipDesigns = gameService.GameInfo.Registry.GetValue<int>(
			DepartmentOfDefense.RE_MaximumNumberOfShipDesigns, -1);
		this.fleetNextUID = 0;
	}

	public event DepartmentOfDefense.FleetIdleEventHandler FleetIdleChanged;

	public event CollectionChangeEventHandler AvailableShipDesignsCollectionChanged;

	public event CollectionChangeEventHandler FleetsByStarSystemCollectionChanged;

	public event CollectionChangeEventHandler FleetsCollectionChanged;

	public event CollectionChangeEventHandler HangarCollectionChanged;
	
	public int NumberOfFloatDestroyedThisTurn
	{
		get
		{
			return this.numberOfFloatDestroyedThisTurn;
		}
	}
	
	public int NumberOfPendingEncounters
	{
		get
		{
			return this.encounters.Count;
		}
	}
	
	/// <summary>
	/// Activates a registered pending encounter on this side as its host and, when extra IDs are
	/// given, records them as the encounter's other pending encounters. An unknown ID is logged and
	/// ignored.
	/// </summary>
	public void AcknowledgeEncounter(string id, params string[] parameters)
	{
		if (false == this.encounters.ContainsKey(id))
		{
			Diagnostics.LogError("[DepartmentOfDefense] ActivateEncounter: encounter (" + id + ") is not registered.");
			return;
		}
		Encounter encounter = this.encounters[id];
		Diagnostics.Assert(false == encounter.Active);
		/// Mark the encounter active and hosted...
		encounter.Active = true;
		encounter.Host = true;
		/// Populate the final pending encounters list...
		if (null != parameters)
		{
			Diagnostics.Assert(true == encounter.Locked);
			Diagnostics.Assert(null != encounter.PendingEncounters);
			for (int parameterIndex = 0; (parameterIndex < parameters.Length); parameterIndex += 1)
			{
				string otherID = parameters[parameterIndex];
				if (otherID == id)
				{
					continue;
				}
				encounter.PendingEncounters.Add(otherID);
			}
		}
	}
	
	/// <summary>
	/// Searches recordedEncounters rather than the pending map, so an encounter that has been
	/// unregistered can still be found; returns null for an unknown ID.
	/// </summary>
	public Encounter FindEncounterByID(string id)
	{
		Encounter encounter = null;
		if (this.recordedEncounters.TryGetValue(id, out encounter))
		{
			return encounter;
		}
		return null;
	}
	
	public ReadOnlyCollection<Encounter> GetAllEncounters()
	{
		return new ReadOnlyCollection<Encounter>(
			new List<Encounter>(this.recordedEncounters.Values));
	}
	
	/// <summary>
	/// Posts the order that ResolveEncounterProcessor later splits into five comma-separated
	/// values: ID, host actor index, defender empire index, attacker mode and defender mode, each
	/// mode as its integer value. Returns false without a player controller.
	/// </summary>
	public bool OrderResolveEncounter(Encounter encounter, int host)
	{
		if (null != this.PlayerController)
		{
			Diagnostics.Assert(null != encounter,
				"[DepartmentOfDefense][Encounter] OrderResolveEncounter: invalid null encounter parameter.");
			// If any attacking fleet has no attack points, the encounter is marked canceled and no
			// order is posted.
			foreach (KeyValuePair<Fleet, String> fleetAndIDPair in encounter.Actors[0].Fleets)
			{
				int atk = (int)fleetAndIDPair.Key.GetPropertyValue(
					SimulationObjectProperties.AttackPoint);
				if (0 >= atk)
				{
					Diagnostics.LogWarning("[DepartmentOfDefense] OrderResolveEncounter: invalid order because "
						+ "the attacker fleet(s) attack points is 0.", "The encounter was canceled");
					encounter.Active = true;
					encounter.Status = "Canceled";
					return false;
				}
			}
			string orderParameters = string.Format("{0},{1}", encounter.ID, host);
			orderParameters += string.Format(",{0},{1},{2}",
				encounter.Actors[1].Empire.Index,
				(int)encounter.Actors[0].Mode,
				(int)encounter.Actors[1].Mode
			);
			this.PlayerController.PostNewOrder(this.Format(DepartmentOfDefense.Orders.ResolveEncounter), orderParameters);
			return true;
		}
		return false;
	}
	
	public bool OrderResolvedEncounter(Encounter encounter, BattleReport battleReport)
	{
		if (null != this.PlayerController)
		{
			Diagnostics.Assert(null != encounter,
				"[DepartmentOfDefense][Encounter] OrderResolvedEncounter: invalid null encounter parameter.");
			this.PlayerController.PostNewOrder(this.Format(DepartmentOfDefense.Orders.ResolvedEncounter),
				battleReport.ToString());
			return true;
		}
		return false;
	}
	
	public void RegisterEncounter(Encounter encounter)
	{
		Diagnostics.Assert(null != encounter);
		Diagnostics.Assert(false == this.encounters.ContainsKey(encounter.ID));
		this.encounters.Add(encounter.ID, encounter);
		this.recordedEncounters.Add(encounter.ID, encounter);
		encounter.Lock();
		/// Prepare the encounter with battle engine.
		this.BuildBattleEncounter(encounter);
		// Notify
		this.Empire.Galaxy.OnEncounterRegistered(
			encounter.Actors[0].Empire,
			encounter.Actors[1].Empire,
			encounter.Orbit);
	}
	
	/// <summary>
	/// Builds a unique encounter ID and mails the same request body to the attacker's own empire
	/// and to the defender's empire. Any exception is logged and turns into a false result.
	/// </summary>
	public bool RequestEncounter(Fleet attackers, Fleet[] defenders)
	{
		try
		{
			Diagnostics.TAssert(null != attackers,
				"[DepartmentOfDefense][Encounters] RequestEncounter: attackers reference is null.");
			Diagnostics.TAssert(null != attackers.Empire,
				"[DepartmentOfDefense][Encounters] RequestEncounter: attackers' empire is null.");
			Diagnostics.TAssert(null != attackers.Orbit,
				"[DepartmentOfDefense][Encounters] RequestEncounter: attackers' orbit is null.");
			Diagnostics.TAssert(null != defenders,
				"[DepartmentOfDefense][Encounters] RequestEncounter: defenders reference is null.");
			Diagnostics.TAssert(0 != defenders.Length,
				"[DepartmentOfDefense][Encounters] RequestEncounter: defenders' length "
				+ "is zero.");
			// The request is refused while the attacker's bit is set in the orbit's encounter
			// bits.
			if (true == attackers.Orbit.EncounterBits.AllOn(attackers.Empire.Bit))
			{
				Diagnostics.LogWarning("[DepartmentOfDefense][Encounters] RequestEncounter: "
					+ "rejecting the request because the attacker is locked.");
				return false;
			}
			// Only the first defender's empire is checked for the diplomatic right to attack, and
			// it is used as the defending empire.
			if (false == DiplomaticStatusDatatableElement.CanAttackFleet(
				attackers.Empire, defenders[0].Empire, attackers.Orbit))
			{
				Diagnostics.LogWarning("[DepartmentOfDefense][Encounters] RequestEncounter: "
					+ "rejecting the request because the attacker cannot attack the defender for "
					+ "diplomatic reason.");
				return false;
			}
			Empire attacker = attackers.Empire;
			Empire defender = defenders[0].Empire;
			StarSystem orbit = attackers.Orbit;
			int now = Environment.TickCount;
			// The ID packs indexes in hex: attacker 1, defender 3 and orbit 20 at tick count
			// 0x1234 give "0103001400001234". The tick count is what separates repeated requests
			// between the same parties.
			string encounterID = string.Format("{0:X2}{1:X2}{2:X4}{3:X8}",
				attacker.Index, defender.Index, orbit.Index, now);
			string head = string.Format("{0},{1},{2},{3}",
				encounterID, orbit.Index, attacker.Index, defender.Index);
			string attack = string.Format("{0}", attackers.Index);
			string defend = string.Empty;
			// Each defender adds "&index,commandPoints,1", so for defender fleets 4 (3 CP) and 9
			// (2 CP) the last section reads "&4,3,1&9,2,1".
			foreach (Fleet fleet in defenders)
			{
				int cp = (int)fleet.GetPropertyValue(SimulationObjectProperties.CommandPoint);
				defend += string.Format("&{0},{1},{2}", fleet.Index, cp, 1);
			}
			Diagnostics.TAssert(null != this.PlayerController);
			Diagnostics.TAssert(null != this.PlayerController.Mailbox);
			//\note A separator is needed here to distinguish the components
			// because the defenders' fleets are defined by a group.
			string body = string.Format("{0};{1};{2}", head, attack, defend);
			this.PlayerController.Mailbox.Send(new Mail(attacker.Index, attacker.Index,
				"Encounter.Request", body));
			this.PlayerController.Mailbox.Send(new Mail(attacker.Index, defender.Index,
				"Encounter.Request", body));
			return true;
		}
		catch (Exception error)
		{
			Diagnostics.LogError("[DepartmentOfDefense][Encounters] RequestEncounter: "
				+ "exception caught.", error.ToString());
		}
		return false;
	}
	
	/// <summary>
	/// Returns the attacker's fleet with the highest summed ship score from EvaluateShipForAttack.
	/// Fleets that are null, belong to another empire, have zero attack points or are tagged
	/// "Retreat" are skipped.
	/// </summary>
	public Fleet ResolveBestAttackerFleet(Empire attacker, Fleet[] fleets)
	{
		float best = 0.0f;
		Fleet attackers = null;
		for (int fleetIndex = 0; (fleetIndex < fleets.Length); fleetIndex += 1)
		{
			if (null == fleets[fleetIndex])
			{
				continue;
			}
			if (attacker != fleets[fleetIndex].Empire)
			{
				continue;
			}
			if (0 == fleets[fleetIndex].GetPropertyValue(SimulationObjectProperties.AttackPoint))
			{
				continue;
			}
			if (true == fleets[fleetIndex].Tags.Contains("Retreat"))
			{
				continue;
			}
			float fleetScore = 0.0f;
			Ship[] ships = fleets[fleetIndex].Ships;
			foreach (Ship ship in ships)
			{
				if (null == ship)
				{
					continue;
				}
				fleetScore += this.EvaluateShipForAttack(ship);
			}
			// The comparison is strict and starts at 0, so a fleet scoring 0 is never picked, ties
			// keep the earlier fleet, and null is returned when no fleet qualifies.
			if (fleetScore > best)
			{
				attackers = fleets[fleetIndex];
				best = fleetScore;
			}
		}
		return attackers;
	}
	
	/// <summary>
	/// Chooses the defending fleets for an attack at the attacker's orbit within a command-point
	/// budget. When defender is null, a random attackable empire with a usable fleet there is
	/// chosen and written back through the ref parameter.
	/// </summary>
	public Fleet[] ResolveBestDefenderFleets(Fleet attackers,
		ref Empire defender, out List<Empire> potentials)
	{
		Diagnostics.Assert(null != attackers);
		Diagnostics.Assert(null != attackers.Orbit);
		ISessionService session = _Services.GetService<ISessionService>();
		potentials = null;
		Diagnostics.Assert(null != session);
		Diagnostics.Assert(true == session.Ready);
		if (null == defender)
		{
			potentials = new List<Empire>();
			// An empire counts as a potential defender only if at least one of its fleets at the
			// orbit has ships and is not tagged "Retreat".
			for (int playerIndex = 0; (playerIndex < session.Players.Count); playerIndex += 1)
			{
				Diagnostics.Assert(null != session.Players[playerIndex].Empire);
				if (false == DiplomaticStatusDatatableElement.CanAttackFleet(
					attackers.Empire, session.Players[playerIndex].Empire, attackers.Orbit))
				{
					continue;
				}
				Fleet[] fleets = session.Players[playerIndex].Empire.DepartmentOfDefense.
					GetFleetByStarSystem(attackers.Orbit.Index);
				if (null != fleets)
				{
					int effectiveFleetCount = fleets.Length;
					for (int fleetIndex = 0; (fleetIndex < fleets.Length); fleetIndex += 1)
					{
						if (null == fleets[fleetIndex].Ships ||
							0 == fleets[fleetIndex].Ships.Length ||
							true == fleets[fleetIndex].Tags.Contains("Retreat"))
						{
							effectiveFleetCount -= 1;
						}
					}
					if (effectiveFleetCount > 0)
					{
						potentials.Add(session.Players[playerIndex].Empire);
					}
				}
			}
			if (0 != potentials.Count)
			{
				// Random.Range with integer bounds excludes the upper bound, so each index of
				// potentials can be drawn.
				defender = potentials[UnityEngine.Random.Range(0, potentials.Count)];
			}
		}
		if (null == defender)
		{
			return null;
		}
		// The budget is the attacker's command points capped by the defender's maximum: 10 against
		// a maximum of 8 gives 8.
		int commandPoint = (int)attackers.GetPropertyValue(
			SimulationObjectProperties.CommandPoint);
		commandPoint = Math.Min(
			(int)defender.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint),
			commandPoint);
		Fleet[] defenders = defender.DepartmentOfDefense.GetFleetByStarSystem(attackers.Orbit.Index);
		if (null == defenders)
		{
			return null;
		}
		List<Fleet> actualDefenders = new List<Fleet>(defenders);
		// Sorted by military power, strongest first, so the strongest fleet is always kept
		// whatever its cost.
		actualDefenders.Sort(
			delegate(Fleet left, Fleet right)
			{
				return right.GetPropertyValue(SimulationObjectProperties.MilitaryPower).CompareTo(
					left.GetPropertyValue(SimulationObjectProperties.MilitaryPower));
			});
		// The index advances only when a fleet is kept. With budget 8 and sorted costs 5, 4, 3:
		// the first fleet is kept (3 left), the 4 is dropped as over budget, and the 3 is kept (0
		// left). Fleets without ships are removed before any cost is counted.
		for (int defenderIndex = 0; (defenderIndex < actualDefenders.Count); )
		{
			if (null == actualDefenders[defenderIndex].Ships ||
				0 == actualDefenders[defenderIndex].Ships.Length)
			{
				actualDefenders.RemoveAt(defenderIndex);
				continue;
			}
			int cost = (int)actualDefenders[defenderIndex].GetPropertyValue(
				SimulationObjectProperties.CommandPoint);
			if ((0 != defenderIndex) && (cost > commandPoint))
			{
				actualDefenders.RemoveAt(defenderIndex);
			}
			else
			{
				commandPoint -= cost;
				defenderIndex += 1;
			}
		}
		return actualDefenders.ToArray();
	}
	
	/// <summary>
	/// Sets an empire's mode in a pending encounter. Unknown IDs and Undefined modes are ignored.
	/// </summary>
	public void SetEncounterModeFor(int empireIndex, string id, Encounter.Mode mode)
	{
		if (false == this.encounters.ContainsKey(id))
		{
			return;
		}
		if (Encounter.Mode.Undefined == mode)
		{
			return;
		}
		Encounter encounter = this.encounters[id];
		for (int actorIndex = 0; (actorIndex < encounter.Actors.Length); actorIndex += 1)
		{
			if (encounter.Actors[actorIndex].Empire.Index == empireIndex)
			{
				// If any other pending encounter already has this actor slot in Interactive mode,
				// the requested mode is downgraded to Simulated, so each side runs at most one
				// interactive battle at a time.
				foreach (KeyValuePair<string, Encounter> pair in this.encounters)
				{
					if (pair.Value.Actors[actorIndex].Mode == Encounter.Mode.Interactive &&
						pair.Value != encounter)
					{
						Diagnostics.LogWarning("[DepartmentOfDefense][Encounters] "
							+ "SetEncounterModeFor: forcing encounter mode to 'simulated' "
							+ "because another one is already interactive.");
						mode = Encounter.Mode.Simulated;
					}
				}
				encounter.Actors[actorIndex].Mode = mode;
				break;
			}
		}
	}
	
	/// <summary>
	/// Unlocks the encounter and drops it from the pending map only; it stays in
	/// recordedEncounters.
	/// </summary>
	public void UnregisterEncounter(string id)
	{
		if (false == this.encounters.ContainsKey(id))
		{
			return;
		}
		Encounter encounter = this.encounters[id];
		encounter.Unlock();
		this.encounters.Remove(id);
	}
	
	/// <summary>
	/// Civilian-classified ships score 0; every other ship scores its current health, or 0 if that
	/// property is missing.
	/// </summary>
	private float EvaluateShipForAttack(Ship ship)
	{
		SimulationObjectDescriptor classification =
			ship.SimulationObject.GetDescriptorFromType("ShipClassification");
		if (null != classification)
		{
			if (classification.Name.Equals("ShipClassificationCivilian"))
			{
				return 0.0f;
			}
		}
		return ship.SimulationObject.GetPropertyValue(SimulationObjectProperties.Health, 0.0f);
	}
	
	/// <summary>
	/// Coroutine that drives an encounter's countdown. It marks the encounter canceled if
	/// validation fails; otherwise it mails "Encounter.Start" to both actors, waits for their
	/// decisions, mails "Encounter.Ignition", and finally sets the status to CountdownComplete.
	/// </summary>
	private IEnumerator ProcessEncounterAsync(Encounter encounter)
	{
		encounter.Status = "Countdown";
		if (false == this.ValidateEncounter(encounter))
		{
			encounter.Status = "Canceled";
			yield break;
		}
		ISessionManagementService sessionManagementService =
			_Services.GetService<ISessionManagementService>();
		Diagnostics.Assert(null != sessionManagementService);
		Diagnostics.Assert(true == sessionManagementService.Ready);
		INetworkManagementService networkManagementService =
			_Services.GetService<INetworkManagementService>();
		Diagnostics.Assert(null != networkManagementService);
		Diagnostics.Assert(true == networkManagementService.Ready);
		IGameService gameService =
			_Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameService);
		Diagnostics.Assert(true == gameService.Ready);
		// The final countdown is at least 1 and the full countdown never shorter than it: registry
		// values 3 and 5 give countdown 5. The registry defaults are 30 and 5.
		int finalCountdown = Math.Max(1,
			gameService.GameInfo.Registry.GetValue<int>(DepartmentOfDefense.RE_FinalCountdown, 5));
		int countdown = Math.Max(finalCountdown,
			gameService.GameInfo.Registry.GetValue<int>(DepartmentOfDefense.RE_Countdown, 30));
		bool isTimerActive = true;
		if (SessionManagementType.Solo == sessionManagementService.Session.SessionMode)
		{
			isTimerActive = gameService.GameInfo.GameSettings.BattleTimerInSinglePlayer;
		}
		else
		{
			isTimerActive = gameService.GameInfo.GameSettings.BattleTimerInMulti;
		}
		// The start body carries the countdown only when the battle timer applies to this session
		// mode (solo or multiplayer).
		string body = string.Empty;
		if (false == isTimerActive)
		{
			body = string.Format("{0}", encounter.ID);
		}
		else
		{
			body = string.Format("{0};{1}", encounter.ID, countdown);
		}
		this.PlayerController.Mailbox.Send(new Mail(this.Empire.Index, encounter.Actors[0].Empire.Index,
			"Encounter.Start", body));
		this.PlayerController.Mailbox.Send(new Mail(this.Empire.Index, encounter.Actors[1].Empire.Index,
			"Encounter.Start", body));
		// Without a decision, launch falls at countdown seconds from now, which is final-countdown
		// seconds after prepareTime.
		double launchTime = networkManagementService.Time + countdown;
		double prepareTime = networkManagementService.Time + countdown - finalCountdown;
		// With the timer off, this waits with no time limit until both actors have left Undefined,
		// and only then arms the final countdown.
		if (false == isTimerActive)
		{
			//\note Until both players have made a decision...
			while (((int)Encounter.Mode.Undefined == (int)encounter.Actors[0].Mode) ||
				((int)Encounter.Mode.Undefined == (int)encounter.Actors[1].Mode))
			{
				yield return null;
			}
			launchTime = networkManagementService.Time + finalCountdown;
		}
		else
		{
			//\note By default, the launch time is unknown.
			//\note Until a timeout...
			while (networkManagementService.Time < prepareTime)
			{
				yield return null;
				//\note If the 'left' player made a decision...
				if ((int)Encounter.Mode.Undefined != (int)encounter.Actors[0].Mode)
				{
					//\note And the 'right' player made a decision...
					if ((int)Encounter.Mode.Undefined != (int)encounter.Actors[1].Mode)
					{
						launchTime = networkManagementService.Time + finalCountdown;
						break;
					}
				}
			}
		}
		// Send 'ignition' mails.
		encounter.Status = "FinalCountdown";
		bool proceeding = true;
		body = string.Format("{0};{1}", encounter.ID, finalCountdown);
		for (int actorIndex = 0; (actorIndex < encounter.Actors.Length); actorIndex += 1)
		{
			this.PlayerController.Mailbox.Send(new Mail(this.Empire.Index, encounter.Actors[actorIndex].Empire.Index,
				"Encounter.Ignition", body));
			proceeding = true;
		}
		//\note Wait before proceeding...
		while ((true == proceeding) && (networkManagementService.Time < launchTime))
		{
			yield return null;
		}
		//\note At this time, the encounter can be launched...
		encounter.Status = "CountdownComplete";
	}
	
	/// <summary>
	/// Handles the ResolveEncounter order posted by OrderResolveEncounter. It routes the order to
	/// the local empire's department, revalidates the encounter, decides hosting, and starts the
	/// interactive coroutine, or the simulated coroutine only on the host.
	/// </summary>
	private void ResolveEncounterProcessor(string name, string parameters)
	{
		try
		{
			Diagnostics.TAssert(false == String.IsNullOrEmpty(parameters));
			// Encounter IDs are guaranteed to be unique, there is no need to additionally test
			// the empire indexes.
			string[] values = parameters.Split(new char[] {','});
			// There should be 5 parameters.
			Diagnostics.TAssert(5 == values.Length,
				"[DepartmentOfDefense][Encounters] ResolveEncounterProcessor: invalid "
				+ "number of parameters : " + parameters);
			string id = values[0];
			// values[1] is the host actor index, and values[2] is the defender empire's index from
			// the order.
			int initiator = Convert.ToInt32(values[1]);
			int players = Convert.ToInt32(values[2]);
			Empire secondary = this.Empire;
			// A department whose player is not local forwards the order to the defender's
			// department when that empire is local, and never processes the order itself.
			if (false == this.PlayerController.Player.IsLocal)
			{
				secondary = this.Empire.Galaxy.Empires[players];
				if (true == secondary.Player.IsLocal)
				{
					secondary.DepartmentOfDefense.ResolveEncounterProcessor(name, parameters);
				}
				return;
			}
			if (this.encounters.ContainsKey(id))
			{
				Encounter encounter = this.encounters[id];
				// Validate that the encounter is still valid and allowed...
				// Or terminate the encounter if one of the fleet became non engageable (i.e. lost).
				if (false == this.ValidateEncounter(encounter))
				{
					encounter.Status = "Canceled";
					Diagnostics.LogWarning("[DepartmentOfDefense][Encounters] "
						+ "ResolveEncounterProcessor: the encounter was canceled.");
					this.PlayerController.Mailbox.Send(new Mail(this.Empire.Index,
						encounter.Actors[0].Empire.Index, "Encounter.Cancel", id));
					this.PlayerController.Mailbox.Send(new Mail(this.Empire.Index,
						encounter.Actors[1].Empire.Index, "Encounter.Cancel", id));
					return;
				}
				// An AI department acting as actor 0 that did not start the order hands it to a
				// local human defender's department instead.
				if (null != (this.PlayerController as AIPlayerController))
				{
					if ((encounter.WhoAmI != initiator) &&
						(0 == encounter.WhoAmI))
					{
						secondary = this.Empire.Galaxy.Empires[players];
						if (true == secondary.Player.IsLocal)
						{
							Diagnostics.Assert(secondary.Player.PlayerController is HumanPlayerController);
							secondary.DepartmentOfDefense.ResolveEncounterProcessor(name, parameters);
							return;
						}
					}
				}
				// The defender's side adopts both modes from the order; Enum.Parse accepts the
				// integer strings written by OrderResolveEncounter.
				if (1 == encounter.WhoAmI)
				{
					encounter.Actors[0].Mode = (Encounter.Mode)System.Enum.Parse(typeof(Encounter.Mode), values[3]);
					encounter.Actors[1].Mode = (Encounter.Mode)System.Enum.Parse(typeof(Encounter.Mode), values[4]);
				}
				// Validate both sides decisions...
				Diagnostics.Assert(Encounter.Mode.Undefined != encounter.Actors[0].Mode);
				Diagnostics.Assert(Encounter.Mode.Undefined != encounter.Actors[1].Mode);
				//\note One player hosts the encounter...
				if (encounter.Actors[initiator].Empire == this.Empire)
				{
					Diagnostics.Log(
						"[DepartmentOfDefense][Encounters] ResolveEncounterProcessor: hosting "
						+ "encounter (" + encounter.ID + ")", "(said " + this.PlayerController.Player.Name + "...)");
					encounter.Host = true;
				}
				else
				{
					Diagnostics.Log(
						"[DepartmentOfDefense][Encounters] ResolveEncounterProcessor: not hosting "
						+ "encounter (" + encounter.ID + ")", "(said " + this.PlayerController.Player.Name + "...)");
				}
				/// Validate encounter orders...
				if (Encounter.Mode.Interactive == encounter.Actors[encounter.WhoAmI].Mode)
				{
					foreach (KeyValuePair<string, Encounter> pair in this.encounters)
					{
						if (encounter == pair.Value)
						{
							continue;
						}
						if (Encounter.Mode.Interactive == pair.Value.Actors[encounter.WhoAmI].Mode)
						{
							Diagnostics.LogWarning("[DepartmentOfDefense][Encounters] "
								+ "ResolveEncounterProcessor: forcing encounter mode to 'simulated' "
								+ "because another one is already interactive.");
							encounter.Actors[encounter.WhoAmI].Mode = Encounter.Mode.Simulated;
							break;
						}
					}
				}
				// The simulated case also covers any unexpected mode, and it starts a coroutine
				// only on the host, so a non-host simulated side stays inactive and waits.
				switch (encounter.Actors[encounter.WhoAmI].Mode)
				{
					case Encounter.Mode.Interactive:
						encounter.Processor = Coroutine.StartCoroutine(
							this.ResolveInteractiveEncounterAsync(encounter));
						encounter.Active = true;
						break;
					case Encounter.Mode.Simulated:
					default:
						if (encounter.Host)
						{
							encounter.Processor = Coroutine.StartCoroutine(
								this.ResolveSimulatedEncounterAsync(encounter));
							encounter.Active = true;
						}
						break;
				}
				//\note One should note that the encounter remains 'alive' (active) through both
				// if the encounter is interactive.
				return;
			}
			Diagnostics.LogError("[DepartmentOfDefense][Encounters] ResolveEncounterProcessor: pending "
				+ "encounter (" + id + ") was not found.");
		}
		catch (Exception error)
		{
			Diagnostics.LogError("[DepartmentOfDefense][Encounters] ResolveEncounterProcessor: "
				+ "exception caught.", error.ToString());
		}
	}
}
