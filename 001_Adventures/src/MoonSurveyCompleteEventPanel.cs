/*
 * Shows the result of a moon survey: which temple, if any, was found around a planet, and the
 * effects of that planet's moon temples. The message body carries a temple key, a star system
 * index and a planet index. Refresh and ConfigureEventIcon both turn these indices into
 * currentStarSystem and currentPlanet, which FormatTitle and the focus callback then read. When
 * nothing was found, the panel shrinks to a height worked out in Load; when a temple is shown, it
 * returns to full height.
 */
using System;
using UnityEngine;

/// <summary>
/// A ModularEventPanel that recieve a Moon survey complete message and show its result
/// </summary>
public class MoonSurveyCompleteEventPanel : EventPanel
{
    #region ScreenLess UI declarations
    public AGEcontrol MoonEvent = null;
    public AGEcontrol TempleName = null;
    public AGEcontrol TempleImage = null;
    public AGEcontrol Description = null;

    public AGEcontrol EffectsTitle = null;
    public AGEcontrolScrollView EffectsScrollview = null;
    public AGEcontrol EffectsTable = null;
    public EffectMapper EffectMapper = null;
    public Transform EffectPrefab = null;

    public AGEcontrolButton TempleButton = null;

    public Texture2D TempleIcon = null;
    public Texture2D EmptyIcon = null;
    #endregion

    private string tooltipText;
    private StarSystem currentStarSystem;
    private Planet currentPlanet;

    /// <summary>
    /// Panel heights with and without the effects section, computed once in Load.
    /// </summary>
    private float maxHeight, minHeight;
    

    /// <summary>
    /// Register and initialize this panel
    /// </summary>
    public override void Load()
    {
        base.Load();

        EventTypes = new string[]
        {	// event types supported by this panel
            "Event.MoonSurveyComplete",
        };

        // For a panel 400 high with an effects table 150 high, minHeight is 400 - 150 - 24 = 226.
        maxHeight = AGEcontrol.Position.height;
        minHeight = maxHeight - EffectsTable.Position.height - 24.0f;
        // The component on this GameObject replaces whatever was assigned to the field, and Init
        // must run before Refresh generates effects.
        EffectMapper = GetComponent<EffectMapper>();
        EffectMapper.Init(EffectsTable, EffectPrefab, this.name, true);
    }

    public override void UnloadGame()
    {
        base.UnloadGame();

        currentPlanet = null;
        currentStarSystem = null;
    }

    /// <summary>
    /// Fill the panel with current active message data, overriden funtion from PlayerWindow
    /// </summary>
    public override void Refresh()
    {
        // Body fields are [0] the temple key, empty when nothing was found, [1] the star system
        // index and [2] the planet index. A body with fewer than three fields leaves the panel
        // unchanged, and non-integer indices make int.Parse throw.
        String[] values = CurrentEvent.Message.Body.Split(',');
        if (2 < values.Length)
        {
            // retrieve the moon details
            int starIndex = int.Parse(values[1]);
            currentStarSystem = _Services.GetService<IGameService>().Game.Galaxy.StarSystems[starIndex];

            int planetIndex = int.Parse(values[2]);
            currentPlanet = currentStarSystem.Planets[planetIndex];

            if (string.IsNullOrEmpty(values[0]))
            {	// no temple, we found nothing
                // FormatTitle reads currentPlanet, so the indices must be resolved before this
                // call.
                MoonEvent.Text = FormatTitle("%EventMoonSurveyEmptyTitle");

                TempleName.Text = "%PlanetMoonEmptyTitle";
                TempleImage.Image = AGEmanager.Instance.FindDynamicTexture("Gui/DynamicBitmaps/Temples/TempleNoneLarge");
                TempleButton.Tooltip = string.Empty;
                TempleImage.Tooltip = string.Empty;

                Description.Text = "%PlanetMoonEmptyDescription";

                EffectsTitle.Visible = false;
                EffectsScrollview.Visible = false;
                AGEcontrol.Position.height = minHeight;
            }
            else
            {	// we found a temple
                MoonEvent.Text = FormatTitle("%EventMoonSurveyTempleTitle");

                _GuiDatatableElement temple = _Datatables.GetDatatable<IGuiInfoDatatable>().GetValue(values[0]);
                Diagnostics.Assert(null != temple);
                TempleName.Text = temple.Title;
                TempleImage.Image = AGEmanager.Instance.FindDynamicTexture(temple.Icon.Large);
                TempleButton.Tooltip = "Temple:"+values[0];
                TempleImage.DuplicateTooltip(Description);

                Description.Text = temple.Description;

                // Clears the previous event's effects, then rebuilds them from every temple on
                // every moon of the planet.
                EffectMapper.ResetEffects();
                for (int i = 0; i < currentPlanet.Moons.Length; ++i)
                {
                    for (int j = 0; j < currentPlanet.Moons[i].Temples.Length; ++j)
                    {
                        EffectMapper.GenerateEffect(currentPlanet.Moons[i].Temples[j]);
                    }
                }

                EffectsTitle.Visible = true;
                EffectsScrollview.Visible = true;
                AGEcontrol.Position.height = maxHeight;
            }
        }
    }

