/*
 * Drives the modal colonization window. IsColonizeValid scans the selected fleets for a ship
 * carrying the colonization module and a system where it can settle; on success
 * ColonizationRequest opens the panel, and Show fills six planet slots for the orbited system.
 * When the fade-in finishes, Update calls DoShow, which shows the system viewport and subscribes
 * to the child PlanetColonizer components. A PlanetColonized event then either orders colonization
 * at once or asks for confirmation before moving population onto an already colonized planet. The
 * colonizer ship, the empire and its departments stay in fields between these calls, so LoadGame
 * must run before any request.
 */
using System;
using System.Collections;

using UnityEngine;

/// <summary>
/// Panel used to display colonization options and initiate the colonization.
/// </summary>
public class ColonizationPanel : _ModalPanel
{
    #region Fields

    /// <summary>
    /// The _STATIC_ instance of the panel.
    /// </summary>
    public static ColonizationPanel Instance;

    public StarSystemViewportTab StarSystemViewport;

    public AGEcontrol PlanetInfoPanelsContainer;

    public AGEcontrol PlanetInfoRendererControl;

    public AGEcontrol StarSystemViewportRendererControl;

    public Transform PlanetInfoPrefab;

    public Transform PlanetOutputLeftPrefab;

    public Transform PlanetOutputRightPrefab;

    /// <summary>
    /// Ship carrying the colonization module. IsColonizeValid writes it, even when it returns
    /// false, and so does ColonizationRequest. The colonization handlers read it and destroy the
    /// ship once the colony is ordered.
    /// </summary>
    private Ship colonizer;

    /// <summary>
    /// Planet waiting for the player to confirm a population transfer. It is set only in
    /// PlanetColonizer_PlanetColonized and read in OnConfirmPopulationTransfer.
    /// </summary>
    private Planet planetToColonize;

    /// <summary>
    /// Six slots, one per planet position. They are built in LoadGame and shared with the viewport.
    /// </summary>
    private PlanetInfoPanel[] planetInfoPanels;

    private AGErenderer planetInfoRenderer;

    private StarSystem currentStarSystem;

    private Empire empire;

    private DepartmentOfTheInterior departmentOfTheInterior;

    private DepartmentOfDefense departmentOfDefense;

    /// <summary>
    /// Looked up by key in LoadGame. Each ship design maps this module to an integer that becomes
    /// the colony's starting population.
    /// </summary>
    private Module colonizationModule;

    private ISoundService soundService;

    #endregion

    #region Scriptable object implementation

    public override void Load()
    {
        base.Load();
        ColonizationPanel.Instance = this;
        this.StarSystemViewport.Load();

        this.soundService = _Services.GetService<ISoundService>();
    }

    public override void LoadGame()
    {
        base.LoadGame();

        Diagnostics.Assert(this.StarSystemViewport != null);

        this.colonizationModule = _Datatables.GetDatatable<ModuleDatatable>().GetValue("ModuleColonization");

        // Exactly six slots are built. Refresh hides the slots beyond the system's planet count,
        // and a system with more planets shows only its first six.
        this.planetInfoPanels = new PlanetInfoPanel[6];
        for (int i = 0; i < 6; i++)
        {
            Transform planetInfoInstance = (Instantiate(this.PlanetInfoPrefab) as Transform);
            planetInfoInstance.parent = this.PlanetInfoPanelsContainer.transform;
            planetInfoInstance.name = "Planet" + i;
            this.planetInfoPanels[i] = planetInfoInstance.GetComponent<PlanetInfoPanel>();
            this.planetInfoPanels[i].PlanetOutputLeftPrefab = this.PlanetOutputLeftPrefab;
            this.planetInfoPanels[i].PlanetOutputRightPrefab = this.PlanetOutputRightPrefab;
            AGEcontrol[] childrenControls = planetInfoInstance.GetComponentsInChildren<AGEcontrol>();
            foreach (AGEcontrol childControl in childrenControls)
            {
                // If several child controls have names ending with Outputs, the last one returned
                // by GetComponentsInChildren becomes the outputs container.
                if (childControl.name.EndsWith("Outputs"))
                {
                    this.planetInfoPanels[i].PlanetOutputsContainer = childControl;
                }
            }

            this.StarSystemViewport.LoadGame();
            this.planetInfoPanels[i].LoadGame();
        }

        this.planetInfoRenderer = this.PlanetInfoRendererControl.GetComponent<AGErenderer>();

        // The viewport gets the same slot array and renderer, so it can drive the slots it
        // displays.
        this.StarSystemViewport.PlanetInfoPanels = this.planetInfoPanels;
        this.StarSystemViewport.PlanetInfoPanelsRenderer = this.planetInfoRenderer;
    }

