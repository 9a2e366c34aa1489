using UnityEngine;

/// <summary>
/// Shows the fleet targeting chosen for one battle phase slot; the player's slot opens the
/// targeting choice until the phase is locked.
/// </summary>
public class FleetTargetingAction : MonoBehaviour
{
	public AGEcontrol AGEcontrol;

	public AGEcontrol TargetingTitle;

	public AGEcontrol TargetingImage;

	public AGEcontrolButton TargetingButton;

	public Texture2D NoTargetingImage;

	#region Methods

	/// <summary>
	/// Resets the slot to "no targeting". Only the player's slot is interactive; it sends the
	/// phase index to the callback.
	/// </summary>
	public void InitContent(BattlePhase phase, bool isPlayer, string callbackMethod, GameObject callbackClient, int actionPhaseNumber = 0, bool visible = false)
	{
		this.SetVisible(isPlayer || visible);
		this.AGEcontrol.Enable = true;
		this.AGEcontrol.LocalAlpha = 1f;

		this.TargetingTitle.Text = "%BattleSelectTargetingTitle";
		this.TargetingImage.Tooltip = "General:BattleSelectTargeting";
		this.TargetingImage.Image = AGEmanager.Instance.FindDynamicTexture(this.NoTargetingImage.name, false);
		this.TargetingImage.Enable = isPlayer;

		this.TargetingButton.Visible = isPlayer;
		this.TargetingButton.Enable = isPlayer;
		if (isPlayer)
		{
			this.TargetingButton.OnActivateMethod = callbackMethod;
			this.TargetingButton.OnActivateObject = callbackClient;
			this.TargetingButton.OnActivateData = phase.Index.ToString();
		}
	}

	public void ChangeAction(FleetTargeting fleetTargeting)
	{
		if (null == fleetTargeting)
		{
			return;
		}

		this.TargetingTitle.Text = fleetTargeting._GuiDatatableElement.Title;
		this.TargetingImage.Tooltip = "FleetTargeting:" + (string)fleetTargeting.Name;
		this.TargetingImage.Image = AGEmanager.Instance.FindDynamicTexture(fleetTargeting._GuiDatatableElement.Icon.Large, false);
		this.TargetingButton.Image = this.TargetingImage.Image;
	}

	public void LockPhase()
	{
		this.TargetingButton.Enable = false;
	}

	public void StartPhase()
	{
		this.SetVisible(true);
		this.LockPhase();
	}

	public void EndPhase()
	{
		this.AGEcontrol.LocalAlpha = 0.5f;
	}

	public void SetVisible(bool visible)
	{
		this.AGEcontrol.Visible = visible;
	}

	#endregion
}
