/*
 * Static view that shows a shared background screen while active. While focused it shows the
 * empire management screen, either for the empire passed as the first parameter or for the local
 * player's empire. A back request closes the current modal panel if one is open, and otherwise
 * posts a return to the galaxy view.
 */
using UnityEngine;

public class EmpireManagementView : _View 
{
    #region Fields
    readonly StaticString  name = new StaticString("EmpireManagementView");
    #endregion

    #region Properties
    public override StaticString Name
    {
        get { return name; }
    }

    #endregion

        #region Constructors
    public EmpireManagementView()
    {
        Static = true;
    }
    #endregion

    #region Methods
    public override void Activate(
        bool  active,
        params object[] parameters)
    {
        base.Activate(active, parameters);

        if (active)
        {
            BackgroundScreen.Instance.Show();
        }
        else
        {
            // Only the hide path checks the instance for null, so deactivation still works when no
            // background screen exists.
            if (BackgroundScreen.Instance != null)
            {
                BackgroundScreen.Instance.Hide();
            }
        }
    }

    public override void Focus(bool focused)
    {
        base.Focus(focused);

        IGuiService guiService = _Services.GetService<IGuiService>();

        if (guiService != null)
        {
            if (focused)
            {
                // A missing, empty or non-Empire first parameter falls back to the local player's
                // empire; otherwise the whole parameter array is passed on unchanged.
                if (Parameters == null || Parameters.Length == 0 || !(Parameters[0] is Empire))
                {
                    ISessionService sessionService = _Services.GetService<ISessionService>();
                    guiService.Show("13_EmpireManagementScreen", sessionService.LocalPlayer.Empire);
                }
                else
                {
                    guiService.Show("13_EmpireManagementScreen", Parameters);
                }
            }
            else
            {
                guiService.Hide();
            }
        }
    }

    protected virtual void Update()
    {
        // Back first dismisses an open modal panel, and only navigates back to GalaxyView when
        // none is open.
        if (BackRequest())
        {
            if (_ModalPanel.CurrentModalPanel != null)
            {
                _ModalPanel.CurrentModalPanel.Hide();
            }
            else
            {
                IViewService viewService = _Services.GetService<IViewService>();

                if (null != viewService)
                {
                    viewService.PostViewChangeBack("GalaxyView");
                }
            }
        }
    }
    #endregion
}
