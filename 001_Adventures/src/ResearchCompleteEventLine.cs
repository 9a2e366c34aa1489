/*
 * Fills one line of a research summary: either a completed or queued technology, or a no-research
 * label when the technology is null. A technology line shows its icon, title, remaining turns,
 * optional description and unlock icons. SetContent does all the filling and wires FocusButton to
 * OnFocusTechnologyCB, which opens the research view on the stored technology. The hiddenUnlocks
 * list and the line string persist on the component between calls, and both are handed to
 * TechnologyFrame.ConfigureUnlockable.
 */
using UnityEngine;
using System.Collections.Generic;

public class ResearchCompleteEventLine : MonoBehaviour
{
    public AGEcontrol AGEcontrol;
    public AGEcontrol CompleteIcon;
    public AGEcontrol QueuedIcon;
    public AGEcontrol TechnologyImage;
    public AGEcontrol TechnologyTitle;
    public AGEcontrol TechnologyTurns;
    public AGEcontrol[] UnlockImages;
    public AGEcontrol Description;
    public AGEcontrol DescriptionBg;
    public AGEcontrol DescriptionBg1;
    public AGEcontrol NoResearchLabel;
    public AGEcontrolButton FocusButton;

    /// <summary>
    /// Kept for the focus callback; when null, the button opens the research view without a target.
    /// </summary>
    private Technology currentTechnology;

    /// <summary>
    /// Created on the first SetContent call. It is cleared only when a planet-anomaly placeholder
    /// is met, so otherwise it keeps the names collected earlier.
    /// </summary>
    private List<string> hiddenUnlocks;
    private string line = string.Empty;
	
