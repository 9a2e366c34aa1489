using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The player meets an AI empire, declares war, agrees a cease-fire and a peace, trades a technology,
/// and recruits a hero for its home system; then the rules those rest on: the terms each status allows,
/// the AI's answers by its attitude and the deal's price, and the costs of heroes.
/// </summary>
[Collection("Game")]
public class DiplomacyTests
{
	private static void EndTurn(IGameService gameService)
	{
		int turn = gameService.GameInfo.Turn;
		gameService.EndTurn();
		GameHost.RunUntil(() => gameService.GameInfo.Turn == turn + 1 && gameService.Game.FSM.CurrentState is GameState_Main, 3000);
	}

	private static Empire NewGame(uint seed, out Empire ai, out IGameService gameService)
	{
		GameHost.NewGame(2, seed);
		gameService = _Services.GetService<IGameService>();
		ai = gameService.Game.Galaxy.Empires[2];
		return _Services.GetService<ISessionService>().LocalPlayer.Empire;
	}

	private static string Status(Empire empire, Empire other)
	{
		DiplomaticStatusDatatableElement status = empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(other);
		return (status == null) ? null : (string)status.Name;
	}

	/// <summary>
	/// The terms the negotiation screen lists for what the giver would give the receiver.
	/// </summary>
	private static Term[] Terms(string name, Empire giver, Empire receiver)
	{
		Term template = _Datatables.GetDatatable<IDatatable<Term>>().GetValue(name);
		return template.BuildPossibleTermsFor(giver, receiver).Where(term => term.CheckPrerequisites(giver, giver, receiver)).ToArray();
	}

	/// <summary>
	/// The screen's offer, and the answer mailed back; an accepted contract is signed by the next frames.
	/// </summary>
	private static string Offer(Empire empire, Empire other, Term[] yours, Term[] theirs)
	{
		Mailbox mailbox = empire.Player.PlayerController.Mailbox;
		int mails = mailbox.Inbox.Count;
		empire.DepartmentOfForeignAffairs.OfferContract(yours.ToList(), theirs.ToList(), other);
		PlayerLoop.Run(null, 10);
		Mail answer = mailbox.Inbox.Skip(mails).LastOrDefault(mail => mail.From == other.Index && mail.Subject.StartsWith("Event.Contract"));
		return (answer == null) ? null : answer.Subject + ((answer.Body.Contains("##")) ? answer.Body.Substring(answer.Body.IndexOf("##")) : string.Empty);
	}

