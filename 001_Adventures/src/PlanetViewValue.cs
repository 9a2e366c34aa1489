/*
 * Shows one planet variable as title, symbol and value labels sharing the title's tooltip; Load
 * must run before SetContent to find the three child labels by name suffix.
 */
using System;

using Cyrotor;

using UnityEngine;

public class PlanetViewValue : MonoBehaviour
{
    AGEcontrolLabel titleLabel, imageLabel, valueLabel;

    public void Load()
    {

        // Each control whose name ends in Title, Image or Value must be an AGEcontrolLabel or the
        // cast throws; with several matches, the last one found wins.
        foreach (var control in GetComponentsInChildren<AGEcontrol>())
        {
            if (control.name.EndsWith("Title"))
            {
                titleLabel = (AGEcontrolLabel)control;
            }
            else if (control.name.EndsWith("Image"))
            {
                imageLabel = (AGEcontrolLabel)control;
            }
            else if (control.name.EndsWith("Value"))
            {
                valueLabel = (AGEcontrolLabel)control;
            }
        }
    }

    public void SetContent(string variable, string symbol, float value, Planet currentPlanet)
    {
        titleLabel.Text = "%PlanetVariable" + variable + "Title";
        imageLabel.Text = symbol;
        // The image is cleared so the symbol shows as text.
        imageLabel.Image = null;
        valueLabel.Text = "#33CCFF#" + GuiHelpers.FormatGui(value, false, false);

        titleLabel.Tooltip = "PlanetVariable:" + variable;
        titleLabel.TooltipClientData = currentPlanet;
        imageLabel.DuplicateTooltip(titleLabel);
        valueLabel.DuplicateTooltip(titleLabel);

    }
}
