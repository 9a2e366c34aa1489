/*
 * Shows one game event message in a panel and builds the icon and tooltip for event messages.
 * Refresh splits CurrentEvent.Message.Body on ';' and branches on the message Subject: a wonder
 * discovery, a first contact, or the general path that looks up an achievement and fills the
 * title, description, image, effect lists and, for interactive events, a table of option toggles.
 * Each branch ends with RefreshPanelDimensions, which resizes the panel. It needs the sizes that
 * Load records, so Load must run first. Clicking an option toggle calls OnSelectOptionCB, which
 * stores selectedOptionIndex, and the validate callback sends that index as an order to the
 * current empire. ConfigureEventIcon repeats the same achievement lookup to choose the icon
 * texture, caption and tooltip text.
 */
using UnityEngine;
//MODDING BEGIN
using System.Collections.Generic;
//MODDING END

public class GameEventPanel : EventPanel
{
	// General
	public AGEcontrol GameEventBackground = null;
	public AGEcontrol GameEventOptionalPanelBackground = null;
	public AGEcontrol GameEventTitle = null;
	public AGEcontrol GameEventImage = null;
	public AGEformAnchor DescriptionBackdropAnchor = null;

	// Common part
	public AGEcontrolScrollView GameEventScrollview;
	public AGEcontrol GameEventDescription = null;
	public AGEcontrol GameEventDescriptionBackground = null;

	/// <summary>
	/// Controls for the effects of the event itself. Refresh fills them through GeneralEffectMapper
	/// and hides them when there is nothing to list.
	/// </summary>
	public AGEcontrol GeneralEffectsTitle = null;
	public AGEcontrolScrollView GeneralEffectsScrollview = null;
	public AGEcontrol GeneralEffectTable = null;
	public EffectMapper GeneralEffectMapper = null;

	/// <summary>
	/// Controls for the effects and description of the option that is currently selected.
	/// DisplaySelectedEventOption fills them through OptionalEffectMapper.
	/// </summary>
	public AGEcontrol OptionalEffectsTitle = null;
	public AGEcontrolScrollView OptionalEffectsScrollview = null;
	public AGEcontrol OptionalEffectsDescriptionBackground = null;
	public AGEcontrolScrollView OptionalEffectsDescriptionScrollview = null;
	public AGEcontrol OptionalEffectsDescription = null;
	public AGEcontrol OptionalEffectTable = null;
	public EffectMapper OptionalEffectMapper = null;

	/// <summary>
	/// OptionsTable holds one row per option, built from OptionPrefab. Rows are created on demand
	/// in Refresh and reused on later refreshes, and only UnloadGame destroys them.
	/// </summary>
	public AGEcontrol OptionsTitle = null;
	public AGEcontrolScrollView OptionsScrollview;
	public AGEcontrol OptionsTable = null;
	public AGEcontrolButton SelectOptionButton;

	public Transform EffectPrefab = null;
	public Transform OptionPrefab = null;

	/// <summary>
	/// These textures are only read in ConfigureEventIcon, where each one is looked up again
	/// through FindDynamicTexture by its name.
	/// </summary>
	public Texture2D NarrativeEventTexture;
	public Texture2D RandomEventTexture;
	public Texture2D ExplorationEventTexture;
	public Texture2D WonderEventTexture;
	public Texture2D EmpireDeathTexture;
	public Texture2D FirstContactImage;
	public Texture2D CaptionNewEventTexture;
	public Texture2D CaptionEventSummaryTexture;

	private string tooltipText = null;

	/// <summary>
	/// Layout sizes that Load takes from the controls as laid out. RefreshPanelDimensions starts
	/// from them on every call, so one resize does not build on the last one.
	/// </summary>
	private float topMargin;
	private float maxHeight;
	private float minHeight;
	private float maxWidth;
	private float minWidth;
	private float initialGameEventScrollviewHeight;
	private float initialGeneralEffectsScrollviewHeight;

    /// <summary>
    /// Set from Message.To in the general branch of Refresh and cleared at the start of each
    /// Refresh. The wonder and first contact branches leave it null, and the validate callback then
    /// returns without sending an order.
    /// </summary>
    private Empire currentEmpire = null;
    /// <summary>
    /// Index into the event's AvailableOptions. Refresh resets it to -1, which
    /// DisplaySelectedEventOption treats as no selection, and then sets it to the default option
    /// when options are shown.
    /// </summary>
    private int selectedOptionIndex;
    /// <summary>
    /// Only assigned in the general branch of Refresh. Both GUI callbacks read it to reach the
    /// interactive event.
    /// </summary>
    private AchievementDatatableElement currentAchievement;

	public GameEventPanel() : base()
	{
	}

    #region GUI Callbacks
    /// <summary>
    /// Makes the option toggles act as a radio group: every row's toggle is switched off except the
    /// clicked one. The index stored in that toggle's OnSwitchData by Refresh becomes
    /// selectedOptionIndex. For example, clicking the toggle whose data is "2" selects option 2 and
    /// redraws that option's effects.
    /// </summary>
    public void OnSelectOptionCB(GameObject button)
    {
        // Check if the current information has been set
        if (currentAchievement == null) return;
        // Only interactive events have options, so other achievements end the callback here.
        AchievementDatatableElement_InteractiveEvent interactiveEvent = currentAchievement as AchievementDatatableElement_InteractiveEvent;
        if (interactiveEvent == null) return;

        AGEcontrolToggle toggle = button.GetComponent<AGEcontrolToggle>();
        // The loop covers every row in the table, hidden rows included, so leftover rows from a
        // larger earlier event are switched off too.
        for (int index = 0; index < OptionsTable.GetChildrenControls().Count; index++)
        {
            EventOption eventOption = OptionsTable.GetChildrenControls()[index].GetComponent<EventOption>();

            if (eventOption.OptionToggle != toggle)
            {
                eventOption.OptionToggle.State = false;
            }
            else
            {
                eventOption.OptionToggle.State = true;
                // Update the selected event
                selectedOptionIndex = int.Parse(eventOption.OptionToggle.OnSwitchData);
            }
        }

        // Refreshes the optional effects and description for the new index. An index outside
        // AvailableOptions hides those controls instead.
        DisplaySelectedEventOption(interactiveEvent, selectedOptionIndex);
    }

