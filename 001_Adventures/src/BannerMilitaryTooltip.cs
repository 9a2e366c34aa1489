/*
 * Fills the military banner tooltip with the local empire's military power and command points,
 * each with its rank, plus its military upkeep and two victory-progress panels. InitTooltip must
 * run first, because it creates the supremacy and expansion panels from one prefab that
 * SetTooltipContent then reads. Each SetTooltipContent call resets both panels and adds one
 * percentage row per non-pirate empire the victory controller allows. It then recomputes the
 * tooltip height and stacks the non-empty panels below the status rows.
 */
using System;
using System.Linq;
using UnityEngine;


public class BannerMilitaryTooltip : BannerGenericTooltip
{
    public AGEcontrol StatusTitle;
    public AGEcontrol PowerValue;
    public AGEcontrol CommandValue;
    public AGEcontrol UpkeepGroup;
    public AGEcontrol UpkeepValue;
    public Transform VictoryConditionsPanelPrefab;

    /// <summary>
    /// Scratch buffer for the localized rank title, overwritten on each rank lookup.
    /// </summary>
    private string rankFormat;
    private VictoryConditionsPanel supremacyVictoryPanel;
    private VictoryConditionsPanel expansionVictoryPanel  ;

    #region BannerGenericTooltip Members

    public override void InitTooltip(float fadeDuration)
    {
        base.InitTooltip(fadeDuration);

        // Instantiate victory conditions sub-panels
        Transform instance = (UnityEngine.Object.Instantiate(this.VictoryConditionsPanelPrefab) as Transform);
        instance.name = "ZZsupremacyVictoryPanel";
        // Both panels are parented to this tooltip so they are laid out inside it; their positions
        // are set in SetTooltipContent.
        instance.parent = this.transform;
        this.supremacyVictoryPanel = instance.GetComponent<VictoryConditionsPanel>();
        this.supremacyVictoryPanel.AGEcontrol.Init();
        this.supremacyVictoryPanel.Init(8, "%VictoryConditionSupremacyTitle");

        instance = (UnityEngine.Object.Instantiate(this.VictoryConditionsPanelPrefab) as Transform);
        instance.name = "ZZexpansionVictoryPanel";
        instance.parent = this.transform;
        this.expansionVictoryPanel = instance.GetComponent<VictoryConditionsPanel>();
        this.expansionVictoryPanel.AGEcontrol.Init();
        this.expansionVictoryPanel.Init(8, "%VictoryConditionExpansionTitle");
    }

    public override void RegisterClasses()
    {
        this.SupportedClasses.Add("BannerMilitary");
    }

    #endregion

