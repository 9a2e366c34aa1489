/*
 * Builds the diplomacy banner tooltip. It shows a table of diplomatic status rows, one for each
 * other non-pirate player, a total of active deals, and a panel of diplomatic-victory progress per
 * empire. InitTooltip must run first: it creates eight reusable row controls under EmpiresTable
 * and the victory panel. SetTooltipContent then fills, hides, sorts and lays these out on every
 * call. The tooltip height is recomputed from the title, status and table heights, and the victory
 * panel is stacked below only when it reports a positive height.
 */
using System;
using UnityEngine;

public class BannerDiplomacyTooltip : BannerGenericTooltip
{
    public AGEcontrol StatusTitle;
    public AGEcontrol ActiveDealsValue;
    public AGEcontrol EmpiresTable;

    public Transform DiplomaticStatusPrefab;
    public Transform VictoryConditionsPanelPrefab;
    private AGEformTable empiresTableForm;
    private ISessionManagementService sessionManagementService;
    private VictoryConditionsPanel diplomacyVictoryPanel;

    public override void InitTooltip(float fadeDuration)
    {
        base.InitTooltip(fadeDuration);

        this.empiresTableForm = EmpiresTable.GetComponent<AGEformTable>();
        this.empiresTableForm.ChildrenComparer = null;
        this.sessionManagementService = _Services.GetService<ISessionManagementService>();

        // Eight rows are pooled once here. SetTooltipContent fills them in order by a count of the
        // players it shows and hides the remainder.
        for (int i = 0; i < 8; ++i)
        {
            Transform child = Instantiate(this.DiplomaticStatusPrefab) as Transform;
            child.parent = this.EmpiresTable.transform;
            child.name = "PlayerScore" + i;

            var childControl = child.GetComponent<AGEcontrol>();
            childControl.Init();
        }

        var transform = Instantiate(this.VictoryConditionsPanelPrefab) as Transform;
        transform.name = "ZZdiplomacyVictoryPanel";
        transform.parent = this.transform;
        this.diplomacyVictoryPanel = transform.GetComponent<VictoryConditionsPanel>();
        this.diplomacyVictoryPanel.AGEcontrol.Init();
        // The panel gets 8, the same number as the pooled rows, and the title key for diplomatic
        // victory.
        this.diplomacyVictoryPanel.Init(8, "%VictoryConditionDiplomacyTitle");
    }

    public override void RegisterClasses()
    {
        this.SupportedClasses.Add("BannerDiplomacy");
    }

