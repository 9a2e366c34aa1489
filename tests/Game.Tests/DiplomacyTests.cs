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
	public void Scratch()
	{
		GameHost.NewGame(4, 1);
		IGameService gameService = _Services.GetService<IGameService>();
		Empire local = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		foreach (Empire empire in gameService.Game.Galaxy.Empires)
		{
			this.output.WriteLine(empire.Index + " " + empire.EmpirePlayerType + " ai=" + (empire.EmpireAI == null ? "null" : empire.EmpireAI.GetType().Name) + " statuses: " + string.Join(",", empire.DepartmentOfForeignAffairs.StatusBetweenEmpires.Select(p => p.Key.Index + "=" + p.Value.Name)) + " heroes " + empire.DepartmentOfEducation.Heroes.Count);
		}
		this.output.WriteLine("terms: " + string.Join(",", _Datatables.GetDatatable<IDatatable<Term>>().GetValues().Select(t => t.Name)));
	}
}
