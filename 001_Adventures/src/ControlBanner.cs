using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This class represents the top broadcast bar
/// used in most of the GUI to give the player centralized
/// information about his empire, or give him the ability to
/// navigate from one screen to another.
/// </summary>
public class ControlBanner : _Panel {

	// Public members
	public static ControlBanner Instance;

	// Linked gui objects
	public AGEcontrol MainGroup;
	public AGEcontrolButton GalaxyButton;
	public AGEcontrol EmpireTreasuryBg;
	public AGEcontrolLabel EmpireTreasury;
	public AGEcontrolBox ResearchTitleClip;
	public AGEcontrolLabel ResearchTitle;
	public AGEcontrolLabel ResearchTurns;
	public AGEcontrolLabel EmpireApproval;
	public AGEcontrolSector MilitaryStrength;
	public AGEcontrolLabel DiplomacyStatus;
	public AGEcontrolLabel AvailableHeroes;
	public AGEcontrolLabel NextHero;
	public AGEcontrolBox CloseGroup;
	public AGEcontrolButton CloseButton;
	public AGEcontrolBox TitleBar;
	public AGEcontrolLabel ScreenTitle;
	public AGEcontrol PlayerSectorContainer;
	public AGEcontrol KeyModifierBar;
	public AGEcontrol AcademyButton;
	public Transform PlayerSectorPrefab;
	public GameMenuScreen GameMenuScreen;
	public DiplomacyScreen DiplomacyScreen;
	
	// Underlying game service
	public IGameService GameService { get; private set; }
	public Empire LocalEmpire { get; private set; }


	// Trick building virtual method call
	readonly OnConfirmQuitShipDesignHandler onConfirmQuitShipDesignImpl;
	readonly CanSwitchScreenHandler canSwitchScreenImpl;
	readonly RefreshHandler RefreshImpl;
	delegate bool CanSwitchScreenHandler(string resumeMethod);
	delegate void OnConfirmQuitShipDesignHandler();
	delegate void RefreshHandler();
	/// <summary>
	/// The expansion flag is read once, here, so each banner keeps the vanilla or the expansion
	/// behaviour for its whole lifetime. Changing the flag later does not affect banners that
	/// already exist.
	/// </summary>
	public ControlBanner(){
		if(DLC.ExpansionPack.Activated){
			this.onConfirmQuitShipDesignImpl = OnConfirmQuitShipDesign_Xp1;
			this.canSwitchScreenImpl = CanSwitchScreen_Xp1;
			this.RefreshImpl = Refresh_Xp1;
		}
		else{
			this.onConfirmQuitShipDesignImpl = OnConfirmQuitShipDesign_Vanilla;
			this.canSwitchScreenImpl = CanSwitchScreen_Vanilla;
			this.RefreshImpl = Refresh_Vanilla;
		}
	}