    public override void SetTooltipContent(
            String tooltipClass, String content, System.Object clientData)
    {   
        // The service is looked up again if it is still null, so this method does not depend on
        // the lookup made in InitTooltip.
        if (sessionManagementService == null)
        {
            sessionManagementService = _Services.GetService<ISessionManagementService>();
        }
        int playerCount = sessionManagementService.Session.Players.Count;

        int activeDealsCount = 0;
        int visibleCount = 0;
        Player player = null;
        Player localPlayer = sessionManagementService.Session.LocalPlayer;
        // Players are walked in session order. The loop index i goes to SetContent while
        // visibleCount picks the row, so the two differ once the local player or a pirate is
        // skipped. For example, with players [local, A, pirate, B], A fills row 0 with i=1 and B
        // fills row 1 with i=3.
        for (int i = 0; i < playerCount; i++)
        {
            player = sessionManagementService.Session.Players[i];
            if (player.Empire.EmpirePlayerType != Empire.PlayerType.Pirates)
            {
                if (localPlayer != player)
                {
                    DiplomaticStatusItem dsi = (this.EmpiresTable.GetChildrenControls()[visibleCount]).GetComponent<DiplomaticStatusItem>();
                    dsi.AGEcontrol.Visible = true;
                    dsi.SetContent(localPlayer, player, i);
                    visibleCount++;
                    // Comparable is taken from the status text only after SetContent has written
                    // it, so it matches what the row shows.
                    dsi.Comparable = dsi.Status.Text;
                    // A null contract map, or one without this empire, adds nothing. Otherwise
                    // each contract listed for the pair adds one to the deal count.
                    if (localPlayer.Empire.DepartmentOfForeignAffairs.ContractsBetweenEmpires != null && 
                        localPlayer.Empire.DepartmentOfForeignAffairs.ContractsBetweenEmpires.ContainsKey(player.Empire))
                    {
                        var contracts = localPlayer.Empire.DepartmentOfForeignAffairs.ContractsBetweenEmpires[player.Empire];
                        activeDealsCount += contracts.Count;
                    }
                }
            }
        }
        this.ActiveDealsValue.Text = activeDealsCount.ToString();

        // Hide unused children
        for (int j = visibleCount; j < this.EmpiresTable.GetChildrenControls().Count; j++)
        {
            this.EmpiresTable.GetChildrenControls()[j].Visible = false;
        }

        // Table height is rows shown times ChildHeight; for example, 3 rows at 20 gives 60. The
        // private position gets the same height so both rects agree before sorting and arranging.
        this.EmpiresTable.Position.height = this.empiresTableForm.ChildHeight * visibleCount;
        Rect tablePrivatePosition = this.EmpiresTable.GetPrivatePosition();
        tablePrivatePosition.height = this.EmpiresTable.Position.height;
        this.EmpiresTable.SetPrivatePosition(tablePrivatePosition);
        this.empiresTableForm.Sort();
        this.empiresTableForm.ArrangeChildren(true);

        // The panel is hidden and cleared on every call and made visible again only if it ends up
        // with a positive height below.
        this.diplomacyVictoryPanel.AGEcontrol.Visible = false;
        this.diplomacyVictoryPanel.ResetVictoryStatuses();

        var gameService = _Services.GetService<IGameService>();
        var sessionService = _Services.GetService<ISessionService>();

        var empires = gameService.Game.Galaxy.Empires;

        var victoryController = gameService.Game.VictoryController;
        // Pirate empires are skipped, and the others are added only when the victory controller
        // allows showing this condition for them. Progress is a fraction shown as a rounded
        // percent; for example, 0.456 becomes "46%".
        for (int index = 0; index < empires.Length; index++)
        {
            if (empires[index].EmpirePlayerType == Empire.PlayerType.Pirates)
            {
                continue;
            }

            if (victoryController.CanDisplayVictoryConditionForEmpire("DiplomaticVictory", empires[index]))
            {
                var progress = VictoryController.GetVictoryProgress("DiplomaticVictory", empires[index]);
                this.diplomacyVictoryPanel.AddVictoryScore(
                    empires[index].Player,
                    sessionService.LocalPlayer,
                    Mathf.Round(progress * 100).ToString() + "%");
            }
        }

        // The base height sums the margins, the title button, StatusTitle's height counted twice,
        // and the table height; the victory panel is not included yet.
        this.AGEcontrol.Position.height = this.Margin + this.ButtonTitle.Position.height + this.Margin +
            this.StatusTitle.Position.height + this.StatusTitle.Position.height + this.EmpiresTable.Position.height +
            this.Margin;

        this.diplomacyVictoryPanel.AGEcontrol.Position.height = this.diplomacyVictoryPanel.ComputeHeight();

        // A positive height places the panel at the current bottom of the tooltip, then grows the
        // tooltip by the panel height plus one margin.
        if (this.diplomacyVictoryPanel.AGEcontrol.Position.height > 0)
        {
            this.diplomacyVictoryPanel.AGEcontrol.Position.y = this.AGEcontrol.Position.height;
            this.AGEcontrol.Position.height += this.diplomacyVictoryPanel.AGEcontrol.Position.height + this.Margin;
            this.diplomacyVictoryPanel.AGEcontrol.Visible = true;
        }
    }
    
}
