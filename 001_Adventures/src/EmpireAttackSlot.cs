using UnityEngine;

/// <summary>
/// One target of the attack selection panel: the empire's faction image, color and name, and a
/// button that calls back with the empire as data object.
/// </summary>
public class EmpireAttackSlot : MonoBehaviour
{
	#region Fields

	public AGEcontrol AGEcontrol;

	public AGEcontrol FactionImage;

	public AGEcontrol EmpireColor;

	public AGEcontrol EmpireName;

	public AGEcontrolButton SelectionButton;

	#endregion

	#region Methods

	public void SetContent(Player player, string selectMethod, GameObject client)
	{
		Empire empire = player.Empire;
		this.FactionImage.Image = GuiHelpers.GetFactionImage(player.Faction, true, false);
		this.EmpireColor.LocalColor = empire.Color;
		AGEutils.TruncateString(GuiHelpers.GetEmpireName(player, player.Faction), this.EmpireName, ref this.EmpireName.Text);

		this.SelectionButton.OnActivateMethod = selectMethod;
		this.SelectionButton.OnActivateObject = client;
		this.SelectionButton.OnActivateDataObject = empire;
	}

	/// <summary>
	/// Drops the callback and the empire, so a hidden slot neither fires nor holds the game.
	/// </summary>
	public void Clear()
	{
		this.SelectionButton.OnActivateMethod = null;
		this.SelectionButton.OnActivateObject = null;
		this.SelectionButton.OnActivateDataObject = null;
		this.FactionImage.Image = null;
	}

	#endregion
}
