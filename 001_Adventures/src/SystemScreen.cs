/*
 * Drives the star-system screen. It holds the system-mode side panels, up to six planet panels and
 * the planet detail panel, and switches between system mode and planet mode. Load creates and
 * loads the panels once, and LoadGame builds the planet panels and links the queue panel into the
 * planet panel. Show binds the panels to the StarSystem passed as its first parameter, and Hide
 * and UnloadGame undo this. Panels are bound only while canManageSystem holds, which means the
 * local player's empire owns the system. That flag is re-checked when the galaxy reports an owner
 * change. Refresh runs on each PropertiesRefreshed of the current system and after every mode
 * switch, and Update handles queue dragging every frame while the screen is enabled.
 */
using System;
using UnityEngine;

public class SystemScreen : _Screen
{
    public Transform PlanetInfoPrefab;

    public Transform DevelopmentPanelPrefab;
    public Transform QueuePanelPrefab;
    public Transform ReservePanelPrefab;
    public Transform PlanetOutputLeftPrefab;
    public Transform PlanetOutputRightPrefab;

    public AGEcontrol Renderer3D;
    public AGEmodifierAlpha Renderer3Dmodifier;
    public AGEcontrol PanelsRenderer;

    public SystemInfoPanel SystemInfoPanel;
    public LeaderPanel LeaderPanel;
    public ResourcesPanel ResourcesPanel;
    public TradePanel TradePanel;
    public TradeRoutesPanel TradeRoutesPanel;

    public QueueDragPanel QueueDragPanel;

    public PlanetMainPanel PlanetMainPanel;
    
    public AGEcontrol PlanetPanelsContainer;

    public String SwitchSystemToPlanetEventName;
    public String SwitchPlanetToSystemEventName;
    public String PlanetRollOnEventName;

    public AGEcontrolButton ButtonPrevious;
    public AGEcontrolButton ButtonNext;

    public AGEcontrol MovingFrame;
    public AGEcontrol SystemRenderer;

    #region Private Variables

    private DevelopmentPanel developmentPanel;
    private QueuePanel queuePanel;
    private ReservePanel reservePanel;
    /// <summary>
    /// Six entries are created in LoadGame. Refresh hides any entry past the current system's
    /// planet count.
    /// </summary>
    private PlanetInfoPanel[] planetPanels;

    private StarSystem currentStarSystem;

    private bool needRefresh;

    /// <summary>
    /// True while the planet detail view is shown. It decides which panels Refresh updates, what
    /// the navigation arrows step through, and where OnCloseCB goes.
    /// </summary>
    private bool planetMode;
    /// <summary>
    /// Static, so every caller of ProcessConstructionDrag shares the last cursor position. A moving
    /// drag is updated only when the cursor differs from it.
    /// </summary>
    private static Vector2 previousMousePosition = Vector2.zero;

    private ISessionService sessionService;
    /// <summary>
    /// Set in Show and in the owner-change handler. It gates binding, showing and refreshing of the
    /// management panels and the queue.
    /// </summary>
    private bool canManageSystem;

    private ISoundService soundService;
    #endregion
    #region Public Properties


    public PlanetInfoPanel[] PlanetPanels
    {
        get
        {
            return this.planetPanels;
        }
    }

    public StarSystem CurrentStarSystem
    {
        get
        {
            return this.currentStarSystem;
        }

        // Moves the PropertiesRefreshed subscription from the old system to the new one, so only
        // the shown system triggers Refresh. Assigning null just unsubscribes.
        private set
        {
            if(this.currentStarSystem != null)
                this.currentStarSystem.PropertiesRefreshed -= this.CurrentStarSystem_PropertiesRefreshed;

            this.currentStarSystem = value;

            if (this.currentStarSystem != null)
                this.currentStarSystem.PropertiesRefreshed += this.CurrentStarSystem_PropertiesRefreshed;
        }
    }

    #endregion
    #region Public Methods

