/*
 * Runs the game's main menu. Load picks the logo textures and sets which buttons and backgrounds
 * are available from the release label and the expansion state. Show builds the version text,
 * raises legal prompts for alpha or beta builds that were not yet acknowledged, and may ask a
 * server whether a player-counter disclaimer should be shown. Navigation callbacks scale this
 * screen up and a target screen down, then show the target through the GUI service; confirmations
 * go through requesters that call back by method name. Web exchanges run one at a time in
 * sendInfoToServerCoroutine, which Update steps each frame and clears once finished.
 */
using Cyrotor;
using System.Collections;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using System;
using Steamworks;

public class MainMenuScreen : global::_Screen
{
    /// <summary>
    /// Target screens for the navigation callbacks; each is scaled down before it is shown, and
    /// several are shown by their object name.
    /// </summary>
    public NewGameScreen NewGameScreen;
    public JoinGameScreen JoinGameScreen;
    public GameMenuScreen GameMenuScreen;
    public CreditsScreen CreditsScreen;
    public ModdingScreen ModdingScreen;

    public AGEcontrol GameLogo;
    public AGEcontrol CyrotorLogo;
    public AGEcontrol GameVersion;
    /// <summary>
    /// Disabled in Load for public alpha builds only.
    /// </summary>
    public AGEcontrolButton JoinGameButton;
    public AGEcontrol CreditsBg;
    /// <summary>
    /// Show only touches the DLC switch controls when this background is assigned, so both may be
    /// left unset.
    /// </summary>
    public AGEcontrol SwitchDLCBg;
    public AGEcontrolButton SwitchDLCButton;

    /// <summary>
    /// Filled from the registry in Show; this class never writes the alpha key back.
    /// </summary>
    public bool AlphaVersionAcknowledged
    {
        get;
        set;
    }

    public bool BetaVersionAcknowledged
    {
        get;
        set;
    }

    /// <summary>
    /// Read in OnModdingCB, then set to true and persisted by DoModdingCB.
    /// </summary>
    public bool ModificationDisclaimerAcknowledged
    {
        get;
        set;
    }

    /// <summary>
    /// Set true by the agree and disagree handlers, and reset to false when sending the hashed ID
    /// fails.
    /// </summary>
    public bool PlayerCounterDisclaimerAcknowledged
    {
        get;
        set;
    }

    public override void Load()
    {
        // Find game logo
        this.GameLogo.Image = AGEmanager.Instance.FindDynamicTexture("GUI/DynamicBitmaps/Backdrops/GameLogo", false);
        // The base logo is always looked up first, then replaced when the expansion is activated.
        if (DLC.ExpansionPack.Activated)
        {
            this.GameLogo.Image = AGEmanager.Instance.FindDynamicTexture("GUI/DynamicBitmaps/Backdrops/GameLogo_xp1", false);
        }
        
        // Find Cyrotor logo
        this.CyrotorLogo.Image = AGEmanager.Instance.FindDynamicTexture("GUI/DynamicBitmaps/Backdrops/CyrotorLogo", false);
      
        // Alpha -> no multiplayer
        if (Application.Version == Application.Alpha && Application.Version.Public)
        {
            // Requires both the alpha version and a public build; a non-public alpha keeps joining
            // enabled.
            this.JoinGameButton.Enable = false;
        }

		// Compares labels only, unlike the check above, which compares the whole version value.
		if ((Application.Version.Label == Application.Alpha.Label) || (Application.Version.Label == Application.Beta.Label))
		{
			this.CreditsBg.Visible = false;
		}
		else
		{
			this.CreditsBg.Visible = true;
		}

        // A "later" answer to the player-counter disclaimer lasts only until the next Load,
        // because Show checks this flag each time.
        this.playerCounterDisclaimerPostponed = false;
    }

