/*
 * Shows the governor hero of one star system in a HeroCard and opens HeroChoicePanel to change it.
 * Bind stores the system and its empire's education department, refreshes the card and subscribes
 * to the department's two hero collection events. Unbind removes those handlers and clears both
 * references. Show is dispatched through a delegate picked in Awake: the expansion version also
 * disables the change button for empires tagged AffinityHarmony. The Acknowledge methods issue
 * orders to the department, and the assignment ones then close the choice panel and refresh.
 */
using System.ComponentModel;
using UnityEngine;

/// <summary>
/// This class manages the display of the Leader panel, which shows information about a planet's governor.
/// </summary>
public class LeaderPanel : CollapsingPanel
{
    // Cached references
    public AGEcontrolButton ChangeButton;
    public HeroChoicePanel HeroChoicePanel;
    public HeroCard HeroCard;

    // Variables
    private StarSystem starSystem;
    private DepartmentOfEducation educationDepartment;
    /// <summary>
    /// Picked once in Awake and called by Show, so Awake must run before Show.
    /// </summary>
    private ShowHandler showImpl;

    private delegate void ShowHandler(params object[] parameters);

    private void Show_Xp1(params object[] parameters)
    {
        // The expansion path reads educationDepartment, so Bind must have run before Show.
        base.Show(parameters);
        // Empires with the AffinityHarmony tag cannot change their governor from this panel, and
        // the tooltip key switches to say so.
        if (educationDepartment.Empire.SimulationObject.Tags.Contains("AffinityHarmony"))
        {
            // disable button
            ChangeButton.Enable = false;
            ChangeButton.Tooltip = "General:HarmonyChangeHeroDisabled";
        }
        else
        {
            ChangeButton.Enable = true;
            ChangeButton.Tooltip = "General:LeaderPanelChange";
        }
    }

    protected override void Awake()
    {
        base.Awake();
        if (DLC.ExpansionPack.Activated)
            showImpl = new ShowHandler(Show_Xp1);
        else
            showImpl = new ShowHandler(Show_Vanilla);
    }

    public override void UnloadGame()
    {
        // Unbinding before the base unload stops department events from reaching this panel during
        // teardown.
        this.Unbind();
        HeroCard.Clear();

        base.UnloadGame();
    }

    public override void Show(params object[] parameters)
    {
        showImpl(parameters);
    }

    private void Show_Vanilla(params object[] parameters)
    {
        base.Show(parameters);
    }

    #region Cb ---------------------------------------------------------------
    public void OnChangeHeroCB(GameObject obj)
    {
        // Sends the system's localized name, this panel's GameObject and the system itself to the
        // choice panel, then shows it for the system's empire.
        HeroChoicePanel.SetListMode(HeroListMode.SYSTEM_ASSIGNMENT, starSystem.LocalizedName, this.gameObject,starSystem);
        HeroChoicePanel.Show(starSystem.Empire);
    }
    #endregion

    #region Binding ----------------------------------------------------------
    /// <summary>
    /// Bind does not unsubscribe an earlier department, so call Unbind before rebinding to avoid
    /// duplicate handlers.
    /// </summary>
    public void Bind(StarSystem starSystem)
    {
        this.starSystem = starSystem;
        // The department comes from the system's owning empire; it is the object whose events are
        // subscribed below and removed in Unbind.
        this.educationDepartment = this.starSystem.Empire.DepartmentOfEducation;
        this.Refresh();
        // Changes to recruitable heroes and to owned heroes both go to the same handler.
        this.educationDepartment.RecruitableHeroesCollectionChanged += new CollectionChangeEventHandler(DepartmentOfEducation_HeroesCollectionChanged);
        this.educationDepartment.MyHeroesCollectionChanged += new CollectionChangeEventHandler(DepartmentOfEducation_HeroesCollectionChanged);
    }

    /// <summary>
    /// <para>This method unbinds the leader panel from the event it subscribed to on its department.</para>
    /// </summary>
    public void Unbind()
    {
        if (this.educationDepartment != null)
        {
            // A new delegate for the same method and target compares equal, so this removes the
            // handler added in Bind.
            this.educationDepartment.RecruitableHeroesCollectionChanged -= new CollectionChangeEventHandler(DepartmentOfEducation_HeroesCollectionChanged);
            this.educationDepartment.MyHeroesCollectionChanged -= new CollectionChangeEventHandler(DepartmentOfEducation_HeroesCollectionChanged);
            this.educationDepartment = null;
        }
        this.starSystem = null;
    }

    public override void Refresh()
    {
        base.Refresh();
        if (this.educationDepartment == null)
        {
            //it could be the case if the player switch to game menu in the middle of fade screen
            return;
        }
        if (this.starSystem != null)
        {
            this.HeroCard.SetContent(starSystem.Hero, HeroCardMode.OVERVIEW, HeroAssignmentType.STAR_SYSTEM);
        }
    }
    #endregion

    #region Internal ---------------------------------------------------------
    public void AcknowledgeSystemAssignment(object obj)
    {
        Hero hero = (Hero)obj;
        // The order goes through the empire of the bound system; the choice panel is then hidden
        // and the card refreshed.
        this.starSystem.Empire.DepartmentOfEducation.OrderAssignHeroToStarSystem(hero, this.starSystem);
        HeroChoicePanel.Hide(false);
        this.Refresh();
    }

    public void AcknowledgeUnassignment(Hero hero)
    {
        // Uses the hero's own system and empire, not the bound ones; a hero with no system or
        // empire issues no order, but the choice panel still closes.
        if (hero.StarSystem != null && hero.StarSystem.Empire != null)
        {
            hero.StarSystem.Empire.DepartmentOfEducation.OrderUnassignHeroToStarSystem(hero);
        }
        HeroChoicePanel.Hide(false);
        this.Refresh();
    }

    public void AcknowledgeHeal(object obj)
    {
        // Heal and clone only issue the order; they do not refresh the panel.
        Hero hero = (Hero)obj;
        this.starSystem.Empire.DepartmentOfEducation.OrderHeroHeal(hero);
    }

    public void AcknowledgeCloning(object obj)
    {
        Hero hero = (Hero)obj;
        this.starSystem.Empire.DepartmentOfEducation.OrderHeroClone(hero);
    }
    #endregion

    #region Event handling ---------------------------------------------------
    private void DepartmentOfEducation_HeroesCollectionChanged(object sender, CollectionChangeEventArgs args)
    {
        // Refreshes both this card and the open choice list so each shows the department's current
        // heroes.
        this.Refresh();
        HeroChoicePanel.Refresh();
    }
    #endregion
}
