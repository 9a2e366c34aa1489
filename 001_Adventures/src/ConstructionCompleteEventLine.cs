/*
 * Shows one finished construction as a row: the star system name, the completed element's icon
 * and, when one exists, the next element queued. Ship designs get a ShipDesign:<serial> tooltip
 * and other elements a Constructible:<name> tooltip, each with the star system as client data. The
 * focus button is wired to OnFocusSystemCB, which asks the view service to switch to the star
 * system view. Errors inside SetContent are logged and rethrown.
 */
using System;
using System.ComponentModel;

using UnityEngine;

public class ConstructionCompleteEventLine : MonoBehaviour
{
    public AGEcontrol AGEcontrol;
	public AGEcontrol StarSystemTitle;
    public AGEcontrol CompletedImage;
    public AGEcontrol NextImage;
	public AGEcontrolButton FocusButton;

	private StarSystem currentStarSystem = null;

	public void SetContent(StarSystem starSystem, ConstructibleElement completedElement, ConstructibleElement nextElement)
	{
		try
		{

            Diagnostics.TAssert(null != starSystem, "[ConstructionCompleteEventLine] SetContent: star system reference is null.");
            Diagnostics.TAssert(null != completedElement, "[ConstructionCompleteEventLine] SetContent: completed element reference is null.");


			currentStarSystem = starSystem;

			// With no system, the title is hidden and the focus button gets no callback.
			if (null != currentStarSystem)
			{
				StarSystemTitle.Visible = true;
				StarSystemTitle.Text = currentStarSystem.LocalizedName;

				FocusButton.OnActivateMethod = "OnFocusSystemCB";
				FocusButton.OnActivateObject = this.gameObject;
			}
			else
			{
				StarSystemTitle.Visible = false;

				FocusButton.OnActivateMethod = string.Empty;
				FocusButton.OnActivateObject = null;
			}

			Diagnostics.TAssert(null != completedElement._GuiDatatableElement, "[ConstructionCompleteEventLine] SetContent: completed element's gui datatable element is null.");
			CompletedImage.Image = AGEmanager.Instance.FindDynamicTexture(completedElement._GuiDatatableElement.Icon.Small);
			// Ship designs are keyed by their Serial rather than their Name in the tooltip.
			if (completedElement.Category == Constructible.CategoryShipDesign)
			{
				var shipDesign = completedElement as ShipDesign;
				CompletedImage.Tooltip = "ShipDesign:" + shipDesign.Serial;
			}
			else
			{
				CompletedImage.Tooltip = "Constructible:" + completedElement.Name;
			}
			CompletedImage.TooltipClientData = currentStarSystem;
			
            // Without a next element, the image, tooltip and client data are cleared so nothing
            // from an earlier SetContent call remains on this row.
            if (nextElement != null)
            {
                Diagnostics.TAssert(null != nextElement._GuiDatatableElement, "[ConstructionCompleteEventLine] SetContent: next element's gui datatable element is null.");
                NextImage.Image = AGEmanager.Instance.FindDynamicTexture(nextElement._GuiDatatableElement.Icon.Small);
				if (nextElement.Category == Constructible.CategoryShipDesign)
				{
					var shipDesign = nextElement as ShipDesign;
					NextImage.Tooltip = "ShipDesign:" + shipDesign.Serial;
				}
				else
				{
					NextImage.Tooltip = "Constructible:" + nextElement.Name;
				}
                NextImage.TooltipClientData = currentStarSystem;
            }
            else
            {
                NextImage.Image = null;
                NextImage.Tooltip = string.Empty;
                NextImage.TooltipClientData = null;
            }
		}
		catch (Exception e)
		{
			Diagnostics.LogError("[ConstructionCompleteEventLine] SetContent: exception caught.", e.ToString());
			throw e;
		}
	}
	
	public void OnFocusSystemCB(GameObject obj)
	{
		_Services.GetService<IViewService>().PostViewChange(StarSystemView.ViewName, currentStarSystem);
	}
}