    /// <summary>
    /// A three-state drag for queue items, called every frame. With no drag, a left-button press
    /// arms the QueueItem found from the active control. On release, an armed drag is cancelled and
    /// a moving one is dropped. While the button is held, any cursor movement cancels the drag if
    /// the cursor left the queue scroll view, or advances it otherwise.
    /// </summary>
    public static void ProcessConstructionDrag(QueueDragPanel queueDragPanel, QueuePanel queuePanel)
    {
        if (queueDragPanel.DragStatus == QueueDragStatus.NONE)
        {
            if (Input.GetMouseButtonDown(0))
            {
                var control = AGEcontrol.ActiveControl;
                while (control != null)
                {
                    var queueItem = control.GetComponent<QueueItem>();
                    if (queueItem != null)
                    {
                        queueDragPanel.Arm(queueItem);
                        break;
                    }
                    // Walking up the parents finds the QueueItem even when the active control is
                    // one of its children; a press outside any item arms nothing.
                    control = control.GetParentControl();
                }
            }
        }
        else // queueDragPanel.DragStatus in QueueDragStatus.{ARMED, MOVING}
        {
            if (Input.GetMouseButtonUp(0))
            {
                if (queueDragPanel.DragStatus == QueueDragStatus.ARMED)
                {
                    queueDragPanel.CancelDrag();
                }
                else // queueDragPanel.DragStatus in QueueDragStatus.{MOVING}
                {
                    // The drop slot is the hovered item's displayed number minus one; for example,
                    // the label "3" gives index 2. If no visible item is under the cursor, -1 is
                    // passed to ValidateDrag.
                    int largeIndex = -1;
                    for (int i = 0; i < queuePanel.QueueList.GetChildrenControls().Count; ++i)
                    {
                        var item = queuePanel.QueueList.GetChildrenControls()[i].GetComponent<QueueItem>();
                        if (item.AGEcontrol.Visible)
                        {
                            var itemPos = new Rect();
                            item.AGEcontrol.ComputeGlobalPosition(out itemPos);
                            if (itemPos.Contains(AGEmanager.Instance.Cursor))
                            {
                                largeIndex = int.Parse(item.NumberLabel.Text) - 1;
                                break;
                            }
                        }
                    }

                    queueDragPanel.ValidateDrag(largeIndex);
                }

            }
            else
            {
                // Only a change in cursor position acts, so holding the button still leaves an
                // armed or moving drag as it is.
                if (previousMousePosition.x != AGEmanager.Instance.Cursor.x || previousMousePosition.y != AGEmanager.Instance.Cursor.y)
                {
                    var scrollViewPos = new Rect();
                    queuePanel.QueueScrollView.ComputeGlobalPosition(out scrollViewPos);
                    if (!scrollViewPos.Contains(AGEmanager.Instance.Cursor))
                    {
                        queueDragPanel.CancelDrag();
                    }
                    else
                    {
                        queueDragPanel.Moving();
                    }
                }
            }
        }

        // Recorded on every call, whatever the state, so the next frame compares against this
        // frame's cursor.
        previousMousePosition = AGEmanager.Instance.Cursor;
    }

    #endregion

    #region AScreen

    public override void Load()
    {
        base.Load();

        this.soundService = _Services.GetService<ISoundService>();

        Diagnostics.Assert((null != this.soundService));
         
        Transform child;

        // Development, queue and reserve panels are created from prefabs under PanelsRenderer,
        // loaded and set to collapse. The other panels are existing references and are only
        // loaded.
        child = Instantiate(this.DevelopmentPanelPrefab) as Transform;
        child.parent = this.PanelsRenderer.transform;
        child.name = "4DevelopmentPanel";
        this.developmentPanel = child.GetComponent<DevelopmentPanel>();
        this.developmentPanel.Load();
        this.developmentPanel.SetCollapsing(true);

        child = Instantiate(this.QueuePanelPrefab) as Transform;
        child.parent = this.PanelsRenderer.transform;
        child.name = "5QueuePanel";
        this.queuePanel = child.GetComponent<QueuePanel>();
        this.queuePanel.Load();
        this.queuePanel.SetCollapsing(true);

        child = Instantiate(this.ReservePanelPrefab) as Transform;
        child.parent = this.PanelsRenderer.transform;
        child.name = "6ReservePanel";
        this.reservePanel = child.GetComponent<ReservePanel>();
        this.reservePanel.Load();
        this.reservePanel.SetCollapsing(true);

        this.SystemInfoPanel.Load();
        this.LeaderPanel.Load();
        this.ResourcesPanel.Load();
        this.TradePanel.Load();

        this.PlanetMainPanel.Load();
        this.QueueDragPanel.Load();

        // Execute the Open animation this first time to show it off
        this.LeaderPanel.OnOpenCB();
        this.ResourcesPanel.OnOpenCB();
        this.TradePanel.OnOpenCB();
        this.developmentPanel.OnOpenCB();
        this.queuePanel.OnOpenCB();
        this.reservePanel.OnOpenCB();

        // The screen stays disabled, so Update and drag handling do not run, until Show enables
        // it.
        this.enabled = false;
        
    }

