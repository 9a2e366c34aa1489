/*
 * Builds the contents and layout of a single hover tooltip for many kinds of game element,
 * including planet features, resources, traits, technologies, constructibles, ship parts, ships,
 * heroes, diplomacy items and tax bonuses. After InitTooltip has set up the data tables, buffers
 * and the construction-effects mapper, each SetTooltipContent call clears the per-call text fields
 * and picks a branch by tooltip class. That branch fills the title, icon, description, unlocks,
 * cost and warnings strings and feeds effects to the mappers. Some branches do this through
 * DisplayResourceRequirements, DisplayShipStats, DisplayEvacuationShipStats or
 * PrintTechnologyTooltip, and these share the same text fields and the line scratch string. A
 * common tail then localizes and sizes the title, stacks each visible section from top to bottom
 * and sets the background height to the total.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;


/// <summary>
/// Tooltip for the class names added in RegisterClasses. The content string is usually a data table
/// key, and clientData gives the context (empire, star system, planet, ship, hero or attitude) that
/// the figures are computed against.
/// </summary>
public class GameElementTooltip : GameVariableTooltip
{
	/// <summary>
	/// Caps how many improvement slot controls DisplayEvacuationShipStats creates under
	/// OnboardImprovementsTable. It also sets the point at which the last slot turns into a "+N"
	/// overflow counter.
	/// </summary>
	private const int MaxEvacuationImprovements = 16;


	#region variables

	/// <summary>
	/// Controls for the header, image and text sections. SetTooltipContent sets their text,
	/// visibility and vertical position on every call.
	/// </summary>
	public AGEcontrol CategoryName;
	public AGEcontrol TitleGroup;
	public AGEcontrol ElementNameSmall;
	public AGEcontrol ElementNameLarge;
	public AGEcontrol ElementImage;
	public AGEcontrol UnlocksTitle;
	public AGEcontrol UnlocksText;
	public AGEcontrol ShipInfoArea;
	public AGEcontrol EvacuationShipArea;
	public AGEcontrol CostText;
	public AGEcontrol WarningTexts;
	public AGEcontrol Tip;

	/// <summary>
	/// Ship statistic controls inside ShipInfoArea and EvacuationShipArea. They are filled only by
	/// DisplayShipStats and DisplayEvacuationShipStats, and those areas stay hidden for the other
	/// tooltip classes.
	/// </summary>
	public AGEcontrol LaserValue;
	public AGEcontrol KineticValue;
	public AGEcontrol MissileValue;
	public AGEcontrol LaserTitle;
	public AGEcontrol KineticTitle;
	public AGEcontrol MissileTitle;
	public AGEcontrol ShieldValue;
	public AGEcontrol DeflectionValue;
	public AGEcontrol FlakValue;
	public AGEcontrol ArmorValue;
	public AGEcontrol CommandValue;
	public AGEcontrol SpeedValue;
	public AGEcontrol HPValue;
	public AGEcontrol LevelTitle;
	public AGEcontrol LevelValue;
	public AGEcontrol OnboardPopulationValue;
	public AGEcontrol OnboardImprovementsNumber;
	public AGEcontrol OnboardImprovementsArea;
	public AGEcontrol OnboardImprovementsTable;
	/// <summary>
	/// Template cloned once for each extra improvement slot that DisplayEvacuationShipStats needs.
	/// The clones stay under OnboardImprovementsTable and are reused on later calls.
	/// </summary>
	public Transform OnboardImprovementPrefab;
	public AGEcontrol TroopsValue;
	public AGEcontrol FightersValue;
	public AGEcontrol BombersValue;
	public AGEcontrol InvasionValue;
	public AGEcontrol ConstructionEffectsTitle;
	public AGEcontrol ConstructionEffectsTable;

	/// <summary>
	/// Second effect list, used for construction descriptors. It is created in InitTooltip only
	/// when ConstructionEffectsTable is assigned, so every use is guarded by the same null check.
	/// </summary>
	private EffectMapper constructionEffectMapper = null;
	/// <summary>
	/// Per-call text built by the branches of SetTooltipContent and its helpers, then written to
	/// the controls at the end. Most of these are reset to empty at the start of each call.
	/// DisplayResourceRequirements also writes failures and overwrites warnings.
	/// </summary>
	private string categoryTitle = null;
	private string elementTitle = null;
	private _GuiDatatableElement._Icon icon = null;
	private string unlocks = null;
	private string cost = null;
	private string warnings = null;
	private string description = null;
	private string tip = null;
	private string failures = null;

	/// <summary>
	/// Set only by the LuxuryExploit branch, which reads the unlockables of the technology named in
	/// the content.
	/// </summary>
	private Technology currentTechnology = null;
	/// <summary>
	/// Looked up in the DiplomaticTerm branch to read the waiting-period coefficient from the game
	/// registry.
	/// </summary>
	private IGameService gameService = null;

	private IDatatable<SimulationObjectDescriptor> simulationObjectDescriptorDatatable = null;
	/// <summary>
	/// Maps a ship module category to the sum of the MilitaryPower of all modules in that category.
	/// DisplayShipStats clears it and refills it on each call, and PrintShipVariable reads from it.
	/// </summary>
	private Dictionary<string, float> shipStatsMap = null;
	/// <summary>
	/// Reusable buffer of Resource entries, cleared before each use by the LuxuryExploit branch and
	/// DisplayResourceRequirements so that no allocation is needed per call.
	/// </summary>
	private List<Resource> resourcesList = null;

	#endregion


	#region methods

	/// <summary>
	/// One-time setup: runs the base initialization, then caches the descriptor table and allocates
	/// the buffers that SetTooltipContent and the helpers clear and reuse.
	/// </summary>
	public override void InitTooltip(float fadeDuration)
	{
		// Set before the base initialization. The same value is passed to the construction
		// mapper's Init below, so the construction list uses the same column setting.
		forceOneColumn = false;

		base.InitTooltip(fadeDuration);

		this.simulationObjectDescriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>(); // hack
		this.shipStatsMap = new Dictionary<string, float>();
		this.resourcesList = new List<Resource>();

		if (ConstructionEffectsTable != null)
		{
			// Index 1 selects the second EffectMapper component on this GameObject. With fewer
			// than two attached, this array access throws and initialization stops.
			this.constructionEffectMapper = gameObject.GetComponents<EffectMapper>()[1];
			this.constructionEffectMapper.Init(this.ConstructionEffectsTable, this.EffectPrefab, this.gameObject.name, this.forceOneColumn);
		}
	}

	/// <summary>
	/// Each name added here is a tooltip class this tooltip accepts. SetTooltipContent compares the
	/// same literal strings, so a name must match its branch exactly. A registered class with no
	/// branch still reaches the shared layout code, using the values that were just reset.
	/// </summary>
	public override void RegisterClasses()
	{
		this.SupportedClasses.Add("PlanetAnomaly");
		this.SupportedClasses.Add("PlanetNaturalWonder");
		this.SupportedClasses.Add("PlanetEndlessWonder");
		this.SupportedClasses.Add("PlanetType");
		this.SupportedClasses.Add("PlanetSize");
		this.SupportedClasses.Add("Temple");
		this.SupportedClasses.Add("Resource");
		this.SupportedClasses.Add("LuxuryExploit");
		this.SupportedClasses.Add("AnomalyReductionOptions");
		this.SupportedClasses.Add("StrategicReveal");
		this.SupportedClasses.Add("Trait");
		this.SupportedClasses.Add("Technology");
		this.SupportedClasses.Add("Constructible");
		this.SupportedClasses.Add("ShipHull");
		this.SupportedClasses.Add("ShipModule");
		this.SupportedClasses.Add("ShipDesign");
		this.SupportedClasses.Add("EvacuationShipDesign");
		this.SupportedClasses.Add("Ship");
		this.SupportedClasses.Add("EvacuationShip");
		this.SupportedClasses.Add("DestroyedEvacuationShip");
		this.SupportedClasses.Add("DestroyedShip");
		this.SupportedClasses.Add("HeroAbility");
		this.SupportedClasses.Add("HeroClass");
		this.SupportedClasses.Add("HeroAttribute");
		this.SupportedClasses.Add("Troop");
		this.SupportedClasses.Add("DiplomaticOption");
		this.SupportedClasses.Add("DiplomaticTerm");
		this.SupportedClasses.Add("EmpireImprovement");
		this.SupportedClasses.Add("ScienceVictory");
		this.SupportedClasses.Add("ScienceVictoryUnlock");
		this.SupportedClasses.Add("Temporary");
		this.SupportedClasses.Add("DiplomacyAttitude");
		this.SupportedClasses.Add("TaxBonus");
		this.SupportedClasses.Add("TaxBonusHarmony");
		this.SupportedClasses.Add("SpecialModule");
	}

	/// <summary>
	/// Fills the tooltip for one element in three stages. First it resets the state, then a
	/// class-specific branch sets the text fields and effects, and finally a shared tail resolves
	/// the icon, sizes the title, applies the texts and stacks the visible sections vertically to
	/// get the background height.
	/// </summary>
	public override void SetTooltipContent(string tooltipClass, string content, object clientData)
	{
		try
		{
			// The same instance is reused from one hover to the next, so the text fields, the
			// context objects and both effect lists are cleared here. Without this, values from
			// the previous element would leak into branches that do not overwrite them.
			this.failures = string.Empty;
			EffectsTitle.Text = "%ElementEffects";
			this.categoryTitle = string.Empty;
			this.description = string.Empty;
			this.tip = string.Empty;
			this.icon = null;
			this.line = string.Empty;
			this.unlocks = string.Empty;
			this.cost = string.Empty;
			this.warnings = string.Empty;
			this.effectMapper.ResetEffects();
			this.currentEmpire = null;
			this.currentStarSystem = null;
			this.currentPlanet = null;
			this.currentShip = null;
			this.currentHero = null;
			ShipInfoArea.Visible = false;
			EvacuationShipArea.Visible = false;
			UnlocksTitle.Text = "%ElementUnlocks";

			// Both mappers start at priority 0. The Resource branch raises this between groups of
			// effects so that each later group gets a higher priority value.
			effectMapper.SortingPriority = 0.0f;

			if (ConstructionEffectsTable != null)
			{
				constructionEffectMapper.ResetEffects();
				constructionEffectMapper.SortingPriority = 0.0f;
			}

			if (tooltipClass == "PlanetAnomaly")
			{
				// Localization keys follow a naming convention built from the content key. For
				// example, content "Foo" gives "%FooTitle" and "%FooDescription", and the effects
				// come from the descriptor stored under "Foo".
				this.categoryTitle = "%PlanetAnomalyCategoryTitle";
				this.elementTitle = "%" + content + "Title";
				this.icon = null;
				this.description = "%" + content + "Description";
				this.tip = string.Empty;
				this.effectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(content));
			}
			else if (tooltipClass == "PlanetNaturalWonder")
			{
				this.categoryTitle = "%PlanetNaturalWonderCategoryTitle";
				this.elementTitle = "%" + content + "Title";
				this.icon = null;
				this.description = "%" + content + "Description";
				this.tip = string.Empty;
				this.effectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(content));
			}
			else if (tooltipClass == "PlanetEndlessWonder")
			{
				this.categoryTitle = "%PlanetEndlessWonderCategoryTitle";
				this.elementTitle = "%" + content + "Title";
				this.icon = null;
				this.description = "%" + content + "Description";
				this.tip = string.Empty;
				this.effectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(content));
			}
			else if (tooltipClass == "PlanetType")
			{
				// Planet types take both title and icon from the GUI info table, looking the entry
				// up once for each. Planet sizes below take only the title and show no image.
				this.categoryTitle = "%PlanetTypeCategoryTitle";
				this.elementTitle = _Datatables.GetDatatable<IGuiInfoDatatable>().GetValue(content).Title;
				this.icon = _Datatables.GetDatatable<IGuiInfoDatatable>().GetValue(content).Icon;
				this.description = "%" + content + "Description";
				this.tip = string.Empty;
				this.effectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(content));
			}
			else if (tooltipClass == "PlanetSize")
			{
				this.categoryTitle = "%PlanetSizeCategoryTitle";
				this.elementTitle = _Datatables.GetDatatable<IGuiInfoDatatable>().GetValue(content).Title;
				this.icon = null;
				this.description = "%" + content + "Description";
				this.tip = string.Empty;
				this.effectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(content));
			}
			else if (tooltipClass == "Temple")
			{
				this.categoryTitle = "%TempleCategoryTitle";
				this.elementTitle = "%" + content + "Title";
				this.icon = null;
				this.description = "%" + content + "Description";
				this.tip = string.Empty;
				this.effectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(content));
			}
			else if (tooltipClass == "EmpireImprovement")
			{
				// Title, icon and description all come from the GUI info entry for the content
				// key, and the effects come from the descriptor with the same key.
				this.categoryTitle = "%EmpireImprovementCategoryTitle";
				IGuiInfoDatatable guiInfoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
				_GuiDatatableElement element = guiInfoDatatable.GetValue(content);
				this.elementTitle = element.Title;
				this.icon = element.Icon;
				this.description = element.Description;
				this.tip = string.Empty;
				this.effectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(content));
			}
			else if (tooltipClass == "ScienceVictory")
			{
				// The title, description and icon use fixed ScienceVictory keys whatever the
				// content is. Only the effect descriptor is chosen by content.
				this.categoryTitle = "%ScienceVictoryCategoryTitle";
				this.elementTitle = "%ScienceVictoryTitle";
				this.icon = _Datatables.GetDatatable<IGuiInfoDatatable>().GetValue("ScienceVictory").Icon;
				this.description = "%ScienceVictoryDescription";
				this.tip = string.Empty;
				this.effectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(content));
			}
			else if (tooltipClass == "ScienceVictoryUnlock")
			{
				this.categoryTitle = "%ScienceVictoryUnlockCategoryTitle";
				this.elementTitle = "%" + content + "Title";
				this.icon = _Datatables.GetDatatable<IGuiInfoDatatable>().GetValue(content).Icon;
				this.description = "%" + content + "Description";
				this.tip = string.Empty;
				this.effectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(content));
			}
			else if (tooltipClass == "LuxuryExploit")
			{
				// the content contains the name of the luxury exploit technology
				string[] split = content.Split(',');
				// Content is a comma-separated pair. Item 0 is the GUI info key for the tooltip's
				// own texts, and item 1 is the technology whose unlockables are scanned. With no
				// comma, split[1] is out of range and the call throws.
				_GuiDatatableElement luxuryUnlockElement = _Datatables.GetDatatable<IGuiInfoDatatable>().GetValue(split[0]);
				IDatatable<Resource> resourcesDatatable = _Datatables.GetDatatable<IDatatable<Resource>>();

				// extract the planetmods unlocked by the technology
				ITechnologyElementDatatable technologies = _Datatables.GetDatatable<ITechnologyElementDatatable>();
				this.currentTechnology = technologies.GetValue(split[1]);
				this.categoryTitle = "%LuxuryUnlockCategoryTitle";
				this.elementTitle = luxuryUnlockElement.Title;
				this.icon = luxuryUnlockElement.Icon;
				this.description = luxuryUnlockElement.Description;

				// display the name/icons of each unlocked luxury
				this.resourcesList.Clear();
				for (int i = 0; i < this.currentTechnology.Unlockables.Length; i++)
				{
					Technology.Unlockable unlockable = this.currentTechnology.Unlockables[i];

					string null_name_is_ok = unlockable.Name;
					if (null_name_is_ok.StartsWith("PlanetLuxury"))
					{
						this.resourcesList.Add(resourcesDatatable.GetValue(unlockable.Name));
					}
				}
				if (this.resourcesList.Count > 0)
				{
					// The list is built as symbol plus localized title for each luxury, with two
					// spaces between entries. If nothing matched, unlocks stays empty and the
					// unlocks section is hidden later.
					this.unlocks = AGEmanager.Instance.FetchSymbol(this.resourcesList[0].Name) + AGEcontrol.Localiser.LocalizeString(this.resourcesList[0]._GuiDatatableElement.Title);
					for (int i = 1; i < this.resourcesList.Count; i++)
					{
						this.unlocks += "  " + AGEmanager.Instance.FetchSymbol(this.resourcesList[i].Name) + AGEcontrol.Localiser.LocalizeString(this.resourcesList[i]._GuiDatatableElement.Title);
					}
				}
			}
			else if (tooltipClass == "StrategicReveal")
			{
				_GuiDatatableElement element = _Datatables.GetDatatable<IGuiInfoDatatable>().GetValue(content);
				this.categoryTitle = "%StrategicRevealCategoryTitle";
				this.elementTitle = element.Title;
				this.icon = element.Icon;
				this.description = element.Description;

				// The unlocks section is relabelled here, and its text is the element's own title
				// rather than a list of items.
				UnlocksTitle.Text = "%ResourceRevealTitle";
				this.unlocks = element.Title;
			}
			else if (tooltipClass == "AnomalyReductionOptions")
			{
				// Content is a GUI info key followed by any number of constructible names. For
				// "Key,A,B", the unlocks text becomes the localized title of A, a newline, then
				// that of B. No newline follows the last entry.
				string[] split = content.Split(',');
				_GuiDatatableElement element = _Datatables.GetDatatable<IGuiInfoDatatable>().GetValue(split[0]);
				IDatatable<ConstructibleElement> constructibleReductionDatatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();
				this.categoryTitle = "%AnomalyReductionOptionsCategoryTitle";
				this.elementTitle = element.Title;
				this.icon = element.Icon;
				this.description = element.Description;

				this.resourcesList.Clear();
				for (int i = 1; i < split.Length; i++)
				{
					ConstructibleElement removeOption = constructibleReductionDatatable.GetValue(split[i]);
					this.unlocks += AGEcontrol.Localiser.LocalizeString(removeOption._GuiDatatableElement.Title);
					if (i != split.Length - 1)
					{
						this.unlocks += "\n";
					}
				}
			}
			else if (tooltipClass == "Resource")
			{
				IDatatable<Resource> resourceDatatable = _Datatables.GetDatatable<IDatatable<Resource>>();
				// The resource is looked up by name. Its Type field ("StrategicResource" or
				// "LuxuryResource") chooses the category key and the abundance or monopoly texts
				// further down.
				Resource resource = resourceDatatable.GetValue(content);

				// We always fill the variables because if we don't all effects
				// were displayed even if it did not apply.

				this.currentEmpire = clientData as Empire;
				this.currentStarSystem = clientData as StarSystem;
				this.currentPlanet = clientData as Planet;

				// Distinguish the tooltip empire where the choices have to be
				// made by the tooltip client from the player empire.
				ISessionService sessionService = _Services.GetService<ISessionService>();
				// When clientData is not an Empire, the local player's empire is used instead. The
				// status warnings and the threshold figures below therefore always have an empire
				// to work from when a local empire exists.
				if (this.currentEmpire == null)
				{
					this.currentEmpire = sessionService.LocalPlayer.Empire;
				}

				this.categoryTitle = "%" + resource.Type + "CategoryTitle";
				this.elementTitle = resource._GuiDatatableElement.Title;

				if (this.currentEmpire != null)
				{
					string suffix = string.Empty;
					// Showing another empire's view switches to the localization keys ending in
					// "Other". For example, "%TooltipResourceAccess" becomes
					// "%TooltipResourceAccessOther".
					if (this.currentEmpire != sessionService.LocalPlayer.Empire)
					{
						suffix = "Other";
					}

					// The warning is picked in this order. An empire holding units of the resource
					// gets Access, or Abundance or Monopoly when WasMonopolized is set (depending
					// on type). An empire holding none but able to obtain it gets NoAccess.
					// Otherwise the warning names a technology that unlocks it.
					if (this.currentEmpire.DepartmentOfCommerce.CurrentResources.ContainsKey(resource) &&
						this.currentEmpire.DepartmentOfCommerce.CurrentResources[resource].ResourceSize > 0)
					{
						DepartmentOfCommerce.ResourceInfo info = this.currentEmpire.DepartmentOfCommerce.CurrentResources[resource];
						if (info.WasMonopolized)
						{
							if (resource.Type == "StrategicResource")
							{
								this.warnings = "%TooltipResourceAbundance" + suffix;
							}
							if (resource.Type == "LuxuryResource")
							{
								this.warnings = "%TooltipResourceMonopoly" + suffix;
							}
						}
						else
						{
							this.warnings = "%TooltipResourceAccess" + suffix;
						}
					}
					else
					{
						if (resource.IsAvailable(this.currentEmpire))
						{
							this.warnings = "%TooltipResourceNoAccess" + suffix;
						}
						else
						{
							// If the resource is unavailable, then find the
							// reason and display a precondition upon this resource.
							IDatatable<Technology> technologyDatatable = _Datatables.GetDatatable<ITechnologyElementDatatable>();
							Technology[] technologies = technologyDatatable.GetValues();
							int count = 0;
							// Scans every technology's unlockables for the resource name. On the
							// first match it fills the requirement text and forces both loop
							// counters to their bounds to exit. If no technology lists the
							// resource, warnings stays empty.
							for (int i = 0; i < technologies.Length; i++)
							{
								count = technologies[i].Unlockables.Length;
								for (int j = 0; j < count; j++)
								{
									if (technologies[i].Unlockables[j].Name == resource.Name)
									{
										AGEcontrol.Localiser.LocalizeString("%RequirementFormat", out this.warnings);
										this.warnings = this.warnings.Replace("$Req", AGEcontrol.Localiser.LocalizeString(technologies[i]._GuiDatatableElement.Title));
										j = count;
										i = technologies.Length;
									}
								}
							}
						}
					}
				}

				this.icon = resource._GuiDatatableElement.Icon;
				this.description = resource._GuiDatatableElement.Description;
				this.tip = string.Empty;

				// A planet in context makes the per-planet descriptors evaluate against that
				// planet. They are shown as consumption when the planet is uncolonized or its
				// system belongs to an empire other than the local player's.
				bool consumption = false;
				SimulationObject target = null;
				if (this.currentPlanet != null)
				{
					target = this.currentPlanet.SimulationObject;
					consumption = !this.currentPlanet.IsColonized || sessionService.LocalPlayer.Empire != this.currentPlanet.StarSystem.Empire;
				}
				for (int i = 0; i < resource.Descriptors.Length; i++)
				{
					this.effectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(resource.Descriptors[i]), target, false, true, consumption, false);
				}
				// Raising the priority after each group keeps the planet, bonus, threshold and
				// monopoly effects in separate priority bands.
				this.effectMapper.SortingPriority += 1;

				// The bonus descriptor is evaluated against the empire only in the non-consumption
				// case. Otherwise it is generated with no target object.
				if (this.currentEmpire != null && !consumption)
				{
					target = this.currentEmpire.SimulationObject;
				}
				else
				{
					target = null;
				}
				this.effectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(resource.BonusDescriptor), target, false, true, consumption, false);
				this.effectMapper.SortingPriority += 1;

				if (resource.Type == "StrategicResource")
				{
					// The threshold line reads currentEmpire directly, so this step needs an
					// empire to exist. The monopoly threshold is taken for the matching resource
					// kind and written into the "$Units" placeholder.
					this.effectMapper.GenerateEffect(AGEcontrol.Localiser.LocalizeString("%ResourceAbundanceEffectsTitle").Replace("$Units", this.currentEmpire.DepartmentOfCommerce.GetMonopolyThreshold(Resource.StrategicResource).ToString()));
				}
				if (resource.Type == "LuxuryResource")
				{
					this.effectMapper.GenerateEffect(AGEcontrol.Localiser.LocalizeString("%ResourceMonopolyEffectsTitle").Replace("$Units", this.currentEmpire.DepartmentOfCommerce.GetMonopolyThreshold(Resource.Luxury).ToString()));
				}
				this.effectMapper.SortingPriority += 1;

				// Strategic resources show a fixed localized line whose key is built from the
				// resource name. Luxuries show their monopoly descriptor, with the same target and
				// consumption flag as the bonus effects.
				if (resource.Type == "StrategicResource")
				{
					this.effectMapper.GenerateEffect("%ResourceAbundance" + resource.Name + "TooltipEffect");
				}
				else if (resource.Type == "LuxuryResource")
				{
					this.effectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(resource.MonopolyDescriptor), target, false, true, consumption, false);
				}
			}
			else if (tooltipClass == "Trait")
			{
				IDatatable<Trait> traitDatatable = _Datatables.GetDatatable<IDatatable<Trait>>();
				// Content may carry prerequisite results after a semicolon, as in
				// "TraitName;A,!B". Only the part before the semicolon is the trait key, and the
				// rest becomes the failures list handled further down.
				if (content.IndexOf(';') >= 0)
				{
					string[] split = content.Split(';');
					content = split[0];
					failures = split[1];
				}

				Trait trait = traitDatatable.GetValue(content);
				this.categoryTitle = "%" + tooltipClass + "CategoryTitle";

				// Debug Horror: if a race can choose a startegic resource we add
				// a description of the resource.
				string techname = string.Empty;
				bool item_found = false;
				// When any command is "UnlockTechnologies" with at least one argument, the first
				// argument of the last such command is taken. The tooltip then shows that
				// technology's texts and cost through PrintTechnologyTooltip instead of the
				// trait's own texts and effects.
				if (trait.Commands != null)
				{
					for (int i = 0; i < trait.Commands.Length; i++)
					{
						if (trait.Commands[i].Name == "UnlockTechnologies")
						{
							if (trait.Commands[i].Arguments.Length >= 1)
							{
								techname = trait.Commands[i].Arguments[0];
								item_found = true;
							}
						}
					}
				}

				if (item_found)
				{
					ITechnologyElementDatatable technologyDatatable = _Datatables.GetDatatable<ITechnologyElementDatatable>();
					Technology strategicResource =  technologyDatatable.GetValue(techname);
					// The empire argument is null, so PrintTechnologyTooltip adds no
					// research-state or prerequisite warnings, only title, icon, description,
					// unlocks and cost.
					this.PrintTechnologyTooltip(strategicResource, null);
				}
				else
				{
					this.elementTitle = trait._GuiDatatableElement.Title;
					this.icon = null;
					this.description = trait._GuiDatatableElement.Description;
					this.tip = string.Empty;
					for (int i = 0; i < trait.Descriptors.Length; i++)
					{
						this.effectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(trait.Descriptors[i]));
					}
				}

				// Each comma-separated failure becomes one warning line, with lines joined by
				// newlines. An entry starting with "!" names a trait that blocks this one. Other
				// entries are required traits. When the trait needs only one of its prerequisites,
				// every entry after the first uses the alternative requirement format.
				if (!string.IsNullOrEmpty(this.failures))
				{
					string[] pf = this.failures.Split(new char[] { ',' });
					for (int i = 0; i < pf.Length; i++)
					{
						if (pf[i][0] == '!')
						{
							_GuiDatatableElement user = traitDatatable.GetValue(pf[i].Substring(1, pf[i].Length - 1))._GuiDatatableElement;
							AGEcontrol.Localiser.LocalizeString("%BlockedByFormat", out this.line);
							this.line = this.line.Replace("$Req", AGEcontrol.Localiser.LocalizeString(user.Title));
						}
						else
						{
							_GuiDatatableElement user = traitDatatable.GetValue(pf[i])._GuiDatatableElement;
							if (i > 0 && trait.ValidWithAtLeastOnePrerequisite)
							{
								AGEcontrol.Localiser.LocalizeString("%OtherRequirementFormat", out this.line);
							}
							else
							{
								AGEcontrol.Localiser.LocalizeString("%RequirementFormat", out this.line);
							}
							this.line = this.line.Replace("$Req", AGEcontrol.Localiser.LocalizeString(user.Title));
						}

						if (!string.IsNullOrEmpty(this.warnings))
						{
							this.warnings += "\n";
						}

						this.warnings += this.line;
					}
				}
			}
			else if (tooltipClass == "Technology")
			{
				ITechnologyElementDatatable technologyDatatable = _Datatables.GetDatatable<ITechnologyElementDatatable>();
				Technology technology = technologyDatatable.GetValue(content);
				currentEmpire = clientData as Empire;

				// Category
				AGEcontrol.Localiser.LocalizeString("%" + tooltipClass + "CategoryTitle", out this.categoryTitle);
				// Faction-specific technologies get the localized faction name of the client
				// empire put in front of the category. Without an Empire in clientData the plain
				// category is kept.
				if (technology.FactionRelated && this.currentEmpire != null)
				{
					this.categoryTitle = AGEcontrol.Localiser.LocalizeString(this.currentEmpire.Player.Faction.LocalizedName) + " " + this.categoryTitle;
				}

				this.PrintTechnologyTooltip(technology, currentEmpire);
			}
			else if (tooltipClass == "Constructible"||
					tooltipClass == "ShipDesign" ||
					tooltipClass == "EvacuationShipDesign")
			{
				// What is the client?
				if (clientData is Planet)
				{
					currentPlanet = clientData as Planet;
					currentStarSystem = currentPlanet.StarSystem;
					currentEmpire = currentStarSystem.Empire;
				}
				else if (clientData is StarSystem)
				{
					currentStarSystem = clientData as StarSystem;
					currentEmpire = currentStarSystem.Empire;
				}
				else if (clientData is Empire)
				{
					currentEmpire = clientData as Empire;
				}

				// We have a fixed content for the constructible.
				ConstructibleElement element = null;
				if (tooltipClass == "Constructible")
				{
					IDatatable<ConstructibleElement> constructibleElementDatatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();
					element = constructibleElementDatatable.GetValue(content);
				}
				else
				{
					// Ship designs are looked up by serial in the empire's defense department.
					// This branch therefore needs clientData that leads to an empire, or the
					// lookup fails before the null check.
					element = currentEmpire.DepartmentOfDefense.GetShipDesignBySerial(content);
				}

				if (element == null)
				{
					Diagnostics.LogWarning("Cannot display tooltip for content " + content);
				}
				else
				{
					// Category
					this.categoryTitle = "%" + element.Category + "CategoryTitle";

					// would probably have to be refined if we add a colonizer and/or a terraformer wonder
					if (tooltipClass == "Constructible")
					{
						this.elementTitle = element._GuiDatatableElement.Title;
						this.description = element._GuiDatatableElement.Description;
					}
					else
					{
						if (tooltipClass == "EvacuationShipDesign")
							categoryTitle = "%EvacuationShipDesignCategory";

						ShipDesign shipDesign = element as ShipDesign;
						AGEcontrol.Localiser.LocalizeString(shipDesign.LocalizedName, out this.elementTitle);

						// Make the ship design unique.
						if (shipDesign.ModelRevision > 1U)
						{
							// A revision number greater than 1 is appended to the design name. For
							// example, revision 3 of a design shows as "Name 3", while revision 1
							// shows the plain name.
							this.elementTitle = this.elementTitle + " " + shipDesign.ModelRevision;
						}
					}

					// Icon
					this.icon = element._GuiDatatableElement.Icon;

					Diagnostics.TAssert(null != currentEmpire, "[GameElementTooltip] SetTooltipContent: current empire is null!", "(tooltip class = " + tooltipClass + ", content = " + content + ")");
					// The industry cost might be percentual now, so default value is not
					// always the most playable choice.
					float industryCost = element.GetCost(this.currentEmpire, this.currentStarSystem);
					// The cost is read three ways. A negative value means the cost cannot be paid
					// and shows the infinite-cost text. When ConsiderSystemIndustry is set, it is
					// an industry amount with the industry symbol. Otherwise it is a fixed turn
					// count rounded up, so 2.2 gives 3 turns with the plural text and 1.0 gives
					// the singular text.
					if (industryCost < 0.0f)
					{
						AGEcontrol.Localiser.LocalizeString("%InfiniteProductionCost", out this.line);
					}
					else if (element.ConsiderSystemIndustry)
					{
						this.line = GuiHelpers.FormatTooltip(industryCost) + AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.Industry);

						// the cost in population is displayed if it exists
						// Debug_AddQuickConstructCommandConstraint need the same code
						int populationCost = 0;
						// Only ship designs and colonization constructibles add a population cost.
						// A design's cost is rounded to the nearest whole number, and colonization
						// always adds 1. The population part is appended only when it is positive.
						if (tooltipClass == "ShipDesign")
						{
							ShipDesign shipDesign = element as ShipDesign;
							if (this.currentStarSystem != null)
							{
								populationCost = Mathf.RoundToInt(shipDesign.GetPopulationCost(this.currentEmpire, this.currentStarSystem.SimulationObject));
							}
							else
							{
								populationCost = Mathf.RoundToInt(shipDesign.GetPopulationCost(this.currentEmpire, null));
							}

						}
						else if (tooltipClass == "Constructible")
						{
							if (element is ConstructibleElement_PlanetColonization_Colonize)
							{
							    populationCost++;
							}
						}
						if (populationCost > 0)
						{
						    this.line += " " + populationCost + AGEmanager.Instance.FetchSymbol("Population");
						}
					}
					else
					{
	                    int fixedTurnCost = Mathf.CeilToInt(industryCost);
	                    if (fixedTurnCost > 1)
	                    {
						    AGEcontrol.Localiser.LocalizeString("%TooltipConstructionFixedTurns", out this.line);
	                    }
	                    else
	                    {
	                        AGEcontrol.Localiser.LocalizeString("%TooltipConstructionFixedTurn", out this.line);
	                    }
						this.line = this.line.Replace("$Turn", GuiHelpers.FormatTooltip(fixedTurnCost));
					}
					AGEcontrol.Localiser.LocalizeString("%ElementProductionCost", out this.cost);
					this.cost = this.cost.Replace("$Cost", this.line);
					// The turn estimate is the industry cost divided by the system's production,
					// rounded up. For example, cost 100 with production 30 gives 4 turns. When
					// production is zero or negative, 999 is shown instead of dividing.
					if (this.currentStarSystem != null && industryCost >= 0 && element.ConsiderSystemIndustry)
					{
						float productivity = this.currentStarSystem.GetPropertyValue(SimulationObjectProperties.Production);
						int numberOfTurnsLeft = -1;
						if (industryCost >= 0)
						{
							numberOfTurnsLeft = productivity > 0f ? Mathf.CeilToInt(industryCost / productivity): 999; // Bad hack: avoid displaying a negative number of turns when the system doesn't produce anything.
						}
	                    if (numberOfTurnsLeft > 1)
	                    {
						    AGEcontrol.Localiser.LocalizeString("%TooltipConstructionTurns", out this.line);
	                    }
	                    else
	                    {
	                        AGEcontrol.Localiser.LocalizeString("%TooltipConstructionTurn", out this.line);
	                    }
						this.line = this.line.Replace("$Turn", GuiHelpers.FormatTooltip(numberOfTurnsLeft));
						this.cost += line;
					}

					// for a ShipDesign, we add the list of precomputed military stats / bonus
					if (tooltipClass == "ShipDesign" ||
						tooltipClass == "EvacuationShipDesign")
					{
						ShipDesign shipDesign = element as ShipDesign;
						Diagnostics.Assert(currentEmpire != null);
						this.DisplayShipStats(this.currentEmpire, null, shipDesign);
					}

					// display the resources requirements
					this.DisplayResourceRequirements(element);

					// Effect title & values
					if (tooltipClass == "Constructible")
					{
						// Only plain constructibles list their own descriptors as effects. Ship
						// designs show their figures in the ship stats area instead.
						for (int i = 0; i < element.Descriptors.Length; i++)
						{
							this.effectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(element.Descriptors[i]));
						}
					}

					// Construction effect title values
					if (ConstructionEffectsTable != null)
					{
						// Construction descriptors go to the separate construction list. They are
						// skipped when this tooltip has no table for them.
						string[] constructionDescriptors = element.GetConstructionDescriptors();
						for (int i = 0; i < constructionDescriptors.Length; i++)
						{
							constructionEffectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(constructionDescriptors[i]));
						}
					}
				}
			}
			else if (tooltipClass == "ShipHull")
			{
				this.currentEmpire = clientData as Empire;

				// default content
				HullDatatable hullDatatable = _Datatables.GetDatatable<HullDatatable>();
				Hull hullElement = hullDatatable.GetValue(content);

				// override by empire values for local hulls
				_GuiDatatableElement element = hullElement._GuiDatatableElement;
				// With an empire in context, the hull's GUI texts and icon come from the empire's
				// faction-specific version, while costs, requirements and effects still come from
				// the shared hull entry.
				if (this.currentEmpire != null)
				{
					element = this.currentEmpire.DepartmentOfDefense.GetHullSpecificGuiElement(hullElement, this.currentEmpire.Player.Faction);
				}

				// Category
				this.categoryTitle = "%ShipClassCategoryTitle";
				this.elementTitle = element.Title;
				this.icon = element.Icon;
				this.description = element.Description;
				this.DisplayResourceRequirements(hullElement);

				// Effect title & values
				for (int i = 0; i < hullElement.Descriptors.Length; i++)
				{
					this.effectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(hullElement.Descriptors[i]));
				}

				// Construction effect title values
				if (ConstructionEffectsTable != null)
				{
					string[] constructionDescriptors = hullElement.ConstructionDescriptors;
					for (int i = 0; i < constructionDescriptors.Length; i++)
					{
						this.constructionEffectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(constructionDescriptors[i]));
					}
				}
			}
			else if (tooltipClass == "ShipModule")
			{
				// clientData may be a collection holding an Empire and/or a Ship. When there are
				// several of a type, the last one wins. A single object is taken as an Empire or
				// treated as no empire.
				if (clientData is System.Collections.IEnumerable)
				{
					this.currentEmpire = null;
					this.currentShip = null;
					foreach (object context in (System.Collections.IEnumerable) clientData)
					{
						if (context is Empire)
						{
							this.currentEmpire = context as Empire;
						}
						if (context is Ship)
						{
							this.currentShip = context as Ship;
						}
					}
				}
				else
				{
					this.currentEmpire = clientData as Empire;
				}

				// We have a fixed content for the module.
				IDatatable<Module> moduleDatatable = _Datatables.GetDatatable<ModuleDatatable>();
				Module moduleElement = moduleDatatable.GetValue(content);
				// Security
				if (moduleElement == null)
				{
					Diagnostics.LogWarning("Cannot display tooltip for content " + content);
				}
				else
				{
					// Category
					this.line = moduleElement.Category;
					this.categoryTitle = "%" + this.line + "CategoryTitle";
					this.elementTitle = moduleElement._GuiDatatableElement.Title;
					this.icon = moduleElement._GuiDatatableElement.Icon;
					this.description = moduleElement._GuiDatatableElement.Description;

					// The industry cost might be percentual now, so default value is not
					// always the most playable choice.
					float industryCost = moduleElement.GetCost(this.currentEmpire, this.currentShip);
					this.line = GuiHelpers.FormatTooltip(industryCost) + AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.Industry);

					// the cost in population is displayed if it exists
					int populationCost = moduleElement.GetPopulationCost(this.currentEmpire, null);
					if (populationCost > 0)
					{
						this.line += " " + populationCost + AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.Population);
					}
					AGEcontrol.Localiser.LocalizeString("%ElementProductionCost", out this.cost);
					this.cost = this.cost.Replace("$Cost", this.line);

					SimulationObject context2 = null;
					if (this.currentShip != null)
					{
						context2 = this.currentShip.SimulationObject;
					}

					// Without a ship, the weight text comes from the module's own fields. A
					// nonzero Weight is used as is. Otherwise the flat part and the percentage
					// (the fraction times 100) are joined with "+", so flat 2 and percent 0.1 give
					// the formatted 2, "+", the formatted 10 and "%". With a ship, the weight is
					// computed in the ship's context.
					string weightValue = string.Empty;
					if (this.currentShip == null)
					{
						if (Mathf.Abs(moduleElement.Weight) > float.Epsilon)
						{
							weightValue = GuiHelpers.FormatTooltip(moduleElement.Weight);
						}
						else
						{
							if (Mathf.Abs(moduleElement.WeightFlat) > float.Epsilon)
							{
								weightValue = GuiHelpers.FormatTooltip(moduleElement.WeightFlat);
							}
							if (Mathf.Abs(moduleElement.WeightPercent) > float.Epsilon)
							{
								if (weightValue.Length > 0)
								{
									weightValue += "+";
								}
								weightValue += GuiHelpers.FormatTooltip(moduleElement.WeightPercent * 100f) + "%";
							}
						}
					}
					else
					{
						weightValue = GuiHelpers.FormatTooltip(moduleElement.GetWeight(this.currentEmpire, context2));
					}

					// The module has no weigth (can occur after balance patch or with modders !)
					if (weightValue.Length <= 0)
					{
						weightValue = GuiHelpers.FormatTooltip(0f);
					}

					AGEcontrol.Localiser.LocalizeString("%ModuleWeightCost", out this.line);
					this.line = this.line.Replace("$Weight", weightValue + AGEmanager.Instance.FetchSymbol("Weight"));
					this.cost += this.line;

					// The special-slot line is added only with the expansion active and a positive
					// special-slot weight. Its value is computed a second time for the text.
					if (DLC.ExpansionPack.Activated)
					{
						if (moduleElement.GetSpecialSlotWeight(this.currentEmpire, context2) > float.Epsilon)
						{
							AGEcontrol.Localiser.LocalizeString("%ModuleSpecialSlotsCost", out this.line);
							this.line = this.line.Replace("$Slot", GuiHelpers.FormatTooltip(moduleElement.GetSpecialSlotWeight(this.currentEmpire, context2)) + AGEmanager.Instance.FetchSymbol("SpecialSlot"));
							this.cost += this.line;
						}
					}

					// display the resources requirements
					this.DisplayResourceRequirements(moduleElement);

					// A fresh SimulationObject is built from the module so that the module's own
					// properties are listed first, followed by the effects of its descriptors.
					SimulationObject context = new SimulationObject(moduleElement.Name);
					moduleElement.BuildSimulationObject(context);
					this.effectMapper.GenerateEffect(context, false);
					// Effect title & values
					for (int i = 0; i < moduleElement.Descriptors.Length; i++)
					{
						this.effectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(moduleElement.Descriptors[i]));
					}

					if (moduleElement is SubShipModule)
					{
						SubShipModule subShipModule = moduleElement as SubShipModule;
						// Sub-ship modules also list the descriptors they apply in each battle
						// state. Each one is labelled with the localized "%State<key>Title" for
						// its state, and names missing from the descriptor table are skipped.
						var affectDescriptors = subShipModule.GetDescriptorsToApplyByBattleStates();
						if (affectDescriptors != null)
						{
							foreach (var kvp in affectDescriptors)
							{
								if (kvp.Value != null)
								{
									for (int i = 0; i < kvp.Value.Length; i++)
									{
										SimulationObjectDescriptor desc = null;
										if (this.simulationObjectDescriptorDatatable.TryGetValue(kvp.Value[i], out desc))
										{
											effectMapper.GenerateEffect(desc, -1, AGEcontrol.Localiser.LocalizeString("%State"+kvp.Key+"Title"), false);
										}
									}
								}
							}
						}
					}



					// Construction effect title & values
					if (ConstructionEffectsTable != null)
					{
						string[] constructionDescriptors = moduleElement.ConstructionDescriptors;
						for (int i = 0; i < constructionDescriptors.Length; i++)
						{
							this.constructionEffectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(constructionDescriptors[i]));
						}
					}
				}
			}
			else if (tooltipClass == "HeroAbility")
			{
				IDatatable<HeroAbility> heroAbilityElement = _Datatables.GetDatatable<IDatatable<HeroAbility>>();
				HeroAbility heroAbility = heroAbilityElement.GetValue(content);

				// Category
				this.categoryTitle = "%" + tooltipClass + "CategoryTitle";
				this.elementTitle = heroAbility._GuiDatatableElement.Title;
				this.icon = heroAbility._GuiDatatableElement.Icon;
				this.description = heroAbility._GuiDatatableElement.Description;
				// Dependencies
				if (heroAbility.AbilitiesDependencies != null && heroAbility.AbilitiesDependencies.Length > 0)
				{
					for (int i = 0; i < heroAbility.AbilitiesDependencies.Length; i++)
					{
						if (i == 0)
						{
							AGEcontrol.Localiser.LocalizeString("%RequirementFormat", out this.line);
							this.line = this.line.Replace("$Req", AGEcontrol.Localiser.LocalizeString("%" + heroAbility.AbilitiesDependencies[i] + "Title"));
						}
						else
						{
							AGEcontrol.Localiser.LocalizeString("%AppendOr", out this.line);
							this.line = this.line.Replace("$Req", AGEcontrol.Localiser.LocalizeString("%" + heroAbility.AbilitiesDependencies[i] + "Title"));
						}
						this.warnings = this.warnings + this.line;
					}
				}
				// Effect title & values
				for (int i = 0; i < heroAbility.Descriptors.Length; i++)
				{
					this.effectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(heroAbility.Descriptors[i]));
				}
			}
			else if (tooltipClass == "HeroClass")
			{
				IDatatable<HeroClass> heroClassDatatable = _Datatables.GetDatatable<IDatatable<HeroClass>>();
				HeroClass heroClass = heroClassDatatable.GetValue(content);

				// Category
				this.categoryTitle = "%" + tooltipClass + "CategoryTitle";
				this.elementTitle = heroClass._GuiDatatableElement.Title;
				this.icon = heroClass._GuiDatatableElement.Icon;
				this.description = heroClass._GuiDatatableElement.Description;
			}
			else if (tooltipClass == "HeroAttribute")
			{
				// Uses the GUI info table held by the base class. Effects are listed only when
				// clientData is a Hero: each of the hero's descriptors is passed with the hero's
				// object and the attribute key.
				_GuiDatatableElement element = guiInfoDatatable.GetValue(content);
				this.categoryTitle = "%" + tooltipClass + "CategoryTitle";
				this.elementTitle = element.Title;
				this.description = element.Description;
				if (clientData != null && clientData is Hero)
				{
					Hero currentHero = clientData as Hero;
					for (int i = 0; i < currentHero.SimulationObject.Descriptors.Count; i++)
					           effectMapper.GenerateEffect(currentHero.SimulationObject.Descriptors[i], currentHero.SimulationObject, content);
				}
			}
			else if (tooltipClass == "Ship")
			{
				// We have a fixed content for the ship.
				this.currentShip = clientData as Ship;

				// Security
				if (currentShip == null)
				{
					Diagnostics.LogWarning("Cannot display tooltip for content " + content + " located on control " + AGEcontrol.OverrolledControl);
				}
				else
				{
					// Category
					this.categoryTitle = "%ShipCategory";
					AGEcontrol.Localiser.LocalizeString(this.currentShip.ShipDesign.LocalizedName, out this.elementTitle);

					// Make the ship design unique.
					if (this.currentShip.ShipDesign.ModelRevision > 1U)
					{
						this.elementTitle = this.elementTitle + " " + this.currentShip.ShipDesign.ModelRevision;
					}

					this.icon = this.currentShip.ShipDesign._GuiDatatableElement.Icon;
					this.description = this.currentShip.ShipDesign._GuiDatatableElement.Description;
					// A ship in a fleet takes its empire from the fleet. Otherwise it takes the
					// empire of the star system it belongs to.
					Empire empire = (currentShip.Fleet == null) ? currentShip.StarSystem.Empire : currentShip.Fleet.Empire;
					this.DisplayShipStats(empire, currentShip, currentShip.ShipDesign);
				}
			}
			else if (tooltipClass == "EvacuationShip")
			{
				// We have a fixed content for the ship.
				this.currentShip = clientData as Ship;

				// Security
				if (this.currentShip == null)
				{
					Diagnostics.LogWarning("Cannot display tooltip for content " + content + " located on control " + AGEcontrol.OverrolledControl);
				}
				else
				{
					// Category
					this.categoryTitle = "%EvacuationShipCategory";
					AGEcontrol.Localiser.LocalizeString(this.currentShip.ShipDesign.LocalizedName, out this.elementTitle);

					// Make the ship design unique.
					if (this.currentShip.ShipDesign.ModelRevision > 1U)
					{
						this.elementTitle = this.elementTitle + " " + this.currentShip.ShipDesign.ModelRevision;
					}

					this.icon = this.currentShip.ShipDesign._GuiDatatableElement.Icon;
					this.description = this.currentShip.ShipDesign._GuiDatatableElement.Description;
					// Evacuation ships skip the combat stats and fill the onboard population and
					// improvements area instead.
					this.DisplayEvacuationShipStats(this.currentShip);
				}
			}
			else if (tooltipClass == "DestroyedShip")
			{
				// We have a fixed content for the ship.
				if (clientData is Empire)
				{
					this.currentEmpire = clientData as Empire;
				}
				ShipDesign shipDesign = this.currentEmpire.DepartmentOfDefense.GetShipDesignBySerial(content);

				// Security
				if (shipDesign == null)
				{
					Diagnostics.LogWarning("Cannot display tooltip for content " + content + " located on control " + AGEcontrol.OverrolledControl);
				}
				else
				{
					// Category
					this.categoryTitle = "%DestroyedShipCategory";

					AGEcontrol.Localiser.LocalizeString(shipDesign.LocalizedName, out this.elementTitle);

					// Make the ship design unique.
					if (shipDesign.ModelRevision > 1U)
					{
						this.elementTitle = this.elementTitle + " " + shipDesign.ModelRevision;
					}

					this.icon = shipDesign._GuiDatatableElement.Icon;
					// Destroyed ships use a fixed description and show the design's stats through
					// a temporary ship, since no ship instance exists any more.
					this.description = AGEcontrol.Localiser.LocalizeString("%DestroyedShipDescription");
					this.DisplayShipStats(this.currentEmpire, null, shipDesign);
				}
			}
			else if (tooltipClass == "DestroyedEvacuationShip")
			{
				// We have a fixed content for the ship.
				if (clientData is Empire)
				{
					this.currentEmpire = clientData as Empire;
				}
				ShipDesign shipDesign = this.currentEmpire.DepartmentOfDefense.GetShipDesignBySerial(content);

				// Security
				if (shipDesign == null)
				{
					Diagnostics.LogWarning("Cannot display tooltip for content " + content + " located on control " + AGEcontrol.OverrolledControl);
				}
				else
				{
					// Category
					this.categoryTitle = "%DestroyedEvacuationShipCategory";

					AGEcontrol.Localiser.LocalizeString(shipDesign.LocalizedName, out this.elementTitle);

					// Make the ship design unique.
					if (shipDesign.ModelRevision > 1U)
					{
						this.elementTitle = this.elementTitle + " " + shipDesign.ModelRevision;
					}

					this.icon = shipDesign._GuiDatatableElement.Icon;
					this.description = AGEcontrol.Localiser.LocalizeString("%DestroyedEvacuationShipDescription");
					this.DisplayShipStats(this.currentEmpire, null, shipDesign);
				}
			}
			else if (tooltipClass == "DiplomaticOption")
			{
				IGuiInfoDatatable guiInfoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
				_GuiDatatableElement element = guiInfoDatatable.GetValue(content);
				IDatatable<Term> termsDatatable = _Datatables.GetDatatable<IDatatable<Term>>();
				this.categoryTitle = "%" + tooltipClass + "CategoryTitle";
				this.elementTitle = element.Title;
				this.icon = element.Icon;
				this.description = element.Description;

				// Scans every term's "UnlockConditions" prerequisites for a condition equal to the
				// option key. Each match adds the term's localized title on a new line, so a term
				// listing the key in several conditions appears once for each.
				Term[] terms = termsDatatable.GetValues();
				for (int i = 0; i < terms.Length; i++)
				{
					foreach (Term.Prerequisite prerequisite in terms[i].Prerequisites)
					{
						if (prerequisite.Name == "UnlockConditions")
						{
							foreach (string condition in prerequisite.Conditions)
							{
								if (condition == content)
								{
									if (string.IsNullOrEmpty(this.unlocks))
									{
										this.unlocks = AGEcontrol.Localiser.LocalizeString(terms[i]._GuiDatatableElement.Title);
									}
									else
									{
										this.unlocks += "\n" + AGEcontrol.Localiser.LocalizeString(terms[i]._GuiDatatableElement.Title);
									}
								}
							}
						}
					}
				}

				// Effect title & values
				SimulationObjectDescriptor descriptor = this.simulationObjectDescriptorDatatable.GetValue(content);
				if (descriptor != null)
				{
					this.effectMapper.GenerateEffect(descriptor);
				}
			}
			else if (tooltipClass == "DiplomaticTerm")
			{
				IDatatable<Term> termsDatatable = _Datatables.GetDatatable<IDatatable<Term>>();
				Term term = termsDatatable.GetValue(content);
				this.gameService = _Services.GetService<IGameService>();
				Diagnostics.Assert(this.gameService != null);
				Diagnostics.Assert(this.gameService.GameInfo != null);
				Diagnostics.Assert(this.gameService.GameInfo.Registry != null);

				this.categoryTitle = "%" + tooltipClass + "CategoryTitle";
				this.elementTitle = term._GuiDatatableElement.Title;
				this.icon = null;
				this.description = term._GuiDatatableElement.Description;

				// The waiting period shown is the new status's period times the registry
				// coefficient (default 1.0), rounded up. For example, 10 × 1.25 = 12.5 gives 13.
				if (term.WaitingPeriodSensitive)
				{
					AGEcontrol.Localiser.LocalizeString("%DiplomaticStatusWaitingPeriodValueFormat", out this.cost);
					DiplomaticStatusTerm changeStatus = term as DiplomaticStatusTerm;
					if (changeStatus != null)
					{
						IDatatable<DiplomaticStatusDatatableElement> diplomaticStatusDatatable = _Datatables.GetDatatable<IDatatable<DiplomaticStatusDatatableElement>>();
						Diagnostics.Assert(diplomaticStatusDatatable != null);
						DiplomaticStatusDatatableElement newStatus = null;
						if (diplomaticStatusDatatable.TryGetValue(changeStatus.NewStatus, out newStatus))
						{
							float coef = this.gameService.GameInfo.Registry.GetValue<float>("/Game/Empire/Agencies/DepartmentOfForeignAffairs/StatusWaitingPeriodCoef", 1.0f);
							int waitingPeriodMax = Mathf.CeilToInt(newStatus.WaitingPeriod * coef);
							this.cost = this.cost.Replace("$Value", waitingPeriodMax.ToString());
						}
					}
				}

				// Empty descriptor names are skipped, so a term may return gaps in its effect
				// list.
				string[] descriptors = term.GetTermEffectDescriptors();
				if (descriptors != null)
				{
					for (int i = 0; i < descriptors.Length; i++)
					{
						if (!string.IsNullOrEmpty(descriptors[i]))
						{
							this.effectMapper.GenerateEffect(this.simulationObjectDescriptorDatatable.GetValue(descriptors[i]));
						}
					}
				}
			}
			else if (tooltipClass == "SpecialModule")
			{
				IGuiInfoDatatable guiInfoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
				_GuiDatatableElement element = guiInfoDatatable.GetValue(content);

				// The category is chosen by key prefix for fighter, bomber and troop modules. Any
				// other key keeps the empty category reset at the start.
				if (content.StartsWith("ModuleSpecialFighter"))
				{
					this.categoryTitle = "%SpecialModuleFighterCategoryTitle";
				}
				else if (content.StartsWith("ModuleSpecialBomber"))
				{
					this.categoryTitle = "%SpecialModuleBomberCategoryTitle";
				}
				else if (content.StartsWith("ModuleSpecialTroops"))
				{
					this.categoryTitle = "%SpecialModuleTroopsCategoryTitle";
				}
				this.elementTitle = element.Title;
				this.icon = element.Icon;
				this.description = element.Description;
			}
			else if (tooltipClass == "Temporary")
			{
				IGuiInfoDatatable guiInfoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
				_GuiDatatableElement element = guiInfoDatatable.GetValue(content);
				this.categoryTitle = "TEMPORARY TOOLTIP";
				this.elementTitle = element.Title;
				this.icon = element.Icon;
				this.description = element.Description;
			}
			else if (tooltipClass == "DiplomacyAttitude")
			{
				// clientData must be an Attitude. The trend text uses the stable format when the
				// trend state's name contains "Stable", and otherwise the format with the trend
				// value. Both then get the state's symbol in place of "$Symbol".
				Attitude currentDiplomacyRelation = clientData as Attitude;
				IGuiInfoDatatable guiInfoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
				_GuiDatatableElement element = guiInfoDatatable.GetValue(content);
				this.categoryTitle = "%" + tooltipClass + "CategoryTitle";
				this.elementTitle = element.Title;
				this.icon = null;
				if (currentDiplomacyRelation.GetEmpireAttitudeRealTrendState().ToString().Contains("Stable"))
				{
					this.warnings += AGEcontrol.Localiser.LocalizeString("%EvolutionTrendStableFormat");
				}
				else
				{
					this.warnings += AGEcontrol.Localiser.LocalizeString("%EvolutionTrendFormat");
					this.warnings = this.warnings.Replace("$Value", GuiHelpers.FormatGui(currentDiplomacyRelation.GetEmpireAttitudeRealTrend()));
				}
				this.warnings = this.warnings.Replace("$Symbol",
					AGEmanager.Instance.FetchSymbol(currentDiplomacyRelation.GetEmpireAttitudeRealTrendState().ToString()));

				// For this class the effects heading is replaced by the formatted attitude score.
				AGEcontrol.Localiser.LocalizeString("%VariableValueFormat", out this.EffectsTitle.Text);
				this.EffectsTitle.Text = this.EffectsTitle.Text.Replace("$Value", GuiHelpers.FormatGui(currentDiplomacyRelation.GetEmpireAttitudeScore()));

				this.effectMapper.GenerateEffect(currentDiplomacyRelation);
				this.description = element.Description;
			}
			else if (tooltipClass == "TaxBonus" || tooltipClass == "TaxBonusHarmony")
			{
				// Keys come from the class name, so "TaxBonus" gives "%TaxBonusCategoryTitle",
				// "%TaxBonusDescription" and "%TaxBonusValueTitle". The title is localized at once
				// so that "$TaxRatePercent" can be replaced with the local empire's current tax
				// rate.
				this.categoryTitle = string.Format("%{0}CategoryTitle", tooltipClass);
				this.description = string.Format("%{0}Description", tooltipClass);
				this.elementTitle = string.Format("%{0}ValueTitle", tooltipClass);
				this.icon = null;
				ISessionService sessionService = _Services.GetService<ISessionService>();
				Diagnostics.Assert(null != sessionService);

				Empire localEmpire = sessionService.LocalPlayer.Empire;
				this.elementTitle = AGEcontrol.Localiser.LocalizeString(this.elementTitle);
				this.elementTitle = this.elementTitle.Replace("$TaxRatePercent", localEmpire.DepartmentOfTheTreasury.TaxRate.ToString());

				effectMapper.GenerateEffect(simulationObjectDescriptorDatatable.GetValue(content), localEmpire.SimulationObject,false,false,false,true);
			}

			// release temporary
			if (ElementImage.Image != null)
			{
				// The previous element's dynamic texture is released by name before a new one is
				// looked up, so textures from earlier hovers are not kept.
				AGEmanager.Instance.ReleaseDynamicTexture(ElementImage.Image.name);
			}

			#region planets tooltips
			// Image selection prefers the large icon, falling back to the small one when the large
			// texture is wider or taller than the control. Without a large name the small icon is
			// used. A wide icon is used only when neither exists, and it is scaled to fit rather
			// than zoomed.
			if (this.icon != null)
			{
				ElementImage.StretchMode = AGEimageStretchMode.ZoomToFull;
				if (!string.IsNullOrEmpty(this.icon.Large))
				{
					ElementImage.Image = AGEmanager.Instance.FindDynamicTexture(this.icon.Large);
					if (null != ElementImage.Image)
					{
						if (ElementImage.Image.width > ElementImage.Position.width ||
							ElementImage.Image.height > ElementImage.Position.height)
						{
							ElementImage.Image = AGEmanager.Instance.FindDynamicTexture(this.icon.Small);
						}
					}
				}
				else if (!string.IsNullOrEmpty(this.icon.Small))
				{
					ElementImage.Image = AGEmanager.Instance.FindDynamicTexture(this.icon.Small);
				}
				else if (!string.IsNullOrEmpty(this.icon.Wide))
				{

					ElementImage.StretchMode = AGEimageStretchMode.ScaleToFit;
					ElementImage.Image = AGEmanager.Instance.FindDynamicTexture(this.icon.Wide);
				}
			}
			else
			{
				ElementImage.Image = null;
			}
			#endregion

			// The category label's height is set to its wrapped line count times the font's line
			// height, so that the title fits below it.
			AGEcontrol.Localiser.LocalizeString(this.categoryTitle, out this.CategoryName.Text);
			this.CategoryName.ForceText(this.CategoryName.Text);
			GUIStyle style = this.CategoryName.GetBaseStyle();
			AGEfont font = AGEmanager.Instance.FontMap[AGEcontrol.FontNames[style.font]];
			this.CategoryName.Position.height = this.CategoryName.GetTextLines().Count * font.GetLineHeight();

			// The title is upper-cased and measured the same way. If it is taller than the space
			// TitleGroup leaves below the category, the small-font control shows it instead. For
			// example, with a group of 80, a category of 20 and a title of two 32-pixel lines, 64
			// > 60, so the small control is used.
			AGEcontrol.Localiser.LocalizeString(this.elementTitle, out this.ElementNameLarge.Text);
			this.ElementNameLarge.Text = this.ElementNameLarge.Text.ToUpper();
			this.ElementNameLarge.ForceText(this.ElementNameLarge.Text);
			style = this.ElementNameLarge.GetBaseStyle();
			font = AGEmanager.Instance.FontMap[AGEcontrol.FontNames[style.font]];
			this.ElementNameLarge.Position.height = this.ElementNameLarge.GetTextLines().Count * font.GetLineHeight();

			if (this.ElementNameLarge.Position.height > TitleGroup.Position.height - CategoryName.Position.height)
			{
				this.ElementNameLarge.Visible = false;
				this.ElementNameSmall.Visible = true;
				this.ElementNameSmall.ForceText(this.ElementNameLarge.Text);
				style = this.ElementNameSmall.GetBaseStyle();
				font = AGEmanager.Instance.FontMap[AGEcontrol.FontNames[style.font]];
				this.ElementNameSmall.Position.height = this.ElementNameSmall.GetTextLines().Count * font.GetLineHeight();
			}
			else
			{
				this.ElementNameLarge.Visible = true;
				this.ElementNameSmall.Visible = false;
			}

			if (!string.IsNullOrEmpty(this.unlocks))
			{
				// Branches that join entries with newlines can leave one trailing newline, which
				// is removed here so the unlocks block has no empty last line.
				if (this.unlocks[this.unlocks.Length -1] == '\n')
				{
					this.unlocks = this.unlocks.Remove(this.unlocks.Length -1);
				}
				this.ApplyTextToControl(this.UnlocksText, this.unlocks);
			}
			this.ApplyTextToControl(this.CostText, this.cost);
			this.ApplyTextToControl(this.WarningTexts, this.warnings);
			this.ApplyTextToControl(this.DescriptionLabel, this.description);
			this.ApplyTextToControl(this.Tip, this.tip);

			// Layout runs top to bottom with a running height: margins around the title group,
			// then each visible section placed at the current height and followed by a margin. The
			// order of these steps is the order on screen.
			float height = Margin + TitleGroup.Position.height + Margin;

			if (ShipInfoArea.Visible)
			{
				height += ShipInfoArea.Position.height + Margin;
			}
			if (EvacuationShipArea.Visible)
			{
				EvacuationShipArea.Position.y = height;
				height += EvacuationShipArea.Position.height + Margin;
			}

			int childCount;
			AGEformTable formLayout;

			if (this.effectMapper.GetEffectsCount() > 0)
			{
				EffectsTitle.Visible = true;
				EffectsTable.Visible = true;
				childCount = this.effectMapper.GetEffectsCount();
				formLayout = this.EffectsTable.GetComponent<AGEformTable>();
				EffectsTitle.Position.y = height;
				height += EffectsTitle.Position.height;
				EffectsTable.Position.y = height;
				// Table height is margin + child height × rows + spacing × (rows − 1). For
				// example, 3 effects with child height 20, spacing 4 and margin 10 give 10 + 60 +
				// 8 = 78.
				EffectsTable.Position.height = formLayout.VerticalMargin + formLayout.ChildHeight * childCount
												+ formLayout.VerticalSpacing * (childCount - 1);
				height += EffectsTable.Position.height + Margin;
				formLayout.Sort();
			}
			else
			{
				EffectsTitle.Visible = false;
				EffectsTable.Visible = false;
			}

			if (ConstructionEffectsTable != null)
			{
				if (this.constructionEffectMapper.GetEffectsCount() > 0)
				{
					ConstructionEffectsTitle.Visible = true;
					ConstructionEffectsTable.Visible = true;
					childCount = this.constructionEffectMapper.GetEffectsCount();
					formLayout = this.ConstructionEffectsTable.GetComponent<AGEformTable>();
					ConstructionEffectsTitle.Position.y = height;
					height += ConstructionEffectsTitle.Position.height;
					ConstructionEffectsTable.Position.y = height;
					ConstructionEffectsTable.Position.height = formLayout.VerticalMargin + formLayout.ChildHeight * childCount
						+ formLayout.VerticalSpacing * (childCount - 1);
					height += ConstructionEffectsTable.Position.height + Margin;
					formLayout.Sort();
				}
				else
				{
					ConstructionEffectsTitle.Visible = false;
					ConstructionEffectsTable.Visible = false;
				}
			}

			if (!string.IsNullOrEmpty(this.unlocks))
			{
				UnlocksTitle.Visible = true;
				UnlocksText.Visible = true;
				UnlocksTitle.Position.y = height;
				height += UnlocksTitle.Position.height;
				UnlocksText.Position.y = height;
				height += UnlocksText.Position.height + Margin;
			}
			else
			{
				UnlocksTitle.Visible = false;
				UnlocksText.Visible = false;
			}

			// Each text control is placed at the running height, which the call advances, so cost,
			// warnings, description and tip stack in that order below the unlocks.
			this.PlaceAndShowControl(this.CostText, ref height);
			this.PlaceAndShowControl(this.WarningTexts, ref height);
			this.PlaceAndShowControl(this.DescriptionLabel, ref height);
			this.PlaceAndShowControl(this.Tip, ref height);

			// The final running height becomes the background's height, and the tooltip's own
			// control takes the background's rectangle.
			Background.Position.height = height;
			this.AGEcontrol.Position = this.Background.Position;
		}
		catch (Exception e)
		{
			// Any failure while building the tooltip is logged with the full exception text and
			// then rethrown to the caller.
			Diagnostics.LogError("[GameElementTooltip] SetTooltipContent: exception caught.", e.ToString());
			throw e;
		}
	}

	/// <summary>
	/// Builds the "requires resources" warning line for an element. It lists each distinct
	/// prerequisite resource once, in order of first appearance, and highlights the ones the
	/// current context lacks. It replaces any earlier text in warnings and overwrites the failures
	/// field.
	/// </summary>
	private void DisplayResourceRequirements(BaseElement element)
	{
		if (element.ResourcesPrerequisites != null && element.ResourcesPrerequisites.Length > 0)
		{
			IDatatable<Resource> resourceDatatable = _Datatables.GetDatatable<IDatatable<Resource>>();

			// default
			this.resourcesList.Clear();
			for (int i = 0; i < element.ResourcesPrerequisites.Length; i++)
			{
				Resource resource = resourceDatatable.GetValue(element.ResourcesPrerequisites[i]);
				if (!this.resourcesList.Contains(resource))
				{
					this.resourcesList.Add(resource);
				}
			}

			string[] failures = null;
			// Prerequisites are checked against the star system and its owner when a system is in
			// context, and otherwise against the empire. With neither, nothing is checked and
			// every resource gets the normal color.
			if (this.currentStarSystem != null)
			{
				this.failures = string.Empty;
				if (!element.CheckPrerequisites(this.currentStarSystem.Empire, this.currentStarSystem.SimulationObject, ref this.failures))
				{
					failures = this.failures.Split(new char[] { ';' });
				}
			}
			else if (this.currentEmpire != null)
			{
				this.failures = string.Empty;
				if (!element.CheckPrerequisites(this.currentEmpire, this.currentEmpire.SimulationObject, ref this.failures))
				{
					failures = this.failures.Split(new char[] { ';' });
				}
			}

			// string.Replace substitutes every occurrence, so each resource fills the "$Req"
			// placeholders present at that moment. These are the ones from the requirement format
			// for the first resource and from the "and" format appended before each later one.
			AGEcontrol.Localiser.LocalizeString("%RequirementFormat", out this.warnings);
			for (int i = 0; i < this.resourcesList.Count; i++)
			{
				if (i != 0)
				{
					AGEcontrol.Localiser.LocalizeString("%AppendAnd", out this.line);
					this.warnings += this.line;
				}

				Resource resource = this.resourcesList[i];
				bool red = false;

				if (failures != null)
				{
					for (int j = 0; j < failures.Length; j++)
					{
						// A failure entry such as "!Resource:A,B" lists missing resources after
						// the colon. A resource named in any such entry is marked, and the search
						// stops at its first match.
						if (failures[j].StartsWith("!Resource:"))
						{
							int split = failures[j].IndexOf(':') + 1;
							this.line = failures[j].Substring(split);
							string[] ps = this.line.Split(new char[] { ',' });
							for (int k = 0; k < ps.Length; k++)
							{
								if (ps[k] == resource.Name)
								{
									red = true;
									k = ps.Length;
									j = failures.Length;
								}
							}
						}
					}
				}

				AGEcontrol.Localiser.LocalizeString(resource._GuiDatatableElement.Title, out this.line);
				if (red)
				{
					// Missing resources are wrapped in the "#FF0000#" color markup and others in
					// "#33CDFF#", each closed with "#REVERT#" and preceded by the resource symbol.
					this.warnings = this.warnings.Replace("$Req", AGEmanager.Instance.FetchSymbol(resource.Name) +
						"#FF0000#" + this.line + "#REVERT#");
				}
				else
				{
					this.warnings = this.warnings.Replace("$Req", AGEmanager.Instance.FetchSymbol(resource.Name) +
						"#33CDFF#" + this.line + "#REVERT#");
				}
			}
		}
	}

	/// <summary>
	/// Fills ShipInfoArea from a ship's computed properties. Without a ship instance it builds one
	/// from the design inside a temporary fleet added to currentEmpire. It reads the stats, then
	/// detaches the temporary objects and refreshes the empire so its properties no longer include
	/// them.
	/// </summary>
	private void DisplayShipStats(Empire empire, Ship ship, ShipDesign shipDesign)
	{
		bool tempShip = false;
		if (ship == null)
		{
			// The temporary fleet is created under currentEmpire, so this path needs that field
			// set by the calling branch.
			Diagnostics.Assert(currentEmpire != null);

			// Bouh ; we create temporary objects... Find another way !!
			Fleet fleetTemp = currentEmpire.DepartmentOfDefense.CreateFleetIndirect("TooltipTempFleet", string.Empty, -1);
			ship = shipDesign.CreateShip(-1);
			ship.Fleet = fleetTemp;
			fleetTemp.SimulationObject.AddObject(ship.SimulationObject);
			fleetTemp.SimulationObject.RefreshProperties();
			ship.ResetHealth();
			tempShip = true;
		}

		this.ShipInfoArea.Visible = true;
		this.shipStatsMap.Clear();

		#region calculations
		// Get all values concerning the military power.
		for (int i = 0; i < ship.ShipModules.Length; i++)
		{
			if (ship.ShipModules[i] != null)
			{
				if (!this.shipStatsMap.ContainsKey(ship.ShipModules[i].Module.Category))
				{
					this.shipStatsMap.Add(ship.ShipModules[i].Module.Category, ship.ShipModules[i].GetPropertyValue(SimulationObjectProperties.MilitaryPower));
				}
				else
				{
					this.shipStatsMap[ship.ShipModules[i].Module.Category] += ship.ShipModules[i].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
				}
			}
		}

		// Weapon effective values
		this.PrintShipVariable("WeaponModuleKinetic", this.KineticValue);
		this.PrintShipVariable("WeaponModuleLaser", this.LaserValue);
		this.PrintShipVariable("WeaponModuleMissile", this.MissileValue);

		// Shield effective values
		this.PrintShipVariable("DefenseModuleKinetic", this.DeflectionValue);
		this.PrintShipVariable("DefenseModuleLaser", this.ShieldValue);
		this.PrintShipVariable("DefenseModuleMissile", this.FlakValue);

		// Weapon ranges
		Dictionary<string, WeaponModule> weaponModules = new Dictionary<string, WeaponModule>();
		for (int i = 0; i < ship.ShipModules.Length; i++)
		{
			// Empty module slots are skipped, as in the loop above.
			if (ship.ShipModules[i] != null && ship.ShipModules[i].Module is WeaponModule)
			{
				WeaponModule weaponModule = ship.ShipModules[i].Module as WeaponModule;
				if (!weaponModules.ContainsKey(weaponModule.FullCategory))
				{
					weaponModules.Add(weaponModule.FullCategory, weaponModule);
				}
				else if (weaponModules[weaponModule.FullCategory].Level < weaponModule.Level)
				{
					weaponModules[weaponModule.FullCategory] = weaponModule;
				}
			}
		}
		this.KineticTitle.Text = AGEcontrol.Localiser.LocalizeString("%WeaponModuleKineticTitle");
		this.LaserTitle.Text = AGEcontrol.Localiser.LocalizeString("%WeaponModuleLaserTitle");
		this.MissileTitle.Text = AGEcontrol.Localiser.LocalizeString("%WeaponModuleMissileTitle");
		if (weaponModules.ContainsKey("WeaponModuleKineticShortRange"))
		{
			this.KineticTitle.Text += " " + AGEcontrol.Localiser.LocalizeString("%ShortRangeShortTitle");
		}
		else if (weaponModules.ContainsKey("WeaponModuleKineticMediumRange"))
		{
			this.KineticTitle.Text += " " + AGEcontrol.Localiser.LocalizeString("%MediumRangeShortTitle");
		}
		else if (weaponModules.ContainsKey("WeaponModuleKineticLongRange"))
		{
			this.KineticTitle.Text += " " + AGEcontrol.Localiser.LocalizeString("%LongRangeShortTitle");
		}
		if (weaponModules.ContainsKey("WeaponModuleLaserShortRange"))
		{
			this.LaserTitle.Text += " " + AGEcontrol.Localiser.LocalizeString("%ShortRangeShortTitle");
		}
		else if (weaponModules.ContainsKey("WeaponModuleLaserMediumRange"))
		{
			this.LaserTitle.Text += " " + AGEcontrol.Localiser.LocalizeString("%MediumRangeShortTitle");
		}
		else if (weaponModules.ContainsKey("WeaponModuleLaserLongRange"))
		{
			this.LaserTitle.Text += " " + AGEcontrol.Localiser.LocalizeString("%LongRangeShortTitle");
		}
		if (weaponModules.ContainsKey("WeaponModuleMissileShortRange"))
		{
			this.MissileTitle.Text += " " + AGEcontrol.Localiser.LocalizeString("%ShortRangeShortTitle");
		}
		else if (weaponModules.ContainsKey("WeaponModuleMissileMediumRange"))
		{
			this.MissileTitle.Text += " " + AGEcontrol.Localiser.LocalizeString("%MediumRangeShortTitle");
		}
		else if (weaponModules.ContainsKey("WeaponModuleMissileLongRange"))
		{
			this.MissileTitle.Text += " " + AGEcontrol.Localiser.LocalizeString("%LongRangeShortTitle");
		}

		// Special modules
		int troopsCount = 0;
		int troopsEffectiveCount = 0;
		int fighterCount = 0;
		int fighterEffectiveCount = 0;
		int bomberCount = 0;
		int bomberEffectiveCount = 0;

		// Troop, fighter and bomber counts and effective counts are summed over the modules, each
		// module's value rounded to the nearest whole number first.
		for (int i = 0; i < ship.ShipModules.Length; i++)
		{
			if (ship.ShipModules[i] == null)
			{
				continue;
			}
			if (ship.ShipModules[i].Module.FullCategory == SpecialModule.TroopsSpecialModuleCategory)
			{
				troopsCount += Mathf.RoundToInt(ship.ShipModules[i].GetPropertyValue("Count"));
				troopsEffectiveCount += Mathf.RoundToInt(ship.ShipModules[i].GetPropertyValue("EffectiveCount"));
			}
			else if (ship.ShipModules[i].Module.FullCategory == SpecialModule.FighterSpecialModuleCategory)
			{
				fighterCount += Mathf.RoundToInt(ship.ShipModules[i].GetPropertyValue("Count"));
				fighterEffectiveCount += Mathf.RoundToInt(ship.ShipModules[i].GetPropertyValue("EffectiveCount"));
			}
			else if (ship.ShipModules[i].Module.FullCategory == SpecialModule.BomberSpecialModuleCategory)
			{
				bomberCount += Mathf.RoundToInt(ship.ShipModules[i].GetPropertyValue("Count"));
				bomberEffectiveCount += Mathf.RoundToInt(ship.ShipModules[i].GetPropertyValue("EffectiveCount"));
			}
		}
		// The special module and invasion values are written only with the expansion active. The
		// format fills "$EffectiveCount" before "$Count".
		if (DLC.ExpansionPack.Activated)
		{
			string valueFormat = AGEcontrol.Localiser.LocalizeString("%SpecialModuleValueFormat");
			this.TroopsValue.Text = valueFormat.Replace("$EffectiveCount", troopsEffectiveCount.ToString()).Replace("$Count", troopsCount.ToString());
			this.FightersValue.Text = valueFormat.Replace("$EffectiveCount", fighterEffectiveCount.ToString()).Replace("$Count", fighterCount.ToString());
			this.BombersValue.Text = valueFormat.Replace("$EffectiveCount", bomberEffectiveCount.ToString()).Replace("$Count", bomberCount.ToString());
			this.InvasionValue.Text = Mathf.RoundToInt(ship.GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion)) + AGEmanager.Instance.FetchSymbol("MilitaryPowerInvasion");
		}

		// Armor values
		// BEGIN temp
		float totalArmorPlating = 0.0f;
		AGEcontrol.Localiser.LocalizeString("%ArmorStrengthFormat", out this.ArmorValue.Text);
		// Armor is the sum of the MaxHealth modifier contributions whose source is tagged as a
		// support module. It is computed only when the ship has a "SupportModuleArmor" category,
		// and shows 0 otherwise.
		if (this.shipStatsMap.ContainsKey("SupportModuleArmor"))
		{
			SimulationObjectProperty health = ship.SimulationObject.GetProperty(SimulationObjectProperties.MaxHealth);
			for (int i = 0; i < health.PropertyModifiers.Count; i++)
			{
				if (health.PropertyModifiers[i].Source.Tags.Contains(SupportModule.SupportModuleFamily))
				{
					totalArmorPlating += health.PropertyModifiers[i].IntermediateResult;
				}
			}
			this.ArmorValue.Text = this.ArmorValue.Text.Replace("$HitPoints", GuiHelpers.FormatTooltip(totalArmorPlating));
		}
		else
		{
			this.ArmorValue.Text = this.ArmorValue.Text.Replace("$HitPoints", "0");
		}
		// END temp
		if (this.CommandValue != null)
		{
			this.CommandValue.Text = ship.GetPropertyValue(SimulationObjectProperties.CommandPoint).ToString();
		}
		AGEcontrol.Localiser.LocalizeString("%EngineSpeedFormat", out this.SpeedValue.Text);
		this.SpeedValue.Text = this.SpeedValue.Text.Replace("$Speed", GuiHelpers.FormatTooltip(ship.GetPropertyValue(SimulationObjectProperties.Speed)));
		AGEcontrol.Localiser.LocalizeString("%ShipHitPointsFormat", out this.HPValue.Text);
		float hit_p = ship.GetPropertyValue(SimulationObjectProperties.Health);
		float hit_m = ship.GetPropertyValue(SimulationObjectProperties.MaxHealth);
		this.HPValue.Text = this.HPValue.Text.Replace("$Current", GuiHelpers.FormatTooltip(hit_p));
		this.HPValue.Text = this.HPValue.Text.Replace("$Max", GuiHelpers.FormatTooltip(hit_m));

		// Ship XP
		if (tempShip == true)
		{
			this.LevelTitle.Visible = false;
			this.LevelValue.Visible = false;
			Fleet fleetTemp = ship.Fleet;
			fleetTemp.SimulationObject.RemoveObject(ship.SimulationObject);
			currentEmpire.SimulationObject.RemoveObject(fleetTemp.SimulationObject);
			currentEmpire.RefreshLocalProperties(true);
		}
		else
		{
			this.LevelTitle.Visible = true;
			this.LevelValue.Visible = true;
			AGEcontrol.Localiser.LocalizeString("%ShipLevelFormat", out this.LevelValue.Text);
			float levelValue = ship.GetPropertyValue(SimulationObjectProperties.Level);
			float currentXPValue = ship.GetPropertyValue(SimulationObjectProperties.CurrentXP);
			this.LevelValue.Text = this.LevelValue.Text.Replace("$Level", GuiHelpers.FormatTooltip(levelValue + 1.0f));
			this.LevelValue.Text = this.LevelValue.Text.Replace("$Current", GuiHelpers.FormatTooltip(currentXPValue));
		}
		#endregion
	}

	private void DisplayEvacuationShipStats(Ship ship)
	{
		this.EvacuationShipArea.Visible = true;
		// The onboard population shown is the extra population plus the design's colonization
		// module count, rounded to the nearest whole number.
		float ColonizationPoints = ship.ShipDesign.GetColonizationModuleCount();
		this.OnboardPopulationValue.Text = Mathf.Round(ship.ExtraPopulationOnBoard + ColonizationPoints).ToString();

		// planatery improvements
		this.OnboardImprovementsNumber.Text = ship.StarSystemImprovements.Count.ToString();
		// create additional controls if needed
		for (int i = OnboardImprovementsTable.GetChildrenControls().Count; i < ship.StarSystemImprovements.Count && i < MaxEvacuationImprovements; i++)
		{
			Transform newImprovementControl = Instantiate(this.OnboardImprovementPrefab) as Transform;
			newImprovementControl.parent = this.OnboardImprovementsTable.transform;
			newImprovementControl.name = "Improvement" + i.ToString("D2");
			newImprovementControl.GetComponent<AGEcontrol>().Init();
			newImprovementControl.GetComponent<AGEcontrol>().Z = 0.99f;
		}

		IConstructibleElementDatatable constructibleElementDatatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();
		int visibleControlsCount = 0;
		// initialize controls
		for (int i = 0; i < OnboardImprovementsTable.GetChildrenControls().Count; i++)
		{
			// Slots 0 to 14 show improvement icons. When there are at least 16 improvements, slot
			// 15 shows "+N" with N = count − 16 + 1. For example, 20 improvements show 15 icons
			// and "+5".
			if (i < ship.StarSystemImprovements.Count && i < 15)
			{
				this.OnboardImprovementsTable.GetChildrenControls()[i].Visible = true;
				ConstructibleElement currentImprovement = constructibleElementDatatable.GetValue(ship.StarSystemImprovements[i].Name);
				this.OnboardImprovementsTable.GetChildrenControls()[i].Image = AGEmanager.Instance.FindDynamicTexture(currentImprovement._GuiDatatableElement.Icon.Small);
				this.OnboardImprovementsTable.GetChildrenControls()[i].Text = string.Empty;
				visibleControlsCount++;
			}
			else if (ship.StarSystemImprovements.Count >= MaxEvacuationImprovements && i == 15)
			{
				this.OnboardImprovementsTable.GetChildrenControls()[i].Visible = true;
				this.OnboardImprovementsTable.GetChildrenControls()[i].Image = null;
				this.OnboardImprovementsTable.GetChildrenControls()[i].Text = "+" + (ship.StarSystemImprovements.Count - MaxEvacuationImprovements + 1);
				visibleControlsCount++;
			}
			else
			{
				this.OnboardImprovementsTable.GetChildrenControls()[i].Visible = false;
			}
		}

		if (visibleControlsCount == 0)
		{
			this.OnboardImprovementsArea.Position.height = 0;
		}
		else
		{
			AGEformTable formTable = OnboardImprovementsTable.GetComponent<AGEformTable>();
			// Rows are the visible count divided by the children per row, rounded up. For example,
			// 7 visible with 3 per row gives 3 rows. The area must be at least one child wide, or
			// the per-row count is zero and the division fails.
			int childrenPerRow = Mathf.FloorToInt(this.OnboardImprovementsArea.GetPrivatePosition().width / formTable.ChildWidth);
			int rowsCount;
			if (visibleControlsCount % childrenPerRow == 0)
			{
				rowsCount = visibleControlsCount / childrenPerRow;
			}
			else
			{
				rowsCount = 1 + visibleControlsCount / childrenPerRow;
			}
			// Height is top and bottom margin plus rows × child height plus spacing between rows.
			// With no visible slot the area collapses to 0. The outer area adds its anchor's top
			// margin.
			this.OnboardImprovementsArea.Position.height = formTable.VerticalMargin + (rowsCount - 1) * formTable.VerticalSpacing + rowsCount * formTable.ChildHeight + formTable.VerticalMargin;
		}
		this.EvacuationShipArea.Position.height = this.OnboardImprovementsArea.GetComponent<AGEformAnchor>().PixelMarginTop + this.OnboardImprovementsArea.Position.height;
	}

	/// <summary>
	/// Writes a category's summed military power with the military power symbol. A category with no
	/// modules on the ship shows "0".
	/// </summary>
	private void PrintShipVariable(string variable, AGEcontrol target)
	{
		if (this.shipStatsMap.ContainsKey(variable))
		{
			target.Text = GuiHelpers.FormatTooltip(this.shipStatsMap[variable]) + AGEmanager.Instance.FetchSymbol("MilitaryPower");
		}
		else
		{
			target.Text = "0" + AGEmanager.Instance.FetchSymbol("MilitaryPower");
		}
	}

	/// <summary>
	/// Fills title, icon, description, unlocks and cost from a technology. It adds research-state
	/// and prerequisite warnings only when the given empire is the local player's. The Technology
	/// and Trait branches both call it.
	/// </summary>
	private void PrintTechnologyTooltip(Technology tech, Empire empire)
	{
		// Get technology datatable given for requirement
		ITechnologyElementDatatable technologyDatatable = _Datatables.GetDatatable<ITechnologyElementDatatable>();

		// Title
		this.elementTitle = tech._GuiDatatableElement.Title;
		// Icon
		this.icon = tech._GuiDatatableElement.Icon;
		// Description
		this.description = tech._GuiDatatableElement.Description;

		// Unlocks
		for (int i = 0; i < tech.Unlockables.Length; i++)
		{
			Technology.Unlockable unlockable = tech.Unlockables[i];
			// Hidden unlockables are skipped entirely. An unlockable found in neither the
			// constructible table nor the GUI info table adds no text but still adds its newline.
			if (unlockable.AccessAttribute == Technology.Unlockable.Access.Hidden)
			{
				continue;
			}

			IConstructibleElementDatatable constructibleElementDatatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();
			ConstructibleElement constructibleElement = constructibleElementDatatable.GetValue(tech.Unlockables[i]);
			if (constructibleElement != null)
			{
				AGEcontrol.Localiser.LocalizeString(constructibleElement._GuiDatatableElement.Title, out this.line);
				this.unlocks = this.unlocks + this.line;
			}
			else
			{
				_GuiDatatableElement element = this.guiInfoDatatable.GetValue(tech.Unlockables[i]);
				if (element != null)
				{
					AGEcontrol.Localiser.LocalizeString(element.Title, out this.line);
					this.unlocks = this.unlocks + this.line;
				}
			}

			// A newline follows every entry except the last by index. When the last entry is
			// hidden, the text ends with a newline, which SetTooltipContent trims before display.
			if (i < tech.Unlockables.Length - 1)
			{
				this.unlocks += "\n";
			}
		}

		// Cost
		Empire localEmpire = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		AGEcontrol.Localiser.LocalizeString("%TechnologyResearchCost", out this.line);
		this.line = this.line.Replace("$Cost", tech.GetCost(localEmpire, null) + " " + AGEmanager.Instance.FetchSymbol(SimulationObjectProperties.Science));
		this.cost = this.cost + this.line;

		if (empire != null && localEmpire == empire)
		{
			// Warnings or advices
			// State
			Technology.State state = empire.DepartmentOfScience.GetTechnologyState(tech);
			if (state == Technology.State.InProgress)
			{
				AGEcontrol.Localiser.LocalizeString("%TechnologyInProgress", out this.line);
			}
			else if (state == Technology.State.Queued)
			{
				AGEcontrol.Localiser.LocalizeString("%TechnologyQueued", out this.line);
			}
			else if (state == Technology.State.Researched)
			{
				AGEcontrol.Localiser.LocalizeString("%TechnologyResearched", out this.line);
			}
			else if (state == Technology.State.Unknown)
			{
				AGEcontrol.Localiser.LocalizeString("%TechnologyUnknown", out this.line);
			}
			else if (state == Technology.State.Available)
			{
				AGEcontrol.Localiser.LocalizeString("%TechnologyAvailable", out this.line);
			}
			else if (state == Technology.State.Forbidden)
			{
				AGEcontrol.Localiser.LocalizeString("%TechnologyForbidden", out this.line);
			}
			this.warnings = this.warnings + this.line;

			// Dependancy
			if (tech.TechnologiesPrerequisites.Length > 0)
			{
				// Each prerequisite technology is appended in the requirement format with its
				// localized title, with no separator between entries.
				for (int i = 0; i < tech.TechnologiesPrerequisites.Length; i++)
				{
					AGEcontrol.Localiser.LocalizeString("%RequirementFormat", out this.line);
					Technology require = technologyDatatable.GetValue(tech.TechnologiesPrerequisites[i]);
					this.warnings = this.warnings + this.line.Replace("$Req", AGEcontrol.Localiser.LocalizeString(require._GuiDatatableElement.Title));
				}
			}
		}
	}
	#endregion
}
