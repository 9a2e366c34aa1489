using UnityEngine;

/// <summary>
/// One buildable element of the development panel: its icon as a button whose data and tooltip
/// are "ShipDesign:&lt;serial&gt;" or "Constructible:&lt;name&gt;", and its title.
/// </summary>
public class DevelopmentItem : MonoBehaviour
{
	#region Fields

	public AGEcontrol AGEcontrol;

	public AGEcontrolButton ItemButton;

	public AGEcontrol ItemTitle;

	#endregion

	#region Methods

	public void SetContent(ConstructibleElement constructibleElement, GameObject client, StarSystem starSystem, AGEcontrol tooltipAnchor)
	{
		string key;
		// A ship design is keyed by its serial, any other element by its name. The same key is
		// both the selection data passed to OnItemSelectCB and the tooltip key.
		if (constructibleElement.Category == Constructible.CategoryShipDesign)
		{
			key = "ShipDesign:" + (constructibleElement as ShipDesign).Serial;
		}
		else
		{
			key = "Constructible:" + constructibleElement.Name;
		}

		this.ItemButton.Image = AGEmanager.Instance.FindDynamicTexture(constructibleElement._GuiDatatableElement.Icon.Small);
		this.ItemButton.OnActivateMethod = "OnItemSelectCB";
		this.ItemButton.OnActivateObject = client;
		this.ItemButton.OnActivateData = key;
		this.ItemButton.Tooltip = key;
		this.ItemButton.TooltipClientData = starSystem;
		this.ItemButton.TooltipAnchor = tooltipAnchor;
		this.ItemButton.TooltipAnchorMode = AGEtooltipAnchorMode.Tag;
		// The localized title is cut to fit ItemTitle and written back into its Text.
		AGEutils.TruncateString(AGEcontrol.Localiser.LocalizeString(constructibleElement._GuiDatatableElement.Title), this.ItemTitle, ref this.ItemTitle.Text);
	}

	#endregion
}
