/*
 * Hosts the in-game and main-menu overlays for pausing, loading or saving games and editing
 * options, showing one panel at a time according to Mode. SetMode should run before Show so that
 * the backdrop and scaling match the chosen panel. Confirmation dialogs go through RequesterPanel,
 * which calls back methods on this object by their string names (DoSave, DoLoadGame, DoDeleteGame
 * and the graphics apply/cancel pair), so renaming those breaks the dialogs. A host saves
 * directly; a client asks the server, listens for its reply until a save with the requested title
 * arrives, then writes that save locally.
 */
using UnityEngine;
using System.Collections.Generic;
using Steamworks;

public class GameMenuScreen : _Screen
{
    public MainMenuScreen MainMenuScreen;

    public PauseMenuPanel PauseMenuPanel;

    public LoadSavePanel LoadSavePanel;

    public GameOptionsPanel GameOptionsPanel;

    public AGEcontrol Backdrop;

    public GameMenuMode Mode;

    /// <summary>
    /// Display the current galaxy generation seed.
    /// </summary>
    public AGEcontrol GalaxySeed;

    private IViewService viewService;

    /// <summary>
    /// Shared buffer for localized dialog text; it is overwritten by each confirmation.
    /// </summary>
    private string line;

    /// <summary>
    /// Title of the pending remote save, compared against the server's reply to pick out the right
    /// answer.
    /// </summary>
    private string lastGameSaveTitle;

    #region Monobehaviour pattern

    public override void Load()
    {
        base.Load();

        PauseMenuPanel.Load();
        LoadSavePanel.Load();
        GameOptionsPanel.Load();

        viewService = _Services.GetService<IViewService>();
        // A missing view service is only logged here.
        if (null == viewService) Diagnostics.LogError("Error : view service is null");
    }

    public override void LoadGame()
    {
        base.LoadGame();
    }
    public override void Show(params object[] parameters)
    {
        base.Show();

        if (this.Mode == GameMenuMode.PAUSE)
        {
            PauseMenuPanel.Show();
            LoadSavePanel.Hide();
            GameOptionsPanel.Hide();

            IGameService gameService = _Services.GetService<IGameService>();
            // The pause view shows the galaxy seed as "<localized seed title> : <seed>".
            GalaxySeed.Text = global::AGEcontrol.Localiser.LocalizeString("%GALAXYGENERATIONSEEDTitle") + " : " + gameService.Game.Galaxy.Seed.ToString();
        }
        else if (Mode == GameMenuMode.LOAD_GAME)
        {
            LoadSavePanel.SetSaveMode(false);
            LoadSavePanel.Show();

            PauseMenuPanel.Hide();
            GameOptionsPanel.Hide();
        }
        else if (Mode == GameMenuMode.OPTIONS)
        {
            GameOptionsPanel.Show();
            PauseMenuPanel.Hide();
            LoadSavePanel.Hide();
        }
    }
    public override void Hide(bool instant)
    {
        base.Hide(instant);
    }
    #endregion

    #region Menu's gui change requests

    public void SetMode(GameMenuMode mode)
    {
        Mode = mode;
        if (Mode == GameMenuMode.PAUSE)
        {
            // Pause mode fixes both ends of the scale modifier at 1.0 and shows the backdrop;
            // every other mode calls SetScaleDown and hides the backdrop.
            this.scaleModifier.StartScale = 1.0f;
            this.scaleModifier.EndScale = 1.0f;

            Backdrop.Visible = true;
        }
        else
        {
            SetScaleDown();
            Backdrop.Visible = false;
        }
    }

    #endregion

    #region PAUSE-related callback

