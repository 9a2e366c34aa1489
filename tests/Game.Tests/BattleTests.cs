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
		this.NextTurn();
		int enemyShips = this.enemy.DepartmentOfDefense.Fleets.Where(fleet => fleet != null && fleet.Orbit == system).Sum(fleet => fleet.GetShipsCount());

		BattleReport report = this.Fight(mine, null);

		BattleReport.EmpireInfo myInfo = report.EmpireInfos.Single(info => info.Empire == this.me);
		BattleReport.EmpireInfo enemyInfo = report.EmpireInfos.Single(info => info.Empire == this.enemy);
		Assert.Equal(BattleReport.Result.Win, myInfo.Result);
		Assert.Equal(BattleReport.Result.Lose, enemyInfo.Result);
		Assert.Equal(3f, myInfo.NumberOfShips + myInfo.NumberOfShipsLost);
		Assert.Equal(enemyShips, enemyInfo.NumberOfShips + enemyInfo.NumberOfShipsLost);
		Assert.True(0 < enemyInfo.NumberOfShipsLost);
		// The destroyed ships have left their fleets; the enemy's survivors, if any, retreat.
		Assert.Equal(myInfo.NumberOfShips, mine.GetShipsCount());
		Assert.Equal(enemyInfo.NumberOfShips, enemyInfo.FleetInfos.Sum(info => info.Fleet.GetShipsCount()));
		Assert.All(enemyInfo.FleetInfos.Where(info => 0 < info.Fleet.GetShipsCount()), info => Assert.True(info.Fleet.Tags.Contains("Retreat")));

		// With no defender left in orbit, the winner lays siege to the system.
		GameHost.RunUntil(() => 0f == system.GetDefenseMP(), 2000);
		Assert.True(this.me.DepartmentOfDefense.OrderStartSystemInvasion(system));
		GameHost.RunUntil(() => system.Invader == this.me, 200);
	}

	[Fact]
	public void AFleetThatRetreatsLeavesTheBattleAndIsNotDestroyed()
	{
		this.StartAtWar();
		StarSystem system = this.enemy.HomeSystem;
		Fleet mine = BattleTests.Spawn(this.me, system, 1);
		BattleTests.Spawn(this.enemy, system, 3);
		this.NextTurn();

		BattleReport report = this.Fight(mine, "BattleTechAction0");

		// The retreat is played in the first phase and the battle ends with it, lost, the ship alive; the
		// fleet then leaves the system for a neighbouring one.
		Assert.Equal(0, report.LastPhaseIndex);
		BattleReport.EmpireInfo myInfo = report.EmpireInfos.Single(info => info.Empire == this.me);
		Assert.Equal(BattleReport.Result.Lose, myInfo.Result);
		Assert.Equal(1f, myInfo.NumberOfShips);
		Assert.Contains(mine, this.me.DepartmentOfDefense.Fleets);
		Assert.Equal(1, mine.GetShipsCount());
		Assert.True(mine.Tags.Contains("Retreat"));
		GameHost.RunUntil(() => mine.Orbit != system, 2000);
	}

	[Fact]
	public void AnInteractiveBattleRunsPhaseByPhaseWithTheCardsThePlayerChoosesThenTheGameGoesOn()
	{
		this.StartAtWar();
		StarSystem system = this.enemy.HomeSystem;
		Fleet mine = BattleTests.Spawn(this.me, system, 3);
		BattleTests.Spawn(this.enemy, system, 1);
		this.NextTurn();
		BattleView view = (BattleView)_Services.GetService<IViewService>().FindByName("BattleView");
		List<string> played = new List<string>();
		List<bool> enemyPlayed = new List<bool>();
		BattleView.PhaseEventHandler see = delegate(object sender, BattlePhase phase)
		{
			// As the battle screen does: the cards played in this phase are seen.
			Encounter encounter = view.BattleManager.BattleEncounter.Encounter;
			BattleEvent_BattleCard card = phase.BattleEvents.OfType<BattleEvent_BattleCard>().SingleOrDefault(battleEvent => battleEvent.Index == encounter.WhoAmI);
			played.Add(null != card ? (string)card.BattleCard.Name : null);
			enemyPlayed.Add(null != phase.Interactions[encounter.WhoAmI ^ 1].BattleCard);
		};
		BattleView.PhaseEventHandler choose = delegate(object sender, BattlePhase phase)
		{
			// The lock is the battle screen's last moment to choose the card of a later phase but the report.
			Encounter encounter = view.BattleManager.BattleEncounter.Encounter;
			if (0 < phase.Index && phase.Index + 1 < view.BattleManager.BattleSequence.BattlePhases.Length)
			{
				this.Choose(encounter, phase.Index, encounter.WhoAmI, "BattleTechAction2");
			}
		};
		view.BeginPhase += see;
		view.LockPhase += choose;

		BattleReport report = this.Fight(mine, "BattleTechAction1", Encounter.Mode.Interactive);
		view.BeginPhase -= see;
		view.LockPhase -= choose;

		Assert.Equal(new[] { "BattleTechAction1", "BattleTechAction2", "BattleTechAction2", null }, played);
		Assert.True(enemyPlayed[0]);
		BattleReport.EmpireInfo myInfo = report.EmpireInfos.Single(info => info.Empire == this.me);
		Assert.Equal(played, myInfo.BattleCards);
		BattleReport.EmpireInfo enemyInfo = report.EmpireInfos.Single(info => info.Empire == this.enemy);
		Assert.Equal(BattleReport.Result.Win, myInfo.Result);
		Assert.Equal(BattleReport.Result.Lose, enemyInfo.Result);
		Assert.True(0 < enemyInfo.NumberOfShipsLost);
		Assert.Equal(myInfo.NumberOfShips, mine.GetShipsCount());
		Assert.All(enemyInfo.FleetInfos.Where(info => 0 < info.Fleet.GetShipsCount()), info => Assert.True(info.Fleet.Tags.Contains("Retreat")));

		// The game goes on to the next turn, and a second battle, where the player chooses no card, ends too.
		BattleTests.Spawn(this.enemy, system, 1);
		this.NextTurn();
		Assert.Equal(BattleReport.Result.Win, this.Fight(mine, null, Encounter.Mode.Interactive).EmpireInfos.Single(info => info.Empire == this.me).Result);
	}

	[Fact]
	public void ACardThatCountersTheOpponentsCardCancelsItAndAppliesItsCounter()
	{
		this.StartAtWar();
		Fleet mine = BattleTests.Spawn(this.me, this.enemy.HomeSystem, 1);
		Fleet theirs = BattleTests.Spawn(this.enemy, this.enemy.HomeSystem, 1);
		// The enemy attacks; the player's copy of the battle is played here, with the cards chosen below.
		Assert.True(this.enemy.DepartmentOfDefense.RequestEncounter(theirs, new[] { mine }));
		Encounter encounter = this.me.DepartmentOfDefense.GetAllEncounters().Last();
		BattleManager battle = encounter.BattleManager;
		// The player plays an assault; the enemy answers with the shields, which counter offensive cards.
		this.Choose(encounter, 0, encounter.WhoAmI, "BattleTechAction1");
		this.Choose(encounter, 0, encounter.WhoAmI ^ 1, "BattleTechAction2");
		List<float[]> values = new List<float[]>();
		ShipModule weapon = mine.Ships[0].ShipModules.First(module => module.Module is WeaponModule);
		battle.TurnDone = (sender, phase, round) => values.Add(new[] { phase.Index, theirs.Ships[0].GetPropertyValue("Armor"), weapon.GetPropertyValue(SimulationObjectProperties.DamageMax) });

		Coroutine coroutine = Coroutine.StartCoroutine(battle.RunBattle());
		while (!coroutine.Finished)
		{
			coroutine.Run();
		}

		BattlePhase first = battle.BattleSequence.BattlePhases[0];
		Assert.True(first.Interactions[encounter.WhoAmI].BattleCard.RuntimeTags.Contains("Countered"));
		Assert.True(first.Interactions[encounter.WhoAmI ^ 1].BattleCard.RuntimeTags.Contains("Counter"));
		// For the first phase the enemy has 20 armor and the player's damage is halved; then it ends.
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
	public void AShotCurveOverKeyTimesPastItsLastKeyInterpolatesLinearly()
	{
		// A shot's interpolator gives its curve the times of its keys, here 2 and 4 seconds into the shot.
		ShotInterpolatorCurve curve = new ShotInterpolatorCurve();
		Assert.Equal(0f, curve.GetYValue(0f, 2f, 4f));
		Assert.Equal(0.5f, curve.GetYValue(0.5f, 2f, 4f));
		Assert.Equal(1f, curve.GetYValue(1f, 2f, 4f));
		// Over its keys, the curve still shapes the interpolation.
		Assert.Equal(0.5f, curve.GetYValue(0.25f, 0f, 2f));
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
	/// The choice of a card for a phase, as the encounter panel sends it for the player (or the opponent).
	/// </summary>
	private void Choose(Encounter encounter, int phase, int actor, string card)
	{
		BattlePhase.Interaction interaction = encounter.BattleManager.BattleSequence.BattlePhases[phase].Interactions[actor];
		interaction.BattleCard = interaction.Deck.Single(battleCard => battleCard.Name == card);
		Empire author = encounter.Actors[actor].Empire;
		author.Player.PlayerController.Mailbox.Send(new Mail(author.Index, encounter.Actors[actor ^ 1].Empire.Index, "Encounter.ActionChoice", string.Format("{0};{1};{2};{3}", encounter.ID, phase, card, actor)));
	}

	private void NextTurn()
	{
		int turn = this.gameService.GameInfo.Turn;
		this.gameService.EndTurn();
		GameHost.RunUntil(() => this.gameService.GameInfo.Turn == turn + 1 && this.gameService.Game.FSM.CurrentState is GameState_Main, 3000);
	}

	/// <summary>
	/// The attack button of the fleet panel: the selected fleet, with its attack point of the turn, attacks
	/// the best defenders in its orbit; the player chooses the card of the first phase and a simulated
	/// battle (or the battle view's, interactive), and the game runs until the report has been applied.
	/// </summary>
	private BattleReport Fight(Fleet fleet, string card, Encounter.Mode mode = Encounter.Mode.Simulated)
	{
		DepartmentOfDefense defense = this.me.DepartmentOfDefense;
		Fleet.SelectFleet(fleet);
		Fleet attacker = defense.ResolveBestAttackerFleet(this.me, Fleet.SelectedFleets);
		Empire defender = this.enemy;
		List<Empire> potentials;
		Assert.True(defense.RequestEncounter(attacker, defense.ResolveBestDefenderFleets(attacker, ref defender, out potentials)));
		Encounter encounter = defense.GetAllEncounters().Last();
		if (null != card)
		{
			this.Choose(encounter, 0, encounter.WhoAmI, card);
		}

		this.me.Player.PlayerController.Mailbox.Send(new Mail(this.me.Index, encounter.Actors[0].Empire.Index, "Encounter.Mode", encounter.ID + ";" + mode));
		// The encounter counts down in real time before it resolves.
		GameHost.RunUntil(() => encounter.Status == "Reported", 1000000);
		return encounter.BattleReport;
	}
}
