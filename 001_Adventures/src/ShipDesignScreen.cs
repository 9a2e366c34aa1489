using UnityEngine;

/// <summary>
/// Ship design screen of the base game (the expansion uses ShipDesignScreenXp1): the design
/// overview panel, and whether the design being edited has unsaved changes.
/// </summary>
public class ShipDesignScreen : _Screen
{
	#region Fields

	public static ShipDesignScreen Instance = null;

	public DesignOverviewPanel DesignOverViewPanel = null;

	public bool DesignModified = false;

	#endregion

	#region _Screen

	public override void Load()
	{
		base.Load();

		ShipDesignScreen.Instance = this;
		this.DesignOverViewPanel.Load();
	}

	#endregion

	#region Callbacks

	/// <summary>
	/// The player accepted to drop the changes: back to the military view.
	/// </summary>
	public void OnConfirmLoseChangesCB()
	{
		this.DesignModified = false;

		IViewService viewService = _Services.GetService<IViewService>();
		if (viewService != null)
		{
			viewService.PostViewChangeBack("MilitaryView");
		}
	}

	#endregion
}