    /// <summary>
    /// Turns the chosen option into an order for the empire stored by Refresh, then closes the
    /// panel through OnDismissCB. It needs the achievement to be interactive and currentEmpire to
    /// be set; otherwise nothing is sent and the panel stays open.
    /// </summary>
    public void OnValidInteractiveEventOptionCB(GameObject obj)
    {
        if (currentAchievement == null) return;
        AchievementDatatableElement_InteractiveEvent interactiveEvent = currentAchievement as AchievementDatatableElement_InteractiveEvent;
        if (interactiveEvent == null) return;
        if (currentEmpire == null) return;

        //MODDING BEGIN
        AchievementDatatableElement_ExplorationEvent explorationAchievementEvent = interactiveEvent as AchievementDatatableElement_ExplorationEvent;
        // Exploration events are ordered by the event name, the option index and their star system
        // index. Other interactive events are ordered by their UID and the option index.
        if (explorationAchievementEvent != null)
        {
            currentEmpire.DepartmentOfTheInterior.OrderSelectExplorationEventOption((string)interactiveEvent.Name, selectedOptionIndex, explorationAchievementEvent.StarSystemIndex);
        }
        else
        {
            currentEmpire.DepartmentOfTheInterior.OrderSelectInteractiveEventOption(interactiveEvent.UID, selectedOptionIndex);
        }
        //MODDING END

        OnDismissCB(obj);
    }
    #endregion

    #region Hide/Display

	/// <summary>
	/// After the base load, replaces EventTypes with the subjects that Refresh and
	/// ConfigureEventIcon branch on. It then records the layout sizes and initialises both effect
	/// mappers, so it must run before any Refresh.
	/// </summary>
	public override void Load()
	{
		base.Load();

		//MODDING BEGIN
		EventTypes = new string[] { 
			"Event.RandomEvent",
			"Event.NarrativeEvent",
			"Event.WonderDiscoveryEvent",
			"Event.FirstContact",
			"Event.EventFinished",
			"Event.RandomEventSummary",
			"Event.ExternalEventSummary",
			"Event.ExplorationEvent",
			"Event.ExplorationEventSummary",
			"Event.ExternalExplorationEventSummary"};
		//MODDING END

		topMargin = GameEventImage.Position.height;
		// minHeight is the laid-out height minus the general effects block and its 4-pixel gap.
		// For example, a height of 500 with a 120-pixel scrollview and a 24-pixel title gives 500
		// - 120 - 24 - 4 = 352.
		maxHeight =	AGEcontrol.Position.height;
			minHeight = maxHeight - GeneralEffectsScrollview.Position.height - GeneralEffectsTitle.Position.height - 4;

		minWidth = AGEcontrol.Position.width;
		// maxWidth adds the image width and a 4-pixel gap to the base width.
		// RefreshPanelDimensions switches to it when the options column is visible.
		maxWidth = AGEcontrol.Position.width + GameEventImage.Position.width + 4;

		// The options layout shrinks these two scrollviews, so their original heights are kept
		// here for RefreshPanelDimensions to restore.
		initialGameEventScrollviewHeight = GameEventScrollview.Position.height;
		initialGeneralEffectsScrollviewHeight = GeneralEffectsScrollview.Position.height;

		// Both mappers build their entries from the same EffectPrefab, but into separate tables.
		GeneralEffectMapper.Init(GeneralEffectTable, EffectPrefab, name, true);
		OptionalEffectMapper.Init(OptionalEffectTable, EffectPrefab, name, true);
	}

	/// <summary>
	/// Option rows persist between refreshes, so they are destroyed here before the base unload,
	/// and the next game starts with an empty table.
	/// </summary>
	public override void UnloadGame()
	{
		OptionsTable.DestroyAllChildren();
 
		base.UnloadGame();
	}

	/// <summary>
	/// After the base hide, frees the dynamic texture by the image's name and drops the reference.
	/// This runs only when an image is set, so hiding twice does not release it twice.
	/// </summary>
	public override void Hide()
	{
		base.Hide(); 

		//Release GameEventImage texture.
		if (GameEventImage.Image != null)
		{
			AGEmanager.Instance.ReleaseDynamicTexture(GameEventImage.Image.name);
		    GameEventImage.Image = null;
		}
	}

