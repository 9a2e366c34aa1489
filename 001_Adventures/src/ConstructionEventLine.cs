/*
 * Fills one row with a constructible's small icon and its title. The tooltip key is prefixed
 * "ShipDesign:" for the ShipDesign category and "Constructible:" for anything else. The tooltip
 * carries the empire as client data and is copied onto the title.
 */
using Cyrotor;
using UnityEngine;

public class ConstructionEventLine : MonoBehaviour
{
	public AGEcontrol ElementTitle;
	public AGEcontrol ElementImage;

	public void SetContent(ConstructibleElement element, Empire empire)
	{
		this.ElementImage.Image = AGEmanager.Instance.FindDynamicTexture(element._GuiDatatableElement.Icon.Small);
		if (element.Category == (StaticString)"ShipDesign")
		{
			this.ElementImage.Tooltip = "ShipDesign:" + element.Name;
		}
		else
		{
			this.ElementImage.Tooltip = "Constructible:" + element.Name;
		}
		this.ElementImage.TooltipClientData = empire;
		this.ElementTitle.Text = element._GuiDatatableElement.Title;
		this.ElementTitle.DuplicateTooltip(this.ElementImage);
	}
}
