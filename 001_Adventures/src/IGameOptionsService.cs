
/// <summary>
/// Declares the game-play toggles as read-write booleans. Each one except AutoEndTurn carries a
/// GameOptionToggle attribute whose string matches the property name.
/// </summary>
public interface IGameOptionsService : IService
{
	[GameOptionToggle("ActivateTutorial")]
	bool ActivateTutorial
	{
		get;
		set;
	}

	[GameOptionToggle("ActivateGameIntroduction")]
	bool ActivateGameIntroduction
	{
		get;
		set;
	}

	bool AutoEndTurn
	{
		get;
		set;
	}

	[GameOptionToggle("LockEndTurn")]
	bool LockEndTurn
	{
		get;
		set;
	}

	[GameOptionToggle("DisplayGalaxyScale")]
	bool DisplayGalaxyScale
	{
		get;
		set;
	}

	[GameOptionToggle("AutoUpgradeShipDesign")]
	bool AutoUpgradeShipDesign
	{
		get;
		set;
	}

	[GameOptionToggle("AIAutoScrap")]
	bool AIAutoScrap
	{
		get;
		set;
	}
}
