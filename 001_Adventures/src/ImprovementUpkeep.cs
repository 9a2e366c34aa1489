using System;

/// <summary>
/// Class displaying a planet improvement and aggregating the upkeep of it.
/// The improvement can be toggled to be sold in order to eliminate the improvement
/// (even though it's just the toggle that is used - no effective sell transaction is done here).
/// </summary>
public class ImprovementUpkeep : UnityEngine.MonoBehaviour
{
	#region Fields

	/// <summary>
	/// Toggle handling the constructible click on (and changing it to be eliminated).
	/// </summary>
	public AGEcontrolToggle		ItemToggle;

	/// <summary>
	/// Control displaying the backdrop of the upkeep value.
	/// </summary>
	public AGEcontrol			UpkeepBackdrop;

	/// <summary>
	/// Control displaying the actual upkeep value.
	/// </summary>
	public AGEcontrol			UpkeepValue;

	#endregion

	#region Methods

	/// <summary>
	/// Fill the element with data.
	/// </summary>
	/// <param name="constructible">Improvement to display.</param>
	public void SetContent(ConstructibleElement constructible, StarSystem starSystem, float upkeep, AGEcontrol tooltipAnchor, AGEtooltipAnchorMode anchorMode, UnityEngine.GameObject callbackClient)
	{
		// upkeep must be negative
		ItemToggle.Enable = upkeep < 0;
		ItemToggle.State = false;

		ItemToggle.Image = AGEmanager.Instance.FindDynamicTexture(constructible._GuiDatatableElement.Icon.Small);
			
		ItemToggle.OnSwitchObject = callbackClient;
		// The callback receives the constructible name as its switch data. No switch method is set
		// here.
		ItemToggle.OnSwitchData = (string)constructible.Name;

		ItemToggle.Tooltip = "Constructible:" + (string)constructible.Name;
		ItemToggle.TooltipAnchor = tooltipAnchor;
		ItemToggle.TooltipAnchorMode = anchorMode;
		ItemToggle.TooltipClientData = starSystem;

		// Empires with the Harmony affinity tag see no upkeep value. UpkeepValue keeps any earlier
		// text but stays hidden with its backdrop.
		if (starSystem.Empire.SimulationObject.Tags.Contains("AffinityHarmony"))
		{
			UpkeepBackdrop.Visible = false;
		}
		else
		{
			UpkeepBackdrop.Visible = true;
			UpkeepValue.Text = GuiHelpers.FormatGui(upkeep, false, false) + AGEmanager.Instance.FetchSymbol("MoneyTiny");
		}
	}

	#endregion
}
