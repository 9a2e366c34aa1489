/*
 * Drives a horizontal row of hero cards and a bar of per-hero action buttons for the four list
 * modes handled here: active heroes, star system assignment, fleet assignment and recruitment. The
 * caller passes in a hero list and a mode, then calls Show with an empire. Refresh sizes and
 * creates the card slots and sets needUpdate, and the next Update while the panel is visible fills
 * the cards, rebuilds the actions and animates them. focusedHero is the shared cursor: card
 * clicks, arrow keys and the navigation buttons move it, RefreshActions decides which action
 * buttons show and why they are disabled, and ApplyFocus slides the table to centre that card.
 * Button presses become messages sent to ValidationClient, each carrying the focused hero.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Load must run before SetListMode or RefreshActions, because both read the action maps and the
/// title formats it builds.
/// </summary>
public class HeroSelectionPanel : _Panel
{
	public AGEcontrol Title;
	public AGEcontrol NextHeroSpawn;
    public AGEcontrol TableExtent;
    public AGEcontrol NoHeroesTitle;
	public AGEcontrol HeroesTable;
	public AGEcontrol ActionsBar;
	public AGEcontrol ActionsTable;
	public HeroInspectionPanel HeroInspectionPanel;
	public AGEcontrolButton ScrollLeft;
	public AGEcontrolButton ScrollRight;
    /// <summary>
    /// Refresh instantiates this for each missing slot. It must carry an AGEcontrol, a HeroCard and
    /// an AGEmodifierAlpha, which Refresh and Update fetch without null checks.
    /// </summary>
    public Transform HeroCardPrefab;
    /// <summary>
    /// Receives every hero action as a Unity SendMessage, by method name, with the focused Hero as
    /// the argument.
    /// </summary>
    public GameObject ValidationClient;
	
	/// <summary>
	/// Set by the caller through SetHeroesList and held by reference, so card slot i always shows
	/// heroesList[i].
	/// </summary>
	private List<Hero> heroesList;
	/// <summary>
	/// Index into heroesList of the focused card. A negative value means no focus: Reset uses -2
	/// and a missed IndexOf gives -1. It can also point past the last hero, at an empty slot, and
	/// then the actions bar is hidden.
	/// </summary>
	private int focusedHero;
    private HeroListMode listMode;
    /// <summary>
    /// Set by Refresh so that the slot rebuild runs once, in the next Update while the panel is
    /// visible, rather than straight away.
    /// </summary>
    private bool needUpdate;

	/// <summary>
	/// Both maps are built together in Load from the ActionsTable children. Every AcademyAction
	/// from 0 to 7 needs an entry, because RefreshActions indexes all eight.
	/// </summary>
	private Dictionary<AcademyAction, AGEcontrolButton> actionToButtonMap;
    private Dictionary<AGEcontrolButton, AcademyAction> buttonToActionMap;
	/// <summary>
	/// Scratch strings reused by FormatActionAvailability and the cost labels; they hold only the
	/// last formatted text.
	/// </summary>
	private string line = string.Empty;
	/// <summary>
	/// Localised title templates loaded in Load; SetListMode substitutes the localised location for
	/// $System or $Fleet.
	/// </summary>
	private string formatSystem;
	private string formatFleet;
	private string localizedLocation;
    private string localizedTurns;
	private string moneyValue;
    /// <summary>
    /// The Fleet or StarSystem being assigned to. RefreshActions compares it with the hero's
    /// current assignment, and FormatActionAvailability checks whether the hero already on it is
    /// locked.
    /// </summary>
    private object selectionTarget;
	
	/// <summary>
	/// Number of card slots shown. In the active list with an empire it is the academy capacity;
	/// otherwise it is the hero count. Navigation wraps within this number, not within heroesList.
	/// </summary>
	private int slotsToDisplayCount;

    public Empire CurrentEmpire
    {
        get;
        private set;
    }

    public void SetHeroesList(List<Hero> list)
    {
        heroesList = list;
    }

    /// <summary>
    /// Returns 0 rather than failing when no list has been set.
    /// </summary>
    public int GetHeroesListCount()
    {
        if (heroesList != null)
            return heroesList.Count;
        else
            return 0;
    }
	
	/// <summary>
	/// Overload for modes that need no location or target, passing an empty location and a null
	/// target.
	/// </summary>
	public void SetListMode(HeroListMode mode, int turnsToNextHero = 0)
	{
		this.SetListMode(mode, string.Empty, turnsToNextHero, null);
	}

	public void SetListMode(HeroListMode mode, string location, int turnsToNextHero, object target)
	{
		// Mode and target are stored before RefreshActions runs, because it reads both to choose
		// the buttons.
		listMode = mode;
        selectionTarget = target;
        // Cleared here, so only the recruitment branch below or a later InitSlotsToDisplayCount
        // writes it again.
        NextHeroSpawn.Text = string.Empty;
        RefreshActions();
		if(mode == HeroListMode.ACTIVE_LIST)
		{
			AGEcontrol.Localiser.LocalizeString("%ActiveHeroesTitle", out Title.Text);
		}
		else if(mode == HeroListMode.SYSTEM_ASSIGNMENT)
		{
			// location is a localisation key. Its localised text replaces $System in the template
			// that Load fetched, so Load must have run first.
			AGEcontrol.Localiser.LocalizeString(location, out localizedLocation);
			Title.Text = formatSystem.Replace("$System", localizedLocation);
		}
		else if(mode == HeroListMode.FLEET_ASSIGNMENT)
		{
			AGEcontrol.Localiser.LocalizeString(location, out localizedLocation);
			Title.Text = formatFleet.Replace("$Fleet", localizedLocation);
		}
		else if(mode == HeroListMode.RECRUITEMENT)
        {
			AGEcontrol.Localiser.LocalizeString("%HeroesForHireTitle", out Title.Text);
            // A turnsToNextHero of 0 or 1 picks the singular text, and only values above 1 pick
            // the plural. For example, 3 picks the plural text and $Turn becomes "3".
            if (turnsToNextHero > 1)
            {
                AGEcontrol.Localiser.LocalizeString("%NextHeroTurnPluralTitle", out localizedTurns);
            }
            else
            {
                AGEcontrol.Localiser.LocalizeString("%NextHeroTurnSingleTitle", out localizedTurns);
            }
            localizedTurns = localizedTurns.Replace("$Turn", turnsToNextHero.ToString());
            NextHeroSpawn.Text = " " + localizedTurns;
        }
	}

    public void Reset()
	{
		// -2 marks no focus. Any negative value hides the actions bar and puts the table back at x
		// = 0 in ApplyFocus.
		focusedHero = -2;
	}
	
	public override void Load ()
	{
		base.Load ();

        actionToButtonMap = new Dictionary<AcademyAction, AGEcontrolButton>();
        buttonToActionMap = new Dictionary<AGEcontrolButton, AcademyAction>();

        // Each child whose name starts with a digit from 0 to 7 is bound to the AcademyAction with
        // that value; for example, a child whose name begins with "3" maps to (AcademyAction)3.
        // Children that start with any other character are ignored. A later child with the same
        // digit replaces the earlier one in actionToButtonMap.
        foreach (Transform child in ActionsTable.transform)
        {
            for (int i = 0; i < 8; i++)
            {
                if (child.name.Substring(0, 1) == i.ToString())
                {
                    AcademyAction actionEnum = (AcademyAction)i;
                    actionToButtonMap[actionEnum] = child.GetComponent(typeof(AGEcontrolButton)) as AGEcontrolButton;
                    buttonToActionMap[child.GetComponent(typeof(AGEcontrolButton)) as AGEcontrolButton] = actionEnum;
                    // Audio styles are set only for these five actions; the other buttons keep
                    // whatever style they already have.
                    if (actionEnum == AcademyAction.INSPECT || actionEnum == AcademyAction.ASSIGN_TO_FLEET || actionEnum == AcademyAction.ASSIGN_TO_SYSTEM)
                    {
                        actionToButtonMap[actionEnum].CustomAudioStyle = "MenuButton_Generic";
                    }
                    else if (actionEnum == AcademyAction.DISMISS || actionEnum == AcademyAction.UNASSIGN)
                    {
                        actionToButtonMap[actionEnum].CustomAudioStyle = "Back";
                    }
                }
            }
        }
		
		// Title templates are fetched once here and reused by every SetListMode call.
		AGEcontrol.Localiser.LocalizeString("%SelectHeroForFleetTitle", out formatFleet);
		AGEcontrol.Localiser.LocalizeString("%SelectHeroForSystemTitle", out formatSystem);
	}

    public override void LoadGame()
    {
        base.LoadGame();
        // Clears the focus so a newly loaded game does not inherit the previous index.
        Reset();
    }
	
	public override void UnloadGame ()
	{
        Reset();
        CurrentEmpire = null;
        // Destroys the card instances, so Refresh creates them again for the next game.
        HeroesTable.DestroyAllChildren();
        heroesList = null;
		base.UnloadGame ();
	}

	public override void Show(params object[] parameters)
	{
		base.Show();

        // parameters[0] must be the Empire whose education and treasury departments the panel
        // reads; Refresh runs with it straight away.
        Diagnostics.Assert(null !=(parameters), "[EmpireManagementPanel] Show : Invalid null parameters.");
        Diagnostics.Assert(parameters.Length > 0, "[EmpireManagementPanel] Show : Invalid parameters count. The paremeters must not be empty.");

        CurrentEmpire = parameters[0] as Empire;
        Diagnostics.Assert(null != CurrentEmpire, "[EmpireManagementPanel] Show : Invalid first parameter. This must be an empire.");

        Refresh();
	}
	
	public override void Hide()
	{
		base.Hide();
	}
	
	public void Refresh()
	{
        // With no list there is nothing to draw, so any pending rebuild is cancelled.
        if (heroesList == null)
        {
            needUpdate = false;
            return;
        }

        // Recomputes slotsToDisplayCount and the capacity label, then clamps the focus to the last
        // hero. On an empty list the clamp gives -1, which means no focus.
        InitSlotsToDisplayCount();

        // check focused hero.
        if (focusedHero >= heroesList.Count)
            focusedHero = heroesList.Count - 1;

        // Slots are only ever added here, never removed; when fewer are needed, Update hides the
        // extras. For example, with 4 existing cards and 6 slots needed, Hero5 and Hero6 are
        // created.
        if (HeroesTable.GetChildrenControls().Count < slotsToDisplayCount)
        {
            for (int i = HeroesTable.GetChildrenControls().Count; i < slotsToDisplayCount; i++)
            {
                Transform prefabInstance = Instantiate(HeroCardPrefab) as Transform;
                prefabInstance.parent = null;
                prefabInstance.parent = HeroesTable.transform;
                prefabInstance.name = "Hero" + (i + 1).ToString();
                prefabInstance.GetComponent<AGEcontrol>().Init();

                // finally we affect the scripts.
                AGEcontrolButton select = prefabInstance.GetComponent<HeroCard>().SelectionButton;
                // Both card buttons report to this panel. Update later sets their OnActivateData
                // to the slot index, which OnHeroSelectionCB parses.
                select.OnActivateObject = this.gameObject;
                select.CustomAudioStyle = "MenuButton";

                select = prefabInstance.GetComponent<HeroCard>().SlotSelectionButton;
                if (select != null)
                {
                    select.OnActivateObject = this.gameObject;
                    select.CustomAudioStyle = "MenuButton";
                }
            }
        }

        // The scroll arrows are shown only when there are at least two heroes.
        if (heroesList.Count <= 1)
        {
            ScrollLeft.Visible = false;
            ScrollRight.Visible = false;
        }
        else
        {
            ScrollLeft.Visible = true;
            ScrollRight.Visible = true;
        }

        needUpdate = true;
	}

    public void FocusHero(Hero hero)
    {
        // IndexOf returns -1 for a hero that is not in the list, which clears the focus and hides
        // the actions bar.
        focusedHero = heroesList.IndexOf(hero);
        RefreshActions();
        ApplyFocus();
    }

    public void FocusHeroByIndex(int heroIndex)
    {
        // Indices out of range are ignored, and the current focus stays unchanged.
        if (heroIndex >= 0 && heroIndex < heroesList.Count)
        {
            focusedHero = heroIndex;
            RefreshActions();
            ApplyFocus();
        }
    }
	
	public void OnHeroSelectionCB(GameObject button)
	{
        // The index comes from the OnActivateData string that Update wrote as i.ToString(), so it
        // equals both the card's slot and its heroesList index.
        focusedHero = int.Parse(button.GetComponent<AGEcontrolButton>().OnActivateData);
        RefreshActions();
        ApplyFocus();
	}
	
	public void OnHeroActionCB(GameObject button)
	{
		// The reverse map from Load turns the pressed button into its action. Each branch then
		// forwards the focused hero to ValidationClient by message name.
		AcademyAction action = buttonToActionMap[button.GetComponent<AGEcontrolButton>()];
		if(action == AcademyAction.INSPECT)
        {
			HeroInspectionPanel.Show(heroesList[focusedHero]);
        }
		else if(action == AcademyAction.ASSIGN_TO_FLEET)
        {
			// ASSIGN_TO_FLEET sends a message only in fleet assignment
			// (AcknowledgeFleetAssignment) or in the active list (SelectFleet); in any other mode
			// the press does nothing. ASSIGN_TO_SYSTEM below follows the same pattern.
			if(listMode == HeroListMode.FLEET_ASSIGNMENT)
            {
				ValidationClient.SendMessage("AcknowledgeFleetAssignment", heroesList[focusedHero]);
            }
			else if(listMode == HeroListMode.ACTIVE_LIST)
            {
				ValidationClient.SendMessage("SelectFleet", heroesList[focusedHero]);
            }
        }
		else if(action == AcademyAction.ASSIGN_TO_SYSTEM)
        {
			if(listMode == HeroListMode.SYSTEM_ASSIGNMENT)
            {
				ValidationClient.SendMessage("AcknowledgeSystemAssignment", heroesList[focusedHero]);
            }
			else if(listMode == HeroListMode.ACTIVE_LIST)
            {
				ValidationClient.SendMessage("SelectStarSystem", heroesList[focusedHero]);
            }
		}
		else if(action == AcademyAction.UNASSIGN)
        {
			ValidationClient.SendMessage("AcknowledgeUnassignment", heroesList[focusedHero]);
        }
		else if(action == AcademyAction.HIRE)
        {
			ValidationClient.SendMessage("AcknowledgeHiring", heroesList[focusedHero]);
        }
		else if(action == AcademyAction.DISMISS)
        {
			// Dismissal waits for an OK/Cancel request, whose callback DoDismiss is run by name on
			// this object. Recruits and active heroes get different prompt texts.
			if(listMode == HeroListMode.RECRUITEMENT)
            {
				RequesterPanel.Instance.RequestOKCancel("%DismissRecruitementHeroConfirmation", this.gameObject, "DoDismiss");
            }
			else
            {
				RequesterPanel.Instance.RequestOKCancel("%DismissActiveHeroConfirmation", this.gameObject, "DoDismiss");
            }
        }
		else if(action == AcademyAction.HEAL)
        {
			ValidationClient.SendMessage("AcknowledgeHeal", heroesList[focusedHero]);
        }
        else if(action == AcademyAction.CLONE)
        {
            // Only the clone branch refreshes the actions right after sending, so the clone
            // button's enabled state and tooltip are recomputed at once.
            ValidationClient.SendMessage("AcknowledgeCloning", heroesList[focusedHero]);
            RefreshActions();
        }
	}

	public void OnNavigateNextCB(GameObject obj)
	{
        // Ignored until Show has set an empire.
        if (CurrentEmpire == null)
        {
            return;
        }

		// From no focus, Next lands on slot 0; otherwise it wraps at slotsToDisplayCount, so with
		// 5 slots, focus 4 goes to 0. In the active list there can be more slots than heroes, so
		// the focus may land on an empty slot.
		if(focusedHero < 0)
        {
			focusedHero = 0;
        }
		else
		{
			focusedHero++;
			if(focusedHero >= slotsToDisplayCount)
            {
                focusedHero = 0;
            }
		}

        RefreshActions();
        ApplyFocus();
	}

	public void OnNavigatePreviousCB(GameObject obj)
	{
        if (CurrentEmpire == null)
        {
            return;
        }

		// The mirror of Next: from no focus, or when stepping back from 0, the focus goes to the
		// last slot, slotsToDisplayCount - 1.
		if(focusedHero < 0)
        {
			focusedHero = slotsToDisplayCount - 1;
        }
		else
		{
			focusedHero--;
			if(focusedHero < 0)
            {
                focusedHero = slotsToDisplayCount - 1;
            }
		}

        RefreshActions();
        ApplyFocus();
	}

	protected void DoDismiss()
	{
		// Uses the value of focusedHero when the request is confirmed, not when Dismiss was
		// pressed.
		ValidationClient.SendMessage("AcknowledgeDismissal", heroesList[focusedHero]);
	}

    protected void Update()
    {
        if(this.AGEcontrol.Visible)
        {
            // Handle keys.
            if(_ModalPanel.CurrentModalPanel == null)
            {
                // Arrow keys are read only when _ModalPanel.CurrentModalPanel is null.
                if(Input.GetKeyDown(KeyCode.LeftArrow))
                {
                    OnNavigatePreviousCB(this.gameObject);
                }
                else if(Input.GetKeyDown(KeyCode.RightArrow))
                {
                    OnNavigateNextCB(this.gameObject);
                }
            }

            if (needUpdate)
            {
                // Cleared first, so each Refresh leads to exactly one rebuild.
                needUpdate = false;

                // empty title.
                if(listMode == HeroListMode.RECRUITEMENT)
                {
                    // The empty-list message depends on the mode: recruitment has its own text,
                    // and every other mode uses the active-heroes text.
                    if(heroesList.Count == 0)
                    {
                        NoHeroesTitle.Visible = true;
			            AGEcontrol.Localiser.LocalizeString("%NoHeroesForHireTitle", out NoHeroesTitle.Text);
                    }
                    else
                    {
                        NoHeroesTitle.Visible = false;
                    }
                }
                else
                {
                    if(heroesList.Count == 0)
                    {
                        NoHeroesTitle.Visible = true;
			            AGEcontrol.Localiser.LocalizeString("%NoActiveHeroesTitle", out NoHeroesTitle.Text);
                    }
                    else
                    {
                        NoHeroesTitle.Visible = false;
                    }
                }

                // refresh from list.
                List<AGEcontrol> slots = HeroesTable.GetChildrenControls();

                int emptySlotCount = 0;
                // Needs CurrentEmpire, which Show sets. Of the empty slots past the last hero, the
                // first availableForNewHeroCount get SetEmptySlot(true, false) and the rest get
                // (true, true). For example, with 3 heroes, 6 slots and 2 available, slots 3 and 4
                // get false and slot 5 gets true.
                int availableForNewHeroCount = CurrentEmpire.DepartmentOfEducation.GetAvailableSlotsCountForNewHeroes();
                for (int i = 0; i < slots.Count; i++)
                {
                    // Slots beyond slotsToDisplayCount stay instantiated but hidden.
                    if (i < slotsToDisplayCount)
                    {
                        slots[i].Visible = true;
                        HeroCard card = slots[i].GetComponent<HeroCard>();

                        if (i < heroesList.Count)
                        {
                            card.SetEmptySlot(false, false);
                            
                            card.SetContent(heroesList[i], HeroCardMode.FULL_INTERACTIVE, HeroAssignmentType.STAR_SYSTEM);
                            // Filled slots enable only their SelectionButton and empty slots only
                            // their SlotSelectionButton; both are tagged with the slot index.
                            card.SelectionButton.OnActivateData = i.ToString();
                            card.SelectionButton.Enable = true;
                            card.SlotSelectionButton.Enable = false;
                        }
                        else
                        {
                            if(emptySlotCount < availableForNewHeroCount)
                            {
                                card.SetEmptySlot(true, false);
                            }
                            else
                            {
                                card.SetEmptySlot(true, true);
                            }

                            card.SlotSelectionButton.OnActivateData = i.ToString();
                            card.SlotSelectionButton.Enable = true;
                            card.SelectionButton.Enable = false;
                            emptySlotCount++;
                        }
                    }
                    else
                    {
                        slots[i].Visible = false;
                    }
                }

                // Actions and focus are applied again after the cards are filled, so they match
                // the new list contents.
                RefreshActions();

                ApplyFocus();

                // start animation !
                for (int i = 0; i < slots.Count; i++)
                {
                    // Every slot, hidden or not, restarts a fade from alpha 0 with a 0.1 s stagger
                    // per index, so slot 4 starts 0.4 s after slot 0.
                    HeroCard card = slots[i].GetComponent<HeroCard>();
                    AGEmodifierAlpha alpha = card.GetComponent<AGEmodifierAlpha>();
                    alpha.StartAlpha = 0.0f;
                    alpha.StartDelay = 0.1f * i;
                    alpha.StartAnimation();
                }
            }
        }
    }
	
	private void InitSlotsToDisplayCount()
	{
		// Only the active list uses the academy capacity as the slot count and writes the capacity
		// label. Without an empire it falls back to the hero count, and clonable stays 0.
		if(listMode == HeroListMode.ACTIVE_LIST)
		{
			int clonable = 0;
			if(CurrentEmpire != null)
			{
				slotsToDisplayCount = CurrentEmpire.DepartmentOfEducation.GetMaxHeroesCount(true);
				clonable = CurrentEmpire.DepartmentOfEducation.GetAvailableSlotsCountForNewClones(false);
			}
			else
			{
				slotsToDisplayCount = heroesList.Count;
			}
			
			// When clones are available the label also fills $Clones. For example, 4 heroes, a
			// maximum of 6 and 2 clones give $Count = 4, $Max = 6 and $Clones = 2.
			if(clonable > 0)
			{
				AGEcontrol.Localiser.LocalizeString("%AcademyCapacityWithClonesTitle", out NextHeroSpawn.Text);
				NextHeroSpawn.Text = NextHeroSpawn.Text.Replace("$Count", heroesList.Count.ToString());
				NextHeroSpawn.Text = NextHeroSpawn.Text.Replace("$Max", slotsToDisplayCount.ToString());
				NextHeroSpawn.Text = NextHeroSpawn.Text.Replace("$Clones", clonable.ToString());
                NextHeroSpawn.Text = " " + NextHeroSpawn.Text;
			}
			else
			{
				AGEcontrol.Localiser.LocalizeString("%AcademyCapacityTitle", out NextHeroSpawn.Text);
				NextHeroSpawn.Text = NextHeroSpawn.Text.Replace("$Count", heroesList.Count.ToString());
				NextHeroSpawn.Text = NextHeroSpawn.Text.Replace("$Max", slotsToDisplayCount.ToString());
				NextHeroSpawn.Text = " " + NextHeroSpawn.Text;
			}
		}
		else
		{
			slotsToDisplayCount = heroesList.Count;
		}
	}
    	
	private void RefreshActions()
	{
		// With no focus, or with the focus on an empty slot past the last hero, the whole bar is
		// hidden and the buttons are left untouched.
		if(focusedHero < 0)
        {
            ActionsBar.Visible = false;
        }
		else if(focusedHero >= heroesList.Count)
        {
            ActionsBar.Visible = false;
        }
		else
		{
            Hero currentHero = heroesList[focusedHero];
            ActionsBar.Visible = true;
			
			// reset availability.
            for (int i = 0; i < 8; i++)
            {
                // All eight buttons start hidden each time, so only the current mode's branch
                // decides what is shown.
                actionToButtonMap[(AcademyAction)i].Visible = false;
            }
			
			if(listMode == HeroListMode.ACTIVE_LIST)
			{
				actionToButtonMap[AcademyAction.INSPECT].Visible = true;
				actionToButtonMap[AcademyAction.DISMISS].Visible = true;
				// Branch order matters here. A hero with a fleet or a star system is offered
				// reassignment even if injured, and HEAL appears only for an unassigned injured
				// hero.
				if (currentHero.Fleet != null)
				{
					actionToButtonMap[AcademyAction.ASSIGN_TO_SYSTEM].Visible = true;
					FormatActionAvailability(actionToButtonMap[AcademyAction.ASSIGN_TO_SYSTEM], AcademyAction.ASSIGN_TO_SYSTEM, "AssignToSystem", currentHero.TurnBeforeChangeAssignation);
					actionToButtonMap[AcademyAction.UNASSIGN].Visible = true;
					FormatActionAvailability(actionToButtonMap[AcademyAction.UNASSIGN], AcademyAction.UNASSIGN, "Unassign", currentHero.TurnBeforeChangeAssignation);
				}
				else if(currentHero.StarSystem != null)
				{
					actionToButtonMap[AcademyAction.ASSIGN_TO_FLEET].Visible = true;
					FormatActionAvailability(actionToButtonMap[AcademyAction.ASSIGN_TO_FLEET], AcademyAction.ASSIGN_TO_FLEET, "AssignToFleet", currentHero.TurnBeforeChangeAssignation);
					actionToButtonMap[AcademyAction.UNASSIGN].Visible = true;
					FormatActionAvailability(actionToButtonMap[AcademyAction.UNASSIGN], AcademyAction.UNASSIGN, "Unassign", heroesList[focusedHero].TurnBeforeChangeAssignation);
				}
                else if (currentHero.HeroStatus == Hero.Status.Injured)
                {
                    DisplayHeal(currentHero);
                }
				else
				{
					actionToButtonMap[AcademyAction.ASSIGN_TO_SYSTEM].Visible = true;
					FormatActionAvailability(actionToButtonMap[AcademyAction.ASSIGN_TO_SYSTEM], AcademyAction.ASSIGN_TO_SYSTEM, "AssignToSystem", heroesList[focusedHero].TurnBeforeChangeAssignation);
					actionToButtonMap[AcademyAction.ASSIGN_TO_FLEET].Visible = true;
					FormatActionAvailability(actionToButtonMap[AcademyAction.ASSIGN_TO_FLEET], AcademyAction.ASSIGN_TO_FLEET, "AssignToFleet", heroesList[focusedHero].TurnBeforeChangeAssignation);
				}
			}
			else if(listMode == HeroListMode.SYSTEM_ASSIGNMENT)
			{
				actionToButtonMap[AcademyAction.INSPECT].Visible = true;
                // In the assignment modes injury is checked first, so an injured hero gets only
                // HEAL next to INSPECT. A hero already on this target gets UNASSIGN, and any other
                // hero gets ASSIGN.
                if (currentHero.HeroStatus == Hero.Status.Injured)
                {
                    DisplayHeal(currentHero);
                }
				else if (currentHero.StarSystem != null && currentHero.StarSystem == selectionTarget as StarSystem)
				{
					actionToButtonMap[AcademyAction.UNASSIGN].Visible = true;
					FormatActionAvailability(actionToButtonMap[AcademyAction.UNASSIGN], AcademyAction.UNASSIGN, "Unassign", currentHero.TurnBeforeChangeAssignation);
				}
				else
				{
					actionToButtonMap[AcademyAction.ASSIGN_TO_SYSTEM].Visible = true;
					FormatActionAvailability(actionToButtonMap[AcademyAction.ASSIGN_TO_SYSTEM], AcademyAction.ASSIGN_TO_SYSTEM, "AssignToSystem", currentHero.TurnBeforeChangeAssignation);
				}
			}
			else if(listMode == HeroListMode.FLEET_ASSIGNMENT)
			{
				actionToButtonMap[AcademyAction.INSPECT].Visible = true;
                if (currentHero.HeroStatus == Hero.Status.Injured)
                {
                    DisplayHeal(currentHero);
                }
				else if (currentHero.Fleet != null && currentHero.Fleet == selectionTarget as Fleet)
				{
					actionToButtonMap[AcademyAction.UNASSIGN].Visible = true;
					FormatActionAvailability(actionToButtonMap[AcademyAction.UNASSIGN], AcademyAction.UNASSIGN, "Unassign", currentHero.TurnBeforeChangeAssignation);
				}
				else
				{
					actionToButtonMap[AcademyAction.ASSIGN_TO_FLEET].Visible = true;
					FormatActionAvailability(actionToButtonMap[AcademyAction.ASSIGN_TO_FLEET], AcademyAction.ASSIGN_TO_FLEET, "AssignToFleet", currentHero.TurnBeforeChangeAssignation);
				}
			}
			else if(listMode == HeroListMode.RECRUITEMENT)
			{
				actionToButtonMap[AcademyAction.INSPECT].Visible = true;
				actionToButtonMap[AcademyAction.HIRE].Visible = true;
				// The cost text is the recruitment cost followed by the money symbol, and it
				// replaces $Cost in the localised label.
				moneyValue = currentHero.GetRecruitmentCost(CurrentEmpire, 0).ToString() + AGEmanager.Instance.FetchSymbol("Money");
				AGEcontrol.Localiser.LocalizeString("%HireTitle", out actionToButtonMap[AcademyAction.HIRE].Text);
				actionToButtonMap[AcademyAction.HIRE].Text = actionToButtonMap[AcademyAction.HIRE].Text.Replace("$Cost", moneyValue);
				actionToButtonMap[AcademyAction.HIRE].Enable = true;
				actionToButtonMap[AcademyAction.HIRE].Tooltip = "General:Hire";
				// Both checks always run in this order, so when the hero is unaffordable and there
				// is also no room, the room tooltip is the one that remains.
				if(CurrentEmpire.DepartmentOfTheTreasury.BankAccount < currentHero.GetRecruitmentCost(CurrentEmpire, 0))
                {
					actionToButtonMap[AcademyAction.HIRE].Enable = false;
                    actionToButtonMap[AcademyAction.HIRE].Tooltip = "General:HireNotEnoughMoney";
                }
				if(CurrentEmpire.DepartmentOfEducation.CanHireHero(currentHero) == false)
                {
					actionToButtonMap[AcademyAction.HIRE].Enable = false;
                    actionToButtonMap[AcademyAction.HIRE].Tooltip = "General:HireNotEnoughRoom";
                }
				actionToButtonMap[AcademyAction.DISMISS].Visible = true;
			}
			
            // Clone is offered outside recruitment, and only when the empire's simulation object
            // carries this tag. Its checks form an else-if chain, so the first failing reason sets
            // the tooltip: room, then money, then injury, then a pending clone. Its price reuses
            // the recruitment cost.
            if (CurrentEmpire.SimulationObject.Tags.Contains("AffinityHoratio") && listMode != HeroListMode.RECRUITEMENT)
            {
                actionToButtonMap[AcademyAction.CLONE].Visible = true;
                moneyValue = currentHero.GetRecruitmentCost(CurrentEmpire, 0).ToString() + AGEmanager.Instance.FetchSymbol("Money");
                AGEcontrol.Localiser.LocalizeString("%CloneTitle", out actionToButtonMap[AcademyAction.CLONE].Text);
                actionToButtonMap[AcademyAction.CLONE].Text = actionToButtonMap[AcademyAction.CLONE].Text.Replace("$Cost", moneyValue);
                actionToButtonMap[AcademyAction.CLONE].Enable = true;
                actionToButtonMap[AcademyAction.CLONE].Tooltip = "General:Clone";
                if(CurrentEmpire.DepartmentOfEducation.CanCloneHero() == false)
                {
                    actionToButtonMap[AcademyAction.CLONE].Enable = false;
                    actionToButtonMap[AcademyAction.CLONE].Tooltip = "General:CloneNotEnoughRoom";
                }
                else if(CurrentEmpire.DepartmentOfTheTreasury.BankAccount < currentHero.GetRecruitmentCost(CurrentEmpire, 0))
                {
                    actionToButtonMap[AcademyAction.CLONE].Enable = false;
                    actionToButtonMap[AcademyAction.CLONE].Tooltip = "General:CloneNotEnoughMoney";
                }
                else if (currentHero.HeroStatus == Hero.Status.Injured)
                {
                    actionToButtonMap[AcademyAction.CLONE].Enable = false;
                    actionToButtonMap[AcademyAction.CLONE].Tooltip = "General:CloneHeroInjured";
                }
                else if (CurrentEmpire.DepartmentOfEducation.CloneHeroPending == true)
                {
                    actionToButtonMap[AcademyAction.CLONE].Enable = false;
                    actionToButtonMap[AcademyAction.CLONE].Tooltip = "General:CloneHeroPending";
                }
            }
			
            // center the table.
            int actionCount = 0;
            // Counts the visible buttons to size ActionsTable as margin + n*ChildWidth +
            // (n-1)*spacing + margin. For example, 3 buttons of width 100 with spacing 5 and
            // margin 10 give a width of 330, and the left offset of -165 centres the table on its
            // anchor.
            for (int i = 0; i < 8; i++)
            {
                if (actionToButtonMap[(AcademyAction)i].Visible)
                {
                    actionCount++;
                }
            }

			AGEformTable table = ActionsTable.GetComponent<AGEformTable>();
			ActionsTable.Position.width = table.HorizontalMargin + actionCount * table.ChildWidth + ( actionCount - 1 ) * table.HorizontalSpacing + table.HorizontalMargin;
			ActionsTable.GetComponent<AGEformAnchor>().PixelOffsetLeft = -0.5f * ActionsTable.Position.width;
		}
	}

    private void DisplayHeal(Hero hero)
    {
        actionToButtonMap[AcademyAction.HEAL].Visible = true;
        // HEAL shows the GetToIdleCost price and is enabled only when the bank account covers it.
        moneyValue = hero.GetToIdleCost().ToString() + AGEmanager.Instance.FetchSymbol("Money");
		AGEcontrol.Localiser.LocalizeString("%HealTitle", out actionToButtonMap[AcademyAction.HEAL].Text);
		actionToButtonMap[AcademyAction.HEAL].Text = actionToButtonMap[AcademyAction.HEAL].Text.Replace("$Cost", moneyValue);
        if(CurrentEmpire.DepartmentOfTheTreasury.BankAccount < hero.GetToIdleCost())
        {
            actionToButtonMap[AcademyAction.HEAL].Enable = false;
        }
        else
        {
            actionToButtonMap[AcademyAction.HEAL].Enable = true;
        }
    }

	/// <summary>
	/// Sets the enabled state and tooltip of an assignment button. It stays enabled only if the
	/// hero can change assignation, the hero already on the target is not locked, and neither the
	/// hero's fleet nor, in fleet assignment, the target fleet is in an orbit whose encounter bits
	/// include this empire's bit.
	/// </summary>
	private void FormatActionAvailability(AGEcontrol actionControl, AcademyAction action, string actionType, int turns)
	{
		// INSPECT skips every check and keeps its current Enable state.
		if(action != AcademyAction.INSPECT)
		{
			Hero hero = heroesList[focusedHero];
			actionControl.Enable = hero.CanChangeAssignation;
			
			// overides with target status.
			if(actionControl.Enable)
			{
				// Each later lock check runs only while the button is still enabled, so at most
				// one suffix, LockedOther or LockedBattle, is added to actionType.
				if(selectionTarget is Fleet)
				{
					Fleet targetFleet = selectionTarget as Fleet;
					if(targetFleet.Hero != null)
					{
						actionControl.Enable = targetFleet.Hero.CanChangeAssignation;
						if(actionControl.Enable == false)
						{
							turns = targetFleet.Hero.TurnBeforeChangeAssignation;
							actionType += "LockedOther";
						}
					}
				}
				else if(selectionTarget is StarSystem)
				{
					StarSystem targetSystem = selectionTarget as StarSystem;
					if(targetSystem.Hero != null)
					{
						actionControl.Enable = targetSystem.Hero.CanChangeAssignation;
						if(actionControl.Enable == false)
						{
							turns = targetSystem.Hero.TurnBeforeChangeAssignation;
							actionType += "LockedOther";
						}
					}
				}
			}
			else
			{
				// When the hero itself is locked, the wait shown is the hero's own
				// TurnBeforeChangeAssignation.
				turns = hero.TurnBeforeChangeAssignation;
			}
			
			// cannot act from orbit
			if(actionControl.Enable && hero.Fleet != null && hero.Fleet.Orbit != null)
			{
				actionControl.Enable = !hero.Fleet.Orbit.EncounterBits.AnyOn((BitField.Flag)CurrentEmpire.Bit);
				if(actionControl.Enable == false)
				{
					turns = 1; // can reassign in one turn if not in battle
					actionType += "LockedBattle";
				}
			}
			
			// cannot act upon fleet from orbit
			if(actionControl.Enable && listMode == HeroListMode.FLEET_ASSIGNMENT && selectionTarget is Fleet)
			{
				Fleet fleet = selectionTarget as Fleet;
				if(fleet.Orbit != null)
				{
					actionControl.Enable = !fleet.Orbit.EncounterBits.AnyOn((BitField.Flag)CurrentEmpire.Bit);
					if(actionControl.Enable == false)
					{
						turns = 1; // can reassign in one turn if not in battle
						actionType += "LockedBattle";
					}
				}
			}
		}
		
		if(actionControl.Enable)
		{
			actionControl.Tooltip = "General:" + actionType;
		}
		else
		{
            // The disabled tooltip key is built from parts. For example,
            // "AssignToFleetLockedBattle" with turns = 1 gives
            // "%AssignToFleetLockedBattleWaitTurnsFormatSingle", and turns above 1 pick Plural.
            string key = "%" + actionType + "WaitTurnsFormat";
            if(turns > 1)
            {
                key += "Plural";
            }
            else
            {
                key += "Single";
            }
			AGEcontrol.Localiser.LocalizeString(key, out line);
			actionControl.Tooltip = "GeneralCost:" + line.Replace("$Turns", turns.ToString());
		}
	}

    private void ApplyFocus()
    {  
        // focus card.
        List<AGEcontrol> slots = HeroesTable.GetChildrenControls();
        // The focused card gets SetFocused(true, 1, 0), its direct neighbours (false, 1, 0.5) and
        // all others (false, 1, 1). With focus -1, slot 0 counts as a neighbour.
        for (int i = 0; i < slots.Count; i++)
        {
            HeroCard card = slots[i].GetComponent<HeroCard>();
            if (i == focusedHero)
            {
                card.SetFocused(true, 1.0f, 0.0f);
            }
            else if (i == focusedHero - 1 || i == focusedHero + 1)
            {
                card.SetFocused(false, 1.0f, 0.5f);
            }
            else
            {
                card.SetFocused(false, 1.0f, 1.0f);
            }
        }

        AGEmodifierPosition pos = HeroesTable.GetComponent<AGEmodifierPosition>();
        if (focusedHero >= 0)
        {
            // The slide starts from the table's current x, so it continues from wherever the table
            // is now.
            pos.StartX = HeroesTable.GetPrivatePosition().x;
            
            AGEformTable table = HeroesTable.GetComponent<AGEformTable>();
            // EndX puts the focused card's centre at the middle of TableExtent, since card i's
            // centre sits at margin + i*(spacing+width) + width/2. For example, with an extent of
            // 1000, spacing 10, width 200, margin 20 and focus 2: 500 - 420 - 100 - 20 = -40,
            // which moves that centre from 540 to 500.
            pos.EndX = 0.5f * TableExtent.GetPrivatePosition().width - (table.HorizontalSpacing + table.ChildWidth) * focusedHero - table.ChildWidth * 0.5f - table.HorizontalMargin;
        }
        else
        {
            // With no focus, the table is set back to x = 0 and the start and end positions are
            // equal, so nothing slides.
            pos.StartX = 0.0f;
            pos.EndX = 0.0f;
        }

        pos.StartAnimation();
    }
}
