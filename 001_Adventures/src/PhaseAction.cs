/*
 * Shows one battle phase and the action chosen for it. InitContent resets the row for a phase,
 * visible only on the player's side, and for the player wires the action button to report the
 * phase index; ChangeAction records a chosen battle card or fleet targeting; LockPhase stops
 * further choice; StartPhase reveals the row and shows the outcome or the lack of an action;
 * EndPhase dims it. The private actionSelected flag, cleared by InitContent and set by
 * ChangeAction, decides which of the two StartPhase shows.
 */
using System;


using UnityEngine;

public class PhaseAction : MonoBehaviour
{
    public AGEcontrol AGEcontrol;

    public AGEcontrol PhaseTitle;

    public AGEcontrol PhaseStatus;

    public AGEcontrol ActionTitle;

    public AGEcontrol ActionIcon;

    public AGEcontrolButton ActionButton;

    public AGEcontrolToggle ActionToggle;

    public AGEcontrol ActionSuccess;

    public AGEcontrol PhaseNumber;

    /// <summary>
    /// Placeholder until an action is chosen; only its name is used, to fetch the dynamic texture
    /// of that name.
    /// </summary>
    public Texture2D NoActionImage;

    private bool actionSelected;

    public int PhaseRealIndex { get; set; }

    /// <summary>
    /// Set by LockPhase and cleared by InitContent.
    /// </summary>
    public bool Locked { get; private set; }

    public void InitContent(BattlePhase phase, bool isPlayer, string callbackMethod, GameObject callbackClient, int actionPhaseNumber = 0)
    {
        this.actionSelected = false;

        this.AGEcontrol.Enable = true;
        // Enemy rows stay hidden until StartPhase reveals them with a fade.
        this.AGEcontrol.Visible = isPlayer;
        this.AGEcontrol.LocalAlpha = 1F;
        this.PhaseRealIndex = phase.Index;

        this.PhaseTitle.Text = phase._GuiDatatableElement.Title;
        if (this.PhaseStatus != null)
        {
            this.PhaseStatus.Text = "%BattlePhaseStatusPending";
        }

        // Layouts without a title control put the prompt tooltip on the icon; with a title, the
        // icon copies the title's tooltip.
        if (this.ActionTitle != null)
        {
            this.ActionTitle.Text = "%BattleSelectActionTitle";
            this.ActionTitle.Tooltip = "General:BattleSelectAction";
            this.ActionIcon.DuplicateTooltip(this.ActionTitle);
        }
        else
        {
            this.ActionIcon.Tooltip = "General:BattleSelectAction";
        }
        this.ActionIcon.Image = AGEmanager.Instance.FindDynamicTexture(this.NoActionImage.name, false);

        this.ActionButton.Image = this.ActionIcon.Image;

        this.ActionToggle.State = false;

        this.ActionSuccess.Visible = false;

        this.Locked = false;

        if (isPlayer)
        {
            this.ActionButton.Visible = true;
            this.ActionButton.Enable = true;

            // The player's toggle is switched on and its alpha animation started; ChangeAction,
            // LockPhase and DisplayActionIcon switch it off again.
            this.ActionToggle.State = true;
            this.ActionToggle.GetComponent<AGEmodifierAlpha>().StartAnimation();


            this.ActionButton.OnActivateMethod = callbackMethod;
            this.ActionButton.OnActivateObject = callbackClient;
            // The phase index goes as a string in the button data, e.g. phase 2 sends 2 to
            // callbackMethod.
            this.ActionButton.OnActivateData = phase.Index.ToString();
        }
        else
        {
            this.ActionIcon.Visible = false;
            this.ActionButton.Visible = false;
        }

        if (this.PhaseNumber != null)
        {
            this.PhaseNumber.Text = actionPhaseNumber.ToString();
        }
    }

    /// <summary>
    /// Title, tooltip and large icon come from the card, and the fleet goes along as tooltip client
    /// data. A null card changes nothing and leaves the row as it was.
    /// </summary>
    public void ChangeAction(BattleCard battlecard, Fleet fleet)
    {
        if (battlecard != null)
        {
            this.actionSelected = true;

            if (this.ActionTitle != null)
            {
                this.ActionTitle.Text = battlecard._GuiDatatableElement.Title;
                this.ActionTitle.Tooltip = "Battlecard:" + (string)battlecard.Name;
                this.ActionTitle.TooltipClientData = fleet;
                this.ActionIcon.DuplicateTooltip(this.ActionTitle);
            }
            else
            {
                this.ActionIcon.Tooltip = "Battlecard:" + (string)battlecard.Name;
                this.ActionIcon.TooltipClientData = fleet;
            }
            this.ActionIcon.Image = AGEmanager.Instance.FindDynamicTexture(battlecard._GuiDatatableElement.Icon.Large, false);

            this.ActionButton.Image = this.ActionIcon.Image;

            this.ActionToggle.State = false;

            this.ActionIcon.Visible = true;

            this.ActionToggle.State = false;
        }
    }