	[Fact]
	public void ThePlayerMakesWarThenPeaceTradesATechnologyAndRecruitsAHero()
	{
		IGameService gameService;
		Empire ai;
		Empire empire = DiplomacyTests.NewGame(11, out ai, out gameService);
		Galaxy galaxy = gameService.Game.Galaxy;
		StarSystem home = empire.HomeSystem;
		AILayer_Attitude attitude = ((AI_Empire)ai.EmpireAI).AttitudeLayer;
		DepartmentOfEducation education = empire.DepartmentOfEducation;

		// Seed 11: the scout goes 2, 11, 10, 6 to the AI's home system 1; arriving there is the first contact.
		Fleet scout = empire.DepartmentOfDefense.Fleets[0];
		foreach (int next in new[] { 11, 10, 6, 1 })
		{
			Assert.Null(DiplomacyTests.Status(empire, ai));
			while (scout.Orbit != galaxy.StarSystems[next])
			{
				empire.DepartmentOfTransportation.MoveFleetInstruction(scout, galaxy.StarSystems[next]);
				GameHost.RunUntil(() => scout.Scheduler.Current == null && scout.Scheduler.Instructions.Count == 0 && !scout.Scheduler.WaitingForOrder);
				if (scout.Orbit != galaxy.StarSystems[next])
				{
					DiplomacyTests.EndTurn(gameService);
				}
			}
		}

		Assert.Same(ai.HomeSystem, scout.Orbit);
		GameHost.RunUntil(() => DiplomacyTests.Status(ai, empire) == "ColdWar");
		Assert.Equal("ColdWar", DiplomacyTests.Status(empire, ai));

		// In cold war already, the AI's technology is bought for dust; it appears in the player's empire.
		Assert.False(empire.DepartmentOfScience.IsTechnologyUnlocked("TechnologyColonization"));
		TechnologyTerm technology = (TechnologyTerm)Assert.Single(DiplomacyTests.Terms("TechnologyTerm", ai, empire));
		Assert.Equal("TechnologyColonization", (string)technology.TechnologyExchanged.Name);
		Term dust = Assert.Single(DiplomacyTests.Terms("DustInstantaneousTerm", empire, ai));
		dust.AdjustTermFor(empire, 40f);
		float bank = empire.DepartmentOfTheTreasury.BankAccount;
		float aiBank = ai.DepartmentOfTheTreasury.BankAccount;
		Assert.Equal("Event.ContractAccepted", DiplomacyTests.Offer(empire, ai, new Term[] { dust }, new Term[] { technology }));
		GameHost.RunUntil(() => empire.DepartmentOfScience.IsTechnologyUnlocked("TechnologyColonization"));
		Assert.Equal(bank - 40f, empire.DepartmentOfTheTreasury.BankAccount);
		Assert.Equal(aiBank + 40f, ai.DepartmentOfTheTreasury.BankAccount);

		// The academy's hero costs 30 dust: refused while the empire can't afford it, hired once it can.
		Hero hero = education.HeroesToRecruit.First(candidate => candidate.HeroProfile.Name == "HeroProfile3");
		Assert.Equal(30f, hero.GetRecruitmentCost(empire));
		Assert.False(education.OrderHeroHire(hero));
		while (empire.DepartmentOfTheTreasury.BankAccount < 30f)
		{
			DiplomacyTests.EndTurn(gameService);
		}

		bank = empire.DepartmentOfTheTreasury.BankAccount;
		Assert.True(education.OrderHeroHire(hero));
		GameHost.RunUntil(() => education.Heroes.Contains(hero));
		Assert.Equal(bank - 30f, empire.DepartmentOfTheTreasury.BankAccount);
		// Assigned to the home system, the hero raises its industry by its class's bonus.
		float production = home.GetPropertyValue("Production");
		Assert.True(education.OrderAssignHeroToStarSystem(hero, home));
		GameHost.RunUntil(() => hero.StarSystem == home);
		int assigned = gameService.GameInfo.Turn;
		Assert.Equal(production + 5f, home.GetPropertyValue("Production"));

		// War declared needs no answer: both empires are at war, and the AI's attitude falls.
		Assert.Null(DiplomacyTests.Offer(empire, ai, DiplomacyTests.Terms("DeclareWarTerm", empire, ai), new Term[0]));
		Assert.Equal("War", DiplomacyTests.Status(empire, ai));
		Assert.Equal("War", DiplomacyTests.Status(ai, empire));
		Assert.Equal("DiplomaticAttitudeDistrust", (string)attitude.GetAttitudeTowards(empire).Name);

		// The AI refuses a cease-fire while the war's waiting period lasts, then accepts it: both back to cold war.
		Assert.Equal("Event.ContractRefusedByAI##CeaseFireTerm:HaveWaitingPeriod::;", DiplomacyTests.Offer(empire, ai, DiplomacyTests.Terms("CeaseFireTerm", empire, ai), new Term[0]));
		while (0 < ai.DepartmentOfForeignAffairs.GetDiplomaticStatusWaitingPeriodFor(empire))
		{
			DiplomacyTests.EndTurn(gameService);
		}

		Assert.Equal("Event.ContractAccepted", DiplomacyTests.Offer(empire, ai, DiplomacyTests.Terms("CeaseFireTerm", empire, ai), new Term[0]));
		Assert.Equal("ColdWar", DiplomacyTests.Status(empire, ai));
		Assert.Equal("ColdWar", DiplomacyTests.Status(ai, empire));

		// Peace can't be offered during the cease-fire; at its end the program offers it, and the AI agrees.
		Assert.Empty(DiplomacyTests.Terms("PeaceTerm", empire, ai));
		Assert.Empty(empire.DepartmentOfCommerce.GetTradeRoutes(home));
		DiplomacyTests.EndTurn(gameService);
		DiplomacyTests.EndTurn(gameService);
		Assert.Equal("Peace", DiplomacyTests.Status(empire, ai));
		Assert.Equal("Peace", DiplomacyTests.Status(ai, empire));

		// At peace a trade route goes from the home system to the explored home system of the AI.
		TradeRoute route = Assert.Single(empire.DepartmentOfCommerce.GetTradeRoutes(home));
		Assert.Same(ai.HomeSystem, route.DestinationSystem);
		Assert.True(route.GetDustGain() > 0f);

		// A cooperation agreement gives the routes between the two empires its bonus.
		float gain = route.TradeGain;
		Assert.Equal("Event.ContractAccepted", DiplomacyTests.Offer(empire, ai, DiplomacyTests.Terms("CooperationAgreementTerm", empire, ai), new Term[0]));
		route = Assert.Single(empire.DepartmentOfCommerce.GetTradeRoutes(home));
		Assert.Equal(gain * 1.25f, route.TradeGain, 3);

		// Assigned turn after turn, the hero gained experience, levels and ability points; an ability learned adds its bonus.
		Assert.Equal(10f * (gameService.GameInfo.Turn - assigned), hero.GetPropertyValue("CurrentXP"));
		Assert.Equal(3f, hero.GetPropertyValue("Level"));
		Assert.Equal(2f, hero.GetPropertyValue("AbilityPoint"));
		production = home.GetPropertyValue("Production");
		Assert.True(education.OrderAddAbility(hero, "HeroAbilityIndustry"));
		GameHost.RunUntil(() => hero.HeroAbilities.Count == 1);
		Assert.Equal(1f, hero.GetPropertyValue("AbilityPoint"));
		Assert.Equal(production + 5f, home.GetPropertyValue("Production"));
	}