    public override void UnloadGame()
    {
        // Each slot is unloaded before the array is dropped and the container's children are
        // destroyed, so the six instances built in LoadGame are released together.
        for (int i = 0; i < this.planetInfoPanels.Length; i++)
        {
            this.planetInfoPanels[i].UnloadGame();
        }

        this.planetInfoPanels = null;

        this.StarSystemViewport.UnloadGame();
        this.PlanetInfoPanelsContainer.DestroyAllChildren();

        this.currentStarSystem = null;
        this.empire = null;
        this.departmentOfDefense = null;
        this.departmentOfTheInterior = null;
        this.colonizationModule = null;
        base.UnloadGame();
    }
    #endregion

    #region Script callbacks
    public void OnCancelCB(GameObject obj)
    {
        this.Hide(false);
    }
    #endregion

    #region Request methods
    public override void Show(params object[] parameters)
    {
        // Get the selected star system to colonize
        Fleet fleet = parameters[0] as Fleet;
        // The fleet in parameters[0] supplies the system. A fleet in no orbit only logs and
        // returns, so the window never opens.
        this.currentStarSystem = fleet.Orbit;

        if (this.currentStarSystem == null)
        {
            Diagnostics.Log("[ColonizePanel] Can't colonize : StarSystem is null");
            return;
        }

        // Display the modal window
        base.Show();

        // Make the star system view visible
        this.StarSystemViewportRendererControl.GetComponent<AGEmodifierRendererScale>().StartAnimation();
        this.StarSystemViewportRendererControl.GetComponent<AGEmodifierAlpha>().StartAnimation();
        this.StarSystemViewportRendererControl.Visible = true;

        // Get the local user
        this.empire = fleet.Empire;
        // The departments are stored now because the colonization handlers run later from events
        // and issue their orders through them.
        this.departmentOfTheInterior = this.empire.DepartmentOfTheInterior;
        this.departmentOfDefense = this.empire.DepartmentOfDefense;

        // Refresh content
        this.Refresh();
    }

    public override void Hide(bool instant)
    {
        base.Hide(instant);
        // An instant hide skips the reverse scale and fade animations of the viewport renderer.
        if (!instant)
        {
            this.StarSystemViewportRendererControl.GetComponent<AGEmodifierRendererScale>().StartAnimationReverse();
            this.StarSystemViewportRendererControl.GetComponent<AGEmodifierAlpha>().StartAnimationReverse();
        }
        this.PlanetInfoRendererControl.Visible = false;
        this.StarSystemViewport.Hide();
        AGEmanager.Instance.ResetTooltip();
    }

