/*
 * End-of-game view that loads the out-game scene when activated and unloads it when deactivated.
 * Focusing it turns the game and environment cameras off and the scene on, and losing focus
 * reverses that. On focus it also hides any loading screen and shows the end-game screen. It
 * reports the last network error unless the latest statistics snapshot shows an empire with a
 * victory, and then clears that error. Back requests go to the current GUI screen's menu-back
 * handling, and loading asserts that the view service exists and is ready before the base load
 * runs.
 */
using System.Collections;
using UnityEngine;

public class EndGameView : _View
{
    #region Fields
    static StaticString layoutName = "[OutGameViewLayout]";
    readonly StaticString name = new StaticString("EndGameView");

    public string[] LevelNames;
    public OutGameView OutGameView;
    #endregion

    #region Properties
    public override StaticString Name
    {
        get { return name; }
    }

    public IViewService ViewService { get; private set; }

    public GameObject Scene
    {
        // Null when no OutGameView is assigned, so every use below checks it first.
        get { return (null != this.OutGameView) ? this.OutGameView.Scene : null; }
    }
    #endregion

    #region Constructors
    public EndGameView()
    {
        Static = true;
    }
    #endregion

    #region Methods
    public override void Activate(
     bool active,
     params object[] parameters)
    {
        base.Activate(active, parameters);

        if (active)
        {
            LoadScene();
        }
        else
        {
            UnloadScene();
        }
    }

    public override void Focus(bool focused)
    {
        base.Focus(focused);

        ICameraService cameraService = _Services.GetService<ICameraService>();

        if (null != cameraService)
        {
            // The gameplay cameras are active exactly when this view is not focused, and the scene
            // below does the reverse, so the two never render together.
            cameraService.Camera.gameObject.SetActive(!focused);
        }

        IEnvironmentService environmentService = _Services.GetService<IEnvironmentService>();

        if (null != environmentService)
        {
            environmentService.Camera.gameObject.SetActive(!focused);
        }

        if (null != this.Scene)
        {
            this.Scene.SetActive(focused);
        }

        if (focused)
        {
            bool gameFinished = false;

            IStatisticsService statisticsService = _Services.GetService<IStatisticsService>();

            // Only the most recent snapshot is inspected, and the game counts as finished if any
            // empire in it has a victory descriptor. With no statistics service or no snapshots,
            // the game counts as unfinished and the error is reported.
            if (null != statisticsService && 0 < statisticsService.GameSnapshots.Count)
            {
                StatisticsManager.GameSnapshot gameSnapshot = statisticsService.GameSnapshots[statisticsService.GameSnapshots.Count - 1];

                foreach (StatisticsManager.EmpireSnapshot empireSnapshot in gameSnapshot.Empires)
                {
                    if (null != empireSnapshot.VictoryDescriptor)
                    {
                        gameFinished = true;
                        break;
                    }
                }
            }

            // Nothing to do if the game is finished.
            if (false == gameFinished)
            {
                RequesterPanel.HandleLastNetworkError();
            }

            INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();

            if (null != networkManagementService)
            {
                // The error is cleared whether or not it was reported, so a later focus does not
                // report it again.
                networkManagementService.SetLastError(NetworkError.None);
            }
        }

        IGuiService guiService = _Services.GetService<IGuiService>();

        if (null != guiService)
        {
            if (focused)
            {
                LoadingScreen loadingScreen;
                // Any registered loading screen is hidden before the end-game screen is shown.
                if (guiService.TryGetVallue<LoadingScreen>(LoadingScreen.Name, out loadingScreen))
                {
                    loadingScreen.Hide();
                }

                guiService.Show("06_EndGameScreen");
            }
            else
            {
                guiService.Hide(true);
            }
        }
    }
    #endregion

    #region Coroutines
    protected override IEnumerator Load()
    {
        const bool Required = true;

        this.ViewService = _Services.GetService<IViewService>();
        Diagnostics.Assert(null != this.ViewService);
        Diagnostics.Assert(Required == this.ViewService.Ready);

        yield return base.Load();
    }
    #endregion

    #region MonoBehaviour
    protected virtual void Update()
    {
        if (BackRequest())
        {
            IGuiService guiService = _Services.GetService<IGuiService>();

            // Back is ignored when there is no GUI service or no current screen.
            if (null != guiService && null != guiService.Screen)
            {
                guiService.Screen.MenuBack();
            }
        }
    }
    #endregion

    #region Private Methods
    private void LoadScene()
    {
        if (null != this.OutGameView)
        {
            this.OutGameView.LoadScene();
        }
    }
    private void UnloadScene()
    {
        if (null != this.OutGameView)
        {
            this.OutGameView.UnloadScene(this);
        }
    }
    #endregion
}
