/*
 * A tab that hosts one ReservePanel, created from a prefab at Load and centred horizontally inside
 * the tab. The tab binds that panel to the star system passed to Show or Refresh. Assigning
 * CurrentStarSystem unbinds the old system and binds the new one. While bound, the system's
 * property refreshes redraw the reserve panel. Hide and UnloadGame assign null so every
 * subscription is released.
 */
using UnityEngine;

public class HangarTab : TabPanel
{
    #region Fields
    #region Exposed to editor
    public Transform ReservePanelPrefab = null;

    #endregion

    private ReservePanel reservePanel = null;

    private StarSystem currentStarSystem;

	#endregion

	#region Accessors / Mutators
	public StarSystem CurrentStarSystem
    {
        get { return currentStarSystem;}
        set
        {
            // Even reassigning the same system unbinds and rebinds it, so repeated Refresh calls
            // never leave a duplicate handler.
            if (this.currentStarSystem != null)
            {
                this.currentStarSystem.PropertiesRefreshed -= this.StarSystem_PropertyChanged;
                this.reservePanel.Unbind();
            }
            this.currentStarSystem = value;
            if (this.currentStarSystem != null)
            {
                this.currentStarSystem.PropertiesRefreshed += this.StarSystem_PropertyChanged;
                this.reservePanel.Bind(CurrentStarSystem);
            }
        }
    }
    #endregion

    #region MonoBehaviour Methods

    public override void Load()
    {
        base.Load();

        Transform instance = Instantiate(this.ReservePanelPrefab) as Transform;
        instance.parent = base.transform;
        instance.name = "ReservePanel";
        this.reservePanel = instance.GetComponent<ReservePanel>();
        this.reservePanel.Load();
        this.reservePanel.SetCollapsing(false);
        AGEformAnchor anchor = this.reservePanel.GetComponent<AGEformAnchor>();
        anchor.AttachLeft = true;
        anchor.AttachRight = false;
        // Anchoring the left edge at 50% with an offset of minus half the width centres the panel:
        // a width of 400 gives an offset of -200.
        anchor.PercentLeft = 50f;
        anchor.PixelMarginLeft = 0;
        anchor.PixelOffsetLeft = (int)(-(this.reservePanel.GetComponent<AGEcontrol>().Position.width * 0.5f));        
    }

    public override void LoadGame()
    {
        base.LoadGame();

        this.reservePanel.LoadGame();
    }

    public override void UnloadGame()
    {
        // Clearing the system first unbinds the reserve panel before it is unloaded.
        this.CurrentStarSystem = null;
        this.reservePanel.UnloadGame();
        
        base.UnloadGame();
    }
    #endregion

    #region Backup Methods
    public override void Show(params object[] parameters)
    {
        base.Show(parameters);

        Diagnostics.Assert(null != parameters, "[ProductionTab] Show: Invalid null parameters.");
        Diagnostics.Assert(0 < parameters.Length, "[ProductionTab] Show: Invalid empty parameters.");

        this.CurrentStarSystem = parameters[0] as StarSystem;

        reservePanel.Show();
    }

    public override void Refresh(params object[] parameters)
    {
        base.Refresh(parameters);

        // Refresh expects the system as its first parameter, like Show; a non-StarSystem value
        // unbinds the panel.
        this.CurrentStarSystem = parameters[0] as StarSystem;
    }

    public override void Hide()
    {
        base.Hide();

        this.CurrentStarSystem = null;

        this.reservePanel.Hide();
    }
    #endregion

    #region Private Methods

    private void StarSystem_PropertyChanged(object sender)
    {
        if(null != this.CurrentStarSystem)
        {
            this.reservePanel.Refresh();
        }
    }

    #endregion
}