	private bool CanSwitchScreen_Xp1(string resumeMethod){

		if (_Screen.IsScreenTransition())
			return false;

		if (ShipDesignScreenXp1.Instance != null &&
			ShipDesignScreenXp1.Instance.DesignModified) {
			// The requested callback name is kept so the confirmation handler can run the same
			// navigation again once the player accepts losing the design changes.
			this.resumeMethod = resumeMethod;
			RequesterPanel.Instance.RequestOKCancel("%DesignLoseChangesTitle",
													this.gameObject,
													"OnConfirmQuitShipDesign");
			// Returning false blocks the switch for now. The switch is retried only through the OK
			// path of the requester.
			return false;
		}

		return true;
	}
	private void OnConfirmQuitShipDesign_Xp1(){
		ShipDesignScreenXp1.Instance.OnConfirmLoseChangesCB();
		// This calls the stored callback by name, with the galaxy button as its argument. That
		// passes through CanSwitchScreen again. DontRequireReceiver keeps an unknown name from
		// raising an error.
		this.gameObject.SendMessage(this.resumeMethod,
									this.GalaxyButton.gameObject,
									SendMessageOptions.DontRequireReceiver);
	}
	private void Refresh_Xp1(){
		// GameService is set only between Show and Hide, so a refresh while the banner is hidden
		// does nothing.
		if (this.GameService != null) {
			// Refreshing empire approval status

			string stateName = (string)this.LocalEmpire.SimulationObject.GetDescriptorNameFromType("EmpireApprovalStatus");
			this.EmpireApproval.Image = AGEmanager.Instance.FindDynamicTexture("GUI/AtlasedBitmaps/StateIcons/" +
																		     stateName);

			// Refreshing treasury

			if(this.LocalEmpire.SimulationObject.Tags.Contains("AffinityHarmony")){
				// disable display of current credits for mantis empire.
				this.EmpireTreasuryBg.Visible = false;
				this.EmpireTreasury.Visible = false;
			}
			else{
				this.EmpireTreasuryBg.Visible = true;
				this.EmpireTreasury.Visible = true;
				this.EmpireTreasury.Text = "#FFFFFF#" + GuiHelpers.FormatGui(this.LocalEmpire.DepartmentOfTheTreasury.BankAccount, false, false) + AGEmanager.Instance.FetchSymbol("MoneyTiny");
			}

			// Refreshing science department state

			DepartmentOfScience departmentOfScience = this.LocalEmpire.DepartmentOfScience;

			// A null head means the research queue is empty. The turns field then shows a dash
			// instead of a number.
			if (departmentOfScience.Queue.Peek() == null) {
				AGEcontrol.Localiser.LocalizeString("%ResearchNoneTitle",
													out this.ResearchTitle.Text);
				this.ResearchTurns.Text = "-";
			}
			else {
				Technology technology = departmentOfScience.Queue.Peek().Technology;
				AGEcontrol.Localiser.LocalizeString(technology._GuiDatatableElement.Title,
													out this.ResearchTitle.Text);
				this.ResearchTurns.Text = departmentOfScience.GetTechnologyTurnCost(departmentOfScience.Queue.Peek().Technology).ToString();
			}
			// This runs after the title text is set, so the width is measured on the new title.
			this.ComputeScrollingText(this.ResearchTitle, this.ResearchTitleClip);
			   
			
			// Refreshing Diplomacy Status

			DepartmentOfForeignAffairs departmentOfForeignAffairs = this.LocalEmpire.DepartmentOfForeignAffairs;
			string diplomacyStatus = (string)departmentOfForeignAffairs.GetOverrallDiplomaticState();
			_GuiDatatableElement iconElement = this.guiDatatable.GetValue(diplomacyStatus);
			this.DiplomacyStatus.Image = AGEmanager.Instance.FindDynamicTexture(iconElement.Icon.Small);

			// Refreshing Hero recruitment

			DepartmentOfEducation departmentOfEducation = this.LocalEmpire.DepartmentOfEducation;
			this.AvailableHeroes.Text = departmentOfEducation.HeroesToRecruit.Count.ToString();
			this.NextHero.Text = departmentOfEducation.NewHeroRemainingTurns.ToString();

			// For AffinityHarmony empires, the academy button and the hero counters are turned
			// off. The other branch turns them back on.
			if(this.LocalEmpire.SimulationObject.Tags.Contains("AffinityHarmony")){
				// disable the academy menu for mantis
				this.AcademyButton.Enable = false;
				this.AvailableHeroes.Visible = false;
				this.NextHero.Visible = false;
				this.AcademyButton.Tooltip = "General:HarmonyBannerAcademyDisabled";
			}
			else{
				this.AcademyButton.Enable = true;
				this.AvailableHeroes.Visible = true;
				this.NextHero.Visible = true;
				this.AcademyButton.Tooltip = "BannerAcademy:dummy";
			}
		}
	}
	private bool compactMode = true;

	// Datatables
	ILocalizationDatatable localizationDatatable;
	IGuiInfoDatatable guiDatatable;

	// Services
	IViewService viewService;

	public override void Load() {
		base.Load();

		// Instance is set both here and in Awake, so whichever of the two runs later decides its
		// value.
		Instance = this;

		// Cache datatables
		this.localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
		Diagnostics.Assert(null != this.localizationDatatable);

		this.guiDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
		Diagnostics.Assert(null != this.guiDatatable);

		// Reset control banner state
		this.CloseGroup.Visible = false;
		this.TitleBar.Visible = false;
		this.ScreenTitle.Text = string.Empty;

		// Cache services
		this.viewService = _Services.GetService<IViewService>();
		if (this.viewService == null) {
			Diagnostics.LogError("Error : view service is null");
		}

		// @note KLUDGE this overriding is here because
		// we have no other choice. The control banner will work
		// only if it is rendered last, and therefore it requires
		// the modalpanel to let it through. But the modalpanel
		// is using the BackgroundGUICamera to check clicks are really
		// on top. Therefore we need to force this control banner to use
		// the correct camera (i.e. the one that owns it).
		_ModalPanel.BackgroundGUICamera = this.GetComponent<AGErenderer>().RenderCamera.GetComponent<AGErenderCamera>();
	}

