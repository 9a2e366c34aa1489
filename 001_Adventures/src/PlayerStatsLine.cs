/// <summary>
/// Fills one ranked statistics row from the snapshot stored under playerId in the statistics
/// service, then starts the row's fade-in.
/// </summary>
public class PlayerStatsLine : _Behaviour {
    public AGEcontrol Image;
    public AGEcontrol EmpireColor;
    public AGEcontrol Name;
    public AGEcontrol Rank;

    private int playerId;

    public void SetContent(int playerId, int rank) {
        this.playerId = playerId;

        var statisticsService = _Services.GetService<IStatisticsService>();
        var snapshot = statisticsService.PlayersSnapshot[this.playerId];

        AGEutils.TruncateString(GuiHelpers.GetEmpireName(snapshot.Name, snapshot.PlayerType, snapshot.Faction), this.Name, ref this.Name.Text);
        this.Image.Image = GuiHelpers.GetFactionImage(snapshot.Faction, true, true);
        this.EmpireColor.LocalColor = statisticsService.PlayersSnapshot[this.playerId].Color;

        // The rank goes into the key, so rank 2 looks up %Rank2Title.
        this.Rank.Text = AGEcontrol.Localiser.LocalizeString("%Rank" + rank + "Title");

        // Start the fade in animation with a delay
        AGEmodifierAlpha animation = this.GetComponent<AGEmodifierAlpha>();
        // The delay grows 0.1 per rank: rank 1 gets 0 and rank 3 gets 0.2.
        animation.StartDelay = (rank - 1) * 0.1f;
        animation.StartAnimation();
    }
}