    public override void Show(params object[] parameters)
    {
        // The asserts below compare against this, so they only check that the modification service
        // reports Ready.
        bool assertValue = true;
        
        base.Show();

        // The localized format must contain "$Version". With label BETA and version 1.2.3 it
        // becomes "BETA 1.2.3"; the expansion's version replaces the application's when the
        // expansion is activated.
        AGEcontrol.Localiser.LocalizeString("%GameMenuVersionFormat", out this.GameVersion.Text);
        if (DLC.ExpansionPack.Activated)
        {
            this.GameVersion.Text = this.GameVersion.Text.Replace("$Version", Application.Xpack.Label + " " + Application.Xpack.Major + "." + Application.Xpack.Minor + "." + Application.Xpack.Revision);

        }
        else
        {
            this.GameVersion.Text = this.GameVersion.Text.Replace("$Version", Application.Version.Label + " " + Application.Version.Major + "." + Application.Version.Minor + "." + Application.Version.Revision);

        }
        // Labels are matched against literal strings here, not against Application.Alpha.Label as
        // in Load.
        if (Application.Version.Label == "ALPHA")
        {
            IModificationService modificationService = _Services.GetService<IModificationService>();
            if (modificationService != null)
            {
                Diagnostics.Assert(assertValue == modificationService.Ready);
                // A missing registry value reads as false, so the legal request appears on every
                // Show until something stores the key.
                this.AlphaVersionAcknowledged = modificationService.Registry.GetValue<bool>(Application.RE_AlphaVersionAcknowledged, false);
                if (!this.AlphaVersionAcknowledged)
                {
                    global::LegalPanel.Instance.ShowLegalRequest("%AlphaVersionLegalTitle", "%AlphaVersionLegalDescription");
                }
            }
        }
        if (Application.Version.Label == "BETA")
        {
            IModificationService modificationService = _Services.GetService<IModificationService>();
            if (modificationService != null)
            {
                Diagnostics.Assert(assertValue == modificationService.Ready);
                this.BetaVersionAcknowledged = modificationService.Registry.GetValue<bool>(Application.RE_BetaVersionAcknowledged, false);
                if (!this.BetaVersionAcknowledged)
                {
                    global::LegalPanel.Instance.ShowLegalRequest("%BetaVersionLegalTitle", "%BetaVersionLegalDescription");
                }
            }
        }
        // Runs only when the event is enabled and the player has not chosen "later" since the last
        // Load.
        if (Application.PlayerCounterEventEnabled && !playerCounterDisclaimerPostponed)
        {
            IModificationService modificationService = _Services.GetService<IModificationService>();
            if (modificationService != null)
            {
                Diagnostics.Assert(assertValue == modificationService.Ready);
                this.PlayerCounterDisclaimerAcknowledged = modificationService.Registry.GetValue<bool>(Application.RE_PlayerCounterEventAcknowledged, false);
                if (!this.PlayerCounterDisclaimerAcknowledged)
                {

                    // The check response is handled by ReceiveInfoFromServerCoroutine, which
                    // decides whether the disclaimer panel opens.
                    WWW www = new WWW(Application.PlayerCounterEventCheckScriptURL);
                    // Assigning here replaces any running exchange, and Update no longer steps the
                    // replaced one.
                    sendInfoToServerCoroutine = Coroutine.StartCoroutine(this.ReceiveInfoFromServerCoroutine(www));
                }
            }
        }

        // Modification info
        if (Modification.Current != null)
        {
            // With the default format, a mod named X at version 1.0.2 appends "\n[MOD] X 1.0.2
            // [/MOD]" on a new line after the version text.
            string modInfo = AGEcontrol.Localiser.LocalizeStringDefaults("%GameMenuModificationFormat", "\n[MOD] $Modification $Version [/MOD]");
            modInfo = modInfo.Replace("$Modification", Modification.Current.Name);
            modInfo = modInfo.Replace("$Version", Modification.Current.Version.Major + "." + Modification.Current.Version.Minor + "." + Modification.Current.Version.Revision);
            this.GameVersion.Text += modInfo;
        }

        // The background is made visible in both branches; they differ only in button text,
        // tooltip and the callback name.
        if (SwitchDLCBg != null)
        {
            if (DLC.ExpansionPack.Installed)
            {
                SwitchDLCBg.Visible = true;
                if (DLC.ExpansionPack.Activated)
                {
                    SwitchDLCButton.Text = AGEcontrol.Localiser.LocalizeString("%SwitchToVanillaTitle");
                    SwitchDLCButton.Tooltip = AGEcontrol.Localiser.LocalizeString("General:SwitchToVanilla");
                }
                else
                {
                    SwitchDLCButton.Text = AGEcontrol.Localiser.LocalizeString("%SwitchToExpansionPackTitle");
                    SwitchDLCButton.Tooltip = AGEcontrol.Localiser.LocalizeString("General:SwitchToExpansionPack");
                }
                // The button calls this method by name, so renaming OnSwitchDLCCB breaks the
                // button silently.
                SwitchDLCButton.OnActivateMethod = "OnSwitchDLCCB";
            }
            else
            {
                SwitchDLCBg.Visible = true;
                SwitchDLCButton.Text = AGEcontrol.Localiser.LocalizeString("%BuyExpansionPackTitle");
                SwitchDLCButton.Tooltip = AGEcontrol.Localiser.LocalizeString("General:BuyExpansionPack");
                SwitchDLCButton.OnActivateMethod = "OnBuyExpansionPackCB";
            }
        }
    }

