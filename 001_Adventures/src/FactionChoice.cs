using UnityEngine;

/// <summary>
/// A slot of the empire choice screen: a toggle that selects one faction and tells the screen.
/// </summary>
public class FactionChoice : MonoBehaviour
{
	#region Fields

	public AGEcontrol AGEcontrol;
	public AGEcontrolToggle Selection;
	public AGEcontrol Image;
	public AGEcontrol Title;

	#endregion

	#region Methods

	/// <summary>
	/// The toggle carries the faction's name, and calls back the client's method when switched.
	/// </summary>
	public void SetContent(Faction faction, GameObject client, string method)
	{
		Diagnostics.Assert(faction != null);
		this.Selection.OnSwitchData = faction.Name;
		this.Selection.OnSwitchObject = client;
		this.Selection.OnSwitchMethod = method;
		if (this.Title != null)
		{
			this.Title.Text = faction.LocalizedName;
		}

		if (this.Image != null && faction._GuiDatatableElement != null && faction._GuiDatatableElement.Icon != null)
		{
			this.Image.Image = AGEmanager.Instance.FindDynamicTexture(faction._GuiDatatableElement.Icon.Large, false);
		}

		this.AGEcontrol.Tooltip = "Faction:" + faction.Name;
	}

	#endregion
}