    public override void LoadGame()
    {
        base.LoadGame();

        // Six planet panels are built per game. Each receives the output prefabs before its own
        // LoadGame runs.
        this.planetPanels = new PlanetInfoPanel[6];
        for (int i = 0; i < 6; i++)
        {
            Transform child = Instantiate(this.PlanetInfoPrefab) as Transform;
            child.parent = this.PlanetPanelsContainer.transform;
            child.name = "Planet" + i.ToString();

            this.planetPanels[i] = child.GetComponent<PlanetInfoPanel>();
            this.planetPanels[i].PlanetOutputLeftPrefab = this.PlanetOutputLeftPrefab;
            this.planetPanels[i].PlanetOutputRightPrefab = this.PlanetOutputRightPrefab;

            this.planetPanels[i].LoadGame();
        }

        this.SystemInfoPanel.LoadGame();
        this.LeaderPanel.LoadGame();
        this.ResourcesPanel.LoadGame();
        this.TradePanel.LoadGame();

        this.developmentPanel.LoadGame();
        this.queuePanel.LoadGame();
        this.QueueDragPanel.LoadGame();
        this.reservePanel.LoadGame();

        this.PlanetMainPanel.LoadGame();
        // PlanetMainPanel gets the queue panel that Load created, so Load must have run before
        // LoadGame.
        this.PlanetMainPanel.QueuePanel = queuePanel;


        // sessionService is assigned only here, so Show, Refresh and the owner-change handler rely
        // on LoadGame having run.
        this.sessionService = _Services.GetService<ISessionService>();
    }

    public override void UnloadGame()
    {
        base.UnloadGame();

        // Sub-panels are unloaded in the exact reverse of their LoadGame order. The planet panels
        // are then destroyed with the container's children, and clearing the system also drops its
        // refresh subscription.
        this.PlanetMainPanel.UnloadGame();
        this.reservePanel.UnloadGame();
        this.QueueDragPanel.UnloadGame();
        this.queuePanel.UnloadGame();
        this.developmentPanel.UnloadGame();
        this.TradePanel.UnloadGame();
        this.ResourcesPanel.UnloadGame();
        this.LeaderPanel.UnloadGame();
        this.SystemInfoPanel.UnloadGame();

        this.PlanetPanelsContainer.DestroyAllChildren();

        this.CurrentStarSystem = null;
    }

