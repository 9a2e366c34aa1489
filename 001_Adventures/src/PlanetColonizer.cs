/*
 * Attached to a clickable planet object. A mouse release raises PlanetColonized with the planet,
 * and hovering forces a tooltip that depends on who owns the planet and whether it can be
 * colonized. Hover and exit leave the tooltip alone while a population drag tooltip is being
 * shown.
 */
using System;
using UnityEngine;



public class PlanetColonizedEventArgs
{
    public PlanetColonizedEventArgs(Planet planet)
    {
        this.Planet = planet;
    }

    public Planet Planet
    {
        get;
        private set;
    }

}

public class PlanetColonizer : MonoBehaviour
{
    public Planet Planet;

    public delegate void PlanetColonizedEventHandler(object sender, PlanetColonizedEventArgs e);

    public event PlanetColonizedEventHandler PlanetColonized;

    public float TooltipDepth { get; set; }

    protected virtual void Start()
    {
        Diagnostics.Assert(this.Planet != null);
    }

    protected virtual void OnMouseUp()
    {
        if (this.PlanetColonized != null)
        {
            // Fires on every mouse release over the collider, whatever the planet's state;
            // handlers decide whether colonization applies.
            this.PlanetColonized.Invoke(this, new PlanetColonizedEventArgs(this.Planet));
        }
    }

    void OnMouseEnter()
    {
        if (AGEmanager.Instance.GetCurrentForcedTooltip().StartsWith("PopulationDrag") == false)
        {
            ISessionService session = _Services.GetService<ISessionService>();
            Empire localEmpire = session.LocalPlayer.Empire as Empire;
            string message;
            // IsPlanetColonizable is only evaluated for uncolonized planets, because && stops at a
            // colonized one.
            if (false == this.Planet.IsColonized && false == this.Planet.IsPlanetColonizable(localEmpire, out message, false))
            {
                AGEmanager.Instance.ForceTooltip("General:SystemPlanetCannotColonize", this.Planet, false, TooltipDepth);
            }
            else if (false == this.Planet.IsColonized)
            {
                AGEmanager.Instance.ForceTooltip("General:SystemPlanetUninhabitedOwnShort", this.Planet, false, TooltipDepth);
            }
            else if (this.Planet.StarSystem.Empire == localEmpire)
            {
                // Population below the maximum gives the short tooltip; equal or above gives the
                // fully populated one. A planet colonized by another empire gets no tooltip.
                if (this.Planet.GetPropertyValue(SimulationObjectProperties.Population) < this.Planet.GetPropertyValue(SimulationObjectProperties.MaxPopulation))
                {
                    AGEmanager.Instance.ForceTooltip("General:SystemPlanetColonizedOwnShort", this.Planet, false, TooltipDepth);
                }
                else
                {
                    AGEmanager.Instance.ForceTooltip("General:SystemPlanetColonizedFullyPopulated", this.Planet, false, TooltipDepth);
                }
            }
        }
    }

    void OnMouseExit()
    {
        // The tooltip is not reset during a population drag, so the drag hint survives leaving the
        // planet.
        if (AGEmanager.Instance.GetCurrentForcedTooltip().StartsWith("PopulationDrag") == false)
        {
            AGEmanager.Instance.ResetTooltip();
        }
    }
}