    /// <summary>
    /// Returns true, with the fleet and ship to use, when the first colonizer found can settle
    /// somewhere in its orbit. The first ship carrying the colonization module decides the result,
    /// so later ships and fleets are never examined. tooltipString receives a localization key on
    /// every path except a null selectedFleet.
    /// </summary>
    public bool IsColonizeValid(Fleet[] selectedFleet, out Fleet outFleet, out Ship outShip, out string tooltipString)
    {
        outFleet = null;
        outShip = null;
        tooltipString = string.Empty;

        if (selectedFleet == null)
        {
            return false;
        }

        foreach (Fleet fleet in selectedFleet)
        {
            if (fleet.Ships == null)
            {
                continue;
            }
            foreach (Ship ship in fleet.Ships)
            {
                if (ship == null)
                {
                    continue;
                }
                if (ship.ShipDesign.Modules.ContainsKey(this.colonizationModule))
                {
                    this.colonizer = ship;

                    // Default case: target is an unowned planet the current player can settled in
                    if (fleet.Orbit != null && fleet.Orbit.Empire != null && fleet.Orbit.Empire != fleet.Empire)
                    {
                        tooltipString = "General:FleetControlColonizeInvalidSystem";
                        return false;
                    }

                    if (fleet.Orbit != null)
                    {
                        string failureReasons = string.Empty;
                        // Planets are tried in order, and the first colonizable one returns true.
                        // The tooltip key tells whether the system already belongs to this empire.
                        for (int i = 0; i < fleet.Orbit.Planets.Length; i++)
                        {
                            if (fleet.Orbit.Planets[i].IsPlanetColonizable(fleet.Empire, out failureReasons, true))
                            {
                                outFleet = fleet;
                                outShip = ship;
                                if (fleet.Orbit.Empire == fleet.Empire)
                                {
                                    tooltipString = "General:FleetControlColonizeNewPlanet";
                                }
                                else
                                {
                                    tooltipString = "General:FleetControlColonize";
                                }
                                return true;
                            }

                            // Error: the planet is already colonized, but may contain free population capacity regardless of its ownership status
                            string[] tags = failureReasons.Split(String.Separators, StringSplitOptions.RemoveEmptyEntries);
                            // A planet counts as a population transfer target when its failure
                            // reasons are exactly one tag mentioning colonized and it has spare
                            // capacity. For example, Population 3 below MaxPopulation 5 passes,
                            // while 5 of 5 moves on to the next planet.
                            if (tags.Length == 1 && tags[0].Contains("colonized") && fleet.Orbit.Planets[i].GetPropertyValue(SimulationObjectProperties.Population) < fleet.Orbit.Planets[i].GetPropertyValue(SimulationObjectProperties.MaxPopulation))
                            {
                                outFleet = fleet;
                                outShip = ship;
                                tooltipString = "General:FleetControlColonizeOwnedPlanet";
                                return true;
                            }
                        }

                        // Only the failure reasons of the last planet examined reach this check.
                        // With no planets, failureReasons stays empty and the no-suitable-planet
                        // key is used.
                        if (failureReasons.Contains("!otherEmpireInfluence"))
                        {
                            tooltipString = "General:FleetControlColonizeInvalidInfluence";
                        }
                        else
                        {
                            tooltipString = "General:FleetControlColonizeNoSuitablePlanet";
                        }

                        return false;
                    }
                    else
                    {
                        tooltipString = "General:FleetControlColonizeNoOrbit";
                        return false;
                    }
                }
            }
        }

        tooltipString = "General:FleetControlColonizeNoColonizer";
        return false;
    }

    public void ColonizationRequest(Fleet[] selectedFleet)
    {
        Fleet fleet;
        Ship ship;
        string tooltip;
        // The validity check runs again here, so the panel opens only for a fleet with a usable
        // colonizer.
        if (this.IsColonizeValid(selectedFleet, out fleet, out ship, out tooltip))
        {
            // Fetch the valid colonizer
            this.colonizer = ship;

            // Show the interface
            this.Show(fleet);
        }
    }
    #endregion

    #region General modal panel management method overrides
    public override void StackHide()
    {
        // Hides this panel instantly, then passes the request to whichever modal panel is current
        // afterwards, so a whole stack closes in one call.
        this.Hide(true);
        if (null != _ModalPanel.CurrentModalPanel)
        {
            _ModalPanel.CurrentModalPanel.StackHide();
        }
    }
    #endregion

    #region Callback requesters

    /* executed after confirmation */
    public void OnConfirmPopulationTransfer()
    {
        // Called by name through the requester's OK callback. The guard drops the request if the
        // colonizer is gone or no longer carries the module.
        if (this.colonizer == null || !this.colonizer.ShipDesign.Modules.ContainsKey(this.colonizationModule))
        {
            return;
        }

        // Population is the module's value plus the rounded extra population on board. For
        // example, 2 plus 1.6 extra gives 2 + 2 = 4.
        int colonyPopulation = this.colonizer.ShipDesign.Modules[this.colonizationModule];
        colonyPopulation += Mathf.RoundToInt(this.colonizer.ExtraPopulationOnBoard);
        // Colonization is ordered before the ship is destroyed, because the ship is passed along
        // with the order.
        this.departmentOfTheInterior.OrderPlanetColonization(this.planetToColonize.StarSystem, this.planetToColonize, colonyPopulation, this.colonizer);
        this.departmentOfDefense.OrderDestroyShip(this.colonizer, null);
        Diagnostics.Assert(null != this.soundService);
        this.soundService.Play2DSound("GUI/Main_GUI/GUI_ColonizePlanet_01");

        this.Hide(true);
    }

