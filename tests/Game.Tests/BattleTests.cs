using System.Collections.Generic;
using System.Linq;
using Xunit;

[Collection("Game")]
public class BattleTests
{
	private IGameService gameService;
	private Empire me;
	private Empire enemy;

	[Fact]
	public void TheStrongerFleetWinsTheLoserLosesItsShipsAndTheWinnerMayInvade()
	{
		this.StartAtWar();
		StarSystem system = this.enemy.HomeSystem;
		Fleet mine = BattleTests.Spawn(this.me, system, 3);
		BattleTests.Spawn(this.enemy, system, 1);
		int enemyShips = this.enemy.DepartmentOfDefense.Fleets.Where(fleet => fleet != null && fleet.Orbit == system).Sum(fleet => fleet.Ships.Length);

		BattleReport report = this.Fight(mine, null);

		BattleReport.EmpireInfo myInfo = report.EmpireInfos.Single(info => info.Empire == this.me);
		BattleReport.EmpireInfo enemyInfo = report.EmpireInfos.Single(info => info.Empire == this.enemy);
		Assert.Equal(BattleReport.Result.Win, myInfo.Result);
		Assert.Equal(BattleReport.Result.Lose, enemyInfo.Result);
		Assert.Equal(enemyShips, (int)enemyInfo.NumberOfShipsLost);
		Assert.Equal(3, (int)(myInfo.NumberOfShips + myInfo.NumberOfShipsLost));
		// The destroyed ships leave their fleets: the enemy has none left in the system.
		Assert.Equal((int)myInfo.NumberOfShips, mine.Ships.Length);
		Assert.DoesNotContain(this.enemy.DepartmentOfDefense.Fleets, fleet => fleet != null && fleet.Orbit == system && fleet.Ships.Length > 0);

		// With no defender left in orbit, the winner lays siege to the system.
		Assert.True(this.me.DepartmentOfDefense.OrderStartSystemInvasion(system));
		GameHost.RunUntil(() => system.Invader == this.me, 200);
	}

	[Fact]
	public void ACardThatCountersTheOpponentsCardCancelsItAndAppliesItsCounter()
	{
		this.StartAtWar();
		Fleet mine = BattleTests.Spawn(this.me, this.enemy.HomeSystem, 1);
		Fleet theirs = BattleTests.Spawn(this.enemy, this.enemy.HomeSystem, 1);
		Encounter encounter = this.Request(mine);
		BattleManager battle = encounter.BattleManager;
		// The player plays the shields (they counter offensive cards); the opponent answers with an assault.
		this.Choose(encounter, 0, encounter.WhoAmI, "BattleTechAction2");
		this.Choose(encounter, 0, encounter.WhoAmI ^ 1, "BattleTechAction1");
		List<float[]> values = new List<float[]>();
		ShipModule weapon = theirs.Ships[0].ShipModules.First(module => module.Module is WeaponModule);
		battle.TurnDone = (sender, phase, round) => values.Add(new[] { phase.Index, mine.Ships[0].GetPropertyValue("Armor"), weapon.GetPropertyValue(SimulationObjectProperties.DamageMax) });

		BattleTests.Run(battle);

		BattlePhase first = battle.BattleSequence.BattlePhases[0];
		Assert.True(first.Interactions[encounter.WhoAmI].BattleCard.RuntimeTags.Contains("Counter"));
		Assert.True(first.Interactions[encounter.WhoAmI ^ 1].BattleCard.RuntimeTags.Contains("Countered"));
		// In the first phase the shields give 20 armor and halve the opponent's damage; then they end.
		Assert.All(values.Where(value => value[0] == 0), value => Assert.Equal(new[] { 0f, 20f, 6f }, value));
		Assert.All(values.Where(value => value[0] == 1), value => Assert.Equal(new[] { 1f, 0f, 12f }, value));
	}

	[Fact]
	public void DefensesAndArmorTakeTheirValuesOffTheDamageThatHits()
	{
		this.StartAtWar();
		Fleet mine = BattleTests.Spawn(this.me, this.enemy.HomeSystem, 1);
		Fleet theirs = BattleTests.Spawn(this.enemy, this.enemy.HomeSystem, 1);
		theirs.SimulationObject.AddDescriptor(_Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>().GetValue("BattleCardShields"));
		BattleSimulation simulation = new BattleSimulation();
		simulation.Load(new[] { mine, theirs });
		BattleSimulation_Ship target = simulation.BattleSimulationFleets[1].Ships[0];
		for (int round = 0; round < 4; round++)
		{
			float health = target.Health;
			simulation.DoTurns(1);
			float hits = target.TouchedSalvosByWeaponClasses.Values.SelectMany(salvos => salvos).Where(salvo => salvo.WillTouch && !salvo.IsIntercepted).Sum(salvo => salvo.LivingProjectiles * salvo.DamagePerProjectile);
			// The shield absorbs 5 and the armor soaks 20 of what hits each round.
			Assert.Equal(System.Math.Max(0f, hits - 5f - 20f), health - target.Health, 3);
		}

		Assert.True(target.Health < target.MaxHealthProperty.Value);
	}

