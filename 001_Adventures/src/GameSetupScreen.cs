/*
 * Edits game settings on a working copy and commits them to the game info only on Apply. Load
 * builds one widget per game option once, choosing the prefab by the option's attribute type. Show
 * and Cancel copy the stored settings into the working copy and refresh every widget; Apply copies
 * the working copy back, saves it and invalidates the session's game settings.
 */
using UnityEngine;

public class GameSetupScreen : _Screen
{
    public NewGameScreen NewGameScreen;

    public AGEcontrol ApplyButton;

    public AGEcontrol CancelButton;

    public AGEcontrol ResetButton;

    public AGEcontrol CloseButton;

    public AGEcontrolScrollView GameOptionsScrollView;

    /// <summary>
    /// Displays widgets like toggles, pull-downs, etc.
    /// </summary>
    public AGEcontrol GameOptionsContainer;

    /// <summary>
    /// Prefab for editing a boolean option. This is usually a checkbox.
    /// </summary>
    public Transform OptionCheckboxPrefab;

    /// <summary>
    /// Prefab for editing a numeric option. This is usually a dropdown.
    /// </summary>
    public Transform OptionDropListPrefab;

    /// <summary>
    /// Prefab for editing a float option. This is usually a slider widget.
    /// </summary>
    public Transform OptionSliderPrefab;

    /// <summary>
    /// Prefab for editing a string option. This is usually a text element (label) or editable textfield widget.
    /// </summary>
    public Transform OptionTextFieldPrefab;

    /// <summary>
    /// Settings instance.
    /// </summary>
    public GameSettings GameSettings { get; protected set; }

    /// <summary>
    /// Consult mode is read-only: Close replaces the action buttons, and every option widget is
    /// disabled and dimmed to 0.8 alpha.
    /// </summary>
    public void SetConsultMode(bool consult)
    {
        this.ApplyButton.Visible = !consult;
        this.CancelButton.Visible = !consult;
        this.ResetButton.Visible = !consult;
        this.CloseButton.Visible = consult;

        for (int i = 0; i < GameOptionsContainer.GetChildrenControls().Count; i++)
        {
            GameOptionsContainer.GetChildrenControls()[i].Enable = !consult;
            if (consult) GameOptionsContainer.GetChildrenControls()[i].LocalAlpha = 0.8f; else GameOptionsContainer.GetChildrenControls()[i].LocalAlpha = 1.0f;
        }
    }
    public override void Load()
    {
        // The widgets are bound to this instance, so it is kept and refilled with Copy rather than
        // replaced.
        this.GameSettings = new GameSettings();

        // All game options, together with their local values.
        int count = 1;
        GameOption[] options = GameOption.GetOptions(this.GameSettings, true);
        foreach (GameOption option in options)
        {
            Transform child = null;
            if (option.GameOptionAttribute is GameOptionDroplistAttribute)
            {
                child = Instantiate(OptionDropListPrefab) as Transform;
            }
            else if (option.GameOptionAttribute is GameOptionSliderAttribute)
            {
                child = Instantiate(OptionSliderPrefab) as Transform;
            }
            else if (option.GameOptionAttribute is GameOptionToggleAttribute)
            {
                child = Instantiate(OptionCheckboxPrefab) as Transform;
            }
            else if (option.GameOptionAttribute is GameOptionTextfieldAttribute)
            {
                child = Instantiate(OptionTextFieldPrefab) as Transform;
            }
            else
            {
				// An option with an unsupported attribute gets no widget and is only logged.
				Diagnostics.LogError("[OptionsTabPanel] Init: unsupported attribute for game option '" + option.PropertyName + "'.");
                continue;
            }

            child.parent = GameOptionsContainer.transform;
            child.name = "Option" + count.ToString("D2");

            // Each widget is stretched to the container's width.
            child.GetComponent<AGEcontrol>().Position.width = GameOptionsContainer.Position.width;
            child.GetComponent<OptionBase>().SetContent(option, this.gameObject);

            ++count;
        }
    }
    public override void Show(params object[] parameters)
    {
        base.Show();
        LoadSettings();
    }
    public void LoadSettings()
    {
        IGameManagementService gms = _Services.GetService<IGameManagementService>();
        Diagnostics.Assert(null != gms);
        Diagnostics.Assert(null != gms.GameInfo);
        Diagnostics.Assert(null != gms.GameInfo.GameSettings);

        // Each container child must carry an OptionBase component, because each one is refreshed
        // from the copied settings.
        this.GameSettings.Copy(gms.GameInfo.GameSettings);

        for (int i = 0; i < GameOptionsContainer.GetChildrenControls().Count; i++)
        {
            OptionBase opt = GameOptionsContainer.GetChildrenControls()[i].GetComponent<OptionBase>();
            opt.RefreshContent();
        }
    }
    public void OnResetOptionsCB(GameObject ob)
    {
        // Resets only the working copy; nothing is stored until Apply.
        this.GameSettings.Reset();

        for (int i = 0; i < GameOptionsContainer.GetChildrenControls().Count; i++)
        {
            OptionBase opt = GameOptionsContainer.GetChildrenControls()[i].GetComponent<OptionBase>();
            opt.RefreshContent();
        }
    }
    public void OnOptionChangeCB(GameOption gameOption)
    {
    }
    /// <summary>
    /// Leaves for the new game screen, then stores the working copy and invalidates the session's
    /// game settings.
    /// </summary>
    public void OnApplyCB(GameObject ob)
    {
        SetScaleDown();
        Hide(false);

        NewGameScreen.SetScaleUp();

        IGuiService guiService = _Services.GetService<IGuiService>();
        guiService.Show(NewGameScreen.name);

        RecordSettings();
        OnGameSettingsChange();
    }
    public void OnGameSettingsChange()
    {
        bool needTestReady = true;
            
        ISessionManagementService sessionService = _Services.GetService<ISessionManagementService>();
        Diagnostics.Assert(null != sessionService);
        Diagnostics.Assert(needTestReady == sessionService.Ready);

        sessionService.Session.InvalidateGameSettings();
    }
    public void RecordSettings()
    {
        IGameManagementService gms = _Services.GetService<IGameManagementService>();
        Diagnostics.Assert(null != gms);
        Diagnostics.Assert(null != gms.GameInfo);
        Diagnostics.Assert(null != gms.GameInfo.GameSettings);

        // The working copy is copied into the game info and then saved.
        gms.GameInfo.GameSettings.Copy(GameSettings);
        gms.GameInfo.GameSettings.Save();
    }

    public override void MenuBack()
    {
        if (CancelButton.Enable)
        {
            OnCancelCB(CancelButton.gameObject);
        }
    }

    public void OnCancelCB(GameObject ob)
    {
        bool needTestReady = true;

        // Discards edits by reloading the stored settings before leaving.
        LoadSettings();

        SetScaleDown();
        Hide(false);

        NewGameScreen.SetScaleUp();

        IGuiService guiService = _Services.GetService<IGuiService>();
        Diagnostics.Assert(null != guiService);
        Diagnostics.Assert(needTestReady == guiService.Ready);

        guiService.Show(NewGameScreen.name);
    }
}