	/// <summary>
	/// Picks one of three paths by Message.Subject: the wonder discovery, any subject other than
	/// first contact, or first contact. The second path covers random, narrative, finished, summary
	/// and exploration events through an achievement lookup.
	/// </summary>
	public override void Refresh()
	{
		Diagnostics.Assert(null != CurrentEvent);
		Diagnostics.Assert(null != CurrentEvent.Message);

		//MODDING BEGIN
		selectedOptionIndex = -1;
		//MODDING END
		currentEmpire = null;

		// A wonder message body must hold exactly two fields: a star system index and a wonder
		// key. For example, "3;Name" reads star system 3 and the localisation keys "%NameTitle"
		// and "%NameDescription".
		if (CurrentEvent.Message.Subject == "Event.WonderDiscoveryEvent")
		{
			string[] parameters = CurrentEvent.Message.Body.Split(';');
			Diagnostics.Assert(parameters != null && parameters.Length == 2);

			// Scroll positions are reset before new text is loaded, so the previous event's scroll
			// state does not carry over.
			GameEventScrollview.ResetUp();
			GeneralEffectsScrollview.ResetUp();
			OptionalEffectsScrollview.ResetUp();

			AGEcontrol.Localiser.LocalizeString("%WonderDiscoveryEventTitle", out GameEventTitle.Text);

			//MODDING BEGIN
			int starSystemIndex = int.Parse(parameters[0]);
			string wonderNameFormat = parameters[1];

			IGameService gameService = _Services.GetService<IGameService>();
			// The parsed index is used directly to index StarSystems, without a range check.
			StarSystem starSystem = gameService.Game.Galaxy.StarSystems[starSystemIndex];

			Diagnostics.Assert(starSystem != null);

			// The panel title uses the exploration format, with the system's localized name put in
			// place of $SystemName.
			PanelTitle.Text = AGEcontrol.Localiser.LocalizeString("%ExplorationEventFormat");
			PanelTitle.Text = PanelTitle.Text.Replace("$SystemName", starSystem.LocalizedName);
			//MODDING END

			GameEventTitle.Text = GameEventTitle.Text.Replace("$WonderName", AGEcontrol.Localiser.LocalizeString("%" + wonderNameFormat + "Title").ToUpper());
			GameEventDescription.Text = AGEcontrol.Localiser.LocalizeString("%" + wonderNameFormat + "Description");

			GeneralEffectsTitle.Visible = false;
			GeneralEffectsScrollview.Visible = false;
		    // Starts the panel at the collapsed height, because the general effects block is
		    // hidden for wonders. RefreshPanelDimensions recomputes the size at the end of the
		    // branch.
		    AGEcontrol.Position.height = minHeight;

			OptionsScrollview.Visible = false;
			OptionsTitle.Visible = false;

			OptionalEffectsTitle.Visible = false;
			OptionalEffectsScrollview.Visible = false;
			OptionalEffectsDescriptionBackground.Visible = false;
			OptionalEffectsDescriptionScrollview.Visible = false;

			SelectOptionButton.Visible = false;
			dismissButton.Visible = true;

			//MODDING BEGIN
			IGuiInfoDatatable infoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
			Diagnostics.Assert(infoDatatable != null);

			// The image comes from the GUI info datatable entry named by the wonder key. A fixed
			// resource path is the fallback when no entry exists, and the image is hidden if
			// neither load yields a texture.
			_GuiDatatableElement eventData = null;
			Texture2D imageTexture = null;
			if (infoDatatable.TryGetValue(wonderNameFormat, out eventData))
			{
				imageTexture = Resources.Load(eventData.Icon.Large) as Texture2D;
			}
			else
			{
				imageTexture = Resources.Load("Gui/DynamicBitmaps/Events/ExplorationEventWonderDiscovery") as Texture2D;
			}
			//MODDING END

			if (imageTexture != null)
			{
				GameEventImage.Visible = true;
				GameEventImage.Image = imageTexture;
			}
			else
			{
				GameEventImage.Visible = false;
			}

			// Called after all Visible flags are set, because the resize reads them to choose a
			// layout.
			RefreshPanelDimensions();
			}
		else if (CurrentEvent.Message.Subject != "Event.FirstContact")
		{
		    // The first body field holds a UID or datatable name. The three exploration subjects
		    // also need a second field, the star system index, as the assert below checks.
		    string[] parameters = CurrentEvent.Message.Body.Split(';');
			Diagnostics.Assert(parameters != null && parameters.Length > 0);

			GameEventScrollview.ResetUp();
			GeneralEffectsScrollview.ResetUp();
			OptionalEffectsScrollview.ResetUp();

		    AchievementDatatableElement_Event achievementEvent = null;
			IGameService gameService = _Services.GetService<IGameService>();
			Diagnostics.Assert(gameService != null);

			//MODDING BEGIN
			int index = CurrentEvent.Message.To;
			Empire targetEmpire = gameService.Game.Galaxy.Empires[index];
			currentEmpire = targetEmpire;

			// Random events and their summaries are found by the UID in parameters[0], and
			// exploration subjects by the star system in parameters[1]. Any other subject, such as
			// narrative or finished events, is read from the achievement datatable under the name
			// in parameters[0].
			if (CurrentEvent.Message.Subject == "Event.RandomEvent" || CurrentEvent.Message.Subject == "Event.RandomEventSummary")
			{
				achievementEvent = gameService.Game.AchievementManager.GetCurrentAchievementByUID(int.Parse(parameters[0])) as AchievementDatatableElement_Event;
			}
			else if (CurrentEvent.Message.Subject == "Event.ExternalEventSummary")
			{
				int fromIndex = CurrentEvent.Message.From;
				Empire fromEmpire = gameService.Game.Galaxy.Empires[fromIndex];

				achievementEvent = gameService.Game.AchievementManager.GetCurrentAchievementByUID(int.Parse(parameters[0])) as AchievementDatatableElement_Event;
			}
			else if (CurrentEvent.Message.Subject == "Event.ExplorationEvent" ||
				CurrentEvent.Message.Subject == "Event.ExplorationEventSummary" ||
				CurrentEvent.Message.Subject == "Event.ExternalExplorationEventSummary")
			{
				Diagnostics.Assert(parameters.Length >= 2, "[GameEventPanel] Refresh: the event type " + CurrentEvent.Message.Subject + " needs 2 parameters to be computed");
				achievementEvent = gameService.Game.AchievementManager.GetCurrentExplorationAchievementByStarSystem(int.Parse(parameters[1])) as AchievementDatatableElement_Event;
			}
			else
			{
				IAchievementElementDatatable achievementDatatable = _Datatables.GetDatatable<IAchievementElementDatatable>();
				Diagnostics.Assert(achievementDatatable != null);

				achievementEvent = (achievementDatatable as IDatatable<AchievementDatatableElement>).GetValue(parameters[0]) as AchievementDatatableElement_Event;
			}
			// Stored for OnSelectOptionCB and the validate callback.
			currentAchievement = achievementEvent;
			//MODDING END

			Diagnostics.Assert(achievementEvent != null);

			AGEcontrol.Localiser.LocalizeString(achievementEvent._GuiDatatableElement.Title, out GameEventTitle.Text);

			//MODDING BEGIN
			GeneralEffectsTitle.Text = AGEcontrol.Localiser.LocalizeString("%VariableEffects");
			//MODDING END

			AGEcontrol.Localiser.LocalizeString(achievementEvent._GuiDatatableElement.Description, out GameEventDescription.Text);

			// With a large icon, the description backdrop is pushed below the image by topMargin.
			// Without one, the image is hidden and the backdrop's left margin is cleared.
			if (!string.IsNullOrEmpty(achievementEvent._GuiDatatableElement.Icon.Large))
			{
				GameEventImage.Visible = true;
				GameEventImage.Image = AGEmanager.Instance.FindDynamicTexture(achievementEvent._GuiDatatableElement.Icon.Large, false);
				DescriptionBackdropAnchor.PixelMarginTop = topMargin;
			}
			else
			{
				GameEventImage.Visible = false;
				DescriptionBackdropAnchor.PixelMarginLeft = 0;
			}

			//MODDING BEGIN
			GameEventDescription.Text = GameEventDescription.Text.Replace("$Empire", GuiHelpers.GetFactionName(currentEmpire.Player.Faction, true));
			//MODDING END

			if (CurrentEvent.Message.Subject != "Event.EventFinished")
			{
				//MODDING BEGIN
				List<AchievementEffect> effects;
				// The four subjects containing "Summary" list only the effects applied to
				// currentEmpire, with no scope text. The other subjects list all the event's
				// effects with their scope.
				bool displayScope = true;
				if (CurrentEvent.Message.Subject.Contains("Summary"))
				{
					effects = achievementEvent.GetEffectsThatAreAppliedTo(currentEmpire, false);
					displayScope = false;
				}
				else
				{
					effects = achievementEvent.Effects;
				}

				// A null or empty effect list hides the general effects block, and the resize then
				// keeps the collapsed height.
				if (effects != null && effects.Count > 0)
				{
					GeneralEffectMapper.ResetEffects();
					GenerateEffects(GeneralEffectMapper, effects, displayScope);

					GeneralEffectsTitle.Visible = true;
					GeneralEffectsScrollview.Visible = true;
				}
				else
				{
					GeneralEffectsTitle.Visible = false;
					GeneralEffectsScrollview.Visible = false;
				}
				//MODDING END
			}
			else
			{
				// Finished events show no effects.
				GeneralEffectsTitle.Visible = false;
				GeneralEffectsScrollview.Visible = false;
			}

			//MODDING BEGIN
			if (achievementEvent is AchievementDatatableElement_InteractiveEvent && !CurrentEvent.Message.Subject.Contains("Summary"))
			{
				AchievementDatatableElement_InteractiveEvent interactiveEvent = achievementEvent as AchievementDatatableElement_InteractiveEvent;
				Diagnostics.Assert(interactiveEvent != null, "[GameEventPanel] Refresh: the event " + achievementEvent.Name + " is not interactive");
				
				List<AchievementDatatableElement_EventOption> eventOptions = interactiveEvent.AvailableOptions;
				if (eventOptions.Count > 0)
				{
					// This loop only adds the rows that are missing, starting at the current row
					// count. For example, with 2 rows already built and 4 options, it creates
					// Option2 and Option3.
					int defaultOptionIndex = interactiveEvent.GetDefaultOptionIndex();
					for (int eventOptionIndex = OptionsTable.GetChildrenControls().Count; eventOptionIndex < eventOptions.Count; eventOptionIndex++)
				{
					 Transform newOption = (Transform)Instantiate(OptionPrefab);
					newOption.parent = OptionsTable.transform;
					newOption.name = "Option" + eventOptionIndex;

					//Init prefab
					newOption.GetComponent<AGEcontrol>().Init();
				}

					 // Every visible row is filled with its option and wired to call
					 // OnSelectOptionCB on this object, with its own index as a string in
					 // OnSwitchData. Only the default option starts switched on, and rows beyond
					 // the option count are hidden.
					 for (int eventOptionIndex = 0; eventOptionIndex < OptionsTable.GetChildrenControls().Count; eventOptionIndex++)
					 {
						 AGEcontrol child = OptionsTable.GetChildrenControls()[eventOptionIndex];

						 if (eventOptionIndex < eventOptions.Count)
						 {
							 child.Visible = true;

							 EventOption eventOption = child.GetComponent<EventOption>();

							 eventOption.SetContent(eventOptions[eventOptionIndex]);
							 eventOption.OptionToggle.OnSwitchMethod = "OnSelectOptionCB";
							 eventOption.OptionToggle.OnSwitchObject = this.gameObject;
							 eventOption.OptionToggle.OnSwitchData = eventOptionIndex.ToString();

							 if (eventOptionIndex == defaultOptionIndex)
							 {
								 eventOption.OptionToggle.State = true;
							 }
							 else
							 {
								 eventOption.OptionToggle.State = false;
							 }
						 }
						 else
						 {
							 child.Visible = false;
						 }
					 }

					 // Exploration events hide the option description area.
					 // DisplaySelectedEventOption applies the same rule when the selection
					 // changes.
					 if (interactiveEvent is AchievementDatatableElement_ExplorationEvent)
					 {
						 OptionalEffectsDescriptionBackground.Visible = false;
						 OptionalEffectsDescriptionScrollview.Visible = false;
					 }
					 else
					 {
						 OptionalEffectsDescriptionBackground.Visible = true;
						 OptionalEffectsDescriptionScrollview.Visible = true;
					 }
					 OptionsScrollview.Visible = true;
					 OptionsTitle.Visible = true;

					 // Preset to the default, so validating without clicking sends the default
					 // option.
					 selectedOptionIndex = defaultOptionIndex;
					 DisplaySelectedEventOption(interactiveEvent, defaultOptionIndex);

					 // The dismiss button is hidden while a choice is shown, and the select button
					 // takes its place.
					 SelectOptionButton.Visible = true;
					 dismissButton.Visible = false;
				 }
				 else
				 {
					 // An interactive event with no available options is laid out like a plain
					 // event, with only the dismiss button.
					 OptionsScrollview.Visible = false;
					 OptionsTitle.Visible = false;

					 OptionalEffectsDescriptionScrollview.Visible = false;
					 OptionalEffectsDescriptionBackground.Visible = false;

					 SelectOptionButton.Visible = false;
					 dismissButton.Visible = true;

					 OptionalEffectsTitle.Visible = false;
					 OptionalEffectsScrollview.Visible = false;
				 }

			}
			else
			{
				OptionsScrollview.Visible = false;
				OptionsTitle.Visible = false;

				OptionalEffectsDescriptionScrollview.Visible = false;
				OptionalEffectsDescriptionBackground.Visible = false;
				OptionalEffectsTitle.Visible = false;
			    OptionalEffectsScrollview.Visible = false;

				SelectOptionButton.Visible = false;
				dismissButton.Visible = true;
			}

			// The resize must follow the visibility changes above, and the panel title is set last
			// from the subject.
			RefreshPanelDimensions();

			//Update the general information about the panel
			RefreshPanelGeneralInformation(achievementEvent);
			//MODDING END
			}
		else if (CurrentEvent.Message.Subject == "Event.FirstContact")
			{
			// This branch does not call RefreshPanelGeneralInformation, so the title key is set
			// here.
			PanelTitle.Text = "%GameEventTitle";

			string[] parameters = CurrentEvent.Message.Body.Split(';');
			Diagnostics.Assert((parameters != null) && (parameters.Length > 0));

			GameEventScrollview.ResetUp();
			GeneralEffectsScrollview.ResetUp();
			OptionalEffectsScrollview.ResetUp();

			// Set the title
			AGEcontrol.Localiser.LocalizeString("%FirstContactTitle", out GameEventTitle.Text);

			// Set the description
			AGEcontrol.Localiser.LocalizeString("%FirstContactFormat", out GameEventDescription.Text);

			// Get the other player name 
			int index;
			// On a parse failure the error is logged and execution continues. TryParse leaves
			// index at 0, so the first empire's name is used.
			if (int.TryParse(parameters[0], out index) == false)
			{
				Diagnostics.LogError("Unable to parse in int the parameter " + parameters[0]);
				}

			IGameService gameService = _Services.GetService<IGameService>();
			Empire empire = gameService.Game.Galaxy.Empires[index];
			Diagnostics.Assert(empire != null);

			//MODDING BEGIN
			GameEventDescription.Text = GameEventDescription.Text.Replace("$OtherEmpire", GuiHelpers.GetEmpireName(empire.Player, empire.Player.Faction));
			//MODDING END

			GeneralEffectsTitle.Visible = false;
			GeneralEffectsScrollview.Visible = false;

			OptionsScrollview.Visible = false;
			OptionsTitle.Visible = false;

			OptionalEffectsTitle.Visible = false;
			OptionalEffectsScrollview.Visible = false;
			OptionalEffectsDescriptionBackground.Visible = false;
			OptionalEffectsDescriptionScrollview.Visible = false;

			SelectOptionButton.Visible = false;
			dismissButton.Visible = true;

			//MODDING BEGIN
			Texture2D imageTexture = Resources.Load("Gui/DynamicBitmaps/Events/NarrativeEventsDiplomacy01") as Texture2D;
			//MODDING END

			if (imageTexture != null)
			{
				GameEventImage.Visible = true;
				GameEventImage.Image = imageTexture;
			}
			else
			{
				GameEventImage.Visible = false;
			}

			RefreshPanelDimensions();
		}
	}