    /// <summary>
    /// Runs from Update once the fade-in is complete. It shows the viewport for the current system,
    /// binds its GUI one frame later and subscribes to the child colonizers.
    /// </summary>
    protected void DoShow()
    {
        this.PlanetInfoRendererControl.Visible = true;
        this.StarSystemViewport.Show(this.currentStarSystem);
        this.StartCoroutine(this.BindGui());

        PlanetColonizer[] colonizers = this.GetComponentsInChildren<PlanetColonizer>();
        Diagnostics.Assert(colonizers != null);
        foreach (PlanetColonizer colonizer in colonizers)
        {
            // The handler is removed in DoHide; each call of DoShow keeps a single subscription per
            // colonizer, so DoHide removes it fully.
            colonizer.PlanetColonized -= this.PlanetColonizer_PlanetColonized;
            colonizer.PlanetColonized += this.PlanetColonizer_PlanetColonized;
        }

        this.alphaModifier.ResetToEnd();
    }

    protected override void DoHide()
    {
        base.DoHide();

        if (this.StarSystemViewportRendererControl)
        {
            this.StarSystemViewportRendererControl.Visible = false;
        }

        // The handler is removed from every child colonizer found, so clicks while the panel is
        // closed trigger no colonization.
        PlanetColonizer[] colonizers = this.GetComponentsInChildren<PlanetColonizer>();
        Diagnostics.Assert(colonizers != null);
        foreach (PlanetColonizer colonizer in colonizers)
        {
            colonizer.PlanetColonized -= this.PlanetColonizer_PlanetColonized;
        }
    }

    protected override void Update()
    {
        base.Update();
        // DoShow waits for an alpha animation that is started, running forward and complete, so
        // the planet content appears only after the panel has faded in.
        if (AGEcontrol != null && AGEcontrol.Visible && this.alphaModifier.IsStarted() && !this.alphaModifier.IsReverse() && this.alphaModifier.IsComplete())
        {
            this.DoShow();
        }
    }
    #endregion

    #region Private Methods manage the data
    /// <summary>
    /// Handles a click on a planet. A colonizable planet is settled at once and the panel hides
    /// with animation. A colonized planet with room and no other failure reason opens an OK/Cancel
    /// request, and any other failure is ignored.
    /// </summary>
    private void PlanetColonizer_PlanetColonized(object sender, PlanetColonizedEventArgs e)
    {
        Diagnostics.Assert(this.departmentOfTheInterior != null);
        Diagnostics.Assert(this.departmentOfDefense != null);

        if (this.colonizer == null || !this.colonizer.ShipDesign.Modules.ContainsKey(this.colonizationModule))
        {
            return;
        }

        string failureReasons;
        if (e.Planet.IsPlanetColonizable(this.empire, out failureReasons, true))
        {
            int colonyPopulation = this.colonizer.ShipDesign.Modules[this.colonizationModule];
            colonyPopulation += Mathf.RoundToInt(this.colonizer.ExtraPopulationOnBoard);
            this.departmentOfTheInterior.OrderPlanetColonization(e.Planet.StarSystem, e.Planet, colonyPopulation, this.colonizer);
            this.departmentOfDefense.OrderDestroyShip(this.colonizer, null);
            Diagnostics.Assert(null != this.soundService);
            this.soundService.Play2DSound("GUI/Main_GUI/GUI_ColonizePlanet_01");

            this.Hide(false);
        }
        else
        {
            string[] tags = failureReasons.Split(String.Separators, StringSplitOptions.RemoveEmptyEntries);

            if (tags.Length == 1 && tags[0].Contains("colonized") && e.Planet.GetPropertyValue(SimulationObjectProperties.Population) < e.Planet.GetPropertyValue(SimulationObjectProperties.MaxPopulation))
            {
                // The planet is stored because the player's answer arrives later through
                // OnConfirmPopulationTransfer.
                this.planetToColonize = e.Planet;
                RequesterPanel.Instance.RequestOKCancel("%TransferPopulationToPlanetConfirmation", this.gameObject, "OnConfirmPopulationTransfer");
            }
        }
    }

    private void Refresh()
    {
        // Example: a system with four planets fills slots 0 to 3 and hides slots 4 and 5.
        for (int i = 0; i < 6; i++)
        {
            this.planetInfoPanels[i].PanelControl.Visible = i < this.currentStarSystem.Planets.Length;
            if (i < this.currentStarSystem.Planets.Length)
            {
                this.planetInfoPanels[i].CurrentPlanet = this.currentStarSystem.Planets[i];
                this.planetInfoPanels[i].Refresh();
            }
        }
    }

    private IEnumerator BindGui()
    {
        // Waits one frame so the viewport's Show has taken effect before its GUI is bound.
        yield return null;
        this.StarSystemViewport.BindGui();
    }

    #endregion
}
