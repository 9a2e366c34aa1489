/*
 * Shows one hero's details in a modal panel and lets the local player pick new abilities before
 * confirming them. A hero that belongs to an empire is cloned on Show, and the clone's simulation
 * object is attached to that empire, so ability picks change only the copy. Confirm turns the
 * picks into orders on the real hero, and Hide detaches the clone. Refresh rebuilds every widget
 * from the current hero. It runs again when the hero's descriptors or properties change, when
 * editability changes on galaxy events, and after each pick or undo. LoadGame must run before
 * Show, because Show and Refresh read its tables.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.ComponentModel;
using static AGEcontrol;

public class HeroInspectionPanel : _ModalPanel
{
	public HeroChoicePanel HeroChoicePanel;
	public HeroAbilityTreePanel HeroAbilityTreePanel;
	public AGEcontrol Name;
	public AGEcontrol Level;
	public AGEcontrolButton Class1Button;
	public AGEcontrolButton Class2Button;
	public AGEcontrol Class1Title;
	public AGEcontrol Class2Title;
	public AGEcontrol Class1;
	public AGEcontrol Class2;
	public AGEcontrol UpkeepCost;
	public AGEcontrolSector XPGauje;
	public AGEcontrol XPTitle;
	public AGEcontrol Status;
	public AGEcontrol StatusInformation;
	public AGEcontrol StatusTimeIcon;
	public AGEcontrol StatusTimeNumber;
	public AGEcontrol AttributesTable;
	public AGEcontrol Portrait;
	public AGEcontrol Description;
	public AGEcontrolScrollView UnlockedAbilitiesScrollview;
	public AGEcontrolScrollView LockedAbilitiesScrollview;
	public AGEcontrol UnlockedAbilitiesTable;
	public AGEcontrol LockedAbilitiesTable;
	public AGEcontrol AbilityPointLeft;
	public AGEcontrol EffectsTitle;
	public AGEcontrol EffectsTable;
	public AGEcontrol CloseButtonContainer;
	public AGEcontrol CancelButtonContainer;
	public AGEcontrol ConfirmButtonContainer;
	public AGEcontrolButton ConfirmButton;
	public AGEcontrolButton NextHeroButton;
	public AGEcontrolButton PreviousHeroButton;
	public Transform HeroAttributePrefab;
	public Transform HeroAbilityUnlockablePrefab;
	public Transform HeroAbilityPrefab;
	public Transform EffectPrefab;

	public Hero CurrentHero
	{
		get;
		private set;
	}
	
	/// <summary>
	/// Renders the hero's descriptor effects into EffectsTable; set up in Load.
	/// </summary>
	EffectMapper effectMapper;

	#region constant
	IDatatable<HeroClass> classTable;
	IDatatable<HeroLeveling> levelTable;
	IDatatable<HeroAbility> heroAbilityDatatable;
	HeroClass heroClass1;
	HeroClass heroClass2;
	/// <summary>
	/// Leveling entries in order; Refresh reads entry i as the XP total that reaches level i+2.
	/// </summary>
	HeroLeveling[] levels;
	/// <summary>
	/// Scratch list that Refresh reuses for the abilities the hero may unlock next.
	/// </summary>
	List<HeroAbility> availableAbilities;
	Empire localEmpire;
	/// <summary>
	/// Abilities picked in this session, in pick order; each is applied to the clone at once and
	/// sent as an order only on confirm.
	/// </summary>
	List<HeroAbility> selectedAbilities;
	/// <summary>
	/// The hero passed to Show; CurrentHero is either this object or its clone.
	/// </summary>
	Hero baseHero;
	/// <summary>
	/// False while the orbit of the hero's fleet has an encounter flagged for its empire; no
	/// unlockable ability can be picked then.
	/// </summary>
	bool canEdit = true;
	#endregion

	#region variable
	/// <summary>
	/// Position of baseHero in the navigated list; -1 means it must be looked up again, and Show
	/// resets it to -1 on every call.
	/// </summary>
	int currentHeroIndexInList = -1;
	#endregion

	override public void Load()
	{
		base.Load();

		// Renderers.
		this.effectMapper = this.GetComponent<EffectMapper>();
		// The EffectMapper must be on the same GameObject; the lists are created here so that Show
		// and Refresh find them allocated.
		this.effectMapper.Init(this.EffectsTable, this.EffectPrefab, this.name,false);
		availableAbilities = new List<HeroAbility>();
		selectedAbilities = new List<HeroAbility>();
	}

	override public void LoadGame()
	{
		base.LoadGame();

		classTable = _Datatables.GetDatatable<IDatatable<HeroClass>>();
		levelTable = _Datatables.GetDatatable<IDatatable<HeroLeveling>>();
		heroAbilityDatatable = _Datatables.GetDatatable<IDatatable<HeroAbility>>();
		// Level thresholds are cached once per game, and Refresh indexes into this array.
		levels = levelTable.GetValues();
	}

	override public void UnloadGame()
	{	
		base.UnloadGame();
	}

	override public void Show(params object[] parameters)
	{
		base.Show();

		// Show expects a previous Hide to have cleared CurrentHero, and navigation relies on this.
		Diagnostics.Assert(CurrentHero == null, "[HeroInspectionPanel] Show : The current hero is not null. The show has been called 2 times.");
		Diagnostics.Assert(null != parameters, "[HeroInspectionPanel] Show : Invalid null parameters.");
		Diagnostics.Assert(parameters.Length > 0 , "[HeroInspectionPanel] Show : Invalid parameters count. The paremeters must not be empty.");
		
		currentHeroIndexInList = -1;

		this.baseHero = parameters[0] as Hero ;
		// Owned heroes are cloned so that picks can be previewed; recruitable heroes have no
		// empire and are shown directly, so they are never cloned or detached.
		if (baseHero.Empire != null) 
		{
			this.CurrentHero = this.DuplicateHero(this.baseHero);
		} 
		else
		{
			this.CurrentHero = this.baseHero;
		}
		
		Diagnostics.Assert(null != this.CurrentHero,"[HeroInspectionPanel] Show : Invalid first parameter. This must be a hero.");

		string[] classNames = this.CurrentHero.SimulationObject.GetDescriptorShortNamesFromType("HeroClass");
		// Exactly two class descriptors are expected; their names select the two class icons and
		// the tree buttons.
		Diagnostics.Assert(classNames.Length == 2, "[HeroInspectionPanel] Show : Invalid count of hero classes descriptors.");

		this.heroClass1 = this.classTable.GetValue(classNames[0]);
		this.heroClass2 = this.classTable.GetValue(classNames[1]);

		// Both handlers only call Refresh, which keeps the view in step with the shown hero; Hide
		// removes them.
		this.CurrentHero.DescriptorCollectionChanged += this.CurrentHero_DescriptorCollectionChanged;
		this.CurrentHero.PropertiesRefreshed += this.CurrentHero_PropertiesRefreshed;

		ISessionService sessionService = _Services.GetService<ISessionService>();
		localEmpire = sessionService.LocalPlayer.Empire;

		canEdit = true ;
		// Encounter tracking applies only to the local player's heroes whose fleet is in orbit;
		// all other heroes stay editable.
		if (CurrentHero.Empire != null && CurrentHero.Empire == localEmpire && CurrentHero.Fleet != null && CurrentHero.Fleet.Orbit != null)
		{
			canEdit = !CurrentHero.Fleet.Orbit.EncounterBits.AnyOn((BitField.Flag)CurrentHero.Empire.Bit);
			localEmpire.Galaxy.EncounterRegistered += Galaxy_BattleReportReceived ;
			localEmpire.Galaxy.BattleReportReceived += Galaxy_EncounterResolved ;
		}

		if (selectedAbilities != null)
		{
			selectedAbilities.Clear();
		}

		// The panel starts in view mode, with only Close shown until an ability is picked.
		CloseButtonContainer.Visible = true;
		CancelButtonContainer.Visible = false;
		ConfirmButtonContainer.Visible = false;

		int heroesNb = 0 ;
		if (CurrentHero.Empire != null)
		{
			// One is subtracted for owned heroes, while recruitable heroes use the full count. The
			// arrows show only when the result is above 1, so 2 owned heroes hide them and 2
			// recruits show them.
			heroesNb = localEmpire.DepartmentOfEducation.Heroes.Count - 1;
		}
		else
		{
			heroesNb = localEmpire.DepartmentOfEducation.HeroesToRecruit.Count;
		}
		if (heroesNb <= 1)
		{
			NextHeroButton.Visible = false ;
			PreviousHeroButton.Visible = false ;
		}
		else
		{
			NextHeroButton.Visible = true ;
			PreviousHeroButton.Visible = true ;
		}

		this.Refresh();
		
		
		// Refresh has just set the description text, so the scroll is reset and the typewriter
		// length scales with the text at 0.015 s per character; 200 characters take 3 s.
		Description.GetParentControl().GetComponent<AGEcontrolScrollView>().ResetUp();
		Description.GetComponent<AGEmodifierTypewriter>().Duration = Description.Text.Length * 0.015f ;
		Description.GetComponent<AGEmodifierTypewriter>().StartAnimation();

		AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialHeroInspectionView, null, null);
	}

	override public void Hide(bool instant)
	{
		base.Hide(instant); 

		// Teardown runs only while a hero is shown, so a second Hide does nothing.
		if (this.CurrentHero != null)
		{
			// Removing a C# event handler that was never added has no effect, which covers local
			// heroes that had no fleet in orbit when Show ran.
			if (CurrentHero.Empire != null && CurrentHero.Empire == localEmpire)
			{
				localEmpire.Galaxy.EncounterRegistered -= Galaxy_BattleReportReceived ;
				localEmpire.Galaxy.BattleReportReceived -= Galaxy_EncounterResolved ;
				localEmpire = null;
			}
			this.CurrentHero.DescriptorCollectionChanged -= this.CurrentHero_DescriptorCollectionChanged;
			this.CurrentHero.PropertiesRefreshed -= this.CurrentHero_PropertiesRefreshed;
			// Only clones have an empire at this point, so only the clone's simulation object is
			// detached; the real hero is not touched.
			if (this.CurrentHero.Empire != null)
			{
				this.DestroyDuplicatedHero(this.CurrentHero);
			} 
			this.CurrentHero = null;
			this.baseHero = null ;
		}
	}

	override public void StackHide()
	{
		base.StackHide();
		// When another panel is stacked over this one, the clone leaves the empire simulation;
		// StackShow adds it back and refreshes.
		if (this.CurrentHero != null && this.CurrentHero.Empire != null)
		{
			this.DestroyDuplicatedHero(this.CurrentHero);
		} 
	}

	override public void StackShow()
	{
		base.StackShow();
		if (this.CurrentHero != null && this.CurrentHero.Empire != null)
		{
			this.CurrentHero.Empire.SimulationObject.AddObject(this.CurrentHero.SimulationObject);
			this.Refresh();
		} 
	}

	
	public void Refresh()
	{
		Diagnostics.Assert( CurrentHero != null) ;

		Name.Text = "#33CCFF#" + Localiser.LocalizeString(CurrentHero.FirstName)+" "+Localiser.LocalizeString(CurrentHero.LastName)+
			CurrentHero.GetNameSuffix();
		Class1.Image = AGEmanager.Instance.FindDynamicTexture(heroClass1._GuiDatatableElement.Icon.Large);
		Class2.Image = AGEmanager.Instance.FindDynamicTexture(heroClass2._GuiDatatableElement.Icon.Large);
		Class1Title.Text = heroClass1._GuiDatatableElement.Title;
		Class1Title.Tooltip = "HeroAbilityTree:HeroClass"+heroClass1.Name;
		Class1Button.OnActivateData = (string)heroClass1.Name ;
		Class2Title.Text = heroClass2._GuiDatatableElement.Title;
		Class2Title.Tooltip = "HeroAbilityTree:HeroClass"+heroClass2.Name;
		Class2Button.OnActivateData = (string)heroClass2.Name ;

		// Upkeep is read from the base hero because DuplicateHero sets the clone's upkeep to zero.
		UpkeepCost.Text = "#33CCFF#"+((int)baseHero.SimulationObject.GetPropertyValue((StaticString)"Upkeep")).ToString();

		int level = (int)CurrentHero.SimulationObject.GetPropertyBaseValue((StaticString)"Level");
		Level.Text = "#33CCFF#"+level.ToString();
		// The gauge fills with progress inside the current level. At level 3, with levels[1].Xp =
		// 100, levels[2].Xp = 250 and 175 current XP, the sweep is 360 * 75 / 150 = 180 degrees.
		// At level 1 progress starts from 0.
		float currentXP;
		if (level > 1)
		{
			currentXP = levels[level-2].Xp ;
		}
		else
		{
			currentXP = 0 ;
		}
		float nextXP = (int)CurrentHero.SimulationObject.GetPropertyBaseValue((StaticString)"CurrentXP");
		float nextLevelXP;
		// At or past the last level, the current XP is pinned to the final threshold, so the text
		// reads full and the gauge draws 360 degrees.
		if (level < levels.Length)
		{
			nextLevelXP = levels[level-1].Xp ;
		}
		else
		{
			nextLevelXP = levels[levels.Length-1].Xp ;
			nextXP = nextLevelXP;
		}
		XPTitle.Text = "#33CCFF#"+((int)nextXP).ToString() + " / "+ ((int)nextLevelXP).ToString() ;
		XPGauje.EndAngleDegrees = 360f * ( (nextXP-currentXP) / (nextLevelXP - currentXP) );

		// Time widgets are hidden for every status; a status not handled below leaves the status
		// texts as they were.
		StatusTimeIcon.Visible = false;
		StatusTimeNumber.Visible = false;
		if (this.CurrentHero.HeroStatus == Hero.Status.AssignedToFleet)
		{
			Localiser.LocalizeString("%HeroStatusInFleetTitle", out Status.Text);
			StatusInformation.Text = (string)CurrentHero.Fleet.Name;
		}
		else if (this.CurrentHero.HeroStatus == Hero.Status.AssignedToStarSystem)
		{
			Localiser.LocalizeString("%HeroStatusInSystemTitle", out Status.Text);
			StatusInformation.Text = CurrentHero.StarSystem.LocalizedName;
		}
		else if (this.CurrentHero.HeroStatus == Hero.Status.Idle)
		{
			Localiser.LocalizeString("%HeroStatusIdleTitle", out Status.Text);
			StatusInformation.Text = "%NoAssignment";
		}
		else if (this.CurrentHero.HeroStatus == Hero.Status.Injured)
		{
			Localiser.LocalizeString("%HeroStatusFatiguedTitle", out Status.Text);
			float regenSpeed = CurrentHero.SimulationObject.GetPropertyBaseValue((StaticString)"Fatigue");
			// Fatigue is shown as a rounded percentage, so 0.257 becomes 26.
			regenSpeed = Mathf.Round(100 * regenSpeed);
			Localiser.LocalizeString("%HeroStatusFatiguedFormat", out StatusInformation.Text);
			StatusInformation.Text = StatusInformation.Text.Replace("$Fatigue", regenSpeed.ToString());
		}
		else if (this.CurrentHero.HeroStatus == Hero.Status.AvailableForRecruitment)
		{
			Localiser.LocalizeString("%HeroStatusReadyToRecruitTitle", out Status.Text);
			int cost = (int)this.CurrentHero.GetRecruitmentCost(localEmpire, 0 );
			// The placeholders in the localized format are replaced with the local empire's
			// recruitment cost and the money symbol.
			Localiser.LocalizeString("%HeroStatusReadyToRecruitFormat", out StatusInformation.Text);
			StatusInformation.Text = StatusInformation.Text.Replace("$Cost", cost.ToString());
			StatusInformation.Text = StatusInformation.Text.Replace("$Symbol", AGEmanager.Instance.FetchSymbol("Money"));
		}

		// The previous portrait texture is released before the new one is looked up, so repeated
		// Refresh calls release each portrait they load.
		if(this.Portrait.Image != null)
			AGEmanager.Instance.ReleaseDynamicTexture(this.Portrait.Image.name);
		this.Portrait.Image = AGEmanager.Instance.FindDynamicTexture(this.CurrentHero.HeroProfile._GuiDatatableElement.Icon.Wide);
		
		Localiser.LocalizeString(this.CurrentHero.HeroProfile._GuiDatatableElement.Description, out Description.Text);
		Description.Text = Description.Text.Replace("$Last", Localiser.LocalizeString(CurrentHero.LastName) );


		// Attributes are filled only when the prefab, the table and a non-empty attribute list are
		// all present.
		if (null != this.HeroAttributePrefab && null != this.AttributesTable && CurrentHero.HeroProfile.AttributesName != null && 0 < CurrentHero.HeroProfile.AttributesName.Length)
		{
			this.InitializeAttributesTable();
		}

		AbilityPointLeft.Text = Localiser.LocalizeString("%HeroPanelAbilitiesPointsLeftTitle");
		AbilityPointLeft.Text = AbilityPointLeft.Text.Replace("$abilitiespoints", CurrentHero.GetPropertyValue("AbilityPoint").ToString());


		// All ability slots are hidden first, and the builders below show again only the slots
		// they fill. A hero below the ability threshold therefore shows empty tables.
		for (int i=0; i<UnlockedAbilitiesTable.GetChildrenControls().Count;i++)
		{
			UnlockedAbilitiesTable.GetChildrenControls()[i].Visible = false;
		}
		for (int i=0; i<LockedAbilitiesTable.GetChildrenControls().Count;i++)
		{
			LockedAbilitiesTable.GetChildrenControls()[i].Visible = false;
		}

		if (null != this.HeroAbilityPrefab)
		{
			// Abilities appear from level 2, or earlier if the hero has any unspent or spent
			// points.
			if (CurrentHero.GetPropertyValue("Level") >= 2 || CurrentHero.GetPropertyValue("AbilityPoint") > 0 || CurrentHero.GetPropertyValue("AbilityPointSpent") > 0)
			{
				if (null != this.UnlockedAbilitiesTable && CurrentHero.HeroAbilities != null && CurrentHero.HeroAbilities.Count > 0)
				{
					this.InitializeAbilitiesTable(this.UnlockedAbilitiesTable, CurrentHero.HeroAbilities, this.HeroAbilityPrefab,"Ability_OnClick",true);
				}

				availableAbilities.Clear();
				// Unlockable abilities are listed only for the local player's own heroes;
				// otherwise the list stays empty and every locked slot is hidden.
				if (CurrentHero.Empire != null)
				{
					if (CurrentHero.Empire == localEmpire)
					{
						Diagnostics.Assert(CurrentHero.Empire.DepartmentOfEducation.Heroes != null) ;

						CurrentHero.GetUnlockableAbilities(ref availableAbilities);
					}
				}
				this.InitializeAbilitiesTable(this.LockedAbilitiesTable, availableAbilities, this.HeroAbilityUnlockablePrefab,"UnlockedAbility_OnClick");
			}
		}

		// Effects are rebuilt from every descriptor on the shown hero's simulation object.
		this.effectMapper.ResetEffects();

		this.EffectsTitle.Text = "%HeroPanelEffectsTitle" ;
		this.EffectsTitle.Tooltip = "General:HeroPanelEffects";
		for (int i=0; i<CurrentHero.SimulationObject.Descriptors.Count; i++)
		{
			this.effectMapper.GenerateEffect(this.CurrentHero.SimulationObject.Descriptors[i], CurrentHero.SimulationObject, false, false, false, false);
		}

	}

	/// <summary>
	/// Fills a pooled table with one button per ability. Missing slots are created from the prefab
	/// and wired to call onActivateMethod on this panel, and slots beyond the list are hidden and
	/// disabled, so the pool only grows. With disableByDefault, which is used for owned abilities,
	/// only abilities picked in this session stay enabled, as undo buttons with their overlay
	/// toggle lit. Otherwise a slot is enabled when editing is allowed and the cost fits the points
	/// left; a cost of 2 with 1 point left is disabled.
	/// </summary>
	void InitializeAbilitiesTable(AGEcontrol table, List<HeroAbility> abilities, Transform itemPrefab, string onActivateMethod, bool disableByDefault = false)
	{
		if (table.GetChildrenControls().Count < abilities.Count)
		{
			for (int i=table.GetChildrenControls().Count; i < abilities.Count;i++)
			{
				Transform abilityTransform = UnityEngine.Object.Instantiate(itemPrefab) as Transform;
				
				if (abilityTransform != null)
				{
					abilityTransform.parent = table.transform;

					abilityTransform.GetComponent<AGEcontrol>().Init();
				
					AGEcontrolButton button = abilityTransform.GetComponent<AGEcontrolButton>();
					if (button != null)
					{
						button.OnActivateMethod = onActivateMethod;
						button.OnActivateObject = this.gameObject;
					}
				}
			}
		}

		int PointLeft = (int)CurrentHero.GetPropertyValue("AbilityPoint");
		List<AGEcontrol> buttonsList = table.GetChildrenControls();
		AGEcontrolToggle toggleOverlayed = null;
		for (int i=0; i<buttonsList.Count;i++)
		{
			if (i < abilities.Count)
			{
				buttonsList[i].Image = AGEmanager.Instance.FindDynamicTexture(abilities[i]._GuiDatatableElement.Icon.Small);
				buttonsList[i].Visible = true;
				buttonsList[i].Enable = true;
				buttonsList[i].Tooltip = "HeroAbility:"+abilities[i].Name;
				buttonsList[i].TooltipClientData = CurrentHero;
				AGEcontrolButton controlButton = buttonsList[i].GetComponent<AGEcontrolButton>();
				if (null != controlButton)
				{
					if (controlButton.transform.GetChildCount() > 0)
					{
						toggleOverlayed = controlButton.transform.GetChild(0).GetComponent<AGEcontrolToggle>();
						if (toggleOverlayed != null)
						{
							// The overlay starts off on each pass and is lit again below only for
							// picked abilities.
							toggleOverlayed.State = false;
						}
					}
					// The ability name is stored on the button so that the click handlers can look
					// it up in the ability table.
					controlButton.OnActivateData = (string)abilities[i].Name ;

					if (disableByDefault)
					{
						if (this.selectedAbilities.Contains(abilities[i]))
						{
							controlButton.Enable = true;
							if (toggleOverlayed != null)
							{
								toggleOverlayed.State = true;
								toggleOverlayed.GetComponent<AGEmodifierAlpha>().StartAnimation();
							}
						}
						else
						{
							controlButton.Enable = false;
						}
					}
					else
					{
						controlButton.Enable = (canEdit && !(abilities[i].AbilityPointCost > PointLeft));
					}


				}
			}
			else
			{
				buttonsList[i].Visible = false;
				buttonsList[i].Enable = false;
			}
		}
	}

	/// <summary>
	/// Uses the same pooling as the ability tables, driven by the profile's attribute names. Each
	/// slot gets the GUI title, a tooltip keyed on the attribute name and the hero's current
	/// property value. A slot that lacks either box is hidden and disabled.
	/// </summary>
	void InitializeAttributesTable()
	{
		int count = this.CurrentHero.HeroProfile.AttributesName.Length;
		if (this.AttributesTable.GetChildrenControls().Count < count)
		{
			for (int i=this.AttributesTable.GetChildrenControls().Count; i < count;i++)
			{
				Transform heroAttributeItem = UnityEngine.Object.Instantiate(this.HeroAttributePrefab) as Transform;
				
				if (heroAttributeItem != null)
				{
					heroAttributeItem.parent = this.AttributesTable.transform ;

					heroAttributeItem.GetComponent<AGEcontrol>().Init();
				}
			}
		}

		List<AGEcontrol> controlList = this.AttributesTable.GetChildrenControls();

		IGuiInfoDatatable GuiInfoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
		_GuiDatatableElement attributeTitleItem ;
		for (int i=0; i<controlList.Count;i++)
		{
			if (i < count)
			{
				HeroAttributeItem attributeItem = controlList[i].GetComponent<HeroAttributeItem>();
				if (attributeItem.TitleBox != null)
				{
					attributeTitleItem = GuiInfoDatatable.GetValue(CurrentHero.HeroProfile.AttributesName[i]);
					attributeItem.TitleBox.Text = attributeTitleItem.Title;
					attributeItem.TitleBox.TooltipClientData = CurrentHero;
					attributeItem.TitleBox.Tooltip = "HeroAttribute:"+CurrentHero.HeroProfile.AttributesName[i];
				}
				if (attributeItem.ValueBox != null)
				{
					attributeItem.ValueBox.Text = CurrentHero.GetPropertyValue(CurrentHero.HeroProfile.AttributesName[i]).ToString();
				}

				controlList[i].Visible = (attributeItem.TitleBox != null && attributeItem.ValueBox != null)  ;
				controlList[i].Enable = controlList[i].Visible ;
			}
			else
			{
				controlList[i].Visible = false;
				controlList[i].Enable = false;
			}
		}
	}

	public void OnCloseCB(GameObject obj)
	{
		Hide(false);
	}

	/// <summary>
	/// Cancel only hides the panel; Hide detaches the clone, so the picks applied to it are dropped
	/// and no order is sent.
	/// </summary>
	public void OnCancelAbilitiesSelectionCB(GameObject obj)
	{
		Hide(false);
	}

	public void OnConfirmAbilitiesSelectionCB(GameObject obj)
	{
		// Sends one add-ability order per pick, in pick order, against the real hero; Hide then
		// detaches the clone.
		for (int i=0; i<selectedAbilities.Count; i++)
		{
			this.baseHero.Empire.DepartmentOfEducation.OrderAddAbility(this.baseHero, (string)selectedAbilities[i].Name);
		}
		Hide(false);
	}


	/// <summary>
	/// Picking an unlockable ability applies it to the clone at once and switches the footer to
	/// Cancel and Confirm. A cost above the points left does nothing. Confirm stays disabled while
	/// the point balance is negative.
	/// </summary>
	void UnlockedAbility_OnClick(GameObject sender)
	{
		AGEcontrolButton button = sender.GetComponent<AGEcontrolButton>();
		string buttonData = button.OnActivateData;
		int PointLeft = (int)CurrentHero.GetPropertyValue("AbilityPoint");

		HeroAbility ability = this.heroAbilityDatatable.GetValue(buttonData);
		if (ability.AbilityPointCost <= PointLeft)
		{
			selectedAbilities.Add(ability);
			CurrentHero.Empire.DepartmentOfEducation.AddHeroAbility(CurrentHero,ability);

			CloseButtonContainer.Visible = false;
			CancelButtonContainer.Visible = true;
			ConfirmButtonContainer.Visible = true;
			if (CurrentHero.GetPropertyValue("AbilityPoint") < 0)
			{
				ConfirmButton.Enable = false;
			}
			else if (!ConfirmButton.Enable)
			{
				ConfirmButton.Enable = true;
			}
			Refresh();
		}
	}

	/// <summary>
	/// Only picked abilities are enabled in the owned table, so a click here undoes a pick along
	/// with every pick that depends on it. When no picks remain, the footer returns to Close.
	/// </summary>
	void Ability_OnClick(GameObject sender)
	{
		AGEcontrolButton button = sender.GetComponent<AGEcontrolButton>();
		string buttonData = button.OnActivateData;
		
		
		HeroAbility ability = heroAbilityDatatable.GetValue(buttonData);
		this.RemoveSelectedAbility( ability);
		if (selectedAbilities.Count <= 0)
		{
			CloseButtonContainer.Visible = true;
			CancelButtonContainer.Visible = false;
			ConfirmButtonContainer.Visible = false;
		}

		if (CurrentHero.GetPropertyValue("AbilityPoint") < 0)
		{
			ConfirmButton.Enable = false;
		}
		else if (!ConfirmButton.Enable)
		{
			ConfirmButton.Enable = true;
		}
		Refresh();
	}

	/// <summary>
	/// Removes the ability from the picks and from the clone, then removes, recursively, each
	/// remaining pick that lists it as a dependency. After a removal the index steps back and the
	/// scan of that pick stops, so the slot now holding the next pick is checked. For example, with
	/// picks A, B needing A and C needing B, removing A removes B, which removes C.
	/// </summary>
	void RemoveSelectedAbility(HeroAbility ability)
	{
		selectedAbilities.Remove(ability);
		CurrentHero.Empire.DepartmentOfEducation.RemoveHeroAbility(CurrentHero, ability);
		for (int i=0; i<selectedAbilities.Count;i++)
		{
			for (int asd=0; asd<selectedAbilities[i].AbilitiesDependencies.Length; asd++)
			{
				if ((StaticString)selectedAbilities[i].AbilitiesDependencies[asd] == ability.Name)
				{
					RemoveSelectedAbility(selectedAbilities[i]);
					i--;
					break;
				}
			}
		}
	}
	
	public void OnQuickTextCB(GameObject obj)
	{
		// Skips the typewriter animation so the whole description shows at once.
		Description.GetComponent<AGEmodifierTypewriter>().ResetToEnd();
		Description.CurrentLine = -1;
		Description.CurrentCharInLine = -1;
	}

	/// <summary>
	/// Moves to the next hero in the list the shown hero came from: owned heroes if it has an
	/// empire, otherwise heroes to recruit. With fewer than two heroes it does nothing.
	/// </summary>
	public void OnNavigateNextCB(GameObject obj)
	{
		if ( this.CurrentHero == null || localEmpire == null)
		{
			return;
		}

		List<Hero> heroes = null;
		int heroesNb = 0 ;
		
		if (this.CurrentHero.Empire != null)
		{
			heroes = localEmpire.DepartmentOfEducation.Heroes;
		}
		else
		{
			heroes = localEmpire.DepartmentOfEducation.HeroesToRecruit;
		}
		heroesNb += heroes.Count;
		if (heroesNb <= 1)
		{
			return;
		}
		// Show resets the index to -1, so it is found again from baseHero; if baseHero is not in
		// the list, the search starts at 0.
		if (this.currentHeroIndexInList < 0)
		{
			this.currentHeroIndexInList = 0;
			for (int i=0; i<heroes.Count; i++)
			{
				if (baseHero == heroes[i])
				{
					this.currentHeroIndexInList = i;
					break;
				}
			}
		}
		this.currentHeroIndexInList++;
		// Wraps to the first hero, so with 4 heroes index 3 moves to 0.
		if (this.currentHeroIndexInList >= heroesNb)
		{
			this.currentHeroIndexInList = 0;
		}
		
		
		// Hide detaches the current clone and removes its handlers before Show loads the new hero,
		// since Show asserts that no hero is shown.
		Hide( true );
		Show( new object[]{heroes[this.currentHeroIndexInList]});
		
	}


	public void OnNavigatePreviousCB(GameObject obj)
	{
		if ( this.CurrentHero == null || localEmpire == null)
		{
			return;
		}

		List<Hero> heroes = null;
		int heroesNb = 0 ;

		if (this.CurrentHero.Empire != null)
		{
			heroes = localEmpire.DepartmentOfEducation.Heroes;
		}
		else
		{
			heroes = localEmpire.DepartmentOfEducation.HeroesToRecruit;
		}
		heroesNb += heroes.Count;
		if (heroesNb <= 1)
		{
			return;
		}
		if (this.currentHeroIndexInList < 0)
		{
			this.currentHeroIndexInList = 0;
			for (int i=0; i<heroes.Count; i++)
			{
				if (baseHero == heroes[i])
				{
					this.currentHeroIndexInList = i;
					break;
				}
			}
		}
		this.currentHeroIndexInList--;
		// Wraps backwards, so index 0 moves to the last hero.
		if (this.currentHeroIndexInList < 0)
		{
			this.currentHeroIndexInList = heroesNb-1 ;
		}
		
		
		Hide( true );
		Show( new object[]{heroes[this.currentHeroIndexInList]});
	}

	#region Update
	override protected void Update()
	{
		base.Update();

		// Arrow keys navigate while the panel updates, and left wins if both keys are pressed in
		// the same frame.
		if (Input.GetKeyDown(KeyCode.LeftArrow))
		{
			this.OnNavigatePreviousCB(this.gameObject);
		}
		else if (Input.GetKeyDown(KeyCode.RightArrow))
		{
			this.OnNavigateNextCB(this.gameObject);
		}
	}
	#endregion

	void CurrentHero_DescriptorCollectionChanged(object sender, CollectionChangeEventArgs args)
	{
		this.Refresh();
	}

	void CurrentHero_PropertiesRefreshed(object sender)
	{		
		this.Refresh();
	}

	/// <summary>
	/// Both galaxy handlers recompute editability the same way Show does and refresh only when it
	/// changes, so unrelated encounters cause no redraw.
	/// </summary>
	void Galaxy_EncounterResolved(object sender, BattleReport report)
	{
		if (CurrentHero.Empire != null && CurrentHero.Empire == localEmpire && CurrentHero.Fleet != null && CurrentHero.Fleet.Orbit != null)
		{
			bool newEditing = !CurrentHero.Fleet.Orbit.EncounterBits.AnyOn((BitField.Flag)CurrentHero.Empire.Bit);
			if (newEditing != canEdit)
			{
				canEdit = newEditing ;
				Refresh();
			}
		}
	}
	
	void Galaxy_BattleReportReceived (Empire attacker, Empire defender, StarSystem orbit)
	{
		if (CurrentHero.Empire != null && CurrentHero.Empire == localEmpire && CurrentHero.Fleet != null && CurrentHero.Fleet.Orbit != null)
		{
			bool newEditing = !CurrentHero.Fleet.Orbit.EncounterBits.AnyOn((BitField.Flag)CurrentHero.Empire.Bit);
			if (newEditing != canEdit)
			{
				canEdit = newEditing ;
				Refresh();
			}
		}
	}

	/// <summary>
	/// Builds a view copy of the hero. The simulation object is cloned, other fields are assigned
	/// directly, and the ability list is a new list holding the same entries. The upkeep is set to
	/// zero, the copy is attached to the empire's simulation object, and then its local properties
	/// are refreshed.
	/// </summary>
	Hero DuplicateHero(Hero hero)
	{
		Hero heroClone = new Hero();
		heroClone = new Hero();
		heroClone.HeroStatus = hero.HeroStatus;
		heroClone.SimulationObject = hero.SimulationObject.Clone();
		heroClone.FirstName = hero.FirstName;
		heroClone.LastName = hero.LastName;
		heroClone.HeroProfile = hero.HeroProfile;
		heroClone.Fleet = hero.Fleet;
		heroClone.StarSystem = hero.StarSystem;
		heroClone.CloneNumber = hero.CloneNumber;
		heroClone.IsLeeching = hero.IsLeeching ;
		heroClone.CanChangeAssignation = hero.CanChangeAssignation;
		for (int i=0; i<hero.HeroAbilities.Count; i++)
		{
			heroClone.HeroAbilities.Add(hero.HeroAbilities[i] );
		}
		heroClone.SetPropertyBaseValue((string)SimulationObjectProperties.Upkeep, 0.0f);
		heroClone.Empire = hero.Empire ;
		heroClone.Empire.SimulationObject.AddObject(heroClone.SimulationObject);
		heroClone.RefreshLocalProperties(false);
		
		
		return heroClone;
	}

	void DestroyDuplicatedHero(Hero hero)
	{
		// Only detaches the clone from the empire simulation; Hide then drops the reference.
		hero.Empire.SimulationObject.RemoveObject(hero.SimulationObject);
	}

	/// <summary>
	/// Opens the ability tree for the class name that Refresh stored on the pressed class button.
	/// </summary>
	public void OnHeroAbilityTreeCB(GameObject obj)
	{
		AGEcontrolButton button = obj.GetComponent<AGEcontrolButton>();
		string buttonData = button.OnActivateData ;

		this.HeroAbilityTreePanel.Show(buttonData);
	}
}