	/// <summary>
	/// Does nothing and returns false unless the base configures the icon. Otherwise it repeats
	/// Refresh's achievement lookup on the icon's message, then sets the tooltip text, the toggle
	/// image and an optional caption by subject.
	/// </summary>
	public override bool ConfigureEventIcon(EventIcon eventIcon, Mail eventMessage)
	{
		if (base.ConfigureEventIcon(eventIcon, eventMessage) == true)
		{
			string[] parameters = eventIcon.Message.Body.Split(';');

			//MODDING BEGIN
			AchievementDatatableElement achievement = null;
			IGameService gameService = _Services.GetService<IGameService>();
			Diagnostics.Assert(gameService != null);

			if (eventIcon.Message.Subject == "Event.RandomEvent" || eventIcon.Message.Subject == "Event.RandomEventSummary")
			{
				achievement = gameService.Game.AchievementManager.GetCurrentAchievementByUID(int.Parse(parameters[0])) as AchievementDatatableElement_Event;
			}
			else if (eventIcon.Message.Subject == "Event.ExternalEventSummary")
			{
			int fromIndex = eventIcon.Message.From;
				Empire fromEmpire = gameService.Game.Galaxy.Empires[fromIndex];

				achievement = gameService.Game.AchievementManager.GetCurrentAchievementByUID(int.Parse(parameters[0])) as AchievementDatatableElement_Event;
			}
			else if (eventIcon.Message.Subject == "Event.ExplorationEvent" ||
				eventIcon.Message.Subject == "Event.ExplorationEventSummary" ||
				eventIcon.Message.Subject == "Event.ExternalExplorationEventSummary")
			{
				Diagnostics.Assert(parameters.Length >= 2, "[GameEventPanel] Refresh: the event type " + eventIcon.Message.Subject + " needs 2 parameters to be computed");
				achievement = gameService.Game.AchievementManager.GetCurrentExplorationAchievementByStarSystem(int.Parse(parameters[1])) as AchievementDatatableElement_Event;
			}
			else
			{
				IAchievementElementDatatable achievementDatatable = _Datatables.GetDatatable<IAchievementElementDatatable>();
				Diagnostics.Assert(achievementDatatable != null);

				achievement = (achievementDatatable as IDatatable<AchievementDatatableElement>).GetValue(parameters[0]) as AchievementDatatableElement_Event;
			}
			//MODDING END

			string EventTitle = string.Empty;

			// The caption starts hidden. Only interactive random events, exploration events with
			// options and the summary subjects switch it on.
			eventIcon.CaptionIcon.Visible = false;
			eventIcon.CaptionGroup.Visible = false;

			//MODDING BEGIN
			switch (eventMessage.Subject)
			{
			case "Event.RandomEvent":
				// Interactive random events get the "new" caption and the interactive title. Other
				// random events get the plain random title.
				if (achievement is AchievementDatatableElement_InteractiveEvent)
				{
					EventTitle = AGEcontrol.Localiser.LocalizeString("%NewInteractiveEventTitle");
					eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(CaptionNewEventTexture.name, false);
					eventIcon.CaptionIcon.Visible = true;
					eventIcon.CaptionGroup.Visible = true;
				}
				else
				{
					EventTitle = AGEcontrol.Localiser.LocalizeString("%NewRandomEventTitle");
				}
				EventTitle = EventTitle.Replace("$EventName", AGEcontrol.Localiser.LocalizeString(achievement._GuiDatatableElement.Title));
				
				// This one achievement name uses the narrative texture instead of the random one.
				if (achievement.Name == (StaticString)"Achievement_SpeedBonusHarmony")
				{
					eventIcon.ActivateToggle.Image = AGEmanager.Instance.FindDynamicTexture(NarrativeEventTexture.name, false);
				}
				else
				{
					eventIcon.ActivateToggle.Image = AGEmanager.Instance.FindDynamicTexture(RandomEventTexture.name, false);
				}
				break;
			case "Event.NarrativeEvent":
				EventTitle = AGEcontrol.Localiser.LocalizeString(achievement._GuiDatatableElement.Title);
				// The empire death achievement gets its own texture, and every other narrative
				// event uses the narrative texture.
				if (achievement.Name == (StaticString)"EmpireDeath")
				{
				eventIcon.ActivateToggle.Image = AGEmanager.Instance.FindDynamicTexture(EmpireDeathTexture.name, false);
				}
				else
				{
					eventIcon.ActivateToggle.Image = AGEmanager.Instance.FindDynamicTexture(NarrativeEventTexture.name, false);
				}
				break;
			case "Event.FirstContact":
				EventTitle = AGEcontrol.Localiser.LocalizeString("%FirstContactTitle");
				eventIcon.ActivateToggle.Image = AGEmanager.Instance.FindDynamicTexture(FirstContactImage.name, false);
				break;
			case "Event.EventFinished":
				EventTitle = AGEcontrol.Localiser.LocalizeString("%EventFinishedTitle");
				EventTitle = EventTitle.Replace("$EventName", AGEcontrol.Localiser.LocalizeString(achievement._GuiDatatableElement.Title));
				eventIcon.ActivateToggle.Image = AGEmanager.Instance.FindDynamicTexture(RandomEventTexture.name, false);
				break;
			case "Event.RandomEventSummary":
				EventTitle = AGEcontrol.Localiser.LocalizeString("%InteractiveEventSummaryTitle");
				EventTitle = EventTitle.Replace("$EventName", AGEcontrol.Localiser.LocalizeString(achievement._GuiDatatableElement.Title));
				eventIcon.ActivateToggle.Image = AGEmanager.Instance.FindDynamicTexture(RandomEventTexture.name, false);
				eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(CaptionEventSummaryTexture.name, false);
				eventIcon.CaptionIcon.Visible = true;
				eventIcon.CaptionGroup.Visible = true;
				break;
			case "Event.ExternalEventSummary":
				EventTitle = AGEcontrol.Localiser.LocalizeString("%ExternalEventSummaryTitle");
				EventTitle = EventTitle.Replace("$EventName", AGEcontrol.Localiser.LocalizeString(achievement._GuiDatatableElement.Title));
				eventIcon.ActivateToggle.Image = AGEmanager.Instance.FindDynamicTexture(RandomEventTexture.name, false);
				eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(CaptionEventSummaryTexture.name, false);
				eventIcon.CaptionIcon.Visible = true;
				eventIcon.CaptionGroup.Visible = true;
				break;
			case "Event.ExplorationEvent":
				EventTitle = AGEcontrol.Localiser.LocalizeString("%ExplorationEventFormat");
				string starSystemName = string.Empty;
				AchievementDatatableElement_ExplorationEvent explorationAchievement = achievement as AchievementDatatableElement_ExplorationEvent;
				if (explorationAchievement != null)
				{
					int index = explorationAchievement.StarSystemIndex;
					// An out-of-range star system index leaves the name empty, so $SystemName is
					// replaced with nothing.
					if (0 <= index && index < gameService.Game.Galaxy.StarSystems.Length)
					{
						StarSystem starSystem = gameService.Game.Galaxy.StarSystems[index];
						starSystemName = starSystem.LocalizedName;
					}
				}
				EventTitle = EventTitle.Replace("$SystemName", starSystemName);
				eventIcon.ActivateToggle.Image = AGEmanager.Instance.FindDynamicTexture(ExplorationEventTexture.name, false);
      
				// The "new" caption marks exploration events that still offer options.
				if (explorationAchievement.AvailableOptions.Count > 0)
				{
					eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(CaptionNewEventTexture.name, false);
					eventIcon.CaptionIcon.Visible = true;
					eventIcon.CaptionGroup.Visible = true;
				}
				break;
			case "Event.ExplorationEventSummary":
				EventTitle = "%ExplorationEventSummaryTitle";
				string summarystarSystemName = string.Empty;
				AchievementDatatableElement_ExplorationEvent summaryExplorationAchievement = achievement as AchievementDatatableElement_ExplorationEvent;
				if (summaryExplorationAchievement != null)
				{
					int index = summaryExplorationAchievement.StarSystemIndex;
					if (0 <= index && index < gameService.Game.Galaxy.StarSystems.Length)
					{
						StarSystem starSystem = gameService.Game.Galaxy.StarSystems[index];
						summarystarSystemName = starSystem.LocalizedName;
					}
				}
				EventTitle = EventTitle.Replace("$SystemName", summarystarSystemName);
				eventIcon.ActivateToggle.Image = AGEmanager.Instance.FindDynamicTexture(RandomEventTexture.name, false);
				eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(CaptionEventSummaryTexture.name, false);
				eventIcon.CaptionIcon.Visible = true;
				eventIcon.CaptionGroup.Visible = true;
				break;
			case "Event.ExternalExplorationEventSummary":
				EventTitle = AGEcontrol.Localiser.LocalizeString("%ExternalExplorationEventSummaryTitle");
				EventTitle = EventTitle.Replace("$EventName", AGEcontrol.Localiser.LocalizeString(achievement._GuiDatatableElement.Title));
				eventIcon.ActivateToggle.Image = AGEmanager.Instance.FindDynamicTexture(RandomEventTexture.name, false);
				eventIcon.CaptionIcon.Image = AGEmanager.Instance.FindDynamicTexture(CaptionEventSummaryTexture.name, false);
				eventIcon.CaptionIcon.Visible = true;
				eventIcon.CaptionGroup.Visible = true;
				break;
			case "Event.WonderDiscoveryEvent":
				EventTitle = AGEcontrol.Localiser.LocalizeString("%WonderDiscoveryEventTitle");
				// Uses the wonder key from the second body field, as Refresh does.
				EventTitle = EventTitle.Replace("$WonderName", AGEcontrol.Localiser.LocalizeString("%" + parameters[1] + "Title"));
			  eventIcon.ActivateToggle.Image = AGEmanager.Instance.FindDynamicTexture(WonderEventTexture.name, false);
				break;
			}
			//MODDING END

			eventIcon.ConfigureTooltip(EventTitle);

			return true;
		}
		else
		{
			return false;
		}
	}