    public void OnBuyExpansionPackCB(GameObject gameObject)
    {
        // On OK the requester calls OnBuyExpansionPackOkCB by name on this game object.
        RequesterPanel.Instance.RequestOKCancel("%RequestBuyExpansionPackTitle", base.gameObject, "OnBuyExpansionPackOkCB");
    }

    public void OnBuyExpansionPackOkCB()
    {
        // With a null or empty store address nothing happens.
        if (!string.IsNullOrEmpty(Application.ExpansionPackStoreURL))
        {
            System.Diagnostics.Process.Start(Application.ExpansionPackStoreURL);
        }
    }


    // Scale the menu to the left and go to new game screen
    public void OnNewGameCB(GameObject gameObject)
    {
        this.SetScaleUp();
        this.NewGameScreen.SetScaleDown();

        // The chat is reset before the lobby state change is posted. Unlike the other navigation
        // callbacks, this one does not hide this screen.
        this.NewGameScreen.ResetChat();

        // Reset gamestate
        Application.Instance.FSM.PostStateChange(ApplicationState_Lobby.Name);
    }

    // Scale the menu to the left and go to Join game screen
    public void OnJoinGameCB(GameObject gameObject)
    {
        this.SetScaleUp();
        this.JoinGameScreen.SetScaleDown();
        // Hides this screen first so that only the join screen is left showing.
        this.Hide(false);
        IGuiService guiService = _Services.GetService<IGuiService>();
        guiService.Show(this.JoinGameScreen.name);
    }

    public void OnModdingCB(GameObject gameObject)
    {
        bool assertValue = true;
        IModificationService modificationService = _Services.GetService<IModificationService>();
        // If the modification service is missing, the button does nothing.
        if (modificationService != null)
        {
            Diagnostics.Assert(assertValue == modificationService.Ready);
            this.ModificationDisclaimerAcknowledged = modificationService.Registry.GetValue<bool>(Application.RE_ModificationDisclaimerAcknowledged, false);
            if (!this.ModificationDisclaimerAcknowledged)
            {
                // Accepting runs DoModdingCB; the cancel handler is null, so cancelling leaves the
                // menu as it is.
                global::LegalPanel.Instance.ShowLegalRequest("%ModsLegalTitle", "%ModsLegalDescription", new LegalPanel.AcceptOrCancelEventHandler(this.DoModdingCB), null);
            }
            else
            {
                this.DoModdingCB();
            }
        }
    }

    // Scale the menu to the left and go to game menu screen for game settings
    public void OnLoadGameCB(GameObject gameObject)
    {
        this.SetScaleUp();
        // The mode must be set before Show so the shared game menu screen opens on loading. The
        // screen is shown by a literal name rather than GameMenuScreen.name.
        this.GameMenuScreen.SetMode(GameMenuMode.LOAD_GAME);

        IGuiService guiService = _Services.GetService<IGuiService>();
        Diagnostics.Assert(null != guiService, "Unable to get the gui service.");
        guiService.Show("39_GameMenuScreen");

    }

