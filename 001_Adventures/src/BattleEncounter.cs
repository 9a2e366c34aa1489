using System.Collections.Generic;

/// <summary>
/// What a battle is fought over: the fleets of both sides (the attacker's first, then the
/// defender's, which fight as one side), their formations, the star system and the outcome.
/// </summary>
public class BattleEncounter
{
	private const string DefaultFormationRegistryPath = "/Game/BattleManager/DefaultFormation";

	public BattleEncounter()
	{
		this.Status = string.Empty;
	}

	public BattleEncounter(Encounter encounter) : this()
	{
		Diagnostics.Assert(null != encounter);
		this.Encounter = encounter;
		this.StarSystem = encounter.Orbit;

		List<Fleet> fleets = new List<Fleet>();
		for (int index = 0; index < encounter.Actors.Length; index++)
		{
			fleets.AddRange(encounter.Actors[index].Fleets.Keys);
		}
		this.Fleets = fleets.ToArray();

		IGameService gameService = _Services.GetService<IGameService>();
		string formationName = gameService.GameInfo.Registry.GetValue<string>(BattleEncounter.DefaultFormationRegistryPath, "Line");
		this.FormationNames = new string[] { formationName, formationName };
	}

	#region Properties

	public BattleReport BattleReport { get; set; }

	public Encounter Encounter { get; private set; }

	public Fleet[] Fleets { get; set; }

	public string[] FormationNames { get; set; }

	public StarSystem StarSystem { get; set; }

	public string Status { get; set; }

	#endregion

	public void Shutdown()
	{
		this.Fleets = new Fleet[0];
		this.FormationNames = new string[0];
	}
}
