using System;

using UnityEngine;

/// <summary>
/// Class displaying a hero manager card.
/// </summary>
public class HeroCard : MonoBehaviour
{
	#region Fields

	/// <summary>
	/// Area of the card, which is scaled with selection factor.
	/// </summary>
	public AGEformAnchor		ScaleArea;

	/// <summary>
	/// Control displaying the hero image.
	/// </summary>
	public AGEcontrol			Image;

	/// <summary>
	/// Control displaying the hero name.
	/// </summary>
	public AGEcontrol			Name;

	/// <summary>
	/// Control displaying the backdrop of the level counter.
	/// </summary>
	public AGEcontrol			LevelBackdrop;

	/// <summary>
	/// Control displaying the hero level.
	/// </summary>
	public AGEcontrol			Level;

	/// <summary>
	/// Control displaying the first hero class.
	/// </summary>
	public AGEcontrol			Class1;

	/// <summary>
	/// Control displaying the second hero class.
	/// </summary>
	public AGEcontrol			Class2;

	/// <summary>
	/// Control displaying the backdrop of the hero class icons.
	/// </summary>
	public AGEcontrol			ClassBackdrop;

	/// <summary>
	/// Control displaying the hero status.
	/// </summary>
	public AGEcontrol			Status;

	/// <summary>
	/// Control displaying additional status information.
	/// </summary>
	public AGEcontrol			StatusInformation;

	/// <summary>
	/// Control displaying the circle around the status image.
	/// </summary>
	public AGEcontrol			StatusCircle;

	/// <summary>
	/// Control displaying the status image.
	/// </summary>
	public AGEcontrol			StatusImage;

	/// <summary>
	/// Control displaying the hero upkeep cost in overview mode.
	/// </summary>
	public AGEcontrol			UpkeepCost;

	/// <summary>
	/// Control displaying the button to request a hero change.
	/// </summary>
	public AGEcontrol			ChangeButton;

	/// <summary>
	/// Control handling the hero selection.
	/// </summary>
	public AGEcontrolButton		SelectionButton;

	/// <summary>
	/// Control handling the slot selection.
	/// </summary>
	public AGEcontrolButton		SlotSelectionButton;

	/// <summary>
	/// Control displaying the academy slot availability and ability to use it.
	/// </summary>
	public AGEcontrol			AcademySlot;

	/// <summary>
	/// Control displaying the academy slot image.
	/// </summary>
	public AGEcontrol			AcademySlotSymbol;

	/// <summary>
	/// The scale margin.
	/// </summary>
	public RectOffset ScaleMargin;

	/// <summary>
	/// The card mode.
	/// </summary>
	public HeroCardMode CardMode;

	/// <summary>
	/// The hero inspection panel.
	/// </summary>
	public HeroInspectionPanel HeroInspectionPanel;

	#endregion

	#region Properties

	/// <summary>
	/// Gets the current hero.
	/// </summary>
	/// <value>The current hero.</value>
	public Hero					CurrentHero			{ get; private set; }

	#endregion

	#region Methods

	/// <summary>
	/// Change the focus state of the card.
	/// </summary>
	/// <param name="focused">indicates if the card is focused.</param>
	/// <param name="transparency">cards transparency to show.</param>
	/// <param name="marginFactor">card margin factor.</param>
	public void SetFocused(bool focused, float transparency, float marginFactor)
	{
		// The fade always starts from the previous target alpha, so repeated calls chain smoothly.
		// This requires an AGEmodifierAlpha on the same object.
		AGEmodifierAlpha modifier = GetComponent<AGEmodifierAlpha>();
		modifier.StartAlpha = modifier.EndAlpha;
		modifier.EndAlpha = transparency;
		modifier.StartDelay = 0f;
		modifier.StartAnimation();

		// Margins scale from ScaleMargin and are rounded to whole pixels. For example, a left
		// margin of 10 with a factor of 0.55 gives 6.
		ScaleArea.PixelMarginLeft = Mathf.Round(ScaleMargin.left * marginFactor);
		ScaleArea.PixelMarginRight = Mathf.Round(ScaleMargin.right * marginFactor);
		ScaleArea.PixelMarginTop = Mathf.Round(ScaleMargin.top * marginFactor);
		ScaleArea.PixelMarginBottom = Mathf.Round(ScaleMargin.bottom * marginFactor);

		if (focused == true)
		{
			// A focused card hides its selection button so it cannot be selected again.
			SelectionButton.Visible = false;
		}
		else
		{
			SelectionButton.Visible = true;
		}
	}

