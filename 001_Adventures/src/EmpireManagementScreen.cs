/*
 * Screen for inspecting an empire, made of an empire panel and a star-system panel that it loads,
 * shows, hides and unloads together. Load creates the system panel from its prefab and sets static
 * references on ProductionTab and StarSystemManagementLine. For that reason Load must run before
 * LoadGame or Show touch the system panel. Show requires an Empire as its first parameter and
 * passes all parameters on to both panels.
 */
using UnityEngine;

public class EmpireManagementScreen : _Screen
{
	public Empire CurrentEmpire { get; private set; }

	public AGEcontrolLabel EmpireTitle;
	public EmpireManagementPanel EmpireManagementPanel;
	public Transform StarSystemManagementPanelPrefab;
	
	public HeroChoicePanel HeroChoiceScreen;
	public HeroInspectionPanel HeroInspectionPanel;

	public TradeRoutesPanel TradeRoutesPanel;

	public QueueDragPanel QueueDragPanel;

	private StarSystemManagementPanel starSystemManagementPanel;

	override public void Load()
	{
		base.Load();

		EmpireManagementPanel.Load();
		QueueDragPanel.Load();

		// The systems panel is built at runtime under this screen, then named and initialised
		// before its own Load runs.
		Transform tmpTransform = Instantiate(StarSystemManagementPanelPrefab) as Transform;
		tmpTransform.parent = transform;
		tmpTransform.name = "3_SystemsPanel";
		tmpTransform.GetComponent<AGEcontrol>().Init();
		starSystemManagementPanel = tmpTransform.GetComponent<StarSystemManagementPanel>();
		starSystemManagementPanel.Load();

		ProductionTab.QueueDragPanel = QueueDragPanel;

		StarSystemManagementLine.HeroChoiceScreen = HeroChoiceScreen;
		StarSystemManagementLine.HeroInspectionPanel = HeroInspectionPanel;
	}

	override public void LoadGame()
	{
		base.LoadGame();

		EmpireManagementPanel.LoadGame();
		starSystemManagementPanel.LoadGame();

		AGEmanager.Instance.QuickUpdate(AGEcontrol);
	}

	override public void UnloadGame()
	{
		// Teardown runs in the reverse order of LoadGame: both panels first, base last.
		EmpireManagementPanel.UnloadGame();

		starSystemManagementPanel.UnloadGame();

		base.UnloadGame();
	}

	override public void Show(params object[] parameters)
	{
		base.Show();

		Diagnostics.Assert(null != parameters, "[EmpireManagementScreen] Show : Invalid null parameters.");
		Diagnostics.Assert(parameters.Length > 0, "[EmpireManagementScreen] Show : Invalid parameters count. The paremeters must not be empty.");

		CurrentEmpire = parameters[0] as Empire;
		Diagnostics.Assert(null != CurrentEmpire, "[EmpireManagementScreen] Show : Invalid first parameter. This must be an empire.");

		ControlBanner.Instance.Configure(true, true, "%EmpireManagementScreenTitle", gameObject);

		ISessionService sessionService = _Services.GetService<ISessionService>();
		Diagnostics.Assert(null != sessionService);
		// The title and tooltip reflect the local player's faction, not CurrentEmpire.
		EmpireTitle.Text = GuiHelpers.GetFactionName(sessionService.LocalPlayer.Faction, true);
		EmpireTitle.Tooltip = GuiHelpers.GetFactionTooltip(sessionService.LocalPlayer.Faction, true);
		EmpireManagementPanel.Show(parameters);
		starSystemManagementPanel.SetSelectionMode(false);
		starSystemManagementPanel.Show(parameters);

		AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialEmpireView);
		AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialEmpireViewContinued);
	}

	override public void Hide(bool instant)
	{
		base.Hide(instant);

		// CurrentEmpire is set only while the screen is shown.
		CurrentEmpire = null;
		EmpireManagementPanel.Hide();
		starSystemManagementPanel.Hide();
	}

	public void OnCloseCB(GameObject button)
	{
		IViewService viewService = _Services.GetService<IViewService>();
		if (null != viewService)
		{
			// Closing returns through the view service to the galaxy view; nothing happens if that
			// service is absent.
			viewService.PostViewChangeBack("GalaxyView");
		}
	} 

	public void OnTradeRoutesPanelCB(GameObject button)
	{
		if (TradeRoutesPanel != null)
		{
			TradeRoutesPanel.Show();
		}
	}
}
