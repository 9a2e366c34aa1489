/*
 * Fills the research banner tooltip with the local empire's research score and rank, the
 * technology at the head of its research queue with its turns and progress, and a
 * scientific-victory panel. InitTooltip must run first to create that panel from its prefab.
 * SetTooltipContent rebuilds all the text on each call and refills the panel with one row per
 * non-pirate empire the victory controller allows. It then sets the tooltip height, adding the
 * panel below the fixed rows only when the panel has a positive height.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BannerResearchTooltip : BannerGenericTooltip
{
    public AGEcontrol StatusTitle;
    public AGEcontrol ScienceValue;
    public AGEcontrol CurrentTitle;
    public AGEcontrol ResearchValue;
    public AGEcontrol TurnsValue;
    public AGEcontrol ProgressValue;
    public Transform VictoryConditionsPanelPrefab;

    private string rankFormat;
    private VictoryConditionsPanel researchVictoryPanel;

    #region BannerGenericTooltip Members

    public override void InitTooltip(float fadeDuration)
    {
        base.InitTooltip(fadeDuration);

        // Instantiate victory conditions sub-panels
        Transform instance = (UnityEngine.Object.Instantiate(this.VictoryConditionsPanelPrefab) as Transform);
        instance.name = "ZZresearchVictoryPanel";
        // The panel is parented to this tooltip and positioned in SetTooltipContent.
        instance.parent = this.transform;
        this.researchVictoryPanel = instance.GetComponent<VictoryConditionsPanel>();
        this.researchVictoryPanel.AGEcontrol.Init();
        this.researchVictoryPanel.Init(8, "%VictoryConditionResearchTitle");
    }

    public override void RegisterClasses()
    {
        this.SupportedClasses.Add("BannerResearch");
    }

    #endregion

    public override void SetTooltipContent(string tooltipClass, string content, object clientData)
    {
        Empire empire = _Services.GetService<ISessionService>().LocalPlayer.Empire;

        global::AGEcontrol.Localiser.LocalizeString("%ScoreRankFormat", out this.ScienceValue.Text);
        // The research score and its rank fill the same $Score and $Rank template as the military
        // tooltip; the rank is zero-based, so rank 0 reads %Rank1Title.
        this.ScienceValue.Text = this.ScienceValue.Text.Replace("$Score", Mathf.RoundToInt(empire.Scoring.GetScore(Scoring.ScoreNames.Research)).ToString());

        int empireRank = _Services.GetService<IGameService>().Game.Rankings.GetEmpireRank(empire, Scoring.ScoreNames.Research);
        global::AGEcontrol.Localiser.LocalizeString("%Rank" + (empireRank + 1).ToString() + "Title", out this.rankFormat);
        this.ScienceValue.Text = this.ScienceValue.Text.Replace("$Rank", this.rankFormat);

        // With an empty queue, placeholder texts stand in for the technology name, turns and
        // progress.
        if (empire.DepartmentOfScience.Queue.Peek() == null)
        {
            this.ResearchValue.Text = "%ResearchNoneTitle";
            this.TurnsValue.Text = "-";
            this.ProgressValue.Text = "-";
        }
        else
        {
            Technology technology = empire.DepartmentOfScience.Queue.Peek().Technology;

            this.ResearchValue.Text = technology._GuiDatatableElement.Title;

            int techturn = empire.DepartmentOfScience.GetTechnologyTurnCost(technology);
            // The plural title is used for more than one turn and the singular one otherwise: 3
            // turns give 3 followed by the %TurnsTitle text, and 1 turn uses %TurnTitle.
            if (techturn > 1)
                global::AGEcontrol.Localiser.LocalizeString("%TurnsTitle", out TurnsValue.Text);
            else
                global::AGEcontrol.Localiser.LocalizeString("%TurnTitle", out TurnsValue.Text);
            TurnsValue.Text = techturn + " " + TurnsValue.Text;

            float max = technology.GetCost(empire, null);
            // Progress is the cost already paid plus overproduction: max 200, remaining 150 and
            // overproduction 20 give 70. The clamp caps a value like 230 at 200 and raises
            // negative values to 0.
            float current = max - empire.DepartmentOfScience.Queue.Peek(technology).RemainingCost + empire.DepartmentOfScience.Queue.OverProduction;
            current = Mathf.Clamp(current, 0f, max);

            // Current and max are written with float ToString and are not rounded.
            global::AGEcontrol.Localiser.LocalizeString("%ControlBannerResearchProgressFormat", out this.ProgressValue.Text);
            this.ProgressValue.Text = this.ProgressValue.Text.Replace("$Current", current.ToString());
            this.ProgressValue.Text = this.ProgressValue.Text.Replace("$Max", max.ToString());
        }

        // reset victory panels
        this.researchVictoryPanel.AGEcontrol.Visible = false;
        // The panel is hidden and emptied on each call so rows from a previous display do not pile
        // up.
        this.researchVictoryPanel.ResetVictoryStatuses();

        // display victory status of all empires
        IGameService gameService = _Services.GetService<IGameService>();
        ISessionService sessionService = _Services.GetService<ISessionService>();
        Empire[] empires = gameService.Game.Galaxy.Empires;
        VictoryController victoryController = gameService.Game.VictoryController;
        for (int index = 0; index < empires.Length; index++)
        {
            if (empires[index].EmpirePlayerType == Empire.PlayerType.Pirates)
                continue;

            if (victoryController.CanDisplayVictoryConditionForEmpire("ScientificVictory", empires[index]))
            {
                float progress = VictoryController.GetVictoryProgress("ScientificVictory", empires[index]);
                // Each row shows progress as a rounded percent, so 0.72 becomes 72%.
                this.researchVictoryPanel.AddVictoryScore(empires[index].Player, sessionService.LocalPlayer, Mathf.Round(progress * 100).ToString() + "%");
            }
        }

        // now we take care of sizing and positioning the tooltip and subpanels
        this.AGEcontrol.Position.height = this.Margin + this.ButtonTitle.Position.height + this.Margin + this.StatusTitle.Position.height + this.Margin + this.CurrentTitle.Position.height + this.Margin;

        // The base height above covers the margins, title, status title and current-research
        // title. If the panel has rows, it is placed at that bottom and the height grows by the
        // panel's height plus a margin.
        this.researchVictoryPanel.AGEcontrol.Position.height = this.researchVictoryPanel.ComputeHeight();
        if (this.researchVictoryPanel.AGEcontrol.Position.height > 0)
        {
            this.researchVictoryPanel.AGEcontrol.Position.y = this.AGEcontrol.Position.height;
            this.AGEcontrol.Position.height += this.researchVictoryPanel.AGEcontrol.Position.height + this.Margin;
            this.researchVictoryPanel.AGEcontrol.Visible = true;
        }
    }
}