    public void OnResumeCB(GameObject button)
    {
        viewService.PostViewChange("GalaxyView");
    }
    /// <summary>
    /// Overwriting an existing save needs confirmation; title comparison is exact and
    /// case-sensitive. Choosing OK on the requester calls DoSave by name, and a new title saves at
    /// once.
    /// </summary>
    public void OnValidateSaveGameCB(GameObject button)
    {
        IGameManagementService gms = _Services.GetService<IGameManagementService>();
        List<GameSaveDescriptor> saves = gms.ListGameSaveDescritors(gms.SaveGameDirectory);
    
        bool saveExists = false;
        {
            for (int i = 0; i < saves.Count; i++)
            {
                if (this.LoadSavePanel.SaveTitle.Text == saves[i].Title)
                {
                    global::AGEcontrol.Localiser.LocalizeString("%OverwriteSaveConfirmation", out line);
                    line = line.Replace("$Save", this.LoadSavePanel.SaveTitle.Text);

                    RequesterPanel.Instance.RequestOKCancel(line, this.gameObject, "DoSave");
                    saveExists = true;
                    break;
                }
            }
        }
        if (!saveExists)
        {
            DoSave();
        }

    }
    public void OnValidateLoadGameCB(GameObject button)
    {
        // During a game every load is confirmed. From the menu, confirmation is asked only when
        // the save's version serial differs from the running application's.
        if (Mode == GameMenuMode.PAUSE)
        {
            RequesterPanel.Instance.RequestOKCancel("%RequestLoadGame", gameObject, "DoLoadGame");
        }
        else // in menu we don't ask confirmation
        {
            // check if save is deprecated
            LoadSaveLine selectedSave = LoadSavePanel.Selection;
            if (null != selectedSave && null != selectedSave)
            {
                if (null != selectedSave.GameSaveDescriptor)
                {
                    if (selectedSave.GameSaveDescriptor.Version.Serial != Application.Version.Serial)
                    {
                        RequesterPanel.Instance.RequestOKCancel("%RequestLoadGameDeprecated", gameObject, "DoLoadGame");
                        return;
                    }
                }
            }
            DoLoadGame();
        }
    }
    #endregion

    #region Load/Save-related callback

    public override void MenuBack()
    {
        // When both panels are visible, the load/save panel is closed first.
        if (LoadSavePanel.AGEcontrol.Visible)
        {
            OnCancelLoadSaveCB(null);
        }
        else if (GameOptionsPanel.AGEcontrol.Visible)
        {
            OnCancelOptionsCB(null);
        }
    }