	private static void ChangeStatus(Empire empire, Empire other, string status)
	{
		Assert.True(empire.DepartmentOfForeignAffairs.OrderChangeStatus(other, status));
		GameHost.RunUntil(() => DiplomacyTests.Status(empire, other) == status && DiplomacyTests.Status(other, empire) == status);
	}

	[Fact]
	public void TheTreatiesOnOfferFollowTheDiplomaticStatus()
	{
		IGameService gameService;
		Empire ai;
		Empire empire = DiplomacyTests.NewGame(11, out ai, out gameService);
		string[] treaties = { "DeclareWarTerm", "CeaseFireTerm", "PeaceTerm", "CreateAllianceTerm", "LeaveAllianceTerm", "OpenBordersTerm", "CooperationAgreementTerm" };
		System.Func<string> offered = () => string.Join(",", treaties.Where(name => 0 < DiplomacyTests.Terms(name, empire, ai).Length));

		// Not met yet, nothing is offered; then the status decides, as the first contact's order and the treaties change it.
		Assert.Equal(string.Empty, offered());
		DiplomacyTests.ChangeStatus(empire, ai, "ColdWar");
		Assert.Equal("DeclareWarTerm,PeaceTerm", offered());
		DiplomacyTests.ChangeStatus(empire, ai, "War");
		Assert.Equal("CeaseFireTerm", offered());
		DiplomacyTests.ChangeStatus(empire, ai, "Peace");
		Assert.Equal("DeclareWarTerm,CreateAllianceTerm,OpenBordersTerm,CooperationAgreementTerm", offered());
		DiplomacyTests.ChangeStatus(empire, ai, "Alliance");
		Assert.Equal("LeaveAllianceTerm,OpenBordersTerm,CooperationAgreementTerm", offered());
		Assert.Contains(ai, empire.DepartmentOfForeignAffairs.GetAllied());

		// At war, a contract signed without the other's answer must hold a cease-fire; pirates have no status to change.
		DiplomacyTests.ChangeStatus(empire, ai, "War");
		Assert.False(empire.DepartmentOfForeignAffairs.OrderSignContract(DiplomacyTests.Terms("DeclareWarTerm", empire, ai).ToList(), new List<Term>(), ai));
		Assert.False(empire.DepartmentOfForeignAffairs.OrderChangeStatus(gameService.Game.Galaxy.Empires[1], "Peace"));
	}