    public override void Show(params System.Object[] parameters)
    {
        base.Show();
        
        ControlBanner.Instance.Configure(
            true,
            true, "%SystemViewTitle", base.gameObject);

        // Callers must pass the StarSystem as parameters[0]; these asserts check that it is
        // present and of that type.
        Diagnostics.Assert(
            null != parameters,
            "[SystemScreen] The SystemScreen parameter is not initialized.");
        Diagnostics.Assert(
            parameters.Length > 0,
            "[SystemScreen] The SystemScreen need a parameter.");
        Diagnostics.Assert(
            parameters[0] is StarSystem,
            "[SystemScreen] The parameter 0 is not a StarSystem.");

        this.CurrentStarSystem = parameters[0] as StarSystem;

        this.PanelsRenderer.Visible = true;
        this.Renderer3D.Visible = true;

        // Renderer3D starts fully transparent and the alpha modifier animates it in.
        this.Renderer3D.SetPrivateAlpha(0);
        this.Renderer3Dmodifier.StartAnimation();

        // Ownership by the local player decides whether the management panels are bound and the
        // queue shown, or all panels unbound and hidden.
        canManageSystem = this.CurrentStarSystem.Empire == this.sessionService.LocalPlayer.Empire;
        var gameService = _Services.GetService<IGameService>();
        // The owner-change subscription made here is removed in Hide, which does so only when a
        // system is current.
        gameService.Game.Galaxy.StarSystemOwnerChanged += Galaxy_StarSystemOwnerChanged;

        if (canManageSystem)
        {
            this.SystemInfoPanel.Bind(this.CurrentStarSystem);
            this.LeaderPanel.Bind(this.CurrentStarSystem);
            this.ResourcesPanel.Bind(this.CurrentStarSystem);
            this.TradePanel.Bind(this.CurrentStarSystem);

            this.developmentPanel.Bind(this.CurrentStarSystem);
            this.queuePanel.Bind(this.CurrentStarSystem);
            this.QueueDragPanel.Bind(this.CurrentStarSystem);
            this.reservePanel.Bind(this.CurrentStarSystem);

            this.queuePanel.Show();
        }
        else
        {
            this.HideChildren();
        }

        // Each Show starts in system mode. SwitchMode also performs the first Refresh for the new
        // system.
        this.SwitchMode(false);
        this.MovingFrame.Visible = false;

        this.enabled = true;
    }

    public override void Hide(Boolean instant)
    {
        base.Hide(instant);

        // Cleanup runs only when a system is current. Setting CurrentStarSystem to null also
        // unsubscribes from its PropertiesRefreshed.
        if (this.currentStarSystem != null)
        {
            this.HideChildren();

            this.CurrentStarSystem = null;
            this.PanelsRenderer.Visible = false;
            this.Renderer3D.Visible = false;

            var gameService = _Services.GetService<IGameService>();
            gameService.Game.Galaxy.StarSystemOwnerChanged -= Galaxy_StarSystemOwnerChanged;
        }

        this.enabled = false;
    }

    #endregion
    #region Public Methods

    public void OnCloseCB(GameObject button)
    {
        IViewService viewService = _Services.GetService<IViewService>();
        if (viewService != null)
        {
            // In planet mode, Close steps back to the system through StarSystemView. In system
            // mode it returns to GalaxyView.
            if (this.planetMode)
            {
                (viewService.CurrentView as StarSystemView).Back();
            }
            else
            {
                viewService.PostViewChangeBack("GalaxyView");
            }
        }
    }

    public void OnNavigateNextCB(GameObject button)
    {
        AGEcontrol.ClearFocus();
        IViewService viewService = _Services.GetService<IViewService>();
        if (viewService != null)
        {
            // In system mode the arrows move to another star system, and in planet mode to another
            // planet; true means next, and OnNavigatePreviousCB passes false.
            var starSystemView = viewService.CurrentView as StarSystemView;

            if (planetMode == false)
            {
                StartCoroutine(starSystemView.GoToNextStarSytem(true));
            }
            else
            {
                StartCoroutine(starSystemView.MoveToOtherPlanet(true));
            }
        }
    }

    public void OnNavigatePreviousCB(GameObject button)
    {
        AGEcontrol.ClearFocus();
        IViewService viewService = _Services.GetService<IViewService>();
        if (viewService != null)
        {
            var starSystemView = viewService.CurrentView as StarSystemView;

            if (planetMode == false)
            {
                StartCoroutine(starSystemView.GoToNextStarSytem(false));
            }
            else
            {
                StartCoroutine(starSystemView.MoveToOtherPlanet(false));
            }
        }
    }