	public override void LoadGame() {
		base.LoadGame();

		this.playerSectorMap = new Dictionary<Player,AGEcontrolSector>();

		// Check for other players
		// And build appropriate GUI
		this.sessionManagementService = _Services.GetService<ISessionManagementService>();
		// Hotseat sessions build no player sectors, and the container stays hidden.
		if (this.sessionManagementService.Session.SessionMode != SessionMode.HOTSEAT) {
			this.PlayerSectorContainer.Visible = true;

			int playerCount = this.sessionManagementService.Session.Players.Count;
			
			// Count real players (exclusing Pirates)
			int realPlayerCount = 0;
			// Pirates are counted out first, so the slices of the remaining players together cover
			// the full 360 degrees.
			for (int i = 0; i < playerCount; i++) {
				if (this.sessionManagementService.Session.Players[i].Empire.EmpirePlayerType != Empire.PlayerType.Pirates) {
					realPlayerCount++;
				}
			}
			
			int realPlayerIndex = 0;
			for (int i = 0; i < playerCount; i++) {
				if (this.sessionManagementService.Session.Players[i].Empire.EmpirePlayerType != Empire.PlayerType.Pirates) {

					Transform sectorChild = Instantiate(this.PlayerSectorPrefab) as Transform;
					sectorChild.parent = PlayerSectorContainer.transform;
					sectorChild.name = "PlayerSector" + realPlayerIndex;

					AGEcontrolSector newSector = sectorChild.GetComponent<AGEcontrolSector>();
					newSector.LocalColor = this.sessionManagementService.Session.Players[i].Empire.Color;
					// Each non-pirate player gets an equal slice of the circle, in session order.
					// With 4 real players, index 1 covers 90 to 180 degrees.
					newSector.StartAngleDegrees = (360f / realPlayerCount) * realPlayerIndex;
					newSector.EndAngleDegrees = (360f / realPlayerCount) * (realPlayerIndex + 1);

					// The map holds only non-pirate players. Update looks up exactly those
					// players, so both places must skip pirates the same way.
					this.playerSectorMap[this.sessionManagementService.Session.Players[i]] = newSector;
					
					realPlayerIndex++;
				}
			}
		}
		else {
			this.PlayerSectorContainer.Visible = false;
		}
		
		this.GalaxyButton.GetComponent<AGEmodifierPosition>().Reset();
	}

	public override void UnloadGame() {
		// The sector objects are destroyed before the map that refers to them is dropped. LoadGame
		// rebuilds both.
		this.PlayerSectorContainer.DestroyAllChildren();
		this.playerSectorMap = null;
		base.UnloadGame();
	}

	public override void Show(params object[] parameters) {
		bool wantsReady = true;

		base.Show();

		ISessionService sessionService = _Services.GetService<ISessionService>();
		Diagnostics.Assert(null != sessionService);

		Diagnostics.Assert(wantsReady == sessionService.Ready);

		// When the session is not open, the banner hides before LocalEmpire and GameService are
		// set. Refresh then has nothing to do.
		if (false == sessionService.Opened) {
			this.Hide();
			return;
		}

		this.LocalEmpire = sessionService.LocalPlayer.Empire;
		// Hide removes this handler and clears LocalEmpire; removing it first here keeps a repeated
		// Show from adding it twice.
		this.LocalEmpire.DepartmentOfTheTreasury.BankAccountChanged -= this.DepartmentOfTheTreasury_BankAccountChanged;
		this.LocalEmpire.DepartmentOfTheTreasury.BankAccountChanged += this.DepartmentOfTheTreasury_BankAccountChanged;

		this.GameService = _Services.GetService<IGameService>();

		this.Refresh();
	}

	public override void Hide() {
		base.Hide();

		if (null != this.LocalEmpire) {
			this.LocalEmpire.DepartmentOfTheTreasury.BankAccountChanged -= this.DepartmentOfTheTreasury_BankAccountChanged;	
			this.LocalEmpire = null;
		}

		this.GameService = null;
	}

	/// <summary>
	/// Manual refresh. Should be called once per turn when a world is closed for screen switching.
	/// </summary>
	public virtual void Refresh() {
		this.RefreshImpl();
	}