	#endregion
		//MODDING BEGIN
	private void RefreshPanelGeneralInformation(AchievementDatatableElement achievement)
	{
		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(gameService != null);

		switch (CurrentEvent.Message.Subject)
		{
		// Random events fill $Type with the global label or the faction label. Positive and
		// negative faction events share the same label, and any other type leaves $Type empty.
		case "Event.RandomEvent":
			PanelTitle.Text = AGEcontrol.Localiser.LocalizeString("%RandomEventTitle");
			string typeStr = string.Empty;
			AchievementDatatableElement_RandomEvent achievementEvent = achievement as AchievementDatatableElement_RandomEvent;
			if (achievementEvent != null)
			{
				switch (achievementEvent.RandomEventType)
				{
				case AchievementDatatableElement_RandomEvent.RandomEventTypes.GlobalEvent:
					typeStr = AGEcontrol.Localiser.LocalizeString("%RandomEventTypeGlobalTitle");
					break;
				case AchievementDatatableElement_RandomEvent.RandomEventTypes.PositiveFactionEvent:
				case AchievementDatatableElement_RandomEvent.RandomEventTypes.NegativeFactionEvent:
					typeStr = AGEcontrol.Localiser.LocalizeString("%RandomEventTypeFactionTitle");
					break;
				}
			}
			PanelTitle.Text = PanelTitle.Text.Replace("$Type", typeStr);
			break;
		case "Event.NarrativeEvent":
		case "Event.FirstContact":
			PanelTitle.Text = "%GameEventTitle";
			break;
		case "Event.EventFinished":
			PanelTitle.Text = "%EventFinishedTitle";
			break;
		case "Event.RandomEventSummary":
			PanelTitle.Text = AGEcontrol.Localiser.LocalizeString("%RandomEventSummaryTitle");
			string typeSummaryStr = string.Empty;
			AchievementDatatableElement_RandomEvent achievementSummaryEvent = achievement as AchievementDatatableElement_RandomEvent;
			if (achievementSummaryEvent != null)
			{
				switch (achievementSummaryEvent.RandomEventType)
				{
				case AchievementDatatableElement_RandomEvent.RandomEventTypes.GlobalEvent:
					typeSummaryStr = AGEcontrol.Localiser.LocalizeString("%RandomEventTypeGlobalTitle");
					break;
				case AchievementDatatableElement_RandomEvent.RandomEventTypes.PositiveFactionEvent:
				case AchievementDatatableElement_RandomEvent.RandomEventTypes.NegativeFactionEvent:
					typeSummaryStr = AGEcontrol.Localiser.LocalizeString("%RandomEventTypeFactionTitle");
					break;
				}
			}
			PanelTitle.Text = PanelTitle.Text.Replace("$Type", typeSummaryStr);
			break;
		// The sending empire's name is wrapped in a colour prefix from ColorToHexaKey and closed
		// by "#REVERT#" before it replaces $Empire.
		case "Event.ExternalEventSummary":
			PanelTitle.Text = AGEcontrol.Localiser.LocalizeString("%ExternalRandomEventSummaryTitle");
			int fromIndex = CurrentEvent.Message.From;
			Empire fromEmpire = gameService.Game.Galaxy.Empires[fromIndex];
			string empireName = string.Empty;
			AGEutils.ColorToHexaKey(fromEmpire.Color, out empireName);
			empireName += GuiHelpers.GetEmpireName(fromEmpire.Player, fromEmpire.Player.Faction) + "#REVERT#";
			PanelTitle.Text = PanelTitle.Text.Replace("$Empire", empireName);
			break;
		case "Event.ExplorationEvent":
			PanelTitle.Text = AGEcontrol.Localiser.LocalizeString("%ExplorationEventFormat");
			string starSystemName = string.Empty;
			AchievementDatatableElement_ExplorationEvent explorationAchievement = achievement as AchievementDatatableElement_ExplorationEvent;
			if (explorationAchievement != null)
			{
				int index = explorationAchievement.StarSystemIndex;
				// The same range check as in ConfigureEventIcon: an invalid index gives an empty
				// system name.
				if (0 <= index && index < gameService.Game.Galaxy.StarSystems.Length)
				{
					StarSystem starSystem = gameService.Game.Galaxy.StarSystems[index];
					starSystemName = starSystem.LocalizedName;
				}
			}
			PanelTitle.Text = PanelTitle.Text.Replace("$SystemName", starSystemName);
			break;
		case "Event.ExplorationEventSummary":
			PanelTitle.Text = AGEcontrol.Localiser.LocalizeString("%ExplorationEventSummaryTitle");
			string summarystarSystemName = string.Empty;
			AchievementDatatableElement_ExplorationEvent summaryExplorationAchievement = achievement as AchievementDatatableElement_ExplorationEvent;
			if (summaryExplorationAchievement != null)
			{
				int index = summaryExplorationAchievement.StarSystemIndex;
				if (0 <= index && index < gameService.Game.Galaxy.StarSystems.Length)
				{
					StarSystem starSystem = gameService.Game.Galaxy.StarSystems[index];
					summarystarSystemName = starSystem.LocalizedName;
				}
			}
			PanelTitle.Text = PanelTitle.Text.Replace("$SystemName", summarystarSystemName);
			break;
		case "Event.ExternalExplorationEventSummary":
			PanelTitle.Text = AGEcontrol.Localiser.LocalizeString("%ExternalExplorationEventSummaryTitle");
			break;
		}
	}
//MODDING END

