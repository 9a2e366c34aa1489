/*
 * Fills the empire banner tooltip for the local player with treasury, tax rate, FIDS score with
 * rank, and two panels showing economic and wonder victory progress per empire. InitTooltip
 * creates both victory panels from one prefab and must run before SetTooltipContent. On each call,
 * SetTooltipContent resets both panels, refills them and stacks them under the fixed content.
 * Empires tagged AffinityHarmony get the treasury group hidden and a different tax text template.
 */
using System;
using UnityEngine;

public class BannerEmpireTooltip : BannerGenericTooltip
{
    public AGEcontrol StatusTitle;
    public AGEcontrol TreasuryGroup;
    public AGEcontrol TreasuryValue;
    public AGEcontrol TaxValue;
    public AGEcontrol FIDSValue;

    public Transform VictoryConditionsPanelPrefab;

    /// <summary>
    /// Scratch field that receives the localized rank title on each SetTooltipContent call.
    /// </summary>
    private String rankFormat;
    private VictoryConditionsPanel economyVictoryPanel;
    private VictoryConditionsPanel wonderVictoryPanel;



    public override void InitTooltip(float fadeDuration)
    {
        base.InitTooltip(fadeDuration);

        // Both panels come from the same prefab and are parented to this tooltip. Each gets 8 and
        // its own title key, and only their names and titles differ.
        var child = Instantiate(this.VictoryConditionsPanelPrefab) as Transform;
        child.name = "ZZeconomyVictoryPanel";
        child.parent = base.transform;
        this.economyVictoryPanel = child.GetComponent<VictoryConditionsPanel>();
        this.economyVictoryPanel.AGEcontrol.Init();
        this.economyVictoryPanel.Init(8, "%VictoryConditionEconomyTitle");


        child = Instantiate(this.VictoryConditionsPanelPrefab) as Transform;
        child.name = "ZZwonderVictoryPanel";
        child.parent = base.transform;
        this.wonderVictoryPanel = child.GetComponent<VictoryConditionsPanel>();
        this.wonderVictoryPanel.AGEcontrol.Init();
        this.wonderVictoryPanel.Init(8, "%VictoryConditionWonderTitle");

        

    }

    public override void RegisterClasses()
    {
        this.SupportedClasses.Add("BannerEmpire");
    }

