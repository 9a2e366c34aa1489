using UnityEngine;

/// <summary>
/// Implements the panel in charge of the Pause Menu.
/// </summary>
public class PauseMenuPanel : _Panel {
    #region Controller-linking members

    /// <summary>
    /// Panel containing the Load/Save Game panel.
    /// </summary>
    public LoadSavePanel LoadSavePanel;

    /// <summary>
    /// Panel containing the Game Options panel.
    /// </summary>
    public GameOptionsPanel GameOptionsPanel;

    /// <summary>
    /// Holds the link between the archives confirmation and DoArchives, which receives no
    /// arguments.
    /// </summary>
    private string url = string.Empty;

    #endregion

    #region _Panel overrides

    /// <summary>
    /// Initializes the Panel.
    /// </summary>
    public override void Load() {
        base.Load();
    }

    /// <summary>
    /// Shows the panel and refreshes its current content.
    /// </summary>
    /// <param name="parameters">Parameters.</param>
    public override void Show(params object[] parameters) {
        base.Show();
    }

    /// <summary>
    /// Hides the panel and clears its current content.
    /// </summary>
    public override void Hide() {
        base.Hide();
    }

    #endregion

    #region GUI callbacks

    /// <summary>
    /// Called when [save game click].
    /// </summary>
    /// <param name="button">Button.</param>
    public void OnSaveGameCB(GameObject button)
    {
        LoadSavePanel.SetSaveMode(true);
        LoadSavePanel.Show();
        Hide();
    }

    /// <summary>
    /// Called when [load game click].
    /// </summary>
    /// <param name="button">Button.</param>
    public void OnLoadGameCB(GameObject button)
    {
        LoadSavePanel.SetSaveMode(false);
        LoadSavePanel.Show();
        Hide();
    }

    /// <summary>
    /// Called when [options click].
    /// </summary>
    /// <param name="button">Button.</param>
    public void OnOptionsCB(GameObject button)
    {
        GameOptionsPanel.Show();
        Hide();
    }

    /// <summary>
    /// Called when [archives click].
    /// </summary>
    /// <param name="button">Button.</param>
    public void OnArchivesCB(GameObject button) {
        if (button == null) {
            return;
        }
        var aGEcontrolButton = button.GetComponent<AGEcontrolButton>();
        if (aGEcontrolButton == null) {
            return;
        }
        // The target link comes from the button's own activation data, so each archives button can
        // open a different address.
        this.url = aGEcontrolButton.OnActivateData;

        if (!string.IsNullOrEmpty(this.url)) {
            // The link is opened only if the player confirms; the requester calls DoArchives by
            // name on this object.
            RequesterPanel.Instance.RequestOKCancel("%RequestArchives", this.gameObject, "DoArchives");
        }

    }


    /// <summary>
    /// Called when [quit game click].
    /// </summary>
    /// <param name="button">Button.</param>
    public void OnQuitGameCB(GameObject button)
    {
        // DoQuitSession and DoExitToDesktop are invoked by name, so renaming them breaks the
        // confirmation.
        RequesterPanel.Instance.RequestOKCancel("%RequestQuitSession", this.gameObject, "DoQuitSession");
    }

    /// <summary>
    /// Called when [exit to desktop click].
    /// </summary>
    /// <param name="button">Button.</param>
    public void OnExitToDesktopCB(GameObject button)
    {
        RequesterPanel.Instance.RequestOKCancel("%RequestQuitGame", this.gameObject, "DoExitToDesktop");
    }

    #endregion

    /// <summary>
    /// Does open link to the web
    /// </summary>
    private void DoArchives()
    {
        // Checked again because url may have changed or been cleared between the request and the
        // confirmation.
        if (!string.IsNullOrEmpty(this.url)) {
            System.Diagnostics.Process.Start(this.url);
        }
        ControlBanner.Instance.Hide();
    }

    /// <summary>
    /// Performs Quit game.
    /// </summary>
    private void DoQuitSession()
    {
        Application.Instance.FSM.PostStateChange(ApplicationState_EndGame.Name);
        ControlBanner.Instance.Hide();
    }

    /// <summary>
    /// Performs Exit to desktop.
    /// </summary>
    private void DoExitToDesktop()
    {
        UnityEngine.Application.Quit();
    }



}