	private void RefreshPanelDimensions()
	{
		float newHeight = minHeight;
		float newWidth = minWidth;

		GameEventImage.GetComponent<AGEformAnchor>().PixelOffsetLeft = 0;

		GameEventScrollview.Position.y = GameEventImage.Position.y + GameEventImage.Position.height + 4f;
		GameEventScrollview.Position.height = initialGameEventScrollviewHeight;

		GameEventDescriptionBackground.Position.y = GameEventScrollview.Position.y;
		GameEventDescriptionBackground.Position.height = GameEventScrollview.Position.height;


		GeneralEffectsScrollview.Position.height = initialGeneralEffectsScrollviewHeight;
		GeneralEffectTable.Position.height = GeneralEffectsScrollview.Position.height;

		GeneralEffectsTitle.Position.y = GameEventImage.Position.y + GameEventImage.Position.height + 4 +
			GameEventScrollview.Position.height + 4;
		GeneralEffectsScrollview.Position.y = GeneralEffectsTitle.Position.y + GeneralEffectsTitle.Position.height;

		// With effects but no options, the panel grows by the effects block and its gap.
		// Continuing the Load example, 352 + 120 + 24 + 4 = 500, the laid-out height.
		if (GeneralEffectsScrollview.Visible && GeneralEffectsTitle.Visible && !OptionsScrollview.Visible)
		{
			newWidth = minWidth;
			newHeight += GeneralEffectsScrollview.Position.height + GeneralEffectsTitle.Position.height + 4;
		}

		// With options, the panel widens to maxWidth and the description moves beside the image,
		// sharing its vertical span. The height adds the optional effects title and scrollview but
		// subtracts the description height, which no longer stacks below the image. The image is
		// offset by the options title width plus 4 pixels.
		if (OptionsScrollview.Visible)
		{
			newWidth = maxWidth;
			newHeight += OptionalEffectsTitle.Position.height + OptionalEffectsScrollview.Position.height - GameEventScrollview.Position.height;

			GameEventScrollview.Position.y = GameEventImage.Position.y;
			GameEventScrollview.Position.height = GameEventImage.Position.height;
			GameEventDescriptionBackground.Position.y = GameEventScrollview.Position.y;
			GameEventDescriptionBackground.Position.height = GameEventScrollview.Position.height;

			GameEventImage.GetComponent<AGEformAnchor>().PixelOffsetLeft = OptionsTitle.Position.width + 4;

			// When effects and options are both shown, the effects are squeezed into a 40-pixel
			// strip at the bottom of the image span, and the description fills the rest. For
			// example, with the image at y 10 and height 200 and a 24-pixel title, the title lands
			// at 146, the scrollview at 170, and the description height is 146 - 10 - 4 = 132.
			if (GeneralEffectsScrollview.Visible && GeneralEffectsTitle.Visible)
			{
				  GeneralEffectsScrollview.Position.height = 40;
				GeneralEffectTable.Position.height = GeneralEffectsScrollview.Position.height;

			GeneralEffectsTitle.Position.y = GameEventImage.Position.y + GameEventImage.Position.height - GeneralEffectsScrollview.Position.height - GeneralEffectsTitle.Position.height;
				GeneralEffectsScrollview.Position.y = GeneralEffectsTitle.Position.y + GeneralEffectsTitle.Position.height;

				GameEventScrollview.Position.height = GeneralEffectsTitle.Position.y - GameEventDescriptionBackground.Position.y - 4;
			GameEventDescriptionBackground.Position.height = GameEventScrollview.Position.height;
		}
		}

		AGEcontrol.Position.height = newHeight;
		AGEcontrol.Position.width = newWidth;
	}