	/// <summary>
	/// This refresh is the same as the expansion one, except that it has no AffinityHarmony
	/// handling for the treasury or the academy.
	/// </summary>
	private void Refresh_Vanilla() {
		if (this.GameService != null) {
			// Refreshing empire approval status

			string stateName = (string)this.LocalEmpire.SimulationObject.GetDescriptorNameFromType("EmpireApprovalStatus");
			this.EmpireApproval.Image = AGEmanager.Instance.FindDynamicTexture("GUI/AtlasedBitmaps/StateIcons/" +
																		     stateName);

			// Refreshing treasury

			this.EmpireTreasury.Text = "#FFFFFF#" + GuiHelpers.FormatGui(this.LocalEmpire.DepartmentOfTheTreasury.BankAccount, false, false) + AGEmanager.Instance.FetchSymbol("MoneyTiny");
			   
			// Refreshing science department state

			DepartmentOfScience departmentOfScience = this.LocalEmpire.DepartmentOfScience;

			if (departmentOfScience.Queue.Peek() == null) {
				AGEcontrol.Localiser.LocalizeString("%ResearchNoneTitle",
													out this.ResearchTitle.Text);
				this.ResearchTurns.Text = "-";
			}
			else {
				Technology technology = departmentOfScience.Queue.Peek().Technology;
				AGEcontrol.Localiser.LocalizeString(technology._GuiDatatableElement.Title,
													out this.ResearchTitle.Text);
				this.ResearchTurns.Text = departmentOfScience.GetTechnologyTurnCost(departmentOfScience.Queue.Peek().Technology).ToString();
			}
			this.ComputeScrollingText(this.ResearchTitle, this.ResearchTitleClip);

			// Refreshing Diplomacy Status

			DepartmentOfForeignAffairs departmentOfForeignAffairs = this.LocalEmpire.DepartmentOfForeignAffairs;
			string diplomacyStatus = (string)departmentOfForeignAffairs.GetOverrallDiplomaticState();
			_GuiDatatableElement iconElement = this.guiDatatable.GetValue(diplomacyStatus);
			this.DiplomacyStatus.Image = AGEmanager.Instance.FindDynamicTexture(iconElement.Icon.Small);

			// Refreshing Hero recruitment

			DepartmentOfEducation departmentOfEducation = this.LocalEmpire.DepartmentOfEducation;
			this.AvailableHeroes.Text = departmentOfEducation.HeroesToRecruit.Count.ToString();
			this.NextHero.Text = departmentOfEducation.NewHeroRemainingTurns.ToString();
		}
	}


	/// <summary>
	/// This method is called by other GUI categories, to
	/// adapt the control banner GUI to various different contexts.
	/// </summary>
	/// <param name="compact">if true shows the close button and center title</param>
	/// <param name="visible">if true make the control bar appear, if false behind</param>
	/// <param name="screenName">broadcasted title for the GUI panel requesting configuration</param>
	/// <param name="closeClient">the client to call when the close button is hit</param>
	public void Configure( bool visible,
						   bool compact,
						   string screenName,
						   GameObject closeClient = null) {
		
		// first show or hide the panel
		// this panel is kept visible all the time, but you should still cal AGECONTROL.Visible = true/false
		if (visible) {
			this.Show();
		}
		else {
			this.Hide();
		}
		
		// always bind the closeButton click event
		this.CloseButton.OnActivateObject = closeClient;
		
		// The first compact request of true changes nothing, because compactMode starts as true.
		if (visible) {
			
			// setup the screen title according to argument
			// We don't want localisation replacements, so ignore like this
			this.ScreenTitle.ForceText(AGEcontrol.Localiser.LocalizeString(screenName),
									   null);

			// start the fade in
			this.ScreenTitle.GetComponent<AGEmodifierAlpha>().StartAnimation();

			// setup the close button
			this.CloseButton.Tooltip = "General:CloseControlBanner";

			// compact mode changing
			if (this.compactMode != compact) {
				this.compactMode = compact;
				// Leaving compact mode only starts a fade-out. Update hides CloseGroup and
				// TitleBar once the reverse fade completes.
				if (!this.compactMode) {
					this.GalaxyButton.Enable = false;
					this.CloseGroup.Enable = false;
					// disable & fadeout
					if (this.CloseGroup.Visible) {
						this.CloseGroup.GetComponent<AGEmodifierAlpha>().StartAnimationReverse();
						this.TitleBar.GetComponent<AGEmodifierAlpha>().StartAnimationReverse();
					}
				}
				else {
					this.GalaxyButton.Enable = true;

					// The groups are made visible before the fade-in starts, so the animation can
					// be seen.
					this.CloseGroup.Visible = true;
					this.TitleBar.Visible = true;
					this.CloseGroup.Enable = true;

					// restore opacity to full & fadein
					this.CloseGroup.GetComponent<AGEmodifierAlpha>().StartAnimation();
					this.TitleBar.GetComponent<AGEmodifierAlpha>().StartAnimation();
				}
			}

			// Refresh bank accounts
			this.Refresh();
		}
	}