	/// <summary>
	/// Set the card as empty slot or not empty slot
	/// </summary>
	/// <param name="isEmptySlot">if set to <c>true</c> [in slot state].</param>
	public void SetEmptySlot(bool isEmptySlot, bool cloneSlot = false)
	{
		// AcademySlot is optional, but when it is present, AcademySlotSymbol must also be
		// assigned.
		if (AcademySlot != null)
		{
			AcademySlot.Visible = isEmptySlot;

			if (cloneSlot)
			{
				AcademySlotSymbol.Image = AGEmanager.Instance.FindDynamicTexture("Gui/DynamicBitmaps/Academy/academyClone");
				AcademySlot.Tooltip = "General:AcademyClone";
			}
			else
			{
				AcademySlotSymbol.Image = AGEmanager.Instance.FindDynamicTexture("Gui/DynamicBitmaps/Academy/academySlot");
				AcademySlot.Tooltip = "General:AcademySlot";
			}
		}

		if (ScaleArea != null)
		{
			AGEcontrol scaleControl = ScaleArea.GetComponent<AGEcontrol>();
			if (scaleControl != null)
			{
				// An empty slot hides the scaled card body and shows only the academy slot.
				scaleControl.Visible = !isEmptySlot;
			}
		}
	}

	/// <summary>
	/// Fill the hero card.
	/// </summary>
	/// <param name="hero">Hero to display.</param>
	/// <param name="mode">Mode.</param>
	public void SetContent(Hero hero, HeroCardMode mode, HeroAssignmentType assignmentType = HeroAssignmentType.STAR_SYSTEM)
	{
		CurrentHero = hero;

		if (CurrentHero != null)
		{
			ISessionService sessionService = _Services.GetService<ISessionService>();
			Diagnostics.Assert(sessionService != null);
			Diagnostics.Assert(sessionService.LocalPlayer != null);
			Diagnostics.Assert(sessionService.LocalPlayer.Empire != null);
			Empire localPlayerEmpire = sessionService.LocalPlayer.Empire;

			IDatatable<HeroClass> heroClassDatatable = _Datatables.GetDatatable<IDatatable<HeroClass>>();

			CardMode = mode;

			// enable the image to click on
			{
				AGEcontrolButton control = Image.GetComponent<AGEcontrolButton>();
				if (control != null)
				{
					control.Enable = true;
				}
			}

			// initialize the hero portrait and name controls
			if (mode == HeroCardMode.OVERVIEW)
			{
				Image.Image = AGEmanager.Instance.FindDynamicTexture(CurrentHero.HeroProfile._GuiDatatableElement.Icon.Wide);
			}
			else if (mode == HeroCardMode.HALF || Image.Position.width >= 64)
			{
				Image.Image = AGEmanager.Instance.FindDynamicTexture(CurrentHero.HeroProfile._GuiDatatableElement.Icon.Large);
			}
			else
			{
				Image.Image = AGEmanager.Instance.FindDynamicTexture(CurrentHero.HeroProfile._GuiDatatableElement.Icon.Small);
			}

			if (Name != null)
			{
				AGEcontrol.Localiser.LocalizeString("%HeroNameFormat", out Name.Text);

				// Name controls 20 pixels high or less abbreviate the first name to its initial,
				// for example "J. Smith". An empty localized first name would throw here.
				if (Name.GetPrivatePosition().height > 20)
				{
					Name.Text = Name.Text.Replace("$First", AGEcontrol.Localiser.LocalizeString(CurrentHero.FirstName));
					Name.Text = Name.Text.Replace("$Last", AGEcontrol.Localiser.LocalizeString(CurrentHero.LastName) + CurrentHero.GetNameSuffix());
				}
				else
				{
					Name.Text = Name.Text.Replace("$First", AGEcontrol.Localiser.LocalizeString(CurrentHero.FirstName)[0] + ".");
					Name.Text = Name.Text.Replace("$Last", AGEcontrol.Localiser.LocalizeString(CurrentHero.LastName) + CurrentHero.GetNameSuffix());
				}

				Name.Tooltip = string.Empty;
			}

			// initialize the hero level
			Level.Text = GuiHelpers.FormatGui(CurrentHero.SimulationObject.GetPropertyValue((StaticString)"Level"), false, false);

			// show the level and class backdrop
			if (LevelBackdrop != null)
			{
				LevelBackdrop.Visible = true;
			}
			
			if (ClassBackdrop != null)
			{
				ClassBackdrop.Visible = true;
			}

			string[] classNames = CurrentHero.SimulationObject.GetDescriptorShortNamesFromType((StaticString)"HeroClass");
			// Exactly two class descriptors are expected. Fewer than two would throw when indexing
			// below, and more than two are ignored.
			Diagnostics.Assert(classNames.Length == 2);

			Class1.Image = AGEmanager.Instance.FindDynamicTexture(heroClassDatatable.GetValue(classNames[0])._GuiDatatableElement.Icon.Large);
			Class2.Image = AGEmanager.Instance.FindDynamicTexture(heroClassDatatable.GetValue(classNames[1])._GuiDatatableElement.Icon.Large);

			if (mode == HeroCardMode.OVERVIEW)
			{
				// initialize the hero upkeep
				UpkeepCost.Text = GuiHelpers.FormatGui(CurrentHero.SimulationObject.GetPropertyValue((StaticString)"Upkeep"), false, false) + " " + AGEmanager.Instance.FetchSymbol("Money");
				// In overview mode, the status visuals are reset before the branches below, so
				// each status starts from a hidden circle and image.
				StatusInformation.GetComponent<AGEmodifierAlpha>().Reset();
				StatusCircle.Visible = false;
				StatusCircle.Image = AGEmanager.Instance.FindDynamicTexture("Gui/AtlasedBitmaps/eventCircle");
				StatusImage.Visible = false;

				// initialize the hero status
				if (CurrentHero.HeroStatus == Hero.Status.AssignedToFleet)
				{
					AGEcontrol.Localiser.LocalizeString("%HeroStatusInFleetTitle", out Status.Text);
					StatusInformation.Text = (string)CurrentHero.Fleet.Name;
					StatusCircle.Visible = true;
					StatusImage.Visible = true;
					StatusImage.Image = AGEmanager.Instance.FindDynamicTexture("Gui/AtlasedBitmaps/AdmiralLarge");
				}
				else if (CurrentHero.HeroStatus == Hero.Status.AssignedToStarSystem)
				{
					AGEcontrol.Localiser.LocalizeString("%HeroStatusInSystemTitle", out Status.Text);
					StatusInformation.Text = (string)CurrentHero.StarSystem.LocalizedName;
					StatusCircle.Visible = true;
					StatusImage.Visible = true;
					StatusImage.Image = AGEmanager.Instance.FindDynamicTexture("Gui/AtlasedBitmaps/GovernorLarge");
				}
				else if (CurrentHero.HeroStatus == Hero.Status.Idle)
				{
					AGEcontrol.Localiser.LocalizeString("%HeroStatusIdleTitle", out Status.Text);
					StatusInformation.Text = "%NoAssignment";
					StatusInformation.GetComponent<AGEmodifierAlpha>().StartAnimation();
					StatusCircle.Visible = true;
					StatusImage.Visible = true;
					StatusImage.Image = AGEmanager.Instance.FindDynamicTexture("Gui/DynamicBitmaps/Factions/randomLeaderSmall");
					StatusImage.GetComponent<AGEmodifierAlpha>().StartAnimation();
				}
				else if (CurrentHero.HeroStatus == Hero.Status.Injured)
				{
					AGEcontrol.Localiser.LocalizeString("%HeroStatusFatiguedTitle", out Status.Text);
					float fatigue = CurrentHero.SimulationObject.GetPropertyBaseValue((StaticString)"Fatigue");
					fatigue = Mathf.Round(100 * fatigue);
					AGEcontrol.Localiser.LocalizeString("%HeroStatusFatiguedFormat", out StatusInformation.Text);
					StatusInformation.Text = StatusInformation.Text.Replace("$Fatigue", GuiHelpers.FormatGui(fatigue, false, false));
				}
				else if (CurrentHero.HeroStatus == Hero.Status.AvailableForRecruitment)
				{
					AGEcontrol.Localiser.LocalizeString("%HeroStatusReadyToRecruitTitle", out Status.Text);
					// The recruitment cost is computed for the local player's empire.
					float cost = CurrentHero.GetRecruitmentCost(localPlayerEmpire, 0);
					AGEcontrol.Localiser.LocalizeString("%HeroStatusReadyToRecruitFormat", out StatusInformation.Text);
					StatusInformation.Text = StatusInformation.Text.Replace("$Cost", GuiHelpers.FormatGui(cost, false, true));
					StatusInformation.Text = StatusInformation.Text.Replace("$Symbol", AGEmanager.Instance.FetchSymbol("Money"));
				}
			}

			// change tooltips
			Level.Tooltip = "General:HeroLevel";
			Class1.Tooltip = "HeroClass:" + (string)heroClassDatatable.GetValue(classNames[0]).Name;
			Class2.Tooltip = "HeroClass:" + (string)heroClassDatatable.GetValue(classNames[1]).Name;

			if (mode == HeroCardMode.OVERVIEW)
			{
				Image.Tooltip = "General:HeroPortrait";
			}
		}
		else
		{
			// initialize the hero portrait and name controls
			if (mode == HeroCardMode.OVERVIEW || mode == HeroCardMode.HALF)
			{
				Image.Image = AGEmanager.Instance.FindDynamicTexture("Gui/DynamicBitmaps/HeroPortraits/unknownLarge");
			}
			else
			{
				Image.Image = AGEmanager.Instance.FindDynamicTexture("Gui/DynamicBitmaps/HeroPortraits/unknownSmall");
			}

			// disable the image to click on
			{
				AGEcontrolButton control = Image.GetComponent<AGEcontrolButton>();
				if (control != null)
				{
					control.Enable = false;
				}
			}

			// With no hero, the local empire is needed only to choose the tooltip. This path does
			// not assert that LocalPlayer is non-null.
			ISessionService sessionService = _Services.GetService<ISessionService>();
			Diagnostics.Assert(sessionService != null);
			Empire localPlayerEmpire = sessionService.LocalPlayer.Empire;

			if (Name != null)
			{
				Name.Text = "%NoHeroTitle";

				// The Harmony affinity tag takes precedence over the assignment type when choosing
				// the empty-card tooltip.
				if (localPlayerEmpire.SimulationObject.Tags.Contains("AffinityHarmony"))
				{
					Name.Tooltip = "General:HarmonyChangeHeroDisabled";
				}
				else if (assignmentType == HeroAssignmentType.STAR_SYSTEM)
				{
					Name.Tooltip = "General:SystemViewNoHero";
				}
				else if (assignmentType == HeroAssignmentType.FLEET)
				{
					Name.Tooltip = "General:FleetNoHero";
				}
				else
				{
					Name.Tooltip = string.Empty;
				}

				if (mode == HeroCardMode.OVERVIEW)
				{
					AGEformAnchor nameAnchor = Name.GetComponent<AGEformAnchor>();
					if (nameAnchor != null)
					{
						// With no hero in overview mode, the name anchor is stretched to the
						// bottom. Nothing in this method restores it when a hero is later shown.
						nameAnchor.PercentBottom = 100;
					}
				}
			}

			// initialize the hero level
			Level.Text = string.Empty;

			// hide the level and class backdrop
			if (LevelBackdrop != null)
			{
				LevelBackdrop.Visible = false;
			}

			if (ClassBackdrop != null)
			{
				ClassBackdrop.Visible = false;
			}

			// Class icons are cleared so a reused card does not show the previous hero's classes.
			Class1.Image = null;
			Class2.Image = null;

			// remove tooltips
			Level.Tooltip = string.Empty;
			Class1.Tooltip = string.Empty;
			Class2.Tooltip = string.Empty;

			if (mode == HeroCardMode.OVERVIEW)
			{
				if (localPlayerEmpire.SimulationObject.Tags.Contains("AffinityHarmony"))
				{
					Image.Tooltip = "General:HarmonyChangeHeroDisabled";
				}
				else if (assignmentType == HeroAssignmentType.STAR_SYSTEM)
				{
					Image.Tooltip = "General:SystemViewNoHero";
				}
				else if (assignmentType == HeroAssignmentType.FLEET)
				{
					Image.Tooltip = "General:FleetNoHero";
				}
				else
				{
					Image.Tooltip = string.Empty;
				}
			}

		}

		// The change button tooltip is updated for both hero and empty cards, and it reflects the
		// Harmony tag.
		if (null != ChangeButton)
		{
			ISessionService sessionService = _Services.GetService<ISessionService>();
			Diagnostics.Assert(sessionService != null);
			Empire localPlayerEmpire = sessionService.LocalPlayer.Empire;

			if (localPlayerEmpire.SimulationObject.Tags.Contains("AffinityHarmony"))
			{
				ChangeButton.Tooltip = "General:HarmonyChangeHeroDisabled";
			}
			else
			{
				ChangeButton.Tooltip = "General:LeaderFleetPanelChange";
			}
		}
	}

	/// <summary>
	/// Enable or disable card
	/// </summary>
	/// <param name="state">if set to <c>true</c> [state].</param>
	public void Enable(bool state)
	{
		// ChangeButton must be assigned here, unlike in SetContent, where it is optional.
		AGEcontrolButton buttonControl = ChangeButton.GetComponent<AGEcontrolButton>();
		if (buttonControl != null)
		{
			buttonControl.Enable = state;
		}

        buttonControl = Image.GetComponent<AGEcontrolButton>();
        // The portrait button is only enabled while a hero is shown, which matches SetContent
        // disabling it for empty cards.
        if (buttonControl != null && CurrentHero != null)
        {
            buttonControl.Enable = state;
        }
	}

	public void OnInspectHeroCB(GameObject obj)
	{
		HeroInspectionPanel.Show(CurrentHero);
	}

	
	/// <summary>
	/// Clear the hero card.
	/// </summary>
	public void Clear()
	{
		// Clearing drops only the hero reference, and the displayed controls keep their content.
		if (CurrentHero != null)
		{
			CurrentHero = null;
		}
	}

	protected virtual void OnDestroy()
	{
		Clear();
	}

	#endregion
}
