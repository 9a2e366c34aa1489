/*
 * Shows the tooltip for dragging population onto a planet, with title and description keys built
 * from the tooltip class. When the client data is a planet, the title's $Population gets the
 * content string plus the population symbol, and $Planet gets a localized planet name. The title
 * and description are then stacked and the background is sized to fit.
 */
using UnityEngine;

public class PopulationDragTooltip: SimpleTooltip
{
    public AGEcontrol Title;

	protected Planet currentPlanet ;

    protected IGuiInfoDatatable guiInfoDatatable ;

    public override void InitTooltip(float fadeDuration)
    {
        base.InitTooltip(fadeDuration);

        guiInfoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
    }

    public override void RegisterClasses()
    {
        SupportedClasses.Add("PopulationDrag");
    }

    public override void SetTooltipContent(string tooltipClass, string content, object clientData)
    {
        ApplyTextToControl(Title, "%" + tooltipClass + "Title");
        ApplyTextToControl(DescriptionLabel, "%" + tooltipClass + "Description");

        if (clientData != null && tooltipClass == "PopulationDrag")
        {
            currentPlanet = clientData as Planet;
            Title.Text = Title.Text.Replace("$Population",
                    content +
                    AGEmanager.Instance.FetchSymbol("Population"));
            var localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
            var planetNameFormat = (string) localizationDatatable.GetValue("%PlanetNameFormat");
            // The %PlanetNameFormat pattern takes the system's localized name for $Name and the
            // localized %PlanetNb<index> entry for $Index, so index 2 reads %PlanetNb2.
            var localizedPlanetName = planetNameFormat.Replace("$Name", currentPlanet.StarSystem.LocalizedName);
            localizedPlanetName = localizedPlanetName.Replace("$Index",
                (string)localizationDatatable.GetValue("%PlanetNb" + currentPlanet.Index));
            Title.Text = Title.Text.Replace("$Planet", localizedPlanetName);
        }

        float currentY = Margin;
        PlaceAndShowControl(Title, ref currentY);
        PlaceAndShowControl(DescriptionLabel, ref currentY);

        Background.Position.height = currentY;
        AGEcontrol.Position = Background.Position;
    }

    public override void Hide()
    {
        base.Hide();

        // The planet reference is dropped after the base hide.
        currentPlanet = null ;
    }
}