	/// <summary>
	/// Callback
	/// </summary>
	/// <param name="button">the button that triggered this callback</param>
	public void OnGalaxyCB(GameObject button) {

		if (this.CanSwitchScreen("OnGalaxyCB")) {
			BackgroundScreen.Instance.Hide(false);

			this.viewService.PostViewChange("GalaxyView");
		}
	}

	/// <summary>
	/// Callback
	/// </summary>
	/// <param name="button">the button that triggered this callback</param>
	public void OnResearchCB(GameObject button) {

		if (this.CanSwitchScreen("OnResearchCB")) {
			if (this.viewService.CurrentView.Name != "ResearchView") {

				// The current view is stored only when leaving the galaxy or a star system. From
				// any other view, no backup is taken.
				if (this.viewService.CurrentView.Name == "GalaxyView" ||
					this.viewService.CurrentView.Name == "StarSystemView") {
					// Store current view for back navigation
					this.viewService.BackupView();
				}

				this.viewService.PostViewChange("ResearchView");
			}
			else {
				this.viewService.PostViewChangeBack("GalaxyView");
			}
		}
	}

	/// <summary>
	/// Callback
	/// </summary>
	/// <param name="button">the button that triggered this callback</param>
	public void OnEmpireCB(GameObject button) {

		if (this.CanSwitchScreen("OnEmpireCB")) {
			if (this.viewService.CurrentView.Name != "EmpireManagementView") {

				if (this.viewService.CurrentView.Name == "GalaxyView" ||
					this.viewService.CurrentView.Name == "StarSystemView") {
					// Store current view for back navigation
					this.viewService.BackupView();
				}

				this.viewService.PostViewChange("EmpireManagementView");
			}
			else {
				this.viewService.PostViewChangeBack("GalaxyView");
			}
		}
	}

	/// <summary>
	/// Callback
	/// </summary>
	/// <param name="button">the button that triggered this callback</param>
	public void OnDiplomacyCB(GameObject button) {

		if (this.CanSwitchScreen("OnDiplomacyCB")) {

			if (this.viewService.CurrentView.Name != "DiplomacyView") {

				if (this.viewService.CurrentView.Name == "GalaxyView" ||
					this.viewService.CurrentView.Name == "StarSystemView") {
					// Store current view for back navigation
					this.viewService.BackupView();
				}

				// The focus is reset before the change is posted, so the diplomacy screen opens
				// with the reset already requested.
				this.DiplomacyScreen.ResetFocus = true;
				this.viewService.PostViewChange("DiplomacyView");
			}
			else {
				this.viewService.PostViewChangeBack("GalaxyView");
			}
		}
	}

	/// <summary>
	/// Callback
	/// </summary>
	/// <param name="button">the button that triggered this callback</param>
	public void OnMilitaryCB(GameObject button) {

		if (this.CanSwitchScreen("OnMilitaryCB")) {
			if (this.viewService.CurrentView.Name != "MilitaryView") {

				if (this.viewService.CurrentView.Name == "GalaxyView" ||
					this.viewService.CurrentView.Name == "StarSystemView") {
					// Store current view for back navigation
					this.viewService.BackupView();
				}

				this.viewService.PostViewChange("MilitaryView");
			}
			else {
				this.viewService.PostViewChangeBack("GalaxyView");
			}
		}
	}

