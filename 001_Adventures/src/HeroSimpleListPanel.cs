/*
 * Shows a table of hero half-cards in either assigned or recruitment mode. The caller sets the
 * list and the mode, and Show then runs Refresh. Refresh only grows the pool of card controls and
 * raises needUpdate. The next Update, while the panel is visible, fills the cards in list order,
 * hides spare cards, shows an empty-list message when needed and starts a staggered fade-in. Cards
 * are kept between refreshes and are destroyed only in UnloadGame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class HeroSimpleListPanel : _Panel
{
    // cached references
    public AGEcontrol Title;
    public AGEcontrol NextHeroSpawn;
    public AGEcontrol NoHeroesTitle;
    public AGEcontrol HeroesTable;
    public Transform HeroHalfCardPrefab;

    // variables
    private bool needUpdate = false;
    /// <summary>
    /// Set by SetHeroesList and read by Refresh and Update; it must be set before Show, because
    /// Refresh reads its Count straight away.
    /// </summary>
    private List<Hero> heroesList = null;
    private HeroListMode listMode;
    private string localizedTurns;
    
    public void SetHeroesList(List<Hero> list) { this.heroesList = list; }
    
    /// <summary>
    /// Only ASSIGNED and RECRUITEMENT change the texts; any other mode keeps the title and spawn
    /// text from before, and turnsToNextHero is read only in RECRUITEMENT mode.
    /// </summary>
    public void SetListMode(HeroListMode mode, int turnsToNextHero = 0)
    {
        this.listMode = mode;
        if (mode == HeroListMode.ASSIGNED)
        {
            global::AGEcontrol.Localiser.LocalizeString("%ActiveHeroesTitle",out Title.Text);
            NextHeroSpawn.Text = string.Empty;
        }
        else if (mode == HeroListMode.RECRUITEMENT)
        {
            global::AGEcontrol.Localiser.LocalizeString("%HeroesForHireTitle", out Title.Text);
            // Only values above 1 take the plural key, so 0 and 1 both use the singular one.
            if (turnsToNextHero > 1)
            {
                global::AGEcontrol.Localiser.LocalizeString("%NextHeroTurnPluralTitle", out localizedTurns);
            }
            else
            {
                global::AGEcontrol.Localiser.LocalizeString("%NextHeroTurnSingleTitle", out localizedTurns);
            }
            // For 3 turns, "$Turn" in the plural string becomes "3", and the result is shown after
            // a leading space.
            localizedTurns = localizedTurns.Replace("$Turn", turnsToNextHero.ToString());
            NextHeroSpawn.Text = " " + localizedTurns;
        }
    }
    
    public override void UnloadGame()
    {
        base.UnloadGame();
        // The cards are destroyed here, so the next Refresh builds the pool again from zero.
        heroesList = null;
        // Remove all children control then
        HeroesTable.DestroyAllChildren();
    }
    
    public override void Show(params object[] parameters) 
    {
        base.Show();
        Refresh(); 
    }

    public override void Hide() 
    { 
        base.Hide();
    }

    /// <summary>
    /// Grows the card pool up to the list length and flags Update; it never removes cards, so a
    /// shorter list later only hides the extras.
    /// </summary>
    public void Refresh()
    {
        if (HeroesTable.GetChildrenControls().Count < heroesList.Count)
        {
            // Example: with 2 cards and 5 heroes, cards named Hero3, Hero4 and Hero5 are created
            // under the table and initialised.
            for (int i = HeroesTable.GetChildrenControls().Count; i < heroesList.Count; i++)
            {
                //need to create the control
                Transform t = GameObject.Instantiate(HeroHalfCardPrefab) as Transform;
                t.parent = null;
                t.parent = HeroesTable.transform;
                t.name = "Hero" + (i + 1);
                t.GetComponent<AGEcontrol>().Init();
            }
        }
        // The content fill is deferred to Update, which runs it only while the panel is visible.
        needUpdate = true;
    }

    //-------------------------------------------------------------------------
    // Update - doing refresh here.
    //-------------------------------------------------------------------------
    protected void Update()
    {
        if (AGEcontrol.Visible && needUpdate == true)
        {
            // Cleared before the work so the fill runs once per Refresh rather than every frame.
            needUpdate = false;

            // Only the empty-list message depends on the mode; ASSIGNED and any other mode share
            // the active-heroes text.
            if (this.listMode == HeroListMode.RECRUITEMENT)
            {
                // start by displaying error title if list is empty
                if (heroesList.Count == 0)
                {
                    NoHeroesTitle.Visible = true;
                    global::AGEcontrol.Localiser.LocalizeString("%NoHeroesForHireTitle",out NoHeroesTitle.Text);
                }
                else
                {
                    NoHeroesTitle.Visible = false;
                }
            }
            else
            {
                // see if no more hero assigned
                if (heroesList.Count == 0)
                {
                    NoHeroesTitle.Visible = true;
                    global::AGEcontrol.Localiser.LocalizeString("%NoActiveHeroesTitle",out NoHeroesTitle.Text);
                }
                else
                {
                    NoHeroesTitle.Visible = false;
                }
            }
            
            List<AGEcontrol> childrenControls = HeroesTable.GetChildrenControls();
            for (int i = 0; i < childrenControls.Count; i++)
            {
                // Card i shows hero i; cards beyond the list length stay in the pool but hidden.
                if (i < heroesList.Count)
                {
                    childrenControls[i].Visible = true;
                    HeroCard c = childrenControls[i].GetComponent<HeroCard>();
                    c.SetContent(heroesList[i], HeroCardMode.HALF, HeroAssignmentType.STAR_SYSTEM);
                }
                else
                {
                    childrenControls[i].Visible = false;
                }
            }

            // start a staggered fade-in for every card
            for (int i = 0; i < childrenControls.Count; i++)
            {
                HeroCard c = childrenControls[i].GetComponent<HeroCard>();
                AGEmodifierAlpha m = c.GetComponent<AGEmodifierAlpha>();
                m.StartAlpha = 0f;
                // The delay grows by 0.1 s per index, so card 0 starts at once and card 4 after
                // 0.4 s; hidden cards are animated too.
                m.StartDelay = 0.1f * i;
                m.StartAnimation();
            }
        }
    }
}