    public override void SetTooltipContent(
            String tooltipClass, String content, System.Object clientData)
    {
        var empire = _Services.GetService<ISessionService>().LocalPlayer.Empire;
        // The AffinityHarmony tag hides the treasury group. Otherwise FormatTreasury writes the
        // treasury text through its out parameter.
        if (empire.SimulationObject.Tags.Contains("AffinityHarmony"))
            this.TreasuryGroup.Visible = false;
        else
        {
            this.TreasuryGroup.Visible = true;
            EmpireManagementPanel.FormatTreasury(empire, out this.TreasuryValue.Text);
        }

        // The same tag check chooses the tax template; both templates are expected to carry the
        // $Tax placeholder replaced below.
        if (empire.SimulationObject.Tags.Contains("AffinityHarmony"))
            AGEcontrol.Localiser.LocalizeString("%ControlBannerEmpireHarmonyTaxFormat", out this.TaxValue.Text);
        else
            AGEcontrol.Localiser.LocalizeString("%ControlBannerEmpireTaxFormat", out this.TaxValue.Text);
        this.TaxValue.Text = this.TaxValue.Text.Replace("$Tax", empire.DepartmentOfTheTreasury.TaxRate.ToString());


        AGEcontrol.Localiser.LocalizeString("%ScoreRankFormat", out this.FIDSValue.Text);

        // The FIDS score is rounded to a whole number before substitution; for example, 123.4
        // shows as 123.
        this.FIDSValue.Text = this.FIDSValue.Text.Replace("$Score", Mathf.RoundToInt(empire.Scoring.GetScore(Scoring.ScoreNames.FIDS)).ToString());
        // The rank is used as zero-based: rank 0 builds the key %Rank1Title and rank 2 builds
        // %Rank3Title, whose localized text replaces $Rank.
        var rank = _Services.GetService<IGameService>().Game.Rankings.GetEmpireRank(empire, Scoring.ScoreNames.FIDS);
        AGEcontrol.Localiser.LocalizeString("%Rank" + (rank + 1) + "Title", out this.rankFormat);
        this.FIDSValue.Text = this.FIDSValue.Text.Replace("$Rank", this.rankFormat);


        
        // Both panels are hidden and cleared before refilling, so entries from an earlier call do
        // not remain.
        this.economyVictoryPanel.AGEcontrol.Visible = false;
        this.economyVictoryPanel.ResetVictoryStatuses();

        this.wonderVictoryPanel.AGEcontrol.Visible = false;
        this.wonderVictoryPanel.ResetVictoryStatuses();

        var gameService = _Services.GetService<IGameService>();
        var sessionService = _Services.GetService<ISessionService>();

        var empires = gameService.Game.Galaxy.Empires;

        var victoryController = gameService.Game.VictoryController;
        
        // Economic pass: pirates are skipped, and so are empires for which the condition may not
        // be shown; progress 0.5 shows as "50%".
        for (int index = 0; index < empires.Length; index++)
        {
            if (empires[index].EmpirePlayerType == Empire.PlayerType.Pirates)
            {
                continue;
            }

            if (victoryController.CanDisplayVictoryConditionForEmpire("EconomicVictory", empires[index]))
            {
                var progress = VictoryController.GetVictoryProgress("EconomicVictory", empires[index]);
                this.economyVictoryPanel.AddVictoryScore(
                    empires[index].Player,
                    sessionService.LocalPlayer,
                    Mathf.Round(progress * 100).ToString() + "%");
            }
        }

        // Same pass for WonderVictory, filling the second panel independently of the first.
        for (int index = 0; index < empires.Length; index++)
        {
            if (empires[index].EmpirePlayerType == Empire.PlayerType.Pirates)
            {
                continue;
            }

            if (victoryController.CanDisplayVictoryConditionForEmpire("WonderVictory", empires[index]))
            {
                var progress = VictoryController.GetVictoryProgress("WonderVictory", empires[index]);
                this.wonderVictoryPanel.AddVictoryScore(
                    empires[index].Player,
                    sessionService.LocalPlayer,
                    Mathf.Round(progress * 100).ToString() + "%");
            }
        }
        
        // The base height counts margins, the title button, StatusTitle and TreasuryValue.
        // TreasuryValue's height is included whether or not the treasury group is shown.
        this.AGEcontrol.Position.height = this.Margin + this.ButtonTitle.Position.height + this.Margin +
            this.StatusTitle.Position.height + this.Margin + this.TreasuryValue.Position.height + this.Margin;

        this.economyVictoryPanel.AGEcontrol.Position.height = this.economyVictoryPanel.ComputeHeight();

        // The economy panel is stacked first, at the current bottom. A zero height leaves it
        // hidden and takes no space.
        if (this.economyVictoryPanel.AGEcontrol.Position.height > 0)
        {
            this.economyVictoryPanel.AGEcontrol.Position.y = this.AGEcontrol.Position.height;
            this.AGEcontrol.Position.height += this.economyVictoryPanel.AGEcontrol.Position.height + this.Margin;
            this.economyVictoryPanel.AGEcontrol.Visible = true;
        }

        this.wonderVictoryPanel.AGEcontrol.Position.height = this.wonderVictoryPanel.ComputeHeight();

        // The wonder panel's y is read after the economy panel may have grown the tooltip. It sits
        // beneath that panel, or directly under the base content when the economy panel was empty.
        if (this.wonderVictoryPanel.AGEcontrol.Position.height > 0)
        {
            this.wonderVictoryPanel.AGEcontrol.Position.y = this.AGEcontrol.Position.height;
            this.AGEcontrol.Position.height += this.wonderVictoryPanel.AGEcontrol.Position.height + this.Margin;
            this.wonderVictoryPanel.AGEcontrol.Visible = true;
        }


    }
}