	/// <summary>
	/// Callback
	/// </summary>
	/// <param name="button">the button that triggered this callback</param>
	public void OnAcademyCB(GameObject button) {

		if (this.CanSwitchScreen("OnAcademyCB")) {

			if (this.viewService.CurrentView.Name != "AcademyView") {

				if (this.viewService.CurrentView.Name == "GalaxyView" ||
					this.viewService.CurrentView.Name == "StarSystemView") {
					// Store current view for back navigation
					this.viewService.BackupView();
				}

				this.viewService.PostViewChange("AcademyView", 
												_Services.GetService<ISessionService>().LocalPlayer.Empire,
												null);
			}
			else {
				this.viewService.PostViewChangeBack("GalaxyView");
			}
		}
	}

	/// <summary>
	/// Callback
	/// </summary>
	/// <param name="button">the button that triggered this callback</param>
	public void OnMenuCB(GameObject button) {

		if (this.CanSwitchScreen("OnMenuCB")) {
			this.GameMenuScreen.SetMode(GameMenuMode.PAUSE_MENU);
			// The menu always stores the current view, whichever screen is open.
			this.viewService.BackupView();

			this.viewService.PostViewChange("GameMenuView");
		}
	}


	/// <summary>
	/// This method indicates if we can release the current screen and switch to another
	/// This is a client-side decision only, because it involves dialogs.
	/// </summary>
	private string resumeMethod = string.Empty;
	public bool CanSwitchScreen(string resumeMethod) {
		return this.canSwitchScreenImpl(resumeMethod);
	}
	private bool CanSwitchScreen_Vanilla(string resumeMethod) {

		if (_Screen.IsScreenTransition())
			return false;

		if (ShipDesignScreen.Instance != null &&
			ShipDesignScreen.Instance.DesignModified) {
			this.resumeMethod = resumeMethod;
			RequesterPanel.Instance.RequestOKCancel("%DesignLoseChangesTitle",
													this.gameObject,
													"OnConfirmQuitShipDesign");
			return false;
		}

		return true;
	}

	private string line = string.Empty;

	//////////////////
	// Visual feedback

	/// <summary>
	/// While waiting for other players to end their turns,
	/// this modifiers should allow the player to know what he's doing now
	/// and draw him back to the game to have some action for he has no
	/// point to click here now.
	/// </summary>
	public void NotifyWaiting(bool state) {

		if (state) {
			this.GalaxyButton.GetComponent<AGEmodifierPosition>().StartAnimation();
			this.PlayerSectorContainer.GetComponent<AGEmodifierPosition>().StartAnimation();
		}
		else {
			this.GalaxyButton.GetComponent<AGEmodifierPosition>().Reset();
			this.PlayerSectorContainer.GetComponent<AGEmodifierPosition>().Reset();
		}
	}

	//////////////////////////////////////
	// RequesterPanel Yes/No Confirmation

	protected void OnConfirmQuitShipDesign() {
		this.onConfirmQuitShipDesignImpl();
	}
	private void OnConfirmQuitShipDesign_Vanilla(){
		ShipDesignScreen.Instance.OnConfirmLoseChangesCB();
		this.gameObject.SendMessage(this.resumeMethod,
									this.GalaxyButton.gameObject,
									SendMessageOptions.DontRequireReceiver);
	}

	/// <summary>
	/// Watch out for Instance.. this is BAAAAAAD. 
	/// </summary>
	protected override void Awake() {
		base.Awake();

		Instance = this;
	}

	ISessionManagementService sessionManagementService;

	Dictionary<Player, AGEcontrolSector> playerSectorMap;
	
	/// <summary>
	/// To set the scolling speed of long text when the container is too small.
	/// </summary>
	private void ComputeScrollingText(AGEcontrol scroller, AGEcontrol clipper) {

		// Erase format tags like #DDDDFF#
		string realText = scroller.Text;
		// This loop strips 8-character format tags of the form #DDDDFF# so that only visible text
		// is measured. For example, "#FFFFFF#Lasers" becomes "Lasers". The test i < Length - 7
		// keeps index i + 7 inside the string.
		for (int i = 0; i < realText.Length; i++) {
			if (realText[i] == '#' &&
				i < realText.Length - 7 &&
				realText[i+8-1] == '#') {
				realText = realText.Remove(i, 8);
				// After a removal, the next character has moved to index i, so i is stepped back
				// to check that position again. This catches tags that sit next to each other.
				i--;
			}
		}

		// Computing width of full text
		scroller.Position.width = AGEmanager.Instance.FontMap[AGEcontrol.FontNames[scroller.GetBaseStyle().font]].ComputeTextWidth(realText);

		// Update animation duration
		AGEmodifierPosition posMod = scroller.GetComponent<AGEmodifierPosition>();
		// Text that fits inside the clip is not animated, and its position is reset.
		if (scroller.Position.width > clipper.Position.width) {
			// The scroll time grows with how far the text overflows. For a 300-wide title in a
			// 100-wide clip, the duration is 2 * 3 = 6, and EndX is 100 - 300 - 4 = -204, so the
			// text slides left until its end shows, with a 4-unit margin.
			posMod.Duration = 2f * (scroller.Position.width / clipper.Position.width);
			posMod.EndX = clipper.Position.width - scroller.Position.width - 4f;

			posMod.StartAnimation();
		}
		else {
			posMod.Reset();
		}
	}

