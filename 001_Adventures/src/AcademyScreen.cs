/*
 * Runs the academy screen, where an empire's owned heroes and its heroes for hire sit in two
 * panels: a main selection panel and a simple list panel. Load builds the selection panel from a
 * prefab, LoadGame and UnloadGame pass through to both panels, and Show picks which list goes in
 * which panel from the hero it is given. A switch button swaps the two lists between the panels
 * behind an animated frame. Player actions become orders on the empire's DepartmentOfEducation,
 * whose collection and hero events cause refreshes until Hide removes the handlers.
 */
using System.Collections.Generic;
using System.ComponentModel;
using UnityEngine;

public class AcademyScreen : _Screen
{
    #region Fields

    public HeroInspectionPanel HeroInspectionPanel;
    public HeroChoicePanel HeroChoicePanel;

    public HeroSimpleListPanel HeroSimpleListPanel;
    public AGEcontrol MovingFrame;

	public Transform HeroSelectionPanelPrefab;

    public StarSystemChoicePanel StarSystemChoiceScreen;

    public FleetChoicePanel FleetChoicePanel;

    #endregion

    #region Private Fields

    /// <summary>
    /// Created from HeroSelectionPanelPrefab in Load, so it is null until Load has run and every
    /// later method depends on that order.
    /// </summary>
    private HeroSelectionPanel  heroSelectionPanel;

    /// <summary>
    /// Both lists are taken from the current empire's DepartmentOfEducation in Show and cleared in
    /// UnloadGame; OnSwitchListsCB only swaps which panel shows which.
    /// </summary>
    private List<Hero>  activeHeroes;
    private List<Hero>  recruitementHeroes;

    /// <summary>
    /// Set after a successful hire or clone order and consumed by the next collection-changed
    /// event, which then focuses the last hero of the selection panel.
    /// </summary>
    private bool    focusOnLastHiredHero = false;

    /// <summary>
    /// True when the selection panel holds the owned heroes and the simple list holds the heroes
    /// for hire; false when the two are swapped.
    /// </summary>
    private bool    activeHeroesOnTop = true;

	#endregion

	#region Properties

    public Empire   CurrentEmpire { get; private set; }

	#endregion

    #region Methods

    /// <summary>
    /// Load the screen
    /// </summary>
    public override void Load()
    {
        base.Load();

        // The clone is parented under this screen and renamed so it sits in this screen's
        // hierarchy; its references are wired before its own Load runs.
        Transform objectClone = Instantiate(this.HeroSelectionPanelPrefab) as Transform;
        objectClone.parent = this.transform;
        objectClone.name = "1_HeroSelectionPanel";

        this.heroSelectionPanel = objectClone.GetComponent<HeroSelectionPanel>();
        this.heroSelectionPanel.HeroInspectionPanel = this.HeroInspectionPanel;
        this.heroSelectionPanel.ValidationClient = this.gameObject;
        this.heroSelectionPanel.Load();

        this.HeroSimpleListPanel.Load();

    }

    /// <summary>
    /// Load the binded view.
    /// </summary>
    /// <remarks>Called after Load. Should be override if needed.</remarks>
    public override void LoadGame()
    {
        base.LoadGame();

        this.heroSelectionPanel.LoadGame();
        this.HeroSimpleListPanel.LoadGame();
    }

    public override void UnloadGame()
    {
        this.heroSelectionPanel.UnloadGame();
        this.HeroSimpleListPanel.UnloadGame();

        // Fields are cleared before base.UnloadGame so no empire or hero list outlives the loaded
        // game.
        this.CurrentEmpire = null;
        this.activeHeroes = null;
        this.recruitementHeroes = null;
        base.UnloadGame();
    }