	#region display/generate effect methods
	//MODDING BEGIN
	private void DisplaySelectedEventOption(AchievementDatatableElement_InteractiveEvent interactiveEvent, int eventOptionIndex)
	{
		OptionalEffectMapper.ResetEffects();

		if (0 <= eventOptionIndex && eventOptionIndex < interactiveEvent.AvailableOptions.Count)
		{
		    AchievementDatatableElement_EventOption eventOption = interactiveEvent.AvailableOptions[eventOptionIndex];
			// The option's effects go through the same path as the event's effects, with scope
			// text shown.
			GenerateEventEffects(OptionalEffectMapper, eventOption);
			AGEcontrol.Localiser.LocalizeString(eventOption._GuiDatatableElement.Description, out OptionalEffectsDescription.Text);

			OptionalEffectsTitle.Visible = true;
			OptionalEffectsScrollview.Visible = true;

			if (interactiveEvent is AchievementDatatableElement_ExplorationEvent)
			{
				OptionalEffectsDescriptionBackground.Visible = false;
				OptionalEffectsDescriptionScrollview.Visible = false;
			}
			else
			{
				OptionalEffectsDescriptionBackground.Visible = true;
				OptionalEffectsDescriptionScrollview.Visible = true;
			}
		}
		else
		{
			OptionalEffectsTitle.Visible = false;
			OptionalEffectsScrollview.Visible = false;
			OptionalEffectsDescriptionBackground.Visible = false;
			OptionalEffectsDescriptionScrollview.Visible = false;
		}
	}
	//MODDING END

