/*
 * Fills one entry of a production queue with its title, image, remaining turns, position, and
 * clear and buyout buttons. Both buttons send the zero-based itemNumber, as text, to obj. The
 * buyout tooltip is localized from a format key when buying is allowed, and from the given reason
 * key otherwise.
 */
using UnityEngine;

public class QueueItem : MonoBehaviour {
    public AGEcontrol AGEcontrol;

    public AGEcontrolLabel TitleLabel;
    public AGEcontrolLabel ImageLabel;
    public AGEcontrolLabel TurnsLabel;
    public AGEcontrolLabel NumberLabel;
    public AGEcontrolLabel HourglassLabel;
    public AGEcontrolButton ClearButton;
    public AGEcontrolButton BuyoutButton;

    private Construction constructionItem;
    private int constructionIndex;

    public void SetContent(string title, Texture2D image, string turns, int itemNumber, GameObject obj, string tooltip, object tooltipClient, AGEcontrol anchor, AGEtooltipAnchorMode anchorMode, bool canBuy, float buyoutCost, string cantbuyReason) {
        this.TitleLabel.Text = title.ToUpper();
        this.TitleLabel.Tooltip = tooltip;
        this.TitleLabel.TooltipClientData = tooltipClient;
        this.TitleLabel.TooltipAnchor = anchor;
        this.TitleLabel.TooltipAnchorMode = anchorMode;
        this.ImageLabel.Image = image;
        this.ImageLabel.DuplicateTooltip(this.TitleLabel);

        // The string "-1" is shown as the infinite symbol instead of a turn count.
        if (turns == "-1") {
            this.TurnsLabel.Text = AGEmanager.Instance.FetchSymbol("Infinite");
        } else {
            this.TurnsLabel.Text = turns;
        }
        
        // The shown position is one-based, so item 0 is displayed as 1.
        this.NumberLabel.Text = (itemNumber + 1).ToString();


        this.ClearButton.OnActivateObject = obj;
        // Concatenating with string.Empty turns the index into the text the button passes on
        // activation, so item 4 sends "4".
        this.ClearButton.OnActivateData = string.Empty + itemNumber;

        if (canBuy) {
            this.BuyoutButton.Enable = true;
            this.BuyoutButton.OnActivateObject = obj;
            this.BuyoutButton.OnActivateData = string.Empty + itemNumber;
            AGEcontrol.Localiser.LocalizeString("%BuyoutProductionFormat", out this.BuyoutButton.Tooltip);
        } else {
            this.BuyoutButton.Enable = false;
            AGEcontrol.Localiser.LocalizeString(cantbuyReason, out this.BuyoutButton.Tooltip);
        }

        // This runs after both branches, so the cost replaces $Cost in whichever text was
        // localized. A reason text without $Cost passes through unchanged. The GeneralCost: prefix
        // is added after the substitution.
        this.BuyoutButton.Tooltip = this.BuyoutButton.Tooltip.Replace("$Cost", GuiHelpers.FormatGui(buyoutCost, false) + AGEmanager.Instance.FetchSymbol("Money"));
        this.BuyoutButton.Tooltip = "GeneralCost:" + this.BuyoutButton.Tooltip;
    }
}