    public override void Show(params object[] parameters)
    {
        // Shows the screen
        base.Show();

        Diagnostics.Assert(null != parameters, "[AcademyScreen] Show : Invalid null parameters.");
        // Two entries are required even when there is no hero to focus: index 0 must be an Empire,
        // and index 1 may be a Hero or null.
        Diagnostics.Assert(parameters.Length > 1, "[AcademyScreen] Show : Invalid parameters count. The parameters must be 2.");

        this.CurrentEmpire = parameters[0] as Empire;
        Diagnostics.Assert(null != this.CurrentEmpire, "[AcademyScreen] Show : Invalid first parameter. This must be an empire.");

        Hero    activeHero = parameters[1] as Hero;

        focusOnLastHiredHero = false;
        // A null hero or one the empire already owns puts owned heroes in the selection panel; a
        // hero from the hire list puts that list there instead, so the hero to focus sits in the
        // panel that can focus it.
        if (null == activeHero || this.CurrentEmpire.DepartmentOfEducation.Heroes.Contains(activeHero))
        {
            this.activeHeroes = this.CurrentEmpire.DepartmentOfEducation.Heroes;
            this.recruitementHeroes = this.CurrentEmpire.DepartmentOfEducation.HeroesToRecruit;
            this.activeHeroesOnTop = true;

            this.heroSelectionPanel.SetHeroesList(this.activeHeroes);
            this.HeroSimpleListPanel.SetHeroesList(this.recruitementHeroes);
            this.heroSelectionPanel.SetListMode(HeroListMode.ACTIVE);
            // The whole parameters array is passed on, so the selection panel sees the same empire
            // and hero.
            this.heroSelectionPanel.Show(parameters);

            // The hire list is shown with NewHeroRemainingTurns, while the owned list takes no
            // extra value.
            this.HeroSimpleListPanel.SetListMode(HeroListMode.RECRUITEMENT, this.CurrentEmpire.DepartmentOfEducation.NewHeroRemainingTurns);
            this.HeroSimpleListPanel.Show();
        }
        else if (this.CurrentEmpire.DepartmentOfEducation.HeroesToRecruit.Contains(activeHero))
        {
            this.activeHeroes = this.CurrentEmpire.DepartmentOfEducation.Heroes;
            this.recruitementHeroes = this.CurrentEmpire.DepartmentOfEducation.HeroesToRecruit;
            // This field reads false because the recruitment list is on top, so the first
            // switch puts the owned heroes on top.
            this.activeHeroesOnTop = false;

            this.heroSelectionPanel.SetHeroesList(this.recruitementHeroes);
            this.HeroSimpleListPanel.SetHeroesList(this.activeHeroes);
            this.heroSelectionPanel.SetListMode(HeroListMode.RECRUITEMENT, this.CurrentEmpire.DepartmentOfEducation.NewHeroRemainingTurns);
            this.heroSelectionPanel.Show(parameters);

            this.HeroSimpleListPanel.SetListMode(HeroListMode.ACTIVE);
            this.HeroSimpleListPanel.Show();
        }

        if (null != activeHero)
        {
            // Focus the hero
            this.heroSelectionPanel.FocusHero(activeHero);
        }

        // Configure the control banner.
        ControlBanner.Instance.Configure(true, true, "%AcademyScreenTitle", gameObject);

        // Set the moving frame invisible
        this.MovingFrame.Visible = false;

        // Handlers attached here for each owned hero are detached in Hide; heroes added later get
        // them in DepartmentOfEducation_HeroesCollectionChanged.
        foreach (Hero hero in this.CurrentEmpire.DepartmentOfEducation.Heroes)
        {
			hero.HeroStatusChanged += this.Hero_HeroStatusChanged;
            hero.PropertiesRefreshed += this.Hero_PropertiesRefreshed;
        }

        // The same handler serves both the hire list and the owned list, since either change needs
        // both panels refreshed.
        this.CurrentEmpire.DepartmentOfEducation.RecruitableHeroesCollectionChanged += new CollectionChangeEventHandler(this.DepartmentOfEducation_HeroesCollectionChanged);
		this.CurrentEmpire.DepartmentOfEducation.MyHeroesCollectionChanged += new CollectionChangeEventHandler(this.DepartmentOfEducation_HeroesCollectionChanged);

		var sessionService = _Services.GetService<ISessionService>();
		Diagnostics.Assert(null != sessionService);

        AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialAcademyView
            , null, null);

    }

    public override void Hide(bool instant)
    {
        // Hides the screen
        base.Hide(instant);

        // The null check lets Hide run when Show never ran or Hide was already called, because
        // CurrentEmpire is cleared at the end.
        if (null != this.CurrentEmpire)
        {
            this.CurrentEmpire.DepartmentOfEducation.MyHeroesCollectionChanged -= new CollectionChangeEventHandler(this.DepartmentOfEducation_HeroesCollectionChanged);
			this.CurrentEmpire.DepartmentOfEducation.RecruitableHeroesCollectionChanged -= new CollectionChangeEventHandler(this.DepartmentOfEducation_HeroesCollectionChanged);

            this.heroSelectionPanel.Hide();
            this.HeroSimpleListPanel.Hide();

            // Detaches the handlers attached in Show and in the collection-changed handler for
            // each hero now in the owned list.
            foreach (Hero hero in this.CurrentEmpire.DepartmentOfEducation.Heroes)
            {
                hero.HeroStatusChanged -= this.Hero_HeroStatusChanged;
                hero.PropertiesRefreshed -= this.Hero_PropertiesRefreshed;
            }

            this.CurrentEmpire = null;
        }
    }

    /// <summary>
    /// Handles the Click on the Switch lists button
    /// </summary>
    public void OnSwitchListsCB()
    {
        // The frame animates from the simple list panel's global rectangle to the selection
        // panel's, with a fade, so the swap reads as the lower list moving up.
        this.MovingFrame.Visible = true;
        AGEmodifierPosition modifierPos = this.MovingFrame.GetComponent<AGEmodifierPosition>();
        Rect        aRect = new Rect();

        this.HeroSimpleListPanel.AGEcontrol.ComputeGlobalPosition(out aRect);
        modifierPos.StartX = aRect.x;
        modifierPos.StartY = aRect.y;
        modifierPos.StartWidth = aRect.width;
        modifierPos.StartHeight = aRect.height;

        this.heroSelectionPanel.AGEcontrol.ComputeGlobalPosition(out aRect);
        modifierPos.EndX = aRect.x;
        modifierPos.EndY = aRect.y;
        modifierPos.EndWidth = aRect.width;
        modifierPos.EndHeight = aRect.height;


        modifierPos.StartAnimation();
        this.MovingFrame.GetComponent<AGEmodifierAlpha>().StartAnimation();

        // Flipping the flag first means the branch below fills the panels for the new state; e.g.
        // true becomes false, so the hire list moves into the selection panel.
        this.activeHeroesOnTop = !this.activeHeroesOnTop;
        if (this.activeHeroesOnTop)
        {
            this.heroSelectionPanel.SetHeroesList(this.activeHeroes);
            this.heroSelectionPanel.SetListMode(HeroListMode.ACTIVE);
            this.HeroSimpleListPanel.SetHeroesList(this.recruitementHeroes);
            this.HeroSimpleListPanel.SetListMode(HeroListMode.RECRUITEMENT, this.CurrentEmpire.DepartmentOfEducation.NewHeroRemainingTurns);
        }
        else
        {
            this.heroSelectionPanel.SetHeroesList(this.recruitementHeroes);
            this.heroSelectionPanel.SetListMode(HeroListMode.RECRUITEMENT, this.CurrentEmpire.DepartmentOfEducation.NewHeroRemainingTurns);
            this.HeroSimpleListPanel.SetHeroesList(this.activeHeroes);
            this.HeroSimpleListPanel.SetListMode(HeroListMode.ACTIVE);
        }

        // Reset runs before Refresh so the selection panel drops state left over from the list it
        // showed before the swap.
        this.heroSelectionPanel.Reset();
        this.heroSelectionPanel.Refresh();
        this.HeroSimpleListPanel.Refresh();
    }
    
    /// <summary>
    /// Close command handler
    /// </summary>
    public void OnCloseCB(GameObject button)
    {
        IViewService    viewService = _Services.GetService<IViewService>();
        // Nothing happens if no view service is registered.
        if (null != viewService) viewService.PostViewChangeBack("GalaxyView");
    }

    public void SelectStarSystem(object obj)
    {
        // The cast throws if obj is not a Hero; a null obj is passed on as null.
        Hero    aHero = (Hero)obj;

        this.StarSystemChoiceScreen.Show(this.CurrentEmpire, aHero);
    }

    public void SelectFleet(object obj)
    {
        Hero    aHero = (Hero)obj;
        this.FleetChoicePanel.Show(this.CurrentEmpire, aHero);
    }

    public void AcknowledgeStarSystemAssignment(Hero hero, StarSystem system)
    {
        this.CurrentEmpire.DepartmentOfEducation.OrderAssignHeroToStarSystem(hero, system);
    }

    public void AcknowledgeFleetAssignment(Hero hero, Fleet fleet)
    {
        this.CurrentEmpire.DepartmentOfEducation.OrderAssignHeroToFleet(hero, fleet);
    }

    public void AcknowledgeUnassignment(Hero hero)
    {
        // A hero with a fleet is unassigned from the fleet and not checked for a star system; a
        // hero with neither gets no order.
        if (null != hero.Fleet)
        {
            this.CurrentEmpire.DepartmentOfEducation.OrderUnassignHeroToFleet(hero);
        }
        else if (null != hero.StarSystem)
        {
            this.CurrentEmpire.DepartmentOfEducation.OrderUnassignHeroToStarSystem(hero);
        }
    }

    public void AcknowledgeHiring(object obj)
    {
        Hero   aHero = (Hero)obj;
        // Lists and flag change only if the hire order is accepted; the lists switch at once, and
        // the flag makes the coming collection event focus the last hero in the selection panel.
        if (this.CurrentEmpire.DepartmentOfEducation.OrderHeroHire(aHero))
        {
            OnSwitchListsCB();
            this.focusOnLastHiredHero = true;
        }
    }

    public void AcknowledgeDismissal(object obj)
    {
        Hero    aHero = (Hero)obj;
        this.CurrentEmpire.DepartmentOfEducation.OrderDismissHero(aHero);
    }

    public void AcknowledgeHeal(object obj)
    {
        Hero aHero = (Hero)obj;
        this.CurrentEmpire.DepartmentOfEducation.OrderHeroHeal(aHero);
    }

    public void AcknowledgeCloning(object obj)
    {
        Hero aHero = (Hero)obj;
        // Unlike hiring, a successful clone keeps the current list layout and only sets the focus
        // flag.
        if (this.CurrentEmpire.DepartmentOfEducation.OrderHeroClone(aHero))
        {
            this.focusOnLastHiredHero = true;
        }
    }
    #endregion

    #region Event handling methods

    // Called when either heroes collection changed.
    private void DepartmentOfEducation_HeroesCollectionChanged(object sender, CollectionChangeEventArgs args)
	{
        if (this.focusOnLastHiredHero)
        {
            // Focuses the last entry, e.g. index 3 when the selection panel lists four heroes.
            this.heroSelectionPanel.FocusHeroByIndex(this.heroSelectionPanel.GetHeroesListCount() - 1);
            this.focusOnLastHiredHero = false;
        }
        this.heroSelectionPanel.Refresh();

        this.HeroSimpleListPanel.Refresh();

        ControlBanner.Instance.Refresh();

        // Removing before adding keeps each handler attached once per hero, while heroes that
        // joined since Show also get the handlers.
        foreach (Hero hero in this.CurrentEmpire.DepartmentOfEducation.Heroes)
        {
            hero.HeroStatusChanged -= this.Hero_HeroStatusChanged;
            hero.HeroStatusChanged += this.Hero_HeroStatusChanged;

            hero.PropertiesRefreshed -= this.Hero_PropertiesRefreshed;
            hero.PropertiesRefreshed += this.Hero_PropertiesRefreshed;
        }

	}

    /// <summary>
    /// Property and status changes on one hero refresh only the selection panel, not the simple
    /// list.
    /// </summary>
    private void Hero_PropertiesRefreshed(object sender)
    {
        this.heroSelectionPanel.Refresh();
    }

    private void Hero_HeroStatusChanged(Hero hero)
    {
        this.heroSelectionPanel.Refresh();
    }

	#endregion

}
