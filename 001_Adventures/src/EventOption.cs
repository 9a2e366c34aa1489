using UnityEngine;

/// <summary>
/// One choice of an interactive event in the game event panel: a toggle carrying the option's
/// title, its tooltip showing the option.
/// </summary>
public class EventOption : MonoBehaviour
{
	#region Fields

	public AGEcontrolToggle OptionToggle;

	public AGEcontrol OptionTitle;

	#endregion

	#region Properties

	public AchievementDatatableElement_EventOption Option
	{
		get;
		private set;
	}

	#endregion

	#region Methods

	public void SetContent(AchievementDatatableElement_EventOption option)
	{
		this.Option = option;
		AGEutils.TruncateString(AGEcontrol.Localiser.LocalizeString(option._GuiDatatableElement.Title), this.OptionTitle, ref this.OptionTitle.Text);
		this.OptionToggle.Tooltip = option._GuiDatatableElement.Description;
	}

	#endregion
}
