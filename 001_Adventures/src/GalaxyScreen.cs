/*
 * Drives the galaxy-map HUD. Child panels and the technology list load once in Load; LoadGame
 * subscribes to game, empire and desync events, and UnloadGame removes the same subscriptions. A
 * small end-turn state machine in SwitchEndTurnState sets the End Turn button, its label and its
 * sounds. Turn events, the end-turn callback and per-frame polling in Update move that machine
 * between states. Update also handles keyboard shortcuts, the fleet-move panel animation,
 * multiplayer waiting detection and the countdown sounds. Defense events fill an idle-fleet list
 * that the auto-cycle button steps through, and ValidateEndTurn can hold back an end-turn press
 * with warning mails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Cyrotor;
using UnityEngine;

public class GalaxyScreen : _Screen
{
	public string ZoomAudioParameterName;
	/// <summary>
	/// How many final seconds of the end-turn timer get a countdown sound. Update uses it to seed
	/// lastPlayedTime.
	/// </summary>
	public int NumberOfCountdownSonorised;
	public ControlBanner ControlBanner;
	public StarLabelLayer LabelLayer;

	public AGEcontrol FleetMovePanel;
	public AGEmodifierAlpha FleetMoveModifier;

	public FleetControlPanel FleetControlPanel;
	public EventManagementPanel EventManagementPanel;

	public AGEcontrol GalaxyScalePanel;
	public AGEcontrolSlider GalaxyScaleSlider;

	public AGEcontrol TurnPanel;
	public AGEmodifierSector TurnGaugeModifier;
	public AGEcontrol EndTurnBackground;
	public AGEcontrolLabel GameTimeLabel;
	public AGEcontrolLabel EndTurnLabel;
	public AGEcontrolLabel TurnLabel;
	public AGEcontrolButton EndTurnButton;

	public ConsolePanel ConsolePanel;

	public AGEcontrol AutoCyclePanel;
	public AGEmodifierAlpha AutoCycleModifier;
	public AGEcontrol AutoCycleFleetCountLabel;

	public AGEcontrol DesyncStatusIcon;
	public Texture2D DesyncStatusNormalTexture;
	public Texture2D DesyncStatusNeutralTexture;
	public Texture2D DesyncStatusCriticalTexture;

	public Color NormalSectorColor;
	public Color HighlightSectorColor;
	
	/// <summary>
	/// Set in Awake, so the Instance getter asserts if it is read before this component has woken.
	/// </summary>
	private static GalaxyScreen instance;
	
	private ILocalizationDatatable localizationDatatable;
	private ISessionManagementService sessionManagementService;

	/// <summary>
	/// Fetched lazily by UpdateZoom from the ambiance event and reused on later calls.
	/// </summary>
	private FMOD.EventParameter fmodZoomParameter;

	/// <summary>
	/// When true, the next end-turn press skips ValidateEndTurn. It is set only when validation
	/// fails and the end-turn option is not locked. It is cleared when a turn is really ended and
	/// at each turn start.
	/// </summary>
	private bool unvalidateOnce;

	public static GalaxyScreen Instance
	{
		get
		{
			Diagnostics.Assert(null != instance, "Singleton instance is null.", "You are trying to access the instance of class 'AGEmanager' that was not yet allocated.");
			return instance;
		}
	}

	public IGameService GameService { get; private set; }
	public IGameOptionsService GameOptionsService { get; private set; }

	public override void Load()
	{
		base.Load();

		localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
		Diagnostics.Assert(null != localizationDatatable);

		// This list is built once per Load from every technology in the datatable. ValidateEndTurn
		// later prunes it in place, so entries removed in one turn stay removed for later turns.
		technologyDatatable = _Datatables.GetDatatable<ITechnologyElementDatatable>();
		Diagnostics.Assert(null != technologyDatatable);
		technologies = new List<Technology>(technologyDatatable.GetValues());

		LabelLayer.Load();
		ControlBanner.Load();
		FleetControlPanel.Load();
		EventManagementPanel.Load();
		ConsolePanel.Load();

		// Begin will hide and set the menu id
		FleetControlPanel.OnOpenCB();
	}

	public override void LoadGame()
	{
		base.LoadGame();

		GameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(null != GameService, "[GalaxyScreen] Show: unable to access the game service.");

		GameOptionsService = _Services.GetService<IGameOptionsService>();
		Diagnostics.Assert(null != GameOptionsService, "[GalaxyScreen] Show: unable to access the game option service.");

		// Each handler is added here and removed in UnloadGame with a new delegate of the same
		// method. Removal works because delegate equality compares target and method, not instance
		// identity.
		GameService.TurnBegun += new GameManager.EventHandler(GameService_TurnBegun);
		GameService.TurnEnding += new GameManager.EventHandler(GameService_TurnEnding);
		GameService.TurnEnded += new GameManager.EventHandler(GameService_TurnEnded);
		GameService.EndTurnTimerStarted += new GameManager.EventHandler(GameService_EndTurnTimerStarted);
		DesyncDetector.Instance.SyncStatusChanged += new DesyncDetector.SyncStatusChangedHandler(DesyncDetector_SyncStatusChanged);

		sessionManagementService = _Services.GetService<ISessionManagementService>();
		// The empire is cached so UnloadGame can unsubscribe from the same departments even if the
		// session changes. When it is null, no fleet-move or idle-fleet events are received.
		localPlayerEmpire = sessionManagementService.Session.LocalPlayer.Empire;
		if (null != localPlayerEmpire)
		{
			localPlayerEmpire.DepartmentOfTransportation.BeginScheduleInstruction += new DepartmentOfTransportation.BeginScheduleInstructionEventHandler(DepartmentOfTransportation_BeginScheduleInstruction);
			localPlayerEmpire.DepartmentOfTransportation.FleetMovePlanning += new DepartmentOfTransportation.FleetMovePlanningEventHandler(DepartmentOfTransportation_FleetMovePlanning);
			localPlayerEmpire.DepartmentOfDefense.FleetIdleChanged +=new DepartmentOfDefense.FleetIdleEventHandler(DepartmentOfDefense_FleetIdleChanged);
			localPlayerEmpire.DepartmentOfDefense.FleetsCollectionChanged += new CollectionChangeEventHandler(DepartmentOfDefense_FleetsCollectionChanged);
		}

		LabelLayer.LoadGame();
		ControlBanner.LoadGame();
		FleetControlPanel.LoadGame();
		EventManagementPanel.LoadGame();
		ConsolePanel.LoadGame();

		StarSystemTooltip starSystemTooltip = AGEmanager.Instance.GetComponent<AGEtooltipController>().GetPanelFromClass("StarSystem") as StarSystemTooltip;

		if (starSystemTooltip != null)
			starSystemTooltip.LoadGame();

		// The list is recreated for each game, and -1 means no idle fleet has been picked yet.
		// OnAutoCycleCB turns -1 into index 0 on its first press.
		idleFleets = new List<Fleet>();
		selectedIdleFleetIndex = -1;

		if (AutoCyclePanel != null)
			AutoCyclePanel.Visible = false;

		// The desync icon stays hidden until the first SyncStatusChanged event arrives.
		DesyncStatusIcon.Visible = false;
		isGameDesync = false;
		displayAlertOnEndTurn = false;
	}

	public override void UnloadGame()
	{
		// The screen is hidden first so the child panels are hidden before they are unloaded
		// below.
		Hide(true);
		StarSystemTooltip starSystemTooltip = AGEmanager.Instance.GetComponent<AGEtooltipController>().GetPanelFromClass("StarSystem") as StarSystemTooltip;

		if (starSystemTooltip != null)
			starSystemTooltip.UnloadGame();

		GameService.TurnBegun -= new GameManager.EventHandler(GameService_TurnBegun);
		GameService.TurnEnding -= new GameManager.EventHandler(GameService_TurnEnding);
		GameService.TurnEnded -= new GameManager.EventHandler(GameService_TurnEnded);
		GameService.EndTurnTimerStarted -= new GameManager.EventHandler(GameService_EndTurnTimerStarted);
		DesyncDetector.Instance.SyncStatusChanged -= new DesyncDetector.SyncStatusChangedHandler(DesyncDetector_SyncStatusChanged);

		if (null != localPlayerEmpire)
		{
			localPlayerEmpire.DepartmentOfTransportation.BeginScheduleInstruction -= new DepartmentOfTransportation.BeginScheduleInstructionEventHandler(DepartmentOfTransportation_BeginScheduleInstruction);
			localPlayerEmpire.DepartmentOfTransportation.FleetMovePlanning -= new DepartmentOfTransportation.FleetMovePlanningEventHandler(DepartmentOfTransportation_FleetMovePlanning);
			localPlayerEmpire.DepartmentOfDefense.FleetIdleChanged -= new DepartmentOfDefense.FleetIdleEventHandler(DepartmentOfDefense_FleetIdleChanged);
			localPlayerEmpire.DepartmentOfDefense.FleetsCollectionChanged -= new CollectionChangeEventHandler(DepartmentOfDefense_FleetsCollectionChanged);
			// Clearing the field stops a later UnloadGame from removing these handlers twice.
			localPlayerEmpire = null;
		}

		EventManagementPanel.UnloadGame();
		FleetControlPanel.UnloadGame();
		ControlBanner.UnloadGame();
		LabelLayer.UnloadGame();
		ConsolePanel.UnloadGame();

		base.UnloadGame();
	}

	public override void Show(params System.Object[] parameters)
	{
		if (sessionManagementService == null || sessionManagementService.Session == null || !sessionManagementService.Session.Opened)
			return; // session closed in multiplayer, let GUIManager_MainGameContext manage the view change

		base.Show();
		LabelLayer.Show();
		// The event panel receives the parent control of the end-turn background as its anchor.
		EventManagementPanel.Show(((Transform)EndTurnBackground.transform.parent).GetComponent<AGEcontrol>());
		ControlBanner.Configure(true, false, String.Empty);
		DisplayGalaxyScale(_Services.GetService<IGameOptionsService>().DisplayGalaxyScale);

		FleetControlPanel.Hide();

		if (null != sessionManagementService && SessionMode.Single != sessionManagementService.Session.SessionMode)
		{
			ConsolePanel.Show();
		}

		// The slider runs from 0 to the last zoom-step index. For example, 5 zoom steps give a
		// range of 0..4 in steps of 1.
		this.InitializeSlider(GalaxyView.Instance.GalaxyViewController.ZoomSteps.Count - 1);

		AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialWelcome, sessionManagementService.Session.LocalPlayer.Empire, null);
		AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialGalaxyView, sessionManagementService.Session.LocalPlayer.Empire, null);

		Refresh();
	}

	public override void Hide(bool instant)
	{
		base.Hide(instant);

		if (null != ConsolePanel.Instance)
		{
			ConsolePanel.Instance.Hide();
		}

		EventManagementPanel.Hide();
		LabelLayer.Hide();
		FleetControlPanel.Hide();
	}

	public void DisplayGalaxyScale(bool visible)
	{
		GalaxyScalePanel.Visible = visible;
	}

	/// <summary>
	/// Applies the slider position as a whole zoom-step index. The clamped float is truncated to
	/// int, so 2.0 becomes step 2.
	/// </summary>
	public void OnGalaxyScaleSliderCB(GameObject ob)
	{
		if (null != GalaxyView.Instance && null != GalaxyView.Instance.GalaxyViewController)
		{
			GalaxyView.Instance.GalaxyViewController.RefreshZoomParameters((int)GalaxyScaleSlider.ClampedValue);
		}
	}

	public void OnFleetMoveCB(GameObject ob)
	{
		Diagnostics.Assert(null != sessionManagementService.Session.LocalPlayer);
		Empire localEmpire = sessionManagementService.Session.LocalPlayer.Empire;

		localEmpire.DepartmentOfTransportation.PerformFleetsPlannedMoves();
		// Playing the alpha animation in reverse fades the panel out. Update then hides it once
		// the reverse animation completes.
		FleetMoveModifier.StartAnimationReverse();
	}

	public void OnAutoCycleCB(GameObject ob)
	{
		// Starts at 0 after a reset to -1. Otherwise it advances and wraps: with 3 idle fleets,
		// index 2 becomes 3, which wraps to 0.
		if (selectedIdleFleetIndex < 0)
		{
			selectedIdleFleetIndex = 0;
		}
		else
		{
			selectedIdleFleetIndex++;
			if (selectedIdleFleetIndex >= idleFleets.Count)
			{
				selectedIdleFleetIndex = 0;
			}
		}

		if (GalaxyView.Instance != null)
		{
			Fleet fleet = idleFleets[selectedIdleFleetIndex] as Fleet;
			if (fleet != null)
			{
				GalaxyView.Instance.FocusOnFleet(fleet, true);
				Fleet.UnselectAll();
				Fleet.SelectFleet(fleet);
			}
		}
	}

	public void OnEndTurnCB()
	{
		// In non-public builds, holding left shift makes the button back up the current view and
		// switch to BattleView instead of ending the turn.
		if (!Application.Version.Public && Input.GetKey(KeyCode.LeftShift))
		{
			IViewService viewService = _Services.GetService<IViewService>();
			viewService.BackupView();
			viewService.PostViewChange("BattleView");
			return;
		}

		// While desynced, the first press opens an OK/Cancel requester, passing this object and
		// the method name OnEndTurnCB, and then clears the flag. The next call therefore goes
		// straight on to validation.
		if(displayAlertOnEndTurn)
		{
			RequesterPanel.Instance.RequestOKCancel("%EndTurnAlertGameDesyncDescription", gameObject, "OnEndTurnCB");
			displayAlertOnEndTurn = false;
			return;
		}

		if (!unvalidateOnce)
		{
			bool valid = ValidateEndTurn();
			if (!valid)
			{
				// If the end-turn option is locked, every press is validated again. If it is not,
				// the warnings are shown once and the following press ends the turn regardless.
				unvalidateOnce = !GameOptionsService.LockEndTurn;
				return;
			}
		}

		if (null != GameService)
		{
			unvalidateOnce = false;

			Empire localEmpire = sessionManagementService.Session.LocalPlayer.Empire;
			// The button is disabled before EndTurn is called. Update keeps switching between the
			// two standby states as the pending encounter count changes.
			if (localEmpire.DepartmentOfDefense.NumberOfPendingEncounters > 0)
				SwitchEndTurnState(EndTurnState.STANDBY_ENCOUNTERS);
			else
				SwitchEndTurnState(EndTurnState.STANDBY);

			GameService.EndTurn();
		}

		if (FleetMovePanel.Visible)
			FleetMoveModifier.StartAnimationReverse();
	}

	public void GameService_TurnEnding(IGameService gameService)
	{
		EventManagementPanel.OnTurnEnding();
	}

	public void GameService_TurnEnded(IGameService gameService)
	{
		// The turn gauge animates over one second while the server processes the turn.
		// SwitchEndTurnState(NORMAL) resets it at the next turn start.
		TurnGaugeModifier.Duration = 1f;
		TurnGaugeModifier.StartAnimation();

		SwitchEndTurnState(EndTurnState.PROCESSING);
	}

	public void GameService_TurnBegun(IGameService gameService)
	{
		// The label shows the in-game year followed by the localized calendar title. While an
		// end-turn timer runs, Update overwrites this label with the countdown.
		GameTimeLabel.Text = GameService.GameInfo.GameTime.Year.ToString() + " " + (string)this.localizationDatatable.GetValue("%CalendarTitle");

		Diagnostics.Assert(null != sessionManagementService.Session.LocalPlayer);
		Empire localEmpire = sessionManagementService.Session.LocalPlayer.Empire;
		if (null != localEmpire)
		{
			// The fleet-move panel reappears at turn start if any planned moves remain from the
			// previous turn.
			FleetMovePanel.Visible = localEmpire.DepartmentOfTransportation.FleetsHavePlannedMoves();
			if (FleetMovePanel.Visible)
			{
				FleetMoveModifier.StartAnimation();
			}
		}

		if (idleFleets.Count > 1)
		{
			// Fleets with no orbit sort first, then fleets by ascending orbit index. This fixes
			// the order that auto-cycle walks during the new turn.
			idleFleets.Sort(delegate(Fleet left, Fleet right)
			{
				if (left.Orbit == null)
				{
					return (right.Orbit == null) ? 0 : -1;
				}
				else if (right.Orbit == null)
				{
					return 1;
				}
				else
				{
					return left.Orbit.Index.CompareTo(right.Orbit.Index);
				}
			});
		}
		// Resetting to -1 makes the next auto-cycle press start at the first fleet of the newly
		// sorted list.
		selectedIdleFleetIndex = -1;
		Refresh();

		SwitchEndTurnState(EndTurnState.NORMAL);

		ControlBanner.Refresh();
		EventManagementPanel.OnTurnBegun();

		unvalidateOnce = false;

		// The desync alert is re-armed at each turn start for as long as the game stays desynced,
		// so it appears once per turn.
		displayAlertOnEndTurn = isGameDesync;
	}

	public virtual void Refresh()
	{
		if (null != GameService)
		{
			// Turn numbers are zero-based in GameInfo, so Turn 0 is displayed as the localized
			// title followed by 1.
			TurnLabel.Text = (string)this.localizationDatatable.GetValue("%TurnTitle") + (1 + GameService.GameInfo.Turn).ToString();
		}
	}

	public void DisplayFleets(Fleet fleet)
	{
		if (null == fleet)
		{
			FleetControlPanel.Hide();
			return;
		}

		// A visible panel is hidden before rebinding, so it is shown again with the new fleet. A
		// null fleet only hides the panel.
		if (FleetControlPanel.AGEcontrol.Visible)
		{
			FleetControlPanel.Hide();
		}

		FleetControlPanel.Bind(fleet);
		FleetControlPanel.Show();
	}

	public void DisplayOrbit(Empire empire, StarSystem orbit)
	{
		// Both an empire and an orbit are required; if either is missing, the panel is only
		// hidden.
		if (null == empire || null == orbit)
		{
			FleetControlPanel.Hide();
			return;
		}

		if (FleetControlPanel.AGEcontrol.Visible)
		{
			FleetControlPanel.Hide();
		}

		FleetControlPanel.Bind(empire, orbit);
		FleetControlPanel.Show();
	}

	public void HideFleets()
	{
		FleetControlPanel.Hide();
	}
	
	public void UpdateZoom(Single depth)
	{
		// The first call with an ambiance event only looks up the parameter by
		// ZoomAudioParameterName. The depth is applied from the next call onward, so that first
		// depth value is dropped.
		if(null != ambianceEvent)
		{
			if(null == fmodZoomParameter)
			{
				ambianceEvent.getParameter(ZoomAudioParameterName, out fmodZoomParameter);
			}
			else
			{
				fmodZoomParameter.setValue(depth);
			}
		}
	}

	protected override void Awake()
	{
		base.Awake();
		instance = this;
	}

	protected override void Update()
	{
		if (AGEcontrol.Visible)
		{
			// This early return skips the rest of Update for the frame, including the waiting
			// check and the countdown sounds below.
			if (sessionManagementService == null || sessionManagementService.Session == null || !sessionManagementService.Session.Opened)
				return; // session closed in multiplayer, let GUIManager_MainGameContext manage the view change
			base.Update();

			if(AGEcontrol.ActiveControl == EndTurnButton)
			{
				EndTurnBackground.LocalColor = HighlightSectorColor;
			}
			else
			{
				EndTurnBackground.LocalColor = NormalSectorColor;
			}

			// The list blocks the mouse only while its vertical scrollbar is shown.
			if(EventManagementPanel.EventListScrollView.IsVerticalScrollVisible())
			{
				EventManagementPanel.EventListScrollView.CoversMouse = true;
			}
			else
			{
				EventManagementPanel.EventListScrollView.CoversMouse = false;
			}

			// End Turn Update
			if (Input.GetKeyDown(KeyCode.KeypadEnter))
			{
				// Keypad Enter ends the turn only when the button is usable (NORMAL or
				// WAITING_FOR_YOU), no control has focus and no modal panel is open. The focus
				// check keeps the key from firing while the player is typing.
				if (endTurnState == EndTurnState.NORMAL || endTurnState == EndTurnState.WAITING_FOR_YOU)
				{
					if (AGEcontrol.FocusedControl == null && _ModalPanel.CurrentModalPanel == null)
					{
						OnEndTurnCB();
					}
				}
			}
			if (Input.GetKeyDown(KeyCode.Escape))
			{
				if (_ModalPanel.CurrentModalPanel == null)
				{
					if (endTurnState == EndTurnState.NORMAL)
					{
						if (AGEcontrol.FocusedControl == null)
						{
							ControlBanner.OnMenuCB(null);
						}
					}
				}
			}
			// Chat Enter key Handling
			if (Input.GetKeyDown(KeyCode.Return))
			{
				// The main Return key opens chat instead, and only in multiplayer sessions.
				if (SessionMode.Single != sessionManagementService.Session.SessionMode)
				{
					if (AGEcontrol.FocusedControl == null)
					{
						ConsolePanel.ActivateChat(null);
					}
				}
			}

			// The standby label follows the pending encounter count in both directions. When the
			// last encounter resolves it switches to plain STANDBY, and it switches back if a new
			// one appears.
			if (endTurnState == EndTurnState.STANDBY_ENCOUNTERS)
			{
				Empire localEmpire = sessionManagementService.Session.LocalPlayer.Empire;
				if (localEmpire.DepartmentOfDefense.NumberOfPendingEncounters == 0)
					SwitchEndTurnState(EndTurnState.STANDBY);
			}
			else if (endTurnState == EndTurnState.STANDBY)
			{
				Empire localEmpire = sessionManagementService.Session.LocalPlayer.Empire;
				if (localEmpire.DepartmentOfDefense.NumberOfPendingEncounters > 0)
					SwitchEndTurnState(EndTurnState.STANDBY_ENCOUNTERS);
			}


			if (FleetMovePanel.Visible)
			{
				// A completed forward animation only resets. A completed reverse animation (a
				// fade-out) also hides the panel.
				if (FleetMoveModifier.IsStarted() && FleetMoveModifier.IsComplete())
				{
					if (FleetMoveModifier.IsReverse())
					{
						FleetMovePanel.Visible = false;
					}

					FleetMoveModifier.Reset();
				}
			}

			if (GameService.EndTurnTimerInProgress)
			{
				// The remaining time is rounded up to whole seconds. For example, 75.2 becomes 76
				// seconds, which is shown as 01'16".
				int seconds = (int)Math.Ceiling((double)GameService.EndTurnTimer);
				int minutes = seconds / 60;
				seconds -= (minutes * 60);

				GameTimeLabel.Text = String.Format("{0:D2}'{1:D2}\"", minutes, seconds);
			}

			ConsolePanel.UpdateVisibility();
		}

		// Search for Waiting
		if (ControlBanner.AGEcontrol.Visible) 
		{
			if (endTurnState == EndTurnState.NORMAL)
			{
				if (sessionManagementService != null && sessionManagementService.Session != null && SessionMode.Single != sessionManagementService.Session.SessionMode)
				{
					bool canEndTurn = true;
					bool atLeastWaitingForOnePlayer = false;

					for (int i = 0; i < sessionManagementService.Session.Players.Count; ++i)
					{
						Player loopPlayer = sessionManagementService.Session.Players[i];

						// AI and pirate empires are ignored. The local player is switched to
						// WAITING_FOR_YOU only when at least one other human exists and every
						// other human reports replicated game state 6.
						if (loopPlayer.Empire.EmpirePlayerType == Empire.PlayerType.Pirates || loopPlayer.Empire.EmpirePlayerType == Empire.PlayerType.AI)
							continue;

						if (loopPlayer != sessionManagementService.Session.LocalPlayer)
							atLeastWaitingForOnePlayer = true;

						if (loopPlayer != sessionManagementService.Session.LocalPlayer && loopPlayer.Replicated.GameState != 6)
						{
							canEndTurn = false;
							break;
						}
					}

					if (canEndTurn && atLeastWaitingForOnePlayer)
						SwitchEndTurnState(EndTurnState.WAITING_FOR_YOU);
				}
			}
		}

		if (GameService != null && GameService.EndTurnTimerInProgress)
		{
			int seconds = (int)Math.Ceiling((double)GameService.EndTurnTimer);

			// A sound plays each time the rounded seconds drop below the last value played. With
			// NumberOfCountdownSonorised = 5, lastPlayedTime starts at 6, so seconds 5 to 2 play
			// the normal tick and second 1 plays the final countdown sound.
			if (seconds < lastPlayedTime)
			{
				if (seconds == 1)
					AGEcontrol.AudioInterface.PlaySound(TimerFinalCountdownFmodEvent);
				else
					AGEcontrol.AudioInterface.PlaySound(TimerCountdownFmodEvent);

				lastPlayedTime = seconds;
			}
		}
		else
		{
			// The threshold is re-armed only while no timer runs, ready for the next countdown.
			lastPlayedTime = NumberOfCountdownSonorised + 1;
		}
	}

	private void RefreshIdleFleets()
	{
		if (AutoCyclePanel == null)
			return;

		// The auto-cycle panel is shown with the idle count while any idle fleet exists and hidden
		// otherwise. Nothing happens if the panel is not assigned.
		if (idleFleets.Count > 0)
		{
			if (!AutoCyclePanel.Visible)
			{
				AutoCyclePanel.Visible = true;
			}
			AutoCycleFleetCountLabel.Text = idleFleets.Count.ToString();
		}
		else
		{
			if (AutoCyclePanel.Visible)
			{
				AutoCyclePanel.Visible = false;
			}
		}
	}

	private void GameService_EndTurnTimerStarted(IGameService gameService)
	{
	}

	private void InitializeSlider(int zoomSteps)
	{
		GalaxyScaleSlider.Min = 0f;
		GalaxyScaleSlider.Max = zoomSteps;
		GalaxyScaleSlider.Increment = 1f;
	}

	public enum EndTurnState { NORMAL, WAITING_FOR_YOU, STANDBY, STANDBY_ENCOUNTERS, PROCESSING }
	/// <summary>
	/// The screen starts in PROCESSING, so the button stays disabled until the first TurnBegun
	/// switches to NORMAL.
	/// </summary>
	EndTurnState endTurnState = EndTurnState.PROCESSING;
	public static String EndTurnPlayerFmodEvent = "GUI/Main_GUI/GUI_EndTurn_Player";
	public static String EndTurnLastFmodEvent = "GUI/Main_GUI/GUI_EndTurn_Last";
	public static String BeginTurnFmodEvent = "GUI/Main_GUI/GUI_BeginTurn_01";
	public static String TimerCountdownFmodEvent = "GUI/Main_GUI/GUI_Countdown_01";
	public static String TimerFinalCountdownFmodEvent = "GUI/Main_GUI/GUI_TheFinalCountdown_01";

	/// <summary>
	/// The last countdown second that played a sound. A new sound plays only when the seconds fall
	/// below this value.
	/// </summary>
	private int lastPlayedTime;

	/// <summary>
	/// Stores the state and applies the matching button, label, tooltip and sound settings. The
	/// tooltip is reset after every switch, including a switch to the state already in force.
	/// </summary>
	private void SwitchEndTurnState(EndTurnState newState)
	{
		endTurnState = newState;
		switch (endTurnState)
		{
			case EndTurnState.NORMAL:
				EndTurnButton.Enable = true;
				EndTurnButton.LocalAlpha = 1f;
				EndTurnLabel.Text = "%EndTurnTitle";
				EndTurnButton.Tooltip = "General:EndTurn";
				TurnGaugeModifier.Reset();
				AGEcontrol.AudioInterface.PlaySound(BeginTurnFmodEvent);
				break;
			case EndTurnState.WAITING_FOR_YOU:
				// Enable and alpha are left unchanged here. This state is only entered from
				// NORMAL, so the button is still enabled.
				EndTurnLabel.Text = "%EndTurnWaitingForYouTitle";
				EndTurnButton.Tooltip = "General:EndTurnWaitingForYou";
				EndTurnLabel.GetComponent<AGEmodifierAlpha>().StartAnimation();
				ControlBanner.NotifyWaiting(true);
				AGEcontrol.AudioInterface.PlaySound(EndTurnLastFmodEvent);
				break;
			case EndTurnState.STANDBY:
				EndTurnButton.Enable = false;
				EndTurnButton.LocalAlpha = 0.5f;
				EndTurnLabel.Text = "%EndTurnStandByTitle";
				EndTurnButton.Tooltip = "General:EndTurnStandBy";
				// The blinking animation started by WAITING_FOR_YOU is reset in each disabled
				// state, and the banner's waiting notice is cleared.
				EndTurnLabel.GetComponent<AGEmodifierAlpha>().Reset();
				EndTurnBackground.LocalColor = NormalSectorColor;
				ControlBanner.NotifyWaiting(false);
				break;
			case EndTurnState.STANDBY_ENCOUNTERS:
				EndTurnButton.Enable = false;
				EndTurnButton.LocalAlpha = 0.5f;
				EndTurnLabel.Text = "%EndTurnStandByEncountersTitle";
				EndTurnButton.Tooltip = "General:EndTurnStandByEncounters";
				EndTurnLabel.GetComponent<AGEmodifierAlpha>().Reset();
				EndTurnBackground.LocalColor = NormalSectorColor;
				ControlBanner.NotifyWaiting(false);
				break;
			case EndTurnState.PROCESSING:
				EndTurnButton.Enable = false;
				EndTurnButton.LocalAlpha = 0.5f;
				EndTurnLabel.Text = "%EndTurnProcessingTitle";
				EndTurnButton.Tooltip = "General:EndTurnProcessing";
				EndTurnLabel.GetComponent<AGEmodifierAlpha>().Reset();
				EndTurnBackground.LocalColor = NormalSectorColor;
				ControlBanner.NotifyWaiting(false);
				break;
		}

		AGEmanager.Instance.ResetTooltip();
	}

	// Called before ending the turn to display a warning about one or many problems
	private bool ValidateEndTurn()
	{
		bool valid = true;

		// Validation is only needed for a human local player

		if (null == sessionManagementService || null == sessionManagementService.Session || null == sessionManagementService.Session.LocalPlayer || Empire.PlayerType.Human != sessionManagementService.Session.LocalPlayer.Empire.EmpirePlayerType)
		{
			// Non-human or missing local players always pass. The checks below also send warning
			// mails to the local empire's own mailbox.
			return valid;
		}

		Empire localEmpire = sessionManagementService.Session.LocalPlayer.Empire;

		// check for pending encounters
		valid = (localEmpire.DepartmentOfDefense.NumberOfPendingEncounters == 0);
		// check the current treasury

		float moneyNet = localEmpire.GetPropertyValue(SimulationObjectProperties.MoneyNet);
		// The check fails if the balance plus net income would go negative. For example, an
		// account of 100 with net income of -150 fails, and the mail message is "100,-150".
		if (localEmpire.DepartmentOfTheTreasury.BankAccount + moneyNet < 0f)
		{
			// Events are cleared only when this is the first failing check, so a failure found
			// earlier is not followed by a second clear.
			if (valid)
			{
				EventManagementPanel.ClearEvents();
			}

			valid = false;
			String message = string.Format("{0},{1}", localEmpire.DepartmentOfTheTreasury.BankAccount, moneyNet);
			Mail m = new Mail(localEmpire.Index, localEmpire.Index, "Event.EndTurnWarningBankroute", message);
			localEmpire.Player.PlayerController.Mailbox.Send(m);
		}

		// check for technologies to research
		if (technologies.Count > 0 && localEmpire.DepartmentOfScience.Queue.Length == 0)
		{
			Technology.State state;
			// The increment and decrement cancel each other, so i stays 0. Each pass looks at the
			// head of the list and either stops at a technology that can still be researched or
			// removes the head. With a list of [Researched, Forbidden, Available], the first two
			// are removed and the loop stops at Available.
			for (int i = 0; i < technologies.Count; ++i, --i)
			{
				state = localEmpire.DepartmentOfScience.GetTechnologyState(technologies[i]);
				if (state == Technology.State.Available || state == Technology.State.Discovered || state == Technology.State.InProgress || state == Technology.State.Queued)
				{
					break;
				}
				Diagnostics.Assert(state == Technology.State.Forbidden || state == Technology.State.Invalid || state == Technology.State.Researched, String.Format("[GalaxyScreen] ValidateEndTurn : Invalid state when search for available technologies: {0}", state.ToString()));
				technologies.RemoveAt(i);
			}

			// Any entry that survives the pruning means research is still possible while nothing
			// is queued, so the technology warning mail is sent.
			if (technologies.Count > 0)
			{
				if (valid)
				{
					EventManagementPanel.ClearEvents();
				}

				valid = false;

				string message = string.Format(string.Empty);
				Mail m = new Mail(localEmpire.Index, localEmpire.Index, "Event.EndTurnWarningTechnologyMissing", message);
				localEmpire.Player.PlayerController.Mailbox.Send(m);
			}
		}

		// all done
		return valid;
	}

	#region Additional WIP

	private List<Technology> technologies;
	private ITechnologyElementDatatable technologyDatatable;



	private List<Fleet> idleFleets;
	private int selectedIdleFleetIndex;

	#region Fleet move related methods

	private Empire localPlayerEmpire;

	private void DepartmentOfTransportation_BeginScheduleInstruction(object sender, DepartmentOfTransportation.BeginScheduleInstructionEventArgs args)
	{
		Fleet fleet = args.Fleet;

		// This handler acts only for the local empire's fleets while the panel is visible. It
		// fades the panel out once no fleet has planned moves left.
		if (fleet.Empire == sessionManagementService.Session.LocalPlayer.Empire && FleetMovePanel.Visible)
		{
			bool fleetMove = fleet.Empire.DepartmentOfTransportation.FleetsHavePlannedMoves();
			if (!fleetMove)
			{
				// this is the last move command of the last fleet, so hide the fleet move panel after the round end
				this.FleetMoveModifier.StartAnimationReverse();
			}
		}
	}

	private void DepartmentOfTransportation_FleetMovePlanning(Fleet fleet)
	{
		// The panel is shown and faded in when the local empire plans a move while the panel is
		// hidden.
		if (fleet.Empire == sessionManagementService.Session.LocalPlayer.Empire && !FleetMovePanel.Visible)
		{
			FleetMovePanel.Visible = fleet.Empire.DepartmentOfTransportation.FleetsHavePlannedMoves();
			if (FleetMovePanel.Visible)
			{
				FleetMoveModifier.StartAnimation();
			}
		}
	}

	#endregion

	private void DepartmentOfDefense_FleetIdleChanged(Fleet fleet, bool idleValue)
	{
		if (idleValue)
		{
			if (!idleFleets.Contains(fleet))
			{
				idleFleets.Add(fleet);
			}
		}
		else
		{
			// When the selected fleet leaves the list, the index steps back one. The next cycle
			// then lands on the fleet that slid into its slot: removing index 1 leaves 0, and the
			// next press selects the new index 1.
			if (0 <= selectedIdleFleetIndex && selectedIdleFleetIndex < idleFleets.Count && idleFleets[selectedIdleFleetIndex] == fleet)
			{
				selectedIdleFleetIndex--;
			}
			idleFleets.Remove(fleet);
		}
		RefreshIdleFleets();
	}

	private void DepartmentOfDefense_FleetsCollectionChanged(object sender, CollectionChangeEventArgs args)
	{
		// Removal is handled the same way as a fleet becoming non-idle. An added fleet is tracked
		// only if it is already idle and not yet listed.
		Fleet fleet = args.Element as Fleet;
		if (args.Action == CollectionChangeAction.Remove)
		{
			if (0 <= selectedIdleFleetIndex && selectedIdleFleetIndex < idleFleets.Count && idleFleets[selectedIdleFleetIndex] == fleet)
			{
				selectedIdleFleetIndex--;
			}
			idleFleets.Remove(fleet);
		}
		else if (args.Action == CollectionChangeAction.Add)
		{
			if (fleet.IsIdle && !idleFleets.Contains(fleet))
			{
				idleFleets.Add(fleet);
			}

		}
		RefreshIdleFleets();
	}

	private bool displayAlertOnEndTurn;
	private bool isGameDesync;

	private void DesyncDetector_SyncStatusChanged(DesyncDetector.SyncStatus newStatus)
	{
		// Every status change shows the icon and clears both flags first. Only Desynced sets them
		// again, and an unrecognised status hides the icon.
		DesyncStatusIcon.Visible = true;

		isGameDesync = false;
		displayAlertOnEndTurn = false;

		switch (newStatus)
		{
			case DesyncDetector.SyncStatus.Synced :
				DesyncStatusIcon.Image = DesyncStatusNormalTexture;
				DesyncStatusIcon.Tooltip = "General:DesyncStatusOk";
				break;
			case DesyncDetector.SyncStatus.WrongTurn :
				DesyncStatusIcon.Image = DesyncStatusNeutralTexture;
				DesyncStatusIcon.Tooltip = "General:DesyncStatusWrongTurn";
				break;
			case DesyncDetector.SyncStatus.Desynced :
				DesyncStatusIcon.Image = DesyncStatusCriticalTexture;
				DesyncStatusIcon.Tooltip = "General:DesyncStatusDesync";
				isGameDesync = true;
				displayAlertOnEndTurn = true;
				break;
			default :
				DesyncStatusIcon.Visible = false;
				break;
		}
	}

	#endregion

}
