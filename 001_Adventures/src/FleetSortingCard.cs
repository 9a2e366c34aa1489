using UnityEngine;

/// Class displaying a fleet sorting card.
public class FleetSortingCard : AGEtooltipPanel
{
	#region Fields
	public AGEcontrol SortingTitle;
	public AGEcontrol SortingImage;
	public AGEcontrol SortingDescription;
	public AGEcontrolButton SortingButton;
	public FleetSorting FleetSorting;
	#endregion

	#region AGEtooltipPanel overrides
	public override void InitTooltip(float fadeDuration)
	{}

	public override void SetTooltipContent(string tooltipClass, string content, object clientData)
	{}
	#endregion

	#region Methods
	public void Init()
	{
		// ensure the button is not visible
		this.SetInteraction(false, false, string.Empty, null);
	}

	public void SetContent(FleetSorting fleetSorting)
	{
		this.FleetSorting = fleetSorting;

		this.SortingTitle.Text = this.FleetSorting._GuiDatatableElement.Title;
		this.SortingImage.Image = AGEmanager.Instance.FindDynamicTexture(this.FleetSorting._GuiDatatableElement.Icon.Large);
		this.SortingDescription.Text = this.FleetSorting._GuiDatatableElement.Description;
	}

	/// <summary>
	/// A faded card is drawn at half alpha and shows no button; the button hands the sorting name
	/// to the callback.
	/// </summary>
	public void SetInteraction(bool interactive, bool fade, string method, GameObject client)
	{
		this.AGEcontrol.LocalAlpha = (fade) ? 0.5f : 1;
		if (interactive && !fade)
		{
			this.SortingButton.Visible = true;
			this.SortingButton.OnActivateMethod = method;
			this.SortingButton.OnActivateObject = client;
			this.SortingButton.OnActivateData = this.FleetSorting.Name;
		}
		else
		{
			this.SortingButton.Visible = false;
		}
	}
	#endregion
}
