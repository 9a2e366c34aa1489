/*
 * Shows one planet as a screen of summary, output, colonization, anomaly, terraformation, moon and
 * exploitation sections, and lets the local player queue the constructions those sections offer.
 * Load creates the three single build options once. LoadGame then builds the population markers
 * and output rows and caches the datatables and services. Bind attaches a planet, the local empire
 * and its star system's construction queue. Refresh, which must follow Bind because it reads
 * CurrentPlanet, fills every control and stacks the visible sections into two columns. Clicking an
 * option queues it through OnItemSelectCB, each queue change reruns Refresh, and Unbind and
 * UnloadGame release that state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using UnityEngine;

/// <summary>
/// A _Panel whose public controls, form anchors and prefabs are never assigned in this class; the
/// code here only reads them and creates child controls under the container and table controls.
/// </summary>
public class PlanetMainPanel : _Panel
{
    public PlanetMainPanel()
        : base()
    {
    }

    public AGEcontrol PlanetName;

    /// <summary>
    /// PlanetSummaryPanel's position and height also set where the left column of sections starts
    /// in Refresh's layout.
    /// </summary>
    public AGEcontrol PlanetSummaryPanel;
    public AGEcontrol PlanetType;
    public AGEcontrol PlanetSize;
    public AGEcontrol PlanetTypeImage;
    public AGEcontrol PlanetAnomalyTitle;
    public AGEcontrol PlanetAnomaly;
    public AGEcontrol PlanetResource;
    /// <summary>
    /// Parent of the 14 population markers that LoadGame creates.
    /// </summary>
    public AGEcontrol PlanetPopulationContainer;

    /// <summary>
    /// Head of the right column: its bottom edge plus margin is where the exploitation section is
    /// placed.
    /// </summary>
    public AGEcontrol PlanetOutputsPanel;
    public AGEcontrol PlanetOutputsContainer;

    public AGEcontrol PlanetColonizationPanel;
    public AGEcontrol PlanetColonizationStatus;
    public AGEcontrol PlanetColonizationOptionTitle;

    /// <summary>
    /// AnomalyReductionTitle is the section heading that RefreshElementAvailability rewrites from
    /// the anomaly, natural wonder or endless wonder key prefix.
    /// </summary>
    public AGEcontrol AnomalyReductionTitle;
    public AGEcontrol AnomalyReductionPanel;
    public AGEcontrol AnomalyReductionStatus;
    public AGEcontrol AnomalyReductionOptionTitle;

    public AGEcontrol PlanetTerraformationPanel;
    public AGEcontrol PlanetTerraformationStatus;
    /// <summary>
    /// Its rows are created on demand and reused by RefreshTerraformation; UnloadGame destroys
    /// them.
    /// </summary>
    public AGEcontrol PlanetTerraformationTable;

    public AGEcontrol PlanetMoonPanel;
    public AGEcontrol MoonStatus;
    public AGEcontrol MoonSurveyTitle;

    public AGEcontrol PlanetExploitationPanel;
    public AGEcontrol PlanetExploitationStatus;
    public AGEcontrol CurrentExploitationImage;
    public AGEcontrol CurrentExploitationTitle;
    public AGEcontrol ExploitationOptionsTitle;
    public AGEcontrol PlanetExploitationTable;

    /// <summary>
    /// Animated from the clicked option to the queue panel by OnItemSelectCB, which reads its
    /// AGEmodifierPosition and AGEmodifierAlpha components.
    /// </summary>
    public AGEcontrol MovingFrame;
    public AGEcontrol PlanetBonusTable;

    /// <summary>
    /// Refresh switches the horizontal pixel offsets of these anchors; the first five belong to the
    /// left column, OutputForm and ExploitationForm to the right.
    /// </summary>
    public AGEformAnchor SummaryForm;
    public AGEformAnchor ColonizationForm;
    public AGEformAnchor AnomalyReductionForm;
    public AGEformAnchor TerraformationForm;
    public AGEformAnchor MoonForm;
    public AGEformAnchor OutputForm;
    public AGEformAnchor ExploitationForm;

    /// <summary>
    /// The population and output prefabs are instantiated in LoadGame; the build option prefab in
    /// Load and again whenever the terraformation or exploitation table needs one more row.
    /// </summary>
    public Transform PlanetPopulationPrefab;
    public Transform PlanetViewOutputPrefab;
    public Transform PlanetBuildOptionPrefab;

    /// <summary>
    /// Supplies the construction queue that OnItemSelectCB scans and the target position of the
    /// moving frame.
    /// </summary>
    public QueuePanel QueuePanel;

    /// <summary>
    /// ColonizedPopulation colours current population and free capacity on a colonized planet;
    /// PotentialPopulation colours capacity on an uncolonized one.
    /// </summary>
    public Color ColonizedPopulation = Color.blue;
    public Color PotentialPopulation = Color.grey;

    /// <summary>
    /// Created once in Load and reused for every bound planet; the moon option shows either the
    /// survey or the charted moon's temple.
    /// </summary>
    private PlanetBuildOption planetColonisationOption;
    private PlanetBuildOption anomalyReductionOption;
    private PlanetBuildOption moonSurveyOption;

    /// <summary>
    /// Holds 14 entries after LoadGame and null after UnloadGame; Refresh indexes it from 0 to 13.
    /// </summary>
    private AGEcontrol[] planetPopulationMarkers;
    /// <summary>
    /// One row per entry of outputProperties, at the same index.
    /// </summary>
    private AGEcontrol[] planetOutputs;
    /// <summary>
    /// Property names read from the game registry and split on ';', in display order.
    /// </summary>
    private string[] outputProperties;
    private ILocalizationDatatable localizationDatatable;
    private IGuiInfoDatatable guiInfoDatatable;

    private DepartmentOfIndustry departmentOfIndustry;
    private DepartmentOfScience departmentOfScience;
    private ConstructionQueue constructionQueue;
    /// <summary>
    /// All technology definitions, scanned by FindUnlockTechnology.
    /// </summary>
    private Technology[] technologies;
    private IConstructibleElementDatatable constructibleBase;

    private ISoundService soundService;

    private readonly string addToQueueAudioEventName = "GUI/Main_GUI/GUI_AddToQueue";

    /// <summary>
    /// Gap in pixels between stacked sections and between the two columns.
    /// </summary>
    private float margin = 4f;

    /// <summary>
    /// Null while unbound; every Refresh method dereferences it.
    /// </summary>
    public Planet CurrentPlanet
    {
        get;
        private set;
    }

    public Empire PlayerEmpire
    {
        get;
        private set;
    }

    /// <summary>
    /// True only when Bind was asked for editing, the planet is colonized and the star system has a
    /// construction queue; passed along with each property read in Refresh.
    /// </summary>
    public bool CanEdit
    {
        get;
        private set;
    }

    /// <summary>
    /// Runs before LoadGame; UnloadGame does not destroy the three options made here, so they
    /// outlive a game and are shared by every planet shown.
    /// </summary>
    public override void Load()
    {
        base.Load();

        // COLONIZATION

        Transform buildOption = (Transform)Instantiate(PlanetBuildOptionPrefab);
        buildOption.parent = PlanetColonizationPanel.transform;
        buildOption.name =  ("4_PlanetColonizationOption");
        this.planetColonisationOption = buildOption.GetComponent<PlanetBuildOption>();
        buildOption = (Transform)Instantiate(PlanetBuildOptionPrefab);
        buildOption.parent = AnomalyReductionPanel.transform;
        buildOption.name = "4_AnomalyReductionOption";
        this.anomalyReductionOption = buildOption.GetComponent<PlanetBuildOption>();
        buildOption = (Transform)Instantiate(PlanetBuildOptionPrefab);
        buildOption.parent = PlanetMoonPanel.transform;
        buildOption.name = "4_PlanetMoonPanelOption";
        this.moonSurveyOption = buildOption.GetComponent<PlanetBuildOption>();
    }

    public override void LoadGame()
    {
        // The registry value is split on ';', so a value like A;B yields two output properties,
        // and each gets its own row below.
        IGameService gameService = _Services.GetService<IGameService>();
        string outputData = gameService.GameInfo.Registry.GetValue("/View/Gui/Screens/PlanetScreen/OutputProperties");
        this.outputProperties = outputData.Split(new char[] { ';' });

        // Fourteen markers are made whatever the planet; Refresh shows as many as the maximum
        // population allows, so a maximum above 14 still shows only 14.
        this.planetPopulationMarkers = new AGEcontrol[14];
        for (int index = 0; index < 14; index++)
        {
            Transform planetPopulationMarker = (Transform)Instantiate(PlanetPopulationPrefab);
            planetPopulationMarker.parent = PlanetPopulationContainer.transform;
            // The D2 format pads the index, giving Population00 to Population13.
            planetPopulationMarker.name = "Population" + index.ToString("D2");
            this.planetPopulationMarkers[index] = planetPopulationMarker.GetComponent<AGEcontrol>();
        }

        this.planetOutputs = new AGEcontrol[this.outputProperties.Length];
        for (int index = 0; index < this.outputProperties.Length; index++)
        {
            Transform planetOutput = (Transform)Instantiate(PlanetViewOutputPrefab);
            planetOutput.parent = PlanetOutputsContainer.transform;
            planetOutput.name = "Output" + index + this.outputProperties[index];
            this.planetOutputs[index] = planetOutput.GetComponent<AGEcontrol>();

            // Each output row's PlanetViewValue is loaded once here, before Refresh calls
            // SetContent on it.
            this.planetOutputs[index].GetComponent<PlanetViewValue>().Load();
        }

        // Cached for the whole game and cleared again in UnloadGame.
        this.localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
        this.guiInfoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
        this.constructibleBase = _Datatables.GetDatatable<IConstructibleElementDatatable>();
        this.soundService = _Services.GetService<ISoundService>();
        this.technologies = _Datatables.GetDatatable<ITechnologyElementDatatable>().GetValues();
    }

    /// <summary>
    /// Unbind runs first so the queue handler and tooltip references are released while the option
    /// controls still exist; then the generated children of the containers and tables are
    /// destroyed, while the three options from Load stay.
    /// </summary>
    public override void UnloadGame()
    {
        this.Unbind();
        this.PlanetOutputsContainer.DestroyAllChildren();
        this.PlanetPopulationContainer.DestroyAllChildren();
        this.PlanetBonusTable.DestroyAllChildren();
        this.PlanetExploitationTable.DestroyAllChildren();
        this.PlanetTerraformationTable.DestroyAllChildren();
        this.planetPopulationMarkers = null;
        this.planetOutputs = null;
        this.localizationDatatable = null;
        this.guiInfoDatatable = null;
        this.constructibleBase = null;
        this.soundService = null;
        this.technologies = null;
        base.UnloadGame();
    }

    /// <summary>
    /// Binding the same planet again returns at once and keeps the earlier CanEdit, even if canEdit
    /// differs. Binding another planet first unbinds the old one, which detaches the handler from
    /// the old queue. Bind fills no control, so Refresh has to be called afterwards.
    /// </summary>
    public void Bind(Planet planet, bool canEdit)
    {
        if (this.CurrentPlanet != null)
        {
            if (planet == this.CurrentPlanet)
            {
                return;
            }
            this.Unbind();
        }

        // The viewer is always the local player's empire, whoever owns the planet.
        this.PlayerEmpire = _Services.GetService<ISessionService>().LocalPlayer.Empire;

        this.departmentOfScience = PlayerEmpire.DepartmentOfScience;

        this.CurrentPlanet = planet;

        this.CanEdit = canEdit && planet.IsColonized;
        this.departmentOfScience = this.PlayerEmpire.DepartmentOfScience;
        this.departmentOfIndustry = this.PlayerEmpire.DepartmentOfIndustry;

        // Queue of the planet's star system in the local empire's industry department; the else
        // branch handles the case where none is returned.
        this.constructionQueue = this.departmentOfIndustry.GetConstructionQueueByStarSystem(CurrentPlanet.StarSystem);
        if (constructionQueue != null)
        {
            // Any change to this queue reruns Refresh, so queued, cancelled or finished items
            // update the option modes.
            constructionQueue.CollectionChanged += new CollectionChangeEventHandler(this.CurrentQueue_CollectionChanged);
        }
        else
        {
            // Editing needs a queue, so CanEdit falls back to false here even for a colonized
            // planet.
            this.CanEdit = false;
        }
    }

    /// <summary>
    /// Drops the planet, empire and departments, and clears TooltipClientData on the status and
    /// option controls that Refresh may have pointed at the planet, its star system or the empire.
    /// </summary>
    public void Unbind()
    {
        this.CurrentPlanet = null;
        this.PlayerEmpire = null;
        this.departmentOfScience = null;
        this.departmentOfIndustry = null;

        this.PlanetResource.TooltipClientData = null;
        this.CurrentExploitationImage.TooltipClientData = null;
        this.MoonStatus.TooltipClientData = null;
        this.AnomalyReductionStatus.TooltipClientData = null;
        this.PlanetColonizationStatus.TooltipClientData = null;
        this.PlanetExploitationStatus.TooltipClientData = null;
        this.PlanetTerraformationStatus.TooltipClientData = null;
        this.planetColonisationOption.AGEcontrol.TooltipClientData = null;
        this.anomalyReductionOption.AGEcontrol.TooltipClientData = null;
        this.moonSurveyOption.AGEcontrol.TooltipClientData = null;

        // The handler is removed with a new delegate of the same method, which .NET event removal
        // matches by target and method.
        if (this.constructionQueue != null)
        {
            this.constructionQueue.CollectionChanged -= new CollectionChangeEventHandler(this.CurrentQueue_CollectionChanged);
            this.constructionQueue = null;
        }
    }

    /// <summary>
    /// Callback named in SetContent for the build options; obj is the clicked button's object, and
    /// its OnActivateData is used as the element name. It replaces a conflicting queued item,
    /// queues the element for the current planet, plays a sound and flies MovingFrame to the queue
    /// panel.
    /// </summary>
    public void OnItemSelectCB(GameObject obj)
    {
        AGEcontrolButton abstractButton = obj.GetComponent<AGEcontrolButton>();
        string itemName = abstractButton.OnActivateData;

        ConstructibleElement item = this.constructibleBase.GetValue(itemName);
        AGEmanager.Instance.ResetTooltip();

        // Choosing a terraformation replaces the first queued terraformation whose context is this
        // planet; the break means only that first match is cancelled.
        var terraform = item as ConstructibleElement_PlanetImprovement_TerraFormation;
        if (terraform != null)
        {
            ConstructionQueue queue = this.QueuePanel.CurrentConstructionQueue;
            for (int i = 0; i < queue.Length; ++i)
            {
                Construction c = queue.PeekAt(i);
                if (c.ConstructibleElement != null &&
                    c.ConstructibleElement as ConstructibleElement_PlanetImprovement_TerraFormation !=
                    null && c.Context == this.CurrentPlanet)
                {
                    this.departmentOfIndustry.OrderCancelConstructionAt(this.CurrentPlanet.StarSystem, i);
                    break;
                }
            }
        }
        // The same replacement for infrastructure, so a newly chosen exploitation replaces the
        // first one already queued for this planet.
        var infra = item as ConstructibleElement_PlanetInfrastructure;
        if (infra != null)
        {
            ConstructionQueue queue = this.QueuePanel.CurrentConstructionQueue;
            for (int i = 0; i < queue.Length; ++i)
            {
                Construction c = queue.PeekAt(i);
                if (c.ConstructibleElement != null &&
                    c.ConstructibleElement as ConstructibleElement_PlanetInfrastructure !=
                    null && c.Context == this.CurrentPlanet)
                {
                    this.departmentOfIndustry.OrderCancelConstructionAt(this.CurrentPlanet.StarSystem, i);
                    break;
                }
            }
        }

        // Queued into the planet's star system with the planet as context, which is what the
        // cancel loops above match on.
        this.departmentOfIndustry.OrderQueueConstruction(item, this.CurrentPlanet.StarSystem, this.CurrentPlanet, null);

        this.soundService.Play2DSound(this.addToQueueAudioEventName);

        // The frame starts on the clicked button and ends centred on the queue panel.
        this.MovingFrame.Visible = true;
        AGEmodifierPosition start = this.MovingFrame.GetComponent<AGEmodifierPosition>();
        Rect position = new Rect();
        ((AGEcontrol)abstractButton).ComputeGlobalPosition(out position);
        start.StartX = position.x;
        start.StartY = position.y;
        this.QueuePanel.AGEcontrol.ComputeGlobalPosition(out position);
        // Centres the frame on the queue panel: with the panel at x 100 and 200 wide and the frame
        // 40 wide, EndX is 100 + 100 - 20 = 180.
        start.EndX = position.x + 0.5f * position.width - 0.5f * this.MovingFrame.Position.width;
        start.EndY = position.y + 0.5f * position.height - 0.5f * this.MovingFrame.Position.height;
        start.Reset();
        start.StartAnimation();
        AGEmodifierAlpha alpha = this.MovingFrame.GetComponent<AGEmodifierAlpha>();
        alpha.Reset();
        alpha.StartAnimation();
    }

    /// <summary>
    /// Rebuilds every control from CurrentPlanet, so it needs a prior Bind. The section methods run
    /// before the layout because they set each section's Visible flag, which the layout reads.
    /// </summary>
    public void Refresh()
    {
        // For a system named Sol and planet index 2, this becomes Sol followed by the localized
        // value of %PlanetNb2.
        string nameFormat = "$(PlanetName) $(PlanetIndex)";

        string name = nameFormat.Replace(
            "$(PlanetName)", this.CurrentPlanet.StarSystem.LocalizedName);

        name = name.Replace(
            "$(PlanetIndex)", (string)this.localizationDatatable.GetValue("%PlanetNb" + this.CurrentPlanet.Index));

        ISessionService sessionService = _Services.GetService<ISessionService>();
        Diagnostics.Assert(sessionService != null);

        this.PlanetName.Text = name;
        // The quality only changes the name when its GUI entry has a title and the system is
        // owned. Owned by the local player with the locust ability and not depleted:
        // %PlanetSpecialFormat with $Planet, $Quality, $Min and $Max filled. Depleted, whoever
        // owns it: the same format with only $Planet and $Quality. Otherwise the plain name stays.
        string planetQualityName = (string)this.CurrentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetQuality");
        if (!string.IsNullOrEmpty(planetQualityName))
        {
            // Read from the owning empire, not the viewer; the check below also requires that
            // owner to be the local player.
            bool HasLocustAbility = this.CurrentPlanet.StarSystem.Empire != null
                                    && this.CurrentPlanet.StarSystem.Empire.DepartmentOfTheInterior.HasLocustAbility();
            _GuiDatatableElement planetQualityGuiInfo = this.guiInfoDatatable.GetValue(planetQualityName);
            if (!string.IsNullOrEmpty(planetQualityGuiInfo.Title))
            {
                this.PlanetName.Text = name;
                if (this.CurrentPlanet.StarSystem.Empire != null)
                {

                    if (planetQualityName != "PlanetQualityDepleted")
                    {
                        if ((this.CurrentPlanet.StarSystem.Empire == sessionService.LocalPlayer.Empire) && HasLocustAbility)
                        {
                            // Both this value and the next step are rounded to whole numbers for
                            // $Min and $Max, so 12.6 points shows as 13.
                            float currentPlanetQualityPropertyValue =
                                this.CurrentPlanet.SimulationObject.GetPropertyBaseValue(
                                    "LocustPoints",
                                    0f);
                            // Upper bound of the current step, taken from the owner's interior
                            // department for the current points.
                            float planetQualityMax =
                                this.CurrentPlanet.StarSystem.Empire.DepartmentOfTheInterior.GetLocustNextStepValue(
                                    currentPlanetQualityPropertyValue);
                            this.PlanetName.Text =
                                (string)this.localizationDatatable.GetValue("%PlanetSpecialFormat");

                            this.PlanetName.Text =
                                this.PlanetName.Text.Replace("$Planet", name);

                            this.PlanetName.Text =
                                this.PlanetName.Text.Replace(
                                    "$Quality",
                                    (string)this.localizationDatatable.GetValue(planetQualityGuiInfo.Title));

                            this.PlanetName.Text =
                                this.PlanetName.Text.Replace(
                                    "$Min",
                                    Mathf.RoundToInt(currentPlanetQualityPropertyValue).ToString());

                            this.PlanetName.Text =
                                this.PlanetName.Text.Replace(
                                    "$Max",
                                    Mathf.RoundToInt(planetQualityMax).ToString());
                            }
                    }
                    else
                    {
                        // A depleted planet gets the special format without $Min and $Max being
                        // replaced.
                        this.PlanetName.Text =
                            (string)this.localizationDatatable.GetValue("%PlanetSpecialFormat");

                        this.PlanetName.Text =
                            this.PlanetName.Text.Replace("$Planet", name);

                        this.PlanetName.Text =
                            this.PlanetName.Text.Replace(
                                "$Quality",
                                (string)this.localizationDatatable.GetValue(planetQualityGuiInfo.Title));
                    }
                }
            }
        }
        else
        {
            this.PlanetName.Text = name;
        }

        string planetTypeName = (string)this.CurrentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetType");
        _GuiDatatableElement planetTypeInfo = this.guiInfoDatatable.GetValue(planetTypeName);
        // Type title comes from the GUI entry of the PlanetType descriptor, upper-cased; its
        // tooltip key, PlanetType: plus the descriptor name, is also used on the image.
        this.PlanetType.Text = (string)this.localizationDatatable.GetValue(planetTypeInfo.Title);
        this.PlanetType.Text = this.PlanetType.Text.ToUpper();
        this.PlanetType.Tooltip = "PlanetType:" + planetTypeName;

        string planetSizeName = (string)this.CurrentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetSize");
        // Size text uses the key % + descriptor + Title, so a descriptor X gives %XTitle.
        this.PlanetSize.Text = (string)this.localizationDatatable.GetValue("%" + planetSizeName + "Title");
        this.PlanetSize.Text = this.PlanetSize.Text.ToUpper();
        this.PlanetSize.Tooltip = "PlanetSize:" + planetSizeName;

        // Uses the wide icon of the planet type's GUI entry.
        this.PlanetTypeImage.Image = AGEmanager.Instance.FindDynamicTexture(planetTypeInfo.Icon.Wide, false);
        this.PlanetTypeImage.Tooltip = "PlanetType:" + planetTypeName;

        // The heading starts with the anomaly wording; the natural and endless wonder branches
        // overwrite it, and the none case keeps it.
        this.PlanetAnomalyTitle.Text = AGEcontrol.Localiser.LocalizeString("%PlanetAnomalyTitle");
        this.PlanetAnomalyTitle.Tooltip = "General:PlanetAnomaly";

        // Checked in order anomaly, natural wonder, endless wonder; the first non-empty descriptor
        // names the feature, so a planet with more than one shows only the first.
        string thing = (string)this.CurrentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetAnomaly");
        if (!string.IsNullOrEmpty(thing))
        {
            this.PlanetAnomaly.Text = (string)this.localizationDatatable.GetValue("%" + thing + "Title");
            this.PlanetAnomaly.Text = this.PlanetAnomaly.Text.ToUpper();
            this.PlanetAnomaly.Tooltip = "PlanetAnomaly:" + thing;
        }
        else
        {
            thing = (string)this.CurrentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetNaturalWonder");
            if (!string.IsNullOrEmpty(thing))
            {
                this.PlanetAnomalyTitle.Text = AGEcontrol.Localiser.LocalizeString("%PlanetNaturalWonderTitle");
                this.PlanetAnomalyTitle.Tooltip = "General:PlanetNaturalWonder";
                this.PlanetAnomaly.Text = (string)this.localizationDatatable.GetValue("%" + thing + "Title");
                this.PlanetAnomaly.Text = this.PlanetAnomaly.Text.ToUpper();
                this.PlanetAnomaly.Tooltip = "PlanetNaturalWonder:" + thing;
            }
            else
            {
                thing = (string)this.CurrentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetEndlessWonder");
                if (!string.IsNullOrEmpty(thing))
                {
                    this.PlanetAnomalyTitle.Text = AGEcontrol.Localiser.LocalizeString("%PlanetEndlessWonderTitle");
                    this.PlanetAnomalyTitle.Tooltip = "General:PlanetEndlessWonder";
                    this.PlanetAnomaly.Text = (string)this.localizationDatatable.GetValue("%" + thing + "Title");
                    this.PlanetAnomaly.Text = this.PlanetAnomaly.Text.ToUpper();
                    this.PlanetAnomaly.Tooltip = "PlanetEndlessWonder:" + thing;
                }
                else
                {
                    this.PlanetAnomaly.Text = (string)this.localizationDatatable.GetValue("%PlanetAnomalyNoneTitle");
                    this.PlanetAnomaly.Tooltip = "General:PlanetAnomalyNone";
                }
            }
        }

        // The resource is shown only when the local empire can see it, and at half alpha when seen
        // but not available. Text is its symbol, upper-cased title and deposit size in brackets.
        if (this.CurrentPlanet.Resource != null && this.CurrentPlanet.Resource.IsVisible(sessionService.LocalPlayer.Empire))
        {
            this.PlanetResource.Text =
                AGEmanager.Instance.FetchSymbol((string)this.CurrentPlanet.Resource.Name) + " " +
                localizationDatatable.GetValue(this.CurrentPlanet.Resource._GuiDatatableElement.Title)
                    .ToString()
                    .ToUpper() + "(" +
                GuiHelpers.FormatGui(this.CurrentPlanet.GetPropertyValue("DepositSize"), false, false) + ")";
            this.PlanetResource.LocalAlpha = this.CurrentPlanet.Resource.IsAvailable(sessionService.LocalPlayer.Empire)
                ? 1f
                : 0.5f;
            this.PlanetResource.Tooltip = "Resource:" + (string)this.CurrentPlanet.Resource.Name;
            this.PlanetResource.TooltipClientData = this.CurrentPlanet;
        }
        else
        {
            this.PlanetResource.Text = (string)this.localizationDatatable.GetValue("%PlanetResourceNoneTitle");
            this.PlanetResource.Tooltip = string.Empty;
        }

        // Markers compare integer indices with float values: a maximum of 5.5 and population 3
        // show markers 0 to 5, with 0 to 2 as population and 3 to 5 as capacity.
        float planetMaxPopulation = this.CurrentPlanet.GetPropertyValue(SimulationObjectProperties.MaxPopulation, this.CanEdit);
        float planetPopulation = this.CurrentPlanet.GetPropertyValue(SimulationObjectProperties.Population, this.CanEdit);

        for (int index = 0; index < 14; index++)
        {
            if (index < planetMaxPopulation)
            {
                planetPopulationMarkers[index].Visible = true;
                if (index < planetPopulation)
                {
                    planetPopulationMarkers[index].LocalColor = this.ColonizedPopulation;
                    planetPopulationMarkers[index].Text = AGEmanager.Instance.FetchSymbol((string)SimulationObjectProperties.Population);
                    planetPopulationMarkers[index].Tooltip = "PlanetVariable:PopulationUnit";
                    planetPopulationMarkers[index].TooltipClientData = this.CurrentPlanet;
                }
                else if (this.CurrentPlanet.IsColonized)
                {
                    // Free slots on a colonized planet use the colonized colour but the capacity
                    // symbol and tooltip.
                    planetPopulationMarkers[index].LocalColor = this.ColonizedPopulation;
                    planetPopulationMarkers[index].Text = AGEmanager.Instance.FetchSymbol((string)SimulationObjectProperties.MaxPopulation);
                    planetPopulationMarkers[index].Tooltip = "PlanetVariable:PopulationCapacity";
                    planetPopulationMarkers[index].TooltipClientData = this.CurrentPlanet;
                }
                else
                {
                    // An uncolonized planet's capacity is drawn in the potential colour.
                    planetPopulationMarkers[index].LocalColor = this.PotentialPopulation;
                    planetPopulationMarkers[index].Text = AGEmanager.Instance.FetchSymbol((string)SimulationObjectProperties.MaxPopulation);
                    planetPopulationMarkers[index].Tooltip = "PlanetVariable:PopulationCapacityPotential";
                    planetPopulationMarkers[index].TooltipClientData = this.CurrentPlanet;
                }
            }
            else
            {
                planetPopulationMarkers[index].Visible = false;
            }
        }

        // Rows follow outputProperties order; each gets the property name, its symbol, its value
        // for this planet and the planet for tooltips.
        for (int outputIndex = 0; outputIndex < this.outputProperties.Length; outputIndex++)
        {
            this.planetOutputs[outputIndex].GetComponent<PlanetViewValue>().SetContent(
                this.outputProperties[outputIndex], AGEmanager.Instance.FetchSymbol(this.outputProperties[outputIndex]),
                this.CurrentPlanet.GetPropertyValue(this.outputProperties[outputIndex], this.CanEdit), this.CurrentPlanet);
        }

        // Each section method sets its own panel's Visible flag, which the layout below depends
        // on.
        this.RefreshColonization();
        this.RefreshAnomalyReduction();
        this.RefreshTerraformation();
        this.RefreshMoon();
        this.RefreshExploitation();

        // Columns stack downward from the summary (left) and outputs (right) panels. With the
        // summary at y 0, height 100 and margin 4, the first visible left section goes at 104; if
        // it is 50 high, the next goes at 158.
        float leftColumnBottom = this.PlanetSummaryPanel.Position.y + this.PlanetSummaryPanel.Position.height + this.margin;
        float rightColumnBottom = this.PlanetOutputsPanel.Position.y + this.PlanetOutputsPanel.Position.height + this.margin;

        if (this.PlanetColonizationPanel.Visible)
        {
            this.PlanetColonizationPanel.Position.y = leftColumnBottom;
            leftColumnBottom += this.PlanetColonizationPanel.Position.height + this.margin;
        }
        if (this.AnomalyReductionPanel.Visible)
        {
            this.AnomalyReductionPanel.Position.y = leftColumnBottom;
            leftColumnBottom += this.AnomalyReductionPanel.Position.height + this.margin;
        }
        if (this.PlanetTerraformationPanel.Visible)
        {
            this.PlanetTerraformationPanel.Position.y = leftColumnBottom;
            leftColumnBottom += this.PlanetTerraformationPanel.Position.height + this.margin;
        }
        if (this.PlanetMoonPanel.Visible)
        {
            this.PlanetMoonPanel.Position.y = leftColumnBottom;
            leftColumnBottom += this.PlanetMoonPanel.Position.height + this.margin;
        }

        if (this.PlanetExploitationPanel.Visible)
        {
            this.PlanetExploitationPanel.Position.y = rightColumnBottom;
            rightColumnBottom += this.PlanetExploitationPanel.Position.height + this.margin;
        }

        // The taller column's anchors get an offset of minus margin on their inner side while the
        // other column's get 0; on a tie the right column takes the margin.
        if (leftColumnBottom > rightColumnBottom)
        {
            this.SummaryForm.PixelOffsetRight = -this.margin;
            this.ColonizationForm.PixelOffsetRight = -this.margin;
            this.AnomalyReductionForm.PixelOffsetRight = -this.margin;
            this.TerraformationForm.PixelOffsetRight = -this.margin;
            this.MoonForm.PixelOffsetRight = -this.margin;
            this.OutputForm.PixelOffsetLeft = 0f;
            this.ExploitationForm.PixelOffsetLeft = 0f;
        }
        else
        {
            this.SummaryForm.PixelOffsetRight = 0f;
            this.ColonizationForm.PixelOffsetRight = 0f;
            this.AnomalyReductionForm.PixelOffsetRight = 0f;
            this.TerraformationForm.PixelOffsetRight = 0f;
            this.MoonForm.PixelOffsetRight = 0f;
            this.OutputForm.PixelOffsetLeft = -this.margin;
            this.ExploitationForm.PixelOffsetLeft = -this.margin;
        }
    }

    /// <summary>
    /// The first Colonize element in the PlanetColonization category that
    /// RefreshElementAvailability reports available fills the single colonization option and ends
    /// the search.
    /// </summary>
    private void RefreshColonization()
    {
        if (this.CurrentPlanet.StarSystem.Empire != this.PlayerEmpire) // can't do anything if planet isn't ours
        {
            this.PlanetColonizationPanel.Visible = false;
            return;
        }

        if (this.CurrentPlanet.IsColonized) // can't do anything if planet is colonized
        {
            this.PlanetColonizationPanel.Visible = false;
            return;
        }

        this.PlanetColonizationPanel.Visible = true;

        foreach (ConstructibleElement element in this.PlayerEmpire.DepartmentOfIndustry.GetConstructibleElementsByCategory("PlanetColonization"))
        {
            if (element as ConstructibleElement_PlanetColonization_Colonize != null)
            {
                if (this.RefreshElementAvailability(element, "%PlanetColonization", this.planetColonisationOption, this.PlanetColonizationStatus, this.PlanetColonizationOptionTitle))
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The planet's feature picks the key prefix handed to RefreshElementAvailability: an anomaly
    /// gives %AnomalyReduction, a natural wonder %NaturalWonderRestoration, an endless wonder
    /// %EndlessWonderRestoration. That prefix becomes status keys such as
    /// %AnomalyReductionAvailableTitle and, with Title appended, the heading key.
    /// </summary>
    private void RefreshAnomalyReduction()
    {
        if ((this.CurrentPlanet.StarSystem.Empire != this.PlayerEmpire) || (this.CurrentPlanet.IsColonized == false)) // can't do anything if planet isn't ours
        {
            this.AnomalyReductionPanel.Visible = false;
            return;
        }

        string elementTypeText = string.Empty;
        string planetAnomalyName = (string)this.CurrentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetAnomaly");
        if (string.IsNullOrEmpty(planetAnomalyName))
        {
            planetAnomalyName = (string)this.CurrentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetNaturalWonder");
            if (string.IsNullOrEmpty(planetAnomalyName))
            {
                planetAnomalyName = (string)this.CurrentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetEndlessWonder");
                if (!string.IsNullOrEmpty(planetAnomalyName))
                {
                     elementTypeText = "%EndlessWonderRestoration";
                }
            }
            else
            {
                elementTypeText = "%NaturalWonderRestoration";
            }

        }
        else
        {
            elementTypeText = "%AnomalyReduction";
        }

        if (string.IsNullOrEmpty(planetAnomalyName) == true) // we need an anomaly to be in place for possible restoration
        {
            this.AnomalyReductionPanel.Visible = false;
        }
        else
        {
            bool planetAnomalyReducted = false;
            if (planetAnomalyReducted == false)
            {
                ConstructibleElement[] elements = this.PlayerEmpire.DepartmentOfIndustry.GetConstructibleElementsByCategory("PlanetImprovement");

                this.AnomalyReductionPanel.Visible = false; // by default there's nofix. search will conditionally turn this on.
                // The first available AnomalyReduction element in PlanetImprovement fills the
                // option; AnomalyReductionTitle is passed so the heading matches the planet's
                // feature.
                for (int index = 0; index < elements.Length; index++)
                {
                    ConstructibleElement element = elements[index];
                    if ((element as ConstructibleElement_PlanetImprovement_AnomalyReduction) != null)
                    {
                        if (this.RefreshElementAvailability(element, elementTypeText, this.anomalyReductionOption, this.AnomalyReductionStatus, this.AnomalyReductionOptionTitle, this.AnomalyReductionTitle))
                        {
                            this.AnomalyReductionPanel.Visible = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                this.AnomalyReductionStatus.Text = "%" + "AnomalyReductionAppliedTitle";
                this.AnomalyReductionStatus.Tooltip = string.Empty;
                this.AnomalyReductionOptionTitle.Visible = false;
                this.anomalyReductionOption.AGEcontrol.Visible = false;
            }
        }
    }

    /// <summary>
    /// Lists each available terraformation in PlanetImprovement as a row of
    /// PlanetTerraformationTable. Existing rows are hidden first and reused in order, and a new row
    /// is created only when the table runs out, so rows are not destroyed between refreshes.
    /// </summary>
    private void RefreshTerraformation()
    {
        if ((this.CurrentPlanet.StarSystem.Empire != this.PlayerEmpire) || (this.CurrentPlanet.IsColonized == false)) // can't do anything if planet isn't ours
        {
            this.PlanetTerraformationPanel.Visible = false;
            return;
        }

        ConstructibleElement[] elements = this.PlayerEmpire.DepartmentOfIndustry.GetConstructibleElementsByCategory("PlanetImprovement");

        for (int index = 0; index < this.PlanetTerraformationTable.GetChildrenControls().Count; ++index)
        {
            this.PlanetTerraformationTable.GetChildrenControls()[index].Visible = false;
        }

        int vindex = 0;

        bool terraformationPanelVisible = false;

        for (int index = 0; index < elements.Length; index++)
        {
            ConstructibleElement element = elements[index];
            if ((element as ConstructibleElement_PlanetImprovement_TerraFormation) != null)
            {

                string reason = string.Empty;
                BitField switches;
                switches = new BitField();
                bool available = false;
                bool inProgress = false;
                element.CheckPrerequisites(this.PlayerEmpire, this.CurrentPlanet.SimulationObject, ref reason, ref switches);
                // Only switch values 0, 2 and 8 count as available; 0 later gives the AVAILABLE
                // mode, 2 or 8 the DISABLED one, and any other value leaves the element out.
                available = switches.Bits == 0u || switches.Bits == 2u || switches.Bits == 8u;
                inProgress = this.constructionQueue.Contains(element, this.CurrentPlanet.SimulationObject);

                if (available)
                {
                    PlanetBuildOption option;
                    if (vindex >= this.PlanetTerraformationTable.GetChildrenControls().Count)
                    {
                        // A new row needs Init on its AGEcontrol before use; rows are named
                        // PlanetTerraformationOption00, 01 and so on.
                        Transform prefab = (Transform)Instantiate(this.PlanetBuildOptionPrefab);
                        prefab.parent = this.PlanetTerraformationTable.transform;
                        prefab.name = "PlanetTerraformationOption" + vindex.ToString("D2");
                        prefab.GetComponent<AGEcontrol>().Init();
                        option = prefab.GetComponent<PlanetBuildOption>();
                    }
                    else
                    {
                        option = this.PlanetTerraformationTable.GetChildrenControls()[vindex].GetComponent<PlanetBuildOption>();
                    }

                    option.AGEcontrol.Visible = true;
                    // vindex is incremented before SetContent, so the first row gets 1; it also
                    // counts rows that are later hidden for a missing technology.
                    vindex++;
                    option.SetContent((string)element.Name, element._GuiDatatableElement, vindex, "OnItemSelectCB",base.gameObject);
                    option.AGEcontrol.Tooltip = "Constructible:" + (string)element.Name;
                    // Tooltip data is the star system, not the planet.
                    option.AGEcontrol.TooltipClientData = this.CurrentPlanet.StarSystem;
                    if (inProgress)
                    {
                        option.SetMode(PlanetBuildOptionMode.IN_PROGRESS);
                    }
                    else
                    {
                        // A locked element's row is hidden and does not make the panel visible; an
                        // unlocked one does, whether available or disabled.
                        DepartmentOfScience departmentScience = PlayerEmpire.DepartmentOfScience;
                        if (element.CheckUnlocked(departmentScience))

                        {
                            if (switches.Bits == 0u)
                            {
                                // if available and can be done (lvl 0)
                                option.SetMode(PlanetBuildOptionMode.AVAILABLE);
                                terraformationPanelVisible = true;
                                // Terraformation rows keep the Available marker hidden even in
                                // AVAILABLE mode.
                                option.Available.Visible = false;
                            }
                            else
                            {
                                option.SetMode(PlanetBuildOptionMode.DISABLED);
                                terraformationPanelVisible = true;
                            }
                        }
                        else
                        {
                            option.AGEcontrol.Visible = false;
                        }
                    }
                }
            }
        }

        this.PlanetTerraformationPanel.Visible = terraformationPanelVisible;
    }

    private void RefreshMoon()
    {
        // A null or an empty Moons array both mean no moon.
        bool hasMoon = (this.CurrentPlanet.Moons != null) && (0 < this.CurrentPlanet.Moons.Length);

        // Only the first moon is shown. Unlike the other sections, a charted moon is shown whoever
        // owns the system; an unexplored one, which offers the survey, only in the player's own.
        if ((hasMoon == false) || (this.CurrentPlanet.IsColonized == false) || (this.CurrentPlanet.Moons[0].Explored == false && this.CurrentPlanet.StarSystem.Empire != this.PlayerEmpire))
        {
            this.PlanetMoonPanel.Visible = false;
            return;
        }
        Moon moon = this.CurrentPlanet.Moons[0];
        this.PlanetMoonPanel.Visible = true;
        // Unexplored: an available survey element fills the option, as colonization does. Charted:
        // the option becomes a STATIC display of the moon's first temple, or of an empty-moon
        // image when it has none.
        if (moon.Explored == false)
        {
            foreach (ConstructibleElement element in this.PlayerEmpire.DepartmentOfIndustry.GetConstructibleElementsByCategory("PlanetColonization"))
            {
                if (element as ConstructibleElement_PlanetColonization_MoonSurvey != null)
                {
                    if (this.RefreshElementAvailability(element, "%PlanetMoonSurvey", this.moonSurveyOption, this.MoonStatus, this.MoonSurveyTitle))
                    {
                        break;
                    }
                }
            }
        }
        else
        {
            // Null or empty Temples both count as an empty moon.
            bool emptyMoon = (moon.Temples == null) || (0 >= moon.Temples.Length);
            if (emptyMoon == true)
            {
                this.MoonStatus.Text = "%PlanetMoonChartedTitle";
                this.MoonSurveyTitle.Visible = true;
                this.MoonSurveyTitle.Text = "%PlanetMoonEmptyTitle";
                this.moonSurveyOption.AGEcontrol.Visible = true;
                ((AGEcontrol) this.moonSurveyOption.OptionButton).Image = AGEmanager.Instance.FindDynamicTexture("Gui/DynamicBitmaps/Temples/TempleNoneSmall", false);
                this.moonSurveyOption.SetMode(PlanetBuildOptionMode.STATIC);
                this.moonSurveyOption.AGEcontrol.Tooltip = "General:PlanetMoonEmpty";
                this.MoonSurveyTitle.DuplicateTooltip(this.moonSurveyOption.AGEcontrol);
            }
            else
            {
                // Only the first temple is shown.
                string guiname = (string)moon.Temples[0].Name;
                _GuiDatatableElement guiInfo = this.guiInfoDatatable.GetValue(guiname);
                Diagnostics.Assert(guiInfo != null);
                this.MoonStatus.Text = "%PlanetMoonChartedTitle";
                this.MoonSurveyTitle.Visible = true;
                this.MoonSurveyTitle.Text = guiInfo.Title;
                this.moonSurveyOption.AGEcontrol.Visible = true;
                this.moonSurveyOption.SetContent(guiname, guiInfo, -1, string.Empty,null);
                this.moonSurveyOption.SetMode(PlanetBuildOptionMode.STATIC);
                this.moonSurveyOption.AGEcontrol.Tooltip = "Temple:" + guiname;
                this.moonSurveyOption.AGEcontrol.TooltipClientData = this.CurrentPlanet.StarSystem;
                this.MoonSurveyTitle.DuplicateTooltip(this.moonSurveyOption.AGEcontrol);
            }
        }
    }

    /// <summary>
    /// Shows the current infrastructure, then one row per available infrastructure from the
    /// department's dictionary in its enumeration order, reusing rows as the terraformation table
    /// does.
    /// </summary>
    private void RefreshExploitation()
    {
        if ((this.CurrentPlanet.StarSystem.Empire != this.PlayerEmpire) || (this.CurrentPlanet.IsColonized == false)) // can't do anything if planet isn't ours
        {
            this.PlanetExploitationPanel.Visible = false;
            return;
        }
        this.PlanetExploitationPanel.Visible = true;
        string currentTypeName = (string)this.CurrentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetInfrastructure");
        // No PlanetInfrastructure descriptor means nothing is built; the current image and title
        // hide, which later lets AVAILABLE rows show their Available marker.
        if (string.IsNullOrEmpty(currentTypeName))
        {
            this.CurrentExploitationImage.Visible = false;
            this.CurrentExploitationTitle.Visible = false;
            this.PlanetExploitationStatus.Text = "%PlanetExploitationNoneTitle";
            this.PlanetExploitationStatus.Tooltip = "General:PlanetExploitationNone";
        }
        else
        {
            this.CurrentExploitationImage.Visible = true;
            this.CurrentExploitationTitle.Visible = true;
            this.PlanetExploitationStatus.Text = "%PlanetExploitationCurrentTitle";
            this.PlanetExploitationStatus.Tooltip = "General:PlanetExploitationCurrent";
            // The descriptor name is used as the constructible's key, and its GUI entry gives the
            // title and small icon.
            ConstructibleElement element = this.constructibleBase.GetValue(currentTypeName);
            this.CurrentExploitationTitle.Text = (string)this.localizationDatatable.GetValue(element._GuiDatatableElement.Title);
            this.CurrentExploitationTitle.Text = this.CurrentExploitationTitle.Text.ToUpper();
            this.CurrentExploitationImage.Image = AGEmanager.Instance.FindDynamicTexture(element._GuiDatatableElement.Icon.Small, false);
            this.CurrentExploitationImage.Tooltip = "Constructible:" + (string)element.Name;
            this.CurrentExploitationImage.TooltipClientData = this.CurrentPlanet.StarSystem;
            this.CurrentExploitationTitle.DuplicateTooltip(this.CurrentExploitationImage);
        }

        for (int index = 0; index < this.PlanetExploitationTable.GetChildrenControls().Count; ++index)
        {
            this.PlanetExploitationTable.GetChildrenControls()[index].Visible = false;
        }

        int vindex = 0;
        bool inProgress = false;
        Dictionary<string, ConstructibleElement_PlanetInfrastructure> items = this.PlayerEmpire.DepartmentOfIndustry.AvailablePlanetInfrastructures;
        foreach (KeyValuePair<string, ConstructibleElement_PlanetInfrastructure> item in items)
        {
            ConstructibleElement_PlanetInfrastructure element = item.Value;
            string reason = string.Empty;
            BitField switches;
            switches = new BitField();
            bool available = false;
            bool producting = false;
            element.CheckPrerequisites(this.PlayerEmpire, this.CurrentPlanet.SimulationObject, ref reason, ref switches);
            // Same availability rule as terraformation: switch values 0, 2 and 8.
            available = switches.Bits == 0u || switches.Bits == 2u || switches.Bits == 8u;
            producting = this.constructionQueue.Contains(element, this.CurrentPlanet.SimulationObject);
            if (available)
            {
                PlanetBuildOption option;
                if (vindex >= this.PlanetExploitationTable.GetChildrenControls().Count)
                {
                    Transform prefab = (Transform)Instantiate(this.PlanetBuildOptionPrefab);
                    prefab.parent = this.PlanetExploitationTable.transform;
                    prefab.name = "PlanetExploitationOption" + vindex.ToString("D2");
                    prefab.GetComponent<AGEcontrol>().Init();
                    option = prefab.GetComponent<PlanetBuildOption>();
                }
                else
                {
                    option = this.PlanetExploitationTable.GetChildrenControls()[vindex].GetComponent<PlanetBuildOption>();
                }
                option.AGEcontrol.Visible = true;
                vindex++;
                option.SetContent((string)element.Name, element._GuiDatatableElement, vindex, "OnItemSelectCB",base.gameObject);
                option.AGEcontrol.Tooltip = "Constructible:" + (string)element.Name;
                option.AGEcontrol.TooltipClientData = this.CurrentPlanet.StarSystem;

                if (producting)
                { 
                    option.SetMode(PlanetBuildOptionMode.IN_PROGRESS);
                    inProgress = true;
                }
                else
                {
                    if (switches.Bits == 0u)
                    {
                        option.SetMode(PlanetBuildOptionMode.AVAILABLE);
                        // The Available marker shows only while no infrastructure is built on the
                        // planet.
                        option.Available.Visible = !this.CurrentExploitationImage.Visible;
                    }
                    else
                    {
                        option.SetMode(PlanetBuildOptionMode.DISABLED);
                    }
                }
            }
        }

        // Once any infrastructure is queued for this planet, the Available marker is hidden on
        // every visible row, including rows filled before the queued one was met.
        if (inProgress)
        {
            for (int index = 0; index < this.PlanetExploitationTable.GetChildrenControls().Count; ++index)
            {
                if (this.PlanetExploitationTable.GetChildrenControls()[index].Visible)
                {
                    this.PlanetExploitationTable.GetChildrenControls()[index].GetComponent<PlanetBuildOption>().Available.Visible = false;
                }
            }
        }

        // The options heading shows when at least one row was filled in this pass.
        this.ExploitationOptionsTitle.Visible = vindex > 0;
    }

    /// <summary>
    /// Fills one single build option with its status and title controls, and returns true when the
    /// element counts as available (switch value 0, 2 or 8) whatever its lock or queue state;
    /// callers stop searching on true. On false no control is changed. elementType is a key prefix
    /// starting with %, such as %PlanetColonization, from which keys like
    /// %PlanetColonizationAvailableTitle are built.
    /// </summary>
    private bool RefreshElementAvailability(ConstructibleElement element, string elementType, PlanetBuildOption buildOption, AGEcontrol status, AGEcontrol title, AGEcontrol panelTitle = null)
    {
        bool theResult = false;
        string reason = string.Empty;
        BitField switches;
        switches = new BitField();
        bool available = false;
        bool inProgress = false;
        element.CheckPrerequisites(this.PlayerEmpire, this.CurrentPlanet.SimulationObject, ref reason, ref switches);
        available = switches.Bits == 0u || switches.Bits == 2u || switches.Bits == 8u;
        inProgress = this.constructionQueue.Contains(element, this.CurrentPlanet.SimulationObject);

        if (available)
        {
            theResult = true;
            buildOption.SetContent((string)element.Name, element._GuiDatatableElement, -1, "OnItemSelectCB",base.gameObject);
            buildOption.AGEcontrol.Tooltip = "Constructible:" + (string)element.Name;
            buildOption.AGEcontrol.TooltipClientData = this.CurrentPlanet.StarSystem;
            title.Text = element._GuiDatatableElement.Title;
            title.Visible = true;
            title.DuplicateTooltip(buildOption.AGEcontrol);
            status.Tooltip = string.Empty;
            if (panelTitle != null)
            {
                panelTitle.Text = AGEcontrol.Localiser.LocalizeString(elementType + "Title");
                // Substring(1, ...) drops the leading %, so %AnomalyReduction gives
                // General:AnomalyReduction; elementType must be non-empty.
                panelTitle.Tooltip = "General:" + elementType.Substring(1, elementType.Length - 1);
            }

            if (inProgress)
            {
                // Queued for this planet: IN_PROGRESS takes precedence over the lock and
                // requirement checks.
                status.Text = elementType + "InProgressTitle";
                buildOption.SetMode(PlanetBuildOptionMode.IN_PROGRESS);
                title.Visible = true;
            }
            else
            {
                DepartmentOfScience departmentScience = this.PlayerEmpire.DepartmentOfScience;
                Diagnostics.LogWarning("##### " + (string) element.Name + ".CheckUnlocked(<DoS>) = " + element.CheckUnlocked(departmentScience));
                if (element.CheckUnlocked(departmentScience))

                {
                    // Unlocked with switch value 0 is AVAILABLE; 2 or 8 is DISABLED with a
                    // MissingReq status and a tooltip like General:PlanetMoonSurveyMissingReq.
                    if (switches.Bits == 0u)
                    {
                        // if available and can be done (lvl 0)
                        buildOption.SetMode(PlanetBuildOptionMode.AVAILABLE);
                        status.Text = elementType + "AvailableTitle";
                    }
                    else
                    {
                        buildOption.SetMode(PlanetBuildOptionMode.DISABLED);
                        status.Text = elementType + "MissingReqTitle";
                        status.Tooltip = "General:" + elementType.Substring(1, elementType.Length - 1) + "MissingReq";
                        title.Visible = true;
                    }
                }
                else
                {
                    // Locked by technology: option and title hide, and the status shows the
                    // MissingTechTitle text, with $Tech replaced when an unlocking technology is
                    // found.
                    buildOption.AGEcontrol.Visible = false;
                    title.Visible = false;
                    // LocalizeString writes straight into status.Text through the out argument.
                    AGEcontrol.Localiser.LocalizeString(elementType + "MissingTechTitle", out status.Text);
                    Technology tech = this.FindUnlockTechnology(element);
                    // FindUnlockTechnology returns null when no visible, valid technology lists
                    // this element; the technology is then left out of the status.
                    if (tech != null)
                    {
                        status.Text = status.Text.Replace("$Tech", AGEcontrol.Localiser.LocalizeString(tech._GuiDatatableElement.Title));
                        status.Tooltip = "Technology:" + (string)tech.Name;
                    }
                    // Tooltip data is the player's empire whether or not a technology was found.
                    status.TooltipClientData = this.PlayerEmpire;
                }
            }
        }
        return theResult;
    }

    /// <summary>
    /// Scans each technology that is not hidden and not Invalid for the science department set in
    /// Bind, matching the element by name among its unlockables. The break leaves only the inner
    /// loop, so when several technologies list the element, the last one in the array is returned.
    /// </summary>
    private Technology FindUnlockTechnology(ConstructibleElement element)
    {
        Technology theResult = null;
        for (int index = 0; index < this.technologies.Length; index++)
        {
            if (technologies[index].Hidden == false && this.departmentOfScience.GetTechnologyState(technologies[index]) != Technology.State.Invalid)
            {
                for (int subIndex = 0; subIndex < technologies[index].Unlockables.Length; subIndex++)
                {
                    if (element.Name == technologies[index].Unlockables[subIndex].Name)
                    {
                        theResult = technologies[index];
                        break;
                    }
                }
            }
        }
        return theResult;
    }

    /// <summary>
    /// Subscribed in Bind and removed in Unbind; every queue change rebuilds the whole panel
    /// through Refresh.
    /// </summary>
    private void CurrentQueue_CollectionChanged(object sender, CollectionChangeEventArgs args)
    {
        this.Refresh();
    }

    private void CurrentStarSystem_PropertiesRefreshed(object sender)
    {
        this.Refresh();
    }
}