	[Fact]
	public void TheAIAnswersByItsAttitudeAndTheDealsPrice()
	{
		IGameService gameService;
		Empire ai;
		Empire empire = DiplomacyTests.NewGame(11, out ai, out gameService);
		AILayer_Attitude attitude = ((AI_Empire)ai.EmpireAI).AttitudeLayer;
		DiplomacyTests.ChangeStatus(empire, ai, "Peace");
		for (int turn = 0; turn < 5; turn++)
		{
			DiplomacyTests.EndTurn(gameService);
		}

		// Dust asked for nothing: the deal's price for the AI is under its threshold.
		Assert.Equal(40f, ai.DepartmentOfTheTreasury.BankAccount);
		Term asked = Assert.Single(DiplomacyTests.Terms("DustInstantaneousTerm", ai, empire));
		asked.AdjustTermFor(ai, 20f);
		Assert.Equal("Event.ContractRefusedByAI##DealPriceToLow:-0.25", DiplomacyTests.Offer(empire, ai, new Term[0], new Term[] { asked }));

		// An alliance is refused at a neutral attitude; a gift is accepted, and the donation raises the attitude enough for it.
		Assert.Equal("DiplomaticAttitudeNeutral", (string)attitude.GetAttitudeTowards(empire).Name);
		Assert.Equal("Event.ContractRefusedByAI##CreateAllianceTerm:Attitude::;", DiplomacyTests.Offer(empire, ai, DiplomacyTests.Terms("CreateAllianceTerm", empire, ai), new Term[0]));
		Term gift = Assert.Single(DiplomacyTests.Terms("DustInstantaneousTerm", empire, ai));
		gift.AdjustTermFor(empire, 40f);
		Assert.Equal("Event.ContractAccepted", DiplomacyTests.Offer(empire, ai, new Term[] { gift }, new Term[0]));
		GameHost.RunUntil(() => 0f == empire.DepartmentOfTheTreasury.BankAccount);
		Assert.Equal(80f, ai.DepartmentOfTheTreasury.BankAccount);
		Assert.Equal("DiplomaticAttitudeFriendly", (string)attitude.GetAttitudeTowards(empire).Name);
		Assert.Equal("Event.ContractAccepted", DiplomacyTests.Offer(empire, ai, DiplomacyTests.Terms("CreateAllianceTerm", empire, ai), new Term[0]));
		Assert.Equal("Alliance", DiplomacyTests.Status(empire, ai));
		Assert.Equal("Alliance", DiplomacyTests.Status(ai, empire));
	}

