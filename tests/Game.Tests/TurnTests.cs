using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The player ends turns in a new game (the end turn button's call); each empire's departments do the
/// turn's work with the data of Public/: economy descriptors, technologies and constructibles.
/// </summary>
[Collection("Game")]
public class TurnTests
{
	private static Empire NewGame(out IGameService gameService)
	{
		GameHost.NewGame(2, 1);
		gameService = _Services.GetService<IGameService>();
		return _Services.GetService<ISessionService>().LocalPlayer.Empire;
	}

	private static void EndTurn(IGameService gameService)
	{
		int turn = gameService.GameInfo.Turn;
		gameService.EndTurn();
		GameHost.RunUntil(() => gameService.GameInfo.Turn == turn + 1 && gameService.Game.FSM.CurrentState is GameState_Main, 3000);
	}

	private static Technology Technology(string name)
	{
		return _Datatables.GetDatatable<ITechnologyElementDatatable>().GetValue(name);
	}

	private static ConstructibleElement Constructible(string name)
	{
		return _Datatables.GetDatatable<IConstructibleElementDatatable>().GetValue(name);
	}

	[Fact]
	public void OverTenTurnsTheEmpireEarnsResearchesBuildsAndGrows()
	{
		IGameService gameService;
		Empire empire = TurnTests.NewGame(out gameService);
		StarSystem home = empire.HomeSystem;
		DepartmentOfScience science = empire.DepartmentOfScience;
		DepartmentOfIndustry industry = empire.DepartmentOfIndustry;
		ConstructionQueue queue = industry.GetConstructionQueueByStarSystem(home);

		// Queueing a technology queues its missing prerequisite first.
		Assert.True(science.OrderQueueResearch(TurnTests.Technology("TechnologyIndustry")));
		float scienceSpent = 0f, productionSpent = -1f;
		int constructed = 0;
		for (int turn = 0; turn < 10; turn++)
		{
			float population = home.GetPropertyValue("Population");
			float laboratories = home.ContainsImprovement("StarSystemImprovementLaboratory") ? 1f : 0f;
			float industryBonus = science.IsTechnologyUnlocked("TechnologyIndustry") ? 1.5f : 1f;
			Assert.Equal(population * 2f + 5f * laboratories, empire.GetPropertyValue("ScienceNet"));
			Assert.Equal(population * 2f - laboratories, empire.GetPropertyValue("MoneyNet"));
			Assert.Equal(population * 3f * industryBonus, home.GetPropertyValue("Production"));
			if (productionSpent < 0f && science.IsTechnologyUnlocked("TechnologyColonization"))
			{
				Assert.True(industry.OrderQueueConstruction(TurnTests.Constructible("StarSystemImprovementLaboratory"), home));
				Assert.True(industry.OrderQueueConstruction(TurnTests.Constructible("Colonize"), home, home.Planets[1]));
				productionSpent = queue.OverProduction;
			}

			float bank = empire.DepartmentOfTheTreasury.BankAccount;
			float moneyNet = empire.GetPropertyValue("MoneyNet");
			float growth = home.CurrentGrowth + home.GetPropertyValue("FoodSurplus");
			float needed = home.NeededGrowthForPopulationPlusOne;
			scienceSpent += empire.GetPropertyValue("ScienceNet");
			productionSpent += (productionSpent < 0f) ? 0f : home.GetPropertyValue("Production");
			TurnTests.EndTurn(gameService);

			Assert.Equal(turn + 1, gameService.GameInfo.Turn);
			Assert.Equal(bank + moneyNet, empire.DepartmentOfTheTreasury.BankAccount);
			// A technology completes on the first turn that the science spent covers its cost and those queued before it.
			Assert.Equal(scienceSpent >= 30f, science.IsTechnologyUnlocked("TechnologyColonization"));
			Assert.Equal(scienceSpent >= 90f, science.IsTechnologyUnlocked("TechnologyIndustry"));
			// So does a construction, with the production the queue had kept.
			Assert.Equal(productionSpent >= 40f, home.ContainsImprovement("StarSystemImprovementLaboratory"));
			Assert.Equal(productionSpent >= 70f, home.Planets[1].IsColonized);
			// The system grows by one when its growth reaches the need of one more population.
			bool grows = growth >= needed && population < home.GetPropertyValue("MaxSystemPopulation");
			Assert.Equal(population + (grows ? 1f : 0f), home.GetPropertyValue("Population"));
			constructed = home.Improvements.Count;
		}

		Assert.Equal(10, gameService.GameInfo.Turn);
		Assert.True(science.IsTechnologyUnlocked("TechnologyIndustry"));
		Assert.Equal(2, constructed);
		Assert.Equal(2, home.Planets.Count(planet => planet.IsColonized));
		Assert.True(home.Planets[1].GetPropertyValue("Population") >= 1f);
		Assert.True(home.GetPropertyValue("Population") > 5f);
		Assert.Equal(0, queue.Length);
	}

	[Fact]
	public void ResearchFollowsCostsAndPrerequisites()
	{
		IGameService gameService;
		Empire empire = TurnTests.NewGame(out gameService);
		DepartmentOfScience science = empire.DepartmentOfScience;
		Technology industry = TurnTests.Technology("TechnologyIndustry");

		// Its prerequisite not researched yet, the technology is not available; its path costs both.
		Assert.Equal(global::Technology.State.Unknown, science.GetTechnologyAccessibility(industry));
		var path = new System.Collections.Generic.List<Technology>();
		Assert.Equal(90f, science.FindResearchPath(_Datatables.GetDatatable<ITechnologyElementDatatable>(), industry, ref path));
		Assert.Equal(new[] { "TechnologyColonization", "TechnologyIndustry" }, path.Select(technology => (string)technology.Name));
		Assert.Equal(5, science.GetTechnologyTurnCost(TurnTests.Technology("TechnologyColonization")));

		// A technology whose path prerequisite the empire does not meet is refused.
		Technology xenology = TurnTests.Technology("TechnologyXenology");
		Assert.Equal(global::Technology.State.Invalid, science.GetTechnologyState(xenology));
		Assert.False(science.OrderQueueResearch(xenology));

		// Researched, it is refused again.
		Assert.True(science.OrderQueueResearch(TurnTests.Technology("TechnologyColonization")));
		TurnTests.EndTurn(gameService);
		Assert.Equal(1, science.Queue.Length);
		Assert.Equal(6f, science.Queue.Peek().Progress);
		while (!science.IsTechnologyUnlocked("TechnologyColonization"))
		{
			TurnTests.EndTurn(gameService);
		}

		Assert.Equal(global::Technology.State.Available, science.GetTechnologyAccessibility(industry));
		Assert.False(science.OrderQueueResearch(TurnTests.Technology("TechnologyColonization")));
	}

	[Fact]
	public void CancellingAResearchKeepsQueuedTechnologiesWhosePrerequisiteIsResearched()
	{
		IGameService gameService;
		Empire empire = TurnTests.NewGame(out gameService);
		DepartmentOfScience science = empire.DepartmentOfScience;
		science.DirectUnlockTechnology("TechnologyColonization");

		Assert.True(science.OrderQueueResearch(TurnTests.Technology("TechnologyScienceVictory")));
		PlayerLoop.Run(null, 5);
		Assert.Equal(2, science.Queue.Length);

		// Only the cancelled technology leaves the queue; the one before it, its prerequisite researched, stays.
		Assert.True(science.OrderCancelResearch(TurnTests.Technology("TechnologyScienceVictory")));
		PlayerLoop.Run(null, 5);
		Assert.Equal(1, science.Queue.Length);
		Assert.Equal("TechnologyIndustry", (string)science.Queue.Peek().Technology.Name);
	}

	[Fact]
	public void ConstructionsThatAreNotAllowedOrAffordableAreRefused()
	{
		IGameService gameService;
		Empire empire = TurnTests.NewGame(out gameService);
		StarSystem home = empire.HomeSystem;
		DepartmentOfIndustry industry = empire.DepartmentOfIndustry;
		ConstructibleElement laboratory = TurnTests.Constructible("StarSystemImprovementLaboratory");

		// Not unlocked yet.
		Assert.False(industry.OrderQueueConstruction(laboratory, home));
		empire.DepartmentOfScience.DirectUnlockTechnology("TechnologyColonization");

		// The refinery needs a strategic resource the empire does not have; a colonized planet is not colonized again.
		Assert.False(industry.OrderQueueConstruction(TurnTests.Constructible("StarSystemImprovementRefinery"), home));
		Assert.False(industry.OrderQueueConstruction(TurnTests.Constructible("Colonize"), home, home.Planets[0]));
		Assert.Equal(Mathf.CeilToInt(40f / home.GetPropertyValue("Production")), industry.GetConstructibleElementTurnCost(home, laboratory));

		// A unique improvement is queued once; a farm goes after it.
		Assert.True(industry.OrderQueueConstruction(laboratory, home));
		Assert.True(industry.OrderQueueConstruction(laboratory, home));
		Assert.True(industry.OrderQueueConstruction(TurnTests.Constructible("PlanetInfrastructureFarm"), home, home.Planets[0]));
		PlayerLoop.Run(null, 5);
		ConstructionQueue queue = industry.GetConstructionQueueByStarSystem(home);
		Assert.Equal(2, queue.Length);

		// Buying it out costs more dust than the empire has: the order changes nothing.
		Assert.True(industry.GetConstructionBuyCost(queue.Peek()) > empire.DepartmentOfTheTreasury.BankAccount);
		Assert.True(industry.OrderBuyConstructionAt(home, 0));
		PlayerLoop.Run(null, 5);
		Assert.Equal(0f, queue.Peek().Progress);
		Assert.Equal(0f, empire.DepartmentOfTheTreasury.BankAccount);
		Assert.Equal(0f, empire.DepartmentOfTheTreasury.PendingMoneyTransfer);

		// Built, the unique improvement cannot be queued again, and the farm adds its food to the system's.
		while (0 < queue.Length)
		{
			TurnTests.EndTurn(gameService);
		}

		Assert.True(home.ContainsImprovement("StarSystemImprovementLaboratory"));
		Assert.False(industry.OrderQueueConstruction(laboratory, home));
		Assert.Equal(home.GetPropertyValue("Population") * 2f + 5f, home.GetPropertyValue("Food"));
	}

	[Fact]
	public void AQueuedConstructionKeepsItsTags()
	{
		IGameService gameService;
		Empire empire = TurnTests.NewGame(out gameService);
		StarSystem home = empire.HomeSystem;
		DepartmentOfIndustry industry = empire.DepartmentOfIndustry;
		empire.DepartmentOfScience.DirectUnlockTechnology("TechnologyColonization");

		// The AI queues what it asks for with tags: the only one, and the first of two, are kept.
		Assert.True(industry.OrderQueueConstruction(TurnTests.Constructible("StarSystemImprovementLaboratory"), home, null, new Tags("Science")));
		Assert.True(industry.OrderQueueConstruction(TurnTests.Constructible("Colonize"), home, home.Planets[1], new Tags("Expansion,Food")));
		PlayerLoop.Run(null, 5);
		ConstructionQueue queue = industry.GetConstructionQueueByStarSystem(home);
		Assert.Equal(2, queue.Length);
		Assert.Equal("Science", queue.PeekAt(0).ConstructionTags.ToString());
		Assert.Equal("Expansion,Food", queue.PeekAt(1).ConstructionTags.ToString());
	}

	[Fact]
	public void ABuyOrderFindsItsConstructionAfterACancelShortenedTheQueue()
	{
		IGameService gameService;
		Empire empire = TurnTests.NewGame(out gameService);
		StarSystem home = empire.HomeSystem;
		DepartmentOfIndustry industry = empire.DepartmentOfIndustry;
		empire.DepartmentOfScience.DirectUnlockTechnology("TechnologyColonization");
		Assert.True(industry.OrderQueueConstruction(TurnTests.Constructible("StarSystemImprovementLaboratory"), home));
		Assert.True(industry.OrderQueueConstruction(TurnTests.Constructible("Colonize"), home, home.Planets[1]));
		PlayerLoop.Run(null, 5);
		ConstructionQueue queue = industry.GetConstructionQueueByStarSystem(home);
		Construction colonize = queue.PeekAt(1);
		float cost = industry.GetConstructionBuyCost(colonize);
		Assert.True(empire.DepartmentOfTheTreasury.TransferMoney(cost));

		// The head is cancelled and the second one bought in the same turn: the buy order, its index
		// now past the queue's end, buys the construction that it names.
		Assert.True(industry.OrderCancelConstructionAt(home, 0));
		Assert.True(industry.OrderBuyConstructionAt(home, 1));
		PlayerLoop.Run(null, 5);
		Assert.Equal(1, queue.Length);
		Assert.Same(colonize, queue.Peek());
		Assert.False(colonize.Locked);
		Assert.Equal(colonize.ConstructibleElement.GetCost(empire, colonize.Context), colonize.Progress);
		Assert.Equal(0f, empire.DepartmentOfTheTreasury.BankAccount);
		Assert.Equal(0f, empire.DepartmentOfTheTreasury.PendingMoneyTransfer);
	}

	[Fact]
	public void AnEndlessImprovementGivesItsBonusOnlyWhileItHeadsTheQueue()
	{
		IGameService gameService;
		Empire empire = TurnTests.NewGame(out gameService);
		StarSystem home = empire.HomeSystem;
		DepartmentOfIndustry industry = empire.DepartmentOfIndustry;
		ConstructionQueue queue = industry.GetConstructionQueueByStarSystem(home);
		float science = home.GetPropertyValue("Science");
		ConstructibleElement endless;
		System.Action remove = TurnTests.AddEndlessImprovement(empire, out endless);
		try
		{
			// Queued, it heads the queue and gives the laboratory's science; a cleared queue ends it.
			Assert.True(industry.OrderQueueConstruction(endless, home));
			PlayerLoop.Run(null, 5);
			Assert.Equal(1, queue.Length);
			Assert.Equal(science + 5f, home.GetPropertyValue("Science"));
			Assert.True(industry.OrderClearQueue(home));
			PlayerLoop.Run(null, 5);
			Assert.Equal(0, queue.Length);
			Assert.Equal(science, home.GetPropertyValue("Science"));

			// So does it when it is inserted at the head of the empty queue.
			Assert.True(industry.OrderInsertConstruction(0, endless, home));
			PlayerLoop.Run(null, 5);
			Assert.Equal(1, queue.Length);
			Assert.Equal(science + 5f, home.GetPropertyValue("Science"));
		}
		finally
		{
			remove();
		}
	}

	/// <summary>
	/// Adds to the constructibles an endless improvement (a StarSystemInfiniteImprovement, which
	/// Public/ holds none of) that gives the laboratory's descriptor, unlocked for the empire; the
	/// action returned takes it out again.
	/// </summary>
	private static System.Action AddEndlessImprovement(Empire empire, out ConstructibleElement endless)
	{
		const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
		var table = (ConstructibleElementDatatable)typeof(ConstructibleDatabase).GetField("constructibles", Private).GetValue(_Datatables.GetDatatable<IConstructibleElementDatatable>());
		var categories = (System.Collections.Generic.Dictionary<StaticString, System.Collections.Generic.List<ConstructibleElement>>)typeof(ConstructibleElementDatatable).GetField("constructibleElementsByCategory", Private).GetValue(table);
		ConstructibleElement element = new ConstructibleElement_SystemImprovement_Infinite();
		element.Name = new StaticString("StarSystemImprovementEndlessLaboratory");
		element.Descriptors = new[] { "StarSystemImprovementLaboratory" };
		table.Deserialize(new[] { element });
		empire.DepartmentOfScience.UnlockElement(element.Name);
		endless = element;
		return () =>
		{
			table.Remove(element.Name);
			categories[element.Category].Remove(element);
		};
	}

	[Fact]
	public void TradeRoutesAndTaxesChangeTheDustIncome()
	{
		IGameService gameService;
		Empire empire = TurnTests.NewGame(out gameService);
		StarSystem home = empire.HomeSystem;
		Empire other = empire.Galaxy.Empires.First(candidate => candidate != empire && candidate.HomeSystem != null);
		float systemDust = home.GetPropertyValue("Population") * 2f;
		Assert.Equal(systemDust, home.GetPropertyValue("Money"));

		// At peace with an empire whose system it knows, the home system trades with it.
		empire.DepartmentOfForeignAffairs.ChangeDiplomaticStatusFor(other, DiplomaticStatusDatatableElement.Peace);
		other.DepartmentOfForeignAffairs.ChangeDiplomaticStatusFor(empire, DiplomaticStatusDatatableElement.Peace);
		empire.DepartmentOfTheInterior.OnSystemExplored(other.HomeSystem);
		TurnTests.EndTurn(gameService);
		TradeRoute route = empire.DepartmentOfCommerce.GetTradeRoutes(home).Single();
		Assert.Same(other.HomeSystem, route.DestinationSystem);
		Assert.True(route.GetDustGain() > 0f);
		systemDust = home.GetPropertyValue("Population") * 2f;
		Assert.Equal(systemDust + route.GetDustGain(), home.GetPropertyValue("Money"), 3);
		Assert.Equal(home.GetPropertyValue("Population") * 2f + route.GetScienceGain(), home.GetPropertyValue("Science"), 3);

		// Without taxes the systems give no dust, the empire's approval rises, and the bank account stays.
		float approval = home.GetPropertyValue("Approval");
		Assert.True(empire.DepartmentOfTheTreasury.OrderChangeTax(0f));
		PlayerLoop.Run(null, 5);
		Assert.Equal(0f, empire.GetPropertyValue("MoneyNet"));
		Assert.Equal(approval + 20f, home.GetPropertyValue("Approval"));
		float bank = empire.DepartmentOfTheTreasury.BankAccount;
		TurnTests.EndTurn(gameService);
		Assert.Equal(bank, empire.DepartmentOfTheTreasury.BankAccount);
	}

	[Fact]
	public void BoostingAResearchCostsMoreTheMoreOfItsCostIsLeft()
	{
		IGameService gameService;
		Empire empire = TurnTests.NewGame(out gameService);
		DepartmentOfScience science = empire.DepartmentOfScience;
		Assert.True(science.OrderQueueResearch(TurnTests.Technology("TechnologyColonization")));
		PlayerLoop.Run(null, 5);
		Research research = science.Queue.Peek();
		float boostCost = research.BoostCost;
		Assert.True(boostCost > 0f);

		// A turn of science leaves less of its cost, and the boost costs less.
		TurnTests.EndTurn(gameService);
		Assert.True(research.RemainingCost < 30f);
		Assert.True(research.BoostCost > 0f && research.BoostCost < boostCost);
	}
}
