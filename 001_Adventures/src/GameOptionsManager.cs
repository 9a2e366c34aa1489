using System.Collections;

/// <summary>
/// The gameplay options, kept in the registry. The tutorial and game introduction options switch
/// the achievement manager's flags.
/// </summary>
public class GameOptionsManager : _Manager, IService, IGameOptionsService
{
	#region Fields
	/// <summary>
	/// These are registry keys. Renaming one loses the value saved under the old key.
	/// </summary>
	public static StaticString RE_ActivateGameIntroduction = new StaticString("/Options/Game/ActivateGameIntroduction");
	public static StaticString RE_ActivateTutorial = new StaticString("/Options/Game/ActivateTutorial");
	public static StaticString RE_AIAutoScrap = new StaticString("/Options/Game/AIAutoScrap");
	public static StaticString RE_AutoEndTurn = new StaticString("/Options/Game/AutoEndTurn");
	public static StaticString RE_AutoUpgradeShipDesign = new StaticString("/Options/Game/AutoUpgradeShipDesign");
	public static StaticString RE_DisplayGalaxyScale = new StaticString("/Options/Game/DisplayGalaxyScale");
	public static StaticString RE_LockEndTurn = new StaticString("/Options/Game/LockEndTurn");

	private bool aiAutoScrap;
	private bool autoEndTurn;
	private bool autoUpgradeShipDesign;
	private bool displayGalaxyScale;
	private bool lockEndTurn;
	#endregion

	#region Constructors
	public GameOptionsManager()
	{
		this.Name = new StaticString("GameOptionsManager");
	}
	#endregion

	#region Properties
	public bool ActivateGameIntroduction
	{
		// These two options live in AchievementManager's static flags rather than in fields. The
		// setter changes the flag and then stores it.
		get { return AchievementManager.GameIntroductionEnabled; }
		set
		{
			AchievementManager.GameIntroductionEnabled = value;
			this.Registry.SetValue(RE_ActivateGameIntroduction, value.ToString());
		}
	}

	public bool ActivateTutorial
	{
		get { return AchievementManager.TutorialAchievementsEnabled; }
		set
		{
			AchievementManager.TutorialAchievementsEnabled = value;
			this.Registry.SetValue(RE_ActivateTutorial, value.ToString());
		}
	}

	public bool AIAutoScrap
	{
		get { return this.aiAutoScrap; }
		// Save writes the registry first and returns the value, so the field changes only once the
		// write has returned.
		set { this.aiAutoScrap = this.Save(RE_AIAutoScrap, value); }
	}

	public bool AutoEndTurn
	{
		get { return this.autoEndTurn; }
		set { this.autoEndTurn = this.Save(RE_AutoEndTurn, value); }
	}

	public bool AutoUpgradeShipDesign
	{
		get { return this.autoUpgradeShipDesign; }
		set { this.autoUpgradeShipDesign = this.Save(RE_AutoUpgradeShipDesign, value); }
	}

	public bool DisplayGalaxyScale
	{
		get { return this.displayGalaxyScale; }
		set { this.displayGalaxyScale = this.Save(RE_DisplayGalaxyScale, value); }
	}

	public bool LockEndTurn
	{
		get { return this.lockEndTurn; }
		set { this.lockEndTurn = this.Save(RE_LockEndTurn, value); }
	}

	/// <summary>
	/// Explicit interface member that reports the base manager's Ready.
	/// </summary>
	bool IService.Ready
	{
		get { return base.Ready; }
	}

	private Registry Registry { get; set; }
	#endregion

	#region Methods
	protected override IEnumerator BindServices()
	{
		// Registry is bound here; every read below depends on it.
		yield return this.StartCoroutine(this.BindService<IModificationService>(service => this.Registry = service.Registry));

		// A missing key keeps AchievementManager's current flag, while the other options default
		// to false.
		AchievementManager.TutorialAchievementsEnabled = this.Registry.GetValue<bool>(RE_ActivateTutorial, AchievementManager.TutorialAchievementsEnabled);
		AchievementManager.GameIntroductionEnabled = this.Registry.GetValue<bool>(RE_ActivateGameIntroduction, AchievementManager.GameIntroductionEnabled);
		this.aiAutoScrap = this.Registry.GetValue<bool>(RE_AIAutoScrap, false);
		this.autoEndTurn = this.Registry.GetValue<bool>(RE_AutoEndTurn, false);
		this.autoUpgradeShipDesign = this.Registry.GetValue<bool>(RE_AutoUpgradeShipDesign, false);
		this.displayGalaxyScale = this.Registry.GetValue<bool>(RE_DisplayGalaxyScale, false);
		this.lockEndTurn = this.Registry.GetValue<bool>(RE_LockEndTurn, false);

		// The service is registered only after every value has been read, so its users never see
		// unloaded defaults.
		_Services.AddService<IGameOptionsService>(this);
		yield return base.BindServices();
	}

	/// <summary>
	/// Values are stored as bool.ToString(), "True" or "False".
	/// </summary>
	private bool Save(StaticString key, bool value)
	{
		this.Registry.SetValue(key, value.ToString());
		return value;
	}
	#endregion
}