    /// <summary>
    /// Same as the battle card overload but for fleet targeting, without tooltip client data.
    /// </summary>
    public void ChangeAction(FleetTargeting fleetTargeting)
    {
        if (fleetTargeting != null)
        {
            this.actionSelected = true;

            if (this.ActionTitle != null)
            {
                this.ActionTitle.Text = fleetTargeting._GuiDatatableElement.Title;
                this.ActionTitle.Tooltip = "FleetTargeting:" + (string)fleetTargeting.Name;
                this.ActionIcon.DuplicateTooltip(this.ActionTitle);
            }
            else
            {
                this.ActionIcon.Tooltip = "FleetTargeting:" + (string)fleetTargeting.Name;
            }
            this.ActionIcon.Image = AGEmanager.Instance.FindDynamicTexture(fleetTargeting._GuiDatatableElement.Icon.Large, false);

            this.ActionButton.Image = this.ActionIcon.Image;

            this.ActionToggle.State = false;

            this.ActionIcon.Visible = true;
        }
    }

    /// <summary>
    /// Disables the button so the phase's action can no longer be changed.
    /// </summary>
    public void LockPhase()
    {
        this.Locked = true;

        this.ActionButton.Enable = false;
        this.ActionToggle.State = false;
    }

    /// <summary>
    /// With an action chosen, success names the outcome: the texture action plus success is shown,
    /// with a tooltip worded for the player or the enemy, while an empty value or Ignore shows
    /// nothing. Without an action, the row switches to the no-action text and hides the icon image
    /// and button.
    /// </summary>
    public void StartPhase(string success, bool isPlayer)
    {
        // Hidden rows, such as enemy ones, are made visible and faded in here.
        if (!this.AGEcontrol.Visible)
        {
            this.AGEcontrol.Visible = true;
            this.AGEcontrol.GetComponent<AGEmodifierAlpha>().StartAnimation();
        }

        if (this.PhaseStatus != null)
        {
            this.PhaseStatus.Text = "%BattlePhaseStatusInProgress";
        }

        if (this.actionSelected)
        {
            if (!String.IsNullOrEmpty(success) && String.CompareOrdinal(success, "Ignore") != 0)
            {
                this.ActionSuccess.Visible = true;
                this.ActionSuccess.Image = AGEmanager.Instance.FindDynamicTexture("action" + success, false);

                if (isPlayer)
                {
                    this.ActionSuccess.Tooltip = "General:BattleCardSuccess" + success;
                }
                else
                {
                    this.ActionSuccess.Tooltip = "General:BattleCardSuccessEnemy" + success;
                }
            }
        }
        else
        {
            if (this.ActionTitle != null)
            {
                this.ActionTitle.Text = "%BattleNoActionTitle";
                this.ActionTitle.Tooltip = "General:BattleNoAction";
                this.ActionIcon.DuplicateTooltip(this.ActionTitle);
            }
            else
            {
                this.ActionIcon.Tooltip = "General:BattleNoAction";
            }
            this.ActionIcon.Image = null;
            this.ActionButton.Visible = false;
        }
    }

    public void EndPhase()
    {
        // The alpha animation is reset before setting half opacity, so the finished phase stays
        // dimmed at 0.5.
        this.AGEcontrol.GetComponent<AGEmodifierAlpha>().Reset();
        this.AGEcontrol.LocalAlpha = 0.5F;

        if (this.PhaseStatus != null)
        {
            this.PhaseStatus.Text = "%BattlePhaseStatusComplete";
        }
    }

    /// <summary>
    /// Hiding the icon also hides the success marker; the toggle is switched off either way.
    /// </summary>
    public void DisplayActionIcon(bool visible)
    {
        this.ActionIcon.Visible = visible;
        this.ActionButton.Visible = visible;

        if (!visible)
        {
            this.ActionSuccess.Visible = false;
        }

        this.ActionToggle.State = false;
    }
}