    /// <summary>
    /// In pause mode this returns to the pause panel. From the menu it scales the main menu back up
    /// and posts the out-of-game state.
    /// </summary>
    public void OnCancelLoadSaveCB(GameObject button)
    {
        if (this.Mode == GameMenuMode.PAUSE)
        {
            PauseMenuPanel.Show();
            LoadSavePanel.Hide();
        }
        else
        {
            MainMenuScreen.SetScaleUp();
            SetScaleDown();            // hide this screen

            Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name);
        }
    }
    public void OnDeleteSaveCB(GameObject button)
    {
        global::AGEcontrol.Localiser.LocalizeString("%DestroySaveConfirmation", out line);
        line = line.Replace("$Save", this.LoadSavePanel.SaveTitle.Text);
        // OK on the requester calls DoDeleteGame by name.
        RequesterPanel.Instance.RequestOKCancel(line, this.gameObject, "DoDeleteGame");
    }
    public void OnApplyOptionsCB(GameObject button)
    {
        bool needCommit = false;
        if (null != GameOptionsPanel && GameOptionsPanel.GraphicsOptions != null)
        {
            foreach (GameOption option in GameOptionsPanel.GraphicsOptions)
            {
                // The non-short-circuit |= runs Commit on every graphics option, even after one
                // has already reported a change.
                needCommit |= option.Commit();
            }
        }
        if (!needCommit)
        {
            CloseOptions();
        }
        else
        {
            // need to commit video options except resolution
            IVideoOptionsService videoOptions = _Services.GetService<IVideoOptionsService>();
            videoOptions.ChangeDisplaySettings();

            // Asks the player to keep the new display settings. 10 is the timeout passed to the
            // requester, DoApplyGraphicalOptions is the OK callback and DoCancelGraphicalOptions
            // is the cancel callback.
            RequesterPanel.Instance.RequestOKCancelTimeout("%ApplyGraphicSettingsTitle", base.gameObject, "DoApplyGraphicalOptions", "DoCancelGraphicalOptions", 10f);
        }
    }
    public void OnCancelOptionsCB(GameObject button)
    {
        GameOptionsPanel.Cancel();
        CloseOptions();
    }
    /// <summary>
    /// Stops the requester's UpdateTimeout coroutine before closing, keeping the applied settings.
    /// </summary>
    public void DoApplyGraphicalOptions()
    {
        RequesterPanel.Instance.StopCoroutine("UpdateTimeout");
        CloseOptions();
    }
    public void DoCancelGraphicalOptions()
    {
        RequesterPanel.Instance.StopCoroutine("UpdateTimeout");
        // Cancel reverts the panel's values; committing again pushes those reverted values and
        // reapplies the display settings only if something changed.
        GameOptionsPanel.Cancel();

        // resume previous video settings
        bool needCommit = false;
        if (null != GameOptionsPanel && GameOptionsPanel.GraphicsOptions != null)
        {
            foreach (GameOption option in GameOptionsPanel.GraphicsOptions)
            {
                needCommit |= option.Commit();
            }
        }
        if (needCommit)     // don't forget to commit
        {
            IVideoOptionsService videoOptions = _Services.GetService<IVideoOptionsService>();
            videoOptions.ChangeDisplaySettings();
        }
        CloseOptions();
    }
    /// <summary>
    /// Routes the same way as OnCancelLoadSaveCB: back to the pause panel in game, or out to the
    /// main menu otherwise.
    /// </summary>
    private void CloseOptions()
    {
        if (Mode == GameMenuMode.PAUSE)
        {
            PauseMenuPanel.Show();
            GameOptionsPanel.Hide();
        }
        else
        {
            MainMenuScreen.SetScaleUp();
            SetScaleDown();            // hide this screen

            Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name);
        }
    }
    /// <summary>
    /// Save a game.
    /// </summary>
    void DoSave()
    {
        bool needToTestReady = true;    // used for assertion.

        IGameManagementService gms = _Services.GetService<IGameManagementService>();
        Diagnostics.Assert(null != gms);
        Diagnostics.Assert(null != gms.SaveGameDirectory);

        // An empty title saves nothing, but the panel still closes below.
        if (!string.IsNullOrEmpty(this.LoadSavePanel.SaveTitle.Text))
        {
            // Retrieve save file path.
            string saveGameFileName = gms.SaveGameDirectory;
            // The save path is the save directory plus "/" plus the typed title.
            saveGameFileName += ("/" + this.LoadSavePanel.SaveTitle.Text);

            Diagnostics.Log("save...");
            ISessionManagementService sessionService = _Services.GetService<ISessionManagementService>();
            if (sessionService.Session.Hosting)
            {
                // Save the game locally (server side)
                Coroutine saveGameCoroutine = Coroutine.StartCoroutine(gms.SaveGameAsync(saveGameFileName, GameSaveOptions.None, null));
                saveGameCoroutine.Finish();
            }
            else
            {
                // Test network availability.
                INetworkManagementService nms = _Services.GetService<INetworkManagementService>();
                Diagnostics.Assert(null != nms);
                // Asserts that the network service reports Ready.
                Diagnostics.Assert(needToTestReady == nms.Ready);

                lastGameSaveTitle = this.LoadSavePanel.SaveTitle.Text; // store save's title

                // post request
                NetworkMessage.RemoteGameSaveRequestMessage remoteMessage = new NetworkMessage.RemoteGameSaveRequestMessage();

                remoteMessage.GameSaveFileName = saveGameFileName;
                remoteMessage.GameSaveOptions = GameSaveOptions.None;
                // The request is sent reliably. The reply is matched by the title stored above,
                // not by the file name.
                nms.SendP2PMessageToServer(remoteMessage, global::Steamworks.SteamNetworking.EP2PSend.k_EP2PSendReliable);

                // register to receive server's answer
                nms.ReceiveMessage += new NetworkManager.ReceiveMessageEventHandler(NetworkManagementService_ReceiveMessage);

                global::AGEcontrol.Localiser.LocalizeString("%WaitingSave", out line);
                line = line.Replace("$Save", this.LoadSavePanel.SaveTitle.Text);
                RequesterPanel.Instance.RequestCancel(line, this.gameObject, "OnCancelWaitingSave");
            }
        }
        // Runs on both paths, including while a remote save is still pending.
        OnCancelLoadSaveCB(null);
    }
    private void OnCancelWaitingSave()
    {
        bool needToTestReady = true;

        INetworkManagementService nms = _Services.GetService<INetworkManagementService>();
        Diagnostics.Assert(null != nms);
        Diagnostics.Assert(needToTestReady == nms.Ready);

        // Removing a new delegate instance works because delegate equality compares target and
        // method.
        nms.ReceiveMessage -= new NetworkManager.ReceiveMessageEventHandler(NetworkManagementService_ReceiveMessage);

        OnCancelLoadSaveCB(null);
    }
    /// <summary>
    /// Messages with other ids, or with another save's title, are ignored and the subscription
    /// stays in place.
    /// </summary>
    void NetworkManagementService_ReceiveMessage(NetworkManager.Proxy proxy, SteamID steamIDRemote, short id, ref byte[] bytes)
    {
        bool needToTestReady = true;
        if (id == 1014)
        {
            NetworkMessage.RemoteGameSaveMessage msg = proxy.TranslateMessage<NetworkMessage.RemoteGameSaveMessage>(ref bytes);
            if (msg.GameSaveDescriptor.Title == this.lastGameSaveTitle)
            {
                INetworkManagementService nms = _Services.GetService<INetworkManagementService>();
                nms.ReceiveMessage -= new NetworkManager.ReceiveMessageEventHandler(NetworkManagementService_ReceiveMessage);

                IGameManagementService gms = _Services.GetService<IGameManagementService>();
                Diagnostics.Assert(null != gms);
                Diagnostics.Assert(needToTestReady == gms.Ready);

                GameSaveOptions options = msg.GameSaveOptions;
                // The two flags are cleared from the options sent by the server before the local
                // save.
                options &= ~GameSaveOptions.LoadGameImmediately;
                options &= ~GameSaveOptions.CloseGameSessionAfterSaveAsync;

                string saveGameFileName = gms.SaveGameDirectory;
                saveGameFileName += ("/" + msg.GameSaveDescriptor.Title);

                Coroutine saveGameCoroutine = Coroutine.StartCoroutine(gms.SaveGameAsync(saveGameFileName, options, msg.GameSaveDescriptor));
                saveGameCoroutine.Finish();

                // Closes the waiting dialog opened by DoSave.
                RequesterPanel.Instance.Hide(true);
            }
        }
    }
    private void GameManagementService_SaveGameCompleted(object sender)
    {
    }

    /// <summary>
    /// Load a game.
    /// </summary>
    void DoLoadGame()
    {
        Diagnostics.Assert(null != LoadSavePanel);
        LoadSaveLine selection = LoadSavePanel.Selection;

        // With no selection or no descriptor, this only closes the load panel.
        if (null != selection && null != selection && null != selection.GameSaveDescriptor)
        {
            if (Mode == GameMenuMode.PAUSE)
            {
                LoadSavePanel.Hide();
                this.Hide(false);

                // Loading in game leaves to the out-of-game state with the descriptor; from the
                // menu it goes to the lobby with the descriptor.
                Application.Instance.FSM.PostStateChange(ApplicationState_OutGame.Name, selection.GameSaveDescriptor);
            }
            else
            {
                SetScaleDown();
                MainMenuScreen.NewGameScreen.SetScaleUp();

                Application.Instance.FSM.PostStateChange(ApplicationState_Lobby.Name, selection.GameSaveDescriptor);
            }
        }
        else
        {
            OnCancelLoadSaveCB(gameObject);
        }
    }
    /// <summary>
    /// Delete a game save.
    /// </summary>
    void DoDeleteGame()
    {
        IGameManagementService gms = _Services.GetService<IGameManagementService>();
        gms.DeleteGame(gms.SaveGameDirectory, LoadSavePanel.SaveTitle.Text);
        // The title is cleared and the delete button disabled so the deleted save cannot be
        // targeted again until a new one is selected.
        LoadSavePanel.SaveTitle.Text = string.Empty;
        LoadSavePanel.Refresh();

        LoadSavePanel.DeleteButton.Enable = false;
    }
    #endregion
}
