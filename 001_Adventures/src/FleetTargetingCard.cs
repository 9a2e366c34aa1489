/*
 * Shows one fleet targeting option as a card. SetContent copies the title, large icon and
 * description from the targeting's GUI data, and SetInteraction sets the card's opacity and
 * whether its button is shown. When shown, the button sends a callback carrying the phase number
 * and the targeting name.
 */
using System.Collections.Generic;

using UnityEngine;

/// Class displaying a fleet targeting card.
public class FleetTargetingCard : AGEtooltipPanel
{
	#region Fields
	public AGEcontrol TargetingBackground;
	public AGEcontrol TargetingCost;
	public AGEcontrol TargetingTitle;
	public AGEcontrol TargetingImage;
	public AGEcontrol TargetingDescription;
	public AGEcontrolButton TargetingButton;
	public FleetTargeting FleetTargeting;
	private Dictionary<string, AGEcontrolLabel> successImages;
	#endregion

	#region AGEtooltipPanel overrides
	public override void InitTooltip(float fadeDuration)
	{}

	public override void SetTooltipContent(string tooltipClass, string content, object clientData)
	{}
	#endregion

	#region Methods
	/// <summary>
	/// Init runs the non-interactive branch, which never reads FleetTargeting, so it can be called
	/// before SetContent.
	/// </summary>
	public void Init()
	{
		// ensure the button is not visible
		SetInteraction(false, false, string.Empty, null, 0);
	}

	public void SetContent(FleetTargeting fleetSorting)
	{
		this.FleetTargeting = fleetSorting;

		this.TargetingTitle.Text = this.FleetTargeting._GuiDatatableElement.Title;
		this.TargetingImage.Image = AGEmanager.Instance.FindDynamicTexture(this.FleetTargeting._GuiDatatableElement.Icon.Large);
		this.TargetingDescription.Text = this.FleetTargeting._GuiDatatableElement.Description ;
	}

	/// <summary>
	/// The interactive branch reads FleetTargeting.Name, so FleetTargeting must be set first, for
	/// example by SetContent. A faded card is drawn at half alpha and never gets a button, even if
	/// interactive is true. Example: phaseNumber 2 and name "X" give OnActivateData "2,X".
	/// </summary>
	public void SetInteraction(bool interactive, bool fade, string method, GameObject client, int phaseNumber)
	{
		this.AGEcontrol.LocalAlpha = (fade) ? 0.5f : 1;
		if (interactive && !fade)
		{
			this.TargetingButton.Visible = true;
			this.TargetingButton.OnActivateMethod = method;
			this.TargetingButton.OnActivateObject = client;
			this.TargetingButton.OnActivateData = string.Format("{0},{1}", phaseNumber, this.FleetTargeting.Name);
		}
		else
		{
			this.TargetingButton.Visible = false;
		}
	}
	#endregion
}