    public override void SetTooltipContent(string tooltipClass, string content, object clientData)
    {
        Empire empire = _Services.GetService<ISessionService>().LocalPlayer.Empire;

        // The score-and-rank template is localized into PowerValue.Text, then its $Score
        // placeholder gets the rounded military power, so 1234.6 becomes 1235.
        global::AGEcontrol.Localiser.LocalizeString("%ScoreRankFormat", out this.PowerValue.Text);
        this.PowerValue.Text = this.PowerValue.Text.Replace("$Score", Mathf.RoundToInt(empire.DepartmentOfDefense.EmpireMilitaryPower).ToString());

        int empireRank = _Services.GetService<IGameService>().Game.Rankings.GetEmpireRank(empire, Scoring.ScoreNames.MilitaryPower);
        // Ranks are zero-based here, so rank 0 looks up %Rank1Title and rank 2 looks up
        // %Rank3Title; the localized title then replaces $Rank.
        global::AGEcontrol.Localiser.LocalizeString("%Rank" + (empireRank + 1).ToString() + "Title", out this.rankFormat);
        this.PowerValue.Text = this.PowerValue.Text.Replace("$Rank", this.rankFormat);

        global::AGEcontrol.Localiser.LocalizeString("%ScoreRankFormat", out this.CommandValue.Text);
        // Command points go through the same template steps and are ranked under the CommandPoint
        // score.
        this.CommandValue.Text = this.CommandValue.Text.Replace("$Score", Mathf.RoundToInt(empire.GetPropertyValue(SimulationObjectProperties.CommandPoint)).ToString());

        empireRank = _Services.GetService<IGameService>().Game.Rankings.GetEmpireRank(empire, Scoring.ScoreNames.CommandPoint);
        global::AGEcontrol.Localiser.LocalizeString("%Rank" + (empireRank + 1).ToString() + "Title", out this.rankFormat);
        this.CommandValue.Text = this.CommandValue.Text.Replace("$Rank", this.rankFormat);

        // Empires tagged AffinityHarmony get no upkeep row: the group is hidden and its text is
        // cleared.
        if (empire.SimulationObject.Tags.Contains("AffinityHarmony"))
        {
            this.UpkeepGroup.Visible = false;
            this.UpkeepValue.Text = string.Empty;
        }
        else
        {
            this.UpkeepGroup.Visible = true;
            this.UpkeepValue.Text = Mathf.RoundToInt(empire.DepartmentOfDefense.GetMilitaryUpkeepCost()).ToString();
        }

        // reset victory panels
        this.supremacyVictoryPanel.AGEcontrol.Visible = false;
        // The panels start hidden and empty on every call so rows from a previous display do not
        // pile up; they are shown again only if they end up with a positive height.
        this.supremacyVictoryPanel.ResetVictoryStatuses();
        this.expansionVictoryPanel.AGEcontrol.Visible = false;
        this.expansionVictoryPanel.ResetVictoryStatuses();

        // display victory status of all empires
        IGameService gameService = _Services.GetService<IGameService>();
        ISessionService sessionService = _Services.GetService<ISessionService>();
        Empire[] empires = gameService.Game.Galaxy.Empires;
        VictoryController victoryController = gameService.Game.VictoryController;
        for (int index = 0; index < empires.Length; index++)
        {
            // Pirate empires never get a victory row.
            if (empires[index].EmpirePlayerType == Empire.PlayerType.Pirates)
                continue;

            if (victoryController.CanDisplayVictoryConditionForEmpire("SupremacyVictory", empires[index]))
            {
                float progress = VictoryController.GetVictoryProgress("SupremacyVictory", empires[index]);
                // Progress comes as a fraction and is shown as a rounded percent: 0.456 gives
                // Mathf.Round(45.6) = 46, shown as 46%.
                this.supremacyVictoryPanel.AddVictoryScore(empires[index].Player, sessionService.LocalPlayer, Mathf.Round(progress * 100).ToString() + "%");
            }
        }
        // Expansion progress uses the same filter and formatting in a second pass, so each panel
        // lists its rows in empire order.
        for (int index = 0; index < empires.Length; index++)
        {
            if (empires[index].EmpirePlayerType == Empire.PlayerType.Pirates)
                continue;

            if (victoryController.CanDisplayVictoryConditionForEmpire("ExpansionVictory", empires[index]))
            {
                float progress = VictoryController.GetVictoryProgress("ExpansionVictory", empires[index]);
                this.expansionVictoryPanel.AddVictoryScore(empires[index].Player, sessionService.LocalPlayer, Mathf.Round(progress * 100).ToString() + "%");
            }
        }

        // now we take care of sizing and positioning the tooltip and subpanels
        this.AGEcontrol.Position.height = this.Margin + this.ButtonTitle.Position.height + this.Margin + this.StatusTitle.Position.height + this.Margin + this.PowerValue.Position.height + this.Margin;

        // The base height set just above covers the margins, title, status title and power row.
        // Each panel that has rows is then placed at the current bottom, and the height grows by
        // the panel's height plus a margin. For example, a base of 100 and a 60-high supremacy
        // panel put the panel at y 100 and make the total 164.
        this.supremacyVictoryPanel.AGEcontrol.Position.height = this.supremacyVictoryPanel.ComputeHeight();
        if (this.supremacyVictoryPanel.AGEcontrol.Position.height > 0)
        {
            this.supremacyVictoryPanel.AGEcontrol.Position.y = this.AGEcontrol.Position.height;
            this.AGEcontrol.Position.height += this.supremacyVictoryPanel.AGEcontrol.Position.height + this.Margin;
            this.supremacyVictoryPanel.AGEcontrol.Visible = true;
        }

        this.expansionVictoryPanel.AGEcontrol.Position.height = this.expansionVictoryPanel.ComputeHeight();
        // An expansion panel with zero height stays hidden and adds nothing; otherwise it stacks
        // below the supremacy panel if that one was shown.
        if (this.expansionVictoryPanel.ComputeHeight() > 0)
        {
            this.expansionVictoryPanel.AGEcontrol.Position.y = this.AGEcontrol.Position.height;
            this.AGEcontrol.Position.height += this.expansionVictoryPanel.AGEcontrol.Position.height + this.Margin;
            this.expansionVictoryPanel.AGEcontrol.Visible = true;
        }
    }
}
