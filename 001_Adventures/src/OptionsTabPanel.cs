using UnityEngine;

/// <summary>
/// Game options tab.
/// </summary>
public class OptionsTabPanel : _Panel {
    #region Controller-linking members

    /// <summary>
    /// The options table.
    /// </summary>
    public AGEcontrol OptionsTable;

    #endregion

    #region designer-linking members

    /// <summary>
    /// The prefab for checkbox options.
    /// </summary>
    public Transform OptionCheckboxPrefab;

    /// <summary>
    /// The prefab for droplist options.
    /// </summary>
    public Transform OptionDropListPrefab;

    /// <summary>
    /// The prefab for slider options.
    /// </summary>
    public Transform OptionSliderPrefab;

    #endregion

    #region Private methods

    /// <summary>
    /// Performs backup of each option.
    /// </summary>
    public void Backup() {
        // Every child of the table must carry an OptionBase, since its result is used without a
        // null check.
        for (int i = 0; i < this.OptionsTable.GetChildrenControls().Count; ++i) {
            AGEcontrol control = this.OptionsTable.GetChildrenControls()[i];
            OptionBase optionBase = control.GetComponent<OptionBase>();
            optionBase.GameOption.Store();
        }
    }

    /// <summary>
    /// Performs restore of previous options and restore controls to their previous state.
    /// </summary>
    public void Cancel() {
        // Each option is restored before its control is refreshed, so the control shows the
        // restored value.
        for (int i = 0; i < this.OptionsTable.GetChildrenControls().Count; ++i) {
            AGEcontrol control = this.OptionsTable.GetChildrenControls()[i];
            OptionBase optionBase = control.GetComponent<OptionBase>();
            optionBase.GameOption.Restore();
            optionBase.RefreshContent();
        }
    }

    /// <summary>
    /// Gathers the game options and instantiates a control for each of them.
    /// </summary>
    public void Init(GameObject optionsClient, IService serviceProvider) {
        if (serviceProvider == null) {
            Diagnostics.LogError("[OptionsTabPanel] Init: service provider is null.");    
            return;
        }
        // Process each option and instantiate associated control.
        this.GameOptions = GameOption.GetOptions(serviceProvider, true);
        foreach (GameOption option in this.GameOptions) {
            Transform optionPrefab = null;
            if (option.GameOptionAttribute is GameOptionDroplistAttribute) {
                optionPrefab = Instantiate(this.OptionDropListPrefab) as Transform;
            }
            else if (option.GameOptionAttribute is GameOptionSliderAttribute) {
                optionPrefab = Instantiate(this.OptionSliderPrefab) as Transform;
            }
            else if (option.GameOptionAttribute is GameOptionToggleAttribute) {
                optionPrefab = Instantiate(this.OptionCheckboxPrefab) as Transform;
            }
            else {
                Diagnostics.LogError("[OptionsTabPanel] Init: unsupported attribute for game option '" + option.PropertyName + "'.");
                continue;
            }
            optionPrefab.parent = this.OptionsTable.transform;
            optionPrefab.name = "Option" + option.PropertyName;
            var aGE = optionPrefab.GetComponent<AGEcontrol>();
            // Each row is stretched to the table's width when created; later changes to the table
            // width do not resize existing rows.
            aGE.Position.width = OptionsTable.Position.width;
            optionPrefab.GetComponent<OptionBase>().SetContent(option, optionsClient);
        }
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Shows the panel.
    /// </summary>
    /// <param name="parameters">Parameters.</param>
    public override void Show(params object[] parameters) {
        base.Show();

        this.Refresh();
    }

    /// <summary>
    /// Hides the panel.
    /// </summary>
    public override void Hide()
    {
        base.Hide();
    }

    /// <summary>
    /// Refreshes this instance.
    /// </summary>
    public void Refresh() {
        for (int i = 0; i < this.OptionsTable.GetChildrenControls().Count; ++i) {
            AGEcontrol control = this.OptionsTable.GetChildrenControls()[i];
            OptionBase optionBase = control.GetComponent<OptionBase>();
            optionBase.RefreshContent();
        }
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets the game options being edited.
    /// </summary>
    /// <value>The game options.</value>
    public GameOption[] GameOptions { get; private set; }

    /// <summary>
    /// Gets the service provider.
    /// </summary> 
    /// <value>the service provider.</value>
    public IService ServiceProvider { get; private set; }

    #endregion
}