	/// <summary>
	/// Listen for real time updates
	/// </summary>
	private void Update() {

		// Exit function if panel is not visible
		if (!this.AGEcontrol.Visible) return;

		// Not yet ready
		if (this.sessionManagementService == null ||
			this.sessionManagementService.Session == null ||
			!this.sessionManagementService.Session.Opened) {
			return;
		}

		// Close menu
		AGEmodifierAlpha fadeCloseGroup = this.CloseGroup.GetComponent<AGEmodifierAlpha>();
		// Waiting for a started, reversed and complete fade keeps the close group on screen
		// through the whole fade-out.
		if (fadeCloseGroup.IsStarted() &&
			fadeCloseGroup.IsReverse() &&
			fadeCloseGroup.IsComplete()) {
			this.CloseGroup.Visible = false;
			this.TitleBar.Visible = false;
		}

		// Update triangles in other player sectors
		if (this.sessionManagementService != null &&
			this.sessionManagementService.Session.SessionMode != SessionMode.HOTSEAT) {

			this.PlayerSectorContainer.Visible = true;

			// Activate start animations if possible
			for (int i = 0; i < this.sessionManagementService.Session.Players.Count; i++) {
				Player player = this.sessionManagementService.Session.Players[i];

				if (player.Empire.EmpirePlayerType != Empire.PlayerType.Pirates) {

					AGEmodifierSector fillMod = this.playerSectorMap[player].GetComponent<AGEmodifierSector>();
					AGEmodifierAlpha fadeMod = this.playerSectorMap[player].GetComponent<AGEmodifierAlpha>();

					// Once a player has ended the simulation step, that player's sector goes back
					// to full alpha and both animations are reset. Otherwise the animations and
					// the turn sound start once, and only again after a reset.
					if(player.Replicated.GameState == (int)GameState.SIMULATION_ENDED) {
						// Sufficient cleanup for the characters faders smaller modifier of that player
						this.playerSectorMap[player].LocalAlpha = 1F;
						fillMod.Reset();
						fadeMod.Reset();
					}
					else if (!fillMod.IsStarted()) {
						fillMod.StartAnimation();
						fadeMod.StartAnimation();
						AGEcontrol.AudioInterface.PlaySound(GalaxyScreen.EndTurnPlayerFmodEvent);
					}
				}
			}
		}

		// Update key modifiers
		this.KeyModifierBar.Text = string.Empty;
		this.CheckKeyModifier(KeyCode.LeftShift, "%KeyModifierLShift");
		this.CheckKeyModifier(KeyCode.RightShift, "%KeyModifierRShift");
		this.CheckKeyModifier(KeyCode.LeftControl, "%KeyModifierLCtrl");
		this.CheckKeyModifier(KeyCode.RightControl, "%KeyModifierRCtrl");
		// The bar is hidden while no modifier key is held.
		this.KeyModifierBar.Visible = !string.IsNullOrEmpty(this.KeyModifierBar.Text);
	}

	private void CheckKeyModifier(KeyCode key, string loc) {
		// Polling method
		// Listen for key modifiers
		if (Input.GetKey(key)) {
			// A "+" goes only between names, so a single held key shows no separator.
			if (!string.IsNullOrEmpty(this.KeyModifierBar.Text)) {
				this.KeyModifierBar.Text += "+";
			}
			AGEcontrol.Localiser.LocalizeString(loc, out this.line);
			this.KeyModifierBar.Text += this.line;
		}
	}

	/// <summary>
	/// Called when the value in remote model has changed
	/// </summary>
	private void DepartmentOfTheTreasury_BankAccountChanged(object sender, EventArgs args) {
		// Any change to the bank account refreshes the whole banner, not only the treasury label.
		this.Refresh();
	}
}