	private void GenerateEventEffects(EffectMapper effectMapper, AchievementDatatableElement_Event achievement, bool displayScope = true)
	{
		GenerateEffects(effectMapper, achievement.Effects, displayScope);
	}

	//MODDING BEGIN
	private void GenerateEffects(EffectMapper effectMapper, List<AchievementEffect> effects, bool displayScope = true)
	{
		IDatatable<SimulationObjectDescriptor> objectDescriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();

		int effectCount = 0;

		for (int effectIndex = 0; effectIndex < effects.Count; effectIndex++)
		{
			string description = effects[effectIndex].BuildEffectDescription();
			string scope = string.Empty;
			if (displayScope)
			{
				scope = effects[effectIndex].BuildEffectScopeDescription();
			}

			if (!string.IsNullOrEmpty(description))
			{
				string frequency = effects[effectIndex].BuildEffectFrequencyDescription();
				string duration = effects[effectIndex].BuildEffectDurationDescription();

				if (!string.IsNullOrEmpty(scope))
				{
					description = description + " " + scope;
				}

				if (!string.IsNullOrEmpty(frequency))
				{
					description = description + " " + frequency;
				}

				if (!string.IsNullOrEmpty(duration))
				{
				description = description + " " + duration;
			}

				effectMapper.GenerateEffect(description);
				effectCount += 1;
			}

			// Effects without descriptors only contribute their text line.
			if (effects[effectIndex].Descriptors != null)
			{
				for (int descriptorIndex = 0; descriptorIndex < effects[effectIndex].Descriptors.Length; descriptorIndex++)
			{
					effectMapper.GenerateEffect(objectDescriptorDatatable.GetValue(effects[effectIndex].Descriptors[descriptorIndex]),
					effects[effectIndex].Duration, scope,
					true);
					effectCount += 1;
			}
		}
		}

		// If no entry was produced, a single "no effect" line is added, so the list shown is never
		// empty.
		if (effectCount == 0)
		{
			effectMapper.GenerateEffect(AGEcontrol.Localiser.LocalizeString("%AchievementNoEffectDescription"));
		}
	}
	//MODDING END

	#endregion
}