    public void OnOptionsCB(GameObject gameObject)
    {
        // Same screen as loading but in options mode, and without scaling this menu up.
        this.GameMenuScreen.SetMode(GameMenuMode.OPTIONS);

        IGuiService guiService = _Services.GetService<IGuiService>();
        Diagnostics.Assert(null != guiService, "Unable to get the gui service.");
        guiService.Show("39_GameMenuScreen");
    }

    // Quit
    public void OnExitCB(GameObject gameObject)
    {
        // On OK the requester calls the private DoQuit by name.
        RequesterPanel.Instance.RequestOKCancel("%RequestQuitGame", base.gameObject, "DoQuit");
    }

    public void OnCreditsCB(GameObject gameObject)
    {
        this.SetScaleUp();
        this.CreditsScreen.SetScaleDown();

        this.Hide(false);
        IGuiService guiServices = _Services.GetService<IGuiService>();
        guiServices.Show(this.CreditsScreen.name);
    }

    public void OnSwitchDLCCB(GameObject gameObject)
    {
        if (DLC.ExpansionPack.Installed)
        {
            // OK calls OnSwitchDLCOkCB and cancel calls the empty OnSwitchDLCCancelCB. Without an
            // installed expansion nothing is shown.
            RequesterPanel.Instance.RequestOKCancel("%SwitchDLCConfirmationTitle", base.gameObject, "OnSwitchDLCOkCB", "OnSwitchDLCCancelCB");
        }
    }

    public override void MenuBack()
    {
        // Going back asks for quit confirmation rather than leaving silently.
        this.OnExitCB(null);
    }

    protected override void Awake()
    {
        base.Awake();

        // The menu starts scaled down; the callbacks scale it up when moving to another screen.
        SetScaleDown();
    }

    protected override void Update()
    {
        base.Update();

        if (sendInfoToServerCoroutine != null)
        {
            // Advances the current web exchange one step per frame; clearing it once finished
            // leaves the slot empty until another exchange starts.
            sendInfoToServerCoroutine.Run();
            if (sendInfoToServerCoroutine.Finished)
            {
                sendInfoToServerCoroutine = null;
            }
        }
    }

    /// <summary>
    /// Used both as the legal panel's accept handler and directly once the disclaimer was already
    /// acknowledged.
    /// </summary>
    private void DoModdingCB()
    {
        if (!this.ModificationDisclaimerAcknowledged)
        {
            this.ModificationDisclaimerAcknowledged = true;
            IModificationService modificationService = _Services.GetService<IModificationService>();
            // Stored as the text "True" from bool.ToString and read back with GetValue<bool>.
            modificationService.Registry.SetValue(Application.RE_ModificationDisclaimerAcknowledged, this.ModificationDisclaimerAcknowledged.ToString());
        }
        // Scale the menu to the left and go to ModdingScreen screen
        this.SetScaleUp();
        this.ModdingScreen.SetScaleDown();
        this.Hide(false);
        IGuiService guiServices = _Services.GetService<IGuiService>();
        guiServices.Show(this.ModdingScreen.name);
    }

    private void DoQuit()
    {
        UnityEngine.Application.Quit();
    }

    /// <summary>
    /// Persists the acknowledgement, then sends the hashed user ID when the network service and an
    /// ID are available.
    /// </summary>
    private void OnPlayerCounterDisclaimerAgreeCB()
    {
        if (!this.PlayerCounterDisclaimerAcknowledged)
        {
            this.PlayerCounterDisclaimerAcknowledged = true;
            IModificationService modificationService = _Services.GetService<IModificationService>();
            modificationService.Registry.SetValue(Application.RE_PlayerCounterEventAcknowledged, this.PlayerCounterDisclaimerAcknowledged.ToString());
        }

        INetworkManagementService networkService = _Services.GetService<INetworkManagementService>();
        if (networkService != null)
        {
            SteamID steamId = networkService.SteamIDUser;
            if (steamId != null)
            {
                SendPlayerSteamID(steamId.ToString());
            }
        }
    }

