using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[Collection("Game")]
public class DiplomacyTests
{
	private readonly ITestOutputHelper output;

	public DiplomacyTests(ITestOutputHelper output)
	{
		this.output = output;
	}

	[Fact]
	public void Seeds()
	{
		for (uint seed = 1; seed <= 12; seed++)
		{
			GameHost.NewGame(2, seed);
			Galaxy g = _Services.GetService<IGameService>().Game.Galaxy;
			var dist = new System.Collections.Generic.Dictionary<int, int>();
			var queue = new System.Collections.Generic.Queue<int>();
			int a = g.Empires[0].HomeSystem.Index, b = g.Empires[2].HomeSystem.Index;
			dist[a] = 0; queue.Enqueue(a);
			while (queue.Count > 0) { int x = queue.Dequeue(); foreach (WarpLink w in g.Warps) { int y = w.StarSystems[0].Index == x ? w.StarSystems[1].Index : (w.StarSystems[1].Index == x ? w.StarSystems[0].Index : -1); if (y >= 0 && !dist.ContainsKey(y)) { dist[y] = dist[x] + 1; queue.Enqueue(y); } } }
			this.output.WriteLine("seed " + seed + " homes " + a + "," + b + " jumps " + (dist.ContainsKey(b) ? dist[b] : -1) + " dist " + Vector3.Distance(g.Empires[0].HomeSystem.Position, g.Empires[2].HomeSystem.Position));
		}
	}

	private static void EndTurn(IGameService gameService)
	{
		int turn = gameService.GameInfo.Turn;
		gameService.EndTurn();
		GameHost.RunUntil(() => gameService.GameInfo.Turn == turn + 1 && gameService.Game.FSM.CurrentState is GameState_Main, 3000);
	}

	private string Status(Empire a, Empire b)
	{
		DiplomaticStatusDatatableElement s1 = a.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(b);
		DiplomaticStatusDatatableElement s2 = b.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(a);
		return (s1 == null ? "none" : (string)s1.Name) + "/" + (s2 == null ? "none" : (string)s2.Name);
	}