    public void Refresh()
    {
        // The loop bound is fixed at six, matching planetPanels, so only the first six planets of
        // a system get a panel.
        for (int index = 0; index < 6; index++)
        {
            // Panels past the planet count are hidden.
            this.planetPanels[index].PanelControl.Visible = index < this.CurrentStarSystem.Planets.Length;
            if (index < this.CurrentStarSystem.Planets.Length)
            {
                // A planet is editable only when the local player owns the system and that planet
                // is colonized.
                this.planetPanels[index].CanEdit = canManageSystem && this.CurrentStarSystem.Planets[index].IsColonized;
                this.planetPanels[index].CurrentPlanet = this.CurrentStarSystem.Planets[index];
                this.planetPanels[index].Refresh();
            }
        }

        // Planet mode refreshes only PlanetMainPanel, and system mode refreshes the side panels.
        // The queue refreshes in both, and nothing here refreshes when the system is not owned.
        if (canManageSystem)
        {
            if (this.planetMode)
            {
                this.PlanetMainPanel.Refresh();
            }
            else
            {
                this.SystemInfoPanel.Refresh();
                this.LeaderPanel.Refresh();
                this.ResourcesPanel.Refresh();
                this.TradePanel.Refresh();
                this.reservePanel.Refresh();
                this.developmentPanel.Refresh();
            }
            this.queuePanel.Refresh();
        }

        // The arrows are hidden first and shown only when there is somewhere to go. In system mode
        // the local player must own this system and more than one system. In planet mode the
        // system needs more than one planet.
        this.ButtonPrevious.Visible = false;
        this.ButtonNext.Visible = false;

        if (planetMode == false)
        {
            if (this.currentStarSystem.Empire == this.sessionService.LocalPlayer.Empire &&
                    this.currentStarSystem.Empire.DepartmentOfTheInterior.StarSystems.Count > 1)
            {
                this.ButtonPrevious.Visible = true;
                this.ButtonNext.Visible = true;
                this.ButtonPrevious.Tooltip = "General:NavigatePreviousSystem";
                this.ButtonNext.Tooltip = "General:NavigateNextSystem";
            }
        }
        else
        {
            if (this.currentStarSystem.Planets.Length > 1)
            {
                this.ButtonPrevious.Visible = true;
                this.ButtonNext.Visible = true;
                this.ButtonPrevious.Tooltip = "General:NavigatePreviousPlanet";
                this.ButtonNext.Tooltip = "General:NavigateNextPlanet";
            }
        }
    }

    public void StartSystemToPlanetTransition()
    {
        // Each sound hook plays its event only when the configured name is not empty.
        if (this.SwitchSystemToPlanetEventName != String.Empty)
        {
            this.soundService.Play2DSound(this.SwitchSystemToPlanetEventName);
        }
    }

    public void StartPlanetToSystemTransition()
    {
        if (this.SwitchPlanetToSystemEventName != String.Empty)
        {
            this.soundService.Play2DSound(this.SwitchPlanetToSystemEventName);
        }
    }

    public void PlanetRollOn()
    {
        if (this.PlanetRollOnEventName != String.Empty)
        {
            this.soundService.Play2DSound(this.PlanetRollOnEventName);
        }
    }

