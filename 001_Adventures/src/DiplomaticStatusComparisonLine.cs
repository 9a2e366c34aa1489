using UnityEngine;

/// <summary>
/// One line of the alliance event's consequences: an empire, the status the local empire has
/// with it now and the status it would have after the treaty.
/// </summary>
public class DiplomaticStatusComparisonLine : MonoBehaviour
{
	#region Fields

	public AGEcontrol EmpireName;

	public AGEcontrol OldStatus;

	public AGEcontrol NewStatus;

	#endregion

	#region Methods

	public void SetContent(Empire empire, DiplomaticStatusDatatableElement oldStatus, DiplomaticStatusDatatableElement newStatus)
	{
		this.EmpireName.LocalColor = empire.Color;
		AGEutils.TruncateString(GuiHelpers.GetEmpireName(empire.Player, empire.Player.Faction), this.EmpireName, ref this.EmpireName.Text);
		DiplomaticStatusComparisonLine.SetStatus(this.OldStatus, oldStatus);
		DiplomaticStatusComparisonLine.SetStatus(this.NewStatus, newStatus);
	}

	private static void SetStatus(AGEcontrol control, DiplomaticStatusDatatableElement status)
	{
		if (null == status)
		{
			control.Text = string.Empty;
			control.Tooltip = string.Empty;
			return;
		}

		AGEcontrol.Localiser.LocalizeString(status._GuiDatatableElement.Title, out control.Text);
		control.Tooltip = "General:DiplomacyStatus" + status.Name;
	}

	#endregion
}