	[Fact]
	public void AFleetThatRetreatsLeavesTheBattleAndIsNotDestroyed()
	{
		this.StartAtWar();
		StarSystem system = this.enemy.HomeSystem;
		Fleet mine = BattleTests.Spawn(this.me, system, 1);
		BattleTests.Spawn(this.enemy, system, 3);

		BattleReport report = this.Fight(mine, "BattleTechAction0");

		// The retreat is played in the first phase, and the battle ends there, lost but with the ship alive.
		Assert.Equal(0, report.LastPhaseIndex);
		BattleReport.EmpireInfo myInfo = report.EmpireInfos.Single(info => info.Empire == this.me);
		Assert.Equal(BattleReport.Result.Lose, myInfo.Result);
		Assert.Equal(1, (int)myInfo.NumberOfShips);
		Assert.Contains(mine, this.me.DepartmentOfDefense.Fleets);
		Assert.Single(mine.Ships);
		Assert.True(mine.Tags.Contains("Retreat"));
	}

	/// <summary>
	/// A new game of two empires, the player's declared at war with the other.
	/// </summary>
	private void StartAtWar()
	{
		GameHost.NewGame(2, 1);
		this.gameService = _Services.GetService<IGameService>();
		this.me = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		this.enemy = this.gameService.Game.Galaxy.Empires.First(empire => empire != this.me && empire.EmpirePlayerType == Empire.PlayerType.AI);
		Assert.True(this.me.DepartmentOfForeignAffairs.OrderChangeStatus(this.enemy, DiplomaticStatusDatatableElement.War));
		GameHost.RunUntil(() => null != this.me.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(this.enemy) && this.me.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(this.enemy).Name == DiplomaticStatusDatatableElement.War, 200);
	}

	/// <summary>
	/// A fleet of new attackers in the system, made as the game's start makes the starting fleets.
	/// </summary>
	private static Fleet Spawn(Empire empire, StarSystem system, int count)
	{
		DepartmentOfDefense defense = empire.DepartmentOfDefense;
		Fleet fleet = defense.CreateFleet(defense.GenerateFleetName(), system.Index, string.Empty);
		List<Ship> ships = new List<Ship>();
		for (int index = 0; index < count; index++)
		{
			Ship ship = defense.CreateShip(defense.GetShipDesignByName("ShipDesignAttacker"));
			ship.Index = index;
			ship.Fleet = fleet;
			ships.Add(ship);
		}

		fleet.Ships = ships.ToArray();
		foreach (Ship ship in fleet.Ships)
		{
			fleet.SimulationObject.AddObject(ship.SimulationObject);
			ship.SimulationObject.RefreshLocalProperties();
			ship.ResetHealth();
		}

		return fleet;
	}

	/// <summary>
	/// The attack button of the fleet panel: the selected fleet attacks the best defenders in its orbit.
	/// </summary>
	private Encounter Request(Fleet fleet)
	{
		DepartmentOfDefense defense = this.me.DepartmentOfDefense;
		Fleet.SelectFleet(fleet);
		Fleet attacker = defense.ResolveBestAttackerFleet(this.me, Fleet.SelectedFleets);
		Empire defender = this.enemy;
		List<Empire> potentials;
		Assert.True(defense.RequestEncounter(attacker, defense.ResolveBestDefenderFleets(attacker, ref defender, out potentials)));
		return defense.GetAllEncounters().Last();
	}

	/// <summary>
	/// The choice of a card for a phase, as the encounter panel sends it for the player (or the opponent).
	/// </summary>
	private void Choose(Encounter encounter, int phase, int actor, string card)
	{
		BattlePhase.Interaction interaction = encounter.BattleManager.BattleSequence.BattlePhases[phase].Interactions[actor];
		interaction.BattleCard = interaction.Deck.Single(battleCard => battleCard.Name == card);
		Empire author = encounter.Actors[actor].Empire;
		author.Player.PlayerController.Mailbox.Send(new Mail(author.Index, encounter.Actors[actor ^ 1].Empire.Index, "Encounter.ActionChoice", string.Format("{0};{1};{2};{3}", encounter.ID, phase, card, actor)));
	}

	/// <summary>
	/// The fleet attacks at the next turn, when it has its attack point, the player chooses the card of the
	/// first phase and a simulated battle, and the turn runs until the report has been applied.
	/// </summary>
	private BattleReport Fight(Fleet fleet, string card)
	{
		int turn = this.gameService.GameInfo.Turn;
		this.gameService.EndTurn();
		GameHost.RunUntil(() => this.gameService.GameInfo.Turn == turn + 1 && this.gameService.Game.FSM.CurrentState is GameState_Main, 3000);
		Encounter encounter = this.Request(fleet);
		if (null != card)
		{
			this.Choose(encounter, 0, encounter.WhoAmI, card);
		}

		this.me.Player.PlayerController.Mailbox.Send(new Mail(this.me.Index, encounter.Actors[0].Empire.Index, "Encounter.Mode", encounter.ID + ";" + Encounter.Mode.Simulated));
		// The encounter counts down in real time before it resolves.
		GameHost.RunUntil(() => encounter.Status == "Reported", 1000000);
		return encounter.BattleReport;
	}

	private static void Run(BattleManager battle)
	{
		Coroutine coroutine = Coroutine.StartCoroutine(battle.RunBattle());
		while (!coroutine.Finished)
		{
			coroutine.Run();
		}
	}
}
