/*
 * Fills one row of a player score list with the player's name, a status icon and a score.
 * SetContent and SetVictoryContent both start with FormatPlayerName, which picks the name text and
 * tints it with the empire color.
 */
using UnityEngine;

public class PlayerScoreInfo : MonoBehaviour {
    public AGEcontrol AGEcontrol;

    public AGEcontrol Name;
    public AGEcontrol Status;
    public AGEcontrol Score;

    public System.IComparable Comparable { get; set; }

    public void SetContent(Player player, Player mainPlayer) {
        this.FormatPlayerName(player, mainPlayer);

        // Human players in the GameOver state get the pending icon, while AI-tagged players and
        // all other states get the ready icon.
        if (player.Replicated.GameState == GameState.GameOver
            && !player.Tags.Contains("AI")) {
            this.Status.Image = AGEmanager.Instance.FindDynamicTexture("PlayerStatusPending", false);
        } else {
            this.Status.Image = AGEmanager.Instance.FindDynamicTexture("PlayerStatusReady", false);
        }

        // This check comes after the branch above, so the defeated icon replaces either of the
        // earlier icons.
        if (player.Empire.IsEliminated) {
            this.Status.Image = AGEmanager.Instance.FindDynamicTexture("PlayerStatusDefeated", false);
        }

        // Mathf.RoundToInt rounds halves to the even number, so 12.5 shows as 12.
        this.Score.Text = Mathf.RoundToInt(player.Empire.Scoring.GetScore(Scoring.ScoreNames.TotalScore)).ToString();
    }

    public void SetVictoryContent(Player player, Player mainPlayer, string score) {
        this.FormatPlayerName(player, mainPlayer);

        // The score arrives already formatted, and the status icon is shown only for eliminated
        // players.
        this.Status.Visible = player.Empire.IsEliminated;
        this.Score.Text = score;
    }

    private void FormatPlayerName(Player player, Player mainPlayer) {
        if (player == mainPlayer) {
            AGEutils.TruncateStringWithSubst("%PlayerOwnFormat", "$Player", player.Name.ToUpper(), this.Name, ref this.Name.Text);
        } else if (mainPlayer.Empire.DepartmentOfForeignAffairs.HasContactWith(player.Empire)) {
            AGEutils.TruncateString(GuiHelpers.GetEmpireName(player, player.Faction).ToUpper(), this.Name, ref this.Name.Text);
        } else {
            this.Name.Text = "%PlayerNoContactTitle";
        }

        this.Name.LocalColor = player.Empire.Color;
    }
}