	[Fact]
	public void Scratch()
	{
		GameHost.NewGame(2, 11);
		IGameService gameService = _Services.GetService<IGameService>();
		Galaxy galaxy = gameService.Game.Galaxy;
		Empire local = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		Empire ai = galaxy.Empires[2];
		local.Player.PlayerController.Mailbox.InboxCollectionChange += (sender, e) => { Mail m = e.Element as Mail; if (m != null) this.output.WriteLine("  mail to human: " + m.Subject + " from " + m.From + " [" + m.Body.Replace("\n", "|") + "]"); };
		Fleet scout = local.DepartmentOfDefense.Fleets[0];
		local.DepartmentOfScience.OrderQueueResearch(_Datatables.GetDatatable<ITechnologyElementDatatable>().GetValue("TechnologyColonization"));
		var dist = new System.Collections.Generic.Dictionary<int, int>();
		var prev = new System.Collections.Generic.Dictionary<int, int>();
		var queue = new System.Collections.Generic.Queue<int>();
		int a = local.HomeSystem.Index, b = ai.HomeSystem.Index;
		dist[a] = 0; queue.Enqueue(a);
		while (queue.Count > 0) { int x = queue.Dequeue(); foreach (WarpLink w in galaxy.Warps) { int y = w.StarSystems[0].Index == x ? w.StarSystems[1].Index : (w.StarSystems[1].Index == x ? w.StarSystems[0].Index : -1); if (y >= 0 && !dist.ContainsKey(y)) { dist[y] = dist[x] + 1; prev[y] = x; queue.Enqueue(y); } } }
		var path = new System.Collections.Generic.List<int>();
		for (int x = b; x != a; x = prev[x]) path.Insert(0, x);
		this.output.WriteLine("path " + string.Join(",", path));
		foreach (int next in path)
		{
			while (scout.Orbit != galaxy.StarSystems[next])
			{
				local.DepartmentOfTransportation.MoveFleetInstruction(scout, galaxy.StarSystems[next]);
				GameHost.RunUntil(() => scout.Scheduler.Current == null && scout.Scheduler.Instructions.Count == 0 && !scout.Scheduler.WaitingForOrder);
				if (scout.Orbit != galaxy.StarSystems[next]) EndTurn(gameService);
			}
			this.output.WriteLine("turn " + gameService.GameInfo.Turn + " at " + next + " status " + this.Status(local, ai) + " bank " + local.DepartmentOfTheTreasury.BankAccount);
		}
		PlayerLoop.Run(null, 20);
		this.output.WriteLine("status " + this.Status(local, ai));
		DepartmentOfEducation education = local.DepartmentOfEducation;
		Hero hero = education.HeroesToRecruit.First(h => h.HeroProfile.Name == "HeroProfile1" || h.HeroProfile.Name == "HeroProfile3");
		float bank = local.DepartmentOfTheTreasury.BankAccount;
		this.output.WriteLine("hire " + hero.Name + " cost " + hero.GetRecruitmentCost(local) + " bank " + bank + " ordered " + education.OrderHeroHire(hero));
		GameHost.RunUntil(() => education.Heroes.Contains(hero));
		float production = local.HomeSystem.GetPropertyValue("Production");
		this.output.WriteLine("bank " + local.DepartmentOfTheTreasury.BankAccount + " assign " + education.OrderAssignHeroToStarSystem(hero, local.HomeSystem));
		GameHost.RunUntil(() => hero.StarSystem == local.HomeSystem);
		this.output.WriteLine("production " + production + " -> " + local.HomeSystem.GetPropertyValue("Production") + " level " + hero.GetPropertyValue("Level") + " xp " + hero.GetPropertyValue("CurrentXP"));
		IDatatable<Term> terms = _Datatables.GetDatatable<IDatatable<Term>>();
		DepartmentOfForeignAffairs foreign = local.DepartmentOfForeignAffairs;
		foreign.OfferContract(new System.Collections.Generic.List<Term> { terms.GetValue("DeclareWarTerm").Clone() }, new System.Collections.Generic.List<Term>(), ai);
		PlayerLoop.Run(null, 20);
		this.output.WriteLine("after war " + this.Status(local, ai) + " attitude " + ((AI_Empire)ai.EmpireAI).AttitudeLayer.GetEmpireAttitudeScore(local));
		foreign.OfferContract(new System.Collections.Generic.List<Term> { terms.GetValue("CeaseFireTerm").Clone() }, new System.Collections.Generic.List<Term>(), ai);
		PlayerLoop.Run(null, 20);
		this.output.WriteLine("after cease fire 1 " + this.Status(local, ai));
		for (int t = 0; t < 5; t++) EndTurn(gameService);
		foreign.OfferContract(new System.Collections.Generic.List<Term> { terms.GetValue("CeaseFireTerm").Clone() }, new System.Collections.Generic.List<Term>(), ai);
		PlayerLoop.Run(null, 20);
		this.output.WriteLine("turn " + gameService.GameInfo.Turn + " after cease fire 2 " + this.Status(local, ai) + " attitude " + ((AI_Empire)ai.EmpireAI).AttitudeLayer.GetEmpireAttitudeScore(local));
		for (int t = 0; t < 4; t++) { EndTurn(gameService); this.output.WriteLine("turn " + gameService.GameInfo.Turn + " " + this.Status(local, ai) + " routes " + local.DepartmentOfCommerce.GetTradeRoutesCount() + "/" + ai.DepartmentOfCommerce.GetTradeRoutesCount()); }
		foreach (Technology t in _Datatables.GetDatatable<ITechnologyElementDatatable>().GetValues()) if (t.TechnologiesUnlocks == null) t.TechnologiesUnlocks = new System.Collections.Generic.List<Technology>(); // TEMP
		TechnologyTerm tech = (TechnologyTerm)terms.GetValue("TechnologyTerm").BuildPossibleTermsFor(local, ai).Single();
		this.output.WriteLine("tech term " + tech.TechnologyExchanged.Name + " ok " + tech.CheckPrerequisites(local, local, ai));
		foreign.OfferContract(new System.Collections.Generic.List<Term> { tech }, new System.Collections.Generic.List<Term>(), ai);
		PlayerLoop.Run(null, 20);
		EndTurn(gameService);
		this.output.WriteLine("techs human: " + string.Join(",", local.DepartmentOfScience.UnlockedTechnologies.Select(t => t.Name)));
		this.output.WriteLine("techs ai: " + string.Join(",", ai.DepartmentOfScience.UnlockedTechnologies.Select(t => t.Name)));
		this.output.WriteLine("hero level " + hero.GetPropertyValue("Level") + " xp " + hero.GetPropertyValue("CurrentXP") + " points " + hero.GetPropertyValue("AbilityPoint") + " production " + local.HomeSystem.GetPropertyValue("Production"));
		this.output.WriteLine("add ability " + education.OrderAddAbility(hero, "HeroAbilityIndustry"));
		PlayerLoop.Run(null, 20);
		this.output.WriteLine("hero abilities " + string.Join(",", hero.HeroAbilities.Select(x => x.Name)) + " points " + hero.GetPropertyValue("AbilityPoint") + " production " + local.HomeSystem.GetPropertyValue("Production"));
		this.output.WriteLine("ai heroes " + string.Join(",", ai.DepartmentOfEducation.Heroes.Select(x => x.Name + "@" + x.HeroStatus)));
	}
}
