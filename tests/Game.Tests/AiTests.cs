using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class AiTests
{
	[Fact]
	public void Scratch()
	{
		StreamWriter log = new StreamWriter("/tmp/ai/log.txt") { AutoFlush = true };
		TextWriter old = Console.Out;
		Console.SetOut(log);
		UnityEngine.Application.logMessageReceived += (c, st, t) => { if (t != LogType.Log) log.WriteLine("  AT " + string.Join(" < ", st.Split('\n').Where(l => l.Contains(" at ") && !l.Contains("UnityEngine.") && !l.Contains("Diagnostics.") && !l.Contains("System.Environment")).Take(4).Select(l => l.Trim().Replace("/work/main/001_Adventures/src/", "")))); };
		try
		{
			GameHost.NewGame(4, 1);
			IGameService gameService = _Services.GetService<IGameService>();
			for (int i = 0; i < 30; i++)
			{
				int turn = gameService.GameInfo.Turn;
				int frames = 0;
				PlayerLoop.Run(() => { frames++; return frames > 2 && _Services.GetService<ISessionService>().Players.All(p => p.PlayerController.Ready); }, 5000);
				PlayerLoop.Run(null, 200);
				log.WriteLine("WAITED " + frames + " frames");
				log.WriteLine("=== END TURN " + turn);
				foreach (Player pl in _Services.GetService<ISessionService>().Players)
				{
					var co = (global::Coroutine)typeof(LocalPlayerController).GetField("aiCoroutine", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(pl.PlayerController);
					log.WriteLine("PLAYER " + pl.Index + " " + pl.PlayerController.GetType().Name + " local=" + pl.IsLocal + " inter=" + pl.PlayerController.Interactive + " ready=" + pl.PlayerController.Ready + " co=" + (co == null ? "null" : co.Finished.ToString()) + " empire=" + pl.Empire.Index);
				}
				foreach (Player pl in _Services.GetService<ISessionService>().Players)
				{
					var hist = (System.Collections.Generic.IEnumerable<string>)typeof(PlayerController).GetProperty("History", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(pl.PlayerController);
					log.WriteLine("ORDERS " + pl.Index + ": " + string.Join(" | ", hist));
				}
				foreach (Empire e in gameService.Game.Galaxy.Empires)
				{
					log.WriteLine("EMPIRE " + e.Index + " " + e.EmpirePlayerType + " systems=" + e.DepartmentOfTheInterior.StarSystems.Count + " techs=" + e.DepartmentOfScience.UnlockedTechnologies.Count + " rq=" + e.DepartmentOfScience.Queue.Length + " bank=" + e.DepartmentOfTheTreasury.BankAccount + " status=" + string.Join(",", gameService.Game.Galaxy.Empires.Select(o => o == e ? "-" : (e.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(o) == null ? "null" : (string)e.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(o).Name))) + " fleets=" + string.Join(",", e.DepartmentOfDefense.Fleets.Select(f => f == null ? "NULL" : (f.Ships == null ? -1 : f.Ships.Length) + "@" + (f.Orbit != null ? (string)f.Orbit.Name : "?"))));
				}
				{
					AI_Pirate pai = (AI_Pirate)gameService.Game.Galaxy.Empires[1].AI;
					var agents = (System.Collections.IList)typeof(PirateScript).GetField("pirateAgents", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(pai.PirateScript);
					foreach (PirateAgent a in agents) log.WriteLine("PIRATE ctx=" + (a.Context == null ? "null" : (string)a.Context.Name) + " beh=" + a.FleetBehavior + " orbit=" + (a.Fleet.Orbit == null ? "null" : (string)a.Fleet.Orbit.Name) + " path=" + (a.Fleet.Path == null ? "null" : a.Fleet.Path.Path.Count.ToString()) + " cd=" + typeof(PirateAgent).GetField("currentCooldownMove", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(a) + " mv=" + a.Fleet.GetPropertyValue("Movement") + "/" + a.Fleet.GetPropertyValue("MaxMovement"));
				}
				if (turn == 2) AchievementManager.Instance.ActivateAchievementForEmpire("RandomEventPirateRaid", gameService.Game.Galaxy.Empires[0], 0);
				gameService.EndTurn();
				GameHost.RunUntil(() => gameService.GameInfo.Turn == turn + 1 && gameService.Game.FSM.CurrentState is GameState_Main, 100000);

			}
		}
		finally
		{
			Console.SetOut(old);
		}
	}
}
