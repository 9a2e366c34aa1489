using UnityEngine;

/// <summary>
/// One row of the diplomacy banner tooltip: a rival empire's name in its color and the local
/// empire's diplomatic status with it, "no contact" until they have met.
/// </summary>
public class DiplomaticStatusItem : MonoBehaviour
{
	#region Fields

	public AGEcontrol AGEcontrol;

	public AGEcontrol Name;

	public AGEcontrol Status;

	#endregion

	#region Properties

	public System.IComparable Comparable { get; set; }

	#endregion

	#region Methods

	public void SetContent(Player localPlayer, Player player, int playerIndex)
	{
		this.Name.LocalColor = player.Empire.Color;
		if (localPlayer.Empire.DepartmentOfForeignAffairs.HasContactWith(player.Empire))
		{
			AGEutils.TruncateString(GuiHelpers.GetEmpireName(player, player.Faction), this.Name, ref this.Name.Text);
			DiplomaticStatusDatatableElement status = localPlayer.Empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(player.Empire);
			AGEcontrol.Localiser.LocalizeString(status._GuiDatatableElement.Title, out this.Status.Text);
			this.Status.Tooltip = "General:DiplomacyStatus" + status.Name;
		}
		else
		{
			this.Name.Text = "%PlayerNoContactTitle";
			this.Status.Text = string.Empty;
			this.Status.Tooltip = string.Empty;
		}
	}

	#endregion
}
