using UnityEngine;

/// <summary>
/// One line of the alliance event's summary: an empire's name in its color and the status the
/// local empire has with it.
/// </summary>
public class DiplomaticStatusSummaryLine : MonoBehaviour
{
	#region Fields

	public AGEcontrol EmpireName;

	public AGEcontrol Status;

	#endregion

	#region Methods

	public void SetContent(Empire empire, DiplomaticStatusDatatableElement status)
	{
		this.EmpireName.LocalColor = empire.Color;
		AGEutils.TruncateString(GuiHelpers.GetEmpireName(empire.Player, empire.Player.Faction), this.EmpireName, ref this.EmpireName.Text);
		AGEcontrol.Localiser.LocalizeString(status._GuiDatatableElement.Title, out this.Status.Text);
		this.Status.Tooltip = "General:DiplomacyStatus" + status.Name;
	}

	#endregion
}
