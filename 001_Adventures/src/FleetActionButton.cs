using UnityEngine;

/// <summary>
/// One fleet order button of the fleet control panel: a plain button, or a toggle for orders
/// that stay on (invade, guard, auto-explore, sentry). A press calls "On&lt;ActionName&gt;CB" on
/// the client with the pressed control, and the panel refreshes the button through
/// "Can&lt;ActionName&gt;".
/// </summary>
public class FleetActionButton : MonoBehaviour
{
	#region Fields

	/* The root control, it carries the tooltip. */
	public AGEcontrol AGEcontrol;

	public AGEcontrolButton ActionButton;

	public AGEcontrolToggle ActionToggle;

	/* Lit while the toggle is on. */
	public AGEcontrol ToggleFocus;

	#endregion

	#region Properties

	public string ActionName
	{
		get;
		private set;
	}

	public bool IsToggle
	{
		get;
		private set;
	}

	#endregion

	#region Methods

	public void SetContent(string actionName, bool isToggle, GameObject client)
	{
		this.ActionName = actionName;
		this.IsToggle = isToggle;

		string callback = "On" + actionName + "CB";
		Texture2D image = AGEmanager.Instance.FindDynamicTexture("Gui/DynamicBitmaps/FleetActions/" + actionName);

		this.ActionButton.Visible = !isToggle;
		this.ActionToggle.Visible = isToggle;
		this.ToggleFocus.Visible = false;
		if (isToggle)
		{
			this.ActionToggle.State = false;
			this.ActionToggle.OnSwitchMethod = callback;
			this.ActionToggle.OnSwitchObject = client;
			if (null != image)
			{
				this.ActionToggle.Image = image;
			}
		}
		else
		{
			this.ActionButton.OnActivateMethod = callback;
			this.ActionButton.OnActivateObject = client;
			if (null != image)
			{
				this.ActionButton.Image = image;
			}
		}
	}

	public void Enable(bool enable)
	{
		this.AGEcontrol.Enable = enable;
		this.ActionButton.Enable = enable;
		this.ActionToggle.Enable = enable;
		this.ToggleFocus.Visible = enable && this.IsToggle && this.ActionToggle.State;
	}

	#endregion
}