    public void SwitchMode(bool planet)
    {
        // The tooltip is reset and any drag cancelled before the mode changes, so nothing from the
        // old mode carries over.
        AGEmanager.Instance.ResetTooltip();
        QueueDragPanel.CancelDrag();
        this.planetMode = planet;

        // Without ownership, only planetMode and the final Refresh change. The panels stay unbound
        // and hidden as HideChildren left them.
        if (canManageSystem)
        {
            if (this.planetMode)
            {
                AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialPlanetView);
                AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialPlanetViewContinued);
                ControlBanner.Instance.Configure(
            true,
            true, "%PlanetViewTitle", base.gameObject);

                this.SystemInfoPanel.Hide();
                this.LeaderPanel.Hide();
                this.ResourcesPanel.Hide();
                this.TradePanel.Hide();
                this.reservePanel.Hide();
                this.developmentPanel.Hide();

                // Binds to PlanetController.FocusedPlanet, so a planet must be focused before
                // switching into planet mode.
                this.PlanetMainPanel.Bind(PlanetController.FocusedPlanet.Planet, canManageSystem);
                this.PlanetMainPanel.Show();
            }
            else
            {
                AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialSystemView);
                AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialSystemViewContinued);
                ControlBanner.Instance.Configure(
            true,
            true, "%SystemViewTitle", base.gameObject);

                this.SystemInfoPanel.Show();
                this.LeaderPanel.Show();
                this.ResourcesPanel.Show();
                this.TradePanel.Show();
                this.reservePanel.Show();
                this.developmentPanel.Show();
                
                // Leaving planet mode unbinds the detail panel before hiding it, so it no longer
                // follows the previous planet.
                this.PlanetMainPanel.Unbind();
                this.PlanetMainPanel.Hide();
            }
        }
        this.Refresh();
    }

    /// <summary>
    /// Runs only while the screen is enabled, between Show and Hide, and routes this screen's queue
    /// panels into the shared drag handling.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        ProcessConstructionDrag(this.QueueDragPanel, this.queuePanel);
    }

    #endregion
    #region Private Methods

    /// <summary>
    /// Unbinds first, then hides, each system-mode panel, the queue and reserve panels, and the
    /// planet detail panel.
    /// </summary>
    private void HideChildren()
    {
        this.SystemInfoPanel.Unbind();
        this.developmentPanel.Unbind();
        this.LeaderPanel.Unbind();
        this.ResourcesPanel.Unbind();
        this.TradePanel.Unbind();

        this.queuePanel.Unbind();
        this.reservePanel.Unbind();

        this.SystemInfoPanel.Hide();
        this.developmentPanel.Hide();
        this.LeaderPanel.Hide();
        this.ResourcesPanel.Hide();
        this.TradePanel.Hide();

        this.queuePanel.Hide();
        this.reservePanel.Hide();

        this.PlanetMainPanel.Unbind();
        this.PlanetMainPanel.Hide();
    }
    #endregion
    #region AEventHandler

    /// <summary>
    /// Subscribed through the CurrentStarSystem setter, so it fires only for the system currently
    /// shown.
    /// </summary>
    private void CurrentStarSystem_PropertiesRefreshed(object sender)
    {
        this.Refresh();
    }

    /// <summary>
    /// Acts only for the shown system and only when the local player gains or loses ownership.
    /// Gaining it binds the panels and shows the queue; losing it unbinds and hides everything.
    /// canManageSystem is updated before SwitchMode, so SwitchMode rebuilds the right panel set in
    /// the current mode and refreshes. A change between two other owners does nothing.
    /// </summary>
    private void Galaxy_StarSystemOwnerChanged(object sender, System.ComponentModel.CollectionChangeAction action, StarSystem system)
    {
        if (system == currentStarSystem)
        {
            var previousCanManageSystem = canManageSystem;
            var newCanManageSystem = CurrentStarSystem.Empire == this.sessionService.LocalPlayer.Empire;

            if (!previousCanManageSystem && newCanManageSystem)
            {
                this.SystemInfoPanel.Bind(this.CurrentStarSystem);
                this.LeaderPanel.Bind(this.CurrentStarSystem);
                this.ResourcesPanel.Bind(this.CurrentStarSystem);
                this.TradePanel.Bind(this.CurrentStarSystem);

                this.developmentPanel.Bind(this.CurrentStarSystem);
                this.queuePanel.Bind(this.CurrentStarSystem);
                this.QueueDragPanel.Bind(this.CurrentStarSystem);
                this.reservePanel.Bind(this.CurrentStarSystem);

                this.queuePanel.Show();

                canManageSystem = newCanManageSystem;

                SwitchMode(planetMode);
            }
            else if (previousCanManageSystem && !newCanManageSystem)
            {
                this.HideChildren();

                canManageSystem = newCanManageSystem;

                SwitchMode(planetMode);
            }
        }
    }

    #endregion

    /// <summary>
    /// Opens the trade routes panel with an empty parameter array, and only when the panel is
    /// assigned.
    /// </summary>
    public void OnTradeRoutesPanelCB(GameObject button)
    {
        if (TradeRoutesPanel != null)
            TradeRoutesPanel.Show(new object[0]);
    }

}
