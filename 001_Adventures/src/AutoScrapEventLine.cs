/*
 * Shows one automatically scrapped construction as a row: the star system name, the scrapped
 * element's small icon and a Constructible:<name> tooltip. The focus button is wired to
 * OnFocusSystemCB, which asks the view service to switch to that star system's view. Errors inside
 * SetContent are logged and rethrown.
 */
using System;

using UnityEngine;

public class AutoScrapEventLine : MonoBehaviour
{
    public AGEcontrol AGEcontrol;
	public AGEcontrol StarSystemTitle;
    public AGEcontrol ScrapedImage;
	public AGEcontrolButton FocusButton;

	private StarSystem currentStarSystem = null;

	public void SetContent(StarSystem starSystem, ConstructibleElement scrapedElement)
	{
		try
		{

            Diagnostics.TAssert(null != starSystem, "[AutoScrapEventLine] SetContent: star system reference is null.");
            Diagnostics.TAssert(null != scrapedElement, "[AutoScrapEventLine] SetContent: completed element reference is null.");


			// The system is kept in this field so that the focus callback can open it later.
			currentStarSystem = starSystem;

			if (null != currentStarSystem)
			{
				StarSystemTitle.Visible = true;
				StarSystemTitle.Text = currentStarSystem.LocalizedName;

				FocusButton.OnActivateMethod = "OnFocusSystemCB";
				FocusButton.OnActivateObject = this.gameObject;
			}
			else
			{
				// With no system, the title is hidden and the focus button gets no callback.
				StarSystemTitle.Visible = false;

				FocusButton.OnActivateMethod = string.Empty;
				FocusButton.OnActivateObject = null;
			}

			Diagnostics.TAssert(null != scrapedElement._GuiDatatableElement, "[AutoScrapEventLine] SetContent: completed element's gui datatable element is null.");
			ScrapedImage.Image = AGEmanager.Instance.FindDynamicTexture(scrapedElement._GuiDatatableElement.Icon.Small);
			ScrapedImage.Tooltip = "Constructible:" + scrapedElement.Name;
			// The star system is passed as tooltip client data alongside the constructible key.
			ScrapedImage.TooltipClientData = currentStarSystem;
		}
		catch (Exception e)
		{
			Diagnostics.LogError("[AutoScrapEventLine] SetContent: exception caught.", e.ToString());
			throw e;
		}
	}
	
	public void OnFocusSystemCB(GameObject obj)
	{
		_Services.GetService<IViewService>().PostViewChange(StarSystemView.ViewName, currentStarSystem);
	}
}
