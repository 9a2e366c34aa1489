/*
 * Fills one slot of a rejoin list with the faction image and title, the leader name, the score and
 * a selection toggle. The toggle starts off, and its selection and double-click callbacks are
 * named by string and sent to selectionClient, with the slot index as text.
 */
using UnityEngine;

public class RejoinSlot : MonoBehaviour {
    public AGEcontrol AGEcontrol;

    public AGEcontrol Backdrop;
    public AGEcontrol LeaderImage;
    public AGEcontrol FactionTitle;
    public AGEcontrol PlayerName;
    public AGEcontrol Score;
    public AGEcontrolToggle SelectionToggle;

    public void SetContent(Faction faction, Player player, int slot, string selectionMethod, string doubleClickMethod, GameObject selectionClient) {
        // The faction image and title are cleared when the faction or its GUI data is missing,
        // while the leader name below is set in every case.
        if (faction != null && faction._GuiDatatableElement != null) {
            this.LeaderImage.Image = GuiHelpers.GetFactionImage(faction);
            AGEutils.TruncateString(GuiHelpers.GetFactionName(faction), this.FactionTitle, ref this.FactionTitle.Text);
            this.FactionTitle.LocalColor = player.Color;
        } else {
            this.LeaderImage.Image = null;
            this.FactionTitle.Text = string.Empty;
        }
        
        AGEutils.TruncateString(GuiHelpers.GetLeaderName(player, player.Faction), this.PlayerName, ref this.PlayerName.Text);
        this.PlayerName.LocalColor = player.Color;

        // Score stays 0 when the empire or its scoring is absent, so the label is hidden. Any
        // score of 0 or less also hides it, and the text is then left as it was.
        var score = 0f;
        if (player.Empire != null && player.Empire.Scoring != null) {
            score = player.Empire.Scoring.GetScore(Scoring.ScoreNames.TotalScore);
            this.Score.Text = GuiHelpers.FormatGui(score);
        }
        this.Score.Visible = score > 0;

        this.SelectionToggle.State = false;
        this.SelectionToggle.OnSwitchMethod = selectionMethod;
        this.SelectionToggle.OnSwitchObject = selectionClient;
        // Both callbacks carry the same slot text, so slot 2 sends "2" on a single click and on a
        // double click.
        this.SelectionToggle.OnSwitchData = slot.ToString();
        this.SelectionToggle.OnDoubleClickMethod = doubleClickMethod;
        this.SelectionToggle.OnDoubleClickObject = selectionClient;
        this.SelectionToggle.OnDoubleClickData = slot.ToString();
    }
}