    /// <summary>
    /// Configure a given event icon according to the message subject. Return false if this Event process doesn't care about the event.
    /// </summary>
    /// <param name="eventIcon"></param>
    /// <param name="eventMessage"></param>
    /// <returns>true if this event is processed by this panel</returns>
    public override bool ConfigureEventIcon(EventIcon eventIcon, Mail eventMessage)
    {
        if (base.ConfigureEventIcon(eventIcon, eventMessage))
        {
            String[] values = eventIcon.Message.Body.Split(',');
            if (2 < values.Length)
            {
                if (string.IsNullOrEmpty(values[0]))
                {
                    // The icon image depends only on whether a temple was found.
                    eventIcon.ActivateToggle.Image = AGEmanager.Instance.FindDynamicTexture(EmptyIcon.name);
                    tooltipText = "%EventMoonSurveyEmptyTitle";
                }
                else
                {
                    eventIcon.ActivateToggle.Image = AGEmanager.Instance.FindDynamicTexture(TempleIcon.name);
                    tooltipText = "%EventMoonSurveyTempleTitle";
                }

                // This overwrites currentStarSystem and currentPlanet, which Refresh and
                // OnMoonFocusCB also read; FormatTitle needs them for the tooltip.
                int starIndex = int.Parse(values[1]);
                currentStarSystem = _Services.GetService<IGameService>().Game.Galaxy.StarSystems[starIndex];

                int planetIndex = int.Parse(values[2]);
                currentPlanet = currentStarSystem.Planets[planetIndex];

                eventIcon.ConfigureTooltip(FormatTitle(tooltipText));
            }

            // Returns true whenever the base accepts the message, even if the body had too few
            // fields for a tooltip.
            return true;
        }
        return false;
    }

    /// <summary>
    /// Button activate callback called when the player activate the focus button
    /// </summary>
    /// <param name="obj"></param>
    public void OnMoonFocusCB(GameObject obj)
    {
        // Switches to the star system view for the system most recently resolved from a message.
        _Services.GetService<IViewService>().PostViewChange("StarSystemView", new object[] { currentStarSystem });
    }

    private string FormatTitle(string title)
    {
        // Builds "SystemName PlanetLabel", where the label is the localized "%PlanetNb" key for
        // the planet index; index 2 uses "%PlanetNb2". The localized title's $Planet is then
        // replaced with this text.
        string planetName = "$(PlanetName) $(PlanetIndex)";
        string location = planetName.Replace("$(PlanetName)", currentPlanet.StarSystem.LocalizedName);
        location = location.Replace("$(PlanetIndex)", global::AGEcontrol.Localiser.LocalizeString("%PlanetNb" + currentPlanet.Index));
        title = global::AGEcontrol.Localiser.LocalizeString(title);
        return title.Replace("$Planet", location);
    }
}