	[Fact]
	public void HeroesCostMoreWithEachHireAndLearnAbilitiesWithTheirPoints()
	{
		IGameService gameService;
		Empire ai;
		Empire empire = DiplomacyTests.NewGame(11, out ai, out gameService);
		DepartmentOfEducation education = empire.DepartmentOfEducation;
		StarSystem home = empire.HomeSystem;
		Fleet fleet = empire.DepartmentOfDefense.Fleets[0];
		Assert.Equal(3, education.HeroesToRecruit.Count);
		Hero hero = education.HeroesToRecruit.First(candidate => candidate.HeroProfile.Name == "HeroProfile3");
		while (!education.IsHeroAffordable(hero))
		{
			DiplomacyTests.EndTurn(gameService);
		}

		// Hired, the next hero costs more: (10 + 10 * 2^1.5) * (1 + level 1 * 0.5).
		Assert.True(education.OrderHeroHire(hero));
		GameHost.RunUntil(() => education.Heroes.Contains(hero));
		Assert.Equal(57.43f, education.HeroesToRecruit[0].GetRecruitmentCost(empire), 2);

		// Assigned, the hero can't be moved before its assignation delay is over.
		float production = home.GetPropertyValue("Production");
		float speed = fleet.GetPropertyValue("Speed");
		Assert.True(education.OrderAssignHeroToStarSystem(hero, home));
		GameHost.RunUntil(() => hero.StarSystem == home);
		Assert.False(education.OrderAssignHeroToFleet(hero, fleet));

		// Only the ability whose dependencies are learned is on offer, and learning it takes ability points.
		List<HeroAbility> unlockable = null;
		hero.GetUnlockableAbilities(ref unlockable);
		Assert.Equal(new[] { "HeroAbilityIndustry" }, unlockable.Select(ability => (string)ability.Name));
		Assert.True(education.OrderAddAbility(hero, "HeroAbilityIndustry"));
		PlayerLoop.Run(null, 10);
		Assert.Empty(hero.HeroAbilities);
		DiplomacyTests.EndTurn(gameService);
		DiplomacyTests.EndTurn(gameService);
		Assert.Equal(2f, hero.GetPropertyValue("Level"));
		Assert.True(education.OrderAddAbility(hero, "HeroAbilityIndustry"));
		GameHost.RunUntil(() => hero.HeroAbilities.Count == 1);
		Assert.Equal(production + 10f, home.GetPropertyValue("Production"));
		unlockable.Clear();
		hero.GetUnlockableAbilities(ref unlockable);
		Assert.Equal(new[] { "HeroAbilityIndustry2" }, unlockable.Select(ability => (string)ability.Name));

		// Moved to the fleet, its bonuses leave the system for the fleet.
		Assert.True(education.OrderAssignHeroToFleet(hero, fleet));
		GameHost.RunUntil(() => hero.Fleet == fleet);
		Assert.Equal(production, home.GetPropertyValue("Production"));
		Assert.Equal(speed + 1f, fleet.GetPropertyValue("Speed"));

		// The system screen's leader panel, first bound to the home system, fills its card: no governor now.
		LeaderPanel panel = DiplomacyTests.BlankLeaderPanel();
		panel.Bind(home);
		Assert.Equal("%NoHeroTitle", panel.HeroCard.Name.Text);
		panel.Unbind();
		Object.Destroy(panel.gameObject);
	}

	/// <summary>
	/// The leader panel is scene content: a blank one, holding the controls its card fills.
	/// </summary>
	private static LeaderPanel BlankLeaderPanel()
	{
		GameObject root = new GameObject("LeaderPanel");
		root.SetActive(false);
		root.AddComponent<AGEcontrol>();
		LeaderPanel panel = root.AddComponent<LeaderPanel>();
		panel.SubPane = DiplomacyTests.Control(root, "SubPane");
		panel.SubPane.gameObject.AddComponent<AGEmodifierPosition>();
		panel.HeroCard = DiplomacyTests.Control(root, "HeroCard").gameObject.AddComponent<HeroCard>();
		panel.HeroCard.Image = DiplomacyTests.Control(root, "Image");
		panel.HeroCard.Name = DiplomacyTests.Control(root, "Name");
		panel.HeroCard.Level = DiplomacyTests.Control(root, "Level");
		panel.HeroCard.Class1 = DiplomacyTests.Control(root, "Class1");
		panel.HeroCard.Class2 = DiplomacyTests.Control(root, "Class2");
		root.SetActive(true);
		return panel;
	}

	private static AGEcontrol Control(GameObject parent, string name)
	{
		GameObject control = new GameObject(name);
		control.transform.parent = parent.transform;
		return control.AddComponent<AGEcontrol>();
	}
}
