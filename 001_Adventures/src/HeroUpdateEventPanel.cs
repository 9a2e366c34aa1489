/*
 * Shows a hero-related event (level-up, injury, recruit offer, departure) and offers the matching
 * action. Refresh reads the hero ID from the message body, picks the hero list that fits the
 * subject and passes each hero to ProcessHero until one matches. ProcessHero fills in the hero
 * summary and then the event-specific text and buttons. The matched hero is kept in currentHero;
 * its PropertiesRefreshed event re-runs Refresh while the panel is visible, and Hide drops that
 * subscription. The heal, hire and focus callbacks act on currentHero, so they depend on a hero
 * having been matched first.
 */
using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// A ModularEventPanel that recieve a Hero message and show its status
/// </summary>
public class HeroUpdateEventPanel : EventPanel
{

    #region ScreenLess UI declarations
    public HeroInspectionPanel HeroInspectionPanel = null;
	public AGEcontrol HeroName = null;
	public AGEcontrol HeroLevel = null;
	public AGEcontrol HeroPortrait = null;
	/// <summary>
	/// One slot per hero class; ProcessHero writes slots 0 to n-1 for a hero with n classes, so
	/// there must be at least as many slots as the hero has classes.
	/// </summary>
	public AGEcontrol[] HeroClasses = null;
	public AGEcontrol HeroUpkeep = null;
	public AGEcontrol HeroStatus = null;
	/// <summary>
	/// Bound to OnHeroFocusCB each time ProcessHero fills the summary.
	/// </summary>
	public AGEcontrolButton HeroFocusButton = null;

	public AGEcontrol EventTitle = null;
    public AGEcontrol EventIcon = null;
	public AGEcontrol[] EventDescriptionLines = null;
	public AGEcontrolButton HealButton = null;
	public AGEcontrolButton HireButton = null;

    public Texture2D LevelUpImage = null;
    public Texture2D InjuredImage = null;
    public Texture2D ImpatientImage = null;
    public Texture2D NewImage = null;

	/// <summary>
	/// The hero currently shown. ProcessHero sets it and Hide clears it, and it is the only hero
	/// whose PropertiesRefreshed event this panel holds a handler on.
	/// </summary>
	Hero currentHero = null;
	/// <summary>
	/// Cost followed by the money symbol, rebuilt just before the heal or hire button caption is
	/// formatted.
	/// </summary>
	String moneyValue = null;
	#endregion

	public HeroUpdateEventPanel()
	{
	}

	/// <summary>
	/// Register and initialize this panel
	/// </summary>
	public override void Load()
	{
		base.Load();

        // ConfigureEventIcon and ProcessHero switch on these same four subject strings.
        EventTypes = new string[]
        {	// event types supported by this panel
            "Event.HeroLevelUp",
            "Event.HeroInjured",
            "Event.HeroAvailable",
            "Event.HeroLeft"
        };
	}

	public override void Hide()
	{
		// Unsubscribing here keeps a hero's refresh events from reaching a hidden panel; the
		// handler also checks visibility itself.
		base.Hide();
		if(null != currentHero)
		{
			currentHero.PropertiesRefreshed -= new SimulationObjectWrapper.PropertiesRefreshedEventHandler(CurrentHero_PropertiesRefreshed);
			currentHero = null;
		}
	}

