using UnityEngine;

/// <summary>
/// The program's start, in place of the scene: it builds the [Application] object with its
/// databases and managers as children, the views under the view manager, and sets the fields
/// the code cannot run without. Ignition destroys the bootstrapper's object once the services run.
/// </summary>
public class Bootstrapper : MonoBehaviour
{
	#region Methods
	protected virtual void Awake()
	{
		// Built inactive, so that every field is set before the first Awake runs.
		GameObject application = new GameObject("[Application]");
		application.SetActive(false);
		application.AddComponent<Application>();

		Bootstrapper.AddChild<LocalizationDatabase>(application);
		Bootstrapper.AddChild<GuiDatabase>(application);
		Bootstrapper.AddChild<SimulationDatabase>(application);
		Bootstrapper.AddChild<ResourceDatabase>(application);
		Bootstrapper.AddChild<TechnologyDatabase>(application);
		Bootstrapper.AddChild<ImprovementDatabase>(application);
		Bootstrapper.AddChild<ShipDatabase>(application);
		Bootstrapper.AddChild<FactionDatabase>(application);
		Bootstrapper.AddChild<HeroDatabase>(application);
		Bootstrapper.AddChild<DiplomacyDatabase>(application);
		Bootstrapper.AddChild<GameDatabase>(application);
		Bootstrapper.AddChild<CinematicsDatabase>(application);
		Bootstrapper.AddChild<AIDatabase>(application);
		Bootstrapper.AddChild<AIDiplomaticBehaviorsDatabase>(application);
		Bootstrapper.AddChild<AIParametersDatabase>(application);
		Bootstrapper.AddChild<AIStarSystemAssignationDatabase>(application);
		Bootstrapper.AddChild<AchievementDatabase>(application);
		Bootstrapper.AddChild<AgenciesDatabase>(application);
		Bootstrapper.AddChild<AlterationDatabase>(application);
		Bootstrapper.AddChild<AnomalyEffectDatabase>(application);
		Bootstrapper.AddChild<BattleDatabase>(application);
		Bootstrapper.AddChild<ConstructibleDatabase>(application);
		Bootstrapper.AddChild<MusicDatabase>(application);

		Bootstrapper.AddChild<TimeManager>(application);
		Bootstrapper.AddChild<ApplicationService>(application);
		Bootstrapper.AddChild<AssetManager>(application).LevelNames = new string[0];
		AudioManager audioManager = Bootstrapper.AddChild<AudioManager>(application);
		audioManager.MasterCategoryName = "master";
		audioManager.MusicCategoryName = "music";
		audioManager.SoundCategoryName = "sfx";
		audioManager.GuiSoundCategoryName = "gui";
		audioManager.AmbianceCategoryName = "ambiance";
		CameraManager cameraManager = Bootstrapper.AddChild<CameraManager>(application);
		cameraManager.camera = Bootstrapper.AddChild<Camera>(cameraManager.gameObject);
		Bootstrapper.AddChild<CursorManager>(application);
		EnvironmentManager environmentManager = Bootstrapper.AddChild<EnvironmentManager>(application);
		environmentManager.camera = Bootstrapper.AddChild<Camera>(environmentManager.gameObject);
		Bootstrapper.AddChild<GameManager>(application);
		Bootstrapper.AddChild<GameOptionsManager>(application);
		Bootstrapper.AddChild<GuiManager>(application);
		Bootstrapper.AddChild<LocalizationManager>(application);
		Bootstrapper.AddChild<ModificationManager>(application);
		Bootstrapper.AddChild<NetworkManager>(application);
		Bootstrapper.AddChild<PathFindingManager>(application);
		Bootstrapper.AddChild<SessionManager>(application);
		Bootstrapper.AddChild<SerializationManager>(application);
		Bootstrapper.AddChild<StatisticsManager>(application);
		Bootstrapper.AddChild<SteamAchievementManager>(application);
		Bootstrapper.AddChild<VideoOptionsManager>(application);
		Bootstrapper.AddChild<ViewMapper>(application);
		ViewManager viewManager = Bootstrapper.AddChild<ViewManager>(application);
		viewManager.Transitions = new ViewTransition[0];

		// The view manager deactivates the views as it binds, and activates them in turn.
		OutGameView outGameView = Bootstrapper.AddView<OutGameView>(viewManager);
		Bootstrapper.AddView<EndGameView>(viewManager).OutGameView = outGameView;
		Bootstrapper.AddView<GalaxyView>(viewManager).gameObject.AddComponent<GalaxyViewController>();
		Bootstrapper.AddView<StarSystemView>(viewManager).gameObject.AddComponent<StarSystemViewController>();
		Bootstrapper.AddView<EmpireManagementView>(viewManager);
		DiplomacyView diplomacyView = Bootstrapper.AddView<DiplomacyView>(viewManager);
		diplomacyView.gameObject.AddComponent<DiplomacyViewController>();
		// The diplomacy view builds its rings and pedestals from these prefabs when a game loads.
		GameObject blank = new GameObject("Blank");
		blank.SetActive(false);
		diplomacyView.Sky = diplomacyView.Socle = diplomacyView.PointSphere = blank;
		diplomacyView.Shape = new Texture2D(1, 1);
		diplomacyView.CircleHeightCurve = diplomacyView.CircleStretchingCurve = new AnimationCurve();
		GameObject battleView = Bootstrapper.AddView<BattleView>(viewManager).gameObject;
		battleView.AddComponent<Director>();
		battleView.AddComponent<AudioDirector>();
		// The battle view's one layout is blank: a spline through two points for each side of the battle.
		GameObject layout = new GameObject("BattleLayout");
		layout.SetActive(false);
		BattleLayout battleLayout = layout.AddComponent<BattleLayout>();
		battleLayout.Splines = new Spline[2];
		for (int side = 0; side < battleLayout.Splines.Length; side++)
		{
			Spline spline = battleLayout.Splines[side] = Bootstrapper.AddChild<Spline>(layout);
			spline.IsRightSided = 1 == side;
			foreach (float distance in new[] { 100f, 20f })
			{
				Transform point = new GameObject("Point").transform;
				point.parent = spline.transform;
				point.position = new Vector3(spline.IsRightSided ? distance : -distance, 0f, 0f);
			}
		}

		battleView.AddComponent<BattleLayouts>().Layouts = new[] { battleLayout };
		// The prefabs that the view mappings name are art: each maps to a blank placeholder.
		GameObjectAddIn.Hook += delegate(string path, ref GameObject instance) { instance = new GameObject(path); return true; };

		application.SetActive(true);
	}

	private static T AddChild<T>(GameObject parent) where T : Component
	{
		GameObject child = new GameObject(typeof(T).Name);
		child.transform.parent = parent.transform;
		return child.AddComponent<T>();
	}

	private static T AddView<T>(ViewManager viewManager) where T : _View
	{
		GameObject view = new GameObject(typeof(T).Name);
		view.transform.parent = viewManager.transform;
		return view.AddComponent<T>();
	}
	#endregion
}
