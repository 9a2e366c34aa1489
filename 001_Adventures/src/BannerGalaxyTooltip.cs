/*
 * Shows a score table of the session's non-pirate players in the galaxy banner tooltip.
 * InitTooltip creates a pool of MaxPlayers score cells under PlayersTable and installs this class
 * as the table's sorting comparer. SetTooltipContent then fills one cell per non-pirate player,
 * hides the rest, sizes the table and the tooltip, and sorts the cells by total score through
 * Compare.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BannerGalaxyTooltip : BannerGenericTooltip, IComparer<AGEcontrol>
{
    /// <summary>
    /// Size of the cell pool created in InitTooltip; SetTooltipContent picks cells from that pool
    /// by index.
    /// </summary>
    public const int MaxPlayers = 8; // Max number of players.

    public AGEcontrol PlayerTitle;
    public AGEcontrol PlayersTable;
    public Transform PlayerScorePrefab;

    private AGEformTable playersTableForm;
    private ISessionManagementService sessionManagementService;

    #region BannerGenericTooltip Members

    public override void InitTooltip(float fadeDuration)
    {
        base.InitTooltip(fadeDuration);

        this.playersTableForm = this.PlayersTable.GetComponent<AGEformTable>();
        // Sort in SetTooltipContent orders the cells through Compare below.
        this.playersTableForm.ChildrenComparer = this;

        this.sessionManagementService = _Services.GetService<ISessionManagementService>();

        for (int index = 0; index < MaxPlayers; index++)
        {
            Transform instance = (UnityEngine.Object.Instantiate(this.PlayerScorePrefab) as Transform);
            instance.parent = this.PlayersTable.transform;
            instance.name = "PlayerScore" + index;
            instance.GetComponent<AGEcontrol>().Init();
        }
    }

    public override void RegisterClasses()
    {
        this.SupportedClasses.Add("BannerGalaxy");
    }

    #endregion


    public override void SetTooltipContent(string tooltipClass, string content, object clientData)
    {
        this.ButtonCaption.Visible = ControlBanner.Instance.GalaxyButton.Enable;

        // If the service was null at InitTooltip time, it is fetched again here before use.
        if (this.sessionManagementService == null)
        {
            this.sessionManagementService = _Services.GetService<ISessionManagementService>();
        }

        int playerCount = this.sessionManagementService.Session.Players.Count;
        int displayedPlayerCount = 0;
        Player player = null;

        for (int playerIndex = 0; playerIndex < playerCount; playerIndex++)
        {
            player = this.sessionManagementService.Session.Players[playerIndex];
            // Pirate empires get no cell, so displayedPlayerCount, not playerIndex, picks the next
            // cell; players [A, Pirates, B] fill cells 0 and 1.
            if (player.Empire.EmpirePlayerType != Empire.PlayerType.Pirates)
            {
                PlayerScoreInfo playerCell = this.PlayersTable.GetChildrenControls()[displayedPlayerCount].GetComponent<PlayerScoreInfo>();
                playerCell.AGEcontrol.Visible = true;
                playerCell.SetContent(player, this.sessionManagementService.Session.LocalPlayer);
                ++displayedPlayerCount;

                // The total score is stored on the cell so Compare can order the cells after they
                // are filled.
                playerCell.Comparable = player.Empire.Scoring.GetScore(Scoring.ScoreNames.TotalScore);
            }
        }

        // Unused cells of the pool are hidden, which also clears players shown by an earlier call.
        for (int playerIndex = displayedPlayerCount; playerIndex < this.PlayersTable.GetChildrenControls().Count; playerIndex++)
        {
            this.PlayersTable.GetChildrenControls()[playerIndex].Visible = false;
        }

        // Two cells per row, rounded up: 5 displayed players give (5 + 1) / 2 = 3 rows.
        int rowCount = (displayedPlayerCount + 1) / 2;
        this.PlayersTable.Position.height = this.playersTableForm.ChildHeight * rowCount;

        // The private position is kept in step with the public height just set.
        Rect privatePosition = this.PlayersTable.GetPrivatePosition();
        privatePosition.height = this.PlayersTable.Position.height;
        this.PlayersTable.SetPrivatePosition(privatePosition);

        // Sorting runs after visibility and scores are set, since Compare reads both;
        // ArrangeChildren then lays out the sorted cells.
        this.playersTableForm.Sort();
        this.playersTableForm.ArrangeChildren(true);

        // The tooltip height stacks margins and controls: with Margin 4, title 20, player title 18
        // and a 90-high table, 4 + 20 + 4 + 18 + 90 + 4 = 140.
        this.AGEcontrol.Position.height = this.Margin + this.ButtonTitle.Position.height + this.Margin + this.PlayerTitle.Position.height + this.PlayersTable.Position.height + this.Margin;
    }


    #region IComparer<AGEcontrol> Members

    /// <summary>
    /// Orders cells by descending total score; hidden or non-score cells compare as smaller than
    /// a visible score cell and equal to each other.
    /// </summary>
    public int Compare(AGEcontrol x, AGEcontrol y)
    {
        PlayerScoreInfo playerCellX = x.GetComponent<PlayerScoreInfo>();
        PlayerScoreInfo playerCellY = y.GetComponent<PlayerScoreInfo>();

        if ((null == playerCellX || !x.Visible) && (null == playerCellY || !y.Visible))
        {
            return 0;
        }
        if (null == playerCellX || !x.Visible)
        {
            return -1;
        }
        if (null == playerCellY || !y.Visible)
        {
            return 1;
        }

        // CompareTo is negated so a higher score compares as smaller: x at 300 against y at 120
        // gives -1.
        return -1 * playerCellX.Comparable.CompareTo(playerCellY.Comparable);
    }

    #endregion
}