	/// <summary>
	/// Fill the panel with current active message data, overriden funtion from PlayerWindow
	/// </summary>
	public override void Refresh()
	{
		base.Refresh();
		Diagnostics.Assert(null != CurrentEvent);
		Diagnostics.Assert(null != CurrentEvent.Message);
		PanelTitle.Text = "%EventHeroUpdateTitle";
		// process the message :
		PlayerController playerController = CurrentEvent.Message.Sender as PlayerController;
		if(null != playerController)
		{
			// The body is comma-separated and its second field is the hero ID, so a body such as
			// "a,17" selects hero 17. A body with fewer than two fields throws on Ids[1], and a
			// non-numeric ID leaves the panel unchanged.
			String[] Ids = CurrentEvent.Message.Body.Split(',');
            int ID = -1;
            if (int.TryParse(Ids[1], out ID))
			{
				DepartmentOfEducation DoE = playerController.Player.Empire.DepartmentOfEducation;
				bool found = false;
				// Level-up and injury refer to heroes the empire already owns, so they are
				// searched in its Heroes.
				if (CurrentEvent.Message.Subject == "Event.HeroLevelUp" || CurrentEvent.Message.Subject == "Event.HeroInjured")
				{
					foreach (Hero hero in DoE.Heroes)
					{
                        found = ProcessHero(hero, ID);
						if (found)
						{
							break;
						}
					}
				}
				else if(!found && CurrentEvent.Message.Subject == "Event.HeroAvailable")
				{
					foreach (Hero hero in DoE.HeroesToRecruit)
					{
                        found = ProcessHero(hero, ID);
						if (found)
						{
							break;
						}
					}
				}
				else if (CurrentEvent.Message.Subject == "Event.HeroLeft")
				{
					// A departed hero is looked up in the static DepartmentOfEducation.Pool rather
					// than in the empire's own lists.
					foreach(Hero hero in DepartmentOfEducation.Pool)
					{
                        found = ProcessHero(hero, ID);
						if (found)
						{
							break;
						}
					}
				}

				// Reached when no hero in the chosen list has that ID, or when the subject is none
				// of the four; the event has nothing to show and is dismissed.
				if(!found)
				{
					OnDismissCB(dismissButton.gameObject);
				}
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
		// The base result is returned unchanged. The switch only decorates the icon for the four
		// known subjects; any other subject just gets its caption made visible.
		bool ret = base.ConfigureEventIcon(eventIcon, eventMessage);

		eventIcon.CaptionGroup.Visible = true;
		eventIcon.CaptionIcon.Visible = true;

		switch (eventMessage.Subject)
		{
			case "Event.HeroLevelUp":
				eventIcon.ConfigureTooltip("%EventHeroLevelUpTitle");
				eventIcon.CaptionIcon.Image = LevelUpImage;
				break;
			case "Event.HeroInjured":
				eventIcon.ConfigureTooltip("%EventHeroInjuredTitle");
				eventIcon.CaptionIcon.Image = InjuredImage;
				break;
			case "Event.HeroAvailable":
				eventIcon.ConfigureTooltip("%EventHeroAvailableTitle");
				eventIcon.CaptionIcon.Image = NewImage;
				break;
			case "Event.HeroLeft":
				eventIcon.ConfigureTooltip("%EventHeroLeftTitle");
				eventIcon.CaptionIcon.Image = ImpatientImage;
				break;
		}

		return ret;
	}

	/// <summary>
	/// Button activate callback called when the player activate the hero heal button
	/// </summary>
	/// <param name="obj"></param>
	public void OnHeroHealCB(GameObject obj)
	{
		// Heals through the hero's own empire, then dismisses the event because its action is
		// done.
		currentHero.Empire.DepartmentOfEducation.OrderHeroHeal(currentHero);

		OnDismissCB(dismissButton.gameObject);
	}

	/// <summary>
	/// Button activate callback called when the player activate the hero hire button
	/// </summary>
	/// <param name="obj"></param>
	public void OnHeroHireCB(GameObject obj)
	{
		// The hire order goes through the local player's empire rather than currentHero.Empire.
		Empire emp = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		emp.DepartmentOfEducation.OrderHeroHire(currentHero);

		OnDismissCB(dismissButton.gameObject);
	}

	/// <summary>
	/// Button activate callback called when the player activate the hero focus button
	/// </summary>
	/// <param name="obj"></param>
	public void OnHeroFocusCB(GameObject obj)
	{
		// Opens the inspection panel on the hero this event is showing.
		HeroInspectionPanel.Show(new object[] { currentHero });
	}

    /// <summary>
    /// Returns false and changes nothing unless hero.ID equals id. On a match it moves the
    /// PropertiesRefreshed subscription to this hero, then fills the hero summary and the part that
    /// depends on the current message subject.
    /// </summary>
    private bool ProcessHero(Hero hero, int id)
    {
		bool found = false;
		if (hero.ID == id)
		{
			found = true;
			// The old handler is removed first so that only one subscription exists. Refresh calls
			// back here for the same hero, so this also keeps the handler from being added twice.
			// Delegate removal matches by target and method, so the new delegate instance removes
			// the earlier one.
			if (null != currentHero)
			{
				currentHero.PropertiesRefreshed -= new SimulationObjectWrapper.PropertiesRefreshedEventHandler(CurrentHero_PropertiesRefreshed);
			}
			currentHero = hero;
			currentHero.PropertiesRefreshed += new SimulationObjectWrapper.PropertiesRefreshedEventHandler(CurrentHero_PropertiesRefreshed);
			// fill ui with hero data
			if (null != HeroName)
			{
				// This block runs only when HeroName is bound; the other summary controls are then
				// used without their own null checks.
				HeroName.Text = currentHero.Name;

				HeroLevel.Text			= ((int)currentHero.SimulationObject.GetPropertyValue("Level")).ToString();
				HeroLevel.Tooltip		= "General:HeroLevel";

				HeroPortrait.Image		= AGEmanager.Instance.FindDynamicTexture(currentHero.HeroProfile._GuiDatatableElement.Icon.Large);

				// Descriptor short names of type HeroClass are keys into the HeroClass datatable,
				// which supplies each class icon and name.
				String[] heroClasses		= currentHero.SimulationObject.GetDescriptorShortNamesFromType("HeroClass");
                IDatatable<HeroClass> heroClassesDatatable	= _Datatables.GetDatatable<IDatatable<HeroClass>>() ;
				for (int i = 0; i < heroClasses.Length; i++)
				{
					HeroClasses[i].Image	= AGEmanager.Instance.FindDynamicTexture(heroClassesDatatable.GetValue(heroClasses[i])._GuiDatatableElement.Icon.Small);
                    HeroClasses[i].Tooltip = "HeroClass:"+heroClassesDatatable.GetValue(heroClasses[i]).Name;
				}

				HeroUpkeep.Text			= ((int)currentHero.SimulationObject.GetPropertyValue("Upkeep")).ToString();

				// Each status picks a localized title. Fleet and star-system statuses append the
				// place name; a status not listed here leaves HeroStatus.Text unchanged.
				if (currentHero.HeroStatus == Hero.Status.AssignedToFleet)
				{
					global::AGEcontrol.Localiser.LocalizeString("%HeroStatusInFleetTitle", out HeroStatus.Text);
					HeroStatus.Text += " " + currentHero.Fleet.Name;
				}
				else if (currentHero.HeroStatus == Hero.Status.AssignedToStarSystem)
				{
					global::AGEcontrol.Localiser.LocalizeString("%HeroStatusInSystemTitle", out HeroStatus.Text);
					HeroStatus.Text += " " + global::AGEcontrol.Localiser.LocalizeString(currentHero.StarSystem.LocalizedName);
				}
				else if (currentHero.HeroStatus == Hero.Status.ReadyToAssign)
				{
					global::AGEcontrol.Localiser.LocalizeString("%HeroStatusIdleTitle", out HeroStatus.Text);
				}
				else if (currentHero.HeroStatus == Hero.Status.Injured)
				{
					global::AGEcontrol.Localiser.LocalizeString("%HeroStatusFatiguedTitle", out HeroStatus.Text);
					// Base Fatigue is scaled by 100 for display, so a base value of 0.35 replaces
					// $Fatigue with 35.
					float value = currentHero.SimulationObject.GetPropertyBaseValue("Fatigue") * 100;
					HeroStatus.Text += " " + global::AGEcontrol.Localiser.LocalizeString("%HeroStatusFatiguedFormat");
					HeroStatus.Text = HeroStatus.Text.Replace("$Fatigue", value.ToString());
				}
				else if (currentHero.HeroStatus == Hero.Status.AvailableForRecruitment)
				{
					global::AGEcontrol.Localiser.LocalizeString("%HeroStatusReadyToRecruitTitle", out HeroStatus.Text);
				}

				HeroFocusButton.OnActivateMethod = "OnHeroFocusCB";
				HeroFocusButton.OnActivateObject = this.gameObject;
			}
			// Sets the event title, the icon, two description lines and which of the heal and hire
			// buttons is shown.
			switch (CurrentEvent.Message.Subject)
			{
				case "Event.HeroLevelUp":
					EventTitle.Text = "%EventHeroLevelUpTitle";
					EventTitle.Tooltip = "General:EventHeroLevelUp";

					EventIcon.Image = LevelUpImage;

					global::AGEcontrol.Localiser.LocalizeString("%EventHeroLevelUpLine1", out EventDescriptionLines[0].Text);
					EventDescriptionLines[0].Text = EventDescriptionLines[0].Text.Replace("$Hero", HeroName.Text);
					int abilityPoint = (int)currentHero.GetPropertyValue("AbilityPoint") ;
					// 3 points gives the plural line with $Point replaced by 3, and 1 gives the
					// singular line. 0 or fewer leaves the second line empty.
					if(1 < abilityPoint)
					{
						global::AGEcontrol.Localiser.LocalizeString("%EventHeroLevelUpLine2Plural", out EventDescriptionLines[1].Text);
						EventDescriptionLines[1].Text = EventDescriptionLines[1].Text.Replace("$Point", abilityPoint.ToString());
					}
					else if( 1 == abilityPoint )
					{
						global::AGEcontrol.Localiser.LocalizeString("%EventHeroLevelUpLine2Single", out EventDescriptionLines[1].Text);
						EventDescriptionLines[1].Text = EventDescriptionLines[1].Text.Replace("$Point", abilityPoint.ToString());
					}
					else
					{
						EventDescriptionLines[1].Text = string.Empty;
					}

					HealButton.Visible = false;
					HireButton.Visible = false;
					break;

				case "Event.HeroInjured":
					// The hero may have recovered since the event was raised; in that case the
					// event is dismissed instead of offering a heal.
					if (hero.HeroStatus != Hero.Status.Injured)
					{
						OnDismissCB(dismissButton.gameObject);
					}
					else
					{
						EventTitle.Text = "%EventHeroInjuredTitle";
						EventTitle.Tooltip = "General:EventHeroInjured";

						EventIcon.Image = InjuredImage;

						global::AGEcontrol.Localiser.LocalizeString("%EventInstantRecoveryCostTitle", out EventDescriptionLines[0].Text);
						EventDescriptionLines[0].Text = EventDescriptionLines[0].Text.Replace("$Cost", hero.GetToIdleCost().ToString());
						EventDescriptionLines[0].Text = EventDescriptionLines[0].Text.Replace("$Symbol", AGEmanager.Instance.FetchSymbol("Money"));
						EventDescriptionLines[1].Text = string.Empty;

						HealButton.Visible = true;
						// Heal is enabled only when the treasury holds at least the
						// instant-recovery cost.
						HealButton.Enable = (hero.Empire.DepartmentOfTheTreasury.BankAccount >= hero.GetToIdleCost());

						moneyValue = hero.GetToIdleCost().ToString() + AGEmanager.Instance.FetchSymbol("Money");
                        global::AGEcontrol.Localiser.LocalizeString("%HealTitle", out HealButton.Text);
						HealButton.Text = HealButton.Text.Replace("$Cost", moneyValue);
						HealButton.Tooltip = "General:EventHeal";
						HealButton.OnActivateMethod = "OnHeroHealCB";
						HealButton.OnActivateObject = this.gameObject;

						HireButton.Visible = false;
					}
					break;

				case "Event.HeroAvailable":
					EventTitle.Text = "%EventHeroAvailableTitle";
					EventTitle.Tooltip = "General:EventHeroAvailable";

					EventIcon.Image = NewImage;

					EventDescriptionLines[0].Text = " " + global::AGEcontrol.Localiser.LocalizeString("%EventHeroAvailableLine1");
					EventDescriptionLines[1].Text = global::AGEcontrol.Localiser.LocalizeString("%" + currentHero.HeroProfile.Name + "FlavorText");

					HealButton.Visible = false;
					HireButton.Visible = true;
					Empire emp = _Services.GetService<ISessionService>().LocalPlayer.Empire;

					// Hire needs enough money for the recruitment cost to the local empire and
					// must also pass CanHireHero.
					HireButton.Enable = ( emp.DepartmentOfTheTreasury.BankAccount >= currentHero.GetRecruitmentCost(emp) && emp.DepartmentOfEducation.CanHireHero(currentHero)) ;
                    HireButton.Tooltip = "General:Hire";
                    // These tooltip checks run in order, so when both conditions fail the
                    // not-enough-room tooltip wins.
                    if (emp.DepartmentOfTheTreasury.BankAccount < hero.GetRecruitmentCost(emp))
                    {
                        HireButton.Tooltip = "General:HireNotEnoughMoney";
                    }
                    if (!emp.DepartmentOfEducation.CanHireHero(currentHero))
                    {
                        HireButton.Tooltip = "General:HireNotEnoughRoom";
                    }


					moneyValue = hero.GetRecruitmentCost(emp).ToString() + AGEmanager.Instance.FetchSymbol("Money");
                    global::AGEcontrol.Localiser.LocalizeString("%HireTitle", out HireButton.Text);
					HireButton.Text = HireButton.Text.Replace("$Cost", moneyValue);

					HireButton.OnActivateMethod = "OnHeroHireCB";
					HireButton.OnActivateObject = this.gameObject;
					break;

				case "Event.HeroLeft":
					EventTitle.Text = "%EventHeroLeftTitle";
					EventTitle.Tooltip = "General:EventHeroLeft";

					EventIcon.Image = ImpatientImage;

					EventDescriptionLines[0].Text = " " + global::AGEcontrol.Localiser.LocalizeString("%EventHeroLeftLine1");
					EventDescriptionLines[1].Text = string.Empty;

					HealButton.Visible = false;
					HireButton.Visible = false;
					break;
			}
		}
        return found;
	}


	/// <summary>
	/// Delegate called when the properties of the focused hero have been refreshed
	/// </summary>
	/// <param name="sender"></param>
	private void CurrentHero_PropertiesRefreshed(object sender)
	{
		// Only a visible panel is refreshed; Refresh finds the hero again from the message and
		// redraws everything.
		if (AGEcontrol.Visible)
		{
			Refresh();
		}
	}
}
