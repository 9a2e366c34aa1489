using UnityEngine;

/// <summary>
/// Shows the fleet sorting chosen for the battle; the player's control opens the sorting choice
/// until it is locked.
/// </summary>
public class FleetSortingAction : MonoBehaviour
{
	public AGEcontrol AGEcontrol;

	public AGEcontrol SortingTitle;

	public AGEcontrol SortingImage;

	public AGEcontrolButton SortingButton;

	#region Methods

	public void InitContent(bool interactive, string callbackMethod, GameObject callbackClient)
	{
		this.AGEcontrol.Visible = true;
		// A non-interactive action hides its button as well as disabling it.
		this.SortingButton.Visible = interactive;
		this.SortingButton.Enable = interactive;
		this.SortingButton.OnActivateMethod = callbackMethod;
		this.SortingButton.OnActivateObject = callbackClient;
	}

	public void ChangeAction(FleetSorting fleetSorting)
	{
		// A null sorting leaves the previous title, image and tooltip shown.
		if (null == fleetSorting)
		{
			return;
		}

		this.SortingTitle.Text = fleetSorting._GuiDatatableElement.Title;
		this.SortingImage.Tooltip = "FleetSorting:" + (string)fleetSorting.Name;
		this.SortingImage.Image = AGEmanager.Instance.FindDynamicTexture(fleetSorting._GuiDatatableElement.Icon.Large, false);
		// The button shows the same large icon as the image.
		this.SortingButton.Image = this.SortingImage.Image;
	}

	public void Lock()
	{
		// The button only gets disabled and stays visible; a later InitContent call enables it
		// again.
		this.SortingButton.Enable = false;
	}

	#endregion
}
