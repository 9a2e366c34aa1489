/*
 * Drives the lobby screen where a new or saved game is set up before launch: the local empire's
 * color and faction, the galaxy and game settings, session mode, the competitor slots, the
 * ready/start buttons and a lobby chat. Show subscribes to session, network and game-info events
 * and Hide removes them again, so the screen only reacts to changes while it is on screen.
 * SetReadyMode is the single place that decides which groups are editable, dimmed or hidden from
 * the host flag, the ready flag and whether the session carries the "SV" tag. Player-list changes
 * all funnel into Session_PlayerCollectionChange, which fills one CompetitorSlot per player index.
 * Settings changes from the session are turned into localized chat lines through AddChatLine.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;



public class NewGameScreen : _Screen
{
	#region constants
	/// <summary>
	/// Alpha given to groups and buttons that are disabled, so they stay readable but look
	/// inactive; 1f is used for active ones.
	/// </summary>
	public const float InactiveAlpha = 0.8f;
	#endregion

	#region Prefab
	/// <summary>
	/// Sibling screens this screen hands over to, or takes back from, using the
	/// SetScaleUp/SetScaleDown transitions.
	/// </summary>
	public MainMenuScreen MainMenuScreen;
	public GalaxySetupScreen GalaxySetupScreen;
	public GameSetupScreen GameSetupScreen;
	public EmpireChoiceScreen EmpireChoiceScreen;
	#endregion Prefab

	#region Dynamic members
	public AGEcontrol MenuBackground;

	public AGEcontrolButton EmpireTitle;
	public AGEcontrolButton EmpireImage;

	public AGEcontrol GalaxyGroup;
	public AGEcontrol EmpireGroup;
	public AGEcontrol SettingsGroup;

	public AGEcontrol BaseSettingsGroup;
	public AGEcontrol SessionGroup;

	public AGEcontrol CompetitorsGroup;
	public AGEcontrol CompetitorsTable;

	public AGEcontrol CancelButton;

	public AGEcontrol StartGameButton;
	public AGEcontrol ReadyButton;
	public AGEcontrol NotReadyButton;

	//chat
	public AGEcontrol ChatPanel;
	public AGEmodifierAlpha ChatPanelModifier;

	public AGEcontrolTextField ChatInput;
	public AGEcontrolScrollView ChatScrollview;
	public AGEcontrolTextArea ChatText;
	#endregion

	#region Set by UI
	/// <summary>
	/// Prefab handed to TraitsList.Load for each faction trait row.
	/// </summary>
	public Transform FactionTraitPrefab;
	/// <summary>
	/// Prefab instantiated in Session_PlayerCollectionChange whenever the competitors table has
	/// fewer slots than the session capacity.
	/// </summary>
	public Transform CompetitorSlotPrefab;

	public AGEcontrolDropList EmpireColorDroplist;

	public AGEcontrolDropList MultiplayerDroplist;
	public AGEcontrolButton InviteButton;

	public AGEcontrolDropList GameSpeedDroplist;
	public AGEcontrolDropList GameDifficultyDroplist;

	public TraitsList TraitsList;

	/// <summary>
	/// Template image tinted once per empire color in Load to build the color droplist icons.
	/// </summary>
	public Texture2D ColorChoiceImage;
	#endregion

	#region Sounds
	/// <summary>
	/// Played for the local player's own chat lines; the alert event is played for every other
	/// line, system messages included.
	/// </summary>
	public string ChatFmodEventName;
	public string ChatAltertFmodEventName;
	#endregion
	
	#region Private members
	/// <summary>
	/// Whether the local player runs the lobby; set by SetHostMode and used to choose between the
	/// Start and Ready buttons and to pass edit rights to each slot.
	/// </summary>
	private bool hostMode;
	/// <summary>
	/// Mirrors the last mode given to SetReadyMode; true while the local player has declared ready.
	/// </summary>
	private bool readyMode;
	#endregion
	
	#region Methods

	/// <summary>
	/// Buffer reused by AddChatLine to receive the truncated player name, so each chat line does
	/// not need a new target string.
	/// </summary>
	private string line = string.Empty;

	/// <summary>
	/// Mode picked in the multiplayer droplist, kept here between OnSessionModeChangeCB and the OK
	/// callback that applies it to the session.
	/// </summary>
	public SessionMode SessionMode { get; private set; }

	/// <summary>
	/// The name the GUI service knows this screen by.
	/// </summary>
	public static readonly string Name = "02_NewGameScreen";

	/// <summary>
	/// Rebuilds the competitor slots and the invite button from the session.
	/// </summary>
	public void Refresh()
	{
		// A Refresh action with a null element makes the handler rebuild every slot from the
		// session's player list rather than a single one.
		this.Session_PlayerCollectionChange(this, new System.ComponentModel.CollectionChangeEventArgs(System.ComponentModel.CollectionChangeAction.Refresh, null));
		this.RefreshInviteButton();
	}

	/// <summary>
	/// The start countdown was broken off: the screen goes back to its not-ready state.
	/// </summary>
	public void Restart()
	{
		this.SetReadyMode(false, false);
	}

	/// <summary>
	/// Opens one more empire slot for an AI, and the galaxy setting follows.
	/// </summary>
	public void AddPlayer()
	{
		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameService);
		// The value read falls back to 4 when the configuration has no "EmpiresNumber", so the
		// first call sets it to 5; each further call adds one.
		int count = gameService.GameInfo.GalaxyConfiguration.GetValue<int>("EmpiresNumber", 4) + 1;
		gameService.GameInfo.GalaxyConfiguration.SetValue<int>("EmpiresNumber", count);
		// The lobby is reopened with the new count, so the session is rebuilt for the extra
		// empire.
		ApplicationState_Lobby.Reopen(count);
	}

	/// <summary>
	/// Changing host mode always drops the local player back out of ready mode, so the buttons and
	/// groups are rebuilt for the new role.
	/// </summary>
	public void SetHostMode(bool mode)
	{
		this.hostMode = mode;
		this.SetReadyMode(false, false);
	}

	/// <summary>
	/// With mode false, a host of a non-"SV" session gets every group enabled at full alpha and the
	/// Start button; a host of an "SV" session or any non-host gets the base, session and
	/// competitor groups dimmed and the Ready button. With mode true, every group is dimmed and
	/// only the Not Ready button shows, itself dimmed when locked. Cancel is enabled only when not
	/// ready, and MenuBack depends on that.
	/// </summary>
	public void SetReadyMode(bool mode, bool locked = false)
	{
		const bool HasBeingInitialized = true;
		ISessionManagementService session = _Services.GetService<ISessionManagementService>();
		Diagnostics.Assert(null != session);
		// The session service must already be initialized; Session is read straight away.
		Diagnostics.Assert(HasBeingInitialized == session.Ready);

		bool isSavedGame = session.Session.Tags.Contains("SV");

		// A locked call while this screen is hidden means one of the setup screens is on top: it
		// is scaled down and hidden, and this screen scales back up, so the locked state is
		// visible.
		if (locked && !this.AGEcontrol.Visible)
		{
			if (this.GalaxySetupScreen.AGEcontrol.Visible)
			{
				this.GalaxySetupScreen.SetScaleDown();
				this.GalaxySetupScreen.Hide(false);
				this.SetScaleUp();
			}
			else if (this.GameSetupScreen.AGEcontrol.Visible)
			{
				this.GameSetupScreen.SetScaleDown();
				this.GameSetupScreen.Hide(false);
				this.SetScaleUp();
			}
			else if (this.EmpireChoiceScreen.AGEcontrol.Visible)
			{
				this.EmpireChoiceScreen.SetScaleDown();
				this.EmpireChoiceScreen.Hide(false);
				this.SetScaleUp();
			}
		}

		this.readyMode = mode;

		// Color and empire choice are fixed for an "SV" session, whatever the ready state.
		this.EmpireColorDroplist.Enable = !isSavedGame;
		this.EmpireTitle.Enable = !isSavedGame;
		this.EmpireImage.Enable = !isSavedGame;

		if (!this.readyMode)
		{
			this.EmpireGroup.Enable = true;
			this.EmpireGroup.LocalAlpha = 1f;

			this.GalaxyGroup.Enable = true;
			this.GalaxyGroup.LocalAlpha = 1f;

			this.SettingsGroup.Enable = true;
			this.SettingsGroup.LocalAlpha = 1f;

			if (this.hostMode)
			{
				if (!isSavedGame)
				{
					this.GalaxySetupScreen.SetConsultMode(false);
					this.GameSetupScreen.SetConsultMode(false);

					this.BaseSettingsGroup.Enable = true;
					this.BaseSettingsGroup.LocalAlpha = 1f;

					this.SessionGroup.Enable = true;
					this.SessionGroup.LocalAlpha = 1f;

					this.CompetitorsGroup.Enable = true;
					this.CompetitorsGroup.LocalAlpha = 1f;
				}
				else
				{
					// In an "SV" session even the host can only view the galaxy and game settings.
					this.GalaxySetupScreen.SetConsultMode(true);
					this.GameSetupScreen.SetConsultMode(true);

					this.BaseSettingsGroup.Enable = false;
					this.BaseSettingsGroup.LocalAlpha = NewGameScreen.InactiveAlpha;

					this.SessionGroup.Enable = false;
					this.SessionGroup.LocalAlpha = NewGameScreen.InactiveAlpha;

					this.CompetitorsGroup.Enable = false;
					this.CompetitorsGroup.LocalAlpha = NewGameScreen.InactiveAlpha;
				}

				this.StartGameButton.Visible = true;
				this.ReadyButton.Visible = false;
			}
			else
			{
				this.GalaxySetupScreen.SetConsultMode(true);
				this.GameSetupScreen.SetConsultMode(true);

				this.BaseSettingsGroup.Enable = false;
				this.BaseSettingsGroup.LocalAlpha = NewGameScreen.InactiveAlpha;

				this.SessionGroup.Enable = false;
				this.SessionGroup.LocalAlpha = NewGameScreen.InactiveAlpha;

				this.CompetitorsGroup.Enable = false;
				this.CompetitorsGroup.LocalAlpha = NewGameScreen.InactiveAlpha;

				this.StartGameButton.Visible = false;
				this.ReadyButton.Visible = true;
			}

			// Outside ready mode the Not Ready button is always hidden, in both the host and
			// non-host branch.
			this.NotReadyButton.Visible = false;

			this.CancelButton.Enable = true;
		}
		else
		{
			this.EmpireGroup.Enable = false;
			this.EmpireGroup.LocalAlpha = NewGameScreen.InactiveAlpha;
			this.GalaxyGroup.Enable = false;
			this.GalaxyGroup.LocalAlpha = NewGameScreen.InactiveAlpha;
			this.SettingsGroup.Enable = false;
			this.SettingsGroup.LocalAlpha = NewGameScreen.InactiveAlpha;

			
			// Consult mode is switched on here as well as disabling the groups, so the setup
			// screens only show the settings while the player is ready.
			this.GalaxySetupScreen.SetConsultMode(true);
			this.GameSetupScreen.SetConsultMode(true);

			this.BaseSettingsGroup.Enable = false;
			this.BaseSettingsGroup.LocalAlpha = NewGameScreen.InactiveAlpha;
			
			this.SessionGroup.Enable = false;
			this.SessionGroup.LocalAlpha = NewGameScreen.InactiveAlpha;

			this.CompetitorsGroup.Enable = false;
			this.CompetitorsGroup.LocalAlpha = NewGameScreen.InactiveAlpha;


			this.StartGameButton.Visible = false;
			this.ReadyButton.Visible = false;
			this.NotReadyButton.Visible = true;

			// Locked ready mode also stops the player from withdrawing their ready state.
			if (locked)
			{
				this.NotReadyButton.Enable = false;
				this.NotReadyButton.LocalAlpha = NewGameScreen.InactiveAlpha;
			}
			else
			{
				this.NotReadyButton.Enable = true;
				this.NotReadyButton.LocalAlpha = 1f;
			}

			// Leaving the lobby is blocked while ready, which also makes MenuBack do nothing.
			this.CancelButton.Enable = false;
		}
	}
	
	public override void Load()
	{
		base.Load();

		// The cancel button is looked up by its scene object name, replacing whatever the field
		// held before.
		this.CancelButton = GameObject.Find("6_CancelBtn").GetComponent<AGEcontrolButton>();

		// The chat scroll view is taken as the control that directly parents the chat text area.
		this.ChatScrollview = this.ChatText.GetParentControl().GetComponent<AGEcontrolScrollView>();

		Color[] colors = Faction.Colors;
		// One color fewer than Faction.Colors is offered: with N colors, indices 0 to N-2 become
		// droplist items.
		colors = new Color[Faction.Colors.Length - 1];
		Array.Copy(Faction.Colors, colors, colors.Length);

		this.EmpireColorDroplist.ItemsList = new string[colors.Length];

		for (int i = 0; i < colors.Length; i++)
		{
			Texture2D copy = new Texture2D(this.ColorChoiceImage.width, this.ColorChoiceImage.height);

			for (int x = 0; x < this.ColorChoiceImage.width; x++)
			{
				for (int y = 0; y < this.ColorChoiceImage.height; y++)
				{
					// Each template pixel is multiplied channel by channel by the empire color, so
					// a white pixel becomes exactly that color and a black pixel stays black.
					copy.SetPixel(x, y, colors[i] * this.ColorChoiceImage.GetPixel(x, y));
				}
			}


			copy.Apply();
			copy.name = "EmpireColorTexture" + i;

			// The tinted texture is registered under its name; ItemsList stores that name, and
			// later lookups in DynamicTextures by ItemsList[ColorIndex] depend on this.
			AGEmanager.Instance.AddDynamicTexture(copy, copy.name);

			this.EmpireColorDroplist.ItemsList[i] = copy.name;
		}

		this.TraitsList.Load(this.FactionTraitPrefab);

		// Assignation of static elements into objects
		CompetitorSlot.Factions = _Datatables.GetDatatable<IDatatable<Faction>>();
		CompetitorSlot.StandardFactions = new List<Faction>();
		
		// StandardFactions holds the standard, non-hidden factions in datatable order, with
		// "Random" appended last when the table has it; OnChangeAIFactionCB relies on this order.
		Faction[] factions = CompetitorSlot.Factions.GetValues();
		for (int i = 0; i < factions.Length; i++)
		{
			if (factions[i].Standard && !factions[i].Hidden)
			{
				CompetitorSlot.StandardFactions.Add(factions[i]);
			}
		}

		Faction randomFaction = CompetitorSlot.Factions.GetValue("Random");
		if (randomFaction != null  )
		{
			CompetitorSlot.StandardFactions.Add(randomFaction);
		}

		IDatatable<GameDifficultyFactor> gameDifficultyFactorDatatable = _Datatables.GetDatatable<IDatatable<GameDifficultyFactor>>();
		Diagnostics.Assert(gameDifficultyFactorDatatable != null);
		// Entries without a GUI element leave a null item instead of being skipped, so droplist
		// index i always matches datatable index i, which OnOptionChangeCB depends on.
		this.GameDifficultyDroplist.ItemsList = new string[gameDifficultyFactorDatatable.GetValues().Length];
		for (int i = 0; i < gameDifficultyFactorDatatable.GetValues().Length; i++)
		{
			if (gameDifficultyFactorDatatable.GetValues()[i]._GuiDatatableElement !=  null)
				this.GameDifficultyDroplist.ItemsList[i] = gameDifficultyFactorDatatable.GetValues()[i]._GuiDatatableElement.Title;
		}

		IDatatable<GameSpeedFactor> gameSpeedFactorDatatable = _Datatables.GetDatatable<IDatatable<GameSpeedFactor>>();
		Diagnostics.Assert(gameSpeedFactorDatatable != null);
		// Same index-aligned filling as for difficulty, for the game speeds.
		this.GameSpeedDroplist.ItemsList = new string[gameSpeedFactorDatatable.GetValues().Length];
		for (int i = 0; i < gameSpeedFactorDatatable.GetValues().Length; i++)
		{
			if (gameSpeedFactorDatatable.GetValues()[i]._GuiDatatableElement != null)
				this.GameSpeedDroplist.ItemsList[i] = gameSpeedFactorDatatable.GetValues()[i]._GuiDatatableElement.Title;
		}

		// On a public alpha build the multiplayer droplist and invite button are switched off.
		if (Application.Version == Application.Alpha && Application.Version.Public)
		{
			this.MultiplayerDroplist.Enable = false;
			this.InviteButton.Enable = false;
			
		}
	}
	
	/// <summary>
	/// Undoes the subscriptions made in Show, each only when its service is present, then unbinds
	/// every competitor slot from its player.
	/// </summary>
	public override void Hide(bool instant)
	{
		base.Hide(instant);

		IGameService gameService = _Services.GetService<IGameService>();
		if (gameService != null)
		{
			Diagnostics.Assert(null != gameService.GameInfo);
			gameService.GameInfo.PropertyChange -= GameInfo_PropertyChange;

			Diagnostics.Assert(null != gameService.GameInfo.GalaxyConfiguration);
			gameService.GameInfo.GalaxyConfiguration.PropertyChanged -= GalaxyConfiguration_PropertyChanged;
			gameService.GameInfo.GalaxyConfiguration.Change -= GalaxyConfiguration_Change;
		}

		ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
		if (sessionManager != null && sessionManager.Session != null)
		{
			sessionManager.Session.SessionOpened -= Session_SessionOpened;
			sessionManager.Session.SessionReopened -= Session_SessionReopened;
			sessionManager.Session.SessionClosed -= Session_SessionClosed;
		}


		INetworkManagementService networkManager = _Services.GetService<INetworkManagementService>();
		if (networkManager != null)
		{
			networkManager.ClientConnectionStateChanged -= NetworkManagementService_ClientConnectionStateChanged;
		}

		for (int i = 0; i < this.CompetitorsTable.GetChildrenControls().Count; i++)
		{
			this.CompetitorsTable.GetChildrenControls()[i].GetComponent<CompetitorSlot>().Unbind();
		}
	}

	/// <summary>
	/// Marks the player as changed in the session so the change is passed on; called after an AI
	/// faction change.
	/// </summary>
	public void OnPlayerProfileChange(Player player)
	{
		ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
		sessionManager.Session.InvalidatePlayer(player, false);
	}
	
	/// <summary>
	/// Host mode is kept from before unless a "SetHostMode" string is among the parameters, which
	/// forces it on; other parameters are ignored.
	/// </summary>
	public override void Show(params object[] parameters)
	{
		base.Show(parameters);

		bool setHostMode = this.hostMode;

		if (null != parameters)
		{
			foreach (object parameter in parameters)
			{
				if (parameter is string)
				{
					switch ((string) parameter)
					{
						case "SetHostMode":
							setHostMode = true;
							break;
					}
				}
			}
		}

		// SetHostMode runs first so the group states are set before slots are filled, and it also
		// leaves ready mode.
		this.SetHostMode(setHostMode);

		ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
		if (sessionManager != null)
		{
			this.Session_PlayerCollectionChange(this, new System.ComponentModel.CollectionChangeEventArgs(System.ComponentModel.CollectionChangeAction.Refresh, null));

			Diagnostics.Assert(null != sessionManager.Session);
			sessionManager.Session.SessionOpened += Session_SessionOpened;
			sessionManager.Session.SessionReopened += Session_SessionReopened;
			sessionManager.Session.SessionClosed += Session_SessionClosed;

			// The droplist items are indexed by the numeric value of SessionMode, so their order
			// must match the enum.
			this.MultiplayerDroplist.Text = this.MultiplayerDroplist.ItemsList[(int)sessionManager.Session.SessionMode];
		}

		INetworkManagementService networkManager = _Services.GetService<INetworkManagementService>();
		if (networkManager != null)
		{

			networkManager.ClientConnectionStateChanged += new NetworkManager.ClientConnectionStateChangedEventHandler(NetworkManagementService_ClientConnectionStateChanged);
		}

		IGameService gameService = _Services.GetService<IGameService>();
		if (gameService != null)
		{
			Diagnostics.Assert(null != gameService.GameInfo);
			gameService.GameInfo.PropertyChange += new GameInfo.PropertyChangeEventHandler(GameInfo_PropertyChange);
			
			IDatatable<GameDifficultyFactor> table_diff = _Datatables.GetDatatable<IDatatable<GameDifficultyFactor>>();
			Diagnostics.Assert(table_diff != null);
			GameDifficultyFactor difficulty = table_diff.GetValue(gameService.GameInfo.GameDifficulty);
			// The current difficulty and speed titles are written to the droplists directly, since
			// the change handlers only fire on later changes.
			this.GameDifficultyDroplist.Text = difficulty._GuiDatatableElement.Title;

			IDatatable<GameSpeedFactor> table_speed = _Datatables.GetDatatable<IDatatable<GameSpeedFactor>>();
			Diagnostics.Assert(table_speed != null);
			GameSpeedFactor gameSpeed = table_speed.GetValue(gameService.GameInfo.GameSpeed);
			this.GameSpeedDroplist.Text = gameSpeed._GuiDatatableElement.Title;

			Diagnostics.Assert(null != gameService.GameInfo.GalaxyConfiguration);
			gameService.GameInfo.GalaxyConfiguration.Change += GalaxyConfiguration_Change;
			gameService.GameInfo.GalaxyConfiguration.PropertyChanged += GalaxyConfiguration_PropertyChanged;
		}

		// A host sees chat only outside single mode; a joining player always sees it.
		if (this.hostMode)
		{
			this.ChatPanel.Visible = (sessionManager.Session.SessionMode != SessionMode.Single);
		}
		else
		{
			this.ChatPanel.Visible = true;
		}

		// The galaxy setup screen reloads its settings every time this screen is shown.
		this.GalaxySetupScreen.GetComponent<GalaxySetupScreen>().LoadSettings(true, false);
	}

	/// <summary>
	/// Only the host can change the mode. Switching to Single from another mode asks for
	/// confirmation when any player has a network connection and is not local; otherwise the change
	/// is applied at once. The requester calls the OK or Cancel method by name on this game object.
	/// </summary>
	public void OnSessionModeChangeCB(GameObject ob)
	{
		ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
		if (sessionManager.Session.Hosting)
		{
			int itemIndex = ob.GetComponent<AGEcontrolDropList>().OnSelectionItem;
			// The selected item index is cast to SessionMode, using the same item order as in
			// Show.
			this.SessionMode = (SessionMode)itemIndex;

			bool warnUser = false;
			switch (this.SessionMode)
			{
				case SessionMode.Single:
					if (sessionManager.Session.SessionMode != SessionMode.Single)
					{
						foreach (Player player in sessionManager.Session.Players)
						{
							if (player.NetworkConnection != null && !player.IsLocal)
							{
								warnUser = true;
								break;
							}
						}
					}
					break;
			}

			if (warnUser && (null != RequesterPanel.Instance))
			{
				RequesterPanel.Instance.RequestOKCancel("%SwitchToSingleWarningTitle", this.gameObject,
					"OnSessionModeChangeOkCB", "OnSessionModeChangeCancelCB");
			}
			else
			{
				this.OnSessionModeChangeOkCB();
			}
			
		}
	}

	/// <summary>
	/// Puts the droplist text back to the session's current mode, undoing the visible selection.
	/// </summary>
	public void OnSessionModeChangeCancelCB()
	{
		ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
		if (sessionManager.Session.Hosting && (null != this.MultiplayerDroplist))
		{
			this.MultiplayerDroplist.Text = this.MultiplayerDroplist.ItemsList[(int)sessionManager.Session.SessionMode];
		}
	}
	
	public void OnSessionModeChangeOkCB()
	{
		ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
		if (sessionManager.Session.Hosting)
		{
			// The session is reopened in the chosen mode, which in turn raises SessionReopened.
			sessionManager.Session.Reopen(this.SessionMode);
			if (this.SessionMode == SessionMode.Single && this.ChatPanel.Visible)
			{
				this.ChatPanel.Enable = false;
				// Chat is faded out in reverse; Update hides the panel once that reverse animation
				// completes.
				this.ChatPanelModifier.StartAnimationReverse();
			}
			else if (this.SessionMode != SessionMode.Single && !this.ChatPanel.Visible)
			{
				this.ChatPanel.Visible = true;
				this.ChatPanel.Enable = true;
				this.ChatPanelModifier.GetComponent<AGEmodifierAlpha>().StartAnimation();
			}
		}
	}
	
	/// <summary>
	/// This screen scales up while hiding and the galaxy setup screen starts scaled down before
	/// being shown by name, giving the paired transition; SetReadyMode reverses it when locked.
	/// </summary>
	public void OnSetUpGalaxyCB(GameObject ob)
	{
		this.SetScaleUp();
		this.Hide(false);

		this.GalaxySetupScreen.SetScaleDown();
		IGuiService guiService = _Services.GetService<IGuiService>();
		guiService.Show(this.GalaxySetupScreen.name);
	}
	
	public void OnSetUpGameCB(GameObject ob)
	{
		this.SetScaleUp();
		this.Hide(false);

		this.GameSetupScreen.SetScaleDown();
		IGuiService guiService = _Services.GetService<IGuiService>();
		guiService.Show(this.GameSetupScreen.name);
	}

	public void OnChooseColorCB(GameObject ob)
	{
		const bool HasBeingInitialized = true;
		ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
		Diagnostics.Assert(null != sessionManager);
		Diagnostics.Assert(null != sessionManager.Session.LocalPlayer);

		int colorIndex = ob.GetComponent<AGEcontrolDropList>().OnSelectionItem;

		Player player = sessionManager.Session.LocalPlayer;
		// ChangeColor can refuse the index; on refusal nothing on screen or in the registry
		// changes.
		if (sessionManager.Session.ChangeColor(player, colorIndex))
		{
			// The icon is read from player.ColorIndex after the change, not from the requested
			// index.
			this.EmpireColorDroplist.Image = AGEmanager.Instance.DynamicTextures[this.EmpireColorDroplist.ItemsList[player.ColorIndex]];

			Diagnostics.Assert(0 <= player.Index && player.Index < this.CompetitorsTable.GetChildrenControls().Count);
			AGEcontrol control = this.CompetitorsTable.GetChildrenControls()[player.Index];
			CompetitorSlot slot = control.GetComponent<CompetitorSlot>();
			slot.SetContent(player, this.hostMode, this.gameObject);

			IModificationService modificationService = _Services.GetService<IModificationService>();
			if (modificationService != null)
			{
				Diagnostics.Assert(HasBeingInitialized == modificationService.Ready);
				// The chosen color index is stored as text in the registry under the player color
				// preference.
				modificationService.Registry.SetValue(Player.Preferences.RE_Color, player.ColorIndex.ToString());
			}
		}
	}
	
	public void OnChooseEmpireCB(GameObject ob)
	{
		this.SetScaleUp();
		this.Hide(false);

		this.EmpireChoiceScreen.SetScaleDown();

		ISessionService sessionService = _Services.GetService<ISessionService>();
		Faction faction = sessionService.LocalPlayer.Faction;
		if (faction.Random)
		{
			// A random faction is passed as "Random" rather than by its name, matching the
			// "Random" entry in the faction datatable.
			this.EmpireChoiceScreen.CurrentFaction = "Random";
		}
		else
		{
			this.EmpireChoiceScreen.CurrentFaction = (string) faction.Name;
		}

		IGuiService guiService = _Services.GetService<IGuiService>();
		guiService.Show(this.EmpireChoiceScreen.name);
	}

	/// <summary>
	/// The droplist's OnSelectionData names the option ("GameDifficulty" or "GameSpeed"). The loop
	/// sets the option only when the selected index has a GUI element; otherwise the value stays as
	/// it was. The game options are invalidated in the session for any droplist that carries
	/// selection data.
	/// </summary>
	public void OnOptionChangeCB(GameObject ob)
	{
		const bool HasBeingInitialized = true;
		if (null == ob)
			return;
		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameService);
		Diagnostics.Assert(HasBeingInitialized == gameService.Ready);
		Diagnostics.Assert(null != gameService.GameInfo);

		AGEcontrolDropList ctrlDropList = ob.GetComponent<AGEcontrolDropList>();
		if (null != ctrlDropList && !string.IsNullOrEmpty(ctrlDropList.OnSelectionData))
		{
			int selectedIndex = ctrlDropList.OnSelectionItem;
			switch (ctrlDropList.OnSelectionData)
			{
				case "GameDifficulty":
					IDatatable<GameDifficultyFactor> gameDifficultyFactorDatatable = _Datatables.GetDatatable<IDatatable<GameDifficultyFactor>>();
					Diagnostics.Assert(gameDifficultyFactorDatatable != null);
					for (int i = 0; i < gameDifficultyFactorDatatable.GetValues().Length; i++)
					{
						if (selectedIndex == i && gameDifficultyFactorDatatable.GetValues()[i]._GuiDatatableElement != null)
						{
							gameService.GameInfo.GameDifficulty = gameDifficultyFactorDatatable.GetValues()[i].Name;
							break;
						}
					}
					break;
				case "GameSpeed":
					IDatatable<GameSpeedFactor> gameSpeedFactorDatatable = _Datatables.GetDatatable<IDatatable<GameSpeedFactor>>();
					Diagnostics.Assert(gameSpeedFactorDatatable != null);
					for (int i = 0; i < gameSpeedFactorDatatable.GetValues().Length; i++)
					{
						if (selectedIndex == i && gameSpeedFactorDatatable.GetValues()[i]._GuiDatatableElement != null)
						{
							gameService.GameInfo.GameSpeed = gameSpeedFactorDatatable.GetValues()[i].Name;
							break;
						}
					}
					break;
			}

			ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
			sessionManager.Session.InvalidateGameOptions();
		}
	}
	
	/// <summary>
	/// Marks the local player ready in the session, then moves the screen into ready mode unlocked.
	/// </summary>
	public void OnStartGameCB(GameObject ob)
	{
		ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
		if (null != sessionManager && sessionManager.Session.Opened)
		{
			Diagnostics.Assert(null != sessionManager.Session.LocalPlayer);
			sessionManager.Session.SetReadyMode(true);

			this.SetReadyMode(true, false);
		}
	}
	
	/// <summary>
	/// Same sequence as OnStartGameCB, used by a player who is not the host.
	/// </summary>
	public void OnReadyCB(GameObject ob)
	{
		ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
		if (null != sessionManager && sessionManager.Session.Opened)
		{
			Diagnostics.Assert(null != sessionManager.Session.LocalPlayer);
			sessionManager.Session.SetReadyMode(true);

			this.SetReadyMode(true, false);


		}
	}
	
	/// <summary>
	/// Withdraws the ready state in the session, then restores the editable layout through
	/// SetReadyMode.
	/// </summary>
	public void OnNotReadyCB(GameObject ob)
	{
		ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
		if (null != sessionManager && sessionManager.Session.Opened)
		{
			Diagnostics.Assert(null != sessionManager.Session.LocalPlayer);
			sessionManager.Session.SetReadyMode(false);

			this.SetReadyMode(false, false);
		}
	}

	public void OnInviteCB(GameObject ob)
	{
		Diagnostics.Log("Invite friends");
		Steamworks.SteamFriends friends = Steamworks.SteamAPI.SteamFriends;
		if (null != friends)
		{
			// Opens the Steam overlay's lobby invite dialog, only when SteamFriends is available.
			friends.ActivateGameOverlay("LobbyInvite");
		}
	}
	
	/// <summary>
	/// Does nothing while Cancel is disabled, which is the case in ready mode. A host of an open
	/// session that is not single mode must confirm before leaving; anyone else leaves directly.
	/// </summary>
	public override void MenuBack()
	{
		if (this.CancelButton.Enable)
		{
			ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
			Diagnostics.Assert(sessionManager != null);

			if (sessionManager.Session.Opened &&
				sessionManager.Session.SessionMode != SessionMode.Single &&
				sessionManager.Session.LocalPlayer.IsHost)
			{
				RequesterPanel.Instance.RequestOKCancel("%LeaveLobbyConfirmation", this.gameObject,
					"PerformMenuBack");
			}
			else
			{
				this.PerformMenuBack();
			}
		}
	}

	public void PerformMenuBack()
	{
		this.OnCancelCB(this.CancelButton.gameObject);
	}

	public void OnCancelCB(GameObject ob)
	{
		// The main menu scales up and this screen scales down before the application state machine
		// is asked to return to the out-game state.
		this.MainMenuScreen.SetScaleUp();
		this.SetScaleDown();

		Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name);
	}

	/// <summary>
	/// Closes the session; the SessionClosed handler then drops the player-collection subscription.
	/// </summary>
	public void OnConnectionCancelCB()
	{
		ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
		sessionManager.Session.Close();
	}
	
	public void OnInputChatCB(GameObject ob)
	{
		if (!string.IsNullOrEmpty(this.ChatInput.Text))
		{
			ISessionService sessionService = _Services.GetService<ISessionService>();
			INetworkManagementService networkService = _Services.GetService<INetworkManagementService>();
			ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
			
			// Only the host writes its own line into the chat here; other players do not add their
			// line locally in this method.
			if(sessionService.LocalPlayer.IsHost)
			{
				this.AddChatLine(sessionService.LocalPlayer, this.ChatInput.Text);
			}

			Session session = sessionManager.Session;

			NetworkMessage.ChatMessage message = new NetworkMessage.ChatMessage();
			message.PID = sessionService.LocalPlayer.Index;
			message.SendTime	= networkService.Time;
			message.Text		= this.ChatInput.Text;
			
			// The message carries the local player's index, the network time and the text.
			session.ForwardMessage(null, message);

			this.ChatInput.Text = string.Empty;
			// Input is cleared and the view scrolled down only after sending, and only when the
			// input was not empty.
			this.ChatScrollview.ResetDown();
		}
	}

	/// <summary>
	/// A text starting with '%' is treated as a localization key and replaced by its translation.
	/// With a player, the line starts with the player's color key, then the name truncated to the
	/// width of the first slot's alias label (or the full name when there are no slots), then
	/// "&gt;#REVERT# ". A null player gives a plain system line. The sound depends on whether the
	/// line is the local player's own.
	/// </summary>
	public void AddChatLine(Player player, string chatText)
	{
		string finalText = string.Empty;
		string content = chatText;
		if (chatText.Length > 0 && chatText[0] == '%')
		{
			AGEcontrol.Localiser.LocalizeString(chatText, out content);
		}

		if (player != null)
		{
			AGEutils.ColorToHexaKey(player.Color, out finalText);

			if (this.CompetitorsTable.GetChildrenControls().Count > 0)
			{
				AGEutils.TruncateString(player.Name, this.CompetitorsTable.GetChildrenControls()[0].GetComponent<CompetitorSlot>().PlayerAlias, ref this.line, '.');
				finalText += line;
			}
			else
				finalText += player.Name;

			finalText += ">#REVERT# ";
		}
		
		finalText += content;
		
		this.ChatText.Text = this.ChatText.Text + "\n" + finalText;
		// ForceText pushes the grown text into the control, and the scroll to the bottom is
		// deferred to DeferredResetDown.
		this.ChatText.ForceText(this.ChatText.Text, null);

		StartCoroutine("DeferredResetDown");

		ISessionService sessionService = _Services.GetService<ISessionService>();
		Diagnostics.Assert(sessionService != null);

		Diagnostics.Assert(null != AGEcontrol.AudioInterface);
		if (null != player &&
			sessionService.Opened &&
			player == sessionService.LocalPlayer)
		{
			AGEcontrol.AudioInterface.PlaySound(this.ChatFmodEventName);
		}
		else
		{
			AGEcontrol.AudioInterface.PlaySound(this.ChatAltertFmodEventName);
		}
	}

	/// <summary>
	/// Waits 0.05 seconds before scrolling the chat to the bottom.
	/// </summary>
	public IEnumerator DeferredResetDown()
	{
		yield return new WaitForSeconds(0.05f);
		this.ChatScrollview.ResetDown();
	}

	public void ResetChat()
	{
		this.ChatInput.Text = string.Empty;
		this.ChatText.Text = string.Empty;
		// The text area height is set back to the scroll view's height, so an emptied chat does
		// not keep the height of the old text.
		this.ChatText.Position.height = this.ChatScrollview.Position.height;
		this.ChatScrollview.ResetDown();
	}
	
	/// <summary>
	/// Counts the slots still open: every player that is locked, has a Steam ID or whose empire is
	/// eliminated is taken off. With 4 players of whom one is locked and one has a Steam ID, 2
	/// remain and the button is enabled; at 0 it is disabled.
	/// </summary>
	public void RefreshInviteButton()
	{
        ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
        if (sessionManager != null)
        {
            int slots = sessionManager.Session.Players.Count;
            foreach (Player player in sessionManager.Session.Players)
            {
                if (player.Locked || !string.IsNullOrEmpty(player.AssociatedSteamID) || player.EmpireIsEliminated)
                {
                    slots--;
                }
            }

            if (slots <= 0)
            {
                this.InviteButton.Enable = false;
            }
            else
            {
                this.InviteButton.Enable = true;
            }
        }
	}

	protected override void Update()
	{
		base.Update();

		// Completes the chat fade-out started in OnSessionModeChangeOkCB: once the reverse alpha
		// animation ends, the panel is hidden and the modifier reset for the next fade.
		if (ChatPanel.Visible && ChatPanelModifier.IsComplete() && ChatPanelModifier.IsReverse())
		{
			ChatPanel.Visible = false;
			ChatPanelModifier.Reset();
		}
	}

	/// <summary>
	/// The slot is chosen by player index, which must be within the slots already created. For the
	/// local player the color icon, empire title (truncated to fit), tooltip, image and traits are
	/// refreshed as well.
	/// </summary>
	private void AddCompetitor(Player player)
	{
		if (player != null)
		{
			Diagnostics.Assert(0 <= player.Index && player.Index < this.CompetitorsTable.GetChildrenControls().Count);
			AGEcontrol control = this.CompetitorsTable.GetChildrenControls()[player.Index];
			control.Visible = true;
			CompetitorSlot slot = control.GetComponent<CompetitorSlot>();
			slot.SetContent(player, this.hostMode, this.gameObject);

			ISessionService sessionService = _Services.GetService<ISessionService>();
			if (player == sessionService.LocalPlayer)
			{
				this.EmpireColorDroplist.Image = AGEmanager.Instance.DynamicTextures[this.EmpireColorDroplist.ItemsList[sessionService.LocalPlayer.ColorIndex]];
				Faction faction = sessionService.LocalPlayer.Faction;
				if (faction != null)
				{
					AGEutils.TruncateString(GuiHelpers.GetFactionName(faction, false), this.EmpireTitle, ref this.EmpireTitle.Text, '.');
					this.EmpireTitle.Tooltip = GuiHelpers.GetFactionTooltip(faction, false);
					this.EmpireImage.Image = GuiHelpers.GetFactionImage(faction, false, true);

					this.TraitsList.SetContentConsult(faction, false, true);
				}
			}
		}
	}

	/// <summary>
	/// Handles game-info changes. Difficulty and speed also update their droplists; other
	/// properties only produce text when the provider is the game settings object. The result is
	/// written to chat as a system line.
	/// </summary>
	private void GameInfo_PropertyChange(object sender, object provider, System.Reflection.PropertyInfo propertyInfo)
	{
		const bool HasBeingInitialized = true;
		Diagnostics.Assert(null != provider);

		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameService);
		Diagnostics.Assert(HasBeingInitialized == gameService.Ready);

		ILocalizationDatatable localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();

		string syspropertyName = string.Empty;
		string syspropertyValue = string.Empty;

		switch (propertyInfo.Name)
		{
			case "GameDifficulty":
				IDatatable<GameDifficultyFactor> gameDifficultyFactorDatatable = _Datatables.GetDatatable<IDatatable<GameDifficultyFactor>>();
				Diagnostics.Assert(gameDifficultyFactorDatatable != null);
				GameDifficultyFactor difficulty = gameDifficultyFactorDatatable.GetValue(gameService.GameInfo.GameDifficulty);
				this.GameDifficultyDroplist.Text = difficulty._GuiDatatableElement.Title;

				syspropertyName = (string) localizationDatatable.GetValue("%GameDifficultyTitle");
				syspropertyValue = (string) localizationDatatable.GetValue(difficulty._GuiDatatableElement.Title);

				break;

			case "GameSpeed":
				IDatatable<GameSpeedFactor> gameSpeedFactorDatatable = _Datatables.GetDatatable<IDatatable<GameSpeedFactor>>();
				Diagnostics.Assert(gameSpeedFactorDatatable != null);
				GameSpeedFactor gameSpeed = gameSpeedFactorDatatable.GetValue(gameService.GameInfo.GameSpeed);
				this.GameSpeedDroplist.Text = gameSpeed._GuiDatatableElement.Title;

				syspropertyName = (string)localizationDatatable.GetValue("%GameSpeedTitle");
				syspropertyValue = (string)localizationDatatable.GetValue(gameSpeed._GuiDatatableElement.Title);

				break;

			default:
				if (provider == gameService.GameInfo.GameSettings)
				{
					// For other settings the name comes from the key "%" + property name +
					// "Title".
					syspropertyName = (string)localizationDatatable.GetValue("%" + propertyInfo.Name + "Title");
					syspropertyValue = propertyInfo.GetValue(provider, null).ToString();

					if (propertyInfo.PropertyType == typeof(string))
					{
						// A string value is first looked up as "%" + value + "Title"; if the
						// result still starts with '%', a second key is built from "%", the
						// localized name, that result and "Title".
						syspropertyValue = (string)localizationDatatable.GetValue("%" + syspropertyValue + "Title");
						if (syspropertyValue.StartsWith("%"))
							syspropertyValue = (string)localizationDatatable.GetValue("%" + syspropertyName + syspropertyValue + "Title");
					}
				}
				break;
		}

		// log
		Diagnostics.Log("[NewGameScreen] GameInfo_PropertyChange:", "The property '" + propertyInfo.Name + "' has changed, value = " + propertyInfo.GetValue(provider, null).ToString() + ".");

		string text = (string) localizationDatatable.GetValue("%GameInfoPropertyChange", (StaticString) "$PropertyName has been changed to $PropertyValue.");
		// For a bool, the key becomes "%GameInfoPropertyChangeTrue" or "...False" with an
		// enabled/disabled fallback sentence; syspropertyValue is empty when the provider was not
		// the game settings object, so the fallback then reads "disabled".
		if (propertyInfo.PropertyType == typeof(bool))
		{
			bool enable = bool.TrueString.Equals(syspropertyValue);
			text = (string)localizationDatatable.GetValue("%GameInfoPropertyChange" + syspropertyValue.ToString(), (StaticString)("$PropertyName has been " + (enable ? "enabled" : "disabled") + "."));
		}

		text = text.Replace("$PropertyName", syspropertyName);
		text = text.Replace("$PropertyValue", syspropertyValue);

		this.AddChatLine(null, text);
	}

	/// <summary>
	/// Any change in the galaxy configuration collection reloads the galaxy setup screen's
	/// settings.
	/// </summary>
	private void GalaxyConfiguration_Change(object sender, System.ComponentModel.CollectionChangeEventArgs e)
	{
		this.GalaxySetupScreen.GetComponent<GalaxySetupScreen>().LoadSettings(true, false);
    }

	/// <summary>
	/// Reports one galaxy configuration value in chat. The name and value are looked up as "%" +
	/// text + "Title", each falling back to the raw text. A property the configuration cannot
	/// return produces no line.
	/// </summary>
	private void GalaxyConfiguration_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		const bool HasBeingInitialized = true;

		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameService);
		Diagnostics.Assert(HasBeingInitialized == gameService.Ready);

		string value = string.Empty;
		
		if (gameService.GameInfo.GalaxyConfiguration.TryGetValue(e.PropertyName, out value))
		{
			// log
			Diagnostics.Log("[NewGameScreen] GameInfo_PropertyChange:", "The property '" + e.PropertyName + "' has changed, value = " + value + ".");

			ILocalizationDatatable localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
			string syspropertyName = (string) localizationDatatable.GetValue("%" + e.PropertyName + "Title", (StaticString) e.PropertyName);
			string syspropertyValue = (string) localizationDatatable.GetValue("%" + value + "Title", (StaticString) value);
			
			string text = (string) localizationDatatable.GetValue("%GalaxyConfigurationPropertyChange", (StaticString) "Galaxy $PropertyName has been changed to $PropertyValue.");
			text = text.Replace("$PropertyName", syspropertyName);
			text = text.Replace("$PropertyValue", syspropertyValue);

			this.AddChatLine(null, text);
		}
	}

	/// <summary>
	/// The key is "%On" + state + "Title" with an empty fallback, so a state without a localized
	/// text, or an empty player name, adds nothing to chat. "$PlayerName" in the text is replaced
	/// by the player's name.
	/// </summary>
	private void NetworkManagementService_ClientConnectionStateChanged(Player player, NetworkConnection.ClientConnectionState clientConnectionState, string playerName)
	{
		if (string.IsNullOrEmpty(playerName))
		{
			return;
		}

		ILocalizationDatatable localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
		string syspropertyValue = (string) localizationDatatable.GetValue("%On" + clientConnectionState + "Title", StaticString.Empty);
		if (!string.IsNullOrEmpty(syspropertyValue))
		{
			syspropertyValue = syspropertyValue.Replace("$PlayerName", playerName);
			this.AddChatLine(null, syspropertyValue);
		}
	}

	private void OnChangeAIFactionCB(GameObject obj)
	{
		AGEcontrolDropList sender = obj.GetComponent<AGEcontrolDropList>();
		// OnSelectionData holds the player index as text; int.Parse throws if it is not a number.
		int playerIndex = int.Parse(sender.OnSelectionData);
		int factionIndex = sender.OnSelectionItem;

		ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
		foreach (Player player in sessionManager.Session.Players)
		{
			if (player.Index == playerIndex)
			{
				// The item index is used directly on StandardFactions, so the droplist items must
				// follow the order built in Load.
				player.Faction = (Faction) CompetitorSlot.StandardFactions[factionIndex].Clone();

				if (player.Index < this.CompetitorsTable.GetChildrenControls().Count)
				{
					AGEcontrol control = this.CompetitorsTable.GetChildrenControls()[player.Index];
					CompetitorSlot slot = control.GetComponent<CompetitorSlot>();
					slot.SetContent(player, this.hostMode, this.gameObject);
				}
				// The session is told about the new faction after the slot shows it; only the
				// first player with that index is changed.
				this.OnPlayerProfileChange(player);
				break;
			}
		}
	}

	/// <summary>
	/// Searches all slots under the table for the one bound to this player, then unbinds and hides
	/// it; the slot is kept for reuse.
	/// </summary>
	private void RemoveCompetitor(Player player)
	{
		if (player != null && this.CompetitorsTable != null)
		{
			CompetitorSlot[] labelFactions = this.CompetitorsTable.GetComponentsInChildren<CompetitorSlot>();
			foreach (CompetitorSlot slot in labelFactions)
			{
				if (player == slot.CurrentPlayer)
				{
					slot.Unbind();
					slot.GetComponent<AGEcontrol>().Visible = false;
					break;
				}
			}
		}
	}

	/// <summary>
	/// Add and Remove change one slot. Refresh with a player updates only that player's slot.
	/// Refresh without one hides every slot, creates slots until their count reaches the session
	/// capacity (slots are never removed), then fills one slot per player. The invite button is
	/// recomputed after every action.
	/// </summary>
	private void Session_PlayerCollectionChange(object sender, System.ComponentModel.CollectionChangeEventArgs e)
	{
		switch (e.Action)
		{
			case System.ComponentModel.CollectionChangeAction.Add:
				this.AddCompetitor(e.Element as Player);
				break;
			case System.ComponentModel.CollectionChangeAction.Remove:
				this.RemoveCompetitor(e.Element as Player);
				break;
			case System.ComponentModel.CollectionChangeAction.Refresh:
				if (e.Element != null && e.Element is Player)
				{
					this.AddCompetitor(e.Element as Player);
				}
				else
				{
					ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
					if (sessionManager != null)
					{
						for (int i = 0; i < this.CompetitorsTable.GetChildrenControls().Count; i++)
						{
							this.CompetitorsTable.GetChildrenControls()[i].Visible = false;
						}

						// Slots are only created and filled for an opened session; otherwise all
						// of them stay hidden.
						if (sessionManager.Session != null && sessionManager.Session.Opened)
						{
							while (this.CompetitorsTable.GetChildrenControls().Count < sessionManager.Session.Capacity)
							{
								Transform slot = Instantiate(this.CompetitorSlotPrefab) as Transform;
								if (null != slot)
								{
									slot.parent = this.CompetitorsTable.transform;
									slot.name = "Competitor" + this.CompetitorsTable.GetChildrenControls().Count;
									// Each new slot is initialized and hidden; AddCompetitor makes
									// it visible when a player takes its index.
									slot.GetComponent<AGEcontrol>().Init();
									slot.GetComponent<AGEcontrol>().Visible = false;
								}
							}

							foreach (Player player in sessionManager.Session.Players)
							{
								this.AddCompetitor(player);
							}
						}
					}

					break;
				}
				break;
		}

		this.RefreshInviteButton();
	}
	
	/// <summary>
	/// Stops per-player updates when the session closes; SessionOpened subscribes again.
	/// </summary>
	private void Session_SessionClosed(object sender, EventArgs e)
	{
		ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
		sessionManager.Session.PlayerCollectionChange -= Session_PlayerCollectionChange;
	}

	private void Session_SessionOpened(object sender, EventArgs e)
	{
		// The slots are rebuilt before subscribing, so events that arrive later apply on top of a
		// full list.
		this.Session_PlayerCollectionChange(this, new System.ComponentModel.CollectionChangeEventArgs(System.ComponentModel.CollectionChangeAction.Refresh, null));

		ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
		sessionManager.Session.PlayerCollectionChange += Session_PlayerCollectionChange;
		
		this.MultiplayerDroplist.Text = this.MultiplayerDroplist.ItemsList[(int)sessionManager.Session.SessionMode];
		// Invites are only possible outside single mode; the host also gets the session group
		// enabled.
		this.InviteButton.Enable = (sessionManager.Session.SessionMode != SessionMode.Single);
		if (this.hostMode)
		{
			this.SessionGroup.Enable = true;
			this.SessionGroup.LocalAlpha = 1.0f;
		}
	}

	/// <summary>
	/// After a reopen (for example a mode change) the chat visibility, mode droplist and invite
	/// button follow the new mode, and every slot is rebuilt.
	/// </summary>
	private void Session_SessionReopened(object sender, EventArgs e)
	{
		ISessionManagementService sessionManager = _Services.GetService<ISessionManagementService>();
		if (this.hostMode)
		{
			this.ChatPanel.Visible = (sessionManager.Session.SessionMode != SessionMode.Single);
		}
		else
		{
			this.ChatPanel.Visible = true;
		}
		this.MultiplayerDroplist.Text = this.MultiplayerDroplist.ItemsList[(int)sessionManager.Session.SessionMode];
		this.InviteButton.Enable = (sessionManager.Session.SessionMode != SessionMode.Single);

		this.Session_PlayerCollectionChange(this, new System.ComponentModel.CollectionChangeEventArgs(System.ComponentModel.CollectionChangeAction.Refresh, null));
	}
	#endregion
}