    /// <summary>
    /// Declining also counts as acknowledged, so the prompt is not raised again; only a connection
    /// notice is sent, and its result is not checked.
    /// </summary>
    private void OnPlayerCounterDisclaimerDisagreeCB()
    {
        if (!this.PlayerCounterDisclaimerAcknowledged)
        {
            this.PlayerCounterDisclaimerAcknowledged = true;
            IModificationService modificationService = _Services.GetService<IModificationService>();
            modificationService.Registry.SetValue(Application.RE_PlayerCounterEventAcknowledged, this.PlayerCounterDisclaimerAcknowledged.ToString());
        }

        SendPlayerConnection();
    }

    private void OnPlayerCounterDisclaimerDetailsCB()
    {
        // Opens the details address with the system's default handler.
        System.Diagnostics.Process.Start(Application.PlayerCounterEventDetailsURL);
    }

    private void OnPlayerCounterDisclaimerLaterCB()
    {
        // Kept in memory only; Load resets it, so the prompt can return later.
        this.playerCounterDisclaimerPostponed = true;
    }

    /// <summary>
    /// Switches between the expansion and the default DLC by writing RE_CurrentDLC, clears the
    /// current mod, leaves fullscreen for a window of the same size, quits, and sets the restart
    /// flags.
    /// </summary>
    private void OnSwitchDLCOkCB()
    {
        if (DLC.ExpansionPack.Installed)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            // By the .NET convention, the first command-line argument is the program's own path,
            // which is stored as the name to restart.
            string fileName = args[0];

            if (!DLC.ExpansionPack.Activated)
            {
                Application.Registry.SetValue(Application.RE_CurrentDLC, DLC.ExpansionPack.Name);
            }
            else
            {
                Application.Registry.SetValue(Application.RE_CurrentDLC, Application.DefaultDLCName);
            }
            Application.Registry.SetValue(Application.RE_CurrentMod, string.Empty);
            if (Screen.fullScreen)
            {
                Screen.SetResolution(Screen.width, Screen.height, false);
            }
            UnityEngine.Application.Quit();

            Application.RestartApplicationName = fileName;
            Application.MustRestartApplication = true;
        }
    }

    private void OnSwitchDLCCancelCB()
    {
    }

    public void OnConnectionCancelRestartCB()
    {
        INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
        Diagnostics.Assert(null != networkManagementService);
        // Forgets the last lobby ID, so the declined connection is not kept.
        networkManagementService.SetLastLobbySteamID(null);
    }

    public void OnConnectionAcceptRestartCB()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        string fileName = args[0];

        // The DLC entry is only overwritten when a DLC was requested, but the mod entry is always
        // written, so an empty request clears the current mod.
        if (!string.IsNullOrEmpty(Application.RequestedDLCName))
        {
            Application.Registry.SetValue(Application.RE_CurrentDLC, Application.RequestedDLCName);
        }
        Application.Registry.SetValue(Application.RE_CurrentMod, Application.RequestedModificationName);
        if (Screen.fullScreen)
        {
            Screen.SetResolution(Screen.width, Screen.height, false);
        }
        UnityEngine.Application.Quit();

        Application.RestartApplicationName = fileName;
        Application.MustRestartApplication = true;
        // The pending requests are cleared after the restart flags are set.
        Application.RequestedDLCName = string.Empty;
        Application.RequestedModificationName = string.Empty;
    }

    private void SendPlayerConnection()
    {
        WWW www = new WWW(Application.PlayerCounterEventDisagreeScriptURL);
        this.sendInfoToServerCoroutine = Coroutine.StartCoroutine(this.SendInfoToServerCoroutine(www, false));
    }

    /// <summary>
    /// Sends a hashed form of the user ID, never the raw ID, together with a check hash and an
    /// application ID.
    /// </summary>
    private void SendPlayerSteamID(string steamID)
    {
        WWWForm form = new WWWForm();

        // Generate a simple hash
        string hash = string.Empty;
        MD5 md5 = MD5.Create();
        byte[] bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(steamID));
        foreach (byte b in bytes)
        {
            // Each byte becomes two uppercase hex digits, so the 16-byte MD5 digest gives a
            // 32-character string.
            hash += b.ToString("X2");
        }

        string hash2 = string.Empty;
        string part1Hash = hash.Substring(0,5);
        // With 32 characters the start index is 32-5-1 = 26, so this takes characters 26 to 30;
        // the first part takes characters 0 to 4.
        string part2Hash = hash.Substring(hash.Length - 5 - 1, 5);
        // The check hash digests the later slice, the fixed string and the first slice in that
        // order, so the server can recompute it from the sent hash.
        bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(part2Hash + "HASH_SALT_PLACEHOLDER" + part1Hash));
        foreach (byte b in bytes)
        {
            hash2 += b.ToString("X2");
        }

        form.AddField("SteamID", hash);
        form.AddField("Hash", hash2);

        // Add App ID
        if (DLC.EmperorEdition.Installed)
        {
            form.AddField("AppID", "EMPEROR_EDITION_APP_ID_PLACEHOLDER");
        }
        else
        {
            form.AddField("AppID", "STANDARD_EDITION_APP_ID_PLACEHOLDER");
        }

        WWW www = new WWW(Application.PlayerCounterEventAgreeScriptURL, form);
        this.sendInfoToServerCoroutine = Coroutine.StartCoroutine(this.SendInfoToServerCoroutine(www, true));
    }

    /// <summary>
    /// Polls until the request completes. Only when manageSendingError is set are successes logged
    /// and failures reported.
    /// </summary>
    private IEnumerator SendInfoToServerCoroutine(WWW www, bool manageSendingError)
    {
        while (!www.isDone)
        {
            yield return null;
        }
        if (manageSendingError)
        {
            if (www.error == null)
            {
                Diagnostics.Log("[NewGameScreen] SendPlayerSteamIDCoroutine: received by server: " + www.text);
            }
            else
            {
                // On failure the player sees an error requester, and the acknowledgement is reset
                // to false in the registry and postponed, so the disclaimer can return after the
                // next Load.
                RequesterPanel.Instance.RequestCancel("%ConnectionToServerFailed", null, string.Empty);

                if (this.PlayerCounterDisclaimerAcknowledged)
                {
                    this.PlayerCounterDisclaimerAcknowledged = false;
                    IModificationService modificationService = _Services.GetService<IModificationService>();
                    modificationService.Registry.SetValue(Application.RE_PlayerCounterEventAcknowledged, this.PlayerCounterDisclaimerAcknowledged.ToString());
                    this.playerCounterDisclaimerPostponed = true;
                }

                Diagnostics.LogWarning("[NewGameScreen] SendPlayerSteamIDCoroutine: an error has been encountered: " + www.error);
            }
        }
        yield break;
    }

    /// <summary>
    /// Opens the disclaimer panel with its four handlers only when the request succeeds and the
    /// response text is exactly "1"; any other text or an error shows nothing.
    /// </summary>
    private IEnumerator ReceiveInfoFromServerCoroutine(WWW www)
    {
        while (!www.isDone)
        {
            yield return null;
        }

        if (www.error == null)
        {
            if (www.text == "1")
            {
                global::LegalPanel.Instance.ShowLegalRequest("%PlayerCounterEventLegalTitle", "%PlayerCounterEventLegalDescription", new LegalPanel.AcceptOrCancelEventHandler(this.OnPlayerCounterDisclaimerAgreeCB), new LegalPanel.AcceptOrCancelEventHandler(this.OnPlayerCounterDisclaimerDisagreeCB), new LegalPanel.AcceptOrCancelEventHandler(this.OnPlayerCounterDisclaimerLaterCB), new LegalPanel.AcceptOrCancelEventHandler(this.OnPlayerCounterDisclaimerDetailsCB));
            }
        }
        yield break;
    }

    /// <summary>
    /// Set by the "later" choice or a failed send, cleared by Load, and checked by Show.
    /// </summary>
    private bool playerCounterDisclaimerPostponed;
    /// <summary>
    /// Holds at most one exchange at a time; Update steps it and clears it once Finished.
    /// </summary>
    private Coroutine sendInfoToServerCoroutine;
}