    public void SetContent(bool complete, bool description, Technology technology)
    {
        // The description flag toggles the text and both backgrounds whether or not a technology
        // is given. The complete flag shows the done icon and hides the queued icon and the turn
        // count.
        this.Description.Visible = description;
        this.DescriptionBg.Visible = description;
        this.DescriptionBg1.Visible = description;
        this.CompleteIcon.Visible = complete;
        this.QueuedIcon.Visible = !complete;
        this.TechnologyTurns.Visible = !complete;
        if (this.hiddenUnlocks == null)
        {
            this.hiddenUnlocks = new List<string>();
        }
        this.currentTechnology = technology;
        if (this.currentTechnology != null)
        {
            ISessionService sessionService = _Services.GetService<ISessionService>();
            DepartmentOfScience currentDepartment = sessionService.LocalPlayer.Empire.DepartmentOfScience;

            this.NoResearchLabel.Visible = false;
            this.TechnologyImage.Visible = true;
            this.TechnologyImage.Image = AGEmanager.Instance.FindDynamicTexture(this.currentTechnology._GuiDatatableElement.Icon.Small, false);
            this.TechnologyImage.Tooltip = "Technology:" + ((string)this.currentTechnology.Name);
            this.TechnologyImage.TooltipClientData = currentDepartment.Empire;
            this.TechnologyTitle.Visible = true;
            this.TechnologyTitle.Text = this.currentTechnology._GuiDatatableElement.Title;
            this.TechnologyTitle.DuplicateTooltip(this.TechnologyImage);
            if (!complete)
            {
                ILocalizationDatatable localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
                // $RemainingTurns becomes the department's turn cost. $Turns becomes the plural
                // title only when the cost is above 1, so costs of 0 and 1 use the singular; a
                // cost of 3 uses the plural.
                this.TechnologyTurns.Text = (string)localizationDatatable.GetValue("%ResearchTurnsFormat");

                int cost = currentDepartment.GetTechnologyTurnCost(this.currentTechnology);
                this.TechnologyTurns.Text = this.TechnologyTurns.Text.Replace("$RemainingTurns", cost.ToString());
                if (cost > 1)
                {
                    this.TechnologyTurns.Text = this.TechnologyTurns.Text.Replace("$Turns", (string)localizationDatatable.GetValue("%TurnsTitle"));
                }
                else
                {
                    this.TechnologyTurns.Text = this.TechnologyTurns.Text.Replace("$Turns", (string)localizationDatatable.GetValue("%TurnTitle"));
                }
            }

            if (description)
            {
                this.Description.Text = this.currentTechnology._GuiDatatableElement.Description;
            }

            IConstructibleElementDatatable constructibleElementDatatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();
            IGuiInfoDatatable guiInfoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();

            Datatable<Module> moduleDatatable = _Datatables.GetDatatable<ModuleDatatable>();
            Datatable<Hull> hullDatatable = _Datatables.GetDatatable<HullDatatable>();
            IDatatable<BattleCard> commandCardsDatatable = _Datatables.GetDatatable<IDatatable<BattleCard>>();

            int uiCount = 0;
            // Walks the unlockables until they run out or every image slot is used. Hidden entries
            // are skipped without taking a slot.
            for (int unlockableCount = 0; unlockableCount < this.currentTechnology.Unlockables.Length && uiCount < this.UnlockImages.Length; unlockableCount++)
            {
                Technology.Unlockable unlockable = this.currentTechnology.Unlockables[unlockableCount];
                if (unlockable.AccessAttribute == Technology.Unlockable.Access.Hidden)
                {
                    continue;//hidden unlocks - do nothing on these - to not appear
                }
                else if (unlockable.AccessAttribute == Technology.Unlockable.Access.Fake)
                {
                    // A Fake entry whose name starts with PlanetAnomalyPlaceholder collects the
                    // names of the consecutive Hidden entries right after it, stopping at the
                    // first entry that isn't hidden. Example: [placeholder, hidden A, hidden B,
                    // visible C] collects A and B; the main loop then skips A and B and gives C
                    // the next slot.
                    this.line = unlockable.Name;
                    //Planet Anomaly special
                    if (this.line.StartsWith("PlanetAnomalyPlaceholder"))
                    {
                        this.hiddenUnlocks.Clear();
                        int index = unlockableCount + 1;
                        while (index < this.currentTechnology.Unlockables.Length)
                        {
                            if (this.currentTechnology.Unlockables[index].AccessAttribute == Technology.Unlockable.Access.Hidden)
                            {
                                this.hiddenUnlocks.Add(this.currentTechnology.Unlockables[index].Name.ToString());
                                index++;
                            }
                            else
                            {
                                index = this.currentTechnology.Unlockables.Length;
                            }
                        }
                    }
                }

                this.UnlockImages[uiCount].Visible = true;
                // line is passed by reference; for an entry that isn't Fake, it still holds
                // whatever value was left from before.
                TechnologyFrame.ConfigureUnlockable(this.currentTechnology, this.currentTechnology.Unlockables[unlockableCount], ref this.UnlockImages[uiCount].Image, ref this.UnlockImages[uiCount].Tooltip, ref this.line, constructibleElementDatatable, guiInfoDatatable, moduleDatatable, hullDatatable, commandCardsDatatable, null, null, hiddenUnlocks);
                this.UnlockImages[uiCount].TooltipClientData = currentDepartment.Empire;
                uiCount++;
            }

            // Hides the slots this technology left unused.
            for (; uiCount < this.UnlockImages.Length; uiCount++)
            {
                this.UnlockImages[uiCount].Visible = false;
            }

            this.FocusButton.OnActivateMethod = "OnFocusTechnologyCB";
            this.FocusButton.OnActivateObject = gameObject;
        }
        else
        {
            this.NoResearchLabel.Visible = true;
            this.TechnologyImage.Visible = false;
            this.TechnologyTitle.Visible = false;
            this.TechnologyTurns.Visible = false;
            for (int unlockableCount = 0; unlockableCount < this.UnlockImages.Length; unlockableCount++)
            {
                this.UnlockImages[unlockableCount].Visible = false;
            }

            // Wired the same way as with a technology, so the button still opens the research
            // view, just without a target.
            this.FocusButton.OnActivateMethod = "OnFocusTechnologyCB";
            this.FocusButton.OnActivateObject = gameObject;
        }
    }

    public void OnFocusTechnologyCB(GameObject obj)
    {
        if (this.currentTechnology != null)
        {
            // The technology is passed as the view argument so the research view can open on it.
            _Services.GetService<IViewService>().PostViewChange((StaticString)"ResearchView", new object[] { this.currentTechnology });
        }
        else
        {
            _Services.GetService<IViewService>().PostViewChange((StaticString)"ResearchView", new object[] { });
        }
    }
}
